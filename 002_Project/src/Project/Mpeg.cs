using System;
using System.Runtime.InteropServices;
using System.IO;
using System.Diagnostics;
using System.Windows.Forms;
using System.Text;
using System.Threading;

namespace Project
{
	/// <summary>
	/// Mpeg class
	/// </summary>
	static class Mpeg
	{
		// Variables privées //////////////////////////////////////////////////
		private const string FFMPEGx64 = @"x64\ffmpeg.exe";
		/// <summary>
		/// These paths are relative to the executable folder, the same as the Lame paths.
		/// </summary>
		private const string FFMPEGx86 = @"x86\ffmpeg.exe";
		// FILE ACCESS /////////////////////////
		private const int FILE_READ_DATA = 0x0001;
		private const int FILE_WRITE_DATA = 0x0002;
		private const int FILE_SHARE_READ = 0x00000001;
		private const int FILE_SHARE_WRITE = 0x00000002;
		private const int CREATE_ALWAYS = 2;
		private const int OPEN_EXISTING = 3;
		private const int FILE_ATTRIBUTE_ARCHIVE = 0x00000020;
		private const int FILE_ATTRIBUTE_NORMAL = 0x00000080;
		private const int FILE_BEGIN = 0;
		private const int FILE_CURRENT = 1;
		private const int FILE_END = 2;
		private const int ERROR_MOD_NOT_FOUND = 126;

		private static int uLastError;
		private static string uLastErrorDescription;
		private static string uIART = "";
		private static string uICRD = "";
		private static string uIGNR = "";
		private static string uINAM = "";
		private static string uIPRD = "";
		private static string uIPRT = "";
		private static uint uSamplingFrequency;
		private static string uEncoding = "";
		private static bool uIs64 = true;
		private static bool uIs86 = false;
		/// <summary>
		/// This is the starting rate estimate for DSD progress. ConvertDSDtoWave replaces it after
		/// each successful run.
		/// </summary>
		private static long uBytesPerSecondes = 31240;

		// WINDOWS FUNCTIONS /////////////////////////////////////////

		[DllImport("Kernel32.dll", EntryPoint = "CreateFile", SetLastError = true, CharSet = CharSet.Unicode)]
		static extern IntPtr CreateFile(
			 string lpFileName,
			 int dwDesiredAccess,
			 int dwShareMode,
			 int lpSecurityAttributes,
			 int dwCreationDisposition,
			 int dwFlagsAndAttributes,
			 int hTemplateFile
			 );

		[DllImport("kernel32.dll", EntryPoint = "ReadFile", SetLastError = true)]
		static extern int ReadFile(
			 IntPtr hFile,
			 byte[] lpBuffer,
			 uint nNumberOfBytesToRead,
			 out uint lpNumberOfBytesRead,
			 int lpOverlapped
			 );
		
		[DllImport("kernel32.dll", EntryPoint = "ReadFile", SetLastError = true)]
		static extern int ReadFile(
			 IntPtr hFile,
			 ref uint lpBuffer,
			 uint nNumberOfBytesToRead,
			 out uint lpNumberOfBytesRead,
			 int lpOverlapped
			 );

		[DllImport("kernel32.dll", EntryPoint = "WriteFile", SetLastError = true)]
		static extern int WriteFile(
			 IntPtr hFile,
			 byte[] lpBuffer,
			 uint nNumberOfBytesToWrite,
			 out uint lpNumberOfBytesWritten,
			 int lpOverlapped
			 );

		[DllImport("Kernel32.dll", EntryPoint = "SetFilePointer", SetLastError = true)]
		static extern uint SetFilePointer(
			IntPtr hFile,
			int lDistanceToMove,
			int lpDistanceToMoveHigh,
			int dwMoveMethod
			);

		[DllImport("kernel32.dll", EntryPoint = "CloseHandle", SetLastError = true)]
		static extern int CloseHandle(
			 IntPtr hObject
			 );

		[DllImport("ntdll.dll", EntryPoint = "RtlMoveMemory")]
		static extern void RtlMoveMemory(
			 ref WAVEFORMATEX Destination,
			 byte[] Source,
			 uint Length
			 );

		[DllImport("kernel32.dll", EntryPoint = "GetTickCount")]
		static extern uint GetTickCount();

		[DllImport("kernel32.dll", EntryPoint = "DeleteFile", SetLastError = true, CharSet = CharSet.Unicode)]
		static extern int DeleteFile(
			string lpFileName
			);

		/// <summary>
		/// Meta data Title
		/// </summary>
		public static string Title
		{
			get
			{
				return uINAM;
			}
		}

		/// <summary>
		/// Meta data Artist
		/// </summary>
		public static string Artist
		{
			get
			{
				return uIART;
			}
		}

		/// <summary>
		/// Meta data Album
		/// </summary>
		public static string Album
		{
			get
			{
				return uIPRD;
			}
		}

		/// <summary>
		/// Wave Sampling Frequency (ex: 44100)
		/// </summary>
		public static uint SamplingFrequency
		{
			get
			{
				return uSamplingFrequency;
			}
		}


		/// <summary>
		/// Encoding type (ex: MP3, CBR...)
		/// </summary>
		public static string Encoding
		{
			get
			{
				return uEncoding;
			}
		}

		/// <summary>
		/// Retreive the last error value
		/// </summary>
		/// <param name="ErrorDescription">Returned description</param>
		/// <returns>Error number</returns>
		public static int GetLastError(ref string ErrorDescription)
		{
			ErrorDescription = uLastErrorDescription;
			return uLastError;
		}

		/// <summary>
		/// Set the last error value
		/// </summary>
		/// <param name="ErrorNumber">Error number</param>
		/// <param name="ErrorDescription">Error description</param>
		/// <param name="AddWin32Description">Add Win32 description or not</param>
		private static void SetLastError(int ErrorNumber, string ErrorDescription, bool AddWin32Description)
		{
			uLastError = ErrorNumber;
			uLastErrorDescription = ErrorDescription;

			if (AddWin32Description == false)
			{
				return;
			}

			string Win32ErrorDescription = "";

			switch (ErrorNumber)
			{
				case 2: Win32ErrorDescription = "File not found"; break;
				case 3: Win32ErrorDescription = "Path not found"; break;
				case 4: Win32ErrorDescription = "Too many open files"; break;
				case 5: Win32ErrorDescription = "Access denied"; break;
				case 14: Win32ErrorDescription = "Out of memory"; break;
				case ERROR_MOD_NOT_FOUND: Win32ErrorDescription = "The specified module could not be found"; break;
				default: Win32ErrorDescription = "Unspecified error code:" + ErrorNumber.ToString(); break;
			}
			if (uLastErrorDescription == "")
			{
				uLastErrorDescription = Win32ErrorDescription;
			}
			else
			{
				uLastErrorDescription += "\r\n[" + Win32ErrorDescription + "]";
			}
		}

		/// <summary>
		/// Clear last error value
		/// </summary>
		private static void ClearLastError()
		{
			uLastError = 0;
			uLastErrorDescription = "";
		}

		/// <summary>
		/// Init all private variables
		/// </summary>
		public static void InitPrivateVar()
		{
			switch (IntPtr.Size)
			{
				case 4:
					// x86
					uIs64 = false;
					uIs86 = true;
					break;
				case 8:
					// x64
					uIs64 = true;
					uIs86 = false;
					break;
				default:
					// Eventually
					break;
			}
		}

		// GENERAL METHODS ///////////////////////////////////////////////////////////

		/// <summary>
		/// Convert MPEG file into wav
		/// </summary>
		/// <param name="mpegFile">File to convert</param>
		/// <param name="waveFile">Out Wave file name</param>
		/// <returns>0 if error or 1 if success</returns>
		public static int ConvertToWave(string mpegFile, out string waveFile)
		{
			// This is the same temp file the Mp3 class writes, so conversions overwrite one
			// another.
			waveFile = Path.GetTempPath() + "track01.wav";

			// Create command line
			string Command = "-loglevel quiet -i \"" + mpegFile + "\" \"" + waveFile + "\"";

			ClearLastError();

			DeleteFile(waveFile);

			// Check source file existance
			if (File.Exists(mpegFile) == false)
			{
				SetLastError(2, "", true);
				return 0;
			}

			// Check converter file existance

			string Converter;

			// The decoder's existence is checked here so that a missing ffmpeg is reported as a
			// missing module instead of failing at Process.Start.
			if (ffmpeg(out Converter) == 0)
			{
				SetLastError(ERROR_MOD_NOT_FOUND, "No ffmpeg converter installed", false);
				return 0;
			}


			// Compute progress data

			ulong ticks = GetTickCount() + 1000UL;
			// The bar starts at 20%, first moves after about one second, then moves up 2 points
			// about every 680 ms.
			long Progress = 20;

			// Launch process

			var p_info = new ProcessStartInfo();
			p_info.FileName = Converter;
			p_info.Arguments = Command;
			p_info.CreateNoWindow = true;
			p_info.UseShellExecute = false;
			var proc = Process.Start(p_info);

			// Wait for the process to be finished and update progress indicator

			while (proc.HasExited == false)
			{
				if (GetTickCount() > ticks)
				{
					UserConfig.SetProgressValue(Progress, 100);
					// DoEvents pumps window messages, so UI handlers can run, and re-enter, while
					// the wait goes on.
					Application.DoEvents(); // Allow UI refresh
					ticks = GetTickCount() + 680u;
					Progress+=2;
				}
				else
				{
					Thread.Sleep(200);
				}
			}

			// Retrieve process errorCode

			int processExitCode = proc.ExitCode;

			if (processExitCode != 0)
			{
				SetLastError(processExitCode, "Error during decompression.", true);
				return 0;
			}

			return 1;
		}

		/// <summary>
		/// Tests the availablility of ffmpeg
		/// </summary>
		/// <param name="mpegConverter">path of converter executable</param>
		/// <returns>1 if the converter exists, else 0</returns>
		public static int ffmpeg(out string mpegConverter)
		{
			mpegConverter = Application.ExecutablePath;

			if (uIs86 == true)
			{
				mpegConverter = Path.GetDirectoryName(mpegConverter) + @"\" + FFMPEGx86;
			}
			if (uIs64 == true)
			{
				mpegConverter = Path.GetDirectoryName(mpegConverter) + @"\" + FFMPEGx64;
			}
			
			// Returns 1 only when the file exists at the chosen path. The path is set even when 0
			// is returned.
			if (File.Exists(mpegConverter) == false)
			{
				return 0;
			}
			
			return 1;
		}



		// DSD -----------------------------------------------------------------



		/// <summary>
		/// Convert DSD file into wav
		/// </summary>
		/// <param name="dsdFile">File to convert</param>
		/// <param name="waveFile">Out Wave file name</param>
		/// <returns>0 if error or 1 if success</returns>
		public static int ConvertDSDtoWave(string dsdFile, out string waveFile)
		{
			waveFile = Path.GetTempPath() + "track01.wav";

			// Create command line
			string Command = "-loglevel quiet -i \"" + dsdFile + "\" -ar 176400 \"" + waveFile + "\"";

			ClearLastError();

			DeleteFile(waveFile);

			// Check source file existance
			if (File.Exists(dsdFile) == false)
			{
				SetLastError(2, "", true);
				return 0;
			}


			// Compute progress data
			long dsdFileSize = new FileInfo(dsdFile).Length;
			long progressStep = GetProgressStep(dsdFileSize);
			ulong startTicks = GetTickCount();
			ulong ticks = startTicks + 1000UL;
			long Progress = 20;


			// Check converter file existance

			string Converter;

			if (ffmpeg(out Converter) == 0)
			{
				SetLastError(ERROR_MOD_NOT_FOUND, "No DSD converter installed", false);
				return 0;
			}

			// Launch process

			var p_info = new ProcessStartInfo();
			p_info.FileName = Converter;
			p_info.Arguments = Command;
			p_info.CreateNoWindow = true;
			p_info.UseShellExecute = false;
			var p = Process.Start(p_info);

			// Wait for the process to be finished and update progress indicator

			while (p.HasExited == false)
			{
				if (GetTickCount() > ticks)
				{
					UserConfig.SetProgressValue(Progress, 100);
					Application.DoEvents(); // Allow UI refresh
					ticks = GetTickCount() + 680u;
					Progress += progressStep;
					// Past 100, the bar drops back to 80, so on a long conversion it cycles
					// between 80 and 100.
					if (Progress > 100)
					{
						Progress = 80;
					}
				}
				else
				{
					Thread.Sleep(200);
				}
			}

			// Retrieve process errorCode

			int exitCode = p.ExitCode;

			if (exitCode != 0)
			{
				SetLastError(exitCode, "Error during decompression.", true);
				return 0;
			}

			// Only a successful run updates the rate used to size the next progress step.
			SetProgressDuration(GetTickCount() - startTicks, dsdFileSize);
			return 1;
		}

		private static void SetProgressDuration(ulong Duration, long FileSize)
		{
			// Duration is in GetTickCount milliseconds, so the stored rate is bytes per
			// millisecond. For example, 62,480,000 bytes in 2000 ms gives 31240.
			uBytesPerSecondes = FileSize / (long)Duration;
		}


		private static long GetProgressStep(long FileSize)
		{
			// FileSize / rate is the expected run time in milliseconds. The 1000 subtracted
			// matches the delay before the first progress update.
			long i = FileSize / uBytesPerSecondes;
			i -= 1000;
			if (i < 1)
			{
				i = 1;
			}
			// For example, 62,480,000 bytes at 31240 gives 2000 - 1000 = 1000, and a step of 68000
			// / 1000 = 68.
			return 68000 / i;
		}
	}
}
