using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Diagnostics;

namespace Project
{
	static internal class Wave
	{
		/// <summary>
		/// Load WAVE file PCM to audio card buffer.
		/// </summary>
		/// <param name="fileName">The WAVE file name.</param>
		/// <param name="SamplingFrequency">(out) the loaded file sampling frequency.</param>
		/// <param name="BitDepth">(out) the loaded file bit depth.</param>
		/// <returns>1 if OK, 0 on error.</returns>
		static public int FillSharedBuffer( string fileName, ref uint SamplingFrequency,ref uint BitDepth)
		{
			//check for platform x64 or x86
			if(uIs64)
			{
				return FillSharedBuffer64(fileName,ref SamplingFrequency,ref BitDepth);
			}
			if(uIs86)
			{
				return FillSharedBuffer86(fileName,ref SamplingFrequency,ref BitDepth);
			}
			return 0;
		}

		/// <summary>
		/// Get sampling frequency of last loaded file.
		/// </summary>
		static public uint SamplingFrequency{ get{ return uSamplingFrequency; } }
		/// <summary>
		/// Get bit depth of last loaded file.
		/// </summary>
		static public uint BitDepth{ get{ return uBitDepth; } }
		/// <summary>
		/// Get encoding of last loaded file.
		/// </summary>
		static public string Encoding{ get{ return uEncoding; } }

		/// <summary>
		/// Read last error description set by last called function.
		/// </summary>
		/// <param name="ErrorDescription"></param>
		/// <returns></returns>
		static public int GetLastError( ref string ErrorDescription )
		{
			ErrorDescription = uLastErrorDescription;
			return uLastError;
		}

		//===============================================================
		//     declaration
		//===============================================================
		const ushort WAVE_FORMAT_PCM = 0x0001;
		const ushort WAVE_FORMAT_IEEE_FLOAT = 0x0003;
		//(KSDATAFORMAT_SUBTYPE_IEEE_FLOAT)
		const ushort WAVE_FORMAT_EXTENSIBLE = 0xFFFE;

		const int FILE_READ_DATA		= 0x00000001;
		const int FILE_WRITE_DATA		= 0x00000002;
		const int FILE_SHARE_READ		= 0x00000001;
		const int FILE_SHARE_WRITE		= 0x00000002;
		const int CREATE_ALWAYS			= 2;
		const int OPEN_EXISTING			= 3;
		const int FILE_ATTRIBUTE_ARCHIVE= 0x00000020;
		const int FILE_ATTRIBUTE_NORMAL = 0x00000080;
		const int FILE_BEGIN			= 0;
		const int FILE_CURRENT			= 1;
		const int FILE_END				= 2;
		const uint MMIO_READ			= 0x00000000;
		//thereafter, this file will be read using standard functions
		const uint MMIO_FINDCHUNK		= 0x00000010;
		//Find the chunk; wParam is a FOURCC containing the identifier of
		//the kind of chunk to look for, or 0 if the function should enter
		//the next chunk at the current file position. lParam is the address
		//of a LPMMCKINFO structure in which the file returns information
		//about the chunk once it finds it. 
		const uint MMIO_FINDRIFF		= 0x00000020;
		//Find the specified list type form
		//Don't use this with the ascending chunk enumeration mode.
		//If the function does not find the chunk at the exact currrent file position,
		//it returns an error.

		const int ERROR_BAD_FORMAT		= 11;
		const int ERROR_OUTOFMEMORY		= 14;
		const int ERROR_OUT_OF_STRUCTURES = 84;

		const int FILE_SYNCHRONOUS_IO_NONALERT = 0x00000020;  // file operations are performed in synchronous mode.
		const int FILE_NON_DIRECTORY_FILE = 0x00000040;  // file being opened must not be a directory file
		const int SYNCHRONIZE         = 0x00100000;

		//last error description
		static int uLastError = 0;
		static string uLastErrorDescription;

		//loaded file caracteristics
		static uint uSamplingFrequency =0;
		static uint uBitDepth =0;
		static string uEncoding = "";

		//system architecture capabilities
		static bool uIs64 =true;
		static bool uIs86 =false;
		//=========================================================================
		//                          Data structures
		//=========================================================================
		//MMCKINFO describes a chunk (form or a list) in a RIFF file
		//This structure is used temporarily while reading or writing a RIFF file (see Remarks)
		struct MMCKINFO{
			public uint ckid;			// chunk ID
			public uint ckSize;			// chuck size
			public uint fccType;		// form type or list type
			public uint dwDataOffset;	// for management use only, do not change values
			public uint dwFlags;		// for management use only, do not change values
		}

		//RIFFFORMAT describes WAVE format and the start of the RIFF file
		struct RIFFFORMAT
		{
			public uint	sRiff;			//'RIFF'
			public uint dRiffSize;		//file size	
			public uint sWave;			//'WAVE'
			public uint	sFmt;			//"fmt "
			public uint	dFmtSize;		//Size of next bloc
			public ushort wFormatTag;	//AUDIO_FORMAT_PCM = 1,we do not expect another pcm or whatever format	here
			public ushort nChannels;	//2
			public uint	nSamplesPerSec;	//44100, 96000,192000
			public uint	nAvgBytesPerSec;//= fs * nChannels * bd/8
			public ushort nBlockAlign;	//= nChannels * bd/8
			public ushort wBitsPerSample;//16,24 or 32
			public uint	cbSize;			//size of extra data
			public uint sData;			//"data"
			public uint	dDataSize;		//length of sound data
		};
		// IO_STATUS_BLOCK for NT API functions
		public struct IO_STATUS_BLOCK
		{
			public uint status;
			public IntPtr information;
		};

		//OBJECT_ATTRIBUTES structure for NT API functions
		public struct OBJECT_ATTRIBUTES
		{
			public int Length;
			public IntPtr RootDirectory;
			public IntPtr ObjectName;
			public uint Attributes;
			public IntPtr SecurityDescriptor;
			public IntPtr SecurityQualityOfService;
		};

		//UNICODE_STRING structure for NT API functions
		public struct UNICODE_STRING
		{
			public ushort Length;
			public ushort MaximumLength;
			public IntPtr Buffer;
		}
		//FILE_INFORMATION_CLASS enumeration
		public enum FILE_INFORMATION_CLASS 
		{ 
			FilePositionInformation = 14,
			FileEndOfFileInformation = 20
		};
		//=========================================================================
		//                          Win32 api import
		//=========================================================================
		// CreateFile to open file for reading, and/or writing DLL import statement
		[ DllImport ( "kernel32.dll" , SetLastError = true , CharSet = CharSet.Unicode , EntryPoint = "CreateFile" ) ]
		private static extern IntPtr CreateFile ( 
			string lpFileName ,
			int dwDesiredAccess ,
			int dwShareMode ,
			int lpSecurityAttributes ,
			int dwCreationDisposition ,
			int dwFlagsAndAttributes ,
			int hTemplateFile ) ;
	
		// ReadFile native DLL import
		[ DllImport ( "kernel32.dll" , SetLastError = true , EntryPoint = "ReadFile" ) ]
		private static extern int ReadFile ( 
			IntPtr hFile ,
			IntPtr lpBuffer ,
			uint nNumberOfBytesToRead ,
			out uint lpNumberOfBytesRead ,
			int lpOverlapped );
		// ReadFile native DLL import
		[ DllImport ( "kernel32.dll" , SetLastError = true , EntryPoint = "ReadFile" ) ]
		private static extern int ReadFile ( 
			IntPtr hFile ,
			ref int lpBuffer ,
			uint nNumberOfBytesToRead ,
			out uint lpNumberOfBytesRead ,
			int lpOverlapped );
		// ReadFile native DLL import
		[ DllImport ( "kernel32.dll" , SetLastError = true , EntryPoint = "ReadFile" ) ]
		private static extern int ReadFile ( 
			IntPtr hFile ,
			Byte[] lpBuffer ,
			uint nNumberOfBytesToRead ,
			out uint lpNumberOfBytesRead ,
			int lpOverlapped );
		// ReadFile native DLL import
		[ DllImport ( "kernel32.dll" , SetLastError = true , EntryPoint = "ReadFile" ) ]
		private static extern int ReadFile ( 
			IntPtr hFile ,
			ref uint lpBuffer ,
			uint nNumberOfBytesToRead ,
			out uint lpNumberOfBytesRead ,
			int lpOverlapped );
		// ReadFile native DLL import
		[ DllImport ( "kernel32.dll" , SetLastError = true , EntryPoint = "ReadFile" ) ]
		private static extern int ReadFile ( 
			IntPtr hFile ,
			ref byte lpBuffer ,
			uint nNumberOfBytesToRead ,
			out uint lpNumberOfBytesRead ,
			int lpOverlapped );
		// SetFilePointerEx native DLL import
		[ DllImport ( "kernel32.dll" , SetLastError = true , EntryPoint = "SetFilePointerEx" ) ]
		private static extern int SetFilePointerEx ( 
			IntPtr hFile ,
			long liDistanceToMove ,
			int nullPointer ,
			int dwMoveMethod );
		// SetFilePointerEx native DLL import
		[ DllImport ( "kernel32.dll" , SetLastError = true , EntryPoint = "SetFilePointerEx" ) ]
		private static extern int SetFilePointerEx ( 
			IntPtr hFile ,
			long liDistanceToMove ,
			ref long lpNewFilePointer ,
			int dwMoveMethod );

		// CreateFile to open file for reading, and/or writing DLL import statement
		[ DllImport ( "kernelbase.dll" , SetLastError = true , CharSet = CharSet.Unicode , EntryPoint = "CreateFile" ) ]
		private static extern IntPtr CreateFile64 ( 
			string lpFileName ,
			long dwDesiredAccess ,
			long dwShareMode ,
			long lpSecurityAttributes ,
			long dwCreationDisposition ,
			long dwFlagsAndAttributes ,
			long hTemplateFile ) ;
		// ReadFile native DLL import
		[ DllImport ( "kernelbase.dll" , SetLastError = true , EntryPoint = "ReadFile" ) ]
		private static extern long ReadFile64 ( 
			IntPtr hFile ,
			long lpBuffer ,
			long nNumberOfBytesToRead ,
			out long lpNumberOfBytesRead ,
			long lpOverlapped );
		// ReadFile native DLL import
		[ DllImport ( "kernelbase.dll" , SetLastError = true , EntryPoint = "ReadFile" ) ]
		private static extern long ReadFile64 ( 
			IntPtr hFile ,
			ref long lpBuffer ,
			long nNumberOfBytesToRead ,
			out long lpNumberOfBytesRead ,
			long lpOverlapped );
		// ReadFile native DLL import
		[ DllImport ( "kernelbase.dll" , SetLastError = true , EntryPoint = "ReadFile" ) ]
		private static extern long ReadFile64 ( 
			IntPtr hFile ,
			byte[] lpBuffer ,
			long nNumberOfBytesToRead ,
			out long lpNumberOfBytesRead ,
			long lpOverlapped );
		// SetFilePointerEx native DLL import
		[ DllImport ( "kernelbase.dll" , SetLastError = true , EntryPoint = "SetFilePointerEx" ) ]
		private static extern long SetFilePointerEx64 ( 
			IntPtr hFile ,
			long liDistanceToMove ,
			long nullPointer ,
			int dwMoveMethod );
		// SetFilePointerEx native DLL import
		[ DllImport ( "kernelbase.dll" , SetLastError = true , EntryPoint = "SetFilePointerEx" ) ]
		private static extern long SetFilePointerEx64 ( 
			IntPtr hFile ,
			long liDistanceToMove ,
			ref long lpNewFilePointer ,
			int dwMoveMethod );

		// WriteFile native DLL import
		[ DllImport ( "kernel32.dll" , SetLastError = true , EntryPoint = "WriteFile" ) ]
		private static extern int WriteFile ( 
			IntPtr hFile ,
			IntPtr lpBuffer ,
			uint nNumberOfBytesToWrite ,
			out uint lpNumberOfBytesWritten ,
			int lpOverlapped );
		//CloseHandle native DLL import
		[ DllImport ( "kernel32.dll" , SetLastError = true , EntryPoint = "CloseHandle" ) ]
		private static extern int CloseHandle ( IntPtr hObject );

		//Native DLL import
		[ DllImport ( "ntdll.dll" , EntryPoint = "RtlMoveMemory" ) ]
		private static extern void RtlMoveMemory ( IntPtr Destination , byte[] Source , uint Length) ;
		//Native DLL import
		[ DllImport ( "ntdll.dll" , EntryPoint = "RtlMoveMemory" ) ]
		private static extern void RtlMoveMemory ( IntPtr Destination , int[] Source , uint Length) ;
		//GetTickCount
		[DllImport( "Kernel32.dll",  SetLastError = false, ExactSpelling= true )]
		private static extern uint GetTickCount ();
		//Sleep
		[DllImport( "Kernel32.dll",  SetLastError = false, ExactSpelling= true )]
		private static extern int SleepEx(uint dwMilliseconds, int alertable);

		//==========================================================
		//				Win32 Native API return types
		//==========================================================
		// NtOpenFile native DLL import
		[ DllImport ( "ntdll.dll" , EntryPoint = "NtOpenFile" ) ]
		private static extern uint NtOpenFile ( 
			out IntPtr FileHandle,
			uint DesiredAccess,
			ref OBJECT_ATTRIBUTES ObjectAttributes,
			out IO_STATUS_BLOCK IoStatusBlock,
			uint ShareAccess,
			uint OpenOptions );
		// NtReadFile native DLL import
		[ DllImport ( "ntdll.dll" , EntryPoint = "NtReadFile" )]
		private static extern uint NtReadFile ( 
			IntPtr FileHandle,
			IntPtr Event,
			int ApcRoutine,
			int ApcContext,
			out IO_STATUS_BLOCK IoStatusBlock,
			IntPtr Buffer,
			uint Length,
			IntPtr ByteOffset,
			IntPtr Key );
		// NtClose native DLL import
		[ DllImport ( "ntdll.dll" , EntryPoint = "NtClose" ) ]
		private static extern uint NtClose ( IntPtr Handle );
		// NtDelayExecution native DLL import
		[ DllImport ( "ntdll.dll" , EntryPoint = "NtDelayExecution" ) ]
		private static extern uint NtDelayExecution ( bool Alertable , ref long DelayInterval );
		// NtGetTickCount native DLL import
		[ DllImport ( "ntdll.dll" , EntryPoint = "NtGetTickCount" ) ]
		private static extern uint NtGetTickCount ();
		// NtQueryInformationFile native DLL import
		[ DllImport ( "ntdll.dll" , EntryPoint = "NtQueryInformationFile" ) ]
		private static extern uint NtQueryInformationFile ( 
			 IntPtr FileHandle,
			out IO_STATUS_BLOCK IoStatusBlock,
			ref long FileInformation,
			uint Length,
			FILE_INFORMATION_CLASS FileInformationClass );
		// RtlInitUnicodeString native DLL import
		[ DllImport ( "ntdll.dll" , EntryPoint = "RtlInitUnicodeString" ) ]
		private static extern void RtlInitUnicodeString ( out UNICODE_STRING DestinationString , IntPtr SourceString );

		//==========================================================
		//				Win64 Native API return types
		//==========================================================
		// NtOpenFile native DLL import x64
		[ DllImport ( "ntdll.dll" , EntryPoint = "NtOpenFile" ) ]
		private static extern long NtOpenFile64 ( 
			out IntPtr FileHandle,
			long DesiredAccess,
			ref OBJECT_ATTRIBUTES ObjectAttributes,
			out IO_STATUS_BLOCK IoStatusBlock,
			long ShareAccess,
			long OpenOptions );
		// NtReadFile native DLL import
		[ DllImport ( "ntdll.dll" , EntryPoint = "NtReadFile" )]
		private static extern long NtReadFile64 ( 
			IntPtr FileHandle,
			long Event,
			long ApcRoutine,
			long ApcContext,
			out IO_STATUS_BLOCK IoStatusBlock,
			long Buffer,
			long Length,
			long ByteOffset,
			long Key );
		// NtClose native DLL import
		[ DllImport ( "Ntdll.dll" , EntryPoint = "NtClose64" ) ]
		private static extern long NtClose64   ( IntPtr Handle );
	


		/// <summary>
		/// Read a WAVE file audio data from x64 OS.
		/// </summary>
		/// <param name="fileName"></param>
		/// <param name="SamplingFrequency"></param>
		/// <param name="BitDepth"></param>
		/// <returns></returns>
		static public unsafe int FillSharedBuffer64( string fileName, ref uint SamplingFrequency,ref uint BitDepth)
		{
			//clear error cache
			ClearLastError();
			long status = 0;

			//Prepare file name for the NT API
			UNICODE_STRING ustring;
			//the name is copied to unmanaged memory, which stays in place until the open has read it
			RtlInitUnicodeString( out ustring, Marshal.StringToHGlobalUni( @"\??\" + fileName ) );
			IntPtr hFile = IntPtr.Zero;
			OBJECT_ATTRIBUTES oattrb = new OBJECT_ATTRIBUTES();
			IO_STATUS_BLOCK iostatus = new IO_STATUS_BLOCK();

			//Try to open the file for reading
			UNICODE_STRING* pUstring = &ustring;
			oattrb.ObjectName = (IntPtr)pUstring;
			oattrb.Length = sizeof( OBJECT_ATTRIBUTES );
			long opt = (long)( FILE_SYNCHRONOUS_IO_NONALERT | FILE_NON_DIRECTORY_FILE );
			long access = (long)( SYNCHRONIZE | FILE_READ_DATA );
			status = NtOpenFile64( out hFile, access, ref oattrb, out iostatus,
				FILE_SHARE_READ, opt );
			Marshal.FreeHGlobal( ustring.Buffer );
			// NTSTATUS Success codes 0x00000000 ~0x3fffffff
			if( status != 0 )
			{
				//this is an error code
				status = status & 0x3fffffff;
				SetLastError( (int)status, "Unable to open wave file.", true );
				NtClose( hFile );
				return 0;
			}

			//Get size of the 'RIFF' chunk
			long bytesread = 0;
			long FourCCType =0;

			//read 4 first bytes "RIFF"
			ReadFile64( hFile, ref FourCCType, 4, out bytesread, 0 );
			//Format 4CC string expected:'RIFF'
			string stringformat = ToString2( FourCCType, 4 );
			if( stringformat != "RIFF" )
			{
				SetLastError( 265, "Is not a WAVE format.", true );
				NtClose( hFile );
				return 0;
			}

			//get chunk size
			long ckSize =0;
			ReadFile64( hFile, ref ckSize, 4, out bytesread, 0 );

			//read 4 bytes : "WAVE" at the file start
			ReadFile64( hFile, ref FourCCType, 4, out bytesread, 0 );
			stringformat = ToString2( FourCCType, 4 );
			if( stringformat != "WAVE" )
			{
				SetLastError( 265, "Is not a WAVE format.", true );
				NtClose( hFile );
				return 0;
			}

			//Look for "fmt " chunk
			while( true )
			{
				//read 4 bytes
				ReadFile64( hFile, ref FourCCType, 4, out bytesread, 0 );
				// if end of file reached
				if( bytesread != 4 )
				{
					break;
				}

				//skip null bytes
				if( (FourCCType & 0xff) == 0 )
				{
					SetFilePointerEx( hFile, -3, 0 , FILE_CURRENT );
					continue;
				}

				//decode chunk name
				stringformat = ToString2( FourCCType, 4 );

				//get chunk size
				ReadFile64( hFile, ref ckSize, 4, out bytesread, 0 );
				if( bytesread == 0 )
				{
					break;
				}

				//look for other chunck needed
				switch( stringformat )
				{
					case "fmt ":
						//Load WAVE format
						if( CheckFormat( hFile, (uint)ckSize ) == 0 )
						{
							NtClose( hFile );
							return 0;
						}
						break;
					case "data":
						//Load PCM data in a sufficient allocated buffer
						if( LoadRawPCM( hFile, ckSize, uBitDepth) == 0 )
						{
							NtClose( hFile );
							return 0;
						}
						//set sampling Hz and BitDepth
						SamplingFrequency =	uSamplingFrequency;
						BitDepth = uBitDepth;
						break;
					case "LIST":
					case "ID3 ":
					case "id3 ":
						//Ignore this chunk because of proprietary tags
						if( (ckSize & 1) == 1)ckSize++;
						SetFilePointerEx( hFile, ckSize , 0 , FILE_CURRENT );
						break;
					default:
						//seek to next chunk
						SetFilePointerEx( hFile, ckSize , 0 , FILE_CURRENT );
						break;
				}
			}

			//Close the file
			status = NtClose( hFile );
			//Loaded
			return 1;
		}

		/// <summary>
		/// Retreive WAVE file audio data from x86 OS.
		/// </summary>
		/// <param name="fileName"></param>
		/// <param name="SamplingFrequency"></param>
		/// <param name="BitDepth"></param>
		/// <returns></returns>
		static public unsafe int FillSharedBuffer86( string fileName, ref uint SamplingFrequency,ref uint BitDepth)
		{
			//clear error cache
			ClearLastError();
			long status = 0;

			//Prepare file name for the NT API
			UNICODE_STRING ustring;
			//the name is copied to unmanaged memory, which stays in place until the open has read it
			RtlInitUnicodeString( out ustring, Marshal.StringToHGlobalUni( @"\??\" + fileName ) );
			IntPtr hFile = IntPtr.Zero;
			OBJECT_ATTRIBUTES oattrb = new OBJECT_ATTRIBUTES();
			IO_STATUS_BLOCK iostatus = new IO_STATUS_BLOCK();

			//Try to open the file for reading
			UNICODE_STRING* pUstring = &ustring;
			oattrb.ObjectName = (IntPtr)pUstring;
			oattrb.Length = sizeof( OBJECT_ATTRIBUTES );
			uint opt = (uint)( FILE_SYNCHRONOUS_IO_NONALERT | FILE_NON_DIRECTORY_FILE );
			uint access = (uint)( SYNCHRONIZE | FILE_READ_DATA );
			status = NtOpenFile( out hFile, access, ref oattrb, out iostatus,
				FILE_SHARE_READ, opt );
			Marshal.FreeHGlobal( ustring.Buffer );
			// NTSTATUS Success codes 0x00000000 ~0x3fffffff
			if( status != 0 )
			{
				//this is an error code
				status = status & 0x3fffffff;
				SetLastError( (int)status, "Unable to open wave file.", true );
				NtClose( hFile );
				return 0;
			}

			//Get size of the 'RIFF' chunk
			uint bytesread =0;
			int FourCCType =0;

			//read 4 first bytes "RIFF"
			ReadFile( hFile, ref FourCCType, 4 , out bytesread , 0 );
			//Format 4CC string expected:'RIFF'
			string stringformat = ToString2( FourCCType, 4 );
			if( stringformat != "RIFF" )
			{
				SetLastError( 265, "Is not a WAVE format.", true );
				NtClose( hFile );
				return 0;
			}
			//get chunk size
			uint ckSize =0;
			ReadFile( hFile, ref ckSize, 4 , out bytesread , 0);
			//read 4 bytes : "WAVE" at the file start
			ReadFile( hFile, ref FourCCType, 4 , out bytesread , 0);
			stringformat = ToString2( FourCCType, 4 );
			if( stringformat != "WAVE" )
			{
				SetLastError( 265, "Is not a WAVE format.", true );
				NtClose( hFile );
				return 0;
			}

			//Look for "fmt " chunk
			while( true )
			{
				//read 4 bytes
				ReadFile( hFile, ref FourCCType, 4 , out bytesread , 0);
				// if end of file reached
				if( bytesread != 4 )
				{
					break;
				}

				//skip null bytes
				if( (FourCCType & 0xff) == 0 )
				{
					SetFilePointerEx( hFile, -3, 0 , FILE_CURRENT );
					continue;
				}

				//decode chunk name
				stringformat = ToString2( FourCCType, 4 );

				//get chunk size
				ReadFile( hFile, ref ckSize, 4 , out bytesread , 0);
				if( bytesread == 0 )
				{
					break;
				}

				//look for other chunck needed
				switch( stringformat )
				{
					case "fmt ":
						//Load WAVE format
						if( CheckFormat( hFile, (uint)ckSize ) == 0 )
						{
							NtClose( hFile );
							return 0;
						}
						break;
					case "data":
						//Load PCM data in a sufficient allocated buffer
						if( LoadRawPCM( hFile, ckSize, uBitDepth) == 0 )
						{
							NtClose( hFile );
							return 0;
						}
						//set sampling Hz and BitDepth
						SamplingFrequency =	uSamplingFrequency;
						BitDepth = uBitDepth;
						break;
					case "LIST":
					case "ID3 ":
					case "id3 ":
						//Ignore this chunk because of proprietary tags
						if( (ckSize & 1) == 1)ckSize++;
						SetFilePointerEx( hFile, (long)ckSize , 0 , FILE_CURRENT );
						break;
					default:
						//seek to next chunk
						SetFilePointerEx( hFile, (long)ckSize , 0 , FILE_CURRENT );
						break;
				}
			}

			//Close the file
			status = NtClose( hFile );
			//Loaded
			return 1;
		}

		/// <summary>
		/// Check file format and flags Hardware supports.
		/// </summary>
		/// <param name="hFile"></param>
		/// <param name="FmtSize"></param>
		/// <returns></returns>
		static unsafe int CheckFormat( IntPtr hFile, uint FmtSize )
		{
			//declare structure
			WAVEFORMATEX wformat = new WAVEFORMATEX();

			//Read WAVE format
			byte[] buffer = new byte[FmtSize];
			uint bytesread = 0;
			if( ReadFile( hFile, buffer, FmtSize, out bytesread, 0 ) == 0 )
			{
				return 0;
			}

			//compute the size of WAVEFORMATEX structure which can be smaller in many cases
			uint minsize;
			minsize = (uint)( sizeof( WAVEFORMATEX ) );
			if( FmtSize < minsize )
			{
				minsize = FmtSize;
			}

			//transfer header to structure
			RtlMoveMemory( (IntPtr)(&wformat), buffer, minsize );


			//check the encoding PCM or FLOAT
			int formatcheck =1;

			// must be PCM wFormat
			ushort wformattopcheck = wformat.wFormatTag;
			switch( wformattopcheck )
			{
				case WAVE_FORMAT_PCM:
					uEncoding = "PCM";
					break;
				case WAVE_FORMAT_IEEE_FLOAT:
					uEncoding = "FLOAT";
					formatcheck = 0;
					SetLastError( ERROR_BAD_FORMAT, "Only accepts PCM encoding.", false );
					break;
				case WAVE_FORMAT_EXTENSIBLE:
					uEncoding = "PCM";
					// the SubFormat GUID at byte 24 begins with the format tag: only PCM is accepted
					if( FmtSize < 26 || BitConverter.ToUInt16( buffer, 24 ) != WAVE_FORMAT_PCM )
					{
						formatcheck = 0;
						SetLastError( ERROR_BAD_FORMAT, "Only accepts PCM encoding.", false );
					}
					break;
				default:
					formatcheck = 0;
					SetLastError( ERROR_BAD_FORMAT, "Only accepts PCM encoding.", false );
					break;
			}

			//check channel count
			wformattopcheck = wformat.nChannels;
			if( wformattopcheck != 2 )
			{
				formatcheck = 0;
				SetLastError( ERROR_BAD_FORMAT, "Only accepts 2 channels stereo WAVE.", false );
			}

			//check bit depth
			uBitDepth = wformat.wBitsPerSample;
			if
			(
				(uBitDepth != 16) &&
				(uBitDepth != 24) &&
				(uBitDepth != 32)
			)
			{
				SetLastError( ERROR_BAD_FORMAT, "Only accepts 16, 24 or 32-bit WAVE.", false );
				return 0;
			}

			//check sampling frequency
			uSamplingFrequency = wformat.nSamplesPerSec;
			switch( (int)uSamplingFrequency )
			{
				case 32000:
				case 44100:
				case 48000:
				case 88200:
				case 96000:
				case 176400:
				case 192000:
				case 352800:
				case 384000:
					break;
				default:
					formatcheck = 0;
					SetLastError( ERROR_BAD_FORMAT, "Only accepts sampling frequency from 32KHz to 384KHz.", false );
					break;
			}
			return formatcheck;
		}

		/// <summary>
		/// load PCM sound frame in a buffer to send to DAC card.
		/// </summary>
		/// <param name="hFile"></param>
		/// <param name="DataSize"></param>
		/// <param name="BitDepth"></param>
		/// <returns></returns>
		static int LoadRawPCM( IntPtr hFile , long DataSize, uint BitDepth )
		{
			//read the whole file up to the buffer
			int opok =0;

			//the data chunk must fit in what remains of the file
			long position = 0L;
			long fileEnd = 0L;
			if( SetFilePointerEx( hFile, 0, ref position, FILE_CURRENT ) == 0 ||
				SetFilePointerEx( hFile, 0, ref fileEnd, FILE_END ) == 0 ||
				SetFilePointerEx( hFile, position, ref position, FILE_BEGIN ) == 0 )
			{
				SetLastError( ERROR_OUT_OF_STRUCTURES, "Load file error.", true );
				return 0;
			}
			if( DataSize < 0 || DataSize > fileEnd - position )
			{
				SetLastError( ERROR_BAD_FORMAT, "Data chunk size exceeds file size.", false );
				return 0;
			}

			long ckSize = DataSize;
			long AllocationSize = ckSize;
			IntPtr pSoundBuffer = PcmBuffer.CreatePcmBuffer( AllocationSize );
			if( pSoundBuffer == IntPtr.Zero )
			{
				SetLastError( ERROR_OUTOFMEMORY, "Unable to allocate memory buffer.", true );
				return 0;
			}

			//use right file IO for CPU
			if( uIs64 )
			{
				opok = ReadFileAllPcm64( hFile , pSoundBuffer , ckSize );
			}
			if( uIs86 )
			{
				opok = ReadFileAllPcm86( hFile , pSoundBuffer , (uint)ckSize );
			}
			//return a file error
			if( opok == 0 )
			{
				SetLastError( ERROR_OUT_OF_STRUCTURES, "Load file error.", true );
				return 0;
			}
			//loading file succeeded
			return 1;
		}

		/// <summary>
		/// Read WAV file PCM data with NT API on x64 OS.
		/// </summary>
		/// <param name="hfile"></param>
		/// <param name="pSoundBuffer"></param>
		/// <param name="blocSize"></param>
		/// <returns></returns>
		static int ReadFileAllPcm64A05( IntPtr hfile, IntPtr pSoundBuffer, long blocSize )
		{
			long bytesread = 0;
			long offset = 0L;
			long write_offset = (long)pSoundBuffer;
			long readbufferSize = 0;
			long FileInformation = 0L;
			long TickCount = GetTickCount() + 1000;
			IO_STATUS_BLOCK iostatus;
			//skip over DWORD (filepadding) (read then compare address to remove)
			SetFilePointerEx64( hfile, 0, ref FileInformation, FILE_CURRENT );
			if( ( FileInformation & 7L ) != 0 )
			{
				readbufferSize = 8L - ( FileInformation & 7L );
				if( ReadFile64( hfile, write_offset, readbufferSize, out bytesread, 0 ) == 0 )
				{
					return 0;
				}
				offset += bytesread;
				write_offset += bytesread;
			}

			//load file
			readbufferSize = blocSize / 3;
			readbufferSize >>= 3;
			readbufferSize >>= 3;
			//align on 64*8 bits boundary
			readbufferSize <<= 3;
			SleepEx( 127, 0 );
			while(true )
			{
				//compute remaining buffer size to read
				if( (offset + readbufferSize) > blocSize )
				{
					readbufferSize = blocSize - offset;
				}
				//avoid the limit of 8K request or 64K window early in loading
				//MSDN : Remarks : 
				//The I/O readbufferSize and alignment must be a multiple of 
				//the sector readbufferSize of the physical disk that contains the file. To obtain
				//the sector readbufferSize of a disk, use the GetDiskFreeSpace function. Because the
				//readbufferSize is a multiple of sector readbufferSize, the alignment does not have to be.

				//Read an array of aligned bytes
				if( NtReadFile64( hfile, 0, 0, 0, out iostatus, 
					write_offset, 
					readbufferSize, 
					0, 0 ) == 0 )
				{
					bytesread = (long)iostatus.information;
					offset += bytesread;
					write_offset += bytesread;
					//Check reading termination
					if( offset == blocSize )
					{
						//give the highest priority time to system task
						SleepEx( 127, 0 );
						break;
					}
				}
				else
				{
					return 0;
				}

				if( GetTickCount() > TickCount )
				{
					UserConfig.SetProgressValue( offset, blocSize );
					System.Windows.Forms.Application.DoEvents();
					TickCount = GetTickCount() + 680;
				}
			}
			return 1;
		}

		/// <summary>
		/// Read WAV file PCM data with NT API on x64 OS.
		/// </summary>
		/// <param name="hfile"></param>
		/// <param name="pSoundBuffer"></param>
		/// <param name="blocSize"></param>
		/// <returns></returns>
		static int ReadFileAllPcm64( IntPtr hfile, IntPtr pSoundBuffer, long blocSize )
		{
			long bytesread = 0;
			long offset = 0L;
			long write_offset = (long)pSoundBuffer;
			long readbufferSize = 0;
			long FileInformation = 0L;

			long TickCount = NtGetTickCount() + 1000;

			IO_STATUS_BLOCK iostatus;
			//skip over DWORD (filepadding) (read then compare address to remove)
			NtQueryInformationFile( hfile, out iostatus, ref FileInformation, 8, FILE_INFORMATION_CLASS.FilePositionInformation );
			if( ( FileInformation & 7L ) != 0 )
			{
				readbufferSize = 8L - ( FileInformation & 7L );
				if( readbufferSize > blocSize )
				{
					readbufferSize = blocSize;
				}
				if( NtReadFile64( hfile, 0, 0, 0, out iostatus, write_offset, readbufferSize, 0, 0 ) != 0 )
				{
					return 0;
				}
				bytesread = (long)iostatus.information;
				offset += bytesread;
				write_offset += bytesread;
			}

			//load file
			readbufferSize = blocSize / 3;
			readbufferSize >>= 3;
			readbufferSize >>= 3;
			//align on 64*8 bits boundary
			readbufferSize <<= 3;
			if( readbufferSize == 0 )
			{
				readbufferSize = 8L;
			}
			long sleeptime = -1272019;
			NtDelayExecution( false, ref sleeptime );
			while(true )
			{
				//compute remaining buffer size to read
				if( (offset + readbufferSize) > blocSize )
				{
					readbufferSize = blocSize - offset;
				}
				//avoid the limit of 8K request or 64K window early in loading
				//MSDN : Remarks : 
				//The I/O readbufferSize and alignment must be a multiple of 
				//the sector readbufferSize of the physical disk that contains the file. To obtain
				//the sector readbufferSize of a disk, use the GetDiskFreeSpace function. Because the
				//readbufferSize is a multiple of sector readbufferSize, the alignment does not have to be.

				//Read an array of aligned bytes
				if( NtReadFile64
					( 
						hfile, 0 , 0 , 0 , out iostatus, 
						write_offset, 
						readbufferSize, 
						0, 0 ) == 0 )
				{
					bytesread = (long)iostatus.information;
					offset += bytesread;
					write_offset += bytesread;
					//Check reading termination
					if( offset == blocSize )
					{
						//give the highest priority time to system task
						NtDelayExecution( false, ref sleeptime );
						break;
					}
				}
				else
				{
					return 0;
				}

				//Tell GUI to refresh progress bar samples rate
				if( NtGetTickCount() > TickCount )
				{
					UserConfig.SetProgressValue( offset, blocSize );
					System.Windows.Forms.Application.DoEvents();
					TickCount = NtGetTickCount() + 680;
				}
			}
			return 1;
		}
		/// <summary>
		/// Read WAV file PCM data with NT API on x86 OS.
		/// </summary>
		/// <param name="hfile"></param>
		/// <param name="pSoundBuffer"></param>
		/// <param name="blocSize"></param>
		/// <returns></returns>
		static int ReadFileAllPcm86A07( IntPtr hfile, IntPtr pSoundBuffer, uint blocSize )
		{
			uint bytesread = 0;
			uint offset = 0;
			uint write_offset = (uint)(int)pSoundBuffer;
			uint readbufferSize = 0;
			long FileInformation = 0L;
			uint TickCount = GetTickCount() + 1000;
			IO_STATUS_BLOCK iostatus;
			//skip over DWORD (filepadding) (read then compare address to remove)
			SetFilePointerEx( hfile, 0, ref FileInformation, FILE_CURRENT );
			if( ( FileInformation & 7L ) != 0 )
			{
				readbufferSize = (uint)( 8 - ( FileInformation & 7L ) );
				if( ReadFile( hfile, (IntPtr)write_offset, readbufferSize, out bytesread, 0 ) == 0 )
				{
					return 0;
				}
				offset += bytesread;
				write_offset += bytesread;
			}

			//load file
			readbufferSize = blocSize / 3;
			readbufferSize >>= 3;
			readbufferSize >>= 3;
			//align on 64*8 bits boundary
			readbufferSize <<= 3;
			SleepEx( 127, 0 );
			while(true )
			{
				//compute remaining buffer size to read
				if( (offset + readbufferSize) > blocSize )
				{
					readbufferSize = blocSize - offset;
				}
				//avoid the limit of 8K request or 64K window early in loading
				//MSDN : Remarks : 
				//The I/O readbufferSize and alignment must be a multiple of 
				//the sector readbufferSize of the physical disk that contains the file. To obtain
				//the sector readbufferSize of a disk, use the GetDiskFreeSpace function. Because the
				//readbufferSize is a multiple of sector readbufferSize, the alignment does not have to be.

				//Read an array of aligned bytes
				if
				(
					NtReadFile
					( 
						hfile, IntPtr.Zero , 0 , 0 , out iostatus, 
						(IntPtr)write_offset, 
						readbufferSize, 
						IntPtr.Zero, IntPtr.Zero ) == 0 )
				{
					bytesread = (uint)(int)iostatus.information;
					offset += bytesread;
					write_offset += bytesread;
					//Check reading termination
					if( offset == blocSize )
					{
						//give the highest priority time to system task
						SleepEx( 127, 0 );
						break;
					}
				}
				else
				{
					return 0;
				}

				if( GetTickCount() > TickCount )
				{
					UserConfig.SetProgressValue( offset, blocSize );
					System.Windows.Forms.Application.DoEvents();
					TickCount = GetTickCount() + 680;
				}
			}
			return 1;
		}

		/// <summary>
		/// Read WAV file PCM data with NT API on x86 OS.
		/// </summary>
		/// <param name="hfile"></param>
		/// <param name="pSoundBuffer"></param>
		/// <param name="blocSize"></param>
		/// <returns></returns>
		static int ReadFileAllPcm86( IntPtr hfile, IntPtr pSoundBuffer, uint blocSize )
		{
			uint bytesread = 0;
			uint offset = 0;
			uint write_offset = (uint)(int)pSoundBuffer;
			uint readbufferSize = 0;
			long FileInformation = 0L;

			uint TickCount = GetTickCount() + 1000;
			IO_STATUS_BLOCK iostatus;
			//skip over DWORD (filepadding) (read then compare address to remove)
			NtQueryInformationFile( hfile, out iostatus, ref FileInformation, 8, FILE_INFORMATION_CLASS.FilePositionInformation );
			if( ( FileInformation & 7L ) != 0 )
			{
				readbufferSize = (uint)( 8 - ( FileInformation & 7L ) );
				if( readbufferSize > blocSize )
				{
					readbufferSize = blocSize;
				}
				if( NtReadFile( hfile, IntPtr.Zero, 0, 0, out iostatus, (IntPtr)write_offset, readbufferSize, IntPtr.Zero, IntPtr.Zero ) != 0 )
				{
					return 0;
				}
				bytesread = (uint)(int)iostatus.information;
				offset += bytesread;
				write_offset += bytesread;
			}

			//load file
			readbufferSize = blocSize / 3;
			readbufferSize >>= 3;
			readbufferSize >>= 3;
			//align on 64*8 bits boundary
			readbufferSize <<= 3;
			if( readbufferSize == 0 )
			{
				readbufferSize = 8;
			}
			long sleeptime = -1272019;
			NtDelayExecution( false, ref sleeptime );
			while(true )
			{
				//compute remaining buffer size to read
				if( (offset + readbufferSize) > blocSize )
				{
					readbufferSize = blocSize - offset;
				}
				//avoid the limit of 8K request or 64K window early in loading
				//MSDN : Remarks : 
				//The I/O readbufferSize and alignment must be a multiple of 
				//the sector readbufferSize of the physical disk that contains the file. To obtain
				//the sector readbufferSize of a disk, use the GetDiskFreeSpace function. Because the
				//readbufferSize is a multiple of sector readbufferSize, the alignment does not have to be.

				//Read an array of aligned bytes
				if(
					NtReadFile(
						hfile, 
						IntPtr.Zero,
						0,
						0,
						out iostatus, 
						(IntPtr)write_offset, 
						readbufferSize, 
						IntPtr.Zero, 
						IntPtr.Zero
					) != 0 
				)
				{
					return 0;
				}

				bytesread = (uint)(int)iostatus.information;
				offset += bytesread;
				write_offset += bytesread;

				//Check reading termination
				if( offset == blocSize )
				{
					//give the highest priority time to system task
					NtDelayExecution( false, ref sleeptime );
					break;
				}

				//Tell GUI to refresh progress bar samples rate
				if( GetTickCount() > TickCount )
				{
					UserConfig.SetProgressValue( offset, blocSize );
					System.Windows.Forms.Application.DoEvents();
					TickCount = GetTickCount() + 680;
				}

			}
			return 1;
		}

		/// <summary>
		/// Read WAVE file PCM data with Win32 API.
		/// </summary>
		/// <param name="hfile"></param>
		/// <param name="pSoundBuffer"></param>
		/// <param name="blocSize"></param>
		/// <returns></returns>
		static int ReadFileAllPcm64A06( IntPtr hfile, IntPtr pSoundBuffer, uint blocSize )
		{
			long bytesread = 0L;
			long offset = 0L;
			long write_offset = (long)pSoundBuffer;
			uint readbufferSize = 0;
			long FileInformation = 0L;
			long TickCount = GetTickCount() + 1000;
			//skip over DWORD (filepadding) (read then compare address to remove)
			SetFilePointerEx64( hfile, 0, ref FileInformation, FILE_CURRENT );
			if( ( FileInformation & 7L ) != 0 )
			{
				readbufferSize = (uint)( 8 - ( FileInformation & 7L ) );
				if( ReadFile64( hfile, write_offset, readbufferSize, out bytesread, 0 ) == 0L )
				{
					return 0;
				}
				offset += bytesread;
				write_offset += bytesread;
			}

			//load the file
			readbufferSize = blocSize / 3;
			readbufferSize >>= 3;
			readbufferSize >>= 3;
			//align on 64*8 bits boundary
			readbufferSize <<= 3;
			SleepEx( 127, 0 );
			while(true )
			{
				//compute remaining buffer size to read
				if( offset + readbufferSize > blocSize )
				{
					readbufferSize = blocSize - (uint)offset;
				}
				//avoid the limit of 8K request or 64K window early in loading
				//MSDN : Remarks : 
				//The I/O readbufferSize and alignment must be a multiple of 
				//the sector readbufferSize of the physical disk that contains the file. To obtain
				//the sector readbufferSize of a disk, use the GetDiskFreeSpace function. Because the
				//readbufferSize is a multiple of sector readbufferSize, the alignment does not have to be.

				//Read an array of aligned bytes
				if( ReadFile64( hfile, write_offset, 
					readbufferSize, 
					out bytesread , 0 ) != 0L )
				{
					offset += bytesread;
					write_offset += bytesread;
					//Check reading termination
					if( offset == blocSize )
					{
						//give the highest priority time to system task
						SleepEx( 127, 0 );
						break;
					}
				}
				else
				{
					return 0;
				}

				if( GetTickCount() > TickCount )
				{
					UserConfig.SetProgressValue( offset, blocSize );
					System.Windows.Forms.Application.DoEvents();
					TickCount = GetTickCount() + 680;
				}
			}
			return 1;
		}

		/// <summary>
		/// Manage processing of already read Pcm data.
		/// </summary>
		/// <param name="hfile"></param>
		/// <param name="pSoundBuffer"></param>
		/// <param name="blocSize"></param>
		/// <returns></returns>
		static int ReadFile16( IntPtr hfile, IntPtr pSoundBuffer , uint blocSize )
		{
			int opok =0;

			//do first other treatments requiring an alignment on 8 bytes boundary
			//dithering TPDF possible
			opok = ReadFileAllPcm(hfile, pSoundBuffer , blocSize);

			//Break on file error
			if( opok == 0 )
			{
				return opok;
			}

			switch( UserConfig.Dithering )
			{
				//TPDF dithering done
				case UserConfig.DITHER_METHOD.TRIANGULAR:
					DitherTriangular( hfile, pSoundBuffer , blocSize );
					break;
				//dithering disabled
				default:
					break;
			}

			if( UserConfig.PhaseReverse )
			{
				ReversePhase( hfile, pSoundBuffer , blocSize );
			}
			return 1;
		}

		/// <summary>
		/// Manage processing of already read Pcm data.
		/// </summary>
		/// <param name="hfile"></param>
		/// <param name="pSoundBuffer"></param>
		/// <param name="blocSize"></param>
		/// <returns></returns>
		static int ReadFile24( IntPtr hfile, IntPtr pSoundBuffer , uint blocSize )
		{
			int opok =0;

			//read privilege process
			opok = ReadFileAllPcm( hfile, pSoundBuffer , blocSize );
			//Break on file error
			if( opok == 0 )
			{
				return opok;
			}

			if( UserConfig.PhaseReverse )
			{
				ReversePhase( hfile, pSoundBuffer , blocSize );
			}
			return 1;
		}

		/// <summary>
		/// Manage processing of already read Pcm data.
		/// </summary>
		/// <param name="hfile"></param>
		/// <param name="pSoundBuffer"></param>
		/// <param name="blocSize"></param>
		/// <returns></returns>
		static int ReadFile24to16( IntPtr hfile, IntPtr pSoundBuffer , uint blocSize )
		{
			int opok =0;

			//trunc or round
			switch ( UserConfig.TruncateMethod )
			{
				case UserConfig.TRUNC_METHOD.TRUNCATE:
					opok = Truncate24to16( hfile, pSoundBuffer , blocSize );
					break;
				case UserConfig.TRUNC_METHOD.ROUND:
					opok = Round24to16( hfile, pSoundBuffer , blocSize );
					break;
				case UserConfig.TRUNC_METHOD.RESIDUAL1:
					opok = Residual24to16_M1( hfile, pSoundBuffer , blocSize );
					break;
				case UserConfig.TRUNC_METHOD.RESIDUAL2:
					opok = Residual24to16_M2( hfile, pSoundBuffer , blocSize );
					break;
				default:
					opok = Round24to16( hfile, pSoundBuffer , blocSize );
					break;
			}

			//reversePhase
			uint CheckBound = (blocSize *2)/3;
			if( UserConfig.PhaseReverse )
			{
				ReversePhase( hfile, pSoundBuffer , CheckBound );
			}
			return opok;
		}
		
		/// <summary>
		/// Manage processing of already read Pcm data.
		/// </summary>
		/// <param name="hfile"></param>
		/// <param name="pSoundBuffer"></param>
		/// <param name="blocSize"></param>
		/// <returns></returns>
		static int ReadFile32( IntPtr hfile, IntPtr pSoundBuffer , uint blocSize, bool float32 )
		{
			int opok =0;

			//read privilege process
			if( float32 )
			{
				//read float32
				opok = ReadFile32float( hfile, pSoundBuffer , blocSize );
				//Break on file error
				if( opok == 0 )
				{
					return opok;
				}
			}
			else
			{
				opok = ReadFileAllPcm( hfile, pSoundBuffer , blocSize );
				//Break on file error
				if( opok == 0 )
				{
					return opok;
				}
			}

			if( UserConfig.PhaseReverse )
			{
				ReversePhase( hfile, pSoundBuffer , blocSize );
			}
			return 1;
		}

		/// <summary>
		/// Manage processing of already read Pcm data.
		/// </summary>
		/// <param name="hfile"></param>
		/// <param name="pSoundBuffer"></param>
		/// <param name="blocSize"></param>
		/// <returns></returns>
		static int ReadFile32to24( IntPtr hfile, IntPtr pSoundBuffer , uint blocSize, bool float32)
		{
			int opok =0;

			//trunc or round
			if( float32 )
			{
				//read float32
				opok = Truncate32to24float( hfile, pSoundBuffer , blocSize );
				//Break on file error
				if( opok == 0 )
				{
					return opok;
				}
			}
			else
			{
				//read privilege process
				opok = Truncate32to24( hfile, pSoundBuffer , blocSize );
				//Break on file error
				if( opok == 0 )
				{
					return opok;
				}
			}
			
			//reversePhase
			uint CheckBound = (blocSize *3)/4;
			if( UserConfig.PhaseReverse )
			{
				ReversePhase( hfile, pSoundBuffer , CheckBound );
			}
			return 1;
		}
		
		/// <summary>
		/// Manage processing of already read Pcm data.
		/// </summary>
		/// <param name="hfile"></param>
		/// <param name="pSoundBuffer"></param>
		/// <param name="blocSize"></param>
		/// <returns></returns>
		static int ReadFile32to16( IntPtr hfile, IntPtr pSoundBuffer , uint blocSize, bool float32 )
		{
			int opok =0;

			//trunc or round or noise shape then transfer to buffer
			if( float32 )
			{
				//read float32
				opok = Round32to16float( hfile, pSoundBuffer , blocSize );
				//Break on file error
				if( opok == 0 )
				{
					return opok;
				}
			}
			else
			{
				opok = Round32to16( hfile, pSoundBuffer , blocSize );
				//Break on file error
				if( opok == 0 )
				{
					return opok;
				}
			}
			
			uint CheckBound = blocSize / 2;
			if( UserConfig.PhaseReverse )
			{
				ReversePhase( hfile, pSoundBuffer , CheckBound );
			}
			return 1;
		}

		/// <summary>
		/// Read a WAV/PCM file block choosing right IO for platform.
		/// </summary>
		/// <param name="hfile"></param>
		/// <param name="pSoundBuffer"></param>
		/// <param name="blocSize"></param>
		/// <returns></returns>
		static int ReadFileAllPcm( IntPtr hfile, IntPtr pSoundBuffer , uint blocSize)
		{
			int opok =0;
			if( uIs64 )
			{
				opok = ReadFileAllPcm64( hfile , pSoundBuffer , blocSize);
			}
			if( uIs86 )
			{
				opok = ReadFileAllPcm86( hfile , pSoundBuffer , blocSize);
			}
			return opok;
		}

		/// <summary>
		/// Read a WAV file data section.
		/// </summary>
		/// <param name="hfile"></param>
		/// <param name="pSoundBuffer"></param>
		/// <param name="blocSize"></param>
		/// <returns></returns>
		static int ReadFileAllPcm86A00( IntPtr hfile, IntPtr pSoundBuffer , uint blocSize)
		{
			int opok =0;
			uint bytesread =0;
			uint offset =0;
			IntPtr ptrwrite = pSoundBuffer;
			uint readbufferSize = blocSize / 3;
			readbufferSize >>= 3;

			do
			{
				//compute remaining buffer size to read
				if( (offset + readbufferSize) > blocSize )
				{
					readbufferSize = blocSize - offset;
				}
				//avoid the limit of 8K request or 64K window early in loading
				//MSDN : Remarks : 
				//The I/O readbufferSize and alignment must be a multiple of 
				//the sector readbufferSize of the physical disk that contains the file. To obtain
				//the sector readbufferSize of a disk, use the GetDiskFreeSpace function. Because the
				//readbufferSize is a multiple of sector readbufferSize, the alignment does not have to be.

				//Read an array of aligned bytes
				opok = ReadFile(hfile , ptrwrite , readbufferSize , out bytesread , 0 );
				//in case of failure return a mismatch value to compare against the iteration count
				if( opok == 0 )
				{
					break;
				}
				//offset update
				offset += readbufferSize;
				ptrwrite = (IntPtr)((uint)( pSoundBuffer.ToInt32() + offset ));
				//Check reading termination
			}while( offset != blocSize );
			return opok;
		}
		/// <summary>
		/// Reverse phase of each sample at byte level.
		/// </summary>
		/// <param name="hfile"></param>
		/// <param name="pSoundBuffer"></param>
		/// <param name="bufferSize"></param>
		static unsafe public int ReversePhase( IntPtr hfile, IntPtr pSoundBuffer , uint bufferSize )
		{
			long i;
			uint lengthWord = (uint)(bufferSize >> 3);
			long* pFilterAnalyse = (long*)pSoundBuffer;
			//operate on 64bits wide words
			for( uint n = 0; n != lengthWord; n++ )
			{
				//loading 64 bits at once
				i = pFilterAnalyse[n];
				//reverse all sign bits at once
				i = ~i;
				//save changes
				pFilterAnalyse[n] = i;
			}

			//Remaining unshifted bytes
			lengthWord <<= 3;
			lengthWord = bufferSize - lengthWord;
			if( lengthWord != 0 )
			{
				byte val;
				byte* ptrByte = (byte*)pSoundBuffer;
				for( uint j = bufferSize - lengthWord; j != bufferSize;j++ )
				{
					//loading 8 bits
					val = ptrByte[j];
					//reverse sign bit
					val = (byte)(-val-1);
					//save changes
					ptrByte[j] = val;
				}
			}
			return 1;
		}
		/// <summary>
		/// TDPF Dithering 16 bits audio sound card.
		/// </summary>
		/// <param name="hfile"></param>
		/// <param name="pSoundBuffer"></param>
		/// <param name="bufferSize"></param>
		unsafe static public int DitherTriangular( IntPtr hfile, IntPtr pSoundBuffer , uint bufferSize )
		{
			Random random = new Random(1272019649);
			long rand1 = 0;
			long rand2 = 0;	//Main PDF
			long rand3 = 0;
			long rand4 =0;

			long rand = 0;
			//high frequency processing dither if needed...
			bool dither_hf = false;

			//out of range measuring and debug tools
			long max = 0;
			long min = 0;

			long cpt_2 = 0;
			long cpt_3 = 0;
			long cpt_4 = 0;

			//operating on 16 bits wide words
			uint lengthWord = bufferSize >> 1;

			short* pWsound = (short*)pSoundBuffer;
			long v;
			for( uint jj = 0; jj != lengthWord; jj++ )
			{
				rand1 = random.Next();
				rand2 = random.Next();	//Main PDF
				rand3 = random.Next();
				rand4 = random.Next();
				rand = rand1 + rand2 + rand3 + rand4;
				rand = rand*3/4;
				rand >>= 30;

				//Debug
				if( dither_hf )
				{
					if( rand > max )
					{
						max = rand;
					}
					if( rand < min )
					{
						min = rand;
					}
				}
				v = pWsound[jj];
				v <<= 48;
				v >>= 48;
				//source lsb bit as a state machine to avoid saturation
				switch( rand )
				{
					//Add one to reconstruction for dithering
					case 4:case 5:
						if( dither_hf )
						{
							cpt_2++;
						}
						v++;
						break;
					//don't change sample value
					case 2:case 3:
						if( dither_hf )
						{
							cpt_3++;
						}
						break;
					//subtract one to reconstruction for dithering
					case 0:case 1:
						if( dither_hf )
						{
							cpt_4++;
						}
						v--;
						break;
					default:
						if( dither_hf )
						{
							Debugger.Break();
						}
						break;
				} // end case

				//clipping force saturation instead of bit reversing
				if( v > 32767 )
				{
					v = 32767;
				}

				if( v < -32768 )
				{
					v = -32768;
				}

				//save word
				pWsound[jj] = (short)v;
			}
			return 1;
		}
		/// <summary>
		/// A convenient and nice Truncate method
		/// </summary>
		/// <param name="hfile"></param>
		/// <param name="pSoundBuffer"></param>
		/// <param name="blocSize"></param>
		/// <returns></returns>
		static int Truncate24to16( IntPtr hfile, IntPtr pSoundBuffer , uint blocSize)
		{
			int opok =0;
			uint bytesread =0;
			uint offset =0;
			IntPtr ptrwrite = pSoundBuffer;

			uint readbufferSize = blocSize / 3;
			readbufferSize >>= 3;
			//sure 24 bits boundary ?
			readbufferSize /= 3;
			readbufferSize *= 3;
			//trunc charging buffer
			byte[] buffer = new byte[readbufferSize];
			uint writebufferSize =0;

			do
			{
				//compute remaining buffer size to read
				if( (offset + readbufferSize) > blocSize )
				{
					readbufferSize = blocSize - offset;
				}
				//avoid the limit of 8K request or 64K window early in loading
				//MSDN : Remarks : 
				//The I/O readbufferSize and alignment must be a multiple of 
				//the sector readbufferSize of the physical disk that contains the file. To obtain
				//the sector readbufferSize of a disk, use the GetDiskFreeSpace function. Because the
				//readbufferSize is a multiple of sector readbufferSize, the alignment does not have to be.

				//Read an array of aligned bytes
				opok = ReadFile(hfile , buffer , readbufferSize , out bytesread , 0 );
				//in case of failure return a mismatch value to compare against the iteration count
				if( opok == 0 )
				{
					break;
				}
				//trunc 24 bits
				writebufferSize = 0;
				for( int i = 0 ;i != readbufferSize;i+=3 )
				{
					buffer[writebufferSize] = buffer[i+1];
					buffer[writebufferSize+1] = buffer[i+2];
					writebufferSize += 2;
				}
				//convert buffer
				RtlMoveMemory( ptrwrite , buffer , writebufferSize );

				//offset update
				offset += readbufferSize;
				ptrwrite = (IntPtr)( ptrwrite.ToInt64() + writebufferSize );
				//Check reading termination
			}while( offset != blocSize );
			return opok;
		}
		/// <summary>
		/// A convenient and more precise rounding conversion method
		/// </summary>
		/// <param name="hfile"></param>
		/// <param name="pSoundBuffer"></param>
		/// <param name="blocSize"></param>
		/// <returns></returns>
		static int Round24to16( IntPtr hfile, IntPtr pSoundBuffer , uint blocSize)
		{
			int opok =0;
			uint bytesread =0;
			uint offset =0;
			IntPtr ptrwrite = pSoundBuffer;

			uint readbufferSize = blocSize / 3;
			readbufferSize >>= 3;
			//sure 24 bits boundary ?
			readbufferSize /= 3;
			readbufferSize *= 3;
			//trunc charging buffer
			byte[] buffer = new byte[readbufferSize];
			uint writebufferSize =0;
			long sample = 0;
			do
			{
				//compute remaining buffer size to read
				if( (offset + readbufferSize) > blocSize )
				{
					readbufferSize = blocSize - offset;
				}
				//avoid the limit of 8K request or 64K window early in loading
				//MSDN : Remarks : 
				//The I/O readbufferSize and alignment must be a multiple of 
				//the sector readbufferSize of the physical disk that contains the file. To obtain
				//the sector readbufferSize of a disk, use the GetDiskFreeSpace function. Because the
				//readbufferSize is a multiple of sector readbufferSize, the alignment does not have to be.

				//Read an array of aligned bytes
				opok = ReadFile(hfile , buffer , readbufferSize , out bytesread , 0 );
				//in case of failure return a mismatch value to compare against the iteration count
				if( opok == 0 )
				{
					break;
				}
				//trunc 24 bits
				writebufferSize = 0;
				for( int i = 0 ;i != readbufferSize;i+=3 )
				{
					//MSB 3rd byte of 24 bits
					sample = buffer[i+2];
					//shifting MSB byte
					sample <<= 8;
					//take 2nd byte
					sample |= buffer[i+1];
					//shifting MSB byte
					sample <<= 8;
					//take LSB byte
					sample |= buffer[i+0];
					//sign extend to 32 bits sign(and 0xff800000)
					sample <<= 40;
					sample >>= 40;
					//Round for 16 bits conv at 0.5*2^16
					long round = sample & 0x80;
					//compute 16 bits values
					sample >>= 8;
					if( round != 0 )
					{
						sample++;
					}
					//clip to 16 bits range
					if( sample > 32767 )
					{
						sample = 32767;
					}
					if( sample < -32768 )
					{
						sample = -32768;
					}
					//get LSB bit
					buffer[writebufferSize] = (byte)(sample & 255);
					//shifting pair
					sample >>= 8;
					//get MSB bit
					buffer[writebufferSize+1] = (byte)(sample & 255);
					//2 byte write count
					writebufferSize += 2;
				}
				//convert buffer
				RtlMoveMemory( ptrwrite , buffer , writebufferSize );

				//offset update
				offset += readbufferSize;
				sample = ptrwrite.ToInt64();
				sample += writebufferSize;
				ptrwrite = (IntPtr)sample;
				//Check reading termination
			}while( offset != blocSize );
			return opok;
		}
		/// <summary>
		/// A convenient residual error noise shaping truncated method Mode 1
		/// </summary>
		/// <param name="hfile"></param>
		/// <param name="pSoundBuffer"></param>
		/// <param name="blocSize"></param>
		/// <returns></returns>
		static int Residual24to16_M1( IntPtr hfile, IntPtr pSoundBuffer , uint blocSize)
		{
			int opok =0;
			uint bytesread =0;
			//Processing a buffer of sound bytes
			uint offset =0;
			IntPtr ptrwrite = pSoundBuffer;

			//shaped charging buffer
			uint readbufferSize = blocSize / 3;
			readbufferSize >>= 3;
			//sure 24 bits boundary ?
			readbufferSize /= 3;
			readbufferSize *= 3;
			//trunc charging buffer
			byte[] buffer = new byte[readbufferSize];
			uint writebufferSize =0;
			long sample = 0;
			long DiffSample = 0;

			long X1 =1;
			long residual =0;
			long X3 =0;
			long X4 =0;

			do
			{
				//compute remaining buffer size to read
				if( (offset + (uint)readbufferSize) > blocSize )
				{
					readbufferSize = blocSize - offset;
				}
				//avoid the limit of 8K request or 64K window early in loading
				//MSDN : Remarks : 
				//The I/O readbufferSize and alignment must be a multiple of 
				//the sector readbufferSize of the physical disk that contains the file. To obtain
				//the sector readbufferSize of a disk, use the GetDiskFreeSpace function. Because the
				//readbufferSize is a multiple of sector readbufferSize, the alignment does not have to be.

				//Read an array of aligned bytes
				opok = ReadFile(hfile , buffer , (uint)readbufferSize , out bytesread , 0 );
				//in case of failure return a mismatch value to compare against the iteration count
				if( opok == 0 )
				{
					break;
				}
				writebufferSize = 0;
				//trunc 24 bits
				for( int i = 0 ;i != readbufferSize;i+=3 )
				{
					//MSB 3rd byte of 24 bits
					sample = buffer[i+2];
					//shifting MSB byte
					sample <<= 8;
					//take 2nd byte
					sample |= buffer[i+1];
					//shifting MSB byte
					sample <<= 8;
					//take LSB byte
					sample |= buffer[i+0];
					//sign extend to 32 bits sign(and 0xff800000)
					sample <<= 40;
					sample >>= 40;
					//interframes state machine alternates the stored residuals
					if( X1 == 1 )
					{
						X4 = residual;
						residual = X3;
						X1 = 2;
					}
					else if( X1 == 2 )
					{
						X3 = residual;
						residual = X4;
						X1 = 1;
					}
					//first order noise shaper
					long prevsample = sample;
					sample = sample + residual;
					//keep only 16 bits precision
					sample >>= 8;
					//construct 24 bits sample
					DiffSample = sample << 8;
					//compute residual
					residual =  prevsample - DiffSample;
					//Long term accumulation will become a drift if not saturated
					if( residual > 255 )
					{	
						residual = 255;
					}
					if( residual < -256 )
					{	
						residual = -256;
					}
					//Don't use DAC saturation, there is loss of information
					if( sample > 32767 )
					{
						sample = 32767;
					}
					if( sample < -32768 )
					{
						sample = -32768;
					}
					//low
					buffer[writebufferSize] = (byte)(sample & 255);
					//next pair first and second byte
					sample >>= 8;
					//high
					buffer[writebufferSize+1] = (byte)(sample & 255);
					//destination stream advance byte count
					writebufferSize += 2;
				}// end of loading loop
				RtlMoveMemory( ptrwrite , buffer , writebufferSize );
				offset += readbufferSize;
				sample = ptrwrite.ToInt64();
				sample += writebufferSize;
				ptrwrite = (IntPtr)sample;
				//Check reading termination
			}while( offset != blocSize );
			return opok;
		}

		/// <summary>
		/// A convenient residual error noise shaping truncated method Mode 1
		/// </summary>
		/// <param name="hfile"></param>
		/// <param name="pSoundBuffer"></param>
		/// <param name="blocSize"></param>
		/// <returns></returns>
		static int Residual24to16_M1_OLD( IntPtr hfile, IntPtr pSoundBuffer , uint blocSize)
		{
			int opok =0;
			uint bytesread =0;
			//Processing a buffer of sound bytes
			uint offset =0;
			IntPtr ptrwrite = pSoundBuffer;

			//shaped charging buffer
			uint readbufferSize = blocSize / 3;
			readbufferSize >>= 3;
			//sure 24 bits boundary ?
			readbufferSize /= 3;
			readbufferSize *= 3;
			//trunc charging buffer
			byte[] buffer = new byte[readbufferSize];
			uint writebufferSize =0;
			long sample = 0;
			double residual=0;

			bool PhaseReverse= UserConfig.PhaseReverse;

			do
			{
				//compute remaining buffer size to read
				if( (offset + readbufferSize) > blocSize )
				{
					readbufferSize = blocSize - offset;
				}
				//avoid the limit of 8K request or 64K window early in loading
				//MSDN : Remarks : 
				//The I/O readbufferSize and alignment must be a multiple of 
				//the sector readbufferSize of the physical disk that contains the file. To obtain
				//the sector readbufferSize of a disk, use the GetDiskFreeSpace function. Because the
				//readbufferSize is a multiple of sector readbufferSize, the alignment does not have to be.

				//Read an array of aligned bytes
				opok = ReadFile(hfile , buffer , readbufferSize , out bytesread , 0 );
				//in case of failure return a mismatch value to compare against the iteration count
				if( opok == 0 )
				{
					break;
				}
				writebufferSize = 0;

				for( int i = 0 ;i != readbufferSize;i+=3 )
				{
					//MSB 3rd byte of 24 bits
					sample = buffer[i+2];
					//shifting MSB byte
					sample <<= 8;
					//take 2nd byte
					sample |= buffer[i+1];
					//shifting MSB byte
					sample <<= 8;
					//take LSB byte
					sample |= buffer[i+0];
					//sign extend to 32 bits sign(and 0xff800000)
					sample <<= 40;
					sample >>= 40;
					double sample24 = sample;
					sample24 /= 256;
					sample = (int)(sample24 + residual);
					residual = sample24 - sample + residual;
					if( sample > 32767 )
					{
						sample = 32767;
					}
					if( sample < -32768 )
					{
						sample = -32768;
					}
					if( PhaseReverse )
					{
						sample = -sample-1;
					}
					//low
					buffer[writebufferSize] = (byte)(sample & 255);
					//next pair first and second byte
					sample >>= 8;
					//high
					buffer[writebufferSize+1] = (byte)(sample & 255);
					//destination stream advance byte count
					writebufferSize += 2;
				}
				RtlMoveMemory( ptrwrite , buffer , writebufferSize );
				offset += readbufferSize;
				sample = ptrwrite.ToInt64();
				sample += writebufferSize;
				ptrwrite = (IntPtr)sample;
				//Check reading termination
			}while( offset != blocSize );
			return opok;
		}
		/// <summary>
		/// A convenient residual error noise shaping truncated method Mode 2
		/// </summary>
		/// <param name="hfile"></param>
		/// <param name="pSoundBuffer"></param>
		/// <param name="blocSize"></param>
		/// <returns></returns>
		static int Residual24to16_M2( IntPtr hfile, IntPtr pSoundBuffer , uint blocSize)
		{
			int opok =0;
			uint bytesread =0;
			//Processing a buffer of sound bytes
			uint offset =0;
			IntPtr ptrwrite = pSoundBuffer;

			//shaped charging buffer
			uint readbufferSize = blocSize / 3;
			readbufferSize >>= 3;
			//sure 24 bits boundary ?
			readbufferSize /= 3;
			readbufferSize *= 3;
			//trunc charging buffer
			byte[] buffer = new byte[readbufferSize];
			uint writebufferSize =0;
			long sample = 0;
			double residual=0;
			bool PhaseReverse= UserConfig.PhaseReverse;

			do
			{
				//compute remaining buffer size to read
				if( (offset + readbufferSize) > blocSize )
				{
					readbufferSize = blocSize - offset;
				}
				//avoid the limit of 8K request or 64K window early in loading
				//MSDN : Remarks : 
				//The I/O readbufferSize and alignment must be a multiple of 
				//the sector readbufferSize of the physical disk that contains the file. To obtain
				//the sector readbufferSize of a disk, use the GetDiskFreeSpace function. Because the
				//readbufferSize is a multiple of sector readbufferSize, the alignment does not have to be.

				//Read an array of aligned bytes
				opok = ReadFile(hfile , buffer , readbufferSize , out bytesread , 0 );
				//in case of failure return a mismatch value to compare against the iteration count
				if( opok == 0 )
				{
					break;
				}
				writebufferSize = 0;
				for( int i = 0 ;i != readbufferSize;i+=3 )
				{
					//MSB 3rd byte of 24 bits
					sample = buffer[i+2];
					//shifting MSB byte
					sample <<= 8;
					//take 2nd byte
					sample |= buffer[i+1];
					//shifting MSB byte
					sample <<= 8;
					//take LSB byte
					sample |= buffer[i+0];
					//sign extend to 32 bits sign(and 0xff800000)
					sample <<= 40;
					sample >>= 40;
					double sample24 = sample;
					sample24 /= 256;
					sample = (int)(sample24 + residual);
					residual = sample24 - sample;
					if( sample > 32767 )
					{
						sample = 32767;
					}

					if( sample < -32768 )
					{
						sample = -32768;
					}

					if( PhaseReverse )
					{
						sample = -sample-1;
					}
					//low
					buffer[writebufferSize] = (byte)(sample & 255);
					//next pair first and second byte
					sample >>= 8;
					//high
					buffer[writebufferSize+1] = (byte)sample;
					//destination stream advance byte count
					writebufferSize += 2;
				}
				RtlMoveMemory( ptrwrite , buffer , writebufferSize );
				offset += readbufferSize;
				sample = ptrwrite.ToInt64();
				sample += writebufferSize;
				ptrwrite = (IntPtr)sample;
				//Check reading termination
			}while( offset != blocSize );
			return opok;
		}

		/// <summary>
		/// A convenient conversion from 32 bits float to 32 bits integer method
		/// </summary>
		/// <param name="hfile"></param>
		/// <param name="pSoundBuffer"></param>
		/// <param name="blocSize"></param>
		/// <returns></returns>
		static int ReadFile32float( IntPtr hfile, IntPtr pSoundBuffer , uint blocSize)
		{
			int opok =0;
			uint bytesread =0;
			long sample =0;
			uint offset =0;
			IntPtr ptrwrite = pSoundBuffer;

			uint readbufferSize = blocSize / 3;
			readbufferSize >>= 3;
			//sure 32 bits boundary ?
			readbufferSize >>= 2;
			readbufferSize <<= 2;
			//casting to 32 bits integer
			uint ArrayReadSize = readbufferSize / 4;
			float[] float32 = new float[ArrayReadSize];
			int[] int32 = new int[ArrayReadSize];
			IntPtr ptrread = Marshal.UnsafeAddrOfPinnedArrayElement( float32 , 0 );

			do
			{
				//compute remaining buffer size to read
				if( (offset + readbufferSize) > blocSize )
				{
					readbufferSize = blocSize - offset;
					ArrayReadSize = readbufferSize / 4;
				}

				//Read an array of aligned bytes
				opok = ReadFile(hfile , ptrread , readbufferSize , out bytesread , 0 );
				//in case of failure return a mismatch value to compare against the iteration count
				if( opok == 0 )
				{
					break;
				}
				//convert float to 32 bits integer
				for( int i = 0 ;i != ArrayReadSize;i++ )
				{
					sample = (long)(float32[i]*2147483647.0F);
					if( sample > 2147483647 )
					{
						sample = 2147483647;
					}
					if( sample < -2147483648 )
					{
						sample = -2147483648;
					}
					int32[i] = (int)sample;
				}
				RtlMoveMemory( ptrwrite , int32 , readbufferSize );

				//offset update
				offset += readbufferSize;
				sample = ptrwrite.ToInt64();
				sample += readbufferSize;
				ptrwrite = (IntPtr)sample;
				//Check reading termination
			}while( offset != blocSize );
			return opok;
		}

		/// <summary>
		/// A convenient truncate conversion from 32 to 24 bits method
		/// </summary>
		/// <param name="hfile"></param>
		/// <param name="pSoundBuffer"></param>
		/// <param name="blocSize"></param>
		/// <returns></returns>
		static int Truncate32to24( IntPtr hfile, IntPtr pSoundBuffer , uint blocSize)
		{
			int opok =0;
			uint bytesread =0;
			uint offset =0;
			IntPtr ptrwrite = pSoundBuffer;

			uint readbufferSize = blocSize / 3;
			readbufferSize >>= 3;
			//sure 32 bits boundary ?
			readbufferSize >>= 2;
			readbufferSize <<= 2;
			//trunc charging buffer
			byte[] buffer = new byte[readbufferSize];
			uint writebufferSize =0;

			do
			{
				//compute remaining buffer size to read
				if( (offset + readbufferSize) > blocSize )
				{
					readbufferSize = blocSize - offset;
				}
				//avoid the limit of 8K request or 64K window early in loading
				//MSDN : Remarks : 
				//The I/O readbufferSize and alignment must be a multiple of 
				//the sector readbufferSize of the physical disk that contains the file. To obtain
				//the sector readbufferSize of a disk, use the GetDiskFreeSpace function. Because the
				//readbufferSize is a multiple of sector readbufferSize, the alignment does not have to be.

				//Read an array of aligned bytes
				opok = ReadFile(hfile , buffer , readbufferSize , out bytesread , 0 );
				//in case of failure return a mismatch value to compare against the iteration count
				if( opok == 0 )
				{
					break;
				}
				//trunc 32 bits
				writebufferSize =0;
				for( int i = 0 ;i != readbufferSize;i+=4 )
				{
					buffer[writebufferSize] = buffer[i+1];
					buffer[writebufferSize+1] = buffer[i+2];
					buffer[writebufferSize+2] = buffer[i+3];
					writebufferSize += 3;
				}
				RtlMoveMemory( ptrwrite , buffer , writebufferSize );

				//offset update
				offset += readbufferSize;
				ptrwrite = (IntPtr)( ptrwrite.ToInt64() + writebufferSize );
				//Check reading termination
			}while( offset != blocSize );
			return opok;
		}

		/// <summary>
		/// A convenient truncate conversion from 32 bits float to 24 bits integer method
		/// </summary>
		/// <param name="hfile"></param>
		/// <param name="pSoundBuffer"></param>
		/// <param name="blocSize"></param>
		/// <returns></returns>
		static int Truncate32to24float( IntPtr hfile, IntPtr pSoundBuffer , uint blocSize)
		{
			int opok =0;
			uint bytesread =0;
			long sample =0;
			uint offset =0;
			IntPtr ptrwrite = pSoundBuffer;

			uint readbufferSize = blocSize / 3;
			readbufferSize >>= 3;
			//sure 32 bits boundary ?
			readbufferSize >>= 2;
			readbufferSize <<= 2;
			//trunc charging buffer
			byte[] buffer = new byte[readbufferSize];
			uint writebufferSize =0;
			//casting to 32 bits integer
			uint ArrayReadSize = readbufferSize / 4;
			float[] float32 = new float[ArrayReadSize];
			IntPtr ptrread = Marshal.UnsafeAddrOfPinnedArrayElement( float32 , 0 );

			do
			{
				//compute remaining buffer size to read
				if( (offset + readbufferSize) > blocSize )
				{
					readbufferSize = blocSize - offset;
					ArrayReadSize = readbufferSize / 4;
				}
				//avoid the limit of 8K request or 64K window early in loading
				//MSDN : Remarks : 
				//The I/O readbufferSize and alignment must be a multiple of 
				//the sector readbufferSize of the physical disk that contains the file. To obtain
				//the sector readbufferSize of a disk, use the GetDiskFreeSpace function. Because the
				//readbufferSize is a multiple of sector readbufferSize, the alignment does not have to be.

				//Read an array of aligned bytes
				opok = ReadFile(hfile , ptrread , readbufferSize , out bytesread , 0 );
				//in case of failure return a mismatch value to compare against the iteration count
				if( opok == 0 )
				{
					break;
				}
				//trunc 32 bits
				writebufferSize =0;
				for( int i = 0 ;i != ArrayReadSize;i++ )
				{
					sample = (long)(float32[i]*2147483647.0F);
					//clip to 32 bits range
					if( sample > 2147483647 )
					{
						sample = 2147483647;
					}
					if( sample < -2147483648 )
					{
						sample = -2147483648;
					}
					//store 24 bits
					sample >>= 8;
					buffer[writebufferSize] = (byte)(sample & 255);
					sample >>= 8;
					buffer[writebufferSize + 1] = (byte)(sample & 255);
					sample >>= 8;
					buffer[writebufferSize + 2] = (byte)(sample & 255);
					writebufferSize+=3;
				}
				RtlMoveMemory( ptrwrite , buffer , writebufferSize );

				//offset update
				offset += readbufferSize;
				sample = ptrwrite.ToInt64();
				sample += writebufferSize;
				ptrwrite = (IntPtr)sample;
				//Check reading termination
			}while( offset != blocSize );
			return opok;
		}
		/// <summary>
		/// A convenient truncate conversion from 32 to 16 bits method not much
		/// accurate prefer 24to16
		/// </summary>
		/// <param name="hfile"></param>
		/// <param name="pSoundBuffer"></param>
		/// <param name="blocSize"></param>
		/// <returns></returns>
		static int Round32to16( IntPtr hfile, IntPtr pSoundBuffer , uint blocSize)
		{
			int opok =0;
			uint bytesread =0;
			long sample =0;
			uint offset =0;
			IntPtr ptrwrite = pSoundBuffer;

			uint readbufferSize = blocSize / 3;
			readbufferSize >>= 3;
			//sure 32 bits boundary ?
			readbufferSize >>= 2;
			readbufferSize <<= 2;
			//trunc charging buffer
			byte[] buffer = new byte[readbufferSize];
			uint writebufferSize =0;
			//casting to 32 bits integer
			uint ArrayReadSize = readbufferSize / 4;
			int[] int32 = new int[ArrayReadSize];
			IntPtr ptrread = Marshal.UnsafeAddrOfPinnedArrayElement( int32 , 0 );

			do
			{
				//compute remaining buffer size to read
				if( (offset + readbufferSize) > blocSize )
				{
					readbufferSize = blocSize - offset;
					ArrayReadSize = readbufferSize / 4;
				}
				//avoid the limit of 8K request or 64K window early in loading
				//MSDN : Remarks : 
				//The I/O readbufferSize and alignment must be a multiple of 
				//the sector readbufferSize of the physical disk that contains the file. To obtain
				//the sector readbufferSize of a disk, use the GetDiskFreeSpace function. Because the
				//readbufferSize is a multiple of sector readbufferSize, the alignment does not have to be.

				//Read an array of aligned bytes
				opok = ReadFile(hfile , ptrread , readbufferSize , out bytesread , 0 );
				//in case of failure return a mismatch value to compare against the iteration count
				if( opok == 0 )
				{
					break;
				}
				//round 32 bits
				writebufferSize = 0;
				for( int i = 0 ;i != ArrayReadSize;i++ )
				{
					sample = int32[i];
					//2 steps shift keeping the rounding bit
					sample >>= 15;
					//Round for 16 bits conv at 0.5*2^16
					long round = sample & 1;
					//compute 16 bits values
					sample >>= 1;
					if( round != 0 )
					{
						sample++;
					}
					//clip to 16 bits range
					if( sample > 32767 )
					{
						sample = 32767;
					}
					if( sample < -32768 )
					{
						sample = -32768;
					}
					//get LSB bit
					buffer[writebufferSize] = (byte)(sample & 255);
					//shifting pair
					sample >>= 8;
					//get MSB bit
					buffer[writebufferSize+1] = (byte)(sample & 255);
					writebufferSize += 2;
				}
				RtlMoveMemory( ptrwrite , buffer , writebufferSize );

				//offset update
				offset += readbufferSize;
				sample = ptrwrite.ToInt64();
				sample += writebufferSize;
				ptrwrite = (IntPtr)sample;
				//Check reading termination
			}while( offset != blocSize );
			return opok;
		}
		/// <summary>
		/// A convenient truncate conversion from 32 to 16 bits method not much
		/// accurate prefer 24to16
		/// </summary>
		/// <param name="hfile"></param>
		/// <param name="pSoundBuffer"></param>
		/// <param name="blocSize"></param>
		/// <returns></returns>
		static int Round32to16float( IntPtr hfile, IntPtr pSoundBuffer , uint blocSize)
		{
			int opok =0;
			uint bytesread =0;
			long sample =0;
			uint offset =0;
			IntPtr ptrwrite = pSoundBuffer;

			uint readbufferSize = blocSize / 3;
			readbufferSize >>= 3;
			//sure 32 bits boundary ?
			readbufferSize >>= 2;
			readbufferSize <<= 2;
			//trunc charging buffer
			byte[] buffer = new byte[readbufferSize];
			uint writebufferSize =0;
			//casting to (short with rounding) 32 bits float
			uint ArrayReadSize = readbufferSize / 4;
			float[] Float32 = new float[ArrayReadSize];
			IntPtr ptrread = Marshal.UnsafeAddrOfPinnedArrayElement( Float32 , 0 );

			do
			{
				//compute remaining buffer size to read
				if( (offset + readbufferSize) > blocSize )
				{
					readbufferSize = blocSize - offset;
					ArrayReadSize = readbufferSize / 4;
				}
				//avoid the limit of 8K request or 64K window early in loading
				//MSDN : Remarks : 
				//The I/O readbufferSize and alignment must be a multiple of 
				//the sector readbufferSize of the physical disk that contains the file. To obtain
				//the sector readbufferSize of a disk, use the GetDiskFreeSpace function. Because the
				//readbufferSize is a multiple of sector readbufferSize, the alignment does not have to be.

				//Read an array of aligned bytes
				opok = ReadFile(hfile , ptrread , readbufferSize , out bytesread , 0 );
				//in case of failure return a mismatch value to compare against the iteration count
				if( opok == 0 )
				{
					break;
				}
				//round float 32 bits
				writebufferSize = 0;
				for( int i = 0 ;i != ArrayReadSize;i++ )
				{
					sample = (long)(Float32[i]*65535.0F);
					//Round for 16 bits conv at 0.5*2^16
					long round = sample & 1;
					//compute 16 bits values
					sample >>= 1;
					if( round != 0 )
					{
						sample++;
					}
					//clip to 16 bits range
					if( sample > 32767 )
					{
						sample = 32767;
					}
					if( sample < -32768 )
					{
						sample = -32768;
					}
					//get LSB bit
					buffer[writebufferSize] = (byte)(sample & 255);
					//shifting pair
					sample >>= 8;
					//get MSB bit
					buffer[writebufferSize+1] = (byte)(sample & 255);
					writebufferSize += 2;
				}
				RtlMoveMemory( ptrwrite , buffer , writebufferSize );

				//offset update
				offset += readbufferSize;
				sample = ptrwrite.ToInt64();
				sample += writebufferSize;
				ptrwrite = (IntPtr)sample;
				//Check reading termination
			}while ( offset != blocSize );
			return opok;
		}

		static void ClearTagValues()
		{
			uSamplingFrequency = 0;
			uBitDepth = 0;
			uEncoding = string.Empty;
		}
		/// <summary>
		/// Get MetaData contained in a file header.
		/// </summary>
		/// <param name="metaFile"></param>
		/// <returns></returns>
		static public int GetMetaData( string metaFile )
		{
			ClearTagValues();

			//Prepare file name for the Win32 API
			IntPtr hfile = IntPtr.Zero;

			//Open file for reading only, random access, shared for reading
			hfile = CreateFile( metaFile , FILE_READ_DATA , FILE_SHARE_READ , 
				0 , OPEN_EXISTING , 0 , 0 );
			if( hfile.ToInt32() == (-1) )
			{
				return 0;
			}

			//Get size of the 'RIFF' chunk
			uint bytesread =0;
			int FourCCType =0;

			//read 4 first bytes "RIFF"
			ReadFile( hfile, ref FourCCType, 4, out bytesread , 0 );
			//Format 4CC string expected:'RIFF'
			string stringformat = ToString2( FourCCType, 4 );
			if( stringformat != "RIFF" )
			{
				CloseHandle( hfile );
				return 0;
			}
			//get chunk size
			uint ckSize =0;
			ReadFile( hfile, ref ckSize, 4, out bytesread , 0 );
			//read 4 bytes : "WAVE" at the file start
			ReadFile( hfile, ref FourCCType, 4, out bytesread , 0 );
			stringformat = ToString2( FourCCType, 4 );
			if( stringformat != "WAVE" )
			{
				CloseHandle( hfile );
				return 0;
			}

			// look for chunk "fmt " "data" "ID3 "
			while( true )
			{
				//read 4 bytes
				ReadFile( hfile, ref FourCCType, 4, out bytesread , 0 );
				if( bytesread != 4 )
				{
					//file EOF
					break;
				}

				//skip null bytes
				if( (FourCCType & 0xff) == 0 )
				{
					SetFilePointerEx( hfile, -3, 0 , FILE_CURRENT );
					continue;
				}

				//decode chunk name
				stringformat = ToString2( FourCCType, 4 );

				//get chunk size (ID+chunksize = 8 bytes)
				ReadFile( hfile, ref ckSize, 4, out bytesread , 0 );
				if( bytesread == 0 )
				{
					break;
				}

				//look for other chunck needed
				switch( stringformat )
				{
					case "fmt ":
						CheckFormat( hfile , ckSize );
					break;
					case "LIST":
						IDTag.ReadChunkList( hfile , ckSize );
					break;
					case "ID3 ":
					case "id3 ":
						IDTag.ReadChunkID3( hfile , ckSize );
					break;
					default:
						//Ignore this chunk because of proprietary tags
						SetFilePointerEx( hfile, ckSize , 0 , FILE_CURRENT );
					break;
				} // end case
			}

			//Close the file
			CloseHandle( hfile );
			return 1;
		}		

		/// <summary>
		/// Internal error default handler
		/// </summary>
		/// <param name="ErrorNumber"></param>
		/// <param name="ErrorDescription"></param>
		/// <param name="AddWin32Description"></param>
		static void SetLastError( int ErrorNumber, string ErrorDescription, bool AddWin32Description )
		{
			uLastError = ErrorNumber;
			uLastErrorDescription = ErrorDescription;
			//don't use the win32 error description
			if( AddWin32Description == false )
			{
				return;
			}

			string win32Description="";
			switch( ErrorNumber )
			{
				case 2:
					win32Description = "File not found";
					break;
				case 3:
					win32Description = "Path not found";
					break;
				case 4:
					win32Description = "Too many open files";
					break;
				case 5:
					win32Description = "Access denied";
					break;
				case 14:
					win32Description = "Out of memory";
					break;
				case 84:
					win32Description = "Unable to load data block";
					break;
				case 265:
					win32Description = "WAVE CHUNCK not found";
					break;
				default:
					win32Description = "Unspecified error code:" + ErrorNumber.ToString();
					break;
			}
			if( uLastErrorDescription == "" )
			{
				uLastErrorDescription = win32Description;
			}
			else
			{
				uLastErrorDescription = uLastErrorDescription + "\r\n["+ win32Description + "]";
			}
		}

		//clear error cache
		static void ClearLastError()
		{
			uLastError =0;
			uLastErrorDescription = "";
		}

		/// <summary>
		/// Detect CPU architecture and OS.
		/// </summary>
		static public void InitPrivateVar( )
		{
			// we rely on pointer size
			switch( IntPtr.Size )
			{
				case 4:
					uIs64 = false;
					uIs86 =true;
					break;
				case 8:
					uIs64 =true;
					uIs86 = false;
					break;
			}
		}

		/// <summary>
		/// Converts 32 bits LE 4CC integers to a string (opposite of _FOURCC function)
		/// </summary>
		/// <param name="data"></param>
		/// <param name="Length"></param>
		/// <returns></returns>
		static string ToString2( long data , int Length )
		{
			StringBuilder FourCC = new StringBuilder();
			long i = 0;
			char lsb = '\0';
			for( ; i != Length ;)
			{
				lsb = (char)(data & 255);
				FourCC.Append( lsb );

				data >>= 8;
				i++;
			}

			return FourCC.ToString();
		}

		/// <summary>
		/// Converts and trims Ascii coded byte array to a string
		/// </summary>
		/// <param name="data"></param>
		/// <param name="length"></param>
		/// <returns></returns>
		static string ToStringA00( byte[] data, int length )
		{
			return System.Text.Encoding.Default.GetString( data , 0 , length ).Trim( new char[]{'\0'} );
		}
		/// <summary>
		/// Converts and trims a byte array coded in 2-11 bytes to a string
		/// </summary>
		/// <param name="data"></param>
		/// <param name="length"></param>
		/// <returns></returns>
		static string ToStringXA00( byte[] data , int length )
		{
			int offset =0;
			string s = "";

			//Check BOM
			switch( data[0] )
			{
				case 1:
					offset++;
					if( data[1] == 255 )
					{
						offset += 2;
						s = System.Text.Encoding.Unicode.GetString( data , offset , length - offset );
					}
					if( data[1] == 254 )
					{
						offset += 2;
						s = System.Text.Encoding.BigEndianUnicode.GetString( data , offset , length - offset );
					}
					break;
				case 255:
					offset += 2;
					s = System.Text.Encoding.Unicode.GetString( data , offset , length - offset );
					break;
				case 254:
					offset += 2;
					s = System.Text.Encoding.BigEndianUnicode.GetString( data , offset , length - offset );
					break;
				case 0:
					offset++;
					s = System.Text.Encoding.Default.GetString( data , offset , length - offset );
					break;
				default:
					s = System.Text.Encoding.Default.GetString( data , offset , length - offset );
					break;
			}
		
			//OUTPUT : NULL is signaling an empty value !
			s = s.Trim( new char[]{'\0'} );

			return s;
		}

		/// <summary>
		/// Read a fixed length string, not zero terminated.
		/// </summary>
		/// <param name="hfile"></param>
		/// <param name="Length"></param>
		/// <returns></returns>
		static int ReadStringA00( IntPtr hfile , uint Length , ref string stringValue )
		{
			//alloc byte buffer for data
			Byte[] buffer = new byte[Length];
			uint bytesread =0;
			ReadFile( hfile , buffer , Length , out bytesread , 0 );
			if( bytesread == 0 )
			{
				stringValue = "";
				return 0;
			}

			//Alloc
			StringBuilder value = new StringBuilder( (int)Length );
			for( int ibuffer = 0 ; ibuffer != Length ; ++ibuffer )
			{
				value.Append( (char)(buffer[ibuffer] & 255) );
			}

			stringValue = value.ToString();
			return 1;
		}

		/// <summary>
		/// Read a single byte.
		/// </summary>
		/// <param name="hfile"></param>
		/// <param name="ByteValue"></param>
		/// <returns></returns>
		static int ReadByteA00( IntPtr hfile , ref byte ByteValue )
		{
			ByteValue = 0;
			uint bytesread =0;
			ReadFile( hfile , ref ByteValue , 1 , out bytesread , 0 );
			if( bytesread == 0 )
			{
				return 0;
			}

			return 1;
		}
		/// <summary>
		/// Read a fixed length Uint, not zero terminated. Converted to PC style.
		/// </summary>
		/// <param name="hfile"></param>
		/// <param name="UintValue"></param>
		/// <returns></returns>
		static int ReadUIntA00( IntPtr hfile , ref uint UintValue )
		{
			UintValue = 0;
			uint bytesread =0;
			ReadFile( hfile , ref UintValue , sizeof( uint) , out bytesread , 0 );
			if( bytesread == 0 )
			{
				return 0;
			}

			return 1;
		}

		/// <summary>
		/// Read a WAV/RIFF uint, not zero terminated. Converted to PC style.
		/// </summary>
		/// <param name="hfile"></param>
		/// <param name="Length"></param>
		/// <returns></returns>
		static int ReadUIntA00( IntPtr hfile , uint Length , ref uint uintValue )
		{
			uintValue = 0;
			//alloc byte buffer for data
			Byte[] buffer = new byte[Length];
			uint bytesread =0;
			ReadFile( hfile , buffer , Length , out bytesread , 0 );
			if( bytesread == 0 )
			{
				return 0;
			}

			for( uint ibuffer = 0 ; ibuffer != Length ; ++ibuffer )
			{
				//MSB first
				uintValue <<= 8;
				uintValue |= buffer[ibuffer];
			}

			return 1;
		}

		/// <summary>
		/// Read a WAV/RIFF null terminated string.
		/// </summary>
		/// <param name="hfile"></param>
		/// <param name="szLength"></param>
		/// <returns></returns>
		static int ReadStringXA00( IntPtr hfile , uint szLength , ref string stringValue )
		{
			//alloc byte buffer for data
			Byte[] buffer = new byte[szLength];
			uint bytesread =0;
			ReadFile( hfile , buffer , szLength , out bytesread , 0 );
			if( bytesread == 0 )
			{
				stringValue = "";
				return 0;
			}


			int offset =0;
			string s="";
			//Check BOM
			int length = (int)szLength;
			switch( buffer[0] )
			{
				case 1:
					offset++;
					if( buffer[1] == 255 )
					{
						offset += 2;
						s = System.Text.Encoding.Unicode.GetString( buffer , offset , length - offset );
					}
					if( buffer[1] == 254 )
					{
						offset += 2;
						s = System.Text.Encoding.BigEndianUnicode.GetString( buffer , offset , length - offset );
					}
					break;
				case 255:
					offset += 2;
					s = System.Text.Encoding.Unicode.GetString( buffer , offset , length - offset );
					break;
				case 254:
					offset += 2;
					s = System.Text.Encoding.BigEndianUnicode.GetString( buffer , offset , length - offset );
					break;
				case 0:
					offset++;
					s = System.Text.Encoding.Default.GetString( buffer , offset , length - offset );
					break;
				default:
					s = System.Text.Encoding.Default.GetString( buffer , offset , length - offset );
					break;
			}
		
			//OUTPUT : NULL is signaling an empty value !
			stringValue = s.Trim( new char[]{'\0'} );

			return 1;
		}

		/// <summary>
		/// Write a RIFF/WAVE file from a memory buffer of PCM bytes.
		/// </summary>
		/// <param name="pSoundBuffer">The external memory buffer.</param>
		/// <param name="bufferSize">The buffer size.</param>
		/// <param name="samplingFrequency">The sampling frequency.</param>
		/// <param name="bitDepth">The bits per sample.</param>
		/// <returns></returns>
		static public unsafe int WriteWave( IntPtr pSoundBuffer, uint bufferSize , uint samplingFrequency , int bitDepth )
		{
			// Create or overwrite existing file
			RIFFFORMAT riff = new RIFFFORMAT();
			uint RIFFHeaderSize = 0;
			RIFFHeaderSize = (uint)(sizeof(RIFFFORMAT) - 8);
			uint ckSize =0;
			//fmt chunk length
			ckSize = 20;
			riff.sRiff = StringToFOURCC( "RIFF" , 0 );
			riff.sWave = StringToFOURCC( "WAVE" , 0 );
			riff.sFmt = StringToFOURCC( "fmt " , 0 );
			riff.sData = StringToFOURCC( "data" , 0 );

			riff.wFormatTag = WAVE_FORMAT_PCM;
			riff.nChannels =2;
			riff.wBitsPerSample = (ushort)bitDepth;
			riff.nSamplesPerSec = samplingFrequency;
			riff.nBlockAlign = (ushort)( (bitDepth/8) *2);
			riff.nAvgBytesPerSec = riff.nBlockAlign * samplingFrequency;
			riff.cbSize = 0;
			riff.dFmtSize = ckSize;
			riff.dDataSize = bufferSize;
			riff.dRiffSize = RIFFHeaderSize + bufferSize;

			string curdir = System.IO.Directory.GetCurrentDirectory();
			string mediaFile = curdir + "\\Trackout.wav";

			//Create file for writing only, not shared
			IntPtr hFile = CreateFile( mediaFile , FILE_WRITE_DATA , 0 ,
				0 , CREATE_ALWAYS , 0 , 0 );
			if( hFile.ToInt32() == (-1) )
			{
				return 0;
			}

			uint byteswritten = 0;
			//write WAVE and FMT header
			ckSize = (uint)sizeof( RIFFFORMAT );
			uint BytesWritten;
			RIFFFORMAT* pRIFF = &riff;
			IntPtr pRiff = (IntPtr) pRIFF;
			int opfailed = WriteFile( hFile , pRiff , ckSize , out BytesWritten , 0 );


			if( opfailed != 0 )
			{
				//write DATA
				ckSize = bufferSize;
				int opok = WriteFile( hFile , pSoundBuffer , ckSize , out byteswritten , 0 );
				if( opok == 0 )
				{
					Marshal.GetLastWin32Error();
				}
				else
				{
					//Success clean up and exit
					CloseHandle ( hFile );
					return 1;
				}
			}

			//failure clean up and exit
			CloseHandle ( hFile );
			return 0;
		}

		/// <summary>
		/// Converts 4 char string array to 4 char 32 bits
		/// </summary>
		/// <param name="sz"></param>
		/// <param name="uFlags"></param>
		/// <returns></returns>
		static uint StringToFOURCC( string sz , uint uFlags )
		{
			uint dwRet = (uint)
				( 
				( ( sz[3] << 8) | sz[2] ) << 8 | sz[1] 
				) << 8  | sz[0];
			return dwRet;
		}

	}
}
