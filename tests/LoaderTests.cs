using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Xunit;

namespace Project.Tests
{
	// The MP3 loader (bin/mp3.exe) with the parent's part done here through the stand-in: the two named
	// sections Local\0C21844 (PCMREADER) and Local\1C21844 (PCM buffer), then CreateProcessW and a wait.
	public unsafe class LoaderTests
	{
		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		static extern IntPtr CreateFileMappingW(IntPtr hFile, IntPtr lpAttributes, Int32 flProtect, UInt32 dwMaximumSizeHigh, UInt32 dwMaximumSizeLow, String lpName);
		[DllImport("kernel32.dll", SetLastError = true)]
		static extern IntPtr MapViewOfFile(IntPtr hFileMappingObject, Int32 dwDesiredAccess, UInt32 dwFileOffsetHigh, UInt32 dwFileOffsetLow, IntPtr dwNumberOfBytesToMap);
		[DllImport("kernel32.dll", SetLastError = true)]
		static extern Int32 UnmapViewOfFile(IntPtr lpBaseAddress);
		[DllImport("kernel32.dll", SetLastError = true)]
		static extern Int32 CloseHandle(IntPtr hObject);
		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		static extern Int32 CreateProcessW(String lpApplicationName, String lpCommandLine, IntPtr lpProcessAttributes, IntPtr lpThreadAttributes,
			Int32 bInheritHandles, Int32 dwCreationFlags, IntPtr lpEnvironment, String lpCurrentDirectory, byte[] lpStartupInfo, out PROCESS_INFORMATION lpProcessInformation);
		[DllImport("kernel32.dll", SetLastError = true)]
		static extern Int32 WaitForSingleObject(IntPtr hHandle, Int32 dwMilliseconds);

		struct PROCESS_INFORMATION { public IntPtr hProcess, hThread; public Int32 dwProcessId, dwThreadId; }

		struct PCMREADER // layout of 003_Project/src/Program.cs
		{
			public UInt32 ThreadStatus, ReturnCode;
			public Int32 QueryUser;
			public UInt32 DevicePeriod;
			public Int32 ProcessPriority, ThreadPriority, AvTask, AvThreadPriority;
			public UInt32 SamplingFrequency, BitDepth;
			public Int64 PcmBufferLength, PcmBufferIndex, TrackLength, ProgressValue;
		}

		static string Root()
		{
			string d = Path.GetDirectoryName(typeof(LoaderTests).Assembly.Location);
			while (!File.Exists(Path.Combine(d, "Project.sln")))
				d = Path.GetDirectoryName(d.TrimEnd('/'));
			return d;
		}

		static void Run(string file, string args)
		{
			var p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardError = true });
			p.StandardError.ReadToEnd();
			p.WaitForExit();
			Assert.Equal(0, p.ExitCode);
		}

		static byte[] WavData(string wav)
		{
			byte[] b = File.ReadAllBytes(wav);
			int i = 12;
			while (BitConverter.ToInt32(b, i) != 0x61746164) // "data"
				i += 8 + BitConverter.ToInt32(b, i + 4);
			byte[] data = new byte[BitConverter.ToInt32(b, i + 4)];
			Array.Copy(b, i + 8, data, 0, data.Length);
			return data;
		}

		// Loads one file into the buffer at PcmBufferIndex; returns the final ThreadStatus.
		static uint Load(PCMREADER* config, string file)
		{
			byte[] startup = new byte[104];
			startup[0] = 104;
			PROCESS_INFORMATION pi;
			string loader = Path.Combine(Root(), "bin", "mp3.exe");
			Assert.Equal(1, CreateProcessW(loader, " \"" + file + "\"", IntPtr.Zero, IntPtr.Zero, 0, 0, IntPtr.Zero, null, startup, out pi));
			Assert.Equal(0, WaitForSingleObject(pi.hProcess, -1));
			CloseHandle(pi.hThread);
			CloseHandle(pi.hProcess);
			return config->ThreadStatus;
		}

		[Fact]
		public void LoaderDecodesMp3IntoSharedBuffer()
		{
			string dir = Path.Combine(Path.GetTempPath(), "loadertest" + Process.GetCurrentProcess().Id);
			Directory.CreateDirectory(dir);
			const long length = 4 << 20;
			IntPtr hConfig = CreateFileMappingW(new IntPtr(-1), IntPtr.Zero, 4, 0, 72, "Local\\0C21844");
			IntPtr hBuffer = CreateFileMappingW(new IntPtr(-1), IntPtr.Zero, 4, 0, (uint)length, "Local\\1C21844");
			PCMREADER* config = (PCMREADER*)MapViewOfFile(hConfig, 2, 0, 0, IntPtr.Zero);
			byte* buffer = (byte*)MapViewOfFile(hBuffer, 2, 0, 0, IntPtr.Zero);
			try
			{
				config->PcmBufferLength = length;
				long index = 0;
				foreach (double seconds in new[] { 0.6, 1.7 })
				{
					string wav = Path.Combine(dir, seconds + ".wav"), mp3 = Path.Combine(dir, seconds + ".mp3"), decoded = mp3 + ".wav";
					Run("sox", "-n -r 44100 -c 2 -b 16 \"" + wav + "\" synth " + seconds + " sine 440");
					Run("lame", "--quiet \"" + wav + "\" \"" + mp3 + "\"");
					Run("lame", "--quiet --decode \"" + mp3 + "\" \"" + decoded + "\"");
					byte[] expected = WavData(decoded);
					config->PcmBufferIndex = index;

					Assert.Equal(0x120u, Load(config, mp3));
					Assert.Equal(expected.Length, config->TrackLength);
					Assert.Equal(index + expected.Length, config->PcmBufferIndex);
					byte[] actual = new byte[expected.Length];
					Marshal.Copy((IntPtr)(buffer + index), actual, 0, actual.Length);
					Assert.Equal(expected, actual);
					index = config->PcmBufferIndex;
				}
				Assert.Equal(0xC0000034u, Load(config, Path.Combine(dir, "missing.mp3")));
			}
			finally
			{
				UnmapViewOfFile((IntPtr)config);
				UnmapViewOfFile((IntPtr)buffer);
				CloseHandle(hConfig);
				CloseHandle(hBuffer);
				Directory.Delete(dir, true);
			}
		}
	}
}
