/*
 * Reads whole files through the native NT file API into one large buffer held by opus.dll,
 * processes that buffer there, and writes the results back out as files. Files are first
 * registered in uFilesToOptimize, and each one gets a 4096-byte-aligned offset in that buffer.
 * InitBuffer then sizes and fills the buffer, LoadFiles copies file contents in, Harmonize
 * processes it, and SaveApplicationFiles or SaveUserFiles writes the results to new files. Each of
 * these long steps starts a lowest-priority worker thread and returns at once; callers poll
 * JobInProgress, ProgressValue and JobSuccess, which read static fields that the workers and the
 * native code update. Application files are swapped in by renaming, and an extended attribute plus
 * the archive bit record how many optimizations audiogui.exe has had.
 */
using System;
using System.IO;
using System.Security;
using System.Threading;
using System.Runtime.InteropServices;
using Project;

namespace IxraRia
{
	/// <summary>
	/// All state is static, so every caller shares one file list, one buffer layout, one progress
	/// counter and one job status.
	/// </summary>
	static internal class Optimize
	{
		#region STRUCTURES

		/// <summary>
		/// Mirrors the NT UNICODE_STRING; Length and MaximumLength count bytes, not characters,
		/// which LogSummary relies on when it passes Length as the write size.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		private struct UNICODE_STRING
		{
			public UInt16 Length;
			public UInt16 MaximumLength;
			public IntPtr Buffer;
		}
		/// <summary>
		/// Mirrors the NT OBJECT_ATTRIBUTES. It is filled only by InitializeObjectAttributes, which
		/// sets Length to the structure size and points ObjectName at a caller's UNICODE_STRING.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		private struct OBJECT_ATTRIBUTES
		{
			public Int32 Length;
			public IntPtr RootDirectory;
			public IntPtr ObjectName;
			public UInt32 Attributes;
			public IntPtr SecurityDescriptor;
			public IntPtr SecurityQualityOfService;
		}
		/// <summary>
		/// Receives the completion status and, in information, a call-specific count such as the
		/// number of EA bytes returned by NtQueryEaFile.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]		
		private struct IO_STATUS_BLOCK
		{
			public UInt32 status;
			public IntPtr information;
		}
		
		/// <summary>
		/// Laid out as the NT FILE_BASIC_INFORMATION (40 bytes), with the four times at offsets 0,
		/// 8, 16 and 24 and the attributes at 32. The byte-array queries in QueryFile and
		/// QueryLastOptimization read those offsets directly. On set calls, a zero time or zero
		/// attribute field leaves that value unchanged.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		private struct FILE_BASIC_INFORMATION
		{		        
	        public Int64 CreationTime;
	        public Int64 LastAccessTime;
	        public Int64 LastWriteTime;
	        public Int64 ChangeTime;
	        public UInt32 FileAttributes;
	        private UInt32 Reserved;
		}
		
		#endregion

		/// <summary>
		/// Name of the extended attribute that stores the optimization count on audiogui.exe;
		/// UpdateOptimizationCounter writes it and QueryLastOptimization reads it back.
		/// </summary>
		private const string EA_OPTIMIZATIONS    = "OPTIMIZATIONS";
		
		private const UInt32 INVALID_SESSION_ID  = 0x7FFFFFFF;
		
		/// <summary>
		/// NTSTATUS values compared with results from ntdll and opus.dll calls. STATUS_ALERTED and
		/// STATUS_PENDING also serve as job states in uJobstatus.
		/// </summary>
		private const UInt32 STATUS_SUCCESS              = 0x00000000;
		private const UInt32 STATUS_ACCESS_VIOLATION     = 0xC0000005;
		private const UInt32 STATUS_FILE_INVALID         = 0xC0000098;
		private const UInt32 STATUS_DISK_FULL            = 0xC000007F;
		private const UInt32 STATUS_OBJECT_PATH_NOT_FOUND= 0xC000003A;
		private const UInt32 STATUS_SHARING_VIOLATION    = 0xC0000043;
		private const UInt32 STATUS_OBJECT_NAME_NOT_FOUND= 0xC0000034;
		private const UInt32 STATUS_INVALID_DEVICE_REQUEST=0xC0000010;
		private const UInt32 STATUS_NO_EAS_ON_FILE       = 0xC0000052;
		private const UInt32 STATUS_ALERTED              = 0x00000101;
		private const UInt32 STATUS_PENDING              = 0x00000103;
		
		private const UInt32 ES_CONTINUOUS       = 0x80000000;
		private const UInt32 ES_SYSTEM_REQUIRED  = 0x00000001;
		private const UInt32 HKEY_CURRENT_USER   = 0x80000001;
		private const Int32  KEY_QUERY_VALUE     = 0x0000001;
		private const Int32  KEY_SET_VALUE       = 0x0000002;
		private const Int32  KEY_CREATE_SUB_KEY  = 0x0000004;
		private const Int32  REG_SZ              = 1;
		private const Int32  REG_DWORD           = 4;
		private const Int32  REG_QWORD           = 11;
		private const Int32  REG_OPTION_NON_VOLATILE = 0;
		private const Int32  REG_OPTION_VOLATILE = 1;
		private const Int32  REG_CREATED_NEW_KEY = 1;
		private const Int32  REG_OPENED_EXISTING_KEY = 2;
		
		private const UInt32 MUTEX_ALL_ACCESS    = 0x001F0001;
		private const UInt32 FILE_READ_DATA      = 0x00000001;
		private const UInt32 FILE_WRITE_DATA     = 0x00000002;
		private const UInt32 FILE_READ_EA        = 0x00000008;
		private const UInt32 FILE_WRITE_EA       = 0x00000010;
		private const UInt32 FILE_READ_ATTRIBUTES= 0x00000080;
		private const UInt32 FILE_WRITE_ATTRIBUTES=0x00000100;
		private const UInt32 DELETE              = 0x00010000;
		private const UInt32 SYNCHRONIZE         = 0x00100000;
		private const UInt32 FILE_SHARE_READ     = 0x00000001;
		private const UInt32 FILE_SHARE_WRITE    = 0x00000002;
		private const UInt32 FILE_SHARE_DELETE   = 0x00000004;
		private const UInt32 FILE_SEQUENTIAL_ONLY= 0x00000004;
		private const UInt32 FILE_WRITE_THROUGH  = 0x00000002;
		private const UInt32 FILE_NO_INTERMEDIATE_BUFFERING = 0x00000008;
		private const UInt32 FILE_SYNCHRONOUS_IO_NONALERT   = 0x00000020;
		private const UInt32 FILE_NON_DIRECTORY_FILE        = 0x00000040;
		private const UInt32 FILE_DELETE_ON_CLOSE           = 0x00001000;
		private const UInt32 FILE_FLAG_NO_BUFFERING         = 0x20000000;
		private const UInt32 FILE_SUPERSEDE                 = 0x00000000;
			
		
		private const UInt32 FILE_ATTRIBUTE_ARCHIVE  = 0x00000020;
		private const UInt32 FILE_ATTRIBUTE_NORMAL   = 0x00000080;
		private const UInt32 FILE_ATTRIBUTE_TEMPORARY= 0x00000100;
		
		/// <summary>
		/// Values for PFILE.SpecialExe. ReplaceFile keeps the .old copy for the optimize and opus
		/// kinds and updates the counter only for EXE_AUDIOGUI, while 0 marks an ordinary shared
		/// file.
		/// </summary>
		private const UInt32 EXE_OPTIMIZE            = 0x00000001;
		private const UInt32 DLL_OPUS                = 0x00000002;
		private const UInt32 EXE_OPUS                = 0x00000004;
		private const UInt32 EXE_AUDIOGUI            = 0x00000008;

		/// <summary>
		/// Stored in uMonitor by each job starter to record which job was last launched.
		/// </summary>
		private const Int32 MONITOR_NONE             = 0;
		private const Int32 MONITOR_INIT_BUFFER      = 1;
		private const Int32 MONITOR_LOAD_FILE        = 2;
		private const Int32 MONITOR_OPTIMIZE         = 3;
		private const Int32 MONITOR_SAVE_USER_FILE   = 4;
		private const Int32 MONITOR_SAVE_APPLICATION_FILE= 5;

		static private readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);
		static private readonly IntPtr CurrentProcess       = new IntPtr(-1);
		static private readonly IntPtr NULL = IntPtr.Zero;
		
		/// <summary>
		/// Granularity of file offsets inside the shared buffer; GetNextPosition rounds every next
		/// offset up to a multiple of it.
		/// </summary>
		const long  FILE_ALIGNMENT      = 4096;

		#region PRIVATE MEMBER VARIABLES

		/// <summary>
		/// Bytes processed so far in the running job. Native calls receive its address and update
		/// it while they run, and ProgressValue reads it from another thread.
		/// </summary>
		private static long          uProgressValue  = 0;
		private static long          uCycleDuration  = 0;
		/// <summary>
		/// Denominator for ProgressValue, reset by each job; 100 is used when no byte total
		/// applies.
		/// </summary>
		private static long          uTotalBytesToProcess = 100;
		/// <summary>
		/// Registered files in the order they were added. Only the first uFilesToOptimizeItems
		/// slots are valid, and uFilesToOptimizeIndex is the next slot to fill.
		/// </summary>
		static private PFILE[]       uFilesToOptimize;
		static private int           uFilesToOptimizeIndex;
		static private int           uFilesToOptimizeItems;
		/// <summary>
		/// Next free offset in the shared buffer, advanced by each successful addition; after all
		/// additions it is the layout size InitBuffer allocates from.
		/// </summary>
		static private long          uBufferPosition;
		static private int           uMonitor = MONITOR_NONE;
		/// <summary>
		/// Job state polled by JobInProgress: STATUS_ALERTED from the starter, STATUS_PENDING once
		/// the thread runs, then the worker's final status.
		/// </summary>
		static private UInt32        uJobstatus = STATUS_SUCCESS;
		/// <summary>
		/// Last recorded error code and message, read through GetLastError and JobSuccess.
		/// </summary>
		static private UInt32        uLastError      = 0;
		static private String        uLastErrorDescription;
		/// <summary>
		/// Optimization count stored by QueryLastOptimization and incremented by
		/// UpdateOptimizationCounter before it is written back.
		/// </summary>
		static private UInt32        uOptimizations;
		/// <summary>
		/// Set by QueryLastOptimization from the EA query result. When false, LogSummary prints a
		/// note instead of the count and UpdateOptimizationCounter skips writing the EA.
		/// </summary>
		private static bool          uVolumeAcceptsEA= true;

		
		#endregion

		#region SYSTEM IMPORTS

		/// <summary>
		/// Initializes an NT UNICODE_STRING structure from a managed string.
		/// </summary>
		[DllImport("ntdll.dll", CharSet=CharSet.Unicode, EntryPoint="RtlInitUnicodeString")]
		private static extern void RtlInitUnicodeString(out UNICODE_STRING DestinationString,
		string SourceString);

		
		/// <summary>
		/// The overloads differ only in marshalling. The pointer forms need an unsafe caller
		/// passing stack addresses, while the ref/out forms let the marshaller pass addresses.
		/// CreateFile uses the Int64* form to request an allocation size; LogSummary and
		/// WriteAccessAllowed use the IntPtr form with NULL.
		/// </summary>
		[SuppressUnmanagedCodeSecurity, DllImport("ntdll.dll", EntryPoint="NtCreateFile")]
		private static extern unsafe UInt32 NtCreateFile(
			IntPtr*					FileHandle,
			UInt32					DesiredAccess,
			OBJECT_ATTRIBUTES*		ObjectAttributes,
			IO_STATUS_BLOCK*		IoStatusBlock,
			Int64*					AllocationSize,
			UInt32					FileAttributes,
			UInt32					ShareAccess,
			UInt32					CreateDisposition,
			UInt32					CreateOptions,
			IntPtr					EaBuffer,
			UInt32					EaLength);

		[SuppressUnmanagedCodeSecurity, DllImport("ntdll.dll", EntryPoint="NtCreateFile")]
		private static extern unsafe UInt32 NtCreateFile(
			IntPtr*					FileHandle,
			UInt32					DesiredAccess,
			OBJECT_ATTRIBUTES*		ObjectAttributes,
			IO_STATUS_BLOCK*		IoStatusBlock,
			IntPtr					AllocationSize,
			UInt32					FileAttributes,
			UInt32					ShareAccess,
			UInt32					CreateDisposition,
			UInt32					CreateOptions,
			IntPtr					EaBuffer,
			UInt32					EaLength);

		
		[DllImport("ntdll.dll", EntryPoint="NtCreateFile")]
		private static extern UInt32 NtCreateFile(
			out IntPtr					FileHandle,
			UInt32					DesiredAccess,
			ref OBJECT_ATTRIBUTES	ObjectAttributes,
			out IO_STATUS_BLOCK		IoStatusBlock,
			IntPtr					AllocationSize,
			UInt32					FileAttributes,
			UInt32					ShareAccess,
			UInt32					CreateDisposition,
			UInt32					CreateOptions,
			IntPtr					EaBuffer,
			UInt32					EaLength);
		
		[DllImport("ntdll.dll", EntryPoint="NtCreateFile")]
		private static extern UInt32 NtCreateFile(
			out IntPtr					FileHandle,
			UInt32					DesiredAccess,
			ref OBJECT_ATTRIBUTES	ObjectAttributes,
			out IO_STATUS_BLOCK		IoStatusBlock,
			ref Int64					AllocationSize,
			UInt32					FileAttributes,
			UInt32					ShareAccess,
			UInt32					CreateDisposition,
			UInt32					CreateOptions,
			IntPtr					EaBuffer,
			UInt32					EaLength);

		
		[SuppressUnmanagedCodeSecurity, DllImport("ntdll.dll", EntryPoint="NtOpenFile")]
		private static extern unsafe UInt32 NtOpenFile(
			IntPtr*					FileHandle,
			UInt32					DesiredAccess,
			OBJECT_ATTRIBUTES*		ObjectAttributes,
			IO_STATUS_BLOCK*		IoStatusBlock,
			UInt32					ShareAccess,
			UInt32					OpenOptions);		
		
		[DllImport("ntdll.dll", EntryPoint="NtOpenFile")]
		private static extern UInt32 NtOpenFile(
			out IntPtr					FileHandle,
			UInt32					DesiredAccess,
			ref OBJECT_ATTRIBUTES	ObjectAttributes,
			out IO_STATUS_BLOCK		IoStatusBlock,
			UInt32					ShareAccess,
			UInt32					OpenOptions);

		
		[DllImport("ntdll.dll", EntryPoint="NtWriteFile")]
		private static extern UInt32 NtWriteFile(
			IntPtr					FileHandle,
			IntPtr					Event,
			IntPtr					ApcRoutine,
			IntPtr					ApcContext,
			out IO_STATUS_BLOCK		IoStatusBlock,
			IntPtr					Buffer,
			UInt32					Length,
			IntPtr					ByteOffset,
			IntPtr					Key);

		[DllImport("ntdll.dll", EntryPoint="NtWriteFile")]
		private static extern UInt32 NtWriteFile(
			IntPtr					FileHandle,
			IntPtr					Event,
			IntPtr					ApcRoutine,
			IntPtr					ApcContext,
			out IO_STATUS_BLOCK		IoStatusBlock,
			IntPtr					Buffer,
			UInt32					Length,
			ref Int64					ByteOffset,
			IntPtr					Key);

		
		/// <summary>
		/// The classes used are 4 (FileBasicInformation) and 5 (FileStandardInformation); callers
		/// read results from the byte array at fixed offsets.
		/// </summary>
		[DllImport("ntdll.dll", EntryPoint="NtQueryInformationFile")]
		private static extern UInt32 NtQueryInformationFile(
			IntPtr					FileHandle,
			out IO_STATUS_BLOCK		IoStatusBlock,
			byte[]					FileInformation,
			UInt32					Length,
			UInt32					FileInformationClass);		
		
		[DllImport("ntdll.dll", EntryPoint="NtQueryVolumeInformationFile")]
		private static extern UInt32 NtQueryVolumeInformationFile(
			IntPtr					FileHandle,
			out IO_STATUS_BLOCK		IoStatusBlock,
			byte[]					FsInformation,
			UInt32					Length,
			UInt32					FsInformationClass);
		
		/// <summary>
		/// Fills Buffer with FILE_FULL_EA_INFORMATION entries: NextEntryOffset at 0, Flags at 4,
		/// name length at 5, value length at 6, the NUL-terminated name from 8, and the value right
		/// after that NUL.
		/// </summary>
		[DllImport("ntdll.dll", EntryPoint="NtQueryEaFile")]
		private static extern UInt32 NtQueryEaFile(
			IntPtr					FileHandle,
			out IO_STATUS_BLOCK		IoStatusBlock,
			byte[]					Buffer,
			UInt32					Length,
			bool					ReturnSingleEntry,
			IntPtr					EaList,
			UInt32					EaListLength,
			IntPtr					EaIndex,
			bool					RestartScan);
		
		[DllImport("ntdll.dll", EntryPoint="NtSetEaFile")]
		private static extern UInt32 NtSetEaFile(
			IntPtr					FileHandle,
			out IO_STATUS_BLOCK		IoStatusBlock,
			byte[]					Buffer,
			UInt32					Length);
		
		[DllImport("ntdll.dll", EntryPoint="NtSetInformationFile")]
		private static extern UInt32 NtSetInformationFile(
			IntPtr					FileHandle,
			out IO_STATUS_BLOCK		IoStatusBlock,
			IntPtr					FileInformation,
			UInt32					Length,
			UInt32					FileInformationClass);
		
		[DllImport("ntdll.dll", EntryPoint="NtSetInformationFile")]
		private static extern UInt32 NtSetInformationFile(
			IntPtr					FileHandle,
			out IO_STATUS_BLOCK		IoStatusBlock,
			byte[]					FileInformation,
			UInt32					Length,
			UInt32					FileInformationClass);
		
		[DllImport("ntdll.dll", EntryPoint="NtClose")]
		private static extern UInt32 NtClose(IntPtr Handle);

		[DllImport("kernel32.dll", CharSet=CharSet.Unicode, SetLastError=true, EntryPoint="CreateMutexW")]
		private static extern IntPtr CreateMutex(
            IntPtr    lpMutexAttributes,
            bool      bInitialOwner,
 			string    lpName);

		[DllImport("kernel32.dll", CharSet=CharSet.Unicode, EntryPoint="OpenMutexW")]
		private static extern IntPtr OpenMutex(
			UInt32	dwDesiredAccess,
 			bool 	bInheritHandle,
 			string 	lpName);		


		[DllImport("kernel32.dll", SetLastError = true, EntryPoint="CloseHandle")]
		private static extern Int32 CloseHandle(IntPtr hObject);
		
		[DllImport("kernel32.dll", EntryPoint="SetThreadExecutionState")]
		private static extern UInt32 SetThreadExecutionState(UInt32 esFlags);

		[DllImport("advapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "RegCreateKeyExW")]
		static extern UInt32 RegCreateKeyEx( 
   				UInt32	hKey, 
				String 	lpSubKey, 
				Int32 	Reserved, 
  				Int32 	lpClass, 
  				Int32 	dwOptions, 
  				Int32 	samDesired, 
  				Int32 	lpSecurityAttributes, 
  				out IntPtr 	phkResult, 
  				ref Int32 lpdwDisposition);
		
		[DllImport("advapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "RegQueryValueExW")]
		private static extern UInt32 RegQueryValueEx(
  				IntPtr      hKey, 
  				String		lpValueName, 
  				Int32 		lpReserved, 
  				out Int32	lpType, 
  				ref Int64	lpData, 
  				ref Int32  	lpcbData);

		[DllImport("advapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "RegSetValueExW")]
		private static extern UInt32 RegSetValueEx(
  				IntPtr	hKey, 
  				String	lpValueName, 
  				Int32 	Reserved, 
  				Int32 	dwType, 
  				ref Int64	lpData, 
  				Int32 	cbData);
		
		[DllImport("advapi32.dll", EntryPoint="RegCloseKey")]
		private static extern UInt32 RegCloseKey(IntPtr hKey);
		
		/// <summary>
		/// Results of the opus.dll calls are compared with the STATUS_ constants above; the Int64
		/// pointers pass offsets and lengths and let the native side write progress into
		/// uProgressValue during the call.
		/// </summary>
		[DllImport("opus.dll")]
		private static extern UInt32 Opus_Nop();

		[DllImport("opus.dll")]
		private static extern UInt32 Opus_Init();
		
		[DllImport("opus.dll")]
		private static extern UInt32 Opus_Exit();

		[SuppressUnmanagedCodeSecurity, DllImport ("opus.dll")]
		private static extern unsafe UInt32 Opus_AllocateLargeBuffer(Int64* Length);
		
		[SuppressUnmanagedCodeSecurity, DllImport ("opus.dll")]
		private static extern unsafe UInt32 Opus_InitBuffers(Int64* CycleDuration, Int64* ProgressValue);
		
		[DllImport ("opus.dll")]
		private static extern UInt32 Opus_HarmonizeBuffer();

		[SuppressUnmanagedCodeSecurity, DllImport ("opus.dll")]
		private static extern unsafe UInt32 Opus_LoadFile(IntPtr FileHandle, Int64* DestinationOffset, Int64* Length, Int64* ProgressValue);
		
		[SuppressUnmanagedCodeSecurity, DllImport ("opus.dll")]
		private static extern unsafe UInt32 Opus_SaveFile(IntPtr FileHandle, Int64* SourceOffset, Int64* Length, Int64* ProgressValue);
		
		[DllImport ("opus.dll")]
		private static extern UInt32 Opus_QueryStop();
		
		#endregion

		#region PUBLIC FUNCTIONS
		
		/// <summary>
		/// Percent of the current job done, computed as uProgressValue*100/uTotalBytesToProcess and
		/// clamped to 0..100, with a zero total treated as 100. Example: 250 of 1000 bytes gives
		/// 25; during Harmonize the total is 0, so the raw value is read as a percentage.
		/// </summary>
		static public int ProgressValue
		{
			get
			{
				// Each field is read once into a local, so the zero test and the division use the
				// same values even while a worker updates them.
				Int64 tmp1 = uProgressValue;
				Int64 tmp2 = uTotalBytesToProcess;
				if (tmp2==0)
				{
					tmp2 = 100;
				}
				Int32 result = (Int32)((tmp1*100)/tmp2);
				if (result<0)
				{
					result=0;
				}
				if (result>100)
				{
					result = 100;
				}
				return result;
			}
		}

		/// <summary>
		/// Whole units obtained by integer division of uCycleDuration by 10,000,000, with a fixed
		/// fallback when nothing has been stored yet. Example: 50,000,000 yields 5.
		/// </summary>
		static public int CycleDuration
		{
			get
			{
				Int64 tmp1 = uCycleDuration;
				if (tmp1==0)
				{
					tmp1 = 1037520304;
				}
				tmp1 /= 10000000; 
				return (Int32)tmp1;
			}
		}

		/// <summary>
		/// True from the moment a job starter sets STATUS_ALERTED until the worker stores its final
		/// status, so polling right after a start call already sees the job as running.
		/// </summary>
		static public bool JobInProgress
		{
			get
			{
				if (uJobstatus == STATUS_PENDING)
				{
					return true;
				}
				if (uJobstatus == STATUS_ALERTED)
				{
					return true;
				}
				return false;
			}
		}

		/// <summary>
		/// Reads uLastError, not uJobstatus. The load and save workers record their failures there,
		/// and each starter resets it to success.
		/// </summary>
		static public bool JobSuccess
		{
			get
			{
				if (uLastError == STATUS_SUCCESS)
				{
					return true;
				}
				return false;
			}
		}

		/// <summary>
		/// Forwards a stop request to opus.dll for the running job and discards the returned
		/// status.
		/// </summary>
		static public void QueryStop()
		{
			Opus_QueryStop();
		}
		
		/// <summary>
		/// Stores the code with a generic message for any failure and an empty message for success.
		/// Callers that have specific text call the two-argument overload afterwards, so that text
		/// replaces the generic one.
		/// </summary>
		static private void SetLastError(UInt32 errorNumber)
		{
			uLastError = errorNumber;
			if (errorNumber==STATUS_SUCCESS)
			{
				uLastErrorDescription = String.Empty;			
			}
			else
			{
				uLastErrorDescription = "An unexpected error occurred in the Optimize module.";
			}
		}
		
		/// <summary>
		/// Stores both values exactly as given.
		/// </summary>
		static private void SetLastError(UInt32 errorNumber, String ErrorDescription)
		{
			uLastError = errorNumber;
			uLastErrorDescription = ErrorDescription;
		}
		
		static public UInt32 GetLastError(out String ErrorDescription)
		{
			ErrorDescription = uLastErrorDescription;
			return uLastError;
		}
		
		/// <summary>
		/// Closes every handle still held by the registered entries, then shuts down opus.dll.
		/// Handles opened by QueryFile and AddFileToOptimize stay open until this method or
		/// AsyncLoadFiles closes them.
		/// </summary>
		static public void Close()
		{
			PFILE uFile = new PFILE();
			
			for(int i=0; i != uFilesToOptimizeItems; i++)
			{
				uFile = uFilesToOptimize[i];
				IntPtr handle = uFile.FileHandle;
				if (handle != NULL)
				{
					NtClose(handle);
					uFile.FileHandle = NULL;
				}
			}
			Opus_Exit();
		}
		
		static public UInt32 LoadHarmonizer()
		{  // Initialize harmonizer

			// Only Opus_Init's status is returned; the status of Opus_Nop is overwritten.
			UInt32 result = 0;
			result = Opus_Nop(); // Ensure harmonizer dll is loaded
			result = Opus_Init();
			return result;
		}
		
		/// <summary>
		/// Registers the program's own binaries from the process directory and the shared ones from
		/// an x86 or x64 subfolder. A file that can't be opened is skipped and not added. Only
		/// QueryProcessPath, audiogui.exe and wave.exe stop registration, each with its own
		/// message. The 24-slot array holds the 16 names listed below.
		/// </summary>
		static public UInt32 IntiFilesToOptimize()
		{
			SetLastError(STATUS_SUCCESS);
						
			// Initialize files to optimize
			uFilesToOptimize = new PFILE[24];
			uFilesToOptimizeIndex = 0;
			uFilesToOptimizeItems = 0;
			
			String NtFilePath, SharedExePath;
			UInt32 result = NT.Api.WinNT.QueryProcessPath(out NtFilePath);
			
			SharedExePath = String.Empty;
			
			// IntPtr.Size is 4 in a 32-bit process and 8 in a 64-bit one, which picks the
			// subfolder for the shared files.
			Int32 ptrSize = IntPtr.Size;
			if (ptrSize == 4)
			{
				SharedExePath = NtFilePath+"\\x86";
			}
			else
			{
				SharedExePath = NtFilePath+"\\x64";
			}
			
			AddFileToOptimize("opus.dll", NtFilePath, DLL_OPUS);
			AddFileToOptimize("opus.exe", NtFilePath, EXE_OPUS);
			// This check tests QueryProcessPath's result, not the two additions above.
			if (result != STATUS_SUCCESS)
			{
				SetLastError(result, "Unable to find opus.exe");
			}
			else
			{
				result = AddFileToOptimize("audiogui.exe", NtFilePath, EXE_AUDIOGUI);
				if (result != STATUS_SUCCESS)
				{
					SetLastError(result, "Unable to find audiogui.exe");
				}
				else
				{
					AddFileToOptimize("optimize.exe", NtFilePath, EXE_OPTIMIZE);
					// wave.exe is the only shared-folder file whose absence is reported; the
					// others are added when present.
					result = AddFileToOptimize("wave.exe", SharedExePath, 0);
					if (result != STATUS_SUCCESS)
					{
						SetLastError(result, "Unable to find wave.exe");
					}
					else
					{
						AddFileToOptimize("wasapi.exe", SharedExePath, 0);
						AddFileToOptimize("dsound.exe", SharedExePath, 0);
						AddFileToOptimize("mme.exe", SharedExePath, 0);
						AddFileToOptimize("wasapi shared.exe", SharedExePath, 0);
						AddFileToOptimize("wasapi timer.exe", SharedExePath, 0);
						AddFileToOptimize("wasapi hybrid.exe", SharedExePath, 0);
						AddFileToOptimize("flac.exe", SharedExePath, 0);
						AddFileToOptimize("aiff.exe", SharedExePath, 0);
						AddFileToOptimize("mp3.exe", SharedExePath, 0);
						AddFileToOptimize("dsf.exe", SharedExePath, 0);
						AddFileToOptimize("dff.exe", SharedExePath, 0);
					}
				}
			}
			return result;
		}
		
		/// <summary>
		/// Iterates the registered names: start with Index 0 and call until the result is not
		/// STATUS_SUCCESS. On success Index advances by one; at the end it is left unchanged and
		/// FileName is empty.
		/// </summary>
		static public UInt32 EnumFilesToOptimize(out String FileName, ref int Index)
		{
			if (!(Index < uFilesToOptimizeItems))
			{
				FileName = String.Empty;
				return 0x8000001A; // STATUS_NO_MORE_FILES
			}
			PFILE uFile = new PFILE();
			uFile = uFilesToOptimize[Index];
			FileName = uFile.FileName;
			Index++;
			return STATUS_SUCCESS;
		}

		/// <summary>
		/// Builds the .new and .old names by treating the last four characters as the extension, so
		/// FileName must be at least four characters long. Only a successful open adds the entry;
		/// the entry keeps its handle open and reserves FileSize bytes at the current
		/// uBufferPosition.
		/// </summary>
		static private UInt32 AddFileToOptimize(String FileName, String RootDirectory, UInt32 SpecialExe)
		{
			UInt32 result = STATUS_SUCCESS;
			PFILE uFile = new PFILE();
			
			// Split filename in name and extension
			// Add ".old" and ".new" to get the new filenames
			String
				Extension = String.Empty,
				Name = String.Empty;
			
			// For "opus.dll", dot is 4, giving Name "opus" and Extension ".dll", so the new name
			// is "opus.new.dll" and the old one is "opus.old.dll".
			int dot = FileName.Length-4;
			Extension = FileName.Substring(dot);
			Name = FileName.Substring(0,dot);
			uFile.FileName = Name+Extension;
			uFile.FileNameNew = Name+".new"+Extension;
			uFile.FileNameOld = Name+".old"+Extension;
			uFile.RootDirectory = RootDirectory;
			uFile.SpecialExe = SpecialExe;
			
			// RootDirectory comes straight from QueryProcessPath, and the combined path goes to
			// NtOpenFile unchanged, so it must already be in a form NtOpenFile accepts.
			String FileDosPath = RootDirectory+"\\"+uFile.FileName;
			Int64 FileSize, CreationTime;
			IntPtr FileHandle;
			result = QueryFile(out FileHandle, FileDosPath, out FileSize, out CreationTime);
			if (result == STATUS_SUCCESS)
			{
				uFile.BufferPosition = uBufferPosition;
				uFile.FileSize       = FileSize;
				uFile.FileHandle     = FileHandle;
				uFile.CreationTime   = CreationTime;
				uFilesToOptimize[uFilesToOptimizeIndex] = uFile;
				uFilesToOptimizeIndex++;
				uFilesToOptimizeItems++;
				GetNextPosition(FileSize, ref uBufferPosition);
			}
			return result;
		}

		/// <summary>
		/// Opens the file read-only with full sharing and reads its size and creation time. On a
		/// successful open the handle is returned open even if a later query fails; size and time
		/// stay 0 when their queries fail.
		/// </summary>
		static private UInt32 QueryFile(out IntPtr FileHandle, string NtFileName, out Int64 FileSize, out Int64 CreationTime)
		{
			UNICODE_STRING        UnicodeString;
			OBJECT_ATTRIBUTES     ObjectAttributes;
			IO_STATUS_BLOCK       IoStatusBlock;

			String                              HarmonizerName;
			byte[]                              Buffer;
			UInt32                              Length;
			UInt32                              FileInformationClass;

			Int64                               fileSize          = 0;
			Int64                               creationTime      = 0;
			
			HarmonizerName = NtFileName;
			RtlInitUnicodeString(out UnicodeString, HarmonizerName);
			InitializeObjectAttributes(out ObjectAttributes, ref UnicodeString, 0, NULL, NULL);
			
			Int32 result;
			UInt32 DesiredAccess = FILE_READ_DATA | FILE_READ_ATTRIBUTES | SYNCHRONIZE;
			UInt32 ShareAccess = FILE_SHARE_READ | FILE_SHARE_WRITE | FILE_SHARE_DELETE;
			UInt32 OpenOptions = FILE_NON_DIRECTORY_FILE | FILE_SYNCHRONOUS_IO_NONALERT;

			IntPtr tmpFileHandle = NULL;
			result = unchecked((Int32)NtOpenFile(out tmpFileHandle, DesiredAccess, 
			                         ref ObjectAttributes, out IoStatusBlock,
			                         ShareAccess, OpenOptions));
			if (result == STATUS_SUCCESS)
			{
				// FileStandardInformation (class 5) is 24 bytes with EndOfFile at offset 8. The
				// 48-byte buffer is then reused for FileBasicInformation (class 4), whose
				// CreationTime is at offset 0.
				Buffer = new byte[48];
				Length = 24;
				FileInformationClass = 5;
				result = unchecked((Int32)NtQueryInformationFile(tmpFileHandle, out IoStatusBlock, Buffer, Length, FileInformationClass));
				if (result == STATUS_SUCCESS)
				{
					fileSize = BitConverter.ToInt64(Buffer,8);

					Length = 48;
					FileInformationClass = 4;
					result = unchecked((Int32)NtQueryInformationFile(tmpFileHandle, out IoStatusBlock, Buffer, Length, FileInformationClass));
					if (result == 0)
					{
						creationTime = BitConverter.ToInt64(Buffer,0);						
					}
				}
			}
			
			FileHandle = tmpFileHandle;
			FileSize = fileSize;
			CreationTime = creationTime;
			return (UInt32)result;
		}
		
		/// <summary>
		/// Adds fileSize to bufferPosition and rounds the sum up to the next multiple of
		/// FILE_ALIGNMENT. Example: 0 plus 5000 gives 5000; 5000 &amp; 4095 is 904, so the result
		/// is (5000 &amp; ~4095) + 4096 = 8192. By contrast, 0 plus 4096 stays 4096.
		/// </summary>
		static private void GetNextPosition(Int64 fileSize, ref Int64 bufferPosition)
		{
			bufferPosition += fileSize;
			Int64 alignment = bufferPosition & (FILE_ALIGNMENT-1);
			if (alignment != 0)
			{
				alignment = FILE_ALIGNMENT-1; alignment = ~alignment;
				bufferPosition &= alignment;
				bufferPosition += FILE_ALIGNMENT;
			}
		}
		
		/// <summary>
		/// Removes the .old copies that ReplaceFile keeps for optimize.exe, opus.dll and opus.exe.
		/// All results are ignored, so a missing file raises nothing.
		/// </summary>
		static public void DeleteExistingOldFile()
		{
			String FileDosPath;
			String NtFilePath;
			UInt32 result = NT.Api.WinNT.QueryProcessPath(out NtFilePath);
			NtFilePath = NtFilePath + "\\";

			FileDosPath = NtFilePath+"optimize.old.exe";
			NT.Api.WinNT.DeleteFile(FileDosPath);
			FileDosPath = NtFilePath+"opus.old.dll";
			NT.Api.WinNT.DeleteFile(FileDosPath);
			FileDosPath = NtFilePath+"opus.old.exe";
			NT.Api.WinNT.DeleteFile(FileDosPath);
		}
		
		/// <summary>
		/// Writes a short text report to optimize.log in the process directory, replacing any
		/// earlier log, and returns the last status reached. Nothing is written if
		/// QueryLastOptimization fails. The local uOptimizations hides the static field of the same
		/// name, which QueryLastOptimization also sets.
		/// </summary>
		static public UInt32 LogSummary()
		{
			UInt32                     result;
			IO_STATUS_BLOCK            IoStatusBlock;
			OBJECT_ATTRIBUTES          ObjectAttributes;
			UNICODE_STRING             UniFileName, UnicodeString;
			IntPtr                     tmpFileHandle;
			
			String                     FileDosPath, LogString, strLastOptimization;
			UInt32                     DesiredAccess;
			UInt32                     ShareAccess;
			UInt32                     CreateDisposition;
			UInt32                     CreateOptions;
			UInt32                     uOptimizations;

			result = QueryLastOptimization(out strLastOptimization, out uOptimizations);
			if (result == STATUS_SUCCESS)
			{
				LogString = "Last optimization was performed on "+strLastOptimization.ToString()+"\r\n";
				if (uVolumeAcceptsEA==true)
				{
					LogString = LogString+"Number of consecutive optimizations: "+uOptimizations.ToString()+"\r\n";
				}
				else
				{
					LogString+="The number of consecutive optimizations is only recorded on NTFS volumes. \r\n";
				}
				
				// The status from QueryProcessPath is overwritten by NtCreateFile's below.
				result = NT.Api.WinNT.QueryProcessPath(out FileDosPath);
				FileDosPath += "\\optimize.log";
				RtlInitUnicodeString(out UniFileName, FileDosPath);
				InitializeObjectAttributes(out ObjectAttributes, ref UniFileName, 0, NULL, NULL);
				
				DesiredAccess = SYNCHRONIZE | FILE_WRITE_DATA;
				ShareAccess = 0;
				CreateDisposition = FILE_SUPERSEDE;
				CreateOptions = FILE_SYNCHRONOUS_IO_NONALERT;

				tmpFileHandle = NULL;
				result = NtCreateFile(out tmpFileHandle, DesiredAccess, ref ObjectAttributes, out IoStatusBlock, NULL, 
				                      FILE_ATTRIBUTE_ARCHIVE, ShareAccess, CreateDisposition, CreateOptions, NULL, 0);
				if (result == STATUS_SUCCESS)
				{
					unsafe
					{
						// The string is pinned so NtWriteFile can read its characters in place.
						// UnicodeString.Length is the UTF-16 byte count, so 40 characters are 80
						// bytes. With no byte offset, a synchronous handle writes at its current
						// position, which is the start of the new file.
						fixed (char* pLog = LogString)
						{
							RtlInitUnicodeString(out UnicodeString, LogString);
							result = NtWriteFile(tmpFileHandle, NULL, NULL, NULL, out IoStatusBlock, 
							                     (IntPtr)pLog, UnicodeString.Length, 
							                     NULL, NULL);
						}
					}
					NtClose(tmpFileHandle);
				}
			}
			return result;
		}
		
		/// <summary>
		/// Starts a user-file session: it loads opus.dll and, only if that succeeds, clears
		/// progress and the buffer layout and replaces the file list with a one-element array.
		/// </summary>
		static public UInt32 IntializeNewSession()
		{	
			// Load harmonizer
			UInt32 result = LoadHarmonizer();
			if (result == STATUS_SUCCESS)
			{
				uProgressValue = 0;
				uTotalBytesToProcess = 100;
				uFilesToOptimize = new PFILE[1];
				uFilesToOptimizeIndex = 0;
				uFilesToOptimizeItems = 0;
				uBufferPosition = 0;
			}
			return result;
		}
		
		/// <summary>
		/// Registers a user-chosen file by DOS path. It converts the path to a device path for
		/// NtOpenFile, opens the file read-only with read sharing, reads its size, and appends an
		/// entry at the current buffer offset. A failed open records a message and adds nothing. A
		/// failed size query still adds the entry with size 0 and returns that failure. FileNameNew
		/// is left unset.
		/// </summary>
		static unsafe public UInt32 AddFileToOptimize(String fileName)
		{
			UInt32				result;

			string nt_path;
			NT.Api.WinNT.GetDevicePathName(fileName, out nt_path);

			UNICODE_STRING		f_path;
			RtlInitUnicodeString(out f_path, nt_path);
			
			OBJECT_ATTRIBUTES   o_attr;
			InitializeObjectAttributes(out o_attr , ref f_path , 0 , NULL, NULL);
						
			UInt32 DesiredAccess = FILE_READ_DATA | SYNCHRONIZE;
			UInt32 ShareAccess = FILE_SHARE_READ;
			UInt32 CreateOptions = FILE_SEQUENTIAL_ONLY | FILE_SYNCHRONOUS_IO_NONALERT | FILE_NON_DIRECTORY_FILE;

			IO_STATUS_BLOCK     io_status;
			IntPtr	            f_handle = NULL;
			result = NtOpenFile(&f_handle , DesiredAccess , &o_attr , &io_status , ShareAccess , CreateOptions);

			if (result != STATUS_SUCCESS)
			{
				// A generic message is set first; the known codes below then replace it with
				// specific text.
				SetLastError(result);
				if (result == STATUS_OBJECT_NAME_NOT_FOUND)
				{
					SetLastError(result, "The file can't be found.");
				}
				if (result == STATUS_OBJECT_PATH_NOT_FOUND)
				{
					SetLastError(result, "Path not found.");
				}
				if (result == STATUS_FILE_INVALID)
				{
					SetLastError(result, "Disc media no longer available.");
				}
				if (result == STATUS_SHARING_VIOLATION)
				{
					SetLastError(result, "The file is locked by another process.");
				}
			}
			else
			{
				Int64 file_size = 0;
				
				Int32       BLength              = 24;
				byte[]      FileBuffer           = new byte[BLength];
				UInt32      FileInformationClass = 5; // FileStandardInformation
				result = NtQueryInformationFile(f_handle , out io_status , FileBuffer , (UInt32)BLength , FileInformationClass);
					
				if (result == STATUS_SUCCESS)
				{
					// FileStandardInformation holds AllocationSize at 0, EndOfFile at 8 and
					// NumberOfLinks at 16; only EndOfFile is used as the size.
					Int64 alloc_size = BitConverter.ToInt64(FileBuffer,0);
					Int64 end_of_file = BitConverter.ToInt64(FileBuffer,8);
					UInt32 number_of_links = BitConverter.ToUInt32(FileBuffer,16);
					file_size = end_of_file;
				}
				PFILE uFile = new PFILE();
				uFile.FileDosPath = fileName;
				
				String FileName;
				// The name part comes from the DOS path, but RootDirectory comes from the device
				// path, because saves later open RootDirectory plus a name through the NT API.
				Win32.GetNameFromPath(fileName, out FileName, out uFile.FileName);
				Win32.GetNameFromPath(nt_path, out uFile.RootDirectory, out FileName);
				FileName = null;
				
				uFile.FileSize = file_size;
				uFile.FileHandle = f_handle;
				uFile.BufferPosition = uBufferPosition;
				uFilesToOptimize[uFilesToOptimizeIndex] = uFile;
				uFilesToOptimizeIndex++;
				uFilesToOptimizeItems++;
				GetNextPosition(uFile.FileSize, ref uBufferPosition);
			}
			return result;
		}
		
		/// <summary>
		/// Sets each entry's FileNameNew by inserting or incrementing a counter after suffixe,
		/// starting from FileNameNew when set and from FileName otherwise. Example with suffixe
		/// "_opt": "song.flac" becomes "song_opt1x.flac", and a second call turns that into
		/// "song_opt2x.flac". Only the last occurrence of suffixe is considered.
		/// </summary>
		static public UInt32 RenameOptimizedUserFiles(String suffixe)
		{
			PFILE 	uFile = new PFILE();
			String 	uFileNameNew;

			for (int i=0; i != uFilesToOptimizeItems; i++)
			{
				uFile = uFilesToOptimize[i];
				String tmpFileName = uFile.FileNameNew;
				
				if (tmpFileName == null)
				{
					tmpFileName = uFile.FileName;
				}
				String Extension = Path.GetExtension(tmpFileName);
				tmpFileName = Path.GetFileNameWithoutExtension(tmpFileName);

				if (tmpFileName.Contains(suffixe))
				{
					int charvalue = tmpFileName.LastIndexOf(suffixe);
					String tmpName = tmpFileName.Substring(0,charvalue);
					String tmpValue;
					String tmpRest;
					
					int cnt = charvalue + suffixe.Length;
					char digit = '\0';
					// tmpValue starts as "0", so a suffix with no digits after it parses as 0 and
					// becomes 1. A digit run too long for Int32 makes Int32.Parse throw.
					tmpValue = "0";
					while (true)
					{
						if (cnt >= tmpFileName.Length || !Char.IsDigit(tmpFileName, cnt))
						{
							break;
						}
						digit = tmpFileName[cnt];
						tmpValue += digit;
						cnt++;
					}

					tmpRest = tmpFileName.Substring(cnt);
					charvalue = Int32.Parse(tmpValue);
					charvalue++;
					uFileNameNew = tmpName+suffixe+charvalue+tmpRest+Extension;
				}
				else
				{
					uFileNameNew = tmpFileName+suffixe+"1x"+Extension;
				}
				
				uFile.FileNameNew = uFileNameNew;
				uFilesToOptimize[i] = uFile;
			}
			return STATUS_SUCCESS;
		}
		
		/// <summary>
		/// Returns FileNameNew as stored. For an entry added by the public AddFileToOptimize it is
		/// null until RenameOptimizedUserFiles or SetOptimizedFileName sets it. Index must be below
		/// the item count.
		/// </summary>
		static public String GetOptimizedFileName(int index)
		{
			PFILE uFile = uFilesToOptimize[index];
			return uFile.FileNameNew;
		}

		/// <summary>
		/// Lets the caller choose the output path. An empty string changes nothing and returns 0.
		/// Otherwise the entry's DOS path, new name and device-path directory are replaced and 1 is
		/// returned, so the save writes into the chosen directory.
		/// </summary>
		static public int SetOptimizedFileName(int index, String fileName)
		{
			if (fileName == String.Empty)
			{
				return 0;
			}
			
			PFILE uFile = uFilesToOptimize[index];
			
			uFile.FileDosPath = fileName;

			String FileName;
			Win32.GetNameFromPath(fileName, out FileName, out uFile.FileNameNew);
			
			String ntPath;
			NT.Api.WinNT.GetDevicePathName(fileName, out ntPath);
			Win32.GetNameFromPath(ntPath, out uFile.RootDirectory, out FileName);
			uFilesToOptimize[index] = uFile;
			return 1;
		}
		
		/// <summary>
		/// Joins the directory of the stored DOS path with FileNameNew.
		/// </summary>
		static public String GetDosFileName(int index)
		{
			PFILE uFile = uFilesToOptimize[index];
			
			String FileDirectory;
			
			String FileName;
			Win32.GetNameFromPath(uFile.FileDosPath, out FileDirectory, out FileName);	
			FileName = uFile.FileNameNew;
			FileName = FileDirectory+"\\"+FileName;
			return FileName;
		}
		
		/// <summary>
		/// ObjectName stores the address of the caller's UNICODE_STRING, which stays valid only
		/// while that variable exists. For that reason each caller keeps the string as a local in
		/// the same method that makes the Nt call.
		/// </summary>
		unsafe static private void InitializeObjectAttributes(out OBJECT_ATTRIBUTES InitializedAttributes, ref UNICODE_STRING ObjectName, 
		                                                      UInt32 Attributes, IntPtr RootDirectory, IntPtr SecurityDescriptor)
		{
			fixed ( UNICODE_STRING * tmpObjectName = &ObjectName )
			{
				InitializedAttributes.Length = sizeof(OBJECT_ATTRIBUTES);
				InitializedAttributes.RootDirectory = RootDirectory;
				InitializedAttributes.Attributes = Attributes;
				InitializedAttributes.ObjectName = (IntPtr)tmpObjectName;
				InitializedAttributes.SecurityDescriptor = SecurityDescriptor;
				InitializedAttributes.SecurityQualityOfService = NULL;
			}
		}
		
		/// <summary>
		/// Tests whether the process directory accepts new files. It supersedes tempfile.tmp with
		/// delete-on-close and closes it at once, which removes the file; the NtCreateFile status
		/// is the answer.
		/// </summary>
		static public UInt32 WriteAccessAllowed()
		{
			UInt32 result;

			String                     FileDirectory;
			UInt32                     DesiredAccess;
			UInt32                     ShareAccess;
			UInt32                     CreateDisposition;
			UInt32                     CreateOptions;
			IntPtr                     tmpFileHandle;
			IO_STATUS_BLOCK            IoStatusBlock;
			OBJECT_ATTRIBUTES          ObjectAttributes;
			UNICODE_STRING             UniFileName;

			result = NT.Api.WinNT.QueryProcessPath(out FileDirectory);
			FileDirectory+="\\tempfile.tmp";

			RtlInitUnicodeString(out UniFileName, FileDirectory);
			InitializeObjectAttributes(out ObjectAttributes, ref UniFileName, 0, NULL, NULL);
			
			DesiredAccess = DELETE | SYNCHRONIZE;
			ShareAccess = 0;
			CreateDisposition = FILE_SUPERSEDE;
			CreateOptions = FILE_DELETE_ON_CLOSE | FILE_SYNCHRONOUS_IO_NONALERT;
			
			tmpFileHandle = NULL;
			result = NtCreateFile(out tmpFileHandle, DesiredAccess, ref ObjectAttributes, out IoStatusBlock, NULL, 
			                              FILE_ATTRIBUTE_TEMPORARY, ShareAccess, CreateDisposition, CreateOptions, NULL, 0);
			if (result == STATUS_SUCCESS)
			{
				NtClose(tmpFileHandle);
			}
			return result;
		}
		
		/// <summary>
		/// Maps a zero return from SetThreadExecutionState, which signals failure, to 0xC0000001;
		/// otherwise returns 0.
		/// </summary>
		static public UInt32 PreventWindowsSleep()
		{
			UInt32 Result;
			UInt32 uIDD_Result = 0;
			Result = SetThreadExecutionState(HKEY_CURRENT_USER);
			if (Result == 0)
			{
				uIDD_Result = 0xC0000001;
			}
			return uIDD_Result;
		}
		
		/// <summary>
		/// Applies the same mapping as PreventWindowsSleep to the call that passes ES_CONTINUOUS
		/// alone.
		/// </summary>
		static public UInt32 ReleaseWindowsSleep()
		{
			UInt32 Result;
			UInt32 uIDD_Result = 0;
			Result = SetThreadExecutionState(ES_CONTINUOUS);
			if (Result == 0)
			{
				uIDD_Result = 0xC0000001;
			}
			return uIDD_Result;
		}
		
		
		/// <summary>
		/// Reads when audiogui.exe was last written and how many optimizations it has had. The
		/// write time becomes local date text. The count is 1 when the archive bit is clear and is
		/// replaced by a nonzero EA value; when the archive bit is set the count is 0 whatever the
		/// EA holds. EA support is stored in uVolumeAcceptsEA and the final count in
		/// uOptimizations.
		/// </summary>
		unsafe static public UInt32 QueryLastOptimization(out String LastWriteDate, out UInt32 Optimizations)
		{
			LastWriteDate = String.Empty;
			Optimizations = 0;

			OBJECT_ATTRIBUTES                          ObjectAttributes;
			UNICODE_STRING                             UnicodeString;
			IO_STATUS_BLOCK                            IoStatusBlock;
			String                                     FileDosPath;
			Int64                                      modification_time;
			UInt32                                     file_attributes;


			UInt32 result = NT.Api.WinNT.QueryProcessPath(out FileDosPath);
			FileDosPath += "\\audiogui.exe";
			RtlInitUnicodeString(out UnicodeString, FileDosPath);
			InitializeObjectAttributes(out ObjectAttributes, ref UnicodeString, 0, NULL, NULL);
		
			UInt32 DesiredAccess = FILE_READ_EA | FILE_READ_ATTRIBUTES | SYNCHRONIZE;
			UInt32 ShareAccess = FILE_SHARE_READ | FILE_SHARE_WRITE | FILE_SHARE_DELETE;
			UInt32 CreateOptions = FILE_SYNCHRONOUS_IO_NONALERT | 
				FILE_NON_DIRECTORY_FILE;

			IntPtr FileHandle = NULL;
			result = NtOpenFile(out FileHandle, DesiredAccess, ref ObjectAttributes, out IoStatusBlock, ShareAccess, CreateOptions);
			if (result == STATUS_SUCCESS)
			{
				UInt32 FileInformationClass = 4;
				UInt32 Length = 48;
				Byte[] Buffer = new Byte[Length];

				// First query modification date
				result = NtQueryInformationFile(FileHandle, out IoStatusBlock, Buffer, Length, FileInformationClass);
				if (result == STATUS_SUCCESS)
				{
					// From FileBasicInformation: LastWriteTime at offset 16 and FileAttributes at
					// 32.
					modification_time = BitConverter.ToInt64(Buffer,16);
					file_attributes = BitConverter.ToUInt32(Buffer,32);
					
					DateTime stamp = DateTime.FromFileTime(modification_time);
					LastWriteDate = stamp.ToString();
					// The format depends on the current culture; the last three characters are cut
					// whatever they are.
					LastWriteDate = LastWriteDate.Substring(0,LastWriteDate.Length-3); // Remove am or pm
					
					// UpdateOptimizationCounter sets the attributes to NORMAL, which clears the
					// archive bit, while CreateFile makes new files with the archive bit set. A
					// clear bit here therefore follows a counter update.
					if ((file_attributes & FILE_ATTRIBUTE_ARCHIVE)==0)
					{
						Optimizations = 1;
					}
					
					// Then ignoring the FAT32 skip query EAs
					Length = 256;
					Buffer = new Byte[Length];
					// Reads only the first EA into a 256-byte buffer.
					// STATUS_INVALID_DEVICE_REQUEST and STATUS_NO_EAS_ON_FILE become success after
					// the flag is set, and any other failure is returned unchanged.
					result = NtQueryEaFile(FileHandle, out IoStatusBlock, Buffer, Length, true, NULL, 0, NULL, false);
					if (result == STATUS_INVALID_DEVICE_REQUEST)
					{
						uVolumeAcceptsEA = false; // No EAs on FAT32 volumes, no STATUS_NO_EAS_ON_FILE on none NTFS volumes
						result = 0;
					}
					else if (result == STATUS_NO_EAS_ON_FILE)
					{
						uVolumeAcceptsEA = true;
						result = 0;
					}
					else if (result == 0)
					{
						Length = (UInt32)IoStatusBlock.information;
						String EaName;
						fixed (byte * pBuffer = Buffer)
						{
							sbyte * pData = (sbyte*)(pBuffer+8);
							EaName = new String(pData);
						}
						if (EaName == EA_OPTIMIZATIONS)
						{
							// The value starts after the name and its NUL: for "OPTIMIZATIONS",
							// Buffer[5] is 13, so the four-byte count is read at 8 + 13 + 1 = 22.
							int index = (8 + Buffer[5] + 1);
							UInt32 file_optimizations = BitConverter.ToUInt32(Buffer,index);
							// file_optimizations will show 0 on FAT32
							// Optimizations will show 1 if it has been optimized at least once before
							// but that data is lost on FAT32.
							if ((file_optimizations != 0) && (Optimizations != 0))
							{
								Optimizations = file_optimizations;
							}
						}
					}					
				}
			}
			if (FileHandle != NULL)
			{
				NtClose(FileHandle);
			}
			uOptimizations = Optimizations;
			return result;
		}

		/// <summary>
		/// Sizes the shared buffer to uBufferPosition rounded up to a multiple of 65536 bytes, has
		/// opus.dll allocate it, and then starts AsyncInitBuffer. Call it after every file is
		/// registered, since the size comes from the final layout. Example: 8192 becomes 65536,
		/// while 65536 and 0 stay as they are.
		/// </summary>
		unsafe static public void InitBuffer()
		{
			// Prepare Buffer for harmonizing
			
			Int64 bufferSize = uBufferPosition;
			// Shifting right and then left by 16 clears the low 16 bits; adding one step in
			// between when any low bit was set makes this a round-up.
			bufferSize >>= 16;
			if ((uBufferPosition & 0xFFFF) != 0)
			{
				bufferSize++;
			}
			bufferSize <<= 16;
			
			uProgressValue = 0;
			uTotalBytesToProcess = 100;

			Opus_AllocateLargeBuffer(&bufferSize);
			Thread InitBufferThread = new Thread(AsyncInitBuffer);
			InitBufferThread.Priority = ThreadPriority.Lowest;
			// Set before Start so JobInProgress is already true when this method returns, whatever
			// the thread has done yet.
			uJobstatus = STATUS_ALERTED;
			InitBufferThread.Start();
			SetLastError(STATUS_SUCCESS);
			
			uMonitor = MONITOR_INIT_BUFFER;
		}
		
		/// <summary>
		/// Runs on the worker thread. Opus_InitBuffers writes the cycle duration and updates
		/// uProgressValue through the pinned address while it runs. On failure a fixed fallback
		/// duration is stored, and the status reaches only uJobstatus.
		/// </summary>
		unsafe static public void AsyncInitBuffer()
		{	
			uJobstatus = STATUS_PENDING;
			Int64 cycleDuration = 0;
			UInt32 result;
			// fixed pins the field so its address stays valid for the native call; the pointer
			// must not be used after the block ends.
			fixed (Int64 * tmpProgress = &uProgressValue)
			{
				result = Opus_InitBuffers(&cycleDuration, tmpProgress);
			}
			if (result == STATUS_SUCCESS)
			{
				uCycleDuration = cycleDuration;
			}
			else
			{
				uCycleDuration = 53883617;
			}
			uJobstatus = result;
		}
		
		/// <summary>
		/// Resets progress with a zero total, so ProgressValue reads uProgressValue against 100,
		/// and starts AsyncHarmonize on a lowest-priority thread.
		/// </summary>
		static public void Harmonize()
		{
			uProgressValue = 0;
			uTotalBytesToProcess = 0;

			Thread Thread = new Thread(AsyncHarmonize);
			Thread.Priority = ThreadPriority.Lowest;
			uJobstatus = STATUS_ALERTED;
			Thread.Start();
			SetLastError(STATUS_SUCCESS);
			
			uMonitor = MONITOR_OPTIMIZE;
		}
		
		/// <summary>
		/// Runs Opus_HarmonizeBuffer on the worker thread and stores its status only in uJobstatus.
		/// </summary>
		static public void AsyncHarmonize()
		{
			UInt32 result = 0;
			uJobstatus = STATUS_PENDING;
			result = Opus_HarmonizeBuffer();
			uJobstatus = result;
		}

		/// <summary>
		/// Starts AsyncLoadFiles. Registered entries must still hold their open handles, because
		/// the worker reads through them.
		/// </summary>
		static public void LoadFiles()
		{
			Thread tLoadFiles = new Thread(AsyncLoadFiles);
			tLoadFiles.Priority = ThreadPriority.Lowest;
			uJobstatus = STATUS_ALERTED;
			tLoadFiles.Start();
			SetLastError(STATUS_SUCCESS);
			uMonitor = MONITOR_LOAD_FILE;
		}

		/// <summary>
		/// Sums all sizes as the progress total, then passes each entry's open handle, buffer
		/// offset and size to Opus_LoadFile in order. Each handle is closed right after its load,
		/// whether or not the load worked. The loop stops at the first failure and maps known codes
		/// to messages. Both loops are do-while, so at least one entry must be registered.
		/// </summary>
		unsafe static public void AsyncLoadFiles()
		{
			PFILE           uFile = new PFILE();
			Int64           totalBytesToProcess = 0;
			UInt32          result = STATUS_SUCCESS;
			
			uJobstatus = STATUS_PENDING;
			
			int i = 0;
			do
			{
				uFile = uFilesToOptimize[i];
				totalBytesToProcess += uFile.FileSize;
				i++;
			}
			while(i != uFilesToOptimizeItems);

			uProgressValue = 0;
			uTotalBytesToProcess = totalBytesToProcess;
			
			i = 0;
			do
			{
				uFile = uFilesToOptimize[i];
				String FilePath = uFile.RootDirectory + "\\" + uFile.FileName;
				IntPtr FileHandle = NULL;
				Int64 FileSize = uFile.FileSize;
				Int64 BufferPosition = uFile.BufferPosition;
				
				FileHandle = uFile.FileHandle;
				fixed (Int64 * tmpProgress = &uProgressValue)
				{
					result = Opus_LoadFile(FileHandle, &BufferPosition, &FileSize, tmpProgress);
					NtClose(FileHandle);
					uFile.FileHandle = NULL;
				}
				if (result != STATUS_SUCCESS)
				{
					break;
				}
				i++;
			}
			while(i != uFilesToOptimizeItems);
			if (result != STATUS_SUCCESS)
			{
				SetLastError(result);
				if (result == STATUS_FILE_INVALID)
				{
					SetLastError(result, "Disc media no longer available.");
				}
				if (result == STATUS_ACCESS_VIOLATION)
				{
					SetLastError(result, "Access denied.");
				}
			}
			uJobstatus = result;
		}

		/// <summary>
		/// Starts AsyncSaveApplicationFiles for the entries registered by IntiFilesToOptimize.
		/// </summary>
		static public void SaveApplicationFiles()
		{
			Thread Thread = new Thread(AsyncSaveApplicationFiles);
			Thread.Priority = ThreadPriority.Lowest;
			uJobstatus = STATUS_ALERTED;
			Thread.Start();
			SetLastError(STATUS_SUCCESS);
			
			uMonitor = MONITOR_SAVE_APPLICATION_FILE;
		}

		/// <summary>
		/// Changes only the creation time, because the other FILE_BASIC_INFORMATION fields are 0,
		/// which leaves their current values. This gives a rewritten file the creation time
		/// recorded by QueryFile.
		/// </summary>
		unsafe static private UInt32 SetCreationTime(IntPtr FileHandle, Int64 CreationTime)
		{
			IO_STATUS_BLOCK             IoStatusBlock;
			UInt32                      L;
			UInt32                      FileInformationClass;
			
			L = (UInt32)sizeof(FILE_BASIC_INFORMATION);
			FILE_BASIC_INFORMATION      fileInformation;
			fileInformation.CreationTime = CreationTime;
			fileInformation.LastAccessTime = 0;
			fileInformation.LastWriteTime = 0;
			fileInformation.ChangeTime = 0;
			fileInformation.FileAttributes = 0;
			FileInformationClass = 4; // FileBasicInformation
			UInt32 result = NtSetInformationFile(FileHandle, out IoStatusBlock, (IntPtr)(&fileInformation), L, FileInformationClass);
			return result;
		}
		
		/// <summary>
		/// For each entry, writes the buffer range to FileNameNew in RootDirectory, restores the
		/// original creation time, closes the file and swaps it in with ReplaceFile. It stops at
		/// the first failure. Progress counts bytes across all entries.
		/// </summary>
		unsafe static private void AsyncSaveApplicationFiles()
		{
			uJobstatus = STATUS_PENDING;
			uProgressValue = 1;

			PFILE uFile = new PFILE();
			UInt32                      result = STATUS_SUCCESS;
			String FileDosPath;

			Int64 totalBytesToProcess = 0;
			for (int i=0; i != uFilesToOptimizeItems; i++) // Eerst bepalen totaal te verwerken bytes
			{ // De voortgang wordt berekend in de hoeveelheid verwerkt in bytes.
				uFile = uFilesToOptimize[i];
				totalBytesToProcess += uFile.FileSize;
			}
			uProgressValue = 0;
			uTotalBytesToProcess = totalBytesToProcess;

			IntPtr tmpFileHandle = NULL;
			Int64 pos, size;
			for (int i=0; i != uFilesToOptimizeItems; i++) // Nu de nieuwe files te verwerken
			{
				uFile = uFilesToOptimize[i];
				
				// The new file sits next to the original, with .new before the extension.
				FileDosPath = uFile.RootDirectory + "\\" + uFile.FileNameNew;
				tmpFileHandle = NULL;
				// CreateFile supersedes any leftover .new file and preallocates FileSize bytes.
				result = CreateFile(out tmpFileHandle, FileDosPath, uFile.FileSize);
				if (result != STATUS_SUCCESS)
				{
					SetLastError(result, "Error during saving file: "+uFile.FileNameNew);
					break;
				}
				
				fixed(Int64 * tmpProgress = &uProgressValue)
				{
					pos = uFile.BufferPosition;
					size = uFile.FileSize;
					result = Opus_SaveFile(tmpFileHandle, &pos, &size, tmpProgress);
				}
				if (result != STATUS_SUCCESS)
				{
					SetLastError(result, "Error during saving file: "+uFile.FileNameNew);
					NtClose(tmpFileHandle);
					break;
				}
				
				result = SetCreationTime(tmpFileHandle, uFile.CreationTime);
				if (result != STATUS_SUCCESS)
				{
					SetLastError(result, "Error during setting creation time: "+uFile.FileNameNew);
					NtClose(tmpFileHandle);
					break;
				}

				NtClose(tmpFileHandle);
				
				result = ReplaceFile(uFile);
				if (result != STATUS_SUCCESS)
				{
					SetLastError(result, "Error during deleting file: "+uFile.FileNameOld);
					break;
				}
			}
			// The file-specific message set inside the loop is replaced here by the generic text
			// or by one of the mapped texts.
			if (result != STATUS_SUCCESS)
			{
				SetLastError(result);
				if (result == STATUS_DISK_FULL)
				{
					SetLastError(result, "Insufficient disc space.");
				}
				if (result == STATUS_FILE_INVALID)
				{
					SetLastError(result, "Disc media no longer available.");
				}
				if (result == STATUS_ACCESS_VIOLATION)
				{
					SetLastError(result, "Access denied.");
				}
			}
			uJobstatus = result;
		}
		
		/// <summary>
		/// Opens the named file for EA reading, reads its EAs into a 0x1000-byte buffer, and
		/// locates the first entry's name and value the same way QueryLastOptimization does.
		/// Optimizations is set to 0 on entry, and the status of the open or query is returned.
		/// </summary>
		unsafe static private UInt32 QueryEAOptimizations(String NtFileName, out UInt32 Optimizations)
		{
			Optimizations = 0;
			
			OBJECT_ATTRIBUTES                          ObjectAttributes;
			UNICODE_STRING                             UnicodeString;
			IO_STATUS_BLOCK                            IoStatusBlock;
			UInt32                                     DesiredAccess;
			UInt32                                     ShareAccess;
			UInt32                                     CreateOptions;
			
			RtlInitUnicodeString(out UnicodeString, NtFileName);
			InitializeObjectAttributes(out ObjectAttributes, ref UnicodeString, 0, NULL, NULL);
			
			DesiredAccess = FILE_READ_EA | FILE_READ_ATTRIBUTES | SYNCHRONIZE;
			ShareAccess = FILE_SHARE_READ | FILE_SHARE_WRITE | FILE_SHARE_DELETE;
			CreateOptions = FILE_SYNCHRONOUS_IO_NONALERT | 
				FILE_NON_DIRECTORY_FILE;

			IntPtr FileHandle = NULL;
			UInt32 result = NtOpenFile(out FileHandle, DesiredAccess, ref ObjectAttributes, out IoStatusBlock, ShareAccess, CreateOptions);
			if (result == 0)
			{
				byte[] Buffer;
				UInt32 Length=FILE_DELETE_ON_CLOSE;
				Buffer = new byte[Length];
				result = NtQueryEaFile(FileHandle, out IoStatusBlock, Buffer, Length, false, NULL, 0, NULL, false);
				if (result == 0)
				{
					Length = (UInt32)IoStatusBlock.information;
					String EaName;
					fixed (byte * pBuffer = Buffer)
					{
						sbyte * pData = (sbyte*)(pBuffer+8);
						EaName = new String(pData);
					}
					int index = (8 + Buffer[5] + 1);
					UInt32 file_optimizations =  BitConverter.ToUInt32(Buffer,index);
				}
			}
			if (FileHandle != NULL)
			{
				NtClose(FileHandle);
			}
			return result;
		}

		
		/// <summary>
		/// Opens the file and sets its attributes to FILE_ATTRIBUTE_NORMAL with all times 0, so
		/// only the attributes change; this also clears the archive bit.
		/// </summary>
		unsafe static private UInt32 SetAttributeNormal(String NtFileName)
		{
			OBJECT_ATTRIBUTES                          ObjectAttributes;
			UNICODE_STRING                             UnicodeString;
			IO_STATUS_BLOCK                            IoStatusBlock;

			
			RtlInitUnicodeString(out UnicodeString, NtFileName);
			InitializeObjectAttributes(out ObjectAttributes, ref UnicodeString, 0, NULL, NULL);

			UInt32 DesiredAccess = FILE_WRITE_ATTRIBUTES | FILE_READ_ATTRIBUTES | SYNCHRONIZE;
			UInt32 ShareAccess = FILE_SHARE_READ | FILE_SHARE_WRITE | FILE_SHARE_DELETE;
			UInt32 CreateOptions = FILE_SYNCHRONOUS_IO_NONALERT | 
				FILE_NON_DIRECTORY_FILE;

			IntPtr FileHandle = NULL;
			UInt32 result = NtOpenFile(out FileHandle, DesiredAccess, ref ObjectAttributes, out IoStatusBlock, ShareAccess, CreateOptions);
			if (result == 0)
			{
				FILE_BASIC_INFORMATION InfoBuffer;
				InfoBuffer.CreationTime = 0;
				InfoBuffer.LastAccessTime = 0;
				InfoBuffer.LastWriteTime = 0;
				InfoBuffer.ChangeTime = 0;            
				InfoBuffer.FileAttributes = FILE_ATTRIBUTE_NORMAL;

				UInt32 BufferSize = (UInt32)sizeof(FILE_BASIC_INFORMATION);
				UInt32 FileInformationClass = 4; // FileBasicInformation
				
				result = NtSetInformationFile(FileHandle, out IoStatusBlock, (IntPtr)(&InfoBuffer), 
				                                        BufferSize, FileInformationClass);
			}
			if (FileHandle != NULL)
			{
				NtClose(FileHandle);
			}
			return result;
		}
		
		/// <summary>
		/// Builds one FILE_FULL_EA_INFORMATION entry holding a 4-byte little-endian value.
		/// NextEntryOffset and Flags are 0, the name length is at 5 and the value length 4 at 6,
		/// followed by one byte per name character, a NUL and the value. Example: "OPTIMIZATIONS"
		/// with 3 gives 8 + 13 + 1 + 4 = 26 bytes, ending 03 00 00 00 at offsets 22 to 25. Names
		/// must be 1 to 255 characters, and each character keeps only its low byte.
		/// </summary>
		static private UInt32 InitializeExtendedAttribute(out byte[] ExtendedAttribute, String AttributeName, UInt32 Value, out UInt32 Length)
		{
			ExtendedAttribute = null;
			Length = 0;

			if (AttributeName.Length == 0)
			{
				return 0xC00000F0; // STATUS_INVALID_PARAMETER_2
			}
			if (AttributeName.Length > 0xFF)
			{
				return 0xC0000106; // STATUS_NAME_TOO_LONG
			}
			Length = (UInt32)(8+AttributeName.Length+1+4);
			ExtendedAttribute = new byte[Length];
			ExtendedAttribute[0] = 0;
			ExtendedAttribute[1] = 0;
			ExtendedAttribute[2] = 0;
			ExtendedAttribute[3] = 0;
			ExtendedAttribute[4] = 0;
			ExtendedAttribute[5] = (byte)AttributeName.Length;
			ExtendedAttribute[6] = 4;
			ExtendedAttribute[7] = 0;
			int i = 0;
			for (; i != AttributeName.Length; i++)
			{
				char letter = AttributeName[i];
				ExtendedAttribute[i+8] = (byte)letter;
			}
			ExtendedAttribute[i+8] = 0;
			// After the loop i equals the name length, so i + 9 is the first value byte, past the
			// 8-byte header and the NUL.
			i+=9;
			ExtendedAttribute[i] = (byte)(Value & 0xFF); Value >>= 0x8; i++;
			ExtendedAttribute[i] = (byte)(Value & 0xFF); Value >>= 0x8; i++;
			ExtendedAttribute[i] = (byte)(Value & 0xFF); Value >>= 0x8; i++;
			ExtendedAttribute[i] = (byte)(Value & 0xFF);
			return 0;
		}

		
		/// <summary>
		/// Runs on the file after ReplaceFile has put the new content under the original name. When
		/// the volume accepts EAs, it increments uOptimizations, which starts from the value
		/// QueryLastOptimization stored, and writes it as the OPTIMIZATIONS EA. It then sets the
		/// attributes to NORMAL, clearing the archive bit that QueryLastOptimization tests.
		/// Example: a stored count of 3 is written as 4.
		/// </summary>
		unsafe static private UInt32 UpdateOptimizationCounter(PFILE fileX)
		{
			OBJECT_ATTRIBUTES                          ObjectAttributes;
			UNICODE_STRING                             UnicodeString;
			IO_STATUS_BLOCK                            IoStatusBlock;
			
			String FileDosPath = fileX.RootDirectory + "\\" + fileX.FileName;
			RtlInitUnicodeString(out UnicodeString, FileDosPath);
			InitializeObjectAttributes(out ObjectAttributes, ref UnicodeString, 0, NULL, NULL);
			
			UInt32 DesiredAccess = FILE_READ_EA | FILE_WRITE_ATTRIBUTES | FILE_READ_ATTRIBUTES | FILE_WRITE_EA | SYNCHRONIZE;
			UInt32 ShareAccess = FILE_SHARE_READ | FILE_SHARE_WRITE | FILE_SHARE_DELETE;
			UInt32 CreateOptions = FILE_SYNCHRONOUS_IO_NONALERT | FILE_NON_DIRECTORY_FILE;
			
			IntPtr FileHandle = NULL;
			UInt32 result = NtOpenFile(out FileHandle, DesiredAccess, ref ObjectAttributes, out IoStatusBlock, ShareAccess, CreateOptions);
			if (result == 0)
			{
				byte[]          ExtendedAttribute;
				UInt32          EaLength;
				
				if (uVolumeAcceptsEA == true)
				{
					uOptimizations++;
					result = InitializeExtendedAttribute(out ExtendedAttribute, EA_OPTIMIZATIONS, uOptimizations, out EaLength);
					if (result == 0)
					{
						result = NtSetEaFile(FileHandle, out IoStatusBlock, ExtendedAttribute, EaLength);
					}
				}
				
				if (result == 0)
				{
					FILE_BASIC_INFORMATION InfoBuffer;
					InfoBuffer.CreationTime = 0;
					InfoBuffer.LastAccessTime = 0;
					InfoBuffer.LastWriteTime = 0;
					InfoBuffer.ChangeTime = 0;            
					InfoBuffer.FileAttributes = FILE_ATTRIBUTE_NORMAL;

					UInt32 BufferSize = (UInt32)sizeof(FILE_BASIC_INFORMATION);
					UInt32 FileInformationClass = 4; // FileBasicInformation
					
					result = NtSetInformationFile(FileHandle, out IoStatusBlock, (IntPtr)(&InfoBuffer), 
					                                        BufferSize, FileInformationClass);
				}
			}
			if (FileHandle != NULL)
			{
				NtClose(FileHandle);
			}
			return result;
		}
		
		/// <summary>
		/// Swaps the new file in: the original is renamed to FileNameOld, the .new file takes the
		/// original name, audiogui.exe gets its counter updated, and the .old copy is deleted
		/// except for the optimize and opus entries, whose .old files DeleteExistingOldFile
		/// removes. Each step runs only if the rename before it worked. MoveFile receives a full
		/// source path and a bare target name.
		/// </summary>
		static private UInt32 ReplaceFile(PFILE fileX)
		{
			String FileDosPath = fileX.RootDirectory + "\\" + fileX.FileName;

			// Because the original is renamed away first, a failure here leaves the original and
			// the .new file both in place; a failure in the second rename leaves the original
			// under its .old name.
			UInt32 result = NT.Api.WinNT.MoveFile(FileDosPath, fileX.FileNameOld);
			if (result == STATUS_SUCCESS)
			{
				FileDosPath = fileX.RootDirectory + "\\" + fileX.FileNameNew;
				result = NT.Api.WinNT.MoveFile(FileDosPath, fileX.FileName);
				if (result == STATUS_SUCCESS)
				{
					if (fileX.SpecialExe == EXE_AUDIOGUI)
					{
						result = UpdateOptimizationCounter(fileX);
					}
					if ((fileX.SpecialExe != EXE_OPTIMIZE) && (fileX.SpecialExe != DLL_OPUS) && (fileX.SpecialExe != EXE_OPUS))
					{
						FileDosPath = fileX.RootDirectory + "\\" + fileX.FileNameOld;
						result = NT.Api.WinNT.DeleteFile(FileDosPath);
					}
				}
			}
			return result;
		}
		
		
		/// <summary>
		/// Starts AsyncSaveUserFiles for the entries registered with the public AddFileToOptimize.
		/// </summary>
		static public void SaveUserFiles()
		{
			Thread Thread = new Thread(AsyncSaveUserFiles);
			Thread.Priority = ThreadPriority.Lowest;
			uJobstatus = STATUS_ALERTED;
			Thread.Start();
			SetLastError(STATUS_SUCCESS);
			uMonitor = MONITOR_SAVE_USER_FILE;
		}
		
		/// <summary>
		/// Writes each entry's buffer range to RootDirectory plus FileNameNew and stops at the
		/// first failure. Progress is per file, because the total is reset to each file's size. At
		/// least one entry is required, and FileNameNew should be set beforehand through
		/// RenameOptimizedUserFiles or SetOptimizedFileName, since the path is built from it.
		/// </summary>
		unsafe static private void AsyncSaveUserFiles()
		{
			String FileDosPath = null;
			PFILE uFile = new PFILE();
			IntPtr tmpFileHandle;
			Int64 bufferPosition, fileSize;
			int i;
			UInt32 result = STATUS_SUCCESS;

			uJobstatus = STATUS_PENDING;
			uProgressValue = 1;
			i = 0;
			do
			{
				uFile = uFilesToOptimize[i];
				FileDosPath = uFile.RootDirectory +"\\"+uFile.FileNameNew;
				fileSize = uFile.FileSize;
				bufferPosition = uFile.BufferPosition;
				uProgressValue = 0;
				uTotalBytesToProcess = fileSize;
				result = CreateFile(out tmpFileHandle, FileDosPath, fileSize);
				if (result != 0)
				{
					break;
				}
				fixed (Int64 * tmpProgress = &uProgressValue)
				{
					result = Opus_SaveFile(tmpFileHandle, &bufferPosition, &fileSize, tmpProgress);
					if (result != STATUS_SUCCESS)
					{
						NtClose(tmpFileHandle);
						break;
					}					
				}
				result = NtClose(tmpFileHandle);
				uFile.FileHandle = NULL;
				i++;
			}while(i != uFilesToOptimizeItems);
			if (result != 0)
			{
				SetLastError(result);
				if (result == STATUS_DISK_FULL)
				{
					SetLastError(result, "Insufficient disc space.");
				}
				if (result == STATUS_FILE_INVALID)
				{
					SetLastError(result, "Disc media no longer available.");
				}
				if (result == STATUS_ACCESS_VIOLATION)
				{
					SetLastError(result, "Access denied.");
				}
			}
			uJobstatus = result;
		}
		
		/// <summary>
		/// Creates or replaces FileName with no sharing, write access, FileSize bytes preallocated
		/// and the archive attribute. FILE_NO_INTERMEDIATE_BUFFERING makes the file system require
		/// sector-aligned offsets and lengths for writes through this handle. FILE_WRITE_THROUGH
		/// makes each write reach the disk before it completes. The caller closes the returned
		/// handle.
		/// </summary>
		unsafe static private UInt32 CreateFile(out IntPtr FileHandle, String FileName, Int64 FileSize)
		{
			UNICODE_STRING                             UnicodeString;
			RtlInitUnicodeString(out UnicodeString, FileName);
			OBJECT_ATTRIBUTES                          ObjectAttributes;
			InitializeObjectAttributes(out ObjectAttributes, ref UnicodeString, 0, NULL, NULL);
			
			IO_STATUS_BLOCK                            IoStatusBlock;
			UInt32                                     DesiredAccess;
			UInt32                                     ShareAccess;
			UInt32                                     CreateDisposition;
			UInt32                                     CreateOptions;
			
			DesiredAccess = FILE_WRITE_DATA | FILE_WRITE_ATTRIBUTES | SYNCHRONIZE;
			ShareAccess = 0;
			CreateDisposition = FILE_SUPERSEDE;
			CreateOptions = FILE_SYNCHRONOUS_IO_NONALERT | FILE_NON_DIRECTORY_FILE | FILE_NO_INTERMEDIATE_BUFFERING | FILE_SEQUENTIAL_ONLY | FILE_WRITE_THROUGH;

			UInt32 result;
			IntPtr tmpFileHandle = NULL;
			result = NtCreateFile(&tmpFileHandle, DesiredAccess, &ObjectAttributes, &IoStatusBlock, &FileSize, 
			                         FILE_ATTRIBUTE_ARCHIVE, ShareAccess, CreateDisposition, CreateOptions, NULL, 0);
			FileHandle = tmpFileHandle;
			return result;
		}
		
		#endregion
	}
}
