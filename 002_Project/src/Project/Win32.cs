/*
 * Wraps kernel32 and shell32 calls in static helpers that turn Win32 path, file and folder queries
 * into .NET strings and values. Most path helpers call an API twice: first with a null buffer to
 * learn the required length in characters, then with a byte array sized at two bytes per
 * character, and decode the filled bytes as UTF-16 with Encoding.Unicode. Attribute and size
 * queries read fixed offsets out of a raw byte buffer that GetFileAttributesEx fills, rather than
 * a marshaled struct. The name-splitting helpers work only on the last backslash in the string and
 * touch no file.
 */
using System;
using System.Text;
using System.Runtime;
using System.Runtime.InteropServices;
using System.IO;

namespace Project
{
    static class Win32
    {
        /// <summary>
        /// Each path API has two overloads that differ only in the buffer parameter: the byte[]
        /// form receives UTF-16 text, and the IntPtr form lets a caller pass NULL with a zero size
        /// so the call returns the required length in characters.
        /// </summary>
        [DllImport("KERNEL32.DLL", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int GetLongPathName(
                                                  [In][MarshalAs(UnmanagedType.LPWStr)]  string lpszShortPath,
                                                  [Out][MarshalAs(UnmanagedType.LPArray,  ArraySubType=UnmanagedType.U1, SizeParamIndex=2)]  byte[] lpszLongPath,
                                                       [In][MarshalAs(UnmanagedType.U4)] int    cchBuffer
                                                 );

        [DllImport("KERNEL32.DLL", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int GetLongPathName(
                                                  [In][MarshalAs(UnmanagedType.LPWStr)]  string            lpszShortPath,
                                                                                         IntPtr nullPointer,
                                                       [In][MarshalAs(UnmanagedType.U4)] int       cchBuffer
                                                 );

        [DllImport("KERNEL32.DLL", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int GetShortPathName(
                                                  [In][MarshalAs(UnmanagedType.LPWStr)]  string lpszLongPath,
                                                  [Out][MarshalAs(UnmanagedType.LPArray,  ArraySubType = UnmanagedType.U1, SizeParamIndex = 2)]  byte[] lpszShortPath,
                                                       [In][MarshalAs(UnmanagedType.U4)] int    cchBuffer
                                                  );

        [DllImport("KERNEL32.DLL", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int GetShortPathName(
                                                          [In][MarshalAs(UnmanagedType.LPWStr)]  string lpszLongPath,
                                                                                                 IntPtr nullPointer,
                                                               [In][MarshalAs(UnmanagedType.U4)] int cchBuffer
                                                  );

        /// <summary>
        /// The callers here pass lpFilePart as IntPtr.Zero, so the API does not report where the
        /// file name starts.
        /// </summary>
        [DllImport("KERNEL32.DLL", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int GetFullPathName(
                                                       [In][MarshalAs(UnmanagedType.LPWStr)] string lpFileName,
                                                            [In][MarshalAs(UnmanagedType.U4)]   int nBufferLength,
                                                            [Out][MarshalAs(UnmanagedType.LPArray,  ArraySubType = UnmanagedType.U1, SizeParamIndex = 1)] byte[] lpBuffer,
                                                                                                                                                                 IntPtr lpFilePart
                                                 );

        [DllImport("KERNEL32.DLL", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int GetFullPathName(
                                                       [In][MarshalAs(UnmanagedType.LPWStr)] string lpFileName,
                                                            [In][MarshalAs(UnmanagedType.U4)]   int nBufferLength,
                                                                                                IntPtr nullPointer,
                                                                                                IntPtr nullPointer2
                                                 );

        /// <summary>
        /// Returns the attribute bits, or INVALID_FILE_ATTRIBUTES (0xFFFFFFFF) when the path cannot
        /// be read; GetDirectoryName tests for that value before it looks at the directory bit.
        /// </summary>
        [DllImport("KERNEL32.DLL", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern uint GetFileAttributes(
                                                       [In][MarshalAs(UnmanagedType.LPWStr)] string lpFileName
                                                    );

        /// <summary>
        /// With info level 0 (GetFileExInfoStandard) the API writes a WIN32_FILE_ATTRIBUTE_DATA: 4
        /// bytes of attributes, three 8-byte FILETIMEs, then the high and low 32 bits of the size,
        /// 36 bytes in all. That is the same number CSIDL_WINDOWS holds, which sets SizeConst here
        /// and the buffer sizes below.
        /// </summary>
        [DllImport("KERNEL32.DLL", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetFileAttributesEx(
                                                       [In][MarshalAs(UnmanagedType.LPWStr)] string lpFileName,
                                                                                                       uint    fInfoLevelId,
                                                              [Out][MarshalAs(UnmanagedType.LPArray,
                                                                               ArraySubType = UnmanagedType.U1,
                                                                                          SizeConst = CSIDL_WINDOWS)]  byte[] lpFileInformation
                                                      );

        [DllImport("KERNEL32.DLL", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int GetModuleFileName(
                                                                                          IntPtr hModule,
                                                        [Out][MarshalAs(UnmanagedType.LPArray,  ArraySubType = UnmanagedType.U1, SizeParamIndex=2)]  byte[] lpFilename,
                                                                                                                                                             int    nSize
                                                   );

        [DllImport("KERNEL32.DLL", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int GetModuleFileName(
                                                                                          IntPtr hModule,
                                                        [Out][MarshalAs(UnmanagedType.LPWStr)]  string lpFilename,
                                                                                                       int    nSize
                                                   );

        [DllImport("KERNEL32.DLL", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern uint QueryDosDevice(
                                                  [In][MarshalAs(UnmanagedType.LPWStr)]  string lpDeviceName,
                                                  [Out][MarshalAs(UnmanagedType.LPArray,  ArraySubType=UnmanagedType.U1, SizeParamIndex=2)]  byte[] lpTargetPath,
                                                       [In][MarshalAs(UnmanagedType.U4)] uint  ucchMax
                                                 );

        /// <summary>
        /// The result buffer is fixed at 8 bytes, room for 4 UTF-16 characters such as a drive
        /// root.
        /// </summary>
        [DllImport("KERNEL32.DLL", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int GetVolumePathName(
                                                    [In][MarshalAs(UnmanagedType.LPWStr)]  string lpszFileName,
                                                    [Out][MarshalAs(UnmanagedType.LPArray, ArraySubType=UnmanagedType.U1, SizeConst=8)]  byte[] lpszVolumePathName,
                                                         [In][MarshalAs(UnmanagedType.U4)] uint cchBufferLength
                                                   );

        /// <summary>
        /// Returns nonzero on success and zero on failure; because SetLastError is true, the reason
        /// can be read through GetLastError.
        /// </summary>
        [DllImport("KERNEL32.DLL", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int MoveFileW(
                                            [In][MarshalAs(UnmanagedType.LPWStr)]  string lpExistingFileName,
                                            [In][MarshalAs(UnmanagedType.LPWStr)]  string lpNewFileName
                                     );

        /// <summary>
        /// Returns the packed version word that WINVER unpacks.
        /// </summary>
        [DllImport("KERNEL32.DLL", SetLastError = true)]
        private static extern uint GetVersion();

        /// <summary>
        /// The BOOL result comes back as an int, and the struct is passed by reference so the API
        /// can write hInstApp and hProcess back into it.
        /// </summary>
        [DllImport("Shell32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int ShellExecuteEx(ref SHELLEXECUTEINFO pExecInfo);

        /// <summary>
        /// CSIDL folder ids for SHGetFolderPath; PERSONAL and MYDOCUMENTS both name id 5.
        /// </summary>
        public const int CSIDL_PERSONAL = 5;         // My Documents
        public const int CSIDL_MYDOCUMENTS = 5;
        public const int CSIDL_MYMUSICS = 13;
        public const int CSIDL_MYPICTURES = 39;
        public const int CSIDL_WINDOWS = 36;

        /// <summary>
        /// Returns an HRESULT, 0 on success, and writes a NUL-terminated UTF-16 path into pszPath.
        /// </summary>
        [DllImport("Shell32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern uint SHGetFolderPath(
                                                                                     IntPtr hwndOwner,
                                                   [In][MarshalAs(UnmanagedType.I4)] int nFolder,
                                                                                     IntPtr hToken,
                                                   [In][MarshalAs(UnmanagedType.U4)] int dwFlags,
                                                   [Out][MarshalAs(UnmanagedType.LPArray,  ArraySubType = UnmanagedType.U1, SizeConst = 512)] byte[] pszPath
                                            );

        /// <summary>
        /// IntPtr.Zero under a short name, passed where an API takes a null handle, token or
        /// buffer.
        /// </summary>
        private static IntPtr NULL = IntPtr.Zero;

        // Windows version as 0xMMmm (major, minor)
        public static uint WINVER
        {
            get
            {
                uint version = GetVersion();

                // The low byte of GetVersion is the major version and the next byte the minor. For
                // a return of 0x23F00206 the major is 0x06 and the minor 0x02, and the shift moves
                // the major into the high byte, giving 0x0602.
                uint winver = version & 0x000000FF;                                 // Major version
                winver <<= 8;
                version >>= 8;
                winver |= version & 0x000000FF;                                     // Minor version

                return winver;
            }
        }

        // Pseudo handle of the current process
        public static IntPtr GetCurrentProcess()
        {
            // -1 is the documented pseudo handle for the current process; it needs no CloseHandle
            // and is valid only inside this process.
            return new IntPtr(-1);
        }

        public static string ExecutableFileName()
        {
            byte[] buffer = new byte[1024];

            // A null module handle names the running executable. 1024 bytes hold 512 UTF-16
            // characters, and 512 is passed as the size. The return value is a character count,
            // hence the * 2.
            int chars = GetModuleFileName(NULL, buffer, buffer.Length / 2);
            // A result of zero means the call failed, and the method then returns an empty string.
            if (chars != 0)
            {
                string fileName = Encoding.Unicode.GetString(buffer, 0, chars * 2);

                return fileName;
            }

            return string.Empty;
        }

        /// <summary>
        /// Makes the same call as ExecutableFileName, then keeps everything before the last
        /// backslash, so C:\Apps\Player.exe yields C:\Apps with no trailing separator.
        /// </summary>
        private static string ExecutablePathA02()
        {
            byte[] buffer = new byte[1024];

            int chars = GetModuleFileName(NULL, buffer, 1024);
            if (chars != 0)
            {
                string fileName = Encoding.Unicode.GetString(buffer, 0, chars * 2);

                int lastSeparator = fileName.LastIndexOf('\\');

                return fileName.Substring(0, lastSeparator);
            }

            return string.Empty;
        }

        public static string GetFullPath(string path)
        {
            if (path.Length != 0)
            {
                // The first call, with a zero length and null buffers, returns the characters
                // needed including the terminating NUL; 0 means failure, and the method then
                // returns an empty string.
                int size = GetFullPathName(path, 0, NULL, NULL);                    // Required length in chars
                if (size != 0)
                {
                    // Two bytes per UTF-16 character: a 20-character result plus its NUL gives
                    // size 21, which becomes 42 bytes.
                    size *= 2;
                    byte[] buffer = new byte[size];

                    // The second call returns the characters written without the NUL, so size * 2
                    // is the exact byte count to decode.
                    size = GetFullPathName(path, size, buffer, IntPtr.Zero);

                    return Encoding.Unicode.GetString(buffer, 0, size * 2);
                }
            }

            return string.Empty;
        }

        public static string GetLongPath(string path)
        {
            if (path.Length != 0)
            {
                // Uses the same two-call pattern as GetFullPath to expand 8.3 components to their
                // long names; a path that does not exist gets 0 from the first call and yields an
                // empty string.
                int size = GetLongPathName(path, NULL, 0);                          // Required length in chars
                if (size != 0)
                {
                    size *= 2;
                    byte[] buffer = new byte[size];

                    size = GetLongPathName(path, buffer, size);

                    return Encoding.Unicode.GetString(buffer, 0, size * 2);
                }
            }

            return string.Empty;
        }

        public static string GetShortPath(string path)
        {
            if (path.Length != 0)
            {
                // Uses the same two-call pattern to produce the 8.3 short form, with the same
                // empty result when the first call returns 0.
                int size = GetShortPathName(path, NULL, 0);                         // Required length in chars
                if (size != 0)
                {
                    size *= 2;
                    byte[] buffer = new byte[size];

                    size = GetShortPathName(path, buffer, size);

                    return Encoding.Unicode.GetString(buffer, 0, size * 2);
                }
            }

            return string.Empty;
        }

        public static string GetExtendPath(string path)
        {
            return string.Empty;
        }

        // Returns the path itself when it is a directory
        public static string GetDirectoryName(string path)
        {
            // Detects directories through the attribute bits, so a path to an existing folder
            // comes back unchanged. Otherwise it returns the text before the last backslash, even
            // for a path that does not exist: C:\Music\a.flac gives C:\Music, and a path with no
            // backslash gives an empty string.
            if (path.Length != 0)
            {
                uint attributes = GetFileAttributes(path);
                if (attributes != INVALID_FILE_ATTRIBUTES)
                {
                    if ((attributes & FILE_ATTRIBUTE_DIRECTORY) != 0)
                        return path;
                }

                int lastSeparator = path.LastIndexOf('\\');
                if (lastSeparator != -1)
                    return path.Substring(0, lastSeparator);
            }

            return string.Empty;
        }

        /// <summary>
        /// Pure string work: C:\Music\a.flac gives a.flac, a path ending in a backslash gives an
        /// empty string, and a name with no backslash also gives an empty string.
        /// </summary>
        public static string GetFileName(string path)
        {
            if (path.Length != 0)
            {
                int lastSeparator = path.LastIndexOf('\\');
                if (lastSeparator != -1)
                    return path.Substring(lastSeparator + 1);
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns 1 with both parts set when a backslash is found, otherwise 0 with both out
        /// strings empty. A separator at index 0, as in \a.wav, gives an empty directory and a.wav.
        /// </summary>
        public static int GetNameFromPath(string path, out string directory, out string fileName)
        {
            if (path.Length != 0)
            {
                int lastSeparator = path.LastIndexOf('\\');
                if (lastSeparator != -1)
                {
                    fileName = path.Substring(lastSeparator + 1);

                    if (lastSeparator < 1)
                        directory = string.Empty;
                    else
                        directory = path.Substring(0, lastSeparator);

                    return 1;
                }
            }

            directory = string.Empty;
            fileName  = string.Empty;

            return 0;
        }

        /// <summary>
        /// Takes the extension from the file-name part only, so a dot inside a folder name is
        /// ignored. The result keeps the dot, as in .flac, and a path with no backslash yields an
        /// empty string because GetFileName does.
        /// </summary>
        public static string GetExtension(string path)
        {
            if (path.Length != 0)
            {
                string fileName = GetFileName(path);
                if (fileName.Length != 0)
                {
                    int lastDot = fileName.LastIndexOf('.');
                    if (lastDot != -1)
                        return fileName.Substring(lastDot);
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// An empty path or a failed call returns 0 as FileAttributes; on success the first 4 bytes
        /// of the attribute data are the attribute bits.
        /// </summary>
        public static FileAttributes GetAttributes(string path)
        {
            if (path.Length == 0)
                return default(FileAttributes);

            uint attributes = 0;
            byte[] attributeData = new byte[CSIDL_WINDOWS];                         // WIN32_FILE_ATTRIBUTE_DATA

            if (GetFileAttributesEx(path, 0, attributeData))
                attributes = BitConverter.ToUInt32(attributeData, 0);               // dwFileAttributes

            return (FileAttributes)attributes;
        }

        public static long GetFileSize(string path)
        {
            if (path.Length == 0)
                return 0;

            byte[] attributeData = new byte[CSIDL_WINDOWS];                         // WIN32_FILE_ATTRIBUTE_DATA
            long fileSize = 0;

            if (GetFileAttributesEx(path, 0, attributeData))
            {
                // The size is stored as high and low 32-bit halves at offsets 28 and 32; high 1
                // and low 0x10 combine to 0x100000010, which is 4294967312 bytes. A failed call
                // leaves the size at 0.
                uint sizeHigh = BitConverter.ToUInt32(attributeData, 28);           // nFileSizeHigh
                uint sizeLow  = BitConverter.ToUInt32(attributeData, 32);           // nFileSizeLow

                fileSize = ((long)sizeHigh << 32) | sizeLow;
            }

            return fileSize;
        }

        /// <summary>
        /// Null and empty paths return false before any native call. Otherwise existence is simply
        /// whether GetFileAttributesEx succeeds, which holds for files and directories alike; the
        /// 48-byte buffer is larger than the 36 bytes the call writes.
        /// </summary>
        public static bool Exists(string path)
        {
            if (path == null)
                return false;

            if (path.Length == 0)
                return false;

            byte[] attributeData = new byte[48];

            return GetFileAttributesEx(path, 0, attributeData);
        }

        /// <summary>
        /// Splits the input after its first 45 characters, asks GetVolumePathName about the first
        /// part, keeps the first two characters (4 bytes) of the answer and appends the remainder.
        /// Returns 0 on success, or STATUS_OBJECT_PATH_SYNTAX_BAD with pathName null when the call
        /// fails; an input shorter than 45 characters makes Substring throw.
        /// </summary>
        private static uint PathNameFromVolume(string volumePathName, out string pathName)
        {
            string sDosDev = volumePathName.Substring(0, 45);                       // Beg:L"\\device\\{...}\\"
            string sPrefix = volumePathName.Substring(  45);                        // Xtr:L"Directory\...."

            byte[] lpszLongDosDev = new byte[8];

            int dll_result = GetVolumePathName(sDosDev, lpszLongDosDev, 8);
            if (dll_result != 0)
            {
                sDosDev = Encoding.Unicode.GetString(lpszLongDosDev, 0, 4);          // "K:.." => "K:"

                pathName = sDosDev + sPrefix;

                return  0;                                                           //STATUS_SUCCESS
            }

            pathName = null;

            return STATUS_OBJECT_PATH_SYNTAX_BAD;
        }

        /// <summary>
        /// Passes straight through to MoveFileW, so the int result is nonzero on success.
        /// </summary>
        public static int MoveFile(string existingFileName, string newFileName)
        {
            return MoveFileW(existingFileName, newFileName);
        }

        /// <summary>
        /// Returns 1 with the folder path for a CSIDL id, or 0 with path null when SHGetFolderPath
        /// reports a nonzero HRESULT.
        /// </summary>
        public static int GetFolderPath(int csidl, out string path)
        {
            byte[] buffer = new byte[520];

            // On success the call returns 0, and the 520-byte buffer is cut at the first NUL.
            uint result = SHGetFolderPath(NULL, csidl, NULL, 0, buffer);
            if (result == 0)
            {
                path = Encoding.Unicode.GetString(buffer);
                path = path.Substring(0, path.IndexOf('\0'));

                return 1;
            }

            path = null;

            return 0;
        }

        /// <summary>
        /// Native counted string: Length and MaximumLength are byte counts, not character counts,
        /// and Buffer need not be NUL-terminated.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
            private struct UNICODE_STRING
            {
                [MarshalAs(UnmanagedType.U2)]
                public UInt16 Length;                                               // just bytes count
                [MarshalAs(UnmanagedType.U2)]
                public UInt16 MaximumLength;
                public IntPtr Buffer;
            }

            /// <summary>
            /// Native OBJECT_ATTRIBUTES layout: Length is expected to hold the struct's own size,
            /// and ObjectName points to a UNICODE_STRING.
            /// </summary>
            private struct OBJECT_ATTRIBUTES
            {
                public int       Length;
                public IntPtr    RootDirectory;
                public IntPtr    ObjectName;
                public uint      Attributes;
                public IntPtr    SecurityDescriptor;
                public IntPtr    SecurityQualityOfService;
            }

        /// <summary>
        /// GetFileAttributes returns all ones on failure, and bit 0x10 marks a directory.
        /// </summary>
        private const uint INVALID_FILE_ATTRIBUTES       = 0xFFFFFFFF;              // WINBASE.H 6.0A
        private const uint FILE_ATTRIBUTE_DIRECTORY      = 0x00000010;
        private const uint STATUS_SUCCESS                = 0x00000000;
        private const uint STATUS_OBJECT_PATH_SYNTAX_BAD = 0xC000003B;

        /// <summary>
        /// The Unicode charset marshals the string fields as UTF-16 pointers. ShellExecuteEx
        /// requires cbSize to equal the marshaled size, such as Marshal.SizeOf of this struct,
        /// before the call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct SHELLEXECUTEINFO 
        {
            public int      cbSize;
            public UInt32   fMask;
            public IntPtr   hwnd;
            // null-terminated string that specifies the action to be performed.
            [MarshalAs(UnmanagedType.LPWStr)]
            public string lpVerb;
            // null-terminated string that specifies the file or object on which to execute the specified verb.
            [MarshalAs(UnmanagedType.LPWStr)]
            public string lpFile;
            // null-terminated string that contains the application parameters.
            [MarshalAs(UnmanagedType.LPWStr)]
            public string lpParameters;
            // null-terminated string that specifies the name of the working directory.                   
            [MarshalAs(UnmanagedType.LPWStr)]
            public string lpDirectory;
            /// <summary>
            /// Holds an SW_ show command, such as SW_SHOWNORMAL, for the launched window.
            /// </summary>
            public int      nShow;
            //  If SEE_MASK_NOCLOSEPROCESS is specified, hInstApp is less than or equal to 32 for errors and greater than 32 if the function succeeds.
            public IntPtr   hInstApp;

            // Item identifier list, used with SEE_MASK_IDLIST or SEE_MASK_INVOKEIDLIST
            public IntPtr    lpIDList;

                //null-terminated string that specifies the name of a file class.
                [MarshalAs(UnmanagedType.LPWStr)]
                public string lpClass;
                //key to the file class used with the SEE_MASK_CLASSKEY flag.
                public IntPtr hkeyClass;

            public UInt32   dwHotKey;
            //  Handle to the monitor, used with SEE_MASK_HMONITOR
            public IntPtr   hMonitor;
            //  Handle to the newly started application if SEE_MASK_NOCLOSEPROCESS is set.
            public IntPtr   hProcess;
        }
    }
}
