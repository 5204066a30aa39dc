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
	/// Mp3 class
	/// </summary>
	static class Mp3
	{ 
		// Variables privées //////////////////////////////////////////////////
		private const string LAME_EXEx64 = @"x64\Lame.exe";
		/// <summary>
		/// The decoder paths are relative to the folder of the running executable, not to the
		/// working directory.
		/// </summary>
		private const string LAME_EXEx86 = @"x86\Lame.exe";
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

		/// <summary>
		/// These statics are shared by every call, so each conversion or metadata read overwrites
		/// the values left by the one before.
		/// </summary>
		private static int uLastError;
		private static string uLastErrorDescription;
		private static uint uSamplingFrequency;
		private static uint uBitRate;
		private static string uEncoding = "";
		/// <summary>
		/// Until InitPrivateVar runs, the x64 decoder is chosen.
		/// </summary>
		private static bool uIs64 = true;
		private static bool uIs86 = false;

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

		[DllImport("kernel32.dll", EntryPoint = "SetFilePointerEx", SetLastError = true)]
		static extern int SetFilePointerEx(
			IntPtr hFile,
			Int64 liDistanceToMove,
			IntPtr nullPointer,
			int dwMoveMethod
			);

		[DllImport("kernel32.dll", EntryPoint = "SetFilePointerEx", SetLastError = true)]
		static extern int SetFilePointerEx(
			IntPtr hFile,
			Int64 liDistanceToMove,
			out Int64 lpNewFilePointer,
			int dwMoveMethod
			);

		[DllImport("Kernel32.dll", EntryPoint = "CloseHandle", SetLastError = true)]
		static extern int CloseHandle(
			 IntPtr hObject
			 );

		[DllImport("kernel32.dll", EntryPoint = "DeleteFile", SetLastError = true, CharSet = CharSet.Unicode)]
		static extern int DeleteFile(
			string lpFileName
			);
		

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
		/// Wave Bitrate (ex 1411)
		/// </summary>
		public static uint BitRate
		{
			get
			{
				return uBitRate;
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
			// Returns whatever the most recent SetLastError or ClearLastError left behind.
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

			// With false, the caller's text is kept exactly and the number is not looked up.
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
				default: Win32ErrorDescription = "Unspecified error code:" + ErrorNumber.ToString(); break;
			}
			// An empty caller text is replaced by the Win32 text; otherwise the Win32 text is
			// appended on a new line in brackets.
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
			// IntPtr.Size is 4 in a 32-bit process and 8 in a 64-bit one; any other size leaves
			// the flags unchanged.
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
		/// Convert an MP3 in wav
		/// </summary>
		/// <param name="flacFile">MP3 file to convert</param>
		/// <param name="waveFile">Out Wave file name</param>
		/// <returns>0 if error or 1 if success</returns>
		public static int ConvertToWave(string flacFile, out string waveFile)
		{
			// The output name is fixed and is the same one the Mpeg class uses, so every
			// conversion replaces the previous WAV.
			waveFile = Path.GetTempPath() + "track01.wav";

			// Create command line
			string Command = "--quiet --decode \"" + flacFile + "\" \"" + waveFile + "\"";

			// Removes any WAV from an earlier run so that an old file cannot pass for new output;
			// a failed delete is ignored.
			DeleteFile(waveFile);

			if (File.Exists(flacFile) == false)
			{
				SetLastError(2, "", true); // file not found
				return 0;
			}

			// Run process
			var p_info = new ProcessStartInfo();
			p_info.FileName = Lame();
			p_info.Arguments = Command;
			p_info.CreateNoWindow = true;
			p_info.UseShellExecute = false;
			var p = Process.Start(p_info);

			// Wait for the process to be finished
			while (p.HasExited == false)
			{
				// Polls every 200 ms and blocks the calling thread until the decoder exits.
				Thread.Sleep(200);
			}

			int exitCode = p.ExitCode;

			if (exitCode != 0)
			{
				// The decoder's exit code is stored as the error number and run through the Win32
				// lookup, so exit code 2 reads "File not found".
				SetLastError(exitCode, "Error during MP3 decompression.", true);
				return 0;
			}
			return 1;
		}

		/// <summary>
		/// Return the MP3 converter path
		/// </summary>
		/// <returns>path</returns>
		private static string Lame()
		{
			string Executable = System.Windows.Forms.Application.ExecutablePath;

			// The x64 test comes last, so it wins if both flags are set; if neither is set, the
			// application's own path is returned.
			if (uIs86 == true)
			{
				Executable = Path.GetDirectoryName(Executable) + @"\" + LAME_EXEx86;
			}
			if (uIs64 == true)
			{
				Executable = Path.GetDirectoryName(Executable) + @"\" + LAME_EXEx64;
			}
			return Executable;
		}

		/// <summary>
		/// Clear all tag
		/// </summary>
		private static void ClearTagValues()
		{
			uSamplingFrequency = 0;
			uBitRate = 0;
			// The encoding is always reported as "MP3", whatever the file holds.
			uEncoding = "MP3";
		}

		/// <summary>
		/// Read MP3 metadata
		/// </summary>
		/// <param name="metaFile">MP3 file</param>
		/// <returns>Always 1</returns>
		public static int GetMetaData(string metaFile)
		{
			// Order matters: the tag readers run first and ReadMp3Header last, so bitrate and
			// frequency come from the first audio frame.
			ClearTagValues();
			
			ReadID3v1(metaFile);
			ReadID3(metaFile);
			ReadMp3Header(metaFile);

			return 1;
		}

		/// <summary>
		/// Read ID3v1 tags
		/// </summary>
		/// <param name="mp3File">MP3 file name</param>
		/// <returns>1 if a tag was found, else 0</returns>
		private static int ReadID3v1(string mp3File)
		{
			uint l;

			IntPtr r = IntPtr.Zero;
			r = CreateFile(mp3File, FILE_READ_DATA, FILE_SHARE_READ, 0, OPEN_EXISTING, 0, 0);
			if (r.ToInt32() == -1)
			{
				return 0;
			}

			byte[] Buffer = new byte[30];

			// An ID3v1 tag takes up the last 128 bytes of the file and starts with "TAG".
			SetFilePointerEx(r, -128, IntPtr.Zero, FILE_END);
			ReadFile(r, Buffer, 3, out l, 0);
			if (ToString(Buffer, 3) != "TAG")
			{
				CloseHandle(r);
				return 0;
			}

			IDTag.ReadChunkID3v1(r);

			CloseHandle(r);
			return 1;
		}

		/// <summary>
		/// Read ID3 tags
		/// </summary>
		/// <param name="mp3File">MP3 file name</param>
		/// <returns>1 if the file was opened, else 0</returns>
		private static int ReadID3(string mp3File)
		{
			IntPtr r = IntPtr.Zero;
			r = CreateFile(mp3File, FILE_READ_DATA, FILE_SHARE_READ, 0, OPEN_EXISTING, 0, 0);
			if (r.ToInt32() == -1)
			{
				return 0;
			}

			IDTag.ReadChunkID3(r, 0);

			CloseHandle(r);
			return 1;
		}

		/// <summary>
		/// Read MP3 header
		/// </summary>
		/// <param name="mp3File">File name</param>
		/// <returns>1 is success, else 0</returns>
		private static int ReadMp3Header(string mp3File)
		{
			uint l2;
			uint l3;
			byte[] Buffer = new byte[16];

			IntPtr r = IntPtr.Zero;
			r = CreateFile(mp3File, FILE_READ_DATA, FILE_SHARE_READ, 0, OPEN_EXISTING, 0, 0);
			if (r.ToInt32() == -1)
			{
				return 0;
			}

			// skip ID3 header
			if (ReadFile(r, Buffer, 10, out l2, 0) != 0)
			{
				if (ToString(Buffer, 3) == "ID3")
				{
					// The ID3v2 size is syncsafe, so each byte adds 7 bits, most significant byte
					// first. Bytes 00 00 02 01 give (2 << 7) | 1 = 257.
					l3 = Buffer[9];
					l2 = Buffer[8];
					l2 <<= 7;
					l3 |= l2;
					l2 = Buffer[7];
					l2 <<= 14;
					l3 |= l2;
					l2 = Buffer[6];
					l2 <<= 21;
					l3 |= l2;
					// The size does not include the 10-byte header already read, so a relative
					// seek from here lands just after the tag.
					SetFilePointer(r, (int)l3, 0, FILE_CURRENT);
				}
				else
				{
					// If there is no ID3v2 tag, the scan starts at the first byte.
					SetFilePointer(r, 0, 0, FILE_BEGIN);
				}

				// Sync Tag AAAAAAAA AAABBCCD EEEEffGH IIJJKLMM (01111111 11111010)
				l3 = 32768;
				// Only the first 32 KB after the tag are searched for a frame header.
				Buffer = new byte[(int)l3];
				if (ReadFile(r, Buffer, l3, out l2, 0) != 0)
				{
					// Stopping two bytes early keeps Buffer[p + 2] inside the array.
					l3 -= 2;

					// find synchro word
					int l;
					int p = 0;
					bool IsOk = false;
					do
					{
						// A frame sync is 11 set bits: 0xFF followed by a byte whose top three
						// bits are set.
						if (Buffer[p] == 255)
						{
							l = Buffer[p + 1];
							l &= 0xE0;
							if (l == 0xE0)
							{
								IsOk = true;
							}
						}

						if (IsOk == true)
						{
							break;
						}

						p++;
					}
					while (p != l3);

					if (IsOk == true)
					{
						// The handle can be closed here because every remaining byte needed is
						// already in Buffer.
						CloseHandle(r);

						p++; // skip sync
						l = Buffer[p];
						p++;
						// Version id: 3 = MPEG-1, 2 = MPEG-2, 0 = MPEG-2.5. Any other value leaves
						// i1 at 0.
						int b1 = (l & 0x18);
						b1 >>= 3; // id

						int b2 = (l & 0x06);
						b2 >>= 1; // layer

						l = Buffer[p];
						int b3 = (l & 0xF0);
						// Index 0 (free format) and index 15 both map to 0 in every row.
						b3 >>= 4; // bit rate


						uint[,] bitRateTable =
						{
							{ 0,  32,  64,  96, 128, 160, 192,  224,  256,  288,  320,  352,  384,  416,  448, 0 },
							{ 0,  32,  48,  56,  64,  80,  96,  112,  128,  160,  192,  224,  256,  320,  384, 0 },
							{ 0,  32,  40,  48,  56,  64,  80,  96,  112,  128,  160,  192,  224,  256,  320, 0 },
							{ 0,  32,  48,  56,  64,  80,  96,  112,  128,  144,  160,  176,  192,  224,  256, 0 },
							{ 0,   8,  16,  24,  32,  40,  48,   56,   64,   80,   96,  112,  128,  144,  160, 0 }
						};
						int i1 = 0;
						if (b1 == 3) // 11
						{
							switch (b2)
							{
								case 3: // 1 1 Layer I
									i1 = 0;
									break;
								case 2: // 1 0 Layer II
									i1 = 1;
									break;
								case 1: // 0 1 Layer III
									i1 = 2;
									break;
							}
						}
						if (b1 == 2) // 10
						{
							switch (b2)
							{
								case 3: // 1 1 Layer I
									i1 = 3;
									break;
								case 2: // 1 0 Layer II
									i1 = 4;
									break;
								case 1: // 0 1 Layer III
									i1 = 4;
									break;
							}
						}
						if (b1 == 0) // 00
						{
							switch (b2)
							{
								case 3: // 1 1 Layer I
									i1 = 3;
									break;
								case 2: // 1 0 Layer II
									i1 = 4;
									break;
								case 1: // 0 1 Layer III
									i1 = 4;
									break;
							}
						}

						int b4 = (l & 0x0C);
						// Index 3 gives 0 in every row.
						b4 >>= 2;  //Sampling rate frequency index (values are in Hz)

						// Rows are indexed directly by the version id, so row 1 gives 0. For
						// example, version 3 with index 0 gives 44100.
						uint[,] samplingRateTable =
						{
							{ 11025,	12000,	8000,	0 },
							{ 0,		0,		0,		0 },
							{ 22050,	24000,	16000,	0 },
							{ 44100,	48000,	32000,	0 }
						};

						uBitRate = bitRateTable[i1, b3];
						// A file with no sync in the scanned range keeps the zeros set by
						// ClearTagValues.
						uSamplingFrequency = samplingRateTable[b1,b4];

						return 1;
					}
				}
			}
			CloseHandle(r);
			return 0;
		}

		private static string ToString(byte[] data, int length)
		{
			// Decodes with the system ANSI code page and trims trailing nulls, so a short or
			// padded field still compares equal.
			return System.Text.Encoding.Default.GetString(data, 0, length).Trim('\0');
		}

	}
}
