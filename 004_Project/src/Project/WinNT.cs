/*
 * Wraps native ntdll and kernel32 calls for file and path work on NT object-manager paths. Each
 * public helper that touches the file system builds a UNICODE_STRING with RtlInitUnicodeString and
 * points an OBJECT_ATTRIBUTES at it through InitializeObjectAttributes. It then hands that to an
 * Nt* routine and returns the raw NTSTATUS as a UInt32, where 0 means success.
 * DosPathNameToNtPathName and GetDevicePathName turn drive-letter, DosDevices, volume-GUID and UNC
 * forms into the \??\ or \Device\ form; the second uses QueryDosDevice and, for volume paths,
 * PathNameFromVolume. Other helpers split file names and extensions, read the current process
 * image name, and rename or delete files.
 */
using System;
using System.Text;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Project
{
    partial class WinNT
    {
        //
        // A few predefined structure layouts
        //
        public struct UNICODE_STRING
        {
            /// <summary>
            /// Length and MaximumLength count bytes, not characters, and Length excludes the
            /// terminating null. QueryProcessPathNameA01 halves Length to get a character count,
            /// and MoveFile sets MaximumLength to Length plus 2.
            /// </summary>
            public UInt16 Length;
            public UInt16 MaximumLength;
            public IntPtr Buffer;
        }
        public struct OBJECT_ATTRIBUTES
        {
            /// <summary>
            /// Length must hold the struct's own size, which InitializeObjectAttributes fills in.
            /// ObjectName holds the address of a UNICODE_STRING rather than the string itself.
            /// </summary>
            public Int32 Length;
            public IntPtr RootDirectory;
            public IntPtr ObjectName;
            public UInt32 Attributes;
            public IntPtr SecurityDescriptor;
            public IntPtr SecurityQualityOfService;
        }
        public struct PROCESS_IMAGE_FILENAME
        {
            /// <summary>
            /// Same leading layout as UNICODE_STRING, with FileName standing for the first
            /// character after that header.
            /// </summary>
            public UInt16 Length;
            public UInt16 MaximumLength;
            public IntPtr Buffer;
            public Char FileName;
        }
        public struct IO_STATUS_BLOCK
        {
            /// <summary>
            /// Written by NtOpenFile and NtSetInformationFile. The methods here read the returned
            /// NTSTATUS rather than this block.
            /// </summary>
            public UInt32 status;
            public IntPtr information;
        }
        public struct FILE_RENAME_INFORMATION
        {
            /// <summary>
            /// FileName is only the first character of a name of any length, so MoveFile computes
            /// the name's offset by hand instead of using this struct's size. That offset is 20 on
            /// 64-bit, where padding puts RootDirectory at 8, and 12 on 32-bit.
            /// </summary>
            public Boolean ReplaceIfExists;
            public IntPtr RootDirectory;
            public UInt32 FileNameLength;
            public Char FileName; //--- any length
        }

        public const UInt32 OBJ_CASE_INSENSITIVE = 0x00000040;

        //
        // status values
        //
        private const UInt32 STATUS_SUCCESS = 0;
        /// <summary>
        /// NTSTATUS error codes have their top bits set, so any nonzero return from the methods
        /// below is a failure code to hand back to the caller unchanged.
        /// </summary>
        private const UInt32 STATUS_OBJECT_PATH_SYNTAX_BAD = 0xC000003B;
        private const UInt32 STATUS_OBJECT_NAME_NOT_FOUND = 0xC0000034; // aka ERROR_FILE_NOT_FOUND

        //
        // desired access values
        //
        private const UInt32 FILE_SHARE_READ = 0x00000001;
        private const UInt32 FILE_SHARE_WRITE = 0x00000002;
        private const UInt32 FILE_SHARE_DELETE = 0x00000004;

        /// <summary>
        /// Of these access and share values, MoveFile opens with SYNCHRONIZE | DELETE and passes
        /// all three share bits as the literal 7.
        /// </summary>
        private const UInt32 FILE_READ_DATA = 0x00000001;    // (File/Pipe)
        private const UInt32 FILE_WRITE_DATA = 0x00000002;    // (File/Pipe)
        private const UInt32 FILE_WRITE_ATTRIBUTES = 0x00000100;
        private const UInt32 FILE_WRITE_EA = 0x00000010;    // file
        private const UInt32 FILE_READ_ATTRIBUTES = 0x00000080;
        private const UInt32 DELETE = 0x00010000;
        private const UInt32 SYNCHRONIZE = 0x00100000;

        //
        // create options values
        //
        private const UInt32 FILE_SYNCHRONOUS_IO_NONALERT = 0x00000020;
        private const UInt32 FILE_NON_DIRECTORY_FILE = 0x00000040;
        private const UInt32 FILE_RANDOM_ACCESS = 0x00000800;
        private const UInt32 FILE_SEQUENTIAL_ONLY = 0x00000004;
        private const UInt32 FILE_NO_INTERMEDIATE_BUFFERING = 0x00000008;

        /// <summary>
        /// Fills DestinationString with a pointer to the marshaled text, plus byte lengths taken
        /// from it.
        /// </summary>
        [DllImport("ntdll.dll")]
        public static extern void RtlInitUnicodeString(
            out UNICODE_STRING DestinationString,
            [MarshalAs(UnmanagedType.LPWStr)] String SourceString);

        /// <summary>
        /// The 48-byte buffer receives the basic information record: four 8-byte timestamps, then
        /// the attribute flags at offset 32.
        /// </summary>
        [DllImport("ntdll.dll")]
        private static extern UInt32 NtQueryAttributesFile(
            ref OBJECT_ATTRIBUTES ObjectAttributes,
            [MarshalAs(UnmanagedType.LPArray, SizeConst = 48)] Byte[] FileInformation);

        /// <summary>
        /// The 56-byte buffer receives the network-open record: four timestamps, the allocation
        /// size at 32, and the end-of-file size at 40.
        /// </summary>
        [DllImport("ntdll.dll")]
        private static extern UInt32 NtQueryFullAttributesFile(
            ref OBJECT_ATTRIBUTES ObjectAttributes,
            [MarshalAs(UnmanagedType.LPArray, SizeConst = 56)] Byte[] FileInformation);

        /// <summary>
        /// The three overloads differ only in how the output buffer is marshaled.
        /// QueryProcessPathNameA01 uses the Byte[] form.
        /// </summary>
        [DllImport("ntdll.dll")]
        private static extern UInt32 NtQueryInformationProcess(
            IntPtr ProcessHandle,
            UInt32 ProcessInformationClass,
            IntPtr ProcessInformation,
            UInt32 ProcessInformationLength,
            ref UInt32 ReturnLength);
        [DllImport("ntdll.dll")]
        private static extern UInt32 NtQueryInformationProcess(
            IntPtr ProcessHandle,
            UInt32 ProcessInformationClass,
            [MarshalAs(UnmanagedType.LPWStr)]
            String ProcessInformation,
            UInt32 ProcessInformationLength,
            ref UInt32 ReturnLength);
        [DllImport("ntdll.dll")]
        private static extern UInt32 NtQueryInformationProcess(
            IntPtr ProcessHandle,
            UInt32 ProcessInformationClass,
            [MarshalAs(UnmanagedType.LPArray, SizeConst = 56)]
            Byte[] ProcessInformation,
            UInt32 ProcessInformationLength,
            ref UInt32 ReturnLength);

        [DllImport("ntdll.dll")]
        private static extern UInt32 NtOpenFile(
            out IntPtr FileHandle,
            UInt32 DesiredAccess,
            ref OBJECT_ATTRIBUTES ObjectAttributes,
            out IO_STATUS_BLOCK IoStatusBlock,
            UInt32 ShareAccess,
            UInt32 OpenOptions
        );

        /// <summary>
        /// The caller must lay out FileInformation in the shape that FileInformationClass selects,
        /// and Length gives its size in bytes.
        /// </summary>
        [DllImport("ntdll.dll")]
        private static extern UInt32 NtSetInformationFile(
            IntPtr FileHandle,
            out IO_STATUS_BLOCK IoStatusBlock,
            [MarshalAs(UnmanagedType.LPArray, SizeConst = 56)] Byte[] FileInformation,
            UInt32 Length,
            UInt32 FileInformationClass
        );
        [DllImport("ntdll.dll")]
        private static extern UInt32 NtQueryInformationFile(
            IntPtr FileHandle,
            out IO_STATUS_BLOCK IoStatusBlock,
            [MarshalAs(UnmanagedType.LPArray, SizeConst = 56)] Byte[] FileInformation,
            UInt32 Length,
            UInt32 FileInformationClass
        );

        /// <summary>
        /// Copies Length bytes from Source to Destination; MoveFile uses it to place the new name
        /// after the rename header.
        /// </summary>
        [DllImport("ntdll.dll")]
        private static extern void RtlMoveMemory(
            IntPtr Destination,
            IntPtr Source,
            Int32 Length
        );

        [DllImport("ntdll.dll", CharSet = CharSet.Unicode)]
        private static extern UInt32 NtDeleteFile(
            ref OBJECT_ATTRIBUTES ObjectAttributes
        );

        [DllImport("ntdll.dll")]
        private static extern UInt32 NtClose(
            IntPtr Handle
        );

        /// <summary>
        /// The volume enumeration and mount-point calls below take and return UTF-16 text in raw
        /// byte buffers. Their buffer lengths are counted in characters, which is half the byte
        /// size.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern Int32 GetVolumePathNamesForVolumeName(
            String lpszVolumeName,
            [MarshalAs(UnmanagedType.LPArray, SizeConst=1024)] 
            Byte[] lpszVolumeNamePaths,
            UInt32 cchBuferLength,
            ref UInt32 lpcchReturnLength
        );
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr FindFirstVolume(Byte[] lpszVolumeName, UInt32 cchBufferLength);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern Int32 FindNextVolume(IntPtr hFindVolume, Byte[] lpszVolumeName, UInt32 cchBufferLength);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern Int32 FindVolumeClose(IntPtr hFindVolume);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern Int32 GetVolumePathName(
            String lpszFileName,
            [MarshalAs(UnmanagedType.LPArray, SizeConst=8)] 
            Byte[] lpszVolumePathName,
            UInt32 cchBufferLength
        );
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern Int32 GetVolumeNameForVolumeMountPoint(
            String lpszVolumeMountPoint,
            [MarshalAs(UnmanagedType.LPArray, SizeConst=256)] 
            Byte[] lpszVolumeName,
            UInt32 cchBufferLength
        );
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern UInt32 GetLogicalDrives();
        /// <summary>
        /// QueryDosDevice returns how many characters it stored, including the list's terminators,
        /// or 0 on failure. GetDevicePathName relies on that count.
        /// </summary>
        [DllImport("kernel32.dll", CharSet=CharSet.Unicode, SetLastError=true)]
        private static extern UInt32 GetLogicalDriveStrings(
            UInt32 nBufferLength,
            [MarshalAs(UnmanagedType.LPArray, SizeConst=256)] Byte[] lpBuffer
        );
        [DllImport("kernel32.dll", CharSet=CharSet.Unicode, SetLastError=true)]
        private static extern UInt32 QueryDosDevice(
            String lpDeviceName,
            [MarshalAs(UnmanagedType.LPArray, SizeConst=256)] Byte[] lpTargetPath,
            UInt32 ucchMax
        );


        /// <summary>
        /// Passed wherever the native layouts want an empty handle or pointer.
        /// </summary>
        private static IntPtr NULL = IntPtr.Zero;

        //
        // A couple test functions, not used
        //
        private static  void Test3()
        {
            // Reads the logical drive strings into a 128-byte buffer. It then decodes the first
            // 100 bytes, which is 50 characters with the embedded nulls left in.
            UInt32 bufferSize = 128;
            Byte[] buffer = new Byte[bufferSize];

            bufferSize = GetLogicalDriveStrings( bufferSize, buffer );

            String systemRoot = System.Text.Encoding.Unicode.GetString( buffer, 0, 100 );
        }
        private static void Test2()
        {
            // Asks for the volume GUID path mounted at D:\. It decodes the first 100 bytes, trims
            // the trailing nulls and prints the result.
            UInt32 bufferSize = 128;
            Byte[] buffer = new Byte[bufferSize];

            String volumeName;
            String mountPoint = "D:\\";
            Int32 status = GetVolumeNameForVolumeMountPoint( mountPoint, buffer, bufferSize );

            volumeName = System.Text.Encoding.Unicode.GetString( buffer, 0, 100 );
            volumeName = volumeName.Trim('\0');

            Debug.Print("volumeName: " + volumeName);
        }

        private static void Test1()
        {
            // Walks every volume with FindFirstVolume and FindNextVolume and prints each volume's
            // mount paths. It then tries GetVolumePathName on two device-style paths.
            UInt32 bufferSize = 4096;
            UInt32 pathSize = 0;
            Byte[] buffer = new Byte[bufferSize];

            String volumeName;

            // The first volume's name arrives in buffer; the loop reuses buffer both for mount
            // paths and for the next volume's name.
            IntPtr volumeHandle = FindFirstVolume( buffer, bufferSize );

            volumeName = System.Text.Encoding.Unicode.GetString(buffer, 0, 100);
            Debug.Print("volumeName: " + volumeName);
            Debug.Print("");

            Int32 retVal;
            String driveName;
            do
            {
                System.Array.Clear(buffer, 0, buffer.Length);

                // The buffer is cleared before each call, so a shorter result does not leave stale
                // characters from the previous volume.
                retVal = GetVolumePathNamesForVolumeName(volumeName, buffer, bufferSize, ref pathSize );

                driveName = System.Text.Encoding.Unicode.GetString(buffer);
                Debug.Print( " driveName: " + driveName );
                Debug.Print( "" );
                Debug.Print( "" );

                // A zero return ends the loop, and volumeName is only replaced when another volume
                // was found.
                retVal = FindNextVolume(volumeHandle, buffer, bufferSize );
                if( retVal != 0 )
                {
                    volumeName = System.Text.Encoding.Unicode.GetString(buffer);
                    Debug.Print("volumeName: " + volumeName);
                    Debug.Print("");
                }
            }
            while( retVal != 0 );

            // The enumeration handle from FindFirstVolume must be closed once the loop has ended.
            retVal = FindVolumeClose( volumeHandle );

            String devicePath = "\\Device\\HardDiskVolume3";

            // With a 6-character buffer, only the first 4 bytes (two characters, such as a drive
            // letter and colon) are decoded below.
            retVal = GetVolumePathName( devicePath, buffer, 6 );
            Debug.Print( "devicePath: " + devicePath );
            driveName = System.Text.Encoding.Unicode.GetString(buffer, 0, 4);
            Debug.Print( " driveName: " + driveName );
            Debug.Print( "" );

            devicePath = "\\DosDevices\\D:";

            retVal = GetVolumePathName( devicePath, buffer, 6 );
            Debug.Print( "devicePath: " + devicePath );
            driveName = System.Text.Encoding.Unicode.GetString(buffer, 0, 4);
            Debug.Print( " driveName: " + driveName );
            Debug.Print( "" );


            devicePath = "\\\\?\\Volume{9cb73c2f-089c-11e1-80be-b8ac6fe12be4}\\";
        }


        /// <summary>
        /// Returns the NTSTATUS from NtQueryAttributesFile. On success, attributes holds the file
        /// attribute flags; on any failure it stays 0.
        /// </summary>
        public static UInt32 QueryAttributes( String ntPathName, out UInt32 attributes )
        {
            OBJECT_ATTRIBUTES ObjectAttributes;
            UNICODE_STRING filePath;
            RtlInitUnicodeString(out filePath, ntPathName );
            // Attribute flags 0 and no root directory mean ntPathName must be a full NT path, for
            // example from DosPathNameToNtPathName.
            InitializeObjectAttributes(
                out ObjectAttributes,
                ref filePath,
                0,
                NULL,
                NULL
            );

            UInt32 status;
            Byte[] buffer = new Byte[48];
            attributes = 0;

            status = NtQueryAttributesFile(ref ObjectAttributes, buffer);
            if (status == STATUS_SUCCESS)
            {
                // Offset 32 skips the four 8-byte timestamps that precede the attribute flags in
                // the returned record.
                UInt32 attrs = BitConverter.ToUInt32(buffer, 32);
                attributes = attrs;
            }

            return status;
        }
        /// <summary>
        /// Same pattern as QueryAttributes, but the fuller query also reports sizes; fileSize stays
        /// 0 on failure.
        /// </summary>
        public static UInt32 QueryFileSize(String ntPathName, out Int64 fileSize)
        {
            OBJECT_ATTRIBUTES ObjectAttributes;
            UNICODE_STRING filePath;
            RtlInitUnicodeString(out filePath, ntPathName );
            InitializeObjectAttributes(
                out ObjectAttributes,
                ref filePath,
                0,
                NULL,
                NULL
            );
            UInt32 status;
            Byte[] buffer = new Byte[56];
            fileSize = 0;

            status = NtQueryFullAttributesFile(ref ObjectAttributes, buffer);
            if (status == STATUS_SUCCESS)
            {
                // Offset 40 skips four timestamps (32 bytes) and the 8-byte allocation size,
                // landing on the end-of-file size.
                Int64 sizeOfFile = BitConverter.ToInt64(buffer, 40);
                fileSize = sizeOfFile;
            }

            return status;
        }
        /// <summary>
        /// Reports existence only through the status: 0 means the object was found. A missing name
        /// or path comes back as the native error code, which the caller must compare against
        /// success.
        /// </summary>
        public static UInt32 Exists(String ntPathName)
        {
            OBJECT_ATTRIBUTES objAttrs;
            UNICODE_STRING filePath;
            RtlInitUnicodeString(out filePath, ntPathName );
            InitializeObjectAttributes(
                out objAttrs,
                ref filePath,
                0,
                NULL,
                NULL
            );
            Byte[] buffer = new Byte[48];

            UInt32 status = NtQueryAttributesFile(ref objAttrs, buffer);

            return status;
        }

        /// <summary>
        /// Tries each recognised prefix in turn and returns on the first match. Order matters:
        /// "\\?\UNC\..." and "\\?\c:" both also start with two backslashes, so they must be tested
        /// before the plain "\\server" case. Input shorter than 2 characters, or with no matching
        /// form, yields null and the syntax-bad status.
        /// </summary>
        public static UInt32 DosPathNameToNtPathName(
            String dosPath,
            out String ntPathName
        )
        {
            UInt32 len;
            String s;
            Boolean result;

            len = (UInt32)dosPath.Length;

            result = len >= 2;
            if( result == false )
            {
                ntPathName = null;
                return STATUS_OBJECT_PATH_SYNTAX_BAD;
            }

            // "c:..."      --> "\??\c:..."
            result = dosPath[1] == ':';
            // Example: "c:" becomes "\??\c:", which is 6 characters long, so it gets a trailing
            // backslash to name the root: "\??\c:\". "c:\x" becomes "\??\c:\x" unchanged.
            if( result == true )
            {
                ntPathName = "\\??\\" + dosPath;
                result = ntPathName.Length == 6;
                if( result == true ) ntPathName += "\\";
                return STATUS_SUCCESS;
            }

            // "\Device\XXXX"       --> To use path "\Device\XXXX\", unchanged
            result = len > 8;
            if( result == true )
            {
                s = dosPath.Substring( 0, 8 );
                result = s == "\\Device\\";
                if( result == true )
                {
                    ntPathName = dosPath;
                    // Length 23 matches a bare "\Device\HarddiskVolumeN" name, which then gets a
                    // trailing backslash; longer device paths pass through untouched.
                    result = ntPathName.Length == 23;
                    if( result == true ) ntPathName += "\\";
                    return STATUS_SUCCESS;
                }
            }

            // "\\DosDevices\\XXXX"
            result = len > 12;
            if( result == true )
            {
                s = dosPath.Substring(0, 12);
                result = s == "\\DosDevices\\";
                if( result == true )
                {
                    ntPathName = dosPath;
                    // Length 14 is a bare "\DosDevices\X:", which becomes its root by appending a
                    // backslash.
                    result = ntPathName.Length == 14;
                    if( result == true ) ntPathName += "\\";
                    return STATUS_SUCCESS;
                }
            }

            // "\\?\Volume{GUID}\Name"  --> "\??\Volume{GUID}\Name", trailing backslash added to a bare volume
            result = len > 10;
            if( result == true )
            {
                // Checks characters 4 to 9, so both "\\?\Volume{...}" and "\??\Volume{...}" match.
                // Either way the first three characters are replaced by "\??".
                s = dosPath.Substring(4, 6);
                result = s == "Volume";
                if( result == true )
                {
                    ntPathName = dosPath.Substring(3);
                    ntPathName = "\\??" + ntPathName;
                    // 48 is "\??\" (4) plus "Volume" (6) plus a 38-character braced GUID. A bare
                    // volume of exactly that length therefore gets the trailing backslash that
                    // makes it the volume root.
                    result = ntPathName.Length == 48;
                    if( result == true ) ntPathName += "\\";
                    return STATUS_SUCCESS;
                }
            }

            // "\\?\c:"     --> "\??\c:\"
            result = len > 5;
            if( result == true )
            {
                // "\\?\c:" has its colon at index 5. Dropping the first 4 characters and adding
                // "\??\" gives "\??\c:", which again is length 6 and gets the root backslash.
                result = dosPath[5] == ':';
                if( result == true )
                {
                    ntPathName = dosPath.Substring(4);
                    ntPathName = "\\??\\" + ntPathName;
                    result = ntPathName.Length == 6;
                    if( result == true ) ntPathName += "\\";
                    return STATUS_SUCCESS;
                }
            }

            // "\\?\UNC\server\share"	--> "\??\UNC\server\share"
            result = len > 8;
            if( result == true )
            {
                // For "\\?\UNC\srv\share", characters 3 to 7 are "\UNC\". Keeping from index 3 and
                // adding "\??" gives "\??\UNC\srv\share".
                s = dosPath.Substring(3, 5);
                result = s == "\\UNC\\";
                if( result == true )
                {
                    ntPathName = dosPath.Substring(3);
                    ntPathName = "\\??" + ntPathName;
                    return STATUS_SUCCESS;
                }
            }

            // "\\server\share"         --> "\??\UNC\server\share"
            result = len > 6;
            if( result == true )
            {
                // "\\srv\share" loses one leading backslash and gains "\??\UNC", giving
                // "\??\UNC\srv\share".
                s = dosPath.Substring(0, 2);
                result = s == "\\\\";
                if( result == true )
                {
                    ntPathName = dosPath.Substring(1);
                    ntPathName = "\\??\\UNC" + ntPathName;
                    return STATUS_SUCCESS;
                }
            }

            // Reached for relative paths and anything else without a drive colon or a recognised
            // prefix.
            ntPathName = null;
            return STATUS_OBJECT_PATH_SYNTAX_BAD;
        }

        /// <summary>
        /// Produces a "\Device\..." path by reducing the input to "X:\rest" and asking
        /// QueryDosDevice what X: maps to. For example, "C:\dir\f" becomes the C: device name plus
        /// "\dir\f". Paths already starting with "\Device\" are returned as-is.
        /// </summary>
        public static UInt32 GetDevicePathName(
            String path,
            out String devicePath
        )
        {
            String s, driveLetter, s2;
            UInt32 status;

            Int32 lenPath = path.Length;

            Boolean result = lenPath >= 2;
            if( result == false )
            {
                devicePath = null;
                return STATUS_OBJECT_PATH_SYNTAX_BAD;
            }

            // The prefix tests below use the original length, and each one rewrites path so that
            // it starts with a drive letter and colon.
            result = path[1] == ':';
            if( result == false )
            {
                result = lenPath > 8 && path.Substring( 0, 8 ) == "\\Device\\";
                if( result == true )
                {
                    devicePath = path;
                    return STATUS_SUCCESS;
                }

                // "\DosDevices\C:\x" is cut down to "C:\x".
                if( lenPath > 12 && path.Substring( 0, 12 ) == "\\DosDevices\\" )
                {
                    //
                    // Handle the " \DosDevices\" case
                    //
                    path = path.Substring( 12 );
                }
                else if( lenPath > 10 && path.Substring( 4, 6 ) == "Volume" )
                {
                    //
                    // Handle the " \??\Volume{GUID} " case
                    //
                    path = path.Substring( 3 );
                    // Cutting 3 characters leaves "\Volume{GUID}\rest", which PathNameFromVolume
                    // turns into "C:\rest" or similar. Any failure there becomes a syntax-bad
                    // status.
                    status = PathNameFromVolume( path, out path );
                    if( status != STATUS_SUCCESS )
                    {
                        devicePath = null;
                        return STATUS_OBJECT_PATH_SYNTAX_BAD;
                    }
                }
                else if( lenPath > 6 && path[5] == ':' )
                {
                    //
                    // Handle the " \??\" case
                    //
                    path = path.Substring( 4 );
                }
            }

            // Get the drive letter
            driveLetter  = path.Substring(0, 2);

            // Catches every input that no rewrite above reduced to a drive form, including
            // unmatched prefixes and UNC paths.
            result = driveLetter[1] == ':';
            if (result == false)
            {
                devicePath = null;
                return STATUS_OBJECT_PATH_SYNTAX_BAD;
            }

            // Eat the separator
            s2 = string.Empty;
            // Skips "X:\" so s2 holds only the remainder. For "C:" or "C:\", s2 stays empty and
            // the result ends in a single backslash.
            result = path.Length > 3;
            if( result == true ) s2 = path.Substring( 3 );

            // Get the DosDevice name
            lenPath = 64;
            Byte[] deviceName = new Byte[lenPath];
            // 64 bytes allows 32 characters, so a device name longer than 30 characters cannot fit
            // with its two terminators, and the call returns 0.
            lenPath = (Int32)QueryDosDevice( driveLetter, deviceName, (UInt32)(deviceName.Length / 2) );
            if( lenPath == 0 )
            {
                devicePath = null;
                return STATUS_OBJECT_PATH_SYNTAX_BAD;
            }

            // Example: a 23-character device name comes back as a count of 25. Subtracting 2 gives
            // 23 characters, and doubling gives the 46 bytes to decode.
            lenPath -= 2;  // minus the two terminating NULLs
            lenPath *= 2;  // 16bit chars
            s = System.Text.Encoding.Unicode.GetString(deviceName, 0, lenPath);

            devicePath = s + "\\" + s2;

            return STATUS_SUCCESS;
        }

        private static UInt32 PathNameFromVolume(
            String volumePathName,
            out String pathName
        )
        {
            // The input looks like "\Volume{GUID}\rest". Its first 45 characters (a backslash,
            // "Volume" and a 38-character GUID) form the volume name, which gets the "\\?" prefix
            // and a trailing backslash. The remainder, such as "\rest", is kept as folderPath.
            String volumeName = "\\\\?" + volumePathName.Substring(0, 45) + "\\";
            String folderPath = volumePathName.Substring(45);

            UInt32 lenVal = (UInt32)10;
            Byte[] buffer = new Byte[lenVal];
            UInt32 lenNeeded = 0;

            // The size is in characters: 10 bytes hold "C:\" and the two terminators of the list.
            // A volume reached only through a longer mount point does not fit, and the call returns 0.
            Int32 retVal = GetVolumePathNamesForVolumeName(volumeName, buffer, lenVal / 2, ref lenNeeded);
            // A zero first byte means the volume has no mount path at all, so there is no drive
            // letter to build on.
            if (retVal == 0 || buffer[0] == 0) {
                pathName = null;
                return STATUS_OBJECT_PATH_SYNTAX_BAD;
            }
            // The first 4 bytes are the drive letter and colon. Joined with folderPath,
            // "\Volume{...}\a\b" becomes for example "C:\a\b".
            String driveLetter = System.Text.Encoding.Unicode.GetString(buffer, 0, 4);
            pathName = driveLetter + folderPath;

            return STATUS_SUCCESS;
        }

        /// <summary>
        /// Reads the current process's image name in two passes: first to learn the required size,
        /// then to fetch the name into a buffer of that size. Returns the status of the second
        /// call; exePathName stays null unless it succeeds.
        /// </summary>
        private static unsafe UInt32 QueryProcessPathNameA01(out String exePathName)
        {
            exePathName = null;

            // -1 is the pseudo-handle for the calling process, so nothing has to be opened or
            // closed.
            IntPtr      processHandle = (IntPtr)(-1);     // Current Process
            UInt32      processInfoClass;
            UInt32      processInfoLength = 8;
            Byte[]      processInfo = new Byte[processInfoLength];
            
            UInt32 status;

            // Get the process' filename length and buffer size
            processInfoClass = 27;      // https://msdn.microsoft.com/en-us/library/windows/hardware/ff565437.aspx
            // The 8-byte buffer is expected to be too small. This call's status is not checked; it
            // is made so that processInfoLength is updated to the size actually needed.
            status = NtQueryInformationProcess(
                processHandle,
                processInfoClass,
                processInfo,        // UNICODE_STRING
                processInfoLength,
                ref processInfoLength
                );

            // Get the process' filename
            processInfo = new Byte[processInfoLength];
            // The returned block starts with a UNICODE_STRING header, and its Buffer points at the
            // name's characters.
            status = NtQueryInformationProcess(
                processHandle,
                processInfoClass,
                processInfo,
                processInfoLength,
                ref processInfoLength
                );
            if( status == 0 )
            {
                fixed( Byte * pProcInfo = processInfo )
                {
                    // The array is pinned so that the header can be read in place through a
                    // pointer.
                    UNICODE_STRING * ustr = (UNICODE_STRING *)(pProcInfo);
                    Char *buffer = (Char *)ustr->Buffer.ToPointer();
                    // Length is in bytes, so it is halved to get the character count for the
                    // String constructor.
                    Int32 sz = (Int32)ustr->Length;
                    sz /= 2;
                    exePathName = new String(buffer, 0, sz );
                }
            }

            return status;
        }

        /// <summary>
        /// On success, drops everything from the last backslash on, leaving the folder that holds
        /// the executable. A name without any backslash is returned whole, and on failure exePath
        /// is whatever QueryProcessPathName set.
        /// </summary>
        public static UInt32 QueryProcessPath(out String exePath)
        {
            exePath = null;

            UInt32 status = QueryProcessPathName(out exePath);

            if( status == 0 )
            {
                // Only the last backslash counts, so "\Device\X\app\a.exe" becomes
                // "\Device\X\app".
                int i = exePath.LastIndexOf('\\');
                if (i != -1)
                {
                    exePath = exePath.Substring(0, i);
                }
            }
            return status;
        }

        // Warning, this function assumes separators are well formed here
        public static UInt32 GetFileName(String path, out String fileName)
        {
            // Null or empty input yields null and the name-not-found status.
            Int32 i;

            if( path == null || path.Length == 0 )
            {
                fileName = null;
                return STATUS_OBJECT_NAME_NOT_FOUND;
            }

            // With no backslash, the whole string is taken as the name. A trailing backslash
            // yields an empty name, not an error.
            i = path.LastIndexOf('\\');
            if( i == -1 )
            {
                fileName = path;
            }
            else
            {
                // Steps past the separator itself: "C:\dir\a.txt" gives "a.txt".
                i += 1;
                fileName = path.Substring(i);
            }

            return STATUS_SUCCESS;
        }

        // Warning, this function assumes separators are well formed here
        public static UInt32 GetExtension(String path, out String extension)
        {
            // Searches only the file-name part, so dots in folder names are ignored. Returns null
            // with name-not-found when there is no dot.
            String fileName;
            UInt32 status;
            Int32 i;

            extension = null;

            if( path == null ) return STATUS_OBJECT_NAME_NOT_FOUND;
            if( path.Length == 0 ) return STATUS_OBJECT_NAME_NOT_FOUND;

            status = GetFileName( path, out fileName );
            if( status != STATUS_SUCCESS ) return STATUS_OBJECT_NAME_NOT_FOUND;

            // Uses the last dot, so "x.tar.gz" gives ".gz".
            i = fileName.LastIndexOf('.');
            if( i == -1 ) return STATUS_OBJECT_NAME_NOT_FOUND;

            // The dot is kept, so "a.txt" gives ".txt", and a name ending in a dot gives just ".".
            extension = fileName.Substring(i);
            return STATUS_SUCCESS;
        }

        //
        // Helper functions
        //
        private unsafe static void InitializeObjectAttributes(
                out OBJECT_ATTRIBUTES InitializedAttributes,
                ref UNICODE_STRING ObjectName,
                UInt32 Attributes,
                IntPtr RootDirectory,
                IntPtr SecurityDescriptor
            )
        {
            // Stores the address of the caller's UNICODE_STRING, so that variable must still hold
            // the string when the native call runs. Length becomes the struct size: 48 bytes on
            // 64-bit and 24 on 32-bit.
            fixed( UNICODE_STRING *pStr = &ObjectName)
            {
                InitializedAttributes.Length = sizeof(OBJECT_ATTRIBUTES);
                InitializedAttributes.RootDirectory = RootDirectory;
                InitializedAttributes.ObjectName = (IntPtr)pStr;
                InitializedAttributes.Attributes = Attributes;
                InitializedAttributes.SecurityDescriptor = SecurityDescriptor;
                InitializedAttributes.SecurityQualityOfService = NULL;
            }
        }

        /// <summary>
        /// Opens the existing file for delete access, builds a rename record naming the new file,
        /// and applies it with NtSetInformationFile. It returns the open status if the open fails,
        /// otherwise the rename status, after closing the handle.
        /// </summary>
        public unsafe static UInt32 MoveFile(
                String existingFileName,
                String newFileName
            )
        {
            UInt32 status;

            OBJECT_ATTRIBUTES objAttrs;
            UNICODE_STRING filePath;
            RtlInitUnicodeString(out filePath, existingFileName);
            InitializeObjectAttributes(
                out objAttrs,
                ref filePath,
                0,
                NULL,
                NULL
            );

            // Renaming through a handle needs DELETE access, and SYNCHRONIZE goes with the
            // synchronous open option below. Sharing all three ways lets the open succeed while
            // others hold the file.
            UInt32 desiredAccess = SYNCHRONIZE | DELETE;
            UInt32 shareAccess = 0x00000007; // FILE_SHARE_READ | FILE_SHARE_WRITE | FILE_SHARE_DELETE;

            // NtOpenFile - https://msdn.microsoft.com/en-us/library/windows/hardware/ff567011.aspx
            IO_STATUS_BLOCK ioStatusBlock;
            IntPtr handle;
            // FILE_NON_DIRECTORY_FILE makes the open fail on a directory, so only files can be
            // renamed here.
            status = NtOpenFile(
                        out handle,
                        desiredAccess,
                        ref objAttrs,
                        out ioStatusBlock,
                        shareAccess,
                        FILE_SYNCHRONOUS_IO_NONALERT | FILE_NON_DIRECTORY_FILE
                        );
            // On failure no handle exists, so there is nothing to close.
            if( status != STATUS_SUCCESS ) return status;


            /*
            typedef struct _FILE_RENAME_INFORMATION {
                BOOLEAN ReplaceIfExists;
                HANDLE RootDirectory;
                ULONG FileNameLength;
                WCHAR FileName[1];
            } FILE_RENAME_INFORMATION, *PFILE_RENAME_INFORMATION;
            */

            // https://msdn.microsoft.com/en-us/library/windows/hardware/ff566424.aspx
            UInt32 size = 0;
            // Size is the offset of FileName inside the rename record. It depends on pointer width
            // because RootDirectory is pointer-sized and aligned.
            if( IntPtr.Size == 8 ) size = (UInt32)20;
            if( IntPtr.Size == 4 ) size = (UInt32)12;


            // The new name's string is pinned so that its characters can be copied by address.
            // filePath is reused for it only after NtOpenFile has already consumed the old name.
            GCHandle nameHandle = GCHandle.Alloc(newFileName, GCHandleType.Pinned);
            filePath.Buffer = nameHandle.AddrOfPinnedObject();
            filePath.Length = (UInt16)(newFileName.Length * 2);
            filePath.MaximumLength = (UInt16)(filePath.Length + 2);

            // NtSetInformationFile - https://msdn.microsoft.com/en-us/library/windows/hardware/ff566424.aspx
            FILE_RENAME_INFORMATION * pInfo;
            IntPtr pList;
            UInt32 nList;
            // The record size is the name offset plus the name and its null, rounded down to a
            // multiple of 8 and then raised by 8. Example on 64-bit with a 10-character name: 20 +
            // 22 = 42, rounded down to 40, plus 8 gives 48.
            nList = (UInt32)(filePath.MaximumLength + (int)size) ;
            nList &= ~(UInt32)0x00000007;
            nList += 8;

            Byte[] list = new Byte[nList];

            // The new array starts zeroed, so ReplaceIfExists is false and RootDirectory is empty;
            // only the name length and the name are filled in.
            fixed (Byte * buffer = list)
            {
                pInfo = (FILE_RENAME_INFORMATION *) buffer;
                pInfo->FileNameLength = filePath.Length;

                pList = (IntPtr) ((Int64)pInfo + size);
                // MaximumLength bytes covers the name plus its terminating null, placed directly
                // after the header.
                RtlMoveMemory(pList, filePath.Buffer, filePath.MaximumLength );
                // The pin is released as soon as the characters have been copied into the record.
                nameHandle.Free();

                // The buffer passed with this class value has the FILE_RENAME_INFORMATION layout
                // built above.
                UInt32 fileInfo = 0x0000000A;
                status = NtSetInformationFile(
                    handle,
                    out ioStatusBlock,
                    list,
                    nList,
                    fileInfo
                    );

                // The close status is not returned; the caller sees only the rename result.
                UInt32 status2 = NtClose( handle );
            }

            // Returns the status of the rename itself.
            return status;
        }

        /// <summary>
        /// Deletes by name with NtDeleteFile, without opening a handle here, and returns its
        /// NTSTATUS. fileName must be a full NT path, since no root directory is given.
        /// </summary>
        public static UInt32 DeleteFile(
                String fileName
            )
        {
            UInt32 status;

            UNICODE_STRING fileNameUS;
            RtlInitUnicodeString(out fileNameUS, fileName);

            OBJECT_ATTRIBUTES objAttrs;
            InitializeObjectAttributes(
                out objAttrs,
                ref fileNameUS,
                0,
                NULL,
                NULL
            );

            // NtDeleteFile - https://msdn.microsoft.com/en-us/library/windows/hardware/ff567065.aspx
            status = NtDeleteFile(ref objAttrs);

            // Returns 0 when the delete succeeded, otherwise the native failure code unchanged.
            return status;
        }
    }
}
