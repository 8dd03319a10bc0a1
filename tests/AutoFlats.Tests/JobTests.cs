/*
 * Drives Form1 end to end through the Ui helpers. Most tests seed the registry with Ui.Open, set
 * controls by their private field names, and start a shoot with Ui.Run or Ui.Start. They then
 * assert on the status log, the files in Ui.Folder, or settings read back by a new Form1. The
 * camera's light and filters follow the MAXIM_FLUX and MAXIM_FILTERS environment variables, which
 * tests change as they go. Modal dialogs are answered by Ui.Later callbacks queued before the
 * click that opens them.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace AutoFlats.Tests
{
	/// <summary>
	/// One test for each job of the program, through Form1 as Program starts it.
	/// </summary>
	public class JobTests
	{
		[Fact]
		public void StartShowsDefaultsFiltersAndBinningsAndSwitchesTheCameraOn()
		{
			// With the key gone, Form1 starts from its defaults; the false argument lets the
			// delete pass when the key is absent.
			Registry.CurrentUser.DeleteSubKeyTree(@"Software\FlatsAutoShooter", false);
			MaxIm.ICCDCamera cam = new MaxIm.ApplicationClass().CCDCamera;
			// The camera is shared by every ApplicationClass, so switching link and cooler off
			// here lets the later asserts show that Form1 switched them on.
			cam.LinkEnabled = false;
			cam.CoolerOn = false;
			Form1 form = new Form1();
			form.Show();
			CheckedListBox filters = Ui.Get<CheckedListBox>(form, "checkedListBox1");
			CheckedListBox binnings = Ui.Get<CheckedListBox>(form, "checkedListBining");
			Assert.Equal("Flats Auto Shooter", form.Text);
			Assert.Equal("3", Ui.Get<TextBox>(form, "expInitial").Text);
			Assert.Equal("20000", Ui.Get<TextBox>(form, "lightTarget").Text);
			Assert.Equal(new object[] { "Red", "Green", "Blue", "Lum" }, filters.Items.Cast<object>());
			Assert.Empty(filters.CheckedItems);
			Assert.Equal(new object[] { "1x", "2x" }, binnings.Items.Cast<object>());
			Assert.True(cam.LinkEnabled);
			Assert.True(cam.CoolerOn);
			form.Close();
		}

		[Fact]
		public void SettingsSavedOnClosingAreShownAtTheNextStart()
		{
			Form1 form = Ui.Open();
			Ui.Get<TextBox>(form, "expInitial").Text = "7";
			Ui.Get<TextBox>(form, "fileName").Text = "sky";
			Ui.Get<CheckBox>(form, "checkRetry").Checked = true;
			Ui.Get<TextBox>(form, "retryTime").Text = "5";
			Ui.Get<CheckedListBox>(form, "checkedListBining").SetItemChecked(1, true);
			// Closing saves the settings; the new Form1 is opened without reseeding the registry,
			// so it shows what was saved.
			form.Close();
			form = new Form1();
			form.Show();
			Assert.Equal("7", Ui.Get<TextBox>(form, "expInitial").Text);
			Assert.Equal("sky", Ui.Get<TextBox>(form, "fileName").Text);
			Assert.True(Ui.Get<CheckBox>(form, "checkRetry").Checked);
			Assert.Equal("5", Ui.Get<TextBox>(form, "retryTime").Text);
			Assert.True(Ui.Get<CheckedListBox>(form, "checkedListBining").GetItemChecked(1));
			form.Close();
		}

		[Fact]
		public void PathShowsTheChosenFolderWhereTheFramesGo()
		{
			Form1 form = Ui.Open();
			string chosen = Directory.CreateDirectory(Path.Combine(Ui.Folder, "chosen")).FullName;
			FolderBrowserDialog dialog = Ui.Get<FolderBrowserDialog>(form, "folderBrowserDialog1");
			// The timer callback runs inside the modal dialog's message loop and returns false
			// until the tree is visible, so it is tried again every 100 ms.
			Ui.Later(delegate
			{
				TreeView tree = Ui.Get<TreeView>(dialog, "folderBrowserTreeView");
				if (!tree.Visible) return false;
				// from My Computer down to the chosen folder, as the user opens the tree
				TreeNode node = tree.Nodes[0].Nodes[1];
				// Each pass expands the node and moves to the child whose path is a prefix of
				// chosen; the added slash keeps a folder "/tmp/fl" from matching "/tmp/flats-x".
				// It stops at the chosen node or after ten levels.
				for (int depth = 0; depth < 10 && (string)node.Tag != chosen; depth++)
				{
					node.Expand();
					foreach (TreeNode child in node.Nodes)
						if ((chosen + "/").StartsWith(child.Tag.ToString().TrimEnd('/') + "/")) node = child;
				}
				tree.SelectedNode = node;
				Ui.Get<Button>(dialog, "okButton").PerformClick();
				return true;
			});
			Ui.Click(form, "buttonPath");
			Assert.Equal(chosen, Ui.Get<TextBox>(form, "textPath").Text);
			// A run then shows the frames land in the chosen folder.
			Ui.Run(form, 20, "Red");
			Assert.True(File.Exists(Path.Combine(chosen, "fl_Red_bin1_00.fit")));
			form.Close();
		}

		[Fact]
		public void UpAndDownMoveFiltersWithTheirChecksAndTheRunKeepsTheirOrder()
		{
			Form1 form = Ui.Open();
			CheckedListBox list = Ui.Get<CheckedListBox>(form, "checkedListBox1");
			list.SetItemChecked(2, true);
			// Trace: Blue, checked at index 2, goes up twice to give Blue, Red, Green, Lum; Green
			// at index 2 then goes down, giving Blue, Red, Lum, Green.
			list.SelectedIndex = 2;
			Ui.Click(form, "buttonUp");
			Ui.Click(form, "buttonUp");
			list.SelectedIndex = 2;
			Ui.Click(form, "buttonDown");
			Assert.Equal(new object[] { "Blue", "Red", "Lum", "Green" }, list.Items.Cast<object>());
			Assert.Equal(new object[] { "Blue" }, list.CheckedItems.Cast<object>());
			string log = Ui.Run(form, 30, "Red");
			// Blue passes a third of Red's light: its first frame is scaled toward Target
			Assert.Matches("Blue bin1 L=200\\d\\d Saved 1 of 1", log);
			// Red is checked by the run after Blue, yet Blue is shot first, following the list
			// order; Red's level is 100 bias plus 100000 ADU/s for 0.2 s.
			Assert.True(log.IndexOf("Blue bin1") < log.IndexOf("Red bin1 L=20100 Saved 1 of 1"));
			form.Close();
		}

		[Fact]
		public void RetryEnablesTheMinutesField()
		{
			Form1 form = Ui.Open();
			CheckBox retry = Ui.Get<CheckBox>(form, "checkRetry");
			TextBox minutes = Ui.Get<TextBox>(form, "retryTime");
			// Retry is not among the seeded settings, so the minutes field starts disabled.
			Assert.False(minutes.Enabled);
			retry.Checked = true;
			Assert.True(minutes.Enabled);
			retry.Checked = false;
			Assert.False(minutes.Enabled);
			form.Close();
		}

		[Fact]
		public void StartMeasuresTheBiasAndSavesFlatsPerBinningLargestFirst()
		{
			// An empty LightBias makes the run measure the bias itself, and Binning2 set to 1 adds
			// bin 2 to bin 1.
			Form1 form = Ui.Open("LightBias", "", "Binning2", "1", "ExpInit", "0.25", "ExpCorrection", "0.05", "ExpMin", "0.1");
			// An existing frame at index 00 must survive; the run writes index 01 instead, as the
			// asserts below check.
			File.WriteAllText(Path.Combine(Ui.Folder, "fl_Red_bin1_00.fit"), "already there");
			string log = Ui.Run(form, 40, "Red");
			Assert.Contains("Bin=1 Calculated Bias=100", log);
			Assert.Contains("Bin=2 Calculated Bias=100", log);
			Assert.Equal("100", Ui.Get<TextBox>(form, "lightBias").Text);
			// bin 2 gathers four times the light: overexposed at first, then a fifth of the exposure
			Assert.True(log.IndexOf("Red bin2 L=20100 Saved 1 of 1") < log.IndexOf("Red bin1 L=20100 Saved 1 of 1"));
			Assert.True(File.Exists(Path.Combine(Ui.Folder, "fl_Red_bin2_00.fit")));
			Assert.Equal("already there", File.ReadAllText(Path.Combine(Ui.Folder, "fl_Red_bin1_00.fit")));
			byte[] fits = File.ReadAllBytes(Path.Combine(Ui.Folder, "fl_Red_bin1_01.fit"));
			Assert.Contains("IMAGETYP= 'Flat'", Encoding.ASCII.GetString(fits, 0, 2880));
			// Initial less Correction: 100 + 100000 ADU/s x 0.2 s, stored less BZERO
			Assert.Equal(20100 - 32768, (short)(fits[2880] << 8 | fits[2881]));
			Assert.Empty(Ui.Get<CheckedListBox>(form, "checkedListBox1").CheckedItems);
			form.Close();
			// a camera without a filter wheel shoots through slot 0, under the placeholder's name
			Environment.SetEnvironmentVariable("MAXIM_FILTERS", ",");
			try
			{
				form = Ui.Open();
				// "," splits into no names, leaving slot 0 as the only filter the camera accepts.
				Assert.Contains("No Filters bin1 L=20100 Saved 1 of 1", Ui.Run(form, 20));
				Assert.True(File.Exists(Path.Combine(Ui.Folder, "fl_No Filters_bin1_00.fit")));
				form.Close();
			}
			finally
			{
				// Reset even on failure, so later tests see the default filters.
				Environment.SetEnvironmentVariable("MAXIM_FILTERS", null);
			}
		}

		[Fact]
		public void TooBrightTooDarkAndOverexposedEndTheRunWithoutRetry()
		{
			Form1 form = Ui.Open();
			// At 1000 ADU/s even the 1 s ExpMax reaches only 1100 ADU, far below the 20000 target.
			Environment.SetEnvironmentVariable("MAXIM_FLUX", "1000");
			Assert.Contains("Red bin1 Too dark, required", Ui.Run(form, 20, "Red"));
			Environment.SetEnvironmentVariable("MAXIM_FLUX", "200000");
			Ui.Get<TextBox>(form, "expMin").Text = "0.15";
			// 200000 ADU/s for the 0.15 s minimum already gives 30100.
			Assert.Contains("Red bin1 Too bright, required", Ui.Run(form, 20));
			Environment.SetEnvironmentVariable("MAXIM_FLUX", "1000000");
			Ui.Get<TextBox>(form, "expMin").Text = "0.2";
			// 1000000 ADU/s for 0.2 s would be 200100, clipped to 65535.
			Assert.Contains("Red bin1 Overexposed on 0.2sec", Ui.Run(form, 20));
			// None of the three runs leaves a frame.
			Assert.Empty(Directory.GetFiles(Ui.Folder));
			form.Close();
		}

		/// <summary>
		/// Starts Red on a sky too bright for Min, with Retry in the given minutes, and waits for the countdown.
		/// </summary>
		private static Form1 WaitingToRetry(string minutes, string waiting)
		{
			Form1 form = Ui.Open("Retry", "1", "RetryTime", minutes, "ExpMin", "0.15");
			Environment.SetEnvironmentVariable("MAXIM_FLUX", "200000");
			Ui.Start(form, "Red");
			Ui.Until(delegate { return Ui.Log(form).Contains(waiting); }, 20);
			return form;
		}

		[Fact]
		public void RetryWaitsThenShootsWhatIsNotDone()
		{
			// 0.02 minutes is 1.2 s, shown as "Waiting 0:01sec".
			Form1 form = WaitingToRetry("0.02", "Waiting 0:01sec");
			Assert.Contains("Red bin1 Too bright", Ui.Log(form));
			// Lowered during the wait, the flux gives 20100 at 0.2 s on the retry.
			Environment.SetEnvironmentVariable("MAXIM_FLUX", "100000");
			Assert.Contains("Red bin1 L=20100 Saved 1 of 1", Ui.Done(form, 20));
			form.Close();
		}

		[Fact]
		public void AbortStopsTheRun()
		{
			// A ten-minute wait means only Abort can end the run within three seconds.
			Form1 form = WaitingToRetry("10", "Waiting 10:00sec");
			Ui.Click(form, "buttonAbort");
			Ui.Done(form, 3);
			Assert.False(Ui.Get<Button>(form, "buttonAbort").Enabled);
			form.Close();
		}

		[Fact]
		public void InfiniteSavesAndUploadsTheJpegUntilAbort()
		{
			// Binding port 0 lets the system pick a free port, which is released for the server.
			TcpListener free = new TcpListener(IPAddress.Loopback, 0);
			free.Start();
			int port = ((IPEndPoint)free.LocalEndpoint).Port;
			free.Stop();
			string served = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "ftp-" + port)).FullName;
			// The server allows writes into served and accepts the given user and password.
			Process server = Process.Start("/usr/bin/python3", "-m pyftpdlib -i 127.0.0.1 -p " + port + " -w -d " + served + " -u flats -P secret");
			try
			{
				Form1 form = Ui.Open("Infinite", "1", "UploadFTP", "1", "FTPAddress", "ftp://127.0.0.1:" + port + "/",
					"FTPUser", "flats", "FTPPassw", "secret", "FTPPassive", "1");
				Ui.Start(form, "Red");
				// 226 is the FTP reply for a finished transfer, logged after "FTP upload:".
				Ui.Until(delegate { return Ui.Log(form).Contains("FTP upload:226"); }, 30);
				byte[] jpeg = File.ReadAllBytes(Path.Combine(served, "fl_Red_bin1.jpg"));
				// FF D8 is the JPEG start-of-image marker.
				Assert.Equal(new byte[] { 0xFF, 0xD8 }, new byte[] { jpeg[0], jpeg[1] });
				Assert.True(File.Exists(Path.Combine(Ui.Folder, "fl_Red_bin1.jpg")));
				Ui.Click(form, "buttonAbort");
				Ui.Done(form, 10);
				form.Close();
			}
			finally
			{
				// Killed even on failure, so the server does not outlive the test.
				server.Kill();
			}
		}

		[Fact]
		public void UploadOpensTheFtpDialogWhoseValuesAreSaved()
		{
			Form1 form = Ui.Open();
			// The dialog is found among the open forms, filled in and accepted from the message
			// loop.
			Ui.Later(delegate
			{
				foreach (Form open in Application.OpenForms)
					if (open is FormFTP && open.Visible)
					{
						Ui.Get<TextBox>(open, "textAddres").Text = "ftp://127.0.0.1/flats";
						Ui.Get<TextBox>(open, "textUser").Text = "observer";
						Ui.Get<TextBox>(open, "textPassword").Text = "secret";
						Ui.Get<CheckBox>(open, "checkPassive").Checked = true;
						Ui.Get<Button>(open, "buttonOK").PerformClick();
						return true;
					}
				return false;
			});
			// Checking Upload is what brings up the dialog the queued callback fills in.
			Ui.Get<CheckBox>(form, "checkUpload").Checked = true;
			form.Close();
			form = new Form1();
			form.Show();
			FormFTP ftp = Ui.Get<FormFTP>(form, "ftpParams");
			Assert.True(Ui.Get<CheckBox>(form, "checkUpload").Checked);
			Assert.Equal("ftp://127.0.0.1/flats", ftp.Addres);
			Assert.Equal("observer", ftp.User);
			Assert.Equal("secret", ftp.Password);
			Assert.True(ftp.Passive);
			form.Close();
		}

		[Fact]
		public void AnArgumentStartsTheRunOnceTheWindowHasLoaded()
		{
			Ui.Settings("LightBias", "");
			string log = null;
			DateTime end = DateTime.Now.AddSeconds(20);
			Ui.Later(delegate
			{
				foreach (Form open in Application.OpenForms)
					if (open is Form1 && open.Visible)
					{
						log = Ui.Log((Form1)open);
						// Break leaves the loop without returning, so the check is retried until
						// the bias is logged and Start is enabled again.
						if (!log.Contains("Calculated Bias") || !Ui.Get<Button>(open, "buttonStart").Enabled) break;
						open.Close();
						return true;
					}
				if (DateTime.Now < end) return false;
				// After 20 s the message loop is ended so the test cannot hang; the assert then
				// fails on the log.
				Application.ExitThread();
				return true;
			});
			// Main runs with one argument and blocks in Application.Run until the callback closes
			// the form.
			typeof(Form1).Assembly.EntryPoint.Invoke(null, new object[] { new string[] { "auto" } });
			Assert.Contains("Bin=1 Calculated Bias=100", log);
		}
	}
}
