/*
 * Parses the header and chunk list of a DSD audio file in the FRM8 container. It records the
 * sampling frequency, channel count, an encoding ratio, the data size and a duration in static
 * fields, which the read-only properties expose. Each public parser clears those fields, opens the
 * file with the native NtOpenFile and NtReadFile calls, checks the 16-byte form header, then walks
 * 12-byte chunk headers until the tracked position equals the file size. GetFileFormatA06 moves
 * the handle's own position, while GetFileFormatA07 and GetFileFormat keep a running offset; only
 * GetFileFormat decodes the property chunk in memory and handles DST data. On a nonzero return the
 * fields may still hold values from chunks read before the failure.
 */
using System;
using System.Security;
using System.Text;

namespace Valvinex
{
    /// <summary>
    /// All parsed values live in static fields, so the three public parsers share one result set.
    /// Two parses running at the same time overwrite each other's values.
    /// </summary>
    internal static class DFF
    {
        //Chunk Name

        //***********
        //Chunk FRM8
        const uint FRM8 = 0x384D5246;   //The Form DSD Chunk
        //Property Chunk
        const uint DSDH = 0x20445344;   //Form Type
        /// <summary>
        /// Like DSDH, whose bytes in file order are 0x44, 0x53, 0x44, 0x20, each id here keeps the
        /// chunk code's first byte in its lowest byte. This matches how the parsers build an id
        /// from header bytes 0 to 3, so a plain integer compare works.
        /// </summary>
        const uint DSTH = 0x20545344;   //For DST
        //Common Chunks
        const uint FVER = 0x52455646;   //Format Version Chunk
        const uint PROP = 0x504F5250;   //Property Chunk
        /// <summary>
        /// In file order its bytes are 0x53, 0x4E, 0x44, 0x20, the form type that DecodeChunkPROP
        /// expects at the start of the property chunk body.
        /// </summary>
        const uint SNDH = 0x20444E53;   //Sound Data Chunk
        /// <summary>
        /// Every parser reads the body of this chunk as a four-byte big-endian frequency.
        /// </summary>
        const uint FSHH = 0x20205346;   //Sampling Freqency
        /// <summary>
        /// Only the second byte of this chunk's body is kept as the channel count; that byte is the
        /// low byte of a big-endian two-byte value.
        /// </summary>
        const uint CHNL = 0x4C4E4843;   //channels Number Chunk
        /// <summary>
        /// DecodeChunkPROP checks this chunk's body against DSDH's bytes, while GetFileFormatA06
        /// and GetFileFormatA07 read the body and ignore it.
        /// </summary>
        const uint CMPR = 0x52504D43;   //Compression Type Chunk
        const uint ABSS = 0x53534241;   //Absolute Start Time
        const uint COMT = 0x544D4F43;   //DST Comment
        //-----------
        //Meta Data Chunk
        const uint ID3H = 0x20334449;   //Id3 Chunk
        //DST Chunks
        const uint LSCO = 0x4F43534C;   //Location of Segment Channel Offset


        //Tag values
        static UInt32 uSamplingFrequency = 0;
        /// <summary>
        /// Set to 1 whenever an FSHH chunk is decoded, and left at 0 otherwise.
        /// </summary>
        static UInt32 uBitDepth = 0;
        static UInt32 uChannels = 0;
        /// <summary>
        /// Holds the sampling frequency divided by 44100 using integer division: 2822400 gives 64,
        /// and any frequency below 44100 gives 0.
        /// </summary>
        static UInt32 uEncoding = 0;
        /// <summary>
        /// Computed either from the data chunk size or, for DST data, from the frame count and
        /// frame rate. Both formulas scale by ten million, so the two paths yield values in the
        /// same unit.
        /// </summary>
        static Int64 uTimeDuration = 0;
        /// <summary>
        /// Only GetFileFormatA06 sets this field, from the data chunk size; the other two parsers
        /// leave it at 0.
        /// </summary>
        static Int64 uDataSize = 0;

        /// <summary>
        /// Passed for every optional pointer argument. On this synchronous handle, a null
        /// ByteOffset makes a read start at the file's current position and advance it.
        /// </summary>
        static readonly IntPtr NULL = IntPtr.Zero;

        /// <summary>
        /// Fills the UNICODE_STRING lengths from the path text; InitializeObjectAttributes then
        /// points the attributes at the result.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("ntdll.dll")]
        static extern void RtlInitUnicodeString(out NTapi.WinNT.UNICODE_STRING DestinationString, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] string SourceString);

        /// <summary>
        /// Returns an NTSTATUS in which 0 means success; each parser returns this value unchanged
        /// when the open fails.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("ntdll.dll")]
        static extern UInt32 NtOpenFile(out IntPtr FileHandle, UInt32 DesiredAccess, ref NTapi.WinNT.OBJECT_ATTRIBUTES ObjectAttributes, out NTapi.WinNT.IO_STATUS_BLOCK IoStatusBlock, UInt32 ShareAccess, UInt32 OpenOptions);

        /// <summary>
        /// This overload takes a pointer ByteOffset, and the parsers pass NULL so the read uses the
        /// handle's current position.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("ntdll.dll")]
        static extern UInt32 NtReadFile(IntPtr FileHandle, IntPtr Event, IntPtr ApcRoutine, IntPtr ApcContext, out NTapi.WinNT.IO_STATUS_BLOCK IoStatusBlock, byte[] Buffer, UInt32 Length, IntPtr ByteOffset, IntPtr Key);

        /// <summary>
        /// This overload reads at an explicit offset. On a synchronous handle the current position
        /// ends just past the bytes read, so later reads with a NULL offset continue from there.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("ntdll.dll")]
        static extern UInt32 NtReadFile(IntPtr FileHandle, IntPtr Event, IntPtr ApcRoutine, IntPtr ApcContext, out NTapi.WinNT.IO_STATUS_BLOCK IoStatusBlock, byte[] Buffer, UInt32 Length, ref Int64 ByteOffset, IntPtr Key);

        /// <summary>
        /// Called once for each successful open, after the chunk walk has ended for any reason.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("ntdll.dll")]
        static extern UInt32 NtClose(IntPtr Handle);

        /// <summary>
        /// Access, share and option flags for NtOpenFile. The parsers combine read-data access with
        /// SYNCHRONIZE, read-only sharing, and the non-directory, random-access and synchronous
        /// non-alert options.
        /// </summary>
        const UInt32 FILE_READ_DATA = 0x0001;
        const UInt32 FILE_WRITE_DATA = 0x0002;
        const UInt32 FILE_SHARE_READ = 0x00000001;
        const UInt32 FILE_SHARE_WRITE = 0x00000002;
        const UInt32 SYNCHRONIZE = 0x00100000;
        /// <summary>
        /// Together with SYNCHRONIZE access, this option gives the handle synchronous reads that
        /// track a current position. Both the NULL-offset reads and the SetFilePointer moves depend
        /// on that position.
        /// </summary>
        const UInt32 FILE_SYNCHRONOUS_IO_NONALERT = 0x00000020;
        const UInt32 FILE_NON_DIRECTORY_FILE = 0x00000040;
        const UInt32 FILE_RANDOM_ACCESS = 0x00000800;
        const UInt32 FILE_FLAG_NO_BUFFERING = 0x20000000;
        /// <summary>
        /// Move methods for NTapi.WinNT.SetFilePointer; only FILE_CURRENT is passed, for skips
        /// relative to the current position.
        /// </summary>
        const UInt32 FILE_BEGIN = 0;
        const UInt32 FILE_CURRENT = 1;
        const UInt32 FILE_END = 2;

        /// <summary>
        /// Fills OBJECT_ATTRIBUTES with its own size as Length, the given root, flags and security
        /// descriptor, no quality of service, and the address of the caller's UNICODE_STRING as
        /// ObjectName. Every caller passes a null root directory, so the name must be a full
        /// object-manager path rather than one relative to a directory handle.
        /// </summary>
        private static void InitializeObjectAttributes(out NTapi.WinNT.OBJECT_ATTRIBUTES InitializedAttributes, ref NTapi.WinNT.UNICODE_STRING ObjectName,
            UInt32 Attributes, IntPtr RootDirectory, IntPtr SecurityDescriptor)
        {
            unsafe
            {
                fixed (NTapi.WinNT.UNICODE_STRING* pusObjectName = &ObjectName)
                {
                    InitializedAttributes.Length = (UInt32)(sizeof(NTapi.WinNT.OBJECT_ATTRIBUTES));
                    InitializedAttributes.RootDirectory = RootDirectory;
                    InitializedAttributes.Attributes = Attributes;
                    InitializedAttributes.ObjectName = (IntPtr)pusObjectName;
                    InitializedAttributes.SecurityDescriptor = SecurityDescriptor;
                    InitializedAttributes.SecurityQualityOfService = NULL;
                }
            }
        }

        /// <summary>
        /// Read-only views of the last parse. They return 0 until a parse sets them, and
        /// ClearTagValues resets them at the start of every parse.
        /// </summary>
        public static UInt32 SamplingFrequency {get{return uSamplingFrequency;}}
        public static UInt32 BitDepth{get{return uBitDepth;}}
        public static UInt32 Channels{get{return uChannels;}}
        public static UInt32 Encoding{get{return uEncoding;}}
        public static Int64 TimeDuration{get{return uTimeDuration;}}
        public static Int64 DataSize{get{return uDataSize;}}

        /// <summary>
        /// Turns a chunk id back into its four characters, starting from the lowest byte, which is
        /// the file's byte order. A zero byte becomes '#', so 0x00000041 yields "A###".
        /// </summary>
        static String UintToString(UInt32 sectionName)
        {
            StringBuilder sbName = new StringBuilder(4);
            char cLetter;
            for (int i = 0; i != 4; i++)
            {
                cLetter = (char)(sectionName & 0xFF);
                if (cLetter == 0x00)
                {
                    cLetter = '#';
                }
                sbName.Append(cLetter);
                sectionName >>= 8;
            }
            return sbName.ToString();
        }

        /// <summary>
        /// Each public parser calls this first, so values from an earlier file never carry into a
        /// new result.
        /// </summary>
        static void ClearTagValues()
        {
            uSamplingFrequency = 0;
            uBitDepth = 0;
            uChannels = 0;
            uEncoding = 0;
            uTimeDuration = 0;
            uDataSize = 0;
        }

        /// <summary>
        /// Checks that blocSize bytes remain between the handle's current position and the end of
        /// the file. With a 1000-byte file and the position at 900, sizes 0 to 100 pass and 101
        /// fails. The test subtracts the position from the file size instead of adding blocSize to
        /// the position, so a size near Int64.MaxValue cannot wrap into a passing value.
        /// </summary>
        static Boolean ChunkFitsInFile(IntPtr hfile, Int64 blocSize)
        {
            Int64 fSize = 0;
            Int64 fpointer = 0;
            NTapi.WinNT.QueryFileSize(hfile, out fSize);
            NTapi.WinNT.GetFilePointer(hfile, ref fpointer);
            return blocSize >= 0 && fpointer >= 0 && blocSize <= fSize - fpointer;
        }

        /// <summary>
        /// Reads an ID3 chunk body of blocSize bytes from the handle's current position, which must
        /// be just after the chunk header, and hands it to IDTag.DecodeChunkID3. It returns without
        /// decoding when the body would run past the end of the file or the read fails. Neither
        /// case is reported to the caller.
        /// </summary>
        static void ReadChunkID3(IntPtr hfile, UInt32 blocSize)
        {
            NTapi.WinNT.IO_STATUS_BLOCK iosb = new NTapi.WinNT.IO_STATUS_BLOCK();
            if (!ChunkFitsInFile(hfile, blocSize))
            {
                return;
            }
            // The buffer holds the whole chunk; ChunkFitsInFile has already limited that size to
            // the bytes left in the file.
            byte[] Buffer = new byte[(long)blocSize];

            UInt32 status = NtReadFile(hfile, NULL, NULL, NULL, out iosb, Buffer, blocSize, NULL, NULL);
            if (status != 0)
            {
                return;
            }
            IDTag.DecodeChunkID3(Buffer, blocSize);

        }

        /// <summary>
        /// Parses by moving the handle's own position. Each header and body is read at the current
        /// position, SetFilePointer skips what is not needed, and the loop stops when the position
        /// read back equals the file size. For PROP only the four-byte form type is consumed, so
        /// the same loop then meets the nested FSHH, CHNL and CMPR chunks as if they were top-level
        /// chunks.
        /// </summary>
        public static uint GetFileFormatA06(String metaFile, Boolean metaData)
        {
            ClearTagValues();

            UInt32 status;
            NTapi.WinNT.UNICODE_STRING fileName;
            // The path string stays pinned across RtlInitUnicodeString and NtOpenFile. It is
            // released right after the open, whether or not the open succeeded.
            System.Runtime.InteropServices.GCHandle pinnedName = System.Runtime.InteropServices.GCHandle.Alloc(metaFile, System.Runtime.InteropServices.GCHandleType.Pinned);
            RtlInitUnicodeString(out fileName, metaFile);

            NTapi.WinNT.OBJECT_ATTRIBUTES oa;
            InitializeObjectAttributes(out oa, ref fileName, 0, NULL, NULL);

            UInt32 desiredAccess = DFF.FILE_READ_DATA | SYNCHRONIZE;
            UInt32 shareAccess = DFF.FILE_SHARE_READ;
            UInt32 openOptions = DFF.FILE_NON_DIRECTORY_FILE | DFF.FILE_RANDOM_ACCESS | FILE_SYNCHRONOUS_IO_NONALERT;
            NTapi.WinNT.IO_STATUS_BLOCK iosb;

            IntPtr hfile = NULL;

            status = NtOpenFile(out hfile, desiredAccess, ref oa, out iosb, shareAccess, openOptions);
            pinnedName.Free();
            if (status == 0)
            {
                //--------------------------------
                Int64 fSize = 0;
                // The file size bounds the chunk walk: the loop ends only when the position equals
                // this value exactly.
                NTapi.WinNT.QueryFileSize(hfile, out fSize);

                // 64 bytes covers the largest fixed read in this method, the 16-byte form header.
                byte[] Buffer = new byte[64];

                UInt32 Length = 16;

                // The first 16 bytes hold a four-byte id, an eight-byte size that is not checked,
                // and a four-byte form type at offset 12.
                status = NtReadFile(hfile, NULL, NULL, NULL, out iosb, Buffer, Length, NULL, NULL);
                if (status == 0)
                {

                    UInt32 id = 0;
                    Int64 bsize = 0;
                    int errorCount = 0;
                    // These are FRM8's bytes in file order. Any mismatch sets the fixed failure
                    // code and skips the chunk walk, but the handle is still closed below.
                    if (Buffer[0] != 0x46){ errorCount++; }
                    if (Buffer[1] != 0x52){ errorCount++; }
                    if (Buffer[2] != 0x4D){ errorCount++; }
                    if (Buffer[3] != 0x38){ errorCount++; }

                    if (errorCount != 0)
                    {
                        status = 0xC0000024;
                    }
                    else
                    {
                        errorCount = 0;
                        // The form type at offset 12 must equal DSDH's bytes in file order.
                        if (Buffer[12] != 0x44){ errorCount++; }
                        if (Buffer[13] != 0x53){ errorCount++; }
                        if (Buffer[14] != 0x44){ errorCount++; }
                        if (Buffer[15] != 0x20){ errorCount++; }
                        if (errorCount != 0)
                        {
                            status = 0xC0000024;
                        }
                        else
                        {
                            UInt32 idLength = 0;
                            Int64 fpointer = 0;
                            // The walk starts at offset 16, right after the form header, because
                            // the header read advanced the position.
                            do
                            {
                                Length = 12;
                                // Each chunk header is 12 bytes: the id in bytes 0 to 3, then a
                                // big-endian size in bytes 4 to 11 that counts only the body.
                                status = NtReadFile(hfile, NULL, NULL, NULL, out iosb, Buffer, Length, NULL, NULL);
                                if (status != 0)
                                {
                                    break;
                                }
                                // The id is assembled with byte 0 lowest, so it compares directly
                                // with the constants.
                                id = (UInt32)Buffer[3];
                                id <<= 8;
                                id |= (UInt32)Buffer[2];
                                id <<= 8;
                                id |= (UInt32)Buffer[1];
                                id <<= 8;
                                id |= (UInt32)Buffer[0];

                                // The size is big-endian, so the bytes 00 00 00 00 00 00 01 04
                                // give 260.
                                bsize = (Int64)Buffer[4];
                                bsize <<= 8;
                                bsize |= (Int64)Buffer[5];
                                bsize <<= 8;
                                bsize |= (Int64)Buffer[6];
                                bsize <<= 8;
                                bsize |= (Int64)Buffer[7];
                                bsize <<= 8;
                                bsize |= (Int64)Buffer[8];
                                bsize <<= 8;
                                bsize |= (Int64)Buffer[9];
                                bsize <<= 8;
                                bsize |= (Int64)Buffer[10];
                                bsize <<= 8;
                                bsize |= (Int64)Buffer[11];

                                // A size with the top bit set comes out negative as an Int64; it
                                // is rejected with the fixed failure code, which ends the walk.
                                if (bsize < 0)
                                {
                                    status = 0xC0000024;
                                    break;
                                }

                                unchecked
                                {
                                    switch (id)
                                    {
                                        // Four bytes of the body are read and discarded, which
                                        // moves the position past them.
                                        case FVER:
                                            {
                                                Length = 4;
                                                status = NtReadFile(hfile, NULL, NULL, NULL, out iosb, Buffer, Length, NULL, NULL);

                                                break;
                                            }
                                        // Only the four-byte form type is consumed. The position
                                        // stays inside the property chunk, so its nested chunks
                                        // come up next in this loop.
                                        case PROP:
                                            {
                                                Length = 4;
                                                status = NtReadFile(hfile, NULL, NULL, NULL, out iosb, Buffer, Length, NULL, NULL);

                                                break;
                                            }
                                        case FSHH:
                                            {
                                                Length = 4;
                                                status = NtReadFile(hfile, NULL, NULL, NULL, out iosb, Buffer, Length, NULL, NULL);

                                                // The frequency is big-endian; a value of 2822400
                                                // makes the encoding ratio below equal 64.
                                                uSamplingFrequency = (UInt32)Buffer[0];
                                                uSamplingFrequency <<= 8;
                                                uSamplingFrequency |= (UInt32)Buffer[1];
                                                uSamplingFrequency <<= 8;
                                                uSamplingFrequency |= (UInt32)Buffer[2];
                                                uSamplingFrequency <<= 8;
                                                uSamplingFrequency |= (UInt32)Buffer[3];

                                                uEncoding = uSamplingFrequency / 44100;
                                                uBitDepth = 1;

                                                break;
                                            }
                                        // Reads the two-byte count, keeps its low byte, then skips
                                        // the rest of the body, which is the size minus 2.
                                        case CHNL:
                                            {
                                                Length = 2;
                                                status = NtReadFile(hfile, NULL, NULL, NULL, out iosb, Buffer, Length, NULL, NULL);

                                                uChannels = (UInt32)Buffer[1];

                                                bsize -= 2;
                                                NTapi.WinNT.SetFilePointer(hfile, bsize, FILE_CURRENT);

                                                break;
                                            }
                                        // The four-byte compression type is read and ignored, and
                                        // the rest of the body is skipped.
                                        case CMPR:
                                            {
                                                Length = 4;
                                                status = NtReadFile(hfile, NULL, NULL, NULL, out iosb, Buffer, Length, NULL, NULL);

                                                bsize -= 4;
                                                NTapi.WinNT.SetFilePointer(hfile, bsize, FILE_CURRENT);

                                                break;
                                            }
                                        // A missing channel count or frequency falls back to 2 or
                                        // to 44100 * 64 = 2822400, so both divisors below are
                                        // nonzero. For example, 705600 bytes with 2 channels at
                                        // 2822400 gives 80000000 * 705600 / 2 / 2822400 =
                                        // 10000000.
                                        case DSDH:
                                            {
                                                if (uChannels == 0)
                                                {
                                                    uChannels = 2;
                                                }
                                                if (uSamplingFrequency == 0)
                                                {
                                                    uSamplingFrequency = 44100 * 64;
                                                }
                                                uDataSize = bsize;
                                                uTimeDuration = 80000000 * bsize / (Int64)uChannels / (Int64)uSamplingFrequency;

                                                // Skips the sample data without reading it.
                                                NTapi.WinNT.SetFilePointer(hfile, bsize, FILE_CURRENT);

                                                break;
                                            }
                                        //Id3 data chunk
                                        case ID3H:
                                            {
                                                // With metadata on, ReadChunkID3 reads the body from
                                                // the current position, and one pad byte is skipped
                                                // if the position reached is odd. Without metadata,
                                                // the size is rounded up to even and skipped, so 7
                                                // skips 8.
                                                if (metaData)
                                                {
                                                    idLength = (UInt32)bsize;
                                                    ReadChunkID3(hfile, idLength);
                                                    NTapi.WinNT.GetFilePointer(hfile, ref bsize);
                                                    if ((bsize & (Int64)(1)) != 0)
                                                    {
                                                        NTapi.WinNT.SetFilePointer(hfile, 1, FILE_CURRENT);
                                                    }
                                                }
                                                else
                                                {
                                                    if ((bsize & 1) != 0)
                                                    {
                                                        bsize++;
                                                    }
                                                    NTapi.WinNT.SetFilePointer(hfile, bsize, FILE_CURRENT);
                                                }

                                                break;
                                            }
                                        // Unknown chunks are skipped with their size rounded up to
                                        // even, since an odd body is followed by one pad byte; a
                                        // size of 5 skips 6.
                                        default:
                                            {
                                                if ((bsize & 1) != 0)
                                                {
                                                    bsize++;
                                                }
                                                NTapi.WinNT.SetFilePointer(hfile, bsize, FILE_CURRENT);
                                                break;
                                            }
                                    }
                                }
                                // The loop condition uses the position read back from the handle,
                                // so every skip above must leave the handle exactly at the next
                                // header.
                                NTapi.WinNT.GetFilePointer(hfile, ref fpointer);

                            } while (fpointer != fSize);
                        }
                    }
                }
                NtClose(hfile);
            }
            return status;
        }

   
        /// <summary>
        /// Performs the same walk as GetFileFormatA06, but reads each chunk header at an explicit
        /// offset held in fpointer, so skipping a body only means adding to fpointer. Bodies are
        /// still read with a NULL offset. This works because the explicit-offset header read leaves
        /// the handle just after the header. DataSize is left at 0 here.
        /// </summary>
        public static uint GetFileFormatA07(String metaFile, Boolean metaData)
        {
            ClearTagValues();

            UInt32 status;
            NTapi.WinNT.UNICODE_STRING fileName;
            RtlInitUnicodeString(out fileName, metaFile);

            NTapi.WinNT.OBJECT_ATTRIBUTES oa;
            InitializeObjectAttributes(out oa, ref fileName, 0, NULL, NULL);

            UInt32 desiredAccess = DFF.FILE_READ_DATA | SYNCHRONIZE;
            UInt32 shareAccess = DFF.FILE_SHARE_READ;
            UInt32 openOptions = DFF.FILE_NON_DIRECTORY_FILE | DFF.FILE_RANDOM_ACCESS | FILE_SYNCHRONOUS_IO_NONALERT;
            NTapi.WinNT.IO_STATUS_BLOCK iosb;

            IntPtr hfile = NULL;

            status = NtOpenFile(out hfile, desiredAccess, ref oa, out iosb, shareAccess, openOptions);
            if (status == 0)
            {
                Int64 fpointer = 0;

                //--------------------------------
                Int64 fSize = 0;
                NTapi.WinNT.QueryFileSize(hfile, out fSize);

                byte[] Buffer = new byte[64];

                UInt32 Length = 16;

                status = NtReadFile(hfile, NULL, NULL, NULL, out iosb, Buffer, Length, NULL, NULL);
                // fpointer must count every byte consumed, including this header read done at the
                // current position.
                fpointer += 16;
                if (status == 0)
                {

                    UInt32 id = 0;
                    Int64 bsize = 0;
                    int errorCount = 0;
                    if (Buffer[0] != 0x46){ errorCount++; }
                    if (Buffer[1] != 0x52){ errorCount++; }
                    if (Buffer[2] != 0x4D){ errorCount++; }
                    if (Buffer[3] != 0x38){ errorCount++; }

                    if (errorCount != 0)
                    {
                        status = 0xC0000024;
                    }
                    else
                    {
                        errorCount = 0;
                        if (Buffer[12] != 0x44){ errorCount++; }
                        if (Buffer[13] != 0x53){ errorCount++; }
                        if (Buffer[14] != 0x44){ errorCount++; }
                        if (Buffer[15] != 0x20){ errorCount++; }
                        if (errorCount != 0)
                        {
                            status = 0xC0000024;
                        }
                        else
                        {
                            UInt32 idLength = 0;
                            do
                            {
                                Length = 12;
                                // The header is read at fpointer, which also repositions the
                                // handle, so no skip in this method needs SetFilePointer.
                                status = NtReadFile(hfile, NULL, NULL, NULL, out iosb, Buffer, Length, ref fpointer, NULL);
                                fpointer += 12;
                                if (status != 0)
                                {
                                    break;
                                }
                                id = (UInt32)Buffer[3];
                                id <<= 8;
                                id |= (UInt32)Buffer[2];
                                id <<= 8;
                                id |= (UInt32)Buffer[1];
                                id <<= 8;
                                id |= (UInt32)Buffer[0];

                                bsize = (Int64)Buffer[4];
                                bsize <<= 8;
                                bsize |= (Int64)Buffer[5];
                                bsize <<= 8;
                                bsize |= (Int64)Buffer[6];
                                bsize <<= 8;
                                bsize |= (Int64)Buffer[7];
                                bsize <<= 8;
                                bsize |= (Int64)Buffer[8];
                                bsize <<= 8;
                                bsize |= (Int64)Buffer[9];
                                bsize <<= 8;
                                bsize |= (Int64)Buffer[10];
                                bsize <<= 8;
                                bsize |= (Int64)Buffer[11];

                                if (bsize < 0)
                                {
                                    status = 0xC0000024;
                                    break;
                                }

                                unchecked
                                {
                                    switch (id)
                                    {
                                        case FVER:
                                            {
                                                // Each body read adds its length to fpointer, so the
                                                // next header is read right after it.
                                                Length = 4;
                                                status = NtReadFile(hfile, NULL, NULL, NULL, out iosb, Buffer, Length, NULL, NULL);
                                                fpointer += 4;

                                                break;
                                            }
                                        case PROP:
                                            {
                                                Length = 4;
                                                status = NtReadFile(hfile, NULL, NULL, NULL, out iosb, Buffer, Length, NULL, NULL);
                                                fpointer += 4;

                                                break;
                                            }
                                        case FSHH:
                                            {
                                                Length = 4;
                                                status = NtReadFile(hfile, NULL, NULL, NULL, out iosb, Buffer, Length, NULL, NULL);
                                                fpointer += 4;

                                                uSamplingFrequency = (UInt32)Buffer[0];
                                                uSamplingFrequency <<= 8;
                                                uSamplingFrequency |= (UInt32)Buffer[1];
                                                uSamplingFrequency <<= 8;
                                                uSamplingFrequency |= (UInt32)Buffer[2];
                                                uSamplingFrequency <<= 8;
                                                uSamplingFrequency |= (UInt32)Buffer[3];

                                                uEncoding = uSamplingFrequency / 44100;
                                                uBitDepth = 1;

                                                break;
                                            }
                                        case CHNL:
                                            {
                                                Length = 2;
                                                status = NtReadFile(hfile, NULL, NULL, NULL, out iosb, Buffer, Length, NULL, NULL);
                                                fpointer += 2;

                                                uChannels = (UInt32)Buffer[1];

                                                bsize -= 2;
                                                // The rest of the CHNL body is skipped by offset
                                                // only; the next header read corrects the handle's
                                                // position.
                                                fpointer += bsize;

                                                break;
                                            }
                                        case CMPR:
                                            {
                                                Length = 4;
                                                status = NtReadFile(hfile, NULL, NULL, NULL, out iosb, Buffer, Length, NULL, NULL);
                                                fpointer += 4;

                                                bsize -= 4;
                                                fpointer += bsize;

                                                break;
                                            }
                                        case DSDH:
                                            {
                                                if (uChannels == 0)
                                                {
                                                    uChannels = 2;
                                                }
                                                if (uSamplingFrequency == 0)
                                                {
                                                    uSamplingFrequency = 44100 * 64;
                                                }
                                                // The duration uses the same fallbacks and formula
                                                // as GetFileFormatA06, and the sample data is
                                                // skipped by offset.
                                                uTimeDuration = 80000000 * bsize / (Int64)uChannels / (Int64)uSamplingFrequency;
                                                fpointer += bsize;

                                                break;
                                            }
                                        //Id3 data chunk
                                        case ID3H:
                                            {
                                                if (metaData)
                                                {
                                                    idLength = (UInt32)bsize;
                                                    // ReadChunkID3 reads from the handle's position,
                                                    // which the header read left just after this header.
                                                    // fpointer is then advanced by the size and pad,
                                                    // whether or not that read took place.
                                                    ReadChunkID3(hfile, idLength);
                                                }

                                                fpointer += bsize;
                                                if ((bsize & 1) != 0)
                                                {
                                                    fpointer += 1;
                                                }


                                                break;
                                            }
                                        default:
                                            {
                                                // The size is rounded up to even, so a 5-byte body
                                                // advances fpointer by 6.
                                                fpointer += bsize;
                                                if ((bsize & 1) != 0)
                                                {
                                                    fpointer += 1;
                                                }
                                                break;
                                            }
                                    }
                                }

                            } while (fpointer != fSize);
                        }
                    }
                }
                NtClose(hfile);
            }
            return status;
        }

        /// <summary>
        /// Reads each chunk header at the offset in fpointer, and stops on the first nonzero status
        /// or when fpointer equals the file size. ReadChunkPROP reads the property chunk whole and
        /// decodes it in memory, FVER is skipped, and both DSD and DST data chunks produce a
        /// duration. ID3 handling matches GetFileFormatA07.
        /// </summary>
        public static uint GetFileFormat(String metaFile,Boolean metaData)
        {
            ClearTagValues();

            UInt32 status;
            NTapi.WinNT.UNICODE_STRING fileName;
            RtlInitUnicodeString(out fileName, metaFile);

            NTapi.WinNT.OBJECT_ATTRIBUTES oa;
            InitializeObjectAttributes(out oa, ref fileName, 0, NULL, NULL);

            UInt32 desiredAccess = DFF.FILE_READ_DATA | SYNCHRONIZE;
            UInt32 shareAccess = DFF.FILE_SHARE_READ;
            UInt32 openOptions = DFF.FILE_NON_DIRECTORY_FILE | DFF.FILE_RANDOM_ACCESS | FILE_SYNCHRONOUS_IO_NONALERT;
            NTapi.WinNT.IO_STATUS_BLOCK iosb;

            IntPtr hfile = NULL;

            status = NtOpenFile(out hfile, desiredAccess, ref oa, out iosb, shareAccess, openOptions);
            if (status == 0)
            {
                Int64 fpointer = 0;

                //--------------------------------
                Int64 fSize = 0;
                NTapi.WinNT.QueryFileSize(hfile, out fSize);

                byte[] Buffer = new byte[64];

                UInt32 Length = 16;

                status = NtReadFile(hfile, NULL, NULL, NULL, out iosb, Buffer, Length, NULL, NULL);
                fpointer += 16;
                if (status == 0)
                {

                    UInt32 id = 0;
                    Int64 bsize = 0;
                    int errorCount = 0;
                    if (Buffer[0] != 0x46){ errorCount++; }
                    if (Buffer[1] != 0x52){ errorCount++; }
                    if (Buffer[2] != 0x4D){ errorCount++; }
                    if (Buffer[3] != 0x38){ errorCount++; }

                    if (errorCount != 0)
                    {
                        status = 0xC0000024;
                    }
                    else
                    {
                        errorCount = 0;
                        if (Buffer[12] != 0x44){ errorCount++; }
                        if (Buffer[13] != 0x53){ errorCount++; }
                        if (Buffer[14] != 0x44){ errorCount++; }
                        if (Buffer[15] != 0x20){ errorCount++; }
                        if (errorCount != 0)
                        {
                            status = 0xC0000024;
                        }
                        else
                        {
                            UInt32 idLength = 0;
                            do
                            {
                                Length = 12;
                                // A read at or past the end of the file fails, so a chunk size
                                // that overshoots the file ends the walk with a nonzero status.
                                status = NtReadFile(hfile, NULL, NULL, NULL, out iosb, Buffer, Length, ref fpointer, NULL);
                                fpointer += 12;
                                if (status != 0)
                                {
                                    break;
                                }
                                id = (UInt32)Buffer[3];
                                id <<= 8;
                                id |= (UInt32)Buffer[2];
                                id <<= 8;
                                id |= (UInt32)Buffer[1];
                                id <<= 8;
                                id |= (UInt32)Buffer[0];

                                bsize = (Int64)Buffer[4];
                                bsize <<= 8;
                                bsize |= (Int64)Buffer[5];
                                bsize <<= 8;
                                bsize |= (Int64)Buffer[6];
                                bsize <<= 8;
                                bsize |= (Int64)Buffer[7];
                                bsize <<= 8;
                                bsize |= (Int64)Buffer[8];
                                bsize <<= 8;
                                bsize |= (Int64)Buffer[9];
                                bsize <<= 8;
                                bsize |= (Int64)Buffer[10];
                                bsize <<= 8;
                                bsize |= (Int64)Buffer[11];

                                if (bsize < 0)
                                {
                                    status = 0xC0000024;
                                    break;
                                }

                                unchecked
                                {
                                    switch (id)
                                    {
                                        case FVER:
                                            {
                                                // The version chunk is skipped by offset without
                                                // being read.
                                                fpointer += bsize;
                                                break;
                                            }
                                        case PROP:
                                            {
                                                // ReadChunkPROP advances fpointer by the body size
                                                // only when its read succeeds; a nonzero status ends
                                                // the loop.
                                                status = ReadChunkPROP(hfile, bsize, ref fpointer);
                                                break;
                                            }
                                        // A missing channel count or frequency falls back to 2 or
                                        // to 2822400, which keeps both divisors nonzero.
                                        case DSDH:
                                        case DSTH:
                                            {
                                                if (uChannels == 0)
                                                {
                                                    uChannels = 2;
                                                }
                                                if (uSamplingFrequency == 0)
                                                {
                                                    uSamplingFrequency = 44100 * 64;
                                                }
                                                // bsize is the size of the sound data chunk, which
                                                // gives the duration of uncompressed DSD.
                                                uTimeDuration = 80000000 * bsize / (Int64)uChannels / (Int64)uSamplingFrequency;
                                                // For DST data, the duration from the raw size is
                                                // replaced by frames over rate, but only if the read
                                                // below succeeds.
                                                if (id == DSTH)
                                                {
                                                    // DST data is compressed: its first chunk, FRTE,
                                                    // holds the frame count and the frame rate.
                                                    Length = 18;
                                                    // The copy lets the read target the start of the
                                                    // data body while fpointer stays at that start for
                                                    // the skip below. The 18 bytes are the 12-byte
                                                    // header, a four-byte big-endian frame count and a
                                                    // two-byte big-endian rate; for example, 150 frames
                                                    // at 75 gives 10000000 * 150 / 75 = 20000000.
                                                    Int64 frte = fpointer;
                                                    status = NtReadFile(hfile, NULL, NULL, NULL, out iosb, Buffer, Length, ref frte, NULL);
                                                    UInt32 frames = (UInt32)Buffer[12] << 24 | (UInt32)Buffer[13] << 16 | (UInt32)Buffer[14] << 8 | (UInt32)Buffer[15];
                                                    UInt32 frameRate = (UInt32)Buffer[16] << 8 | (UInt32)Buffer[17];
                                                    if (status == 0) uTimeDuration = 10000000 * (Int64)frames / (Int64)frameRate;
                                                }
                                                // The data body is skipped by offset, whichever
                                                // branch ran.
                                                fpointer += bsize;

                                                break;
                                            }
                                        //Id3 data chunk
                                        case ID3H:
                                            {
                                                // Metadata is read from the handle's position just
                                                // after this header. fpointer then moves past the
                                                // body and any pad byte, whether or not that read
                                                // happened.
                                                if (metaData)
                                                {
                                                    idLength = (UInt32)bsize;
                                                    ReadChunkID3(hfile, idLength);
                                                }

                                                fpointer += bsize;
                                                if ((bsize & 1) != 0)
                                                {
                                                    fpointer += 1;
                                                }


                                                break;
                                            }
                                        default:
                                            {
                                                // Unknown chunks are skipped with the size rounded
                                                // up to even, so 9 advances 10.
                                                fpointer += bsize;
                                                if ((bsize & 1) != 0)
                                                {
                                                    fpointer += 1;
                                                }
                                                break;
                                            }
                                    }
                                }

                            } while (status == 0 && fpointer != fSize);
                        }
                    }
                }
                NtClose(hfile);
            }
            return status;
        }

        /// <summary>
        /// Reads the whole property chunk body from the handle's current position, just after its
        /// header, and passes it to DecodeChunkPROP. It fails with the fixed code, without reading,
        /// when the body would extend past the end of the file. On a successful read it advances
        /// the caller's offset by the body size; the returned value is the read status alone.
        /// </summary>
        static UInt32 ReadChunkPROP(IntPtr hfile, Int64 BlocSize, ref Int64 FilePointer)
        {
            UInt32 status;
            NTapi.WinNT.IO_STATUS_BLOCK iosb = new NTapi.WinNT.IO_STATUS_BLOCK();
            if (!ChunkFitsInFile(hfile, BlocSize))
            {
                return 0xC0000024;
            }
            // NtReadFile takes a 32-bit length, so the size is narrowed before the buffer is
            // allocated and the read is made.
            UInt32 blocSize = (UInt32)BlocSize;
            byte[] Buffer = new byte[(long)blocSize];

            status = NtReadFile(hfile, NULL, NULL, NULL, out iosb, Buffer, blocSize, NULL, NULL);
            if (status == 0)
            {
                FilePointer += BlocSize;
                DecodeChunkPROP(Buffer, blocSize);
            }

            return status;

        }
        /// <summary>
        /// Decodes the property chunk body from memory: a four-byte form type followed by nested
        /// chunks, each with a 12-byte header. FSHH and CHNL update the frequency, encoding ratio,
        /// bit depth and channels. A wrong form type or compression type sets an error status, but
        /// decoding continues; a body that would run past the buffer stops it.
        /// </summary>
        static UInt32 DecodeChunkPROP(Byte[] Buffer, UInt32 Length)
        {
            UInt32 status = 0;
            UInt32 sectionLength;
            UInt32 blocSize;
            int errorCount;
            //--

            Byte[] buffer = Buffer;
            UInt32 length = Length;

            errorCount = 0;
            blocSize = 0;

            UInt32 sPointer = 0;

            // Fewer than four bytes cannot hold the form type, so nothing is decoded.
            if (length < 4)
            {
                return 0xC0000002; //Sound data chunk error
            }

            errorCount = 0;

            // The form type must match SNDH's bytes in file order.
            if (buffer[sPointer] != 0x53){ errorCount++; }
            if (buffer[sPointer + 1] != 0x4E){ errorCount++; }
            if (buffer[sPointer + 2] != 0x44){ errorCount++; }
            if (buffer[sPointer + 3] != 0x20){ errorCount++; }
            if (errorCount != 0)
            {
                status = 0xC0000002; //Sound data chunk error
            }

            sPointer += 4;
            // The unsigned subtraction cannot wrap, because sPointer never passes length: it is 4
            // here and each step adds only bytes that remain. With 20 bytes, a header at 4 moves
            // sPointer to 16, a 4-byte body brings it to 20, and 0 left ends the loop.
            while (length - sPointer >= 12)
            {
                // The id is assembled with byte 0 lowest, as in the file-level parsers, so it
                // matches the constants.
                blocSize = (UInt32)buffer[sPointer + 3];
                blocSize <<= 8;
                blocSize |= (UInt32)buffer[sPointer + 2];
                blocSize <<= 8;
                blocSize |= (UInt32)buffer[sPointer + 1];
                blocSize <<= 8;
                blocSize |= (UInt32)buffer[sPointer];

                // Only byte 11, the least significant byte of the eight-byte big-endian size, is
                // read, so a body length is taken as 0 to 255.
                sectionLength = (UInt32)buffer[sPointer + 11];
                sPointer += 12;

                // The body must fit in the bytes left after the header; otherwise decoding stops
                // with an error status.
                if (sectionLength > length - sPointer)
                {
                    status = 0xC0000002; //Sound data chunk error
                    break;
                }

                unchecked
                {
                    switch (blocSize)
                    {
                        case FSHH:
                            {
                                // A short FSHH body is skipped without changing the frequency.
                                if (sectionLength >= 4)
                                {
                                    uSamplingFrequency = (UInt32)buffer[sPointer];
                                    uSamplingFrequency <<= 8;
                                    uSamplingFrequency |= (UInt32)buffer[sPointer + 1];
                                    uSamplingFrequency <<= 8;
                                    uSamplingFrequency |= (UInt32)buffer[sPointer + 2];
                                    uSamplingFrequency <<= 8;
                                    uSamplingFrequency |= (UInt32)buffer[sPointer + 3];

                                    uEncoding = uSamplingFrequency / 44100;
                                    uBitDepth = 1;
                                }

                                sPointer += sectionLength;
                                break;
                            }
                        case CHNL:
                            {
                                if (sectionLength >= 2)
                                {
                                    // This is the low byte of the big-endian two-byte channel
                                    // count.
                                    uChannels = (UInt32)buffer[sPointer + 1];
                                }
                                sPointer += sectionLength;
                                break;
                            }
                        case CMPR:
                            {
                                // The compression type must equal DSDH's bytes in file order.
                                // Anything else, including a body shorter than four bytes, sets
                                // the error status.
                                errorCount = 0;
                                if (sectionLength < 4)
                                {
                                    errorCount++;
                                }
                                else
                                {
                                    if (buffer[sPointer] != 0x44){ errorCount++; }
                                    if (buffer[sPointer + 1] != 0x53){ errorCount++; }
                                    if (buffer[sPointer + 2] != 0x44){ errorCount++; }
                                    if (buffer[sPointer + 3] != 0x20){ errorCount++; }
                                }
                                if (errorCount != 0)
                                {
                                    status = 0xC0000002; //Sound data chunk error
                                }
                                sPointer += sectionLength;
                                break;
                            }
                        case LSCO:
                            {
                                sPointer += sectionLength;
                                break;
                            }
                        default:
                            {
                                sPointer += sectionLength;
                                break;
                            }
                    }
                }
            }

            // The status stays zero unless the buffer length, the form type, a body length or the
            // compression type failed a check.
            return status;
        }
    }
}
