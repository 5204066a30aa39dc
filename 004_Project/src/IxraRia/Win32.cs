using System;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;

namespace IxraRia {
	internal static class Win32 {

	private static readonly IntPtr NULL = IntPtr.Zero;

	/// <summary>
	/// GetFileAttributes returns this value when the query fails, so it is never a real set of
	/// attributes.
	/// </summary>
	private const uint INVALID_FILE_ATTRIBUTES = 0xFFFFFFFF;
	private const uint STATUS_SUCCESS = 0x00000000;
	// The path is in the bad format or contains shell-style wildcards
	private const uint STATUS_OBJECT_PATH_SYNTAX_BAD = 0xC000003B;
	private const uint FILE_ATTRIBUTE_DIRECTORY = 0x00000010;

	private struct OBJECT_ATTRIBUTES {
		public int Length;
		public IntPtr RootDirectory;
		public IntPtr ObjectName; // PUNICODE_STRING;
		public uint Attributes;
		public IntPtr SecurityDescriptor; // PSECURITY_DESCRIPTOR
		public IntPtr SecurityQualityOfService; // PSECURITY_QUALITY_OF_SERVICE
	}

	private struct UNICODE_STRING {
		public UInt16 Length; // in bytes, excluding terminating NUL
		public UInt16 MaximumLength; // allocated space, in bytes, including terminating NUL
		public IntPtr Buffer;
	}

	public const int CSIDL_PERSONAL = 0x0005; // My Documents
	/// <summary>
	/// CSIDL_MYDOCUMENTS is only another name for CSIDL_PERSONAL and has the same value.
	/// </summary>
	public const int CSIDL_MYDOCUMENTS = CSIDL_PERSONAL; // Virtual folder "C:\Documents and Settings\<UserName>\My Documents"
	public const int CSIDL_MYMUSICS = 0x000d; // C:\Documents and Settings\<UserName>\My Documents\My Music
	public const int CSIDL_MYPICTURES = 0x0027; // C:\Documents and Settings\<UserName>\My Documents\My Pictures
	public const int CSIDL_WINDOWS = 0x0024; // GetWindowsDirectory()

	#region Imports
	/// <summary>
	/// Win32 Long Path Name
	/// </summary>
	/// <param name="shortPath">A pointer to a null-terminated path to be converted.</param>
	/// <param name="longPath">A pointer to a buffer to receive the long (or correct) form of the path specified by the lpszShortPath parameter.</param>
	/// <param name="longPathBufferCharLength">The size, in TCHARs, of the buffer to receive the long path. </param>
	/// <returns>If the function succeeds, the return value is the length, in TCHARs, of the string copied to lpszLongPath, not including the terminating null character </returns>
	[DllImportAttribute("kernel32.dll", EntryPoint = "GetLongPathNameW", ExactSpelling = false, CharSet = CharSet.Unicode, SetLastError = true)]
	private static extern int GetLongPathName([MarshalAs(UnmanagedType.LPWStr), In] string shortPath, [MarshalAs(UnmanagedType.LPArray), In, Out] byte[] longPath, [In] int longPathBufferCharLength);

	[DllImportAttribute("kernel32.dll", EntryPoint = "GetLongPathNameW", ExactSpelling = false, CharSet = CharSet.Unicode, SetLastError = true)]
	private static extern int GetLongPathName([MarshalAs(UnmanagedType.LPWStr), In] string shortPath, [In] IntPtr nullPointer, [In] int longPathBufferCharLength);

	/// <summary>
	/// Win32 Short Path Name
	/// </summary>
	/// <param name="longPath">A pointer to a null-terminated path to be converted.</param>
	/// <param name="shortPath">A pointer to a buffer to receive the short (or 8.3) form of the path specified by the lpszLongPath parameter.</param>
	/// <param name="shortPathBufferCharLength">The size, in TCHARs, of the buffer to receive the short path.</param>
	/// <returns>If the function succeeds, the return value is the length, in TCHARs, of the string copied to lpszShortPath, not including the terminating null character.</returns>
	[DllImportAttribute("kernel32.dll", EntryPoint = "GetShortPathNameW", ExactSpelling = false, CharSet = CharSet.Unicode, SetLastError = true)]
	private static extern int GetShortPathName([MarshalAs(UnmanagedType.LPWStr), In] string longPath, [MarshalAs(UnmanagedType.LPArray), In, Out] byte[] shortPath, [In] int shortPathBufferCharLength);

	[DllImportAttribute("kernel32.dll", EntryPoint = "GetShortPathNameW", ExactSpelling = false, CharSet = CharSet.Unicode, SetLastError = true)]
	private static extern int GetShortPathName([MarshalAs(UnmanagedType.LPWStr), In] string longPath, [In] IntPtr nullPointer, [In] int shortPathBufferCharLength);

	/// <summary>
	/// Win32 Get Full Path Name
	/// </summary>
	/// <param name="path"></param>
	/// <param name="nBufferLength"></param>
	/// <param name="lpBuffer"></param>
	/// <param name="lpFilePart">Set to NULL!</param>
	/// <returns></returns>
	[DllImportAttribute("kernel32.dll", EntryPoint = "GetFullPathNameW", ExactSpelling = false, CharSet = CharSet.Unicode, SetLastError = true)]
	private static extern int GetFullPathName([MarshalAs(UnmanagedType.LPWStr), In] string path, [In] int nBufferLength, [MarshalAs(UnmanagedType.LPArray), Out, In] byte[] lpBuffer, [In] IntPtr lpFilePart);

	[DllImportAttribute("kernel32.dll", EntryPoint = "GetFullPathNameW", ExactSpelling = false, CharSet = CharSet.Unicode, SetLastError = true)]
	private static extern int GetFullPathName([MarshalAs(UnmanagedType.LPWStr), In] string path, [In] int nBufferLength, [In] IntPtr nullPointer, [In] IntPtr nullPointer2);

	#region File Attributes
	[DllImportAttribute("kernel32.dll", EntryPoint = "GetFileAttributesW", CharSet = CharSet.Unicode, SetLastError = true)]
	private static extern UInt32 GetFileAttributes([MarshalAs(UnmanagedType.LPWStr), In] string lpFileName);

	[DllImportAttribute("kernel32.dll", EntryPoint = "GetFileAttributesExW", ExactSpelling = false, CharSet = CharSet.Unicode, SetLastError = true)]
	private static extern bool GetFileAttributesEx([MarshalAs(UnmanagedType.LPWStr), In] string lpFileName, UInt32 fInfoLevelId, [MarshalAs(UnmanagedType.LPArray), Out] byte[] lpFileInformation);

	[DllImportAttribute("kernel32.dll", EntryPoint = "GetModuleFileNameW", ExactSpelling = false, CharSet = CharSet.Unicode, SetLastError = true)]
	private static extern int GetModuleFileName([In] IntPtr hModule, [MarshalAs(UnmanagedType.LPArray), In, Out] byte[] lpFilename, [In] int nSize);

	[DllImportAttribute("kernel32.dll", EntryPoint = "GetModuleFileNameW", ExactSpelling = false, CharSet = CharSet.Unicode, SetLastError = true)]
	private static extern int GetModuleFileName([In] IntPtr hModule, [MarshalAs(UnmanagedType.LPWStr), In, Out] string lpFilename, [In] int nSize);

	[DllImportAttribute("kernel32.dll", EntryPoint = "QueryDosDeviceW", ExactSpelling = false, CharSet = CharSet.Unicode, SetLastError = true)]
	private static extern UInt32 QueryDosDevice([MarshalAs(UnmanagedType.LPWStr), In] string lpDeviceName, [MarshalAs(UnmanagedType.LPArray), Out] byte[] lpTargetPath, [In] UInt32 ucchMax);
	#endregion

	[DllImportAttribute("kernel32.dll", EntryPoint = "GetVolumePathNameW", ExactSpelling = false, CharSet = CharSet.Unicode, SetLastError = true)]
	private static extern int GetVolumePathName([MarshalAs(UnmanagedType.LPWStr), In] string lpszFileName, [MarshalAs(UnmanagedType.LPArray), Out, In] byte[] lpszVolumePathName, [In] UInt32 cchBufferLength);

	[DllImportAttribute("kernel32.dll", EntryPoint = "MoveFileW", ExactSpelling = false, CharSet = CharSet.Unicode, SetLastError = true)]
	private static extern int MoveFileW([MarshalAs(UnmanagedType.LPWStr), In] string lpExistingFileName, [MarshalAs(UnmanagedType.LPWStr), In] string lpNewFileName);

	#region Windows version
	[DllImportAttribute("kernel32.dll", EntryPoint = "GetVersion")]
	private static extern uint GetVersion();

	public static uint WINVER {
		get {
			uint ret;
			// GetVersion keeps the major version in the low byte and the minor version in the next
			// byte. The result swaps them into major<<8 | minor, so major 6 and minor 1 give
			// 0x0601.
			uint hi = GetVersion();
			ret = hi & 0xff;
			ret <<= 8;
			hi >>= 8;
			ret |= hi & 0xff;
			return ret;
		}
	}
	#endregion

	[DllImportAttribute("kernel32.dll", EntryPoint = "GetVolumeInformationW", CharSet = CharSet.Unicode, SetLastError = true)]
	private static extern int GetVolumeInformation([MarshalAs(UnmanagedType.LPWStr), In] string lpRootPathName, [In] IntPtr lpVolumeNameBuffer, [In] UInt32 nVolumeNameSize, [In, Out] ref UInt32 lpVolumeSerialNumber, [In] IntPtr lpMaximumComponentLength, [In] IntPtr lpFileSystemFlags, [In] IntPtr lpFileSystemNameBuffer, [In] UInt32 nFileSystemNameSize);
	[DllImportAttribute("kernel32.dll", EntryPoint = "GetVolumeInformationW", CharSet = CharSet.Unicode, SetLastError = true)]
	private static extern int GetVolumeInformation([MarshalAs(UnmanagedType.LPWStr), In] string lpRootPathName, [In] IntPtr lpVolumeNameBuffer, [In] UInt32 nVolumeNameSize, [In, Out] ref UInt32 lpVolumeSerialNumber, ref UInt32 lpMaximumComponentLength, ref UInt32 lpFileSystemFlags, [In, Out] char[] lpFileSystemNameBuffer, [In] UInt32 nFileSystemNameSize);
	[DllImportAttribute("kernel32.dll", EntryPoint = "GetVolumeInformationW", CharSet = CharSet.Unicode, SetLastError = true)]
	private static extern int GetVolumeInformation([MarshalAs(UnmanagedType.LPWStr), In] string lpRootPathName, [In, Out] char[] lpVolumeNameBuffer, [In] UInt32 nVolumeNameSize, [In, Out] ref UInt32 lpVolumeSerialNumber, ref UInt32 lpMaximumComponentLength, ref UInt32 lpFileSystemFlags, [In, Out] char[] lpFileSystemNameBuffer, [In] UInt32 nFileSystemNameSize);

	[DllImportAttribute("kernel32.dll", EntryPoint = "GetVolumeNameForVolumeMountPointW", CharSet = CharSet.Unicode, SetLastError = true)]
	private static extern int GetVolumeNameForVolumeMountPoint([MarshalAs(UnmanagedType.LPWStr), In] string lpszVolumeMountPoint, [In, Out] char[] lpszVolumeName, [In] uint cchBufferLength);

	[StructLayoutAttribute(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	public struct SHELLEXECUTEINFO {
		public int cbSize;
		public uint fMask;
		public IntPtr hwnd;
		[MarshalAs(UnmanagedType.LPTStr)]
		public string lpVerb;
		[MarshalAs(UnmanagedType.LPTStr)]
		public string lpFile;
		[MarshalAs(UnmanagedType.LPTStr)]
		public string lpParameters;
		[MarshalAs(UnmanagedType.LPTStr)]
		public string lpDirectory;
		public int nShow;
		public IntPtr hInstApp;
		public IntPtr lpIDList;
		[MarshalAs(UnmanagedType.LPTStr)]
		public string lpClass;
		public IntPtr hkeyClass;
		public uint dwHotKey;
		public IntPtr hMonitor;
		public IntPtr hProcess;
	};
	[DllImportAttribute("Shell32.dll", EntryPoint = "ShellExecuteExW", ExactSpelling = false, CharSet = CharSet.Unicode, SetLastError = true)]
	private static extern int ShellExecuteEx([In, Out] ref SHELLEXECUTEINFO pExecInfo);
	#endregion

	public static IntPtr GetCurrentProcess() {
		// The value -1 is the pseudo-handle for the current process. It needs no closing.
		IntPtr ret = new IntPtr(-1);
		return ret;
	}

	#region ExecutableFileName
	/// <summary>
	/// Get full path of Application/Assembly, including file name; using GetModuleFileName
	/// </summary>
	/// <returns></returns>
	public static string ExecutableFileName() {
		const int bytesWidth = 1024;
		byte[] filenamebytes = new byte[bytesWidth];
		// A NULL module handle means the executable of the current process.
		int numBytes = GetModuleFileName(NULL, filenamebytes, bytesWidth / 2);
		if (numBytes != 0) {
			// GetModuleFileName returns a count of UTF-16 chars without the NUL. Doubling it gives
			// the byte count to decode, so 20 chars become 40 bytes.
			numBytes *= 2;
			string filename = Encoding.Unicode.GetString(filenamebytes, 0, numBytes);
			return filename;
		}
		return string.Empty;
	}
	#endregion

	#region Get Full Path
	/// <summary>
	/// Translates a path into its full, unambiguous format. That is, a path that does not
	/// contain any forward slash characters (/) or relative components (such as . or ..).
	/// <remarks>An empty string is returned if the function fails.</remarks>
	/// </summary>
	public static string GetFullPath(string path) {
		// A null path throws at .Length. An empty path returns an empty string without any system
		// call.
		if (path.Length > 0) {
			// The first call passes no buffer, so it returns the required size in chars including
			// the terminating NUL. For "C:\a" that is 5 chars, which becomes 10 bytes below.
			int ret = GetFullPathName(path, 0, NULL, NULL);
			if (ret != 0) {
				/*bytes*/
				ret     *= sizeof(Char);
				byte[] bytes = new byte[ret];
				IntPtr ptr = IntPtr.Zero;
				// On success the second call returns the length without the NUL, so "C:\a" gives 4
				// chars, which is 8 bytes to decode. The trailing NUL is left out of the string.
				ret = GetFullPathName(path, ret, bytes, ptr);
				/*bytes*/
				ret       *= sizeof(Char);
				string res = Encoding.Unicode.GetString(bytes, 0, ret);
				return res;
			}
		}
		return string.Empty;
	}


	/// <summary>
	/// Get Long Path Name
	/// </summary>
	/// <param name="path"></param>
	/// <returns></returns>
	public static string GetLongPath(string path) {
		if (path.Length > 0) {
			// With no buffer, the call returns the needed size in chars including the NUL. A zero
			// means the path could not be resolved, for example because it does not exist, and an
			// empty string is returned.
			int ret = GetLongPathName(path, NULL, 0);
			if (ret != 0) {
				/*bytes*/
				ret     *= sizeof(Char);
				byte[] bytes = new byte[ret];
				ret = GetLongPathName(path, bytes, ret);
				/*bytes*/
				ret       *= sizeof(Char);
				string res = Encoding.Unicode.GetString(bytes, 0, ret);
				return res;
			}
		}
		return string.Empty;
	}


	/// <summary>
	/// Get Short Path Name
	/// </summary>
	/// <param name="path"></param>
	/// <returns></returns>
	public static string GetShortPath(string path) {
		if (path.Length > 0) {
			// The size probe works as in GetLongPath. Zero means failure, and an empty string is
			// returned.
			int ret = GetShortPathName(path, NULL, 0);
			if (ret != 0) {
				/*bytes*/
				ret     *= sizeof(Char);
				byte[] bytes = new byte[ret];
				ret = GetShortPathName(path, bytes, ret);
				/*bytes*/
				ret       *= sizeof(Char);
				string res = Encoding.Unicode.GetString(bytes, 0, ret);
				return res;
			}
		}
		return string.Empty;
	}
	#endregion

	/// <summary>
	/// Always returns an empty string, whatever the input.
	/// </summary>
	public static string GetExtendPath(string path) {
		return string.Empty;
	}

	#region GetDirectoryName
	/// <summary>
	/// If path is a directory, directory path is returned
	/// Else, the part before the last directory separator is returned,
	/// or string.Empty if there is none
	/// </summary>
	/// <param name="path"></param>
	/// <returns></returns>
	public static string GetDirectoryName(string path) {
		if (path.Length > 0) {
			string dir;
			int sep;
			UInt32 uRes = GetFileAttributes(path);
			if (uRes != INVALID_FILE_ATTRIBUTES) {
				// An existing directory is returned as given. Files and paths that do not exist
				// fall through to the split at the separator.
				uRes &= FILE_ATTRIBUTE_DIRECTORY;
				if (uRes != 0) {
					return path;
				}
			}
			// Only '\\' counts as a separator, and '/' is not. For example, "C:\x\a.txt" gives
			// "C:\x", and "C:\a.txt" gives "C:" without a trailing separator.
			sep = path.LastIndexOf('\\');
			if (sep != -1) {
				dir = path.Substring(0, sep);
				return dir;
			}
		}
		return string.Empty;
	}
	#endregion

	#region GetFileName
	/// <summary>
	/// Win32 version of file name extraction from file path
	/// Returns the part after the last directory separator,
	/// or string.Empty if there is none
	/// </summary>
	/// <param name="path"></param>
	/// <returns></returns>
	public static string GetFileName(string path) {
		if (path.Length > 0) {
			// A path with no '\\' returns an empty string, so "a.txt" alone has no file name. A
			// trailing '\\' also gives an empty string.
			int sep = path.LastIndexOf('\\');
			if (sep != -1) {
				sep ++;
				string file = path.Substring(sep);
				return file;
			}
		}
		return string.Empty;
	}


	/// <summary>
	/// Splits path at the last directory separator into directory and file name
	/// </summary>
	/// <param name="path"></param>
	/// <param name="directory"></param>
	/// <param name="fileName"></param>
	/// <returns></returns>
	public static int GetNameFromPath(string path, out string directory, out string fileName) {
		if (path.Length > 0) {
			int sep = path.LastIndexOf('\\');
			if (sep != -1) {
				// File name
				sep ++;
				fileName = path.Substring(sep);
				// Directory
				int cut = sep - 1;
				if (cut < 1) {
					directory = string.Empty;
				} else {
					directory  = path.Substring(0, cut);
				}
				// Returns 1 when a separator was found and 0 otherwise. In the 0 case, both
				// outputs are empty.
				return 1;
			}
		}
		directory = string.Empty;
		fileName  = string.Empty;
		return 0;
	}
	#endregion

	#region FileExtension
	/// <summary>
	/// Win32 version of file extension extraction from file path
	/// </summary>
	/// <param name="path"></param>
	/// <returns></returns>
	public static string GetExtension(string path) {
		if (path.Length > 0) {
			// Only the part after the last '\\' is searched, so a dot in a folder name is ignored.
			// This also means a bare "a.txt" with no separator has no extension.
			string file = GetFileName(path);
			if (file.Length > 0) {
				int dot = file.LastIndexOf('.');
				if (dot != -1) {
					// The extension includes the dot and comes from the last dot only. For
					// example, "a.tar.gz" gives ".gz" and "name." gives ".".
					string ext = file.Substring(dot);
					return ext;
				}
			}
		}
		return string.Empty;
	}
	#endregion


	#region GetAttributes
	/// <summary>
	/// Win32 version file attributes query.
	/// Returns the WIN32 file attributes as FileAttributes,
	/// or no attributes if the query fails
	///
	/// System.IO.FileAttributes.Directory   16 // Directory or folder
	/// System.IO.FileAttributes.ReadOnly     1 // File or folder
	/// System.IO.FileAttributes.Hidden       2 // File or folder
	/// System.IO.FileAttributes.System       4 // File or folder
	/// System.IO.FileAttributes.Archive     32 // File
	/// </summary>
	/// <param name="path"></param>
	/// <returns></returns>
	public static System.IO.FileAttributes GetAttributes(string path) {
		if (path.Length == 0) {
			return (System.IO.FileAttributes) 0;
		}
		UInt32 WIN32FileAttributes = 0;
		// This is the size of WIN32_FILE_ATTRIBUTE_DATA: the attributes (4 bytes), three FILETIMEs
		// (8 bytes each), the high size (4) and the low size (4), 36 bytes in all.
		byte[] FileInformation = new byte[sizeof(Int32)+sizeof(Int64)+sizeof(Int64)+sizeof(Int64)+sizeof(Int32)+sizeof(Int32)];
		// Info level 0 is GetFileExInfoStandard, which fills the layout above.
		bool res = GetFileAttributesEx(path, 0, FileInformation);
		if (res) {
			// The attributes sit at offset 0. On failure the result stays 0, so a missing path
			// reads as having no attributes.
			WIN32FileAttributes = BitConverter.ToUInt32(FileInformation, 0);
		}
		return (System.IO.FileAttributes) WIN32FileAttributes;
	}
	#endregion

	#region GetFileSize
	/// <summary>
	/// Win32 version of GetFileSize
	/// <para>If file does not exit, returns 0L</para>
	/// <para>If path is a directory, returns 0L</para>
	/// </summary>
	/// <param name="path"></param>
	/// <returns></returns>
	public static long GetFileSize(string path) {
		if (path.Length == 0) {
			return 0L;
		}
		byte[] FileInformation = new byte[sizeof(Int32)+sizeof(Int64)+sizeof(Int64)+sizeof(Int64)+sizeof(Int32)+sizeof(Int32)];
		long size = 0L;
		bool res = GetFileAttributesEx(path, 0, FileInformation);
		if (res) {
			// The high size DWORD is at offset 4+8+8+8 = 28, and the low one follows at 32.
			UInt32 sizeHi = BitConverter.ToUInt32(FileInformation, sizeof(Int32)+sizeof(Int64)+sizeof(Int64)+sizeof(Int64));
			UInt32 sizeLo = BitConverter.ToUInt32(FileInformation, sizeof(Int32)+sizeof(Int64)+sizeof(Int64)+sizeof(Int64)+sizeof(Int32));
			// The high part is cast to long before shifting, so the bits are not lost. For
			// example, hi=1 and lo=16 give 4294967312.
			size  = (long)sizeHi << 32;
			size |= sizeLo;
		}
		return size;
	}
	#endregion


	#region File/Directory Exists
	/// <summary>
	/// Win32 version of file or directory existence query.
	/// </summary>
	/// <param name="path"></param>
	/// <returns></returns>
	public static bool Exists(string path) {
		// Unlike the other helpers, a null path is accepted here and yields false rather than
		// throwing.
		if (path == null) {
			return false;
		}
		if (path.Length == 0) {
			return false;
		}
		// 48 bytes is more than the 36 that the standard level writes. Only success or failure
		// matters here.
		byte[] FileInformation = new byte[48];
		bool res = GetFileAttributesEx(path, 0, FileInformation);
		return res;
	}
	#endregion


	#region VolumeSerialNumber
	/// <summary>
	/// Win32 GetVolumeInformation
	/// <para>STATUS_UNSUCCESSFUL = 0xC0000001, The volume information could not be read.</para>
	/// <para>STATUS_OBJECT_NAME_INVALID = 0xC0000033, The drive name has a bad format.</para>
	/// <para>STATUS_OBJECT_PATH_NOT_FOUND = 0xC000003A, The path could not be found!</para>
	/// </summary>
	/// <param name="Drive"></param>
	/// <param name="VolumeSerialNumber"></param>
	/// <returns></returns>
	public static uint GetVolumeSerialNumber(string Drive, out uint VolumeSerialNumber) {
		string            DriveName;
		uint              res = STATUS_SUCCESS;
		VolumeSerialNumber = 0;
		// Three root forms are accepted: "C:\" (3 chars), "\\?\C:\" (the colon at index 5, 7
		// chars) and "\\?\Volume{GUID}\" ('{' at index 10 and '\' at index 48, 49 chars). Anything
		// after the root is cut off before the call.
		if (Drive.Length > 2 && Drive[1]==':' && Drive[2]=='\\') {
			//             01234567890123456789
			DriveName = Drive.Substring(0, 3);
		} else if (Drive.Length > 6 && Drive[5]==':' && Drive[6]=='\\') {
			DriveName = Drive.Substring(0, 7);
		} else if (Drive.Length > 48 && Drive[10]=='{' && Drive[48]=='\\') {
			DriveName = Drive.Substring(0, 49);
		} else {
			// STATUS_OBJECT_NAME_INVALID
			return 0xC0000033;
		}
		uint VolumeSerialNumberHere = 0;
		/*bool*/int bolr = GetVolumeInformation(DriveName, NULL, 0, ref VolumeSerialNumberHere, NULL, NULL, NULL, 0);
		// Win32 errors are mapped to NTSTATUS-style codes. Any error not listed stays
		// STATUS_UNSUCCESSFUL, and VolumeSerialNumber stays 0.
		if (bolr == 0) {
			int LastWin32Error = Marshal.GetLastWin32Error();
			// STATUS_UNSUCCESSFUL
			res = 0xC0000001;
			switch (LastWin32Error) {
				case 3: // ERROR_PATH_NOT_FOUND
					// The system cannot find the path specified.
					// STATUS_OBJECT_PATH_NOT_FOUND
					res = 0xC000003A;
					break;
				case 123: // ERROR_INVALID_NAME
					// The filename, directory name, or volume label syntax is incorrect.
					// STATUS_OBJECT_NAME_INVALID
					res = 0xC0000033;
					break;
				default:
					break;
			}
		} else {
			// The serial is copied out only on success.
			VolumeSerialNumber = VolumeSerialNumberHere;
		}
		return res;
	}
	#endregion


	#region Volume (GUID, path name)
	/// <summary>
	/// The volume name is a GUID-based volume name that must be of the form "\\?\Volume{GUID}\"
	/// <para>There should be a trailing path separator on Drive name; ("C:" => ERROR_PATH_NOT_FOUND, E.G, use "C:\")</para>
	/// </summary>
	/// <param name="Drive"></param>
	/// <param name="Volume"></param>
	/// <returns></returns>
	public static uint GetVolume(string Drive, out string Volume) {
		Volume = string.Empty;
		uint lastError = STATUS_SUCCESS;
		// "\\?\Volume{GUID}\" is 49 chars, so 64 leaves room for the NUL.
		uint cchBufferLength = 64; // "\\?\Volume{GUID}\" plus terminating NUL fits
		char[] VolumeName = new char[cchBufferLength];
		/*bool*/int bolr = GetVolumeNameForVolumeMountPoint(Drive, VolumeName, cchBufferLength);
		// The API returns nonzero on success. Any value other than 1 is handled as a failure here.
		if (bolr != 1) {
			int LastWin32Error = Marshal.GetLastWin32Error();
			// STATUS_UNSUCCESSFUL
			lastError = 0xC0000001;
			switch (LastWin32Error) {
				case 2: // ERROR_FILE_NOT_FOUND
					// STATUS_NO_SUCH_DEVICE
					lastError = 0xC000000E;
					break;
				case 3: // ERROR_PATH_NOT_FOUND
					// The system cannot find the path specified.
					// STATUS_OBJECT_PATH_NOT_FOUND
					lastError = 0xC000003A;
					break;
				case 123: // ERROR_INVALID_NAME
					// The filename, directory name, or volume label syntax is incorrect.
					// STATUS_OBJECT_NAME_INVALID
					lastError = 0xC0000033;
					break;
				default:
					break;
			}
		} else {
			// Return the volume name, excluding the terminating NUL
			char ch;
			// The buffer is scanned up to the first NUL. If none is found, all 64 chars are kept.
			int i = 0; for ( ; i < VolumeName.Length; i++) {
				ch = VolumeName[i];
				if (ch == 0) {
					break;
				}
			}
			Volume = new string(VolumeName, 0, i);
		}
		return lastError;
	}

	private static uint PathNameFromVolume(string volumePathName, out string pathName) {
		// The volume name "\\?\Volume{GUID}" is 48 chars; a shorter volumePathName throws
		// ArgumentOutOfRangeException. The remainder after index 48 is appended unchanged.
		string volume = volumePathName.Substring( 0, 48);
		string rest   = volumePathName.Substring(volume.Length);
		// The 8 bytes hold 4 UTF-16 chars, and only the first 2 (4 bytes) are decoded. The mount
		// point therefore keeps just its first two characters, such as "C:", and the rest is
		// joined onto them.
		byte[] str = new byte[8];
		/*bool*/int bolr = GetVolumePathName(volume, str, (uint)str.Length / 2);
		if (bolr != 0) {
			volume   = System.Text.Encoding.Unicode.GetString(str, 0, 4);
			pathName = volume + rest;
			return STATUS_SUCCESS;
		}
		// On failure, pathName is null rather than empty.
		pathName = null;
		return STATUS_OBJECT_PATH_SYNTAX_BAD;
	}
	#endregion

	#region Move,Rename a File,Directory
	/// <summary>
	/// <para>Moves a file or directory tree, including its children, to a new location on the same or a different volume.</para>
	/// <para>You cannot use the MoveFile function to overwrite an existing file.</para>
	/// <para>When attempting to move the master file table (MFT) to a different directory, the MoveFile function ignores the location specified by the TargetName. For example, MoveFile("C:\$MFT", "D:\FileA") and MoveFile("C:\$MFT", "D:\") ignore "D:\FileA" and "D:\", respectively. NTFS only allows the MFT to reside in the root directory of the volume.</para>
	/// </summary>
	/// <param name="existingFileName"></param>
	/// <param name="newFileName"></param>
	/// <returns></returns>
	public static int MoveFile(string existingFileName, string newFileName) {
		// The result is nonzero on success and 0 on failure. The error code is left in
		// GetLastError, because SetLastError is set on the import.
		int res = MoveFileW(existingFileName, newFileName);
		return res;
	}
	#endregion

	#region Special Folders (OSdir)
	[DllImportAttribute("Shell32.dll", EntryPoint = "SHGetFolderPathW", CharSet = CharSet.Unicode, SetLastError = true)]
	private static extern UInt32 SHGetFolderPath([In] IntPtr hwndOwner, [In] int nFolder, [In] IntPtr hToken, [In] int dwFlags, [Out, MarshalAs(UnmanagedType.LPArray)] byte[] pszPath);
	/// <summary>
	/// See Enviroment.SpecialFolder C# enumeration if it provides you the information, this one is for backup
	/// </summary>
	/// <param name="csidl"></param>
	/// <param name="path"></param>
	/// <returns></returns>
	public static int GetFolderPath(int csidl, out string path) {
		uint lastError;
		// The 520 bytes hold MAX_PATH (260) UTF-16 chars, and the path is written into this buffer.
		byte[] bytes = new byte[520];
		/*CSIDL HRESULT*/lastError = SHGetFolderPath(NULL, csidl, NULL, 0, bytes);
		if (lastError == STATUS_SUCCESS) {
			path = Encoding.Unicode.GetString(bytes);
			// The whole buffer is decoded and then cut at the first NUL. That drops the unused
			// tail of the 512 bytes.
			int ofs = path.IndexOf('\0');
			path    = path.Substring(/*at*/0, /*len*/ofs);
			return 1;
		}
		// On failure, path is null and the return value is 0. On success the return value is 1.
		path = null;
		return 0;
	}
	#endregion
}}
