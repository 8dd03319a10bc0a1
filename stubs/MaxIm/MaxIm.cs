// Stand-in for MaxIm DL's automation interface and its camera, a Windows host program and a device
// that can't be had here. It holds only what Form1 calls. Frames are computed from the exposure,
// the filter and the binning; its settings come from the environment:
// MAXIM_FILTERS, the filter names, comma-separated (default Red,Green,Blue,Lum; "," for no filter wheel);
// MAXIM_FLUX, the light in ADU per second per pixel at bin 1 through the first filter (default 5000),
// the filter at place k passing flux/(k+1).
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;

namespace MaxIm
{
	public enum CameraStatusCode { csIdle, csExposing }

	public enum ImageFormatType { ifJpeg }

	public interface Application
	{
		bool LockApp { get; set; }
		ICCDCamera CCDCamera { get; }
		Document FirstDocument { get; }
	}

	public interface Document
	{
		void SaveFile(string path, ImageFormatType format);
	}

	public interface ICCDCamera
	{
		bool LinkEnabled { get; set; }
		object FilterNames { get; }
		short MaxBinX { get; }
		short MaxBinY { get; }
		bool CoolerOn { get; set; }
		bool HasShutter { get; }
		short BinX { get; set; }
		short BinY { get; set; }
		short Filter { get; set; }
		CameraStatusCode CameraStatus { get; }
		object ImageArray { get; }
		void SetFullFrame();
		void Expose(double duration, short light, object filter);
		void Calibrate();
		void SetFITSKey(string key, object value);
		void SaveImage(string path);
	}

	/// <summary>
	/// Every instance shares one camera, as every client shares one running MaxIm DL.
	/// </summary>
	public class ApplicationClass : Application
	{
		private static Camera camera = new Camera();
		private bool lockApp;

		public bool LockApp
		{
			get { return this.lockApp; }
			set { this.lockApp = value; }
		}

		public ICCDCamera CCDCamera
		{
			get { return camera; }
		}

		/// <summary>
		/// The camera's last frame.
		/// </summary>
		public Document FirstDocument
		{
			get { return camera; }
		}
	}

	public class Camera : ICCDCamera, Document
	{
		private const int bias = 100;
		private const int width = 200;
		private const int height = 150;
		private bool linkEnabled;
		private bool coolerOn;
		private short binX = 1;
		private short binY = 1;
		private short filter;
		private int[,] image = new int[0, 0];
		private OrderedDictionary fitsKeys = new OrderedDictionary();
		private DateTime readyAt = DateTime.MinValue;

		public bool LinkEnabled
		{
			get { return this.linkEnabled; }
			set { this.linkEnabled = value; }
		}

		public object FilterNames
		{
			get
			{
				string names = Environment.GetEnvironmentVariable("MAXIM_FILTERS");
				return (names == null ? "Red,Green,Blue,Lum" : names).Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
			}
		}

		public short MaxBinX
		{
			// Fixed at 2 in this stub; MaxIm DL reports the connected camera's maximum binning.
			get { return 2; }
		}

		public short MaxBinY
		{
			get { return 2; }
		}

		public bool CoolerOn
		{
			get { return this.coolerOn; }
			set { this.coolerOn = value; }
		}

		public bool HasShutter
		{
			// Always true here; MaxIm DL reports whether the connected camera has a shutter.
			get { return true; }
		}

		public short BinX
		{
			get { return this.binX; }
			set { this.binX = value; }
		}

		public short BinY
		{
			get { return this.binY; }
			set { this.binY = value; }
		}

		public short Filter
		{
			get { return this.filter; }
			set
			{
				// slot 0 is the open position of a camera without a filter wheel
				if (value < 0 || value >= Math.Max(((string[])this.FilterNames).Length, 1))
					throw new ArgumentException("No filter in slot " + value);
				this.filter = value;
			}
		}

		public CameraStatusCode CameraStatus
		{
			get { return DateTime.Now < this.readyAt ? CameraStatusCode.csExposing : CameraStatusCode.csIdle; }
		}

		public object ImageArray
		{
			get { return this.image; }
		}

		/// <summary>
		/// Frames are always read out whole.
		/// </summary>
		public void SetFullFrame()
		{
		}

		public void Expose(double duration, short light, object filter)
		{
			double flux = 0;
			if (light != 0)
			{
				string s = Environment.GetEnvironmentVariable("MAXIM_FLUX");
				flux = Convert.ToDouble(s == null ? "5000" : s, CultureInfo.InvariantCulture) / (Convert.ToInt32(filter) + 1);
			}
			int level = (int)Math.Min(bias + flux * duration * this.binX * this.binY, 65535);
			this.image = new int[width / this.binX, height / this.binY];
			for (int x = 0; x < this.image.GetLength(0); x++)
				for (int y = 0; y < this.image.GetLength(1); y++)
					this.image[x, y] = level;
			this.fitsKeys.Clear();
			this.readyAt = DateTime.Now.AddSeconds(duration);
		}

		public void Calibrate()
		{
			for (int x = 0; x < this.image.GetLength(0); x++)
				for (int y = 0; y < this.image.GetLength(1); y++)
					this.image[x, y] -= bias;
		}

		public void SetFITSKey(string key, object value)
		{
			this.fitsKeys[key] = value;
		}

		/// <summary>
		/// Writes the frame as a 16-bit FITS file with the keys set since the exposure.
		/// </summary>
		public void SaveImage(string path)
		{
			int w = this.image.GetLength(0);
			int h = this.image.GetLength(1);
			StringBuilder header = new StringBuilder();
			header.Append(Card("SIMPLE", "T")).Append(Card("BITPIX", "16")).Append(Card("NAXIS", "2"));
			header.Append(Card("NAXIS1", w.ToString())).Append(Card("NAXIS2", h.ToString()));
			header.Append(Card("BZERO", "32768")).Append(Card("BSCALE", "1"));
			foreach (DictionaryEntry key in this.fitsKeys)
				header.Append(Card((string)key.Key, key.Value is string ? "'" + key.Value + "'"
					: Convert.ToString(key.Value, CultureInfo.InvariantCulture)));
			header.Append("END".PadRight(80));
			while (header.Length % 2880 != 0) header.Append(' ');
			byte[] data = new byte[(w * h * 2 + 2879) / 2880 * 2880];
			for (int y = 0; y < h; y++)
				for (int x = 0; x < w; x++)
				{
					int v = this.image[x, y] - 32768;
					data[(y * w + x) * 2] = (byte)(v >> 8);
					data[(y * w + x) * 2 + 1] = (byte)v;
				}
			FileStream file = new FileStream(path, FileMode.Create);
			byte[] text = Encoding.ASCII.GetBytes(header.ToString());
			file.Write(text, 0, text.Length);
			file.Write(data, 0, data.Length);
			file.Close();
		}

		private static string Card(string key, string value)
		{
			return (key.PadRight(8) + "= " + (value.StartsWith("'") ? value : value.PadLeft(20))).PadRight(80);
		}

		/// <summary>
		/// Writes the last frame as a greyscale JPEG.
		/// </summary>
		public void SaveFile(string path, ImageFormatType format)
		{
			Bitmap bitmap = new Bitmap(this.image.GetLength(0), this.image.GetLength(1));
			for (int x = 0; x < bitmap.Width; x++)
				for (int y = 0; y < bitmap.Height; y++)
				{
					int grey = Math.Max(0, this.image[x, y]) * 255 / 65535;
					bitmap.SetPixel(x, y, Color.FromArgb(grey, grey, grey));
				}
			bitmap.Save(path, System.Drawing.Imaging.ImageFormat.Jpeg);
			bitmap.Dispose();
		}
	}
}
