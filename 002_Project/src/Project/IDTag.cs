/*
 * Collects title, artist, album, composer and stream properties for one audio file into static
 * fields, which callers read through properties; Title and Artist can also be set. GetMetaData
 * clears the fields, picks a format reader by the lower-cased file extension and copies that
 * reader's results in, while repeated calls with the same path return at once. The public chunk
 * readers work on an open Win32 file handle that the caller has positioned at a chunk's data.
 * ReadChunkList parses RIFF INFO lists, ReadChunkID3 dispatches to per-version ID3v2 frame
 * parsers, and ReadChunkID3v1 reads the fixed-width ID3v1 fields. All readers write straight into
 * the same static fields, share one growing byte buffer and advance the file pointer as they
 * parse.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Text;
using System.Collections.Generic;

namespace Project
{
	internal static class IDTag 
	{
        /// <summary>
        /// Overload that reads up to four bytes straight into a uint; on a little-endian machine
        /// the first file byte lands in the low byte. Passing 0 for lpOverlapped makes it a plain
        /// synchronous read.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError=true)]
        private static extern int ReadFile(
            IntPtr hFile, //HANDLE
            ref uint lpBuffer, //PVOID
            uint nNumberOfBytesToRead, //DWORD
            out uint lpNumberOfBytesRead, //LPDWORD
            int lpOverlapped); //LPOVERLAPPED * lpOverlapped

        /// <summary>
        /// Buffer overload used by ReadString and ReadStringX; the managed array receives up to
        /// nNumberOfBytesToRead bytes.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError=true)]
        private static extern int ReadFile(
            IntPtr hFile, //HANDLE
            byte[] lpBuffer, //PVOID
            uint nNumberOfBytesToRead, //DWORD
            out uint lpNumberOfBytesRead, //LPDWORD
            IntPtr lpOverlapped ); //LPOVERLAPPED * lpOverlapped
		
        /// <summary>
        /// Seek overload for when the new position is not needed; IntPtr.Zero is passed in place of
        /// the output pointer.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError=true)]
        private static extern int SetFilePointerEx(
            IntPtr hFile, //HANDLE
            Int64 liDistanceToMove, //LARGE_INTEGER
            IntPtr nullPointer, //PLARGE_INTEGER
            int dwMoveMethod); //DWORD - FILE_BEGIN FILE_CURRENT

        /// <summary>
        /// Seek overload that also returns the resulting absolute position; with distance 0 and
        /// FILE_CURRENT it only queries the position.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError=true)]
        private static extern int SetFilePointerEx(
            IntPtr hFile, //HANDLE
            Int64 liDistanceToMove, //LARGE_INTEGER
            out Int64 lpNewFilePointer, //PLARGE_INTEGER
            int dwMoveMethod); //DWORD - FILE_BEGIN FILE_CURRENT


        /// <summary>
        /// Win32 move methods for SetFilePointerEx: offset from the start, from the current
        /// position, or from the end of the file.
        /// </summary>
        private const int FILE_BEGIN = 0;
        private const int FILE_CURRENT = 1;
        private const int FILE_END = 2;

        /// <summary>
        /// Tag values for the last file. ReadChunkList stores the RIFF INFO value with the matching
        /// ID in each field, and the ID3 readers map frames onto the same fields, e.g. TPE1/TP1
        /// into uIART and TIT2/TT2 into uINAM.
        /// </summary>
        private static string uIART = string.Empty;
        private static string uICRD = string.Empty;
        private static string uIGNR = string.Empty;
        private static string uINAM = string.Empty;
        private static string uIPRD = string.Empty;
        private static string uIPRT = string.Empty;
        private static string uTCOM = string.Empty;
        /// <summary>
        /// Stream properties, filled only from the format readers' results in GetMetaData; 0 or
        /// empty means the value is not known for this file or format.
        /// </summary>
        private static uint uSamplingFrequency = 0;
        private static uint uBitDepth = 0;
        private static uint uBitRate = 0;
        private static string uEncoding = string.Empty;

        /// <summary>
        /// Callers can overwrite Title and Artist; a set value lasts until GetMetaData is next
        /// called with a different path and clears it.
        /// </summary>
        public static string Title
        {
            get { return uINAM; }
            set { uINAM = value; }
        }
        public static string Artist
        {
            get { return uIART; }
            set { uIART = value; }
        }
        /// <summary>
        /// Album is uIPRD: IPRD from an INFO list, TALB/TAL from ID3v2, or the third 30-byte field
        /// of ID3v1.
        /// </summary>
        public static string Album
        {
            get { return uIPRD; }
        }
        /// <summary>
        /// Composer is uTCOM, filled from a TCOM INFO entry, TCOM in v2.3/v2.4 or TCM in v2.2.
        /// </summary>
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
        /// <summary>
        /// Only the mp3 case sets BitRate, and that case leaves BitDepth at 0.
        /// </summary>
        public static uint BitRate
        {
            get { return uBitRate; }
        }
        public static string Encoding
        {
            get { return uEncoding; }
        }

        /// <summary>
        /// Resets all tag and stream fields, but not uLastAudioFile, so values a format does not
        /// supply read as empty or 0 rather than carrying over from the previous file.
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
            uBitRate = 0;
            uEncoding = string.Empty;
        }

        /// <summary>
        /// Path last passed to GetMetaData, compared as an exact string, so a different spelling or
        /// case of the same path reads the file again.
        /// </summary>
        private static string uLastAudioFile = string.Empty;

        /// <summary>
        /// Returns 0 only when the path has no extension and 1 otherwise, including a cached repeat
        /// or an unrecognised extension. The tag fields not copied in a case keep whatever was
        /// stored in them after the clear, for example by the public chunk readers in this class.
        /// </summary>
        public static int GetMetaData(string audioFile)
        {
            // Cache hit: the fields still hold the previous result, so nothing is read again, even
            // if the file under that path has changed.
            if (audioFile == uLastAudioFile) { return 1; }

            ClearTagValues();
            // The path is recorded before the extension check, so a second call with the same
            // extension-less path returns 1 with the cleared values.
            uLastAudioFile = audioFile;

            if (System.IO.Path.HasExtension(audioFile) == false) { return 0; }

            // Drops the leading dot and lower-cases the rest, e.g. Track.FLAC gives flac.
            string impliedFileExtension = System.IO.Path.GetExtension(audioFile).Remove(0, 1).ToLower();

            switch (impliedFileExtension)
            {
                // The WAV, AIFF, DSF and DFF cases copy only sampling frequency, bit depth and
                // encoding.
                case "wav":
                case "wave":
                    Wave.GetMetaData(audioFile);
                    uSamplingFrequency = Wave.SamplingFrequency;
                    uBitDepth = Wave.BitDepth;
                    uEncoding = Wave.Encoding;
                    break;
                case "flac":
                    // FLAC is the only case that also copies title, artist, album and composer
                    // from its reader.
                    Flac.GetMetaData(audioFile);
                    uINAM = Flac.Title;
                    uIART = Flac.Artist;
                    uIPRD = Flac.Album;
                    uTCOM = Flac.Composer;
                    uSamplingFrequency = Flac.SamplingFrequency;
                    uBitDepth = Flac.BitDepth;
                    uEncoding = Flac.Encoding;
                    break;
                case "aif":
                case "aiff":
                case "aifc":
                    Aiff.GetMetaData(audioFile);
                    uSamplingFrequency = Aiff.SamplingFrequency;
                    uBitDepth = Aiff.BitDepth;
                    uEncoding = Aiff.Encoding;
                    break;
                case "mp3":
                    // MP3 supplies a bit rate instead of a bit depth.
                    Mp3.GetMetaData(audioFile);
                    uSamplingFrequency = Mp3.SamplingFrequency;
                    uBitRate = Mp3.BitRate;
                    uEncoding = Mp3.Encoding;
                    break;
                case "dsf":
                    DSF.GetMetaData(audioFile);
                    uSamplingFrequency = DSF.SamplingFrequency;
                    uBitDepth = DSF.BitDepth;
                    uEncoding = DSF.Encoding;
                    break;
                case "dff":
                    DFF.GetMetaData(audioFile);
                    uSamplingFrequency = DFF.SamplingFrequency;
                    uBitDepth = DFF.BitDepth;
                    uEncoding = DFF.Encoding;
                    break;
                // An unknown extension leaves everything cleared but still returns 1.
                default:
                    break;
            }

            return 1;
        }

        /// <summary>
        /// Shrinks a requested read length to the bytes left between the current position and the
        /// end of the file, leaving the pointer where it was. Example: at position 100 in a
        /// 130-byte file, a request for 50 returns 30. Returns 0 if either position query fails.
        /// </summary>
        private static uint LimitToFileRemainder(IntPtr hfile, uint Length)
        {
            long current = 0;
            long end = 0;
            if (SetFilePointerEx(hfile, 0, out current, FILE_CURRENT) == 0) { return 0; }
            if (SetFilePointerEx(hfile, 0, out end, FILE_END) == 0) { return 0; }
            // Restores the original position, because querying the end moved the pointer there.
            SetFilePointerEx(hfile, current, IntPtr.Zero, FILE_BEGIN);
            long remaining = end - current;
            // Guards against a pointer that is already past the end of the file.
            if (remaining < 0) { remaining = 0; }
            return (Length > remaining) ? (uint)remaining : Length;
        }

        /// <summary>
        /// Reads Length bytes, capped at the file remainder, as ANSI text. Returns 0 with an empty
        /// string when nothing could be read and 1 otherwise; NULs are not stripped here, so
        /// callers trim them.
        /// </summary>
        private static int ReadString(IntPtr hfile, uint Length, ref string stringValue)
        {
            Length = LimitToFileRemainder(hfile, Length);
            // Encoding.GetString takes an int count, so larger lengths are refused.
            if (Length > int.MaxValue) { stringValue = string.Empty; return 0; }

            // The bytes go into a byte buffer, as in ReadStringX, and are decoded in the ANSI code
            // page; binary file data does not belong in a StringBuilder buffer.
            if (Length > uStringBuffer.Length) { uStringBuffer = new byte[Length]; }
            uint bytesRead = 0;
            ReadFile(hfile, uStringBuffer, Length, out bytesRead, System.IntPtr.Zero);

            if (bytesRead == 0) { stringValue = string.Empty; return 0; }

            // The string keeps the number of bytes requested, not bytesRead. A short read
            // therefore keeps the leftover characters from the buffer.
            stringValue = System.Text.Encoding.Default.GetString(uStringBuffer, 0, (int)Length);

            return 1;
        }

        /// <summary>
        /// Reads one byte through the uint overload; only the low byte is filled, so the cast keeps
        /// it. ByteValue stays 0 at end of file.
        /// </summary>
        private static int ReadByte(IntPtr hfile, ref byte ByteValue)
        {
            ByteValue = 0;
            uint lUintVal = 0;
            uint bytesRead = 0;
            ReadFile(hfile, ref lUintVal, 1, out bytesRead, 0);

            if (bytesRead == 0) { return 0; }

            ByteValue = (byte)lUintVal;
            
            return 1;
        }

        /// <summary>
        /// Reads four bytes in file order into a uint, i.e. little-endian, the way RIFF lengths are
        /// stored. UintValue is 0 when nothing is read, and a short read of 1 to 3 bytes leaves the
        /// upper bytes 0.
        /// </summary>
        private static int ReadUInt(IntPtr hfile, ref uint UintValue)
        {
            UintValue = 0;
            uint bytesRead = 0;
            ReadFile(hfile, ref UintValue, 4, out bytesRead, 0);

            if (bytesRead == 0) { return 0; }

            return 1;
        }

        /// <summary>
        /// Reads Length bytes (at most 4) as a big-endian number, the way ID3 sizes are stored. The
        /// bytes land little-endian in lUintVal, and the loop takes them off the low end while
        /// shifting the result left, which reverses their order. Example: bytes 00 01 2C give
        /// lUintVal 0x2C0100 and, after three passes, 0x12C = 300. A Length above 4 returns 0.
        /// </summary>
        private static int ReadUInt(IntPtr hfile, uint Length, ref uint uintValue)
        {
            uint lUintVal = 0;
            uint bytesRead = 0;
            uintValue = 0;
            if (Length > sizeof(uint)) { return 0; }
            ReadFile(hfile, ref lUintVal, Length, out bytesRead, 0);

            if(bytesRead == 0){return 0;}

            for (int i = 0; i != Length; i++)
            {
                uintValue = (uintValue << 8);
                uintValue = uintValue | (lUintVal & 0xFF);
                lUintVal = (lUintVal >> 8);
            }
            return 1;
        }
        
        /// <summary>
        /// Scratch buffer shared by ReadString and ReadStringX; it grows to the largest length read
        /// and never shrinks, so those calls must not run concurrently.
        /// </summary>
        private static byte[] uStringBuffer = new byte[32];

        /// <summary>
        /// Reads an ID3v2 text-frame body. The first byte selects the encoding (0 ISO-8859-1, 1
        /// UTF-16 with byte-order mark, 2 UTF-16BE, 3 UTF-8), and the rest is decoded from the
        /// matching offset. A body starting with FF or FE is taken as a byte-order mark with no
        /// encoding byte, and any other first byte makes the whole body decode as ANSI. NULs at
        /// either end are trimmed. Example: 01 FF FE 41 00 gives A, decoded from offset 3.
        /// </summary>
        private static int ReadStringX(IntPtr hfile, uint Length, ref string stringValue)
        {
            Length = LimitToFileRemainder(hfile, Length);
            if (Length > int.MaxValue) { stringValue = string.Empty; return 0; }
            uint lisize = Length;
          
            if (lisize > uStringBuffer.Length) { uStringBuffer = new byte[lisize]; }
            uint bytesRead = 0;
            ReadFile(hfile, uStringBuffer, Length, out bytesRead, System.IntPtr.Zero);

            if (bytesRead == 0) { stringValue = string.Empty; return 0; }

            int strIndex = 0;
            string sVal = string.Empty;
            int l = (int)Length;
            switch (uStringBuffer[0])
            {
                case 1:
                    strIndex = strIndex + 1;
                    // FF FE after the encoding byte is a little-endian mark and FE FF a big-endian
                    // one, so decoding starts at offset 3; with neither mark, sVal stays empty.
                    if (uStringBuffer[1] == 0xFF) { strIndex = strIndex + 2; sVal = System.Text.Encoding.Unicode.GetString(uStringBuffer, strIndex, Math.Max(0, l - strIndex)); }
                    if (uStringBuffer[1] == 0xFE) { strIndex = strIndex + 2; sVal = System.Text.Encoding.BigEndianUnicode.GetString(uStringBuffer, strIndex, Math.Max(0, l - strIndex)); }
                    break;
                case 0xFF:
                    strIndex = strIndex + 2;
                    sVal = System.Text.Encoding.Unicode.GetString(uStringBuffer, strIndex, Math.Max(0, l - strIndex));
                    break;
                case 0xFE:
                    strIndex = strIndex + 2;
                    sVal = System.Text.Encoding.BigEndianUnicode.GetString(uStringBuffer, strIndex, Math.Max(0, l - strIndex));
                    break;
                case 0: //ISO-8859-1
                    strIndex = strIndex + 1;
                    sVal = System.Text.Encoding.GetEncoding("ISO-8859-1").GetString(uStringBuffer, strIndex, Math.Max(0, l - strIndex));
                    break;
                case 3://UTF8
                    strIndex = strIndex + 1;
                    sVal = System.Text.Encoding.UTF8.GetString(uStringBuffer, strIndex, Math.Max(0, l - strIndex));
                    break;
                case 2://UTF16BE
                    strIndex = strIndex + 1;
                    sVal = System.Text.Encoding.BigEndianUnicode.GetString(uStringBuffer, strIndex, Math.Max(0, l - strIndex));
                    break;
                default:
                    sVal = System.Text.Encoding.Default.GetString(uStringBuffer, strIndex, Math.Max(0, l - strIndex));
                    break;
            }
            stringValue = sVal.Trim(new char[] { '\0' });
            return 1;
        }
    
        /// <summary>
        /// Parses a RIFF LIST chunk whose data starts at the current position and spans ListSize
        /// bytes. Only an INFO list is parsed. Each sub-chunk is a 4-byte ID, a 4-byte
        /// little-endian length and the value, padded to an even length. Example: ListSize 18 holds
        /// INFO, INAM, length 5, a five-byte value and one pad byte; after the pad 0 bytes remain,
        /// so the loop ends and the pointer is set to start plus 18.
        /// </summary>
        public static void ReadChunkList(IntPtr hfile, Int64 ListSize)
        {
            string Value = string.Empty;
            uint Length = 0;

            long lpseStart = 0;

            SetFilePointerEx(hfile, 0, out lpseStart, FILE_CURRENT);

            Int64 ListChunkEnd = lpseStart + ListSize;

            string ID = string.Empty;
            // If this is not an INFO list, it returns with the pointer 4 bytes into the chunk
            // rather than at its end.
            ReadString(hfile, 4, ref ID); if (ID != "INFO") { return; }

            do
            {
                // End of file stops the loop; the final seek still moves the pointer to the list
                // end.
                if (ReadString(hfile, 4, ref ID) == 0) { break; }
                ReadUInt(hfile, ref Length);
                // INFO values are NUL-terminated strings; the terminator is not part of the value.
                ReadString(hfile, Length, ref Value); Value = Value.Trim(new char[] { '\0' });

                switch (ID)
                {
                    case "IART": uIART = Value; break;
                    case "ICRD": uICRD = Value; break;
                    case "IGNR": uIGNR = Value; break;
                    case "INAM": uINAM = Value; break;
                    case "IPRD": uIPRD = Value; break;
                    case "IPRT": uIPRT = Value; break;
                    case "TCOM": uTCOM = Value; break;
                }

                // RIFF pads odd-length data to a word boundary, so the pad byte is skipped to line
                // up the next ID.
                if ((Length & 1) != 0) { SetFilePointerEx(hfile, 1, IntPtr.Zero, FILE_CURRENT); }

                // The loop goes on while at least 4 bytes remain before the list end.
                SetFilePointerEx(hfile, 0, out lpseStart, FILE_CURRENT);
            } while (ListChunkEnd - lpseStart >= 4);

            SetFilePointerEx(hfile, ListChunkEnd, IntPtr.Zero, FILE_BEGIN);
        }

        /// <summary>
        /// Parses an ID3v2 tag held in a chunk of ID3Size bytes that starts at the current
        /// position. It checks the ID3 marker, reads the major version and two more header bytes,
        /// then hands the rest to the reader for version 2, 3 or 4. With no marker or another
        /// version, the pointer moves to the chunk end; after a version reader, it ends wherever
        /// that reader leaves it.
        /// </summary>
        public static void ReadChunkID3(IntPtr hfile, Int64 ID3Size)
        {
            long lpseStart = 0;

            SetFilePointerEx(hfile, 0, out lpseStart, FILE_CURRENT);

            Int64 ChunkEnd = lpseStart + ID3Size;

            string ID3 = string.Empty;
            byte ver = 0;
            byte rev = 0;

            ReadString(hfile, 3, ref ID3);
            if (ID3 != "ID3")
            {
                SetFilePointerEx(hfile, ChunkEnd, IntPtr.Zero, FILE_BEGIN);//don't have an ID3 tag
                return;
            }
            ReadByte(hfile, ref ver);
            ReadByte(hfile, ref rev);
            ReadByte(hfile, ref rev);

            switch (ver)
            {
                case 2:
                    ReadChunkID3v2(hfile);
                    break;
                case 3:
                    ReadChunkID3v3(hfile);
                    break;
                case 4:
                    ReadChunkID3v4(hfile);
                    break;
                default:
                    SetFilePointerEx(hfile, ChunkEnd, IntPtr.Zero, FILE_BEGIN);//invalid ID3 tag
                    break;
            }
        }

        /// <summary>
        /// Parses ID3v2.4 frames after the 10-byte tag header. The header's size field and each
        /// frame's 4-byte size are synchsafe, and each frame also has a 4-byte ID and 2 flag bytes.
        /// ReadStringX decodes the known text frames and consumes exactly the frame body when the
        /// file is long enough; other frames are skipped by their size.
        /// </summary>
        private static void ReadChunkID3v4(IntPtr hfile)
        {
            string ID = string.Empty;
            uint Length = 0;
            uint hSize = 0;

            ReadUInt(hfile, 4, ref hSize);
            hSize = FromSynchsafe(hSize);
            Int64 lpseStart = 0;

            Int64 lChunkEnd = 0;
            System.Int64 lChunkDiff = 0;

            SetFilePointerEx(hfile, 0, out lpseStart, FILE_CURRENT);
            // The tag end is counted from just after the size field, because the size excludes the
            // 10-byte header.
            lChunkEnd = lpseStart + hSize;
            uint flags = 0;

            do
            {
                // At end of file it returns without doing the final seek.
                if (ReadString(hfile, 4, ref ID) == 0) { return; }
                ReadUInt(hfile, 4, ref Length);
                Length = FromSynchsafe(Length);

                ReadUInt(hfile, 2, ref flags);

                switch (ID)
                {
                    case "TPE1": ReadStringX(hfile, Length, ref uIART); break;
                    case "TYER": ReadStringX(hfile, Length, ref uICRD); break;
                    case "TCON": ReadStringX(hfile, Length, ref uIGNR); break;
                    case "TIT2": ReadStringX(hfile, Length, ref uINAM); break;
                    case "TALB": ReadStringX(hfile, Length, ref uIPRD); break;
                    case "TRCK": ReadStringX(hfile, Length, ref uIPRT); break;
                    case "TCOM": ReadStringX(hfile, Length, ref uTCOM); break;
                    // Zero bytes where an ID should be are tag padding, so the pointer jumps to
                    // the tag end and the loop ends.
                    case "\0\0\0\0": SetFilePointerEx(hfile, lChunkEnd, IntPtr.Zero, FILE_BEGIN); break;
                    default: SetFilePointerEx(hfile, Length, IntPtr.Zero, FILE_CURRENT); break;
                }

                SetFilePointerEx(hfile, 0, out lpseStart, FILE_CURRENT);

                // The loop runs while at least 4 bytes remain, so a tail shorter than a frame ID
                // ends it.
                lChunkDiff = lChunkEnd - lpseStart;
            } while (lChunkDiff >= 4);

            SetFilePointerEx(hfile, lChunkEnd, IntPtr.Zero, FILE_BEGIN);
        }

        /// <summary>
        /// Same frame walk as ReadChunkID3v4, but for ID3v2.3: frame sizes are plain big-endian
        /// numbers rather than synchsafe, and TDRC is also accepted for the year field.
        /// </summary>
        private static void ReadChunkID3v3(IntPtr hfile)
        {
            string ID = string.Empty;
            uint Length = 0;
            uint hSize = 0;

            ReadUInt(hfile, 4, ref hSize);
            // The tag header size is synchsafe in v2.3 as well.
            hSize = FromSynchsafe(hSize);
            Int64 lpseStart = 0;

            Int64 lChunkEnd = 0;
            System.Int64 lChunkDiff = 0;

            SetFilePointerEx(hfile, 0, out lpseStart, FILE_CURRENT);
            lChunkEnd = lpseStart + hSize;
            uint flags = 0;

            do
            {
                if (ReadString(hfile, 4, ref ID) == 0) { return; }
                ReadUInt(hfile, 4, ref Length);
                ReadUInt(hfile, 2, ref flags);

                switch (ID)
                {
                    case "TPE1": ReadStringX(hfile, Length, ref uIART); break;
                    case "TDRC":
                    case "TYER": ReadStringX(hfile, Length, ref uICRD); break;
                    case "TCON": ReadStringX(hfile, Length, ref uIGNR); break;
                    case "TIT2": ReadStringX(hfile, Length, ref uINAM); break;
                    case "TALB": ReadStringX(hfile, Length, ref uIPRD); break;
                    case "TRCK": ReadStringX(hfile, Length, ref uIPRT); break;
                    case "TCOM": ReadStringX(hfile, Length, ref uTCOM); break;
                    case "\0\0\0\0": SetFilePointerEx(hfile, lChunkEnd, IntPtr.Zero, FILE_BEGIN); break;
                    default: SetFilePointerEx(hfile, Length, IntPtr.Zero, FILE_CURRENT); break;
                }

                SetFilePointerEx(hfile, 0, out lpseStart, FILE_CURRENT);

                lChunkDiff = lChunkEnd - lpseStart;
            } while (lChunkDiff >= 4);

            SetFilePointerEx(hfile, lChunkEnd, IntPtr.Zero, FILE_BEGIN);
        }

        /// <summary>
        /// ID3v2.2 frames are smaller: a 3-byte ID and a 3-byte big-endian size with no flags, e.g.
        /// TT2 for the title. The loop and the final seek follow ReadChunkID3v4.
        /// </summary>
        private static void ReadChunkID3v2(IntPtr hfile)
        {
            string ID = string.Empty;
            uint Length = 0;

            uint hSize = 0;
            ReadUInt(hfile, 4, ref hSize);
            hSize = FromSynchsafe(hSize);

            Int64 lpseStart = 0;

           Int64 lChunkEnd = 0;
            Int64 lChunkDiff = 0;
           
            SetFilePointerEx(hfile, 0, out lpseStart, FILE_CURRENT);
            lChunkEnd = lpseStart + hSize;

            do
            {
                if (ReadString(hfile, 3, ref ID) == 0) { return; }
                // A failed size read also ends parsing before the final seek.
                if (ReadUInt(hfile, 3, ref Length) == 0) { return; }

                switch (ID)
                {
                    case "TP1": ReadStringX(hfile, Length, ref uIART); break;
                    case "TYE": ReadStringX(hfile, Length, ref uICRD); break;
                    case "TCON": ReadStringX(hfile, Length, ref uIGNR); break;
                    case "TT2": ReadStringX(hfile, Length, ref uINAM); break;
                    case "TAL": ReadStringX(hfile, Length, ref uIPRD); break;
                    case "TRK": ReadStringX(hfile, Length, ref uIPRT); break;
                    case "TCM": ReadStringX(hfile, Length, ref uTCOM); break;
                    case "\0\0\0\0": SetFilePointerEx(hfile, lChunkEnd, IntPtr.Zero, FILE_BEGIN); break;
                    default: SetFilePointerEx(hfile, Length, IntPtr.Zero, FILE_CURRENT); break;
                }

                SetFilePointerEx(hfile, 0, out lpseStart, FILE_CURRENT);

                lChunkDiff = lChunkEnd - lpseStart;
            } while (lChunkDiff >= 4);

            SetFilePointerEx(hfile, lChunkEnd, IntPtr.Zero, FILE_BEGIN);
        }

        /// <summary>
        /// Decodes a synchsafe integer, whose four bytes each carry 7 value bits with the top bit
        /// 0. Each step shifts the input right by one more bit and keeps the next 7-bit group,
        /// closing the one-bit gap left by each byte's top bit. Example: 0x00000201 (bytes 00 00 02
        /// 01) gives 0x01 | 0x100 = 257.
        /// </summary>
        private static uint FromSynchsafe(uint Synchsafe)
        {
            uint result = Synchsafe;

            uint lValue = 0;
            uint lXValue = 0;
            uint Bits7 = 0x7F;

            lValue = result & Bits7; Bits7 = (Bits7 << 7);
            result = result >> 1;
            lXValue = result & Bits7; lValue = lValue | lXValue;

            result = result >> 1; Bits7 = (Bits7 << 7);
            lXValue = result & Bits7; lValue = lValue | lXValue;

            result = result >> 1; Bits7 = (Bits7 << 7);
            lXValue = result & Bits7; lValue = lValue | lXValue;
            return lValue;
        }

        /// <summary>
        /// Reads the fixed-width ID3v1 fields from the current position, which is expected to be
        /// just after the TAG marker: 30-byte title, artist and album fields and a 4-byte year. A
        /// 30-byte comment and 1 genre byte follow, read only to advance the pointer. Padding NULs
        /// are trimmed.
        /// </summary>
        public static void ReadChunkID3v1(IntPtr hfile)
        {
            string nul = string.Empty;
            ReadString(hfile, 30, ref uINAM); uINAM = uINAM.Trim(new char[] { '\0' });
            ReadString(hfile, 30, ref uIART); uIART = uIART.Trim(new char[] { '\0' });
            ReadString(hfile, 30, ref uIPRD); uIPRD = uIPRD.Trim(new char[] { '\0' });
            ReadString(hfile, 4, ref uICRD); uICRD = uICRD.Trim(new char[] { '\0' });
            ReadString(hfile, 30, ref nul);//comment
            ReadString(hfile, 1, ref nul);//genre
        }
	}
}
