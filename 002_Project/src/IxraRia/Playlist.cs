using System;
using System.Collections.Generic;
using System.Security;
using System.Runtime.InteropServices;
using System.Drawing;
using System.IO;
using System.Threading;
using Win32api;
using NTapi;
using Microsoft.Win32.SafeHandles;

namespace IxraRia
{
	/// <summary>
	/// All state is static, so one process holds one user playlist, one working playlist and one
	/// running load or playback; new lists are built as fresh List instances and then assigned to
	/// the fields.
	/// </summary>
	internal static class Playlist
	{
		// Win32
		public struct COPYDATA
		{
			/// <summary>
			/// Pointer-sized tag; together with the byte count and data pointer below this follows
			/// the Win32 COPYDATASTRUCT layout, and ReceiveRemoteFiletoPlay compares the tag with
			/// 32772 before reading the payload.
			/// </summary>
			public IntPtr dataType;
			/// <summary>
			/// Size in bytes, not characters; ReceiveRemoteFiletoPlay halves it to get a character
			/// count.
			/// </summary>
			public int bufferSize;
			/// <summary>
			/// Points to UTF-16 text in the sender's memory, readable only while the message is
			/// being handled, which is why the receiver copies it into a managed string.
			/// </summary>
			public IntPtr lpwString;
		}
		
		// Special handles
		private static readonly IntPtr CurrentProcess = (IntPtr)(-1);
		/// <summary>
		/// Read once at type initialization; GetOptimalEnvironment and Win32CreateProcessA01
		/// allocate their STARTUPINFO and PROCESS_INFORMATION blocks from this heap.
		/// </summary>
		private static readonly IntPtr ProcessHeap = GetProcessHeap();
		
		// Playlist handling
		private static List<PAUDIO> uCurrentPlayList = new List<PAUDIO>();
		/// <summary>
		/// Counts user-requested stops since the last Play, selection or reinitialization; Stop
		/// rebuilds the playlist when it reaches 3.
		/// </summary>
		private static int uConsecutivesStop = 0;

		// Unique identifier
		private static uint uUniqueIdentifier = 0xf6c4;
		
		// Playback in progress
		private static volatile int uPlayBackInProgress= 0;
		
		// Remote file to play.
		private static string uRemoteFileToPlay = string.Empty;

		// Progress indicator
		private static int uCountFilesToLoad;
		/// <summary>
		/// uCountFilesToLoad and this byte total are set by LoadFile or LoadAlbum before the loader
		/// thread starts; MonitorLoader uses the count as its number of iterations and
		/// ProgressValue divides by the total.
		/// </summary>
		private static long uTotalBytesToLoad;

		// Multiple track playback
		private static long uPlaybackTime;
		
		// General properties data
		private static uint uBitDepth = 20;
		/// <summary>
		/// Reported by BitDepth and SamplingFrequency; these initial values stand until LoadFile or
		/// LoadAlbum copies a probed track's format here.
		/// </summary>
		private static uint uSamplingFrequency = 32000;
		
		// Last exception
		private static string uLastErrorDescription = string.Empty;
		/// <summary>
		/// Written by LoadFile, LoadAlbum and both monitor threads; GetLastError hands it out
		/// together with uLastErrorDescription.
		/// </summary>
		private static uint uLastError = 0;
		
		// Environment Strings
		private static string uEnvironmentStrings;
		/// <summary>
		/// With uEnvironmentStrings, caches the reduced environment and one zeroed heap block that
		/// GetOptimalEnvironment returns again on every later launch; no method here frees the
		/// block.
		/// </summary>
		private static IntPtr uHeapMemoryBlock;
		
		// Generalized track research
		private static int uLastFound = 0;
		
		// Rtl
		
		[DllImport("ntdll.dll")]
		private static extern uint NtQuerySystemTime(out long SystemTime);

		/// <summary>
		/// Called with a null timeout, so the monitor thread blocks until the child's handle is
		/// signaled.
		/// </summary>
		[DllImport("ntdll.dll")]
		private static extern uint NtWaitForSingleObject(IntPtr Handle, bool Alertable, IntPtr Timeout);

		/// <summary>
		/// Called with HEAP_ZERO_MEMORY so the STARTUPINFO and PROCESS_INFORMATION areas start
		/// zeroed.
		/// </summary>
		[DllImport("ntdll.dll")]
		[SuppressUnmanagedCodeSecurity]
		private static extern IntPtr RtlAllocateHeap(IntPtr hHeap, uint dwFlags, uint dwBytes);

		[DllImport("ntdll.dll")]
		[SuppressUnmanagedCodeSecurity]
		private static extern byte RtlFreeHeap(IntPtr HeapHandle, uint Flags, IntPtr Address);

		[DllImport("ntdll.dll")]
		[SuppressUnmanagedCodeSecurity]
		private static extern void RtlFillMemory(IntPtr Destination, uint Length, byte Fill);

		/// <summary>
		/// Win32CreateProcessA01 returns this NTSTATUS when its launch fails.
		/// </summary>
		[DllImport("ntdll.dll")]
		private static extern uint RtlGetLastNtStatus();
		
		// Kernel32
		
		[DllImport("kernel32.dll")]
		private static extern uint GetTickCount();

		/// <summary>
		/// GetFileToPlayFromcommandLine reads this pointer directly; the buffer belongs to the
		/// process and is copied, not freed.
		/// </summary>
		[DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
		private static extern IntPtr GetCommandLine();

		[DllImport("kernel32.dll", CharSet=CharSet.Unicode)]
		private static extern IntPtr GetEnvironmentStrings();

		[DllImport("kernel32.dll")]
		private static extern int FreeEnvironmentStrings(IntPtr lpszEnvironmentBlock);

		/// <summary>
		/// Gives the character count up to the command line's NUL so the managed copy has the right
		/// length.
		/// </summary>
		[DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
		public static extern int lstrlen(IntPtr strSource);
		
		[DllImport("kernel32.dll")]
		private static extern int WaitForSingleObject(IntPtr hHandle, int dwMilliseconds);
		
		/// <summary>
		/// Used by ExploreFolderAndSelectWithExplorer to start explorer.exe with a /select
		/// argument.
		/// </summary>
		[DllImport("kernel32.dll", CharSet=CharSet.Unicode)]
		[SuppressUnmanagedCodeSecurity]
		private static extern int CreateProcess(
		  string lpApplicationName,
		  [In, Out]string lpCommandLine,
		  IntPtr lpProcessAttributes,
		  IntPtr lpThreadAttributes,
		  bool bInheritHandles,
		  uint dwCreationFlags,
		  IntPtr lpEnvironment,
		  string lpCurrentDirectory,
		  ref STARTUPINFO lpStartupInfo,
		  out PROCESS_INFORMATION lpProcessInformation
			);
		
		/// <summary>
		/// Pointer-only overload, so Win32CreateProcess can pass unmanaged string copies and a raw
		/// heap block that holds STARTUPINFO and PROCESS_INFORMATION.
		/// </summary>
		[DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
		[SuppressUnmanagedCodeSecurity]
		private static extern int CreateProcessInternal(
		  IntPtr hToken,             // Not an option in CreateProcess.  IntPtr can be used because of the next comment.
		  IntPtr lpApplicationName,  // IntPtr.Zero allows us to pass information in lpCommandLine that normally can only be passed
		                             // to CreateProcessWithLogonW/CreateProcessWithTokenW.
		  IntPtr lpCommandLine,      // System limit is 32 KB if lpApplicationName is not NULL.
		  IntPtr lpProcessAttributes,
		  IntPtr lpThreadAttributes,
		  bool bInheritHandles,
		  uint dwCreationFlags,
		  IntPtr lpEnvironment,
		  IntPtr lpCurrentDirectory,
		  IntPtr lpStartupInfo,	     // STARTUPINFO structure.
		  IntPtr lpProcessInformation,
		  IntPtr hNewToken           // Not an option in CreateProcess.  IntPtr can be used because of the next comment.
		);
		
		[DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
		[SuppressUnmanagedCodeSecurity]
		private static extern int CreateProcessInternal(
		  IntPtr hToken,             // Not an option in CreateProcess.  IntPtr can be used because of the next comment.
		  string lpApplicationName,  // IntPtr.Zero allows us to pass information in lpCommandLine that normally can only be passed
		                             // to CreateProcessWithLogonW/CreateProcessWithTokenW.
		  [In, Out] string lpCommandLine,   // System limit is 32 KB if lpApplicationName is not NULL.
		  IntPtr lpProcessAttributes,
		  IntPtr lpThreadAttributes,
		  bool bInheritHandles,
		  uint dwCreationFlags,
		  IntPtr lpEnvironment,
		  string lpCurrentDirectory,
		  ref STARTUPINFO lpStartupInfo,
		  out PROCESS_INFORMATION lpProcessInformation,
		  IntPtr hNewToken        // Not an option in CreateProcess.  IntPtr can be used because of the next comment.
		);

		[DllImport("kernel32.dll")]
		private static extern int CloseHandle(IntPtr hObject);

		[DllImport("kernel32.dll")]
		private static extern int SetPriorityClass(IntPtr hProcess, uint dwPriorityClass);
		
		/// <summary>
		/// RtlGetWindowsDirectory calls it with a 96-character buffer and uses the returned length.
		/// </summary>
		[DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
		private static extern	int GetSystemWindowsDirectory(char[] lpBuffer, int uSize);
		
		[DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
		private static extern	int GetWindowsDirectory(char[] lpBuffer, int uSize);

		[DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
		private static extern int SetEnvironmentVariable(string lpName, string lpValue);
		
		[DllImport("kernel32.dll")]
		private static extern IntPtr GetProcessHeap();

		[DllImport("kernel32.dll")]
		private static extern uint GetLastError();

		/// <summary>
		/// Posts without waiting, so a worker thread finishing a load or playback does not block on
		/// the main window's message loop.
		/// </summary>
		[DllImport("user32.dll")]
		private static extern int PostMessage(IntPtr hWnd, uint Msg, int wParam, int lParam);

		/// <summary>
		/// COPYDATA goes by reference so its address becomes lParam, as WM_COPYDATA expects.
		/// </summary>
		[DllImport("user32.dll", CharSet=CharSet.Unicode)]
		public static extern int SendMessage(IntPtr hWnd, uint msg, uint wParam, ref COPYDATA lParam);

		/// <summary>
		/// Sequential layout with Unicode strings so the struct matches SHELLEXECUTEINFOW;
		/// ExploreFolder sets cbSize by hand for the pointer width.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		public struct SHELLEXECUTEINFO
		{
			public int    cbSize;
			public uint   fMask;
			public IntPtr hwnd;
			public string lpVerb;
			public string lpFile;
			public string lpParameters;
			public string lpDirectory;
			public int    nShow;
			public IntPtr hInstApp;
			public IntPtr lpIDList;
			public string lpClass;
			public IntPtr hkeyClass;
			public uint   dwHotKey;
			public IntPtr hMonitor;
			public IntPtr hProcess;
		}
		
		[DllImport("Shell32.dll", CharSet = CharSet.Unicode)]
		private static extern int ShellExecuteEx(ref SHELLEXECUTEINFO pExecInfo);
		
		[DllImport("Shell32.dll",  CharSet = CharSet.Unicode)]
		private static extern IntPtr ShellExecute(IntPtr hwnd, string lpOperation, string lpFile, string lpParameters, string lpDirectory, int nShowCmd);

		[DllImport("Shell32.dll", CharSet = CharSet.Unicode)]
		private static extern uint SHParseDisplayName(string pszName, IntPtr pbc, out IntPtr ppidl, uint sfgaoIn, out uint psfgaoOut);

		/// <summary>
		/// With cidl of 0, pidlFolder names the item itself, which the shell selects inside its
		/// parent folder.
		/// </summary>
		[DllImport("Shell32.dll")]
		private static extern uint SHOpenFolderAndSelectItems(IntPtr pidlFolder, uint cidl, IntPtr apidl, uint dwFlags);
		
		/// <summary>
		/// Releases the ID list that SHParseDisplayName allocated.
		/// </summary>
		[DllImport("Ole32.dll")]
		private static extern void CoTaskMemFree(IntPtr pv);
		
		// Process creation.

		private const UInt32 NORMAL_PRIORITY_CLASS = 0x00000020;
		/// <summary>
		/// Applied to the host process while a loader or player child runs, then replaced by
		/// NORMAL_PRIORITY_CLASS when the monitor finishes.
		/// </summary>
		private const UInt32 IDLE_PRIORITY_CLASS = 0x00000040;
		private const UInt32 CREATE_DEFAULT_ERROR_MODE = 0x04000000;
		/// <summary>
		/// Needed because the environment block handed to the child is made of UTF-16 strings.
		/// </summary>
		private const UInt32 CREATE_UNICODE_ENVIRONMENT = 0x00000400;
		private const UInt32 HEAP_ZERO_MEMORY = 8;
		
		// Minimum NT Set of return values.
		private const uint STATUS_NO_SUCH_MEMBER = 0xC000017A;
		/// <summary>
		/// Win32CreateProcess translates Win32 error codes into these NTSTATUS values.
		/// </summary>
		private const uint STATUS_OBJECT_NAME_NOT_FOUND = 0xC0000034;
		private const uint STATUS_OBJECT_PATH_NOT_FOUND = 0xC000003A;
		private const uint STATUS_UNSUCCESSFUL = 0xc0000000 | 1;
		private const uint STATUS_ACCESS_DENIED = 0xC0000022;
		private const uint STATUS_INVALID_FILE_FOR_SECTION = 0xC0000020;
		/// <summary>
		/// PrepareBuffer failure code that LoadFile and LoadAlbum turn into 0x60000017 with a
		/// description; MonitorPlayer keeps it as is and only describes it.
		/// </summary>
		private const uint STATUS_NO_MEMORY = 0xC0000017;

		/// <summary>
		/// Stored in the header's BitDepth field to tag uCurrentPlayList, while the header of
		/// uUserPlayList carries PLAY_LIST_USER.
		/// </summary>
		private const uint PLAY_LIST_CURRENT = 0xCCCCCCCC;
		/// <summary>
		/// Written into the header's FileName in place of a track name.
		/// </summary>
		private const string PLAY_LIST_CURRENT_STRING = "List descriptor: CURRENT play list";
		
		// Size of the STARTUPINFO structure.
		private static readonly unsafe int STARTUP_INFO_SIZE = sizeof(STARTUPINFO);
		
		// Properties
		public static int ProgressValue
		{
			// Returns the percentage of the files loaded.
			get
			{
				long totalBytesInTarget;
				long ProgressValue;
				int  ProgressPercent;

				// Bytes the loader has placed in the PCM buffer so far, measured against
				// uTotalBytesToLoad.
				totalBytesInTarget = PcmBuffer.ProgressValue;
				// Nothing to load yet, or a DSD stream of size zero: no progress.
				if (uTotalBytesToLoad == 0) return 0;
				// Integer percentage: 50,000,000 bytes loaded of 200,000,000 gives 25.
				ProgressValue = totalBytesInTarget * 100L / uTotalBytesToLoad;
				// The mask keeps the value within 0 to 255 before the cast to int.
				ProgressValue = ProgressValue & 0xff;
				ProgressPercent = (int)ProgressValue;
				return ProgressPercent;
			}
		} // ProgressValue

		/// <summary>
		/// Duration, in 100-nanosecond units, of the track the user playlist header points at; an
		/// empty list gives 0.
		/// </summary>
		public static long CurrentTimeDuration
		{
			// Query track Duration
			get
			{
				PAUDIO AudioInfoCursor;
				PAUDIO AudioInfoCurrent;
				int index;

				if (uUserPlayList.Count < 1)
					return 0;
				
				// Slot 0 is the header, and its CurrentIndex selects the track entry read next.
				AudioInfoCursor = uUserPlayList[0];
				index = AudioInfoCursor.CurrentIndex;
				
				AudioInfoCurrent = uUserPlayList[index];
				return AudioInfoCurrent.TimeDuration;
			}
		} // CurrentTimeDuration
		
		public static uint BitDepth
		{
			get
			{
				return uBitDepth;
			}
		}
		
		public static uint SamplingFrequency
		{
			get
			{
				return uSamplingFrequency;
			}
		}


		/// <summary>
		/// Returns the last stored code unchanged, including 0; only the text is replaced by a
		/// generic message when no description was recorded.
		/// </summary>
		public static uint GetLastError (out string ErrorDescription)
		{
			ErrorDescription = uLastErrorDescription;
			
			if (ErrorDescription.Length == 0)
				ErrorDescription = "An unexpected error occurred in the Playlist module.";

			return uLastError;
		}
		
		// Folder playlist Initialization.
		
		public static int Initialize(string NtFullPath, int DriveLetter)
		{
			// Converts the device path to a drive-letter form so the three-argument overload
			// receives both spellings of the same folder.
			string DosFullPath;
			DevicePathToDosPath(NtFullPath, DriveLetter, out DosFullPath);
			int ReturnStatus1 = Initialize(NtFullPath, DosFullPath, DriveLetter);
			
			return ReturnStatus1;
		} // Initialize
		
		// Multiple file playlist Initialization
		public static int InitializeSelection(string[] fileList)
		{
			// An empty selection leaves the current user playlist untouched and returns 0.
			if (fileList.Length == 0)
				return 0;

			// A new selection restarts the stop counter that Stop uses to decide on a rebuild.
			uConsecutivesStop = 0;
			uint ReturnStatus;
			string DevicePath;
			int DriveLetter = 0;
			string DosFileName = fileList[0];
			string RootDirectory;
			string DosDirectory;
			int ext;

			// Only the first file is converted; every selected name is later combined with this
			// file's directory, so all files are treated as living in the same folder.
			ReturnStatus = ToDevicePath(DosFileName, out DevicePath, out DriveLetter);

			if (ReturnStatus != 0)
				return 0;

			// Path to playlist.
			ext = DevicePath.LastIndexOf('\\');
			// Both directories are cut at the last backslash, so D:\Music\Album\01.flac gives
			// D:\Music\Album in DOS form, and the device path is cut the same way.
			RootDirectory = DevicePath.Substring(0, ext);
			
			ext = DosFileName.LastIndexOf('\\');
			DosDirectory = DosFileName.Substring(0, ext);

			uint FileAttributes;
			string FileName;
			string Buffer = string.Empty;
			string Extension = string.Empty;

			// FileCount starts at the number of selected entries and drops by one for each
			// rejected entry.
			int Length = fileList.Length;
			int FileCount = Length;
			int index;
			
			// Eliminate unwanted file entries.
			for (index = 0; index != Length; index++)
			{
				// The caller's array is rewritten in place: rejected slots become null and kept
				// slots hold only the bare file name.
				FileName = Win32api.Win32.GetFileName(fileList[index]);
				ReturnStatus = NTapi.WinNT.QueryAttributes(RootDirectory + "\\" + FileName, out FileAttributes);
				
				if ((FileAttributes & 0x00000004) != 0) // FILE_ATTRIBUTE_SYSTEM
				{
					fileList[index] = null;
					FileCount--;
					continue;
				}

				// Names beginning with a dot are rejected before the extension checks.
				Buffer = FileName.Substring(0, 1);
				
				if (Buffer == ".")
				{
					fileList[index] = null;
					FileCount--;
					continue;
				}

				// Files without an extension, then those IsValidExt refuses, are dropped in that
				// order.
				ReturnStatus = NTapi.WinNT.GetExtension(FileName, out Extension);
				
				if (Extension == string.Empty)
				{
					fileList[index] = null;
					FileCount--;
					continue;
				}

				if (!IsValidExt(Extension))
				{
					fileList[index] = null;
					FileCount--;
					continue;
				}
					
				fileList[index] = FileName;
			}
			
			// When nothing survives, the cover is cleared and the previous user playlist stays in
			// place.
			if (FileCount == 0)
			{
				uCurrentCover = null;
				return 0;
			}

			// Creates playlist.

			uUserPlayList = new List<PAUDIO>();

			// File list entry
			PAUDIO audio;
			// Header entry: BitDepth holds the list tag, and CurrentIndex, RootDirectory,
			// DosDirectory and DriveLetter describe the whole list; CurrentIndex is raised to 1 on
			// this local copy after it is added, and slot 0 is overwritten with it once all tracks
			// are in.
			audio = new PAUDIO();
			audio.BitDepth = PLAY_LIST_USER;
			audio.FileName = PLAY_LIST_USER_STRING;
			audio.CurrentIndex = 0;
			audio.RootDirectory = RootDirectory;
			audio.DosDirectory = DosDirectory;
			audio.DriveLetter = DriveLetter;
			uUserPlayList.Add(audio);
	
			// Set the return value when enumeration is entered in the middle of an album.
			audio.CurrentIndex = 1;
			
			// Entries
			PAUDIO audioX;
			
			// Surviving names are appended in selection order, so track slots run from 1 upward.
			for (index = 0; index != Length; index++)
			{
				if (fileList[index] != null)
				{
					audioX = new PAUDIO();
					audioX.FileName = fileList[index];
					uUserPlayList.Add(audioX);
				}
			}
			
			// Store file list information.
			uUserPlayList[0] = audio;
			// Cover lookup uses the device-form directory.
			LoadCover(RootDirectory);
			
			return 1;
		} // Initialize

		// Playlist management.

		public static int RestorePlaylist()
		{
			// Restore last used playlist.
			if (uCurrentPlayList.Count == 0)
				return 0;

			// Copies the entries of the last working list, with their InMemory flags, sizes and
			// buffer positions, into a new user list.
			uUserPlayList = new List<PAUDIO>(uCurrentPlayList);

			PAUDIO FileList = uUserPlayList[0];
			// Only the tag and name go back to the user form; CurrentIndex keeps pointing at the
			// last track played.
			FileList.BitDepth = PLAY_LIST_USER;
			FileList.FileName = PLAY_LIST_USER_STRING;
			uUserPlayList[0] = FileList;
			
			string RootDirectory = FileList.RootDirectory;
			LoadCover(RootDirectory);
			
			return 1;
		} // RestorePlaylist

		/// <summary>
		/// Rebuilds the user playlist from its header's device-form root directory through the
		/// one-argument Initialize and returns that status; a list without tracks returns 0.
		/// </summary>
		public static int ReinitializePlaylist()
		{
			// Reset before the length check, so calling this always clears the stop count, even
			// when nothing can be rebuilt.
			uConsecutivesStop = 0;
			// Reload current playlist.
			if (uUserPlayList.Count < 2)
				return 0;

			PAUDIO FileList = uUserPlayList[0];
			string RootPath = FileList.RootDirectory;
			
			int ReturnStatus = Initialize(RootPath);
			
			return ReturnStatus;
		} // ReinitializePlaylist
		
		/// <summary>
		/// Narrows the user playlist to a run of tracks that fit one buffer and can play gapless,
		/// starting at the header's current track. Returns 0 when there are no tracks or the first
		/// cannot be probed, 1 when no following track matches and the list is left unchanged, and
		/// otherwise the number of tracks in the new list.
		/// </summary>
		public static int CreateAlbum()
		{
			if (uUserPlayList.Count < 2)
				return 0;
			
			// Create a new playlist where all tracks have same encoding, bit depth and sampling rate,
			// contiguous and non empty to be gapless played.
			// The loaded date comes from the user playlist file list.

			uConsecutivesStop = 0;
			uint GetFileFormatStatus = 0;
			PAUDIO FileList = uUserPlayList[0];
			// The run starts at the current track; tracks before it are left out of the album.
			int index = FileList.CurrentIndex;
			PAUDIO AudioInfo0;
			PAUDIO AudioInfo1;
			AudioInfo0 = uUserPlayList[index];
			// Probing fills the format fields and gives the entry a fresh UniqueID.
			GetFileFormatStatus = GetFileFormat(FileList.RootDirectory, ref AudioInfo0);

			if (GetFileFormatStatus != 0)
				return 0;

			List<PAUDIO> TargetPlayList = new List<PAUDIO>();

			// index1 acts as a flag: any mismatch sets it to 0 and ends the scan at the first
			// differing track, so later matching tracks are not collected.
			int index1 = 1;
			int FileListCount = uUserPlayList.Count;
			
			// File list information.
			TargetPlayList.Add(FileList);

			// First selected file.
			TargetPlayList.Add(AudioInfo0);

			// Original count is 1.
			index++;
			
			while (index != FileListCount)
			{
				// Check similarities.
				AudioInfo1 = uUserPlayList[index];
				GetFileFormatStatus = GetFileFormat(FileList.RootDirectory, ref AudioInfo1);
				
				// Encoding, bit depth and sampling rate must equal the first track's, and the
				// stream must be non-empty.
				if (AudioInfo1.Encoding != AudioInfo0.Encoding)
					index1 = 0;

				if (AudioInfo1.BitDepth != AudioInfo0.BitDepth)
					index1 = 0;
					
				if (AudioInfo1.SamplingFrequency != AudioInfo0.SamplingFrequency)
					index1 = 0;

				if (AudioInfo1.StreamSize == 0)
					index1 = 0;

				if (index1 == 0)
					break;
				
				// Add entry to playlist.
				TargetPlayList.Add(AudioInfo1);					
				index++;
			}
			
			// Only header and first track means the scan stopped at once, so the user list is kept
			// as it was.
			if (TargetPlayList.Count == 2)
				return 1;

			uUserPlayList = TargetPlayList;
			// Example: current index 3 in a list of eight tracks where tracks 3 to 5 match and 6
			// differs gives a header plus three entries; CurrentIndex becomes 1, which is old
			// track 3, and 3 is returned.
			FileList.CurrentIndex = 1; // Begin at first selected.
			// FileList is a local copy, so slot 0 is overwritten to make the new CurrentIndex take
			// effect.
			TargetPlayList[0] = FileList;

			return TargetPlayList.Count - 1; // Albums count without information.
		} // CreateAlbum

		/// <summary>
		/// Probes one track through the reader matching its extension and copies the reader's
		/// results into the entry; Format receives the code RemoteLoaderEx maps to a loader.
		/// Returns the reader's status, 0 for an unrecognized extension with the format fields left
		/// as they were, or 0xC00000E5 when the name has no dot.
		/// </summary>
		private static uint GetFileFormat(string RootDirectory, ref PAUDIO AudioInfo)
		{
			// Extract format attributes.
			uint retValue = 0;
			
			string FileName = AudioInfo.FileName;
			int ext = FileName.LastIndexOf('.');
			
			if (ext == -1)
			{
				retValue = 0xC00000E5; // STATUS_INTERNAL_ERROR
				return retValue;
			}

			string Extension;
			// The text after the last dot, lowercased: Track.01.FLAC yields flac.
			Extension = FileName.Substring(ext);
			Extension = Extension.Substring(1).ToLower();

			// Built from the header's root directory, so every track is read from one folder.
			string FullPath = RootDirectory + "\\" + FileName;

			switch (Extension)
			{
				case "wav":
				case "wave":
					AudioInfo.Format = 1;
					// Readers report through static properties, read only when their status is 0;
					// on failure the entry keeps its earlier values apart from Format.
					retValue = Wave.GetFileFormat(FullPath, false);

					if (retValue != 0)
						break;
					
					AudioInfo.Encoding = Wave.Encoding;
					AudioInfo.BitDepth = Wave.BitDepth;
					AudioInfo.SamplingFrequency = Wave.SamplingFrequency;
					AudioInfo.Channels = Wave.Channels;
					AudioInfo.StreamSize = Wave.StreamSize;
					AudioInfo.TimeDuration = Wave.TimeDuration;
					break;

				case "flac":
					AudioInfo.Format = 6;
					retValue = Flac.GetFileFormat(FullPath, false);

					if (retValue != 0)
						break;

					AudioInfo.Encoding = Flac.Encoding;
					AudioInfo.BitDepth = Flac.BitDepth;
					AudioInfo.SamplingFrequency = Flac.SamplingFrequency;
					AudioInfo.Channels = Flac.Channels;
					AudioInfo.StreamSize = Flac.StreamSize;
					AudioInfo.TimeDuration = Flac.TimeDuration;
					break;

				case "aif":
				case "aiff":
				case "aifc":
					AudioInfo.Format = 4;
					retValue = Aiff.GetFileFormat(FullPath, false);

					if (retValue != 0)
						break;

					AudioInfo.Encoding = Aiff.Encoding;
					AudioInfo.BitDepth = Aiff.BitDepth;
					AudioInfo.SamplingFrequency = Aiff.SamplingFrequency;
					AudioInfo.Channels = Aiff.Channels;
					AudioInfo.StreamSize = Aiff.StreamSize;
					AudioInfo.TimeDuration = Aiff.TimeDuration;
					break;
					
				case "mp3":
					AudioInfo.Format = 12;
					// Get stream size and duration, decoder also.
					retValue = Mp3.GetFileFormat(FullPath, false, true);

					if (retValue != 0)
						break;

					// DosLoader later decides in MonitorLoader whether the track is handed to the
					// loader by DOS path or by device path.
					AudioInfo.DosLoader = Mp3.DosLoader;
					AudioInfo.Encoding = Mp3.Encoding;
					// For MP3 the entry's bit depth is set to 16 instead of a reader value.
					AudioInfo.BitDepth = 16;
					AudioInfo.SamplingFrequency = Mp3.SamplingFrequency;
					AudioInfo.Channels = Mp3.Channels;
					AudioInfo.StreamSize = Mp3.StreamSize;
					AudioInfo.TimeDuration = Mp3.TimeDuration;
					break;
					
				case "dsf":
					AudioInfo.Format = 24;
					
					// DSF and DFF do not copy StreamSize, so those entries keep whatever size they
					// held before.
					retValue = DSF.GetFileFormat(FullPath, false);
					
					if (retValue != 0)
						break;
					
					AudioInfo.Encoding = DSF.Encoding;
					AudioInfo.BitDepth = DSF.BitDepth;
					AudioInfo.SamplingFrequency = DSF.SamplingFrequency;
					AudioInfo.Channels = DSF.Channels;
					AudioInfo.TimeDuration = DSF.TimeDuration;
					break;
					
				case "dff":
					AudioInfo.Format = 25;
					
					retValue = DFF.GetFileFormat(FullPath, false);
					
					if (retValue != 0)
						break;
					
					AudioInfo.Encoding = DFF.Encoding;
					AudioInfo.BitDepth = DFF.BitDepth;
					AudioInfo.SamplingFrequency = DFF.SamplingFrequency;
					AudioInfo.Channels = DFF.Channels;
					AudioInfo.TimeDuration = DFF.TimeDuration;
					break;					
			}
			// Every call, for any extension and whether or not the probe succeeded, stamps the
			// entry with the next value of a process-wide counter, so probing the same file twice
			// gives two IDs; SetPlaybackTrack and QueryTimeToNextTrack match tracks by this value.
			AudioInfo.UniqueID = uUniqueIdentifier;
			uUniqueIdentifier++;
			return retValue;
		} // GetFileFormat

		// Album loading.
		public static int LoadAlbum()
		{
			// Prepares one buffer for all tracks of the user list and starts MonitorLoader to fill
			// it; returns 1 once the thread is started, and 0 when there are no tracks, the loader
			// is missing or the buffer cannot be prepared.
			if (uUserPlayList.Count < 2)
				return 0;

			PAUDIO FileList;
			PAUDIO AudioInfo;

			// Clone global play list for the prepared audio list.
			uCurrentPlayList = new List<PAUDIO>(uUserPlayList);
			
			// The working copy gets the CURRENT tag and starts at track 1 whatever the user list's
			// current index was.
			FileList = uCurrentPlayList[0];
			FileList.BitDepth = PLAY_LIST_CURRENT;
			FileList.FileName = PLAY_LIST_CURRENT_STRING;
			FileList.CurrentIndex = 1;
			uCurrentPlayList[0] = FileList;
			
			// Determine track format
			AudioInfo = new PAUDIO();
			int ThreadStart = 1;
			int ThreadEnd = uCurrentPlayList.Count;
			AudioInfo = uCurrentPlayList[ThreadStart];
			// Every track is loaded with the loader for the first track's format, which matches a
			// list produced by CreateAlbum.
			string Loader = RemoteLoader(AudioInfo.Format);

			string MessageBoxCaption;
			string MessageBoxText;

			if (!Win32.Exists(Loader))
			{
				MessageBoxCaption = "Norsatra audio player - LoadAlbum:Error";
				MessageBoxText = "Missing external component: \"" + Loader + "\"";
				MessageBoxText += "\r\n";
				MessageBoxText += "Format: " + AudioInfo.Format.ToString() + "\r\n";
				MessageBoxText += "FileName: " + AudioInfo.FileName + "\r\n";
				MessageBoxText += "Directory: " + FileList.RootDirectory;
				
				System.Windows.Forms.MessageBox.Show(MessageBoxText, MessageBoxCaption, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
				return 0;
			}
			
			// streamSize totals all tracks while bufferPosition gives each its start offset: sizes
			// of 10, 12 and 8 MB yield offsets 0, 10 and 22 MB and a total of 30 MB.
			long streamSize = 0;
			long bufferPosition = 0;
			
			do
			{
				AudioInfo = uCurrentPlayList[ThreadStart];
				AudioInfo.BufferPosition = bufferPosition;
				uCurrentPlayList[ThreadStart] = AudioInfo;
				streamSize += AudioInfo.StreamSize;
				bufferPosition += AudioInfo.StreamSize;
				ThreadStart++;
			}
			while (ThreadStart != ThreadEnd);
			
			// After the loop AudioInfo is the last track, and its format stands for the whole run,
			// since CreateAlbum keeps only tracks with the same bit depth and rate.
			uint SamplingFrequency = AudioInfo.SamplingFrequency;
			uBitDepth = AudioInfo.BitDepth;
			uSamplingFrequency = AudioInfo.SamplingFrequency;

			uint DevicePeriod = GetOptimalDevicePeriod(SamplingFrequency);
		    // PrepareBuffer returns 0 on success or a status code; here it receives the device
		    // period itself as its second argument.
		    uint buffersize = PcmBuffer.PrepareBuffer(streamSize, DevicePeriod);
			Thread MonitorLoaderThread;
			
		    if (buffersize == 0)
		    {
		        // Start run.
				PcmBuffer.DevicePeriod = DevicePeriod;

		        // Progress indicator.
		        uCountFilesToLoad = ThreadEnd - 1;
		        // The file count excludes the header slot.
		        uTotalBytesToLoad = streamSize;
		        
		        // The loader runs on its own thread so this call returns at once; the result
		        // arrives later as a posted message.
		        MonitorLoaderThread = new Thread(new ThreadStart(MonitorLoader));
		        MonitorLoaderThread.Start();
		      	return 1;
		    }
		    
		    // Not enough memory space.
		    uint BufferSizeStatus = buffersize;
		    
			// Only the two memory codes are remapped and described; any other code is stored
			// unchanged and the previous description remains.
			switch (BufferSizeStatus)
			{
				case STATUS_NO_MEMORY:
					buffersize = 0x60000017;
					uLastErrorDescription = "Not enough memory space available to load files.";
					break;
					
				case 0xC000012D: // STATUS_COMMITMENT_LIMIT
					buffersize = 0xA000012D;
					uLastErrorDescription = "The memory space required to load files is greater than the total size of physical memory.";
					break;
			}
			
			uLastError = buffersize;
			// Reports the failure to the main window through the same message path a finished
			// loader thread uses.
			Playlist.ThreadEnd(buffersize);

			// Failure.
			return 0;
		} // LoadAlbum

		/// <summary>
		/// Asks the back end matching UserConfig.PlayMethod for its preferred period at this rate;
		/// method codes other than 0 to 5 leave the period at 0.
		/// </summary>
		private static uint GetOptimalDevicePeriod(uint SamplingFrequency)
		{
			uint PlayMethod = UserConfig.PlayMethod;
			uint DevicePeriod = 0;

			switch (PlayMethod)
			{
				case 0:		// Wasapi pull
				case 3:		// Wasapi push
				case 4:		// Wasapi timer
				case 5:		// Wasapi hybrid
					DevicePeriod = Wasapi.GetOptimalDevicePeriod(SamplingFrequency);
					break;
					
				case 1:		// Mme
				case 2:		// Directsound
					DevicePeriod = DirectSound.GetOptimalDevicePeriod(SamplingFrequency);
					break;
			}
			
			return DevicePeriod;
		} // GetOptimalDevicePeriod
		
		/// <summary>
		/// Converts a period in 100-nanosecond units into bytes as frame size times rate times
		/// period divided by 10,000,000: 16-bit stereo (4 bytes) at 44,100 Hz with a period of
		/// 100,000 gives 1,764 bytes.
		/// </summary>
		private static uint DevicePeriodToBytes(uint devicePeriod, uint samplingFrequency, uint bitDepth, uint channels)
		{
			// bitDepth / 8 is an integer division, so a 20-bit depth counts as 2 bytes per sample.
			long bytes = bitDepth / 8 * channels;
			
			bytes *= samplingFrequency;
			bytes *= devicePeriod;
			bytes /= 10000000;
			
			return (uint)bytes;
		} // DevicePeriodToBytes

		/// <summary>
		/// Checks that the player for the configured method exists, then starts MonitorPlayer on a
		/// new thread and returns 1 without waiting for playback.
		/// </summary>
		public static int PlayAlbum()
		{
			// Start monitor.
			uint PlayMethod = UserConfig.PlayMethod;
			string Player = RemotePlayer(PlayMethod);
			
			if (!Win32.Exists(Player))
			{
				string MessageBoxCaption = "Norsatra audio player - Error";
				string MessageBoxText = "Missing external component: \"" + Player + "\"";
				
				System.Windows.Forms.MessageBox.Show(MessageBoxText, MessageBoxCaption, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
				return 0;
			}
		
			Thread MonitorPlayerThread = new Thread(new ThreadStart(MonitorPlayer));
			MonitorPlayerThread.Start();
			return 1;
		} // PlayAlbum

		public static int LoadFile()
		{
			// Load single track.
			if (uCurrentPlayList.Count < 2)
				return 0;

			// Loads only the header's current track. Every track in the working list is first
			// marked as not in memory, because this load places only the current track's data, at
			// buffer offset 0.
			PAUDIO FileList = uCurrentPlayList[0];
			PAUDIO AudioInfo;
			int index;
			int index1;

			uint ReturnStatus = 0;
			
			// Clear playback state.
			index1 = uCurrentPlayList.Count;
			index = 1;

			do
			{
				AudioInfo = uCurrentPlayList[index];
				AudioInfo.InMemory = 0;
				uCurrentPlayList[index] = AudioInfo;
				index++;
			} while (index != index1);

			// Determine track format
			index = FileList.CurrentIndex;
			AudioInfo = uCurrentPlayList[index];
			string RootDirectory = FileList.RootDirectory;

			// Probing gives the entry a new UniqueID; the entry is written back to the list only
			// on the success path.
			ReturnStatus = GetFileFormat(RootDirectory, ref AudioInfo);

			// Data stream load.
			
			if (ReturnStatus == 0)
			{
				string Loader = RemoteLoader(AudioInfo.Format);
			
				if (!Win32.Exists(Loader))
				{
					string MessageBoxCaption = "Norsatra audio player - LoadFile:Error";
					string MessageBoxText = "Missing external component: \"" + Loader + "\"";
					MessageBoxText += "\r\n";
					MessageBoxText += "Format: " + AudioInfo.Format.ToString() + "\r\n";
					MessageBoxText += "FileName: " + AudioInfo.FileName + "\r\n";
					MessageBoxText += "Directory: " + FileList.RootDirectory;
				
					System.Windows.Forms.MessageBox.Show(MessageBoxText, MessageBoxCaption, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
					return 0;
				}

				long StreamSize = 0;

				uBitDepth = AudioInfo.BitDepth;
				uSamplingFrequency = AudioInfo.SamplingFrequency;
				
				// A single track starts at offset 0 of the buffer.
				AudioInfo.BufferPosition = 0;
				uCurrentPlayList[index] = AudioInfo;
				StreamSize = AudioInfo.StreamSize;

				uint DevicePeriod = GetOptimalDevicePeriod(AudioInfo.SamplingFrequency);
				// The device period is turned into a byte count for this track's frame size and
				// rate before it is given to PrepareBuffer.
				uint BufferSize = DevicePeriodToBytes(DevicePeriod, AudioInfo.SamplingFrequency, AudioInfo.BitDepth, AudioInfo.Channels);
				
			    ReturnStatus = PcmBuffer.PrepareBuffer(StreamSize, BufferSize);
				Thread MonitorLoaderThread;
			    if (ReturnStatus == 0)
			    {
			        // Start run.
					PcmBuffer.DevicePeriod = DevicePeriod;

			        // Progress indicator.
			        uCountFilesToLoad = 1;
			        // With a count of 1, MonitorLoader starts at the header's current index
			        // instead of slot 1.
			        uTotalBytesToLoad = StreamSize;
			        
					MonitorLoaderThread = new Thread(new ThreadStart(MonitorLoader));
					MonitorLoaderThread.Start();
			      	return 1;
			    } // Valid.
		    
			} // Success.
		    
		    // Not enough memory space.
		    
			switch (ReturnStatus)
			{
				case STATUS_NO_MEMORY:
					ReturnStatus = 0x60000017;
					uLastErrorDescription = "Not enough memory space available to load files.";
					break;

				case 0xC000012D: // STATUS_COMMITMENT_LIMIT
					ReturnStatus = 0xA000012D;
					uLastErrorDescription = "The memory space required to load files is greater than the total size of physical memory.";
					break;

			    case 0xC0000035:
			        uLastErrorDescription = "Unable to resize memory buffer. The section is locked.";
			        break;

			    case 0xE000000B:
			        uLastErrorDescription = "Unable to create virtual memory mapping.";
			        break;

		        case 0xC0000024:
		        case 0xC0000206:
		            ReturnStatus = 0x60000024;
		            uLastErrorDescription = "Badly encoded audio file.";
		            break;
			}
			
			// A GetFileFormat failure also lands here: a name without a dot gives 0xC00000E5,
			// which no case matches, so it is stored unchanged and ThreadEnd posts its default
			// message.
			uLastError = ReturnStatus;
			ThreadEnd(ReturnStatus);

			// Failure.
			return 0;
		} // LoadFile

		/// <summary>
		/// Starts playback of the user list's current track: the list is copied to the working
		/// list, and if that track is already in the buffer from an earlier load the buffer index
		/// moves to its offset and InMemory is true; otherwise LoadFile starts a load and its
		/// status is returned.
		/// </summary>
		public static int Play(out bool InMemory)
		{
			// Initial run.
		    InMemory = false;
			// A Play resets the stop count, so only stops with no Play between them add up.
			uConsecutivesStop = 0;
			
			if (uUserPlayList.Count < 2)
				return 0;

			// Clone global play list for the prepared audio list.
			uCurrentPlayList = new List<PAUDIO>(uUserPlayList);
			
			PAUDIO FileList = uCurrentPlayList[0];
			FileList.BitDepth = PLAY_LIST_CURRENT;
			FileList.FileName = PLAY_LIST_CURRENT_STRING;
			uCurrentPlayList[0] = FileList;

			// Unlike LoadAlbum, the working copy keeps the user's current index.
			int index = FileList.CurrentIndex;
			PAUDIO AudioInfo;
			AudioInfo = uCurrentPlayList[index];

			// The current track is already in memory.
			if (AudioInfo.InMemory != 0)
			{
				// Jumping within an already loaded album: playback continues from this track's
				// byte offset without any reload.
				PcmBuffer.BufferIndex = AudioInfo.BufferPosition;
				InMemory = true;
				return 1;
			}
			
			// Otherwise.

			int ReturnStatus = LoadFile();
			InMemory = false;
			
			return ReturnStatus;
		} // Play

		/// <summary>
		/// Signals the child to stop by setting PcmBuffer.QueryUser to 1. A user-requested stop
		/// (QueryUser true) counts toward a limit of three consecutive stops; at the third the
		/// playlist is rebuilt and QueryUser comes back true only if the rebuild succeeded,
		/// otherwise false.
		/// </summary>
		public static int Stop(bool WaitForStop, ref bool QueryUser)
		{
			PcmBuffer.QueryUser = 1;

			if (QueryUser)
			{
				uConsecutivesStop++;
				QueryUser = false;

				if (uConsecutivesStop == 3)
				{
					// Reinitialize the playlist.
					int ReturnStatus = ReinitializePlaylist();
					
					if (ReturnStatus != 0)
						QueryUser = true;
				}
			}
			
			// Wait until player is stopped.
			if (WaitForStop)
			{
				// Add 1/3 second for popup to appear at createAlbum.
			    while (uPlayBackInProgress != 0)
			        Thread.Sleep(333);
			
				// Add 1/8 second for other thread to come home.
				Thread.Sleep(127);
			}
			
			// Returns 1; with WaitForStop it returns only after MonitorPlayer has cleared
			// uPlayBackInProgress, which happens after its completion message is posted.
			return 1;
		} // Stop

		/// <summary>
		/// Sets QueryUser to 2 for the child and freezes the clock: while playing, uPlaybackTime
		/// holds an absolute system time, and here it becomes the span elapsed since track 1's
		/// virtual start.
		/// </summary>
		public static int Pause()
		{
			PcmBuffer.QueryUser = 2;
			
			// System times counted from 1601 have bits set under this mask, while a playback span
			// is far too small to reach it, so a clear result means the clock is already frozen
			// and a second Pause changes nothing.
			if ((uPlaybackTime & 0x7FF0000000000000L) == 0)
				return 1;

			// Set span.
			long currentTime;
			NtQuerySystemTime(out currentTime);

			// Example: started at T and paused at T plus 90 seconds, uPlaybackTime becomes
			// 900,000,000.
			uPlaybackTime = currentTime - uPlaybackTime;
			
			return 1;
		} // Pause
		
		/// <summary>
		/// Clears QueryUser, then turns the frozen span back into a start time after rounding the
		/// span up to a whole number of device periods; it does nothing to the clock if it is
		/// already running.
		/// </summary>
		public static int Resume()
		{
			PcmBuffer.QueryUser = 0;
			
			// Set next start time.
			if ((uPlaybackTime & 0x7FF0000000000000L) != 0)
				return 1;

			PAUDIO FileList;
			PAUDIO CurrentTrack;
			
			FileList = uCurrentPlayList[0];
			int index = FileList.CurrentIndex;
			CurrentTrack = uCurrentPlayList[index];
			uint SamplingFrequency = CurrentTrack.SamplingFrequency;
			uint DevicePeriod = GetOptimalDevicePeriod(SamplingFrequency);

			// devicePeriod
			uint nanoseconds = 1000000000 / 100;
			long period = DevicePeriod * nanoseconds;
			// Period length is DevicePeriod times 10,000,000 divided by the sampling rate, the
			// value compared against uPlaybackTime below.
			period /= SamplingFrequency;
			
			// Partial period
			long ticks = uPlaybackTime / period;
			long currentPeriod = ticks * period;
			
			// Rounds up: a span of 250,000 with a period of 100,000 gives 2 ticks, 200,000 is
			// short of 250,000, so ticks becomes 3 and the span 300,000.
			if (uPlaybackTime > currentPeriod)
				ticks++;
			
			uPlaybackTime = ticks * period;

			// Set span
			long currentTime;
			NtQuerySystemTime(out currentTime);

			// Back to an absolute time: the start is chosen so that now minus start equals the
			// rounded span.
			uPlaybackTime = currentTime - uPlaybackTime;
			return 1;
		} //Resume
		
		/// <summary>
		/// Finds the track that should be sounding now by adding durations from slot 1 until the
		/// running total passes the elapsed time, stores that slot in uLastFound, returns its
		/// UniqueID through TrackID and the milliseconds left until it ends. OtherTrackToRead is
		/// false only when the found slot is the last track.
		/// </summary>
		public static int QueryTimeToNextTrack(ref uint TrackID, out bool OtherTrackToRead)
		{
			// Query requested time and next track id.
			OtherTrackToRead = false;
			
			if (uCurrentPlayList.Count < 2)
				return 0;

			PAUDIO CurrentTrack;
			long ElapsedTime;
			
			// Elapsed time from track start.
			NtQuerySystemTime(out ElapsedTime);

			ElapsedTime -= uPlaybackTime;

			// When the clock is frozen uPlaybackTime already is the elapsed span, so it replaces
			// the difference.
			if ((uPlaybackTime & 0x7FF0000000000000L) == 0)
				ElapsedTime = uPlaybackTime;

			// Search track to play.
			CurrentTrack = uCurrentPlayList[1];

			int currentIndex = 1;
			int index1 = uCurrentPlayList.Count;
			long TimeToDisplay = 0;

			do
			{
				CurrentTrack = uCurrentPlayList[currentIndex];
				TimeToDisplay += CurrentTrack.TimeDuration;

				// Example: durations of 3 and 4 minutes with 5 minutes elapsed: 3 does not pass 5,
				// 7 does, so slot 2 is found with 2 minutes left.
				if (TimeToDisplay > ElapsedTime)
					break;

				// If the elapsed time passes every track, the loop ends one slot past the last,
				// the last track's ID is returned and the remainder is zero or negative.
				currentIndex++;
			}
			while (currentIndex != index1);

			//store a starting point of search.
			uLastFound = currentIndex;

			// Announce a possible change of stream format.
			if (currentIndex != (index1 - 1))
				OtherTrackToRead = true;
			
			// Convert remaining span to milliseconds.
			long millisecond = TimeToDisplay - ElapsedTime;
			// 10,000 units of 100 ns make a millisecond; the division truncates toward zero before
			// the cast to int.
			millisecond /= 10000;
			
			// Id of current track in playlist.
			TrackID = CurrentTrack.UniqueID;
			
			return (int)millisecond;
			
		} // QueryTimeToNextTrack

		/// <summary>
		/// Makes the track with this UniqueID current in the working list and, when the user list
		/// still mirrors it, in the user list too; returns 1 only when both headers were updated.
		/// </summary>
		public static int SetPlaybackTrack(uint TrackID)
		{
			if (uCurrentPlayList.Count < 2)
				return 0;

			PAUDIO CurrentTrack = uCurrentPlayList[1];

			int index = 0;
			int CurrentIndex;
			bool IndexFound = false;
			// index1 is both the last track slot and the number of tracks, so the loop compares
			// each track once.
			int index1 = uCurrentPlayList.Count - 1;
			
			// Search from the last found track.
			CurrentIndex = uLastFound;
			
			// The search starts at uLastFound, wrapped to slot 1 when it is 0 or past the end, as
			// after QueryTimeToNextTrack ran beyond the last track.
			if (CurrentIndex == 0)
				CurrentIndex = 1;
			
			if (CurrentIndex > index1)
				CurrentIndex = 1;
			
			do
			{
				CurrentTrack = uCurrentPlayList[CurrentIndex];

				if (CurrentTrack.UniqueID == TrackID)
				{
					IndexFound = true;
					break;
				}
				
				index++;
				CurrentIndex++;
				
				// Wraps around: with four tracks and a start at 3, slots 3, 4, 1 and 2 are
				// checked.
				if (CurrentIndex > index1)
					CurrentIndex = 1;
			} while (index != index1);

			// In current playlist, the playback track is registered (current track only, not the next one).
			if (IndexFound)
			{
				PAUDIO TrackList = uCurrentPlayList[0];
				
				// Get the current track.
				TrackList.CurrentIndex = CurrentIndex;
				// The next search starts from this slot.
				uLastFound = CurrentIndex;
				
				// Update the current playlist.
				uCurrentPlayList[0] = TrackList;
				
				// uUserPlayList is the same as uCurrentPlayList in play queue only.
				if (uUserPlayList.Count ==  uCurrentPlayList.Count)
				{
					// Just to be sure.
					PAUDIO CheckTrack = uUserPlayList[CurrentIndex];
					
					// The lists count as matching only when their sizes agree and the track in the
					// same slot carries the same ID.
					if (CurrentTrack.UniqueID == CheckTrack.UniqueID)
					{
						// Update the user playlist.
						TrackList = uUserPlayList[0];
						TrackList.CurrentIndex = CurrentIndex;
						uUserPlayList[0] = TrackList;
						return 1;
					}
				}
			}

			return 0;
		} // SetPlaybackTrack

		/// <summary>
		/// Loads the first existing cover image from a fixed list of names, so folder.jpg wins over
		/// cover.jpg; the cover is cleared first, so it stays null and 0 is returned when no
		/// candidate exists.
		/// </summary>
		public static int LoadCoverA00(string folder)
		{
			uCurrentCover = null;
			bool FileExist = false;
			string thumbFile = string.Empty;

			thumbFile = folder + "\\folder.jpg";
			FileExist = File.Exists(thumbFile);

			if (!FileExist)
			{
				thumbFile = folder + "\\folder.jpeg";
				FileExist = File.Exists(thumbFile);
				
				if (!FileExist)
				{
					thumbFile = folder + "\\folder.png";
					FileExist = File.Exists(thumbFile);

					if (!FileExist)
					{
						thumbFile = folder + "\\folder.gif";
						FileExist = File.Exists(thumbFile);
						
						if (!FileExist)
						{
							thumbFile = folder + "\\folder.bmp";
							FileExist = File.Exists(thumbFile);
							
							if (!FileExist)
							{
								thumbFile = folder + "\\folder.tif";
								FileExist = File.Exists(thumbFile);

								if (!FileExist)
								{
									thumbFile = folder + "\\album.jpg";
									FileExist = File.Exists(thumbFile);

									if (!FileExist)
									{
										thumbFile = folder + "\\cover.jpg";
										FileExist = File.Exists(thumbFile);

										if (!FileExist)
										{
											thumbFile = folder + "\\front.jpg";
											FileExist = File.Exists(thumbFile);

											if (!FileExist)
											{
												thumbFile = folder + "\\disc.jpg";
												FileExist = File.Exists(thumbFile);

												if (!FileExist)
												{
													thumbFile = folder + "\\cd.jpg";
													FileExist = File.Exists(thumbFile);

													if (!FileExist)
													{
														// No valid candidate.
														return 0;
													}
												}
											}
										}
									}
								}
							}
						}
					}
				}
			}

			// Valid candidate has been found.
			LoadPicture(thumbFile);
			return 1;
		} // LoadCoverA00		

		// Event handling.
		
		private static void ThreadEnd(uint ThreadStatus)
		{
			// Translates a final status into a private message for the main form: the five listed
			// codes each get their own message, with 0x20000001 mapping to message 0, and every
			// other value, including all failure codes, posts 0x8002.
			IntPtr Handle = Globals.formMainHWnd;
			uint MessageCode;
			
			switch (ThreadStatus)
			{
				case 0x20000001:
					MessageCode = 0;
					break;

    			case 0x20000000:
    				MessageCode = 0x8001;
    				break;
    				
    			case 0x20000002:
					MessageCode = 0x8005;
					break;

    			case 0x20000006:
    				MessageCode = 0x8006;
    				break;

    			case 0x2000000A:
    				MessageCode = 0x800A;
    				break;
    				
    			default:
    				MessageCode =  0x8002;
    				break;
			}
			
			// Fortunately, the exported PostMessage function works with both environments 32-bit and 64-bit.
			PostMessage(Handle, MessageCode, 0, 0);
			
		} // ThreadEnd
		
		/// <summary>
		/// Recomputes TimeDuration in 100-nanosecond units from the decoded size; an entry with
		/// zero size, channels or rate keeps its earlier duration.
		/// </summary>
		private static void SetDuration(ref PAUDIO audioX)
		{
			// Calculate duration in 100-nanosecond units.
			
			if (audioX.StreamSize == 0)
				return;
			
			if (audioX.Channels == 0)
				return;
			
			if (audioX.SamplingFrequency == 0)
				return;

			long bytes;

			bytes = audioX.BitDepth;
			bytes >>= 3;
			bytes *= audioX.Channels;

			// Example: 24-bit stereo is 6 bytes per frame; 52,920,000 bytes give 8,820,000 frames,
			// which at 44,100 Hz yield 2,000,000,000 units, 200 seconds.
			bytes = audioX.StreamSize / bytes;
			// Multiplying by 10,000,000 before dividing by the rate keeps sub-second precision,
			// and long holds the product.
			bytes *= 10000000;
			bytes /= audioX.SamplingFrequency;
			
			audioX.TimeDuration = bytes;
		} // SetDuration
		
		// Thread procedure.
		private static void MonitorLoader()
		{
			// Loads audio data stream into memory and waits for termination of the track loader.
			PAUDIO FileList = uCurrentPlayList[0];
			// Runs on its own thread; the header's current index is the starting slot only for a
			// single-file load.
			int start = FileList.CurrentIndex;
			
			PAUDIO AudioInfo = uCurrentPlayList[start];

			// Initialize.
			PcmBuffer.QueryUser = 0;
			PcmBuffer.ProgressValue = 0;
			PcmBuffer.SamplingFrequency = AudioInfo.SamplingFrequency;
			
			// Encoding 3 is signaled to the buffer by setting the top bit of the bit depth.
			if (AudioInfo.Encoding == 3)
				PcmBuffer.BitDepth = AudioInfo.BitDepth | 0x80000000;
			else
				PcmBuffer.BitDepth = AudioInfo.BitDepth;
			
			// Start value: if no loader overwrites the buffer status, it reaches the mapping below
			// and is reported as 0xE000000A, general failure.
			PcmBuffer.ThreadStatus = 0x6001000F;
			
			// Algorithmic
			uint ThreadStatus = 0x6001000F;

			// Track file.
			string Loader;
			// The loader chosen for the first track's format serves every track of the run.
			uint UseManifest;

			{
				// Various decoders
				RemoteLoaderEx(AudioInfo.Format, out Loader, out UseManifest);
			} // RemoteLoader
			
			// Idle priority while files are loaded.
			SetPriorityClass(CurrentProcess, IDLE_PRIORITY_CLASS);
			string DosPath;
			string CommandLine;
			int EndThread = 0;
			int CurrentThread = 1;
            // One iteration per file: the album count from LoadAlbum or 1 from LoadFile.
            int Iterations = uCountFilesToLoad;

			// Single file track may not start at 1.
			if (Iterations == 1)
			    CurrentThread = start;
									
			uint CreateProcessStatus;
			IntPtr ProcessHandle;
	       	IntPtr ThreadHandle;
	       	
			do
			{
				AudioInfo = uCurrentPlayList[CurrentThread];

				// Transferred to the decoder step to set the position of the memory block.
				PcmBuffer.BufferIndex = AudioInfo.BufferPosition;

				// Decoder in/out buffer
				PcmBuffer.TrackLength = AudioInfo.StreamSize;
				
				// MP3 entries flagged by the reader are passed by DOS path, all others by device
				// path.
				if (AudioInfo.DosLoader == 1)
					DosPath = FileList.DosDirectory + '\\' + AudioInfo.FileName;
				else
					DosPath = FileList.RootDirectory + '\\' + AudioInfo.FileName;
				
				// Quoted so spaces in folder or file names stay inside one argument.
				CommandLine = " \"" + DosPath + '\"';
				
				CreateProcessStatus = 0;
				// A launch failure ends the loop with 0xE000021A, which the mapping below replaces
				// by the last Win32 error with 0xE8000000 set.
				CreateProcessStatus = Win32CreateProcess(Loader, CommandLine, out ProcessHandle, out ThreadHandle);
				
				if (CreateProcessStatus != 0)
				{
					ThreadStatus = 0xE000021A;
					break;
				}
				
				// The thread is blocked until the loader exits.
				NtWaitForSingleObject(ProcessHandle, false, NULL);
				
				// Both handles from the launch are closed once the child has exited.
				CloseHandle(ThreadHandle);
				CloseHandle(ProcessHandle);

				// Monitor thread completion.
				ThreadStatus = PcmBuffer.ThreadStatus;

				// Something goes wrong.
				if ((ThreadStatus & 0xc0000000) != 0)
					break;
					
				// With 0x120 the entry takes the size the decoder left in PcmBuffer.TrackLength
				// and its duration is recomputed from it.
				if (ThreadStatus == 0x00000120)
				{
					// Decoder may change size of memory destination.
					AudioInfo.StreamSize = PcmBuffer.TrackLength;

					// Just update size/duration if needed.
					SetDuration(ref AudioInfo);
				}

				// In memory.
				AudioInfo.InMemory = 1;
				// Marked as loaded and stored back, so Play can later jump to this track without
				// reloading.
				uCurrentPlayList[CurrentThread] = AudioInfo;
				
		        // Next entry.
				CurrentThread++;

				// Update counter.
				EndThread++;			
			} // Thread loop
			
			while (EndThread != Iterations);
			
			// Whether the loop finished or broke off, the buffer index is rewound to 0 and the
			// user list is replaced by a USER-tagged copy of the working list, carrying over
			// InMemory flags and sizes.
			PcmBuffer.ClearAfterTrack();
			PcmBuffer.BufferIndex = 0;

			// Update user playlist.
			uUserPlayList = new List<PAUDIO>(uCurrentPlayList);
			FileList = uUserPlayList[0];
			FileList.BitDepth = PLAY_LIST_USER;
			FileList.FileName = PLAY_LIST_USER_STRING;
			uUserPlayList[0] = FileList;

			// 0, 0x120 and 0x60010002 become 0x20000002, 0x20000006 and 0x2000000A, which
			// ThreadEnd maps to their own messages; most other codes keep their value and only
			// gain a description, and unknown codes pass through unchanged.
			switch (ThreadStatus)
			{
				case 0:
					ThreadStatus = 0x20000002;
					break;

				case 0x00000120:
					ThreadStatus = 0x20000006;
					break;

				case 0x60010001:
					ThreadStatus = 0xC00000E5;
					uLastErrorDescription = "Internal error.";
					break;
					
    			case 0x60010002:
    				ThreadStatus = 0x2000000A;
    				break;

    			case 0xC0000024:
    			case 0xC000028C:
    				uLastErrorDescription = "Mismatch encoding.";
    				break;

    			case 0xA0000004:
    				uLastErrorDescription = "Only accepts stereo audio.";
    				break;
    				
    			case 0xA0000005:
    			case 0xA0000006:
    				uLastErrorDescription = "Unsupported format.";
    				break;

    			case 0xC0000011:
    				uLastErrorDescription = "File corrupted.";
    				break;
    				
    			case 0xA0001001:
    			case 0xA0001002:
    			case 0xA0001003:
    			case 0xA0001004:
    			case 0xA0001005:
    			case 0xA0001006:
    			case 0xA0001007:
    				uLastErrorDescription = "Error in Flac encoding.";
    				break;

    			case 0xA0000007:
    				uLastErrorDescription = "Mp3 decoder, Lame.exe not found.";
    				break;

    			case 0xE0000206:
    				uLastErrorDescription = "Audio buffer is not large enough.";
    				break;
    				
    			case 0xE000021A:
					// Marshal.GetLastWin32Error returns the error the interop layer saved for a
					// call declared to set it; the added 0xE8000000 bits distinguish this
					// launch-failure code.
					ThreadStatus = (uint)System.Runtime.InteropServices.Marshal.GetLastWin32Error();
					ThreadStatus |= 0xe8000000;
					uLastErrorDescription = "Fail to start loader: \r\n" + Loader;
    				break;

    			case 0x6001000F:
    				ThreadStatus = 0xE000000A;
    				uLastErrorDescription = "General failure.";
    				break;

    			default:
    				uLastErrorDescription = "General failure.";
    				break;
			}
			
			uLastError = ThreadStatus;
			
			// Only codes with the top bit set get the prefix; others leave the description as it
			// was.
			if ((ThreadStatus & 0x80000000) != 0)
				uLastErrorDescription = "An error occurred during loading file.\r\n" + uLastErrorDescription;

			// End of load job is also end of thread.
			SetPriorityClass(CurrentProcess, NORMAL_PRIORITY_CLASS);
			// Priority returns to normal before the completion message is posted.
			ThreadEnd(ThreadStatus);

		} // MonitorLoader

		/// <summary>
		/// Turns \Device\name\rest into letter:\rest with 1 meaning A, 2 B and so on;
		/// \Device\HarddiskVolume3\Music\a.flac with 3 finds a backslash at 23 when searching from
		/// 14 and yields C:\Music\a.flac. A null path, fewer than 14 characters, a missing prefix,
		/// a letter of 0 or no further backslash give STATUS_INVALID_PARAMETER and a null path.
		/// </summary>
		private static uint DevicePathToDosPathA01(string devicePath, int driveLetter, out string path)
		{
			// Replacement of the most complicated preceding routine.
			// Translate system directory into DOS with driveletter.
		    if (devicePath != null && devicePath.Length >= 14 && driveLetter != 0 && devicePath.StartsWith("\\Device\\"))
		    {
				int ThreadStart;
				
				ThreadStart = devicePath.IndexOf('\\', 14);

				if (ThreadStart != -1)
				{
					string ObjectNameTail;
			    	char letter;
			    	
					ObjectNameTail = devicePath.Substring(ThreadStart);
			    	letter = (char)('@' + driveLetter);
				    path = letter + ":" + ObjectNameTail;
				    return 0;
				}
			}

		    path = null;
		    return STATUS_INVALID_PARAMETER;
		} // DevicePathToDosPathA01

		/// <summary>
		/// Returns the loader path for a format code; for an unknown code RemoteLoaderEx leaves the
		/// name empty, so the result is just Unknown_audio_format, which the callers then check for
		/// existence like any other path.
		/// </summary>
		private static String RemoteLoader(uint Format)
		{
			// Path of the loader for the format.
			
			string FileName;
			uint UseManifest;
			uint GetRemoteFileNameStatus;
			
			GetRemoteFileNameStatus = RemoteLoaderEx(Format, out FileName, out UseManifest);
			
			if (GetRemoteFileNameStatus != 0)
				FileName += "Unknown_audio_format";

			return FileName;
		} // RemoteLoader
		
		/// <summary>
		/// Builds the executable folder plus \x64\ or \x86\ by pointer size plus the loader name
		/// for the codes GetFileFormat assigns; UseManifest is 1 for the FLAC, MP3, DSF and DFF
		/// loaders and 0 otherwise, and an unknown code returns STATUS_NO_SUCH_MEMBER with an empty
		/// name.
		/// </summary>
		private static uint RemoteLoaderEx(uint Format, out string FileName, out uint UseManifest)
		{
			// Also returns manifest usability.
			
			FileName = string.Empty;
			UseManifest = 0;
			
			string szLoader = Win32api.Win32.ExecutablePath();

			if (IntPtr.Size == 8)
				szLoader += "\\x64\\";
			
			if (IntPtr.Size == 4)
				szLoader += "\\x86\\";
			
			switch (Format)
			{
				case 1:
					szLoader += "wave.exe";
					break;

				case 4:
					szLoader += "aiff.exe";
					break;

				case 6:
					szLoader += "flac.exe";
					UseManifest = 1;
					break;
					
				case 12:
					szLoader += "mp3.exe";
					UseManifest = 1;
					break;
					
				case 24:
					szLoader += "dsf.exe";
					UseManifest = 1;					
					break;

				case 25:
					szLoader += "dff.exe";
					UseManifest = 1;					
					break;

				default:
					return STATUS_NO_SUCH_MEMBER;
			}
			
			FileName = szLoader;
			return 0;
		} // RemoteLoaderEx

		/// <summary>
		/// Returns a fixed block of four variables, each ended by a NUL, with extra NULs closing
		/// the block.
		/// </summary>
		private static string GetDebugEnvironmentStrings()
		{
			// Dummy environment block as a replacement of a lack of a shell.
			
			// Does nothing special.
			// In debug mode, there are restricted environment blocks greater than the smallest shown below.
			GetEnvironmentStrings();

			string newEnvironmentStrings = string.Empty;
			newEnvironmentStrings += "SystemRoot=C:\\Windows\0";
			newEnvironmentStrings += "TEMP=C:\\Users\\jdoe\\AppData\\Local\\Temp\0";
			newEnvironmentStrings += "TMP=C:\\Users\\jdoe\\AppData\\Local\\Temp\0";
			newEnvironmentStrings += "USERPROFILE=C:\\Users\\jdoe\0";
			newEnvironmentStrings += "\0\0";
			
			return newEnvironmentStrings;
		} // GetDebugEnvironmentStrings

		/// <summary>
		/// Copies the whole process environment block, including its closing double NUL, into one
		/// managed string and then frees the native block.
		/// </summary>
		private static unsafe string GetCurrentEnvironmentStrings()
		{
			// Get current environment block.
			
		  	string currentEnvironment = string.Empty;
		  	
			IntPtr environmentStrings = GetEnvironmentStrings();
			
			if (environmentStrings == NULL)
				return string.Empty;

			char	*c = (char*)environmentStrings.ToPointer();
			char    data;
			int		length = 0;
			int		NullCount = 0;

			// Counts characters until two NULs in a row: A=1, NUL, B=2, NUL, NUL gives a length of
			// 9 with both final NULs included.
			do
			{
				data = *c;
				
				if (data == '\0')
					NullCount++;
				else
					NullCount = 0;
				
				length++;
				c++;
			}
			while (NullCount != 2); // Body of block is terminated by two unicode nulls.
			
			c = (char*)environmentStrings.ToPointer();
			currentEnvironment = new string(c, 0, length);

			FreeEnvironmentStrings(environmentStrings);
			
			return currentEnvironment;
		} // GetCurrentEnvironmentStrings
		
		/// <summary>
		/// Returns the system Windows directory using the length the call reports; a return of 0
		/// gives an empty string.
		/// </summary>
		private static string RtlGetWindowsDirectory()
		{
			// Minimalist substitution of the corresponding path mounted by the shell.
			const int bufferSize = 96;
			char[] windowsDirectory = new char[bufferSize];
			int length = GetSystemWindowsDirectory(windowsDirectory, bufferSize);
			string directory = new string(windowsDirectory, 0, length);

			return directory;
		} // RtlGetWindowsDirectory

		/// <summary>
		/// Builds and caches a reduced environment with SystemRoot, TEMP, TMP and USERPROFILE;
		/// every later call returns the first result.
		/// </summary>
		private static unsafe string GetMinimalEnvironmentStrings()
		{
			// Due to his small size, the current environment block can be kept in memory for reuse.
			if (uEnvironmentStrings != null)
				return uEnvironmentStrings;
			
			// Get the current environment block.
			IntPtr environmentStrings = GetEnvironmentStrings();
			
			if (environmentStrings == NULL)
				return string.Empty;

			string systemRootIn = string.Empty;
			string temporaryIn = string.Empty;
			string tmpIn = string.Empty;
			string userProfileIn = string.Empty;
			
			// Read the current environment block.
			char	*c = (char*)environmentStrings.ToPointer();
			string line;
			int		length;
			
			do
			{
				// Each entry is read up to its NUL and the pointer skips the entry plus its
				// terminator; the empty entry at the block's end stops the loop.
				line = new string(c);
				length = line.Length;
				
				c += length + 1;
				
				// Matching is by case-sensitive prefix, and when a name occurs more than once the
				// last occurrence wins.
				if (line.StartsWith("TEMP="))
					temporaryIn = line;
					
				if (line.StartsWith("TMP="))
					tmpIn = line;
					
				if (line.StartsWith("USERPROFILE="))
					userProfileIn = line;

			}
			while (length != 0); // Body of block is terminated by a unicode null.

			// Clean up the current environment block.
			FreeEnvironmentStrings(environmentStrings);

			// Prepare.
			systemRootIn = "SystemRoot=" + RtlGetWindowsDirectory();
				
			// Entries are NUL-separated and one more NUL closes the block.
			string MinimalEnvironment = systemRootIn	+ '\0'
													+ temporaryIn	+ '\0'
													+ tmpIn			+ '\0'
													+ userProfileIn	+ '\0'
													+ '\0';
													
			uEnvironmentStrings = MinimalEnvironment;
			return MinimalEnvironment;
		} // GetMinimalEnvironmentStrings

		/// <summary>
		/// Builds the same reduced environment as GetMinimalEnvironmentStrings plus a zeroed heap
		/// block of RegionSize rounded up to a multiple of 8. Both are cached together; once both
		/// exist, every later call returns them without changing RegionSize.
		/// </summary>
		private static unsafe uint GetOptimalEnvironment(out string EnvironmentStrings, ref uint RegionSize, out IntPtr HeapMemoryBlock)
		{
			// Avoid recalculation when the necessary environment strings are already loaded (reinitialized).
			if (uEnvironmentStrings != null && uHeapMemoryBlock != NULL)
			{
				EnvironmentStrings = uEnvironmentStrings;
				HeapMemoryBlock = uHeapMemoryBlock;
				return 0;
			}
			
			// Indicate uninitialized.
			EnvironmentStrings = null;
			HeapMemoryBlock = NULL;
			
			// Get the current environment block.
			IntPtr environmentStrings = GetEnvironmentStrings();
			
			if (environmentStrings == NULL)
				return STATUS_NO_MEMORY;

			string systemRootIn = string.Empty;
			string temporaryIn = string.Empty;
			string tmpIn = string.Empty;
			string userProfileIn = string.Empty;
			
			// Read the current environment block.
			char	*c = (char*)environmentStrings.ToPointer();
			string line;
			int		length;
			
			do
			{
				line = new string(c);
				length = line.Length;
				
				c += length + 1;
				
				if (line.StartsWith("TEMP="))
					temporaryIn = line;
					
				if (line.StartsWith("TMP="))
					tmpIn = line;
					
				if (line.StartsWith("USERPROFILE="))
					userProfileIn = line;
			}
			while (length != 0); // Body of block is terminated by a unicode null.

			// Clean up the current environment block.
			FreeEnvironmentStrings(environmentStrings);

			// Prepare.
			systemRootIn = "SystemRoot=" + RtlGetWindowsDirectory();

			string MinimalEnvironment = systemRootIn	+ '\0'
													+ temporaryIn	+ '\0'
													+ tmpIn			+ '\0'
													+ userProfileIn	+ '\0'
													+ '\0';
			
			uint Size = RegionSize;

			// Example: 130 becomes 16, then 17, then 136; a multiple of 8 such as the 136
			// Win32CreateProcess passes is kept as is.
			if ((Size & 7) != 0)
			{
				Size >>= 3;
				Size++;
				Size <<= 3;
			}
			
			IntPtr hMem;
			hMem = RtlAllocateHeap(ProcessHeap, HEAP_ZERO_MEMORY, Size);
			
			// On allocation failure nothing is cached and both out values stay null.
			if (hMem == NULL)
				return STATUS_NO_MEMORY;
			
			// Return values
			EnvironmentStrings = MinimalEnvironment;
			HeapMemoryBlock = hMem;
			RegionSize = Size;
			
			// Keep in memory for reuse later.
			uEnvironmentStrings = MinimalEnvironment;
			uHeapMemoryBlock = hMem;
			
			return 0;
		} // GetOptimalEnvironment

		/// <summary>
		/// Starts a loader or player executable through CreateProcessInternal with the reduced
		/// environment and the executable's own folder as working directory; returns 0 and two
		/// handles the caller must close, or an NTSTATUS derived from the Win32 error.
		/// </summary>
		private static unsafe uint Win32CreateProcess(string FileName, string CommandLine, out IntPtr ProcessHandle, out IntPtr ThreadHandle)
		{
			// Initialize.
			UNICODE_STRING us;

			// Get data space.
			IntPtr hMem;
			string environment;
			// 136 bytes hold STARTUPINFO at offset 0 and PROCESS_INFORMATION at offset 104, the
			// size of STARTUPINFO in a 64-bit process.
			uint RegionSize = 136;	// No manifest.
			hMem = NULL;
			uint Status = GetOptimalEnvironment(out environment, ref RegionSize, out hMem);
			
			if (Status != 0)
			{
				ProcessHandle = NULL;
				ThreadHandle = NULL;
				return Status;
			}
			
			// Setup information structure pointer.
			IntPtr psi = (IntPtr)((Int64)hMem + 104);

		    STARTUPINFO *ssx = (STARTUPINFO*)hMem.ToPointer();
		    // cb is set on every launch because the same cached block serves every call.
		    ssx->cb = sizeof(STARTUPINFO);

			// Prepare input arguments in unicodestring: each is an unmanaged, writable copy that
			// stays in place until it is freed after the call.
			
			// Module to run.
			RtlInitUnicodeString(out us, Marshal.StringToHGlobalUni(FileName));
			IntPtr user = us.Buffer;
			
			// Optional arguments
			RtlInitUnicodeString(out us, Marshal.StringToHGlobalUni(CommandLine));
			IntPtr args = us.Buffer;
				
			// Working directory
			string WorkingDirectory = Win32.GetDirectoryName(FileName);
			// The child starts in its own executable's folder.
			RtlInitUnicodeString(out us, Marshal.StringToHGlobalUni(WorkingDirectory));
			IntPtr current = us.Buffer;

			// Block of environment strings.
			RtlInitUnicodeString(out us, Marshal.StringToHGlobalUni(environment));
			IntPtr env = us.Buffer;

			// Create the process.
			uint Flags = CREATE_UNICODE_ENVIRONMENT | NORMAL_PRIORITY_CLASS;
			
			// lpApplicationName carries the full path and lpCommandLine only the quoted arguments;
			// for MonitorPlayer's null command line StringToHGlobalUni yields a zero pointer, so
			// no arguments are passed.
			int WaitForResult = CreateProcessInternal(NULL, user, args, NULL, NULL, false, Flags, env, current, hMem, psi, NULL);
			// Read before the FreeHGlobal calls so they cannot replace the error.
			uint LastError = GetLastError();
			Marshal.FreeHGlobal(user);
			Marshal.FreeHGlobal(args);
			Marshal.FreeHGlobal(current);
			Marshal.FreeHGlobal(env);

			// Win32 errors 2, 3, 5, 87 and 193 map to specific NTSTATUS values, and any other
			// failure becomes STATUS_UNSUCCESSFUL.
			if (WaitForResult == 0)
			{
				Status = STATUS_UNSUCCESSFUL;

		        if (LastError == 2) // ERROR_FILE_NOT_FOUND
        		    Status = STATUS_OBJECT_NAME_NOT_FOUND;

		        if (LastError == 3) // ERROR_PATH_NOT_FOUND
        		    Status = STATUS_OBJECT_PATH_NOT_FOUND;

		        if (LastError == 5) // ERROR_ACCESS_DENIED
		            Status = STATUS_ACCESS_DENIED;

		        if (LastError == 87) // ERROR_INVALID_PARAMETER
        		    Status = STATUS_INVALID_PARAMETER;

		        if (LastError == 193) // ERROR_BAD_EXE_FORMAT
        		    Status = STATUS_INVALID_FILE_FOR_SECTION;

				ProcessHandle = NULL;
				ThreadHandle = NULL;
                return Status;
			}
			
			// Convert
			PROCESS_INFORMATION *si = (PROCESS_INFORMATION*)((IntPtr)psi).ToPointer();
			// Both handles come from the PROCESS_INFORMATION the call filled at offset 104 of the
			// heap block.
			ProcessHandle = si->hThread;
			ThreadHandle = si->hProcess;
			
			return 0;
		} // Win32CreateProcess

		/// <summary>
		/// Variant that allocates and frees its own 128-byte block on each call, builds its
		/// UNICODE_STRINGs straight from the managed strings, adds CREATE_DEFAULT_ERROR_MODE and
		/// reports failures through RtlGetLastNtStatus.
		/// </summary>
		private static unsafe uint Win32CreateProcessA01(string FileName, string CommandLine, out IntPtr ProcessHandle, out IntPtr ThreadHandle)
		{
			// Store process handle in a variable at the caller site.
			ProcessHandle = NULL;
			ThreadHandle = NULL;
			
			// Initialize.
			UNICODE_STRING us;

			// Get data space.
			IntPtr hMem;
			string Environment = GetMinimalEnvironmentStrings();
			uint	RegionSize = 128;	// No manifest
			// 128 bytes fit STARTUPINFO at offset 0 and a 24-byte 64-bit PROCESS_INFORMATION at
			// offset 104.
			hMem = RtlAllocateHeap(ProcessHeap, HEAP_ZERO_MEMORY, RegionSize);
			
			if (hMem == NULL)
				return RtlGetLastNtStatus();
			
			// Setup information structure pointer.
			IntPtr psi = (IntPtr)((Int64)hMem + 104);
		    STARTUPINFO *ssx = (STARTUPINFO*)hMem.ToPointer();
		    ssx->cb = sizeof(STARTUPINFO);

			// Prepare input arguments in unicodestring.
			
			// Module to run.
			RtlInitUnicodeString(out us, FileName);
			IntPtr user = us.Buffer;
			
			// Optional arguments
			RtlInitUnicodeString(out us, CommandLine);
			IntPtr args = us.Buffer;
				
			// Working directory
			string WorkingDirectory = Win32.GetDirectoryName(FileName);
			RtlInitUnicodeString(out us, WorkingDirectory);
			IntPtr current = us.Buffer;

			// Block of environment strings.
			RtlInitUnicodeString(out us, Environment);
			IntPtr env = us.Buffer;

			// Create the process.
			int WaitForResult;
			uint LastError;
			uint Flags = CREATE_UNICODE_ENVIRONMENT | CREATE_DEFAULT_ERROR_MODE | NORMAL_PRIORITY_CLASS;
			
			WaitForResult = CreateProcessInternal(NULL, user, args, NULL, NULL, false, Flags, env, current, hMem, psi, NULL);
			
			if (WaitForResult != 0)
			{
				// Before return, keep process information.
				
				// Convert
				PROCESS_INFORMATION *si = (PROCESS_INFORMATION*)((IntPtr)psi).ToPointer();
				ProcessHandle = si->hThread;
				ThreadHandle = si->hProcess;
				
				// Clean up our data Space.
				WaitForResult = RtlFreeHeap(ProcessHeap, 0, hMem);
				// The block is freed right after the handles are copied out.
				return 0;
			}
			
			LastError = RtlGetLastNtStatus();
			
	        if (hMem != NULL)
	            WaitForResult = RtlFreeHeap(ProcessHeap, 0, hMem);

			return LastError;
		} // Win32CreateProcessA01

		/// <summary>
		/// Runs on its own thread from PlayAlbum: marks playback in progress, starts the player
		/// with no arguments, sets the clock base, waits for the player to exit, then stores the
		/// mapped status and description and posts the result.
		/// </summary>
		private static void MonitorPlayer()
		{
			// Music playback and wait for playback termination.
			uPlayBackInProgress = 1;
			PcmBuffer.QueryUser = 0;
			// Same start value as in MonitorLoader; if the player never sets a status the result
			// is 0xE0000009.
			PcmBuffer.ThreadStatus = 0x6001000F;
			
			// Algorithmic
			uint ThreadStatus = 0x6001000F;

			// Play arguments
			uint PlayMethod = UserConfig.PlayMethod;

			// Prepare.
			string Player = RemotePlayer(PlayMethod);

			SetPriorityClass(CurrentProcess, IDLE_PRIORITY_CLASS);

			uint CreateProcessStatus = 0;
			IntPtr ProcessHandle;
	       	IntPtr ThreadHandle;

			CreateProcessStatus = Win32CreateProcess(Player, null, out ProcessHandle, out ThreadHandle);
			
			if (CreateProcessStatus != 0)
			{
				ThreadStatus = 0xE000021A;
			}
			else
			{
				// The clock base is set only after a successful launch, just before the wait.
				SetPlaybackTime();
			
				// Wait for termination.
				NtWaitForSingleObject(ProcessHandle, false, NULL);
				
				// Get status of the child process.
				CloseHandle(ThreadHandle);
				CloseHandle(ProcessHandle);

				ThreadStatus = PcmBuffer.ThreadStatus;
			} // CreateProcessStatus
			
			// 0 and 0x60010002 become 0x20000000 and 0x20000001, which ThreadEnd maps to messages
			// 0x8001 and 0; the audio error codes keep their value and gain a description.
			switch (ThreadStatus)
			{
				case 0:
					ThreadStatus = 0x20000000;
					break;
					
				case 0x60010002:
					ThreadStatus = 0x20000001;
					break;

    			case 0x60010001:
					ThreadStatus = 0xC00000E5;
					uLastErrorDescription = "Fatal application exit.";
    				break;

    			case 0x8889000A:
    				uLastErrorDescription = "Wasapi reader is already in use.";
    				break;
    				
    			case 0x88890008:
    			case 0x8889000F:
    				uLastErrorDescription = "Sound card does not support this audio format.";
    				break;

    			case 0x88780064:
    				uLastErrorDescription = "Audio engine does not support this audio format.";
    				break;

    			case 0x80070490:
					uLastErrorDescription = "No audio output device is installed.";
    				break;

    			case 0x88890004:
    				uLastErrorDescription = "Sound card has been disconnected.";
    				break;

    			case 0xC0000002:
    				uLastErrorDescription = "Operating system does not support this audio engine.";
    				break;
    				
    			case STATUS_NO_MEMORY:			    	
					uLastErrorDescription = "Memory buffer is too large. Out of memory.";
    				break;

    			case 0xE000021A:
					ThreadStatus = (uint)System.Runtime.InteropServices.Marshal.GetLastWin32Error();
					ThreadStatus |= 0xe8000000;
					uLastErrorDescription = "Fail to start player: \r\n" + Player;
    				break;

    			case 0x6001000F:
    				ThreadStatus = 0xE0000009;
    				uLastErrorDescription = "General failure.";
    				break;

    			default:
    				uLastErrorDescription = "General failure.";
    				break;

			}
			
			uLastError = ThreadStatus;
			
			if ((ThreadStatus & 0x80000000) != 0)
				uLastErrorDescription = "An error occurred during playback.\r\n" + uLastErrorDescription;

			SetPriorityClass(CurrentProcess, NORMAL_PRIORITY_CLASS);

			ThreadEnd(ThreadStatus);
			// Cleared last, after the message is posted, so Stop's wait ends only after that
			// point.
			uPlayBackInProgress = 0;
		} // MonitorPlayer

		/// <summary>
		/// Sets the base to now minus the durations of all tracks before the current slot, so
		/// elapsed time counts from track 1: starting at slot 3 after tracks of 3 and 4 minutes
		/// puts the base 7 minutes back, and QueryTimeToNextTrack then lands on slot 3.
		/// </summary>
		private static void SetPlaybackTime()
		{
			// Time base is calculated from the current playlist, track duration and start time of playback (gapless).
			PAUDIO FileList = uCurrentPlayList[0];
			int index = FileList.CurrentIndex;
			NtQuerySystemTime(out uPlaybackTime);

			if (index == 1)
				return;

			PAUDIO CurrentTrack = uCurrentPlayList[1];

			// The shift applies only when track 1 is loaded, as after an album load; a single-file
			// load from a later slot keeps the base at now.
			if (CurrentTrack.InMemory == 0)
				return;
			
			int ReadLimit = index;

			index = 1;

			do
			{
				CurrentTrack = uCurrentPlayList[index];
				uPlaybackTime -= CurrentTrack.TimeDuration;

				// Jump to current track.
				index++;
			}
			while (index != ReadLimit);
		} // SetPlaybackTime

		/// <summary>
		/// Maps each play method to its player under the x64 or x86 folder chosen by pointer size;
		/// codes outside 0 to 5 give unknown.exe, which PlayAlbum's existence check then meets.
		/// </summary>
		private static String RemotePlayer(uint PlayMethod)
		{
			string szLoader = Win32.ExecutablePath();

			// Native player
			if (IntPtr.Size == 8)
				szLoader += "\\x64\\";
			else
				szLoader += "\\x86\\";

			switch (PlayMethod)
			{
				case 0: 	// Wasapi pull
					szLoader += "wasapi.exe";
					break;

				case 2: 	// DirectSound
					szLoader += "dsound.exe";
					break;

				case 1:		// Winmm
					szLoader += "mme.exe";
					break;

				case 3:		// Wasapi push
					szLoader += "wasapi shared.exe";
					break;

				case 4:		// Wasapi timer
					szLoader += "wasapi timer.exe";
					break;

				case 5:		// Wasapi hybrid
					szLoader += "wasapi hybrid.exe";
					break;

				default:
					szLoader += "unknown.exe";
					break;
			}

			return szLoader;
		} // RemotePlayer

		// Locate file/folder in explorer.
		
		public static int ExploreFolder(bool showCurrentTrack)
		{
		    // Open current folder, if there one.
			if (showCurrentTrack)
			{
				// With showCurrentTrack and a current file, Explorer opens with that file
				// selected; otherwise the first folder id is opened, with the second as fallback,
				// and the result of ShellExecuteEx or of the failed lookup is returned.
				string audioFile;
				uint GetCurrentAudioFileStatus;

				GetCurrentAudioFileStatus = GetCurrentAudioFile(out audioFile, true);

				if (GetCurrentAudioFileStatus == 0)
				{
					// Versions up to 0x0500 launch explorer.exe with /select, later ones use the
					// shell selection API.
					if (Win32api.Win32.WINVER <= 0x0500)
						return ExploreFolderAndSelectWithExplorer(audioFile);
					
					// Doesn't work on Windows XP.
					return ExploreFolderAndSelectByRemote(audioFile);
				}
			}
			
			// Open my music or my audio folder, if there one.

			string wMusic;
			string wAudio;
			int ReturnStatus;

			ReturnStatus = Win32api.Win32.GetFolderPath(13, out wMusic);

			if (ReturnStatus == 1)
			{
				// Quoted so a path with spaces reaches the shell as one file.
				wMusic = '\"' + wMusic + '\"';
			}
			else
			{
				ReturnStatus = Win32api.Win32.GetFolderPath(5, out wAudio);
			
				if (ReturnStatus != 1)
					return ReturnStatus;

				wMusic = '\"' + wAudio + '\"';
			}
			
			// Now open file.
			SHELLEXECUTEINFO sei = new SHELLEXECUTEINFO();

			// cbSize must match the native SHELLEXECUTEINFOW for the pointer width: 112 bytes in a
			// 64-bit process and 60 in a 32-bit one.
			if (IntPtr.Size == 8)
				sei.cbSize = 112;

			if (IntPtr.Size == 4)
				sei.cbSize = 60;
			
			sei.fMask = (uint)(0x00004000 | 0x00000400 | 0x00000100);	// SEE_MASK_UNICODE | SEE_MASK_FLAG_NO_UI | SEE_MASK_NOASYNC
			sei.nShow = 1;												// nShowCmd
			sei.lpFile = wMusic;
			sei.lpVerb = "open";

			ReturnStatus = ShellExecuteEx(ref sei);

			return ReturnStatus;

		} // ExploreFolder
		
		/// <summary>
		/// Returns 1 if explorer.exe from the Windows folder starts with /select and the quoted
		/// file, else 0; the process is not watched, so both its handles are closed at once.
		/// </summary>
		private static int ExploreFolderAndSelectWithExplorer(string audioFile)
		{
			// SHOpenFolderAndSelectItems doesn't work on Windows XP like it on the latest versions of the OS.
			int ReturnStatus;
			string SystemRoot;
			
			ReturnStatus = Win32api.Win32.GetFolderPath(36, out SystemRoot); // CSIDL_WINDOWS.

            // Any nonzero lookup status counts as success here.
            if (ReturnStatus != 0)
            {
				string CommandLine = " /select,\"" + audioFile + "\"";

				PROCESS_INFORMATION pi;
				STARTUPINFO si = new STARTUPINFO();

				si.cb = STARTUP_INFO_SIZE;
				SystemRoot += "\\explorer.exe";

				ReturnStatus = CreateProcess(SystemRoot, CommandLine, NULL, NULL, false, CREATE_DEFAULT_ERROR_MODE | NORMAL_PRIORITY_CLASS, NULL, null, ref si, out pi);
			
				if (ReturnStatus != 0)
				{
					// Avoid handles leaks.
				    ReturnStatus = CloseHandle(pi.hThread);
				    ReturnStatus = CloseHandle(pi.hProcess);
				    return 1;
				}
			}
			
			return 0;
		} // ExploreFolderAndSelectWithExplorer
		
		/// <summary>
		/// Returns 1 when SHOpenFolderAndSelectItems reports 0; the ID list from the parse is freed
		/// on both outcomes.
		/// </summary>
		private static int ExploreFolderAndSelectByRemote(string audioFile)
		{
			uint Status;
			int ReturnStatus = 0;
			IntPtr pidl;
			uint psfgaoOut;

			// Parse the display name and get an item as ID list.
			Status = SHParseDisplayName(audioFile, NULL, out pidl, 0, out psfgaoOut);

			// Open the containing folder of the item.
			Status = SHOpenFolderAndSelectItems(pidl, 0, NULL, 0);
			
			if (Status == 0)
				ReturnStatus = 1;

			// Termination.
	        // Avoid memory leaks.
	        CoTaskMemFree(pidl);
			return ReturnStatus;
		} // ExploreFolderAndSelectByRemote

		/// <summary>
		/// Extracts the next double-quoted substring at or after index and moves index just past
		/// its closing quote: for "C:\app.exe" "D:\a.flac" the first call gives C:\app.exe with
		/// index 12, the second D:\a.flac. A null line, an index past the end or a missing quote
		/// returns 0 with a null argument.
		/// </summary>
		private static int GetArgument(string commandLine, ref int index, out string argument)
		{
			argument = null;
			
		    if (commandLine == null)
		        return 0;

		    if (index > commandLine.Length)
		        return 0;

			int ArgPosition;
			int ArgMark;
			
			ArgPosition = commandLine.IndexOf('"', index);
			
		    if (ArgPosition == -1)
		        return 0;

			ArgMark = commandLine.IndexOf('"', ArgPosition + 1);
		    
		    if (ArgMark == -1)
		        return 0;

			argument = commandLine.Substring(ArgPosition + 1, ArgMark - ArgPosition - 1);
			index = ArgMark + 1;
			return 1;
		} // GetArgument
		
		/// <summary>
		/// The first quoted argument is skipped as the program's own path, so the file to play must
		/// be the second quoted string on the command line.
		/// </summary>
		private static unsafe int GetFileToPlayFromcommandLine(out string audioFile)
		{
			audioFile = null;
			
			// Parses the dos argument to find the audio file.
			// Get pointer to the command line.
			IntPtr lCommandLine = GetCommandLine();
			
			// Retrieve length.
			int lLenCommandLine = lstrlen(lCommandLine);
			
			// Create the string.
			string commandLine;
			char* c = (char*)lCommandLine.ToPointer();
			// The line is copied into a managed string; the native buffer belongs to the process.
			commandLine = new string(c, 0, lLenCommandLine);
			
			// Get the file name argument.
			int index = 0;
			int ReturnStatus = GetArgument(commandLine, ref index, out audioFile);
			
			// Step to next file name argument.
			ReturnStatus = GetArgument(commandLine, ref index, out audioFile);
			
			return ReturnStatus;
		} // GetFileToPlayFromcommandLine
		
		/// <summary>
		/// Builds the playlist from the quoted file or folder on the command line through the
		/// one-argument Initialize; returns 0 when there is no such argument.
		/// </summary>
		public static int PlaylistFromComandLine()
		{
			// Single file or directory for the playlist.
			int ReturnStatus;
			string AudioFile;
			
			ReturnStatus = GetFileToPlayFromcommandLine(out AudioFile);

			if (ReturnStatus != 0)
			{
				ReturnStatus = Initialize(AudioFile);
				return ReturnStatus;
			}

			return 0;
		} // PlaylistFromComandLine

		// DSD remote file feature

		private static void InitializeCopyData(out COPYDATA InitializedData, ref UNICODE_STRING ObjectName, int DataType)
		{
			// Fills a COPYDATA for sending: the type tag, the string's full buffer size in bytes
			// taken from MaximumLength, and its buffer pointer, which must stay valid until
			// SendMessage returns.
			InitializedData.dataType = (IntPtr)DataType;
			InitializedData.bufferSize = ObjectName.MaximumLength;
			InitializedData.lpwString = ObjectName.Buffer;
		} // InitializeCopyData
		
		/// <summary>
		/// Called while a WM_COPYDATA message is handled; stores the path in uRemoteFileToPlay for
		/// PlaylistFromRemoteFile and returns 1, or 0 when the data is missing, empty or carries
		/// another tag.
		/// </summary>
		public static unsafe int ReceiveRemoteFiletoPlay(IntPtr buffer)
		{
			// A remote file to play is received as argument of WM_COPYDATA process message.
			// Get the file path and store it into a local variable for sequential use.

			if (buffer == NULL)
				return 0;

			string wmcopydataFileName;
		    
		    COPYDATA *readLink;
		    readLink = (COPYDATA*)buffer.ToPointer();

			if (readLink->bufferSize == 0)
				return 0;

			if (readLink->lpwString == NULL)
				return 0;

			// Anti forgery.
			int DataType = (int)readLink->dataType;

			if (DataType != 32772)	// DSD64/128/256
				return 0;

			// Populate.
			char *dataLink = (char*)readLink->lpwString.ToPointer();
			// The byte count is capped at 1024, halved to UTF-16 characters and reduced by one for
			// the terminating NUL: 40 bytes give 19 characters, and any larger buffer is cut to
			// 511.
			int dataLength = readLink->bufferSize;

			// Copy data not exceeding buffer size.
			if (dataLength > 1024)
				dataLength = 1024;
				
			dataLength /= 2;
			dataLength--;
			
			// Copied now because the sender's buffer is only valid while the message is being
			// processed.
			wmcopydataFileName = new string(dataLink, 0, dataLength);
			
			uRemoteFileToPlay = wmcopydataFileName;
			return 1;
		} // ReceiveRemoteFiletoPlay
		
		/// <summary>
		/// Consumes the stored path: the playlist is built from it and the field is emptied, so a
		/// second call passes an empty string to Initialize.
		/// </summary>
		public static int PlaylistFromRemoteFile()
		{
			// Create the playlist using DSD file received.
			int ReturnStatus;
			string remoteFile = uRemoteFileToPlay;
			ReturnStatus = Initialize(remoteFile);
		    uRemoteFileToPlay = string.Empty;
		    return ReturnStatus;
		} // PlaylistFromRemoteFile

	} // Playlist

} // IxraRia
