/*
 * Reads the header of a DSF audio file through native ntdll calls and records its format in static
 * fields. GetFileFormat opens the file, reads the first sector, checks the 'DSD ' and 'fmt ' chunk
 * tags and hands the fmt chunk to DecodeFmtSection. When asked, it also reads everything from a
 * file position stored in the header to end of file and passes it to IDTag.DecodeChunkID3. Callers
 * then read the public properties or call IsValid, which only inspect the values the last
 * GetFileFormat call left behind.
 */
using System;
using System.Runtime.InteropServices;

namespace Valvinex
{
    /// <summary>
    /// All parsed values live in static fields, so each GetFileFormat call replaces the previous
    /// results for every caller in the process.
    /// </summary>
    internal static class DSF
    {
        private static IntPtr NULL = IntPtr.Zero;

        /// <summary>
        /// GetBytesPerSector reads this layout from raw bytes, so BytesPerSector sits at byte
        /// offset 20: two 8-byte counts plus the 4-byte SectorsPerAllocationUnit.
        /// </summary>
        public struct FILE_FS_SIZE_INFORMATION
        {
            public Int64 TotalAllocationUnits;
            public Int64 AvailableAllocationUnits;
            public UInt32 SectorsPerAllocationUnit;
            public UInt32 BytesPerSector;
        };

        // The enum FILE_INFORMATION_CLASS for NtQueryInformationFile & NtSetInformationFile
        public enum FILE_INFORMATION_CLASS
        {
            /// <summary>
            /// Passed as the numeric information class: FileFsSizeInformation goes to the volume
            /// query, and FilePositionInformation goes to NtSetInformationFile to move the read
            /// position.
            /// </summary>
            FileFsSizeInformation = 3,
            FilePositionInformation = 14,
            FileEndOfFileInformation = 20
        }

        // The structure used in NtQueryInformationFile
        // Query standard (meta) information about a file
        public struct FILE_STANDARD_INFORMATION
        {
            public Int64 AllocationSize;
            /// <summary>
            /// GetFileSize parses these fields straight from bytes, taking EndOfFile at offset 8
            /// right after the 8-byte AllocationSize.
            /// </summary>
            public Int64 EndOfFile;
            public UInt32 NumberOfLinks;
            public byte DeletePending;
            public byte Directory;
        };

        /// <summary>
        /// These are compared with values read by BitConverter on a little-endian machine, so the
        /// first tag character ends up in the lowest byte of the constant.
        /// </summary>
        private const UInt32 DSDH = 0x20445344u;		// FourCC 'DSD '
        private const UInt32 FMTL = 0x20746D66u;		// FourCC 'fmt '
        private const UInt32 DATA = 0x61746164u;		// FourCC 'data'

        private const UInt32 STATUS_SUCCESS = 0;

        private const Int32 FILE_READ_DATA = 0x0001;		// file & pipe
        private const Int32 FILE_WRITE_DATA = 0x0002;		// file & pipe
        private const Int32 FILE_SHARE_READ = 0x00000001;
        private const Int32 FILE_SHARE_WRITE = 0x00000002;
        private const Int32 CREATE_ALWAYS = 2;
        private const Int32 OPEN_EXISTING = 3;
        private const Int32 FILE_BEGIN = 0;
        private const Int32 FILE_CURRENT = 1;
        private const Int32 FILE_END = 2;

        /// <summary>
        /// SYNCHRONIZE together with FILE_SYNCHRONOUS_IO_NONALERT makes each read finish before the
        /// call returns and keeps a current file position, which NtReadFile uses when ByteOffset is
        /// null.
        /// </summary>
        private const UInt32 SYNCHRONIZE = 0x00100000;
        private const UInt32 FILE_SYNCHRONOUS_IO_NONALERT = 0x00000020;
        private const UInt32 FILE_NON_DIRECTORY_FILE = 0x00000040;
        private const UInt32 FILE_RANDOM_ACCESS = 0x00000800;

        /// <summary>
        /// Filled by DecodeFmtSection and zeroed by ClearTagValues; the offsets in these comments
        /// are measured from the start of the fmt chunk.
        /// </summary>
        private static UInt32 uSamplingFrequency; //Offset 28, 4 bytes
        private static UInt32 uBitDepth; //Offset 32, 4 bytes
        private static UInt32 uChannels; //Offset 24, 4 bytes
        private static UInt32 uEncoding;
        /// <summary>
        /// Stored in 100-nanosecond units, 10,000,000 per second of audio.
        /// </summary>
        private static Int64 uTimeDuration; //Offset 36, 8 bytes

        [DllImport("ntdll.dll", CharSet = CharSet.Unicode)]
        private static extern void RtlInitUnicodeString([Out] out UNICODE_STRING DestinationString, String SourceString);

        [DllImport("ntdll.dll")]
        private static extern UInt32 NtOpenFile([Out] out IntPtr FileHandle, UInt32 DesiredAccess, ref OBJECT_ATTRIBUTES ObjectAttributes,
            [Out] out IO_STATUS_BLOCK IoStatusBlock, 
            UInt32 ShareAccess, 
            UInt32 OpenOptions);

        [DllImport("ntdll.dll")]
        private static extern UInt32 NtReadFile([In] IntPtr FileHandle, [In] IntPtr Event, [In] IntPtr ApcRoutine,
            [In] IntPtr ApcContext, [Out] out IO_STATUS_BLOCK IoStatusBlock, [Out] Byte[] Buffer, UInt32 Length,[In] IntPtr ByteOffset, [In] IntPtr Key);

        [DllImport("ntdll.dll")]
        private static extern UInt32 NtQueryInformationFile([In] IntPtr FileHandle,
            [Out] out IO_STATUS_BLOCK IoStatusBlock, [Out] Byte[] FileInformation,
            UInt32 Length, UInt32 FileInformationClass);

        [DllImport("ntdll.dll")]
        private static extern UInt32 NtQueryVolumeInformationFile([In] IntPtr FileHandle,
            [Out] out IO_STATUS_BLOCK IoStatusBlock, [Out] Byte[] FsInformation,
            UInt32 Length, UInt32 InformationClass);

        [DllImport("ntdll.dll")]
        private static extern UInt32 NtSetInformationFile([In] IntPtr FileHandle, [Out] out IO_STATUS_BLOCK IoStatusBlock,
            [In] ref Int64 FileInformation, UInt32 Length, FILE_INFORMATION_CLASS FileInformationClass);

        [DllImport("ntdll.dll")]
        private static extern UInt32 NtDelayExecution([In] Boolean Alertable, [In] ref Int64 Interval);

        [DllImport("ntdll.dll")]
        private static extern UInt32 NtQuerySystemTime([Out] out Int64 SystemTime);

        [DllImport("ntdll.dll")]
        private static extern UInt32 NtClose([In] IntPtr Handle);

        /// <summary>
        /// Fills the structure the way NtOpenFile expects: Length is set to the structure's size,
        /// and ObjectName holds the address of the caller's UNICODE_STRING. With no RootDirectory,
        /// the name must be a fully qualified NT object path.
        /// </summary>
        private static unsafe void InitializeObjectAttributes([Out] out OBJECT_ATTRIBUTES InitializedAttributes,
            [In] ref UNICODE_STRING ObjectName, [In] UInt32 Attributes, [In] IntPtr RootDirectory,
            [In] IntPtr SecurityDescriptor)
        {
            fixed (UNICODE_STRING* pObjectName = &ObjectName)
            {
                InitializedAttributes.Length = sizeof(OBJECT_ATTRIBUTES);
                InitializedAttributes.RootDirectory = RootDirectory;
                InitializedAttributes.Attributes = Attributes;
                InitializedAttributes.ObjectName = (IntPtr)pObjectName;
                InitializedAttributes.SecurityDescriptor = SecurityDescriptor;
                InitializedAttributes.SecurityQualityOfService = NULL;
            }
        }

        public static UInt32 SamplingFrequency { get { return uSamplingFrequency; } }
        public static UInt32 BitDepth { get { return uBitDepth; } }
        public static UInt32 Channels { get { return uChannels; } }
        public static UInt32 Encoding { get { return uEncoding; } }
        public static Int64 TimeDuration { get { return uTimeDuration; } }

        /// <summary>
        /// Runs each check on its own and returns 0xA0000002 if any fails. Later checks overwrite
        /// errorDescription, so it holds the message of the last failed check, and it is left
        /// untouched on success. Example: a 2-channel, 1-bit file at 44100 Hz has encoding 1 and
        /// fails both the first and the last switch, so the sampling-frequency message is reported.
        /// </summary>
        public static UInt32 IsValid(ref String errorDescription)
        {
            UInt32 ioStatus = STATUS_SUCCESS;

            switch (uEncoding)
            {
                // These are the sample rate divided by 44100; for example, 2822400 / 44100 = 64.
                // Encoding 1024 would need 45158400 Hz, which the frequency switch below does not
                // list.
                case 64: 	// 64cNative (G)
                case 128: 	// 128fNative (H)
                case 256: 	// 256fNative (I)
                case 512: 	// 512fNative (J)
                case 1024: 	// 1024fNative (K)
                    break;
                default: 
                    ioStatus = 0xA0000002;
                    errorDescription = "Only accepts DSD encoding.";
                    break;
            }
            switch (uChannels)
            {
                case 2: break;
                default: 
                    ioStatus = 0xA0000002;
                    errorDescription = "Only accepts 2 channels stereo.";
                    break;
            }
            switch (uBitDepth)
            {
                case 1: break;
                default: 
                    ioStatus = 0xA0000002;
                    errorDescription = "Only accepts 1-bit.";
                    break;
            }

            switch (uSamplingFrequency)
            {
                case 2822400: // 2.8MHz (DSD64)
                case 5644800: // 5.6MHz (DSD128)
                case 11289600: // 11.2MHz (DSD256)
                case 22579200: // 22.5MHz (DSD512)
                    break;
                default: 
                    ioStatus = 0xA0000002;
                    errorDescription = "Only accepts sampling frequency from 2.8MHz to 22.5MHz.";
                    break;
            }

            return (ioStatus);
        }

        /// <summary>
        /// Called first so that a failed open or parse leaves zeros behind rather than values from
        /// the previously read file.
        /// </summary>
        private static void ClearTagValues()
        {
            uSamplingFrequency = 0;
            uBitDepth = 0;
            uChannels = 0;
            uEncoding = 0;
            uTimeDuration = 0;
        }

        /// <summary>
        /// Opens metaFile, validates the DSD and fmt tags and decodes the format into the static
        /// fields. When metaData is true, it also reads the tail block at the header's stored
        /// position. It returns the last NT status it received, and 0xC0000024 if a tag does not
        /// match.
        /// </summary>
        public static UInt32 GetFileFormat(String metaFile, Boolean metaData)
        {
            UInt32 ioStatus = STATUS_SUCCESS;

            ClearTagValues();

            UNICODE_STRING Dsffile;
            RtlInitUnicodeString(out Dsffile, metaFile);

            OBJECT_ATTRIBUTES FileAttributes;
            InitializeObjectAttributes(out FileAttributes, ref Dsffile, 0, IntPtr.Zero, IntPtr.Zero);

            // Read-only access with FILE_SHARE_READ alone: the open fails if another handle
            // already has write access, and nobody can open the file for writing while it is held.
            UInt32 OpenAccess = SYNCHRONIZE | FILE_READ_DATA;
            UInt32 OpenOptions = FILE_RANDOM_ACCESS | FILE_SYNCHRONOUS_IO_NONALERT | FILE_NON_DIRECTORY_FILE;

            IO_STATUS_BLOCK ioStatusBlock;
            IntPtr hInputFile = NULL;

            ioStatus = NtOpenFile(out hInputFile, OpenAccess, ref FileAttributes, out ioStatusBlock,
                FILE_SHARE_READ, OpenOptions);
            if (ioStatus == STATUS_SUCCESS)
            {
                UInt32 bytesPerSector;

                // The returned status is overwritten by the read below. If the volume query fails,
                // bytesPerSector keeps its default of 512.
                ioStatus = GetBytesPerSector(hInputFile, out bytesPerSector);
                UInt32 ioBufferSize = bytesPerSector;
                Byte[] ioBuffer = new Byte[ioBufferSize];

                // With a null ByteOffset the read starts at the current position, which is 0 right
                // after opening. One sector is enough here: the fields used reach byte 80 (fmt at
                // 28 plus 52 bytes).
                ioStatus = NtReadFile(hInputFile, NULL, NULL, NULL, out ioStatusBlock, ioBuffer, ioBufferSize, NULL, NULL);
                if (ioStatus == STATUS_SUCCESS)
                {
                    UInt32 chunk = BitConverter.ToUInt32(ioBuffer, 0);
                    if (chunk != DSDH)
                    {
                        ioStatus = 0xC0000024; //STATUS_OBJECT_TYPE_MISMATCH
                    }
                    else
                    {
                        // The fmt chunk starts at byte 28, directly after the DSD chunk.
                        chunk = BitConverter.ToUInt32(ioBuffer, 28);
                        if (chunk != FMTL)
                        {
                            ioStatus = 0xC0000024; //STATUS_OBJECT_TYPE_MISMATCH
                        }
                        else
                        {
                            // Whatever status this returns, the metaData branch below still runs.
                            ioStatus = DecodeFmtSection(ioBuffer, 28);

                            if (metaData)
                            {
                                // The 8-byte value at offset 20 of the DSD chunk is the position
                                // of the tail block; 0 means the file has none, and nothing more
                                // is read.
                                Int64 dataSeekPtr = BitConverter.ToInt64(ioBuffer, 20);
                                if (dataSeekPtr != 0)
                                {
                                    ioStatus = NtSetInformationFile(hInputFile, out ioStatusBlock, ref dataSeekPtr,
                                        8, FILE_INFORMATION_CLASS.FilePositionInformation);

                                    Int64 fileSize;
                                    UInt32 ioWorkSize;

                                    ioStatus = GetFileSize(hInputFile, out fileSize);
                                    // The block must start inside the file. Its length must stay
                                    // at least one sector below Int32.MaxValue, so that rounding
                                    // it up to a sector multiple cannot overflow.
                                    if (ioStatus == STATUS_SUCCESS && dataSeekPtr > 0 && dataSeekPtr < fileSize &&
                                        (fileSize - dataSeekPtr) <= ((Int64)Int32.MaxValue - bytesPerSector))
                                    {
                                        ioWorkSize = (UInt32)(fileSize - dataSeekPtr);
                                        if (ioWorkSize > ioBufferSize)
                                        {
                                            // Rounds the buffer up to whole sectors; for example,
                                            // 1300 bytes with 512-byte sectors gives 1300 / 512 =
                                            // 2, 2 × 512 = 1024 < 1300, so 3 × 512 = 1536.
                                            ioBufferSize = ioWorkSize / bytesPerSector;
                                            if (ioWorkSize > (ioBufferSize * bytesPerSector))
                                            {
                                                ioBufferSize++;
                                            }
                                            ioBufferSize *= bytesPerSector;
                                            ioBuffer = new Byte[ioBufferSize];
                                        }

                                        // The following read uses the current position, so it has
                                        // to point at dataSeekPtr right before reading.
                                        ioStatus = NtSetInformationFile(hInputFile, out ioStatusBlock, ref dataSeekPtr,
                                            8, FILE_INFORMATION_CLASS.FilePositionInformation);

                                        if (ioStatus == STATUS_SUCCESS)
                                        {
                                            ioStatus = NtReadFile(hInputFile, NULL, NULL, NULL, out ioStatusBlock, ioBuffer, ioBufferSize, NULL, NULL);
                                            if (ioStatus == STATUS_SUCCESS)
                                            {
                                                // The real tail length is passed, not the rounded
                                                // buffer size, so the padding bytes past end of file
                                                // are not decoded.
                                                IDTag.DecodeChunkID3(ioBuffer, ioWorkSize);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                // Once the open has succeeded, the handle is closed on every path, whatever the
                // status.
                NtClose(hInputFile);
            }
            return (ioStatus);
        }

        /// <summary>
        /// Queries FileStandardInformation (class 5) and returns EndOfFile as the file size, or
        /// leaves 0 on failure.
        /// </summary>
        private static UInt32 GetFileSize([In] IntPtr hfile, [Out] out Int64 fileSize)
        {
            IO_STATUS_BLOCK ioStatusBlock;
            // The 32-byte buffer size is taken from the value of this constant.
            UInt32 Length = FILE_SYNCHRONOUS_IO_NONALERT;
            Byte[] fsInfo = new Byte[Length];
            fileSize = 0x0000000000000000;

            UInt32 ioStatus;
            UInt32 InformationClass = 5; // FileStandardInformation

            ioStatus = NtQueryInformationFile(hfile, out ioStatusBlock, fsInfo, Length, InformationClass);
            if (ioStatus == STATUS_SUCCESS)
            {
                Int64 allocationSize = BitConverter.ToInt64(fsInfo, 0);
                Int64 endOfFile = BitConverter.ToInt64(fsInfo, 8);
                UInt32 numberOfLinks = BitConverter.ToUInt32(fsInfo, 16);

                fileSize = endOfFile;
            }

            return (ioStatus);
        }

        /// <summary>
        /// Sets a 512-byte default before the query, so the caller still gets a usable read size
        /// when the volume query fails.
        /// </summary>
        private static UInt32 GetBytesPerSector([In] IntPtr hfile, [Out] out UInt32 bytesPerSector)
        {
            IO_STATUS_BLOCK ioStatusBlock = new IO_STATUS_BLOCK();
            UInt32 Length = (UInt32)Marshal.SizeOf(typeof(FILE_FS_SIZE_INFORMATION));
            Byte[] fsInfo = new Byte[Length];
            bytesPerSector = 512;

            UInt32 ioStatus;
            UInt32 InformationClass = (UInt32)FILE_INFORMATION_CLASS.FileFsSizeInformation;

            ioStatus = NtQueryVolumeInformationFile(hfile, out ioStatusBlock, fsInfo, Length, InformationClass);
            if (ioStatus == STATUS_SUCCESS)
            {
                bytesPerSector = BitConverter.ToUInt32(fsInfo, 20);
                UInt32 sectorsPerAllocationUnit = BitConverter.ToUInt32(fsInfo, 16);
            }

            return (ioStatus);
        }

        /// <summary>
        /// Decodes fields at fixed offsets from startIndex into the static fields. It returns
        /// 0xC0000024 only when the sample rate is zero.
        /// </summary>
        private static UInt32 DecodeFmtSection([In] Byte[] ioBuffer,
            [In] Int32 startIndex) //Pointer address to start of FMT Chunk, TAG is offset 28 Bytes
        {
            UInt32 ioStatus = STATUS_SUCCESS;
            UInt32 lw;

            // Each of these reads replaces lw, so only the byte at +24 reaches uChannels. Channels
            // and BitsPerSample are taken as a single byte, the low byte of their little-endian
            // 4-byte fields.
            lw = ioBuffer[startIndex + 4];               //FMT Chunk size 4 Byte
            lw = ioBuffer[startIndex + 12];              //Format version 4 Byte 0x00000001
            lw = ioBuffer[startIndex + 16];              //ID of the file's format 4 Byte 0x00000000
            lw = ioBuffer[startIndex + 20];              //ChannelType 4 Byte 	0x00000002
            lw = ioBuffer[startIndex + 24];              //Channels 4 Byte		0x00000002

            uChannels = lw;
            uSamplingFrequency = BitConverter.ToUInt32(ioBuffer, startIndex + 28); //SampleRate 4 Byte
            // A multiple of 44100, matched against the encoding cases in IsValid; for example,
            // 5644800 gives 128.
            uEncoding = uSamplingFrequency / 44100;

            lw = ioBuffer[startIndex + 32];              //BitsPerSample 4 Byte 1-bit
			uBitDepth = lw;

            Int64 ll = BitConverter.ToInt64(ioBuffer, startIndex + 36); //SampleCount 8 Byte
			// Duration = 10,000,000 × SampleCount / SampleRate; for example, 2822400 samples at
			// 2822400 Hz give 10,000,000, which is one second.
			uTimeDuration = 10000000L;
            uTimeDuration *= ll;
            if (uSamplingFrequency != 0)
            {
                uTimeDuration /= uSamplingFrequency;
            }
            else
            {
                // With a zero rate, the duration is left at 10,000,000 × SampleCount.
                ioStatus = 0xC0000024; //STATUS_OBJECT_TYPE_MISMATCH
            }

            // Both values are read into lw and not stored anywhere.
            lw = BitConverter.ToUInt32(ioBuffer, startIndex + 44); //blockSizePerChannel 4 Byte

            lw = BitConverter.ToUInt32(ioBuffer, startIndex + 48); //padding 4 Byte

            return (ioStatus);
        }
    }
}
