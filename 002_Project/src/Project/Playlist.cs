using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Drawing;
using System.IO;
using NT.Api;
using Microsoft.Win32.SafeHandles;

namespace Project
{
	/// <summary>
	/// The folder playlist of formMain, joined from the IxraRia playlist: the current folder's
	/// playable files in sort order, the current one (Index, one-based), the folder's cover and
	/// the sibling album folders.
	/// </summary>
	internal static class Playlist
	{
		// Special handles
		private static readonly IntPtr NULL = IntPtr.Zero;

		// Playlist handling
		private static List<PAUDIO> uUserPlayList = new List<PAUDIO>();

		// Initialization status: DSD files are listed until Program finds no DSD converter.
		private static bool uDSDEnabled = true;

		// Folder thumb
		private static Image uCurrentCover;

		// Rtl

		[DllImport("ntdll.dll", CharSet = CharSet.Unicode)]
		public static extern void RtlInitUnicodeString(out UNICODE_STRING DestinationString, string SourceString);

		[DllImport("ntdll.dll")]
		private static extern uint NtOpenFile(out IntPtr FileHandle, uint DesiredAccess, ref OBJECT_ATTRIBUTES ObjectAttributes, out IO_STATUS_BLOCK IoStatusBlock, uint ShareAccess, uint OpenOptions);

		[DllImport("ntdll.dll")]
		private static extern uint NtQueryDirectoryFile(IntPtr FileHandle, IntPtr Event, IntPtr ApcRoutine, IntPtr ApcContext, out IO_STATUS_BLOCK IoStatusBlock, byte[] FileInformation, uint Length, uint FileInformationClass, bool ReturnSingleEntry, IntPtr FileName, bool RestartScan);

		[DllImport("ntdll.dll")]
		private static extern uint NtClose(IntPtr Handle);

		// Minimum NT Set of return values.
		private const uint STATUS_INVALID_PARAMETER = 0xC000000D;

		// File attributes ignored in playlists.
		private const uint ATTRIBUTES_IGNORED = 0x00011756;

		/// <summary>
		/// Tag value in BitDepth that marks entry 0 as the header of the user list.
		/// </summary>
		private const uint PLAY_LIST_USER = 0x99999999;
		private const string PLAY_LIST_USER_STRING = "List descriptor: USER play list";

		// Access rights.
		private const uint SYNCHRONIZE = 0x00100000;
		private const uint FILE_SYNCHRONOUS_IO_NONALERT = 0x00000020;

		// Create/Open Operation Parameter
		private const uint FILE_LIST_DIRECTORY = 0x00000001;
		private const uint FILE_SHARE_READ = 0x00000001;
		private const uint FILE_SHARE_WRITE = 0x00000002;
		private const uint FILE_SHARE_DELETE = 0x00000004;

		// Return Value
		private const uint STATUS_SUCCESS = 0;
		private const uint STATUS_NO_MORE_FILES = 0x80000000 | 6;

		// File directory constants.
		private const uint FILE_ATTRIBUTE_DIRECTORY = 0x00000010;
		private const uint FILE_ATTRIBUTE_HIDDEN = 0x00000002;

		// Properties
		public static int Count
		{
			// Returns the file count of user playlist not including the file list information element.
			get
			{
				// Entry 0 is the header, so it is not counted; an empty list gives 0.
				int Count = uUserPlayList.Count;
			
				if (Count != 0)
					Count--;
				
				return Count;
			}				
		} // Count

		public static int Index
		{
			// Returns the one-based index of the current track id in user playlist.
			get
			{
				if (uUserPlayList.Count == 0)
					return 0;
				
				return uUserPlayList[0].CurrentIndex;
			}
			
			// Sets the one-based index of the current track id in user playlist.
			set
			{
				PAUDIO FileList;
				
				if (uUserPlayList.Count == 0)
					return;

				// Check range.
				if (value > (uUserPlayList.Count - 1))
					return;
				
				if (value < 1)
					return;
				
				// Set.
				FileList = uUserPlayList[0];
				FileList.CurrentIndex = value;
				// The header is copied out and written back so the change holds even when PAUDIO
				// is a value type.
				uUserPlayList[0] = FileList;
			}				
		} // Set Index

		public static Image Cover
		{
			// Returns the thumb to cover front.
			get
			{				
				return uCurrentCover;
			}
		} // Cover

		public static bool DSDEnabled
		{
			// Query DSD intent of application.
			get
			{				
				return uDSDEnabled;
			}

			// Set DSD intent of application.
			set
			{
				uDSDEnabled = value;
			}
		} // DSDEnabled

		public static string CurrentAudioFile
		{
			// Returns the DOS path of the current track, or an empty string with an empty playlist.
			get
			{
				string path;

				if (GetCurrentAudioFile(out path, true) != 0)
					return string.Empty;

				return path;
			}
		} // CurrentAudioFile

		/// <summary>
		/// Moves to the next track and writes its DOS path to nextFile. At the last track (or with
		/// an empty playlist) the index stays, nextFile is empty and 0 is returned.
		/// </summary>
		public static int GetNextFile(out string nextFile)
		{
			nextFile = string.Empty;

			if (Index == Count)
				return 0;

			Index = Index + 1;
			nextFile = CurrentAudioFile;

			return 1;
		} // GetNextFile

		/// <summary>
		/// Moves to the previous track and writes its DOS path to previousFile. At the first track
		/// (or with an empty playlist) nothing changes and 0 is returned.
		/// </summary>
		public static int GetPreviousFile(ref string previousFile)
		{
			if (Index <= 1)
				return 0;

			Index = Index - 1;
			previousFile = CurrentAudioFile;

			return 1;
		} // GetPreviousFile

		/// <summary>
		/// Writes the DOS path of the next (direction 1) or previous (-1) sibling folder that holds
		/// a playable file to folderName. Returns 0 and an empty name when there is none besides
		/// the current folder.
		/// </summary>
		public static int GetNextFolder(out string folderName, int direction)
		{
			int DriveLetter;
			string DosPath;

			if (GetNextFolder(out folderName, out DriveLetter, direction) == 0)
				return 0;

			// The search goes round the siblings and ends at the current folder when no other
			// one qualifies.
			if (folderName == uUserPlayList[0].RootDirectory)
			{
				folderName = string.Empty;
				return 0;
			}

			if (DevicePathToDosPath(folderName, DriveLetter, out DosPath) == 0)
				folderName = DosPath;

			return 1;
		} // GetNextFolder

		/// <summary>
		/// Writes the current track's path to path, built from the header's RootDirectory and the
		/// file name. With dosPath false it returns 0 and the device path. With dosPath true it
		/// tries the DOS form and keeps the device path when the conversion fails. With an empty
		/// playlist it returns STATUS_NO_MORE_FILES and a null path.
		/// </summary>
		public static uint GetCurrentAudioFile(out string path, bool dosPath)
		{
			uint GetCurrentAudioFileStatus = 0;
			PAUDIO AudioInfoCursor;
			PAUDIO AudioInfoCurrent;
			int index;
			uint ReturnStatus;
			string outPath;
			
			if (uUserPlayList.Count < 1)
				GetCurrentAudioFileStatus = STATUS_NO_MORE_FILES;
			else
			{
				AudioInfoCursor = uUserPlayList[0];
				index = AudioInfoCursor.CurrentIndex;

				AudioInfoCurrent = uUserPlayList[index];
				path = AudioInfoCursor.RootDirectory + "\\" + AudioInfoCurrent.FileName;

				if (!dosPath)
					return 0;

				ReturnStatus = DevicePathToDosPath(path, AudioInfoCursor.DriveLetter, out outPath);

				if (ReturnStatus == 0)
					path = outPath;

				return GetCurrentAudioFileStatus;
			}
						
			path = null;
			
			return GetCurrentAudioFileStatus;
		} // GetCurrentAudioFile

		// Single file playlist Initialization.

		public static int Initialize(string AudioFile)
		{
			if (AudioFile.Length == 0)
				return 0;

			// Both separators are accepted; the device path and the folder split use backslashes.
			AudioFile = AudioFile.Replace('/', '\\');

			string NtFullPath;
			int DriveLetter;
			uint ReturnStatus;

			// Prepare.
			ReturnStatus = ToDevicePath(AudioFile, out NtFullPath, out DriveLetter);
			
			if (ReturnStatus != 0)
				return 0;

			int ReturnStatus1 = Initialize(NtFullPath, AudioFile, DriveLetter);

			return ReturnStatus1;
		} // Initialize

		/// <summary>
		/// Builds the user playlist from the folder of NtFullPath, or from NtFullPath itself when
		/// it is a directory. Entry 0 is a header that holds the root directory, the drive letter
		/// and the one-based CurrentIndex; entries 1 to n are file names only. Returns 1 on success
		/// and 0 when the path is missing or the folder holds no playable file.
		/// </summary>
		private static int Initialize(string NtFullPath, string DosFullPath, int DriveLetter)
		{
			uint ReturnStatus;
			string RootDirectory;
			uint FileAttributes;
			int ext;
			string[] ReadFileList = null;
			int ReadFileListCount = 0;
			PAUDIO audio;
			PAUDIO audioX;

			// Exists returns 0 when the path is present; any other status ends initialization.
			ReturnStatus = NT.Api.WinNT.Exists(NtFullPath);
			
			if (ReturnStatus != 0)
				return 0;

			// Path to playlist.
			
			ReturnStatus = NT.Api.WinNT.QueryAttributes(NtFullPath, out FileAttributes);
			// Only the directory bit decides whether the path is the folder itself or a file
			// inside it.
			FileAttributes &= FILE_ATTRIBUTE_DIRECTORY;
			
			if (FileAttributes != 0)
			{
				RootDirectory = NtFullPath;
			}
			else
			{
				// For a file, the folder is everything before the last backslash of the device
				// path.
				ext = NtFullPath.LastIndexOf('\\');
				RootDirectory = NtFullPath.Substring(0, ext);
			}
				
			// Creates a sorted list of the audio files in directory.
			ReturnStatus = CreateFileListFromDirectory(RootDirectory, out ReadFileList, out ReadFileListCount);

			// An empty folder keeps the current playlist as it is.
			if (ReadFileListCount == 0)
				return 0;
			ReturnStatus = SortFileList(ref ReadFileList, ReadFileListCount);

			// Creates playlist.

			if (DriveLetter == 0 && uUserPlayList.Count != 0)
			{
				audio = uUserPlayList[0];			
				DriveLetter = audio.DriveLetter;
			}
			
			uUserPlayList = new List<PAUDIO>();

			// File list entry
			audio = new PAUDIO();
			audio.BitDepth = PLAY_LIST_USER;
			audio.FileName = PLAY_LIST_USER_STRING;
			audio.CurrentIndex = 0;
			audio.RootDirectory = RootDirectory;
			audio.DriveLetter = DriveLetter;
			// The list keeps its own copy of the header, so later changes to audio take effect
			// only when it is stored again at slot 0 below.
			uUserPlayList.Add(audio);
	
			int index;
			int index1 = ReadFileListCount;
			
			// Set the return value when enumeration is entered in the middle of an album.
			audio.CurrentIndex = 1;
			
			// Single file initialization.
			string SelectedFileName = Win32.GetFileName(DosFullPath);
			SelectedFileName = SelectedFileName.ToLower();

			for (index = 0; index != index1; index++)
			{
				audioX = new PAUDIO();
				audioX.FileName = ReadFileList[index];

				// Add entry.
				uUserPlayList.Add(audioX);

				// Sets the entry index when there is a match with the selected file.
				if (audioX.FileName.Length == SelectedFileName.Length)
				{
					if (audioX.FileName.ToLower() == SelectedFileName)
						audio.CurrentIndex = index + 1;
				}
			}

			// Store file list information.
			uUserPlayList[0] = audio;
			LoadCover(RootDirectory);
			
			return 1;
		} // Initialize

		private static uint ToDevicePath(string path, out string devicePath, out int driveLetter)
		{
			uint ReturnStatus = 0;
			
			driveLetter = 0;
			devicePath = path;

			// Only "X:..." paths are converted; any other path, such as a device path, passes
			// through unchanged with drive letter 0. The path must have at least two characters.
			if (path[1] == ':')
			{
				// Drive letters are stored as 1 for 'A', 3 for 'C' (the character minus '@'); 0
				// means no drive letter, as for a path that is already a device path.
				driveLetter = path[0] - '@';
				ReturnStatus = NT.Api.WinNT.GetDevicePathName(path, out devicePath);
			}

			if (ReturnStatus == 0)
				return ReturnStatus;
			
			driveLetter = 0;
			devicePath = null;
			return ReturnStatus;
		} // ToDevicePath

		private static uint CreateFileListFromDirectory(string directory, out string[] fileList, out int fileListCount)
		{
			int BufferIncrement = 64;
			fileList = new String[BufferIncrement];
			fileListCount = 0;
			
			if (directory[directory.Length - 1] != '\\')
				directory += "\\";
			
		    OBJECT_ATTRIBUTES objectAttributes;
		    UNICODE_STRING directoryName;
			RtlInitUnicodeString(out directoryName, directory);
			InitializeObjectAttributes(out objectAttributes, ref directoryName, 0, NULL, NULL);
			
			uint Status;
			uint DesiredAccess = SYNCHRONIZE | FILE_LIST_DIRECTORY;
			uint FileOptions = FILE_SYNCHRONOUS_IO_NONALERT;
			uint ShareAccess = FILE_SHARE_READ | FILE_SHARE_WRITE | FILE_SHARE_DELETE;
	       	IO_STATUS_BLOCK IoStatusBlock;
	       	IntPtr DirectoryHandle;
	       	
	       	Status = NtOpenFile(out DirectoryHandle, DesiredAccess, ref objectAttributes, out IoStatusBlock, ShareAccess, FileOptions);

	       	if (Status == STATUS_SUCCESS)
	       	{
	       		uint BufferLength = 4096;
				byte[] readBuffer = new Byte[BufferLength];

				uint BufferSize;
				string Buffer;
				string Extension;
				int BaseLength;
				int FileNameLength;
				// RestartScan must be true only on the first call; passing it again would return
				// the first entry forever.
				bool RestartScan = true;		// First call
				bool ReturnSingle = true;		// Return one at a time.

				// Set the file class to FileDirectoryInformation.
		        uint FileInformationClass = 1;
		        while (true)
		        {
		     	   Status = NtQueryDirectoryFile(DirectoryHandle, NULL, NULL, NULL, out IoStatusBlock, readBuffer, BufferLength, FileInformationClass, ReturnSingle, NULL, RestartScan);

				   if (Status == STATUS_NO_MORE_FILES)
			           break;
			           
		           // Cleared only after a successful query, so a skipped entry further down still
		           // continues the scan and does not restart it.
		           RestartScan = false;
		           
		           // The buffer holds one FILE_DIRECTORY_INFORMATION record: attributes sit at
		           // byte 56, the name length in bytes at 60, and the UTF-16 name starts at 64.
		           BufferSize = BitConverter.ToUInt32(readBuffer, 56);	// File attributes

		           if ((BufferSize & ATTRIBUTES_IGNORED) != 0)
		           	   continue;
		           
		           // BaseLength is in bytes, not characters, which is the unit
		           // Encoding.Unicode.GetString expects.
		           BaseLength = BitConverter.ToInt32(readBuffer, 60);	// File name length
			       Buffer = System.Text.Encoding.Unicode.GetString(readBuffer, 64, BaseLength);

		           if (Buffer[0] == '.')
		           	   continue;

			       FileNameLength = Buffer.LastIndexOf('.');
			       
			       if (FileNameLength == -1)
			           continue;

			       Extension = Buffer.Substring(FileNameLength);
			       
			       if (IsValidExt(Extension))
			       {
			           // The array starts with 64 slots and grows by 64 whenever it is full, so it
			           // always has room for the next name.
			           if (fileListCount == BufferIncrement)
			                    Status = EnlargeFileList(ref fileList, BufferIncrement, ref BufferIncrement);

			           fileList[fileListCount] = Buffer;
			           fileListCount++;
			       }
		        } // W8

				NtClose(DirectoryHandle);
	       	} // STATUS_SUCCESS
	       	
	       	return Status;
		} // CreateFileListFromDirectory

		private static unsafe void InitializeObjectAttributes(out OBJECT_ATTRIBUTES InitializedAttributes, ref UNICODE_STRING ObjectName, uint Attributes, IntPtr RootDirectory, IntPtr SecurityDescriptor)
		{
			fixed (UNICODE_STRING* objectName = &ObjectName)
			{
				InitializedAttributes.Length = sizeof(OBJECT_ATTRIBUTES);
				InitializedAttributes.RootDirectory = RootDirectory;
				InitializedAttributes.ObjectName = (IntPtr)objectName;
				InitializedAttributes.Attributes = Attributes;
				InitializedAttributes.SecurityDescriptor = SecurityDescriptor;
				InitializedAttributes.SecurityQualityOfService = NULL;
			}
		} // InitializeObjectAttributes

		/// <summary>
		/// Grows the array by 64 slots and copies the first length entries. newLength returns the
		/// new capacity, which the callers use as the next trigger point.
		/// </summary>
		private static uint EnlargeFileList(ref string[] fileList, int length, ref int newLength)
		{
			newLength = length + 64;
			string[] bigger = new String[newLength];
			Array.Copy(fileList, bigger, length);
			fileList = bigger;

			return 0;
		} // EnlargeFileList

		/// <summary>
		/// Sorts the first length entries of fileList in place by their CreateKey keys; later slots
		/// of the array are left as they are.
		/// </summary>
		private static uint SortFileList(ref string[] fileList, int length)
		{
			// SortedList orders keys with the default string comparer, which is culture-aware and
			// not ordinal.
			SortedList<string, string> mixedCaps = new SortedList<string, string>(length);
			string fileName;
			string key;
			int i;
			
			for (i = 0; i != length; i++)
			{
				fileName = fileList[i];
				CreateKey(out key, fileName);
				// SortedList.Add throws on a key that is already present, so every name must give
				// a distinct key.
				mixedCaps.Add(key, fileName);
			}

			for (i = 0; i != length; i++)
			{
				fileList[i] = mixedCaps.Values[i];
			}
			
			return 0;
		} // SortFileList

		/// <summary>
		/// Builds a sort key that pads a leading number to four digits, so "2 Intro" ("0002 Intro")
		/// sorts before "10 Coda" ("0010 Coda"), where a plain text sort would put "10" first.
		/// </summary>
		private static void CreateKey(out string key, string fileName)
		{
			string padding = string.Empty;
			
			if (!(Char.IsDigit(fileName[0])))
				padding = string.Empty;
			else if (fileName.Length < 2 || !(Char.IsDigit(fileName[1])))
				padding = "000";
			else if (fileName.Length < 3 || !(Char.IsDigit(fileName[2])))
				padding = "00";
			else if (fileName.Length < 4 || !(Char.IsDigit(fileName[3])))
				padding = "0";
			else
			{
				// Names that already start with four digits are not padded. The '?' suffix keeps
				// such a name's key from matching a key built with padding.
				key = fileName + '?'; // Without padding, a file name is then greater than another one x?
				return;
			}
				
    		key = padding + fileName;
		} // CreateKey

		/// <summary>
		/// extension includes its leading dot and must not be empty. The check ignores case. DSD
		/// formats count only while DSDEnabled is set.
		/// </summary>
		private static bool IsValidExt(string extension)
		{
			extension = extension.Substring(1).ToLower();
				
			switch (extension)
			{
				case "wav":
				case "wave":
				case "flac":
				case "aif":
				case "aiff":
				case "aifc":
				case "mp3":
					return true;

				case "dsf":
				case "dff":
					return uDSDEnabled;

				default:
					return false;
			}
		} // IsValidExt

		// OutputText
		public static string FriendlyFrequency(uint Frequency)
		{
			string OutputText = string.Empty;

			switch (Frequency)
			{
			    case 8000:
			        OutputText = "8kHz";
			        break;

			    case 11025:
			        OutputText = "11.025kHz";
			        break;

			    case 12000:
			        OutputText = "12kHz";
			        break;

			    case 16000:
			        OutputText = "16kHz";
			        break;

			    case 22050:
			        OutputText = "22.05kHz";
			        break;

			    case 24000:
			        OutputText = "24kHz";
			        break;

			    case 32000:
					OutputText = "32kHz";
			        break;

			    case 44100:
			        OutputText = "44.1kHz";
			        break;

			    case 48000:
			        OutputText = "48kHz";
			        break;

			    case 88200:
			        OutputText = "88.2kHz";
			        break;

			    case 96000:
			        OutputText = "96kHz";
			        break;

			    case 176400:
			        OutputText = "176.4kHz";
			        break;

			    case 192000:
			        OutputText = "192kHz";
			        break;

			    case 352800:
			        OutputText = "352.8kHz";
			        break;

			    case 384000:
			        OutputText = "384kHz";
			        break;

			    case 705600:
			        OutputText = "705.6kHz";
			        break;

			    case 768000:
			        OutputText = "768kHz";
			        break;

			    case 2822400:
			        OutputText = "2.8224MHz";
			        break;

			    case 5644800:
			        OutputText = "5.6448MHz";
			        break;
			        
			    case 11289600:
			        OutputText = "11.2896MHz";
			        break;

			    case 22579200:
			        OutputText = "22.5792MHz";
			        break;

			    // Terminator.
			    case 0:
			        break;

			    // Default...
			    default:
			        OutputText = Frequency.ToString() + "Hz ";
					break;
			} // switch
			
			return OutputText;
		} // FriendlyFrequency

		/// <summary>
		/// Looks for cover images in a fixed order of preference: folder.jpg, .jpeg, .png, .gif,
		/// .bmp, .tif, then album, cover, front, disc and cd with .jpg. The first one found is
		/// loaded. The cover is cleared first, so a folder without a cover shows none.
		/// </summary>
		public static int LoadCover(string rootDirectory)
		{
			uCurrentCover = null;
			uint ReturnStatus;
			string MetaFile = rootDirectory + "\\folder.jpg";
			
			ReturnStatus = NT.Api.WinNT.Exists(MetaFile);

			if (ReturnStatus != 0)
			{
				MetaFile = rootDirectory + "\\folder.jpeg";
				ReturnStatus = NT.Api.WinNT.Exists(MetaFile);

				if (ReturnStatus != 0)
				{
					MetaFile = rootDirectory + "\\folder.png";
					ReturnStatus = NT.Api.WinNT.Exists(MetaFile);

					if (ReturnStatus != 0)
					{
						MetaFile = rootDirectory + "\\folder.gif";
						ReturnStatus = NT.Api.WinNT.Exists(MetaFile);
						
						if (ReturnStatus != 0)
						{
							MetaFile = rootDirectory + "\\folder.bmp";
							ReturnStatus = NT.Api.WinNT.Exists(MetaFile);
							
							if (ReturnStatus != 0)
							{
								MetaFile = rootDirectory + "\\folder.tif";
								ReturnStatus = NT.Api.WinNT.Exists(MetaFile);

								if (ReturnStatus != 0)
								{
									MetaFile = rootDirectory + "\\album.jpg";
									ReturnStatus = NT.Api.WinNT.Exists(MetaFile);

									if (ReturnStatus != 0)
									{
										MetaFile = rootDirectory + "\\cover.jpg";
										ReturnStatus = NT.Api.WinNT.Exists(MetaFile);

										if (ReturnStatus != 0)
										{
											MetaFile = rootDirectory + "\\front.jpg";
											ReturnStatus = NT.Api.WinNT.Exists(MetaFile);

											if (ReturnStatus != 0)
											{
												MetaFile = rootDirectory + "\\disc.jpg";
												ReturnStatus = NT.Api.WinNT.Exists(MetaFile);

												if (ReturnStatus != 0)
												{
													MetaFile = rootDirectory + "\\cd.jpg";
													ReturnStatus = NT.Api.WinNT.Exists(MetaFile);

													if (ReturnStatus != 0)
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

			LoadPicture(MetaFile);
			return 1;
		} // LoadCover		

		/// <summary>
		/// Opens the file through NtOpenFile because metaFile is a device path. Any failure to open
		/// or decode leaves uCurrentCover null.
		/// </summary>
		private static void LoadPicture(string metaFile)
		{
		    UNICODE_STRING fileName;
			RtlInitUnicodeString(out fileName, metaFile);
		    OBJECT_ATTRIBUTES objectAttributes;
			InitializeObjectAttributes(out objectAttributes, ref fileName, 0, NULL, NULL);

	       	IO_STATUS_BLOCK IoStatusBlock;
	       	
			// Shared read, non directory file, sequential, synchronous.
	       	uint DesiredAccess = SYNCHRONIZE | 0x00000001; // FILE_READ_DATA
			uint FileOptions = 0x00000040 | 0x00000004 | FILE_SYNCHRONOUS_IO_NONALERT; // FILE_NON_DIRECTORY_FILE | FILE_SEQUENTIAL_ONLY

	       	IntPtr FileHandle = NULL;
	       	
	       	uint Status = NtOpenFile(out FileHandle, DesiredAccess, ref objectAttributes, out IoStatusBlock, FILE_SHARE_READ, FileOptions);

	       	if (Status != 0)
	       		return;

	       	// The SafeFileHandle owns the handle, so closing the stream also closes the NT handle.
	       	SafeFileHandle fileHandle = new SafeFileHandle(FileHandle, true);
	       	Stream ImageStream = new FileStream(fileHandle, FileAccess.Read);

			try
			{
				// Image.FromStream may need its stream for the image's whole life.
				uCurrentCover = Image.FromStream(ImageStream);
			}
			catch
			{
			}
			
			ImageStream.Close();

		} // LoadPicture

		// Folder navigation
		public static int GetNextFolder(out string folderName, out int DriveLetter, int direction)
		{
			// Get folder from playlist entry.
			folderName = string.Empty;
			DriveLetter = 0;

			if (uUserPlayList.Count < 1)
				return 0;

			PAUDIO audioCursor = uUserPlayList[0];
			string audioPath = audioCursor.RootDirectory;
			
			if (audioPath == null)
				return 0;
			
			if (audioPath.Length == 0)
				return 0;
			
			// Read selected folder.
			
			bool ReadFolder = false;
			
			if (direction == 1)
				ReadFolder = true;

			if (direction == -1)
				ReadFolder = true;
			
			if (!ReadFolder)
				return 0;

			string Parent;
			uint ReturnStatus;
			
			int ConvertedExtPos;
			ConvertedExtPos = audioPath.LastIndexOf('\\');
			
			if (ConvertedExtPos == -1)
				return 0;
			
			Parent = audioPath.Substring(0, ConvertedExtPos);
			
			// The parent "\Device" means the root folder is a volume root, which has no siblings
			// to move to.
			if (Parent == "\\Device")
				return 0;

			string[] ReadFileList = null;
			int ReadFileListCount = 0;
			
			ReturnStatus = CreateDirectoryListFromDirectory(Parent, out ReadFileList, out ReadFileListCount);
			
			if (ReadFileListCount == 0)
				return 0;

			ReturnStatus = SortFileList(ref ReadFileList, ReadFileListCount);
			
			ConvertedExtPos = audioPath.LastIndexOf('\\');
			ConvertedExtPos++;

			string rootDirectory = audioPath.Substring(ConvertedExtPos);
			string Buffer;
			
			int index = 0;

			// The current folder is expected to be among the listed siblings. Hidden folders are
			// left out of the list, so the current folder must not be hidden.
			while (true)
			{
				Buffer = ReadFileList[index];

				if (Buffer == rootDirectory)
					break;

				index++;
			}

			// Emulate circular playlist. Avoid infinite looping.
			int EmulationLoop = 0;

			// At most one pass through the siblings. If none holds a playable file, the last
			// folder tried is returned.
			do
			{
				index += direction;

				// Go back.
				if (index < 0)
					index = ReadFileListCount - 1;

				// Go forward.
				if (index == ReadFileListCount)
					index = 0;

				Buffer = Parent + '\\' + ReadFileList[index];

				// Accept only readable audio files.
				ReturnStatus = IsThereReadableAudioFile(Buffer);

				if (ReturnStatus == 0)
					break;
				
				// Avoid infinite looping.
				EmulationLoop++;
			}
			while (EmulationLoop != ReadFileListCount);
			
			// Set path.
			folderName = Buffer;
			DriveLetter = audioCursor.DriveLetter;

			return 1;
		} // GetNextFolder

		/// <summary>
		/// Returns 0 when the directory holds at least one file with an accepted extension; any
		/// nonzero status means none was found or the folder could not be opened.
		/// </summary>
		private static uint IsThereReadableAudioFile(string directory)
		{
			// Checks whether the directory holds a readable audio file.
			if (directory[directory.Length - 1] != '\\')
				directory += "\\";
			
		    OBJECT_ATTRIBUTES objectAttributes;
		    UNICODE_STRING directoryName;
			RtlInitUnicodeString(out directoryName, directory);
			InitializeObjectAttributes(out objectAttributes, ref directoryName, 0, NULL, NULL);
			
			uint Status;
			uint DesiredAccess = SYNCHRONIZE | FILE_LIST_DIRECTORY;
			uint FileOptions = FILE_SYNCHRONOUS_IO_NONALERT;
			uint ShareAccess = FILE_SHARE_READ | FILE_SHARE_WRITE | FILE_SHARE_DELETE;
	       	IO_STATUS_BLOCK IoStatusBlock;
	       	IntPtr DirectoryHandle;
	       	
	       	Status = NtOpenFile(out DirectoryHandle, DesiredAccess, ref objectAttributes, out IoStatusBlock, ShareAccess, FileOptions);

	       	if (Status == STATUS_SUCCESS)
	       	{
	       		uint BufferLength = 4096;
				byte[] readBuffer = new Byte[BufferLength];

				uint FileAttributes;
				string Buffer;
				string Extension;
				int BaseLength;
				int FileNameLength;
				bool RestartScan = true;	// First call
				bool ReturnSingle = true;	// Return one at a time.

				// Set the file class to FileDirectoryInformation.
		        uint FileInformationClass = 1;
		        while (true)
		        {
		     	   Status = NtQueryDirectoryFile(DirectoryHandle, NULL, NULL, NULL, out IoStatusBlock, readBuffer, BufferLength, FileInformationClass, ReturnSingle, NULL, RestartScan);

				   if (Status == STATUS_NO_MORE_FILES)
			           break;
			           
		           RestartScan = false;
		           
		           // Same record layout: attributes at byte 56, name length in bytes at 60, UTF-16
		           // name at 64.
		           FileAttributes = BitConverter.ToUInt32(readBuffer, 56);	// File attributes.

		           if ((FileAttributes & ATTRIBUTES_IGNORED) != 0)
		           	   continue;
		           
		           BaseLength = BitConverter.ToInt32(readBuffer, 60);	// File name length.
			       Buffer = System.Text.Encoding.Unicode.GetString(readBuffer, 64, BaseLength);

		           if (Buffer[0] == '.')
		           	   continue;

			       FileNameLength = Buffer.LastIndexOf('.');
			       
			       if (FileNameLength == -1)
			           continue;
			       
			       Extension = Buffer.Substring(FileNameLength);

			       // Stops at the first playable entry, so the status returned is the successful
			       // query's status; without a match the loop ends on STATUS_NO_MORE_FILES and
			       // that is returned instead.
			       if (IsValidExt(Extension))
			       	   break;
		        } // W8

	        	NtClose(DirectoryHandle);
	       	} // Status
	       	
	       	return Status;
		} // IsThereReadableAudioFile

		/// <summary>
		/// Lists the names of the subfolders that are not hidden and whose names do not start with
		/// a dot, growing the array by 64 as needed.
		/// </summary>
		private static uint CreateDirectoryListFromDirectory(string directory, out string[] directoryList, out int directoryListCount)
		{
			// Allocate memory.
			int BufferIncrement = 64;
			directoryList = new String[BufferIncrement];
			directoryListCount = 0;
			
			if (directory[directory.Length - 1] != '\\')
				directory += "\\";
			
			// Fill.
		    OBJECT_ATTRIBUTES objectAttributes;
		    UNICODE_STRING directoryName;
			RtlInitUnicodeString(out directoryName, directory);
			InitializeObjectAttributes(out objectAttributes, ref directoryName, 0, NULL, NULL);
			
			uint Status;
			uint DesiredAccess = SYNCHRONIZE | FILE_LIST_DIRECTORY;
			uint FileOptions = FILE_SYNCHRONOUS_IO_NONALERT;
			uint ShareAccess = FILE_SHARE_READ | FILE_SHARE_WRITE | FILE_SHARE_DELETE; 
	       	IO_STATUS_BLOCK IoStatusBlock;
	       	IntPtr DirectoryHandle;
	       	
	       	Status = NtOpenFile(out DirectoryHandle, DesiredAccess, ref objectAttributes, out IoStatusBlock, ShareAccess, FileOptions);

	       	if (Status == STATUS_SUCCESS)
	       	{
	       		uint BufferLength = 4096;
				byte[] readBuffer = new Byte[BufferLength];

				uint FileAttributes;
				string Buffer;
				int BaseLength;
				bool RestartScan = true;	// First call.
				bool ReturnSingle = true;	// Return one at a time.
				
		        // Set the file class to FileDirectoryInformation.
		        uint FileInformationClass = 1;
		        while (true)
		        {
		     	   Status = NtQueryDirectoryFile(DirectoryHandle, NULL, NULL, NULL, out IoStatusBlock, readBuffer, BufferLength, FileInformationClass, ReturnSingle, NULL, RestartScan);

				   if (Status == STATUS_NO_MORE_FILES)
			           break;
			           
		           RestartScan = false;
		           
		           // Same record layout as in CreateFileListFromDirectory: attributes at byte 56,
		           // name length at 60, name at 64.
		           FileAttributes = BitConverter.ToUInt32(readBuffer, 56);	// File attributes.

		           if ((FileAttributes & FILE_ATTRIBUTE_DIRECTORY) == 0)
		           	   continue;

		           if ((FileAttributes & FILE_ATTRIBUTE_HIDDEN) != 0)
		           	   continue;

		           BaseLength = BitConverter.ToInt32(readBuffer, 60);	// File name bytes length.
			       Buffer = System.Text.Encoding.Unicode.GetString(readBuffer, 64, BaseLength);

		           if (Buffer[0] == '.')
		           	   continue;

		           // Ensure space.
			       if (directoryListCount == BufferIncrement)
			           Status = EnlargeFileList(ref directoryList, BufferIncrement, ref BufferIncrement);

			       directoryList[directoryListCount] = Buffer;
			       directoryListCount++;
		        } // W8

				NtClose(DirectoryHandle);
	       	} // Status
	       	
	       	return Status;
		} // CreateDirectoryListFromDirectory

		private static uint DevicePathToDosPath(string devicePath, int driveLetter, out string path)
		{
			// Only "\Device\..." paths with a known drive letter are converted. The next backslash
			// is searched from index 14, past "\Device\" (8 characters) and at least six
			// characters of device name.
			if (devicePath != null && devicePath.Length >= 14 && driveLetter != 0 && devicePath.StartsWith("\\Device\\"))
			{
				uint ReturnStatus;

				if (devicePath.IndexOf('\\', 14) != -1)
				{
					string DosMountPoint;
					string DevicePath;
					// Inverse of ToDevicePath: 1 gives 'A', 3 gives 'C'.
					char letter = (char)('@' + driveLetter);
					path = letter + ":";
					ReturnStatus = NT.Api.WinNT.GetDevicePathName(path, out DevicePath);
					
					if (ReturnStatus == 0)
					{
						// Keeps the tail of the device path from the length of the drive's device
						// name minus one, so the tail starts with its separating backslash, and
						// adds it after "X:".
						DosMountPoint = devicePath.Substring(DevicePath.Length - 1);
						path += DosMountPoint;
						return 0;
					}
				}
			}

		    // Any path that cannot be converted gives a null path and STATUS_INVALID_PARAMETER.
		    path = null;
		    return STATUS_INVALID_PARAMETER;
		} // DevicePathToDosPath
	}
}
