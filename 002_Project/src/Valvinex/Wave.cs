/*
 * Reads the format of a RIFF audio file into static fields, and writes raw stereo sample buffers
 * out as WAV or AIFF-C files. GetFileFormat resets the shared state, has GetChunksPosition locate
 * the chunks and return an open handle, and parses the fmt chunk with ReadFmtSection. It can also
 * read ID3 or LIST metadata, then closes the handle with NtClose, and the read-only properties
 * report the values of the last file read. WriteWave and WriteAiffc each fill a fixed header
 * struct and write it, followed by the caller's buffer, to a fixed file name in the current
 * directory. Both return 1 on success and 0 otherwise; the AIFF-C path first makes its fields
 * big-endian with the Swap helpers.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;
using System.Text;

namespace Valvinex
{
    static partial class Wave
    {
        static readonly IntPtr NULL = IntPtr.Zero;
        static readonly IntPtr INVALID_HANDLE_VALUE = (IntPtr)(-1);
        /// <summary>
        /// Status values; GetFileFormat returns 0 on success and otherwise passes on the nonzero
        /// status it got from its helpers.
        /// </summary>
        private const UInt32 STATUS_SUCCESS = 0;
        private const UInt32 STATUS_UNSUCCESSFUL = 0xC0000001;
        private const UInt32 STATUS_NAME_TOO_LONG = 0xC0000106;
        private const UInt32 MAXSIZE = 65532;
        private const UInt32 OBJ_CASE_INSENSITIVE = 0x00000040;
        private const UInt16 WAVE_FORMAT_PCM = 0x0001;
        private const UInt16 WAVE_FORMAT_IEEE_FLOAT = 0x0003;
        private const UInt16 WAVE_FORMAT_EXTENSIBLE = 0xFFFE;
        /// <summary>
        /// Chunk identifiers held as 32-bit values, so a four-byte tag read from the file can be
        /// compared with a single integer test.
        /// </summary>
        private const UInt32 RIFF = 0x46464952;
        private const UInt32 WAVE = 0x45564157;
        private const UInt32 DATA = 0x61746164;
        private const UInt32 FMTL = 0x20746D66;
        private const UInt32 LIST = 0x5453494C;
        private const UInt32 ID3H = 0x20334449;
        private const UInt32 ID3L = 0x20336469;
        private const UInt32 FACT = 0x74636166;

        /// <summary>
        /// Results of the last GetFileFormat call, shared by every caller of this static class.
        /// ClearTagValues zeroes them all at the start of each call, so values from an earlier file
        /// never survive into a new one.
        /// </summary>
        private static UInt32 uSamplingFrequency;
        private static UInt32 uBitDepth;
        private static UInt32 uChannels;
        private static UInt32 uEncoding;
        /// <summary>
        /// Byte length of the sample data, copied from uDATAlength once the fmt chunk has parsed;
        /// TimeDuration divides it to get a frame count.
        /// </summary>
        private static Int64 uStreamSize;
        private static Int64 uFORMATposition;
        private static UInt32 uFORMATlength;
        private static Int64 uDATAposition;
        private static Int64 uDATAlength;
        private static Int64 uID3position;
        private static UInt32 uID3length;
        private static Int64 uLISTposition;
        private static UInt32 uLISTlength;
        /// <summary>
        /// Laid out in declaration order so its fields sit where the native structure puts them.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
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
        // Syscall required to get file handle

        private const UInt32 FILE_SHARE_READ = 0x00000001;
        private const UInt32 FILE_SHARE_WRITE = 0x00000002;
        private const UInt32 FILE_SHARE_DELETE = 0x00000004;
        private const UInt32 CREATE_ALWAYS = 2;
        private const UInt32 OPEN_EXISTING = 3;
        private const UInt32 FILE_ATTRIBUTE_ARCHIVE = 0x00000020;
        private const UInt32 FILE_ATTRIBUTE_NORMAL = 0x00000080;
        private const UInt32 FILE_BEGIN = 0;
        private const UInt32 FILE_CURRENT = 1;
        private const UInt32 FILE_END = 2;

        private const UInt32 FILE_SYNCHRONOUS_IO_NONALERT = 0x20;
        private const UInt32 FILE_NON_DIRECTORY_FILE = 0x40;
        private const UInt32 FILE_RANDOM_ACCESS = 0x800;

        private const UInt32 FILE_READ_DATA = 1;
        private const UInt32 FILE_READ_ATTRIBUTES = 0x00000080;

        private const UInt32 READ_CONTROL = 0x00020000;
        private const UInt32 FILE_WRITE_DATA = 2;
        private const UInt32 SYNCHRONIZE = 1048576;
        private  const UInt32 FilePositionInformation = 0x0000000E;

        /// <summary>
        /// CharSet.Unicode makes the wide-character entry point receive the path. A failed open
        /// returns INVALID_HANDLE_VALUE, not NULL, which is why callers compare against -1.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr CreateFile(
            string lpFileName,
            UInt32 dwDesiredAccess,
            UInt32 dwShareMode,
            IntPtr lpSecurityAttributes,
            UInt32 dwCreationDisposition,
            UInt32 dwFlagsAndAttributes,
            IntPtr hTemplateFile
        );

        /// <summary>
        /// Overloads of the same native read, differing only in how the destination buffer is
        /// marshalled: a word array, a byte array, or a single 32-bit value passed by reference.
        /// </summary>
        [DllImport("kernel32.dll")]
        static extern int ReadFile(
            IntPtr hFile,
            UInt32[] lpBuffer,
            UInt32 nNumberOfBytesToRead,
            out UInt32 lpNumberOfBytesRead,
            IntPtr lpOverlapped
        );

        [DllImport("kernel32.dll")]
        static extern int ReadFile(
            IntPtr hFile,
            Byte[] lpBuffer,
            UInt32 nNumberOfBytesToRead,
            out UInt32 lpNumberOfBytesRead,
            IntPtr lpOverlapped
        );

        [DllImport("kernel32.dll")]
        static extern int ReadFile(
            IntPtr hFile,
            ref Int32 lpBuffer,
            UInt32 nNumberOfBytesToRead,
            out UInt32 lpNumberOfBytesRead,
            IntPtr lpOverlapped
        );

        [DllImport("kernel32.dll")]
        static extern int ReadFile(
            IntPtr hFile,
            ref UInt32 lpBuffer,
            UInt32 nNumberOfBytesToRead,
            out UInt32 lpNumberOfBytesRead,
            IntPtr lpOverlapped
        );

        /// <summary>
        /// Two forms of the same seek: one passes a null pointer when the new position is not
        /// wanted, the other returns it through an out parameter.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern int SetFilePointerEx(
            IntPtr hFile,
            Int64 liDistanceToMove,
            IntPtr nullPointer,
            UInt32 dwMoveMethod
        );

        [DllImport("kernel32.dll")]
        private static extern int SetFilePointerEx(
            IntPtr hFile,
            Int64 liDistanceToMove,
            out Int64 lpNewFilePointer,
            UInt32 dwMoveMethod
        );

        [DllImport("kernel32.dll")]
        private static extern int WriteFile(
            IntPtr hFile,
            IntPtr lpBuffer,
            UInt32 nNumberOfBytesToWrite,
            out UInt32 lpNumberOfBytesWritten,
            IntPtr lpOverlapped
        );

        [DllImport("kernel32.dll")]
        static extern int GetSystemFileCacheSize(
            out IntPtr lpMinimumFileCacheSize,
            out IntPtr lpMaximumFileCacheSize,
            out UInt32 lpFlags
        );

        [DllImport("kernel32.dll")]
        private static extern int CloseHandle(IntPtr hObject);
        /// <summary>
        /// Native open, read and close routines are taken as delegates from ValvinexAPI.Ntdll.
        /// GetFileFormat closes its handle through NtClose rather than CloseHandle.
        /// </summary>
        static NTOPENFILE NtOpenFile = ValvinexAPI.Ntdll.NtOpenFile;
        static NTREADFILE NtReadFile = ValvinexAPI.Ntdll.NtReadFile;
        static NTCLOSE NtClose = ValvinexAPI.Ntdll.NtClose;

        /// <summary>
        /// Twelve bytes: a chunk identifier, its size and the four-byte tag that follows, as found
        /// at the start of a RIFF file.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct RIFF_SECTION
        {
            public UInt32 SectionName;
            public UInt32 SectionSize;
            public UInt32 TagName;
        }

        /// <summary>
        /// Pack = 1 is required: numSampleFrames follows a 2-byte field at offset 22, and default
        /// packing would pad it to 24. The struct would then no longer match the byte-exact chunk
        /// layout written to disk. With no padding, sizeof is 54 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct AIFFFORMAT
        {                             // BYTES FIELD PER RIFF FORMAT                                                
            public UInt32 sForm;             //  4  RIFF SIGNATURE                                           
            public UInt32 wFormSize;         //  4  OVERALL FILE SIZE MINUS 8                                
            public UInt32 sAiff;             //  4  RIFF FORMAT SIGNATURE {AIFC}
            public UInt32 sComm;             //  4  COMMON CHUNCK HEADER  {COMMON}
            public UInt32 wComSize;          //  4  COMMON CHUNCK SIZE    {18}
            public UInt16 numChannels;       //  2  MONO/STEREO     <-|
            public UInt32 numSampleFrames;   //  4  SAMPLE FRAMES    <-|-COMMON DATA CHUNK
            public UInt16 sampleSize;        //  2  DATA BIT DEPTH  <-|
            public Int16 sampleRateM;        //  2  SAMPLING FREQUENCY EXPONENT (80-BIT EXTENDED)
            public UInt64 sampleRate;        //  8  SAMPLING FREQUENCY MANTISSA
            public UInt32 sSsnd;             //  4  WAVE DATA CHUNK HEADER {SNDID}
            public UInt32 wSsndSize;         //  4  WAVE DATA CHUNCK SIZE
            public UInt32 wOffset;           //  4  SOUND OFFSET = 0
            public UInt32 wBlocSize;         //  4  BLOCK ALIGN  = 0
        }
        [StructLayout(LayoutKind.Sequential)]
        private struct WAVEFORMATEX
        {
            public UInt16 wFormatTag;
            public UInt16 nChannels;
            public UInt32 nSamplesPerSec;
            public UInt32 nAvgBytesPerSec;
            public UInt16 nBlockAlign;
            public UInt16 wBitsPerSample;
            public UInt16 cbSize;
        }
        /// <summary>
        /// No padding arises with default packing here, so sizeof is 48 bytes. The fmt body, from
        /// wFormatTag through cbSize, is 20 bytes, matching the dFmtSize that WriteWave stores.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct RIFFFORMAT
        {                            // BYTES FIELD PER RIFF FORMAT                                                
            public UInt32 sRiff;            //  4  RIFF SIGNATURE                                           
            public UInt32 dRiffSize;        //  4  OVERALL FILE SIZE MINUS 8                                
            public UInt32 sWave;            //  4  RIFF FORMAT SIGNATURE
            public UInt32 sFmt;             //  4  FORMAT CHUNCK HEADER
            public UInt32 dFmtSize;         //  4  FORMAT CHUNCK SIZE    {16}
            public UInt16 wFormatTag;       //  2  CODEC      <- |
            public UInt16 nChannels;        //  2  MONO/STEREO  <-|-FORMAT DATA CHUNK
            public UInt32 nSamplesPerSec;   //  4  SAMPLING FREQUENCY |   
            public UInt32 nAvgBytesPerSec;  //  4  WAVE CONFIG  <-   -|-{(NCH(8DPCS)*FS)/8}, BYTES PER SECOND
            public UInt16 nBlockAlign;      //  2  BLOCK ALIGN   0 |  _|-{RATIO}
            public UInt16 wBitsPerSample;   //  2  DATA BIT DEPTH _|
            public UInt32 cbSize;           //  4  NON IMPLEMENTED (WAVEFORMATEX)    <-{RESERVED}
            public UInt32 sData;            //  4  WAVE DATA CHUNCK HEADER;
            public UInt32 dDataSize;        //  4  WAVE DATA CHUNCK SIZE
        }

        public static UInt32 SamplingFrequency
        {
            get
            {
                return Wave.uSamplingFrequency;
            }
        }
        public static UInt32 BitDepth
        {
            get
            {
                return Wave.uBitDepth;
            }
        }
        public static UInt32 Channels
        {
            get
            {
                return Wave.uChannels;
            }
        }
        public static UInt32 Encoding
        {
            get
            {
                return Wave.uEncoding;
            }
        }
        public static Int64 StreamSize
        {
            get
            {
                return Wave.uStreamSize;
            }
        }
        public static Int64 DataOffset
        {
            get
            {
                return Wave.uDATAposition;
            }
        }
        /// <summary>
        /// Duration in 100-nanosecond units, computed as frames times 10,000,000 divided by the
        /// frequency. For 44100 Hz, 16 bits and 2 channels, 176400 bytes give 4 bytes per frame and
        /// 44100 frames, which is about 10,000,000 units, or one second.
        /// </summary>
        public static Int64 TimeDuration
        {
            get
            {
                // Each guard returns 0 rather than dividing by zero. A bit depth below 8 would
                // shift down to 0 bytes per sample.
                if (Wave.uStreamSize == 0)
                    return 0;
                if (Wave.uChannels == 0)
                    return 0;
                if (Wave.uSamplingFrequency == 0)
                    return 0;
                if (Wave.uBitDepth < 8)
                    return 0;
                Int64 SamplesPerChannel = Wave.uBitDepth;
                // Bytes per sample come from whole bytes only: 12 bits becomes 1 byte and 24 bits
                // becomes 3.
                SamplesPerChannel >>= 3;
                SamplesPerChannel *= Wave.uChannels;
                SamplesPerChannel = Wave.uStreamSize / SamplesPerChannel;
                // Computed in float, so very long streams lose precision before the final
                // truncation to Int64.
                float TimeDuration = 10000000f / Wave.uSamplingFrequency;
                TimeDuration *= SamplesPerChannel;
                return (Int64)TimeDuration;
            }
        }

        private static void ClearTagValues()
        {
            Wave.uSamplingFrequency = 0;
            Wave.uBitDepth = 0;
            Wave.uChannels = 0;
            Wave.uEncoding = 0;
            Wave.uStreamSize = 0;
            Wave.uFORMATposition = 0;
            Wave.uFORMATlength = 0;
            Wave.uDATAposition = 0;
            Wave.uDATAlength = 0;
            Wave.uID3position = 0;
            Wave.uID3length = 0;
            Wave.uLISTposition = 0;
            Wave.uLISTlength = 0;
            return;
        }

        /// <summary>
        /// On a nonzero status from GetChunksPosition, this returns without closing anything. Once
        /// that call succeeds, the handle belongs to this method and is closed on both remaining
        /// paths.
        /// </summary>
        public static UInt32 GetFileFormat(string MetaFile, Boolean MetaData)
        {
            Wave.ClearTagValues();
            UInt32 Status;
            IntPtr hFile = NULL;
            Status = GetChunksPosition(MetaFile, out hFile);
            if (Status != 0)
                return Status;
            // uFORMATposition is passed by reference, so ReadFmtSection can move the stored
            // position as it reads.
            Status = ReadFmtSection(hFile, uFORMATlength, ref uFORMATposition);
            if (Status != 0)
            {
                NtClose(hFile);
                return Status;
            }
            Wave.uStreamSize = Wave.uDATAlength;
            // Only one metadata source is read: an ID3 chunk takes precedence over a LIST chunk.
            // The result of either reader does not change the 0 returned.
            if (MetaData)
                // Read Metadata
                if (Wave.uID3length != 0)
                    ReadChunkID3(hFile, Wave.uID3length, ref Wave.uID3position);
                else if (Wave.uLISTlength != 0)
                    ReadChunkList(hFile, Wave.uLISTlength, ref Wave.uLISTposition);
            NtClose(hFile);
            return 0;
        }

        /// <summary>
        /// Turns a chunk identifier back into four characters, taking the bytes in the order
        /// BitConverter produces them. Each zero byte is replaced by 35 so the resulting string
        /// holds no NUL characters.
        /// </summary>
        private static String UintToString(UInt32 sectionName)
        {
            Byte[] name = BitConverter.GetBytes(sectionName);
            if (name[0] == 0)
                name[0] = (Byte)35;
            if (name[1] == 0)
                name[1] = (Byte)35;
            if (name[2] == 0)
                name[2] = (Byte)35;
            if (name[3] == 0)
                name[3] = (Byte)35;
         
            String test = System.Text.Encoding.ASCII.GetString(name);
            return test;
        }
        /// <summary>
        /// Always writes a two-channel PCM header, whatever the buffer holds. The caller's BitDepth
        /// and SamplingFrequency set the derived rate fields. The file Trackout.wav is created
        /// fresh each time, replacing any earlier one.
        /// </summary>
        unsafe public static Int32 WriteWave(IntPtr SoundBuffer, UInt32 BufferSize, UInt32 SamplingFrequency, Int32 BitDepth)
        {
            RIFFFORMAT riffHeader = new RIFFFORMAT();
            // The RIFF size excludes the first 8 bytes (the RIFF tag and the size field itself),
            // so 48 - 8 = 40 is added to BufferSize.
            UInt32 HeaderSize = (UInt32)sizeof(RIFFFORMAT) - 8;
            riffHeader.sRiff = StringToFOURCC("RIFF", 0);
            riffHeader.sWave = StringToFOURCC("WAVE", 0);
            riffHeader.sFmt = StringToFOURCC("fmt ", 0);
            riffHeader.sData = StringToFOURCC("data", 0);
            riffHeader.wFormatTag = 1;
            riffHeader.nChannels = 2;
            riffHeader.wBitsPerSample = (UInt16)BitDepth;
            riffHeader.nSamplesPerSec = SamplingFrequency;
            // Bytes per frame for two channels: 16-bit gives 16 / 8 * 2 = 4. At 44100 Hz,
            // nAvgBytesPerSec is then 4 * 44100 = 176400.
            riffHeader.nBlockAlign = (UInt16)(BitDepth / 8 * 2);
            riffHeader.nAvgBytesPerSec = riffHeader.nBlockAlign * SamplingFrequency;
            riffHeader.cbSize = 0;
            // 20 bytes, covering wFormatTag through the 4-byte cbSize field of RIFFFORMAT.
            riffHeader.dFmtSize = 0x00000014;
            riffHeader.dDataSize = BufferSize;
            riffHeader.dRiffSize = HeaderSize + BufferSize;
           
            String trackoutFile = Directory.GetCurrentDirectory() + "\\Trackout.wav";
            // Requests write access with no sharing, so other opens of the file fail while it is
            // being written.
            IntPtr hFile = CreateFile(trackoutFile, FILE_WRITE_DATA, 0, NULL, CREATE_ALWAYS, FILE_ATTRIBUTE_ARCHIVE, NULL);
            if (hFile == INVALID_HANDLE_VALUE)
                return 0;
            UInt32 NumberOfBytesToWrite = (UInt32)sizeof(RIFFFORMAT);
            UInt32 nNumberOfBytesWritten;
            RIFFFORMAT* ptr = &riffHeader;
            // The header is written straight from the stack copy through its address, so the
            // struct layout is exactly the byte layout in the file. The sample buffer is written
            // only if the header write succeeded.
            if (WriteFile(hFile, (IntPtr)ptr, NumberOfBytesToWrite, out nNumberOfBytesWritten, NULL) != 0)
            {
                NumberOfBytesToWrite = BufferSize;
                if (WriteFile(hFile, SoundBuffer, NumberOfBytesToWrite, out nNumberOfBytesWritten, NULL) == 0)
                    Marshal.GetLastWin32Error();
                else
                {
                    CloseHandle(hFile);
                    return 1;
                }
            }
            CloseHandle(hFile);
            return 0;
        }

        /// <summary>
        /// Packs the first four characters little-endian, first character in the lowest byte.
        /// Stored in memory on a little-endian machine, the value then reads back as the characters
        /// in their original order. The string must have at least four characters, or indexing
        /// throws.
        /// </summary>
        private static UInt32 StringToFOURCC(String sz, UInt32 uFlags)
        {
            UInt32 ch0 = (UInt32)sz[3];
            ch0 <<= 8;
            ch0 |= (UInt32)sz[2];
            ch0 <<= 8;
            ch0 |= (UInt32)sz[1];
            ch0 <<= 8;
            ch0 |= (UInt32)sz[0];
            return ch0;
        }

        /// <summary>
        /// AIFF stores numbers big-endian, so these helpers reverse byte order before a field is
        /// placed in the header.
        /// </summary>
        private static UInt16 Swap16(UInt16 v)
        {
            return (UInt16)((v >> 8) | (v << 8));
        }

        private static UInt32 Swap32(UInt32 v)
        {
            return (v >> 24) | ((v >> 8) & 0xFF00) | ((v << 8) & 0xFF0000) | (v << 24);
        }

        private static UInt64 Swap64(UInt64 v)
        {
            // Reverses all eight bytes: each 32-bit half is swapped, and the two halves trade
            // places.
            return ((UInt64)Swap32((UInt32)v) << 32) | Swap32((UInt32)(v >> 32));
        }

        /// <summary>
        /// Builds the header in the same way as WriteWave, but writes it as a big-endian AIFF-C
        /// FORM to Trackout.aifc in the current directory. Stereo is fixed here as well, and the
        /// same 1/0 result convention applies.
        /// </summary>
        unsafe public static Int32 WriteAiffc(IntPtr pSoundBuffer, UInt32 bufferSize, UInt32 samplingFrequency, Int32 bitDepth)
        {
            IntPtr NULL = IntPtr.Zero;
            AIFFFORMAT aiffHeader = new AIFFFORMAT();
            UInt32 HeaderSize = 0;
            // The FORM size excludes its tag and size field: 54 - 8 = 46 bytes of header are
            // counted before bufferSize.
            HeaderSize = (UInt32)sizeof(AIFFFORMAT) - 8;
            aiffHeader.sForm = StringToFOURCC("FORM", 0);
            aiffHeader.sAiff = StringToFOURCC("AIFC", 0);
            aiffHeader.sComm = StringToFOURCC("COMM", 0);
            aiffHeader.sSsnd = StringToFOURCC("SSND", 0);
            aiffHeader.numChannels = Swap16(2);
            // Frames come from bytes divided by bytes per sample and by two channels. For example,
            // 176400 / 16 = 11025, times 8 is 88200, and divided by 2 gives 44100. The first
            // division truncates.
            aiffHeader.numSampleFrames = Swap32(bufferSize / (UInt32)bitDepth * 8 / 2);
            aiffHeader.sampleSize = Swap16((UInt16)bitDepth);
            // Encodes the rate as an 80-bit extended float: a biased exponent and a 64-bit
            // mantissa whose top bit is explicit. Starting at 16383 + 63 treats the integer as
            // mantissa times 2^0, and each left shift is balanced by lowering the exponent. For
            // 44100, 48 shifts leave exponent 16398, which is 16383 + 15.
            UInt64 mantissa = samplingFrequency;
            UInt16 exponent = 0;
            // A zero rate skips the loop, which would otherwise never find a set top bit; exponent
            // and mantissa both stay 0.
            if (mantissa != 0)
            {
                exponent = 16383 + 63;
                while ((mantissa & 0x8000000000000000UL) == 0)
                {
                    mantissa <<= 1;
                    exponent--;
                }
            }
            aiffHeader.sampleRateM = (Int16)Swap16(exponent);
            aiffHeader.sampleRate = Swap64(mantissa);
            // The COMM body is 18 bytes: channels 2, frames 4, sample size 2 and the 10-byte rate.
            aiffHeader.wComSize = Swap32(18);
            aiffHeader.wSsndSize = Swap32(bufferSize);
            aiffHeader.wOffset = 0;
            aiffHeader.wBlocSize = 0;
            aiffHeader.wFormSize = Swap32(HeaderSize + bufferSize);
            
            String trackoutFile = Directory.GetCurrentDirectory() + "\\Trackout.aifc";
            IntPtr hFile = CreateFile(trackoutFile, FILE_WRITE_DATA, 0, NULL, CREATE_ALWAYS, 0, NULL);
            // Compares the handle against -1, the same value as INVALID_HANDLE_VALUE.
            if (hFile.ToInt32() == -1)
                return 0;
            UInt32 NumberOfBytesToWrite = 0;
            NumberOfBytesToWrite = (UInt32)sizeof(AIFFFORMAT);
            Int32 result = 0;
            UInt32 nNumberOfBytesWritten = 0;
            AIFFFORMAT* pSource = &aiffHeader;
            IntPtr lpBuffer = (IntPtr)pSource;
            // Writes the packed header from its stack address, then the sample buffer only if that
            // write succeeded. Any failure falls through to close the handle and return 0.
            result = WriteFile(hFile, lpBuffer, NumberOfBytesToWrite, out nNumberOfBytesWritten, NULL);
            if (result != 0)
            {
                NumberOfBytesToWrite = bufferSize;
                result = WriteFile(hFile, pSoundBuffer, NumberOfBytesToWrite, out nNumberOfBytesWritten, NULL);
                if (result == 0)
                    result = Marshal.GetLastWin32Error();
                else
                {
                    CloseHandle(hFile);
                    return 1;
                }
            }
            CloseHandle(hFile);
            return 0;
        }
    }
}
