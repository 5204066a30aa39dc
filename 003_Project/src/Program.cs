/*
 * Decodes an audio file named as the last quoted argument of the command line into a temporary WAV
 * file with an external converter, then copies that file's data chunk into a shared-memory PCM
 * buffer belonging to another process. Two named file mappings are shared with that process: one
 * holds a PCMREADER control block (buffer length, write index, progress, stop request, status),
 * the other holds the PCM buffer itself. Main runs the steps in order: open both mappings, run the
 * converter hidden and wait for it, open the WAV through the native NT file API, walk its chunks
 * to the data chunk, check that it fits, then read it in pieces while updating progress and
 * polling for a stop. On every exit path after the config view is mapped, the final status code is
 * written into ThreadStatus before the views are released.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.CodeDom.Compiler;
using System.Configuration;

namespace Project
{
	static class Program
	{
		/// <summary>
		/// GetFileToLoad reads the raw command line through this and the two imports below, copying
		/// it into a StringBuilder sized to lstrlen characters.
		/// </summary>
		[DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
		private static extern IntPtr GetCommandLine();

		[DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
		public static extern Int32 lstrlen(IntPtr strSource);

		[DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
		public static extern void lstrcpy(System.Text.StringBuilder lpString1, IntPtr lpString2);

		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern IntPtr CreateFileMappingW(Int32 hFile, IntPtr lpAttributes, Int32 flProtect,
														UInt32 dwMaximumSizeHigh, UInt32 dwMaximumSizeLow, String lpName);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern IntPtr OpenFileMappingW(Int32 dwDesiredAccess, Int32 bInheritHandle, String lpName);

		[DllImport("kernel32.dll", SetLastError = true)]
		private static extern IntPtr MapViewOfFile(IntPtr hFileMappingObject, Int32 dwDesiredAccess,
												   UInt32 dwFileOffsetHigh, UInt32 dwFileOffsetLow, Int64 dwNumberOfBytesToMap);
		[DllImport("kernel32.dll", SetLastError = true)]
		private static extern Int32 UnmapViewOfFile(IntPtr lpBaseAddress);
		[DllImport("kernel32.dll", SetLastError = true)]
		private static extern Int32 CloseHandle(IntPtr hObject);

		[DllImport("kernel32.dll", SetLastError = true)]
		private static extern Int32 SetFilePointerEx(IntPtr hFile, Int64 liDistanceToMove, int nullPointer, Int32 dwMoveMethod);
		[DllImport("kernel32.dll", SetLastError = true)]
		private static extern Int32 SetFilePointerEx(IntPtr hFile, Int64 liDistanceToMove, ref Int64 lpNewFilePointer, Int32 dwMoveMethod);
		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern Int32 DeleteFile(String lpFileName);
		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern UInt32 GetFileAttributes(String lpFileName);
		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern Int32 GetTempPath(Int32 nBufferLength, System.Text.StringBuilder lpBuffer);
		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern Int32 GetCurrentDirectory(Int32 nBufferLength, System.Text.StringBuilder lpBuffer);
		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern Int32 GetModuleFileName(IntPtr hModule, System.Text.StringBuilder lpFilename, Int32 nSize);
		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern Int32 CreateProcess(String lpApplicationName, String lpCommandLine, IntPtr lpProcessAttributes, IntPtr lpThreadAttributes,
												  Int32 bInheritHandles, Int32 dwCreationFlags, IntPtr lpEnvironment, String lpCurrentDirectory,
												  [In] ref  STARTUPINFO lpStartupInfo,
												  out  PROCESS_INFORMATION lpProcessInformation);
		[DllImport("kernel32.dll", SetLastError = true)]
		private static extern Int32 WaitForSingleObject(IntPtr hHandle, Int32 dwMilliseconds);

		/// <summary>
		/// RtlInitUnicodeString, NtOpenFile and the NtReadFile overloads open and read the decoded
		/// WAV file; each returns an NTSTATUS that Main compares with STATUS_SUCCESS and keeps in
		/// ReturnStatus.
		/// </summary>
		[DllImport("ntdll.dll", CharSet = CharSet.Unicode)]
		private static extern void RtlInitUnicodeString(out UNICODE_STRING DestinationString, String SourceString);
		[DllImport("ntdll.dll")]
		private static extern UInt32 NtOpenFile(out IntPtr FileHandle, Int32 DesiredAccess,
												ref OBJECT_ATTRIBUTES ObjectAttributes, out IO_STATUS_BLOCK IoStatusBlock,
												Int32 ShareAccess, Int32 OpenOptions);
		[DllImport("ntdll.dll")]
		private static extern UInt32 NtReadFile(IntPtr FileHandle, IntPtr Event, IntPtr ApcRoutine, IntPtr ApcContext,
												out IO_STATUS_BLOCK IoStatusBlock, IntPtr Buffer, UInt32 Length, ref Int64 ByteOffset, IntPtr Key);
		[DllImport("ntdll.dll")]
		private static extern UInt32 NtReadFile(IntPtr FileHandle, IntPtr Event, IntPtr ApcRoutine, IntPtr ApcContext,
												out IO_STATUS_BLOCK IoStatusBlock, IntPtr Buffer, UInt32 Length, IntPtr ByteOffset, IntPtr Key);
		/// <summary>
		/// Same NtReadFile entry point, but the buffer address is passed as a 64-bit integer, so
		/// Main can hand over a computed address inside the mapped PCM buffer (base plus index plus
		/// bytes already read).
		/// </summary>
		[DllImport("ntdll.dll", EntryPoint = "NtReadFile")]
		private static extern UInt32 NtReadFile64(IntPtr FileHandle, IntPtr Event, IntPtr ApcRoutine, IntPtr ApcContext,
												  out IO_STATUS_BLOCK IoStatusBlock, Int64 Buffer, UInt32 Length, IntPtr ByteOffset, IntPtr Key);
		[DllImport("ntdll.dll", EntryPoint = "NtReadFile")]
		private static extern UInt32 NtReadFile86(IntPtr FileHandle, IntPtr Event, IntPtr ApcRoutine, IntPtr ApcContext,
												  out IO_STATUS_BLOCK IoStatusBlock, UInt32 Buffer, UInt32 Length, IntPtr ByteOffset, IntPtr Key);
		/// <summary>
		/// Called with FilePositionInformation and an 8-byte Int64, so it reads (and
		/// NtSetInformationFile sets) the current byte offset that NtReadFile calls with a null
		/// ByteOffset start from.
		/// </summary>
		[DllImport("ntdll.dll")]
		private static extern UInt32 NtQueryInformationFile(IntPtr FileHandle, out IO_STATUS_BLOCK IoStatusBlock,
															ref Int64 FileInformation, UInt32 Length, FILE_INFORMATION_CLASS FileInformationClass);
		[DllImport("ntdll.dll")]
		private static extern UInt32 NtSetInformationFile(IntPtr FileHandle, out IO_STATUS_BLOCK IoStatusBlock,
														  ref Int64 FileInformation, UInt32 Length, Project.Program.FILE_INFORMATION_CLASS FileInformationClass);
		/// <summary>
		/// A negative Interval means a relative wait in 100-nanosecond units; Main calls this once,
		/// after the last byte of the track has been read.
		/// </summary>
		[DllImport("ntdll.dll")]
		private static extern UInt32 NtDelayExecution(Boolean Alertable, ref Int64 Interval);
		[DllImport("ntdll.dll")]
		private static extern UInt32 NtQuerySystemTime(out Int64 SystemTime);
		[DllImport("ntdll.dll")]
		private static extern UInt32 NtClose(IntPtr Handle);

		/// <summary>
		/// OpenFileMappingW only opens these names, so the controlling process must create both
		/// mappings before this program starts; the first holds a PCMREADER block and the second
		/// the PCM buffer the track is copied into.
		/// </summary>
		private const String CONFIG_MAPPING = "Local\\0C21844";
		private const String BUFFER_MAPPING = "Local\\1C21844";
		/// <summary>
		/// Native NTSTATUS values and the custom codes below all end up in ReturnStatus, which Main
		/// finally writes into PCMREADER.ThreadStatus.
		/// </summary>
		private const uint STATUS_SUCCESS = 0x0;
		private const uint STATUS_INVALID_PARAMETER_1 = 0xC00000EF;
		private const uint STATUS_OBJECT_NAME_NOT_FOUND = 0xC0000034;
		private const uint STATUS_OBJECT_TYPE_MISMATCH = 0xc0000024;
		private const uint STATUS_RANGE_NOT_FOUND = 0xC000028C;
		private const uint STATUS_END_OF_FILE = 0xC0000011;
		private const uint STATUS_INVALID_BUFFER_SIZE = 0xC0000206;
		private const uint STATUS_BUFFER_TOO_SMALL = 0xE0000206;
		public const uint STATUS_OBJECT_NOT_FOUND = 0xA0000007;
		private const uint STATUS_TRANSLATION_COMPLETE = 0x120;
		/// <summary>
		/// Compared with PCMREADER.QueryUser after each read; only USER_QUERY_STOP ends the copy
		/// loop early, since PLAY and NOP share the value 0.
		/// </summary>
		private const Int32 USER_QUERY_NOP = 0;
		private const Int32 USER_QUERY_PLAY = 0;
		private const Int32 USER_QUERY_STOP = 1;
		private const Int32 USER_QUERY_PAUSE = 2;
		private const uint STATUS_THREAD_SUCCESS = 0x0;
		/// <summary>
		/// Written to ThreadStatus as the work advances: STARTING once the config view is mapped,
		/// RUNNING once the data chunk is found and fits, ABORTED when a stop request ends the
		/// copy.
		/// </summary>
		private const uint STATUS_THREAD_STARTING = 0x60010000;
		private const uint STATUS_THREAD_RUNNING = 0x60010001;
		private const uint STATUS_THREAD_ABORTED = 0x60010002;
		private const Int32 INVALID_HANDLE_VALUE = -1;
		private const Int32 PAGE_READWRITE = 0x04;
		private const Int32 FILE_MAP_WRITE = 0x0002;
		private const Int32 FILE_MAP_READ = 0x0004;
		private const Int32 FILE_SHARE_READ = 0x00000001;
		private const Int32 FILE_READ_DATA = 0x00000001;
		private const Int32 FILE_SYNCHRONOUS_IO_NONALERT = 0x00000020;
		private const Int32 FILE_NON_DIRECTORY_FILE = 0x00000040;
		private const Int32 SYNCHRONIZE = 0x00100000;
		private const Int32 FILE_SEQUENTIAL_ONLY = 0x00000004;
		private const UInt32 FILE_USE_FILE_POINTER_POSITION = 0xFFFFFFFE;
		private const UInt32 INVALID_FILE_ATTRIBUTES = 0xFFFFFFFF;
		private const Int32 STARTF_USESHOWWINDOW = 1;
		private const Int32 SW_HIDE = 0;
		private const Int32 SW_NORMAL = 1;
		private const Int32 INFINITE = -1;

		public enum FILE_INFORMATION_CLASS : int
		{
			FilePositionInformation = 14,
			FileAlignmentInformation = 17,
			FileEndOfFileInformation = 20
		}
		public struct IO_STATUS_BLOCK
		{
			public UInt32 status;
			public IntPtr information;
		}

		public struct UNICODE_STRING
		{
			public UInt16 Length;
			public UInt16 MaximumLength;
			public IntPtr Buffer;
		}

		public struct OBJECT_ATTRIBUTES
		{
			public Int32 Length;
			public IntPtr RootDirectory;
			public IntPtr ObjectName;
			public UInt32 Attributes;
			public IntPtr SecurityDescriptor;
			public IntPtr SecurityQualityOfService;
		}

		/// <summary>
		/// Control block laid over the first named mapping, so its field order and sizes are shared
		/// with the other process. Main reads PcmBufferLength, PcmBufferIndex and QueryUser and
		/// writes ThreadStatus, TrackLength, ProgressValue and, on success, the advanced
		/// PcmBufferIndex.
		/// </summary>
		public struct PCMREADER // Pcm Reader structure can be located through Named Memory Mapping
		{
			public UInt32 ThreadStatus;
			public UInt32 ReturnCode;
			public Int32 QueryUser;
			public UInt32 DevicePeriod;
			public Int32 ProcessPriority; // 0=REALTIME 1=HIGH 2=NORMAL
			public Int32 ThreadPriority; // for Xp: 0=TIME_CRITICAL 1=HIGHEST 2=ABOVE_NORMAL 3=NORMAL for Win7: 0=15 1=2 2=1 3=0
			public Int32 AvTask; // returned Task index
			public Int32 AvThreadPriority; // returned AvSetMmThreadPriority
			public UInt32 SamplingFrequency;
			public UInt32 BitDepth;
			public Int64 PcmBufferLength;
			public Int64 PcmBufferIndex;
			public Int64 TrackLength; // File Input
			public Int64 ProgressValue; // Working index
		}

		public struct PROCESS_INFORMATION
		{
			public IntPtr hProcess;
			public IntPtr hThread;
			public Int32 dwProcessId;
			public Int32 dwThreadId;
		}
		
		/// <summary>
		/// Mirrors the native STARTUPINFOW layout; Main sets cb to 104 or 68, the native size at
		/// 64- and 32-bit pointer width, and uses only the show-window fields.
		/// </summary>
		public struct STARTUPINFO
		{
			public Int32 cb;
			public String lpReserved;
			public String lpDesktop;
			public String lpTitle;
			public Int32 dwX;
			public Int32 dwY;
			public Int32 dwXSize;
			public Int32 dwYSize;
			public Int32 dwXCountChars;
			public Int32 dwYCountChars;
			public Int32 dwFillAttribute;
			public Int32 dwFlags;
			public Int16 wShowWindow;
			public Int16 cbReserved2;
			public IntPtr lpReserved2;
			public IntPtr hStdInput;
			public IntPtr hStdOutput;
			public IntPtr hStdError;
		}

		static private IntPtr NULL = IntPtr.Zero;

		/// <summary>
		/// Fills OBJECT_ATTRIBUTES for NtOpenFile, with Length set to the structure size and
		/// ObjectName set to the address of the caller's UNICODE_STRING, so that variable must stay
		/// in scope and unchanged until NtOpenFile has run.
		/// </summary>
		private unsafe static void InitializeObjectAttributes(out OBJECT_ATTRIBUTES InitializedAttributes,
															  ref UNICODE_STRING ObjectName,
															  UInt32 Attributes,
															  IntPtr RootDirectory,
															  IntPtr SecurityDescriptor)
		{
			fixed
			(
				UNICODE_STRING* PointerToUnicodeString = &ObjectName
			)
			{
			InitializedAttributes.Length = sizeof(OBJECT_ATTRIBUTES);
			InitializedAttributes.RootDirectory = RootDirectory;
			InitializedAttributes.Attributes = Attributes;
			InitializedAttributes.ObjectName = (IntPtr)PointerToUnicodeString;
			InitializedAttributes.SecurityDescriptor = SecurityDescriptor;
			InitializedAttributes.SecurityQualityOfService = NULL;
			}
		}

		[STAThread]
		static unsafe void Main(string[] args)
		{
			// Stays 0 (STATUS_SUCCESS) unless a step fails; each failure path sets it before
			// jumping, and its final value is reported through ThreadStatus.
			uint ReturnStatus = 0;
			String FileName;
			UInt32 FileAttributes;
			int i;

			FileName = String.Empty;

			// get internal configuration from external process

			IntPtr hConfigMapping = OpenFileMappingW((FILE_MAP_WRITE), 0, CONFIG_MAPPING);
			// Without the config mapping there is nowhere to report status, so the program exits
			// without writing anything.
			if (hConfigMapping == NULL)
			{
				return;
			}

			IntPtr lpConfigMapPCM = MapViewOfFile(hConfigMapping, (FILE_MAP_WRITE), 0, 0, 0);
			// PtrConfig points straight into the shared view, so each write through it is visible
			// to the other process at once.
			PCMREADER* PtrConfig = (PCMREADER*)lpConfigMapPCM.ToPointer();

			// thread starting
			PtrConfig->ThreadStatus = (STATUS_THREAD_STARTING);
			
			// Snapshot of the buffer capacity and of the offset where this track's PCM bytes will
			// start; both are checked against the data chunk size before any copy.
			Int64 ConfigBufferLength = PtrConfig->PcmBufferLength;
			Int64 ConfigBufferIndex = PtrConfig->PcmBufferIndex;

			Int64 TrackLength = PtrConfig->TrackLength;

			// redirected output buffers

			IntPtr hBufferMapping = OpenFileMappingW((FILE_MAP_WRITE), 0, BUFFER_MAPPING);
			// Conversion and copying happen only when the PCM buffer mapping exists; otherwise
			// ReturnStatus stays 0 and only that is written back.
			if (hBufferMapping != NULL)
			{
			IntPtr lpBufferMapPCM = MapViewOfFile(hBufferMapping, (FILE_MAP_WRITE), 0, 0, 0);

			// configuration file

			i = 255;
			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			sb = new System.Text.StringBuilder(i);
			// Fills sb with this executable's full path (up to 255 characters); cutting at the
			// last backslash keeps its directory, e.g. C:\app\x.exe gives C:\app, where the
			// converter executable must be.
			i = GetModuleFileName(NULL, sb, i);
			string sep = "\\";
			String ExecutablePath = sb.ToString();
			int j = ExecutablePath.LastIndexOf(sep);
			ExecutablePath = ExecutablePath.Substring(0, j);
			String ConverterPath = ExecutablePath + "\\lame.exe";

			// A missing converter ends with STATUS_OBJECT_NOT_FOUND before any file is touched.
			FileAttributes = GetFileAttributes(ConverterPath);
			if (FileAttributes == INVALID_FILE_ATTRIBUTES)
			{
				ReturnStatus = (STATUS_OBJECT_NOT_FOUND);
				goto Dispose;
			}

			// GetFileToLoad returns the name length, so 0 means the command line did not end in a
			// quoted file name.
			i = GetFileToLoad(out FileName);
			if (i == 0)
			{
				ReturnStatus = STATUS_INVALID_PARAMETER_1;
				goto Dispose;
			}

			// The first call with a zero-length buffer returns the needed size, and the second
			// fills a StringBuilder of that capacity; the returned path ends with a backslash, so
			// the WAV name is appended directly.
			i = GetTempPath(0, sb);
			sb = new System.Text.StringBuilder(i);
			i = GetTempPath(sb.Capacity, sb);
			// The target is deleted next, result ignored, so a file left by an earlier run cannot
			// be opened and read if the converter writes nothing.
			String DstFile = sb.ToString() + "track01.wav";

			// delete target file in advance
				DeleteFile(DstFile);
			
			String SrcFile = FileName;
			FileAttributes = GetFileAttributes(SrcFile);
			if (FileAttributes == INVALID_FILE_ATTRIBUTES)
			{
				ReturnStatus = (STATUS_OBJECT_NAME_NOT_FOUND);
				goto Dispose;
			}

			// inherit shows if this is a GUI or Console process

			PROCESS_INFORMATION ProcessInformation = new PROCESS_INFORMATION();
			STARTUPINFO StartupInfo = new STARTUPINFO();
			// The converter runs with its window hidden; no handles are inherited, creation flags
			// are 0 and the current directory is inherited.
			StartupInfo.dwFlags = (STARTF_USESHOWWINDOW);
			StartupInfo.wShowWindow = (SW_HIDE);

			if (IntPtr.Size == 8)
				StartupInfo.cb = 104;
			if (IntPtr.Size == 4)
				StartupInfo.cb = 68;
			String commandLine = "--quiet --decode \"" + SrcFile + "\" \"" + DstFile + "\"";
			i = CreateProcess(ConverterPath, commandLine, NULL, NULL, 0, 0, NULL, null, ref StartupInfo, out ProcessInformation);
			if (i != 1)
			{
				ReturnStatus = (2); //ERROR_FILE_NOT_FOUND
				goto Dispose;
			}

			// Blocks until the converter exits, so the WAV file is complete before it is opened;
			// the exit code is not checked, so a failed conversion shows up later as a failed open
			// or a bad header.
			WaitForSingleObject(ProcessInformation.hProcess, INFINITE);
			CloseHandle(ProcessInformation.hThread);
			CloseHandle(ProcessInformation.hProcess);

			FileName = DstFile;
			// NtOpenFile takes an NT object path, so the Win32 path gets the \??\ prefix, e.g.
			// C:\Tmp\track01.wav becomes \??\C:\Tmp\track01.wav; no RootDirectory is given.
			FileName = @"\??\" + FileName;

			UNICODE_STRING UnicodeString;
			RtlInitUnicodeString(out UnicodeString, FileName);

			// .NET STRUCT-> USEFUL NOTE: without initialize var will be empty at call point!

			OBJECT_ATTRIBUTES ObjectAttributes;
			InitializeObjectAttributes(out ObjectAttributes, ref UnicodeString, 0, NULL, NULL);
			
			// SYNCHRONIZE goes with FILE_SYNCHRONOUS_IO_NONALERT, which makes each NtReadFile with
			// a null ByteOffset read at the current position and advance it; the chunk walk and
			// the copy below rely on that.
			Int32 DesiredAccess = (SYNCHRONIZE | FILE_READ_DATA);
			Int32 OpenOptions = (FILE_SEQUENTIAL_ONLY | FILE_SYNCHRONOUS_IO_NONALERT | FILE_NON_DIRECTORY_FILE);

			IntPtr FileHandle = NULL;
			IO_STATUS_BLOCK IoStatusBlock;
			ReturnStatus = NtOpenFile(out FileHandle, DesiredAccess, ref ObjectAttributes, out IoStatusBlock,
								     (FILE_SHARE_READ), OpenOptions);
			if (ReturnStatus != STATUS_SUCCESS)
				goto Dispose;

			// read main header
		
			UInt32 HeaderLength = (0xC);
			// The 12-byte RIFF header: ID at offset 0, size at offset 4, form type at offset 8.
			Byte[] MainHeader = new Byte[HeaderLength];

			// allocate in heap

			fixed (Byte* pSector = MainHeader)
			{
			IntPtr Sector = (IntPtr)pSector;
				ReturnStatus = NtReadFile(FileHandle, NULL, NULL, NULL, out IoStatusBlock, Sector, HeaderLength, NULL, NULL);
			}

			// failed :(

			if (ReturnStatus != STATUS_SUCCESS)
				goto Close;

			fixed (Byte* pSector = MainHeader)
			{
				// Both checks read little-endian Int32 values; either mismatch gives
				// STATUS_OBJECT_TYPE_MISMATCH.
				Int32* p32 = (Int32*)pSector;

				// skip RIFF
				i = *(Int32*)p32;
				if (i != 0x46464952) // ok
					ReturnStatus = STATUS_OBJECT_TYPE_MISMATCH;

				// WAVE within RIFF
				i = *(Int32*)(p32 + 2);
				if (i != 0x45564157) // ok
					ReturnStatus = STATUS_OBJECT_TYPE_MISMATCH;
			}

			// check register status

			if (ReturnStatus != STATUS_SUCCESS)
				goto Close;

			// read header : skip to data chunk header

			HeaderLength = (0x8);
			// Reuses the 12-byte array for 8-byte chunk headers: chunk ID in the first Int32,
			// chunk length in the second.
			Int32 ChunkLength = 0;
			Int64 FilePosition = 0;
			fixed (Byte* pSector = MainHeader)
			{
			IntPtr Sector = (IntPtr)pSector;
			Int32* p32 = (Int32*)pSector;

			// Walks chunks from offset 12 until the data chunk; its header read leaves the
			// position just after it, which is where copying starts.
			while (true)
				{
					
				ReturnStatus = NtReadFile(FileHandle, NULL, NULL, NULL, out IoStatusBlock, Sector, HeaderLength, NULL, NULL);
				if (ReturnStatus != STATUS_SUCCESS)
					break;

				i = *(Int32*)(p32 + 0);
				ChunkLength = *(Int32*)(p32 + 1);

				if (i == (0x61746164)) // found
					break;
				
				// Any other chunk is skipped by moving the position past its body, padded to an
				// even length: a header read at 12 leaves position 20 and length 16 moves it to
				// 36, while a length of 3 would add 4.
				ReturnStatus = NtQueryInformationFile(FileHandle, out IoStatusBlock, ref FilePosition, 8 + 0, FILE_INFORMATION_CLASS.FilePositionInformation);
				FilePosition += ChunkLength;
				if ((ChunkLength & 1) != 0)
					FilePosition += 1;
	
				ReturnStatus = NtSetInformationFile(FileHandle, out IoStatusBlock, ref FilePosition, 8 + 0, FILE_INFORMATION_CLASS.FilePositionInformation);
				};
			} // unsafe

			// Reaching the end of the file without a data chunk is reported as
			// STATUS_RANGE_NOT_FOUND.
			if (ReturnStatus == STATUS_END_OF_FILE)
				ReturnStatus = STATUS_RANGE_NOT_FOUND;
			if (ReturnStatus != STATUS_SUCCESS)
				goto Close;

			// Configuration Buffer can be inspected or modified in this point before macro processing.

			TrackLength = ChunkLength;
			
			// check for buffer size

			if (ConfigBufferIndex < 0 || TrackLength < 0 || ConfigBufferIndex > ConfigBufferLength ||
				TrackLength > (ConfigBufferLength - ConfigBufferIndex))
			{
				// The track must fit between the write index and the end of the buffer: with
				// length 1000 and index 200 up to 800 bytes fit, so a 900-byte chunk stops here
				// before anything is copied.
				ReturnStatus = STATUS_BUFFER_TOO_SMALL;
				goto Close;
			}

			// thread running
			PCMREADER* PtrState = (PCMREADER*)lpConfigMapPCM.ToPointer();
			// TrackLength is published now so the other process can compare it with ProgressValue
			// while the copy runs.
			PtrState->ThreadStatus = (STATUS_THREAD_RUNNING);
			PtrState->TrackLength = TrackLength;

			Int64 ProcessedBytes = 0;

			// redirect pointer

			IntPtr lpTargetPCM = (IntPtr)(lpBufferMapPCM.ToInt64() + ConfigBufferIndex);

			// realign within universal mod 8 boundaries

			NtQueryInformationFile(FileHandle, out IoStatusBlock, ref FilePosition, 8 + 0, FILE_INFORMATION_CLASS.FilePositionInformation);
			// Reads just enough bytes to bring the file position to a multiple of 8: position 44
			// gives 44 & 7 = 4, so 4 bytes are read and the next read starts at 48; the count is
			// capped by TrackLength for very short tracks.
			if ((FilePosition & 7) != 0)
			{
				UInt32 ReadBufferLength = (UInt32)(8 - (FilePosition & 7));
				if (ReadBufferLength > TrackLength)
					ReadBufferLength = (UInt32)TrackLength;
				ReturnStatus = NtReadFile64(FileHandle, NULL, NULL, NULL, out IoStatusBlock, lpTargetPCM.ToInt64(), ReadBufferLength, NULL, NULL);
				if (ReturnStatus != STATUS_SUCCESS)
					goto Close;
				// IoStatusBlock.information holds the number of bytes actually read; the
				// destination pointer, ProcessedBytes and ProgressValue all advance by that count.
				Int64 SizeOf = (Int64)IoStatusBlock.information.ToPointer();
				ProcessedBytes += SizeOf;
				lpTargetPCM = (IntPtr)(lpTargetPCM.ToInt64() + SizeOf);

				PCMREADER* StatePtr = (PCMREADER*)lpConfigMapPCM.ToPointer();
				StatePtr->ProgressValue += SizeOf; // you can initialize with nonzero value
			}

			// normalize read operations size

			UInt32 DiskAccessUnitLength = (UInt32)(TrackLength / 3);
			DiskAccessUnitLength = (DiskAccessUnitLength >> 3);
			DiskAccessUnitLength = (DiskAccessUnitLength >> 3);
			DiskAccessUnitLength <<= 3;
			if (DiskAccessUnitLength == 0)
				DiskAccessUnitLength = (UInt32)(TrackLength - ProcessedBytes);

			// Negative, so NtDelayExecution treats it as a relative wait in 100-nanosecond units.
			Int64 TimeBaseUnit = -1855851;
			Int32 ExecutionControl;

			// read file into buffer, note IoStatusBlock Length field can be zero then means EOF

			do
			{
				// The last read is shortened so the copy never goes past TrackLength bytes, the
				// size already checked to fit the buffer.
				if (ProcessedBytes + DiskAccessUnitLength > TrackLength)
					DiskAccessUnitLength = (UInt32)(TrackLength - ProcessedBytes);

				ReturnStatus = NtReadFile64(FileHandle, NULL, NULL, NULL, out IoStatusBlock, lpTargetPCM.ToInt64(), DiskAccessUnitLength, NULL, NULL);
				if (ReturnStatus != STATUS_SUCCESS)
					goto Close;
				Int64 SizeOf = (Int64)IoStatusBlock.information.ToPointer();
				ProcessedBytes += SizeOf;
				lpTargetPCM = (IntPtr)(lpTargetPCM.ToInt64() + SizeOf);

				PCMREADER* StatePtr = (PCMREADER*)lpConfigMapPCM.ToPointer();
				StatePtr->ProgressValue += SizeOf; // you can initialize with nonzero value
				// Sampled once per read, so a stop request takes effect only after the current
				// piece has been copied, and at least one read in the loop is issued.
				ExecutionControl = StatePtr->QueryUser;

				// temporize, excessive speed is disturbing and Windows will crash easily

				if (ProcessedBytes == TrackLength)
				{
					NtDelayExecution(false, ref TimeBaseUnit);
					ReturnStatus = STATUS_TRANSLATION_COMPLETE;
					goto Complete;
				}
			}
			while(ExecutionControl != USER_QUERY_STOP);
			
			// stopped by user before the end of the track

			ReturnStatus = STATUS_THREAD_ABORTED;
			// A stopped copy leaves PcmBufferIndex unchanged, although ProgressValue already
			// counts the bytes written.
			goto Close;

			// prepare for execution

			Complete:
			PCMREADER* ConfigPtr = (PCMREADER*)lpConfigMapPCM.ToPointer();
			// The next track is placed after this one: index 200 plus 900 copied bytes gives 1100.
			ConfigBufferIndex += ProcessedBytes;
			ConfigPtr->PcmBufferIndex = (ConfigBufferIndex);	
	
			// finally close nt object reader

			Close:
			NtClose(FileHandle);

			// dispose allocated buffer
			Dispose:
			if (lpBufferMapPCM != NULL)
			{
				// The PCM view and mapping are released here on failure paths as well as on
				// success.
				i = UnmapViewOfFile(lpBufferMapPCM);
				i = CloseHandle(hBufferMapping);
			}
			} // open process

			// copy status code to config buffer
			if (lpConfigMapPCM != NULL)
			{
				PCMREADER* ConfigStatePtr = (PCMREADER*)lpConfigMapPCM.ToPointer();
				// Replaces the STARTING or RUNNING value, so the other process sees 0x120 on
				// completion, STATUS_THREAD_ABORTED after a stop, the failing status otherwise, or
				// 0 when the PCM buffer mapping was missing.
				ConfigStatePtr->ThreadStatus = (ReturnStatus);
				i = UnmapViewOfFile(lpConfigMapPCM);
				i = CloseHandle(hConfigMapping);
			}
		}

		/// <summary>
		/// Takes the source file from the raw command line, which must end in a closing quote; it
		/// scans backward from six characters before the end for the opening quote and returns the
		/// text between the quotes and its length, or 0 if none is found. Example: x "ab.mp3" has
		/// length 10, the quote is found at index 2, and the result is ab.mp3 with length 6.
		/// </summary>
		private static int GetFileToLoad(out String audioFile)
		{
			audioFile = String.Empty;
			IntPtr ptr = GetCommandLine();
			
			int len = lstrlen(ptr);
			System.Text.StringBuilder sb = new System.Text.StringBuilder(len);
			lstrcpy(sb, ptr);

			int i = (len - 1);
			char ch = sb[i];
			if (ch != '"')
				return 0;
			
			i = (len - 6);
		    do
			{
				ch = sb[i];
				if (ch == '"')
					goto Read;
				i--;
			}
			while (i != 0);
			return 0;

			Read:
			i++;
			len--;
			len = len - i;
			audioFile = sb.ToString().Substring(i, len);
			return len;
		}

		/// <summary>
		/// Turns a 32-bit chunk ID into four characters, low byte first, the order the bytes appear
		/// in the file; each zero byte becomes character 0x3A6 so it stays visible. Example:
		/// 0x00004241 gives A, B and two such characters.
		/// </summary>
		private static String FourBytesToString(Int32 SectionName)
		{
			String FourCC = String.Empty;
			for (int i = 0; i != 4; i++)
			{ 
				char c = (char)(SectionName & 0xff);
				if (c == 0)
					c = (char)0x3A6;
				FourCC += c.ToString();
				SectionName = (SectionName >> 8);
			}
			return FourCC;
		}		
	} // class
} // namespace
