/*
 * Reads FLAC audio on Windows in two ways: a header-only pass fills static format properties, and
 * a full pass decodes a copy of the whole file held in a VirtualAlloc buffer. GetFileFormat or
 * GetFileFormatA03 opens the file, walks the metadata blocks and parses STREAMINFO into the static
 * fields that the public properties expose. For decoding, Stream_decoder_init_file or its A00
 * variant must run first to fill uFlacBufferPtr. FlacDecode then rereads that buffer from byte 0
 * through a 64-bit bit reader, checks STREAMINFO, and passes 16- or 24-bit stereo streams on to
 * the frame routines; decodeFrame, decodeSubframes, decodeSubframe, the predictors and
 * decodeResiduals turn one frame into per-channel samples. All state is static and shared by every
 * call, Stream_decoder_finish frees the buffer, and errors travel as NTSTATUS-style codes, either
 * returned or kept in uLastError.
 */
using System;
using System.Runtime.InteropServices;

namespace Project
{
    partial class Flac
    {
        /// <summary>
        /// Magic number, compared once the first four file bytes are in big-endian order, by Endian
        /// in the header pass or by readUint(32) in FlacDecode.
        /// </summary>
        private const uint FLAC = 0x664c6143;               //"fLaC"

        private const int USER_QUERY_NOP      = 0;
        private const int USER_QUERY_PLAY     = 0;
        private const int USER_QUERY_STOP     = 1;
        private const int USER_QUERY_PAUSE    = 2;

        /// <summary>
        /// Win32 codes from GetLastError; the CreateFile paths translate these four into the
        /// matching STATUS_ values so both open variants report the same family of codes.
        /// </summary>
        private const uint ERROR_FILE_NOT_FOUND = 2;        //https://support.microsoft.com/en-us/kb/113060
        private const uint ERROR_PATH_NOT_FOUND = 3;
        private const uint ERROR_ACCESS_DENIED  = 5;
        private const uint ERROR_INVALID_NAME   = 123;
        private const uint ERROR_COMMITMENT_LIMIT=1455;

        /// <summary>
        /// Results returned by the public methods: STATUS_SUCCESS (0) means success, and the
        /// failure values follow the NTSTATUS form that NtOpenFile itself returns.
        /// </summary>
        private const uint STATUS_SUCCESS               = 0x00000000;
        private const uint STATUS_OBJECT_NAME_NOT_FOUND = 0xC0000034;
        private const uint STATUS_OBJECT_PATH_NOT_FOUND = 0xC000003A;
        private const uint STATUS_ACCESS_VIOLATION      = 0xC0000005;
        private const uint STATUS_OBJECT_NAME_INVALID   = 0xC0000033;
        private const uint STATUS_COMMITMENT_LIMIT      = 0xC000012D;   //C000012D STATUS_COMMITMENT_LIMIT {Insufficient Quota} The caller is about to exceed their commitment quota, as set by the administrator.
        private const uint STATUS_OBJECT_TYPE_MISMATCH  = 0xC0000024;
        private const uint STATUS_END_OF_FILE           = 0xC0000011;
        private const uint STATUS_INVALID_PARAMETER     = 0xC000000D;
        private const uint STATUS_INTERNAL_ERROR        = 0xC00000E5;
        /// <summary>
        /// Codes with the 0xA prefix are defined by this class for streams it does not handle:
        /// output that is not stereo, and bit depths other than 16 or 24.
        /// </summary>
        private const uint STATUS_NON_STEREO            = 0xA0000004;
        private const uint STATUS_INVALID_BIT_DEPTH     = 0xA0000006;

        /// <summary>
        /// Format errors raised while decoding: 1 no STREAMINFO, 2 bad frame sync, 3 reserved
        /// block-size code or block larger than the channel arrays, 4 reserved channel assignment,
        /// 5 unknown subframe type or predictor order above the block size, 6 reserved residual
        /// method, 7 block size not divisible by the partition count.
        /// </summary>
        private const uint STATUS_INVALID_FLAC_FORMAT_1 = 0xA0001001;
        private const uint STATUS_INVALID_FLAC_FORMAT_2 = 0xA0001002;
        private const uint STATUS_INVALID_FLAC_FORMAT_3 = 0xA0001003;
        private const uint STATUS_INVALID_FLAC_FORMAT_4 = 0xA0001004;
        private const uint STATUS_INVALID_FLAC_FORMAT_5 = 0xA0001005;
        private const uint STATUS_INVALID_FLAC_FORMAT_6 = 0xA0001006;
        private const uint STATUS_INVALID_FLAC_FORMAT_7 = 0xA0001007;

        /// <summary>
        /// FILE_SHARE_READ and FILE_READ_DATA share the value 1; CreateFile receives them as share
        /// mode and access right respectively.
        /// </summary>
        private const int FILE_SHARE_READ     = 0x00000001;  
        private const int FILE_READ_DATA      = 0x00000001;
        private const int CREATE_ALWAYS       = 2;
        private const int OPEN_EXISTING       = 3;
        private const int FILE_BEGIN          = 0;
        private const int FILE_CURRENT        = 1;
        private const int FILE_END            = 2;

        private const int PAGE_READWRITE      = 0x04;

        /// <summary>
        /// Open options for NtOpenFile; FILE_SYNCHRONOUS_IO_NONALERT needs SYNCHRONIZE access and
        /// makes the handle work with plain synchronous ReadFile.
        /// </summary>
        private const uint FILE_SYNCHRONOUS_IO_NONALERT    = 0x00000020;
        private const uint FILE_NON_DIRECTORY_FILE         = 0x00000040;
        private const uint FILE_RANDOM_ACCESS              = 0x00000800;
        private const uint FILE_SEQUENTIAL_ONLY            = 0x00000004;
        private const uint SYNCHRONIZE                     = 0x00100000;

        /// <summary>
        /// VirtualAlloc is called with COMMIT and RESERVE in one step; MEM_RELEASE frees the whole
        /// region and requires a size of zero.
        /// </summary>
        private const uint MEM_COMMIT  = 0x00001000;
        private const uint MEM_RESERVE = 0x00002000;
        private const uint MEM_RELEASE = 0x00008000;


        /// <summary>
        /// Native IO_STATUS_BLOCK layout that NtOpenFile fills; the code never reads it after the
        /// call and relies on the returned status.
        /// </summary>
        public struct IO_STATUS_BLOCK
        {
            public uint   status;
            public IntPtr information;
        };

        /// <summary>
        /// Native OBJECT_ATTRIBUTES layout; Length must hold the struct size, which
        /// InitializeObjectAttributes sets.
        /// </summary>
        public struct OBJECT_ATTRIBUTES
        {
            public int  Length;
            public IntPtr RootDirectory;
            public IntPtr ObjectName;
            public uint Attributes;
            public IntPtr SecurityDescriptor;
            public IntPtr SecurityQualityOfService;
        }

        /// <summary>
        /// Counted UTF-16 string as ntdll uses it; Length and MaximumLength are in bytes, and
        /// Buffer need not end with a null.
        /// </summary>
        public struct UNICODE_STRING
        {
            public ushort Length;
            public ushort MaximumLength;
            public IntPtr Buffer;
        }


        /// <summary>
        /// Holds the whole file from an init call until Stream_decoder_finish releases it.
        /// </summary>
        private static IntPtr uFlacBufferPtr;           //decode buffer, copied from file
        /// <summary>
        /// Bytes actually read into uFlacBufferPtr; readUint stops refilling when uFlacBufferIndex
        /// reaches it.
        /// </summary>
        private static long   uFlacBufferLength;        //decode buffer size
        /// <summary>
        /// Offset of the next byte readUint loads into the bit reader; FlacDecode resets it to 0 so
        /// each decode starts at the magic.
        /// </summary>
        private static int    uFlacBufferIndex;

        /// <summary>
        /// Output buffer given to FlacDecode; the calls to the 16- and 24-bit frame routines pass
        /// no buffer argument, so it is reached through this field.
        /// </summary>
        private static IntPtr uSoundBufferPtr;          //sound buffer, x length 

        private static IntPtr uCommPtr;
        /// <summary>
        /// Unread bits stay left-aligned: the next bit to return is bit 63, and uBitReaderLength
        /// tells how many of the top bits are valid.
        /// </summary>
        private static ulong  uBitReader;               //64bit shift buffer
        private static int    uBitReaderLength;

        private static long[][] uSamples;

        /// <summary>
        /// Format fields filled by ReadStreamInfo and, for rate and depth, by FlacDecode;
        /// ClearTagValues zeroes them.
        /// </summary>
        private static uint uSamplingFrequency;
        private static uint uBitDepth;
        private static uint uChannels;
        private static uint uEncoding;
        /// <summary>
        /// Size in bytes of the decoded PCM: total samples times channels times bit depth, divided
        /// by 8.
        /// </summary>
        private static long uStreamSize;

        /// <summary>
        /// Error stored by SetLastError during frame decoding; FlacDecode returns it when the frame
        /// routine itself reports 0.
        /// </summary>
        private static uint uLastError;

        private static IntPtr NULL = IntPtr.Zero;


        [DllImport("ntdll.dll", CharSet = CharSet.Unicode)]
        private static extern void RtlInitUnicodeString(out UNICODE_STRING DestinationString, string SourceString);

        [DllImport("ntdll.dll")]
        private static extern uint NtOpenFile(out IntPtr FileHandle, uint DesiredAccess, ref OBJECT_ATTRIBUTES ObjectAttributes, out IO_STATUS_BLOCK IoStatusBlock, uint ShareAccess, uint OpenOptions);

        [DllImport("ntdll.dll")]
        private static extern uint NtClose(IntPtr Handle);

        [DllImport("kernel32.dll", SetLastError = true,  CharSet = CharSet.Unicode)]
        private static extern IntPtr CreateFile(string lpFileName, int dwDesiredAccess, int dwShareMode, int lpSecurityAttributes, int dwCreationDisposition, int dwFlagsAndAttributes, int hTemplateFile);

        /// <summary>
        /// Three bindings to one ReadFile entry point: into unmanaged memory, into a managed array,
        /// and into a single uint for the 4-byte tag and block-header reads.
        /// </summary>
        [DllImportAttribute("kernel32.dll", SetLastError = true)]  
        private static extern int ReadFile(IntPtr hFile, IntPtr lpBuffer, uint nNumberOfBytesToRead, out uint lpNumberOfBytesRead, int lpOverlapped);
        [DllImportAttribute("kernel32.dll", EntryPoint = "ReadFile", SetLastError = true)]
        private static extern int ReadFile(IntPtr hFile, byte[] lpBuffer, uint nNumberOfBytesToRead, out uint lpNumberOfBytesRead, int lpOverlapped);
        [DllImportAttribute("kernel32.dll", EntryPoint = "ReadFile", SetLastError = true)]
        private static extern int ReadFile(IntPtr hFile, ref uint lpBuffer, uint nNumberOfBytesToRead, out uint lpNumberOfBytesRead, int lpOverlapped);


        [DllImportAttribute("kernel32.dll", SetLastError=true)]
        private static extern int GetFileSizeEx(IntPtr hFile, out long lpFileSize);

        /// <summary>
        /// The int overload passes 0 as a null new-position pointer for relative seeks whose result
        /// position is not needed.
        /// </summary>
        [DllImportAttribute("kernel32.dll", SetLastError = true)]  
        private static extern int SetFilePointerEx(IntPtr hFile, long liDistanceToMove, int nullPointer, int dwMoveMethod);
        [DllImportAttribute("kernel32.dll", EntryPoint = "SetFilePointerEx", SetLastError = true)]
        private static extern int SetFilePointerEx(IntPtr hFile, long liDistanceToMove, ref long lpNewFilePointer, int dwMoveMethod);

        [DllImportAttribute("kernel32.dll", SetLastError = true)]  
        private static extern IntPtr VirtualAlloc(IntPtr lpAddress, UIntPtr dwSize, uint flAllocationType, uint flProtect);
        [DllImportAttribute("kernel32.dll", SetLastError = true)]  
        private static extern int VirtualFree(IntPtr lpAddress, UIntPtr dwSize, uint dwFreeType);

        [DllImportAttribute("kernel32.dll", SetLastError = true)]  
        private static extern int CloseHandle(IntPtr hObject);

        [DllImportAttribute("kernel32.dll")]
        private static extern uint GetLastError();

        /// <summary>
        /// Managed form of the native InitializeObjectAttributes macro. ObjectName receives the
        /// address of the caller's UNICODE_STRING, so that variable must stay in place until
        /// NtOpenFile has used the attributes; both callers keep it as a local in the same method.
        /// </summary>
        private static unsafe void InitializeObjectAttributes(out OBJECT_ATTRIBUTES InitializedAttributes, ref UNICODE_STRING ObjectName,
                                                                 uint Attributes, IntPtr RootDirectory, IntPtr SecurityDescriptor)
        {
            fixed (UNICODE_STRING* q = &ObjectName)
            {
                // sizeof gives the native size here: 48 bytes in a 64-bit process (with padding
                // after Length and Attributes) and 24 in a 32-bit one.
                InitializedAttributes.Length = sizeof(OBJECT_ATTRIBUTES);
                InitializedAttributes.RootDirectory = RootDirectory;
                InitializedAttributes.Attributes = Attributes;
                InitializedAttributes.ObjectName = (IntPtr)q;
                InitializedAttributes.SecurityDescriptor = SecurityDescriptor;
                InitializedAttributes.SecurityQualityOfService = NULL;
            }
        }

        /// <summary>
        /// These expose the values of the last header parse or decode; all are zero after
        /// ClearTagValues or before any parse.
        /// </summary>
        public static uint SamplingFrequency { get { return uSamplingFrequency; } }
        public static uint BitDepth { get { return uBitDepth; } }
        public static uint Channels { get { return uChannels; } }
        public static uint Encoding { get { return uEncoding; } }
        public static long StreamSize { get { return uStreamSize; } }
        /// <summary>
        /// Play time in 100-nanosecond ticks, derived from the byte size back to sample frames. For
        /// 16-bit stereo at 44100 Hz and 176400 bytes: 16/8*2 = 4 bytes per frame, 176400/4 = 44100
        /// frames, 10^7/44100 ticks each, about 10,000,000 ticks or one second.
        /// </summary>
        public static long TimeDuration
        {   
            get
            {
                // A zero field means no usable header; channels and rate would otherwise serve as
                // divisors.
                if (uStreamSize==0) return 0;
                if (uChannels == 0) return 0;
                if (uSamplingFrequency == 0) return 0;

                long secs = uBitDepth;
                secs >>= 3;
                secs *= uChannels;

                secs = uStreamSize / secs;

                // Ticks per sample frame, multiplied by the frame count below to give the total.
                float resolution = 10000000.0f / uSamplingFrequency;

                resolution *= secs;

                return (long)resolution;
            }
        }
           



        /// <summary>
        /// Records the reason a decoding helper returned 0, so the helper itself only has to signal
        /// failure; FlacDecode reports the stored code later.
        /// </summary>
        private static void SetLastError(uint errorNumber)
        {
            uLastError = errorNumber;
        }

        #region initialized
        /// <summary>
        /// Stores the caller's pointer and clears any error left from an earlier decode.
        /// </summary>
        public static void Stream_decoder_Init(IntPtr commPtr)
        {
            uCommPtr = commPtr;
            uLastError = 0;
        }

        /// <summary>
        /// Frees the file buffer; zeroing the pointer afterwards makes a second call do nothing. It
        /// returns 0 on every call.
        /// </summary>
        public static uint Stream_decoder_finish()
        {
            if (uFlacBufferPtr != IntPtr.Zero)
            {
                VirtualFree(uFlacBufferPtr, UIntPtr.Zero, MEM_RELEASE);
            }
            uFlacBufferPtr = IntPtr.Zero;

            return 0;
        }


        /// <summary>
        /// Loads the whole file into a new VirtualAlloc buffer through the Win32 CreateFile path
        /// and returns 0 or a STATUS_ code; the buffer must later be released with
        /// Stream_decoder_finish.
        /// </summary>
        public static uint Stream_decoder_init_fileA00(ref string metaFile)
        {
            IntPtr INVALID_HANDLE = new IntPtr(-1);
            IntPtr hflac;
            
            uint errCode;
            uint retCode = 0;

            IntPtr NULL = new IntPtr(0);


            // The \??\ prefix turns the name into an NT object path before CreateFile sees it.
            string fileName = @"\??\" + metaFile;
            hflac = Flac.CreateFile(fileName, Flac.FILE_READ_DATA, Flac.FILE_SHARE_READ, 0, Flac.OPEN_EXISTING, 0, 0);

            // On failure the Win32 error is returned unchanged, except for four codes that map to
            // STATUS_ values comparable with those from Stream_decoder_init_file.
            if (hflac == INVALID_HANDLE)
            {
                errCode = Flac.GetLastError();
                retCode = errCode;

                if (errCode == ERROR_FILE_NOT_FOUND)
                    retCode = STATUS_OBJECT_NAME_NOT_FOUND;
                if (errCode == ERROR_PATH_NOT_FOUND)
                    retCode = STATUS_OBJECT_PATH_NOT_FOUND;
                if (errCode == ERROR_ACCESS_DENIED)
                    retCode = STATUS_ACCESS_VIOLATION;
                if (errCode == ERROR_INVALID_NAME)
                    retCode = STATUS_OBJECT_NAME_INVALID;
            }
            else
            {
                long fileSize;
                Flac.GetFileSizeEx(hflac, out fileSize);

                // Provisional length; it is replaced below by the number of bytes ReadFile
                // actually delivers.
                uFlacBufferLength = fileSize;

                //Allocate buffer, it should be 8 bytes align
                uint cbBuffer = (uint)fileSize;
                // Rounds the allocation up to a multiple of 8: 1001 bytes gives (125 + 1) * 8 =
                // 1008, while 1000 stays as it is.
                if ((cbBuffer & 7) != 0)
                {
                    cbBuffer >>= 3;
                    cbBuffer++;
                    cbBuffer <<= 3;
                }


                // Memory from VirtualAlloc starts zeroed, so any padding bytes after the file data
                // read as 0.
                uFlacBufferPtr = VirtualAlloc(NULL, (UIntPtr)(cbBuffer), Flac.MEM_COMMIT | Flac.MEM_RESERVE, Flac.PAGE_READWRITE);
                if (uFlacBufferPtr == NULL)
                {
                    errCode = GetLastError();
                    retCode = errCode;
                    if (errCode == ERROR_COMMITMENT_LIMIT)
                        retCode = STATUS_COMMITMENT_LIMIT;
                }
                else
                {
                    //Copy data from file
                    uint readBytes;
                    // Reads the whole file in one call; uFlacBufferLength then holds the bytes
                    // that arrived, so readUint stops at the real end of data even after a short
                    // read.
                    Flac.ReadFile(hflac, uFlacBufferPtr, (uint)fileSize, out readBytes, 0);
                    uFlacBufferLength = readBytes;
                    // A short read is reported as STATUS_END_OF_FILE, but the buffer stays
                    // allocated and still has to be freed with Stream_decoder_finish.
                    if (readBytes != fileSize)
                    {
                        retCode = Flac.STATUS_END_OF_FILE;
                    }
                }
                // The handle is closed on every path after a successful open; the buffer outlives
                // it.
                Flac.CloseHandle(hflac);
            }

            return retCode;
        }


        /// <summary>
        /// Same job as the A00 variant, but the file is opened with NtOpenFile, so metaFile is used
        /// as the NT object name exactly as given, with no prefix added, and the NTSTATUS of the
        /// open is returned directly.
        /// </summary>
        public static uint Stream_decoder_init_file(ref string metaFile)
        {
            uint ntStatus = 0;

            uint errCode;
            
            UNICODE_STRING uniFileName;
            // Sets the byte lengths for metaFile; the Buffer field is pointed at an unmanaged copy
            // below, before the open.
            RtlInitUnicodeString(out uniFileName, metaFile);

            OBJECT_ATTRIBUTES fileAttribute;
            // The attributes hold the address of uniFileName, so the Buffer change below is what
            // NtOpenFile reads.
            InitializeObjectAttributes(out fileAttribute, ref uniFileName, 0, NULL, NULL);


            // FILE_SHARE_READ has the same value as FILE_READ_DATA, so this asks for read-data
            // access together with the SYNCHRONIZE right that the synchronous option needs.
            uint desiredAccess = Flac.FILE_SHARE_READ | Flac.SYNCHRONIZE;
            uint options       = Flac.FILE_NON_DIRECTORY_FILE 
                               | Flac.FILE_SEQUENTIAL_ONLY | Flac.FILE_SYNCHRONOUS_IO_NONALERT;

            IO_STATUS_BLOCK IoStatusBlock;
            IntPtr hflac = NULL;

            // The unmanaged copy keeps the name pointer fixed during the native call; it is freed
            // right after, because the open handle no longer needs the name.
            uniFileName.Buffer = Marshal.StringToHGlobalUni(metaFile);
            ntStatus = NtOpenFile(out hflac, desiredAccess, ref fileAttribute, out IoStatusBlock, Flac.FILE_SHARE_READ, options);
            Marshal.FreeHGlobal(uniFileName.Buffer);
            if (ntStatus == STATUS_SUCCESS)
            {
                //get size
                long fileSize;
                Flac.GetFileSizeEx(hflac, out fileSize);

                //Allocate buffer, it should be 8 bytes align
                uFlacBufferLength = fileSize;

                // Same round-up to a multiple of 8 as in the A00 variant.
                uint cbBuffer = (uint)fileSize;
                if ((cbBuffer & 7) != 0)
                {
                    cbBuffer >>= 3;
                    cbBuffer++;
                    cbBuffer <<= 3;
                }

                uFlacBufferPtr = Flac.VirtualAlloc(NULL, (UIntPtr)(cbBuffer), Flac.MEM_COMMIT | Flac.MEM_RESERVE, Flac.PAGE_READWRITE);
                if (uFlacBufferPtr == NULL)
                {
                    errCode = GetLastError();
                    ntStatus = errCode;
                    if (errCode == ERROR_COMMITMENT_LIMIT)
                        ntStatus = Flac.STATUS_COMMITMENT_LIMIT;
                }
                else
                {
                    //Copy data from file
                    uint readBytes;
                    Flac.ReadFile(hflac, uFlacBufferPtr, (uint)fileSize , out readBytes, 0);
                    uFlacBufferLength = readBytes;
                    if (readBytes != fileSize)
                    {
                        ntStatus = Flac.STATUS_END_OF_FILE;
                    }
                }
                // NtClose pairs with the handle from NtOpenFile.
                Flac.NtClose(hflac);
            }

            return ntStatus;
        }
         #endregion
        #region Decode
        /// <summary>
        /// Resets the parsed format so a failed or partial header parse leaves zeros and not values
        /// from an earlier file.
        /// </summary>
        private static void ClearTagValues()
        {
            uSamplingFrequency = 0;
            uBitDepth = 0;
            uChannels = 0;
            uEncoding = 0;
            uStreamSize = 0;
        }

        /// <summary>
        /// Header-only parse through CreateFile: checks the magic, then reads metadata blocks until
        /// one carries the last-block flag, parsing STREAMINFO and seeking past the others. Open
        /// errors are mapped as in Stream_decoder_init_fileA00.
        /// </summary>
        public static uint GetFileFormatA03(ref string metaFile)
        {
            IntPtr INVALID_HANDLE = new IntPtr(-1);
            IntPtr hflac;
            uint errCode;
            uint retCode = 0;

            ClearTagValues();

            string fileName = @"\??\" + metaFile;
            hflac = Flac.CreateFile(fileName, Flac.FILE_READ_DATA, Flac.FILE_SHARE_READ, 0, Flac.OPEN_EXISTING, 0, 0);

            if (hflac == INVALID_HANDLE)
            {
                errCode = Flac.GetLastError();
                retCode = errCode;

                if (errCode == ERROR_FILE_NOT_FOUND)
                    retCode = STATUS_OBJECT_NAME_NOT_FOUND;
                if (errCode == ERROR_PATH_NOT_FOUND)
                    retCode = STATUS_OBJECT_PATH_NOT_FOUND;
                if (errCode == ERROR_ACCESS_DENIED)
                    retCode = STATUS_ACCESS_VIOLATION;
                if (errCode == ERROR_INVALID_NAME)
                    retCode = STATUS_OBJECT_NAME_INVALID;
            }
            else
            {
                uint readBytes;
                uint tag = 0;

                // ReadFile stores the first file byte in the low byte of tag; Endian moves it back
                // to the top so the value can be compared with FLAC.
                Flac.ReadFile(hflac, ref tag, 4, out readBytes, 0);     //read flac tag
                tag = Endian(tag);
                if (tag != FLAC)
                {
                    retCode = STATUS_OBJECT_TYPE_MISMATCH;
                }
                else 
                {
                    
                    uint blocSize;
                    uint header;
                    bool lastTag = false;
                    do
                    {
                        // Metadata block header: one byte holding the last flag and the type, then
                        // a 24-bit big-endian length.
                        Flac.ReadFile(hflac, ref tag, 4, out readBytes, 0);
                        if (readBytes != 4)
                        {
                            retCode = STATUS_END_OF_FILE;
                            break;
                        }
                        // The first header byte sits in the low 8 bits of tag, so 0x80 is its
                        // last-block flag and 0x7f its type.
                        if ((tag & 0x80) != 0)
                        {
                            lastTag = true;
                        }
                        header = tag & 0x7f;
                        // After the swap the first byte is in the top 8 bits and the mask keeps
                        // the 24-bit length; header bytes 00 00 00 22 give type 0 and length 34.
                        blocSize = Endian(tag);
                        blocSize &= 0xffffff;

                        switch (header)
                        {
                            case 0: //https://xiph.org/flac/format.html
                                // ReadStreamInfo consumes exactly 34 bytes, which leaves the file
                                // position at the next block header.
                                ReadStreamInfo(hflac, blocSize);
                                break;

                            default:
                                // Relative seek past the block body; the loop relies on each step
                                // landing on the next header.
                                Flac.SetFilePointerEx(hflac, (long)blocSize, 0, Flac.FILE_CURRENT);
                                break;
                        }
                    } while (lastTag == false);



                }

                Flac.CloseHandle(hflac);

            }


            return retCode;
        }

        /// <summary>
        /// NtOpenFile version of GetFileFormatA03 with the same block walk; metaFile is the NT name
        /// as given, and FILE_RANDOM_ACCESS suits the seeks over skipped blocks.
        /// </summary>
        public static uint GetFileFormat(ref string metaFile)
        {
            ClearTagValues();

            uint ntStatus = 0;
            // Read-data access plus SYNCHRONIZE, which the synchronous open option needs.
            uint desiredAccess  = Flac.FILE_READ_DATA | Flac.SYNCHRONIZE;
            uint options        = Flac.FILE_NON_DIRECTORY_FILE | Flac.FILE_RANDOM_ACCESS | Flac.FILE_SYNCHRONOUS_IO_NONALERT;

            IO_STATUS_BLOCK IoStatusBlock;
          
            UNICODE_STRING uniFileName;
            RtlInitUnicodeString(out uniFileName, metaFile);

            OBJECT_ATTRIBUTES fileAttribute;
            InitializeObjectAttributes(out fileAttribute, ref uniFileName, 0, NULL, NULL);

            uint shareAccess    = Flac.FILE_SHARE_READ;
            

            IntPtr hflac = IntPtr.Zero;
            ntStatus = Flac.NtOpenFile(out hflac, desiredAccess, ref fileAttribute, out IoStatusBlock, shareAccess, options);

            if (ntStatus == STATUS_SUCCESS)
            {
                uint readBytes;
                uint tag = 0;

                Flac.ReadFile(hflac, ref tag, 4, out readBytes, 0);     //read flac tag
                tag = Endian(tag);
                if (tag != FLAC)
                {
                    ntStatus = STATUS_OBJECT_TYPE_MISMATCH;
                }
                else
                {
                    uint blocSize;
                    uint header;
                    bool lastTag = false;
                    do
                    {
                        Flac.ReadFile(hflac, ref tag, 4, out readBytes, 0);
                        if (readBytes != 4)
                        {
                            ntStatus = STATUS_END_OF_FILE;
                            break;
                        }
                        if ((tag & 0x80) != 0)
                        {
                            lastTag = true;
                        }
                        header = tag & 0x7f;
                        blocSize = Endian(tag);
                        blocSize &= 0xffffff;

                        switch (header)
                        {
                            case 0: //https://xiph.org/flac/format.html
                                ReadStreamInfo(hflac, blocSize);
                                break;

                            default:
                                Flac.SetFilePointerEx(hflac, (long)blocSize, 0, Flac.FILE_CURRENT);
                                break;
                        }
                    } while (lastTag == false);
                }
                Flac.NtClose(hflac);
            }
            return ntStatus;
        }

        /// <summary>
        /// Parses a STREAMINFO body of exactly 34 bytes into the static format fields and returns
        /// 1; any other size returns 0 with nothing read. Bytes 10 to 17 pack the rate (20 bits),
        /// channels minus one (3), depth minus one (5) and total samples (36).
        /// </summary>
        private static int ReadStreamInfo(IntPtr hflac, uint blocSize)
        {
            if (blocSize != 34)
                return 0;

            byte[] buffer = new byte[34];
            UInt32 readBytes;

            Flac.ReadFile(hflac, buffer, 34, out readBytes, 0);

            // The rate is the top 20 bits of bytes 10 to 12. For 44100 Hz stereo 16-bit, bytes 10
            // to 13 are 0A C4 42 F0 when the sample count's top nibble is 0: 0x0AC442 >> 4 =
            // 0x0AC44 = 44100.
            uint samplingFrequency = buffer[10];
            samplingFrequency <<= 8;
            samplingFrequency |= buffer[11];
            samplingFrequency <<= 8;
            samplingFrequency |= buffer[12];
            samplingFrequency >>= 4;
            uSamplingFrequency = samplingFrequency;

            // Bits 3 to 1 of byte 12: 0x42 >> 1 = 0x21, and 7 keeps 1, plus 1 gives 2 channels.
            uint channels = buffer[12];
            channels >>=1;
            channels &= 7;
            channels++;
            uChannels = channels;

            // Five bits spanning bit 0 of byte 12 and the top nibble of byte 13: (0x42 << 8 |
            // 0xF0) >> 4 = 0x42F, and 0x1f keeps 15, plus 1 gives 16.
            uint bitDepth = buffer[12];
            bitDepth <<= 8;
            bitDepth |= buffer[13];
            bitDepth >>= 4; bitDepth &= 0x1f; bitDepth++;
            uBitDepth = bitDepth;


            // The total sample count is the low nibble of byte 13 plus bytes 14 to 17; the mask
            // drops the depth bits that came in with byte 13.
            long streamSize = (long)buffer[13];
            streamSize <<= 8;
            streamSize |= buffer[14];
            streamSize <<= 8;
            streamSize |= buffer[15];
            streamSize <<= 8;
            streamSize |= buffer[16];
            streamSize <<= 8;
            streamSize |= buffer[17];
            streamSize &= 0xfffffffff;      //36bits

            // Converted to PCM bytes: 441000 stereo 16-bit samples give 441000 * 2 * 16 / 8 =
            // 1,764,000.
            uStreamSize = streamSize * channels * bitDepth / 8;

            return 1;
        }


        /// <summary>
        /// Reverses the byte order: 0x43614C66 becomes 0x664C6143. Needed because ReadFile into a
        /// uint stores the file's big-endian bytes in little-endian order.
        /// </summary>
        private static uint Endian(uint value)
        {
            uint retVal = (value & 0xff);
            retVal <<= 8;
            value >>= 8;
            retVal |= (value & 0xff);
            retVal <<= 8;
            value >>= 8;
            retVal |= (value & 0xff);
            retVal <<= 8;
            value >>= 8;
            retVal |= (value);

            return retVal;
        }

        /// <summary>
        /// Decodes the buffer loaded by an init call, with soundBufferPtr as the output, and
        /// returns 0 or a STATUS_ code. The bit reader state is reset first so decoding always
        /// starts at byte 0 of the buffer.
        /// </summary>
        public static uint FlacDecode(IntPtr soundBufferPtr)
        {
            uLastError = 0;
            uFlacBufferIndex = 0;
            uBitReader = 0;
            uBitReaderLength = 0;
            uint retCode = 0;
           
            //Verify magic
            if (readUint(32) != (long)FLAC)
            {
                retCode = Flac.STATUS_OBJECT_TYPE_MISMATCH;
            }
            else if (soundBufferPtr == IntPtr.Zero)
            {
                // A null output buffer is rejected only after the magic check, so a buffer that is
                // not FLAC reports the type mismatch first.
                retCode = Flac.STATUS_INVALID_PARAMETER;
            }
            else
            {
                uSoundBufferPtr = soundBufferPtr;

                // -1 marks fields not yet seen; a sampleRate still at -1 after the block loop
                // means there was no STREAMINFO block.
                int sampleRate        = -1;
                int channels          = -1;
                int sampleDepth       = -1;
                long totalSamples     = -1;

                int maxBlockSize = 0;
                int length = 0;
                int type = 0;
                bool lastBlock = false;

                while (!lastBlock)
                {
                    // Same header fields as in the header pass, taken through the bit reader: 1
                    // flag bit, 7 type bits, 24 length bits.
                    lastBlock = ReadBool(1);
                    type = readUint(7);
                    length = readUint(24);
                    //Read a metadata block

                    switch (type)
                    {
                        case 0:  // STREAMINFO block, always created as the first metadata block
                            // STREAMINFO fields in stream order: minimum block size (skipped),
                            // maximum block size, minimum and maximum frame size (skipped), then
                            // rate, channels minus one and depth minus one. This case reads the
                            // fixed 34-byte layout and does not use length.
                            readUint(16);
                            maxBlockSize = readUint(16);
                            readUint(24);
                            readUint(24);
                            sampleRate = readUint(20);
                            channels = readUint(3) + 1;
                            sampleDepth = readUint(5) + 1;
                            // The 36-bit total is fetched as two 18-bit reads because readUint
                            // returns an int.
                            totalSamples = readUint(18) << 18 | readUint(18);

                            uSamplingFrequency = (uint)sampleRate;
                            uBitDepth = (uint)sampleDepth;

                            int i;
                            // Skips the 16-byte MD5 signature that ends STREAMINFO.
                            for (i = 0; i < 16; i++)
                            {
                                readUint(8);
                            }
                            break;

                        default:
                            int j;
                            // Blocks of every other type are skipped byte by byte using their
                            // 24-bit length.
                            for (j = 0; j < length; j++)
                            {
                                readUint(8);

                            }
                            break;
                    }
                }



                // Checks run in order: missing STREAMINFO, then depth, then channel count, so a
                // 20-bit mono file reports the depth error.
                if (sampleRate == -1)
                {
                    retCode = Flac.STATUS_INVALID_FLAC_FORMAT_1;
                }
                else if (sampleDepth==16 || sampleDepth==24)
                {
                    if (channels != 2)
                    {
                        retCode = Flac.STATUS_NON_STEREO;
                    }
                    else
                    {
                        switch (sampleDepth)
                        {
                            case 16:    retCode=decodeFrames16(totalSamples, channels, maxBlockSize); break;
                            case 24:    retCode=decodeFrames24(totalSamples, channels, maxBlockSize); break;
                        }

                        // A frame routine that returns 0 may still have stopped on a format error;
                        // uLastError carries that code out.
                        if (retCode == 0)
                        {
                            retCode = uLastError;
                        }
                    }
                }
                else
                {
                    retCode = Flac.STATUS_INVALID_BIT_DEPTH;
                }

            }
            
            return retCode;
        }
        


        //Decodes the next frame into samples; returns 0 at the end of the stream or on error.
        private static int decodeFrame(int numChannels, int bitDepth, ref long[][] samples, ref long blockSize)
        {
            // Read a ton of header fields, and ignore most of them
            int temp = readUint(8);
            // readUint returns -1 only when fewer than 8 bits remain, which counts as the normal
            // end of the stream, so no error is set.
            if (temp == -1)
            {
                return 0;
            }
            // The 14-bit sync code 11111111111110 is 0x3FFE; the two single-bit reads after it
            // skip the reserved bit and the blocking-strategy bit.
            int sync = (temp << 6) | readUint(6);
            
            if (sync != 0x3FFE)
            {
                SetLastError(STATUS_INVALID_FLAC_FORMAT_2);
                return 0;
            }
            readUint(1);
            readUint(1);
            // Block-size code, sample-rate code and channel assignment take 4 bits each; the 3
            // sample-size bits and the reserved bit after them are skipped, since the depth comes
            // from STREAMINFO.
            int blockSizeCode = readUint(4);
            int sampleRateCode = readUint(4);
            int chanAsgn = readUint(4);
            readUint(3);
            readUint(1);

            // The frame or sample number is coded like UTF-8: the number of leading 1 bits in its
            // first byte, minus one, is the count of extra bytes. Inverting the byte once it is on
            // top turns those 1s into leading zeros; 0xC3 gives 2 and one extra byte, while 0x05
            // gives 0 and temp -1, so nothing more is skipped.
            temp = readUint(8);
            temp <<= 24;
            temp = ~temp;
            temp = numberOfLeadingZeros(temp);
            temp--;
            int i;
            for (i = 0; i < temp; i++)
            {
                readUint(8);
            }

            blockSize = 0;

            // Code 1 gives 192; 2 to 5 give 576, 1152, 2304, 4608; 8 to 15 give 256 up to 32768.
            // Codes 6 and 7 read an 8- or 16-bit size minus one that follows the frame number,
            // which is why this switch comes after it. Code 0 ends decoding with an error.
            switch (blockSizeCode)
            {
                case 1: blockSize = 192; break;
                case 2:
                case 3:
                case 4:
                case 5: blockSize = 576 << (blockSizeCode - 2); break;

                case 6: blockSize = (uint)(readUint(8) + 1); break;
                case 7: blockSize = (uint)(readUint(16) + 1); break;

                case 8:
                case 9:
                case 10:
                case 11:
                case 12:
                case 13:
                case 14:
                case 15: blockSize = (ushort)(256 << (blockSizeCode - 8)); break;

                default: SetLastError(STATUS_INVALID_FLAC_FORMAT_3);
                         return 0;
            }

            // Every channel array must exist and hold the whole block, because the subframe
            // decoders index up to blockSize - 1 directly.
            for (int ch = 0; ch < samples.Length; ch++)
            {
                if (samples[ch] == null || blockSize > samples[ch].Length)
                {
                    SetLastError(STATUS_INVALID_FLAC_FORMAT_3);
                    return 0;
                }
            }

            // Rate codes 12, 13 and 14 carry an 8- or 16-bit value in the header; it is skipped
            // because the rate comes from STREAMINFO.
            switch (sampleRateCode)
            {
                case 12: readUint(8); break;
                case 13:
                case 14: readUint(16); break;
            }

            // CRC-8 of the frame header, read but not checked.
            readUint(8);

            int t = decodeSubframes(bitDepth, chanAsgn, samples, blockSize);
            if (t == 0)
            {
                return 0;
            }
            // Subframes can end on any bit; the closing 16-bit CRC starts on a byte boundary, so
            // leftover bits are dropped before it is skipped.
            alignToByte();
            readUint(16);

            return 1;
        }

        /// <summary>
        /// Decodes each channel's subframe of one frame into result and undoes stereo
        /// decorrelation; returns 1, or 0 with uLastError set for a reserved assignment or a failed
        /// subframe.
        /// </summary>
        private static int decodeSubframes(int bitDepth, int chanAsgn, long[][] result, long blockSize)
        {
            int t = 0;
            long[][] samples = result;

            if (0 <= chanAsgn && chanAsgn <= 7)
            {
                // Independent channels: the count comes from the array length, not from chanAsgn.
                int numChannels = result.GetLength(0);
                for (long ch = 0; ch < numChannels; ch++)
                {
                    decodeSubframe(bitDepth, samples[ch], blockSize);
                }
            }
            else if (8 <= chanAsgn && chanAsgn <= 10)
            {
                // The side channel carries one extra bit of depth because it holds a difference;
                // codes 8 (left/side) and 10 (mid/side) store it second, code 9 (side/right)
                // stores it first.
                int tt = 0;
                if (chanAsgn == 9)
                    tt = 1;
                t = decodeSubframe(bitDepth + tt, samples[0], blockSize);
                if (t == 0)
                {
                    return 0;
                }
                tt = 1;
                if (chanAsgn == 9)
                    tt = 0;
                t = decodeSubframe(bitDepth + tt, samples[1], blockSize); 
                if (t == 0)
                {
                    return 0;
                }

                if (chanAsgn == 8)
                {
                    // Left/side: right = left - side; left 5 and side 3 give right 2.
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
                    // Mid/side: mid holds (left + right) >> 1 and side holds left - right. For
                    // left 5, right 2: side 3, mid 3, right = 3 - (3 >> 1) = 2, left = 2 + 3 = 5.
                    // For left 1, right 4: side -3, mid 2, -3 >> 1 = -2, so right = 4 and left =
                    // 1.
                    long right;
                    for (long i = 0; i < blockSize; i++)
                    {
                        long side = samples[1][i];
                        right = samples[0][i] - (side >> 1);
                        samples[1][i] = right;
                        samples[0][i] = right + side;
                    }
                }
            }
            else
            {
                SetLastError(STATUS_INVALID_FLAC_FORMAT_4);
                return 0;
            }

            result = samples;
            return 1;
        }


        /// <summary>
        /// Reads one subframe header and fills blockSize samples of result; returns 1, or 0 with
        /// uLastError set.
        /// </summary>
        private static int decodeSubframe(int bitDepth, long[] result, long blockSize)
        {
            // Zero padding bit before the 6-bit type.
            readUint(1);

            int type = readUint(6);

            // Wasted-bits flag: when set, a unary count follows, and shift ends as the number of
            // low zero bits that every sample shares; decoding runs at the reduced depth and the
            // bits are restored at the end. Flag 1 followed by bits 0 0 1 gives shift 3.
            int shift = readUint(1);
            if (shift == 1)
            {
                while (readUint(1) == 0)
                {
                    shift++;
                }
            }
            bitDepth -= shift;

            // Type 0 repeats one value across the whole block.
            if (type == 0)
            {  // Constant coding
                int val = readSignedInt(bitDepth);
                for (long i = 0; i < blockSize; i++)
                {
                    result[i] = val;
                }

            }
            else if (type == 1)
            {  // Verbatim coding
                for (long i = 0; i < blockSize; i++)
                {
                    result[i] = readSignedInt(bitDepth);
                }

            }
            else if (8 <= type && type <= 12)
            {
                // Types 8 to 12 are fixed predictors of order 0 to 4 (type 10 gives order 2); the
                // order is the warm-up sample count, which must fit in the block.
                if (type - 8 > blockSize)
                {
                    SetLastError(STATUS_INVALID_FLAC_FORMAT_5);
                    return 0;
                }
                decodeFixedPredictionSubframe(type - 8, bitDepth, result, blockSize);

            }
            else if (32 <= type && type <= 63)
            {
                // Types 32 to 63 are LPC of order 1 to 32; type 35 gives order 4.
                if (type - 31 > blockSize)
                {
                    SetLastError(STATUS_INVALID_FLAC_FORMAT_5);
                    return 0;
                }
                decodeLinearPredictiveCodingSubframe(type - 31, bitDepth, result, blockSize);

            }
            else
            {
                SetLastError(STATUS_INVALID_FLAC_FORMAT_5);
                return 0;
            }

            // Restores the wasted low bits: with shift 3 a decoded 5 becomes 40.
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
        /// Fixed predictor: order warm-up samples come verbatim, residuals fill the rest, and each
        /// sample then gets the table row's prediction added. Order 0 has no coefficients, so its
        /// residuals are the samples.
        /// </summary>
        private static void decodeFixedPredictionSubframe(int predictorOrder, int bitDepth, long[] result, long blockSize)
        {
            long i;
            for (i = 0; i < predictorOrder; i++)
            {
                result[i] = readSignedInt(bitDepth);
            }

            decodeResiduals(predictorOrder, result, blockSize);
            // Restore data
            int[] coefs = new int[predictorOrder];
            for (int j = 0; j != predictorOrder; j++)
            {
                coefs[j] = FIXED_PREDICTION_COEFFICIENTS[predictorOrder, j];
            } 
            // Fixed coefficients are whole numbers, so no shift is applied.
            restoreLinearPrediction(result, coefs, 0, blockSize);

        }

        /// <summary>
        /// LPC subframe, in stream order: warm-up samples, 4-bit precision minus one, 5-bit shift,
        /// order coefficients of precision bits each, then residuals.
        /// </summary>
        private static void decodeLinearPredictiveCodingSubframe(int lpcOrder, int sampleDepth, long[] result, long blockSize) 
        {
            long i;
            for (i = 0; i < lpcOrder; i++)
            {
                result[i] = readSignedInt(sampleDepth);
            }

            int precision = readUint(4) + 1;
            int shift = readUint(5);
            int[] coefs = new int[lpcOrder];

            for (long j = 0; j < coefs.Length; j++)
            {
                coefs[j] = readSignedInt(precision);
            }

            decodeResiduals(lpcOrder, result, blockSize);

            // Coefficients and shift precede the residuals in the stream, but the prediction can
            // only be added once the residuals are in place.
            restoreLinearPrediction(result, coefs, shift, blockSize);
        }

        /// <summary>
        /// Reads the residual section into result from index warmup onward; returns 1, or 0 with
        /// uLastError set.
        /// </summary>
        private static int decodeResiduals(int warmup, long[] result, long blockSize)
        {
            // Decode the method type
            int method = readUint(2);
            if (method >= 2)
            {
                SetLastError(STATUS_INVALID_FLAC_FORMAT_6);
                return 0;
            }
            int paramBits = 0;
            int escapeParam = 0;

            // Method 0 uses 4-bit Rice parameters and method 1 uses 5-bit; the all-ones parameter
            // (15 or 31) is the escape to raw values.
            switch (method)
            {
                case 0: // Rice coding
                    paramBits = 4;
                    escapeParam = 0xF;
                    break;

                case 1: // Rice2 coding
                    paramBits = 5;
                    escapeParam = 0x1F;
                    break;
            }

            // Decode the partition order
            int partOrder = readUint(4);
            // Partitions split the block evenly: order 2 on 4096 samples gives 4 partitions of
            // 1024.
            int numPartitions = 1 << partOrder;  // Power of 2
            if (blockSize % numPartitions != 0)
            {
                SetLastError(STATUS_INVALID_FLAC_FORMAT_7);
                return 0;
            }

            long partSize = blockSize / numPartitions;

            long start  = 0;
            long end    = 0;

            int param   = 0;
            int rLen    = 0;
            
            for (long i = 0; i < numPartitions; i++)
            {
                // The first partition is shorter by the warm-up count, since those samples were
                // read verbatim; with warmup 2 it fills indices 2 to 1023.
                start = i * partSize + ((i == 0) ? warmup : 0);
                end = (i + 1) * partSize;

                param = readUint(paramBits);
                if (param < escapeParam)
                {
                    for (long j = start; j < end; j++)
                    {
                        result[j] = readRiceSignedInt(param);
                    }
                }
                else
                {   // Escape code
                    // Escaped partition: a 5-bit width, then each residual as a raw signed value
                    // of that width.
                    rLen = readUint(5);
                    for (long j = start; j < end; j++)
                    {
                        result[j] = readSignedInt(rLen);
                    }
                }

            }


            return 1;
        }

        /// <summary>
        /// Adds the prediction to each residual in ascending order, so every sample uses
        /// predecessors that are already restored; coefs[0] weights the nearest one. For fixed
        /// order 2 (2, -1) with samples 10 and 12 and residual 1: 2 * 12 - 10 = 14, result 15.
        /// </summary>
        private static void restoreLinearPrediction(long[] result, int[] coefs, int shift, long blockSize)
        {
            long sum = 0;
            for (long i = coefs.Length; i < blockSize; i++)
            {
                sum = 0;
                for (long j = 0; j < coefs.Length; j++)
                {
                    sum += result[i - 1 - j] * coefs[j];
                }
                
                // shift is 0 for fixed predictors and scales the quantized LPC coefficients back;
                // the shift is arithmetic, so negative sums round toward minus infinity.
                result[i] += (sum >> shift);
                
            }
        }


        /// <summary>
        /// Counts zero bits from bit 31 down to the first 1; an input of 0 gives 32.
        /// </summary>
        private static int numberOfLeadingZeros(int value)
        {
            UInt32 AA = (UInt32)value;
            UInt32 BB = 0x80000000;
            int retValue = 0;

            for (int i = 0; i != 32; i++)
            {
                if ((AA & BB) != 0)
                    break;
                retValue++;
                BB >>= 1;
            }

            return retValue;
        }



        /// <summary>
        /// Drops bits up to the next byte boundary. The reader loads whole bytes, so the bits past
        /// that boundary number uBitReaderLength mod 8: 13 valid bits drop 5 and keep 8.
        /// </summary>
        public static void alignToByte()
        {
            int alignBits;
            alignBits = uBitReaderLength/8;
            alignBits = 8 * alignBits;
            alignBits = uBitReaderLength - alignBits;
            uBitReader <<= alignBits;
            uBitReaderLength -= alignBits;
        }

        /// <summary>
        /// Returns the next n bits as an unsigned value, or -1 when fewer than n remain. It refills
        /// byte by byte while fewer than 57 bits are valid, so up to 64 bits are held and any n up
        /// to 32 can be served.
        /// </summary>
        public static int readUint(int n)
        {
            int shiftBits;
            unsafe
            {
                byte* uFlacBuffer = (byte*)((IntPtr)uFlacBufferPtr);
                while (uBitReaderLength < 57)
                {
                    if (uFlacBufferIndex == uFlacBufferLength)
                    {
                        break;
                    }

                    // Each new byte goes just below the valid bits: shift them down, OR the byte
                    // into the low 8 bits, and shift back. With 8 valid bits the shift is 48,
                    // leaving the new byte in bits 55 to 48.
                    shiftBits = 64 - uBitReaderLength;
                    shiftBits -= 8;
                    uBitReader >>= shiftBits;
               
                    uBitReader |= uFlacBuffer[uFlacBufferIndex];
                    uFlacBufferIndex++;

                    uBitReader <<= shiftBits;
                    uBitReaderLength += 8;
                }

                // End of data is signalled here; decodeFrame checks for -1 to detect the end of
                // the stream.
                if (n > uBitReaderLength)
                    return -1;

                shiftBits = 64 - n;
                // C# masks a 64-bit shift count to 0, which would return the whole reader, so n =
                // 0 is handled separately and yields 0.
                ulong retVal = (n == 0) ? 0 : uBitReader >> shiftBits;

                uBitReader <<= n;
                uBitReaderLength -= n;

                return (int)retVal;
            }
        }


        /// <summary>
        /// Rice code: count 0 bits up to a 1 for the quotient, append param low bits, then undo
        /// zigzag with (v &gt;&gt; 1) ^ -(v &amp; 1). Param 2 with bits 0 0 1 1 0 gives quotient 2,
        /// value (2 &lt;&lt; 2) | 2 = 10, and 10 maps to 5; 11 would map to -6.
        /// </summary>
        public static long readRiceSignedInt(int param)
        {
            long val = 0;
            long m = 0;

            while (readUint(1) == 0)
            {
                val++;
            }
            if (param != 0)
            {
                val = val << param;
                m = readUint(param);
                val |= m;
            }
            m = -(val & 1);
            val >>= 1;
            val ^= m;
            return val;
        }

        /// <summary>
        /// Reads a single bit whatever bits holds.
        /// </summary>
        public static bool ReadBool(int bits)
        {
            int retVal = readUint(1);
            if (retVal == 0)
            {
                return false;
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// Sign-extends an n-bit field by moving it to the top of an int and shifting back
        /// arithmetically; the 4 bits 1110 give -2.
        /// </summary>
        public static int readSignedInt(int n)
        {
            int val = readUint(n);
            val <<= (32 - n);
            val >>= (32 - n);
            return val;
        }



        /// <summary>
        /// Fixed predictor weights, one row per order 0 to 4, nearest sample first; row 2 predicts
        /// 2 * x[i-1] - x[i-2].
        /// </summary>
        private static readonly int[,] FIXED_PREDICTION_COEFFICIENTS =
        {
            { 0, 0, 0, 0 },
            { 1, 0, 0, 0 },
            { 2, -1, 0, 0 },
            { 3, -3, 1, 0 },
            { 4, -6, 4, -1 },
        };





        #endregion
    }
}
