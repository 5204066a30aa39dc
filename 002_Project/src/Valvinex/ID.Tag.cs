/*
 * Holds the tags and format details of one audio file in static fields, filling them by decoding
 * raw metadata buffers. DecodeChunkList reads a RIFF LIST INFO payload. DecodeChunkID3 checks an
 * ID3 header and hands the buffer to the ID3v1, v2.2, v2.3 or v2.4 decoder. The ID3v2 decoders
 * walk the frames and pass each text frame to GetStringX, which picks a text encoding from the
 * frame's first byte. SetFlacMetaData and SetFileFormat copy values from other sources into the
 * same fields. Decoders overwrite only the fields whose tags they find, so values from an earlier
 * file remain unless ClearTagValues runs first.
 */
using System;
using System.Text;

namespace Valvinex
{
    /// <summary>
    /// Media and Meta
    /// </summary>
    internal static class IDTag
    {
        /// <summary>
        /// Returned by SetFlacMetaData and SetFileFormat, neither of which has a failure path.
        /// </summary>
        const uint STATUS_SUCCESS = 0;



        // MP3
        const uint ID3 = 3359817;			// header: "ID3"
        const uint TAG = 4669780;	        // header: "TAG" older id3v1 header
        /// <summary>
        /// Each decimal value is the byte-reversed form of the hex in its trailing comment. This
        /// matches the frame ID read from the buffer with BitConverter.ToUInt32 on a little-endian
        /// machine, with the first character in the low byte.
        /// </summary>
        const uint TIT2 = 844384596;		//0x54495432;	// TIT2
        const uint TPE1 = 826626132;		//0x54504531;   // TPE1
        const uint TALB = 1112293716;       //0x54414C42;   // TALB
        const uint TCOM = 1297040212;		// TCOM composer
        const uint TDRC = 1129464916;		// TDRC
        const uint TYER = 1380276564;		// TYER
        const uint TCON = 1313817428;		// TCON
        const uint TRCK = 1262703188;		// TRCK
        const uint TDAT = 1413563476;		// TDAT
        const uint TIME = 1162692948;		// TIME
        const uint TSSE = 1163088724;		// TSSE
        const uint APIC = 1128878145;		// a picture (front cover) is embeded: APIC
   


        // WAVE
        const uint INFO = 1330007625;		// INFO block to define a wave meta
        /// <summary>
        /// Compared with the four-byte sub-chunk IDs that DecodeChunkList reads after the leading
        /// INFO ID.
        /// </summary>
        const uint INAM = 1296125513;		// INAM title
        const uint IART = 1414676809;		// IART artist
        const uint IPRD = 1146245193;		// IPRD album
        const uint ICRD = 1146241865;		// ICRD date
        const uint IGNR = 1380861769;		// IGNR genre
        const uint ITRK = 1263686729;		// ITRK track
        const uint ICMP = 1347240777;		// ICMP composer



        // older ID3v1, v2.2 tag identifier for *.mp3
        const uint TP1 = 3231828;		    // 0x545031;   // TP1
        /// <summary>
        /// Three-character IDs occupy only the low 24 bits, so DecodeChunkID3v2_2 masks its
        /// four-byte read with 0xFFFFFF before comparing.
        /// </summary>
        const uint TYE = 4544852;		    // 0x545945;   // TYE
        const uint TT2 = 3298388;		    // 0x545432;   // TT2
        const uint TAL = 4997460;		    // 0x54414C;   // TAL
        const uint TRK = 4936276;			// 0x54524B;    // track number/position in set
        const uint TCM = 5063508;		    // 0x54434D;   // TCM composer
        const uint TCO = 5194580;		    // 0x54434F;    // content type

        // tag value container
        static string uTitle = null;
        /// <summary>
        /// These start as null and become empty strings after ClearTagValues. Title, Artist and the
        /// other getters therefore return null until the first clear or decode.
        /// </summary>
        static string uArtist = null;
        static string uComposer = null;
        static string uAlbum = null;
        static string uDate = null;
        static string uGenre = null;
        static string uTrackNumber = null;

        // the filepath from where we have already gathered the informations above
        static string uLastAudioFile = String.Empty;

        /// <summary>
        /// Format details written only by SetFileFormat and reset by ClearTagValues.
        /// </summary>
        static uint uSamplingFrequency = 0;
        static uint uBitDepth = 0;
        static uint uBitRate = 0;
        static uint uChannels = 0;
        static uint uEncoding = 0;
        static long uTimeDuration = 0;
        static uint uDataOffset = 0;

        /// <summary>
        /// Title and Artist are the only tag values callers can set directly. The other fields
        /// change only through the decoders, SetFlacMetaData, SetFileFormat and ClearTagValues.
        /// </summary>
        public static String Title
        {
            get { return uTitle; }
            set { uTitle = value; }
        }
        public static String Artist
        {
            get { return uArtist; }
            set { uArtist = value; }
        }
        public static String Album
        {
            get { return uAlbum; }
        }
        public static String Composer
        {
            get { return uComposer; }
        }
        public static uint SamplingFrequency
        {
            get { return uSamplingFrequency; }
        }
        public static uint BitDepth
        {
            get { return uBitDepth; }
        }
        public static uint BitRate
        {
            get { return uBitRate; }
        }
        public static uint Channels
        {
            get { return uChannels; }
        }
        public static uint Encoding
        {
            get { return uEncoding; }
        }
        public static long TimeDuration
        {
            get { return uTimeDuration; }
        }
        public static uint DataOffset
        {
            get { return uDataOffset; }
        }

        /// <summary>
        /// Strings are reset to empty rather than null. Channels goes back to 2, not 0, while every
        /// other number returns to zero.
        /// </summary>
        public static void ClearTagValues()
        {
            uTitle = String.Empty;
            uArtist = String.Empty;
            uComposer = String.Empty;
            uAlbum = String.Empty;
            uDate = String.Empty;
            uGenre = String.Empty;
            uTrackNumber = String.Empty;
            uSamplingFrequency = 0;
            uBitDepth = 0;
            uBitRate = 0;
            uChannels = 2;
            uTimeDuration = 0;
            uEncoding = 0;
            uDataOffset = 0;
        }

        /// <summary>
        /// Copies only title, artist, album and composer from Flac. Date, genre and track number
        /// keep whatever they held before.
        /// </summary>
        public static uint SetFlacMetaData()
        {
            uTitle = Flac.Title;
            uArtist = Flac.Artist;
            uAlbum = Flac.Album;
            uComposer = Flac.Composer;
            return STATUS_SUCCESS;
        }

        /// <summary>
        /// Copies the format fields out of AudioInfo and stores the separately passed bit rate.
        /// </summary>
        public static uint SetFileFormat(ref PAUDIO AudioInfo, uint BitRate)
        {
            uSamplingFrequency = AudioInfo.SamplingFrequency;
            uBitDepth = AudioInfo.BitDepth;
            uChannels = AudioInfo.Channels;
            uEncoding = AudioInfo.Encoding;
            uTimeDuration = AudioInfo.TimeDuration;
            uDataOffset = (uint)AudioInfo.DataOffset;
            uBitRate = BitRate;

            return STATUS_SUCCESS;
        }

        /// <summary>
        /// Converts a synch safe value to a plain UInt32 value.
        /// </summary>
        /// <param name="Synchsafe">4 bytes in synch safe mode that need to be converted to a UInt32 value.</param>
        /// <returns>The decoded value.</returns>
        public static uint FromSynchsafe(uint Synchsafe)
        {
            // Example: 0x00000201 holds the synchsafe bytes 00 00 02 01. Step one keeps 0x01. Step
            // two masks 0x100 with 0x3F80 and adds 0x100, so the result is 0x101 = 257 = 2*128 +
            // 1.
            uint t = Synchsafe;
            uint x = 0;
            uint r = 0;

            uint a = 0x7F; // 0111 1111

            // first step     
            x = t & a;
            // Each step shifts the input one more bit right while the mask moves seven bits left.
            // The unused top bit of each byte is dropped and the 7-bit groups close up into a
            // value below 2^28.
            t = t >> 1; 
            a = a << 7; 
            r = x;

            // second step
            x = t & a;
            t = t >> 1; 
            a = a << 7; 
            r |= x;

            // third step
            x = t & a;
            t = t >> 1; 
            a = a << 7; 
            r |= x;

            // fourth step
            x = t & a;
            r |= x;

            return r;
        }

        /// <summary>
        /// Reverses the byte order. 0x11223344 becomes 0x33441122 after the half swap and
        /// 0x44332211 after the byte swap.
        /// </summary>
        public static uint SwapEndianA01(uint value)
        {
            // swap adjacent 16-bit blocks
            value = (value >> 16) | (value << 16);

            // swap adjacent 8-bit blocks
            value = ((value & 0xFF00FF00) >> 8) | ((value & 0x00FF00FF) << 8);

            return value;
        }

        public static uint SwapEndianA02(uint x)
        {
            // Gives the same result as SwapEndianA01 by moving each masked byte straight to its
            // mirrored position. Addition works like OR here because the four masked parts never
            // overlap.
            return (((x & 0x000000ff) << 24) +
            ((x & 0x0000ff00) << 8) +
            ((x & 0x00ff0000) >> 8) +
            ((x & 0xff000000) >> 24));
        }

        /// <summary>
        /// Reads four big-endian bytes starting at StartIndex and keeps the low 7 bits of each,
        /// which suits ID3v2 tag sizes and v2.4 frame sizes. Bytes 00 00 02 01 give 257. The result
        /// is always below 2^28, and StartIndex + 3 must lie inside Value.
        /// </summary>
        public static uint ToBint28(byte[] Value, uint StartIndex)
        {
            uint r;
            uint k = Value[StartIndex];

            k &= 0x7F; // 0111 1111
            r = k;
            r <<= 7;

            k = Value[StartIndex + 1];
            k &= 0x7F; // 0111 1111
            r |= k;
            r <<= 7;

            k = Value[StartIndex + 2];
            k &= 0x7F; // 0111 1111
            r |= k;
            r <<= 7;

            k = Value[StartIndex + 3];
            k &= 0x7F; // 0111 1111
            r |= k;

            return r;
        }

        /// <summary>
        /// Plain big-endian 32-bit read, used for ID3v2.3 frame sizes. Bytes 00 00 01 00 give 256.
        /// </summary>
        private static uint ToBInt32(byte[] Value, uint StartIndex)
        {
            uint r, a;
            a = Value[StartIndex];
            r = a;
            r <<= 8;

            a = Value[StartIndex + 1];
            r |= a;
            r <<= 8;

            a = Value[StartIndex + 2];
            r |= a;
            r <<= 8;

            a = Value[StartIndex + 3];
            r |= a;

            return r;
        }

        /// <summary>
        /// Big-endian 24-bit read for ID3v2.2 frame sizes, so the result never exceeds 0xFFFFFF.
        /// </summary>
        private static uint ToBInt24(byte[] Value, uint StartIndex)
        {
            uint r, a;
            a = Value[StartIndex];
            r = a;
            r <<= 8;

            a = Value[StartIndex + 1];
            r |= a;
            r <<= 8;

            a = Value[StartIndex + 2];
            r |= a;

            return r;
        }

        /// <summary>
        /// Decodes one ID3v2 text frame body that starts at StringIdentifierPosition and spans
        /// StringLenght bytes, then stores the result in StringValue. It returns 1 on every path,
        /// including the empty result for a zero length or a start past the buffer.
        /// </summary>
        static int GetStringX(byte[] MetaBuffer, uint StringIdentifierPosition, uint StringLenght, ref String StringValue)
        {
            if (StringLenght == 0 || StringIdentifierPosition >= MetaBuffer.Length)
            {
                StringValue = String.Empty;
                return 1;
            }
            // Clamps the length to the bytes left in the buffer. With a 100-byte buffer, start 95
            // and length 20, only 5 bytes are decoded.
            if (StringLenght > MetaBuffer.Length - StringIdentifierPosition)
                StringLenght = (uint)(MetaBuffer.Length - StringIdentifierPosition);

            String x = String.Empty;
            int ident = 0;
            int StartOfString = (int)StringIdentifierPosition;
            int SizeOfString = (int)StringLenght;

            int l;

            // The first byte picks the encoding. ident counts the leading encoding and
            // byte-order-mark bytes that are skipped before the text.
            uint ID = MetaBuffer[StringIdentifierPosition];
            switch (ID)
            {

                // UTF-16 with a byte order mark: FF after the encoding byte means little-endian,
                // FE means big-endian, and ident ends at 3. Example: 01 FF FE 41 00 with size 5
                // leaves 2 bytes, giving "A". Any other second byte leaves the result empty.
                case 0x01:
                    ident++;
                    if (SizeOfString < 2)
                        break;
                    if (MetaBuffer[StringIdentifierPosition + 1] == 0xFF)
                    {
                        ident += 2;
                        l = SizeOfString - ident;
                        if (l > 0)
                            x = System.Text.Encoding.Unicode.GetString(MetaBuffer, StartOfString + ident, l);
                    }
                    if (MetaBuffer[StringIdentifierPosition + 1] == 0xFE)
                    {
                        ident += 2;
                        l = SizeOfString - ident;
                        if (l > 0)
                            x = System.Text.Encoding.BigEndianUnicode.GetString(MetaBuffer, StartOfString + ident, l);
                    }

                    break;

                // The frame body starts directly with a byte order mark, with no encoding byte.
                // Only the mark's two bytes are skipped.
                case 0xFF:
                    ident += 2;
                    l = SizeOfString - ident;
                    if (l > 0)
                        x = System.Text.Encoding.Unicode.GetString(MetaBuffer, StartOfString + ident, l);
                    break;

                case 0xFE:
                    ident += 2;
                    l = SizeOfString - ident;
                    if (l > 0)
                        x = System.Text.Encoding.BigEndianUnicode.GetString(MetaBuffer, StartOfString + ident, l);
                    break;

                // Encoding byte 0 is decoded with the runtime's Encoding.Default, so the
                // characters produced depend on the platform.
                case 0x00:
                    ident++;
                    l = SizeOfString - ident;
                    if (l > 0)
                        x = System.Text.Encoding.Default.GetString(MetaBuffer, StartOfString + ident, l);
                    break;

                case 0x03:
                    ident++;
                    l = SizeOfString - ident;
                    if (l > 0)
                        x = System.Text.Encoding.UTF8.GetString(MetaBuffer, StartOfString + ident, l);
                    break;

                // UTF-16 big-endian without a byte order mark, so only the encoding byte is
                // skipped.
                case 0x02:
                    ident++;
                    l = SizeOfString - ident;
                    if (l > 0)
                        x = System.Text.Encoding.BigEndianUnicode.GetString(MetaBuffer, StartOfString + ident, l);
                    break;

                // Any other first byte is taken as the start of the text itself. ident stays 0 and
                // the whole body is decoded.
                default:
                    l = SizeOfString - ident;
                    if (l > 0)
                        x = System.Text.Encoding.Default.GetString(MetaBuffer, StartOfString + ident, l);
                    break;
            }

            // Strips NUL padding and terminators from both ends. A NUL between two values of a
            // multi-value frame is kept.
            StringValue = x.Trim("\0".ToCharArray());
            return 1;
        }


        //----------------------------------------------------------------------------------------
        public static void DecodeChunkList(byte[] MetaBuffer, uint MetaLenght)
        {
            // Caps MetaLenght at the array size, so every later read stays inside MetaBuffer.
            if (MetaLenght > MetaBuffer.Length)
                MetaLenght = (uint)MetaBuffer.Length;

            if (MetaLenght < 4)
                return;
 
            String x;
            // The payload must begin with the INFO ID, otherwise nothing is changed.
            uint ID = System.BitConverter.ToUInt32(MetaBuffer, 0);

            if (ID != INFO)
                return;


            int l;
            int i = 4;
            // Each sub-chunk is a 4-byte ID, a 4-byte length in machine byte order, then the data.
            // The loop needs more than 8 bytes left to read a header.
            while (MetaLenght > i + 8)
            {
                ID = System.BitConverter.ToUInt32(MetaBuffer, i);
                i += 4;

                l = System.BitConverter.ToInt32(MetaBuffer, i);
                i += 4;

                // Stops at a negative length or one that runs past the buffer, so a damaged chunk
                // ends the walk instead of throwing.
                if (l < 0 || l > MetaLenght - i)
                    break;

                // Example: INAM with length 5 at i = 4 puts the data at 12..16, moves i to 17, and
                // the odd-length rule below moves it on to 18.
                x = System.Text.Encoding.Default.GetString(MetaBuffer, i, l);
                x = x.Trim("\0".ToCharArray());
                i += l;


                // IDs without a case are skipped by their length and leave the fields unchanged.
                switch (ID)
                {
                    case IART:
                        uArtist = x;
                        break;

                    case INAM:
                        uTitle = x;
                        break;

                    case IPRD:
                        uAlbum = x;
                        break;

                    case ICMP:
                        uComposer = x;
                        break;

                    case ICRD:
                        uDate = x;
                        break;

                    case ITRK:
                        uTrackNumber = x;
                        break;

                    case IGNR:
                        uGenre = x;
                        break;
                }

                // RIFF pads chunks of odd length to an even size, so one extra byte is skipped.
                if ((l & 0x1) != 0)
                    i++;
            }
        }
        //----------------------------------------------------------------------------------------


        //----------------------------------------------------------------------------------------
        public static void DecodeChunkID3(byte[] MetaBuffer, uint MetaLenght)
        {
            if (MetaLenght > MetaBuffer.Length)
                MetaLenght = (uint)MetaBuffer.Length;

            if (MetaLenght < 10)
                return;

            // Masking keeps the first three bytes of the buffer, which are compared with the ID3
            // and TAG constants.
            uint ID = System.BitConverter.ToUInt32(MetaBuffer, 0);
            ID &= 0xFFFFFF;

            int IDVersion = 0;
            int IDRevision = 0;

            if (ID == ID3)
            {
                IDVersion = 2;
                // For an ID3v2 header, byte 3 holds the major version, which selects the decoder
                // below.
                IDRevision = MetaBuffer[3];

                uint IDFlag = MetaBuffer[4];
                uint IDSize = MetaBuffer[5];
            }
            if (ID == TAG)
            {
                IDVersion = 1;
                IDRevision = 1;
            }

            if (IDVersion == 0)
                return;

            // Revisions other than 1 to 4 fall through and leave the fields unchanged.
            switch (IDRevision)
            {
                case 4:
                    DecodeChunkID3v2_4(MetaBuffer, MetaLenght);
                    break;
                case 3:
                    DecodeChunkID3v2_3(MetaBuffer, MetaLenght);
                    break;
                case 2:
                    DecodeChunkID3v2_2(MetaBuffer, MetaLenght);
                    break;
                case 1:
                    DecodeChunkID3v1(MetaBuffer, MetaLenght);
                    break;
            }
        }


        //----------------------------------------------------------------------------------------
        private static void DecodeChunkID3v1(byte[] MetaBuffer, uint MetaLenght)
        {
            // An ID3v1 tag is a fixed 128-byte record, and any other length is ignored.
            if (MetaLenght != 128)
                return;

            String ID;
            String Comment;
            int x = 0;
            ID = System.Text.Encoding.Default.GetString(MetaBuffer, x, 3);
            x += 3;

            if (ID != "TAG")
                return;

            // Fixed fields: title at 3, artist at 33, album at 63 (30 bytes each), year at 93 (4
            // bytes), comment from 97.
            uTitle = System.Text.Encoding.Default.GetString(MetaBuffer, x, 3 + 27);
            uTitle = uTitle.Trim("\0".ToCharArray());
            x += 3 + 27;

            uArtist = System.Text.Encoding.Default.GetString(MetaBuffer, x, 3 + 27);
            uArtist = uArtist.Trim("\0".ToCharArray());
            x += 3 + 27;

            uAlbum = System.Text.Encoding.Default.GetString(MetaBuffer, x, 3 + 27);
            uAlbum = uAlbum.Trim("\0".ToCharArray());
            x += 3 + 27;

            uDate = System.Text.Encoding.Default.GetString(MetaBuffer, x, 4);
            uDate = uDate.Trim("\0".ToCharArray());
            x += 4;

            byte Ver;
            byte Rev;
            Ver = MetaBuffer[125];
            Rev = MetaBuffer[126];

            // Byte 125 zero and byte 126 non-zero marks the ID3v1.1 layout, where the comment
            // shrinks to 28 bytes to make room for a track number.
            if (Rev != 0 && Ver == 0)
            {
                Comment = System.Text.Encoding.Default.GetString(MetaBuffer, x, 3 + 25);
                Comment = Comment.Trim("\0".ToCharArray());
            }
            else
            {
                Comment = System.Text.Encoding.Default.GetString(MetaBuffer, x, 3 + 27);
                Comment = Comment.Trim("\0".ToCharArray());
            }


            // Byte 127 is the ID3v1 genre index.
            byte g = MetaBuffer[127];
        }

        //----------------------------------------------------------------------------------------
        private static void DecodeChunkID3v2_2(byte[] MetaBuffer, uint MetaLenght)
        {
            uint FrameIdentifier = 0;
            uint FrameSize = 0;


            // Frames follow the 10-byte header. Offsets 6..9 hold the tag size, but the walk is
            // bounded by MetaLenght.
            uint x = 6;
            uint SizeOfTag = ToBint28(MetaBuffer, x);
            x += 4;

            if (x + 6 > MetaLenght)
                return;

            do
            {
                // ToUInt32 reads four bytes here, which the x + 6 <= MetaLenght loop condition
                // keeps inside the buffer.
                FrameIdentifier = System.BitConverter.ToUInt32(MetaBuffer, (int)x);
                FrameIdentifier &= 0xFFFFFF;
                x += 3;

                FrameSize = ToBInt24(MetaBuffer, x);
                x += 3;

                // Clamps a frame that claims more bytes than remain, so the final advance never
                // passes MetaLenght.
                if (FrameSize > MetaLenght - x)
                    FrameSize = MetaLenght - x;

                switch (FrameIdentifier)
                {
                    case TT2:
                        GetStringX(MetaBuffer, x, FrameSize, ref uTitle);
                        break;

                    case TP1:
                        GetStringX(MetaBuffer, x, FrameSize, ref uArtist);
                        break;

                    case TCM:
                        GetStringX(MetaBuffer, x, FrameSize, ref uComposer);
                        break;

                    case TAL:
                        GetStringX(MetaBuffer, x, FrameSize, ref uAlbum);
                        break;

                    case TYE:
                        GetStringX(MetaBuffer, x, FrameSize, ref uDate);
                        break;

                    case TCO:
                        GetStringX(MetaBuffer, x, FrameSize, ref uGenre);
                        break;

                    case TRK:
                        GetStringX(MetaBuffer, x, FrameSize, ref uTrackNumber);
                        break;

                    // A zero ID marks padding. Setting x to MetaLenght makes the loop condition
                    // fail after the advance.
                    case 0:     // padding
                        x = MetaLenght;
                        break;
                }
                // Each pass moves at least 6 header bytes forward, so a zero-size frame cannot
                // stall the loop.
                x += FrameSize;
            } while (x + 6 <= MetaLenght);
        }


        //----------------------------------------------------------------------------------------
        private static void DecodeChunkID3v2_3(byte[] MetaBuffer, uint MetaLenght)
        {
            uint FrameIdentifier;
            uint FrameSize;


            // Frame headers here are 10 bytes: a 4-byte ID, a plain big-endian 4-byte size and 2
            // flag bytes.
            uint x = 6;   // start of header
            uint SizeOfTag = ToBint28(MetaBuffer, x);
            x += 4;

            if (x + 10 > MetaLenght)
                return;

            do
            {
                FrameIdentifier = System.BitConverter.ToUInt32(MetaBuffer, (int)x);
                x += 4;

                FrameSize = ToBInt32(MetaBuffer, x);
                x += 4;

                x += 2;   // FrameFlag ignored

                // Compared as MetaLenght - x rather than x + FrameSize, because a full 32-bit size
                // could wrap the sum. The loop condition keeps x no larger than MetaLenght here.
                if (FrameSize > MetaLenght - x)
                    FrameSize = MetaLenght - x;
                switch (FrameIdentifier)
                {
                    case TIT2:
                        GetStringX(MetaBuffer, x, FrameSize, ref uTitle);
                        break;

                    case TPE1:
                        GetStringX(MetaBuffer, x, FrameSize, ref uArtist);
                        break;

                    case TCOM:
                        GetStringX(MetaBuffer, x, FrameSize, ref uComposer);
                        break;

                    case TALB:
                        GetStringX(MetaBuffer, x, FrameSize, ref uAlbum);
                        break;

                    // Both date frames write uDate, so whichever comes later in the tag wins.
                    case TDRC:
                    case TYER:
                        GetStringX(MetaBuffer, x, FrameSize, ref uDate);
                        break;

                    case TCON:
                        GetStringX(MetaBuffer, x, FrameSize, ref uGenre);
                        break;

                    case TRCK:
                        GetStringX(MetaBuffer, x, FrameSize, ref uTrackNumber);
                        break;

                    // A zero ID means padding, and jumping to MetaLenght ends the walk.
                    case 0:     // padding
                        x = MetaLenght;
                        break;
                }
                x += FrameSize;
            } while (x + 10 <= MetaLenght);
        }

        //----------------------------------------------------------------------------------------
        private static void DecodeChunkID3v2_4(byte[] MetaBuffer, uint MetaLenght)
        {
            uint FrameIdentifier = 0;
            uint FrameSize = 0;

            // Byte 5 of the main header holds the flags. Bit 0x40 signals an extended header.
            uint i = 5;
            int Flags = MetaBuffer[i];
            ++i;

            // This reads 4 bytes at i as the tag size. i is 6, which is where the tag size sits
            // in the main header. The extended header, if any, starts at offset 10.
            uint sizetag = ToBint28(MetaBuffer, i);
            i += 4;

            // extended header?
            if ((Flags & 0x40) != 0)
            {
                // Six bytes must be readable here: the 4 size bytes plus the two single bytes read
                // below.
                if (i + 6 > MetaLenght)
                    return;

                uint SizeExtHeader = ToBint28(MetaBuffer, i);
                i += 4;

                // only one byte
                uint SizeExtHeaderFlags = MetaBuffer[i];
                ++i;

                uint SizeExtHeaderPadding = MetaBuffer[i];
                ++i;

                // SizeExtHeader comes from the 4 bytes read above and counts the whole extended
                // header, its size bytes included, so frames start that far past offset 10.
                i = 10 + SizeExtHeader;

                if (i + 4 > MetaLenght)
                {
                    i = 0x06;
                    return;
                }
            }

            if (i + 10 > MetaLenght)
                return;
            do
            {
                FrameIdentifier = System.BitConverter.ToUInt32(MetaBuffer, (int)i);
                i += 4;

                // ID3v2.4 frame sizes are synchsafe, unlike v2.3. The value stays below 2^28, so i
                // + FrameSize below cannot wrap.
                FrameSize = ToBint28(MetaBuffer, i);
                i += 4;

                i += 2;     // FrameFlag Ignored

                // Trims an oversized frame to the bytes left after its header.
                if (i + FrameSize > MetaLenght)
                    FrameSize = MetaLenght - i;

                switch (FrameIdentifier)
                {
                    case TIT2:
                        GetStringX(MetaBuffer, i, FrameSize, ref uTitle);
                        break;

                    case TPE1:
                        GetStringX(MetaBuffer, i, FrameSize, ref uArtist);
                        break;

                    case TCOM:
                        GetStringX(MetaBuffer, i, FrameSize, ref uComposer);
                        break;

                    case TALB:
                        GetStringX(MetaBuffer, i, FrameSize, ref uAlbum);
                        break;

                    case TDRC:
                    case TYER:
                        GetStringX(MetaBuffer, i, FrameSize, ref uDate);
                        break;

                    case TCON:
                        GetStringX(MetaBuffer, i, FrameSize, ref uGenre);
                        break;

                    case TRCK:
                        GetStringX(MetaBuffer, i, FrameSize, ref uTrackNumber);
                        break;

                    // A zero ID marks padding. Jumping to MetaLenght stops the frame walk.
                    case 0:     // padding
                        i = MetaLenght;
                        break;
                }
                i += FrameSize;
            } while (i + 10 <= MetaLenght);
        }
    }
}
