/*
 * Reads the header of a DSD stream file: the leading DSD chunk, the fmt chunk expected at byte 28
 * and, on request, the ID3 data at the offset the header gives. GetFileFormat opens the file
 * through the native NT API and reads one sector from the start. It checks both tags and lets
 * DecodeFmtSection fill the static format fields, which it resets first, then may seek to, size
 * and read the metadata region for IDTag. IsValid checks those fields against the accepted
 * formats, so it must run after GetFileFormat.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace IxraRia
{
    static class DSF
    {
        /// <summary>
        /// Four ASCII characters with the first in the lowest byte, matching BitConverter reads on
        /// a little-endian host.
        /// </summary>
        const UInt32 DSDH = 0x20445344;   // DSD 
        const UInt32 FMTL = 0x20746D66;   // fmt 
        const UInt32 DATA = 0x61746164;   // data
        const UInt32 STATUS_SUCCESS = 0x00000000; // (NTStatus)

        static IntPtr NULL = IntPtr.Zero;

        const int FILE_READ_DATA = 0x00000001;
        const int FILE_WRITE_DATA = 0x00000002;

        const int FILE_SHARE_READ = 0x00000001;
        const int FILE_SHARE_WRITE = 0x00000002;

        const int CREATE_ALWAYS = 2;
        const int OPEN_EXISTING = 3;

        const int FILE_BEGIN = 0;
        const int FILE_CURRENT = 1;
        const int FILE_END = 2;

        const UInt32 SYNCHRONIZE = 0x00100000;

        const UInt32 FILE_SYNCHRONOUS_IO_NONALERT = 0x00000020;
        const UInt32 FILE_NON_DIRECTORY_FILE = 0x00000040; //The file being created or opened must not be a directory file or have an associated stream.
        const UInt32 FILE_RANDOM_ACCESS = 0x000000800; // Indicates that accesses to the file can be random, so no sequential read-ahead operations should be performed on the file by FSDs, or by the system.

        static private UInt32 uSamplingFrequency;
        static private UInt32 uBitDepth;
        static private UInt32 uChannels;
        static private UInt32 uEncoding;
        static private Int64 uTimeDuration;

        public struct FILE_STANDARD_INFORMATION
        {
            public Int64 AllocationSize;
            public Int64 EndOfFile;
            public UInt32 NumberOfLinks;
            public byte DeletePending;
            public byte Directory;
        }
        public struct FILE_FS_SIZE_INFORMATION
        {
            public Int64 TotalAllocationUnits;
            public Int64 AvailableAllocationUnits;
            public UInt32 SectorsPerAllocationUnit;
            public UInt32 BytesPerSector;
        }
        public enum FILE_INFORMATION_CLASS
        {
            FileFsSizeInformation = 3,
            FilePositionInformation = 14,
            FileEndOfFileInformation = 20,
        }


        [DllImport("ntdll.dll", CharSet = CharSet.Unicode)]
        static extern void RtlInitUnicodeString(out NTapi.UNICODE_STRING DestinationString, [MarshalAs(UnmanagedType.LPWStr)] string SourceString);

        [DllImport("ntdll.dll")]
        static extern UInt32 NtOpenFile(out IntPtr FileHandle, UInt32 DesiredAccess, ref NTapi.OBJECT_ATTRIBUTES ObjectAttributes, out NTapi.IO_STATUS_BLOCK IoStatusBlock, UInt32 ShareAccess, UInt32 OpenOptions);

        [DllImport("ntdll.dll")]
        static extern UInt32 NtReadFile(
            IntPtr FileHandle,
            IntPtr Event,
            IntPtr ApcRoutine,
            IntPtr ApcContext,
            out NTapi.IO_STATUS_BLOCK IoStatusBlock,
            [In, Out] byte[] Buffer,
            UInt32 Length,
            IntPtr ByteOffset,
            IntPtr Key);

        [DllImport("ntdll.dll")]
        static extern UInt32 NtQueryInformationFile(
            IntPtr FileHandle,
            out NTapi.IO_STATUS_BLOCK IoStatusBlock,
            [In, Out] byte[] FileInformation,
            UInt32 Length,
            UInt32 FileInformationClass);

        [DllImport("ntdll.dll")]
        static extern UInt32 NtQueryVolumeInformationFile(
            IntPtr FileHandle,
            out NTapi.IO_STATUS_BLOCK IoStatusBlock,
            [In, Out] byte[] FsInformation,
            UInt32 Length,
            UInt32 InformationClass);

        [DllImport("ntdll.dll")]
        static extern UInt32 NtSetInformationFile(
            IntPtr FileHandle,
            out NTapi.IO_STATUS_BLOCK IoStatusBlock,
            ref Int64 FileInformation,
            UInt32 Length,
            DSF.FILE_INFORMATION_CLASS FileInformationClass);

        [DllImport("ntdll.dll")]
        static extern UInt32 NtDelayExecution(
    Boolean Alertable,
     ref Int64 Interval);

        [DllImport("ntdll.dll")]
        static extern UInt32 NtQuerySystemTime(out Int64 SystemTime);

        [DllImport("ntdll.dll")]
        static extern UInt32 NtClose(IntPtr Handle);

        /// <summary>
        /// The stored ObjectName pointer outlives the fixed block, so the caller must pass a local
        /// that stays in scope while the attributes are used.
        /// </summary>
        static unsafe void InitializeObjectAttributes(out NTapi.OBJECT_ATTRIBUTES InitializedAttributes, ref NTapi.UNICODE_STRING ObjectName, uint Attributes, IntPtr RootDirectory, IntPtr SecurityDescriptor)
        {
            fixed (NTapi.UNICODE_STRING* pObjectName = &ObjectName)
            {
                InitializedAttributes.Length = sizeof(NTapi.OBJECT_ATTRIBUTES);
                InitializedAttributes.RootDirectory = RootDirectory;
                InitializedAttributes.Attributes = Attributes;
                InitializedAttributes.ObjectName = (IntPtr)pObjectName;
                InitializedAttributes.SecurityDescriptor = SecurityDescriptor;
                InitializedAttributes.SecurityQualityOfService = NULL;
            }
        }

        static public uint SamplingFrequency
        {
            get { return uSamplingFrequency; }
        }

        static public uint BitDepth
        {
            get { return uBitDepth; }
        }

        static public uint Channels
        {
            get { return uChannels; }
        }

        static public uint Encoding
        {
            get { return uEncoding; }
        }

        /// <summary>
        /// Set by DecodeFmtSection in units of 10^-7 s.
        /// </summary>
        static public Int64 TimeDuration
        {
            get { return uTimeDuration; }
        }

        /// <summary>
        /// Returns 0 when the last parsed file is 2-channel, 1-bit DSD at 2822400, 5644800,
        /// 11289600 or 22579200 Hz, and otherwise 0xA0060005. Each failing check overwrites
        /// errorDescription, so with several failures the caller sees the last one. On success,
        /// errorDescription is left as passed in.
        /// </summary>
        static public UInt32 IsValid(ref string errorDescription)
        {
            UInt32 ntRes = 0;
            UInt32 value;

            value = uEncoding;
            // uEncoding is the rate divided by 44100, so these accept 64 to 1024 times that base.
            // A 1024× rate of 45158400 Hz passes here but fails the frequency check below.
            switch (value)
            {
                case 0x40: break;
                case 0x80: break;
                case 0x100: break;
                case 0x200: break;
                case 0x400: break;
                default:
                    ntRes = 0xA0060005;
                    errorDescription = "Only accepts DSD encoding.";
                    break;
            }

            value = uChannels;
            if (value != 2)
            {
                ntRes = 0xA0060005;
                errorDescription = "Only accepts 2 channels stereo.";
            }

            value = uBitDepth;
            if (value != 1)
            {
                ntRes = 0xA0060005;
                errorDescription = "Only accepts 1-bit.";
            }
            value = uSamplingFrequency;
            switch (value)
            {
                case 2822400: break;
                case 5644800: break;
                case 11289600: break;
                case 22579200: break;
                default:
                    ntRes = 0xA0060005;
                    errorDescription = "Only accepts sampling frequency from 2.8MHz to 22.5MHz.";
                    break;
            }

            return ntRes;
        }

        static private void ClearTagValues()
        {
            uSamplingFrequency = 0;

            uBitDepth = 0;
            uChannels = 0;
            uEncoding = 0;
            uTimeDuration = 0;
        }

        /// <summary>
        /// Returns 0 on success, the open or read status on failure, or 0xC0000024 for a missing
        /// DSD or fmt tag. After a metadata attempt it returns the status of the last step taken.
        /// metaFile must be a full native path, since no root directory is given.
        /// </summary>
        static public UInt32 GetFileFormat(string metaFile, bool metaData)
        {
            UInt32 ntRes = 0;

            ClearTagValues();

            NTapi.UNICODE_STRING filePath;
            GCHandle pathHandle = GCHandle.Alloc(metaFile, GCHandleType.Pinned);
            RtlInitUnicodeString(out filePath, metaFile);

            NTapi.OBJECT_ATTRIBUTES FileAttributes;
            InitializeObjectAttributes(out FileAttributes, ref filePath, 0, NULL, NULL);

            UInt32 FileAccess = FILE_READ_DATA | SYNCHRONIZE; // stanard right required to succeed
            UInt32 FileOptions = 0x860; // FILE_NON_DIRECTORY_FILE | FILE_SYNCHRONOUS_IO_NONALERT | FILE_RANDOM_ACCESS;


            NTapi.IO_STATUS_BLOCK FileStatus;
            IntPtr hFile = NULL;

            ntRes = NtOpenFile(out hFile, FileAccess, ref FileAttributes, out FileStatus, FILE_SHARE_READ, FileOptions);
            pathHandle.Free();
            if (ntRes == 0)
            {
                UInt32 bytesPerSector;
                // This status is not returned, because the read below reassigns ntRes; on failure
                // the 512-byte default is used.
                ntRes = GetBytesPerSector(hFile, out bytesPerSector);

                UInt32 ioBufferSize = bytesPerSector;

                byte[] ioBuffer = new byte[ioBufferSize];

                // One sector from offset 0 covers the 28-byte DSD chunk plus the 52 fmt bytes
                // DecodeFmtSection reads. A shorter file leaves the rest of the buffer zero.
                ntRes = NtReadFile(hFile, NULL, NULL, NULL, out FileStatus, ioBuffer, ioBufferSize, NULL, NULL);
                if (ntRes == 0)
                {
                    UInt32 fourCC = BitConverter.ToUInt32(ioBuffer, 0);
                    if (fourCC != DSDH)
                    {
                        ntRes = 0xC0000024; //STATUS_OBJECT_TYPE_MISMATCH
                        goto ggExit;
                    }

                    fourCC = BitConverter.ToUInt32(ioBuffer, 28);
                    if (fourCC != FMTL)
                    {
                        ntRes = 0xC0000024; //STATUS_OBJECT_TYPE_MISMATCH
                        goto ggExit;
                    }

                    ntRes = DecodeFmtSection(ioBuffer, 28);

                    if (metaData == true)
                    {
                        // Byte 20 of the DSD chunk holds the 64-bit offset of the metadata, and 0
                        // means there is none.
                        Int64 position = BitConverter.ToInt64(ioBuffer, 20);
                        if (position != 0)
                        {
                            ntRes = NtSetInformationFile(hFile, out FileStatus, ref position, 8, FILE_INFORMATION_CLASS.FilePositionInformation);
                            UInt32 chunkLenght;

                            Int64 fileSize;
                            GetFileSize(hFile, out fileSize);
                            // The metadata is taken as everything from position to end of file.
                            // Its length must fit in an Int32 with a sector to spare, so the
                            // rounded-up buffer below cannot overflow.
                            if (position < 0 || position >= fileSize || fileSize - position > Int32.MaxValue - bytesPerSector)
                                goto ggExit;
                             
                            chunkLenght = (UInt32)(fileSize - position);
                            if (chunkLenght > ioBufferSize)
                            {
                                // Rounds up to whole sectors. With 512-byte sectors, a 1300-byte
                                // region gives 1300/512 = 2, and 2×512 = 1024 < 1300. That makes 3
                                // sectors, or 1536 bytes.
                                ioBufferSize = chunkLenght / bytesPerSector;
                                if (chunkLenght > ioBufferSize * bytesPerSector) ioBufferSize = ioBufferSize + 1;
                                ioBufferSize = ioBufferSize * bytesPerSector;
                                ioBuffer = new byte[ioBufferSize];
                            }

                            ntRes = NtSetInformationFile(hFile, out FileStatus, ref position, 8, FILE_INFORMATION_CLASS.FilePositionInformation);

                            if (ntRes == 0)
                            {
                                ntRes = NtReadFile(hFile, NULL, NULL, NULL, out FileStatus, ioBuffer, ioBufferSize, NULL, NULL);
                                // Only chunkLenght bytes go to the decoder, so the rounding
                                // padding past end of file is ignored.
                                if (ntRes == 0)
                                    IDTag.DecodeChunkID3(ioBuffer, chunkLenght);
                            }
                        }
                    }
                }
            ggExit:
                NtClose(hFile);
            }
            return ntRes;
        }

        /// <summary>
        /// Queries information class 5 into a 32-byte buffer and takes EndOfFile at byte 8,
        /// following the FILE_STANDARD_INFORMATION layout above. fileSize stays 0 on failure.
        /// </summary>
        static UInt32 GetFileSize(IntPtr hfile, out Int64 fileSize)
        {
            NTapi.IO_STATUS_BLOCK fileStatus;

            UInt32 ioBufferSize = FILE_SYNCHRONOUS_IO_NONALERT;
            byte[] ioBuffer = new byte[ioBufferSize];
            fileSize = 0;

            UInt32 ntRes;
            UInt32 FileInformationClass;

            FileInformationClass = (UInt32)5;
            ntRes = NtQueryInformationFile(hfile, out fileStatus, ioBuffer, ioBufferSize, FileInformationClass);

            if (ntRes == 0)
            {
                Int64 allocationSize = BitConverter.ToInt64(ioBuffer, 0);
                Int64 endOfFile = BitConverter.ToInt64(ioBuffer, 8);
                UInt32 numberOfLinks = BitConverter.ToUInt32(ioBuffer, 16);
                fileSize = endOfFile;
            }
            return ntRes;
        }

        /// <summary>
        /// Class 3 matches FileFsSizeInformation, whose BytesPerSector sits at byte 20 of the
        /// 24-byte layout. On failure the 512 default stays and the failing status is returned.
        /// </summary>
        static UInt32 GetBytesPerSector(IntPtr hfile, out UInt32 bytesPerSector)
        {
            NTapi.IO_STATUS_BLOCK fileStatus = new NTapi.IO_STATUS_BLOCK();

            UInt32 ioBufferSize = 24;
            byte[] ioBuffer = new byte[ioBufferSize];
            bytesPerSector = 512; //fail value

            UInt32 ntRes;
            UInt32 FileInformationClass;

            FileInformationClass = (UInt32)3;
            ntRes = NtQueryVolumeInformationFile(hfile, out fileStatus, ioBuffer, ioBufferSize, FileInformationClass);

            if (ntRes == 0)
            {
                bytesPerSector = BitConverter.ToUInt32(ioBuffer, 20);
                UInt32 sectorsPerAllocationUnit = BitConverter.ToUInt32(ioBuffer, 16);
            }
            return ntRes;
        }

        /// <summary>
        /// Reads fields at fixed offsets from startIndex, all little-endian. Channels come from the
        /// low byte at +24, the 32-bit frequency from +28, bit depth from the low byte at +32 and
        /// the 64-bit sample count from +36. uEncoding is the rate over 44100, e.g. 2822400/44100 =
        /// 64 (0x40).
        /// </summary>
        static UInt32 DecodeFmtSection(byte[] ioBuffer, int startIndex)
        {
            UInt32 ntRes = 0;
            UInt32 value;

            value = ioBuffer[startIndex + 4];
            value = ioBuffer[startIndex + 12];
            value = ioBuffer[startIndex + 16];
            value = ioBuffer[startIndex + 20];
            value = ioBuffer[startIndex + 24];

            uChannels = value;

            uSamplingFrequency = BitConverter.ToUInt32(ioBuffer, startIndex + 28);
            uEncoding = uSamplingFrequency / 44100;

            value = ioBuffer[startIndex + 32];
            uBitDepth = value;

            Int64 sampleCount = BitConverter.ToInt64(ioBuffer, startIndex + 36);
           
            // Example: 28,224,000 samples at 2822400 Hz give 10 s, or 100,000,000. The product
            // with 10,000,000 fits in an Int64 for sample counts up to about 9.2×10^11.
            uTimeDuration = 10000000;
            uTimeDuration *= sampleCount;
            if (uSamplingFrequency != 0)
                uTimeDuration /= uSamplingFrequency;
            else
                uTimeDuration = 0;
        
            value = BitConverter.ToUInt32(ioBuffer, startIndex + 44); //blockSizePerChannel
            value = BitConverter.ToUInt32(ioBuffer, startIndex + 48); //reserved

            return ntRes;
        }
    }
}
