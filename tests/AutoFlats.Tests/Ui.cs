using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AutoFlats.Tests
{
	/// <summary>
	/// Drives Form1 as its user does: the settings of a returning user in the registry, clicks, the status log.
	/// </summary>
	public class Ui
	{
		public static string Folder;

		/// <summary>
		/// Writes a returning user's settings (a short exposure on a bright sky, Bias known, binning 1x,
		/// a new folder for the frames) with the given name and value pairs over them.
		/// </summary>
		public static void Settings(params string[] pairs)
		{
			Folder = Path.Combine(Path.GetTempPath(), "flats-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(Folder);
			// Clears values left by an earlier test, so only the values written below are present;
			// false means no error when the key is absent.
			Registry.CurrentUser.DeleteSubKeyTree(@"Software\FlatsAutoShooter", false);
			RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\FlatsAutoShooter");
			string[] user = { "FilePath", Folder, "Count", "1", "LightBias", "100", "ExpInit", "0.2",
				"ExpMin", "0.05", "ExpMax", "1", "Binning1", "1", "Binning2", "0" };
			for (int i = 0; i < user.Length; i += 2) key.SetValue(user[i], user[i + 1]);
			// These are written after the defaults and overwrite any default with the same name;
			// pairs must have an even length.
			for (int i = 0; i < pairs.Length; i += 2) key.SetValue(pairs[i], pairs[i + 1]);
			key.Close();
			Environment.SetEnvironmentVariable("MAXIM_FLUX", "100000");
		}

		public static Form1 Open(params string[] pairs)
		{
			Settings(pairs);
			Form1 form = new Form1();
			form.Show();
			Application.DoEvents();
			return form;
		}

		public static T Get<T>(object owner, string name)
		{
			// GetField with NonPublic does not return private fields declared on a base type, so
			// the search walks up through the base types.
			for (Type type = owner.GetType(); ; type = type.BaseType)
			{
				FieldInfo field = type.GetField(name, BindingFlags.NonPublic | BindingFlags.Instance);
				if (field != null) return (T)field.GetValue(owner);
			}
		}

		public static void Click(Form1 form, string button)
		{
			Get<Button>(form, button).PerformClick();
		}

		public static string Log(Form1 form)
		{
			return Get<TextBox>(form, "textStatus").Text;
		}

		/// <summary>
		/// Pumps the window's messages until done holds.
		/// </summary>
		public static void Until(Func<bool> done, int seconds)
		{
			DateTime end = DateTime.Now.AddSeconds(seconds);
			while (!done())
			{
				Assert.True(DateTime.Now < end, "timed out");
				Application.DoEvents();
				System.Threading.Thread.Sleep(20);
			}
		}

		/// <summary>
		/// Checks the filters and clicks Start.
		/// </summary>
		public static void Start(Form1 form, params string[] filters)
		{
			CheckedListBox list = Get<CheckedListBox>(form, "checkedListBox1");
			// A filter missing from the list gives IndexOf -1, and SetItemChecked then throws.
			foreach (string filter in filters) list.SetItemChecked(list.Items.IndexOf(filter), true);
			Click(form, "buttonStart");
		}

		/// <summary>
		/// Waits until Start is enabled again, at the end of the run; returns the status log.
		/// </summary>
		public static string Done(Form1 form, int seconds)
		{
			Until(delegate { return Get<Button>(form, "buttonStart").Enabled; }, seconds);
			return Log(form);
		}

		public static string Run(Form1 form, int seconds, params string[] filters)
		{
			Start(form, filters);
			return Done(form, seconds);
		}

		/// <summary>
		/// Calls act from the message loop, as a modal dialog runs it, until it returns true.
		/// </summary>
		public static void Later(Func<bool> act)
		{
			// The timer ticks from whichever message loop is running, so it also fires inside a
			// modal dialog's loop.
			Timer timer = new Timer();
			timer.Interval = 100;
			timer.Tick += delegate
			{
				if (act()) timer.Dispose();
			};
			timer.Start();
		}
	}
}
