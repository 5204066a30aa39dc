/*
 * Reads tags and format details from a DSDIFF audio file through raw Win32 handle calls, and keeps
 * them in static fields that the read-only properties expose. GetMetaData opens the file and
 * checks the FRM8 and DSD form headers. It then walks chunk headers (a 4-byte ID plus an 8-byte
 * big-endian size) in one flat loop, parsing the PROP sub-chunks as if they were top-level chunks
 * and seeking past everything else. The small Read helpers wrap ReadFile and return 0 on a
 * zero-byte read, which is how the loop stops at end of file. The ID3 readers walk frames up to
 * the tag's stated end, copying recognized frames into the shared tag fields, and format errors
 * are kept in a static code and description pair read back by GetLastError.
 */
using System;
using System.Drawing;
using System.Text;
using System.Runtime.InteropServices;

namespace Project
{
    //DSD File Format
    static class DFF
    {
        /// <summary>
        /// Groups DSD and PCM rate, buffer and stream settings in one value type; PcmBuffer and
        /// PcmBufferIndex hold native addresses as IntPtr, while Coeff is a managed array
        /// reference.
        /// </summary>
        public struct DSDWORKSPACE
        {
            public Int64 DSDSamplingFrequency;
            public Int64 PCMSampleFrequency;
            public Int32 BitDepth;
            public Int32 SampleRatio;
            public Int32 BytesAlign;
            public uint BlockSizePerChannel;
            public UInt64 PcmBufferLength;
            public UInt64 PcmBufferSize;
            public IntPtr PcmBuffer;
            public IntPtr PcmBufferIndex;
            public UInt64 DSDstream0, DSDstream1;
            public double[] Coeff;
        }

        /// <summary>
        /// Static, so one set of values serves every caller; ClearTagValues resets them at the
        /// start of GetMetaData, and the ReadChunkID3V2/V3/V4 methods fill the text fields by frame
        /// ID.
        /// </summary>
        static string uIART = "", uICRD = "", uIGNR = "", uINAM = "", uIPRD = "", uIPRT = "", uTCOM = "", uEncoding = "";
        static uint uSamplingFrequency;
        static uint uBitDepth;
        /// <summary>
        /// Defaults assume a 64-bit process until InitPrivateVar runs.
        /// </summary>
        static bool uIs64 = true;
        static bool uIs86 = false;

        #region API Declaration
        const ushort WAVE_FORMAT_PCM = 1;

        const int FILE_READ_DATA = 0x0001; // file & pipe
        const int FILE_WRITE_DATA = 0x0002; // file & pipe

        const int FILE_SHARE_READ = 0x00000001;
        const int FILE_SHARE_WRITE = 0x00000002;

        const int FILE_FLAG_NO_BUFFERING =  0x20000000;
        const int FILE_FLAG_SEQUENTIAL_SCAN = 0x08000000;

        const int CREATE_ALWAYS = 2;
        const int OPEN_EXISTING = 3;

        const int FILE_BEGIN = 0;
        const int FILE_CURRENT = 1;
        const int FILE_END = 2;

        const int PAGE_READWRITE = 0x04;
        const int PAGE_NOCACHE = 0x00000200;

        const int ERROR_BAD_FORMAT = 11; //0x00B
        
        const int CHANNEL_LEFT = 0x00;
        const int CHANNEL_RIGHT = 0x01;
        

        /// <summary>
        /// Written by SetLastError, reset by ClearLastError and returned by GetLastError.
        /// </summary>
        static int uLastError;
        static string uLastErrorDescription;

        /// <summary>
        /// The security attributes and template handle are declared as int so that passing 0
        /// supplies no value for them.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern IntPtr CreateFile(
            string lpFileName,               // file name
            int dwDesiredAccess,            // access mode
            int dwShareMode,                // share mode
            int lpSecurityAttributes,       // SD
            int dwCreationDisposition,      // how to create
            int dwFlagsAndAttributes,       // file attributes
            int hTemplateFile        // handle to template file
            );

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern int ReadFile(
                IntPtr hFile,   // handle to file
                byte[] lpBuffer,    // data buffer
                uint nNumberOfBytesToRead,  // number of bytes to read
                out uint lpNumberOfBytesRead,   // number of bytes read
                int lpOverlapped  // overlapped buffer
                );

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern int ReadFile(
            IntPtr hFile,   // handle to file
            UInt64[] lpBuffer,    // data buffer
            uint nNumberOfBytesToRead,  // number of bytes to read
            out uint lpNumberOfBytesRead,   // number of bytes read
            int lpOverlapped  // overlapped buffer
            );

        /// <summary>
        /// The ref overloads write straight into one variable, so the byte count passed must not
        /// exceed its size: 8 for UInt64, 4 for uint and 1 for byte.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern int ReadFile(
            IntPtr hFile,   // handle to file
            ref UInt64 lpBuffer,    // data buffer
            uint nNumberOfBytesToRead,  // number of bytes to read
            out uint lpNumberOfBytesRead,   // number of bytes read
            int lpOverlapped  // overlapped buffer
            );

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern int ReadFile(
            IntPtr hFile,   // handle to file
            ref uint lpBuffer,    // data buffer
            uint nNumberOfBytesToRead,  // number of bytes to read
            out uint lpNumberOfBytesRead,   // number of bytes read
            int lpOverlapped  // overlapped buffer
            );

        [DllImport("kernel32.dll", EntryPoint = "ReadFile", SetLastError = true)]
        static extern int ReadFile(
            IntPtr hFile,   // handle to file
            ref byte lpBuffer,    // data buffer
            uint nNumberOfBytesToRead,  // number of bytes to read
            out uint lpNumberOfBytesRead,   // number of bytes read
            int lpOverlapped  // overlapped buffer
            );

        /// <summary>
        /// Takes the destination as a raw address held in an Int64 instead of a managed buffer.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "ReadFile", SetLastError = true)]
        static extern int ReadFile64(
            IntPtr hFile,   // handle to file
            Int64 lpBuffer,    // data buffer
            uint nNumberOfBytesToRead,  // number of bytes to read
            out uint lpNumberOfBytesRead,   // number of bytes read
            int lpOverlapped  // overlapped buffer
            );

        /// <summary>
        /// Returns the low 32 bits of the new position; the high part is passed as 0, so moves and
        /// returned positions are 32-bit only.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern uint SetFilePointer(
            IntPtr hFile, // handle to file
            int lDistanceToMove,  // bytes to move pointer
            int lpDistanceToMoveHigh, // bytes to move pointer
            int dwMoveMethod  // starting point
            );

        /// <summary>
        /// Passing 0 for lpNewFilePointer means the new position is not returned; callers use this
        /// only for relative skips.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern uint SetFilePointerEx(
            IntPtr hFile, // handle to file
            Int64 liDistanceToMove,  // bytes to move pointer
            Int64 lpNewFilePointer, // bytes to move pointer
            int dwMoveMethod  // starting point
            );


        [DllImport("kernel32.dll", EntryPoint = "CloseHandle", SetLastError = true)]
        static extern int CloseHandle(
            IntPtr hObject   // handle to object
            );

        /// <summary>
        /// Only the bytes-per-sector output is bound to a ref variable; the other outputs are plain
        /// uint parameters.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern int GetDiskFreeSpace(
            string lpRootPathName, // root path  
            uint zero1,
            ref uint lpBytesPerSector,
            uint zero2,
            uint zero3
        );

        /// <summary>
        /// Returns nonzero on success, with the total file size in lpFileSize.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "GetFileSizeEx", SetLastError = true)]
        static extern int GetFileSizeEx(
            IntPtr hFile,           // handle to file
            out Int64 lpFileSize   // file size
            );

        /// <summary>
        /// Copies count bytes from a managed array to the raw address in dest.
        /// </summary>
        [DllImport("msvcrt.dll", EntryPoint = "memcpy")]
        static extern void memcpy(Int64 dest, byte[] src, uint count);


        [DllImport("kernel32.dll", SetLastError = false)]
        static extern void RtlZeroMemory(IntPtr Destination, long Length);

        [DllImport("kernel32.dll")]
        static extern uint GetTickCount64();

        [DllImport("utility.dll")]
        static extern void ChangeEndian(Int64 Destination, byte[] Source, Int64 Length, uint BitDepth);


        #endregion

        #region ExportFunction

        public static string Title
        {
            get { return uINAM; }
        }

        public static string Artist
        {
            get { return uIART; }
        }

        public static string Album
        {
            get { return uIPRD; }
        }

        public static string Composer
        {
            get { return uTCOM; }
        }

        public static uint SamplingFrequency
        {
            get { return uSamplingFrequency; }
        }

        public static uint BitDepth
        {
            get { return uBitDepth; }
        }

        public static string Encoding
        {
            get { return uEncoding; }
        }

        /// <summary>
        /// Hands back the stored description through the ref argument and returns the stored code,
        /// which is 0 after ClearLastError.
        /// </summary>
        public static int GetLastError(ref string ErrorDescription)
        {
            ErrorDescription = uLastErrorDescription;
            return uLastError;
        }
        #endregion

        /// <summary>
        /// Stores the code and text; when AddWin32Description is set, a short text for the code is
        /// appended. For example, (5, "Open failed", true) gives "Open failed\r\n[Access denied]",
        /// and (5, "", true) gives just "Access denied".
        /// </summary>
        static void SetLastError(int ErrorNumber, string ErrorDescription, bool AddWin32Description)
        {
            uLastError = ErrorNumber;
            uLastErrorDescription = ErrorDescription;

            if (!AddWin32Description)
            {
                return;
            }

            string s = "";
            switch (ErrorNumber)
            {
                case 2://MFC_FILE_NOT_FOUND
                    s = "File not found";
                    break;
                case 3:
                    s = "Path not found";
                    break;
                case 4:
                    s = "Too many open files";
                    break;
                case 5:
                    s = "Access denied";
                    break;
                case 14:
                    s = "Out of memory";
                    break;
                default:
                    s = "Unspecified error code:" + ErrorNumber;
                    break;
            }

            if (uLastErrorDescription == "")
            {
                uLastErrorDescription = s;
            }
            else
            {
                uLastErrorDescription = uLastErrorDescription + "\r\n[" + s + "]";
            }
        }

        static void ClearLastError()
        {
            uLastError = 0;
            uLastErrorDescription = "";
        }

        /// <summary>
        /// Sets the two flags from pointer size; any size other than 4 or 8 leaves them unchanged.
        /// </summary>
        public static void InitPrivateVar()
        {
            switch (IntPtr.Size)
            {
                case 4:
                    uIs64 = false;
                    uIs86 = true;
                    break;
                case 8:
                    uIs64 = true;
                    uIs86 = false;
                    break;
            }
        }

        /// <summary>
        /// Clears the stored error and returns 0; waveFormat is neither read nor written here.
        /// </summary>
        public static int FillSharedBuffer(string dsfFile, ref WAVEFORMATEX waveFormat)
        {
            ClearLastError();
            return 0;
        }

        /// <summary>
        /// Reads Length bytes and maps each byte to one char, with no decoding. A short read still
        /// yields Length chars, because unread slots stay '\0' in the new array; only a zero-byte
        /// read returns 0 and an empty string.
        /// </summary>
        static int ReadString(IntPtr hfile, uint Length,ref string stringValue)
        {
            byte[] data = new byte[Length];
            uint ulength = 0;
            ReadFile(hfile, data, (uint)Length, out ulength, 0);

            if(ulength==0){
                stringValue="";
                return 0;
            }

            var sb = new StringBuilder((int)Length);
            for (int i = 0; i != Length; i++)
            {
                sb.Append((char)data[i]);
            }

            stringValue = sb.ToString();
            return 1;
        }

        /// <summary>
        /// Compares against the total file size, not the bytes left after the current position; a
        /// failed size query counts as not fitting.
        /// </summary>
        static bool FitsInFile(IntPtr hfile, ulong length)
        {
            long fileSize;
            if (GetFileSizeEx(hfile, out fileSize) == 0 || fileSize < 0)
            {
                return false;
            }
            return length <= (ulong)fileSize;
        }

        /// <summary>
        /// Copies 8 bytes in machine byte order, unlike the length-taking overload below, which
        /// assembles big-endian.
        /// </summary>
        static int ReadUlong(IntPtr hfile, ref ulong UlongValue)
        {
            UlongValue = 0;
            uint nnnn = 0;
            ReadFile(hfile, ref UlongValue, 8, out nnnn, 0);

            if (nnnn == 0)
            {
                return 0;
            }

            return 1;            
        }

        static int ReadUInt(IntPtr hfile, ref uint UintValue)
        {
            UintValue = 0;
            uint nnnn = 0;
            ReadFile(hfile, ref UintValue, 4, out nnnn, 0);

            if (nnnn == 0)
            {
                return 0;
            }

            return 1;            
        }

        static int ReadByte(IntPtr hfile, ref byte ByteValue)
        {
            ByteValue = 0;
            uint nnnn = 0;
            ReadFile(hfile, ref ByteValue, 1, out nnnn, 0);

            if (nnnn == 0)
            {
                return 0;
            }

            return 1;                       
        }

        /// <summary>
        /// Assembles Length bytes big-endian: 00 2B 11 00 becomes 0x002B1100 = 2822400. When Length
        /// is above 4, the earlier bytes are shifted out and only the last four are kept.
        /// </summary>
        static int ReadUInt(IntPtr hfile, uint Length,ref uint uintValue)
        {
            uintValue = 0;
            byte[] data = new byte[Length];
            uint ulength = 0;
            ReadFile(hfile, data, (uint)Length, out ulength, 0);

            if(ulength==0){
                return 0;
            }

            for (int i = 0; i != Length; i++)
            {
                uintValue = (uint)(uintValue << 8);
                uintValue = (uint)(uintValue | data[i]);
            }

            return 1;
        }

        /// <summary>
        /// Big-endian counterpart for 64-bit values, used for the 8-byte DSDIFF chunk sizes.
        /// </summary>
        static int ReadUlong(IntPtr hfile, uint Length,ref ulong uintValue)
        {
            uintValue = 0;
            byte[] data = new byte[Length];
            uint ulength = 0;
            ReadFile(hfile, data, Length, out ulength, 0);

            if(ulength==0){
                return 0;
            }

            for (int i = 0; i != Length; i++)
            {
                uintValue = uintValue << 8;
                uintValue = uintValue | data[i];
            }

            return 1;

        }

        /// <summary>
        /// Decodes an ID3 text value from its leading bytes and trims '\0' from both ends of the
        /// result.
        /// </summary>
        static int ReadStringX(IntPtr hfile, uint szLength, ref string stringValue)
        {
            byte[] data = new byte[szLength];
            uint ulength = 0;
            ReadFile(hfile, data, szLength, out ulength, 0);

            if(ulength==0){
                stringValue="";
                return 0;
            }

            int no = 0;
            string tmp = "";
            int lLength = (int)szLength;

            // 0x01 followed by a byte-order mark skips 3 bytes (01 FF FE 41 00 gives "A"); 0x01
            // with no mark leaves the result empty. A leading FF or FE skips the 2-byte mark, 0x00
            // skips one encoding byte and uses Encoding.Default, and any other first byte decodes
            // the whole buffer with Encoding.Default.
            switch (data[0])
            {
                case 0x01:
                    no++;
                    if (data[1] == 0xff)
                    {
                        no = no + 2;
                        tmp = System.Text.Encoding.Unicode.GetString(data, no, lLength - no);
                        break;
                    }
                    if (data[1] == 0xfe)
                    {
                        no = no + 2;
                        tmp = System.Text.Encoding.BigEndianUnicode.GetString(data, no, lLength - no);
                        break;
                    }
                    break;
                case 0xff:
                    no = no + 2;
                    tmp = System.Text.Encoding.Unicode.GetString(data, no, lLength - no);
                    break;
                case 0xfe:
                    no = no + 2;
                    tmp = System.Text.Encoding.BigEndianUnicode.GetString(data, no, lLength - no);
                    break;
                case 0x00:
                    no++;
                    tmp = System.Text.Encoding.Default.GetString(data, no, lLength - no);
                    break;
                default:
                    tmp = System.Text.Encoding.Default.GetString(data, no, lLength - no);
                    break;
            }

            stringValue = tmp.Trim('\0');
            return 1;
        }

        /// <summary>
        /// Resets every tag and format field so that values from a previously read file cannot leak
        /// into the next result.
        /// </summary>
        static void ClearTagValues()
        {
            uIART = "";
            uICRD = "";
            uIGNR = "";
            uINAM = "";
            uIPRD = "";
            uIPRT = "";
            uTCOM = "";
            uSamplingFrequency = 0;
            uBitDepth = 0;
            uEncoding = "";
        }

        //Get MetaData from DSD file
        public static int GetMetaData(string dffFile)
        {
            ClearTagValues();

            IntPtr hfile = IntPtr.Zero;
            // Opens read-only and lets other readers share the file; on failure it returns 0
            // without touching the stored error.
            hfile = CreateFile(dffFile, FILE_READ_DATA, FILE_SHARE_READ, 0, OPEN_EXISTING, 0, 0);

            if (hfile.ToInt32() == -1)
            {
                return 0;
            }

            ///////////////////////FORM DSD Chunk/////////////////////////
            string strWork = ""; //ChunkID文字用
            // A file shorter than 4 bytes yields an empty string here, so it fails the FRM8 test.
            ReadString(hfile, 4, ref strWork); //ChunkID Bytes
            if (strWork != "FRM8")
            {
                SetLastError(ERROR_BAD_FORMAT, "Is not an DFF format.", false);
                CloseHandle(hfile);
                return 0;

            }

            ulong ulChunkSize = 0;
            // The form size is read only to move past it; the chunk loop runs until a header read
            // comes back empty, and ulChunkSize is reused for each chunk.
            ReadUlong(hfile, 8, ref ulChunkSize); //ChunkSize 8Bytes

            ReadString(hfile, 4, ref strWork); //formType ... DSD ID
            if (strWork != "DSD ")
            {
                SetLastError(ERROR_BAD_FORMAT, "Is not an DFF format.", false);
                CloseHandle(hfile);
                return 0;
            }

            UInt32 ulSampingFrequency = 0, ulChannelCount = 0;
            UInt32 ulFormatVersion = 0;
            UInt32 ulCompCount = 0;
            string strCompChannel = "";
            string strCompKey = "";
            string strCompValue = "";

            // Every case must leave the file position at the next 12-byte header (4-byte ID,
            // 8-byte size), or the following IDs are read from the wrong bytes.
            while (true)
            {
                if (ReadString(hfile, 4, ref strWork) == 0)
                { //ChunkID
                    break;
                }

                if (ReadUlong(hfile, 8, ref ulChunkSize) == 0)
                { //ChunkSize
                    break;
                }

                switch (strWork)
                {
                    case "FVER": //Format Version Chunk：16 Bytes(8+8)
                        // The version is assembled big-endian, so 01 05 00 00 becomes 0x01050000;
                        // the 4-byte body is then fully consumed.
                        ReadUInt(hfile, 4, ref ulFormatVersion);
                        //Bytes	Description	Value
                        //4		Format Version	01 05 00 00 (Version 1.5.00.0)", which is version 1.5.00.0
                        break;
                    // Nothing is read here, so the next pass takes the 4-byte property type "SND "
                    // as a chunk ID; the case below undoes the extra size read.
                    case "PROP":
                        // PROPERTY CHUNK：（n Bytes）
                        //ChunkSize = 4+n (4 is for type which is shown below and n is the SubChunks size.) 
                        // type：4Bytes "SND “, property type. So far only “SND “ is valid.
                        // n：SubChunks
                        break;
                    case "SND ":
                        //sampling frequency, channel count and chunk ID
                        SetFilePointer(hfile, -8, 0, FILE_CURRENT);//Chunkサイズ
                        break;
                    case "FS  ":
                        ReadUInt(hfile, 4, ref ulSampingFrequency);
                        // Integer division names the rate as a multiple of 44100: 2822400 / 44100
                        // = 64 gives "DSD64", and 5644800 gives "DSD128".
                        ulong freq = ulSampingFrequency / 44100;
                        uEncoding = "DSD" + freq;
                        uSamplingFrequency = ulSampingFrequency;
                        uBitDepth = 1;
                        break;
                    case "CHNL":
                        // type={ “CHNL”, channel count, {chID }}
                        // CHNL: 4 ByytesはセクションをCHNLで開始
                        // Channel count : 2 Bytes 2chデータはST
                        if (ulChunkSize < 2 || !FitsInFile(hfile, ulChunkSize))
                        {
                            SetLastError(ERROR_BAD_FORMAT, "Is not an DFF format.", false);
                            CloseHandle(hfile);
                            return 0;
                        }
                        // For stereo with size 10, this reads a count of 2, and the remaining 8
                        // bytes (the channel IDs) are read as one string so the chunk is fully
                        // consumed.
                        ReadUInt(hfile, 2, ref ulChannelCount);
                        ulCompCount=(uint)ulChunkSize-2;
                        ReadString(hfile,ulCompCount,ref strCompChannel);
                        break;
                    case "CMPR":
                        // The body must hold at least the 4-byte type and the 1-byte name length.
                        if (ulChunkSize < 5 || !FitsInFile(hfile, ulChunkSize))
                        {
                            SetLastError(ERROR_BAD_FORMAT, "Is not an DFF format.", false);
                            CloseHandle(hfile);
                            return 0;
                        }
                        ReadString(hfile, 4, ref strCompKey);

                        // ulChunkSize now tracks the bytes still unread in this chunk. For size 20
                        // with a 14-byte name: 20 − 4 = 16, minus 1 = 15, minus 14 = 1 byte left
                        // to read below.
                        ulChunkSize -= 4;
                        ReadUInt(hfile, 1, ref ulCompCount);
                        ulChunkSize--;
                        // A name length larger than what remains of the chunk is treated as a
                        // malformed file.
                        if (ulCompCount > ulChunkSize)
                        {
                            SetLastError(ERROR_BAD_FORMAT, "Is not an DFF format.", false);
                            CloseHandle(hfile);
                            return 0;
                        }
                        ReadString(hfile,ulCompCount,ref strCompValue);

                        ulChunkSize = (ulChunkSize - ulCompCount);
                        if (ulChunkSize == 0)
                        {
                            break;
                        }
                        ulCompCount = (uint)ulChunkSize;
                        // Reads the leftover bytes only to move past them; the value placed in
                        // ulCompCount is not used afterwards.
                        ReadUInt(hfile, ulCompCount, ref ulCompCount);
                        break;
                    case "ID3 ":
                        // The ID3 chunk is passed, with its size, to IDTag.ReadChunkID3 using the
                        // same handle; the next header is read from wherever that call leaves the
                        // position.
                        IDTag.ReadChunkID3(hfile, (long)ulChunkSize);
                        break;
                    default:
                        // Chunk bodies are padded to an even length, so an odd size is rounded up:
                        // size 7 skips 8 bytes.
                        if ((ulChunkSize & 0x01) == 0x01)
                        {
                            ulChunkSize++;
                        }
                        SetFilePointerEx(hfile, (long)ulChunkSize, 0, FILE_CURRENT);
                        break;
                }

            }
            // Reached on any loop exit, including a truncated final header, so an early end of
            // file still returns 1.
            CloseHandle(hfile);
            return 1;
        }

        /// <summary>
        /// Expects the position at an ID3 tag header: it reads "ID3", the major version byte, then
        /// two bytes (revision and flags) that are discarded. A wrong marker or an unhandled
        /// version returns with the position wherever those reads left it.
        /// </summary>
        static void ReadChunkID3(IntPtr hfile)
        {
            string strTmp = "";
            byte bVersion = 0;
            byte bTmp = 0;
            ReadString(hfile, 3, ref strTmp);
            if (strTmp != "ID3")
            {
                return;
            }

            ReadByte(hfile, ref bVersion);
            ReadByte(hfile, ref bTmp);
            ReadByte(hfile, ref bTmp);

            switch (bVersion)
            {
                case 2:
                    ReadChunkID3V2(hfile);
                    break;
                case 3:
                    ReadChunkID3V3(hfile);
                    break;
                case 4:
                    ReadChunkID3V4(hfile);
                    break;
                default:
                    break;
            }


            return;
        }

        static void ReadChunkID3V4(IntPtr hfile)
        {
            string key = "", value = "";
            uint tagSize = 0;
            uint totalLen = 0;
            uint flags = 0;

            // The tag size is read as a plain 4-byte big-endian value.
            ReadUInt(hfile, 4, ref totalLen);
            uint lastedPos=0;
            // The end of the frame area is the position right after the size field plus totalLen;
            // a header ending at 1000 with totalLen 500 makes frames read until the position
            // reaches 1500.
            lastedPos = SetFilePointer(hfile, 0, 0, FILE_CURRENT) + totalLen;

            // Runs at least once; each pass consumes a 10-byte frame header (ID, size, flags) and
            // then the frame body.
            do
            {
                ReadString(hfile, 4, ref key);
                ReadUInt(hfile, 4, ref tagSize);
                // A zero size, a size beyond the whole tag, or a size beyond the file ends the
                // walk by jumping to the tag end.
                if (tagSize == 0 || tagSize > totalLen || !FitsInFile(hfile, tagSize))
                {
                    SetFilePointer(hfile, (int)lastedPos, 0, FILE_BEGIN);
                    break;
                }
                // The two flag bytes are read and not otherwise used.
                ReadUInt(hfile, 2, ref flags);
                ReadStringX(hfile, tagSize, ref value);

                // Frame IDs not listed are read in full and discarded, which keeps the position
                // aligned on the next frame.
                switch (key)
                {
                    case "TPE1":
                        uIART = value;
                        break;
                    case "TYER":
                        uICRD = value;
                        break;
                    case "TCON":
                        uIGNR = value;
                        break;
                    case "TIT2":
                        uINAM = value;
                        break;
                    case "TALB":
                        uIPRD = value;
                        break;
                    case "TRCK":
                        uIPRT = value;
                        break;
                    case "TCOM":
                        uTCOM = value;
                        break;
                }
            }
            while (SetFilePointer(hfile, 0, 0, FILE_CURRENT) < lastedPos);

            return;
        }

        static void ReadChunkID3V3(IntPtr hfile)
        {
            string key = "", value = "";
            uint tagSize = 0;
            uint totalLen = 0;
            uint flags = 0;

            // totalLen comes from the fixed 4-byte overload, which copies bytes in machine order;
            // the frame sizes inside the loop are assembled big-endian.
            ReadUInt(hfile, ref totalLen);
            uint lastedPos=0;
            lastedPos = SetFilePointer(hfile, 0, 0, FILE_CURRENT) + totalLen;

            // Same walk as the version 4 reader: a 4-byte ID, a 4-byte size, 2 flag bytes, then
            // the body.
            do
            {
                ReadString(hfile, 4, ref key);
                ReadUInt(hfile, 4, ref tagSize);
                if (tagSize == 0 || tagSize > totalLen || !FitsInFile(hfile, tagSize))
                {
                    SetFilePointer(hfile, (int)lastedPos, 0, FILE_BEGIN);
                    break;
                }
                ReadUInt(hfile, 2, ref flags);
                ReadStringX(hfile, tagSize, ref value);

                switch (key)
                {
                    case "TPE1":
                        uIART = value;
                        break;
                    case "TYER":
                        uICRD = value;
                        break;
                    case "TCON":
                        uIGNR = value;
                        break;
                    case "TIT2":
                        uINAM = value;
                        break;
                    case "TALB":
                        uIPRD = value;
                        break;
                    case "TRCK":
                        uIPRT = value;
                        break;
                    case "TCOM":
                        uTCOM = value;
                        break;
                }
            }
            while (SetFilePointer(hfile, 0, 0, FILE_CURRENT) < lastedPos);

            return;
        }

        /// <summary>
        /// Version 2 frames use a 6-byte header (3-byte ID, 3-byte big-endian size) with no flag
        /// bytes, so size bytes 00 00 0A mean a 10-byte body.
        /// </summary>
        static void ReadChunkID3V2(IntPtr hfile)
        {
            string key = "", value = "";
            uint tagSize = 0;
            uint totalLen = 0;

            ReadUInt(hfile, 4, ref totalLen);
            uint lastedPos = 0;
            lastedPos = SetFilePointer(hfile, 0, 0, FILE_CURRENT) + totalLen;
            do
            {
                ReadString(hfile, 3, ref key);
                ReadUInt(hfile, 3, ref tagSize);
                // The same bounds check as the later versions ends the walk at the tag end.
                if (tagSize == 0 || tagSize > totalLen || !FitsInFile(hfile, tagSize))
                {
                    SetFilePointer(hfile, (int)lastedPos, 0, FILE_BEGIN);
                    break;
                }
                ReadStringX(hfile, tagSize, ref value);

                switch (key)
                {
                    case "TP1":
                        uIART = value;
                        break;
                    case "TYE":
                        uICRD = value;
                        break;
                    case "TCON":
                        uIGNR = value;
                        break;
                    case "TT2":
                        uINAM = value;
                        break;
                    case "TAL":
                        uIPRD = value;
                        break;
                    case "TRK":
                        uIPRT = value;
                        break;
                    case "TCM":
                        uTCOM = value;
                        break;
                }
            }
            while (SetFilePointer(hfile, 0, 0, FILE_CURRENT) < lastedPos);

            return;
        }
    }
}
