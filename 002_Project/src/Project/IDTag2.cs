using System;
using System.Linq;
using System.Text;

namespace Project
{
    class IDTag2
    {
        // ------------------------------------------------------------
        // ID3
        // ------------------------------------------------------------

        private const uint ID3H = 0x00334449U;  // "ID3"

        //Frame ID
        private const uint TIT2 = 0x32544954;  // "TIT2", Title                         V3/V4
        private const uint TPE1 = 0x31455054;  // "TPE1", Lead performer/Soloist        V3/V4
        private const uint TDRC = 0x43524454;  // "TDRC", Recording time                V4
        private const uint TYER = 0x52455954;  // "TYER", Year                          V3
        private const uint TCON = 0x4E4F4354;  // "TCON", Content (genre)               V3/V4
        private const uint TALB = 0x424C4154;  // "TALB", Album/Movie/Show              V3/V4
        private const uint TRCK = 0x4B435254;  // "TRCK", Track number/Position in set  V3/V4
        private const uint TCOM = 0x4D4F4354;  // "TCOM", Composer                      V3/V4

        private const uint TDAT = 0x54414454;  // "TDAT", Date (DDMM)
        private const uint TIME = 0x454D4954;  // "TIME", Time (HHMM)

        private const uint TSSE = 0x45535354;  // "TSSE", Encoder settings              V3/V4

        //Frame ID (no usage yet)
        private const uint APIC = 0x43495041;  // "APIC", ATTACHED PICTURE              V3/V4

        private static string uIART = string.Empty;   // Artist                         IDIT3
        private static string uICRD = string.Empty;   // Creation date                  IDIT3
        private static string uIGNR = string.Empty;   // Genre                          IDIT3
        private static string uINAM = string.Empty;   // Name                           IDIT3
        private static string uIPRD = string.Empty;   // Product                        IDIT3
        private static string uIPRT = string.Empty;   // Track Number                   IDIT3

        private static string uTCOM = string.Empty;   // Composer                       ID3V2

        public static string Title  { get { return uINAM; } set { uINAM = value; } }
        public static string Artist { get { return uIART; } set { uIART = value; } }
        public static string Album { get { return uIPRD; } }
        public static string Composer { get { return uTCOM; } }

        private static uint uSamplingFrequency = 0;
        private static uint uBitDepth  = 0;
        private static uint uBitRate   = 0;
        private static uint uChannels  = 0;
        private static uint uEncoding  = 0;
        private static long uTimeDuration = 0;

        public static uint SamplingFrequency { get { return uSamplingFrequency;  } }
        public static uint BitDepth { get { return uBitDepth; } }
        public static uint BitRate { get { return uBitRate; } }
        public static uint Channels { get { return uChannels; } }
        public static uint Encoding { get { return uEncoding; } }
        public static long TimeDuration { get { return uTimeDuration; } }

        /// <summary>
        /// Resets every tag and stream field before a new file is read. Channels defaults to 2, not
        /// 0, so a file with no stream info still reports stereo.
        /// </summary>
        private static void ClearTagValues()
        {
            uIART = string.Empty;   // Artist                         IDIT3
            uICRD = string.Empty;   // Creation date                  IDIT3
            uIGNR = string.Empty;   // Genre                          IDIT3
            uINAM = string.Empty;   // Name                           IDIT3
            uIPRD = string.Empty;   // Product                        IDIT3
            uIPRT = string.Empty;   // Track Number                   IDIT3

            uTCOM = string.Empty;   // Composer                       ID3V2

            uSamplingFrequency = 0;
            uBitDepth  = 0;
            uBitRate   = 0;
            uChannels  = 2;
            uEncoding  = 0;
            uTimeDuration = 0;
        }

        /// <summary>
        /// Reverses the byte order of a 32-bit value. Example: 0x0A000000 becomes 0x0000000A. It is
        /// used on a size read little-endian from a big-endian tag header.
        /// </summary>
        private static uint Endian(uint value)
        {
            uint v0 = value;

            uint r0 = v0 & 0x000000FF;                                              // Little Endian Convert
            r0 <<= 8;
            v0 >>= 8;
            r0 |= v0 & 0x000000FF;
            r0 <<= 8;
            v0 >>= 8;
            r0 |= v0 & 0x000000FF;
            r0 <<= 8;
            v0 >>= 8;
            r0 |= v0 & 0x000000FF;

            return r0;
        }

        /// <summary>
        /// Packs four 7-bit bytes into one 28-bit value, dropping the top bit of each byte.
        /// Example: 0x00000201 (bytes 00 00 02 01) gives 0x101 = 257. The input must already be in
        /// host order.
        /// </summary>
        private static uint FromSynchsafe(uint Synchsafe)
        {
            uint v0 = Synchsafe;

            uint r0 = 0x00000000;
            uint r1 = 0x00000000;
            uint r2 = 0x0000007F;

            r0 = v0 & r2;                                                           // 0xXXXXXXXX

            v0 >>= 1;                                                               // 0xX1XXXXXX
            r2 <<= 7;
            r1 = v0 & r2;

            r0 |= r1;

            v0 >>= 1;                                                               // 0xXX21XXXX
            r2 <<= 7;
            r1 = v0 & r2;

            r0 |= r1;

            v0 >>= 1;                                                               // 0xXXX21XXX
            r2 <<= 7;
            r1 = v0 & r2;

            r0 |= r1;

            return r0;                                                              // 0xXXX321X4
        }

        /// <summary>
        /// Reads four bytes as a big-endian unsigned value. The caller must ensure startIndex + 3
        /// lies inside the array.
        /// </summary>
        private static uint ToBInt32(byte[] value, int startIndex)
        {
            uint result = value[startIndex];
                 result <<= 8;
                 result |= value[startIndex + 1];
                 result <<= 8;
                 result |= value[startIndex + 2];
                 result <<= 8;
                 result |= value[startIndex + 3];

            return result;
        }

        // Convert ID for string ID
        //TAG ID = "0000" ~ "ZZZZ"
        private static string UintToString(uint sectionName)
        {
            // The lowest byte becomes the first character, matching how BitConverter reads the ID
            // on little-endian hosts. Zero bytes show as '#', so the result is always 4 characters
            // long.
            StringBuilder sb = new StringBuilder(4);
            {
                char oneChar;

                for (int idx = 0; idx != 4; ++idx)
                {
                    oneChar = (char)(sectionName & 0xFF);

                    if (oneChar == 0)
                        oneChar = '#';

                    sb.Append((char)oneChar);

                    sectionName >>= 8;
                }
            }

            return sb.ToString();
        }

        // [Text]
        //  $00    ISO-8859-1 [ISO-8859-1]. Terminated with $00.
        //  $01    UTF-16 [UTF-16] encoded Unicode [UNICODE] with BOM. All strings in the same frame SHALL have the same byteorder. Terminated with $00 00.
        //  $02    UTF-16BE [UTF-16] encoded Unicode [UNICODE] without BOM. Terminated with $00 00.
        //  $03    UTF-8 [UTF-8] encoded Unicode [UNICODE]. Terminated with $00.
        private static int GetStringX(byte[] metaBuffer, uint metaIndex, uint stringLenght, ref string stringValue)
        {                                            //ID3V3,   Max: 255, (stringLenght - 1));
                                                     //ID3V4,   Max: 4086: (stringLenght - 3)
            if (stringLenght == 0 || (ulong)metaIndex + stringLenght > (ulong)metaBuffer.Length)
                return 0;

            string temp  = string.Empty;
            int offset   = 0;
            int ofs      = (int)metaIndex;
            int buffSize = (int)stringLenght;
            // The first byte of the frame body selects the text encoding. That byte is skipped
            // before decoding.
            byte cid = metaBuffer[metaIndex];

            switch (cid)
            {
                case 0x01:                                                          // UTF-16 with BOM
                    offset++;

                    // Only a BOM of FF or FE decodes anything. A type-1 frame with any other
                    // second byte, or with 2 bytes or fewer, leaves temp empty.
                    if (buffSize > 2 && metaBuffer[metaIndex + 1] == 0xFF)          // Unicode but LOW Byte 1st
                    {
                        offset += 2;                                                // skip 2 bytes(01 FF, ByteOrder)
                        temp = System.Text.Encoding.Unicode.GetString(metaBuffer, ofs + offset, buffSize - offset);
                    }

                    if (buffSize > 2 && metaBuffer[metaIndex + 1] == 0xFE)          // Unicode but HIGH Byte 1st
                    {
                        offset += 2;                                                // skip 2 bytes(01 FE, ByteOrder)
                        temp = System.Text.Encoding.BigEndianUnicode.GetString(metaBuffer, ofs + offset, buffSize - offset);
                    }
                    break;

                // Here the frame has no encoding byte and begins with a bare BOM. Both BOM bytes
                // are skipped, so offset is 2.
                case 0xFF:                                                          // UTF-16LE without BOM                            LOW Byte 1st
                    offset += 2;
                    if (buffSize >= offset)
                        temp = System.Text.Encoding.Unicode.GetString(metaBuffer, ofs + offset, buffSize - offset);
                    break;

                case 0xFE:                                                          // UTF-16BE without BOM                            HIGH Byte 1st
                    offset += 2;
                    if (buffSize >= offset)
                        temp = System.Text.Encoding.BigEndianUnicode.GetString(metaBuffer, ofs + offset, buffSize - offset);
                    break;

                case 0x00:                                                          // ISO 8859-1
                    offset++;
                    temp = System.Text.Encoding.GetEncoding("ISO-8859-1").GetString(metaBuffer, ofs + offset, buffSize - offset);
                    break;

                case 0x03:                                                          // UTF-8
                    offset++;
                    temp = System.Text.Encoding.UTF8.GetString(metaBuffer, ofs + offset, buffSize - offset);
                    break;

                case 0x02:                                                          // UTF-16BE without BOM                            HIGH Byte 1st
                    offset++;
                    temp = System.Text.Encoding.BigEndianUnicode.GetString(metaBuffer, ofs + offset, buffSize - offset);
                    break;

                // An unknown first byte is treated as text and kept, since offset stays 0.
                default:
                    // No encoding byte
                    temp = System.Text.Encoding.Default.GetString(metaBuffer, ofs + offset, buffSize - offset);
                    break;
            }

            // Strips terminators and padding NULs at both ends. On every path that decodes, the
            // ref target is overwritten, even with an empty string.
            stringValue = temp.Trim('\0');

            // Returns 1 whenever the range check passes, even if no text was decoded.
            return 1;
        }

        /// <summary>
        /// metaLenght is the number of valid bytes in metaBuffer and is clamped to the array size.
        /// Buffers under 10 bytes, or without the "ID3" magic, are ignored.
        /// </summary>
        public static void ReadChunkID3(byte[] metaBuffer, uint metaLenght)
        {
            ClearTagValues();

            if (metaBuffer == null || metaBuffer.Length < 10)                      // ID3 header is 10 bytes
                return;

            if (metaLenght > (uint)metaBuffer.Length)
                metaLenght = (uint)metaBuffer.Length;

            uint uID = BitConverter.ToUInt32(metaBuffer, 0);
            // Masks off the version byte, leaving the 3-byte "ID3" magic for comparison with ID3H.
            uID &= 0x00FFFFFF;                                                      // clear the 1 byte that was extend the uint32

            if (uID != ID3H)
                return;

            int vID = (int)metaBuffer[3];

            byte rev   = metaBuffer[4];
            byte flag  = metaBuffer[5];
            // Index 6 is the 4-byte synchsafe tag size that follows the version, revision and flag
            // bytes.
            uint metaIndex = 6;

            // Only major version 3 is parsed. Version 2 and version 4 tags are accepted but read
            // no frames.
            switch (vID)
            {
                case 2:
                    break;

                case 3:
                    ReadChunkID3V3(metaBuffer, metaIndex, metaLenght);
                    break;

                case 4:
                    break;
            }
        }

        // ID3V2.3
        private static void ReadChunkID3V3(byte[] metaBuffer, uint metaIndex, uint metaLenght)
        {
            uint uSectionName = 0;
            uint sectionBytes = 0;

            // The tag size is decoded but never used to bound the loop. Frames are limited by
            // metaLenght instead.
            uint uOffsetTag = BitConverter.ToUInt32(metaBuffer, (int)metaIndex) ;  // TAG Data Offset: Size without flags and ID3H
                 metaIndex += 4;                                       // skip TAG Data Offset
                 uOffsetTag = Endian(uOffsetTag);                      // Big endian -> host order
                 uOffsetTag = FromSynchsafe(uOffsetTag);

            do
            {
                // A frame header needs 10 bytes: 4 for the ID, 4 for the size and 2 for the flags.
                if ((ulong)metaIndex + 10 > metaLenght)               // Frame header: ID, size and flags
                    break;

                uSectionName = BitConverter.ToUInt32(metaBuffer, (int)metaIndex);
                metaIndex += 4;                                       // Moves Section Name (metaIndex)

                // v2.3 frame sizes are plain big-endian, not synchsafe, so FromSynchsafe is not
                // applied here.
                sectionBytes = ToBInt32(metaBuffer, (int)metaIndex);
                metaIndex += 4;                                       // Move Chunk Size (metaIndex)

                metaIndex += 2;                                       // Skip Flags

                // metaIndex is at most metaLenght here, because of the 10-byte check above, so the
                // subtraction cannot wrap.
                if (sectionBytes > metaLenght - metaIndex)            // Frame must lie within the tag data
                    break;

                switch (uSectionName)
                {
                    case TIT2:
                        GetStringX(metaBuffer, metaIndex, sectionBytes, ref uINAM);     // Track Name (Title)
                        break;

                    case TPE1:
                        GetStringX(metaBuffer, metaIndex, sectionBytes, ref uIART);     // Artist
                        break;

                    case TCOM:
                        GetStringX(metaBuffer, metaIndex, sectionBytes, ref uTCOM);     // Composer
                        break;

                    // Both the v2.4 recording time and the v2.3 year go to the same field, and
                    // whichever comes later wins.
                    case TDRC:
                    case TYER:
                        GetStringX(metaBuffer, metaIndex, sectionBytes, ref uICRD);     // Get Creation date (IDIT3) Year
                        break;

                    case TCON:
                        GetStringX(metaBuffer, metaIndex, sectionBytes, ref uIGNR);     // Genre (IDIT3)
                        break;

                    case TALB:
                        GetStringX(metaBuffer, metaIndex, sectionBytes, ref uIPRD);     // Product (IDIT3) (Album);
                        break;
                    
                    case TRCK:
                        GetStringX(metaBuffer, metaIndex, sectionBytes, ref uIPRT);     // Track Number (IDIT3)
                        break;

                    // A zero frame ID marks the start of padding. metaIndex is set to the end so
                    // the loop condition ends the walk.
                    case 0x00000000:            // Padding
                        metaIndex = metaLenght; // Abort reading
                        break;
                }

                // After padding this can push metaIndex past metaLenght. The while condition then
                // ends the loop.
                metaIndex += sectionBytes;                            // Move Chunk Section Name
            }
            while ( (metaIndex + 8) <= metaLenght);                   // 4 byte Chunk Name and 4 byte Chunk Size
        }
    }
}
