using System;
using System.Windows.Forms;

namespace AutoFlats
{
	/// <summary>
	/// Starts Flats Auto Shooter; an argument from another program starts shooting at once.
	/// </summary>
	public class Program
	{
		[STAThread]
		static void Main(string[] args)
		{
			Form1 form = new Form1();
			// Any argument at all sets runAtStart; its value is never read.
			if (args.Length > 0) form.runAtStart = true;
			Application.Run(form);
		}
	}
}
