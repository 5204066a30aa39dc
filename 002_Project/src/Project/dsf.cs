/*
 * Converts a DSF audio file to 16-bit stereo PCM at 176400 Hz, and reads its format fields and ID3
 * tags, using Win32 file handles and static state. FillSharedBuffer checks the "DSD " header and
 * walks the chunks to the data chunk. LoadRawDSD then reads one left and one right block at a
 * time, and ConvertToPCM and StreamOut turn each group of DSD bits into one sample. They do this
 * with a 64-weight sum over a per-channel bit history kept in a DSDWORKSPACE, and the filled
 * buffer goes to Wave.WriteWave. GetMetaData walks the same header but stops at the data chunk and
 * seeks to the ID3 block. Results and errors go into static fields read through the properties and
 * GetLastError, so each file's values overwrite the previous ones.
 */
using System;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Project
{
	static class DSF
	{
        private const ushort WAVE_FORMAT_PCM = 1;
		/// <summary>
		/// Win32 access, share, creation, flag and seek values passed to CreateFile, SetFilePointer
		/// and SetFilePointerEx.
		/// </summary>
		private const int FILE_READ_DATA              = 0x00000001;
		private const int FILE_WRITE_DATA             = 0x00000002;
		
		private const int FILE_SHARE_READ             = 0x00000001;
		private const int FILE_SHARE_WRITE            = 0x00000002;
		
		private const int FILE_FLAG_NO_BUFFERING      = 0x20000000;
		private const int FILE_FLAG_SEQUENTIAL_SCAN   = 0x08000000;
		
		private const int CREATE_ALWAYS               = 2;
		private const int OPEN_EXISTING               = 3;
		
		private const int FILE_BEGIN                  = 0;
		private const int FILE_CURRENT                = 1;
		private const int FILE_END                    = 2;
		
		private const int PAGE_READWRITE              = 0x4;
        private const int PAGE_NOCACHE                = 0x200;
		
		/// <summary>
		/// Win32 error code stored through SetLastError when the file does not start with the "DSD
		/// " signature, so callers see it like a system error code.
		/// </summary>
		private const int ERROR_BAD_FORMAT            = 11;
		
		private const int CHANNEL_LEFT = 0;
		private const int CHANNEL_RIGHT = 1;
        
        /// <summary>
        /// Tag text filled in by the ID3 frame readers and reset by ClearTagValues; for example
        /// uINAM receives the TIT2 frame (TT2 in version 2 tags) and uIART receives TPE1 (TP1).
        /// </summary>
        private static string uIART = "";
        private static string uICRD = "";
        private static string uIGNR = "";
        private static string uINAM = "";
        private static string uIPRD = "";
        private static string uIPRT = "";
        private static string uTCOM = "";
        
        /// <summary>
        /// Set from the fmt chunk as "DSD" followed by the sampling rate divided by 44100.
        /// </summary>
        private static string uEncoding = "";

        /// <summary>
        /// Error state written by SetLastError and ClearLastError and read through GetLastError;
        /// the code is a Win32 code or ERROR_BAD_FORMAT, and 0 after a clear.
        /// </summary>
        private static int uLastError;
        private static string uLastErrorDescription;

        /// <summary>
        /// Copied straight from the fmt chunk of the most recent file read; GetMetaData zeros them
        /// first through ClearTagValues.
        /// </summary>
        private static uint uSamplingFrequency;
        private static uint uBitDepth;
        
        /// <summary>
        /// Pointer-width flags set by InitPrivateVar; until it runs they hold the 64-bit case.
        /// </summary>
        private static bool uIs64 = true;
        private static bool uIs86 = false;
        
        private static int indexV = 0;

		/// <summary>
		/// Conversion state for one file, built by CreateNewDSDConverter and passed by ref through
		/// LoadRawDSD, ConvertToPCM and StreamOut so every step updates the same copy.
		/// </summary>
		public struct DSDWORKSPACE
		{
			public long DSDSamplingFrequency;
			public long PCMSampleFrequency;
			public int BitDepth;
			/// <summary>
			/// DSD bits folded into one PCM sample, e.g. 16 when 2822400 Hz is converted to 176400
			/// Hz.
			/// </summary>
			public int SampleRatio;
			/// <summary>
			/// Bytes per PCM sample, BitDepth / 8.
			/// </summary>
			public int BytesAlign;
			public uint BlockSizePerChannel;
            public ulong PcmBufferLength;
            /// <summary>
            /// Total bytes allocated for the interleaved stereo output; LoadRawDSD stops converting
            /// when less than one block pair's output still fits.
            /// </summary>
            public ulong PcmBufferSize;
			/// <summary>
			/// Start of the unmanaged output buffer; PcmBufferIndex is the write cursor that
			/// ConvertToPCM moves forward after each block pair.
			/// </summary>
			public IntPtr PcmBuffer;
			public IntPtr PcmBufferIndex;
			/// <summary>
			/// Per-channel 64-bit histories of the most recent DSD bits, newest at the high end,
			/// which StreamOut weights to form each sample.
			/// </summary>
			public ulong DSDstream0;
			public ulong DSDstream1;
			/// <summary>
			/// 65 slots of which StreamOut reads indices 1 to 64, one weight per history bit.
			/// </summary>
			public double[] Coeff;
		}
		
        /// <summary>
        /// SetLastError = true on these imports lets Marshal.GetLastWin32Error return the failing
        /// call's code afterwards.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern IntPtr CreateFile (string lpFileName, int dwDesiredAccess, int dwShareMode, int lpSecurityAttributes, 
        							                     int dwCreationDisposition, int dwFlagsAndAttributes, int hTemplateFile);     
        
        /// <summary>
        /// The ReadFile overloads differ only in how the buffer is marshalled: an array receives
        /// the bytes in its elements, a ref scalar receives them directly in machine byte order.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern int ReadFile (IntPtr hFile, byte[] lpBuffer, uint nNumberOfBytesToRead, out uint lpNumberOfBytesRead, int lpOverlapped);     
        
        [DllImport("kernel32.dll", SetLastError = true)]
        unsafe static extern int ReadFile(IntPtr hFile, ulong[] lpBuffer, uint nNumberOfBytesToRead, out uint lpNumberOfBytesRead, int lpOverlapped);
            
        [DllImport("kernel32.dll", SetLastError = true)]
        unsafe static extern int ReadFile(IntPtr hFile, ref ulong lpBuffer, uint nNumberOfBytesToRead, out uint lpNumberOfBytesRead, int lpOverlapped);
            
        [DllImport("kernel32.dll", SetLastError = true)]                                                                     
        static extern int ReadFile(IntPtr hFile, ref uint lpBuffer, uint nNumberOfBytesToRead, out uint lpNumberOfBytesRead, int lpOverlapped);
                                                                                                         
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern int ReadFile(IntPtr hFile, ref byte lpBuffer, uint nNumberOfBytesToRead, out uint lpNumberOfBytesRead, int lpOverlapped);
        
        [DllImport("kernel32.dll", EntryPoint = "ReadFile", SetLastError = true)]
        static extern unsafe int ReadFile64(IntPtr hFile, long lpBuffer, uint nNumberOfBytesToRead, out uint lpNumberOfBytesRead, int lpOverlapped);
                                                                                                         

        /// <summary>
        /// Called with distance 0 and FILE_CURRENT to query the current position; the return value
        /// is the low 32 bits of the offset.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern uint SetFilePointer (IntPtr hFile, int lDistanceToMove, int lpDistanceToMoveHigh, int dwMoveMethod);

        /// <summary>
        /// Used for the 64-bit seek to the metadata offset; passing 0 as lpNewFilePointer means the
        /// new position is not returned.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern uint SetFilePointerEx (IntPtr hFile, long liDistanceToMove, long lpNewFilePointer, int dwMoveMethod);
        
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern int CloseHandle (IntPtr hObject);
                
								
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
		static extern int GetDiskFreeSpace(string lpRootPathName, uint zero1, ref uint lpBytesPerSector, uint zero2, uint zero3);        																																	

		[DllImport("kernel32.dll", SetLastError = true)]
		static extern int GetFileSizeEx(IntPtr hFile, out long lpFileSize);
		
		[DllImport("msvcrt.dll")]
		static extern unsafe void memcpy(Int64 dest, byte[] src, UInt32 count);
		
		[DllImport("kernel32.dll")]
		static extern unsafe void RtlZeroMemory(IntPtr Destination, Int64 Length);
		
		[DllImport("kernel32.dll")]
		static extern unsafe UInt32 GetTickCount64();
		
		[DllImport("utility.dll")]
		static extern unsafe void ChangeEndian(Int64 Destination, byte[] Source, Int64 Length, UInt32 BitDepth);

        /// <summary>
        /// The properties expose the static fields as left by the last GetMetaData or
        /// FillSharedBuffer call; they are empty or zero until one has run.
        /// </summary>
        public static string Title 
        {
            get { return uINAM; }
        }
        public static string Artist
        {
            get { return uIART; }
        }
        public static string Album
        {
            get { return uIPRD; }
        }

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
        public static string Encoding
        {
            get { return uEncoding; }
        }

        /// <summary>
        /// Returns the stored code and hands the description back through the ref argument, both as
        /// left by the latest SetLastError or ClearLastError.
        /// </summary>
        public static int GetLastError(ref string ErrorDescription)
        {
            ErrorDescription = uLastErrorDescription;
            return uLastError;
        }
                
        /// <summary>
        /// Records an error; with AddWin32Description a short text for some Win32 codes is added,
        /// e.g. code 2 with "Unable to open DSF file." gives that text, a CRLF and "[File not
        /// found]". An empty description is replaced by the code text alone.
        /// </summary>
        private static void SetLastError(int ErrorNumber, string ErrorDescription, bool AddWin32Description)
        {
            uLastError = ErrorNumber;
            uLastErrorDescription = ErrorDescription;

            if (!AddWin32Description) return;

            string sM = "";
            switch (ErrorNumber)
            {
                case 0x02:
                    sM = "File not found";
                    break;
                case 0x03:
                    sM = "Path not found";
                    break;
                case 0x04:
                    sM = "Too many open files";
                    break;
                case 0x05:
                    sM = "Access denied";
                    break;
                case 0x0E:
                    sM = "Out of memory";
                    break;
                // Codes outside the table still get a text that carries the number.
                default:
                    sM = "Unspecified error code:"+ErrorNumber.ToString();
                    break;
            }
            if (uLastErrorDescription=="")
            {
                uLastErrorDescription = sM;
            }
            else
            {
                uLastErrorDescription = uLastErrorDescription + "\r\n[" + sM + "]";
            }
        }

        private static void ClearLastError()
        {
            uLastError = 0;
            uLastErrorDescription = "";
        }
        
        /// <summary>
        /// Sets the pointer-width flags from IntPtr.Size; a size other than 4 or 8 leaves the
        /// previous values.
        /// </summary>
        public static void InitPrivateVar()
        {
        	switch (IntPtr.Size) 
			{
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
        /// Opens the file, checks the "DSD " signature and walks chunks until the data chunk, which
        /// LoadRawDSD converts and saves. Returns 0 with the error recorded if opening fails or the
        /// signature is wrong, otherwise 1. The fmt chunk must come before the data chunk, since
        /// the conversion uses BlockSizePerChannel and DSDSampleCount read from it.
        /// </summary>
        public static int FillSharedBuffer(string dsfFile, ref uint SamplingFrequency, ref uint BitDepth)
        {
            ClearLastError();
			IntPtr hfile;
	        // The sequential-scan flag goes into CreateFile's flags-and-attributes argument as a
	        // caching hint for front-to-back reading.
	        int dwShareMode = FILE_FLAG_SEQUENTIAL_SCAN;
                             
			hfile = CreateFile(dsfFile, FILE_READ_DATA, FILE_SHARE_READ, 0, OPEN_EXISTING, dwShareMode, 0);     
			
            // -1 is INVALID_HANDLE_VALUE, which CreateFile returns on failure.
            if (hfile.ToInt32()==-1)
            {
            	SetLastError(Marshal.GetLastWin32Error(), "Unable to open DSF file.", true);
            	return 0;
            }

        	string ChunkName = "";
        	ReadString(hfile, 4, ref ChunkName);
        	if (ChunkName!="DSD ") 
        	{
        		SetLastError(ERROR_BAD_FORMAT, "Is not an DSF format.", false);
				CloseHandle(hfile);
				return 0;        	      		
        	}
        	
        	// The header after the signature holds the chunk size, the total file size and the
        	// offset of the ID3 metadata (0 when there is none), each 8 bytes little-endian.
        	ulong ChunkSize = 0, FileSize = 0, MetaDataPointer = 0;
        	ReadUlong(hfile, ref ChunkSize);
        	ReadUlong(hfile, ref FileSize);
        	ReadUlong(hfile, ref MetaDataPointer);
        	
        	uint FormatVersion = 0, FormatID = 0, ChannelType = 0, ChannelNumber = 0, BlockSizePerChannel = 0, Reserved = 0;
        	ulong DSDSampleCount=0;
        	
            // Each pass reads a 4-byte chunk id and an 8-byte size; the walk ends on a zero-byte
            // read or once the data chunk is handled. Ids other than fmt and data match no case
            // and no bytes are skipped for them.
            bool AllDone = false;
            do
            {
        		if (ReadString(hfile, 4, ref ChunkName) == 0) break;
        		
        		if (ReadUlong(hfile, ref ChunkSize)==0) break;
        			        		
        		switch (ChunkName)
		        {
		            case "fmt ":
			        	// The fmt fields are read in file order, which leaves the stream right
			        	// after them for the next chunk header.
			        	ReadUInt        (hfile, ref FormatVersion);
			        	ReadUInt        (hfile, ref FormatID);
			        	ReadUInt        (hfile, ref ChannelType);
			        	ReadUInt        (hfile, ref ChannelNumber);
			        	ReadUInt        (hfile, ref uSamplingFrequency);
			        	ReadUInt        (hfile, ref uBitDepth);
			        	ReadUlong       (hfile, ref DSDSampleCount);
			        	ReadUInt        (hfile, ref BlockSizePerChannel);
			        	ReadUInt        (hfile, ref Reserved);
			        	
			        	// ChannelNumber is replaced by the rate in multiples of 44100 to name the
			        	// encoding: 2822400 / 44100 = 64 gives "DSD64".
			        	ChannelNumber = uSamplingFrequency / 44100;
			        	uEncoding = "DSD" + ChannelNumber.ToString();
		            	break;
		            case "data":
		            	// The output format is fixed, so the ref arguments get 16 bits at 176400
		            	// Hz whatever the source rate.
		            	BitDepth = 16;
		            	SamplingFrequency = 176400;
		            	// The handle sits at the first sample byte here, right after the data
		            	// chunk's id and size.
		            	LoadRawDSD(hfile, BlockSizePerChannel, ChunkSize, DSDSampleCount);
		            	AllDone = true;
		            	break;
		        } 
            } while (AllDone == false);
            
			CloseHandle(hfile);
	        return 1;
        }
                
        /// <summary>
        /// Fills a workspace for converting DSDSampleFrequency to PCMSampleFrequency and allocates
        /// a zeroed output buffer. Returns 0 when the rate ratio is not positive or allocation
        /// fails, otherwise 1.
        /// </summary>
        private static unsafe int CreateNewDSDConverter(long DSDSampleFrequency, long PCMSampleFrequency, int numberOfChannels, int Bitdepth, uint BlockSizePerChannel, ulong DSDSampleCount, out DSDWORKSPACE DSDwks)
        {
        	DSDwks = new DSDWORKSPACE();
        	
			DSDwks.DSDSamplingFrequency = DSDSampleFrequency;
			DSDwks.PCMSampleFrequency =PCMSampleFrequency;
			DSDwks.BitDepth = Bitdepth;
			// Integer division: 2822400 / 176400 = 16 and 5644800 / 176400 = 32; a DSD rate below
			// the PCM rate gives 0, which is rejected next.
			DSDwks.SampleRatio = (int)(DSDSampleFrequency / PCMSampleFrequency);
			
			if (DSDwks.SampleRatio <= 0) return 0;
			
			DSDwks.BytesAlign = Bitdepth /8;
			DSDwks.BlockSizePerChannel = BlockSizePerChannel;
			
			DSDwks.PcmBufferLength = 0;
			// Output samples per channel times bytes per sample times two channels, e.g. 2822400
			// DSD samples / 16 = 176400, times 2 bytes times 2 = 705600 bytes.
			DSDwks.PcmBufferSize = (DSDSampleCount /(ulong)DSDwks.SampleRatio * (ulong)DSDwks.BytesAlign * (ulong)2);
			
			long dwcBytes = (long)DSDwks.PcmBufferSize;//Length in bytes
			// CreatePcmBuffer returns IntPtr.Zero on failure, which is checked next.
			IntPtr Buffer = PcmBuffer.CreatePcmBuffer(dwcBytes);
			
			if (Buffer == IntPtr.Zero) return 0;
			
			// Zero-filling means any part of the buffer the conversion never reaches is written
			// out as silence.
			RtlZeroMemory(Buffer, dwcBytes); 
			
			DSDwks.PcmBuffer = Buffer;
			// The write cursor starts at the buffer's first byte.
			DSDwks.PcmBufferIndex = Buffer;
			
			// Each channel's bit history starts as an alternating bit pattern, the two channels in
			// opposite phase.
			DSDwks.DSDstream0 = 0x5555555555555555;
			DSDwks.DSDstream1 = 0xAAAAAAAAAAAAAAAA;
			
			// Weights for StreamOut's 64-bit history: Coeff[1] pairs with bit 63, the newest bit,
			// and Coeff[64] with bit 0, the oldest.
			DSDwks.Coeff = new double[65];
			DSDwks.Coeff[1  ] = 2.77097148222409E-4;
			DSDwks.Coeff[2  ] = 8.059625661359827E-4;
			DSDwks.Coeff[3  ] = 0.001334827984049559;
			DSDwks.Coeff[4  ] = 0.001863693401963127;
			DSDwks.Coeff[5  ] = 0.002392558819876695;
			DSDwks.Coeff[6  ] = 0.002921424237790263;
			DSDwks.Coeff[7  ] = 0.00345028965570385;
			DSDwks.Coeff[8  ] = 0.003979155073617418;
			DSDwks.Coeff[9  ] = 0.004508020491530986;
			DSDwks.Coeff[10 ] = 0.005036885909444554;
			DSDwks.Coeff[11 ] = 0.005565751327358122;
			DSDwks.Coeff[12 ] = 0.00609461674527169;
			DSDwks.Coeff[13 ] = 0.006623482163185258;
			DSDwks.Coeff[14 ] = 0.007152347581098826;
			DSDwks.Coeff[15 ] = 0.007681212999012394;
			DSDwks.Coeff[16 ] = 0.008210078416925962;
			DSDwks.Coeff[17 ] = 0.00873894383483953;
			DSDwks.Coeff[18 ] = 0.009267809252753098;
			DSDwks.Coeff[19 ] = 0.009796674670666667;
			DSDwks.Coeff[20 ] = 0.010325540088580234;
			DSDwks.Coeff[21 ] = 0.010854405506493803;
			DSDwks.Coeff[22 ] = 0.01138327092440737;
			DSDwks.Coeff[23 ] = 0.01191213634232094;
			DSDwks.Coeff[24 ] = 0.012441001760234507;
			DSDwks.Coeff[25 ] = 0.012969867178148075;
			DSDwks.Coeff[26 ] = 0.013498732596061643;
			DSDwks.Coeff[27 ] = 0.014027598013975211;
			DSDwks.Coeff[28 ] = 0.014556463431888779;
			DSDwks.Coeff[29 ] = 0.015085328849802347;
			DSDwks.Coeff[30 ] = 0.015614194267715915;
			DSDwks.Coeff[31 ] = 0.016143059685629483;
			DSDwks.Coeff[32 ] = 0.01667192510354305;
			DSDwks.Coeff[33 ] = 0.01720079052145662;
			DSDwks.Coeff[34 ] = 0.01772965593937019;
			DSDwks.Coeff[35 ] = 0.018258521357283757;
			DSDwks.Coeff[36 ] = 0.018787386775197325;
			DSDwks.Coeff[37 ] = 0.019316252193110893;
			DSDwks.Coeff[38 ] = 0.01984511761102446;
			DSDwks.Coeff[39 ] = 0.02037398302893803;
			DSDwks.Coeff[40 ] = 0.020902848446851597;
			DSDwks.Coeff[41 ] = 0.021431713864765165;
			DSDwks.Coeff[42 ] = 0.021960579282678732;
			DSDwks.Coeff[43 ] = 0.0224894447005923;
			DSDwks.Coeff[44 ] = 0.023018310118505868;
			DSDwks.Coeff[45 ] = 0.023547175536419436;
			DSDwks.Coeff[46 ] = 0.024076040954333004;
			DSDwks.Coeff[47 ] = 0.02460490637224657;
			DSDwks.Coeff[48 ] = 0.02513377179016014;
			DSDwks.Coeff[49 ] = 0.025662637208073707;
			DSDwks.Coeff[50 ] = 0.026191502625987275;
			DSDwks.Coeff[51 ] = 0.026720368043900843;
			DSDwks.Coeff[52 ] = 0.02724923346181441;
			DSDwks.Coeff[53 ] = 0.02777809887972798;
			DSDwks.Coeff[54 ] = 0.028306964297641547;
			DSDwks.Coeff[55 ] = 0.028835829715555115;
			DSDwks.Coeff[56 ] = 0.02936469513346868;
			DSDwks.Coeff[57 ] = 0.02989356055138225;
			DSDwks.Coeff[58 ] = 0.030422425969295817;
			DSDwks.Coeff[59 ] = 0.030951291387209385;
			DSDwks.Coeff[60 ] = 0.031480156805122952;
			DSDwks.Coeff[61 ] = 0.03200902222303652;
			DSDwks.Coeff[62 ] = 0.03253788764095009;
			DSDwks.Coeff[63 ] = 0.033066753058863656;
			DSDwks.Coeff[64 ] = 0.033595618476777224;

			return 1;
		}
		      
        /// <summary>
        /// Reads DSD data block by block, converts it into interleaved 16-bit stereo in the
        /// workspace buffer and passes the whole buffer to Wave.WriteWave. The data is read as a
        /// left block then a right block of BlockSizePerChannel bytes each, repeated. Returns 0 if
        /// the workspace cannot be built or a block is shorter than 8 bytes, since ConvertToPCM
        /// works in 8-byte words.
        /// </summary>
        private static unsafe int LoadRawDSD(IntPtr hfile, uint BlockSizePerChannel, ulong TotalSize, ulong DSDSampleCount)
        {
			DSDWORKSPACE DSDwks;
			
		    if (CreateNewDSDConverter(uSamplingFrequency, 176400, 2, 16, BlockSizePerChannel, DSDSampleCount, out DSDwks) == 0) return 0;
		    if (BlockSizePerChannel < 8) return 0;
		    
		    // Output bytes per block pair: 64-bit words per block times samples per word (rounded
		    // up) times 2 channels times 2 bytes. With 4096-byte blocks and ratio 16: 512 × 4 × 4
		    // = 8192.
		    ulong BytesPerBlock = (ulong)(BlockSizePerChannel / 8) * (ulong)((64 + DSDwks.SampleRatio - 1) / DSDwks.SampleRatio) * 4;
		    
		    byte[] Left = new byte[BlockSizePerChannel];
		    byte[] Right = new byte[BlockSizePerChannel];
		    
		    uint Ba;
		    ulong Pos = 0;
		    ulong Start;
		    // GetTickCount64 counts milliseconds; the first progress update comes after about 1000
		    // ms.
		    Start = GetTickCount64();
		   	ulong Ended = Start + 1000;
		    
			do
			{
				// A zero-byte read means end of file; Pos counts the DSD bytes consumed so far.
				ReadFile(hfile, Left, BlockSizePerChannel, out Ba, 0);
        		if (Ba==0) break;
	    		Pos += Ba;
        		ReadFile(hfile, Right, BlockSizePerChannel, out Ba, 0);
        		if (Ba==0) break;
	    		Pos += Ba;
	    		
	    		// Bytes already written, as the cursor's distance from the buffer start.
	    		ulong Used = (ulong)(DSDwks.PcmBufferIndex.ToInt64() - DSDwks.PcmBuffer.ToInt64());
	    		// Stops before a block pair whose output would not fit in the remaining space, so
	    		// ConvertToPCM never writes past the allocation.
	    		if (BytesPerBlock > DSDwks.PcmBufferSize - Used) break;
	    		
        		ConvertToPCM(ref DSDwks, Left, Right);
        		
        		// Ends when the byte count equals TotalSize; otherwise the loop ends at end of
        		// file or at the space check above.
        		if (Pos == TotalSize) break;
        		
				// Throttled UI update: reports progress, lets Application.DoEvents process pending
				// window messages, then waits about 680 ms for the next one.
				if (GetTickCount64() > Ended)
				{
					Start = GetTickCount64();
					UserConfig.SetProgressValue((long)Pos, (long)TotalSize);
					Application.DoEvents();
					Ended = Start + 680;						
				}
		    	
			} while (true);
		    
		    
		    IntPtr Buffer = DSDwks.PcmBuffer;
		    // Length is the full allocated size, so a zeroed tail left by an early stop is written
		    // as well.
		    uint Length = (uint)DSDwks.PcmBufferSize;
		    Wave.WriteWave(Buffer, Length, 176400, 16);
		    return 1;
		}
		
        
        private static unsafe int ConvertToPCMA00(ref DSDWORKSPACE DSDwks, byte[] Data0, byte[] Data1)
        {
			int         EightBits = 0;
			ulong       Byte0 = 0, Byte1 = 0;
			int			i4 = 0;
			ulong       n = 0, Tmp = 0;
			int			Length = 0;
			Int64       Count = 0;
			int ii,j = 0;
            
        	Length = (int)DSDwks.BlockSizePerChannel / 8;
        	        	
			IntPtr Destination = new IntPtr();
			Destination = DSDwks.PcmBufferIndex;

			ulong *Ptr8_0 = (ulong *)Destination.ToPointer();
			ulong* Ptr8_1  = (ulong *)Marshal.UnsafeAddrOfPinnedArrayElement(Data0, 0);
			ulong* Ptr8_2  = (ulong *)Marshal.UnsafeAddrOfPinnedArrayElement(Data1, 0);
			
			do
			{
				Byte0 = *(Ptr8_1 + i4);
				Byte1 = *(Ptr8_2 + i4);
				
				EightBits = 0;
				do
				{
					ii = (int)(Byte0 & 0x01);
					switch (ii)
					{
						case 0:
							Tmp = 0x8000;
							break;
						case 1:
							Tmp = 0x7FFF;
							break;
					}
					Byte0 >>= 1;
					
					Tmp <<= j;
					j += 16;
					n |= Tmp;
					
					ii = (int)(Byte1 & 0x01);
					
					switch (ii)
					{
						case 0:
							Tmp = 0x8000;
							break;
						case 1:
							Tmp = 0x7FFF;
							break;
					}
					Byte1 >>= 1;
					Tmp <<= j;
					j += 16;
					n |= Tmp;
					
					if (j ==64)
					{
						*((Int64 *)Ptr8_0 + Count) = (Int64)n;
						Count ++;
						j = 0;
						n = 0;
					}

					EightBits++;
				} while (EightBits < 64);
				i4++;
			} while (i4 != Length);
			Count *= 8;
		    DSDwks.PcmBufferIndex = new IntPtr((Destination.ToInt64()) + Count);
	        return 1;
        }
        
        private static unsafe int ConvertToPCMA01(ref DSDWORKSPACE DSDwks, byte[] Data0, byte[] Data1)
        {
			int         EightBits = 0;
			ulong       Byte0 = 0, Byte1 = 0;
			int			i4 = 0;
			ulong       n = 0, Tmp = 0;
			int			Length = 0;
			Int64       Count = 0;
			int ii,j = 0;
			
		    Length = (int)DSDwks.BlockSizePerChannel / 8;
		    IntPtr Destination = new IntPtr();
		    Destination = DSDwks.PcmBufferIndex;

			ulong *Ptr8_0 = (ulong *)Destination.ToPointer();
			ulong* Ptr8_1  = (ulong *)Marshal.UnsafeAddrOfPinnedArrayElement(Data0, 0);
			ulong* Ptr8_2  = (ulong *)Marshal.UnsafeAddrOfPinnedArrayElement(Data1, 0);
			
			do
			{
				Byte0 = *(Ptr8_1 + i4);
				Byte1 = *(Ptr8_2 + i4);
				EightBits = 0;
				do
				{
					ii = (int)(Byte0 & 0x01);
					
					switch (ii)
					{
						case 0:
							Tmp = StreamOut(ref DSDwks, 0, 1, 0);
							break;
						case 1:
							Tmp = StreamOut(ref DSDwks, 1, 1, 0);
							break;
					}
					Byte0 >>= 1;
					
					Tmp <<= j;
					j += 16;
					n |= Tmp;
					
					ii = (int)(Byte1 & 0x01);
					
					switch (ii)
					{
						case 0:
							Tmp = StreamOut(ref DSDwks, 0, 1, 1);
							break;
						case 1:
							Tmp = StreamOut(ref DSDwks, 1, 1, 1);
							break;
					}
					Byte1 >>= 1;
					Tmp <<= j;
					j += 16;
					n |= Tmp;
					
					if (j ==64)
					{
						*((Int64 *)Ptr8_0 + Count) = (Int64)n;
						Count ++;
						j = 0;
						n = 0;
					}

					EightBits++;
				} while (EightBits < 64);
				i4++;
			} while (i4 != Length);
			
			Count *= 8;
		    DSDwks.PcmBufferIndex = new IntPtr((Destination.ToInt64()) + Count);
	        return 1;
        }
        
        /// <summary>
        /// Converts one left and one right block, read as 64-bit words, into interleaved 16-bit
        /// samples at PcmBufferIndex, then moves the cursor past the bytes written. Each step takes
        /// Ratio bits from each channel, so with Ratio 16 one input word per channel yields four
        /// left and four right samples.
        /// </summary>
        private static unsafe int ConvertToPCM(ref DSDWORKSPACE DSDwks, byte[] Data0, byte[] Data1)
        {
			int         EightBits = 0;
			ulong       Byte0 = 0, Byte1 = 0;
			int			i4 = 0;
			ulong       n = 0, Tmp = 0;
			int			Length = 0;
			Int64       Count = 0;
			int			j = 0;
			
		    // Block length in 64-bit words, e.g. 4096 bytes gives 512.
		    Length = (int)DSDwks.BlockSizePerChannel / 8;
		    IntPtr Destination = new IntPtr();
		    Destination = DSDwks.PcmBufferIndex;
		    
		    int Ratio = DSDwks.SampleRatio;
		    ulong lByte = 0;
		    // Pinning keeps both arrays at fixed addresses while the raw pointers from
		    // UnsafeAddrOfPinnedArrayElement are in use; the handles are freed after the loop.
		    GCHandle hData0 = GCHandle.Alloc(Data0, GCHandleType.Pinned);
		    GCHandle hData1 = GCHandle.Alloc(Data1, GCHandleType.Pinned);
        	
			ulong *Ptr8_0 = (ulong *)Destination.ToPointer();
			ulong* Ptr8_1  = (ulong *)Marshal.UnsafeAddrOfPinnedArrayElement(Data0, 0);
			ulong* Ptr8_2  = (ulong *)Marshal.UnsafeAddrOfPinnedArrayElement(Data1, 0);
			
			do
			{
				// On a little-endian machine the low bits of each word come from the word's first
				// byte in the file, and the low bits are consumed first.
				Byte0 = *(Ptr8_1 + i4);
				Byte1 = *(Ptr8_2 + i4);
				
				EightBits = 0;
				do
				{
					// Left
					lByte = Byte0;
					
					// StreamOut keeps only the low Ratio bits of the value, so the whole remaining
					// word can be passed.
					Tmp = StreamOut(ref DSDwks, lByte, Ratio, 0);
					Byte0 >>= Ratio;
					
					// Samples go into n at 16-bit offsets j in the order left, right, left, right,
					// which in memory gives interleaved stereo frames.
					Tmp <<= j;
					j += 16;
					n |= Tmp;
				
					// Right
					lByte = Byte1;
					
					Tmp = StreamOut(ref DSDwks, lByte, Ratio, 1);
						
					Byte1 >>= Ratio;
					Tmp <<= j;
					j += 16;
					n |= Tmp;
					
					// After two left/right pairs n holds four samples and is stored as one 64-bit
					// word; Count counts those words.
					if (j==64)
					{
						*((Int64 *)Ptr8_0 + Count) = (Int64)n;
						Count ++;
						j = 0;
						n = 0;
					}
					
					EightBits += Ratio;
				} while (EightBits < 64);
				
				i4++;
			} while (i4 != Length);
			hData0.Free();
			hData1.Free();
			
			// Count becomes a byte count, 8 per stored word, to move the cursor.
			Count *= 8;
		    DSDwks.PcmBufferIndex = new IntPtr((Destination.ToInt64()) + Count);
	        return 1;
        }
        
        
        /// <summary>
        /// Shifts ValidBits new DSD bits into the top of the channel's 64-bit history and returns
        /// one 16-bit PCM sample in the low 16 bits. Each history bit adds its Coeff weight when
        /// set and subtracts it when clear; the sum is scaled by 65536, truncated and clamped to
        /// the signed 16-bit range.
        /// </summary>
        private static ulong StreamOut(ref DSDWORKSPACE DSDwks, ulong DSData, int ValidBits, int ChannelID)
        {
            ulong tStream = 0;
            switch (ChannelID)
            {
            	case 0:
		        	tStream = DSDwks.DSDstream0;
            		break;
            	case 1:
            		tStream = DSDwks.DSDstream1;
            		break;
            }
            
            // Older bits move toward bit 0, making room at the top for the new bits.
            tStream >>= ValidBits;
            ulong tByte = DSData;
            
            // Shifting left by 64 - ValidBits drops all but the low ValidBits bits of DSData and
            // lines them up at the top, e.g. ValidBits 16 moves bits 0 to 15 into bits 48 to 63.
            tByte <<= 64-ValidBits;
            tStream |= tByte;
            
            switch (ChannelID)
            {
            	case 0:
            		DSDwks.DSDstream0 = tStream;
            		break;
            	case 1:
            		DSDwks.DSDstream1 = tStream;
            		break;
			}
            
            double indice = 0;
            double indxx;
            // The mask walks from bit 63 down to bit 0 while i runs from 1 to 64.
            ulong n = 0x8000000000000000;
            Int64 DataOfPcm;
            for (int i = 1 ; i != 65 ; i++)
            {
                if ((tStream & n) != 0)
	                indxx = DSDwks.Coeff[i];
                else
	                indxx = -DSDwks.Coeff[i];
                
                indice += indxx;
                n >>= 1;
            }
            // Example: a sum of 0.25 gives 16384; a sum of 0.6 gives 39321, which is clamped to
            // 32767.
            indice = indice * 65536;
            DataOfPcm = (Int64)indice;
            if (DataOfPcm > 32767)
	            DataOfPcm = 32767;
            if (DataOfPcm < -32768)
	            DataOfPcm = -32768;
            
            // Masking keeps the two's-complement 16 bits so negative samples pack correctly into
            // the output word; -1 becomes 0xFFFF.
            return (ulong)(DataOfPcm & 0xFFFF);
        }

		private static ulong GetValue()
		{
			ulong result = 0;
			switch (indexV)
			{
				case 0:
					result = 0x111;
					break;
				case 1:
					result = 0x222;
					break;
				case 2:
					result = 0x333;
					break;
				case 3:
					result = 0x444;
					break;				
			}
			indexV++;
			return result;
		}

        /// <summary>
        /// Reads Length bytes and maps each byte to the char with the same code. Returns 0 only if
        /// nothing was read; a short read leaves the unread positions as '\0' characters.
        /// </summary>
        private static int ReadString(IntPtr hfile, uint Length, ref string stringValue)
        {
            uint BytesRead;
            byte[] szbuffer = new byte[Length];


            ReadFile(hfile, szbuffer, Length, out BytesRead, 0);
            if (BytesRead==0) 
            {
                stringValue = "";
                return 0;
            }
            
            StringBuilder sb = new StringBuilder((int)Length);
            for (int i = 0; i != Length; i++)
            {
                sb.Append((char)szbuffer[i]);
            }
            stringValue = sb.ToString();
            return 1;
        }

		/// <summary>
		/// Reads 8 bytes into the value in machine byte order, which matches the little-endian DSF
		/// fields on a little-endian machine; returns 0 only on a zero-byte read.
		/// </summary>
		private static int ReadUlong(IntPtr hfile, ref ulong UlongValue)
		{
			uint lwBytesRead;
			UlongValue = 0;
            ReadFile(hfile, ref UlongValue, 8, out lwBytesRead, 0);
            if (lwBytesRead == 0) return 0;
          return 1;
        }
		
		/// <summary>
		/// Same as ReadUlong for a 4-byte value.
		/// </summary>
		private static int ReadUInt(IntPtr hfile, ref uint UintValue)
		{
			uint lwBytesRead;
			UintValue = 0;
            ReadFile(hfile, ref UintValue, 4, out lwBytesRead, 0);
            if (lwBytesRead == 0) return 0;
          return 1;
        }

        /// <summary>
        /// Reads one byte; returns 0 at end of file, leaving the value 0.
        /// </summary>
        private static int ReadByte(IntPtr hfile, ref byte ByteValue)
        {
            uint BytesRead;
            ByteValue = 0;
            ReadFile(hfile, ref ByteValue, 1, out BytesRead, 0);
            if (BytesRead == 0) return 0;
            return 1;
        }

        /// <summary>
        /// Reads Length bytes as a big-endian number: bytes 00 00 01 0A give 266. With Length above
        /// 4 the leading bytes shift out of the 32-bit result.
        /// </summary>
        private static int ReadUInt(IntPtr hfile, uint Length, ref uint uintValue)
        {
            uint BytesRead;
            uintValue = 0;
            byte[] szbuffer = new byte[Length];

            ReadFile(hfile, szbuffer, Length, out BytesRead, 0);
            if (BytesRead == 0) return 0;

            for (int i = 0; i != Length; i++)
            {
                uintValue <<= 8;
                uintValue = (uint)(uintValue | szbuffer[i]);
            }
            return 1;
        }

        /// <summary>
        /// Reads szLength bytes of ID3 text and decodes them by the leading encoding byte: 0x00
        /// means single-byte text decoded with the system default code page, 0x01 means UTF-16
        /// whose byte order mark picks little- or big-endian. Text that begins directly with a byte
        /// order mark is handled as well. NUL characters at both ends are trimmed.
        /// </summary>
        private static int ReadStringX(IntPtr hfile, uint szLength, ref string stringValue)
        {
            uint BytesRead;
            byte[] szbuffer = new byte[szLength];

            ReadFile(hfile, szbuffer, szLength, out BytesRead, 0);
            if (BytesRead == 0)
            {
                stringValue = "";
                return 0;
            }

            int Offset = 0;
            string Result = "";
            int Length = (int)szLength;

            switch (szbuffer[0])
            {
                // Example: 01 FF FE 41 00 skips three bytes and decodes "A" as UTF-16
                // little-endian. A second byte other than 0xFF or 0xFE leaves the result empty.
                case 0x01:
                    Offset++;
                    if (szbuffer[1] == 0xFF)
                    {
                    	Offset += 2;
                        Result = System.Text.Encoding.Unicode.GetString(szbuffer, Offset, Length - Offset);
                    }
                    if (szbuffer[1] == 0xFE)
                    {
                    	Offset += 2;
                        Result = System.Text.Encoding.BigEndianUnicode.GetString(szbuffer, Offset, Length - Offset);
                    }
                    break;
                case 0xFF:
                	Offset += 2;
                	Result = System.Text.Encoding.Unicode.GetString(szbuffer, Offset, Length - Offset);
                    break;
                case 0xFE:
                	Offset += 2;
                    Result = System.Text.Encoding.BigEndianUnicode.GetString(szbuffer, Offset, Length - Offset);
                    break;
                case 0x00:
                	Offset ++;
                    Result = System.Text.Encoding.Default.GetString(szbuffer, Offset, Length - Offset);
                    break;
                // Any other first byte is treated as text, so nothing is skipped.
                default:
                    Result = System.Text.Encoding.Default.GetString(szbuffer, Offset, Length - Offset);
                    break;
            }
            stringValue = Result.Trim('\0');
            return 1;
        }
                
        /// <summary>
        /// Resets every tag and format field, so a file without tags or without a fmt chunk reports
        /// empty text and zero values.
        /// </summary>
        private static void ClearTagValues()
        {
			uIART ="";
			uICRD = "";
			uIGNR = "";
			uINAM = "";
			uIPRD = "";
			uIPRT = "";
			uTCOM = "";
			
			uSamplingFrequency = 0;
			uBitDepth = 0;
			uEncoding = "";
        }

        /// <summary>
        /// Reads format fields and tags without converting audio: the same header and chunk walk as
        /// FillSharedBuffer, stopping at the data chunk, then the ID3 block if the header gives its
        /// offset. Returns 0 if the file cannot be opened, with no error recorded, or if it lacks
        /// the "DSD " signature.
        /// </summary>
        public static int GetMetaData(string dsfFile)
        {
			IntPtr hfile = new IntPtr();
             
			ClearTagValues();

			hfile = CreateFile(dsfFile, FILE_READ_DATA, FILE_SHARE_READ, 0, OPEN_EXISTING, 0, 0);     
			
            if (hfile.ToInt32()==-1)
            {
				return 0;
            }

        	string ChunkName = "";
        	ReadString(hfile, 4, ref ChunkName);
        	if (ChunkName!="DSD ") 
        	{
        		SetLastError(ERROR_BAD_FORMAT, "Is not an DSF format.", false);
				CloseHandle(hfile);
				return 0;        	      		
        	}
        	
        	ulong ChunkSize = 0, FileSize = 0, MetaDataPointer = 0;
        	ReadUlong(hfile, ref ChunkSize);
        	ReadUlong(hfile, ref FileSize);
        	ReadUlong(hfile, ref MetaDataPointer);
        	
        	uint FormatVersion = 0, FormatID = 0, ChannelType = 0, ChannelNumber = 0, BlockSizePerChannel = 0, Reserved = 0;
        	ulong DSDSampleCount=0;
        	
            bool AllDone = false;
            do
            {
        		if (ReadString(hfile, 4, ref ChunkName) == 0) break;
        		
        		if (ReadUlong(hfile, ref ChunkSize)==0) break;
        			        		
        		switch (ChunkName)
		        {
		            case "fmt ":
			        	ReadUInt        (hfile, ref FormatVersion);
			        	ReadUInt        (hfile, ref FormatID);
			        	ReadUInt        (hfile, ref ChannelType);
			        	ReadUInt        (hfile, ref ChannelNumber);
			        	ReadUInt        (hfile, ref uSamplingFrequency);
			        	ReadUInt        (hfile, ref uBitDepth);
			        	ReadUlong       (hfile, ref DSDSampleCount);
			        	ReadUInt        (hfile, ref BlockSizePerChannel);
			        	ReadUInt        (hfile, ref Reserved);
			        	
			        	ChannelNumber = uSamplingFrequency / 44100;
			        	uEncoding = "DSD" + ChannelNumber.ToString();
			        	break;
		            case "data":
		            	// The data chunk's size field counts its own 12-byte id and size header;
		            	// subtracting leaves the sample byte count.
		            	ChunkSize = ChunkSize - 12;
		            	AllDone = true;
		            	break;
		        } 
            } while (AllDone == false);
            
            // A metadata offset of 0 means the file carries no ID3 block.
            if (MetaDataPointer != 0)
            {
            	// Seeks from the file start, so the handle is at the ID3 header when
            	// IDTag.ReadChunkID3 gets it.
            	SetFilePointerEx(hfile, (long)MetaDataPointer, 0, FILE_BEGIN);
            	IDTag.ReadChunkID3(hfile, 0);
            }
            
			CloseHandle(hfile);
	        return 1;
        }
        
      
        /// <summary>
        /// Checks for the "ID3" marker, then dispatches on the major version byte to the matching
        /// frame reader; other versions are ignored. The two further byte reads consume the
        /// revision and flags bytes, leaving the stream at the size field.
        /// </summary>
        private static void ReadChunkID3(IntPtr hfile)
        {
        	string Id = "";
        	byte Version = 0;
        	byte Revision = 0;
        	
        	ReadString(hfile, 3, ref Id);
        	if (Id != "ID3" ) return;
        	
			ReadByte(hfile, ref Version);
        	ReadByte(hfile, ref Revision);
        	ReadByte(hfile, ref Revision);
        	         	
        	switch (Version)
        	{
        		case 0x02:
					ReadChunkID3V2(hfile);			        		
			        break;
        		case 0x03:
					ReadChunkID3V3(hfile);			        		
			        break;
        		case 0x04:
					ReadChunkID3V4(hfile);			        		
			        break;
        	}	
        }

        /// <summary>
        /// Reads version 4 frames until the position reaches the tag's end, taking a 4-character
        /// id, a 4-byte big-endian size and 2 flag bytes per frame, and copies known text frames
        /// into the tag fields. A zero frame size marks padding, so the reader seeks to the end and
        /// returns.
        /// </summary>
        private static void ReadChunkID3V4(IntPtr hfile)
        {
        	string FrameId = "";
        	string Data = "";
        	
        	uint FrameSize = 0;
			uint ID3Length = 0;
        	uint Flags = 0;
        	                	
        	ReadUInt (hfile, 4, ref ID3Length);

			uint Ending = 0;
			// Ending is the file offset just past the tag: the position after the size field plus
			// the tag length.
			Ending = SetFilePointer (hfile, 0, 0, FILE_CURRENT) + ID3Length;
			
			do 
			{
				ReadString(hfile, 4, ref FrameId);
				ReadUInt (hfile, 4, ref FrameSize);
				if (FrameSize == 0) 
				{
					SetFilePointer (hfile, (int)Ending, 0, FILE_BEGIN);
					return;
				}
				ReadUInt (hfile, 2, ref Flags);
				// Reading FrameSize bytes leaves the stream at the next frame header.
				ReadStringX(hfile, FrameSize, ref Data);
				// Frames other than the seven listed are read and discarded.
				switch (FrameId) 
				{
					case "TPE1":
						uIART = Data;
						break;
					case "TYER":
						uICRD = Data;
						break;
					case "TCON":
						uIGNR = Data;
						break;
					case "TIT2":
						uINAM = Data;
						break;
					case "TALB":
						uIPRD = Data;
						break;
					case "TRCK":
						uIPRT = Data;
						break;
					case "TCOM":
						uTCOM = Data;
						break;
				} 
			} while (SetFilePointer (hfile, 0, 0, FILE_CURRENT) < Ending);
		}

        /// <summary>
        /// Same frame walk and field mapping as the version 4 reader, with the tag length read
        /// through ReadUInt(hfile, ref).
        /// </summary>
        private static void ReadChunkID3V3(IntPtr hfile)
        {
        	string FrameId = "";
        	string Data = "";
        	
        	uint FrameSize = 0;
			uint ID3Length = 0;
        	uint Flags = 0;
        	                	
        	ReadUInt (hfile, ref ID3Length);

			uint Ending = 0;
			Ending = SetFilePointer (hfile, 0, 0, FILE_CURRENT) + ID3Length;
			
			do 
			{
				ReadString(hfile, 4, ref FrameId);
				ReadUInt (hfile, 4, ref FrameSize);
				if (FrameSize == 0) 
				{
					SetFilePointer (hfile, (int)Ending, 0, FILE_BEGIN);
					return;
				}
				ReadUInt (hfile, 2, ref Flags);
				ReadStringX(hfile, FrameSize, ref Data);
				switch (FrameId) 
				{
					case "TPE1":
						uIART = Data;
						break;
					case "TYER":
						uICRD = Data;
						break;
					case "TCON":
						uIGNR = Data;
						break;
					case "TIT2":
						uINAM = Data;
						break;
					case "TALB":
						uIPRD = Data;
						break;
					case "TRCK":
						uIPRT = Data;
						break;
					case "TCOM":
						uTCOM = Data;
						break;
				} 
			} while (SetFilePointer (hfile, 0, 0, FILE_CURRENT) < Ending);
		}
		
        /// <summary>
        /// Version 2 frames have a 3-character id and a 3-byte big-endian size with no flags, and
        /// use the short ids such as TT2 for the title and TP1 for the artist.
        /// </summary>
        private static void ReadChunkID3V2(IntPtr hfile)
        {
        	string FrameId = "";
        	string Data = "";
        	
        	uint FrameSize = 0;
			uint ID3Length = 0;
        	
        	ReadUInt (hfile, 4, ref ID3Length);

			uint Ending = 0;
			Ending = SetFilePointer (hfile, 0, 0, FILE_CURRENT) + ID3Length;
			
			do 
			{
				ReadString(hfile, 3, ref FrameId);
				ReadUInt (hfile, 3, ref FrameSize);
				if (FrameSize == 0) 
				{
					SetFilePointer (hfile, (int)Ending, 0, FILE_BEGIN);
					return;
				}
				ReadStringX(hfile, FrameSize, ref Data);
				switch (FrameId) 
				{
					case "TP1":
						uIART = Data;
						break;
					case "TYE":
						uICRD = Data;
						break;
					case "TCON":
						uIGNR = Data;
						break;
					case "TT2":
						uINAM = Data;
						break;
					case "TAL":
						uIPRD = Data;
						break;
					case "TRK":
						uIPRT = Data;
						break;
					case "TCM":
						uTCOM = Data;
						break;
				} 
			} while (SetFilePointer (hfile, 0, 0, FILE_CURRENT) < Ending);
		}
	}
}
