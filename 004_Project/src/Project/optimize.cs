/*
 * Wraps kernel32 path, module-name and file-attribute calls behind static helpers that return .NET
 * strings, numbers and FileAttributes values. Most path helpers call the native function twice:
 * first with no buffer to learn the length in characters, then with a byte array twice that size,
 * decoding the UTF-16 text the second call reports. Attribute, size and existence helpers read
 * fields from the raw block that GetFileAttributesEx fills at its standard info level. The
 * name-splitting helpers work on separators alone, and only GetDirectoryName also asks the file
 * system. PFILE holds per-file fields and has no behaviour of its own.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace Project
{
	static class Win32
	{
		#region Macros
		/// <summary>
		/// Value GetFileAttributes returns on failure; GetDirectoryName tests against it before
		/// reading the directory bit.
		/// </summary>
		private const uint INVALID_FILE_ATTRIBUTES = 0xFFFFFFFF;
		private	const uint STATUS_SUCCESS				= 0x00000000;
		private	const uint STATUS_OBJECT_PATH_SYNTAX_BAD = 0xC000003B;
		private	const uint FILE_ATTRIBUTE_DIRECTORY	= 0x00000010;
		#endregion

		#region Structs
		struct OBJECT_ATTRIBUTES
		{
			public int Length;
			public IntPtr RootDirectory;
			public IntPtr ObjectName;	// Unicode
			public uint Attributes;
			public IntPtr SecurityDescriptor;
			public IntPtr SecurityQualityOfService;
		}
		/// <summary>
		/// Native counted string: Length and MaximumLength count bytes, not characters, and Buffer
		/// points at UTF-16 text that need not end in a null.
		/// </summary>
		struct UNICODE_STRING
		{
			public ushort Length;
			public ushort MaximumLength;
			public IntPtr Buffer;
		}
		#endregion

		#region Functions
		[DllImport("Kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "GetLongPathNameW")]
		private static extern int GetLongPathName(string lpszShortPath, byte[] lpszLongPath, int cchBuffer);
		/// <summary>
		/// The IntPtr overloads let callers pass a null buffer with size 0, so the call only
		/// reports the length it needs.
		/// </summary>
		[DllImport("Kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "GetLongPathNameW")]
		private static extern int GetLongPathName(string lpszShortPath, IntPtr nullPointer, int cchBuffer);

		[DllImport("Kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "GetShortPathNameW")]
		private static extern int GetShortPathName(string lpszLongPath, byte[] lpszShortPath, int cchBuffer);
		[DllImport("Kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "GetShortPathNameW")]
		private static extern int GetShortPathName(string lpszLongPath, IntPtr nullPointer, int cchBuffer);

		[DllImport("Kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "GetFullPathNameW")]
		private static extern int GetFullPathName(string lpFileName, int nBufferLength, byte[] lpBuffer, IntPtr lpFilePart);
		[DllImport("Kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "GetFullPathNameW")]
		private static extern int GetFullPathName(string lpFileName, int nBufferLength, IntPtr nullPointer, IntPtr nullPointer2);

		[DllImport("Kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "GetFileAttributesW")]
		private static extern uint GetFileAttributes(string lpFileName);

		[DllImport("Kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "GetFileAttributesExW")]
		private static extern bool GetFileAttributesEx(string lpFileName, uint fInfoLevelId, byte[] lpFileInformation);

		[DllImport("Kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "GetModuleFileNameW")]
		private static extern int GetModuleFileName(IntPtr hModule, byte[] lpFilename, int nSize);
		[DllImport("Kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
		private static extern int GetModuleFileName(IntPtr hModule, string lpFilename, int nSize);

		[DllImport("Kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "QueryDosDeviceW")]
		private static extern uint QueryDosDevice(string lpDeviceName, byte[] lpTargetPath, uint ucchMax);

		[DllImport("Kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "GetVolumePathNameW")]
		private static extern int GetVolumePathName(string lpszFileName, byte[] lpszVolumePathName, uint cchBufferLength);

		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "MoveFileW", SetLastError = true)]
		private static extern int MoveFileW(string lpExistingFileName, string lpNewFileName);
		#endregion

		#region Variables
		/// <summary>
		/// Passed as the module handle so GetModuleFileName reports the running process's own
		/// executable.
		/// </summary>
		static IntPtr NULL = IntPtr.Zero;
		#endregion

		#region Functions
		public static string ExecutableFileName()
		{
			byte[] buf = new byte[1024];
			// The buffer holds 1024 bytes, so 512 UTF-16 characters are offered; the returned
			// character count is doubled to get the byte count to decode.
			int ret = GetModuleFileName(NULL, buf, buf.Length / 2);
			if (ret != 0)
			{
				ret *= 2;
				string str = System.Text.Encoding.Unicode.GetString(buf, 0, ret);
				return str;
			}
			return string.Empty;
		}
		private static string ExecutablePathA02()
		{
			byte[] buf = new byte[1024];
			int ret = GetModuleFileName(NULL, buf, 1024);
			if (ret != 0)
			{
				ret *= 2;
				string str = Encoding.Unicode.GetString(buf, 0, ret);
				// Keeps everything before the last backslash, so "C:\app\run.exe" becomes
				// "C:\app".
				int index = str.LastIndexOf('\\');
				str = str.Substring(0, index);
				return str;
			}
			return string.Empty;
		}

		public static string ExecutablePath()
		{
			int	MAX_PATH = 512;
			string str = new string('\0', MAX_PATH);
			unsafe
			{
				fixed (char* buf = str)
				{
					// Only the zero or non-zero result is used afterwards, as a success test; the
					// directory is cut from the filled string at its last backslash.
					MAX_PATH = GetModuleFileName(NULL, str, MAX_PATH);
				}
			}
			if (MAX_PATH != 0)
			{
				int index = str.LastIndexOf('\\');
				str = str.Substring(0, index);
				return str;
			}
			return string.Empty;
		}

		public static string GetFullPath(string path)
		{
			if (path.Length != 0) 
			{
				// With a zero-length buffer the call returns the size needed including the
				// terminating null, which sizes the byte array.
				int MAX_PATH = GetFullPathName(path, 0, NULL, NULL);
				if (MAX_PATH != 0) 
				{
					MAX_PATH *= 2;
					byte[] buf = new byte[MAX_PATH];
					IntPtr filePart = System.IntPtr.Zero;
					// On success the second call returns the length without the null, so only the
					// path characters are decoded.
					MAX_PATH = GetFullPathName(path, MAX_PATH, buf, filePart); 
					MAX_PATH *= 2;
					string	str = System.Text.Encoding.Unicode.GetString(buf, 0, MAX_PATH);
					return str;
				}
			}
			return string.Empty;
		}

		public static string GetLongPath(string path)
		{
			if (path.Length != 0)
			{
				int MAX_PATH = GetLongPathName(path, NULL, 0);
				if (MAX_PATH != 0)
				{
					MAX_PATH *= 2;
					byte[] buf = new byte[MAX_PATH];
					// Same two-call sizing as GetFullPath; if the path does not exist the second
					// call returns 0 and the result is an empty string.
					MAX_PATH = GetLongPathName(path, buf, MAX_PATH);
					MAX_PATH *= 2;
					string	str = System.Text.Encoding.Unicode.GetString(buf, 0, MAX_PATH);
					return str;
				}
			}
			return string.Empty;
		}

		public static string GetShortPath(string path)
		{
			if (path.Length != 0)
			{
				int MAX_PATH = GetShortPathName(path, NULL, 0);
				if (MAX_PATH != 0)
				{
					MAX_PATH *= 2;
					byte[] buf = new byte[MAX_PATH];
					MAX_PATH = GetShortPathName(path, buf, MAX_PATH);
					MAX_PATH *= 2;
					string str = System.Text.Encoding.Unicode.GetString(buf, 0, MAX_PATH);
					return str;
				}
			}
			return string.Empty;
		}

		public static string GetExtendPath(string path)
		{
			return string.Empty;
		}

		public static string GetDirectoryName(string path)
		{
			if (path.Length != 0)
			{
				uint ret = GetFileAttributes(path);
				if (ret != INVALID_FILE_ATTRIBUTES)
				{
					// A path that exists and is a directory is returned unchanged. Otherwise the
					// text after the last separator is dropped.
					ret &= FILE_ATTRIBUTE_DIRECTORY;
					if (ret != 0)
						return path;
				}
				// If no separator is present, the method returns an empty string.
				int index = path.LastIndexOfAny(new char[] { '\\', '/' });
				if (index != -1)
				{
					// For "C:/x/y.txt" the last separator is at index 4, giving "C:/x".
					string	str = path.Substring(0, index);
					return str;
				}
			}
			return string.Empty;
		}

		public static string GetFileName(string path)
		{
			if (path.Length != 0)
			{
				// Only backslash counts here, so "a/b.txt" or a bare "b.txt" yields an empty
				// string.
				int index = path.LastIndexOf('\\');
				if (index != -1)
				{
					index++;
					string str = path.Substring(index);
					return str;
				}
			}
			return string.Empty;
		}

		public static int GetNameFromPath(string path, out string directory, out string fileName)
		{
			if (path.Length != 0)
				{
				int index = path.LastIndexOfAny(new char[] { '\\', '/' });
				if (index != -1)
				{
					index ++;
					// For "C:\dir\a.txt" the separator is at 6, so fileName is "a.txt" and
					// directory is the first 6 characters, "C:\dir"; for "\a.txt" the length is 0
					// and directory is empty.
					fileName = path.Substring(index);

					int	length = index - 1;
					if (length < 1)
						directory = string.Empty;
					else
						directory = path.Substring(0, length);
					// Returns 1 when a separator ('\\' or the host's '/') was found. Returns 0, with
					// both outputs empty, for an empty path or one with no separator.
					return 1;
				}
			}
			directory = string.Empty;
			fileName = string.Empty;
			return 0;
		}

		public static string GetExtension(string path)
		{
			if (path.Length != 0)
			{
				string fileName = GetFileName(path);
				if (fileName.Length != 0)
				{
					// The extension keeps its dot and is taken after the last dot, so "x.tar.gz"
					// gives ".gz"; a name without a backslash never reaches here because
					// GetFileName returns empty.
					int index = fileName.LastIndexOf('.');
					if (index != -1)
					{
						string str = fileName.Substring(index);
						return str;
					}
				}
			}
			return string.Empty;
		}

		public static FileAttributes GetAttributes(string path)
		{
			if (path.Length == 0)
				return (FileAttributes)0;

			uint ret = 0;
			// Level 0 is the standard info level; its 36-byte block starts with the attribute word
			// at offset 0, read below. If the call fails, 0 is returned as the attributes.
			byte[] lpFileInformation = new byte[36];
			bool ok = GetFileAttributesEx(path, 0, lpFileInformation);
			if (ok)
			{
				ret = BitConverter.ToUInt32(lpFileInformation, 0);
			}
			return (FileAttributes)ret;
		}

		public static long GetFileSize(string path)
		{
			if (path.Length == 0)
				return 0;
			byte[] lpFileInformation = new byte[36];
			long Size = 0;
			bool ok = GetFileAttributesEx(path, 0, lpFileInformation);
			if (ok)
			{
				// After the attribute word and three 8-byte times, the size high part sits at
				// offset 28 and the low part at 32. High 1 and low 16 combine to 4294967312.
				uint host = BitConverter.ToUInt32(lpFileInformation, 28);
				uint low = BitConverter.ToUInt32(lpFileInformation, 32);
				Size = (long)host << 32;
				Size |= low;
			}
			return Size;
		}

		public static bool Exists(string path)
		{
			if (path.Length == 0)
				return false;

			byte[] fileData = new byte[48];
			// Existence is just whether the attribute query succeeds, so files and directories
			// both count and any failure reads as absent.
			bool ret = GetFileAttributesEx(path, 0, fileData);
			return ret;
		}

		private static uint PathNameFromVolume(string volumePathName, out string pathName)
		{
			// The input must be at least 45 characters long, or Substring throws. The first 45
			// characters are resolved to a volume path, and the first two characters of that
			// result (4 bytes) replace them in front of the remainder.
			string Prefix = volumePathName.Substring(0, 45);
			string Suffix = volumePathName.Substring(45);
			byte[] Buffer = new byte[8];
			int Ret = GetVolumePathName(Prefix, Buffer, 8);
			if (Ret != 0)
			{
				Prefix = Encoding.Unicode.GetString(Buffer, 0, 4);
				pathName = Prefix + Suffix;
				return STATUS_SUCCESS;
			}
			else
			{
				// On failure the output is null and an NT status code is returned instead of a
				// Win32 error.
				pathName = null;
				return STATUS_OBJECT_PATH_SYNTAX_BAD;
			}
		}

		public static int	MoveFile(string existingFileName, string newFileName)
		{
			// Returns nonzero on success and 0 on failure, with the reason left in the last-error
			// value because SetLastError is set on the import.
			int	ret = MoveFileW(existingFileName, newFileName);// 操作重命名
			return ret;
		}
		#endregion
	}

	/// <summary>
	/// Plain value record of per-file data; it has no methods here, so any consistency between its
	/// fields is up to the code that fills them.
	/// </summary>
	public struct PFILE
	{
		public string RootDirectory;
		public string FileName;
		public string FileNameNew;
		public string FileNameOld;
		public string FileDosPath;
		public uint SpecialExe;
		public long FileSize;
		public long BufferPosition;
		public IntPtr FileHandle;
		public long CreationTime;
	}
}
