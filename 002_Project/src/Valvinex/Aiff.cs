using System;
using System.Text;
using System.Runtime.InteropServices;

namespace Valvinex
{
    internal static partial class Aiff
    {
        // NTSTATUS function return values
        private const uint STATUS_SUCCESS        = 0x00000000;
        private const uint STATUS_UNSUCCESSFUL   = 0xC0000001;
        private const uint STATUS_NAME_TOO_LONG  = 0xC0000106;

        private static readonly IntPtr NULL = new IntPtr( 0 );
        private const uint MAXSIZE = 65532; // could be (2^31)-1 : theoricaly 2Gb. Adjust to available disk space.

        // AIFF headers
        private const uint FORM = 0x4d524f46;  // = "FORM"
        private const uint AIFF = 0x46464941;  // = "AIFF"
        private const uint AIFC = 0x43464941;  // = "AIFC"
        private const uint COMM = 0x4d4d4f43;  // = "COMM"
        private const uint SSND = 0x444E5353;  // = "SSND"
        private const uint FVER = 0x52455646;  // = "FVER"
        private const uint COMT = 0x544D4F43;  // = "COMT"
        private const uint NAME = 0x454D414E;  // = "NAME"
        private const uint AUTH = 0x48545541;  // = "AUTH"
        private const uint ANNO = 0x4F4E4E41;  // = "ANNO"
        private const uint CPRT = 0x20296328;  // = "(c) "
        private const uint ID3H = 0x20334449;  // = "ID3 "
        private const uint ID3L = 0x20336469;  // = "id3 "
        private const uint LIST = 0x5453494c;  // = "LIST"
        private const uint APPL = 0x4C505041;  // = "APPL"

        private const uint SOWT = 0x74776F73;  // = "sowt"
        private const uint NONE = 0x454E4F4E;  // = "NONE"
        private const uint FL32 = 0x32334C46;  // = "FL32"
        private const uint FL64 = 0x34364C46;  // = "FL64"

        // NtOpenFile
        private const uint FILE_READ_DATA        = 0x00000001;     // file & pipe
        private const uint FILE_WRITE_DATA       = 0x00000002;     // file & pipe
        private const uint FILE_READ_ATTRIBUTES  = 0x00000080;     // all
        private const uint READ_CONTROL          = 0x00020000;     // all
        private const uint SYNCHRONIZE           = 0x00100000;     // all

        private const int FILE_SHARE_READ        = 0x00000001;
        private const int FILE_SHARE_WRITE       = 0x00000002;
        private const int CREATE_ALWAYS          = 2;
        private const int OPEN_EXISTING          = 3;

        private const int FILE_BEGIN             = 0;
        private const int FILE_CURRENT           = 1;
        private const int FILE_END               = 2;


        // NtOpenFile OpenOptions
        private const uint FILE_SYNCHRONOUS_IO_NONALERT  = 0x00000020;
        private const uint FILE_NON_DIRECTORY_FILE       = 0x00000040;
        private const uint FILE_RANDOM_ACCESS            = 0x00000800;

        private static int uLastError = 0;

        private static string uLastErrorDescription = null;

        // GetFileFormat() results
        private static uint uSamplingFrequency;
        private static uint uBitDepth;
        private static uint uChannels;
        private static uint uEncoding;
        private static uint uStreamSize;

        // Chunk positions and lengths
        // COMM
        private static Int64 uCOMMposition;  // is set to the beginning of 'COMM' structure
        private static uint uCOMMlength;
        // SSND
        private static Int64 uSSNDposition;  // is set to the first byte of 'DATA' section
        private static Int64 uSSNDlength;
        private static Int64 uDATAposition; // DATA beginning position; seek destination (in point)

        // ID3
        private static Int64 uID3position;
        private static uint uID3length;

        // NAME
        private static Int64 uNAMEposition;
        private static uint uNAMElength;

        // AUTH
        private static Int64 uAUTHposition;
        private static uint uAUTHlength;

        // LIST to read in Logic's libraries and APPL blocks
        private static Int64 uLISTposition;
        private static uint uLISTlength;

        private enum SF
        {
            NONE = 0,
            CHECK_ALIGNMENT = 1,
            SEEK_TO_NEXTCHUNK = 3
        };

        //------------------------------------------------------------------------------------------------------------
        // NtOpenFile() functions

        [DllImport("ntdll.dll", CharSet = CharSet.Unicode)]
        private static extern void RtlInitUnicodeString(out UNICODE_STRING DestinationString, string SourceString);

        [DllImport("ntdll.dll", SetLastError = false)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        unsafe private static extern uint NtOpenFile
        (
            out IntPtr FileHandle,
            uint DesiredAccess,
            OBJECT_ATTRIBUTES* ObjectAttributes,
            IO_STATUS_BLOCK* IoStatusBlock,
            uint ShareAccess,
            uint OpenOptions
        );

        [DllImport("ntdll.dll", SetLastError = false)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        unsafe private static extern uint NtReadFile
        (
              IntPtr FileHandle,
              IntPtr Event,
              IntPtr ApcRoutine,
              IntPtr ApcContext,
              IO_STATUS_BLOCK* IoStatusBlock,
              void* Buffer,
              uint Length,
              ref Int64 ByteOffset,
              IntPtr Key
        );

        unsafe private static void InitializeObjectAttributes
        (
            out OBJECT_ATTRIBUTES InitializedAttributes,
            ref UNICODE_STRING ObjectName, // *pointer
            uint Attributes,
            IntPtr RootDirectory,
            IntPtr SecurityDescriptor
        )
        {
            fixed (UNICODE_STRING* pObjectName = &ObjectName)
            {
                // Length must hold the size of the structure for the native API to accept it.
                InitializedAttributes.Length = (uint)sizeof(OBJECT_ATTRIBUTES);
                InitializedAttributes.RootDirectory = RootDirectory;
                InitializedAttributes.Attributes = Attributes;
                // This points into the caller's UNICODE_STRING and is only valid while that stays
                // at the same address.
                InitializedAttributes.ObjectName = (IntPtr)pObjectName;
                InitializedAttributes.SecurityDescriptor = SecurityDescriptor;
                InitializedAttributes.SecurityQualityOfService = NULL;
            }
        }

        // NtOpenFile() : managed parameter overload
        [DllImport("ntdll.dll", SetLastError = false)]
        unsafe private static extern uint NtOpenFile
        (
            out IntPtr FileHandle,
            uint DesiredAccess,
            ref OBJECT_ATTRIBUTES ObjectAttributes,
            out IO_STATUS_BLOCK IoStatusBlock,
            uint ShareAccess,
            uint OpenOptions
        );

        [DllImport("ntdll.dll", SetLastError = false)]
        unsafe private static extern uint NtClose( IntPtr Handle );

        // Win32 file API (expected to be faster)
        [DllImport( "kernel32.dll", SetLastError=true, CharSet=CharSet.Unicode )]
        private static extern IntPtr CreateFile
        (
            string lpFileName,
            int  dwDesiredAccess,
            int  dwShareMode,
            int	lpSecurityAttributes,
            int	dwCreationDisposition,
            int	dwFlagsAndAttributes,
            int	hTemplateFile
        );

        [DllImport( "kernel32.dll", SetLastError=true )]
        private static extern int ReadFile
        ( 
            IntPtr hFile,
            byte[] lpBuffer,
            uint   nNumberOfBytesToRead,
            out uint   lpNumberOfBytesRead,
            int   lpOverlapped
        );

        // overloaded ReadFile()
        [DllImport( "kernel32.dll", SetLastError=true )]
        private static extern  int ReadFile
        ( 
            IntPtr hFile,
            uint[] lpBuffer,
            uint   nNumberOfBytesToRead,
            out uint   lpNumberOfBytesRead,
            int   lpOverlapped
        );

        // At the time, SetFilePointer() is for 32b filesize (2Gb)
        [DllImport( "kernel32.dll", SetLastError=true )]
        private static extern int SetFilePointerEx(IntPtr hFile, Int64 liDistanceToMove, int nullPointer, int dwMoveMethod);

        [DllImport( "kernel32.dll", SetLastError=true )]
        private static extern int SetFilePointerEx
        (
            IntPtr hFile,
            Int64 liDistanceToMove,
            ref Int64 lpNewFilePointer,
            int dwMoveMethod
        );

        [DllImport( "kernel32.dll", SetLastError=true )]
        private static extern int CloseHandle(IntPtr hObject);

        [DllImport( "kernel32.dll", SetLastError=true, CharSet=CharSet.Unicode )]
        private static extern int GetDiskFreeSpace
        (
            string lpRootPathName,
            uint    zero1,
            ref uint   lpBytesPerSector,
            uint    zero2,
            uint    zero3
        );

        [DllImport( "kernel32.dll", SetLastError=true )]
        private static extern int GetFileSizeEx( IntPtr hFile, out Int64 lpFileSize );

        [DllImport( "kernel32.dll" )]
        private static extern uint GetTickCount();

        [DllImport( "ntdll.dll" )]
        private static extern uint NtReadFile
        (
            IntPtr FileHandle,
            IntPtr Event,
            IntPtr ApcRoutine,
            IntPtr ApcContext,
            out IO_STATUS_BLOCK IoStatusBlock,
            byte[] Buffer,
            uint Length,
            IntPtr ByteOffset,
            IntPtr Key
        );

        //------------------------------------------------------------------------------------------------------------
        // Public properties
        // GetFileFormat() results

        public static uint SamplingFrequency
        {
            get { return uSamplingFrequency; }
        }
        public static uint BitDepth
        {
            get { return uBitDepth; }
        }
        public static uint Channels
        {
            get { return uChannels; }
        }
        public static uint Encoding
        {
            get { return uEncoding; }
        }
        public static uint StreamSize // original size of the stream: not including metaData (all tagged blocks) or any junk block at end.
        {
            get { return uStreamSize; }
        }
        public static Int64 DataOffset
        {
            get { return uDATAposition; } // DATA beginning position; seek destination (in point)
        }
        public static Int64 TimeDuration // in 1E-7 seconds (100 ns units)
        {
            get
            {
                // Any of these at zero means the header was not parsed, and returns 0 instead of
                // dividing by zero.
                if (uStreamSize == 0 || uChannels == 0 || uSamplingFrequency == 0)
                {
                    return 0;
                }
                else
                {
                    Int64 uTimeDuration;

                    // Bytes per frame is bit depth divided by 8, rounded up, times channels. With a
                    // bit depth of 0 this is 0 and the next division throws.
                    uTimeDuration  = (Int64)uBitDepth + 7;
                    uTimeDuration >>= 3;
                    uTimeDuration *= (Int64)uChannels;
                    // Whole frames in the stream; a trailing partial frame is dropped.
                    uTimeDuration  = (Int64)uStreamSize/uTimeDuration; // number of calculable samples

                    // 100 ns units per frame. Example: 44100 Hz, 16 bit, stereo, 176400 bytes
                    // gives 44100 frames, so 10,000,000 units, one second. A float keeps about 7
                    // digits, so long files lose precision.
                    float floatDuration = 1E7f/ (float)uSamplingFrequency;
                    floatDuration *= (float)uTimeDuration;
                    uTimeDuration = (Int64)floatDuration;

                    return uTimeDuration;
                }

            }
        }

        //------------------------------------------------------------------------------------------------------------
        // ClearTagValues()

        private static void ClearTagValues()
        {
            uSamplingFrequency = 0;
            uBitDepth = 0;
            uChannels = 0;
            uEncoding = 0;
            uStreamSize = 0;

            uCOMMposition = 0;
            uCOMMlength = 0;
            uSSNDposition = 0;
            uSSNDlength = 0;        
            uDATAposition = 0;

            uID3position = 0;
            uID3length = 0;

            uNAMEposition = 0;
            uNAMElength = 0;

            uAUTHposition = 0;
            uAUTHlength = 0;

            uLISTposition = 0;
            uLISTlength = 0;
        }

        //------------------------------------------------------------------------------------------------------------
        //  GetFileFormat() and subprocedures
        // Input parameters: MetaFile, MetaData
        // output : 0 if success, else an error status
        //
        //--------------------------------------

        public static uint GetFileFormat( string MetaFile, bool MetaData )
        {
            // Results are static and shared, so they are cleared first to keep values from the
            // last file out of a failed parse.
            ClearTagValues();
 
            uint ntstatus;
            IntPtr hfile = NULL;

            ntstatus = GetChunksPosition(MetaFile, out hfile);
            if( ntstatus != 0 )
                return ntstatus;

            // Read 'COMM' section
            ntstatus = ReadCommSection(hfile, uCOMMlength, ref uCOMMposition );
            if( ntstatus != 0 )
            {
                NtClose( hfile );
                return ntstatus;
            }

            // Read 'SSND' section
            ntstatus = ReadSsndSection(hfile, uSSNDlength, ref uSSNDposition );
            if( ntstatus != 0 )
            {
                NtClose( hfile );
                return ntstatus;
            }

            if( MetaData )
            {
                // Read auth Id
                string s;
                if( uAUTHlength != 0 )
                {  
                    ReadChunkSTRING(hfile,uAUTHlength, ref uAUTHposition, out s); // input parms are (file handle, [uint] length, position, [string] out result )
                    IDTag.Artist = s;
                }
                
                if( uNAMElength != 0)
                {
                    ReadChunkSTRING(hfile, uNAMElength, ref uNAMEposition, out s);
                    IDTag.Title = s;
                }
            }

            // Read 'ID3' section
            if( MetaData )
            {
                if( uID3length != 0 )
                {
                    ReadChunkID3(hfile, uID3length, ref uID3position );
                }
                else if( uLISTlength != 0 )
                {
                    ReadChunkList(hfile, uLISTlength, ref uLISTposition );
                }
            }
            // Metadata read failures are ignored; only format errors are returned as a status.
            NtClose( hfile );
            return 0;
        }

        //------------------------------------------------------------------------------------------------------------
        // GetFileFormatA05() : Use native/Win32 API for file access, sequential chunk parsing
        //--------------------------------------

		public static uint GetFileFormatA05(string metaFile, bool metaData)
		{
			ClearTagValues();

			uint ntstatus = 0;

			// NtOpenFile
			// OBJECT_ATTRIBUTES structure
			UNICODE_STRING ntFileName;
			RtlInitUnicodeString(out ntFileName, metaFile);

			OBJECT_ATTRIBUTES objAttributes;
			InitializeObjectAttributes(out objAttributes, ref ntFileName, 0, NULL, NULL);

			uint desiredAccess = FILE_READ_DATA | SYNCHRONIZE;
			uint openOptions   = FILE_SYNCHRONOUS_IO_NONALERT | FILE_NON_DIRECTORY_FILE |FILE_RANDOM_ACCESS;

			IO_STATUS_BLOCK ioStatus;
			IntPtr hfile = NULL;

			// The path is passed as given with no root directory, so it must be a full native path
			// for NtOpenFile to find it.
			ntstatus = NtOpenFile(out hfile, desiredAccess, ref objAttributes, out ioStatus, FILE_SHARE_READ, openOptions);

			//  Read Any AIFF Chunk
			if (ntstatus == 0)
			{
				// Test file format and return unsupported format
				uint bytesRead;
				uint[] ckHeader = new uint [3];

				// The 12-byte FORM header is read as three uints in file byte order, so the
				// constants above hold the four characters reversed, to compare on a little-endian
				// machine.
				ReadFile(hfile, ckHeader, 12, out bytesRead, 0);

				uint fileName = ckHeader[0];

				if(fileName != Aiff.FORM)
				{
					ntstatus = 0xC0000024; // STATUS_OBJECT_TYPE_MISMATCH
				}
				else
				{
					// The FORM size is read but never used; parsing runs until a chunk header read
					// comes up short.
					uint padSize  = ckHeader[1];
					fileName = ckHeader[2];

					switch(fileName)
					{
					case AIFF:
						uEncoding = 22; // PCM
						break;
					case AIFC:
						uEncoding = 23; // AIFC
						break;
					case COMM:
						uEncoding = 22; // PCM
						// A file starting FORM then COMM is treated as plain PCM; step back 4
						// bytes so the loop reads COMM as a chunk header.
						SetFilePointerEx(hfile, -4, 0, FILE_CURRENT);
						break;
					default:
						uEncoding = 0; // unsupported
						break;
					}

					if (uEncoding == 0)
					{
						ntstatus = 0xC0000024; // STATUS_OBJECT_TYPE_MISMATCH
					}
					else
					{
						// clear the form type
						ckHeader[2] = 0;

						// prepare the next stream read, requesting 8b = (marker)+(size)
						string metaData__ = string.Empty;
						SF next = SF.NONE;

						while (true)
						{
							// Each chunk starts with an 8-byte header: the identifier, then a
							// big-endian size that does not include the header or the pad byte.
							ReadFile(hfile,ckHeader,8,out bytesRead,0);//streaming chunk header: sectionName = ckHeader[0] ,padSize = ckHeader[1] sectionName length

							// Fewer than 8 bytes means end of file, or a trailing fragment too
							// short to be a chunk; both end the loop.
							if(bytesRead != 8)// end of file : not enought bytes in [ckHeader[2]] are to parse
							{
								break; 
							}
							else // is a valid update Endian()
							{
								fileName = ckHeader[0];
								padSize = ckHeader[1];
								// Chunk sizes are stored most significant byte first and must be
								// swapped before use as lengths or offsets.
								padSize = Aiff.Endian( padSize );	// Sections are sent as MSB:first 

								switch( fileName )
								{
									case COMM:
										// COMM and SSND read or skip their own body, and next
										// stays NONE, so no further seek is made for them here.
										ReadCommSection( hfile, padSize );
										break;
									case SSND:
										ReadSsndSection( hfile, padSize );
										break;
									case NAME:
										// NAME, AUTH and ID3 are skipped when metadata is not
										// wanted; when read, the body is already consumed and only
										// the pad byte is left.
										next = SF.SEEK_TO_NEXTCHUNK;
										 if( metaData ) 
										 {
											ReadString(hfile,padSize,ref metaData__);
											IDTag.Title = metaData__;
											next = SF.CHECK_ALIGNMENT;
										 }
										 break;
									case AUTH:
										 next = SF.SEEK_TO_NEXTCHUNK;
										 if( metaData ) 
										 {
											ReadString(hfile,padSize,ref metaData__); 
											IDTag.Artist = metaData__;
											next = SF.CHECK_ALIGNMENT;
										 }
										 break;
									case ID3H:
			 		 					 next = SF.SEEK_TO_NEXTCHUNK;
										 if( metaData == false )
										 {
											break;
										 }
										 ReadChunkID3(hfile, padSize);
										 next = SF.CHECK_ALIGNMENT;
										 break;
									default:
										  next = SF.SEEK_TO_NEXTCHUNK;
										  break;
								} //switch( fileName ) : unknown sections are skipped 

								if(next!=SF.NONE)
								{
									if(next == SF.SEEK_TO_NEXTCHUNK)
									{
										// Odd-sized chunks carry one pad byte that is not counted
										// in the size, so the skip is one byte more.
										if( (padSize & 1) != 0 ) // chunk sizes are described as MSB:first
										{
											padSize++;
										}
										SetFilePointerEx(hfile, padSize, 0, FILE_CURRENT);
										next = SF.NONE;
									}
									else // CheckAlignment
									{
										// The body has been read; skip the pad byte after an
										// odd-sized chunk so the next header read lines up.
										if( (padSize & 1) != 0 ) // next chunk align. Chunks are aligned on 16b boundary
										{
											SetFilePointerEx(hfile, 1, 0, FILE_CURRENT);
										}
										next = SF.NONE;
									}
								}
							}														
						} // while(1)
					} // unsupported encoding
				} // Test RIFF/AIFF/AIFC
				NtClose( hfile );
			} // ntstatus == 0 : file opened

			return ntstatus;
		}

        // ReadSsndSection() : (Win32 API)

        private static int ReadSsndSection(IntPtr FileHandle, uint CkSize)
        {
            uint[] TableBuffer = new uint[2];
            uint BytesRead;

            ReadFile(FileHandle, TableBuffer, 8, out BytesRead, 0);

            if( BytesRead != 8 )
            {
                // Returns 0 on a short read, with uStreamSize left at 0.
                return 0; // could be files having no 'DATA' section
            }

            uint PadSize = TableBuffer[0];      // Chunk offset = junk size
            PadSize = Endian(PadSize);
            Int64 position = 0;
            SetFilePointerEx(FileHandle, 0, ref position, FILE_CURRENT);
            uDATAposition = position + PadSize;
            uint Value = TableBuffer[1];		// Block size: *align byte
            Value = Endian(Value);
            // The 8 bytes just read, offset and block size, count in the chunk size, so CkSize is
            // what remains.
            CkSize -= 8;

            // A block size of 0 means the stream is the whole rest of the chunk less the offset.
            // Example: CkSize 1000 after the header, offset 0, stream 1000 bytes.
            if( Value == 0 ) // Container file type has only one chunk : sound data
            {
                Value = CkSize - PadSize; // StreamSize = blocksize - junksize
            }

            uStreamSize = Value;

            if( (CkSize & 1)!=0 )
            {
                CkSize++;
            }

            // Skip the sample data and any pad byte so the file pointer ends at the next chunk
            // header.
            SetFilePointerEx(FileHandle, CkSize, 0, FILE_CURRENT); // 'DATA section' can be the EOF

            return 1;
        }

        // ReadFverSection() 
        // Win32 API :
        // Files are coded MSB:first though.
        private static int ReadFverSection(IntPtr hfile, uint blocSize)
        {
            // FVER holds a 4-byte timestamp; shorter or oversized chunks are skipped.
            if( blocSize < 4 || !ChunkFitsInFile(hfile, blocSize) )
            {
                SetFilePointerEx(hfile, blocSize, 0, FILE_CURRENT);
                return 0;
            }

            int arraySize = (int)blocSize;
            byte[] arrayBuffer = new byte[arraySize];
            uint nbOctetsRead;

            ReadFile(hfile, arrayBuffer, blocSize, out nbOctetsRead, 0);

            if( nbOctetsRead != blocSize )
            {
                return 0;
            }
            uint time_stamp = (uint)arrayBuffer[0];
            time_stamp <<= 8;
            time_stamp |=  (uint)arrayBuffer[1];
            time_stamp <<= 8;
            time_stamp |=  (uint)arrayBuffer[2];
            time_stamp <<= 8;
            time_stamp |=  (uint)arrayBuffer[3];
            return 1;
        }

        // ReadCommSection() : (Win32 API)
        // 
        // Files are coded MSB:first though. We use them as is; no change to little endian
        //
        private static int ReadCommSection(IntPtr hfile, uint blocSize)
        {
            // extracts uSamplingFrequency,uBitDepth,uChannels
            if( blocSize < 18 || !ChunkFitsInFile(hfile, blocSize) )
            {
                SetFilePointerEx(hfile, blocSize, 0, FILE_CURRENT);
                return 0;
            }

            int arraySize = (int)blocSize;
            byte[] arrayBuffer = new byte[arraySize];

            uint nbOctetsRead;
            ReadFile(hfile,arrayBuffer, blocSize, out nbOctetsRead,0);

            if( nbOctetsRead != blocSize )
            {
                return 0;
            }

            // Channels, frames and bit depth are 16 or 32-bit big-endian values; only the low byte
            // is used for channels and bit depth.
            uChannels = arrayBuffer[1];

            uint frameNumber = (uint)arrayBuffer[2];
            frameNumber <<= 8;
            frameNumber |=  (uint)arrayBuffer[3];
            frameNumber <<= 8;
            frameNumber |=  (uint)arrayBuffer[4];
            frameNumber <<= 8;
            frameNumber |=  (uint)arrayBuffer[5]; // 32b integer / files are coded MSW:first though.

            uBitDepth = arrayBuffer[7];		// 16/8/24/32b PCM/floating point
            // 80-bit sampling rate : 64bit mantissa + 16b (exponent+signe).
            byte[] extended = new byte[10];
            // The 80-bit extended sample rate starts at offset 8 of the COMM body.
            Array.Copy(arrayBuffer, 8, extended, 0 ,10); // arrayBuffer ; &arrayBuffer[8]
            uSamplingFrequency = ExtendedToUint(extended); // mantissa has to be set to 32 b unsigned int

            // A plain AIFF COMM is 18 bytes; only AIFC adds a compression type at offset 18.
            if( blocSize < 22 )
            {
                return 1; // PCM files
            }

            // When 'COMM' section is parsed and is a valid aifc file
            uint encoding = System.BitConverter.ToUInt32(arrayBuffer, 18); // compression type
            switch( encoding )
            {
            case SOWT: // little-endian PCM
                uEncoding = 24;
                break;
            case FL32:
            case FL64:
                uEncoding = 25; // floating point
                break;
            // NONE leaves the encoding chosen from the FORM type.
            case NONE:
                break;
            default:
                uEncoding = 29; // other compression
                break;
            }

            return 1;
        }

        private static void ReadChunkID3(IntPtr hfile, uint blocSize)
        {
            IO_STATUS_BLOCK ioStatus;
			ioStatus = new IO_STATUS_BLOCK();

            uint ntstatus;
            // When the declared size runs past end of file, the bytes are skipped without being
            // read or decoded.
            if( !ChunkFitsInFile(hfile, blocSize) )
            {
                SetFilePointerEx(hfile, blocSize, 0, FILE_CURRENT);
                return;
            }
            byte[] buffer = new byte[blocSize];

            // With a null byte offset the read starts at the current file pointer, which then
            // moves past the chunk.
            ntstatus = NtReadFile( hfile, NULL, NULL, NULL, out ioStatus, buffer, blocSize, NULL, NULL);
            if(ntstatus != 0) // STATUS_SUCCESS = 0
            {
				return;
            }

			IDTag.DecodeChunkID3(buffer, blocSize);
        }
			
        //sz can have no terminator: it's safer to choose  length to terminate sz
        private static int ReadString(IntPtr hfile, uint length, ref string stringValue) 
        {
            uint bytesRead = 0;
            // A string longer than the rest of the file is skipped and returned empty, so a bad
            // size cannot force a large allocation.
            if( !ChunkFitsInFile(hfile, length) )
            {
                SetFilePointerEx(hfile, length, 0, FILE_CURRENT);
                stringValue = string.Empty;
                return 0;
            }
            byte[] buffer = new byte [length];
 
            ReadFile(hfile, buffer, length, out bytesRead, 0);

            if(bytesRead == 0)
            {
				stringValue = string.Empty;
				return 0;
            }

			StringBuilder stringBuilder = new StringBuilder((int)length);

			// The whole declared length is used, not the bytes actually read, so a short read
			// leaves trailing zero characters. Each byte maps to one char, as Latin-1.
			for(int i = 0; i != (int)length; i++)
			{
				stringBuilder.Append((char)(buffer[i]));
			}
			stringValue = stringBuilder.ToString();
			return 1; // still a readable file (could be a PCM file)
        }

        /// <summary>
        /// Convert a 10 byte extended float MSB:first to an unsigned integer.
        /// </summary>
        /// <param name="extended">10 byte array containing the extended float (big endian MSB:first)</param>
        /// <returns>integer part of the value</returns>
        private static uint ExtendedToUint(byte[] extended)
        {
            // Any length other than the 10-byte extended format gives 0, which TimeDuration treats
            // as no duration.
            if(extended.Length != 10)
            {
                return 0;
            }

            int exponent   = 0;
            int exp_offset = 0;
			int i;

            for( i = 0;i !=2; i++)
            {
                exponent <<= 8;
                exponent |= extended[exp_offset];
                exp_offset++;
                if( i == 0)
                {
                    // The top bit of the first byte is the sign; dropping it leaves the 15-bit
                    // biased exponent.
                    exponent &= 0x007F; // signed bit drop out
                }
            }

            uint mantissa = 0;
            for( i =0; i!=4; i++)
            {
                mantissa <<= 8;
                mantissa |= extended[exp_offset];
                exp_offset++;
            }

            // 16383 is the bias of the 80-bit extended exponent; subtracting 31 more and negating
            // gives the right shift for a 32-bit mantissa.
            exponent -= 16383;
            exponent -= 31;
            exponent  = - exponent;

            // Only the top 32 mantissa bits were read, so shift right by 31 minus the unbiased
            // exponent. A rate of 44100 has a biased exponent of 16398, unbiased 15, shift 16:
            // 0xAC440000 >> 16 = 44100.
            mantissa >>= exponent;

            return mantissa;
        }

        // ChunkFitsInFile() tells whether 'size' bytes remain between the current position and the end of file
        private static bool ChunkFitsInFile(IntPtr hfile, uint size)
        {
            Int64 position = 0;
            Int64 fileSize;
            // Returns false when the position or the file size cannot be read, so callers skip the
            // chunk.
            if( SetFilePointerEx(hfile, 0, ref position, FILE_CURRENT) == 0 || GetFileSizeEx(hfile, out fileSize) == 0 )
            {
                return false;
            }
            // Compared in 64 bits so a size near 4 GB cannot wrap around.
            return (Int64)size <= fileSize - position;
        }

        // Endian() changes big endian to little endian and vice versa
        private static uint Endian(uint value)
        {
            // Reverses the byte order, for example 0x12345678 becomes 0x78563412; it undoes
            // itself.
            uint result = value & (uint)0x000000FF;
            result <<= 8;
            value >>= 8;
            result |= value & (uint)0x000000FF;
            result <<= 8;
            value >>= 8;
            result |= value & (uint)0x000000FF;
            result <<= 8;
            value >>= 8;
            result |= value;

            return result;
        }

        private static string UintToString(uint sectionName) // 4 char passed as uint 
        {
			StringBuilder result = new StringBuilder( 4 );
			char c;

			for(int i = 0; i!= 4; i++)
			{
				c = (char)(sectionName & 0xFF);

				// Zero bytes show as '#' so the four-character name stays printable and four
				// characters long.
				if( c == '\0' )// null-padded string
				{
					c = '#';
				}
				result.Append( c );
				sectionName >>= 8; // little endian
			}
			return result.ToString();
        }

        // This is an helper function.
        private static uint StringToUnit(string sz)
        {
            // sz : 4 character string => in order to be interpreted on a x86 as MOTO
            // MOTO_4 = (sz[0]<<24) + (sz[1]<<16)+...
            // x86_4 = (sz[3]<<24) + (sz[2]<<16)+...
            uint result;
            // The first character goes in the low byte, giving the same uint as reading the four
            // bytes from the file on a little-endian machine.
            result = (uint)sz[3];
            result <<= 8;
            result |= (uint)sz[2];
            result <<= 8;
            result |= (uint)sz[1];
            result <<= 8;
            result |= (uint)sz[0];

            return result;
        }
    }
}//namespace
