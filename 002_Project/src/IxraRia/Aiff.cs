/*
 * Reads the header chunks of an AIFF or AIFC audio file and keeps its format in static fields that
 * the public properties expose. GetFileFormat opens the file through the native NT API, checks the
 * FORM header and its form type, then walks the chunk list in file order. It hands COMM, SSND,
 * NAME, AUTH and ID3 chunks to the matching reader and skips the rest, allowing for the even-byte
 * padding of chunk data. Tags are compared as little-endian 32-bit values, while sizes and fields
 * are big-endian and are byte-swapped by Endian. Each GetFileFormat call clears the previous
 * results first, so the properties describe the file of the last call.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace IxraRia
{
    static class Aiff
    {
        /// <summary>
        /// Each tag constant holds its four ASCII characters with the first in the lowest byte,
        /// which is how raw chunk bytes look once read into a UInt32 on a little-endian host.
        /// </summary>
        const UInt32 FORM = 0x4D524F46;   // FORM
        const UInt32 AIFF = 0x46464941;   // AIFF
        const UInt32 AIFC = 0x43464941;   // AIFC
        const UInt32 COMM = 0x4D4D4F43;   // COMM
        const UInt32 SSND = 0x444E5353;   // SSND
        const UInt32 FVER = 0x52455646;   // FVER
        const UInt32 COMT = 0x544D4F43;   // COMT
        const UInt32 NAME = 0x454D414E;   // NAME
        const UInt32 AUTH = 0x48545541;   // AUTH
        const UInt32 ANNO = 0x4F4E4E41;   // ANNO
        const UInt32 CPRT = 0x20296328;   // (c) 
        const UInt32 ID3H = 0x20334449;   // ID3 
        const UInt32 APPL = 0x4C505041;   // APPL
        const UInt32 SOWT = 0x74776F73;   // sowt
        const UInt32 NONE = 0x454E4F4E;   // NONE
        const UInt32 FL32 = 0x32334C46;   // FL32
        const UInt32 FL64 = 0x34364C46;   // FL64

        const int FILE_READ_DATA = 0x00000001;
        const int FILE_WRITE_DATA = 0x00000002;

        const int FILE_SHARE_READ = 0x00000001;
        const int FILE_SHARE_WRITE = 0x00000002;

        const int CREATE_ALWAYS = 2;
        const int OPEN_EXISTING = 3;

        const int FILE_BEGIN = 0;
        const int FILE_CURRENT = 1;
        const int FILE_END = 2;

        const UInt32 FILE_SYNCHRONOUS_IO_NONALERT = 0x00000020;
        const UInt32 FILE_NON_DIRECTORY_FILE = 0x00000040; //The file being created or opened must not be a directory file or have an associated stream.
        const UInt32 FILE_RANDOM_ACCESS = 0x000000800; // Indicates that accesses to the file can be random, so no sequential read-ahead operations should be performed on the file by FSDs, or by the system.
        const UInt32 SYNCHRONIZE = 0x00100000;


        static private int uLastError;
        static private string uLastErrorDescription;

        /// <summary>
        /// These hold the results of the last GetFileFormat call and are zero after ClearTagValues;
        /// any value whose chunk is never reached stays zero.
        /// </summary>
        static private UInt32 uSamplingFrequency;
        static private UInt32 uBitDepth;
        static private UInt32 uChannels;
        static private UInt32 uEncoding;
        static private UInt32 uStreamSize;

        static IntPtr NULL = IntPtr.Zero;

        /// <summary>
        /// Tells the chunk loop what remains after a chunk. NONE means the reader already left the
        /// pointer at the next header, and CHECK_ALIGNMENT means only an odd pad byte remains.
        /// SEEK_TO_NEXTCHUNK means the whole data, rounded up to even, must be skipped.
        /// </summary>
        enum SF : int
        {
            NONE,
            CHECK_ALIGNMENT,
            SEEK_TO_NEXTCHUNK = 3,
        }

        [DllImport("ntdll.dll", CharSet = CharSet.Unicode)]
        static extern void RtlInitUnicodeString(out NTapi.UNICODE_STRING DestinationString, [MarshalAs(UnmanagedType.LPWStr)] string SourceString);

        /// <summary>
        /// The ObjectName pointer stored here outlives the fixed block, so the caller must pass a
        /// local UNICODE_STRING that stays in scope for as long as the attributes are used, as
        /// GetFileFormat does.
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

        [DllImport("ntdll.dll")]
        static extern UInt32 NtOpenFile(out IntPtr FileHandle, UInt32 DesiredAccess, ref NTapi.OBJECT_ATTRIBUTES ObjectAttributes, out NTapi.IO_STATUS_BLOCK IoStatusBlock, UInt32 ShareAccess, UInt32 OpenOptions);

        [DllImport("ntdll.dll")]
        static extern UInt32 NtClose(IntPtr Handle);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern IntPtr CreateFile(
         string lpFileName,
         int dwDesiredAccess,
         int dwShareMode,
         int lpSecurityAttributes,
         int dwCreationDisposition,
         int dwFlagsAndAttributes,
         int hTemplateFile);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern int ReadFile(IntPtr hFile, byte[] lpBuffer, UInt32 nNumberOfBytesToRead,
           out UInt32 lpNumberOfBytesRead, int lpOverlapped);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern int ReadFile(IntPtr hFile, UInt32[] lpBuffer, UInt32 nNumberOfBytesToRead,
           out UInt32 lpNumberOfBytesRead, int lpOverlapped);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern int SetFilePointerEx(
         IntPtr hFile,
         long liDistanceToMove,
         int nullPointer,
         int dwMoveMethod);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern int SetFilePointerEx(
         IntPtr hFile,
         long liDistanceToMove,
         ref long lpNewFilePointer,
         int dwMoveMethod);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern int CloseHandle(IntPtr hObject);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern Int32 GetDiskFreeSpace(
       string lpRootPathName,
       UInt32 zero1,
       ref UInt32 lpBytesPerSector,
       UInt32 zero2,
       UInt32 zero3);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern Int32 GetFileSizeEx(IntPtr hFile, out Int64 lpFileSize);

        [DllImport("kernel32.dll")]
        static extern UInt32 GetTickCount();

        [DllImport("ntdll.dll")]
        static extern UInt32 NtReadFile(IntPtr FileHandle, IntPtr Event, IntPtr ApcRoutine, IntPtr ApcContext, out NTapi.IO_STATUS_BLOCK IoStatusBlock, byte[] Buffer, uint Length, IntPtr ByteOffset, IntPtr Key);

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

        static public uint StreamSize
        {
            get { return uStreamSize; }
        }

        /// <summary>
        /// Duration in units of 10^-7 s, derived from the SSND data size and the COMM format.
        /// Example: 1,764,000 bytes at 16 bits, 2 channels and 44100 Hz gives 4 bytes a frame and
        /// 441,000 frames. At 10,000,000/44100 ≈ 226.76 per frame, that is about 100,000,000, or 10
        /// s. Any zero input, or a bit depth below 8, returns 0.
        /// </summary>
        static public Int64 TimeDuration
        {
            get
            {
                if (uStreamSize == 0)
                    return 0;
                if (uChannels == 0)
                    return 0;
                if (uSamplingFrequency == 0)
                    return 0;

                Int64 duration;

                duration = uBitDepth;
                duration >>= 3; //lengh of a sample in bytes
                duration *= uChannels; //la lengh of a full stream
                if (duration == 0)
                    return 0;
                duration = uStreamSize / duration;

                // Worked in float, so the result carries float rounding rather than an exact tick
                // count.
                float timeDuration = 10000000f/uSamplingFrequency;

                timeDuration *= duration;

                return (Int64)timeDuration;
            }
        }

        static private void ClearTagValues()
        {
            uSamplingFrequency = 0;
            uBitDepth = 0;
            uChannels = 0;
            uEncoding = 0;
            uStreamSize = 0;
        }

        /// <summary>
        /// Returns 0 on success, the NtOpenFile status when the open fails, or 0xC0000024 (object
        /// type mismatch) when the file is not FORM with a known form type. metaFile must be a full
        /// native path, since no root directory is given. When metaData is true, the NAME, AUTH and
        /// ID3 chunks also go to IDTag.
        /// </summary>
        static public UInt32 GetFileFormat(string metaFile, bool metaData)
        {
            ClearTagValues();
            UInt32 ntRes = 0;

            NTapi.UNICODE_STRING filePath;
            
            // The path string stays pinned until NtOpenFile returns, so the characters filePath
            // refers to stay in place while the open uses them.
            GCHandle pathHandle = GCHandle.Alloc(metaFile, GCHandleType.Pinned);
            RtlInitUnicodeString(out filePath, metaFile);

            NTapi.OBJECT_ATTRIBUTES FileAttributes;
            InitializeObjectAttributes(out FileAttributes, ref filePath, 0, NULL, NULL);
            
            UInt32 FileAccess = FILE_READ_DATA | SYNCHRONIZE; // stanard right required to succeed
            UInt32 FileOptions = 0x860; // FILE_NON_DIRECTORY_FILE | FILE_SYNCHRONOUS_IO_NONALERT | FILE_RANDOM_ACCESS;


            NTapi.IO_STATUS_BLOCK FileStatus;
            IntPtr hFile = NULL;

            // The synchronous option lets the later ReadFile and NtReadFile calls, which pass no
            // offset, continue from the current file position.
            ntRes = NtOpenFile(out hFile, FileAccess, ref FileAttributes, out FileStatus, FILE_SHARE_READ, FileOptions);
            pathHandle.Free();
            if (ntRes == 0)
            {
                UInt32 ioSize;
                UInt32[] ioBuffer = new UInt32[3];

                Int64 fileSize;
                // A failed size query leaves fileSize 0, making chunkLimit negative, so the
                // size-checked COMM, NAME, AUTH and ID3 chunks are skipped rather than read.
                if (GetFileSizeEx(hFile, out fileSize) == 0)
                    fileSize = 0;

                ReadFile(hFile, ioBuffer, 12, out ioSize, 0);
                UInt32 fourCC = ioBuffer[0];
                if (fourCC != FORM)
                {
                    ntRes = 0xC0000024;
                    goto ggExit;
                }

                UInt32 bigEndian = ioBuffer[1];
                fourCC = ioBuffer[2];

                switch (fourCC)
                {
                    case AIFF: uEncoding = 22; break;
                    case AIFC: uEncoding = 23; break;
                    // Example: in a file that starts FORM, size, COMM, the pointer is at byte 12
                    // after the header. Stepping back 4 to byte 8 lets the loop read COMM and its
                    // size as an ordinary chunk header, and the file is treated as code 22 like
                    // AIFF.
                    case COMM: //Desperate check on 1st choice section for undecalared format
                        uEncoding = 22;
                        SetFilePointerEx(hFile, -4, 0, FILE_CURRENT);
                        break;
                    default:
                        uEncoding = 0;
                        break;
                }
                if (uEncoding == 0)
                {
                    ntRes = 0xC0000024;
                    goto ggExit;
                }

                ioBuffer[2] = 0; //clear format Id
             
                String sz = String.Empty;
                SF seek = SF.NONE;
                // Each pass reads one 8-byte chunk header, and the loop ends only when fewer than
                // 8 bytes come back. Every branch must therefore leave the pointer at the next
                // header.
                while (true)
                {
                    ReadFile(hFile, ioBuffer, 8, out ioSize, 0);
                    if (ioSize != 8)
                        break;

                    fourCC = ioBuffer[0];
                    bigEndian = ioBuffer[1];
                    // Example: size bytes 00 00 00 12 read as 0x12000000 and become 18 after the
                    // swap.
                    bigEndian = Endian(bigEndian);

                    long filePosition = 0;
                    // chunkLimit is the count of bytes left after this header. Comparing sizes
                    // against it stops a corrupt size from driving a read or allocation past the
                    // file's end.
                    SetFilePointerEx(hFile, 0, ref filePosition, FILE_CURRENT);
                    Int64 chunkLimit = fileSize - filePosition;

                    switch (fourCC)
                    {
                        case COMM:
                            // COMM needs at least 18 bytes for channels, frame count, sample size
                            // and the 10-byte rate. ReadCommSection consumes exactly the stated
                            // size.
                            if (bigEndian >= 18 && bigEndian <= chunkLimit)
                                ReadCommSection(hFile, bigEndian); //read all relevant info
                            else
                                seek = SF.SEEK_TO_NEXTCHUNK;
                            break;
                        case SSND:
                            // ReadSsndSection moves past the sound data and its pad byte itself,
                            // so seek stays NONE.
                            ReadSsndSection(hFile, bigEndian); //read audio frame location
                            break;
                        case NAME:
                            // Defaulting to a full skip passes over the chunk when metadata is not
                            // wanted or its size exceeds what is left of the file.
                            seek = SF.SEEK_TO_NEXTCHUNK;
                            if (metaData == true && bigEndian <= chunkLimit)
                            {
                                ReadString(hFile, bigEndian, ref sz);
                                IDTag.Title = sz;
                                seek = SF.CHECK_ALIGNMENT;
                            }
                            break;
                        case AUTH:
                            seek = SF.SEEK_TO_NEXTCHUNK;
                            if (metaData == true && bigEndian <= chunkLimit)
                            {
                                ReadString(hFile, bigEndian, ref sz);
                                IDTag.Artist = sz;
                                seek = SF.CHECK_ALIGNMENT;
                            }
                            break;
                        case ID3H:
                            seek = SF.SEEK_TO_NEXTCHUNK;
                            if (metaData == true && bigEndian <= chunkLimit)
                            {
                                ReadChunkID3(hFile, bigEndian);
                                seek = SF.CHECK_ALIGNMENT;
                            }
                            break;
                        default:
                            seek = SF.SEEK_TO_NEXTCHUNK;
                            break;
                    }
                    // An odd data size is followed by one pad byte. Example: a skipped NAME chunk
                    // of size 5 moves 6 bytes, while a read one moves only the 1 pad byte.
                    if (seek != SF.NONE)
                    {
                        if (seek == SF.SEEK_TO_NEXTCHUNK)
                        {
                            if ((bigEndian & 0x01) != 0)
                                bigEndian++;
                            SetFilePointerEx(hFile, bigEndian, 0, FILE_CURRENT);
                            seek = SF.NONE;
                        }
                        else
                        {
                            if ((bigEndian & 0x01) != 0)
                                SetFilePointerEx(hFile, 1, 0, FILE_CURRENT);
                            seek = SF.NONE;
                        }
                    }
                }
            ggExit:
                NtClose(hFile);

            }            
            return ntRes;
        }

        /// <summary>
        /// Reads the offset and block-size fields, then sets uStreamSize to the bytes after the
        /// offset. It then jumps to the next chunk header. Example: chunk size 1,000,008 and offset
        /// 0 leave blocSize 1,000,000 once the 8 field bytes are removed. uStreamSize becomes
        /// 1,000,000 and the pointer skips those bytes.
        /// </summary>
        static int ReadSsndSection(IntPtr hfile, UInt32 blocSize)
        {
            UInt32[] ioBuffer = new UInt32[2];
            UInt32 ioSize;

            ReadFile(hfile, ioBuffer, 8, out ioSize, 0);
            if (ioSize != 8)
                return 0;

            UInt32 offset = ioBuffer[0];
            offset = Endian(offset);
            UInt32 datalenght = ioBuffer[1];
            datalenght = Endian(datalenght);

            blocSize -= 8;

            if (datalenght == 0)
                datalenght = blocSize - offset;

            uStreamSize = blocSize - offset;

            if ((blocSize & 1) != 0)
                blocSize++;
            SetFilePointerEx(hfile, blocSize, 0, FILE_CURRENT); //ignore other sections
            return 1;
        }

        /// <summary>
        /// Returns 1 only when all blocSize bytes were read, and 0 otherwise.
        /// </summary>
        static int ReadFverSection(IntPtr hfile, UInt32 blocSize)
        {
            int byteSize;

            byteSize = (int)blocSize;

            byte[] ioBuffer = new byte[byteSize];
            UInt32 ioSize;

            ReadFile(hfile, ioBuffer, blocSize, out ioSize, 0);
            if (ioSize != blocSize)
                return 0;

            UInt32 version = ioBuffer[0];
            version <<= 8;
            version |= ioBuffer[1];
            version <<= 8;
            version |= ioBuffer[2];
            version <<= 8;
            version |= ioBuffer[3];

            return 1;
        }

        /// <summary>
        /// Parses the COMM data read in one block: channels at bytes 0–1, bit depth at bytes 6–7
        /// and the 80-bit sample rate at bytes 8–17. Only the low byte of each 16-bit big-endian
        /// count is taken, so those counts range 0 to 255. A short read returns 0 and leaves the
        /// fields unchanged.
        /// </summary>
        static int ReadCommSection(IntPtr hfile, UInt32 blocSize)
        {
            int byteSize;

            byteSize = (int)blocSize;
            
            byte[] ioBuffer = new byte[byteSize];
            UInt32 ioSize;

            ReadFile(hfile, ioBuffer, blocSize, out ioSize, 0);
            if (ioSize != blocSize)
                return 0;

            uChannels = ioBuffer[1];

            UInt32 sampleLenght = ioBuffer[2]; 
            sampleLenght <<= 8;
            sampleLenght |= ioBuffer[3]; 
            sampleLenght <<= 8;
            sampleLenght |= ioBuffer[4]; 
            sampleLenght <<= 8;
            sampleLenght |= ioBuffer[5]; 

            uBitDepth = ioBuffer[7];

            byte[] extended = new byte[10];

            Array.Copy(ioBuffer,8,extended,0,10);
            uSamplingFrequency = ExtendedToUint(extended);

            // An 18-byte COMM is plain AIFF, and one shorter than 22 bytes has no room for the
            // AIFC compression tag at bytes 18–21.
            if (blocSize == 18) //AIFF
                return 1;

            if (blocSize < 22)
                return 1;

            /*  Section only present in AIFC format */
            UInt32 fourCC = BitConverter.ToUInt32(ioBuffer,18);

            // The compression tag is read little-endian to match the tag constants. NONE keeps the
            // code already set from the form type.
            switch (fourCC)
            {
                case SOWT: uEncoding = 24; break; //Little endian PCM 2's compliment
                case FL32:
                case FL64: uEncoding = 25; break; //IEEE 32 or 64 bits floating-point
                case NONE: break; //No compression
                default: uEncoding = 29; break; //Undetermined compression
            }
            return 1;
        }

        /// <summary>
        /// Reads the chunk body at the current position and passes it to IDTag.DecodeChunkID3. A
        /// failed read decodes nothing.
        /// </summary>
        static void ReadChunkID3(IntPtr hfile, UInt32 blocSize) //padded chunk on input
        {
            NTapi.IO_STATUS_BLOCK returnStatus = new NTapi.IO_STATUS_BLOCK();

            IntPtr NULL = IntPtr.Zero;

            byte[] ioBuffer = new byte[blocSize];
            UInt32 ntRes = NtReadFile(hfile, NULL, NULL, NULL, out returnStatus, ioBuffer, blocSize, NULL, NULL);
            if(ntRes != 0) //Status_Success == 0
                return ;

            IDTag.DecodeChunkID3(ioBuffer, blocSize);

            return ;

        }

        /// <summary>
        /// Maps each byte to the char with the same code (0–255), with no text decoding, so the
        /// result has exactly length characters, NULs included. Returns 0 with an empty string when
        /// nothing could be read.
        /// </summary>
        static int ReadString(IntPtr hfile, UInt32 length, ref string stringValue)
        {
            byte[] ioBuffer = new byte[length];
            UInt32 ioSize = 0;

            ReadFile(hfile, ioBuffer, length, out ioSize, 0);
            if (ioSize == 0)
            {
                stringValue = String.Empty;
                return 0;
            }

            StringBuilder sz = new StringBuilder((int)length);
            for (UInt32 n = 0; n != length; n++)
                sz.Append((char)ioBuffer[n]); 

            stringValue = sz.ToString();

            return 1;
        }

        
        /// <summary>
        /// Converts a big-endian 80-bit extended float to an integer using the top 32 mantissa bits
        /// and drops any fraction. Example for 44100: exponent bytes 40 0E give 16398 and mantissa
        /// 0xAC440000. 16398−16383−31 = −16, negated to 16, and 0xAC440000 &gt;&gt; 16 = 44100. The
        /// shift holds for values from 1 to 2^32−1.
        /// </summary>
        static uint ExtendedToUint(byte[] extended)
        {
            if (extended.Length != 10)
                return 0;

            int exponent = 0;

            int n = 0;

            int r;
            for (r = 0; r != 2; r++ )
            {
                exponent <<= 8;
                exponent |= extended[n];
                n++;
                if (r == 0)
                    exponent &= 0x7F; //sign bit
            }

            uint mantissa = 0;
            for (int y = 0; y != 4; y++)
            {
                mantissa <<= 8;
                mantissa |= extended[n];
                n++;
            }
            exponent -= 16383;
            exponent -= 31;
            exponent = -exponent;
            mantissa >>= exponent;

            return mantissa;
        }

        /// <summary>
        /// Reverses the byte order of a 32-bit value, e.g. 0x12345678 becomes 0x78563412. Applying
        /// it twice returns the input.
        /// </summary>
        static uint Endian(uint value)
        {
            uint LittleEnd = value & 0xFF;
            LittleEnd <<= 8;
            value >>= 8;
            LittleEnd |= value & 0xFF;
            LittleEnd <<= 8;
            value >>= 8;
            LittleEnd |= value & 0xFF;
            LittleEnd <<= 8;
            value >>= 8;
            LittleEnd |= value;

            return LittleEnd;
        }

        /// <summary>
        /// Turns a tag held little-endian back into four characters, lowest byte first, writing '#'
        /// for a zero byte. For example, SSND gives "SSND".
        /// </summary>
        static string UintToString(UInt32 sectionName)
        {
            StringBuilder sb = new StringBuilder(4);
            {
                char sz;
                for (int n = 0; n != 4; n++ )
                {
                    sz = (char)(sectionName & 0xFF);
                    if (sz == (char)0)
                        sz = (char)'#';
                    sb.Append(sz);
                    sectionName >>= 8;
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Inverse of UintToString: packs sz[0] into the lowest byte, so StringToUnit("COMM")
        /// equals COMM. sz needs at least four characters, or the indexing throws.
        /// </summary>
        static uint StringToUnit(string sz)
        {
            uint sectionName = sz[3];
            sectionName <<= 8;
            sectionName |= sz[2];
            sectionName <<= 8;
            sectionName |= sz[1];
            sectionName <<= 8;
            sectionName |= sz[0];

            return sectionName;
        }
    }
}
