/*
 * Holds an audio player's user settings (play method, playback flags, bit depth and skin) in
 * static fields and copies them to and from a per-user key under HKEY_CURRENT_USER\Software. There
 * are two parallel paths that use the same value names and encodings: native ntdll calls
 * (ReadRegistry, WriteRegistry, RegisterHComm, GetHComm) and advapi32 calls (the A01 variants). A
 * read fills the fields and then runs ChangeSkin so that the ten color fields match the loaded
 * skin name. The properties only touch the fields, so nothing is stored until a write method runs.
 * The class also registers a per-user ProgID for several audio extensions, and reads the running
 * executable's basic file information to report its last write time and archive bit.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using NTapi;

namespace IxraRia
{
	//Retorna informações sobre o registro
	internal static class UserConfig
	{
		#region "NT APIs"
		/// <summary>
		/// ntdll entry points return NTSTATUS codes, where 0 is STATUS_SUCCESS, which is why every
		/// caller tests Status against 0.
		/// </summary>
		[DllImport("ntdll.dll")]
		unsafe static extern uint NtOpenFile(out IntPtr FileHandle, UInt32 DesiredAccess, ref OBJECT_ATTRIBUTES ObjectAttributes, out IO_STATUS_BLOCK IoStatusBlock, UInt32 ShareAccess, UInt32 OpenOptions);
		[DllImport("ntdll.dll", EntryPoint = "NtQueryInformationFile")]
		unsafe static extern uint NtQueryInformationFile(IntPtr FileHandle, out IO_STATUS_BLOCK IoStatusBlock, byte[] FileInformation, UInt32 Length, UInt32 FileInformationClass);

		/// <summary>
		/// This overload takes Disposition as an IntPtr so that CreateUserRootKey can pass NULL
		/// when it does not need to know whether the key was created or opened.
		/// </summary>
		[DllImport("Ntdll.dll", EntryPoint = "NtCreateKey")]
		static extern uint NtCreateKey(out IntPtr KeyHandle, UInt32 DesiredAccess, ref OBJECT_ATTRIBUTES ObjectAttributes, UInt32 TitleIndex, IntPtr Class, UInt32 CreateOptions, IntPtr Disposition);
		[DllImport("Ntdll.dll", EntryPoint = "NtCreateKey")]
		static extern uint NtCreateKey(out IntPtr KeyHandle, UInt32 DesiredAccess, ref OBJECT_ATTRIBUTES ObjectAttributes, UInt32 TitleIndex, IntPtr Class, UInt32 CreateOptions, out UInt32 Disposition);
		[DllImport("ntdll.dll", EntryPoint = "NtOpenKey")]
		unsafe extern static uint NtOpenKey(out IntPtr KeyHandle, UInt32 DesiredAccess, ref OBJECT_ATTRIBUTES ObjectAttributes);

		/// <summary>
		/// Unicode marshaling sends the string as UTF-16. The caller must supply DataSize in bytes,
		/// including the terminating null character.
		/// </summary>
		[DllImport("Ntdll.dll", CharSet = CharSet.Unicode)]
		static extern uint NtSetValueKey(IntPtr KeyHandle, ref UNICODE_STRING ValueName, UInt32 TitleIndex, UInt32 Type, string Data, UInt32 DataSize);
		[DllImport("Ntdll.dll", CharSet = CharSet.Unicode)]
		static extern uint NtSetValueKey(IntPtr KeyHandle, ref UNICODE_STRING ValueName, UInt32 TitleIndex, UInt32 Type, ref UInt32 Data, UInt32 DataSize);
		[DllImport("Ntdll.dll", CharSet = CharSet.Unicode)]
		static extern uint NtSetValueKey(IntPtr KeyHandle, ref UNICODE_STRING ValueName, UInt32 TitleIndex, UInt32 Type, ref Int64 Data, UInt32 DataSize);
		/// <summary>
		/// The layout of the KeyValueInformation buffer depends on the class argument. Class 2 is
		/// the partial information layout with TitleIndex; class 4 is the Align64 layout, whose
		/// data starts at an 8-byte boundary.
		/// </summary>
		[DllImport("Ntdll.dll")]
		unsafe static extern uint NtQueryValueKey(IntPtr KeyHandle, ref UNICODE_STRING ValueName, UInt32 KeyValueInformationClass, ref KEY_VALUE_PARTIAL_INFORMATION_ALIGN64 KeyValueInformation, UInt32 Length, ref UInt32 ResultLength);
		[DllImport("Ntdll.dll", EntryPoint = "NtQueryValueKey", CharSet = CharSet.Unicode)]
		unsafe static extern uint NtQueryValueKey(IntPtr KeyHandle, ref UNICODE_STRING ValueName, UInt32 KeyValueInformationClass, [In, Out] ref KEY_VALUE_PARTIAL_INFORMATION_SZ KeyValueInformation, UInt32 Length, [In, Out] ref UInt32 ResultLength);
		[DllImport("Ntdll.dll")]
		unsafe static extern uint NtQueryValueKey(IntPtr KeyHandle, ref UNICODE_STRING ValueName, UInt32 KeyValueInformationClass, ref KEY_VALUE_PARTIAL_INFORMATION KeyValueInformation, UInt32 Length, ref UInt32 ResultLength);
		[DllImport("Ntdll.dll")]
		static extern uint NtClose(IntPtr Handle);

		/// <summary>
		/// Returns a handle to the current user's root key. That handle must be closed with
		/// NtClose, and the NT paths use it as RootDirectory in place of the predefined
		/// HKEY_CURRENT_USER.
		/// </summary>
		[DllImport("ntdll.dll")]
		unsafe static extern uint RtlOpenCurrentUser(UInt32 DesiredAccess, out IntPtr CurrentUserKey);
		[DllImport("ntdll.dll", CharSet = CharSet.Unicode)]
		unsafe public static extern void RtlInitUnicodeString(out UNICODE_STRING DestinationString, string SourceString);
		#endregion
		//== === == === == === == === == === ==
		[DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
		static extern uint RegCreateKeyEx(IntPtr hKey, string lpSubKey, Int32 Reserved, IntPtr lpClass, UInt32 dwOptions, UInt32 samDesired, IntPtr lpSecurityAttributes, out IntPtr phkResult, out UInt32 lpdwDisposition);
		/// <summary>
		/// advapi32 calls return Win32 error codes, where 0 is ERROR_SUCCESS. The NT paths return
		/// NTSTATUS instead, so the two kinds of status are not interchangeable.
		/// </summary>
		[DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
		static extern uint RegOpenKeyEx(IntPtr hKey, string lpSubKey, Int32 ulOptions, UInt32 samDesired, out IntPtr phkResult);
		/// <summary>
		/// lpcbData is in and out and counted in bytes, not characters. On input it is the buffer
		/// size; on output it is the size of the stored data.
		/// </summary>
		[DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
		static extern uint RegQueryValueEx(IntPtr hKey, string lpValueName, IntPtr lpReserved, out UInt32 lpType, char[] lpData, ref Int32 lpcbData);
		[DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
		static extern uint RegQueryValueEx(IntPtr hKey, string lpValueName, IntPtr lpReserved, out UInt32 lpType, ref UInt32 lpData, ref Int32 lpcbData);
		[DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
		static extern uint RegQueryValueEx(IntPtr hKey, string lpValueName, IntPtr lpReserved, out UInt32 lpType, ref UInt64 lpData, ref Int32 lpcbData);
		[DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
		static extern uint RegSetValueEx(IntPtr hKey, string lpValueName, Int32 Reserved, UInt32 dwType, string lpData, Int32 cbData);
		[DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
		static extern uint RegSetValueEx(IntPtr hKey, string lpValueName, Int32 Reserved, UInt32 dwType, ref UInt32 lpData, Int32 cbData);
		[DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
		static extern uint RegSetValueEx(IntPtr hKey, string lpValueName, Int32 Reserved, UInt32 dwType, ref UInt64 lpData, Int32 cbData);
		[DllImport("advapi32.dll")]
		static extern uint RegCloseKey(IntPtr hKey);
		/// <summary>
		/// Called only by LinkAppToAudioFileExt, after it writes the association keys.
		/// </summary>
		[DllImport("shell32.dll", CharSet = CharSet.Unicode)]
		unsafe static extern void SHChangeNotify(uint wEventId, uint uFlags, IntPtr dwItem1, IntPtr dwItem2);
		//== === == === == === == === == === ==
		#region "Structs"
		[StructLayout(LayoutKind.Sequential, Size = 96)]
		struct KEY_VALUE_PARTIAL_INFORMATION
		{
			/// <summary>
			/// The struct is a fixed 96-byte buffer: a 12-byte header of three UInt32 fields plus
			/// an 84-byte data area. ReadRegistry passes 96 as Length, so a value with more than 84
			/// bytes of data does not fit.
			/// </summary>
			public UInt32 TitleIndex;
			public UInt32 Type;
			public UInt32 DataLength;
			/// <summary>
			/// Only the first element of the 84-byte area is declared. Code takes its address to
			/// read the whole area as chars, or reads that single byte as a number.
			/// </summary>
			[StructLayout(LayoutKind.Sequential, Size = 84), UnsafeValueType()]
			public struct _Data
			{
				public byte FixedElementField;
			}
			public _Data Data;
		}
		[StructLayout(LayoutKind.Sequential, Size = 16)]
		struct KEY_VALUE_PARTIAL_INFORMATION_ALIGN64
		{
			/// <summary>
			/// Matches the Align64 partial information layout, which has no TitleIndex. Type and
			/// DataLength take 8 bytes, so the QWORD sits at offset 8, and Marshal.SizeOf gives 16.
			/// </summary>
			public UInt32 Type;
			public UInt32 DataLength;
			public Int64 Data;
		}
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Size = 96)]
		struct KEY_VALUE_PARTIAL_INFORMATION_SZ
		{
			/// <summary>
			/// Same 96-byte shape as KEY_VALUE_PARTIAL_INFORMATION, but the data area is typed as
			/// UTF-16 characters.
			/// </summary>
			public UInt32 TitleIndex;
			public UInt32 Type;
			public UInt32 DataLength;
			[StructLayout(LayoutKind.Sequential, Size = 84), UnsafeValueType()]
			public struct _Data
			{
				public char FixedElementField;
			}
			public _Data Data;
		}
		#endregion
		//== === == === == === == === == === ==
		#region "Variables"
		public const UInt32 PLAYER_WASAPI = 0;
		/// <summary>
		/// Engine ids stored in uPlayMethod and accepted as EngineID by GetAudioEngine. Each id
		/// maps to one SZ_PLAYER_ string in the PlayMethod value, for example 3 to "Wasapi shared".
		/// </summary>
		public const UInt32 PLAYER_MME = 1;
		public const UInt32 PLAYER_DS = 2;
		public const UInt32 PLAYER_WASAPI_SHARED = 3;
		public const UInt32 PLAYER_WASAPI_TIMER = 4;
		public const UInt32 PLAYER_WASAPI_HYBRID = 5;
		static readonly IntPtr NULL = IntPtr.Zero;
		/// <summary>
		/// The predefined root handle is cast through Int32 so that it is sign-extended in a 64-bit
		/// IntPtr, which is the form Windows expects. Only the advapi32 paths use this field; the
		/// NT methods declare a local of the same name that holds the handle from
		/// RtlOpenCurrentUser.
		/// </summary>
		static IntPtr HKEY_CURRENT_USER = new IntPtr(unchecked((Int32)0x80000001));
		/// <summary>
		/// Access rights are kept minimal per call. Reads request KEY_QUERY_VALUE, writes request
		/// KEY_SET_VALUE, and the create paths add KEY_CREATE_SUB_KEY.
		/// </summary>
		const UInt32 KEY_QUERY_VALUE = 0x1;
		const UInt32 KEY_SET_VALUE = 0x2;
		const UInt32 KEY_CREATE_SUB_KEY = 0x4;
		/// <summary>
		/// Registry value types. REG_NONE is used for the zero-length OpenWithProgids entries, and
		/// REG_QWORD holds the hComm handle.
		/// </summary>
		const UInt32 REG_NONE = 0;
		const UInt32 REG_SZ = 1;
		const UInt32 REG_DWORD = 4;
		const UInt32 REG_QWORD = 11;
		const UInt32 REG_OPTION_NON_VOLATILE = 0;
		const UInt32 REG_OPTION_VOLATILE = 1;
		const UInt32 REG_CREATED_NEW_KEY = 1;
		const UInt32 REG_OPENED_EXISTING_KEY = 2;
		/// <summary>
		/// Path relative to the user root. Both read paths create it when it is missing.
		/// WriteRegistry and RegisterHComm only open it, so one of the read paths or
		/// WriteRegistryA01 must have created it first.
		/// </summary>
		const string SZ_KEYPATH_AUDIO_PLAYER = @"Software\Norsatra\Audio player";
		/// <summary>
		/// These exact strings are written to PlayMethod, and the read paths compare against them
		/// case-sensitively. Any other text falls back to the default engine.
		/// </summary>
		const string SZ_PLAYER_WASAPI = "Wasapi";
		const string SZ_PLAYER_MME = "MME";
		const string SZ_PLAYER_DS = "DirectSound";
		const string SZ_PLAYER_WASAPI_SHARED = "Wasapi shared";
		const string SZ_PLAYER_WASAPI_TIMER = "Wasapi timer";
		const string SZ_PLAYER_WASAPI_HYBRID = "Wasapi hybrid";
		/// <summary>
		/// Value names under the audio player key. The NT and advapi32 paths share them, so either
		/// path can read what the other wrote.
		/// </summary>
		const string SZ_REG_BITDEPTH = "BitDepth";
		const string SZ_REG_NEXTALBUM = "NextAlbum";
		const string SZ_REG_PLAYMETHOD = "PlayMethod";
		const string SZ_REG_PLAYNEXT = "PlayNext";
		const string SZ_REG_REPEAT = "Repeat";
		const string SZ_REG_SKINNAME = "SkinName";
		const string SZ_REG_HCOMM = "hComm";
		/// <summary>
		/// The only skin names that ChangeSkin accepts and that the read paths keep. Any other
		/// stored name loads as Sable.
		/// </summary>
		const string SZ_SKIN_SABLE = "Sable";
		const string SZ_SKIN_RED = "Red";
		const string SZ_SKIN_GREEN = "Green";
		const string SZ_SKIN_BLUE = "Blue";
		/// <summary>
		/// Attribute and open flags used only by QueryLastOptimization. The open asks for attribute
		/// read access with synchronous, non-alertable I/O on a non-directory file.
		/// </summary>
		const UInt32 FILE_ATTRIBUTE_ARCHIVE = 0x0020;
		const UInt32 FILE_READ_EA = 0x00000008;
		const UInt32 FILE_READ_ATTRIBUTES = 0x00000080;
		const UInt32 SYNCHRONIZE = 0x00100000;
		const UInt32 FILE_SHARE_READ = 0x00000001;
		const UInt32 FILE_SHARE_WRITE = 0x00000002;
		const UInt32 FILE_SHARE_DELETE = 0x00000004;
		const UInt32 FILE_SYNCHRONOUS_IO_NONALERT = 0x00000020;
		const UInt32 FILE_NON_DIRECTORY_FILE = 0x00000040;
		const UInt32 FILE_SUPPORTS_EXTENDED_ATTRIBUTES = 0x00800000;
		/// <summary>
		/// ReadRegistry checks for this NTSTATUS from NtOpenKey. It is the only failure that makes
		/// it create the key rather than give up.
		/// </summary>
		const uint STATUS_OBJECT_NAME_NOT_FOUND = 0xC0000034;
		/// <summary>
		/// In-memory settings. These defaults apply until a read method runs: engine 0, every flag
		/// false, 32-bit depth, and no skin.
		/// </summary>
		static UInt32 uPlayMethod = 0;
		static bool uPlayNext = false;
		static bool uNextAlbum = false;
		static bool uRepeat = false;
		static int uBitDepth = 32;
		static string uSkinName = String.Empty;
		/// <summary>
		/// The colors stay Color.Empty until ChangeSkin accepts a skin name. Only ChangeSkin writes
		/// them.
		/// </summary>
		static Color uTextColor = Color.Empty;
		static Color uBackColor = Color.Empty;
		static Color uBoxColor = Color.Empty;
		static Color uMenuColor = Color.Empty;
		static Color uMenuBackground = Color.Empty;
		static Color uMenuDisabled = Color.Empty;
		static Color uCtrlColor = Color.Empty;
		static Color uCtrlOver = Color.Empty;
		static Color uCtrlHighlight = Color.Empty;
		static Color uCtrlDisabled = Color.Empty;
		#endregion
		#region "Functions"
		/// <summary>
		/// Mirrors the native InitializeObjectAttributes macro. ObjectName is stored as the address
		/// of the caller's UNICODE_STRING, so re-initializing that string later changes what the
		/// attributes name; CreateUserRootKey relies on this. The attributes must not outlive the
		/// caller's local.
		/// </summary>
		static unsafe void InitializeObjectAttributes(out OBJECT_ATTRIBUTES InitializedAttributes, ref UNICODE_STRING ObjectName, UInt32 Attributes, IntPtr RootDirectory, IntPtr SecurityDescriptor)
		{
			fixed (UNICODE_STRING* p = &ObjectName)
			{
				InitializedAttributes.Length = sizeof(OBJECT_ATTRIBUTES);
				InitializedAttributes.RootDirectory = RootDirectory;
				InitializedAttributes.ObjectName = (IntPtr)p;
				InitializedAttributes.Attributes = Attributes;
				InitializedAttributes.SecurityDescriptor = SecurityDescriptor;
				InitializedAttributes.SecurityQualityOfService = NULL;
			}
		}
		#endregion
		#region "Properties"
		/// <summary>
		/// No range check is done. A value outside 0–5 leaves the string empty in both write
		/// methods, so an empty PlayMethod is stored and the next read falls back to the default
		/// engine.
		/// </summary>
		public static UInt32 PlayMethod
		{
			set //Software\Norsatra\Audio player\PlayMethod (REG_SZ)
			{
				uPlayMethod = value;
			}
			get
			{
				return uPlayMethod;
			}
		}
		/// <summary>
		/// The booleans are persisted as REG_DWORD 1 or 0. On read, only a value of exactly 1
		/// becomes true.
		/// </summary>
		public static bool PlayNext
		{
			set //Software\Norsatra\Audio player\PlayNext (REG_DWORD)
			{
				uPlayNext = value;
			}
			get
			{
				return uPlayNext;
			}
		}
		public static bool NextAlbum
		{
			set //Software\Norsatra\Audio player\NextAlbum (REG_DWORD)
			{
				uNextAlbum = value;
			}
			get
			{
				return uNextAlbum;
			}
		}
		public static bool Repeat
		{
			set //Software\Norsatra\Audio player\Repeat (REG_DWORD)
			{
				uRepeat = value;
			}
			get
			{
				return uRepeat;
			}
		}
		/// <summary>
		/// Any integer is accepted here. Only 16, 24 and 32 are encoded on write, and every other
		/// stored value loads back as 32.
		/// </summary>
		public static Int32 BitDepth
		{
			set
			{
				uBitDepth = value;
			}
			get
			{
				return uBitDepth;
			}
		}
		//Sable, Green, Red, Blue
		public static string SkinName
		{
			// Routed through ChangeSkin, so an unknown name is ignored and both the current name
			// and the colors keep their previous values.
			set
			{
				ChangeSkin(value);
			}
			get
			{
				return uSkinName;
			}
		}
		#endregion

		/// <summary>
		/// Opens the running executable by its NT path and reads FileBasicInformation. The method
		/// returns the last NTSTATUS, with the out values left empty and 0 if any step fails. On
		/// success, LastWriteDate holds the write time without its last three characters, and
		/// Optimizations is 1 when the archive attribute is clear.
		/// </summary>
		public static UInt32 QueryLastOptimization(out string LastWriteDate, out UInt32 Optimizations)
		{
			LastWriteDate = String.Empty;
			Optimizations = 0;
			//== === === === === === === === === ===
			OBJECT_ATTRIBUTES oa;   //data obj
			UNICODE_STRING fName;	//path
			IO_STATUS_BLOCK iosb;
			string FileName;        //nome do arquivo exec. atual
			byte[] lpBuffer;        //buffer read
			Int64 LastWriteTime;     //time filetime
			UInt32 FileAttributes;  //attributes
			UInt32 RequestedInfo = 4;
			UInt32 lBufferSize = 48;//tamanho retornado
											//== === === === === === === === === ===
			uint Status = WinNT.QueryProcessPathName(out FileName);
			if (Status != 0)
			{
				FileName = Win32api.Win32.ExecutableFileName();
				Win32api.Win32.GetDevicePathName(FileName, out FileName);
			}

			RtlInitUnicodeString(out fName, FileName);
			InitializeObjectAttributes(out oa, ref fName, 0, NULL, NULL);
			//== === === === === === === === === ===
			UInt32 DesiredAccess = FILE_READ_EA | FILE_READ_ATTRIBUTES | SYNCHRONIZE;
			UInt32 ShareAccess = FILE_SHARE_READ | FILE_SHARE_WRITE | FILE_SHARE_DELETE;
			UInt32 OpenOptions = FILE_SYNCHRONOUS_IO_NONALERT | FILE_NON_DIRECTORY_FILE;
			IntPtr hFile = NULL;
			Status = NtOpenFile(out hFile, DesiredAccess, ref oa, out iosb, ShareAccess, OpenOptions);
			if(Status == 0)
			{
				// FileBasicInformation is 40 bytes: four 8-byte times followed by a 4-byte
				// attribute field and padding. A 48-byte buffer holds it.
				RequestedInfo = (UInt32)FILE_INFORMATION.FileBasicInformation;
				lBufferSize = 48;
				lpBuffer = new byte[lBufferSize];
				Status = NtQueryInformationFile(hFile, out iosb, lpBuffer, lBufferSize, RequestedInfo);
				if (Status == 0)
				{
				   // The times are CreationTime at offset 0, LastAccessTime at 8, LastWriteTime at
				   // 16 and ChangeTime at 24, then FileAttributes at 32. All times are FILETIME
				   // ticks, which DateTime.FromFileTime converts to local time.
				   LastWriteTime = BitConverter.ToInt64(lpBuffer, 16);  //dados from NtQueryInformationFile
					FileAttributes = BitConverter.ToUInt32(lpBuffer, 32);
					DateTime LastWriteTime_DateTime = DateTime.FromFileTime(LastWriteTime);

					LastWriteDate = LastWriteTime_DateTime.ToString();
					// Removes the final three characters of the culture-formatted text. With a
					// format that ends in seconds, such as hh:mm:ss, that is the ":ss" part.
					LastWriteDate = LastWriteDate.Substring(0, LastWriteDate.Length - 3);
					// The archive bit is set when a file is written. Optimizations is therefore 1
					// only when that bit has been cleared since the last write.
					if ((FileAttributes & FILE_ATTRIBUTE_ARCHIVE) == 0) { Optimizations = 1; }
				}
			}
			//== === === === === === === === === ===
			if (hFile != NULL) { NtClose(hFile); }
			return Status;
		}
		//== === == === == === == === == === ==
		#region "WriteRegistry"
		public static UInt32 GetAudioEngine(UInt32 EngineID, out bool Available, out bool Selected)
		{
			// Reports whether EngineID is the current uPlayMethod and whether the system version
			// allows it. The four WASAPI variants need NtGetVersion to report at least 0x0600,
			// Vista or later, while MME and DirectSound are always available. An unknown id
			// returns STATUS_INVALID_PARAMETER with Available still true and Selected false.
			Available = true; Selected = false;
			UInt32 ver;
			switch (EngineID)
			{
				case PLAYER_WASAPI: //(0) WASAPI (Windows Vista+)
					if (uPlayMethod == PLAYER_WASAPI) { Selected = true; }
					WinNT.NtGetVersion(out ver);
					if (ver < 0x0600) { Available = false; }
					break;
				case PLAYER_MME: //(1) MME
					if (uPlayMethod == PLAYER_MME) { Selected = true; }
					break;
				case PLAYER_DS: //(2) DirectSound
					if(uPlayMethod == PLAYER_DS) { Selected = true; }
					break;
				case PLAYER_WASAPI_SHARED: //(3) WASAPI Shared (Windows Vista+)
					if (uPlayMethod == PLAYER_WASAPI_SHARED) { Selected = true; }
					WinNT.NtGetVersion(out ver);
					if (ver < 0x0600) { Available = false; }
					break;
				case PLAYER_WASAPI_TIMER: //(4) WASAPI Timer
					if(uPlayMethod == PLAYER_WASAPI_TIMER) { Selected = true; }
					WinNT.NtGetVersion(out ver);
					if(ver < 0x0600) { Available = false; }
					break;
				case PLAYER_WASAPI_HYBRID: //(5) WASAPI Hybrid
					if (uPlayMethod == PLAYER_WASAPI_HYBRID) { Selected = true; }
					WinNT.NtGetVersion(out ver);
					if (ver < 0x0600) { Available = false; }
					break;
				default:
					return 0xC000000D; //STATUS_INVALID_PARAMETER
			}
			return 0; //STATUS_SUCCESS
		}
		/// <summary>
		/// The indices 1 to 4 follow the same order as GetSkinPreview, so a picker can use one
		/// index for both the name and the image. Any other index gives an empty string.
		/// </summary>
		public static string ListSkinName(int index)
		{
			switch (index)
			{
				case 1:
					return SZ_SKIN_SABLE;
				case 2:
					return SZ_SKIN_RED;
				case 3:
					return SZ_SKIN_GREEN;
				case 4:
					return SZ_SKIN_BLUE;
				default:
					return String.Empty;
			}
		}
		/// <summary>
		/// Sets all ten color fields for a known skin, with CtrlDisabled always sharing the
		/// MenuDisabled color. It records the name only after a match and then returns 1. For an
		/// unknown or differently cased name it returns 0 and changes nothing.
		/// </summary>
		static int ChangeSkin(string SkinName)
		{
			switch (SkinName)
			{
				case SZ_SKIN_SABLE:
					uTextColor = Color.FromArgb(77, 77, 77);
					uBackColor = Color.FromArgb(250, 245, 235);
					uBoxColor = Color.FromArgb(163, 149, 103);
					uMenuColor = Color.FromArgb(255, 255, 255);
					uMenuBackground = Color.FromArgb(178, 163, 112);
					uMenuDisabled = Color.FromArgb(199, 182, 125);
					uCtrlColor = Color.FromArgb(178, 163, 112);
					uCtrlOver = Color.FromArgb(196, 179, 124);
					uCtrlHighlight = Color.FromArgb(156, 142, 98);
					uCtrlDisabled = uMenuDisabled;
					break;
				case SZ_SKIN_RED:
					uTextColor = Color.FromArgb(77, 77, 77);
					uBackColor = Color.FromArgb(244, 242, 242);
					uBoxColor = Color.FromArgb(97, 31, 11);
					uMenuColor = Color.FromArgb(230, 230, 245);
					uMenuBackground = Color.FromArgb(115, 36, 13);
					uMenuDisabled = Color.FromArgb(176, 60, 21);
					uCtrlColor = Color.FromArgb(166, 56, 20);
					uCtrlOver = Color.FromArgb(199, 67, 24);
					uCtrlHighlight = Color.FromArgb(143, 49, 17);
					uCtrlDisabled = uMenuDisabled;
					break;
				case SZ_SKIN_GREEN:
					uTextColor = Color.FromArgb(77, 77, 77);
					uBackColor = Color.FromArgb(245, 247, 245);
					uBoxColor = Color.FromArgb(65, 102, 87);
					uMenuColor = Color.FromArgb(235, 235, 255);
					uMenuBackground = Color.FromArgb(78, 122, 104);
					uMenuDisabled = Color.FromArgb(111, 173, 147);
					uCtrlColor = Color.FromArgb(95, 148, 126);
					uCtrlOver = Color.FromArgb(109, 171, 145);
					uCtrlHighlight = Color.FromArgb(80, 125, 106);
					uCtrlDisabled = uMenuDisabled;
					break;
				case SZ_SKIN_BLUE:
					uTextColor = Color.FromArgb(77, 77, 77);
					uBackColor = Color.FromArgb(244, 244, 250);
					uBoxColor = Color.FromArgb(72, 94, 110);
					uMenuColor = Color.FromArgb(235, 235, 255);
					uMenuBackground = Color.FromArgb(78, 104, 122);
					uMenuDisabled = Color.FromArgb(116, 154, 181);
					uCtrlColor = Color.FromArgb(100, 134, 157);
					uCtrlOver = Color.FromArgb(116, 155, 181);
					uCtrlHighlight = Color.FromArgb(86, 116, 135);
					uCtrlDisabled = uMenuDisabled;
					break;
				default:
					return 0; //Invalid SkinName
			}
			uSkinName = SkinName;
			return 1;
		}
		/// <summary>
		/// Returns Color.Empty for an unknown identifier, and also for every identifier until
		/// ChangeSkin has accepted a skin.
		/// </summary>
		public static Color GetSkinColor(SkinColor identifier)
		{
			switch (identifier)
			{
				case SkinColor.TextColor:
					return uTextColor;
				case SkinColor.BackColor:
					return uBackColor;
				case SkinColor.BoxColor:
					return uBoxColor;
				case SkinColor.MenuBackground:
					return uMenuBackground;
				case SkinColor.MenuColor:
					return uMenuColor;
				case SkinColor.MenuDisabled:
					return uMenuDisabled;
				case SkinColor.CtrlColor:
					return uCtrlColor;
				case SkinColor.CtrlOver:
					return uCtrlOver;
				case SkinColor.CtrlHighlight:
					return uCtrlHighlight;
				case SkinColor.CtrlDisabled:
					return uCtrlDisabled;
				default:
					return Color.Empty;
			}
		}
		/// <summary>
		/// Always hands back an image. An index outside 1 to 4 still yields the Sable preview, but
		/// the method returns 0 so the caller can tell it was not chosen.
		/// </summary>
		public static Int32 GetSkinPreview(int SkinIndex, out Image SkinImage)
		{
			switch (SkinIndex)
			{
				case 1:
					SkinImage = Properties.Resources.SkinSable;
					return 1; //Sucesso
				case 2:
					SkinImage = Properties.Resources.SkinRed;
					return 1; //Sucesso
				case 3:
					SkinImage = Properties.Resources.SkinGreen;
					return 1; //Sucesso
				case 4:
					SkinImage = Properties.Resources.SkinBlue;
					return 1; //Sucesso
				default:
					SkinImage = Properties.Resources.SkinSable;
					return 0; //Falha
			}
		}
		/// <summary>
		/// NT write path. It opens the existing key with KEY_SET_VALUE and writes every setting
		/// plus a zero hComm. It returns 0 only if the user root or the key cannot be opened,
		/// because the status of each NtSetValueKey call is overwritten and never checked.
		/// </summary>
		public static Int32 WriteRegistry()
		{
			//== === == === == === == === == === ==
			UInt32 Status;
			UInt32 DesiredAccess;
			IntPtr HKEY_CURRENT_USER = NULL;
			// KEY_QUERY_VALUE on the user root is enough to use it as RootDirectory for the
			// relative open. The root handle is closed immediately after, because the child handle
			// does not depend on it.
			DesiredAccess = KEY_QUERY_VALUE;
			Status = RtlOpenCurrentUser(DesiredAccess, out HKEY_CURRENT_USER);
			if (Status != 0) { return 0; }
			//== === == === == === == === == === ==
			OBJECT_ATTRIBUTES oa;
			UNICODE_STRING obj;
			RtlInitUnicodeString(out obj, SZ_KEYPATH_AUDIO_PLAYER);
			InitializeObjectAttributes(out oa, ref obj, 0, HKEY_CURRENT_USER, NULL);
			DesiredAccess = KEY_SET_VALUE;
			IntPtr hKey = NULL;
			Status = NtOpenKey(out hKey, DesiredAccess, ref oa);
			NtClose(HKEY_CURRENT_USER);
			if (Status != 0) { return 0; }
			//== === == === == === == === == === ==
			UInt32 dwValue, dwLength;
			Int64 p64Value;
			UInt32 reg32;
			string sValue = String.Empty;
			// Bit depth is stored as its hex value, for example 24 becomes 0x18. Any other depth
			// is stored as 0, which the read paths turn back into 32.
			switch (uBitDepth)
			{
				case 16: reg32 = 0x10; break;
				case 24: reg32 = 0x18; break;
				case 32: reg32 = 0x20; break;
				default: reg32 = 0x00; break;
			}
			RtlInitUnicodeString(out obj, SZ_REG_BITDEPTH);
			dwValue = REG_DWORD;
			dwLength = sizeof(Int32);
			Status = NtSetValueKey(hKey, ref obj, 0, dwValue, ref reg32, dwLength);
			// Each boolean is stored as 1 when true and 0 when false, and this constant is only
			// the comparison value.
			const bool _Data = true;
			if (uNextAlbum == _Data) { reg32 = 0x01; } else { reg32 = 0x00; }
			RtlInitUnicodeString(out obj, SZ_REG_NEXTALBUM);
			dwValue = REG_DWORD;
			dwLength = sizeof(UInt32);
			Status = NtSetValueKey(hKey, ref obj, 0, dwValue, ref reg32, dwLength);
			switch (uPlayMethod)
			{
				case PLAYER_WASAPI: sValue = SZ_PLAYER_WASAPI; break;
				case PLAYER_MME: sValue = SZ_PLAYER_MME; break;
				case PLAYER_DS: sValue = SZ_PLAYER_DS; break;
				case PLAYER_WASAPI_SHARED: sValue = SZ_PLAYER_WASAPI_SHARED; break;
				case PLAYER_WASAPI_TIMER: sValue = SZ_PLAYER_WASAPI_TIMER; break;
				case PLAYER_WASAPI_HYBRID: sValue = SZ_PLAYER_WASAPI_HYBRID; break;
			}
			RtlInitUnicodeString(out obj, SZ_REG_PLAYMETHOD);
			dwValue = REG_SZ;
			// The size is counted in bytes and includes the terminator. For example, "Wasapi
			// shared" has 13 characters, so (13 + 1) * 2 = 28 bytes.
			dwLength = (UInt32)(sValue.Length + 1) * 2;
			Status = NtSetValueKey(hKey, ref obj, 0, dwValue, sValue, dwLength);
			if (uPlayNext == _Data) { reg32 = 0x01; } else { reg32 = 0x00; }
			RtlInitUnicodeString(out obj, SZ_REG_PLAYNEXT);
		   dwValue = REG_DWORD;
			dwLength = sizeof(UInt32);
			Status = NtSetValueKey(hKey, ref obj, 0, dwValue, ref reg32, dwLength);
			if (uRepeat == _Data) { reg32 = 0x01; } else { reg32 = 0x00; }
			RtlInitUnicodeString(out obj, SZ_REG_REPEAT);
			dwValue = REG_DWORD;
			dwLength = sizeof(UInt32);
			Status = NtSetValueKey(hKey, ref obj, 0, dwValue, ref reg32, dwLength);
			sValue = uSkinName;
			RtlInitUnicodeString(out obj, SZ_REG_SKINNAME);
			dwValue = REG_SZ;
			dwLength = (UInt32)(sValue.Length + 1) * 2;
			Status = NtSetValueKey(hKey, ref obj, 0, dwValue, sValue, dwLength);
			// hComm is reset to 0 on every full write, so a handle published by RegisterHComm does
			// not survive a settings save.
			p64Value = 0;
			RtlInitUnicodeString(out obj, SZ_REG_HCOMM);
			dwValue = REG_QWORD;
			dwLength = sizeof(Int64);
			Status = NtSetValueKey(hKey, ref obj, 0, dwValue, ref p64Value, dwLength);
			Status = NtClose(hKey);
			return 1;
		}
		/// <summary>
		/// advapi32 write path. RegCreateKeyEx creates the key if it is missing, so this path can
		/// run before any read. It writes the same values as WriteRegistry, ignores every status,
		/// and always returns 1.
		/// </summary>
		public static Int32 WriteRegistryA01() //write registry
		{
			//== === == === == === == === == === ==
			const bool _BOOL = true;
			UInt32 Status;
			IntPtr hKey = HKEY_CURRENT_USER;
			string sSubKey = SZ_KEYPATH_AUDIO_PLAYER;
			UInt32 Disposition;
			UInt32 DesiredAccess = KEY_CREATE_SUB_KEY | KEY_SET_VALUE;
			IntPtr phkResult = NULL;
			Status = RegCreateKeyEx(hKey, sSubKey, 0, NULL, REG_OPTION_NON_VOLATILE, DesiredAccess, NULL, out phkResult, out Disposition);
			//== === == === == === == === == === ==
			string valueString = String.Empty;
			UInt32 value32 = 0;
			Int32 valueSIZE;
			switch (uPlayMethod)
			{
				case PLAYER_WASAPI: valueString = SZ_PLAYER_WASAPI; break;
				case PLAYER_MME: valueString = SZ_PLAYER_MME; break;
				case PLAYER_DS: valueString = SZ_PLAYER_DS; break;
				case PLAYER_WASAPI_SHARED: valueString = SZ_PLAYER_WASAPI_SHARED; break;
				case PLAYER_WASAPI_TIMER: valueString = SZ_PLAYER_WASAPI_TIMER; break;
				case PLAYER_WASAPI_HYBRID: valueString = SZ_PLAYER_WASAPI_HYBRID; break;
			}
			// Bytes include the terminator. For example, "MME" is 3 * 2 + 2 = 8 bytes.
			valueSIZE = ((valueString.Length * 2) + 2);
			RegSetValueEx(phkResult, SZ_REG_PLAYMETHOD, 0, REG_SZ, valueString, valueSIZE);
			if (uPlayNext == _BOOL) { value32 = 1; } else { value32 = 0; }
			valueSIZE = sizeof(UInt32);
			RegSetValueEx(phkResult, SZ_REG_PLAYNEXT, 0, REG_DWORD, ref value32, valueSIZE);
			if (uNextAlbum == _BOOL) { value32 = 1; } else { value32 = 0; }
			valueSIZE = sizeof(UInt32);
			RegSetValueEx(phkResult, SZ_REG_NEXTALBUM, 0, REG_DWORD, ref value32, valueSIZE);
			if (uRepeat == _BOOL) { value32 = 1; } else { value32 = 0; }
			valueSIZE = sizeof(UInt32);
			RegSetValueEx(phkResult, SZ_REG_REPEAT, 0, REG_DWORD, ref value32, valueSIZE);
			// Unlike WriteRegistry, this switch has no default. For another depth, value32 keeps
			// the 0 or 1 left from Repeat, and that value reads back as 32.
			switch(uBitDepth)
			{
				case 16: value32 = 0x10; break;
				case 24: value32 = 0x18; break;
				case 32: value32 = 0x20; break;
			}
			valueSIZE = sizeof(UInt32);
			RegSetValueEx(phkResult, SZ_REG_BITDEPTH, 0, REG_DWORD, ref value32, valueSIZE);
			//Sable, Red, Green, Blue
			valueString = uSkinName;
			valueSIZE = ((valueString.Length * 2) + 2);
			RegSetValueEx(phkResult, SZ_REG_SKINNAME, 0, REG_SZ, valueString, valueSIZE);
			// As in WriteRegistry, hComm is cleared to 0 whenever the settings are saved.
			UInt64 OLEhComm = 0;
			valueSIZE = sizeof(UInt64);
			RegSetValueEx(phkResult, SZ_REG_HCOMM, 0, REG_QWORD, ref OLEhComm, valueSIZE);
			//== === == === == === == === == === ==
			RegCloseKey(phkResult);
			//== === == === == === == ===
			return 1;
		}
		/// <summary>
		/// Stores hComm as a REG_QWORD, widened to Int64, under the existing audio player key so
		/// that GetHComm or GetHCommA01 can read it back. It returns early only when the user root
		/// cannot be opened, and it does not create the key.
		/// </summary>
		public static void RegisterHComm(IntPtr hComm)
		{
			UInt32 Status;
			IntPtr HKEY_CURRENT_USER = NULL;
			Status = RtlOpenCurrentUser(KEY_QUERY_VALUE, out HKEY_CURRENT_USER); //permissão de leitura
			if (Status != 0) { return; }
			OBJECT_ATTRIBUTES oa;
			UNICODE_STRING obj;
			RtlInitUnicodeString(out obj, SZ_KEYPATH_AUDIO_PLAYER);
			InitializeObjectAttributes(out oa, ref obj, 0, HKEY_CURRENT_USER, NULL);
			IntPtr hKey = NULL;
			Status = NtOpenKey(out hKey, KEY_SET_VALUE, ref oa);
			NtClose(HKEY_CURRENT_USER);
			RtlInitUnicodeString(out obj, SZ_REG_HCOMM);
			Int64 OLEhComm = (Int64)hComm;
			Status = NtSetValueKey(hKey, ref obj, 0, REG_QWORD, ref OLEhComm, sizeof(Int64));
			Status = NtClose(hKey);
			return;
		}
		/// <summary>
		/// Registers a per-user ProgID whose open command runs this executable with the clicked
		/// file. It lists that ProgID under OpenWithProgids for .flac, .wav, .aif, .aiff, .aifc and
		/// .mp3. It stops early only if the first key cannot be created, and ignores later
		/// statuses.
		/// </summary>
		public static void LinkAppToAudioFileExt()
		{
			UInt32 Status;
			IntPtr hKey = HKEY_CURRENT_USER;
			string sSubKey = @"Software\Classes\Audiogui.File\shell\open\command";
			UInt32 Disposition;
			UInt32 DesiredAccess = KEY_SET_VALUE;
			IntPtr phkResult = NULL;
			Status = RegCreateKeyEx(hKey, sSubKey, 0, NULL, REG_OPTION_NON_VOLATILE, DesiredAccess, NULL, out phkResult, out Disposition);
			if (Status != 0) { return; }
			string valueCommand = System.Windows.Forms.Application.ExecutablePath;
			// Both paths are quoted so that spaces survive. This builds "<exe path>" "%1", where
			// the shell replaces %1 with the file being opened.
			valueCommand = ("\"" + valueCommand + "\"" + " " + "\"%1\"");
			// An empty value name writes the key's default value, which is where the shell reads
			// the command for the open verb.
			string valueName = String.Empty;
			Int32 valueSize = ((valueCommand.Length * 2) + 2);
			UInt32 valueType = REG_SZ;
			Status = RegSetValueEx(phkResult, valueName, 0, valueType, valueCommand, valueSize);
			Status = RegCloseKey(phkResult);
			sSubKey = @"Software\Classes\.flac\OpenWithProgids";
			phkResult = NULL;
			Status = RegCreateKeyEx(hKey, sSubKey, 0, NULL, REG_OPTION_NON_VOLATILE, DesiredAccess, NULL, out phkResult, out Disposition);
			// OpenWithProgids entries carry meaning only by their name, so each one is a REG_NONE
			// value with zero bytes of data.
			Status = RegSetValueEx(phkResult, "Audiogui.File", 0, REG_NONE, "", 0);
			Status = RegCloseKey(phkResult);
			sSubKey = @"Software\Classes\.wav\OpenWithProgids";
			phkResult = NULL;
			Status = RegCreateKeyEx(hKey, sSubKey, 0, NULL, REG_OPTION_NON_VOLATILE, DesiredAccess, NULL, out phkResult, out Disposition);
			Status = RegSetValueEx(phkResult, "Audiogui.File", 0, REG_NONE, "", 0);
			Status = RegCloseKey(phkResult);
			sSubKey = @"Software\Classes\.aif\OpenWithProgids";
			phkResult = NULL;
			Status = RegCreateKeyEx(hKey, sSubKey, 0, NULL, REG_OPTION_NON_VOLATILE, DesiredAccess, NULL, out phkResult, out Disposition);
			Status = RegSetValueEx(phkResult, "Audiogui.File", 0, REG_NONE, "", 0);
			Status = RegCloseKey(phkResult);
			sSubKey = @"Software\Classes\.aiff\OpenWithProgids";
			phkResult = NULL;
			Status = RegCreateKeyEx(hKey, sSubKey, 0, NULL, REG_OPTION_NON_VOLATILE, DesiredAccess, NULL, out phkResult, out Disposition);
			Status = RegSetValueEx(phkResult, "Audiogui.File", 0, REG_NONE, "", 0);
			Status = RegCloseKey(phkResult);
			sSubKey = @"Software\Classes\.aifc\OpenWithProgids";
			phkResult = NULL;
			Status = RegCreateKeyEx(hKey, sSubKey, 0, NULL, REG_OPTION_NON_VOLATILE, DesiredAccess, NULL, out phkResult, out Disposition);
			Status = RegSetValueEx(phkResult, "Audiogui.File", 0, REG_NONE, "", 0);
			Status = RegCloseKey(phkResult);
			sSubKey = @"Software\Classes\.mp3\OpenWithProgids";
			phkResult = NULL;
			Status = RegCreateKeyEx(hKey, sSubKey, 0, NULL, REG_OPTION_NON_VOLATILE, DesiredAccess, NULL, out phkResult, out Disposition);
			Status = RegSetValueEx(phkResult, "Audiogui.File", 0, REG_NONE, "", 0);
			Status = RegCloseKey(phkResult);
			// Sends 0x08000000, SHCNE_ASSOCCHANGED, with null items so the shell reloads file
			// associations and the new entries appear without a logoff.
			SHChangeNotify(0x08000000, 0, NULL, NULL);
		}
		#endregion
		#region "ReadRegistry"
		/// <summary>
		/// Creates the parent key and then the full audio player path, because NtCreateKey does not
		/// create missing intermediate keys. Both calls use the same oa, which follows obj, so the
		/// second call names the full path relative to HKCU. On success, UserRootKey receives a
		/// handle with query rights that the caller must close.
		/// </summary>
		static UInt32 CreateUserRootKey(IntPtr HKCU, out IntPtr UserRootKey)
		{
			UserRootKey = NULL;
			UInt32 Status;
			OBJECT_ATTRIBUTES oa;
			UNICODE_STRING obj;
			RtlInitUnicodeString(out obj, @"Software\Norsatra");
			InitializeObjectAttributes(out oa, ref obj, 0, HKCU, NULL);
			const UInt32 DesiredAccess = KEY_CREATE_SUB_KEY | KEY_QUERY_VALUE;
			const UInt32 CreateOptions = 0;
			IntPtr hKey = NULL;
			Status = NtCreateKey(out hKey, DesiredAccess, ref oa, 0, NULL, CreateOptions, NULL);
			if (Status == 0)
			{
				// Only the parent's handle is closed here. The handle to the full path is returned
				// to the caller, which owns it from then on.
				NtClose(hKey);
				RtlInitUnicodeString(out obj, SZ_KEYPATH_AUDIO_PLAYER);
				hKey = NULL;
				Status = NtCreateKey(out hKey, DesiredAccess, ref oa, 0, NULL, CreateOptions, NULL);
				UserRootKey = hKey; //ponteiro
			}
			return Status;
		}
		/// <summary>
		/// NT read path. It opens the key, or creates it when NtOpenKey reports
		/// STATUS_OBJECT_NAME_NOT_FOUND, then loads each value into the fields with a default for
		/// any value that is missing, and finally applies the skin colors. It returns 0 only when
		/// the key can neither be opened nor created, leaving every field unchanged.
		/// </summary>
		public unsafe static int ReadRegistry()
		{
			//== === == === == === == === == === ==
			UInt32 Status;
			UInt32 DesiredAccess;
			IntPtr HKEY_CURRENT_USER = NULL;
			DesiredAccess = KEY_QUERY_VALUE;
			Status = RtlOpenCurrentUser(DesiredAccess, out HKEY_CURRENT_USER);
			if (Status != 0) { return 0; }
			//== === == === == === == === == === ==
			OBJECT_ATTRIBUTES oa;
			UNICODE_STRING obj;
			RtlInitUnicodeString(out obj, SZ_KEYPATH_AUDIO_PLAYER);
			InitializeObjectAttributes(out oa, ref obj, 0, HKEY_CURRENT_USER, NULL);
			DesiredAccess = KEY_QUERY_VALUE;
			IntPtr hKey = NULL;
			Status = NtOpenKey(out hKey, DesiredAccess, ref oa);
			if (Status == STATUS_OBJECT_NAME_NOT_FOUND)
			{
				Status = CreateUserRootKey(HKEY_CURRENT_USER, out hKey);
			}
			NtClose(HKEY_CURRENT_USER);
			if (Status != 0) { return 0; }
			//== === == === == === == === == === ==
			const UInt32 KeyValueInformationClass = 0x02;
			KEY_VALUE_PARTIAL_INFORMATION KeyValueInformation = new KEY_VALUE_PARTIAL_INFORMATION();
			KeyValueInformation.TitleIndex = 0;
			KeyValueInformation.Type = 0;
			KeyValueInformation.DataLength = 0;
			// This is the full struct size. A value with more than 84 bytes of data, such as a
			// string longer than 41 characters, makes the query fail and is treated as missing.
			UInt32 Length = 96;
			UInt32 ResultLength = 0;
			string sValue;
			Int32 SizeOf;
			RtlInitUnicodeString(out obj, SZ_REG_PLAYMETHOD);
			KeyValueInformation.Type = REG_SZ;
			Status = NtQueryValueKey(hKey, ref obj, KeyValueInformationClass, ref KeyValueInformation, Length, ref ResultLength);
			if (Status == 0)
			{
				// DataLength counts bytes including the terminator. For example, a stored "MME" is
				// 8 bytes, giving 8 / 2 - 1 = 3 characters.
				SizeOf = (int)KeyValueInformation.DataLength / 2 - 1;
				sValue = new string((char*)&KeyValueInformation.Data.FixedElementField, 0, SizeOf);
			}
			else
			{
				sValue = String.Empty;
			}
			UInt32 VersionInformation;
			switch (sValue) //Avançado° = Play Method
			{
				case SZ_PLAYER_WASAPI: uPlayMethod = 0; break;
				case SZ_PLAYER_MME: uPlayMethod = 1; break;
				case SZ_PLAYER_DS: uPlayMethod = 2; break;
				case SZ_PLAYER_WASAPI_SHARED: uPlayMethod = 3; break;
				case SZ_PLAYER_WASAPI_TIMER: uPlayMethod = 4; break;
				case SZ_PLAYER_WASAPI_HYBRID: uPlayMethod = 5; break;
				// A missing or unrecognized engine defaults to WASAPI. On versions below 0x0600 it
				// defaults to DirectSound instead, because GetAudioEngine marks WASAPI unavailable
				// there.
				default:
					uPlayMethod = 0;
					WinNT.NtGetVersion(out VersionInformation);
					if (VersionInformation < 0x0600) { uPlayMethod = 2; }
					break;
			}
			UInt32 ConfigUint32;
			RtlInitUnicodeString(out obj, SZ_REG_PLAYNEXT);
			KeyValueInformation.Type = REG_DWORD;
			Status = NtQueryValueKey(hKey, ref obj, KeyValueInformationClass, ref KeyValueInformation, Length, ref ResultLength);
			// Only the first data byte is read. That byte covers every value the write paths store
			// (0, 1, 0x10, 0x18, 0x20) on a little-endian system, and a failed query counts as 0.
			if (Status == 0) { ConfigUint32 = KeyValueInformation.Data.FixedElementField; } else { ConfigUint32 = 0; }
			if (ConfigUint32 == 1) { uPlayNext = true; } else { uPlayNext = false; }
			RtlInitUnicodeString(out obj, SZ_REG_NEXTALBUM);
			KeyValueInformation.Type = REG_DWORD;
			Status = NtQueryValueKey(hKey, ref obj, KeyValueInformationClass, ref KeyValueInformation, Length, ref ResultLength);
			if (Status == 0) { ConfigUint32 = KeyValueInformation.Data.FixedElementField; } else { ConfigUint32 = 0; }
			if (ConfigUint32 == 1) { uNextAlbum = true; } else { uNextAlbum = false; }
			RtlInitUnicodeString(out obj, SZ_REG_REPEAT);
			KeyValueInformation.Type = REG_DWORD;
			Status = NtQueryValueKey(hKey, ref obj, KeyValueInformationClass, ref KeyValueInformation, Length, ref ResultLength);
			if (Status == 0) { ConfigUint32 = KeyValueInformation.Data.FixedElementField; } else { ConfigUint32 = 0; }
			if (ConfigUint32 == 1) { uRepeat = true; } else { uRepeat = false; }
			RtlInitUnicodeString(out obj, SZ_REG_BITDEPTH);
			KeyValueInformation.Type = REG_DWORD;
			Status = NtQueryValueKey(hKey, ref obj, KeyValueInformationClass, ref KeyValueInformation, Length, ref ResultLength);
			if (Status == 0) { ConfigUint32 = KeyValueInformation.Data.FixedElementField; } else { ConfigUint32 = 0; }
			// Gives 16 for 0x10 and 24 for 0x18. Anything else, including a missing value, gives
			// 32, the same default as the field.
			switch (ConfigUint32)
			{
				case 0x10: uBitDepth = 16; break;
				case 0x18: uBitDepth = 24; break;
				default: uBitDepth = 32; break;
			}
			RtlInitUnicodeString(out obj, SZ_REG_SKINNAME);
			KeyValueInformation.Type = REG_SZ;
			Status = NtQueryValueKey(hKey, ref obj, KeyValueInformationClass, ref KeyValueInformation, Length, ref ResultLength);
			if (Status == 0)
			{
				SizeOf = (int)KeyValueInformation.DataLength / 2 - 1;
				sValue = new string((char*)&KeyValueInformation.Data.FixedElementField, 0, SizeOf);
			}
			else
			{
				sValue = String.Empty;
			}
			// Any stored name other than the four known skins is replaced with Sable, so
			// ChangeSkin below always finds a match.
			switch (sValue)
			{
				case SZ_SKIN_SABLE:
				case SZ_SKIN_RED:
				case SZ_SKIN_GREEN:
				case SZ_SKIN_BLUE:
					uSkinName = sValue;
					break;
				default:
					uSkinName = SZ_SKIN_SABLE;
					break;
			}
			Status = NtClose(hKey);
			// Runs after the key is closed. This call is what fills the color fields; without it
			// GetSkinColor would keep returning Color.Empty after a load.
			ChangeSkin(uSkinName);
			return 1;
		}
		/// <summary>
		/// advapi32 read path. RegCreateKeyEx opens the key or creates it if absent, and the values
		/// are then decoded as in ReadRegistry. Statuses are not checked except for the two string
		/// queries, and the method always returns 1.
		/// </summary>
		public static int ReadRegistryA01()
		{
			UInt32 Status;
			IntPtr hKey = HKEY_CURRENT_USER;
			string sSubKey = SZ_KEYPATH_AUDIO_PLAYER;
			UInt32 Disposition;
			UInt32 DesiredAccess;
			IntPtr phkResult = NULL;
			DesiredAccess = KEY_CREATE_SUB_KEY | KEY_QUERY_VALUE;
			Status = RegCreateKeyEx(hKey, sSubKey, 0, NULL, REG_OPTION_NON_VOLATILE, DesiredAccess, NULL, out phkResult, out Disposition);
			//== === == === == === == === == === ==
			char[] valueString;
			string value;
			UInt32 value32 = 0;
			UInt32 value32Type = 0;
			// valueSIZE counts bytes, not characters. A size of 48 lets a string of up to 24
			// UTF-16 characters, terminator included, be returned; a longer string fails and falls
			// to the default.
			Int32 valueSIZE = 48;
			valueString = new char[valueSIZE];
			UInt32 VersionInformation;
			value = null;
			Status = RegQueryValueEx(phkResult, SZ_REG_PLAYMETHOD, NULL, out value32Type, valueString, ref valueSIZE);
			if (Status == 0)
			{
				// Converts the returned byte count to characters and drops the terminator. For
				// example, 28 bytes for "Wasapi shared" gives 13 characters.
				valueSIZE = (valueSIZE / 2 - 1);
				value = new string(valueString, 0, valueSIZE);
			}
			switch (value) //Avançado° = Play Method
			{
				case SZ_PLAYER_WASAPI: uPlayMethod = PLAYER_WASAPI; break;
				case SZ_PLAYER_MME: uPlayMethod = PLAYER_MME; break;
				case SZ_PLAYER_DS: uPlayMethod = PLAYER_DS; break;
				case SZ_PLAYER_WASAPI_SHARED: uPlayMethod = PLAYER_WASAPI_SHARED; break;
				case SZ_PLAYER_WASAPI_TIMER: uPlayMethod = PLAYER_WASAPI_TIMER; break;
				case SZ_PLAYER_WASAPI_HYBRID: uPlayMethod = PLAYER_WASAPI_HYBRID; break;
				default:
					uPlayMethod = 0;
					WinNT.NtGetVersion(out VersionInformation);
					if (VersionInformation < 0x0600) { uPlayMethod = PLAYER_DS; }
					break;
			}
			valueSIZE = sizeof(UInt32);
			Status = RegQueryValueEx(phkResult, SZ_REG_PLAYNEXT, NULL, out value32Type, ref value32, ref valueSIZE);
			if (value32 == 1) { uPlayNext = true; } else { uPlayNext = false; }
			valueSIZE = sizeof(UInt32);
			Status = RegQueryValueEx(phkResult, SZ_REG_NEXTALBUM, NULL, out value32Type, ref value32, ref valueSIZE);
			if (value32 == 1) { uNextAlbum = true; } else { uNextAlbum = false; }
			valueSIZE = sizeof(UInt32);
			Status = RegQueryValueEx(phkResult, SZ_REG_REPEAT, NULL, out value32Type, ref value32, ref valueSIZE);
			if (value32 == 1) { uRepeat = true; } else { uRepeat = false; }
			valueSIZE = sizeof(UInt32);
			Status = RegQueryValueEx(phkResult, SZ_REG_BITDEPTH, NULL, out value32Type, ref value32, ref valueSIZE);
			// Here 0x10 maps to 16 and 0x18 to 24. Every other value loads as 32.
			if (value32 == 0x10) { uBitDepth = 16; } else if (value32 == 0x18) { uBitDepth = 24; } else { uBitDepth = 32; }
			// The size limit is reset because the previous string query overwrote valueSIZE with
			// the actual data size.
			valueSIZE = valueString.Length;
			value = null;
			Status = RegQueryValueEx(phkResult, SZ_REG_SKINNAME, NULL, out value32Type, valueString, ref valueSIZE);
			if (Status == 0)
			{
				valueSIZE = (valueSIZE / 2 - 1);
				value = new string(valueString, 0, valueSIZE);
			}
			switch (value)
			{
				case SZ_SKIN_SABLE:
				case SZ_SKIN_RED:
				case SZ_SKIN_GREEN:
				case SZ_SKIN_BLUE:
					uSkinName = value;
					break;
				default:
					uSkinName = SZ_SKIN_SABLE;
					break;
			}
			//== === == === == === == === == === ==
			Status = RegCloseKey(phkResult);
			ChangeSkin(uSkinName);
			return 1;
		}
		#endregion
		#region "Input-Output Config"
		/// <summary>
		/// Opens the existing key without creating it and reads hComm as 8 bytes. It returns 1 with
		/// the handle on success; it returns 0 with hComm still NULL if the key or the value is
		/// missing.
		/// </summary>
		public static int GetHCommA01(out IntPtr hComm)
		{
			hComm = NULL;
			UInt32 Status;
			IntPtr hKey = HKEY_CURRENT_USER;
			string sSubKey = SZ_KEYPATH_AUDIO_PLAYER;
			UInt32 DesiredAccess = KEY_QUERY_VALUE;
			IntPtr phkResult = NULL;
			Status = RegOpenKeyEx(hKey, sSubKey, 0, DesiredAccess, out phkResult);
			if (Status != 0) { return 0; }
			string SZ_ValueName = SZ_REG_HCOMM;
			UInt64 mBuffer = 0;
			Int32  dwSize = sizeof(Int64);
			// This variable receives the stored value type through the out parameter, so its
			// initial 4 is overwritten and not passed to the call.
			UInt32 KeyValueInformationClass = 0x04;
			
			Status = RegQueryValueEx(phkResult, SZ_ValueName, NULL, out KeyValueInformationClass, ref mBuffer, ref dwSize);
			if(Status != 0) { return 0; }
			hComm = (IntPtr)(Int64)mBuffer;
			return 1;
		}
		/// <summary>
		/// NT variant of GetHCommA01. It queries hComm with class 4, the Align64 layout, so the
		/// 8-byte value lands in the Data field. It returns 1 and the handle only when both the key
		/// open and the query succeed.
		/// </summary>
		public static int GetHComm(out IntPtr hComm)
		{
			hComm = NULL;
			UInt32 Status;
			IntPtr HKEY_CURRENT_USER;
			const UInt32 AccessMask = KEY_QUERY_VALUE;
			Status = RtlOpenCurrentUser(AccessMask, out HKEY_CURRENT_USER);
			OBJECT_ATTRIBUTES oa;
			UNICODE_STRING obj;
			RtlInitUnicodeString(out obj, SZ_KEYPATH_AUDIO_PLAYER);
			InitializeObjectAttributes(out oa, ref obj, 0, HKEY_CURRENT_USER, NULL);
			const UInt32 DesiredAccess = KEY_QUERY_VALUE;
			IntPtr hKey = NULL;
			Status = NtOpenKey(out hKey, DesiredAccess, ref oa);
			NtClose(HKEY_CURRENT_USER);
			if (Status != 0) { return 0; }
			//== === == === == === == === == === ==
			const UInt32 KeyValueInformationClass = 0x04;
			var KeyValueInformation = new KEY_VALUE_PARTIAL_INFORMATION_ALIGN64();
			RtlInitUnicodeString(out obj, SZ_REG_HCOMM);
			KeyValueInformation.Type = REG_QWORD;
			KeyValueInformation.DataLength = 0x08;
			// 4 bytes of Type plus 4 of DataLength plus 8 of Data give 16. That is exactly the
			// header plus one REG_QWORD.
			UInt32 Length = (UInt32)Marshal.SizeOf(KeyValueInformation); //16
			UInt32 ResultLength = 16;
			Status = NtQueryValueKey(hKey, ref obj, KeyValueInformationClass, ref KeyValueInformation, Length, ref ResultLength);
			if (Status != 0) { return 0; }
			Status = NtClose(hKey);
			// Data holds the QWORD that RegisterHComm wrote from an IntPtr, so converting it back
			// restores the same handle value.
			hComm = (IntPtr)KeyValueInformation.Data;
			return 1;
		}
		#endregion
	}
}
