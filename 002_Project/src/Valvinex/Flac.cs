/*
 * Reads the header of a FLAC file through native ntdll calls and keeps what it finds in static
 * fields that the public properties expose. GetFileFormat opens the file, checks the four-byte
 * marker, then walks metadata block headers until one carries the last-block flag. The stream info
 * block goes to ReadStreamInfo for sample rate, channels, bit depth and PCM size. The Vorbis
 * comment block goes to ReadVorbisComment only when tags are requested. All state is shared and
 * static and is reset at the start of each call, so the properties describe only the most recent
 * file read.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace Valvinex
{
    internal static class Flac
    {
        /// <summary>
        /// Compared against the first four bytes read as a little-endian uint, so the marker bytes
        /// appear reversed in this literal.
        /// </summary>
        private const uint FLAC = 0x43614C66;       // "fLaC"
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
        private static IntPtr NULL = IntPtr.Zero;

        #region  Internal Wrapper Files
        #region  Internal Wrapper Variables
        /// <summary>
        /// Tag strings filled only by ReadVorbisComment; they stay empty when the matching field is
        /// absent or tags were not requested.
        /// </summary>
        private static string uIART = string.Empty;
        private static string uICRD = string.Empty;
        private static string uIGNR = string.Empty;
        private static string uINAM = string.Empty;
        private static string uIPRD = string.Empty;
        private static string uIPRT = string.Empty;
        private static string uTCOM = string.Empty;
        /// <summary>
        /// Audio values decoded from the stream info block; they stay zero if that block is never
        /// read.
        /// </summary>
        private static uint uSamplingFrequency;
        private static uint uBitDepth;
        private static uint uChannels;
        private static uint uEncoding;
        private static long uStreamSize;
        public static string Title { get { return uINAM; } }
        public static string Artist { get { return uIART; } }
        public static string Album { get { return uIPRD; } }
        public static string Composer { get { return uTCOM; } } //Track Composer
        public static uint SamplingFrequency { get { return uSamplingFrequency; } }
        public static uint BitDepth { get { return uBitDepth; } }
        public static uint Channels { get { return uChannels; } }
        public static uint Encoding { get { return uEncoding; } }
        public static long StreamSize { get { return uStreamSize; } }
        /// <summary>
        /// Length in 100-nanosecond units: PCM bits divided by bits per sample frame gives the
        /// sample count, scaled by 10,000,000 / sample rate. Example: 176400 bytes, 2 channels, 16
        /// bits, 44100 Hz gives 44100 samples and 10,000,000, which is one second.
        /// </summary>
        public static long TimeDuration
        {
            get
            {
                if (uStreamSize == 0)
                {
                    return 0;
                }

                if (uChannels == 0)
                {
                    return 0;
                }

                if (uSamplingFrequency == 0)
                {
                    return 0;
                }

                long u64; float w32;
                u64 = uBitDepth;
                // Bits per sample across all channels; the stream size is turned back into bits.
                u64 *= uChannels;
                // Bytes back to bits, divided by bits per frame, gives the number of samples per
                // channel.
                u64 = uStreamSize * 8 / u64;
                w32 = 10000000.0F / (float)uSamplingFrequency;
                w32 *= u64;

                return (long)w32;
            }
        }       
        /// <summary>
        /// Called first by GetFileFormat so a failed or partial read cannot leave values from an
        /// earlier file.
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
            uChannels = 0;
            uEncoding = 0;
            uStreamSize = 0;
        }
        #endregion

        #region  Public Flac Caller Functions
        /// <summary>
        /// Returns the NT status from opening the file, NotAnAudioFile when the marker is wrong, or
        /// otherwise the status of the last block-header read. metaFile goes straight into an NT
        /// object name, so it must be a native path rather than a Win32 one.
        /// </summary>
        public static uint GetFileFormat(string metaFile, bool metaData)
        {
            ClearTagValues();

            uint status = 0;
            UNICODE_STRING uFileName;
            OBJECT_ATTRIBUTES objectAttributes;
            //File Access and Share Rights
            uint desiredMode = (uint)(SYNCHRONIZE | FILE_READ_DATA);
            // SYNCHRONIZE together with FILE_SYNCHRONOUS_IO_NONALERT makes each read wait and
            // advance the current file position, which is why every read passes a null byte
            // offset.
            uint shareRights = (uint)(FILE_SHARE_READ);

            IO_STATUS_BLOCK ioStatus;
            IntPtr hflac = NULL;

            RtlInitUnicodeString(out uFileName, metaFile);
            // The object attributes keep a pointer to the uFileName local, so it must stay in
            // scope until NtOpenFile returns.
            InitializeObjectAttributes(out objectAttributes, ref uFileName, 0, NULL, NULL);

            //FileCreateOptions
            uint fileOptions;
            fileOptions = FILE_SYNCHRONOUS_IO_NONALERT | FILE_NON_DIRECTORY_FILE | FILE_RANDOM_ACCESS;

            //Open File
            status = NtOpenFile(out hflac, desiredMode, ref objectAttributes, out ioStatus, shareRights, fileOptions);

            if (status == (uint)Status.Success)
            {
                uint ftag = 0;
                //Check for Flac file
                status = NtReadFile(hflac, NULL, NULL, NULL, out ioStatus, ref ftag, sizeof(uint), NULL, NULL);

                // A failed read leaves ftag at zero, so a file shorter than four bytes also ends
                // up here.
                if (ftag != FLAC)// "fLaC"
                {
                    NtClose(hflac);
                    return (uint)Status.NotAnAudioFile;
                }

                uint blockSize;
                uint blockType;
                bool lastBlock = false;

                do
                {
                    // Each metadata block header is four bytes: one flag/type byte followed by a
                    // 24-bit big-endian length.
                    status = NtReadFile(hflac, NULL, NULL, NULL, out ioStatus, ref ftag, sizeof(uint), NULL, NULL);

                    if (status != (uint)Status.Success)
                    {
                        break;
                    }

                    // The first header byte lands in the low byte of the little-endian read, so
                    // bit 7 is its last-block flag and the low seven bits are the block type.
                    if ((ftag & 0x80) != 0)
                    {
                        lastBlock = true;
                    }

                    blockType = ftag & 0x7F;
                    // Example: header bytes 80 00 00 22 read as 0x22000080; Endian gives
                    // 0x80000022, and the mask leaves a length of 34, type 0, last block.
                    blockSize = Endian(ftag);
                    blockSize &= 0x00FFFFFF;
                    switch (blockType)
                    {
                        case 0:             //Stream Info Block
                            ReadStreamInfo(hflac, blockSize);
                            break;

                        case 4:             //Vorbis Comment
                            if (metaData)
                            {
                                ReadVorbisComment(hflac);
                            }
                            else
                            {
                                // Skipping by the block length leaves the position at the next
                                // block header.
                                SetFilePointerEx(hflac, blockSize, 0, FILE_CURRENT);
                            }

                            break;

                        default:
                            SetFilePointerEx(hflac, blockSize, 0, FILE_CURRENT);
                            break;
                    }

                }
                while (!lastBlock);

                NtClose(hflac);
            }

            return status;
        }
        #endregion

        #region Private Flac Auxiliary Functions
        /// <summary>
        /// Decodes the 34-byte stream info block. Bytes 10 to 17 hold the 20-bit sample rate, 3-bit
        /// channels minus one, 5-bit bits per sample minus one and the 36-bit sample count. The PCM
        /// size is worked out as samples × channels × bits / 8. For example, 44100 samples at 2
        /// channels and 16 bits gives 176400 bytes.
        /// </summary>
        private static uint ReadStreamInfo(IntPtr hflac, uint blocSize)
        {
            if (blocSize != 34)
            {
                return (uint)Status.NotAnAudioFile;
            }

            uint status;
            byte[] psi = new byte[sizeof(ulong) * 5];
            IO_STATUS_BLOCK ioStatus;
            status = NtReadFile(hflac, NULL, NULL, NULL, out ioStatus, psi, 34, NULL, NULL);

            //Sample Rate (20-bit)
            uint value;
            // Bytes 10–12 form 24 bits, and shifting right by 4 keeps the top 20. For example,
            // 44100 is stored as 0A C4 4x.
            value = psi[10];
            value <<= 8;
            value |= psi[11];
            value <<= 8;
            value |= psi[12];
            value >>= 4;
            uSamplingFrequency = value;

            //Channels (3-bit)
            value = psi[12];
            // Bits 3–1 of byte 12; the stored value is one less than the channel count.
            value >>= 1;
            value &= 7;
            value += 1; ;
            uChannels = value;

            //BitDepth (5-bit)
            value = psi[12];
            // Bit 0 of byte 12 joins the top four bits of byte 13; one is added because the field
            // stores depth minus one.
            value <<= 8;
            value |= psi[13];
            value >>= 4;
            value &= 31;
            value += 1;
            uBitDepth = value;

            //Rest-Samples Bit (36-bit)
            long value64;
            value64 = psi[13];
            value64 <<= 8;
            value64 |= psi[14];
            value64 <<= 8;
            value64 |= psi[15];
            value64 <<= 8;
            value64 |= psi[16];
            value64 <<= 8;
            value64 |= psi[17];
            // Bytes 13–17 give 40 bits; the mask drops the top four, which belong to the bit-depth
            // field.
            value64 &= 0xFFFFFFFFF;

            //Stream Size = 36-bits * channels * BitDepth / 8
            uStreamSize = value64 * (long)uChannels * (long)uBitDepth / 8;

            //Encoding Fixed
            uEncoding = 36;

            return status;
        }

        /// <summary>
        /// Vorbis comment lengths are little-endian, unlike block headers, so they are read
        /// directly into a uint without Endian. Each comment is a length followed by NAME=value
        /// UTF-8 bytes.
        /// </summary>
        private static uint ReadVorbisComment(IntPtr hflac)
        {
            uint status = 0;
            uint bufferLength = 32;
            byte[] buffer = new byte[bufferLength];

            uint blockSize = 0;
            //Skip Vendor String
            uint userCommentSize = 0;
            IO_STATUS_BLOCK ioStatus;
            // Vendor string length, followed by a seek over the vendor text.
            status = NtReadFile(hflac, NULL, NULL, NULL, out ioStatus, ref blockSize, sizeof(uint), NULL, NULL);
            SetFilePointerEx(hflac, blockSize, 0, FILE_CURRENT);

            //Read User Comment Section
            status = NtReadFile(hflac, NULL, NULL, NULL, out ioStatus, ref userCommentSize, sizeof(uint), NULL, NULL);

            // The loop runs once per comment count read above; any failed read ends it early.
            for (int i = 0; i != userCommentSize; ++i)
            {
                //Read Next Comment Section
                status = NtReadFile(hflac, NULL, NULL, NULL, out ioStatus, ref blockSize, sizeof(uint), NULL, NULL);
                if (status != (uint)Status.Success)
                {
                    break;
                }

                //Length should not exceed 255 characters
                if (blockSize > 255)
                {
                    // Comments longer than 255 bytes are skipped whole, so the position stays
                    // aligned with the next length.
                    SetFilePointerEx(hflac, blockSize, 0, FILE_CURRENT);
                    continue;
                }
                //Increase Buffer size if necessary
                if (blockSize > bufferLength)
                {
                    // The buffer only grows, and its length is returned so later comments reuse
                    // it.
                    bufferLength = ResizeBuffer(ref buffer, blockSize);
                }

                //Read Bytes
                status = NtReadFile(hflac, NULL, NULL, NULL, out ioStatus, buffer, blockSize, NULL, NULL);

                if (status != (uint)Status.Success)
                {
                    break;
                }
                
                // Only blockSize bytes are decoded, so leftovers from a longer earlier comment are
                // ignored.
                string comments = System.Text.Encoding.UTF8.GetString(buffer, 0, (int)blockSize);

                string fieldName;
                string fieldValue;
                GetFieldValue(comments, out fieldName, out fieldValue);

                // Names are matched exactly, so a field written in lower case is not picked up.
                // Unknown fields are ignored, and a repeated field keeps its last value.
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

            return status;
        }

        /// <summary>
        /// Rounds up to a multiple of 8 that is always larger than length, for example 33 becomes
        /// 40 and 40 becomes 48; the old contents are discarded.
        /// </summary>
        private static uint ResizeBuffer(ref byte[] data, uint length)
        {
            uint bufferLength = length + 8;
            bufferLength &= ~7u;
            data = new byte[bufferLength];

            return bufferLength;
        }

        /// <summary>
        /// Splits at the first '=' only, so TITLE=A=B gives name TITLE and value A=B. Without '=',
        /// both outputs are empty, which matches no tag.
        /// </summary>
        private static uint GetFieldValue(string comment, out string fieldName, out string fieldValue)
        {
            int offset = comment.IndexOf("=");

            if (offset != -1)
            {
                fieldName = comment.Substring(0, offset);
                fieldValue = comment.Substring(offset + 1);
                return (uint)Status.Success;
            }
            else
            {
                fieldName = string.Empty;
                fieldValue = string.Empty;
                return (uint)Status.NotAnAudioFile;
            }
        }
        
        /// <summary>
        /// Reverses byte order: the first three left shifts push the original top bytes out while
        /// each lower byte is appended, for example 0x22000080 becomes 0x80000022.
        /// </summary>
        private static uint Endian(uint value)
        {
            uint out32;
            out32 = value;
            out32 <<= 8;
            value >>= 8;
            out32 |= (value & 0xFF);
            out32 <<= 8;
            value >>= 8;
            out32 |= (value & 0xFF);
            out32 <<= 8;
            value >>= 8;
            out32 |= value;
            return out32;
        }
        #endregion

        #region Private c++ Access Functions
        [DllImport("ntdll.dll", CharSet = CharSet.Unicode)]
        private static extern void RtlInitUnicodeString(out UNICODE_STRING DestinationString, string SourceString);

        [DllImport("ntdll.dll")]
        private static extern uint NtOpenFile(out IntPtr FileHandle, uint DesiredAccess, ref OBJECT_ATTRIBUTES ObjectAttributes, out IO_STATUS_BLOCK IoStatusBlock, uint ShareAccess, uint OpenOptions);

        [DllImport("ntdll.dll")]
        private static extern uint NtReadFile(IntPtr FileHandle, IntPtr Event, IntPtr ApcRoutine, IntPtr ApcContext, out IO_STATUS_BLOCK IoStatusBlock, ref uint Buffer, uint Length, IntPtr ByteOffset, IntPtr Key);

        [DllImport("ntdll.dll")]
        private static extern uint NtReadFile(IntPtr FileHandle, IntPtr Event, IntPtr ApcRoutine, IntPtr ApcContext, out IO_STATUS_BLOCK IoStatusBlock, byte[] Buffer, uint Length, IntPtr ByteOffset, IntPtr Key);

        [DllImport("ntdll.dll")]
        private static extern uint NtClose(IntPtr Handle);

        /// <summary>
        /// The third argument passes 0 where the new-position pointer goes, so the resulting
        /// position is not returned; moves here are always relative to the current position.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern int SetFilePointerEx(IntPtr hFile, long liDistanceToMove, int nullPointer, int dwMoveMethod);

        unsafe private static void InitializeObjectAttributes(
            out OBJECT_ATTRIBUTES InitializedAttributes, ref UNICODE_STRING ObjectName, uint Attributes, IntPtr RootDirectory, IntPtr SecurityDescriptor)
        {
            fixed (UNICODE_STRING* puo = &ObjectName)
            {
                InitializedAttributes.Length = sizeof(OBJECT_ATTRIBUTES);
                InitializedAttributes.RootDirectory = RootDirectory;
                InitializedAttributes.Attributes = Attributes;
                // Stores the address of the caller's UNICODE_STRING; fixed only yields the
                // pointer, so the caller's variable must outlive the open call.
                InitializedAttributes.ObjectName = (IntPtr)(puo);
                InitializedAttributes.SecurityDescriptor = SecurityDescriptor;
                InitializedAttributes.SecurityQualityOfService = NULL;
            }
        }
        #endregion
        #endregion
    }
}
