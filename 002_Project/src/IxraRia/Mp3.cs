/*
 * Reads MPEG audio files and fills a set of static fields: sampling frequency, bit rate, channels,
 * encoding, decoded stream size and duration. The public properties expose these fields.
 * GetFileFormat is the entry point: it can hand ID3 tag bytes from the end and the start of the
 * file to IDTag.DecodeChunkID3, then it clears the fields and walks the frame headers with
 * ReadMp3Header. The walk relies on SetAtFirstFramePosition leaving the shared file position on
 * the first frame sync, after skipping a leading tag and any text lines through ReadffmpegString.
 * The main path opens files through ntdll, the A01 and A02 variants through kernel32 CreateFile,
 * and each header read replaces the values left by an earlier one.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.IO;



namespace IxraRia
{
    /// <summary>
    /// All results live in static fields, so callers read the properties after GetFileFormat
    /// returns and before the next header read replaces them.
    /// </summary>
    static class Mp3
    {
        /// <summary>
        /// Zero pointer passed wherever a native call takes an optional handle, pointer or offset;
        /// as the NtReadFile ByteOffset it makes the read start at the handle's current position.
        /// </summary>
        private static IntPtr NULL = IntPtr.Zero;

        /// <summary>
        /// Returned by DosLoader and ConvertToWaveA01.
        /// </summary>
        private const int DOS_LOADER = 1;
        /// <summary>
        /// Compared with the first three bytes of the last 128 bytes, read as a little-endian word
        /// and masked with 0x00FFFFFF, to detect a trailing tag.
        /// </summary>
        private const uint TAG = 0x00474154;
        /// <summary>
        /// Compared the same way in ReadID3 with the first three bytes of the file.
        /// </summary>
        private const uint ID3 = 0x00334449;  //ID3 tag
        /// <summary>
        /// The ntdll wrappers return NT statuses and GetFileFormat passes them on, so zero means
        /// success to its callers.
        /// </summary>
        private const UInt32 STATUS_SUCCESS = 0x00000000;
        private const int FILE_READ_DATA = 0x0001;
        private const int FILE_WRITE_DATA = 0x0002;
        private const int FILE_SHARE_READ = 0x0001;
        private const int FILE_SHARE_WRITE = 0x0002;
        private const int CREATE_ALWAYS = 2;
        private const int OPEN_EXISTING = 3;
        private const int FILE_ATTRIBUTE_ARCHIVE = 32;
        private const int FILE_ATTRIBUTE_NORMAL = 128;
        private const int FILE_BEGIN = 0x0000;
        private const int FILE_CURRENT = 0x0001;
        private const int FILE_END = 0x0002;
        private const UInt32 SYNCHRONIZE = 0x00100000;
        private const UInt32 FILE_READ_ATTRIBUTES = 0x00000080;
        private const UInt32 FILE_SYNCHRONOUS_IO_NONALERT = 0x00000020;
        private const UInt32 FILE_NON_DIRECTORY_FILE = 0x00000040;
        private const UInt32 FILE_FLAG_NO_BUFFERING = 0x20000000;
        private const UInt32 FILE_RANDOM_ACCESS = 0x00000800;
        private const UInt32 FILE_SEQUENTIAL_ONLY = 0x00000004;

        /// <summary>
        /// Results of the latest frame walk; ClearTagValues zeroes all of these except uBitDepth.
        /// </summary>
        private static uint uSamplingFrequency;
        private static uint uBitRate;
        private static uint uChannels;
        private static uint uEncoding;
        /// <summary>
        /// Decoded size in bytes for a walk that reached the end of its buffer, or bufLen * 8 when
        /// the walk stopped early.
        /// </summary>
        private static long uStreamSize;
        /// <summary>
        /// Duration in 100-nanosecond units (10,000,000 per second), the scale of TimeSpan ticks.
        /// </summary>
        private static long uTimeDuration;
        /// <summary>
        /// Bits per output sample, used only for the stream size; shifted right by 3 it gives 2
        /// bytes per sample.
        /// </summary>
        private static uint uBitDepth = (16);

        /// <summary>
        /// Builds the counted UNICODE_STRING for the path that NtOpenFile receives through
        /// OBJECT_ATTRIBUTES.
        /// </summary>
        [DllImport("ntdll.dll", CharSet = CharSet.Unicode)]
        static extern void RtlInitUnicodeString(out NTapi.UNICODE_STRING DestinationString, String SourceString);

        [DllImport("ntdll.dll")]
        static extern UInt32 NtOpenFile(out IntPtr FileHandle, UInt32 DesiredAccess, ref NTapi.OBJECT_ATTRIBUTES ObjectAttributes, out NTapi.IO_STATUS_BLOCK IoStatusBlock, UInt32 ShareAccess, UInt32 OpenOptions);

        /// <summary>
        /// Overload taking the byte offset by reference; ReadID3 uses it to read the whole tag from
        /// offset 0 whatever the current position is.
        /// </summary>
        [DllImport("ntdll.dll")]
        static extern UInt32 NtReadFile(
            IntPtr FileHandle,
            IntPtr Event,
            IntPtr ApcRoutine,
            IntPtr ApcContext,
            out NTapi.IO_STATUS_BLOCK IoStatusBlock,
            [Out] Byte[] Buffer,
            [In] UInt32 Length,
            ref Int64 ByteOffset,
            IntPtr Key);

        /// <summary>
        /// Overload taking the offset as a pointer; callers pass NULL so the read starts at the
        /// position kept by the synchronous handle, set beforehand by SetFilePointerEx or
        /// SetAtFirstFramePosition.
        /// </summary>
        [DllImport("ntdll.dll")]
        static extern UInt32 NtReadFile(
            IntPtr FileHandle,
            IntPtr Event,
            IntPtr ApcRoutine,
            IntPtr ApcContext,
            out NTapi.IO_STATUS_BLOCK IoStatusBlock,
            [Out] Byte[] Buffer,
            [In] UInt32 Length,
            IntPtr ByteOffset,
            IntPtr Key);

        [DllImport("ntdll.dll")]
        static extern UInt32 NtQueryInformationFile(
            IntPtr FileHandle,
            out NTapi.IO_STATUS_BLOCK IoStatusBlock,
            [Out] Byte[] FileInformation,
            [In] UInt32 Length,
            [In] UInt32 FileInformationClass);

        [DllImport("ntdll.dll")]
        static extern UInt32 NtSetInformationFile(
            IntPtr FileHandle,
            out NTapi.IO_STATUS_BLOCK IoStatusBlock,
            ref Int64 FileInformation,
            [In] UInt32 Length,
            [In] UInt32 FileInformationClass);

        [DllImport("ntdll.dll")]
        static extern UInt32 NtClose(
            IntPtr Handle);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern IntPtr CreateFile(
            string lpFileName,
            int dwDesiredAccess,
            int dwShareMode,
            int lpSecurityAttributes,
            int dwCreationDisposition,
            int dwFlagsAndAttributes,
            int hTemplateFile
            );

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern int ReadFile(IntPtr hFile, byte[] lpBuffer, UInt32 nNumberOfBytesToRead, out UInt32 lpNumberOfBytesRead, int lpOverlapped);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern int ReadFile(IntPtr hFile, ref UInt32 lpBuffer, UInt32 nNumberOfBytesToRead, out UInt32 lpNumberOfBytesRead, int lpOverlapped);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern int WriteFile(IntPtr hFile, byte[] lpBuffer, uint nNumberOfBytesToWrite, out UInt32 lpNumberOfBytesWritten, int lpOverlapped);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern UInt32 SetFilePointer(IntPtr hFile, int lDistanceToMove, int lpDistanceToMoveHigh, int dwMoveMethod);

        /// <summary>
        /// Overload for moves whose resulting position is not needed; NULL is passed for the output
        /// pointer.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern int SetFilePointerEx(IntPtr hFile, Int64 liDistanceToMove, IntPtr nullPointer , int dwMoveMethod);

        /// <summary>
        /// Overload returning the new position; a move of 0 from FILE_CURRENT is used to query the
        /// current offset.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern int SetFilePointerEx(IntPtr hFile, Int64 liDistanceToMove, out Int64 lpNewFilePointer, int dwMoveMethod);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern int GetFileSizeEx(IntPtr hFile, out Int64 lpFileSize);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern int CloseHandle(
            IntPtr hObject);

        /// <summary>
        /// Fills an OBJECT_ATTRIBUTES for NtOpenFile: Length is the struct's unmanaged size,
        /// ObjectName is the address of the caller's UNICODE_STRING taken inside the fixed block,
        /// and the other fields come from the arguments or are zero. Callers pass 0 for Attributes
        /// and NULL for RootDirectory, so the name must be a fully qualified NT object path rather
        /// than a relative Win32 path.
        /// </summary>
        unsafe private static void InitializeObjectAttributes(
            out NTapi.OBJECT_ATTRIBUTES InitializedAttributes,
            ref NTapi.UNICODE_STRING ObjectName,
            UInt32 Attributes,
            IntPtr RootDirectory,
            IntPtr SecurityDescriptor)
        {
            fixed (NTapi.UNICODE_STRING* x = &ObjectName)
            {
            InitializedAttributes.Length = (int)sizeof(NTapi.OBJECT_ATTRIBUTES);
            InitializedAttributes.RootDirectory = RootDirectory;
            InitializedAttributes.Attributes = Attributes;
            InitializedAttributes.ObjectName = (IntPtr)x;
            InitializedAttributes.SecurityDescriptor = SecurityDescriptor;
            InitializedAttributes.SecurityQualityOfService = NULL;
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
        /// Table value of the frame bit rate, or 0xfffffffe when the OR of all frame rates differs
        /// from the last frame's rate.
        /// </summary>
        public static uint BitRate
        {
            get
            {
                return uBitRate;
            }
        }

        public static uint Channels
        {
            get
            {
                return uChannels;
            }
        }

        /// <summary>
        /// Set to 0x2a by ReadMp3Header after a successful buffer read; otherwise zero after
        /// ClearTagValues.
        /// </summary>
        public static uint Encoding
        {
            get
            {
                return uEncoding;
            }
        }

        public static Int64 StreamSize
        {
            get
            {
                return (Int64) uStreamSize;
            }
        }

        /// <summary>
        /// Computed only when the frame walk runs to the end of its buffer; otherwise it stays zero
        /// after ClearTagValues.
        /// </summary>
        public static long TimeDuration
        {
            get
            {
                return (Int64)uTimeDuration;
            }
        }

        public static int DosLoader
        {
            get
            {
                return DOS_LOADER;
            }
        }

        /// <summary>
        /// Returns DOS_LOADER and sets waveFile to a fixed name in the temp folder; audioFile is
        /// not read and no file is written here.
        /// </summary>
        public static int ConvertToWaveA01(string audioFile, out string waveFile)
        {
            waveFile = Path.GetTempPath() + "track01.wav";
            return DOS_LOADER;
        }

        /// <summary>
        /// Resets the results before a frame walk, so the fields stay zero if the file cannot be
        /// opened or has no frame instead of keeping an earlier file's values; uBitDepth is left as
        /// it is.
        /// </summary>
        private static void ClearTagValues()
        {
            uSamplingFrequency = 0;
            uBitRate = 0;
            uChannels = 0;
            uEncoding = 0;
            uStreamSize = 0;
            uTimeDuration = 0;
            return;
        }

        /// <summary>
        /// Runs the requested readers in order and returns the NT status of the last one, where 0
        /// is success. With metaData it runs the trailing-tag reader, then the leading-tag reader,
        /// whose status replaces the first. With timeDuration the frame walk runs last and its
        /// status wins. With both flags false no file is touched and 0 is returned.
        /// </summary>
        public static uint GetFileFormat(string metaFile, bool metaData, bool timeDuration)
        {
            uint uResult = 0;

            // according to tag presence
            if (metaData)
            {
                uResult = ReadID3v1(metaFile);
            }

            // Runs right after ReadID3v1 under the same flag, so a file with both tags has both
            // decoded; uResult keeps only this status, which is STATUS_SUCCESS + 1 when the file
            // does not start with the marker.
            if (metaData)
            {
                uResult = ReadID3(metaFile);
            }

            // according to time duration
            if (timeDuration)
            {
                // Clearing happens only here, so the tag readers alone never reset fields left by
                // an earlier frame walk.
                ClearTagValues();
                uResult = ReadMp3Header(metaFile);
            }
            return uResult;
        }

        /// <summary>
        /// Opens the file for synchronous reading, moves to 128 bytes before the end and reads that
        /// trailer. When its first three bytes match TAG, the block goes to IDTag.DecodeChunkID3.
        /// Returns the open or read status, so a file without the tag still reports 0.
        /// </summary>
        private static UInt32 ReadID3v1(string mp3File)
        {
            UInt32 z;

            NTapi.UNICODE_STRING f;
            RtlInitUnicodeString(out f, mp3File);

            NTapi.OBJECT_ATTRIBUTES m;
            InitializeObjectAttributes(out m, ref f, 0, NULL, NULL);


            // SYNCHRONIZE together with FILE_SYNCHRONOUS_IO_NONALERT gives a handle that keeps its
            // own file position, which the NULL-offset read below relies on.
            UInt32 DesiredAccessFile = SYNCHRONIZE | FILE_READ_DATA;

            UInt32 OpenOptions = FILE_RANDOM_ACCESS | FILE_SYNCHRONOUS_IO_NONALERT | FILE_NON_DIRECTORY_FILE;

            NTapi.IO_STATUS_BLOCK IoStatusBlock;
            IntPtr hFile = NULL;
            z = NtOpenFile(
                out hFile,
                DesiredAccessFile,
                ref m,
                out IoStatusBlock,
                FILE_SHARE_READ,
                OpenOptions);

            if (z == STATUS_SUCCESS)
            {
                // Negative distance from FILE_END: for a 10,000-byte file the position becomes
                // 9,872, the start of the last 128 bytes.
                Int64 liDistanceToMove = 128 * (-1);
                int iResult = SetFilePointerEx(hFile, liDistanceToMove, NULL, FILE_END);

                // FILE_READ_ATTRIBUTES is 0x80, so 128 bytes are read, the length of the trailer
                // positioned to above.
                UInt32 size = FILE_READ_ATTRIBUTES;
                byte[] bufIn = new byte[size];

                z = NtReadFile(
                    hFile,
                    NULL,
                    NULL,
                    NULL,
                    out IoStatusBlock,
                    bufIn,
                    size,
                    NULL,
                    NULL);


                if (z == STATUS_SUCCESS)
                {
                    UInt32 bufFrame = BitConverter.ToUInt32(bufIn, 0);
                    // The mask keeps the low three bytes of the little-endian word, which are the
                    // first three bytes of the block.
                    bufFrame &= 0x00FFFFFF;
                    if (bufFrame == TAG)
                    {
                        iResult = IDTag.DecodeChunkID3(bufIn, size);
                    }
                }
                // Closed on every path after a successful open; the read status is what the method
                // returns.
                NtClose(hFile);
            }
            return z;
        }

        /// <summary>
        /// Reads the 10-byte header at the start of the file. If it carries the ID3 marker and a
        /// size that fits in the file, it rereads header plus tag body from offset 0 in one buffer
        /// for IDTag.DecodeChunkID3. Returns 0 on success and STATUS_SUCCESS + 1 when the marker is
        /// absent or the size runs past the end of the file.
        /// </summary>
        private static uint ReadID3(string mp3File)
        {
            uint z;

            NTapi.UNICODE_STRING f;
            RtlInitUnicodeString(out f, mp3File);

            NTapi.OBJECT_ATTRIBUTES m;
            InitializeObjectAttributes(out m, ref f, 0, NULL, NULL);


            UInt32 DesiredAccessFile = SYNCHRONIZE | FILE_READ_DATA;

            UInt32 OpenOptions = FILE_RANDOM_ACCESS | FILE_SYNCHRONOUS_IO_NONALERT | FILE_NON_DIRECTORY_FILE;

            NTapi.IO_STATUS_BLOCK IoStatusBlock;
            IntPtr hFile = NULL;
            z = NtOpenFile(
                out hFile,
                DesiredAccessFile,
                ref m,
                out IoStatusBlock,
                FILE_SHARE_READ,
                OpenOptions);

            if (z == STATUS_SUCCESS)
            {
                uint uHeaderLength = 10;
                uint uTagSize = 0;

                byte[] bufIn = new byte[uHeaderLength];

                // First read on a fresh handle with a NULL offset, so it starts at byte 0.
                z = NtReadFile(
                    hFile,
                    NULL,
                    NULL,
                    NULL,
                    out IoStatusBlock,
                    bufIn,
                    uHeaderLength,
                    NULL,
                    NULL);


                if (z == STATUS_SUCCESS)
                {
                    UInt32 bufFrame = BitConverter.ToUInt32(bufIn, 0);
                    bufFrame &= 0x00FFFFFF;
                    if (bufFrame != ID3)
                    {
                        z = STATUS_SUCCESS + 1;
                    }
                    else
                    {
                        // Header layout read here: bytes 3 to 5 are version, revision and flags,
                        // and bytes 6 to 9 hold the size, which passes through IDTag.Endian and
                        // IDTag.FromSynchsafe before use.
                        uint id3Version = bufIn[3];
                        uint id3Revision = bufIn[4];
                        uint id3Flags = bufIn[5];
                        uTagSize = BitConverter.ToUInt32(bufIn, 6);
                        uTagSize = IDTag.Endian(uTagSize);
                        uTagSize = IDTag.FromSynchsafe(uTagSize);

                        Int64 fileSize;
                        GetFileSizeEx(hFile, out fileSize);
                        // Widening to Int64 before adding the 10 header bytes keeps the sum from
                        // wrapping in 32 bits; a tag declaring more than the file holds is refused
                        // rather than read.
                        if ((Int64)uTagSize + uHeaderLength > fileSize)
                        {
                            z = STATUS_SUCCESS + 1;
                        }
                        else
                        {
                            // The buffer covers header and body: a size of 2,000 gives 2,010 bytes
                            // read from offset 0.
                            uint id3BufSize = uTagSize + uHeaderLength;

                            byte[] id3Buf = new byte[id3BufSize];
                            Int64 liOffset = 0;
                            z = NtReadFile(
                                hFile,
                                NULL,
                                NULL,
                                NULL,
                                out IoStatusBlock,
                                id3Buf,
                                id3BufSize,
                                ref liOffset,
                                NULL);

                            if (z == STATUS_SUCCESS)
                            {
                                int iResult = IDTag.DecodeChunkID3(id3Buf, id3BufSize);
                            }
                        }
                    }
                }
                NtClose(hFile);
            }
            return z;
        }

        /// <summary>
        /// Same frame walk as ReadMp3Header, but on a kernel32 CreateFile handle. It returns 0 only
        /// when the open fails and 1 otherwise, including when no frame sync is found. It uses the
        /// 144 factor for layer codes 1 and 2 with every version and leaves uEncoding untouched.
        /// </summary>
        private static int ReadMp3HeaderA02(string mp3File)
        {
            IntPtr hFile;

            IntPtr invalid;
            invalid = new IntPtr(-1);

            UInt32 bufFrame;

            UInt32 dwBytesToRead = 10;
            byte[] bufIn = new byte[dwBytesToRead];
            UInt32 dwBytesRead = 0;
            int z;

            uint samplingFrequencyIdx;
            uint numberOfFrames = 0;

            hFile = CreateFile(mp3File, FILE_READ_DATA, FILE_SHARE_READ, 0, OPEN_EXISTING, 0, 0);
            // CreateFile signals failure with a handle value of -1, hence the comparison with
            // invalid.
            if (hFile == invalid)
            {
                return 0;
            }

            // On success the file position sits on the first frame sync, which the size query and
            // the read below depend on.
            z = SetAtFirstFramePosition(hFile);
            if (z == 0)
            {
                CloseHandle(hFile);
                return 1;
            }

            Int64 dwFileSize;
            z = GetFileSizeEx(hFile, out dwFileSize);

            Int64 newPos;
            z = SetFilePointerEx(hFile, 0, out newPos, FILE_CURRENT);

            // Bytes from the first frame to the end, less the last 128 bytes read by ReadID3v1; a
            // zero or negative result gives an empty buffer and the walk stops at once.
            Int64 dataLen = dwFileSize - newPos - 128;
            UInt32 bufLen = dataLen > 0 ? (UInt32)dataLen : 0;




            bufIn = new byte[bufLen];

            UInt32 headerSize;
            UInt32 headerIdx = 0;

            byte channelMode = 0;

            int flagVBR = 0;

            UInt32 combinedFBRate = 0;

            UInt32 frameBitRate = 0;

            UInt32 mpegAudioLayerId = 1;
            UInt32 resblockSize;
            UInt32 samplingFrequency = 0;

            uint[,] arrayOfFrameBitRate = new uint[5, 16] {
											             {0,   32,  64,  96, 128, 160, 192, 224, 256, 288, 320, 352, 384, 416, 448, 0 },
											             {0,   32,  48,  56,  64,  80,  96, 112, 128, 160, 192, 224, 256, 320, 384, 0 },
											             {0,   32,  40,  48,  56,  64,  80,  96, 112, 128, 160, 192, 224, 256, 320, 0 },
											             {0,   32,  48,  56,  64,  80,  96, 112, 128, 144, 160, 176, 192, 224, 256, 0 },
											             {0,    8,  16,  24,  32,  40,  48,  56,  64,  80,  96, 112, 128, 144, 160, 0 } };

            uint[,] arrayOfSamplingFrequency = new uint[4, 4] {
											             {11025, 12000,	8000, 0 },
											             {    0,     0,    0, 0 },
											             {22050, 24000, 16000, 0 },
											             {44100, 48000, 32000, 0 } };

           z = ReadFile(hFile, bufIn, bufLen, out dwBytesRead, 0);

            // The walk runs only if the whole requested length arrived; otherwise the fields keep
            // their earlier values.
            if (dwBytesRead == bufLen)
            {
                while (true)
                {
                    if (bufLen < 4 || headerIdx > bufLen - 4)
                    {
                        break;
                    }

                    bufFrame = bufIn[headerIdx];
                    bufFrame <<= 8;
                    bufFrame |= bufIn[headerIdx + 1];
                    bufFrame >>= 5;

                    if (bufFrame != 0x07FF)
                    {
                        flagVBR = 1;
                        break;
                    }
                    numberOfFrames++;
                    bufFrame = bufIn[headerIdx + 1];


                    uint mpegAudioId = bufFrame & 0x18;
                    mpegAudioId >>= 3;

                    mpegAudioLayerId = bufFrame & 0x06;
                    mpegAudioLayerId >>= 1;

                    bufFrame = bufIn[headerIdx + 2];
                    samplingFrequencyIdx = bufFrame & 0xf0;
                    samplingFrequencyIdx >>= 4;
                    int idxElem = 0;

                    if (mpegAudioId == 3)
                    {
                        switch (mpegAudioLayerId)
                        {
                            case 3: idxElem = 0;break;
                            case 2: idxElem = 1;break;
                            case 1: idxElem = 2;break;
                            default:break;
                        }
                    }

                    if (mpegAudioId == 2)
                    {
                        switch (mpegAudioLayerId)
                        {
                            case 3: idxElem = 3;break;
                            case 2: idxElem = 4;break;
                            case 1: idxElem = 4;break;
                            default:break;
                        }
                    }

                    if (mpegAudioId == 0)
                    {
                        switch (mpegAudioLayerId)
                        {
                            case 3: idxElem = 3;break;
                            case 2: idxElem = 4;break;
                            case 1: idxElem = 4;break;
                            default:break;
                        }
                    }

                    frameBitRate = arrayOfFrameBitRate[idxElem, samplingFrequencyIdx];
                    combinedFBRate |= frameBitRate;

                    bufFrame = bufIn[headerIdx + 2];
                    uint samplingRateIdx = bufFrame & 0x0c;
                    samplingRateIdx >>= 2;
                    samplingFrequency = arrayOfSamplingFrequency[mpegAudioId, samplingRateIdx];
                    if (samplingFrequency == 0)
                    {
                        flagVBR = 1;
                        break;
                    }

                    uint paddingBitRshift = bufFrame & 0x02;
                    paddingBitRshift >>= 1;

                    headerSize = 0;

                    switch (mpegAudioLayerId)
                    {
                        case 1:
                        case 2:headerSize = (144 * frameBitRate * 1000) / samplingFrequency;
                               headerSize += paddingBitRshift;
                               break;
                        case 3: headerSize = ((12 * frameBitRate * 1000) / samplingFrequency) + paddingBitRshift;
                                headerSize *= 4;
                                break;
                        default:break;
                    }
                    bufFrame = bufIn[headerIdx + 3];
                    channelMode = Convert.ToByte(bufFrame & 0xc0);
                    channelMode >>= 6;

                    if (headerSize == 0)
                    {
                        flagVBR = 1;
                        break;
                    }
                    headerIdx += headerSize;
                }
                bufIn = null;

                uChannels = 2;
                if (channelMode == 3)
                {
                    uChannels = 1;
                }

                uSamplingFrequency = samplingFrequency;
                uBitRate = 0xfffffffe;
                if (frameBitRate == combinedFBRate)
                {
                    uBitRate = frameBitRate;
                }
                if (flagVBR == 0)
                {
                    resblockSize = 1152;
                    switch (mpegAudioLayerId)
                    {
                        case (1):
                        case (2): resblockSize = 1152; break; //number of samples per frame
                        case (3): resblockSize = 384; break;  //number of samples per frame
                        default: break;
                    }
                    uTimeDuration = numberOfFrames * resblockSize;
                    uTimeDuration *= 10000000;
                    if (uSamplingFrequency != 0)
                    {
                        uTimeDuration /= uSamplingFrequency;
                    }

                    UInt32 uiBytesPerSample = uBitDepth >> 3;
                    uiBytesPerSample *= numberOfFrames;
                    uiBytesPerSample *= resblockSize;
                    uiBytesPerSample *= uChannels;
                    uStreamSize = uiBytesPerSample;
                }
                if (flagVBR != 0)
                { 
                    uStreamSize = bufLen * 8;
                }

            }
            CloseHandle(hFile);
            return 1;
        }
        
        /// <summary>
        /// Main frame walk: opens the file through NtOpenFile, positions at the first frame with
        /// SetAtFirstFramePosition, reads everything up to the last 128 bytes into memory and steps
        /// from header to header by computed frame length. From the headers seen it sets channels,
        /// sampling frequency, bit rate, duration, stream size and encoding. Returns 0 on success,
        /// the open or read status on failure, or 0xC0000024 when no frame sync is found.
        /// </summary>
        private static UInt32 ReadMp3Header(string mp3File)
        {
            UInt32 z;

            NTapi.UNICODE_STRING f;
            RtlInitUnicodeString(out f, mp3File);

            NTapi.OBJECT_ATTRIBUTES m;
            InitializeObjectAttributes(out m, ref f, 0, NULL, NULL);


            UInt32 DesiredAccessFile = SYNCHRONIZE | FILE_READ_DATA;

            UInt32 OpenOptions = FILE_RANDOM_ACCESS | FILE_SYNCHRONOUS_IO_NONALERT | FILE_NON_DIRECTORY_FILE;

            NTapi.IO_STATUS_BLOCK IoStatusBlock;
            IntPtr hFile = NULL;
            z = NtOpenFile(
                out hFile,
                DesiredAccessFile,
                ref m,
                out IoStatusBlock,
                FILE_SHARE_READ,
                OpenOptions);

            if (z == STATUS_SUCCESS)
            {
                // SetAtFirstFramePosition uses kernel32 ReadFile and SetFilePointer on this NT
                // handle; the position it leaves is where the NtReadFile below starts.
                int iResult = SetAtFirstFramePosition(hFile);
                if (iResult == 0)
                {
                    z = 0xC0000024;
                }
                else
                { 
                    Int64 dwFileSize;
                    iResult = GetFileSizeEx(hFile, out dwFileSize);

                    Int64 newPos;
                    iResult = SetFilePointerEx(hFile, 0, out newPos, FILE_CURRENT);

                    // Example: a 1,000,000-byte file whose first frame starts at 1,000 gives
                    // 1,000,000 - 1,000 - 128 = 998,872 bytes to scan.
                    Int64 dataLen = dwFileSize - newPos - 128;
                    UInt32 bufLen = dataLen > 0 ? (UInt32)dataLen : 0;
                    byte[] bufIn = new byte[bufLen];

                    UInt32 bufFrame;
                    UInt32 headerSize;
                    UInt32 headerIdx = 0;
                    UInt32 numberOfFrames = 0;

                    byte channelMode = 0;

                    int flagVBR = 0;

                    UInt32 combinedFBRate = 0;

                    UInt32 frameBitRate = 0;

                    UInt32 mpegAudioLayerId = 1;
                    UInt32 resblockSize;
                    UInt32 samplingFrequency = 0;

                    uint[,] arrayOfFrameBitRate = new uint[5, 16] {
											             {0,   32,  64,  96, 128, 160, 192, 224, 256, 288, 320, 352, 384, 416, 448, 0 },
											             {0,   32,  48,  56,  64,  80,  96, 112, 128, 160, 192, 224, 256, 320, 384, 0 },
											             {0,   32,  40,  48,  56,  64,  80,  96, 112, 128, 160, 192, 224, 256, 320, 0 },
											             {0,   32,  48,  56,  64,  80,  96, 112, 128, 144, 160, 176, 192, 224, 256, 0 },
											             {0,    8,  16,  24,  32,  40,  48,  56,  64,  80,  96, 112, 128, 144, 160, 0 } };

                    uint[,] arrayOfSamplingFrequency = new uint[4, 4] {
											             {11025, 12000,	8000, 0 },
											             {    0,     0,    0, 0 },
											             {22050, 24000, 16000, 0 },
											             {44100, 48000, 32000, 0 } };
                    
                    // NULL offset, so the read starts at the first frame found above.
                    z = NtReadFile(
                        hFile,
                        NULL,
                        NULL,
                        NULL,
                        out IoStatusBlock,
                        bufIn,
                        bufLen,
                        NULL,
                        NULL);

                    if (z == STATUS_SUCCESS)
                    {
                        while (true)
                        {
                            // Testing bufLen < 4 first keeps bufLen - 4 from wrapping in unsigned
                            // arithmetic for buffers shorter than a header; the second test keeps
                            // all four header bytes inside the buffer.
                            if (bufLen < 4 || headerIdx > bufLen - 4)
                            {
                                break;
                            }

                            // The top 11 bits of the first two bytes must all be set; shifting the
                            // 16-bit value right by 5 leaves just them, so bytes 0xFF 0xFB give
                            // 0x7FF.
                            bufFrame = bufIn[headerIdx];
                            bufFrame <<= 8;
                            bufFrame |= bufIn[headerIdx+1];
                            bufFrame >>= 5;

                            // Any position that is not a frame header ends the walk and sets
                            // flagVBR, which skips the duration and switches the size to the
                            // bufLen-based figure.
                            if (bufFrame != 0x07FF)
                            {
                                flagVBR = 1;
                                break;
                            }
                            numberOfFrames++;
                            bufFrame = bufIn[headerIdx + 1];

                            
                            // From byte 1, the version code is in bits 0x18 and the layer code in
                            // bits 0x06; for 0xFB that is version 3 and layer 1.
                            uint mpegAudioId = bufFrame & 0x18;
                            mpegAudioId >>= 3;
      
                            mpegAudioLayerId = bufFrame & 0x06;
                            mpegAudioLayerId >>= 1;

                            bufFrame = bufIn[headerIdx+2];
                            // samplingFrequencyIdx takes the upper four bits of byte 2 and is used
                            // as the column of the bit-rate table.
                            uint samplingFrequencyIdx = bufFrame & 0xf0;
                            samplingFrequencyIdx >>= 4;
                            int idxElem = 0;

                            // Row choice: version 3 picks rows 0, 1 and 2 for layer codes 3, 2 and
                            // 1; versions 2 and 0 share rows 3 and 4; version 1 or layer code 0
                            // leaves row 0.
                            if (mpegAudioId == 3)
                            {
                                switch (mpegAudioLayerId)
                                {
                                    case 3: idxElem = 0; break;
                                    case 2: idxElem = 1; break;
                                    case 1: idxElem = 2; break;
                                    default: break;
                                }
                            }

                            if (mpegAudioId == 2)
                            {
                                switch (mpegAudioLayerId)
                                {
                                    case 3: idxElem = 3; break;
                                    case 2: idxElem = 4; break;
                                    case 1: idxElem = 4; break;
                                    default: break;
                                }
                            }

                            if (mpegAudioId == 0)
                            {
                                switch (mpegAudioLayerId)
                                {
                                    case 3: idxElem = 3; break;
                                    case 2: idxElem = 4; break;
                                    case 1: idxElem = 4; break;
                                    default: break;
                                }
                            }
                            
                            // Example: version 3, layer 1 and byte 2 of 0x90 give row 2, column 9,
                            // which is 128. OR-ing each frame's rate into combinedFBRate lets the
                            // end of the walk tell whether the rates varied.
                            frameBitRate = arrayOfFrameBitRate[idxElem, samplingFrequencyIdx];
                            combinedFBRate |= frameBitRate;

                            bufFrame = bufIn[headerIdx + 2];
                            // Bits 0x0c of byte 2 select the column and the version code selects
                            // the row, so version 3 with index 0 gives 44100. Index 3 or version 1
                            // yields 0, which ends the walk before the division below.
                            uint samplingRateIdx = bufFrame & 0x0c;
                            samplingRateIdx >>= 2;
                            samplingFrequency = arrayOfSamplingFrequency[mpegAudioId, samplingRateIdx];
                            if (samplingFrequency == 0)
                            {
                                flagVBR = 1;
                                break;
                            }

                            // The padding bit 0x02 of byte 2 adds one unit: one byte for layer
                            // codes 1 and 2, one four-byte slot for layer code 3.
                            uint paddingBitRshift = bufFrame & 0x02;
                            paddingBitRshift >>= 1;
                            
                            headerSize = 0;

                            switch (mpegAudioLayerId)
                            {
                                case 1:
                                case 2:
                                    // Frame length in bytes: 128 at 44100 without padding gives
                                    // 144 * 128 * 1000 / 44100 = 417 after integer division, or
                                    // 418 with padding. Layer code 1 with a version other than 3
                                    // uses 72, so version 2 at column 8 (64) and 22050 gives 208.
                                    // The products stay within 32 bits; the largest is 144 * 448 *
                                    // 1000.
                                    headerSize = (((mpegAudioLayerId == 1 && mpegAudioId != 3) ? 72u : 144u) * frameBitRate * 1000) / samplingFrequency;
                                    headerSize += paddingBitRshift;
                                    break;

                                case 3:
                                    // Layer code 3 counts four-byte slots: rate 32 at 44100 with
                                    // padding gives (384000 / 44100 + 1) * 4 = (8 + 1) * 4 = 36.
                                    headerSize = ((12 * frameBitRate * 1000) / samplingFrequency) + paddingBitRshift; 
                                    headerSize *= 4;
                                    break;
                                default: break;
                            }
                            bufFrame = bufIn[headerIdx + 3];
                            // Channel mode is the top two bits of byte 3; only the last frame's
                            // value is kept, and mode 3 maps to one channel below.
                            channelMode = Convert.ToByte(bufFrame & 0xc0);
                            channelMode >>= 6;

                            // A zero length, from layer code 0 or a zero rate without padding,
                            // would step onto the same header forever, so it ends the walk.
                            if (headerSize == 0)
                            {
                                flagVBR = 1;
                                break;
                            }
                            // Advances to where the next header should start; the guard at the top
                            // stops once fewer than four bytes remain.
                            headerIdx += headerSize;
                        }
                        bufIn = null;

                        uChannels = 2;
                        if (channelMode == 3)
                        {
                            uChannels = 1;
                        }

                        uSamplingFrequency = samplingFrequency;
                        // 0xfffffffe stays when the OR of all rates differs from the last rate, as
                        // with frames at 160 then 128. Some mixed runs still match, such as 128
                        // then 160, since 128 | 160 = 160.
                        uBitRate = 0xfffffffe;
                        if (frameBitRate == combinedFBRate)
                        {
                            uBitRate = frameBitRate;
                        }
                        // Duration and decoded size are computed only when the walk ran out of
                        // buffer without a stop. Samples per frame follow the layer code: 1152 for
                        // codes 1 and 2, 384 for code 3.
                        if (flagVBR == 0)
                        {
                            resblockSize = 1152;
                            switch (mpegAudioLayerId)
                            {
                                case (1) :
                                case (2): resblockSize = 1152;break; //number of samples per frame
                                case (3): resblockSize = 384; break;  //number of samples per frame
                                default: break;
                            }
                            // Example: 1,000 frames of 1152 samples at 44100 give 1,152,000 *
                            // 10,000,000 / 44100 = 261,224,489 units, about 26.1 seconds. The
                            // frame-sample product is formed in 32 bits, the scaling in 64 bits.
                            uTimeDuration = numberOfFrames * resblockSize;
                            uTimeDuration *= 10000000;
                            if (uSamplingFrequency != 0)
                            {
                                uTimeDuration /= uSamplingFrequency;
                            }

                            // Two bytes per sample times frames times samples per frame times
                            // channels, all in 32-bit unsigned arithmetic: 1,000 stereo frames of
                            // 1152 samples give 4,608,000 bytes.
                            UInt32 uiBytesPerSample = uBitDepth >> 3;
                            uiBytesPerSample *= numberOfFrames;
                            uiBytesPerSample *= resblockSize;
                            uiBytesPerSample *= uChannels;
                            uStreamSize = uiBytesPerSample;
                        }
                        if (flagVBR != 0)
                        {
                            // After a stop the size is bufLen times eight, computed in 32 bits,
                            // whatever number of frames was walked.
                            uStreamSize = bufLen * 8;
                        }

                        // Set after any successful buffer read, before the handle is closed.
                        uEncoding = 0x2a;
                    }
                }
                NtClose(hFile);
            }
            return z;
        }
 
        /// <summary>
        /// Scans forward in 16-byte reads from the current position and returns 1 with the position
        /// on the first block whose first two bytes carry the 11-bit frame sync. Blocks starting
        /// with a fixed three-byte marker are skipped by the size in their bytes 6 to 9. Any other
        /// block is treated as a text line and skipped to just past the next newline by
        /// ReadffmpegString. Returns 0 when a read comes back short or no newline is found; only
        /// block starts are tested for the sync.
        /// </summary>
        private static int SetAtFirstFramePosition(IntPtr hfile)
        {
            IntPtr nullPointer;
            nullPointer = IntPtr.Zero;
            int linkError;

            UInt32 bufFrame;
            UInt32 dwBytesToRead = 16;
            byte[] bufIn = new byte[dwBytesToRead];
            UInt32 dwBytesRead = 0;
            int iResult = 0;
            UInt32 searchOffset;
            while (true)
            {
                linkError = ReadFile(hfile, bufIn, dwBytesToRead, out dwBytesRead, 0);
                if (dwBytesRead != dwBytesToRead)
                {
                    break;
                }
                bufFrame = bufIn[0];
                bufFrame <<= 8;
                bufFrame |= bufIn[1];
                bufFrame >>= 5;

                if (bufFrame == 0x07FF)
                {
                    // Steps back over the 16 bytes just read, so the caller's next read begins at
                    // the sync.
                    searchOffset = SetFilePointer(hfile, 16 * (-1), 0, FILE_CURRENT);
                    iResult = 1;
                    break;
                }

                bufFrame = bufIn[0];
                bufFrame <<= 8;
                bufFrame |= bufIn[1];
                bufFrame <<= 8;
                bufFrame |= bufIn[2];

                if (bufFrame == 0x00494433)
                {
                    // Four bytes of seven bits each: bytes 00 00 02 01 give (2 << 7) | 1 = 257.
                    searchOffset = bufIn[6];
                    searchOffset <<= 7;
                    searchOffset |= bufIn[7];
                    searchOffset <<= 7;
                    searchOffset |= bufIn[8];
                    searchOffset <<= 7;
                    searchOffset |= bufIn[9];
                    // The position is already 16 bytes past the marker, so moving size - 16 + 10
                    // lands 10 + size bytes after it, just past the tag; with 257 the move is 251.
                    searchOffset = searchOffset - 16 + 10;
                    searchOffset = SetFilePointer(hfile, (int)searchOffset, 0, FILE_CURRENT);
                    continue;
                }

                // Rewinds to the block start so the newline search also covers these 16 bytes.
                searchOffset = SetFilePointer(hfile, (16 * (-1)), 0, FILE_CURRENT);
                linkError = ReadffmpegString(hfile);
                if (linkError == 0)
                {
                    break;
                }
            }
            return iResult;
        }

        /// <summary>
        /// Moves the file position to just after the next newline byte (10) at or after the current
        /// position and returns 1. Returns 0 when a 256-byte read comes back short before a newline
        /// is found. The outer loop body runs only once.
        /// </summary>
        private static int ReadffmpegString(IntPtr hfile)
        {

            IntPtr nullPointer;
            nullPointer = IntPtr.Zero;

            Int64 dwFileSeek = 0;

            UInt32 dwByteToRead;

            UInt32 dwBytesRead = 0;

            UInt32 charIdx;
            int newLine;
            byte[] bufIn;

            int linkError;

            while (true)
            {
                newLine = 0;

                dwByteToRead = 256;
                bufIn = new byte[dwByteToRead];

                // Starting at the last index of a zeroed buffer makes the first pass see 0 and
                // step to 256, so the first read goes through the same refill path as later ones.
                charIdx = dwByteToRead - 1;

                byte bufFrame;

                while (true)
                {
                    bufFrame = bufIn[charIdx];
                    if (bufFrame == 10)
                    {
                        newLine = 1;
                        break;
                    }
                    charIdx += 1;
                    if (charIdx == dwByteToRead)
                    {
                        charIdx = 0;
                        // The position is queried before each read, so after every refill
                        // dwFileSeek holds the file offset of bufIn[0].
                        dwFileSeek = 0;
                        linkError = SetFilePointerEx(hfile, dwFileSeek, out dwFileSeek, FILE_CURRENT);

                        linkError = ReadFile(hfile, bufIn, dwByteToRead, out dwBytesRead, 0);

                        // A short final read ends the search without scanning the bytes it did
                        // return, so a newline in the last partial block is not found.
                        if (dwBytesRead != dwByteToRead)
                        {
                            break;
                        }
                    }
                }
                if (newLine == 0)
                {
                    return 0;
                }
                // Example: a buffer read at offset 300 with the newline at index 5 leaves the
                // position at 306.
                dwFileSeek += (Int64)charIdx + 1;
                linkError = SetFilePointerEx(hfile, dwFileSeek, nullPointer, FILE_BEGIN);
                return 1;
            }
        }

        /// <summary>
        /// Simpler probe on a kernel32 handle. It skips a leading tag whose 10-byte header starts
        /// with "ID3", reads up to 4096 bytes, and takes the first 0xFF byte followed by a byte
        /// with its top three bits set as a frame header. From that single header it sets
        /// uChannels, uBitRate and uSamplingFrequency and returns 1, with no duration or size.
        /// Returns 0 when the open, a read or the search fails.
        /// </summary>
        private static int ReadMp3HeaderA01(string mp3File)
        {
            int j;

            IntPtr hFile = IntPtr.Zero;
            
            hFile = CreateFile(mp3File, FILE_READ_DATA, FILE_SHARE_READ, 0, OPEN_EXISTING, 0, 0);
            // CreateFile returns -1 on failure, so the handle is compared as an integer.
            if (hFile.ToInt32() == -1)
            {
                return 0;
            }

            UInt32 dwBytesToRead = 10;
            byte[] bufIn = new byte[dwBytesToRead];
            UInt32 dwBytesRead = 0;

            j = ReadFile(hFile, bufIn, dwBytesToRead, out dwBytesRead, 0);
            if (j != 0)
            {
                // ToString trims NUL characters, so the first three bytes compare as text.
                string tagStringVersion = ToString(bufIn, 3);
                if (tagStringVersion == "ID3")
                {
                    UInt32 size = 0;
                    UInt32 bufFrame;
                    // Size from bytes 6 to 9, seven bits each with byte 9 lowest: 00 00 02 01
                    // gives 1 | (2 << 7) = 257. The 10 header bytes are already consumed, so
                    // moving 257 forward ends just past the tag.
                    bufFrame = bufIn[9];
                    size = bufFrame;
                    bufFrame = bufIn[8];
                    bufFrame <<= 7;
                    size |= bufFrame;
                    bufFrame = bufIn[7];
                    bufFrame <<= 14;
                    size |= bufFrame;
                    bufFrame = bufIn[6];
                    bufFrame <<= 21;
                    size |= bufFrame;

                    // skip the rest of tag
                    SetFilePointer(hFile, (int)size, 0, FILE_CURRENT);
                }
                else
                {
                    // move the file pointer at the top of file
                    SetFilePointer(hFile, 0, 0, FILE_BEGIN);
                }

                UInt32 uRange = 4096;
                bufIn = new byte[uRange];                

                j = ReadFile(hFile, bufIn, uRange, out dwBytesRead, 0);
                if (j != 0)
                {

                    bool bFoundFlag = false;
                    UInt32 k = 0;
                    UInt32 bufTmp;
                    // Stopping 3 short of 4096 keeps the three bytes read after a match (k + 1 to
                    // k + 3) inside the buffer. Bytes past a short read stay zero and never match
                    // 0xFF.
                    uRange -= 3;
                    do
                    {
                        if (bufIn[k] == 0xFF)
                        {
                            bufTmp = bufIn[k + 1];
                            bufTmp &= 0xE0;
                            // 0xFF plus the top three bits of the next byte make the 11 sync bits.
                            if (bufTmp == 0xE0)
                            {
                                bFoundFlag = true;
                            }
                        }
                        if (bFoundFlag)
                            break;

                        k++;
                    } while (k != uRange);
                    if (bFoundFlag)
                    {
                        // The handle is closed once the header bytes are in memory; the rest only
                        // reads bufIn.
                        CloseHandle(hFile);
                        k += 1;
                        bufTmp = bufIn[k];
                        UInt32 mpegAudioId = bufTmp & 0x18;
                        mpegAudioId >>= 3;
                        UInt32 mpegAudioLayerId = bufTmp & 0x06;
                        mpegAudioLayerId >>= 1;

                        k += 1;
                        bufTmp = bufIn[k];
                        UInt32 samplingFrequencyIdx = bufTmp & 0xf0;
                        samplingFrequencyIdx >>= 4;
                        UInt32[,] arrayOfFrameBitRate = new uint[5, 16] {
											             {0,   32,  64,  96, 128, 160, 192, 224, 256, 288, 320, 352, 384, 416, 448, 0 },
											             {0,   32,  48,  56,  64,  80,  96, 112, 128, 160, 192, 224, 256, 320, 384, 0 },
											             {0,   32,  40,  48,  56,  64,  80,  96, 112, 128, 160, 192, 224, 256, 320, 0 },
											             {0,   32,  48,  56,  64,  80,  96, 112, 128, 144, 160, 176, 192, 224, 256, 0 },
											             {0,    8,  16,  24,  32,  40,  48,  56,  64,  80,  96, 112, 128, 144, 160, 0 } };
                        int idxElem = 0;
                        if (mpegAudioId == 3)
                        {
                            switch (mpegAudioLayerId)
                            {
                                case 3: idxElem = 0;break;
                                case 2: idxElem = 1;break;
                                case 1: idxElem = 2;break;
                                default:break;
                            }
                        }
                        if (mpegAudioId == 2)
                        {
                            switch (mpegAudioLayerId)
                            {
                                case 3: idxElem = 3;break;
                                case 2: idxElem = 4;break;
                                case 1: idxElem = 4;break;
                                default:break;
                            }
                        }
                        if (mpegAudioId == 0)
                        {
                            switch (mpegAudioLayerId)
                            {
                                case 3: idxElem = 3;break;
                                case 2: idxElem = 4;break;
                                case 1: idxElem = 4;break;
                                default:break;
                            }
                        }

                        // paddingBitRshift holds bits 0x0c of byte 2 and is used as the
                        // sampling-frequency column below.
                        UInt32 paddingBitRshift = bufTmp & 0x0c;
                        paddingBitRshift >>= 2; 
                        UInt32[,] arrayOfSamplingFrequency = new uint[4, 4] {
											             {11025, 12000,	8000, 0 },
											             {    0,     0,    0, 0 },
											             {22050, 24000, 16000, 0 },
											             {44100, 48000, 32000, 0 } };
                        k += 1;
                        bufTmp = bufIn[k];
                        UInt32 channelMode = bufTmp & 0xc0;
                        channelMode >>= 6;

                        uChannels = 2;
                        if (channelMode == 3)
                        {
                            uChannels = 1;
                        }

                        // The rate comes from this one header, so no 0xfffffffe marker is ever set
                        // here.
                        uBitRate = arrayOfFrameBitRate[idxElem, samplingFrequencyIdx];
                        uSamplingFrequency = arrayOfSamplingFrequency[mpegAudioId, paddingBitRshift];
                        return 1;
                    }
                }
            }
            CloseHandle(hFile);
            return 0;
        }


        /// <summary>
        /// Decodes the first length bytes with Encoding.Default and trims NUL characters from both
        /// ends. The full System.Text name is needed because this class's Encoding property would
        /// otherwise hide the type.
        /// </summary>
        private static string ToString(byte[] data, int length)
        {
            string result = (string)System.Text.Encoding.Default.GetString(data, 0, length).Trim(new char[] { '\0' });
            return result;
        }
    }
}
