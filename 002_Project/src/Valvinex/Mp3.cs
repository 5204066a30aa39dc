using System;
using System.Runtime.InteropServices;
using System.IO;

namespace Valvinex
{
	
	/// <summary>
	/// Reads tag and header information of mp3 files.
	/// </summary>
	internal static class Mp3
	{
		#region Win32 API declarations for Unicode

		const uint STATUS_SUCCESS        = 0;
		const uint STATUS_NOT_FOUND      = 0xC0000225;
		private static nint NULL = IntPtr.Zero;

		const int DOS_LOADER	= 1;

		const uint TAG					= 0x474154;	// "TAG"
		const uint ID3					= 0x334449;	// "ID3"
		const int  FILE_READ_DATA		= (0x0001);
		const int  FILE_WRITE_DATA		= (0x0002);
		const int  FILE_SHARE_READ		= 0x00000001;
		const int  FILE_SHARE_WRITE		= 0x00000002;
		const int  CREATE_ALWAYS		= 2;
		const int  OPEN_EXISTING		= 3;
		const int  FILE_ATTRIBUTE_ARCHIVE  = 0x00000020;
		const int  FILE_ATTRIBUTE_NORMAL   = 0x00000080;
		const int  FILE_BEGIN              = 0;
		const int  FILE_CURRENT            = 1;
		const int  FILE_END                = 2;

		const uint SYNCHRONIZE					= 0x00100000;
		const uint FILE_READ_ATTRIBUTES			= 0x00000080;

		const uint FILE_SYNCHRONOUS_IO_NONALERT	= 0x00000020;	// Options
		const uint FILE_NON_DIRECTORY_FILE		= 0x00000040;	// Options

		const uint FILE_FLAG_NO_BUFFERING				= 0x20000000;	// Options
		const uint FILE_RANDOM_ACCESS					= 0x00000800;	// Options
		const uint FILE_SEQUENTIAL_ONLY					= 0x00000004;	// Options
		#endregion

		/// <summary>
		/// Variables to keep tag values.
		/// </summary>
		private static uint  uSamplingFrequency;
		/// <summary>
		/// These fields are shared by every caller and keep the values of the last file read until
		/// the next read overwrites them.
		/// </summary>
		private static uint  uBitRate;
		private static uint  uChannels;
		private static uint  uEncoding;
		private static long  uStreamSize;
		private static long  uTimeDuration;
		/// <summary>
		/// Stream size assumes 16-bit samples.
		/// </summary>
		private static uint uBitDepth = 16;

		[DllImport("ntdll.dll", CharSet=CharSet.Unicode)]
		static extern void RtlInitUnicodeString( out UNICODE_STRING DestinationString,  [MarshalAs(UnmanagedType.LPWStr)] string SourceString);

		[DllImport("ntdll.dll")]
		static extern void RtlInitUnicodeString( out UNICODE_STRING DestinationString, nint SourceString);

		[DllImport("ntdll.dll")]
		static extern uint NtOpenFile(
			out nint FileHandle,
			uint DesiredAccess,
			ref OBJECT_ATTRIBUTES ObjectAttributes,
			out IO_STATUS_BLOCK IoStatusBlock,
			uint ShareAccess,
			uint OpenOptions
			);

		[DllImport("ntdll.dll")]
		static extern uint NtReadFile(
			nint FileHandle,
			nint Event,
			nint ApcRoutine,
			nint ApcContext,
			out IO_STATUS_BLOCK IoStatusBlock,
			byte[] Buffer,
			uint Length,
			ref long ByteOffset,
			nint Key
			);
		[DllImport("ntdll.dll")]
		static extern uint NtReadFile(
			nint FileHandle,
			nint Event,
			nint ApcRoutine,
			nint ApcContext,
			out IO_STATUS_BLOCK IoStatusBlock,
			byte[] Buffer,
			uint Length,
			nint ByteOffset, 
			nint Key
			);
		[DllImport("ntdll.dll")]
		static extern uint NtQueryInformationFile(
			nint FileHandle,
			out IO_STATUS_BLOCK IoStatusBlock, 
			byte[] FileInformation, 
			uint Length, 
			uint FileInformationClass
			);
		[DllImport("ntdll.dll")]
		static extern uint NtSetInformationFile(
			nint FileHandle,
			out IO_STATUS_BLOCK IoStatusBlock,
			ref long FileInformation, 
			uint Length, 
			uint FileInformationClass
			);
		[DllImport("ntdll.dll")]
		static extern uint NtClose(nint Handle);

		
		/// <summary>
		/// Initializes a file object attributes structure.
		/// </summary>
		/// <param name="InitializedAttributes">file object attributes structure</param>
		/// <param name="ObjectName">name of the file which becomes the "object name"</param>
		/// <param name="Attributes">object attribute flags</param>
		/// <param name="RootDirectory">handle of a root directory for the object name</param>
		/// <param name="SecurityDescriptor">security descriptor for the object</param>
		private static unsafe void InitializeObjectAttributes(out OBJECT_ATTRIBUTES InitializedAttributes, ref UNICODE_STRING ObjectName, uint Attributes, nint RootDirectory, nint SecurityDescriptor)
		{
			fixed( UNICODE_STRING* pObjectName =  &ObjectName )
			{
				// NtOpenFile expects Length to equal the structure size.
				InitializedAttributes.Length					= sizeof(OBJECT_ATTRIBUTES);
				InitializedAttributes.RootDirectory			= RootDirectory;
				InitializedAttributes.Attributes				= Attributes;
				InitializedAttributes.ObjectName				= (System.IntPtr)pObjectName;
				InitializedAttributes.SecurityDescriptor		= SecurityDescriptor;
				InitializedAttributes.SecurityQualityOfService	= NULL;
			}
		}
		
		#region Win32 API declarations for Unicode(too heavy process)
		[System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern IntPtr CreateFile (
			string lpFileName, // file name
			int  dwDesiredAccess, // access mode
			int dwShareMode, // share mode
			int lpSecurityAttributes, // SD
			int dwCreationDisposition, // how to create
			int dwFlagsAndAttributes, // file attributes
			int hTemplateFile // handle to template file
			);

		[System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
		private static extern int ReadFile (
			IntPtr hFile, // handle to file
			byte[] lpBuffer, // data buffer
			uint nNumberOfBytesToRead, // number of bytes to read
			out uint lpNumberOfBytesRead, // number of bytes read
			int lpOverlapped // overlapped buffer
			);

		[System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
		private static extern int ReadFile (
			IntPtr hFile, // handle to file
			ref uint lpBuffer, // data buffer
			uint nNumberOfBytesToRead, // number of bytes to read
			out uint lpNumberOfBytesRead, // number of bytes read
			int lpOverlapped // overlapped buffer
			);

		[System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
		private static extern int WriteFile (
			IntPtr hFile, // handle to file
			byte[] lpBuffer, // data buffer
			uint nNumberOfBytesToWrite, // number of bytes to write
			out uint lpNumberOfBytesWritten, // number of bytes written
			int lpOverlapped // overlapped buffer
			);

		[System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
		private static extern uint SetFilePointer (
			IntPtr hFile, // file handle
			int lDistanceToMove, // bytes to move pointer
			int lpDistanceToMoveHigh, // bytes to move pointer
			int dwMoveMethod // starting point
			);

		[System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
		private static extern int SetFilePointerEx (
			IntPtr hFile, // file handle
			Int64 liDistanceToMove, // bytes to move pointer
			IntPtr nullPointer,		// null pointer
			int dwMoveMethod // starting point
			);

		[System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
		private static extern int SetFilePointerEx (
			IntPtr hFile, // file handle
			Int64 liDistanceToMove, // bytes to move pointer
			out Int64   lpNewFilePointer,	// new file pointer
			int dwMoveMethod // starting point
			);

		[System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
		private static extern int GetFileSizeEx (
			IntPtr hFile, // file handle
			out Int64 lpFileSize 
			);

		[System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
		private static extern int CloseHandle (
			IntPtr hObject // handle to object
			);

		#endregion

		#region Public Method

		/// <summary>
		/// Gets the sampling frequency of mp3 file.
		/// </summary>
		public static uint SamplingFrequency { get { return uSamplingFrequency; } }

		/// <summary>
		/// Gets the bitrate of mp3 file.
		/// </summary>
		public static uint BitRate { get { return uBitRate; } }

		/// <summary>
		/// Gets the channels of mp3 file.
		/// </summary>
		public static uint Channels { get { return uChannels; } }

		/// <summary>
		/// Gets the encoding type of mp3 file.
		/// </summary>
		public static uint Encoding { get { return uEncoding; } }

		/// <summary>
		/// Gets the streams size of mp3 file.
		/// </summary>
		public static long StreamSize { get { return uStreamSize; } }

		/// <summary>
		/// Gets the time duration of mp3 file.
		/// </summary>
		public static long TimeDuration { get { return uTimeDuration; } }

		/// <summary>
		/// Gets the dos loader class identifier value.
		/// </summary>
		public static int DosLoader { get { return DOS_LOADER; } }

		/// <summary>
		/// Gets the wave file name used for converting an mp3 file.
		/// </summary>
		/// <param name="audioFile">audio file</param>
		/// <param name="waveFile">converted wave file</param>
		/// <returns>converting result</returns>
		public static int ConvertToWaveA01(string audioFile, out string waveFile)
		{
			int iStatus;

			// wave file is placed in the temporary folder as track01.wav
			waveFile = Path.GetTempPath() + "track01.wav";
			// No conversion happens here. Only the path is built, and the result is always
			// DOS_LOADER (1).
			iStatus = DosLoader;
			return iStatus;
		}

		/// <summary>
		/// Reads tag values in file header.
		/// </summary>
		/// <param name="metaFile">input a mp3 file to read</param>
		/// <param name="metaData">true if tag data is to be read</param>
		/// <param name="timeDuration">true if stream values are to be read</param>
		/// <returns>decoding result</returns>
		public static uint GetFileFormat(string metaFile, bool metaData, bool timeDuration)
		{
			uint  uStatus = 0;

			if (metaData == true)
			{
				uStatus = ReadID3v1(metaFile);
			}
			if (metaData == true)
			{
				// Only the status of the last read performed is returned. An ID3v1 failure is
				// overwritten by the ID3v2 result.
				uStatus = ReadID3(metaFile);
			}

			if (timeDuration == true)
			{
				// Only the stream values are reset, and only when the header is about to be read.
				// Tag values decoded above are kept.
				ClearTagValues();

				uStatus = ReadMp3Header(metaFile);
			}

			return uStatus;
		}

		/// <summary>
		/// Initiates all tag values.
		/// </summary>
		private static void ClearTagValues()
		{
			uSamplingFrequency	= 0;
			uBitRate			= 0;
			uChannels			= 0;
			uEncoding			= 0;
			uStreamSize			= 0;
			uTimeDuration		= 0;
		}


		#endregion

		#region Read Functions
		/// <summary>
		/// reads ID3v1 tag.
		/// </summary>
		/// <param name="mp3File">mp3 file</param>
		private static uint ReadID3v1(string mp3File)
		{
			uint uStatus;
			UNICODE_STRING		ObjectName;
			nint pName = Marshal.StringToHGlobalUni(mp3File);
			RtlInitUnicodeString(out ObjectName, pName);

			OBJECT_ATTRIBUTES	ObjectAttributes;
			InitializeObjectAttributes(out ObjectAttributes, ref ObjectName, 0, NULL, NULL);

			uint DesiredAccess						= (uint)((int)SYNCHRONIZE | FILE_READ_DATA);
			uint OpenOptions						= (uint)((int)FILE_SYNCHRONOUS_IO_NONALERT | FILE_NON_DIRECTORY_FILE | FILE_RANDOM_ACCESS);
			IO_STATUS_BLOCK	IoStatusBlock;
			nint hFile								= NULL;

			uStatus = NtOpenFile(
				out			hFile,
				DesiredAccess,
				ref			ObjectAttributes,
				out			IoStatusBlock,
				FILE_SHARE_READ,
				OpenOptions
				);
			// The UNICODE_STRING points into this unmanaged copy, so it must be freed only after
			// NtOpenFile has returned.
			Marshal.FreeHGlobal(pName);
			if(uStatus == STATUS_SUCCESS)
			{
				// NtReadFile is given no offset, and the handle was opened for synchronous I/O, so
				// the read starts at the current file position set by this seek: the last 128
				// bytes.
				SetFilePointerEx(hFile, -128, NULL, FILE_END);
				uint Length =  128;
				byte[] Buffer = new byte[Length];
				uStatus = NtReadFile(
					hFile,
					NULL,
					NULL,
					NULL,
					out IoStatusBlock,
					Buffer,
					Length,
					NULL, 
					NULL
					);
				if(uStatus == STATUS_SUCCESS)
				{
					uint uTag = BitConverter.ToUInt32(Buffer, 0);
					// The low three bytes of a little-endian read are the first three file bytes.
					// The fourth byte belongs to the tag body, so it is masked off before the
					// comparison.
					uTag &= 0x00ffffff;
					if (uTag == TAG)
					{
						IDTag.DecodeChunkID3(Buffer, Length);
					}
				}
				NtClose(hFile);
			}
			return uStatus;
		}
		
		/// <summary>
		/// reads ID3 tag.
		/// </summary>
		/// <param name="mp3File">mp3 file</param>
		private static uint ReadID3(string mp3File)
		{
			uint uStatus;
			IO_STATUS_BLOCK	IoStatusBlock;

			UNICODE_STRING		ObjectName;
			RtlInitUnicodeString(out ObjectName, mp3File);

			OBJECT_ATTRIBUTES	ObjectAttributes;
			InitializeObjectAttributes(out ObjectAttributes, ref ObjectName, 0, NULL, NULL);

			// handling file like this, it doesn't occurre ERROR_SHARING_VIOLATION
			uint DesiredAccess						= (uint)((int)SYNCHRONIZE | FILE_READ_DATA);
			uint OpenOptions						= (uint)((int)FILE_SYNCHRONOUS_IO_NONALERT | FILE_NON_DIRECTORY_FILE | FILE_SEQUENTIAL_ONLY);
			nint hFile								= NULL;

			uStatus = NtOpenFile(
				out			hFile,
				DesiredAccess,
				ref			ObjectAttributes,
				out			IoStatusBlock,
				FILE_SHARE_READ,
				OpenOptions
				);
			if(uStatus != STATUS_SUCCESS)
			{
				return uStatus;
			}
			
			byte[] bHeader = new byte[10];
			uStatus = NtReadFile(
				hFile,
				NULL,
				NULL,
				NULL,
				out IoStatusBlock,
				bHeader,
				10,
				NULL, 
				NULL
				);
			if(uStatus != STATUS_SUCCESS)
			{
				NtClose(hFile);
				return uStatus;
			}
			
			uint uTag = BitConverter.ToUInt32(bHeader, 0);
			uTag &= 0x00ffffff;
			if (uTag != ID3)
			{
				NtClose(hFile);
				return STATUS_NOT_FOUND;
			}
			
			uTag  = bHeader[3];
			uTag |= bHeader[4];
			uTag |= bHeader[5];
			uint uPos = IDTag.ToBint28(bHeader, 6);
			// Bytes 6..9 hold the syncsafe tag size, which excludes the 10-byte header. Adding 10
			// gives the whole tag, which is clamped to the file size.
			uint uLength = uPos + 10;
			Int64 lFileSize;
			if (GetFileSizeEx(hFile, out lFileSize) != 0 && uLength > lFileSize)
			{
				uLength = (uint)lFileSize;
			}
			byte[] Buffer = new byte[uLength];
			// Reading from offset 0 includes the header again, so the decoder receives the tag
			// starting with "ID3".
			Int64 Offset = 0;
			uStatus = NtReadFile(
				hFile,
				NULL,
				NULL,
				NULL,
				out IoStatusBlock,
				Buffer,
				uLength,
				ref Offset, 
				NULL
				);
			if(uStatus != STATUS_SUCCESS)
			{
				NtClose(hFile);
				return uStatus;
			}

			NtClose(hFile);
			IDTag.DecodeChunkID3(Buffer, uLength);
			return STATUS_SUCCESS;
		}

		/// <summary>
		/// Reads mp3 header.
		/// </summary>
		/// <param name="mp3File">mp3 file</param>
		private static uint ReadMp3Header(string mp3File)
		{
			uint	uStatus;
			UNICODE_STRING		ObjectName;
			RtlInitUnicodeString(out ObjectName, mp3File);

			OBJECT_ATTRIBUTES	ObjectAttributes;
			InitializeObjectAttributes(out ObjectAttributes, ref ObjectName, 0, NULL, NULL);

			uint DesiredAccess						= (uint)((int)SYNCHRONIZE | FILE_READ_DATA);
			uint OpenOptions						= (uint)((int)FILE_SYNCHRONOUS_IO_NONALERT | FILE_NON_DIRECTORY_FILE | FILE_RANDOM_ACCESS);
			IO_STATUS_BLOCK	IoStatusBlock;
			nint hFile								= NULL;

			uStatus = NtOpenFile(
				out			hFile,
				DesiredAccess,
				ref			ObjectAttributes,
				out			IoStatusBlock,
				FILE_SHARE_READ,
				OpenOptions);
			if (uStatus == STATUS_SUCCESS)
			{
				{
					// Seek at begin file position after tag.
					int iRet = SetAtFirstFramePosition(hFile);
					if (iRet == 0)
					{
						uStatus = 0xC0000024; // STATUS_OBJECT_TYPE_MISMATCH
					}
					else
					{
						// Read file
						Int64 lFileSize;
						iRet = GetFileSizeEx(hFile, out lFileSize);
						Int64 DistanceToMove;
						// A zero move with FILE_CURRENT only reports where SetAtFirstFramePosition
						// left the pointer.
						iRet = SetFilePointerEx(hFile, 0, out DistanceToMove, FILE_CURRENT);
						// Ignore last part which has a tag. 
						Int64 lRemain = lFileSize - DistanceToMove - 128;
						uint  uLength = (uint)(lRemain > 0 ? lRemain : 0);
						byte[] Buffer = new byte[uLength];
						
						// Header data
						uint uHeader;
						uint uFirstHeader			= 0;
						uint lFilePos				= 0;
						int bComplete				= 0;
						uint uHeaderLength;
						uint uType					= 1;
						uint uLayerDescription;
						uint uBitRateIndex;
						uint uTempBitRate			= 0;
						uint uSumBitRate			= 0;
						uint uSamplingIndex;
						uint uTemSamplingFrequency	= 0;
						uint uPadding;
						uint uChannelMode			= 0;

						// column table = BitRate
						uint[,] bBitRateTable = new uint[5, 16]  {
																	 {0,32 ,64 ,96 ,128,160,192,224,256,288,320,352,384,416,448,0},
																	 {0,32 ,48 ,56 ,64 ,80 ,96 ,112,128,160,192,224,256,320,384,0},
																	 {0,32 ,40 ,48 ,56 ,64 ,80 ,96 ,112,128,160,192,224,256,320,0},
																	 {0,32 ,48 ,56 ,64 ,80 ,96 ,112,128,144,160,176,192,224,256,0},
																	 {0,8  ,16 ,24 ,32 ,40 ,48 ,56 ,64 ,80 ,96 ,112,128,144,160,0}
																 };
						// column table = SamplingFreq
						uint[,] bSamplingFreqTable = new uint[4, 4]	{
																		{11025,12000,8000 ,0},
																		{0    ,0    ,0    ,0},
																		{22050,24000,16000,0},
																		{44100,48000,32000,0}
																	};

						uStatus = NtReadFile(
							hFile,
							NULL,
							NULL,
							NULL,
							out IoStatusBlock,
							Buffer,
							uLength,
							NULL, 
							NULL
							);
						if (uStatus == STATUS_SUCCESS)
						{
							int i;
							while (true)
							{
								if (lFilePos >= uLength)
									break;
								if (uLength - lFilePos < 4)
									break;
		
								uHeader  = Buffer[lFilePos];
								uHeader <<= 8;
								uHeader |= Buffer[lFilePos + 1];
								// The top 11 bits of the first two bytes must all be set (0x7ff)
								// for a frame sync. Anything else ends the walk and marks the
								// parse as incomplete.
								uHeader >>= 5;
								if (uHeader != 0x7ff)
								{
									bComplete = 1;	// in parser state
									break;
								}

								uFirstHeader ++;
								uHeader  = Buffer[lFilePos + 1];
								// MPEG version ID
								uLayerDescription  = uHeader & 24;
								uLayerDescription >>= 3;
								// Layer description
								uType = uHeader & 6;
								uType >>= 1;
								// Bit rate
								uHeader = Buffer[lFilePos + 2];
								uBitRateIndex = uHeader & 0xf0;
								uBitRateIndex >>= 4;
								// Row choice in the bitrate table: version 3 (MPEG-1) uses rows 0,
								// 1 and 2 for layer field 3, 2 and 1. Versions 2 and 0 use row 3
								// for layer field 3 and row 4 for fields 2 and 1. Every other
								// combination falls back to row 0.
								i = 0;
								if (uLayerDescription == 3)
								{
									switch (uType)
									{
										case 3:
											i = 0;
											break;

										case 2:
											i = 1;
											break;

										case 1:
											i = 2;
											break;

										default:
											i = 0;
											break;
									}
								}

								if (uLayerDescription == 2)
								{
									switch (uType)
									{
										case 3:
											i = 3;
											break;

										case 2:
											i = 4;
											break;

										case 1:
											i = 4;
											break;

										default:
											i = 0;
											break;
									}
								}

								if(uLayerDescription == 0)
								{
									switch (uType)
									{
										case 3:
											i = 3;
											break;

										case 2:
											i = 4;
											break;

										case 1:
											i = 4;
											break;

										default:
											i = 0;
											break;
									}
								}

								uTempBitRate = bBitRateTable[i,uBitRateIndex];
								// All frame rates are OR-ed together. The final check accepts the
								// last rate only when no earlier frame set a bit outside it.
								// Otherwise 0xfffffffe is reported.
								uSumBitRate |= uTempBitRate;

								// Samping Freq
								uSamplingIndex  = uHeader & 12;
								uSamplingIndex >>= 2;
								// Rows follow the version field, so row 1 is all zeros. Column 3
								// is zero in every row, so either case stops the walk.
								uTemSamplingFrequency = bSamplingFreqTable[uLayerDescription,uSamplingIndex];
								if (uTemSamplingFrequency == 0)
								{
									bComplete = 1;	// in parser state
									break;
								}
	
								// Padding bit
								uPadding  = uHeader & 2;
								uPadding >>= 1;
								// Frame length
								uHeaderLength = 0;
								switch(uType)
								{
									// layer3 || layer2
									case 2:
									case 1:
										// For example, 144 * 128 kbps * 1000 / 44100 = 417 bytes
										// plus padding. Layer field 1 outside version 3 uses 72
										// instead of 144.
										uHeaderLength = (((uType == 1 && uLayerDescription != 3) ? 72u : 144u) * uTempBitRate * 1000 / uTemSamplingFrequency) + uPadding;
										break;

									// layer1
									case 3:
										// Layer field 3 counts in 4-byte slots: (12 * bitrate *
										// 1000 / frequency + padding) * 4.
										uHeaderLength = (((12 * uTempBitRate * 1000) / uTemSamplingFrequency) + uPadding) * 4;
										break;

									default:
										break;
								}

								// Channel mode
								uHeader = Buffer[lFilePos + 3];
								uChannelMode = uHeader & 192;
								uChannelMode >>= 6;

								// Bitrate index 0 and 15 map to 0 in the table, which yields a
								// zero length. The walk must stop there, or it would never
								// advance.
								if (uHeaderLength == 0)
								{
									bComplete = 1;	// in parser state
									break;
								}

								// Move pointer
								lFilePos += uHeaderLength;
							} // while

							// Free memory
							Buffer = null;


							// Channels
							uChannels = 2;
							// Channel mode and sampling frequency come from the last frame
							// examined. Mode 3 is single channel.
							if(uChannelMode == 3)
							{
								uChannels = 1;
							}

							// Sampling frequency
							uSamplingFrequency = uTemSamplingFrequency;

							// BitRate
							uBitRate = 0xfffffffe;
							if (uTempBitRate == uSumBitRate)
							{
								uBitRate = uTempBitRate;
							}


							if (bComplete == 0 && uSamplingFrequency != 0)
							{
								// samples per frame
								uint	uSamplingLength = 1152;	// layer3 || layer2
								switch (uType)
								{
									// layer3 || layer2
									case 2:
									case 1:
										// Samples per frame: 576 for layer field 1 below 32000 Hz,
										// otherwise 1152, and 384 for layer field 3.
										uSamplingLength = (uType == 1 && uSamplingFrequency < 32000) ? 576u : 1152u;
										break;

									// layer1
									case 3:
										uSamplingLength = 384;
										break;

									default:
										break;
								}
									
								
								// to 100 nanosecond units
								Int64 msec = (uFirstHeader * uSamplingLength);
								// Units are 100 ns. For example, 1000 frames * 1152 samples at
								// 44100 Hz gives 261224489, about 26.1 s.
								msec *= 10000000;
								msec = msec / uSamplingFrequency;
	
								uTimeDuration = msec;

								// stream size
								msec = uBitDepth >> 3;
								msec *= uFirstHeader;
								msec *= uSamplingLength;
	
								msec *= uChannels;
								uStreamSize = msec;
							} // if (bComplete == 0)

							if (bComplete != 0)
							{
								// If the walk ended early, the size falls back to the byte count
								// read from the file times 8.
								uStreamSize = uLength * 8;
							}
							uEncoding = 44 - 2;
							
						}	// if (uStatus == 0)

					}	// if (iRet == 0)

				}
				NtClose(hFile);
			}

			return uStatus;
		}

		/// <summary>
		/// Sets file pointer at first frame.
		/// </summary>
		/// <param name="hfile">The handle of target file.</param>
		private static int SetAtFirstFramePosition(nint hfile)
		{
			int iRet, iFirst;
			uint uFrame;
			uint lpNumberOfBytesRead;
			byte[] bTag = new byte[16];
			uint uPos;
			int iResult = 0;
			
			// search to read buffer
			while (true)
			{
				iRet = ReadFile(hfile, bTag, 16, out lpNumberOfBytesRead, 0);
				// A short read at end of file ends the search with 0, which the caller reports as
				// STATUS_OBJECT_TYPE_MISMATCH.
				if (lpNumberOfBytesRead != 16)
					break;

				uFrame  = bTag[0];
				uFrame <<= 8;
				uFrame |= bTag[1];
				uFrame >>= 5;
				if (uFrame == 0x7ff)
				{
					// FFF : Frame data
					SetFilePointer(hfile, -16, 0, FILE_CURRENT);
					iResult = 1;
					break;
				}

				uFrame  = bTag[0];
				uFrame <<= 8;
				uFrame |= bTag[1];
				uFrame <<= 8;
				uFrame |= bTag[2];
				// The three bytes are compared in file order here, unlike the ID3 constant, which
				// is matched against a little-endian integer.
				if (uFrame == 0x494433)	// ID3
				{
					uPos = bTag[6];
					uPos <<= 7;
					uPos |= bTag[7];
					uPos <<= 7;
					uPos |= bTag[8];
					uPos <<= 7;
					uPos |= bTag[9];
					// The pointer is already 16 bytes past the tag start, so moving by size - 16 +
					// 10 lands right after the 10-byte header plus the tag body. For example, a
					// tag size of 1000 moves 994 bytes, from offset 16 to 1010.
					uPos  = (uPos - 0x10) + 10;
					SetFilePointer(hfile, (int)uPos, 0, FILE_CURRENT);
				}
				else
				{
					SetFilePointer(hfile, -16, 0, FILE_CURRENT);
					// Anything that is neither a frame sync nor an ID3 header is skipped one line
					// at a time. If no line feed is found, the search stops with iResult still 0.
					iFirst = ReadffmpegString(hfile);
					if (iFirst == 0)
						break;
				}
			}
			
			return iResult;
		}

		/// <summary>
		/// Moves the file pointer behind the next line feed.
		/// </summary>
		/// 
		/// <param name="hfile">The handle of target file.</param>
		private static int ReadffmpegString(nint hfile) 
		{
			nint pDistanceToMoveLow = IntPtr.Zero;
			Int64 liFilePosition = 0;
			byte[] bffmpeg;
			uint Length,Result;
			int res;
			int i;

			Length = 256;
			bffmpeg = new byte[Length];
			bool bHit = false;
			// The buffer starts zeroed and i starts at its last slot, so the first check fails and
			// i wraps to Length, which forces the first real read before any data is examined.
			i = (int)(Length - 1);
			while(true)
			{
				res = (int)bffmpeg[i];
				if (res == 0x0a)
				{	
					bHit = true;
					break;
				}
				i++;
				if (i == Length)
				{
					i = 0;
					// The position is taken before each block read, so block start + i + 1 is the
					// byte just after the line feed.
					SetFilePointerEx(hfile, 0, out liFilePosition, FILE_CURRENT);
					res = ReadFile(hfile, bffmpeg, Length, out Result, 0);
					// A short read ends the search without looking at that final partial block, so
					// a line feed in the last bytes of the file is not found and 0 is returned.
					if (Result != Length)
					{
						break;
					}
				}
			}

			if (!bHit)
				return 0;

			liFilePosition = liFilePosition + i + 1;
			res = SetFilePointerEx(hfile, liFilePosition, pDistanceToMoveLow, FILE_BEGIN);

			return 1;
		}
		
		/// <summary>
		/// Read mp3 header A01
		/// </summary>
		/// <param name="mp3File">mp3 file</param>
		private static int ReadMp3HeaderA01(string mp3File) 
		{
			int		iStatus = 0;
			uint	uLength = 0;
			uint	uByteRead = 0;
			string sTag;
			byte[] bHeader = new byte[16];

			// Let's read file
			IntPtr hfile = IntPtr.Zero;
			hfile = CreateFile(mp3File, FILE_READ_DATA, // open for reading 
				FILE_SHARE_READ,		// share for reading 
				0,	// no security 
				OPEN_EXISTING,			// existing file only 
				0,						// no attributes 
				0);						// no attr. template 

			// -1 is INVALID_HANDLE_VALUE.
			if (hfile.ToInt32() == -1) // could not open file 
				return 0; 
			else 
			{
				// Check TAG
				iStatus = ReadFile(hfile, bHeader, 10, out uByteRead, 0);
				if (iStatus != 0)
				{
					sTag = ToString(bHeader, 3);
					if (sTag == "ID3")
					{
						uLength = bHeader[9];
						uByteRead = bHeader[8];
						uByteRead <<= 7;
						uLength |= uByteRead;
						uByteRead =bHeader[7];
						uByteRead <<= 14;
						uLength |= uByteRead;
						uByteRead = bHeader[6];
						uByteRead <<= 21;
						uLength |= uByteRead;
						// Ten header bytes have already been read, so skipping the tag size lands
						// right after the tag.
						SetFilePointer(hfile, (int)uLength, 0, FILE_CURRENT);
					}
					else
					{
						SetFilePointer(hfile, 0, 0 , FILE_BEGIN);
					}
					
					// searching  frame 4096byte / mp3
					uLength = 4096;
					bHeader = new byte[uLength];

					iStatus = ReadFile(hfile, bHeader, uLength, out uByteRead, 0);
					if (iStatus != 0)
					{
						// 11111111 111 !
						int iRet;
						int iHit = 0;
						bool bSuccess = false;

						// The scan stops one byte short so bHeader[iHit + 1] stays inside the
						// buffer.
						uLength -= 1;
						do
						{
							if (bHeader[iHit] == 0xff) // 28->11111111
							{
								iRet = bHeader[iHit + 1]; // 27->111 !
								iRet &= 0xe0;	// first heared
								if (iRet == 0xe0)	
								{
									bSuccess = true;
								}
							}

							if (bSuccess == true)
								break;
							
							iHit++;
						} while (iHit != uLength);
						
						if (bSuccess == true)
						{
							// The handle can be closed here because the rest is parsed from the
							// bytes already read.
							CloseHandle(hfile);
							// version capt!
							iHit += 1;
							iRet = bHeader[iHit];
							int iLayer  = iRet & 0x18;
							iLayer >>= 3;
							int iLayer_num  = iRet & 0x6;
							iLayer_num >>= 1;
							
							iHit += 1;
							iRet = bHeader[iHit];
							int iSample  = iRet & 0xf0;
							iSample >>= 4;	//order

							// table
							uint[,] uBitRateTable = new uint[5, 16]  {
								 {0,32 ,64 ,96 ,128,160,192,224,256,288,320,352,384,416,448,0},
								 {0,32 ,48 ,56 ,64 ,80 ,96 ,112,128,160,192,224,256,320,384,0},
								 {0,32 ,40 ,48 ,56 ,64 ,80 ,96 ,112,128,160,192,224,256,320,0},
								 {0,32 ,48 ,56 ,64 ,80 ,96 ,112,128,144,160,176,192,224,256,0},
								 {0,8  ,16 ,24 ,32 ,40 ,48 ,56 ,64 ,80 ,96 ,112,128,144,160,0}
							 };
							// Layer or version values not listed leave the row at 0.
							int iBitcase = 0;
							int iBit;
							if (iLayer == 3)
							{
								switch (iLayer_num)
								{
									case 3 :
										iBitcase = 0;
										break;
									case 2 :
										iBitcase = 1;
										break;
									case 1 :
										iBitcase = 2;
										break;
								}
							}

							if (iLayer == 2)
							{
								switch (iLayer_num)
								{
									case 3 :
										iBitcase = 3;
										break;
									case 2 :
										iBitcase = 4;
										break;
									case 1 :
										iBitcase = 4;
										break;
								}
							}

							if (iLayer == 0)
							{
								switch (iLayer_num)
								{
									case 3 :
										iBitcase = 3;
										break;
									case 2 :
										iBitcase = 4;
										break;
									case 1 :
										iBitcase = 4;
										break;
								}
							}

							iBit  = (int)(iRet & 0xc);
							iBit >>= 2;
							
							uint[,] uSamplingFreqTable = new uint[4, 4]	{{11025,12000,8000, 0}, {0,0,0,0}, {22050,24000,16000,0}, {44100,48000,32000,0}};

							// "ChannelMode"
							iHit += 1;
							iRet = bHeader[iHit];
							int iChannel  = iRet & 0xc0;
							iChannel >>= 6;

							uChannels = 2;
							if (iChannel == 3)
							{
								uChannels = 1;
							}
							uBitRate = uBitRateTable[iBitcase,iSample];
							uSamplingFrequency = uSamplingFreqTable[iLayer,iBit];
	
							return 1;
						}
					}
				}
				
			}
			CloseHandle(hfile);
			return 0;
		}

		/// <summary>
		/// Converts array of byte to string.
		/// </summary>
		/// <param name="data">string with only adding null code</param>
		/// <param name="length">length of string</param>
		/// <returns>string has max length</returns>
		private static string ToString(byte[] data, int length)
		{
			string sRet;
			// Decodes with the system default code page and trims NULs from both ends.
			sRet = System.Text.Encoding.Default.GetString(data, 0, length);
			char[] ts = {'\0'};
			return sRet.Trim(ts);
		}

		#endregion

	}
}
