using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace AutoFlats.Tests
{
	/// <summary>
	/// The rules the jobs rest on: how a frame's level is measured, and the upload's error path.
	/// </summary>
	public class RuleTests
	{
		private static double AvrCenter(Form1 form, Array frame, int binning)
		{
			MethodInfo method = typeof(Form1).GetMethod("avrCenter", BindingFlags.NonPublic | BindingFlags.Instance);
			return (double)method.Invoke(form, new object[] { frame, 100, binning });
		}

		[Fact]
		public void LevelIsTheCentresMeanOrWithColorMatrixThePeakOfItsColours()
		{
			// a Bayer frame: 100, 200, 300 and 400 in each 2x2 cell of the centre 100x100, saturated around it
			int[,] bayer = new int[200, 150];
			for (int x = 0; x < 200; x++)
				for (int y = 0; y < 150; y++)
					bayer[x, y] = x < 50 || x >= 150 || y < 25 || y >= 125 ? 65535 : 100 * (1 + x % 2 + 2 * (y % 2));
			// a colour frame: planes of 10, 40 and 90
			int[,,] planes = new int[200, 150, 3];
			for (int x = 0; x < 200; x++)
				for (int y = 0; y < 150; y++)
					for (int k = 0; k < 3; k++)
						planes[x, y, k] = 10 * (k + 1) * (k + 1);
			Form1 form = Ui.Open();
			// Only the centre counts: (100+200+300+400)/4 = 250, despite the saturated border.
			Assert.Equal(250, AvrCenter(form, bayer, 1));
			// Mean of the planes: (10+40+90)/3 = 140/3.
			Assert.Equal(140.0 / 3, AvrCenter(form, planes, 1), 6);
			Ui.Get<CheckBox>(form, "checkBayer").Checked = true;
			Assert.Equal(400, AvrCenter(form, bayer, 1));
			// binning mixes a Bayer frame's colours: the mean again
			Assert.Equal(250, AvrCenter(form, bayer, 2));
			Assert.Equal(90, AvrCenter(form, planes, 2));
			form.Close();
		}

		[Fact]
		public void CalibrateMeasuresTheFrameLessItsBias()
		{
			Form1 form = Ui.Open("Calibrate", "1", "LightBias", "0");
			// Calibrate removes the camera's bias of 100, so 20100 is measured as 20000.
			Assert.Contains("Red bin1 L=20000 Saved 1 of 1", Ui.Run(form, 20, "Red"));
			form.Close();
		}

		[Fact]
		public void UploadAnswersWithTheErrorWhenNoServerListens()
		{
			FormFTP ftp = new FormFTP();
			// Nothing listens on port 1, so Upload must answer with the error, not throw.
			ftp.Addres = "ftp://127.0.0.1:1/";
			string answer = ftp.Upload(Path.GetTempFileName());
			Assert.False(String.IsNullOrEmpty(answer));
			Assert.DoesNotContain("226", answer);
		}
	}
}
