/*
 * Reads the format and chunk layout of RIFF/WAVE files through the native NT file API and keeps
 * the results in static fields, and writes a raw stereo sample buffer out as a WAVE or AIFF-C
 * file. GetFileFormat clears the shared fields and lets GetChunksPosition open the file and record
 * the body offset and size of the fmt, data, LIST and ID3 chunks. It then seeks to those offsets
 * and hands each body to ReadFmtSection or a metadata reader. Callers read the parsed values
 * through the static properties and can check them with IsValid; each parse overwrites the
 * previous file's values. WriteWave and WriteAiffc build a header in memory, then write it and the
 * caller's buffer to a fixed file name in the current directory.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Text;


namespace IxraRia
{
    static class Wave
    {
		
		// NTapi

		const uint STATUS_SUCCESS				= 0x00000000;
		/// <summary>
		/// NT status values, where 0 means success; the chunk readers also return the unsuccessful
		/// code when a body would run past the end of the file.
		/// </summary>
		const uint STATUS_UNSUCCESSFUL			= 0xC0000001;

		const uint   OBJ_CASE_INSENSITIVE       = 0x00000040;

		readonly static System.IntPtr NULL = System.IntPtr.Zero;

		// Riff File Format

		const ushort WAVE_FORMAT_PCM			= 1;
		const ushort WAVE_FORMAT_IEEE_FLOAT		= 3;
		/// <summary>
		/// ReadFmtSection reports this tag as PCM.
		/// </summary>
		const ushort WAVE_FORMAT_EXTENSIBLE		= 0xFFFE;

		/// <summary>
		/// Chunk IDs as little-endian uint values of their four characters, so they compare
		/// directly with the first four bytes of each chunk header.
		/// </summary>
		const uint RIFF							= 0x46464952;
		const uint WAVE							= 0x45564157;
		const uint DATA							= 0x61746164;
		const uint FMTL							= 0x20746D66;   //"fmt "
		const uint LIST							= 0x5453494C;
		/// <summary>
		/// ID3H and ID3L are matched together and handled as one chunk kind by both parsers.
		/// </summary>
		const uint ID3H  						= 0x20334449;
		const uint ID3L  						= 0x20336469;
		/// <summary>
		/// Only GetFileFormatA04 reacts to FACT; GetChunksPosition skips it like any other chunk it
		/// does not record.
		/// </summary>
		const uint FACT							= 0x74636166;

		// Behaviors for u32_FileCreation:

		const uint FILE_READ_DATA				= 0x00000001;
		const uint FILE_WRITE_DATA				= 0x00000002;

		// Behaviors for u32_FileSharing:

		const uint FILE_SHARE_READ				= 0x00000001;
		const uint FILE_SHARE_WRITE				= 0x00000002;

		// Behaviors for u32_Disposition:

		const uint CREATE_ALWAYS				= 0x00000002;
		const uint OPEN_EXISTING				= 0x00000003;

		// Behaviors for u32_Attributes:

		const uint FILE_ATTRIBUTE_ARCHIVE		= 0x00000020;
		const uint FILE_ATTRIBUTE_NORMAL		= 0x00000080;

		// Behaviors for u32_Move:
		const uint FILE_BEGIN = 0;
		const uint FILE_CURRENT = 1;
		const uint FILE_END = 2;

		/// <summary>
		/// Open options used by GetChunksPosition; the synchronous flag makes the system keep a
		/// file position that the reads and the position queries rely on.
		/// </summary>
		const uint FILE_SYNCHRONOUS_IO_NONALERT = 0x00000020;
		const uint FILE_NON_DIRECTORY_FILE		= 0x00000040;
		const uint FILE_RANDOM_ACCESS           = 0x00000800;
		const uint SYNCHRONIZE                  = 0x00100000;

	
		public enum FILE_INFORMATION_CLASS 
		{
			FileFsSizeInformation       = 3,
			FilePositionInformation     = 14,
			FileEndOfFileInformation    = 20,
		}

		const uint FilePositionInformation      = 14;

		/// <summary>
		/// Mirrors the 24-byte volume size record; GetBytesPerSector reads the same layout by byte
		/// offsets rather than through this struct.
		/// </summary>
		[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
		public struct FILE_FS_SIZE_INFORMATION
		{
			public long TotalAllocationUnits;
			public long AvailableAllocationUnits;
			public UInt32 SectorsPerAllocationUnit;
			public UInt32 BytesPerSector;
		}

		// AIFF-C file format

		private struct AIFFFORMAT
		{
			/// <summary>
			/// Field order follows the AIFF-C header, but WriteAiffc only collects values here and
			/// serialises them big-endian by hand, so this struct's memory is never written;
			/// sampleRateM holds the exponent and sampleRate the 64-bit mantissa of the 80-bit
			/// rate.
			/// </summary>
			public UInt32	sForm;
			public UInt32	wFormSize;
			public UInt32	sAiff;
			public UInt32	sComm;
			public UInt32	wComSize;
			public ushort	numChannels;
			public UInt32	numSampleFrames;
			public ushort	sampleSize;
			public short	sampleRateM;
			public UInt64	sampleRate;
			public UInt32	sSsnd;
			public UInt32	wSsndSize;
			public UInt32	wOffset;
			public UInt32	wBlocSize;
		};

		// Riff file format

		private struct RIFFFORMAT
		{
			/// <summary>
			/// Field order and types give the 48-byte header that WriteWave writes byte for byte,
			/// so reordering or resizing a field changes the file.
			/// </summary>
			public UInt32 sRiff;
			public UInt32 dRiffSize;
			public UInt32 sWave;
			public UInt32 sFmt;
			public UInt32 dFmtSize;
			public ushort wFormatTag;
			public ushort nChannels;
			public UInt32 nSamplesPerSec;
			public UInt32 nAvgBytesPerSec;
			public ushort nBlockAlign;
			public ushort wBitsPerSample;
			public UInt32 cbSize;
			public UInt32 sData;
			public UInt32 dDataSize;
		};

		// Global variables for wavefile property
		static UInt32 uSamplingFrequency	= 0;
        /// <summary>
        /// Shared static state: each GetFileFormat call overwrites these, and they describe only
        /// the most recently parsed file.
        /// </summary>
        static UInt32 uBitDepth				= 0;
		static UInt32 uChannels				= 0;
		static UInt32 uEncoding				= 0;
		static Int64 uStreamSize			= 0;

		/// <summary>
		/// Offsets are those of chunk bodies, just past their 8-byte headers, and lengths are the
		/// sizes declared in those headers; a length of 0 means the chunk was not found.
		/// </summary>
		static Int64 uFORMATposition		= 0;
		static UInt32 uFORMATlength			= 0;

		static Int64 uDATAposition			= 0;
		static Int64 uDATAlength			= 0;

        static Int64 uID3position           = 0;
        static UInt32 uID3length            = 0;

		static Int64 uLISTposition          = 0; 
		static UInt32 uLISTlength			= 0;

        public static UInt32 SamplingFrequency
        {
            get { return uSamplingFrequency; }
        }

        public static UInt32 BitDepth
        {
            get { return uBitDepth; }
        }

        public static UInt32 Channels
        {
            get { return uChannels; }
        }

		public static UInt32 Encoding
        {
            get { return uEncoding; }
        }

		public static Int64 StreamSize
		{
			get	{ return uStreamSize; }
		}

		/// <summary>
		/// Length in 100-nanosecond units (10,000,000 per second), built from whole frames.
		/// Example: 44100 Hz, 16-bit stereo and 176400 bytes give 4-byte frames and 44100 frames,
		/// each worth about 226.76 units, which is about 10,000,000, one second. Any zero input
		/// returns 0.
		/// </summary>
		public static Int64 TimeDuration
		{
			get
			{
				if (uStreamSize == 0)		return 0;
				if (uChannels == 0)			return 0;
				if (uSamplingFrequency == 0)return 0;

				Int64 bytesPerSample;

				bytesPerSample  = uBitDepth;
				// The shift turns bits into whole bytes, so a depth under 8 gives 0 and the check
				// below returns 0.
				bytesPerSample	>>=3;
				bytesPerSample *= uChannels;
				if (bytesPerSample == 0)	return 0;

				Int64 samples   = (uStreamSize/bytesPerSample);
				// Computed in float, so the result carries only about seven significant digits.
				float time		= (10000000.0f/uSamplingFrequency);

				time *= samples;

				return (Int64)time;
			}
		}

        /// <summary>
        /// Returns 0 when the parsed format is PCM, stereo, 16/24/32-bit and at one of the listed
        /// rates, otherwise 0xA0000005. Every check runs and each failure overwrites
        /// errorDescription, so with several failures the text of the last one is kept, and the
        /// rate check runs last. errorDescription is left as passed when all checks pass.
        /// </summary>
        public static UInt32 IsValid(ref string errorDescription)
        {
            UInt32 returnVal = 0;

            switch (uEncoding)
            {
                case WAVE_FORMAT_PCM:
                break;
                default:
                    returnVal		= 0xA0000005;
					errorDescription= "Only accepts PCM encoding.";
                break;
            }

            if (uChannels != 2)
            {
                returnVal = 0xA0000005;
				errorDescription = "Only accepts 2 channels stereo.";
            }

            switch (uBitDepth)
            {
                case 16:
                break;
                case 24:
                break;
                case 32:
                break;
                default:
                    returnVal = 0xA0000005;
					errorDescription = "Only accepts 16, 24 or 32-bit.";
                break;
            }

            // Only the exact rates listed pass: 64000, for example, lies between 8 kHz and 768 kHz
            // yet is rejected.
            switch (uSamplingFrequency)
            {
                case 8000:
                break;
                case 11025:
                break;
                case 12000:
                break;
                case 16000:
                break;
                case 22050:
                break;
                case 24000:
                break;
                case 32000:
                break;
                case 44100:
                break;
                case 48000:
                break;
                case 88200:
                break;
                case 96000:
                break;
                case 176400:
                break;
                case 192000:
                break;
                case 352800:
                break;
                case 384000:
                break;
                case 705600:
                break;
                case 768000:
                break;
                default:
                    returnVal = 0xA0000005;
					errorDescription = "Only accepts sampling frequency from 8kHz to 768kHz.";
                break;
            }
            return returnVal;
        }

		// PRIVATE METHODS
		
		//	Clear global variables

		private static void ClearTagValues()
		{
			// Zeroing matters because later code reads 0 as not found, e.g. uID3length and
			// uDATAlength, so values from a previous file cannot carry into the next parse.
			uSamplingFrequency	= 0;
			uBitDepth			= 0;
			uChannels			= 0;
			uEncoding			= 0;
			uStreamSize			= 0;

			uFORMATposition		= 0;
			uFORMATlength		= 0;

			uDATAposition		= 0;
			uDATAlength			= 0;

			uID3position        = 0;
			uID3length          = 0;

			uLISTposition       = 0;
			uLISTlength			= 0;
		}

		// PUBLIC METHODS

		public static UInt32 GetFileFormat(string metaFile, bool metaData)
		{

			// metaFile goes to NtOpenFile unchanged, so it must already be an NT path, e.g. with
			// the \??\ prefix that GetFileFormatA04 adds for itself; metaData selects whether a
			// metadata chunk is decoded too.
			NTapi.IO_STATUS_BLOCK ioStatusBlock = new NTapi.IO_STATUS_BLOCK();

			UInt32	status = STATUS_UNSUCCESSFUL;

			ClearTagValues();

			IntPtr hFile;
			status = GetChunksPosition(metaFile, out hFile);
			if (status == STATUS_SUCCESS)
			{
				// The chunk walk left the position at the end of the file, so it is moved back to
				// the fmt body; with synchronous I/O the next NtReadFile continues from here.
				status = NtSetInformationFile(hFile, out ioStatusBlock, ref uFORMATposition, 8, FilePositionInformation);
				// The read status is not checked; if it fails, the format fields keep the zeros
				// set by ClearTagValues.
				ReadFmtSection(hFile, uFORMATlength);

				// The stream size is the size declared in the data header, not a count of bytes
				// present in the file.
				uStreamSize	= uDATAlength;

				if (metaData)
				{
					// Only one metadata chunk is decoded: an ID3 chunk takes precedence, and LIST
					// is read only when no ID3 chunk was found.
					if (uID3length != 0)
					{
						status = NtSetInformationFile(hFile, out ioStatusBlock, ref uID3position, 8, FilePositionInformation);
						ReadChunkID3(hFile, uID3length); 
					}
					else if (uLISTlength != 0)
					{
						status = NtSetInformationFile(hFile, out ioStatusBlock, ref uLISTposition, 8, FilePositionInformation);
						ReadChunkList(hFile, uLISTlength);
					}				
				}
			}
			// Runs on every path, including when GetChunksPosition failed and left the handle
			// NULL, and its status becomes the method's return value rather than the parse status.
			status = NtClose(hFile);

			return status;
		}

		/// <summary>
		/// Walks the chunks in sequence through kernel32 handles instead of recorded offsets: each
		/// 8-byte header is read, then the body is either parsed, which leaves the pointer at its
		/// end, or skipped. Returns 1 once the RIFF and WAVE IDs match, whichever chunks follow,
		/// and 0 otherwise.
		/// </summary>
		private static int GetFileFormatA04(string metaFile, bool metaData)
		{
			IntPtr hFile			= (IntPtr)(-1);

			ClearTagValues();

			uint fileAttributes = FILE_RANDOM_ACCESS;

			System.IntPtr	dwFile;
			dwFile = System.IntPtr.Zero;
			string pathToFile = "\\??\\" + metaFile;

			dwFile = CreateFile(pathToFile, FILE_READ_DATA, FILE_SHARE_READ, NULL, OPEN_EXISTING, fileAttributes, NULL);
			// hFile holds -1 here, the value CreateFile returns on failure.
			if (dwFile == hFile)
			{
				return 0;                
			}

			uint bytesRead;
			uint[] ckHead = new uint[3]; 

			//Read file at least 3 uint elements

			ReadFile(dwFile, ckHead, 12, out bytesRead, NULL);
			uint id = ckHead[0];
			//check RIFF
			if (id == RIFF)
			{
				uint size	= ckHead[1];
				id		= ckHead[2];

				//check WAVE
				if (id == WAVE)
				{
					ckHead[2] = 0;				// No seek to next chunk by default

					//Seek header position

					SEEK seekTo		= SEEK.NONE;

					while (true)
					{
						// The array is reused for each chunk header, [0] the ID and [1] the body
						// size; a read shorter than 8 bytes ends the walk.
						ReadFile(dwFile, ckHead, 8, out bytesRead, NULL);
						if (bytesRead != 8) break;

						id   = ckHead[0];
						size = ckHead[1];
						switch (id)
						{
							case FMTL:
								// ReadFmtSection consumes the whole body, so seekTo stays NONE: no
								// pointer move follows, and no pad byte is skipped after an odd
								// fmt size.
								ReadFmtSection(dwFile, size);
							break;

							case LIST:
								seekTo = SEEK.SEEK_TO_NEXTCHUNK;
								if (metaData == true)
								{
									ReadChunkList(dwFile, size);					
									seekTo = SEEK.CHECK_ALIGNMENT;
								}
							break;

							case ID3H:
							case ID3L:
								seekTo = SEEK.SEEK_TO_NEXTCHUNK;
								if (metaData == true)
								{
									ReadChunkID3(dwFile, size);
									seekTo = SEEK.CHECK_ALIGNMENT;
								}
							break;

							case DATA:
								// Sample bytes are never read here; only their size is kept and
								// the body is skipped.
								uStreamSize	= size;
								seekTo		= SEEK.SEEK_TO_NEXTCHUNK;
							break;

							case FACT:
							{
								// The message box is modal and blocks the parse until the user
								// closes it; the chunk is then skipped like any other.
								string caption = "Norsatra audio player";
								string message = "Section: \"fact\" was found in this wave file.";
								System.Windows.Forms.MessageBox.Show(message, caption, MessageBoxButtons.OK, MessageBoxIcon.Information);
								seekTo		= SEEK.SEEK_TO_NEXTCHUNK;
							}
							break;

							default:
								seekTo	= SEEK.SEEK_TO_NEXTCHUNK;
							break;
						}

						switch (seekTo)
						{
							case SEEK.NONE:									// Proceed to next chunk
							break;

							case SEEK.SEEK_TO_NEXTCHUNK:
								// Bodies are padded to an even length, so an odd size is rounded
								// up: a size of 27 skips 28 bytes.
								if ((size&1)!=0)size++;
								SetFilePointerEx(dwFile, size, NULL, FILE_CURRENT);		// Move pointer to next section
								seekTo = SEEK.NONE;
							break;

							case SEEK.CHECK_ALIGNMENT:
								if ((size&1)!=0)							   
									SetFilePointerEx(dwFile, 1, NULL, FILE_CURRENT);	// Eat one byte for padding to even boundary
								seekTo = SEEK.NONE;
							break;

							default:
							break;
						}
					}

					// Close

					CloseHandle(dwFile);

					return 1;
				}                
			}
			CloseHandle(dwFile);
			return 0;        
		}

		/// <summary>
		/// Tells the loop in GetFileFormatA04 what remains after a chunk: nothing, one pad byte, or
		/// the whole padded body.
		/// </summary>
		private enum SEEK
		{
			NONE				= 0,
			CHECK_ALIGNMENT		= 1,
			SEEK_TO_NEXTCHUNK   = 3,
		}

        /// <summary>
        /// Bound to the Unicode CreateFileW; on failure it returns a handle value of -1, which both
        /// callers test for.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
		private static extern System.IntPtr CreateFile(
												  string 			  lpFileName, 
												  UInt32 			  dwDesiredAccess, 
												  UInt32 			  dwShareMode, 
												  System.IntPtr		  lpSecurityAttributes, 
												  UInt32 			  dwCreationDisposition, 
												  UInt32 			  dwFlagsAndAttributes, 
												  System.IntPtr       hTemplateFile);

        /// <summary>
        /// The ReadFile overloads differ only in buffer type; each returns non-zero on success, and
        /// the count actually read comes back in lpNumberOfBytesRead.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        private static extern int ReadFile(
												  IntPtr			  hFile, 
                                                  [System.Runtime.InteropServices.Out, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray, SizeParamIndex=2)]UInt32[] lpBuffer, 
												  UInt32 			  nNumberOfBytesToRead, 
				                                  out UInt32          lpNumberOfBytesRead, 
					                              System.IntPtr		  lpNullPointer);

        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        private static extern int ReadFile(
				                                  IntPtr			  hFile, 
                                                  [System.Runtime.InteropServices.Out, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray, SizeParamIndex=2)]byte[] lpBuffer, 
				                                  UInt32			  nNumberOfBytesToRead, 
					                              out UInt32		  lpNumberOfBytesRead, 
						                          System.IntPtr		  lpNullPointer);

        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        private static extern int ReadFile(
				                                  IntPtr			  hFile,
                                                  ref Int32 		  lpBuffer, 
				                                  UInt32 			  nNumberOfBytesToRead, 
					                              out UInt32 		  lpNumberOfBytesRead, 
						                          System.IntPtr		  lpNullPointer);

        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        private static extern int ReadFile(
				                                  IntPtr			  hFile,
                                                  ref UInt32 		  lpBuffer, 
				                                  UInt32 			  nNumberOfBytesToRead, 
					                              out UInt32 		  lpNumberOfBytesRead, 
						                          System.IntPtr		  lpNullPointer);

        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
		private static extern int SetFilePointerEx(
					                              IntPtr			  hFile, 
                                                  Int64 			  liDistanceToMove, 
					                              System.IntPtr		  nullPointer, 
						                          UInt32 			  dwMoveMethod);

        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
		private static extern int SetFilePointerEx(
						                              IntPtr		      hFile, 
                                                      Int64 		      liDistanceToMove, 
                                                      out Int64   		  lpNewFilePointer, 
					                                  UInt32 		      dwMoveMethod);


        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        private static extern int WriteFile(
				                                IntPtr					hFile, 
                                                System.IntPtr           lpBuffer, 
				                                UInt32 					nNumberOfBytesToWrite, 
					                            out UInt32 				lpNumberOfBytesWritten, 
						                          System.IntPtr		    lpNullPointer);

        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
		private static extern int CloseHandle( 
						                              IntPtr			      hObject);

        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
		private static extern int GetFileSizeEx(
						                              IntPtr			      hFile,
						                              out Int64			      lpFileSize);

		/// <summary>
		/// Fills OBJECT_ATTRIBUTES the way the native InitializeObjectAttributes macro does.
		/// ObjectName receives the address of the caller's UNICODE_STRING, so that variable must
		/// stay in place until NtOpenFile has used the attributes; GetChunksPosition passes a local
		/// of its own frame.
		/// </summary>
		private static unsafe void InitializeObjectAttributes(out NTapi.OBJECT_ATTRIBUTES InitializedAttributes, ref NTapi.UNICODE_STRING ObjectName, uint Attributes, System.IntPtr RootDirectory, System.IntPtr SecurityDescriptor)
		{
			fixed (NTapi.UNICODE_STRING *pObjectName = &ObjectName)
			{
				InitializedAttributes.Length							= sizeof(NTapi.OBJECT_ATTRIBUTES);
				InitializedAttributes.RootDirectory						= RootDirectory;
				InitializedAttributes.Attributes						= Attributes;
				InitializedAttributes.ObjectName						= (IntPtr)pObjectName;
				InitializedAttributes.SecurityDescriptor				= SecurityDescriptor;
				InitializedAttributes.SecurityQualityOfService			= NULL;
			}
		}

		#region NTapi

		[System.Runtime.InteropServices.DllImport("ntdll.dll")]
		private static extern void RtlInitUnicodeString(out NTapi.UNICODE_STRING DestinationString, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)]string SourceString);
		[System.Runtime.InteropServices.DllImport("ntdll.dll")]
		private static extern uint NtOpenFile(out System.IntPtr FileHandle, uint DesiredAccess, ref NTapi.OBJECT_ATTRIBUTES ObjectAttributes, out NTapi.IO_STATUS_BLOCK IoStatusBlock, uint ShareAccess, uint OpenOptions );
		/// <summary>
		/// With a null ByteOffset the read starts at the current file position and advances it,
		/// which the synchronous open in GetChunksPosition provides; the return value is an NT
		/// status, 0 on success.
		/// </summary>
		[System.Runtime.InteropServices.DllImport("ntdll.dll")]
		private static extern uint  NtReadFile(
						  System.IntPtr	hFile, 
						  System.IntPtr Event,
						  System.IntPtr ApcRoutine,
						  System.IntPtr ApcContext,
						  out NTapi.IO_STATUS_BLOCK IoStatusBlock,
                          [System.Runtime.InteropServices.Out, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray, SizeParamIndex=6)]byte[] Buffer,
						  uint	  Length,
						  System.IntPtr ByteOffset,
						  System.IntPtr Key);

		[System.Runtime.InteropServices.DllImport("ntdll.dll")]
		private static extern uint NtQueryVolumeInformationFile(System.IntPtr FileHandle, out NTapi.IO_STATUS_BLOCK IoStatusBlock, byte[] FsInformation, uint Length, UInt32 FsInformationClass);

		[System.Runtime.InteropServices.DllImport("ntdll.dll")]
		private static extern uint NtQueryInformationFile(System.IntPtr FileHandle,	out NTapi.IO_STATUS_BLOCK IoStatusBlock, ref Int64 FileInformation, uint Length, UInt32 FileInformationClass);
		
		[System.Runtime.InteropServices.DllImport("ntdll.dll")]
		private static extern uint NtSetInformationFile(System.IntPtr FileHandle, out NTapi.IO_STATUS_BLOCK IoStatusBlock, ref Int64 FileInformation, uint Length, UInt32 FileInformationClass);

		[System.Runtime.InteropServices.DllImport("ntdll.dll")]
		private static extern uint NtClose(System.IntPtr Handle);

		#endregion

		/// <summary>
		/// Opens metaFile with NtOpenFile and walks its top-level chunks, recording the body offset
		/// and size of fmt, data, LIST and ID3 chunks in the static fields; when a kind appears
		/// twice, the last one wins. On success it returns 0 and leaves the handle open for the
		/// caller; after a failed read or check it closes the handle and returns NULL in hfile.
		/// </summary>
		public static uint GetChunksPosition(string metaFile , out System.IntPtr hfile)
		{
			// Initialize all the local variables we use for the call to NtOpenFile
			UInt32			ntStatus			= 0;
			NTapi.UNICODE_STRING	objectName;
			NTapi.OBJECT_ATTRIBUTES objectAttributes;
			NTapi.IO_STATUS_BLOCK ioStatusBlock;

			uint DesiredAccess	 = FILE_READ_DATA | SYNCHRONIZE;
			uint OpenOptions	 = FILE_SYNCHRONOUS_IO_NONALERT  | FILE_NON_DIRECTORY_FILE | FILE_RANDOM_ACCESS;

			hfile = NULL;
			// Convert path to UNICODE_STRING
			RtlInitUnicodeString(out objectName, metaFile);

			// Using the file path convert to object attributes		
			// Create an OBJECT_ATTRIBUTES struct initialized with our path
			InitializeObjectAttributes(out objectAttributes, ref objectName, 0, NULL, NULL);

			// This call will open the file for us.

			ntStatus = NtOpenFile(out hfile, DesiredAccess, ref objectAttributes, out ioStatusBlock, FILE_SHARE_READ, OpenOptions);
			if (ntStatus == STATUS_SUCCESS)
			{
				byte[] buffer = new byte[12];
				uint  chunkName;
				uint  chunkSize;
				Int64  position = 0;

				// The first 12 bytes hold the RIFF ID at offset 0, the overall size at 4, which is
				// ignored, and the form type at 8.
				ntStatus = NtReadFile(hfile, NULL, NULL, NULL, out ioStatusBlock, buffer, 12, NULL, NULL);
				if (ntStatus == STATUS_SUCCESS)
				{
				    chunkName = BitConverter.ToUInt32(buffer, 0);
				    if (chunkName != RIFF)
				    {
					    ntStatus = 0xC0000024;
				    }
				    else
				    {
				        chunkName = BitConverter.ToUInt32(buffer, 8);
				        if (chunkName !=WAVE)
				        {
					        ntStatus = 0xC0000024;
				        }
				        else
				        {
				            while (true)
				            {
					            ntStatus = NtReadFile(hfile, NULL, NULL, NULL, out ioStatusBlock, buffer, 8, NULL, NULL);
					            // Any non-zero status ends the walk, including the end-of-file
					            // status that is turned into success below.
					            if (ntStatus != 0) break;

					            chunkName = BitConverter.ToUInt32(buffer, 0);
					            chunkSize = BitConverter.ToUInt32(buffer, 4);

					            switch (chunkName)
					            {
						            case FMTL:			// "fmt "
							            // The query runs after the header read, so it yields the
							            // body's offset: an fmt header at offset 12 records
							            // position 20.
							            ntStatus = NtQueryInformationFile(hfile, out ioStatusBlock, ref position, 8, FilePositionInformation);
							            uFORMATposition		= position;
							            uFORMATlength		= chunkSize;
						            break;

						            case DATA:
							            ntStatus = NtQueryInformationFile(hfile, out ioStatusBlock, ref position, 8, FilePositionInformation);
							            uDATAposition		= position;
							            uDATAlength			= chunkSize;
						            break;

						            case LIST:
							            ntStatus = NtQueryInformationFile(hfile, out ioStatusBlock, ref position, 8, FilePositionInformation);
							            uLISTposition		= position;
							            uLISTlength			= chunkSize;
						            break;

						            case ID3H:		        // "ID3 "
						            case ID3L:
							            ntStatus = NtQueryInformationFile(hfile, out ioStatusBlock, ref position, 8, FilePositionInformation);
							            uID3position		= position;
							            uID3length			= chunkSize;					
						            break;
					            }

					            // position is still 0 only for chunks the switch does not record,
					            // so the current offset is fetched here.
					            if (position == 0)
					            {
						            ntStatus = NtQueryInformationFile(hfile, out ioStatusBlock, ref position, 8, FilePositionInformation);
					            }
					            // The next header starts at the body offset plus the size, rounded
					            // up to even: a LIST body at 100 with size 27 ends at 127, so the
					            // walk resumes at 128.
					            position += chunkSize;                
					            if ((position & 1) != 0) { position++;}
					            ntStatus = NtSetInformationFile(hfile, out ioStatusBlock, ref position, 8, FilePositionInformation);
					            // The reset lets the check above tell recorded chunks from
					            // unrecorded ones on the next pass.
					            position	  = 0;
				            }

				            if (ntStatus == 0xC0000011)
				            {
					            ntStatus = 0;								// EOF
				            }

				            // A file without both an fmt chunk and a non-empty data chunk is
				            // rejected, even after a clean walk.
				            if (uFORMATlength == 0)
				            {
					            ntStatus = 0xC0000024;
				            }

				            if (uDATAlength == 0)
				            {
					            ntStatus = 0xC0000024;
				            }
				        }
				    }
				}
				if (ntStatus != 0)
				{
					NtClose(hfile);
					hfile = NULL;              
				}
			}

			return ntStatus;
		}            

		/// <summary>
		/// Queries volume size information (class 3) into a 24-byte buffer laid out as two 8-byte
		/// counts, then sectors per allocation unit at offset 16 and bytes per sector at 20.
		/// bytesPerSector stays 512 when the query fails, and the NT status is returned either way.
		/// </summary>
		private static UInt32 GetBytesPerSector(System.IntPtr hfile, out UInt32 bytesPerSector)
		{
			// Initialize all the local variables we use for the query call
			NTapi.IO_STATUS_BLOCK ioStatusBlock;
			byte[] FsBuffer = new byte[24];
			uint	fsInformationClass;
			uint	length;
			
			
			UInt32			ntStatus = 0;

			length					= 24;
			fsInformationClass		= 3;

			bytesPerSector			= 512;

			ntStatus = NtQueryVolumeInformationFile(hfile, out ioStatusBlock, FsBuffer, length, fsInformationClass);
			if (ntStatus == STATUS_SUCCESS)
			{
				bytesPerSector		= (UInt32)BitConverter.ToUInt32(FsBuffer, 20);
				UInt32 SectorsPerAllocationUnit = (UInt32)BitConverter.ToUInt32(FsBuffer, 16);
			}
			return ntStatus;
		}
   
		/// <summary>
		/// Confirms that blocSize bytes remain between the current position and the end of the file
		/// before a body is allocated. Example: in a 1000-byte file at position 900, a size of 200
		/// fails since only 100 remain. A failed position or size query also returns false.
		/// </summary>
		private static bool ChunkFitsInFile(IntPtr hfile, UInt32 blocSize)
		{
			NTapi.IO_STATUS_BLOCK ioStatusBlock;
			Int64 position = 0;
			Int64 fileSize;

			if (NtQueryInformationFile(hfile, out ioStatusBlock, ref position, 8, FilePositionInformation) != STATUS_SUCCESS) return false;
			if (GetFileSizeEx(hfile, out fileSize) == 0) return false;
			return position >= 0 && blocSize <= fileSize - position;
		}

		/// <summary>
		/// Reads the whole body from the current position. Only when the read succeeds and the body
		/// has at least 16 bytes does it take the tag at offset 0, channels at 2, the rate at 4 and
		/// bits per sample at 14; the byte rate and block align at 8 and 12, and anything past 16,
		/// are ignored.
		/// </summary>
		private static UInt32 ReadFmtSection(IntPtr hfile, UInt32 blocSize)
		{
			NTapi.IO_STATUS_BLOCK ioStatusBlock;

			// The check keeps the allocation below within the bytes left in the file, whatever
			// size a damaged header declares.
			if (!ChunkFitsInFile(hfile, blocSize)) return STATUS_UNSUCCESSFUL;

			byte[] buffer = new byte[blocSize];

			uint ntStatus = NtReadFile(hfile, NULL, NULL, NULL, out ioStatusBlock, buffer, blocSize, NULL, NULL);
			if (STATUS_SUCCESS == ntStatus && blocSize >= 16)
			{
				uEncoding			= BitConverter.ToUInt16(buffer, 0);
				uChannels			= BitConverter.ToUInt16(buffer, 2);
				uSamplingFrequency	= BitConverter.ToUInt32(buffer, 4);
				uBitDepth			= BitConverter.ToUInt16(buffer, 14);
				// An extensible tag is counted as PCM so IsValid accepts it; the sub-format inside
				// the extension is not read.
				if (uEncoding==WAVE_FORMAT_EXTENSIBLE)uEncoding=1;
			}
			return ntStatus;
		}

		/// <summary>
		/// Same bounds check and read as ReadFmtSection; a successful read hands the whole body and
		/// its size to IDTag.DecodeChunkList, and the read status is returned.
		/// </summary>
		private static UInt32 ReadChunkList(IntPtr hfile, UInt32 blocSize)
		{
            UInt32 ntStatus;
            NTapi.IO_STATUS_BLOCK ioStatusBlock;

			if (!ChunkFitsInFile(hfile, blocSize)) return STATUS_UNSUCCESSFUL;

			byte[] buffer = new byte[blocSize];

            ntStatus = NtReadFile(hfile, NULL, NULL, NULL, out ioStatusBlock, buffer, blocSize, NULL, NULL);
			if (STATUS_SUCCESS == ntStatus)
			{
                IDTag.DecodeChunkList(buffer, blocSize);
			}
			return ntStatus;
		}

		/// <summary>
		/// Same bounds check and read as ReadFmtSection; a successful read hands the whole body and
		/// its size to IDTag.DecodeChunkID3.
		/// </summary>
		private static UInt32 ReadChunkID3(IntPtr hfile, UInt32 blocSize)
		{
            UInt32 ntStatus;
            NTapi.IO_STATUS_BLOCK ioStatusBlock;

			if (!ChunkFitsInFile(hfile, blocSize)) return STATUS_UNSUCCESSFUL;

			byte[] buffer = new byte[blocSize];

            ntStatus = NtReadFile(hfile, NULL, NULL, NULL, out ioStatusBlock, buffer, blocSize, NULL, NULL);        
			if (STATUS_SUCCESS == ntStatus)
			{
                IDTag.DecodeChunkID3(buffer, blocSize);
			}
			return ntStatus;
		}

		/// <summary>
		/// Turns a chunk ID back into four characters in file order, low byte first, with each zero
		/// byte replaced by '#' so it shows in the string.
		/// </summary>
		private static string UintToString(uint sectionName)
		{
			byte[] charTemp = BitConverter.GetBytes(sectionName);

			if (charTemp[0] == 0) charTemp[0] = 0x23;
			if (charTemp[1] == 0) charTemp[1] = 0x23;
			if (charTemp[2] == 0) charTemp[2] = 0x23;
			if (charTemp[3] == 0) charTemp[3] = 0x23;

			string tempString = System.Text.Encoding.ASCII.GetString(charTemp);
			return tempString;
		}

        /// <summary>
        /// Writes a 48-byte PCM header from RIFFFORMAT, then bufferSize bytes from pSoundBuffer, to
        /// Trackout.wav in the current directory, replacing any existing file. The channel count is
        /// fixed at 2. Returns 1 when both writes report success and 0 otherwise, closing the
        /// handle on every path after it opens.
        /// </summary>
        public unsafe static int WriteWave(IntPtr pSoundBuffer, uint bufferSize, uint samplingFrequency, int bitDepth)
        {
            System.IntPtr	lpNull		= System.IntPtr.Zero;
            RIFFFORMAT		pRiffInfo;
            pRiffInfo = new RIFFFORMAT();
            uint rawDataSize = 0;

            // The struct is 48 bytes with no padding, since every field sits on its natural
            // boundary, so the RIFF size counts the 40 bytes after the first 8 plus the data: 1000
            // data bytes give dRiffSize 1040.
            rawDataSize = (uint)(sizeof(RIFFFORMAT) - 8);
            // The fmt body runs from wFormatTag through the 4-byte cbSize field as this struct
            // lays it out, 20 bytes in all.
            UInt32 dFmtSize = 20;

            pRiffInfo.sRiff				= StringToFOURCC("RIFF", 0);
            pRiffInfo.sWave				= StringToFOURCC("WAVE", 0);
            pRiffInfo.sFmt				= StringToFOURCC("fmt ", 0);
            pRiffInfo.sData				= StringToFOURCC("data", 0);
            pRiffInfo.wFormatTag		= WAVE_FORMAT_PCM;
            pRiffInfo.nChannels			= 2;
            pRiffInfo.wBitsPerSample	= (ushort)bitDepth;
            pRiffInfo.nSamplesPerSec	= samplingFrequency;
            // Bytes per stereo frame: 24-bit gives 3 * 2 = 6, and at 48000 Hz nAvgBytesPerSec
            // becomes 288000.
            pRiffInfo.nBlockAlign		= (ushort)(bitDepth / 8 * 2);
            pRiffInfo.nAvgBytesPerSec	= pRiffInfo.nBlockAlign * samplingFrequency;
            pRiffInfo.cbSize			= 0;
            pRiffInfo.dFmtSize			= dFmtSize;
            pRiffInfo.dDataSize			= bufferSize;
            pRiffInfo.dRiffSize			= rawDataSize + bufferSize;

            string	tempDir				= System.IO.Directory.GetCurrentDirectory() + "\\Trackout.wav";

            // Share mode 0 opens the file exclusively, and CREATE_ALWAYS truncates an existing
            // file.
            System.IntPtr hFile			= CreateFile(tempDir, FILE_WRITE_DATA, 0, lpNull, CREATE_ALWAYS, 0, lpNull);
            if (hFile.ToInt32() == -1)
            {
                return 0;
            }

            UInt32 dwNumberOfBytesToWrite	= 0;
			dwNumberOfBytesToWrite			= (uint)sizeof(RIFFFORMAT);

            UInt32 dwNumberOfBytesWritten = 0;
            int rc;
            // The struct's memory is written as it is; on little-endian Windows targets its bytes
            // already have RIFF's byte order.
            byte* pc  = (byte*)&pRiffInfo;
			IntPtr ptr = (IntPtr)pc; 

            rc = WriteFile(hFile, ptr, dwNumberOfBytesToWrite, out dwNumberOfBytesWritten, lpNull);
            if (rc != 0)
            {                
                dwNumberOfBytesToWrite = (uint)bufferSize;
                rc = WriteFile(hFile, pSoundBuffer, dwNumberOfBytesToWrite , out dwNumberOfBytesWritten, lpNull);  
                if (rc==0)
                {
                    rc = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
                }
                else
                {
                    CloseHandle(hFile);
                    return 1;
                }                
            }
            CloseHandle(hFile);
           return 0;
        }

        /// <summary>
        /// Packs the first four characters with sz[0] in the low byte, the same layout as the chunk
        /// ID constants, so written little-endian the characters appear in order. uFlags is not
        /// used; sz needs at least four characters, each below 0x100, or its upper bits land in the
        /// neighbouring byte.
        /// </summary>
        private static UInt32 StringToFOURCC( string sz, UInt32 uFlags )
        {
            UInt32 dwRes;

            dwRes = (UInt32)sz[3];
            dwRes <<= 8;
            dwRes |= (UInt32)sz[2];
            dwRes <<= 8;
            dwRes |= (UInt32)sz[1];
            dwRes <<= 8;
            dwRes |= (UInt32)sz[0];

            return dwRes;
        }

		// Aiff

        private static void PutBigEndian(byte[] dest, int offset, UInt64 value, int count)
        {
            // Fills from the last index back, taking the low byte and shifting 8 bits each step,
            // so the low count bytes come out most significant first and higher bytes are dropped:
            // 0x1234 with count 2 writes 0x12 then 0x34.
            for (int i = count - 1; i >= 0; i--)
            {
                dest[offset + i] = (byte)value;
                value >>= 8;
            }
        }

        public unsafe static int WriteAiffc(IntPtr pSoundBuffer, uint bufferSize, uint samplingFrequency, int bitDepth)
        {
            // Writes the buffer as Trackout.aifc in the current directory, with the header packed
            // big-endian from the AIFFFORMAT fields. File handling and return value follow
            // WriteWave.
            System.IntPtr	lpNull			= System.IntPtr.Zero;
            AIFFFORMAT		pAiffInfo;
            pAiffInfo						= new AIFFFORMAT();
            uint rawDataSize = 0;

			// The FORM size is the 54-byte header less the 8-byte FORM ID and size field, plus the
			// sound bytes.
			rawDataSize = (uint)(54 - 8);

			pAiffInfo.sForm					= StringToFOURCC("FORM", 0);
			pAiffInfo.sAiff					= StringToFOURCC("AIFC", 0);
			pAiffInfo.sComm					= StringToFOURCC("COMM", 0);
			pAiffInfo.sSsnd					= StringToFOURCC("SSND", 0);
			pAiffInfo.numChannels			= 2;
			// Frames are bytes over bytes per sample, halved for two channels: 192000 bytes at
			// 16-bit give 192000 / 16 * 8 / 2 = 48000.
			pAiffInfo.numSampleFrames		= bufferSize/(uint)bitDepth*8/2;
			pAiffInfo.sampleSize			= (ushort)bitDepth;
			// The rate is stored as an 80-bit extended float: rateShift counts the left shifts
			// that bring the rate's top bit to bit 63, the normalised mantissa; 44100 has its
			// highest bit at 15, so rateShift is 48.
			int rateShift = 0;
			while (samplingFrequency != 0 && ((UInt64)samplingFrequency << rateShift) < 0x8000000000000000UL) rateShift++;
			// The biased exponent is 16383 plus the top bit's index, 63 - rateShift, so 44100
			// gives 16398; a rate of 0 yields exponent and mantissa 0.
			pAiffInfo.sampleRateM			= (short)(samplingFrequency == 0 ? 0 : 16383 + 63 - rateShift);
			pAiffInfo.sampleRate			= (UInt64)samplingFrequency << rateShift;
			// 18 bytes: channels (2), frames (4), sample size (2) and the 10-byte rate.
			pAiffInfo.wComSize				= 18;
			pAiffInfo.wSsndSize				= bufferSize;
			pAiffInfo.wOffset				= 0;
			pAiffInfo.wBlocSize				= 0;
			pAiffInfo.wFormSize				= rawDataSize + bufferSize;

            string	tempDir					= System.IO.Directory.GetCurrentDirectory() + "\\Trackout.aifc";

            System.IntPtr hFile				= CreateFile(tempDir, FILE_WRITE_DATA, 0, lpNull, CREATE_ALWAYS, 0, lpNull);
            if (hFile.ToInt32() == -1)
            {
                return 0;
            }

            UInt32 dwNumberOfBytesToWrite	= 0;
			byte[] header					= new byte[54];
			// The FOURCCs are packed low byte first, so BitConverter's bytes put their characters
			// in reading order, while the numeric fields go through PutBigEndian.
			BitConverter.GetBytes(pAiffInfo.sForm).CopyTo(header, 0);
			PutBigEndian(header, 4, pAiffInfo.wFormSize, 4);
			BitConverter.GetBytes(pAiffInfo.sAiff).CopyTo(header, 8);
			BitConverter.GetBytes(pAiffInfo.sComm).CopyTo(header, 12);
			PutBigEndian(header, 16, pAiffInfo.wComSize, 4);
			PutBigEndian(header, 20, pAiffInfo.numChannels, 2);
			PutBigEndian(header, 22, pAiffInfo.numSampleFrames, 4);
			PutBigEndian(header, 26, pAiffInfo.sampleSize, 2);
			PutBigEndian(header, 28, (ushort)pAiffInfo.sampleRateM, 2);
			PutBigEndian(header, 30, pAiffInfo.sampleRate, 8);
			BitConverter.GetBytes(pAiffInfo.sSsnd).CopyTo(header, 38);
			PutBigEndian(header, 42, pAiffInfo.wSsndSize, 4);
			PutBigEndian(header, 46, pAiffInfo.wOffset, 4);
			PutBigEndian(header, 50, pAiffInfo.wBlocSize, 4);
			dwNumberOfBytesToWrite			= (uint)header.Length;

            UInt32 dwNumberOfBytesWritten	= 0;
            int rc;
            // The header is copied to stack memory so WriteFile gets a native pointer; the sound
            // bytes that follow are written unchanged, with no byte-order conversion.
            byte* pc						= stackalloc byte[header.Length];
            System.Runtime.InteropServices.Marshal.Copy(header, 0, (IntPtr)pc, header.Length);
			IntPtr ptr						= (IntPtr)pc; 

            rc = WriteFile(hFile, ptr, dwNumberOfBytesToWrite, out dwNumberOfBytesWritten, lpNull);
            if (rc != 0)
            {                
                dwNumberOfBytesToWrite = (uint)bufferSize;
                rc = WriteFile(hFile, pSoundBuffer, dwNumberOfBytesToWrite , out dwNumberOfBytesWritten, lpNull);  
                if (rc==0)
                {
                    rc = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
                }
                else
                {
                    CloseHandle(hFile);
                    return 1;
                }                
            }
            CloseHandle(hFile);
           return 0;
        }
    }
}
