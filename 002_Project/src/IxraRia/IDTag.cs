/*
 * Gathers title, artist, album, composer and audio format values for one audio file into static
 * fields, which callers read through static properties. GetMetaData picks a format class by file
 * extension, clears the previous values, then copies that class's format values into the fields,
 * plus its text tags for FLAC. The DecodeChunk methods take raw metadata buffers, either a LIST
 * INFO block or an ID3 tag, and write text values straight into the same fields. They parse frames
 * with GetStringX, FromSynchsafe, Endian and the big-endian readers. All state is static and
 * shared, so each new file or decode overwrites what the last one stored.
 */
using System;
using System.Text;
using System.Timers;

namespace IxraRia
{
    /// <summary>
    /// All members are static; callers use GetMetaData or a DecodeChunk method, then read the
    /// properties.
    /// </summary>
    static class IDTag
    {
        /// <summary>
        /// Both tag markers are compared with the first four buffer bytes after the top byte is
        /// masked off, so only three bytes take part.
        /// </summary>
        const UInt32 ID3 = 0x334449; // ID3v2 chunk 
        const UInt32 TAG = 0x474154; // ID3v1 chunk 

        /// <summary>
        /// Each frame identifier is compared with a BitConverter.ToUInt32 read of the raw
        /// identifier bytes, so byte order matters when adding a new one.
        /// </summary>
        const UInt32 TIT2 = 0x32544954; // Title
        const UInt32 TPE1 = 0x31455054; // Artist
        const UInt32 TDRC = 0x43524454; // Recording time
        const UInt32 TYER = 0x52455954; // Year
        const UInt32 TCON = 0x4E4F4354; // Content
        const UInt32 TALB = 0x424C4154; // Album
        const UInt32 TRCK = 0x4B435254; // Track
        const UInt32 TCOM = 0x4D4F4354; // Composer
        const UInt32 TDAT = 0x54414454; // Date
        const UInt32 TIME = 0x454D4954; // Time
        const UInt32 TSSE = 0x45535354; // Software
        const UInt32 APIC = 0x43495041; // Cover art
        /// <summary>
        /// These identifiers are matched only by DecodeChunkList, against entries of the INFO list.
        /// </summary>
        const UInt32 INFO = 0x4F464E49;
        const UInt32 IART = 0x54524149;
        const UInt32 ICRD = 0x44524349;
        const UInt32 IGNR = 0x524E4749;
        const UInt32 INAM = 0x4D414E49;
        const UInt32 IPRD = 0x44525049;
        const UInt32 IPRT = 0x54525049; // Track
        /// <summary>
        /// These three-character identifiers have a zero top byte because the version 2.2 reader
        /// masks its four-byte read down to three bytes before comparing.
        /// </summary>
        const UInt32 TP1 = 0x00315054; // Artist
        const UInt32 TYE = 0x00455954; // Year
        const UInt32 TT2 = 0x00325454; // Title
        const UInt32 TAL = 0x004C4154; // Album
        const UInt32 TRK = 0x004B5254; // Track
        const UInt32 TCM = 0x004D4354; // Composer
        const UInt32 TCO = 0x004F4354; // Content

        /////////////////////
        // Private variables

        private static string uIART;
        /// <summary>
        /// The decoders write these text fields directly by name or through ref, so whichever
        /// decode ran last decides what the properties return.
        /// </summary>
        private static string uICRD;
        private static string uIGNR;
        private static string uINAM;
        private static string uIPRD;
        private static string uIPRT;
        private static string uTCOM;

        /// <summary>
        /// These format values are set only by GetMetaData, copied from the format class for the
        /// file's extension.
        /// </summary>
        private static UInt32 uSamplingFrequency;
        private static UInt32 uBitDepth;
        private static UInt32 uBitRate;
        private static UInt32 uChannels;
        private static UInt32 uEncoding;
        private static Int64 uTimeDuration;

        /// <summary>
        /// Path of the last file passed to GetMetaData, used to skip re-reading the same file.
        /// </summary>
        static string uLastAudioFile = string.Empty;
        // Private variables
        /////////////////////

        // Property
        public static string Title { get { return uINAM; } set { uINAM = value; } }
        /// <summary>
        /// Title and Artist are the only writable properties. Album returns uIPRD and Composer
        /// returns uTCOM, the fields the decoders fill from album and composer entries.
        /// </summary>
        public static string Artist { get { return uIART; } set { uIART = value; } }
        public static string Album { get { return uIPRD; } }
        public static string Composer { get { return uTCOM; } }


        /// <summary>
        /// All of these read 0 after ClearTagValues, except Channels, which reads 2.
        /// </summary>
        public static uint SamplingFrequency { get { return uSamplingFrequency; } }
        public static uint BitDepth { get { return uBitDepth; } }
        public static uint BitRate { get { return uBitRate; } }
        public static uint Channels { get { return uChannels; } }
        public static uint Encoding { get { return uEncoding; } }
        public static Int64 TimeDuration { get { return uTimeDuration; } }

        /// <summary>
        /// Resets every text field to empty and every format value to zero, so values from an
        /// earlier file cannot show through for fields the next file lacks.
        /// </summary>
        public static void ClearTagValues()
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
            // Channels starts at 2 rather than 0, so a file whose format class gives no channel
            // count reads as stereo.
            uChannels = 2;
            uTimeDuration = 0;
            uEncoding = 0;
        }

        /// <summary>
        /// Returns 1 in every case except a path with no dot, which returns 0. An unknown extension
        /// also returns 1, with all values left cleared.
        /// </summary>
        public static int GetMetaData(string audioFile)
        {
            // A repeat call with the same path returns at once and keeps the stored values. This
            // holds even if the earlier call found no extension.
            if (audioFile == uLastAudioFile)
                return 1;

            // Clearing comes before the cache key is stored and before the extension check, so a
            // rejected path still leaves the fields cleared.
            IDTag.ClearTagValues();
            uLastAudioFile = audioFile;

            var extPos = audioFile.LastIndexOf('.');
            if (extPos == -1)
                return 0;

            // The extension is everything after the last dot, lower-cased: "Track.FLAC" gives
            // "flac", so matching ignores case.
            var Extension = audioFile.Substring(extPos + 1);
            Extension = Extension.ToLower();

            switch (Extension)
            {
                case "wav":
                case "wave":
                    Wave.GetFileFormat(audioFile, true);
                    uSamplingFrequency = Wave.SamplingFrequency;
                    uBitDepth = Wave.BitDepth;
                    uChannels = Wave.Channels;
                    uEncoding = Wave.Encoding;
                    uTimeDuration = Wave.TimeDuration;
                    break;
                // FLAC is the only branch that copies text tags here. The other branches copy
                // format values only.
                case "flac":
                    Flac.GetFileFormat(audioFile, true);
                    uINAM = Flac.Title;
                    uIART = Flac.Artist;
                    uIPRD = Flac.Album;
                    uTCOM = Flac.Composer;
                    uSamplingFrequency = Flac.SamplingFrequency;
                    uBitDepth = Flac.BitDepth;
                    uChannels = Flac.Channels;
                    uEncoding = Flac.Encoding;
                    uTimeDuration = Flac.TimeDuration;
                    break;
                case "aif":
                case "aiff":
                case "aifc":
                    Aiff.GetFileFormat(audioFile, true);
                    uSamplingFrequency = Aiff.SamplingFrequency;
                    uBitDepth = Aiff.BitDepth;
                    uChannels = Aiff.Channels;
                    uEncoding = Aiff.Encoding;
                    uTimeDuration = Aiff.TimeDuration;
                    break;
                case "mp3":
                    // The MP3 branch fills BitRate but leaves BitDepth at 0; every other branch
                    // fills BitDepth and leaves BitRate at 0.
                    Mp3.GetFileFormat(audioFile, true, true);
                    uSamplingFrequency = Mp3.SamplingFrequency;
                    uBitRate = Mp3.BitRate;
                    uChannels = Mp3.Channels;
                    uEncoding = Mp3.Encoding;
                    uTimeDuration = Mp3.TimeDuration;
                    break;
                case "dsf":
                    DSF.GetFileFormat(audioFile, true);
                    uSamplingFrequency = DSF.SamplingFrequency;
                    uBitDepth = DSF.BitDepth;
                    uChannels = DSF.Channels;
                    uEncoding = DSF.Encoding;
                    uTimeDuration = DSF.TimeDuration;
                    break;
                case "dff":
                    DFF.GetFileFormat(audioFile, true);
                    uSamplingFrequency = DFF.SamplingFrequency;
                    uBitDepth = DFF.BitDepth;
                    uChannels = DFF.Channels;
                    uEncoding = DFF.Encoding;
                    uTimeDuration = DFF.TimeDuration;
                    break;
            }

            return 1;
        }


        /// <summary>
        /// Each of the four bytes carries 7 bits with its top bit dropped, and the groups are
        /// packed together into a value of up to 28 bits. Example: 0x00000201 gives 0x01 from the
        /// low byte, then 0x02 shifted to 0x100, for 0x101 = 257.
        /// </summary>
        public static UInt32 FromSynchsafe(UInt32 Synchsafe)
        {
            var AA = Synchsafe;
            UInt32 A = 0;
            UInt32 B = 0;
            UInt32 Mask = 0x0000007F;

            A = AA & Mask;
            AA >>= 1;

            Mask <<= 7;
            B = AA & Mask;
            A |= B;
            AA >>= 1;

            Mask <<= 7;
            B = AA & Mask;
            A |= B;
            AA >>= 1;

            Mask <<= 7;
            B = AA & Mask;
            A |= B;

            return A;
        }

        /// <summary>
        /// Reverses the byte order: 0x11223344 becomes 0x44332211. On a little-endian machine this
        /// turns a BitConverter read of big-endian bytes into the stored value.
        /// </summary>
        public static UInt32 Endian(UInt32 value)
        {
            UInt32 B = 0;

            B = value & 0x000000FF;
            B <<= 8;
            value >>= 8;
            B |= value & 0x000000FF;
            B <<= 8;
            value >>= 8;
            B |= value & 0x000000FF;
            B <<= 8;
            value >>= 8;
            B |= value;

            return B;
        }

        /// <summary>
        /// Builds a value from four bytes, most significant first: bytes 00 00 01 00 give 256. It
        /// is used for frame sizes.
        /// </summary>
        static UInt32 ToBInt32(byte[] value, int startIndex)
        {
            UInt32 Num1;

            Num1 = value[startIndex];
            Num1 <<= 8;
            Num1 |= value[startIndex + 1];
            Num1 <<= 8;
            Num1 |= value[startIndex + 2];
            Num1 <<= 8;
            Num1 |= value[startIndex + 3];
            return Num1;
        }

        /// <summary>
        /// Same as ToBInt32 but over three bytes: bytes 00 01 00 give 256. It is used for the
        /// 6-byte frame headers of version 2.2.
        /// </summary>
        static UInt32 ToBInt24(byte[] value, int startIndex)
        {
            UInt32 Num1;

            Num1 = value[startIndex];
            Num1 <<= 8;
            Num1 |= value[startIndex + 1];
            Num1 <<= 8;
            Num1 |= value[startIndex + 2];
            return Num1;
        }

        /// <summary>
        /// Turns the low three bytes into characters, lowest byte first, and shows a zero byte as
        /// '#'.
        /// </summary>
        static string Uint24ToString(UInt32 sectionName)
        {
            var SB = new StringBuilder(4);
            char C;

            for (var i = 0; i != 3; i++)
            {
                C = (char)(sectionName & 0xFF);
                if (C == 0)
                    C = '#';
                SB.Append(C);
                sectionName >>= 8;
            }
            return SB.ToString();
        }

        /// <summary>
        /// Four-byte form of Uint24ToString: 0x00434241 gives "ABC#".
        /// </summary>
        static string UintToString(UInt32 sectionName)
        {
            var SB = new StringBuilder(4);
            char C;

            for (var i = 0; i != 4; i++)
            {
                C = (char)(sectionName & 0xFF);
                if (C == 0)
                    C = '#';
                SB.Append(C);
                sectionName >>= 8;
            }
            return SB.ToString();
        }

        /// <summary>
        /// Decodes one text frame body whose first byte selects the encoding, and stores the result
        /// in StringValue. StringLenght counts that byte too. Example: length 5 with bytes 00 'A'
        /// 'B' 'C' 00 decodes 4 bytes as ISO-8859-1 and trims to "ABC".
        /// </summary>
        static int GetStringX(byte[] MetaBuffer, UInt32 StringIdentifierPosition, UInt32 StringLenght, ref string StringValue)
        {
            var ST1 = "";
            int ActualLenght = 0;
            var StringIndex = (int)StringIdentifierPosition;
            var MaxLenght = (int)StringLenght;
            int RealLenght;

            // When the span would reach past the buffer, it returns 0 and leaves StringValue
            // untouched. Past this check, StringValue is always assigned, even if only an empty
            // string.
            if (StringIdentifierPosition >= MetaBuffer.Length || StringLenght > MetaBuffer.Length - StringIdentifierPosition)
                return 0;

            var StringIdentifier = MetaBuffer[StringIdentifierPosition];

            switch (StringIdentifier)
            {
                // Encoding byte 1 is followed by a byte order mark. If the next byte is 0xFF, the
                // text after those three bytes is read as little-endian UTF-16; if 0xFE, as
                // big-endian. Any other next byte leaves the value empty.
                case 1: // UTF16
                    ActualLenght++;

                    if (MaxLenght > 1 && MetaBuffer[StringIdentifierPosition + 1] == 0xFF)
                    {
                        ActualLenght += 2;
                        RealLenght = MaxLenght - ActualLenght;
                        if (RealLenght > 0)
                            ST1 = System.Text.Encoding.Unicode.GetString(MetaBuffer, StringIndex + ActualLenght, RealLenght);
                    }

                    if (MaxLenght > 1 && MetaBuffer[StringIdentifierPosition + 1] == 0xFE)
                    {
                        ActualLenght += 2;
                        RealLenght = MaxLenght - ActualLenght;
                        if (RealLenght > 0)
                            ST1 = System.Text.Encoding.BigEndianUnicode.GetString(MetaBuffer, StringIndex + ActualLenght, RealLenght);
                    }
                    break;

                // A first byte of 0xFF or 0xFE is taken as a byte order mark with no encoding
                // byte, so two bytes are skipped.
                case 0xFF: // UTF16
                    ActualLenght += 2;
                    RealLenght = MaxLenght - ActualLenght;
                    if (RealLenght > 0)
                        ST1 = System.Text.Encoding.Unicode.GetString(MetaBuffer, StringIndex + ActualLenght, RealLenght);
                    break;

                case 0xFE: // UTF16
                    ActualLenght += 2;
                    RealLenght = MaxLenght - ActualLenght;
                    if (RealLenght > 0)
                        ST1 = System.Text.Encoding.BigEndianUnicode.GetString(MetaBuffer, StringIndex + ActualLenght, RealLenght);
                    break;

                // Encodings 0, 2 and 3 skip only the encoding byte before decoding the rest.
                case 0: // ISO-8859-1 (ASCII)
                    ActualLenght++;
                    RealLenght = MaxLenght - ActualLenght;
                    if (RealLenght > 0)
                        ST1 = System.Text.Encoding.GetEncoding("ISO-8859-1").GetString(MetaBuffer, StringIndex + ActualLenght, RealLenght);
                    break;
                case 3: // UTF8
                    ActualLenght++;
                    RealLenght = MaxLenght - ActualLenght;
                    if (RealLenght > 0)
                        ST1 = System.Text.Encoding.UTF8.GetString(MetaBuffer, StringIndex + ActualLenght, RealLenght);
                    break;
                case 2: // UTF16
                    ActualLenght++;
                    RealLenght = MaxLenght - ActualLenght;
                    if (RealLenght > 0)
                        ST1 = System.Text.Encoding.BigEndianUnicode.GetString(MetaBuffer, StringIndex + ActualLenght, RealLenght);
                    break;
                // Any other first byte is treated as text: nothing is skipped, and the whole span
                // is decoded with Encoding.Default.
                default: // ISO-8859-1 (ASCII)
                    RealLenght = MaxLenght - ActualLenght;
                    if (RealLenght > 0)
                        ST1 = System.Text.Encoding.Default.GetString(MetaBuffer, StringIndex + ActualLenght, RealLenght);
                    break;
            }

            // Terminating and padding zero characters are removed from both ends.
            StringValue = ST1.Trim('\0');
            return 1;
        }

        /// <summary>
        /// Reads a buffer that must start with the INFO identifier, followed by entries of a 4-byte
        /// identifier, a 4-byte little-endian size, the value and an optional pad byte. Example: an
        /// INAM entry with size 5 at index 4 moves the index to 12, then 17, then 18 for the pad.
        /// </summary>
        public static void DecodeChunkList(byte[] metaBuffer, UInt32 metaLenght)
        {
            string ST1 = string.Empty;

            // metaLenght is clipped to the buffer so that every later read stays inside the array.
            if (metaLenght > metaBuffer.Length)
                metaLenght = (UInt32)metaBuffer.Length;
            if (metaLenght < 4)
                return;
            UInt32 TAG = BitConverter.ToUInt32(metaBuffer, 0);
            if (TAG != INFO) return;

            int StringSize;
            int MetaIndex = 4;

            // An entry is read only while more than 8 bytes remain after the index, so a zero-size
            // entry that ends the buffer exactly is not read.
            while ((int)metaLenght > (MetaIndex + 8))
            {
                TAG = BitConverter.ToUInt32(metaBuffer, MetaIndex);
                MetaIndex += 4;
                StringSize = BitConverter.ToInt32(metaBuffer, MetaIndex);
                MetaIndex += 4;
                // A negative size, or one reaching past metaLenght, ends the walk; values read
                // before it are kept.
                if (StringSize < 0 || StringSize > (int)metaLenght - MetaIndex)
                    break;
                ST1 = System.Text.Encoding.ASCII.GetString(metaBuffer, MetaIndex, (int)StringSize);
                ST1 = ST1.Trim('\0');
                MetaIndex += (int)StringSize;

                // Entries with unmatched identifiers are skipped, since the index has already
                // moved past their value.
                switch (TAG)
                {
                    case IART:
                        uIART = ST1;
                        break;
                    case INAM:
                        uINAM = ST1;
                        break;
                    case IPRD:
                        uIPRD = ST1;
                        break;
                    case TCOM:
                        uTCOM = ST1;
                        break;
                    case ICRD:
                        uICRD = ST1;
                        break;
                    case IPRT:
                        uIPRT = ST1;
                        break;
                    case IGNR:
                        uIGNR = ST1;
                        break;
                }

                //The LIST chunk has to be aligned at offset 4N. 
                //The alignment or context switch is accepted and treated as a chunk delimiter without breaking off
                // the chunk. 1 byte 0x00 is inserted in case the length of a chunk is odd. 
                if ((StringSize & 1) != 0)
                    MetaIndex++;
            }
        }

        /// <summary>
        /// Needs at least 10 bytes. "ID3" sends the buffer to a version 2 reader chosen by the
        /// version byte, and "TAG" sends it to the version 1 reader. Anything else, or a version
        /// other than 2, 3 or 4, changes nothing.
        /// </summary>
        public static void DecodeChunkID3(byte[] metaBuffer, UInt32 metaLenght)
        {
            if (metaLenght > metaBuffer.Length)
                metaLenght = (UInt32)metaBuffer.Length;
            if (metaLenght < 10)
                return;

            var dwTag = BitConverter.ToUInt32(metaBuffer, 0);
            dwTag &= 0x00FFFFFF;

            int TAGVersion = 0; // Invalid TAG
            int Version = 0;

            if (dwTag == ID3) // ID3
            {
                TAGVersion = 2;
                // Byte 3 is the major version, which picks the frame layout below.
                Version = metaBuffer[3];
            }

            if (dwTag == TAG) // TAG
            {
                TAGVersion = 1;
                Version = 1;
            }

            if (TAGVersion == 0)
                return;

            switch (Version)
            {
                case 3: // 3 = version 2.3.0
                    DecodeChunkID3v2_3(metaBuffer, metaLenght);
                    break;

                case 4: // 4 = version 2.4.0 
                    DecodeChunkID3v2_4(metaBuffer, metaLenght);
                    break;

                case 2: // 2 = version 2.2.0 
                    DecodeChunkID3v2_2(metaBuffer, metaLenght);
                    break;

                case 1: // 1 = version 1.1
                    DecodeChunkID3v1(metaBuffer, metaLenght);
                    break;
            }
        }

        /// <summary>
        /// Only an exact 128-byte block is decoded. Fields sit at fixed offsets: title at 3, artist
        /// at 33, album at 63, year at 93, comment at 97, each 30 bytes except the 4-byte year.
        /// </summary>
        static void DecodeChunkID3v1(byte[] MetaBuffer, UInt32 MetaLenght)
        {
            if (MetaLenght != 128)
                return;

            int MetaIndex = 0;
            string Header;
            string UserComment;
            Byte TrackNumberMarker;
            Byte ZeroMarker;

            // The "TAG" check is repeated here because the length test above passes any 128-byte
            // buffer.
            Header = System.Text.Encoding.Default.GetString(MetaBuffer, MetaIndex, 3);
            MetaIndex += 3;
            if (Header != "TAG") // No ID3v1 TAG
                return;

            // Each fixed field is zero-padded, so trimming leaves only the text.
            uINAM = System.Text.Encoding.Default.GetString(MetaBuffer, MetaIndex, 30);
            uINAM = uINAM.Trim('\0');
            MetaIndex += 30;
            uIART = System.Text.Encoding.Default.GetString(MetaBuffer, MetaIndex, 30);
            uIART = uIART.Trim('\0');
            MetaIndex += 30;
            uIPRD = System.Text.Encoding.Default.GetString(MetaBuffer, MetaIndex, 30);
            uIPRD = uIPRD.Trim('\0');
            MetaIndex += 30;
            uICRD = System.Text.Encoding.Default.GetString(MetaBuffer, MetaIndex, 4);
            uICRD = uICRD.Trim('\0');
            MetaIndex += 4;
            TrackNumberMarker = MetaBuffer[125];
            ZeroMarker = MetaBuffer[126];

            // When byte 125 is zero and byte 126 is not, the comment is read as 28 bytes instead
            // of 30.
            if (ZeroMarker != 0 && TrackNumberMarker == 0)
            {
                UserComment = System.Text.Encoding.Default.GetString(MetaBuffer, MetaIndex, 28);
                UserComment = UserComment.Trim('\0');
            }
            else
            {
                UserComment = System.Text.Encoding.Default.GetString(MetaBuffer, MetaIndex, 30);
                UserComment = UserComment.Trim('\0');
            }
            TrackNumberMarker = MetaBuffer[127];
        }

        /// <summary>
        /// Walks version 2.2 frames, each with a 6-byte header: a 3-byte identifier and a 3-byte
        /// big-endian size. Example: size bytes 00 00 05 give a 5-byte body, so the next header
        /// starts 11 bytes later.
        /// </summary>
        static void DecodeChunkID3v2_2(byte[] metaBuffer, UInt32 metaLenght)
        {
            UInt32 DataIdentifier;
            UInt32 DataLenght = 0;
            UInt32 HeaderSizeSynchsafe;
            UInt32 metaIndex;

            // Index 6 skips the marker, version, revision and flags bytes to reach the 4-byte tag
            // size; frames start at 10.
            metaIndex = 6;

            HeaderSizeSynchsafe = BitConverter.ToUInt32(metaBuffer, (int)metaIndex);
            metaIndex += 4;
            HeaderSizeSynchsafe = Endian(HeaderSizeSynchsafe);
            HeaderSizeSynchsafe = FromSynchsafe(HeaderSizeSynchsafe);

            if (metaIndex + 6 > metaLenght)
                return;

            /////////////////////////////////
            do
            {
                // Four bytes are read and the top byte masked off. The loop's six-byte check keeps
                // that fourth byte inside metaLenght.
                DataIdentifier = BitConverter.ToUInt32(metaBuffer, (int)metaIndex);
                DataIdentifier &= 0x00FFFFFF;
                metaIndex += 3;

                DataLenght = ToBInt24(metaBuffer, (int)metaIndex);
                metaIndex += 3;

                // The index test comes first so that metaLenght - metaIndex cannot wrap below zero
                // in the unsigned subtraction.
                if (metaIndex > metaLenght || DataLenght > metaLenght - metaIndex)
                    break;

                switch (DataIdentifier)
                {
                    case TT2:
                        GetStringX(metaBuffer, metaIndex, DataLenght, ref uINAM);  // Title
                        break;
                    case TP1:
                        GetStringX(metaBuffer, metaIndex, DataLenght, ref uIART);  // Artist
                        break;
                    case TCM:
                        GetStringX(metaBuffer, metaIndex, DataLenght, ref uTCOM);  // Composer
                        break;
                    case TAL:
                        GetStringX(metaBuffer, metaIndex, DataLenght, ref uIPRD);  // Album
                        break;
                    case TYE:
                        GetStringX(metaBuffer, metaIndex, DataLenght, ref uICRD);  // Recording Time
                        break;
                    case TCO:
                        GetStringX(metaBuffer, metaIndex, DataLenght, ref uIGNR);  // Content
                        break;
                    case TRK:
                        GetStringX(metaBuffer, metaIndex, DataLenght, ref uIPRT);  // Track
                        break;

                    // A zero identifier, as in padding after the last frame, moves the index to
                    // the end so the loop stops.
                    case 0:
                        metaIndex = metaLenght;
                        break;
                    default:
                        // Unknown or unwanted Meta
                        break;
                }

                // The whole body is skipped after decoding, so unknown frames are passed over the
                // same way as known ones.
                metaIndex += DataLenght;
            } while ((metaIndex + 6 <= metaLenght));
            /////////////////////////////////
        }

        /// <summary>
        /// Same walk as the 2.2 reader, but with 10-byte frame headers: a 4-byte identifier, a
        /// 4-byte plain big-endian size and 2 flag bytes that are skipped.
        /// </summary>
        static void DecodeChunkID3v2_3(byte[] metaBuffer, UInt32 metaLenght)
        {
            UInt32 DataIdentifier;
            UInt32 DataLenght = 0;
            UInt32 HeaderSizeSynchsafe;
            UInt32 metaIndex;

            metaIndex = 6;

            HeaderSizeSynchsafe = BitConverter.ToUInt32(metaBuffer, (int)metaIndex);
            metaIndex += 4;
            HeaderSizeSynchsafe = Endian(HeaderSizeSynchsafe);
            HeaderSizeSynchsafe = FromSynchsafe(HeaderSizeSynchsafe);

            if (metaIndex + 8 > metaLenght)
                return;

            /////////////////////////////////
            do
            {
                DataIdentifier = BitConverter.ToUInt32(metaBuffer, (int)metaIndex);
                metaIndex += 4;
                DataLenght = ToBInt32(metaBuffer, (int)metaIndex);
                metaIndex += 4;
                metaIndex += 2;

                if (metaIndex > metaLenght || DataLenght > metaLenght - metaIndex)
                    break;

                switch (DataIdentifier)
                {
                    case TIT2:
                        GetStringX(metaBuffer, metaIndex, DataLenght, ref uINAM);  // Title
                        break;
                    case TPE1:
                        GetStringX(metaBuffer, metaIndex, DataLenght, ref uIART);  // Artist
                        break;
                    case TCOM:
                        GetStringX(metaBuffer, metaIndex, DataLenght, ref uTCOM);  // Composer
                        break;
                    case TALB:
                        GetStringX(metaBuffer, metaIndex, DataLenght, ref uIPRD);  // Album
                        break;
                    // Both date frames write the same field, so when a tag has both, the one
                    // stored later in the tag wins.
                    case TDRC:
                    case TYER:
                        GetStringX(metaBuffer, metaIndex, DataLenght, ref uICRD);  // Recording Time
                        break;
                    case TCON:
                        GetStringX(metaBuffer, metaIndex, DataLenght, ref uIGNR);  // Content
                        break;
                    case TRCK:
                        GetStringX(metaBuffer, metaIndex, DataLenght, ref uIPRT);  // Track
                        break;

                    case 0:
                        metaIndex = metaLenght;
                        break;
                    default:
                        // Unknown or unwanted Meta
                        break;
                }

                metaIndex += DataLenght;
            } while ((metaIndex + 8 <= metaLenght));
            /////////////////////////////////
        }

        /// <summary>
        /// Version 2.4 reader. Frame sizes here are synchsafe, so bytes 00 00 02 01 mean 257 rather
        /// than 513.
        /// </summary>
        static void DecodeChunkID3v2_4(byte[] metaBuffer, UInt32 metaLenght)
        {
            UInt32 DataIdentifier;
            UInt32 DataLenght = 0;
            UInt32 HeaderSizeSynchsafe;
            UInt32 metaIndex;
            int Flags0;

            metaIndex = 5;

            /////////////////////////////////
            Flags0 = metaBuffer[metaIndex];
            metaIndex += 1;

            // Without flag bit 0x40, the index goes from 6 to 10 as in the 2.3 reader. With it
            // set, the synchsafe value at 6 and two more bytes are stepped over, then that many
            // bytes; with a value of 6 the index goes 6, 10, 12, 18, then 22 once the size below
            // is read.
            if ((Flags0 & 0x40) != 0)
            {
                HeaderSizeSynchsafe = BitConverter.ToUInt32(metaBuffer, (int)metaIndex);
                metaIndex += 4;
                HeaderSizeSynchsafe = Endian(HeaderSizeSynchsafe);
                HeaderSizeSynchsafe = FromSynchsafe(HeaderSizeSynchsafe);
                if (metaIndex + 2 > metaLenght)
                    return;
                Flags0 = metaBuffer[metaIndex];
                metaIndex += 1;
                Flags0 = metaBuffer[metaIndex];
                metaIndex += 1;
                metaIndex += HeaderSizeSynchsafe;

                // If the skip leaves fewer than 4 bytes, nothing is decoded.
                if (metaIndex + 4 > metaLenght)
                {
                    metaIndex = 6;
                    return;
                }
            }

            /////////////////////////////////
            HeaderSizeSynchsafe = BitConverter.ToUInt32(metaBuffer, (int)metaIndex);
            metaIndex += 4;
            HeaderSizeSynchsafe = Endian(HeaderSizeSynchsafe);
            HeaderSizeSynchsafe = FromSynchsafe(HeaderSizeSynchsafe);

            if (metaIndex + 8 > metaLenght)
                return;

            /////////////////////////////////
            do
            {
                DataIdentifier = BitConverter.ToUInt32(metaBuffer, (int)metaIndex);
                metaIndex += 4;
                // The frame size goes through ToBInt32 and then FromSynchsafe, unlike the plain
                // size used for version 2.3.
                DataLenght = FromSynchsafe(ToBInt32(metaBuffer, (int)metaIndex));
                metaIndex += 4;
                metaIndex += 2;

                if (metaIndex > metaLenght || DataLenght > metaLenght - metaIndex)
                    break;

                switch (DataIdentifier)
                {
                    case TIT2:
                        GetStringX(metaBuffer, metaIndex, DataLenght, ref uINAM);  // Title
                        break;
                    case TPE1:
                        GetStringX(metaBuffer, metaIndex, DataLenght, ref uIART);  // Artist
                        break;
                    case TCOM:
                        GetStringX(metaBuffer, metaIndex, DataLenght, ref uTCOM);  // Composer
                        break;
                    case TALB:
                        GetStringX(metaBuffer, metaIndex, DataLenght, ref uIPRD);  // Album
                        break;
                    case TDRC:
                    case TYER:
                        GetStringX(metaBuffer, metaIndex, DataLenght, ref uICRD);  // Recording Time
                        break;
                    case TCON:
                        GetStringX(metaBuffer, metaIndex, DataLenght, ref uIGNR);  // Content
                        break;
                    case TRCK:
                        GetStringX(metaBuffer, metaIndex, DataLenght, ref uIPRT);  // Track
                        break;
                    case 0:
                        metaIndex = metaLenght;
                        break;
                    default:
                        // Unknown or unwanted Meta
                        break;
                }

                metaIndex += DataLenght;
            } while ((metaIndex + 8 <= metaLenght));
            /////////////////////////////////
        }

        /// <summary>
        /// Same frame walk as the 2.3 reader, but the 4-byte tag size is read at the caller's
        /// metaIndex instead of 6, and metaLenght is clipped to the buffer here.
        /// </summary>
        static void DecodeChunkID3v2_3A01(byte[] metaBuffer, UInt32 metaIndex, UInt32 metaLenght)
        {
            UInt32 DataIdentifier;
            UInt32 DataLenght = 0;
            UInt32 HeaderSizeSynchsafe;

            if (metaLenght > metaBuffer.Length)
                metaLenght = (UInt32)metaBuffer.Length;
            // At least 4 bytes must remain after metaIndex for the size read; the first test also
            // keeps the unsigned subtraction from wrapping.
            if (metaIndex >= metaLenght || metaLenght - metaIndex < 4)
                return;

            HeaderSizeSynchsafe = BitConverter.ToUInt32(metaBuffer, (int)metaIndex);
            metaIndex += 4;
            HeaderSizeSynchsafe = Endian(HeaderSizeSynchsafe);
            HeaderSizeSynchsafe = FromSynchsafe(HeaderSizeSynchsafe);

            if (metaIndex + 8 > metaLenght)
                return;

            do
            {
                DataIdentifier = BitConverter.ToUInt32(metaBuffer, (int)metaIndex);
                metaIndex += 4;
                DataLenght = ToBInt32(metaBuffer, (int)metaIndex);
                metaIndex += 4;
                metaIndex += 2;

                if (metaIndex > metaLenght || DataLenght > metaLenght - metaIndex)
                    break;

                switch (DataIdentifier)
                {
                    case TIT2:
                        GetStringX(metaBuffer, metaIndex, DataLenght, ref uINAM);  // Title
                        break;
                    case TPE1:
                        GetStringX(metaBuffer, metaIndex, DataLenght, ref uIART);  // Artist
                        break;
                    case TCOM:
                        GetStringX(metaBuffer, metaIndex, DataLenght, ref uTCOM);  // Composer
                        break;
                    case TALB:
                        GetStringX(metaBuffer, metaIndex, DataLenght, ref uIPRD);  // Album
                        break;
                    case TDRC:
                    case TYER:
                        GetStringX(metaBuffer, metaIndex, DataLenght, ref uICRD);  // Recording Time
                        break;
                    case TCON:
                        GetStringX(metaBuffer, metaIndex, DataLenght, ref uIGNR);  // Content
                        break;
                    case TRCK:
                        GetStringX(metaBuffer, metaIndex, DataLenght, ref uIPRT);  // Track
                        break;
                    case 0:
                        metaIndex = metaLenght;
                        break;
                    default:
                        // Unknown or unwanted Meta
                        break;
                }

                metaIndex += DataLenght;
            } while ((metaIndex + 8 <= metaLenght));
            /////////////////////////////////
        }
    }
}
