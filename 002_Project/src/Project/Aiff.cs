using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace Project
{
	internal static partial class Aiff
	{

		/// <summary>
		/// Win32 entry points that do the file I/O on a raw handle; the calling methods check the
		/// handle from CreateFile against -1, and read results through the count returned in the
		/// out parameter rather than through the return value.
		/// </summary>
		[DllImport("kernel32.dll", EntryPoint = "CreateFile", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern IntPtr CreateFile(string lpFileName, int dwDesiredAccess, int dwShareMode, int lpSecurityAttributes, int dwCreationDisposition, int dwFlagsAndAttributes, int hTemplateFile);
		[DllImport("kernel32.dll", EntryPoint = "ReadFile", SetLastError = true)]
		private static extern int ReadFile(IntPtr hFile, byte[] lpBuffer, uint nNumberOfBytesToRead, out uint lpNumberOfBytesRead, int lpOverlapped);
		[DllImport("kernel32.dll", EntryPoint = "SetFilePointerEx", SetLastError = true)]
		private static extern int SetFilePointerEx(IntPtr hFile, long liDistanceToMove, int nullPointer, int dwMoveMethod);
		/// <summary>
		/// This second SetFilePointerEx overload reports the new position through the ref argument;
		/// the readers in this class use the overload above, which passes 0 for that pointer.
		/// </summary>
		[DllImport("kernel32.dll", EntryPoint = "SetFilePointerEx", SetLastError = true)]
		private static extern int SetFilePointerEx(IntPtr hFile, long liDistanceToMove, ref long lpNewFilePointer, int dwMoveMethod);
		[DllImport("kernel32.dll", EntryPoint = "CloseHandle", SetLastError = true)]
		private static extern int CloseHandle(IntPtr hObject);
		[DllImport("kernel32.dll", EntryPoint = "GetDiskFreeSpace", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern int GetDiskFreeSpace(string lpRootPathName,uint zero1, ref uint lpBytesPerSector, uint zero2, uint zero3);
		[DllImport("kernel32.dll", EntryPoint = "GetFileSizeEx", SetLastError = true)]
		private static extern int GetFileSizeEx(IntPtr hFile, out long lpFileSize);
		/// <summary>
		/// Bound with a 64-bit integer destination, so callers pass a native buffer address (the
		/// running write index) and raw bytes are copied straight into unmanaged memory.
		/// </summary>
		[DllImport("msvcrt.dll", EntryPoint = "memcpy")]
		private static extern void memcpy(long dest, byte[] src, uint count);
		[DllImport("kernel32.dll", EntryPoint = "GetTickCount")]
		private static extern uint GetTickCount();
		/// <summary>
		/// Called by the big-endian decoders with the destination address, the source bytes, the
		/// byte count and the sample bit depth.
		/// </summary>
		[DllImport("utility.dll", EntryPoint = "ChangeEndian")]
		private static extern void ChangeEndian(Int64 Destination, byte[] Source, Int64 Length, uint BitDepth);

		private const ushort WAVE_FORMAT_PCM = 0x0001;

		//used in win32 api
        private const int FILE_READ_DATA = 0x00000001;
        private const int FILE_WRITE_DATA = 0x00000002;
        private const int FILE_SHARE_READ = 0x00000001;
        private const int FILE_SHARE_WRITE = 0x00000002;
		private const int CREATE_ALWAYS = 2;
        private const int OPEN_EXISTING = 3;
        private const int FILE_BEGIN = 0;
        private const int FILE_CURRENT = 1;
        private const int FILE_END = 2;
        private const int ERROR_BAD_FORMAT = 11;
        /// <summary>
        /// Last error state, reset by ClearLastError at the start of FillSharedBuffer and read back
        /// through GetLastError.
        /// </summary>
        private static int uLastError = 0;
        private static string uLastErrorDescription = null;

		//aiff specifics
		private static uint uSamplingFrequency = 0;
		private static uint uBitDepth = 0;
		
		/// <summary>
		/// Backed by uSamplingFrequency, which only GetMetaData and ClearTagValues write;
		/// FillSharedBuffer returns its rate through its ref parameter instead.
		/// </summary>
		public static uint SamplingFrequency
		{
			get { return Aiff.uSamplingFrequency; }
		}
		
		public static uint BitDepth
		{
			get { return Aiff.uBitDepth; }
		}
		
		/// <summary>
		/// Set only by GetMetaData, from the FORM type: "AIFF" for AIFF or a bare COMM start,
		/// "AIFF-C" for AIFC.
		/// </summary>
		private static string uEncoding = "";
		public static string Encoding
		{
			get { return uEncoding; }
		}

		/// <summary>
		/// Returns the last error code and passes its text out through the ref argument; both stay
		/// as they are until the next Clear or Set.
		/// </summary>
		public static int GetLastError(ref string ErrorDescription)
		{
			ErrorDescription = uLastErrorDescription;
			return uLastError;
		}

		/// <summary>
		/// When AddWin32Description is true, a few Win32 codes are mapped to text and the mapped
		/// text is added to the caller's description.
		/// </summary>
		private static void SetLastError(int ErrorNumber, string ErrorDescription, bool AddWin32Description)
		{
			uLastError = ErrorNumber;
			uLastErrorDescription = ErrorDescription;
			if (AddWin32Description == false)
				return;
			string szError = "";

			switch (ErrorNumber)
			{
				case 2:
					szError = "File not found";
					break;
				case 3:
					szError = "Path not found";
					break;
				case 4:
					szError = "Too many open files";
					break;
				case 5:
					szError = "Access denied";
					break;
				case 14:
					szError = "Out of memory";
					break;
				default:
					szError = "Unspecified error code:" + ErrorNumber.ToString();
					break;
			}

			// Appends the mapped text in brackets on a new line, so code 2 with "Unable to open
			// Aiff file." gives "Unable to open Aiff file.\r\n[File not found]".
			if (uLastErrorDescription == "")
			{
				uLastErrorDescription = szError;
			}
			else
			{
				uLastErrorDescription = uLastErrorDescription + "\r\n[" + szError + "]";
			}
		}

		private static void ClearLastError()
		{
			uLastError = 0;
			uLastErrorDescription = "";
		}
		
		private static bool uIs64 = true;
		private static bool uIs86 = false;
		/// <summary>
		/// Sets the two flags from the pointer size: 4 bytes means a 32-bit process, 8 bytes a
		/// 64-bit one; any other size leaves them unchanged.
		/// </summary>
		public static void InitPrivateVar()
		{
			switch (IntPtr.Size) {
		       case 4:
		           uIs64 = false;
		           uIs86 = true;
		           break;
		       case 8:
		           uIs64 = true;
		           uIs86 = false;
		           break;
		   }
		}
		
		/// <summary>
		/// Walks the chunks of an AIFF/AIFC file, returns the rate and bit depth through the ref
		/// arguments, and streams the SSND sample bytes into a new PCM buffer; returns 1 when the
		/// chunk loop ends and 0 on an open failure, a bad header or a failed load.
		/// </summary>
		public static int FillSharedBuffer(string fileName, ref uint SamplingFrequency, ref uint BitDepth)
		{
			ClearLastError();
			IntPtr hfile = Aiff.CreateFile(fileName, FILE_READ_DATA, FILE_SHARE_READ, 0, OPEN_EXISTING, 0, 0);
			if (hfile.ToInt32() == -1)
			{
				SetLastError(Marshal.GetLastWin32Error(), "Unable to open Aiff file.", true);
				return 0;
			}
			
			String ChunksID = String.Empty;
			Aiff.ReadString(hfile, 4, ref ChunksID);
			
			
			// A file must start with "FORM", a 4-byte big-endian size and a 4-byte form type; the
			// size read here is then reused as the per-chunk size.
			if (ChunksID != "FORM")
			{
				SetLastError(ERROR_BAD_FORMAT, "Is not an Aiff format.", false);
			}
			else
			{
				uint ChunkSize = 0;
				Aiff.ReadUInt(hfile, (uint)4, ref ChunkSize);
				
				String ChunksType = String.Empty;
				Aiff.ReadString(hfile, (uint)4, ref ChunksType);

                // AIFF samples are big-endian; for AIFC this starts as false and the compression
                // type in COMM can change it.
                bool BigEndian = true;
				switch (ChunksType)
				{
					case "AIFF":
						break;
					case "AIFC":
						BigEndian = false;
						break;
					// A file whose form type slot holds "COMM" is rewound 4 bytes so that the
					// chunk loop reads those bytes again as the chunk ID.
					case "COMM":
						  SetFilePointerEx(hfile, -4, 0, FILE_CURRENT);
						 break;
					default:
						SetLastError(ERROR_BAD_FORMAT, "Is not an Aiff format.", false);
						goto LExitFunction;
				}
				
				//format data
				UInt32 NumChannels = 0;
				UInt32 NumSampleFrames = 0;
				UInt32 SampleSize = 0;
				UInt32 SampleValue = 0;
				
				//SSND data
				UInt32 Offset = 0;
				UInt32 BlockSize = 0;

				// Each pass reads an ID and a big-endian size; the loop ends when either read gets
				// zero bytes, which at end of file gives a return of 1.
				while (true)
				{
					if (ReadString(hfile, 4, ref ChunksID) == 0)
						break;
					if (ReadUInt(hfile, 4, ref ChunkSize) == 0)
						break;

			        switch (ChunksID)
			        {
			            // The base COMM body is 18 bytes: channels (2), frames (4), sample size
			            // (2), and the rate as an 80-bit extended value (10).
			            case "COMM":

			                ReadUInt(hfile, 2, ref NumChannels);
			                ReadUInt(hfile, 4, ref NumSampleFrames);
			                ReadUInt(hfile, 2, ref SampleSize);
			                ReadExtended(hfile, ref SampleValue);

			                SamplingFrequency = SampleValue;
			                BitDepth = SampleSize;
			                uBitDepth = SampleSize;

						    // AIFC adds a 4-byte compression type, so 22 bytes are consumed;
						    // "sowt" marks little-endian samples, and every other type is treated
						    // as big-endian.
						    if (ChunksType == "AIFC" && ChunkSize >= 22)
						    {
						        string CompressionType = string.Empty;
						        ReadString(hfile, 4, ref CompressionType);
						        BigEndian = CompressionType != "sowt";
						        SetFilePointerEx(hfile, ChunkSize - 22, 0, FILE_CURRENT);
						    }
						    else if (ChunkSize > 18) SetFilePointerEx(hfile , ChunkSize - 18, 0, FILE_CURRENT);
						    break;
						// Sample decoding uses uBitDepth, so a COMM chunk has to come before this
						// chunk for the depth to belong to this file.
						case "SSN":
						case "SSND":

						    ReadUInt(hfile, 4, ref Offset);
						    ReadUInt(hfile, 4, ref BlockSize);

						    // Checking ChunkSize < 8 first keeps ChunkSize - 8 from wrapping as an
						    // unsigned value; the offset must fit in what is left.
						    if (ChunkSize < 8 || Offset > ChunkSize - 8)
						    {
						        SetLastError(ERROR_BAD_FORMAT, "Is not an Aiff format.", false);
						        goto LExitFunction;
						    }

						    // Removes the Offset and BlockSize fields and any leading offset
						    // bytes, so for ChunkSize 1000 and Offset 0, 992 sample bytes are
						    // loaded.
						    ChunkSize -= 8;
						    if (Offset != 0)
						    {
						        SetFilePointerEx(hfile, Offset, 0, FILE_CURRENT);
						        ChunkSize -= Offset;
						    }
						    if (LoadSSNDbloc(hfile, ChunkSize, NumChannels, BigEndian) == 0) goto LExitFunction;

						    break;
						
						// Text chunks are skipped along with their pad byte, because chunks are
						// stored at even lengths.
						case "NAME":
						case "AUTH":
						case "(c) ":
						case "ANNO":
						
						    if ((ChunkSize & 1) != 0)
						        ChunkSize += 1;
						    SetFilePointerEx(hfile, ChunkSize, 0, FILE_CURRENT);
						    break;

	
						// A chunk of odd size is followed by one pad byte, so a size of 7 moves
						// the pointer 8 bytes.
						default:
						    SetFilePointerEx(hfile, (long)ChunkSize + (ChunkSize & 1), 0, FILE_CURRENT);
						    break;
			        }
			    }
						
				Aiff.CloseHandle(hfile);
				return 1;
			}
			
			LExitFunction:
			Aiff.CloseHandle(hfile);
			
			return 0;
		}

		/// <summary>
		/// Reads blocSize bytes from the current file position in 12288-byte blocks and writes each
		/// block, converted by bit depth and byte order, into the PCM buffer; returns 0 only if the
		/// buffer can't be created.
		/// </summary>
		private static int LoadSSNDbloc(IntPtr hfile, UInt32 blocSize, UInt32 numChannels, bool BigEndian)
		{

			IntPtr pCurrentBuffer = PcmBuffer.CreatePcmBuffer(blocSize);
			if (pCurrentBuffer == IntPtr.Zero)
			    return 0;

			Int64 CurrentBuffer = pCurrentBuffer.ToInt64();
			
			// 12288 is a multiple of 8, so the tail padding below never writes past bufferTemp.
			uint blocLen = 1024*12;
			byte[] bufferTemp = new byte[blocLen];
			if (blocLen > blocSize) blocLen = blocSize;

			// Folds depth and byte order into one value: 16 or 24 for big-endian, 17 or 25 for
			// little-endian; any other depth is read but not written to the buffer.
			int bR = (int)uBitDepth;
			if (!BigEndian) bR += 1;

			UInt32 lengthRead = 0;
			UInt32 totalLengthRead = 0;
			
			UInt64 tickStart = GetTickCount();
			UInt64 nextTick = tickStart + 1000;

			// With blocSize 30000 there are 2 full blocks (24576 bytes) and a 5424-byte tail; when
			// blocSize is under 12288, blocLen equals blocSize and the single block leaves no
			// tail.
			int numBlocRead = (int)(blocSize/blocLen);
			int nbl = 0;
			for (; nbl != numBlocRead; nbl++)
			{
				// Each decoder advances CurrentBuffer by the block length, so successive blocks
				// are written one after another.
				ReadFile(hfile, bufferTemp, blocLen, out lengthRead, 0);
				totalLengthRead += lengthRead;
				
				switch (bR)
				{
					case 16://big endian
							DecodeBloc16A02(bufferTemp, blocLen, ref CurrentBuffer);
							break;
					case 17://little endian
							DecodeBlocLE(bufferTemp, blocLen, ref CurrentBuffer);
							break;
					case 24://big endian
							DecodeBloc24A02(bufferTemp, blocLen, ref CurrentBuffer);
							break;
					case 25://little endian
							DecodeBlocLE(bufferTemp, blocLen, ref CurrentBuffer);
							break;
				}

				// The progress value and Application.DoEvents are first called after about 1000
				// ms, then about every 680 ms, so the window keeps handling messages during a long
				// load.
				if (GetTickCount() > nextTick)
				{
				    UserConfig.SetProgressValue(totalLengthRead, blocSize);
				    Application.DoEvents();
				    nextTick = GetTickCount() + 680;
				}
			}
			
			blocLen = blocSize - (uint)numBlocRead * blocLen;

			if (blocLen == 0) return 1;

			ReadFile(hfile, bufferTemp, blocLen, out lengthRead, 0);
			totalLengthRead += lengthRead;
			
			Int64 blocLenNeeded = 0;
			// Only the 16-bit paths pad; a 5426-byte tail has remainder 2 and gets 6 zero bytes,
			// reaching 5432.
			if ((bR == 16) || (bR == 17))
			{
				blocLenNeeded = blocLen & 7;  // remainder of blocLen modulo 8; the buffer is padded with zeros up to a multiple of 8
				if (blocLenNeeded != 0)
				{
					for (long cl = 0; cl != 8 - blocLenNeeded; cl++)
					{
						bufferTemp[blocLen] = 0;
						blocLen += 1;
					}
				}
			}

			switch (bR)
			{
				case 16://big endian
						DecodeBloc16A02(bufferTemp, blocLen, ref CurrentBuffer);
						break;
				case 17://little endian
						 DecodeBlocLE(bufferTemp, blocLen, ref CurrentBuffer);
						 break;
				case 24://big endian
						DecodeBloc24A02(bufferTemp, blocLen, ref CurrentBuffer);
						break;
				case 25://little endian
						DecodeBlocLE(bufferTemp, blocLen, ref CurrentBuffer);
						break;

			}
			
			UInt64 tickEnd = GetTickCount();
			
			UInt64 tickdelta = tickEnd - tickStart;
			
			String myElapse = tickdelta.ToString() + "ms";
			String myText = "aiff LoadSSNDbloc: " + myElapse;
			
			return 1;
		}

        /// <summary>
        /// Hands the block to ChangeEndian at the current address with depth 16, then moves the
        /// index past the bytes it was given.
        /// </summary>
        private static void DecodeBloc16A02(byte[] Data, uint Length, ref Int64 pSoundBufferIndex)
        {
		    ChangeEndian( pSoundBufferIndex, Data, Length, 16);

            pSoundBufferIndex = pSoundBufferIndex + Length;
        }

        /// <summary>
        /// Little-endian data is copied as is, with no byte reordering.
        /// </summary>
        private static void DecodeBlocLE(byte[] Data, uint Length, ref Int64 pSoundBufferIndex)
        {
			memcpy(pSoundBufferIndex, Data, Length);
        
            pSoundBufferIndex = pSoundBufferIndex + Length;
        }

		private static void DecodeBloc24A02(byte[] Data, uint Length, ref Int64 pSoundBufferIndex)
        {
		    ChangeEndian( pSoundBufferIndex, Data, Length, 24);
		
            pSoundBufferIndex = pSoundBufferIndex + Length;
        }

		

		/// <summary>
		/// Turns each byte into one char, so a 4-byte ID like "FORM" comes back unchanged; returns
		/// 0 only when nothing was read.
		/// </summary>
		private static int ReadString(IntPtr hfile, uint Length, ref string stringValue)
		{
			byte[] ptrArray = new byte[Length];

			uint d = 0;

		    ReadFile(hfile, ptrArray, Length, out d, 0);

		    if (d == 0)
			{
				stringValue = "";
				return 0;
			}
		    // After a short read, the unread positions still hold zero and become '\0' characters.
		    System.Text.StringBuilder sb = new StringBuilder((int)Length);

            for (int i = 0; i != Length; i++)
		        sb.Append((char)ptrArray[i]);

		    stringValue = sb.ToString();
			return 1;	
		}
		
		
		/// <summary>
		/// Builds the value big-endian: the bytes 00 00 AC 44 give 0xAC44, which is 44100; Length
		/// must be at most 4 to fit a uint.
		/// </summary>
		private static int ReadUInt(IntPtr hfile, uint Length, ref uint uintValue)
		{
			uintValue = 0;
			byte[] ptrArray = new byte[Length];
			
			uint d = 0;
			
			ReadFile(hfile, ptrArray, Length, out d, 0);
			
			if (d == 0)
				return 0;
				
		    for (int i = 0; i != Length; i++)
		    {
		    	uintValue <<= 8;
		    	uintValue |= ptrArray[i];
		   	}
			return 1;
		}

        /// <summary>
        /// Turns an 80-bit extended float into its integer part, using only the sign-masked 15-bit
        /// exponent and the top 32 mantissa bits.
        /// </summary>
        private static int ReadExtended(IntPtr hfile, ref uint uintValue)
        {
            uintValue = 0;

            byte[] ptrArray = new byte[10];

            uint d = 0;

            ReadFile(hfile, ptrArray, 10, out d, 0);

            if (d == 0)
                return 0;

            int ic = 0;
            int exponent = 0;

            for (int i = 0; i != 2; i++)
            {
                exponent <<= 8;
                exponent |= ptrArray[ic];
                ic++;
                if (i == 0)
                    exponent &= 0x7f;
            }

            UInt64 mantissa = 0;
            for (int i = 0; i != 4; i++)
            {
                mantissa <<= 8;
                mantissa |= ptrArray[ic];
                ic++;
            }

            UInt64 lowMantissa2 = 0;
            for (int i = 0; i != 4; i++)
            {
                lowMantissa2 <<= 8;
                lowMantissa2 |= ptrArray[ic];
                ic++;
            }

            // Unbiases the exponent and turns it into a right shift: 40 0E AC 44 00... gives
            // exponent 0x400E, then 15, then -16, so the shift is 16, and 0xAC440000 >> 16 is
            // 44100.
            exponent -= 0x3fff;
            exponent -= 31;
            exponent = -exponent;
            mantissa >>= exponent;
            uintValue = (uint)mantissa;
            return 1;
        }

        
        /// <summary>
        /// Resets the values that GetMetaData fills, so a file that fails to parse leaves zeros and
        /// an empty encoding.
        /// </summary>
        private static void ClearTagValues()
        {
        	uSamplingFrequency = 0;
			uBitDepth = 0;
			uEncoding = "";
        }
        
        /// <summary>
        /// Fills encoding, bit depth, sample rate and title/artist tags without loading samples;
        /// returns 1 at end of chunks, and 0 if the open fails, which leaves the last error as it
        /// was.
        /// </summary>
        public static int GetMetaData(string metaFile)
		{  
			ClearTagValues();
			IntPtr hfile = new IntPtr(0);

		    hfile = CreateFile(metaFile, FILE_READ_DATA, FILE_SHARE_READ, 0, OPEN_EXISTING, 0, 0);
			if (hfile.ToInt32() == -1)
			{
				return 0;
			}

			String ChunksID = String.Empty;
			Aiff.ReadString(hfile, 4, ref ChunksID);
			
			if (ChunksID != "FORM")
			{
				SetLastError(ERROR_BAD_FORMAT, "Is not an AIFF format.", false);
			}
			else
			{
			    uint ChunkSize = 0;
				Aiff.ReadUInt(hfile, (uint)4, ref ChunkSize);
				
				String ChunksType = String.Empty;
				Aiff.ReadString(hfile, (uint)4, ref ChunksType);
										
				// Rewinds 4 bytes for a bare "COMM" start, the same way FillSharedBuffer does.
				switch (ChunksType)
				{
				    case "AIFF":

				        uEncoding = "AIFF";
                    	break;
					
				    case "AIFC":

				        uEncoding = "AIFF-C";
				        break;
					
				    case "COMM":

				        uEncoding = "AIFF";
				        SetFilePointerEx(hfile, -4, 0, FILE_CURRENT);
				        break;

				    default:

				        SetLastError(ERROR_BAD_FORMAT, "Is not an AIFF format.", false);
				        goto LExitFunction;
				   }

			    //format data
			    UInt32 NumChannels = 0;
			    UInt32 NumSampleFrames = 0;
			    while (true)
					{
						if (Aiff.ReadString(hfile, 4, ref ChunksID) == 0)
							break;
						if (Aiff.ReadUInt(hfile, 4, ref ChunkSize) == 0)
							break;

			        switch (ChunksID)
			        {
			            case "COMM":
			                // Writes the bit depth and rate straight into the backing fields
			                // behind the public properties.
			                Aiff.ReadUInt(hfile, 2, ref NumChannels);
			                Aiff.ReadUInt(hfile, 4, ref NumSampleFrames);
			                Aiff.ReadUInt(hfile, 2, ref uBitDepth);
			                Aiff.ReadExtended(hfile, ref uSamplingFrequency);
			                if (ChunkSize > 18) Aiff.SetFilePointerEx(hfile, ChunkSize - 18, 0, FILE_CURRENT);

						    break;

						// The chunk body is read as one string of ChunkSize bytes, and the pad
						// byte is skipped afterwards when the size is odd.
						case "NAME":
						    string Name = string.Empty;
						Aiff.ReadString(hfile, ChunkSize, ref Name);
						    IDTag.Title = Name;
						    if ((ChunkSize & 1) != 0)
						        Aiff.SetFilePointerEx(hfile, 1, 0, FILE_CURRENT);
						    break;
						
						case "AUTH":
						    string Author = string.Empty;
						    Aiff.ReadString(hfile, ChunkSize, ref Author);
						    IDTag.Artist = Author;
						    if ((ChunkSize & 1) != 0)
						        Aiff.SetFilePointerEx(hfile, 1, 0, FILE_CURRENT);
						    break;
						
						// The annotation text is read only to move past the chunk.
						case "ANNO":
						    string Anno = string.Empty;
						    Aiff.ReadString(hfile, ChunkSize, ref Anno);
						    if ((ChunkSize & 1) != 0)
						        Aiff.SetFilePointerEx(hfile, 1, 0, FILE_CURRENT);
						    break;
						
						case "(c) ":
						    if ((ChunkSize & 1) != 0)
						        ChunkSize += 1;
						    Aiff.SetFilePointerEx(hfile, ChunkSize, 0, FILE_CURRENT);
						    break;

						// Passes the handle and size to IDTag.ReadChunkID3; the loop carries on
						// from wherever that call leaves the file pointer.
						case "ID3 ":
						    IDTag.ReadChunkID3(hfile, ChunkSize);
						    break;

						default:
						    Aiff.SetFilePointerEx(hfile, (long)ChunkSize + (ChunkSize & 1), 0, FILE_CURRENT);
						    break;

			        }
			    }
						
				Aiff.CloseHandle(hfile);
				return 1;
			}
			
			LExitFunction:
			Aiff.CloseHandle(hfile);
			return 0;
        }

	}
}
