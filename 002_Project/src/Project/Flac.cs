/*
 * Decodes a whole FLAC file into interleaved little-endian PCM and reads its tags.
 * FillSharedBuffer checks the 'fLaC' signature, starts DecodeFlac on a worker thread and waits for
 * it. The worker loads the entire file into a VirtualAlloc block and runs FlacDecode, while the
 * caller polls uThreadState until it becomes ReturnOK or ReturnError. All decoding goes through
 * one set of static bit reader fields (uFlacBuffer, uBitReader, uBitReaderLength,
 * uFlacBufferIndex), so decodes share that state. GetMetaData separately reopens the file with
 * Win32 reads to fill the tag fields behind the properties. Errors are kept in uLastError and its
 * description and read back with GetLastError.
 */
using System;
using System.Text;
using System.Threading;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Project
{
    static partial class Flac
    {
        #region Variables

        private const string FLAC_EXEx64 = "x64\\flac.exe";
        private const string FLAC_EXEx86 = "x86\\flac.exe";

        /// <summary>
        /// Win32 CreateFile access, sharing and creation values and SetFilePointerEx move methods,
        /// passed as raw integers to the imports below.
        /// </summary>
        private const int FILE_READ_DATA = 0x0001;
        private const int FILE_WRITE_DATA = 0x0002;
        private const int FILE_SHARE_READ = 0x00000001;
        private const int FILE_SHARE_WRITE = 0x00000002;
        private const int FILE_FLAG_NO_BUFFERING = 0x20000000;
        private const int FILE_FLAG_SEQUENTIAL_SCAN = 0x08000000;
        private const int CREATE_ALWAYS = 2;
        private const int OPEN_EXISTING = 3;
        private const int FILE_BEGIN = 0;
        private const int FILE_CURRENT = 1;
        private const int FILE_END = 2;

        /// <summary>
        /// VirtualAlloc allocation and protection flags; DecodeFlac commits and reserves the file
        /// buffer in one call and frees it with MEM_RELEASE.
        /// </summary>
        private const uint MEM_COMMIT = 0x1000;
        private const uint MEM_RESERVE = 0x2000;
        private const uint MEM_RELEASE = 0x8000;
        private const uint PAGE_READWRITE = 0x0004;
        private const uint PAGE_NOCACHE = 0x00000200;

        private const uint GMEM_FIXED = 0x0000;
        private const uint GMEM_ZEROINIT = 0x0040;
        private const uint GPTR = (GMEM_FIXED | GMEM_ZEROINIT);

        /// <summary>
        /// Code stored in uLastError for format rejections, so callers can tell a bad file apart
        /// from a Win32 I/O error code.
        /// </summary>
        private const int ERROR_BAD_FORMAT = 11;
        /// <summary>
        /// Last error code and text, written by both the UI thread and the decoder thread;
        /// ClearLastError resets both at the start of FillSharedBuffer.
        /// </summary>
        private static int uLastError = 0;
        private static string uLastErrorDescription = null;

        /// <summary>
        /// Filled from STREAMINFO by both GetMetaData and the decoder, and zeroed by
        /// ClearTagValues.
        /// </summary>
        private static uint uSamplingFrequency = 0;
        private static uint uBitDepth = 0;

        /// <summary>
        /// Tag values filled by ReadVorbisComment from the matching Vorbis comment field, e.g.
        /// ARTIST into uIART and TITLE into uINAM; reset to empty by ClearTagValues.
        /// </summary>
        private static string uIART = string.Empty;
        private static string uICRD = string.Empty;
        private static string uIGNR = string.Empty;
        private static string uINAM = string.Empty;
        private static string uIPRD = string.Empty;
        private static string uIPRT = string.Empty;
        private static string uTCOM = string.Empty;
        private static string uEncoding = string.Empty;

        /// <summary>
        /// Row k holds the coefficients of the order-k fixed predictor, newest sample first; e.g.
        /// row 2 predicts x[i] = 2*x[i-1] - x[i-2]. Only the first k entries of row k are read.
        /// </summary>
        private static readonly int[,] FIXED_PREDICTION_COEFFICIENTS = {
            {0, 0, 0, 0},
            {1, 0, 0, 0},
            {2, -1, 0, 0},
            {3, -3, 1, 0},
            {4, -6, 4, -1}};

        /// <summary>
        /// Decoder input: the path handed from FillSharedBuffer to the worker thread, and the whole
        /// file in unmanaged memory once loaded.
        /// </summary>
        private static string uFlacName = null;
        private static IntPtr uFlacBuffer = IntPtr.Zero;
        /// <summary>
        /// Bit reader state: uBitReaderSize is the file length in bytes and bounds
        /// uFlacBufferIndex, the next byte to load; uBitReader holds up to 64 unread bits
        /// left-justified, and uBitReaderLength counts them.
        /// </summary>
        private static long uBitReaderSize = 0;
        private static UInt64 uBitReader = 0;
        private static int uBitReaderLength = 0;
        private static int uFlacBufferIndex = 0;

        private static long[][] uSamples = null;
        /// <summary>
        /// Written by the decoder thread and polled by FillSharedBuffer; Running means the decode
        /// has not finished yet.
        /// </summary>
        private static WasapiThreadState uThreadState = WasapiThreadState.Unknow;

        /// <summary>
        /// Set by InitPrivateVar from the process pointer size.
        /// </summary>
        private static bool uIs64 = true;
        private static bool uIs86 = false;
        #endregion

        #region Functions imported from kernel32.dll
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern System.IntPtr CreateFile(string lpFileName, Int32 dwDesiredAccess, Int32 dwShareMode, Int32 lpSecurityAttributes, Int32 dwCreationDisposition, Int32 dwFlagsAndAttributes, Int32 hTemplateFile);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern int ReadFile(IntPtr hFile, byte[] lpBuffer, uint nNumberOfBytesToRead, out uint lpNumberOfBytesRead, int lpOverlapped);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern int ReadFile(IntPtr hFile, ref uint lpBuffer, uint nNumberOfBytesToRead, out uint lpNumberOfBytesRead, int lpOverlapped);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern int ReadFile(IntPtr hFile, IntPtr lpBuffer, uint nNumberOfBytesToRead, out uint lpNumberOfBytesRead, int lpOverlapped);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern int SetFilePointerEx(IntPtr hFile, long liDistanceToMove, int nullPointer, int dwMoveMethod);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern int CloseHandle(IntPtr hObject);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern int GetFileSizeEx(IntPtr hFile, out long lpFileSize);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern IntPtr GlobalAlloc(uint uFlags, long dwBytes);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern int GlobalFree(IntPtr hMem);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern IntPtr VirtualAlloc(Int32 lpAddress, UIntPtr dwSize, UInt32 flAllocationType, UInt32 flProtect);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern int VirtualFree(IntPtr lpAddress, UIntPtr dwSize, UInt32 dwFreeType);

        [DllImport("kernel32.dll")]
        static extern uint GetTickCount();
        #endregion

        /// <summary>
        /// Records an error code and text; when AddWin32Description is set, a short text for a few
        /// common Win32 codes, or a generic line with the number for any other code, is appended in
        /// brackets, or used alone if the description is empty.
        /// </summary>
        private static void SetLastError(int ErrorNumber, string ErrorDescription, bool AddWin32Description)
        {
            uLastError = ErrorNumber;
            uLastErrorDescription = ErrorDescription;
            if (!AddWin32Description)
            {
                return;
            }

            string AnsiResult = string.Empty;
            switch (ErrorNumber)
            {
                case 2:
                    AnsiResult = "File not found";
                    break;
                case 3:
                    AnsiResult = "Path not found";
                    break;
                case 4:
                    AnsiResult = "Too many open files";
                    break;
                case 5:
                    AnsiResult = "Access denied";
                    break;
                case 14:
                    AnsiResult = "Out of memory";
                    break;
                default:
                    AnsiResult = "Unspecified error code:" + ErrorNumber.ToString();
                    break;
            }

            if (uLastErrorDescription != string.Empty)
            {
                uLastErrorDescription += "\r\n[" + AnsiResult + "]";
            }
            else
            {
                uLastErrorDescription = AnsiResult;
            }
        }

        private static void ClearLastError()
        {
            uLastError = 0;
            uLastErrorDescription = string.Empty;
        }

        /// <summary>
        /// Returns the last code, 0 after a successful load, and passes its text out through
        /// ErrorDescription.
        /// </summary>
        public static int GetLastError(ref string ErrorDescription)
        {
            ErrorDescription = uLastErrorDescription;
            return uLastError;
        }
        
        /// <summary>
        /// Sets the bitness flags from IntPtr.Size: 4 bytes means a 32-bit process, 8 a 64-bit one;
        /// any other size leaves them as they were.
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
        /// Resets tags and stream values before a metadata read, so fields absent from the new file
        /// don't keep the previous file's values.
        /// </summary>
        private static void ClearTagValues()
        {
            uIART = string.Empty;
            uICRD = string.Empty;
            uIGNR = string.Empty;
            uINAM = string.Empty;
            uIPRD = string.Empty;
            uIPRT = string.Empty;
            uTCOM = string.Empty;
            uSamplingFrequency = 0;
            uBitDepth = 0;
            uEncoding = "PCM(flac)";
        }

        public static string Title
        {
            get
            {
                return uINAM;
            }
        }

        public static string Artist
        {
            get
            {
                return uIART;
            }
        }

        public static string Album
        {
            get
            {
                return uIPRD;
            }
        }

        public static string Composer
        {
            get
            {
                return uTCOM;
            }
        }

        public static uint SamplingFrequency
        {
            get
            {
                return uSamplingFrequency;
            }
        }

        public static uint BitDepth
        {
            get
            {
                return uBitDepth;
            }
        }

        public static string Encoding
        {
            get
            {
                return uEncoding;
            }
        }

        /// <summary>
        /// Loads and decodes fileName on a worker thread and blocks until it ends, returning 1 on
        /// success and 0 on failure; the PCM goes to the PcmBuffer block, and rate and bit depth
        /// come back through the ref parameters.
        /// </summary>
        public static int FillSharedBuffer(string fileName, ref uint SamplingFrequency, ref uint BitDepth)
        {
            Int32 res = 0;
            UInt32 dwRead = 0;
            // Only the first 4 of these 16 bytes are checked, against the 'fLaC' signature.
            byte[] wavBuffer = new byte[16];
            ClearLastError();

            // This handle serves only the signature check and is closed straight away; DecodeFlac
            // opens the file again itself.
            IntPtr hFile = CreateFile(fileName, FILE_READ_DATA, FILE_SHARE_READ, 0, OPEN_EXISTING, 0, 0);
            if ((int)hFile == -1)
            {
                uLastError = Marshal.GetLastWin32Error();
                return 0;
            }

            res = ReadFile(hFile, wavBuffer, (UInt32)wavBuffer.Length, out dwRead, 0);
            res = CloseHandle(hFile);
            if (ToString(wavBuffer, 4) != "fLaC")
            {
                SetLastError(ERROR_BAD_FORMAT, "Is not a flac file.", false);
                return 0;
            }

            // Handed to DecodeFlac through this static field, since the thread start routine takes
            // no arguments.
            uFlacName = fileName;
            // Set before the start, so the wait below can't see the previous load's state.
            uThreadState = WasapiThreadState.Running;
            
            Thread tFLAC = new Thread(DecodeFlac)
            {
                Name = "Flac decoder",
                Priority = System.Threading.ThreadPriority.Normal
            };
            tFLAC.Start();
            // Polls every 200 ms; Application.DoEvents starts after the first second and then
            // repeats about every 680 ms, so the window keeps processing messages and progress
            // updates during the decode.
            uint aTimer = GetTickCount() + 1000;
            UserConfig.SetProgressValue(5, 100);
            do
            {
                Thread.Sleep(200);
                // In a do-while, continue still evaluates the loop condition, so the state is
                // checked on every 200 ms tick.
                if (GetTickCount() <= aTimer)
                {
                    continue;
                }

                Application.DoEvents();
                aTimer = GetTickCount() + 680;
            } while (uThreadState == WasapiThreadState.Running);

            // Copied whatever the outcome; after a failure they hold whatever the decoder or an
            // earlier load left there.
            SamplingFrequency = uSamplingFrequency;
            BitDepth = uBitDepth;
            res = 1;
            // Any state other than ReturnError counts as success.
            if (uThreadState == WasapiThreadState.ReturnError)
            {
                res = 0;
            }

            return res;
        }

        /// <summary>
        /// Reads tags and stream values from the metadata blocks without decoding audio; returns 0
        /// if the file can't be opened or lacks the 'fLaC' signature, otherwise 1.
        /// </summary>
        public static int GetMetaData(string metaFile)
        {
            ClearTagValues();
            IntPtr hFile = IntPtr.Zero;

            hFile = CreateFile(metaFile, FILE_READ_DATA, FILE_SHARE_READ, 0, OPEN_EXISTING, 0, 0);
            if ((int)hFile == -1)
            {
                return 0;
            }

            UInt32 dwRead = 0;
            byte[] buffer = new byte[4];

            ReadFile(hFile, buffer, 4, out dwRead, 0);
            if (ToString(buffer, 4) != "fLaC")
            {
                CloseHandle(hFile);
                return 0;
            }

            Int32 BlockType = 0;
            Int32 BlockLength = 0;
            bool IsLastMetaBlock = false;

            while (!IsLastMetaBlock)
            {
                ReadFile(hFile, buffer, 4, out dwRead, 0);
                if (dwRead != 4)
                {
                    break;
                }
                // Each block header is 4 big-endian bytes: the top bit marks the last block, the
                // next 7 bits give the type and the low 24 bits the body length.
                UInt32 val = To32Bit(buffer);
                if ((buffer[0] & 0x80) != 0)
                {
                    IsLastMetaBlock = true;
                }

                BlockType = buffer[0] & 0x7F;
                BlockLength = (int)(val & 0x00FFFFFF);

                // Type 0 is STREAMINFO and type 4 the Vorbis comment block; their readers advance
                // the handle through the body field by field, while any other type is skipped by
                // its length.
                switch (BlockType)
                {
                    case 0:
                        ReadStreamInfo(hFile);
                        break;
                    case 4:
                        ReadVorbisComment(hFile);
                        break;
                    default:
                        SetFilePointerEx(hFile, BlockLength, 0, FILE_CURRENT);
                        break;
                }
            }

            CloseHandle(hFile);
            return 1;
        }

        /// <summary>
        /// Parses the 34-byte STREAMINFO body from the handle; of its fields only the sampling
        /// frequency and bit depth are stored.
        /// </summary>
        private static int ReadStreamInfo(IntPtr hflac)
        {
            byte[] buffer = new byte[4];
            UInt32 dwRead = 0;

            ReadFile(hflac, buffer, 2, out dwRead, 0);
            UInt32 MinimumBlockSizeInSamples = To16Bit(buffer);

            ReadFile(hflac, buffer, 2, out dwRead, 0);
            UInt32 MaximumBlockSizeInSamples = To16Bit(buffer);

            ReadFile(hflac, buffer, 3, out dwRead, 0);
            UInt32 MinimumFrameSizeInBytes = To24Bit(buffer);

            ReadFile(hflac, buffer, 3, out dwRead, 0);
            UInt32 MaximumFrameSizeInBytes = To24Bit(buffer);

            // These 4 bytes pack a 20-bit rate, 3 bits of channels minus one, 5 bits of depth
            // minus one and the top 4 bits of the sample count; e.g. 0A C4 42 F0 gives 0x0AC442 >>
            // 4 = 44100 Hz and ((0x0AC442F0 >> 4) & 31) + 1 = 16 bits.
            ReadFile(hflac, buffer, 4, out dwRead, 0);
            uSamplingFrequency = To24Bit(buffer) >> 4;

            // Holds the stored 3-bit field, which is the channel count minus one; (0x42 & 15) >> 1
            // = 1 for stereo.
            UInt32 NumberOfChannels = (UInt32)((buffer[2] & 15) >> 1);
            uBitDepth = ((To32Bit(buffer) >> 4) & 31) + 1;

            // Top 4 bits of the 36-bit total sample count, joined below with the next 32 bits.
            ulong val_15_16 = (buffer[3] & (ulong)15) << 32;

            ReadFile(hflac, buffer, 4, out dwRead, 0);
            UInt32 val_32_63 = To32Bit(buffer);
            ulong TotalNumberOfSamples = val_15_16 | val_32_63;

            // The 16-byte MD5 signature is read only to move past it.
            byte[] md5Value = new byte[16];
            ReadFile(hflac, md5Value, 16, out dwRead, 0);
            return 1;
        }
        
        /// <summary>
        /// Big-endian helpers: the first byte is the most significant, e.g. 0x01 0x02 gives 0x0102.
        /// </summary>
        private static UInt32 To16Bit(byte[] data)
        {
            return (UInt32)((data[0] << 8) | data[1]);
        }

        private static UInt32 To24Bit(byte[] data)
        {
            return (UInt32)(((data[0] << 8 | data[1]) << 8) | data[2]);
        }
        
        /// <summary>
        /// Parses a Vorbis comment block from the handle and stores recognised fields. Unlike block
        /// headers its length fields are little-endian, and reading them straight into a uint
        /// matches that byte order on little-endian Windows. Returns 0 on a short read or a length
        /// over 0x00FFFFFF, the largest a metadata block can hold.
        /// </summary>
        private static int ReadVorbisComment(IntPtr hflac)
        {
            // Starts at 32 KB and is replaced by a larger array when a vendor string or comment is
            // longer; it never shrinks.
            byte[] buffer = new byte[32768];
            UInt32 dwRead = 0;
            uint VendorLength = 0;

            string vendorString = string.Empty;
            uint UserCommentListLength = 0;
            string UserComment = string.Empty;
            string fieldName = string.Empty;
            string fieldValue = string.Empty;

            ReadFile(hflac, ref VendorLength, 4, out dwRead, 0);
            if (dwRead != 4 || VendorLength > 0x00FFFFFF)
            {
                return 0;
            }
            if (VendorLength > buffer.Length)
            {
                buffer = new byte[VendorLength];
            }
            ReadFile(hflac, buffer, VendorLength, out dwRead, 0);
            // The vendor string is read only to move past it.
            vendorString = ToString(buffer, (int)dwRead);

            ReadFile(hflac, ref UserCommentListLength, 4, out dwRead, 0);
            if (dwRead != 4)
            {
                return 0;
            }
            // VendorLength is reused as the length of each comment.
            for (uint i = 0; i != UserCommentListLength; i++)
            {
                ReadFile(hflac, ref VendorLength, 4, out dwRead, 0);
                if (dwRead != 4 || VendorLength > 0x00FFFFFF)
                {
                    return 0;
                }
                if (VendorLength > buffer.Length)
                {
                    buffer = new byte[VendorLength];
                }
                ReadFile(hflac, buffer, VendorLength, out dwRead, 0);
                if (dwRead != VendorLength)
                {
                    return 0;
                }
                // Comments are UTF-8 'NAME=value' pairs; only the bytes just read are decoded,
                // since the buffer may still hold bytes of a longer earlier comment.
                string comment = System.Text.Encoding.UTF8.GetString(buffer, 0, (int)VendorLength);
                fieldValue = GetFieldValue(comment, ref fieldName, ref fieldValue);

                // Names are matched case-sensitively and only in upper case; unknown names and
                // comments without '=' change nothing, and a later duplicate overwrites an earlier
                // one.
                switch (fieldName)
                {
                    case "ARTIST":
                        uIART = fieldValue;
                        break;
                    case "DATE":
                        uICRD = fieldValue;
                        break;
                    case "GENRE":
                        uIGNR = fieldValue;
                        break;
                    case "TITLE":
                        uINAM = fieldValue;
                        break;
                    case "ALBUM":
                        uIPRD = fieldValue;
                        break;
                    case "TRACKNUMBER":
                        uIPRT = fieldValue;
                        break;
                    case "COMPOSER":
                        uTCOM = fieldValue;
                        break;
                }
            }

            return 1;
        }

        private static UInt32 To32Bit(byte[] data)
        {
            return (UInt32)(((data[0] << 8 | data[1]) << 8 | data[2]) << 8 | data[3]);
        }

        /// <summary>
        /// Splits at the first '=', so 'TITLE=a=b' gives name 'TITLE' and value 'a=b'; without '='
        /// both come back empty. The value is returned as well as passed out.
        /// </summary>
        private static string GetFieldValue(string comment, ref string fieldName, ref string fieldValue)
        {
            if (!comment.Contains("="))
            {
                fieldName = string.Empty;
                fieldValue = string.Empty;
                return string.Empty;
            }

            int pos = comment.IndexOf("=");
            fieldName = comment.Substring(0, pos);
            fieldValue = comment.Substring(pos + 1);
            return fieldValue;
        }

        /// <summary>
        /// Trims NUL characters from both ends, so zero bytes left after a short read don't stay in
        /// the string.
        /// </summary>
        private static string ToString(byte[] data, int length)
        {
            return System.Text.Encoding.Default.GetString(data, 0, length).Trim('\0');
        }

        /// <summary>
        /// Worker thread body: loads the whole file into a VirtualAlloc buffer, runs FlacDecode
        /// over it, then publishes ReturnOK or ReturnError in uThreadState and frees the buffer.
        /// </summary>
        private static void DecodeFlac()
        {
            int res = 0;
            uThreadState = WasapiThreadState.Running;

            IntPtr hFile = CreateFile(uFlacName, FILE_READ_DATA, FILE_SHARE_READ, 0, OPEN_EXISTING, 0, 0);
            if ((int)hFile == -1)
            {
                SetLastError(Marshal.GetLastWin32Error(), string.Empty, true);
                res = 0;
            }
            else
            {
                GetFileSizeEx(hFile, out uBitReaderSize);
                // Rounds the allocation up to the next multiple of 8 bytes, always adding at least
                // one byte: a 1000-byte file gets 1008, a 1008-byte file 1016.
                uint iDataLen = (uint)(uBitReaderSize / 8);
                iDataLen++;
                iDataLen *= 8;
                uFlacBuffer = VirtualAlloc(0, (UIntPtr)iDataLen, MEM_COMMIT | MEM_RESERVE, PAGE_READWRITE);
                if (uFlacBuffer == IntPtr.Zero)
                {
                    SetLastError(Marshal.GetLastWin32Error(),
                            "Unable to allocate memory for Flac decoding.",
                            true);
                    res = 0;
                }
                else
                {
                    // The bit reader restarts empty at the first byte; these statics would
                    // otherwise carry over from the previous file.
                    uFlacBufferIndex = 0;
                    uBitReader = 0;
                    uBitReaderLength = 0;

                    // Chunk size is one twenty-fourth of the file, rounded up to a multiple of 8;
                    // for 1000 bytes, 1000 / 3 = 333, 333 >> 3 = 41, rounded up to 48.
                    UInt32 iMaxRead = (UInt32)(uBitReaderSize / 3 >> 3);
                    if ((iMaxRead & 7) != 0)
                    {
                        iDataLen = iMaxRead & 7;
                        iDataLen = 8 - iDataLen;
                        iMaxRead += iDataLen;
                    }

                    // Load whole flac file in memory
                    uint iBytesRead = 0;

                    Int64 iTotalBytesRead = 0;
                    Int64 ptrBuffer = uFlacBuffer.ToInt64();
                    do
                    {
                        // The last chunk is cut to the bytes still left, so the loop ends exactly
                        // at the file size.
                        if ((iTotalBytesRead + iMaxRead) > uBitReaderSize)
                        {
                            iMaxRead = (uint)(uBitReaderSize - iTotalBytesRead);
                        }

                        // Reads straight into unmanaged memory at the running offset; a failed
                        // read ends the loop and is reported below as a size mismatch.
                        res = ReadFile(hFile, new IntPtr(ptrBuffer), iMaxRead, out iBytesRead, 0);
                        if (res == 0)
                        {
                            break;
                        }

                        iTotalBytesRead += iBytesRead;
                        ptrBuffer += iBytesRead;
                    } while (iTotalBytesRead != uBitReaderSize);
                    CloseHandle(hFile);

                    if (iTotalBytesRead != uBitReaderSize)
                    {
                        SetLastError(999, "Error during opening file", false);
                        res = 0;
                    }
                    else
                    {
                        res = FlacDecode();
                    }
                }
            }

            if (res == 0)
            {
                uThreadState = WasapiThreadState.ReturnError;
            }
            else
            {
                uThreadState = WasapiThreadState.ReturnOK;
            }
            
            // MEM_RELEASE frees the whole reservation and needs a size of zero.
            if (uFlacBuffer != IntPtr.Zero)
            {
                VirtualFree(uFlacBuffer, UIntPtr.Zero, MEM_RELEASE);
                uFlacBuffer = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Decodes from the in-memory bit reader: checks the signature, walks the metadata blocks
        /// taking stream values from STREAMINFO, then decodes all frames; only 16-bit and 24-bit
        /// stereo are accepted. Returns 1 on success, or 0 with the error recorded.
        /// </summary>
        private static int FlacDecode()
        {
            // Checks the signature again through the bit reader, which also moves it past those 4
            // bytes.
            if (readUint(32) != 0x664C6143) /* "fLaC" */
            {
                SetLastError(ERROR_BAD_FORMAT, "Is not a flac file.", false);
                return 0;
            }

            int sampleRate = -1;
            int numChannels = -1;
            int bitDepth = -1;
            Int64 numSamples = -1;
            int minBlockSize = 0;
            int type = 0;
            int length = 0;
            bool last = false;

            // Each metadata header is a last-block flag, a 7-bit type and a 24-bit length;
            // STREAMINFO is read field by field, and any other block is skipped byte by byte.
            while (!last)
            {
                last = ReadBool(1);
                type = readUint(7);
                length = readUint(24);
                if (type == 0)
                {
                    readUint(16);
                    minBlockSize = readUint(16);
                    readUint(24);
                    readUint(24);
                    sampleRate = readUint(20);
                    numChannels = readUint(3) + 1;
                    bitDepth = readUint(5) + 1;
                    // The 36-bit total sample count is read as two 18-bit halves.
                    numSamples = (readUint(18) << 18) | readUint(18);
                    uSamplingFrequency = (uint)sampleRate;
                    uBitDepth = (uint)bitDepth;
                    for (var j = 0; j < 16; j++)
                    {
                        readUint(8);
                    }
                }
                else
                {
                    for (int i = 0; i < length; i++)
                    {
                        readUint(8);
                    }
                }
            }

            // A sampleRate still at -1 means no STREAMINFO block was seen.
            if (sampleRate == -1)
            {
                SetLastError(ERROR_BAD_FORMAT, "Invalid Flac format #1.", false);
                return 0;
            }

            switch (bitDepth)
            {
                case 16:
                case 24:
                    if (numChannels != 2)
                    {
                        SetLastError(ERROR_BAD_FORMAT, "Accepts only stereo Flac file.", false);
                        return 0;    
                    }

                    switch (bitDepth)
                    {
                        case 16:
                            decodeFrames16(numSamples, numChannels, minBlockSize);
                            break;
                        case 24:
                            decodeFrames24(numSamples, numChannels, minBlockSize);
                            break;
                    }
                    // The decodeFrames result is not read here; a recorded error code is what
                    // marks failure, which works because FillSharedBuffer cleared it first.
                    if (uLastError != 0)
                    {
                        return 0;
                    }

                     return 1;
            }

            SetLastError(ERROR_BAD_FORMAT, "Decode only 16-bit or 24-bit Flac file.", false);
            return 0;
        }

        /// <summary>
        /// Pass-through wrappers that fix the bit depth; minBlockSize is not used.
        /// </summary>
        private static int decodeFrames16(long numSamples, int numChannels, int minBlockSize)
        {
            return decodeFrames(numSamples, numChannels, 16);
        }

        private static int decodeFrames24(long numSamples, int numChannels, int minBlockSize)
        {
            return decodeFrames(numSamples, numChannels, 24);
        }

        /// <summary>
        /// Decodes every frame into a PcmBuffer of numSamples frames, interleaved little-endian
        /// PCM of bitDepth bits. Returns 1 if OK, 0 on error.
        /// </summary>
        private static unsafe int decodeFrames(long numSamples, int numChannels, int bitDepth)
        {
            // e.g. 1000 samples of 24-bit stereo need 1000 * 2 * 3 = 6000 bytes.
            int bytesPerSample = bitDepth / 8;
            IntPtr pcm = PcmBuffer.CreatePcmBuffer(numSamples * numChannels * bytesPerSample);
            if (pcm == IntPtr.Zero)
            {
                SetLastError(14, "Unable to allocate memory for Flac decoding.", true);
                return 0;
            }

            // A frame holds at most 65535 samples per channel, whatever the minimum block size.
            long[][] samples = new long[numChannels][];
            for (int c = 0; c < numChannels; c++)
            {
                samples[c] = new long[65536];
            }

            byte* dest = (byte*)pcm.ToPointer();
            long decoded = 0;
            long blockSize = 0;
            uint aTimer = GetTickCount() + 680;
            // Frames are decoded until the STREAMINFO sample count is reached, so data after the
            // last needed frame is never read.
            while (decoded < numSamples)
            {
                if (decodeFrame(numChannels, bitDepth, ref samples, ref blockSize) == 0)
                {
                    if (uLastError == 0)
                    {
                        SetLastError(ERROR_BAD_FORMAT, "Flac stream ends before its last sample.", false);
                    }
                    return 0;
                }
                // The last frame may hold more samples than remain; e.g. with 100 left of a
                // 4096-sample block only 100 are written, keeping writes inside the buffer.
                if (blockSize > numSamples - decoded)
                {
                    blockSize = numSamples - decoded;
                }
                for (long i = 0; i < blockSize; i++)
                {
                    for (int c = 0; c < numChannels; c++)
                    {
                        // Stores the low 2 or 3 bytes of each sample, lowest first, with channels
                        // interleaved per sample.
                        long val = samples[c][i];
                        *dest++ = (byte)val;
                        *dest++ = (byte)(val >> 8);
                        if (bytesPerSample == 3)
                        {
                            *dest++ = (byte)(val >> 16);
                        }
                    }
                }
                decoded += blockSize;
                // Progress is reported about every 680 ms rather than per frame.
                if (GetTickCount() > aTimer)
                {
                    UserConfig.SetProgressValue(decoded, numSamples);
                    aTimer = GetTickCount() + 680;
                }
            }
            return 1;
        }

        /// <summary>
        /// Parses one frame header, decodes its subframes into samples and skips the CRCs;
        /// blockSize receives the frame's samples per channel. Returns 0 at end of data, where
        /// readUint gives -1, or on a bad header.
        /// </summary>
        private static int decodeFrame(int numChannels, int bitDepth, ref long[][] samples, ref long blockSize)
        {
            int val = readUint(8);
            if (val == -1)
            {
                return 0;
            }

            // The 14-bit sync code is the 8 bits just read followed by 6 more, and must equal
            // 0x3FFE.
            if (((val << 6) | readUint(6)) != 0x3FFE)
            {
                SetLastError(ERROR_BAD_FORMAT, "Invalid Flac format #2.", false);
                return 0;
            }

            // Reserved and blocking-strategy bits; then block size, sample rate and channel
            // assignment codes, then sample size and a reserved bit, with the bit depth taken from
            // STREAMINFO instead.
            readUint(1);
            readUint(1);
            int blockSizeCode = readUint(4);
            int sampleRateCode = readUint(4);
            int chanAsgn = readUint(4);
            readUint(3);
            readUint(1);

            /* Parse varint-coded sample/frame number */
            val = readUint(8);
            val <<= 24;
            val = ~val;
            val = numberOfLeadingZeros(val);
            val--;
            for (int i = 0; i < val; i++)
            {
                readUint(8);
            }

            // Read rest of header
            blockSize = 0;
            // Codes 6 and 7 read an 8-bit or 16-bit block size minus one from the end of the
            // header; code 0 is reserved and rejected.
            switch (blockSizeCode)
            {
                case 1:
                    blockSize = 192;
                    break;
                case 2:
                    blockSize = 576;
                    break;
                case 3:
                    blockSize = 1152;
                    break;
                case 4:
                    blockSize = 2304;
                    break;
                case 5:
                    blockSize = 4608;
                    break;
                case 6:
                    blockSize = readUint(8) + 1;
                    break;
                case 7:
                    blockSize = readUint(16) + 1;
                    break;
                case 8:
                    blockSize = 256;
                    break;
                case 9:
                    blockSize = 512;
                    break;
                case 10:
                    blockSize = 1024;
                    break;
                case 11:
                    blockSize = 2048;
                    break;
                case 12:
                    blockSize = 4096;
                    break;
                case 13:
                    blockSize = 8192;
                    break;
                case 14:
                    blockSize = 16384;
                    break;
                case 15:
                    blockSize = 32768;
                    break;
                default:
                    SetLastError(ERROR_BAD_FORMAT, "Invalid Flac format #3.", false);
                    return 0;
            }

            // Decode remainder of header
            switch (sampleRateCode)
            {
                // Codes 12 to 14 put the sample rate at the end of the header in 8 or 16 bits,
                // which are skipped; the STREAMINFO rate is used.
                case 12:
                    readUint(8);
                    break;
                case 13:
                case 14:
                    readUint(16);
                    break;
            }
            // The header's CRC-8, skipped.
            readUint(8);

            // Decode subframes
            if (decodeSubframes(bitDepth, chanAsgn, samples, blockSize) == 0)
            {
                return 0;
            }

            // Subframes end on any bit, and the frame's CRC-16 starts on a byte boundary.
            alignToByte();
            readUint(16);
            return 1;
        }
        
        /// <summary>
        /// Decodes each channel's subframe into result and undoes stereo decorrelation. Assignments
        /// 0 to 7 are independent channels, one subframe per array; 8 is left/side, 9 side/right
        /// and 10 mid/side, where the side channel carries one extra bit.
        /// </summary>
        private static int decodeSubframes(int bitDepth, int chanAsgn, long[][] result, long blockSize)
        {
            long[][] samples = result;
            for (int c = 0; c < samples.Length; c++)
            {
                // Each array must hold the whole block, since subframes write by index.
                if (samples[c] == null || samples[c].LongLength < blockSize)
                {
                    SetLastError(ERROR_BAD_FORMAT, "Invalid Flac format #4.", false);
                    return 0;
                }
            }
            if ((8 <= chanAsgn) && (chanAsgn <= 10) && (samples.Length < 2))
            {
                SetLastError(ERROR_BAD_FORMAT, "Invalid Flac format #4.", false);
                return 0;
            }
            if ((0 <= chanAsgn) && (chanAsgn <= 7))
            {
                int num = result.GetLength(0);
                for (long ch = 0; ch < num; ch++)
                {
                    decodeSubframe(bitDepth, samples[ch], blockSize);
                }
            }
            else if ((8 <= chanAsgn) && (chanAsgn <= 10))
            {
                int extra = 0;
                if (chanAsgn == 9)
                {
                    extra = 1;

                }
                // For 8 and 10 the side subframe is channel 1, for 9 it is channel 0, so the extra
                // bit goes there.
                if (decodeSubframe(bitDepth + extra, samples[0], blockSize) == 0)
                {
                    return 0;
                }


                extra = 1;
                if (chanAsgn == 9)
                {
                    extra = 0;
                }
                if (decodeSubframe(bitDepth + extra, samples[1], blockSize) == 0)
                {
                    return 0;
                }

                 // Perform channel decoding
                if (chanAsgn == 8)
                {
                    // Left/side: right = left - side.
                    for (long i = 0; i < blockSize; i++)
                    {
                        samples[1][i] = samples[0][i] - samples[1][i];
                    }
                }
                else if (chanAsgn == 9)
                {
                    // Side/right: left = side + right.
                    for (long i = 0; i < blockSize; i++)
                    {
                        samples[0][i] += samples[1][i];
                    }
                }
                else if (chanAsgn == 10)
                {
                    // Mid/side: since mid = (L + R) >> 1 and side = L - R, R = mid - (side >> 1)
                    // with the flooring shift; e.g. L 5, R 2 gives mid 3, side 3, so right = 3 - 1
                    // = 2 and left = 2 + 3 = 5.
                    for (long i = 0; i < blockSize; i++)
                    {
                        long side = samples[1][i];
                        long right = samples[0][i] - (side >> 1);
                        samples[1][i] = right;
                        samples[0][i] = right + side;
                    }
                }
                
            }
            else
            {
                SetLastError(ERROR_BAD_FORMAT, "Invalid Flac format #4.", false);
                return 0;    
            }

            result = samples;
            return 1;
        }

        /// <summary>
        /// Decodes one subframe of blockSize samples into result; returns 0 for a reserved type or
        /// a predictor order larger than the block.
        /// </summary>
        private static int decodeSubframe(int bitDepth, long[] result, long blockSize)
        {
            readUint(1);
            int type = readUint(6);

            // Wasted bits-per-sample
            int shift = readUint(1);
            // Wasted bits: a 1 flag followed by a unary count, so bits 1,0,0,1 give shift 3;
            // samples are decoded at the reduced depth and shifted back left at the end.
            if (shift == 1)
            {
                while (readUint(1) == 0)
                {
                    shift++;
                }
            }
            bitDepth -= shift;

            if (type == 0)  // Constant coding
            {
                int n = readSignedInt(bitDepth);
                for (long i = 0; i < blockSize; i++)
                {
                    result[i] = n;
                }
            }
            else if (type == 1)  // Verbatim coding
            {
                for (long i = 0; i < blockSize; i++)
                {
                    result[i] = readSignedInt(bitDepth);
                }
            }
            else if ((8 <= type) && (type <= 12) && (type - 8 <= blockSize))
            {
                // Types 8 to 12 are fixed predictors of order type - 8; 32 to 63 are LPC of order
                // type - 31, e.g. 41 is order 10.
                decodeFixedPredictionSubframe(type - 8, bitDepth, result, blockSize);
            }
            else if ((32 <= type) && (type <= 63) && (type - 31 <= blockSize))
            {
                decodeLinearPredictiveCodingSubframe(type - 31, bitDepth, result, blockSize);
            }
            else
            {
                SetLastError(ERROR_BAD_FORMAT, "Invalid Flac format #5.", false);
                return 0;
            }

            if (shift != 0)
            {
                for (long i = 0; i < blockSize; i++)
                {
                    result[i] <<= shift;
                }
            }

            return 1;
        }

        /// <summary>
        /// Reads predictorOrder warm-up samples at full depth, then residuals after them, and
        /// rebuilds the rest from a row of FIXED_PREDICTION_COEFFICIENTS with no shift; order 0
        /// leaves the residuals as the samples.
        /// </summary>
        private static void decodeFixedPredictionSubframe(int predictorOrder, int bitDepth,
				long[] result, long blockSize)
        {
            for (long i = 0; i < predictorOrder; i++)
            {
                result[i] = readSignedInt(bitDepth);
            }
            decodeResiduals(predictorOrder, result, blockSize);
            int[] coefs = new int[predictorOrder];
            for (var i = 0; i != predictorOrder; i++)
            {
                coefs[i] = FIXED_PREDICTION_COEFFICIENTS[predictorOrder, i];
            }
            restoreLinearPrediction(result, coefs, 0, blockSize);
        }

        /// <summary>
        /// Reads lpcOrder warm-up samples, a 4-bit precision minus one, a 5-bit shift and lpcOrder
        /// signed coefficients of that precision, then residuals, and rebuilds samples by adding
        /// prediction &gt;&gt; shift.
        /// </summary>
        private static void decodeLinearPredictiveCodingSubframe(int lpcOrder, int sampleDepth,
				long[] result, long blockSize)
        {
            for (long i = 0; i < lpcOrder; i++)
            {
                result[i] = readSignedInt(sampleDepth);
            }

            int precision = readUint(4) + 1;
            int shift = readUint(5);
            int[] coefs = new int[lpcOrder];
            for (long i = 0; i < coefs.Length; i++)
            {
                coefs[i] = readSignedInt(precision);
            }

            decodeResiduals(lpcOrder, result, blockSize);
            restoreLinearPrediction(result, coefs, shift, blockSize);
        }

        /// <summary>
        /// Reads Rice-coded residuals into result after the first warmup positions. Method 0 uses
        /// 4-bit parameters, method 1 5-bit; an all-ones parameter is the escape, followed by a
        /// 5-bit raw width. Returns 0 for a reserved method or a block size not divisible by the
        /// partition count.
        /// </summary>
        private static int decodeResiduals(int warmup, long[] result, long blockSize)
        {
            int method = readUint(2);
            if (method >= 2)
            {
                SetLastError(ERROR_BAD_FORMAT, "Invalid Flac format #6.", false);
                return 0;
            }

            int paramBits = 0;
            int escapeParam = 0;
            switch (method)
            {
                case 0:
                    paramBits = 4;
                    escapeParam = 0xF;
                    break;
                case 1:
                    paramBits = 5;
                    escapeParam = 0x1F;
                    break;
            }

            int partitionOrder = readUint(4);
            int numPartitions = 1 << partitionOrder;  // Number of Rice partitions to read
            if (blockSize % numPartitions != 0)
            {
                SetLastError(ERROR_BAD_FORMAT, "Invalid Flac format #7.", false);
                return 0;
            }

            // Iterate over Rice partitions
            int partSize = (int)(blockSize / numPartitions);
            long start = 0;
            long end = 0;
            
            int param = 0;
            int n = 0;
            for (long i = 0; i < numPartitions; i++)
            {
                // The first partition is shorter by the warm-up samples already stored; e.g. block
                // 4096, order 2 and warmup 2 give ranges 2..1023, 1024..2047 and so on.
                start = i * partSize + ((i == 0) ? warmup : 0);  // it is warmup
                end = (i + 1) * partSize;

                // A parameter below the escape value is the Rice parameter for every residual in
                // this partition.
                param = readUint(paramBits);
                if (param < escapeParam)
                {
                    for (long j = start; j < end; j++)
                    {
                        result[j] = readRiceSignedInt(param);
                    }
                }
                else
                {
                    n = readUint(5);
                    for (long j = start; j < end; j++)
                    {
                        // A raw width of 0 means every residual in the partition is zero.
                        result[j] = (n == 0) ? 0 : readSignedInt(n);
                    }
                }
            }

            return 1;
        }

        /// <summary>
        /// Works in place: result[i] holds a residual, and the prediction from already restored
        /// earlier samples is added to it, so i must rise. coefs[0] applies to the newest sample,
        /// result[i - 1].
        /// </summary>
        private static void restoreLinearPrediction(long[] result, int[] coefs, int shift, long blockSize)
        {
            long sum = 0;
            for (long i = coefs.Length; i < blockSize; i++)
            {
                sum = 0;
                for (long j = 0; j < coefs.Length; j++)
                {
                    sum += result[i - 1 - j] * (long)coefs[j];
                }
                // e.g. fixed order 2 with samples 10 then 12 and residual 1: sum = 2*12 - 10 = 14,
                // so result becomes 15.
                result[i] += sum >> shift;
            }
        }

        /// <summary>
        /// Counts zero bits above the highest set bit of the 32-bit value; 0 gives 32.
        /// </summary>
        private static int numberOfLeadingZeros(int value)
        {
            uint x = (uint)value;
            uint c = 0x80000000;
            int val = 0;
            for (int i = 0; i != 32; i++ )
            {
                if ((x & c) != 0)
                {
                    break;
                }

                val++;
                c >>= 1;
            }

            return val;
        }

        /// <summary>
        /// Drops the unread bits of the current byte; because refills add whole bytes, the unread
        /// count modulo 8 is exactly that remainder, e.g. 45 unread bits drop 5 to leave 40.
        /// </summary>
        public static void alignToByte()
        {
            int i = uBitReaderLength / 8;
            i = 8 * i;
            int j = uBitReaderLength - i;
            uBitReader <<= j;
            uBitReaderLength -= j;
        }

        /// <summary>
        /// Returns the next n bits as an unsigned value, most significant first, or -1 if fewer
        /// than n remain. It first tops the 64-bit register up byte by byte to at least 57 bits
        /// while file bytes remain, so each read the decoder makes is served from the register.
        /// </summary>
        public static unsafe int readUint(int n)
        {
            byte* ptrData = (byte*)uFlacBuffer.ToPointer();

            int i = 0;

            // When extracting we use ui to extract the upper n bits
            // of our buffer (our buffer is 64 bits), e.g. to get 4 bits
            // we have to shift our buffer 60 times (64 - 4).
            // Next we need to get rid of those bits, so the buffer is shifted left
            // and of course we have to count them out of the bits left
            
            // filling a buffer
            while (uBitReaderLength < 57) // 56 bits available to read and 8 bits free
            {
                if (uFlacBufferIndex == uBitReaderSize)
                {
                    break;
                }

                // Shifts so the free byte slot sits at the bottom, ORs in the byte and shifts
                // back: with 0 bits held, i = 56 puts the byte in the top 8 bits.
                i = 64 - uBitReaderLength;
                i -= 8;
                uBitReader >>= i;           // move right
                uBitReader |= ptrData[uFlacBufferIndex];
                uFlacBufferIndex++;
                uBitReader <<= i;           // and move left
                uBitReaderLength += 8;      // buffer size adjust
            }

            // extracting
            if (n > uBitReaderLength)
            {
                return -1;
            }

            i = 64 - n;
            ulong ui = uBitReader >> i;     // extract upper n bits
            uBitReader <<= n;               // shift left
            uBitReaderLength -= n;          // and adjust left bits counter
            
            return (int)ui;
        }
        
        /// <summary>
        /// Reads a Rice code: zeros before a 1 count the unary quotient, then param low bits are
        /// appended, and the zigzag mapping turns even values non-negative and odd ones negative,
        /// e.g. 4 gives 2 and 5 gives -3.
        /// </summary>
        public static long readRiceSignedInt(int param)
        {
            long val = 0;
            while (readUint(1) == 0)
            {
                val++;
            }
            if (param != 0)
            {
                val <<= param;
                var moar = readUint(param);
                val |= moar;
            }

            var temp = -(val & 1);
            val >>= 1;
            val ^= temp;
            return val;
        }

        /// <summary>
        /// Reads exactly one bit whatever bits is; 1 gives true.
        /// </summary>
        public static bool ReadBool(int bits)
        {
            if (readUint(1) == 0)
            {
                return false;
            }
            
            return true;
        }

        /// <summary>
        /// Sign-extends an n-bit value within an int: C# masks an int shift count to 5 bits, so 64
        /// - n acts as 32 - n; e.g. n = 4 turns 14 (1110) into -2. For n = 32 the count is 0 and
        /// the value is kept.
        /// </summary>
        public static int readSignedInt(int n)
        {
            var ui = readUint(n);
            return ui << (64 - n) >> (64 - n);
        }
    }
}
