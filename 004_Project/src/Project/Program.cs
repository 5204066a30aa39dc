using System;
using System.Windows.Forms;
using IxraRia;

namespace Project
{
	/// <summary>
	/// Entry point: one running optimizer at a time; "/install" runs the installation wizard,
	/// no argument the audio file optimizer.
	/// </summary>
	static class Program
	{
		[STAThread]
		static void Main(string[] args)
		{
			nint mutexHandle = 0;
			if (!Globals.SingleInstance(ref mutexHandle))
				return;

			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
			if (args.Length != 0 && args[0].ToLower() == "/install")
			{
				Application.Run(new formMain());
				// After a cancel the harmonizer may still be in its pass: its buffers are freed once it ends.
				while (Harmo.JobInProgress)
					System.Threading.Thread.Sleep(20);
				// clean.exe is started only after a completed run (Screen7 sets CleanUp).
				Harmo.StartCleanup();
				Harmo.FreeMemory();
				Harmo.EnablePlayer();
			}
			else
			{
				Application.Run(new formFile());
				Optimize.Close();
			}

			Globals.CloseMutex(mutexHandle);
		}
	}
}
