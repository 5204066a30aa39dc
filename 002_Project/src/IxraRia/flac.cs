using System;
using System.Runtime.InteropServices;
using System.Text;
using NTapi;

namespace IxraRia {
    /// <summary>
    /// Reads FLAC header fields through ntdll. Results live in static fields shared by all callers,
    /// and every GetFileFormat call overwrites them.
    /// </summary>
    internal static class Flac {
        private static IntPtr NULL = IntPtr.Zero;
        private static string uIART = string.Empty;
        private static string uICRD = string.Empty;
        private static string uIGNR = string.Empty;
        private static string uINAM = string.Empty;
        private static string uIPRD = string.Empty;
        private static string uIPRT = string.Empty;
        private static string uTCOM = string.Empty;
        private static uint uSamplingFrequency;
        private static uint uBitDepth;
        private static uint uChannels;
        private static uint uEncoding;
        private static long uStreamSize;
        /// <summary>
        /// The "fLaC" stream marker read as a little-endian uint.
        /// </summary>
        private const uint FLAC = 0x43614C66;
        private const int FILE_READ_DATA = 0x00000001;
        private const int FILE_WRITE_DATA = 0x00000002;
        private const int FILE_SHARE_READ = 0x00000001;
        private const int FILE_SHARE_WRITE = 0x00000002;
        private const int FILE_BEGIN = 0;
        private const int FILE_CURRENT = 1;
        private const int FILE_END = 2;
        private const uint FILE_SYNCHRONOUS_IO_NONALERT = 0x00000020;
        private const uint FILE_NON_DIRECTORY_FILE = 0x00000040;
        private const uint FILE_RANDOM_ACCESS = 0x00000800;
        private const uint SYNCHRONIZE = 0x00100000;

        [DllImport("ntdll.dll", CharSet = CharSet.Unicode)]
        private static extern void RtlInitUnicodeString(out UNICODE_STRING DestinationString, string SourceString);

        /// <summary>
        /// Stores a pointer to ObjectName that outlives the fixed block. ObjectName must therefore
        /// be a local of the caller and live until the attributes are no longer used.
        /// </summary>
        private static unsafe void InitializeObjectAttributes(out OBJECT_ATTRIBUTES InitializedAttributes, ref UNICODE_STRING ObjectName,
            uint Attributes, IntPtr RootDirectory, IntPtr SecurityDescriptor) {
            fixed(UNICODE_STRING* p = &ObjectName) {
                InitializedAttributes.Length = sizeof(OBJECT_ATTRIBUTES);
                InitializedAttributes.RootDirectory = RootDirectory;
                InitializedAttributes.Attributes = Attributes;
                InitializedAttributes.ObjectName = (IntPtr)p;
                InitializedAttributes.SecurityDescriptor = SecurityDescriptor;
                InitializedAttributes.SecurityQualityOfService = (IntPtr)NULL;
            }
        }

        [DllImport("ntdll.dll")]
        private static extern uint NtOpenFile(
            out IntPtr FileHandle,
            uint DesiredAccess,
            ref OBJECT_ATTRIBUTES ObjectAttributes,
            out IO_STATUS_BLOCK IoStatusBlock,
            uint ShareAccess,
            uint OpenOptions);

        [DllImport("ntdll.dll")]
        private static extern uint NtReadFile(
            IntPtr FileHandle,
            IntPtr Event,
            IntPtr ApcRoutine,
            IntPtr ApcContext,
            out IO_STATUS_BLOCK IoStatusBlock,
            ref uint Buffer,
            uint Length,
            IntPtr ByteOffset,
            IntPtr Key);

        [DllImport("ntdll.dll", CharSet = CharSet.Unicode)]
        private static extern uint NtReadFile(
            IntPtr FileHandle,
            IntPtr Event,
            IntPtr ApcRoutine,
            IntPtr ApcContext,
            out IO_STATUS_BLOCK IoStatusBlock,
            byte[] Buffer,
            uint Length,
            IntPtr ByteOffset,
            IntPtr Key);

        [DllImport("ntdll.dll")]
        private static extern uint NtClose(IntPtr Handle);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern int SetFilePointerEx(IntPtr hFile, Int64 liDistanceToMove, int nullPointer, int dwMoveMethod);

        public static string Title {
            get {
                return uINAM;
            }
        }

        public static string Artist {
            get {
                return uIART;
            }
        }

        public static string Album {
            get {
                return uIPRD;
            }
        }

        public static string Composer {
            get {
                return uTCOM;
            }
        }

        public static uint SamplingFrequency {
            get {
                return uSamplingFrequency;
            }
        }

        public static uint BitDepth {
            get {
                return uBitDepth;
            }
        }

        public static uint Channels {
            get {
                return uChannels;
            }
        }

        public static uint Encoding {
            get {
                return uEncoding;
            }
        }

        public static long StreamSize {
            get {
                return uStreamSize;
            }
        }

        /// <summary>
        /// Duration in 100 ns units, recovered from the PCM size. 10,584,000 bytes at 16-bit stereo
        /// is 2,646,000 samples, which at 44100 Hz is about 600,000,000 units, or 60 seconds. A
        /// zero size, channel count or rate returns 0.
        /// </summary>
        public static long TimeDuration {
            get {
                if(uStreamSize == 0) {
                    return 0;
                }
                if(uChannels == 0) {
                    return 0;
                }
                if(uSamplingFrequency == 0) {
                    return 0;
                }
                long l = (long)uBitDepth;
                l *= (long)uChannels;
                l = uStreamSize * 8 / l;
                // Single-precision arithmetic makes the result approximate, with larger error for
                // long files.
                float f = 10000000.0f / (float)uSamplingFrequency;
                f *= l;
                l = (long)f;
                return l;
            }
        }

        private static void ClearTagValues() {
            uIART = string.Empty;
            uICRD = string.Empty;
            uIGNR = string.Empty;
            uINAM = string.Empty;
            uIPRD = string.Empty;
            uIPRT = string.Empty;
            uTCOM = string.Empty;
            uSamplingFrequency = 0;
            uBitDepth = 0;
            uChannels = 0;
            uEncoding = 0;
            uStreamSize = 0;
        }

        public static uint GetFileFormat(string metaFile, bool metaData) {
            // Cleared first so a failed or non-FLAC read never leaves the previous file's values
            // behind.
            ClearTagValues();

            uint status = 0;
            UNICODE_STRING objectName;
            // The name goes to NtOpenFile unchanged, so it must be an NT object path such as
            // \??\C:\..., not a plain Win32 path. Attribute 0 makes the lookup case-sensitive.
            GCHandle namePin = GCHandle.Alloc(metaFile, GCHandleType.Pinned);
            RtlInitUnicodeString(out objectName, metaFile);
            OBJECT_ATTRIBUTES objectAttributes;
            InitializeObjectAttributes(out objectAttributes, ref objectName, 0, NULL, NULL);
            uint desiredAccess = FILE_READ_DATA | SYNCHRONIZE;
            // Synchronous, non-alertable I/O with SYNCHRONIZE access makes every NtReadFile with a
            // null ByteOffset read at and advance the current position. That lets the reads below
            // follow one another through the file.
            uint openOptions = FILE_RANDOM_ACCESS | FILE_SYNCHRONOUS_IO_NONALERT | FILE_NON_DIRECTORY_FILE;
            IO_STATUS_BLOCK ioStatusBlock;
            IntPtr handle = NULL;
            // Read sharing only: the open fails while another handle holds write access.
            status = NtOpenFile(out handle, desiredAccess, ref objectAttributes, out ioStatusBlock, FILE_SHARE_READ, openOptions);
            namePin.Free();
            if(status == 0) {
                uint uFlag = 0;
                status = NtReadFile(handle, NULL, NULL, NULL, out ioStatusBlock, ref uFlag, 4, NULL, NULL);
                if(uFlag != FLAC) {
                    status = 0xC0000024; //STATUS_OBJECT_TYPE_MISMATCH
                    NtClose(handle);
                }
                else {
                    uint metaBlockSize;
                    uint metaBlockDescriptor;
                    bool lastHeader = false;
                    do {
                        // Each block header is one byte followed by a 24-bit big-endian length. In
                        // that byte, bit 7 marks the last block and the low 7 bits give the type.
                        // Read little-endian, that byte becomes the low byte of uFlag, and Endian
                        // moves the length into the low 24 bits. Example: bytes 84 00 00 28 give
                        // type 4, last block, length 0x28 = 40.
                        status = NtReadFile(handle, NULL, NULL, NULL, out ioStatusBlock, ref uFlag, 4, NULL, NULL);
                        if(status != 0) {
                            break;
                        }
                        if((uFlag & 0x80) != 0) {
                            lastHeader = true;
                        }
                        metaBlockDescriptor = uFlag & 0x7f;
                        metaBlockSize = Endian(uFlag);
                        metaBlockSize &= 0x00ffffff;
                        // Each case must leave the position at the next header. The loop ends
                        // after the block flagged last, or at the first failed header read, whose
                        // status is returned.
                        switch(metaBlockDescriptor) {
                            case 0: //STREAMINFO
                                ReadStreamInfo(handle, metaBlockSize);
                                break;
                            case 4: //VORBIS_COMMENT
                                if(metaData) {
                                    ReadVorbisComment(handle);
                                }
                                else {
                                    SetFilePointerEx(handle, metaBlockSize, 0, FILE_CURRENT);
                                }
                                break;
                            default:
                                SetFilePointerEx(handle, metaBlockSize, 0, FILE_CURRENT);
                                break;
                        }
                    } while(!lastHeader);
                    NtClose(handle);
                }
            }
            return status;
        }

        /// <summary>
        /// STREAMINFO is 34 bytes. From byte 10 it holds a 20-bit sample rate, 3 bits of channels
        /// minus one, 5 bits of bits-per-sample minus one, and 36 bits of total samples ending at
        /// byte 17. Example: bytes 0A C4 42 F0 give 44100 Hz, 2 channels, 16 bits.
        /// </summary>
        private static uint ReadStreamInfo(IntPtr hflac, uint blocSize) {
            if(blocSize == 0x22) {
                uint status;
                uint bits;
                uint channels;
                uint sampleRate;
                long value;
                long streamSize;
                IO_STATUS_BLOCK ioStatusBlock;
                byte[] buffer = new byte[40];
                status = NtReadFile(hflac, NULL, NULL, NULL, out ioStatusBlock, buffer, 0x22, NULL, NULL);
                sampleRate = buffer[10];
                sampleRate <<= 8;
                sampleRate |= buffer[11];
                sampleRate <<= 8;
                sampleRate |= buffer[12];
                sampleRate >>= 4;
                uSamplingFrequency = sampleRate;
                channels = buffer[12];
                channels >>= 1;
                channels &= 0x00000007;
                channels++;
                uChannels = channels;
                bits = buffer[12];
                bits <<= 8;
                bits |= buffer[13];
                bits >>= 4;
                bits &= 0x0000001f;
                bits++;
                uBitDepth = bits;
                value = buffer[13];
                value <<= 8;
                value |= buffer[14];
                value <<= 8;
                value |= buffer[15];
                value <<= 8;
                value |= buffer[16];
                value <<= 8;
                value |= buffer[17];
                value &= 0x0000000fffffffffL;
                // Uncompressed PCM size. 2,646,000 stereo 16-bit samples give 10,584,000 bytes; an
                // unknown total (0) gives 0.
                streamSize = value * channels * bits / 8;
                uStreamSize = streamSize;
                uEncoding = 0x24;
                return status;
            }
            return 0xC0000024; // STATUS_OBJECT_TYPE_MISMATCH
        }

        /// <summary>
        /// Vorbis comment lengths are little-endian, unlike block headers, so they are read
        /// straight into a uint. The vendor string is skipped. Comments over 255 bytes are skipped
        /// unread, and a later duplicate field replaces an earlier one.
        /// </summary>
        private static uint ReadVorbisComment(IntPtr hflac) {
            uint status = 0;
            uint bufferSize = 0x00000020;
            byte[] data = new byte[bufferSize];
            uint length = 0;
            uint vendorLength = 0;
            uint commentCount = 0;
            string comment;
            string fieldName;
            string fieldValue;
            IO_STATUS_BLOCK ioStatusBlock;
            status = NtReadFile(hflac, NULL, NULL, NULL, out ioStatusBlock, ref vendorLength, 4, NULL, NULL);
            SetFilePointerEx(hflac, vendorLength, 0, FILE_CURRENT);
            status = NtReadFile(hflac, NULL, NULL, NULL, out ioStatusBlock, ref commentCount, 4, NULL, NULL);
            for(int n = 0; n != commentCount; n++) {
                status = NtReadFile(hflac, NULL, NULL, NULL, out ioStatusBlock, ref length, 4, NULL, NULL);
                if(status != 0) {
                    break;
                }
                if(length > 0xff) {
                    SetFilePointerEx(hflac, length, 0, FILE_CURRENT);
                    continue;
                }

                // always round() up
                if(length > bufferSize) {
                    bufferSize = ResizeBuffer(ref data, length);
                }
                status = NtReadFile(hflac, NULL, NULL, NULL, out ioStatusBlock, data, length, NULL, NULL);
                if(status != 0) {
                    break;
                }
                comment = System.Text.Encoding.UTF8.GetString(data, 0, (int)length);
                GetFieldValue(comment, out fieldName, out fieldValue);
                // Names are matched case-sensitively, so a field named "Artist" is ignored.
                switch(fieldName) {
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
            return status;
        }

        /// <summary>
        /// Rounds length + 8 down to a multiple of 8, so the buffer is always larger than length:
        /// 33 gives 40, and 40 gives 48.
        /// </summary>
        private static uint ResizeBuffer(ref byte[] data, uint length) {
            uint l = length + 8;
            l &= 0xfffffff8;
            data = new byte[l];
            return l;
        }

        /// <summary>
        /// Splits at the first '=', so values may contain '='. Without one, both outputs are empty
        /// and the status is STATUS_OBJECT_TYPE_MISMATCH.
        /// </summary>
        private static uint GetFieldValue(string comment, out string fieldName, out string fieldValue) {
            int n = comment.IndexOf("=");
            if(n != -1) {
                fieldName = comment.Substring(0, n);
                fieldValue = comment.Substring(n + 1);
                return 0;
            }
            fieldName = string.Empty;
            fieldValue = string.Empty;
            return 0xC0000024; // STATUS_OBJECT_TYPE_MISMATCH
        }

        /// <summary>
        /// Reverses byte order: 0x11223344 becomes 0x44332211.
        /// </summary>
        private static uint Endian(uint value) {
            uint dw = value;
            dw <<= 8;
            value >>= 8;
            dw |= value & 0xff;
            dw <<= 8;
            value >>= 8;
            dw |= value & 0xff;
            dw <<= 8;
            value >>= 8;
            dw |= value;
            return dw;
        }
    }
}
