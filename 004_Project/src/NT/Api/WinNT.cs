using System;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;

namespace NT.Api
{
	/**
	* Structure to represent the output of NtQuerySystemInformation call with 
	* SystemBasicInformation enum passed in.
	*/
	struct SYSTEM_BASIC_INFORMATION
	{
		internal uint Reserved;
		internal uint TimerResolution;
		internal uint PageSize;
		internal uint NumberOfPhysicalPages;
		internal uint LowestPhysicalPageNumber;
		internal uint HighestPhysicalPageNumber;
		internal uint AllocationGranularity;
		internal IntPtr MinimumUserModeAddress;
		internal IntPtr MaximumUserModeAddress;
		internal UIntPtr ActiveProcessorsAffinityMask;
		internal byte NumberOfProcessors;
	};

	/**
	* Structure to represent the output of NtQueryInformationProcess call with 
	* ProcessBasicInformation argument passed in.
	*/
	struct PROCESS_BASIC_INFORMATION 
	{
		internal uint ExitStatus;
		internal IntPtr PebBaseAddress;
		internal IntPtr AffinityMask;
		internal uint BasePriority;
		internal IntPtr UniqueProcessId;
		internal IntPtr InheritedFromUniqueProcessId;
	};

	/**
	* Structure to represent the output of NtQueryVolumeInformationFile call with 
	* FileFsVolumeInformation argument passed in.
	*/
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	struct FILE_FS_VOLUME_INFORMATION
	{
		internal Int64 VolumeCreationTime;
		internal UInt32 VolumeSerialNumber;
		internal UInt32 VolumeLabelLength;
		internal bool SupportsObjects;
		/// <summary>
		/// Only the first character of the variable-length label is declared. The real label
		/// follows in the same buffer, VolumeLabelLength bytes long.
		/// </summary>
		internal char VolumeLabel;
	};

	/**
	* Structure to represent the input of NtSetInformationFile call with 
	* FileRenameInformation argument passed in.
	*/
	struct FILE_RENAME_INFORMATION
	{
		internal bool ReplaceIfExists;
		internal IntPtr RootDirectory;
		internal uint FileNameLength;
		/// <summary>
		/// FileName is the start of a variable-length name. MoveFile writes it at a hand-computed
		/// offset instead of through this field.
		/// </summary>
		internal char FileName;
	};

	/**
	* Structure to represent the output of RtlGetVersion call.
	*  Visual C++ 4.0 and later:
	*      OSVERSIONINFOEX has allocated 128 characters for the CSDVersion field, 
	*      so the recommended maximum length will be 127 characters.
	*  Visual C++ 2.0 through 3.2:
	*      OSVERSIONINFO has allocated only 128 characters for its szCSDVersion field.
	*/
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	unsafe struct OSVERSIONINFOEXW
	{
		internal Int32 dwOSVersionInfoSize;
		internal UInt32 dwMajorVersion;
		internal UInt32 dwMinorVersion;
		internal UInt32 dwBuildNumber;
		internal UInt32 dwPlatformId;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
		internal string szCSDVersion;
		internal UInt16 wServicePackMajor;
		internal UInt16 wServicePackMinor;
		internal UInt16 wSuiteMask;
		internal Byte wProductType;
		internal Byte wReserved;
	};

	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	unsafe struct OSVERSIONINFOW
	{
		internal Int32 dwOSVersionInfoSize;
		internal UInt32 dwMajorVersion;
		internal UInt32 dwMinorVersion;
		internal UInt32 dwBuildNumber;
		internal UInt32 dwPlatformId;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
		internal string szCSDVersion;
	};

	[StructLayout(LayoutKind.Sequential)]
	struct UNICODE_STRING
	{
		internal UInt16 Length;
		internal UInt16 MaximumLength;
		internal IntPtr Buffer;
	}

	[StructLayout(LayoutKind.Sequential)]
	struct OBJECT_ATTRIBUTES
	{
		internal Int32 Length;
		internal IntPtr RootDirectory;
		internal IntPtr ObjectName;
		internal UInt32 Attributes;
		internal IntPtr SecurityDescriptor;
		internal IntPtr SecurityQualityOfService;
	}

	[StructLayout(LayoutKind.Sequential)]
	struct IO_STATUS_BLOCK
	{
		internal UInt32 status;
		internal IntPtr information;
	}

	struct PROCESS_IMAGE_FILENAME
	{
		/// <summary>
		/// These are the UNICODE_STRING header fields. Buffer points into the same allocation, and
		/// Length is in bytes.
		/// </summary>
		internal UInt16 Length;
		internal UInt16 MaximumLength;
		internal IntPtr Buffer;
		internal char FileName;
	}

	/**
	* This class provides interface to the Windows Native API functions.
	* The function names match the ones in Windows Native API, but begin with a capital letter,
	* This also applies to the structures names and their members, for comformance purposes.
	*/
	class WinNT
	{
		public const UInt32 OBJ_CASE_INSENSITIVE = 0x00000040;
		const UInt32 STATUS_SUCCESS = 0x00000000;

		const UInt32 STATUS_OBJECT_PATH_SYNTAX_BAD = 0xc000003b;
		const UInt32 STATUS_OBJECT_NAME_NOT_FOUND = 0xc0000034;
		const UInt32 STATUS_INFO_LENGTH_MISMATCH = 0xc0000004;
		const UInt32 STATUS_BUFFER_OVERFLOW = 0x80000005;

		const UInt32 FILE_SHARE_READ = 0x00000001;
		const UInt32 FILE_SHARE_WRITE = 0x00000002;
		const UInt32 FILE_SHARE_DELETE = 0x00000004;

		const UInt32 FILE_READ_DATA = 0x00000001;
		const UInt32 FILE_WRITE_DATA = 0x00000002;
		const UInt32 FILE_READ_ATTRIBUTES = 0x00000080;
		const UInt32 FILE_WRITE_ATTRIBUTES = 0x00000100;
		const UInt32 FILE_WRITE_EA = 0x00000010;
		const UInt32 DELETE = 0x00010000;
		const UInt32 SYNCHRONIZE = 0x00100000;

		const UInt32 FILE_DIRECTORY_FILE = 0x00000001;
		const UInt32 FILE_SEQUENTIAL_ONLY = 0x00000004;
		const UInt32 FILE_NO_INTERMEDIATE_BUFFERING = 0x00000008;
		const UInt32 FILE_SYNCHRONOUS_IO_ALERT = 0x00000010;
		const UInt32 FILE_SYNCHRONOUS_IO_NONALERT = 0x00000020;
		const UInt32 FILE_NON_DIRECTORY_FILE = 0x00000040;
		const UInt32 FILE_RANDOM_ACCESS = 0x00000800;
		const UInt32 FILE_OPEN_FOR_BACKUP_INTENT = 0x00004000;

		const UInt32 FILE_BEGIN = 0;
		const UInt32 FILE_CURRENT = 1;
		const UInt32 FILE_END = 2;

		const UInt32 SYMBOLIC_LINK_QUERY = 0x0001;

		readonly static IntPtr NULL = IntPtr.Zero;
		readonly static IntPtr CurrentProcess = (IntPtr)(-1);

		#region Basic Interface

		/**
		 *	Routine Description:
		 *		The RtlInitUnicodeString function initializes a counted string.
		 *	Arguments:
		 *		DestinationString (out) - Supplies the destination string which is to be initialized.
		 *		SourceString      (in)  - Supplies the NULL-terminated source string which is to be copied.
		 *	NtDll Import:
		 *	VOID RtlInitUnicodeString (OUT PUNICODE_STRING DestinationString,
		 *																		IN  PCWSTR SourceString OPTIONAL);
		 */
		[DllImport("ntdll.dll", SetLastError = false, CharSet = CharSet.Unicode)]
		public extern static void RtlInitUnicodeString(out UNICODE_STRING DestinationString, //[out]
			String SourceString);
		[DllImport("ntdll.dll", SetLastError = false)]
		public extern static void RtlInitUnicodeString(out UNICODE_STRING DestinationString, IntPtr SourceString);

		/**
		 *	Routine Description:
		 *		The NtQueryAttributesFile function obtains attribute information about a specified file.
		 *	Arguments:
		 *		ObjectAttributes (in)  - Supplies a pointer to an OBJECT_ATTRIBUTES structure 
		 *															 that specifies the object name
		 *		FileInformation  (out) - Receives a FILE_BASIC_INFORMATION structure that contains the time and attribute information for the file. 
		 *															 The file information is actually written to this buffer before NtQueryAttributesFile returns any value.
		 *	NtDll Import: 
		 *	NTSYSAPI NTSTATUS NTAPI NtQueryAttributesFile (IN POBJECT_ATTRIBUTES ObjectAttributes,
		 *																								 OUT PFILE_BASIC_INFORMATION FileInformation);
		 */
		[DllImport("ntdll.dll", SetLastError = false)]
		private extern static UInt32 NtQueryAttributesFile(ref OBJECT_ATTRIBUTES ObjectAttributes,
				[Out, MarshalAs(UnmanagedType.LPArray)]  byte[] FileInformation);

		/**
		 *	Routine Description:
		 *		The NtQueryFullAttributesFile function obtains all attribute information about a specified file.
		 *	Arguments:
		 *		ObjectAttributes (in)  - Supplies a pointer to an OBJECT_ATTRIBUTES structure that specifies the object name
		 *		FileInformation  (out) - Receives the attribute information filled in by the function
		 *	NtDll Import:
		 *	NTSYSAPI NTSTATUS NTAPI NtQueryFullAttributesFile (IN POBJECT_ATTRIBUTES ObjectAttributes,
		 *																								   OUT PFILE_NETWORK_OPEN_INFORMATION FileInformation);
		 */
		[DllImport("ntdll.dll", SetLastError = false)]
		private extern static UInt32 NtQueryFullAttributesFile(ref OBJECT_ATTRIBUTES ObjectAttributes,
			[Out, MarshalAs(UnmanagedType.LPArray)]  byte[] FileInformation);

		/**
		 *	Routine Description:
		 *		The NtQueryInformationFile function queries various kinds of information about a file object.
		 *	Arguments:
		 *		FileHandle      (in)  - Supplies an open handle to a file object for which to return various kinds of information.
		 *		IoStatusBlock   (out) - Receives the final completion status and information about the operation.
		 *		FileInformation (out) - Receives the information requested from the file object.
		 *		Length          (in)  - Supplies the length, in bytes, of the buffer pointed to by the FileInformation parameter.
		 *  	FileInformationClass (in) - Specifies a file information class, which describes the kind of information to be returned about the file object.
		 * NtDll Import:
		 *	NTSYSCALLAPI NTSTATUS NtQueryInformationFile (IN  HANDLE FileHandle,
		 * 																								OUT PIO_STATUS_BLOCK IoStatusBlock,
		 *																								OUT PVOID FileInformation,
		 *																								IN  ULONG Length,
		 *																								IN  FILE_INFORMATION_CLASS FileInformationClass);
		 */
		[DllImport("ntdll.dll", SetLastError = false)]
		private extern static UInt32 NtQueryInformationFile(IntPtr FileHandle,
			[Out]  out IO_STATUS_BLOCK IoStatusBlock,
			[Out, MarshalAs(UnmanagedType.LPArray)]  byte[] FileInformation,
			UInt32 Length,
			UInt32 FileInformationClass);

		/**
		 *	Routine Description:
		 *		The NtQueryInformationProcess function retrieves information about the specified process.
		 *	Arguments:
		 *		ProcessHandle           (in)  - Specifies the process to retrieve information about.
		 *		ProcessInformationClass (in)  - Specifies the type of process information to be retrieved.
		 *		ProcessInformation      (out) - Pointer to a buffer where the function is to return the process information.
		 *		ProcessInformationLength(in)  - Specifies the size, in bytes, of the buffer pointed to by the ProcessInformation parameter.
		 *		ReturnLength            (out) - Receives the size, in bytes, of the requested process information that the function actually placed in the buffer. 
		 *	NtDll Import:
		 *	NTSTATUS NTAPI NtQueryInformationProcess (IN  HANDLE ProcessHandle,
		 *																						  IN  ULONG ProcessInformationClass,
		 *																						  OUT PVOID ProcessInformation,
		 *																						  IN  ULONG ProcessInformationLength,
		 *																						  OUT PULONG ReturnLength OPTIONAL);
		 */
		[DllImport("ntdll.dll")]
		extern static UInt32 NtQueryInformationProcess(
			IntPtr ProcessHandle,
			UInt32 ProcessInformationClass,
			ref PROCESS_BASIC_INFORMATION ProcessInformation,
			UInt32 ProcessInformationLength,
			ref UInt32 ReturnLength
			);

		/**
		 *	Routine Description:
		 *		The NtQueryInformationProcess function retrieves information about the specified process.
		 *	Arguments:
		 *		ProcessHandle           (in)  - Specifies the process to retrieve information about.
		 *		ProcessInformationClass (in)  - Specifies the type of process information to be retrieved.
		 *		ProcessInformation      (out) - Pointer to a buffer where the function is to return the process information.
		 *		ProcessInformationLength(in)  - Specifies the size, in bytes, of the buffer pointed to by the ProcessInformation parameter.
		 *		ReturnLength            (out) - Receives the size, in bytes, of the requested process information that the function actually placed in the buffer. 
		 *	NtDll Import:
		 *	NTSTATUS NTAPI NtQueryInformationProcess (IN  HANDLE ProcessHandle,
		 *																						  IN  ULONG ProcessInformationClass,
		 *																						  OUT PVOID ProcessInformation,
		 *																						  IN  ULONG ProcessInformationLength,
		 *																						  OUT PULONG ReturnLength OPTIONAL);
		 */
		[DllImport("ntdll.dll")]
		extern static UInt32 NtQueryInformationProcess(
			IntPtr ProcessHandle,
			UInt32 ProcessInformationClass,
			IntPtr ProcessInformation,
			UInt32 ProcessInformationLength,
			ref UInt32 ReturnLength
			);

		/**
		 *	Routine Description:
		 *		The NtQueryInformationProcess function retrieves information about the specified process.
		 *	Arguments:
		 *		ProcessHandle           (in)  - Specifies the process to retrieve information about.
		 *		ProcessInformationClass (in)  - Specifies the type of process information to be retrieved.
		 *		ProcessInformation      (out) - Pointer to a buffer where the function is to return the process information.
		 *		ProcessInformationLength(in)  - Specifies the size, in bytes, of the buffer pointed to by the ProcessInformation parameter.
		 *		ReturnLength            (out) - Receives the size, in bytes, of the requested process information that the function actually placed in the buffer. 
		 *	NtDll Import:
		 *	NTSTATUS NTAPI NtQueryInformationProcess (IN  HANDLE ProcessHandle,
		 *																						  IN  ULONG ProcessInformationClass,
		 *																						  OUT PVOID ProcessInformation,
		 *																						  IN  ULONG ProcessInformationLength,
		 *																						  OUT PULONG ReturnLength OPTIONAL);
		 */
		[DllImport("ntdll.dll")]
		extern static UInt32 NtQueryInformationProcess(
			IntPtr ProcessHandle,
			UInt32 ProcessInformationClass,
			[Out] byte[] ProcessInformation,
			UInt32 ProcessInformationLength,
			IntPtr ReturnLength
			);

		/**
		 *	Routine Description:
		 *		The NtQueryInformationProcess function retrieves information about the specified process.
		 *	Arguments:
		 *		ProcessHandle           (in)  - Specifies the process to retrieve information about.
		 *		ProcessInformationClass (in)  - Specifies the type of process information to be retrieved.
		 *		ProcessInformation      (out) - Pointer to a buffer where the function is to return the process information.
		 *		ProcessInformationLength(in)  - Specifies the size, in bytes, of the buffer pointed to by the ProcessInformation parameter.
		 *		ReturnLength            (out) - Receives the size, in bytes, of the requested process information that the function actually placed in the buffer. 
		 *	NtDll Import:
		 *	NTSTATUS NTAPI NtQueryInformationProcess (IN  HANDLE ProcessHandle,
		 *																						  IN  ULONG ProcessInformationClass,
		 *																						  OUT PVOID ProcessInformation,
		 *																						  IN  ULONG ProcessInformationLength,
		 *																						  OUT PULONG ReturnLength OPTIONAL);
		 */
		[DllImport("ntdll.dll")]
		extern static UInt32 NtQueryInformationProcess(
			IntPtr ProcessHandle,
			UInt32 ProcessInformationClass,
			[Out] byte[] ProcessInformation,
			UInt32 ProcessInformationLength,
			ref UInt32 ReturnLength
			);

		/**
		 *	Routine Description:
		 *		The NtQueryVolumeInformationFile function queries various kinds of information about the volume object that underlies a file object.
		 *	Arguments:
		 *		FileHandle         (in)  - Supplies an open handle to a file object that represents the volume for which to return information.
		 *		IoStatusBlock      (out) - Receives the final completion status and information about the operation.
		 *		FsInformation      (out) - Receives the information returned about the underlying volume object.
		 *		Length             (in)  - Supplies the length, in bytes of the buffer pointed to by FsInformation.
		 *		FsInformationClass (in)  - Specifies a file system information class,
		 *	The remaining parameters are described in the Microsoft Windows DDK.
		 *	NtDll Import:
		 *	NTSYSCALLAPI NTSTATUS NtQueryVolumeInformationFile (IN  HANDLE FileHandle,
		 *		OUT PIO_STATUS_BLOCK IoStatusBlock,
		 *		OUT PVOID FsInformation,
		 *		IN  ULONG Length,
		 *		IN  FS_INFORMATION_CLASS FsInformationClass);
		 */
		[DllImport("ntdll.dll", SetLastError = false)]
		private extern static UInt32 NtQueryVolumeInformationFile(IntPtr FileHandle,
			[Out]  out IO_STATUS_BLOCK IoStatusBlock,
			[Out, MarshalAs(UnmanagedType.LPArray)]  byte[] FsInformation,
			UInt32 Length,
			UInt32 FsInformationClass);

		/**
		 *	Routine Description:
		 *		Opens or creates a prior opened file.
		 *	Arguments:
		 *		FileHandle      (out) - Receives the file handle.
		 *		DesiredAccess   (in)  - DesiredAccess flags
		 *		ObjectAttributes(in)  - ObjectAttributes to specify various attributes for the created object
		 *		IoStatusBlock   (out) - Status block - see NT DDK for more details
		 *		ShareMode       (in)  - Share modes, Flags is for debugging only
		 *		OpenOptions     (in)  - CreateFile and other options
		 *	NtDll Import:
		 *		NTSYSCALLAPI NTSTATUS NtOpenFile (OUT PHANDLE FileHandle,
		 * 																	 IN ACCESS_MASK DesiredAccess,
		 *																		 IN POBJECT_ATTRIBUTES ObjectAttributes,
		 *																		 OUT PIO_STATUS_BLOCK IoStatusBlock,
		 *																		 IN ULONG ShareAccess,
		 *																		 IN ULONG OpenOptions);
		 */
		[DllImport("ntdll.dll", SetLastError = false)]
		private extern static UInt32 NtOpenFile(out IntPtr FileHandle,
			UInt32 DesiredAccess,
			ref OBJECT_ATTRIBUTES ObjectAttributes,
			[Out]  out IO_STATUS_BLOCK IoStatusBlock,
			uint ShareAccess,
			uint OpenOptions);

		/**
		 *	Routine Description:
		 *		The NtSetInformationFile function changes various kinds of information about a file object.
		 *	Arguments:
		 *		FileHandle        (in)  - Supplies an open handle to a file object for which to change information.
		 *		IoStatusBlock     (out) - Receives the final completion status and information about the operation.
		 *		FileInformation   (in)  - Supplies a buffer that is to be used to supply the specified type of information about the file object.
		 *		FileInformationClass (in) - Specifies a file information class,
		 *	Remaining parameters are described in the Microsoft Windows DDK.
		 *	NtDll Import:
		 *		NTSYSCALLAPI NTSTATUS NtSetInformationFile(IN  HANDLE FileHandle,
		 *			OUT PIO_STATUS_BLOCK IoStatusBlock,
		 *			IN  PVOID FileInformation,
		 *			IN  ULONG Length,
		 *			IN  FILE_INFORMATION_CLASS FileInformationClass);
		 */
		[DllImport("ntdll.dll", SetLastError = false)]
		private extern static UInt32 NtSetInformationFile(IntPtr FileHandle,
			[Out]  out IO_STATUS_BLOCK IoStatusBlock,
			ref Int64 FileInformation,
			UInt32 Length,
			UInt32 FileInformationClass);

		/**
		 *	Routine Description:
		 *		The NtSetInformationFile function changes various kinds of information about a file object.
		 *	Arguments:
		 *		FileHandle                (in)  - Supplies an open handle to a file object for which to change information.
		 *		IoStatusBlock             (out) - Receives the final completion status and information about the operation.
		 *		FileInformation           (in)  - Supplies a buffer that is to be used to supply the specified type of information about the file object.
		 *		FileInformationClass      (in)  - Specifies a file information class, which describes the kind of information to be returned.
		 *	Remaining parameters are described in the Microsoft Windows DDK.
		 *	NtDll Import:
		 *		NTSYSCALLAPI NTSTATUS NtSetInformationFile (IN  HANDLE FileHandle,
		 *			OUT PIO_STATUS_BLOCK IoStatusBlock,
		 *			IN  PVOID FileInformation,
		 *			IN  ULONG Length,
		 *			IN  FILE_INFORMATION_CLASS FileInformationClass);
		 */
		[DllImport("ntdll.dll", SetLastError = false)]
		private extern static UInt32 NtSetInformationFile(IntPtr FileHandle,
			[Out]  out IO_STATUS_BLOCK IoStatusBlock,
			[Out, MarshalAs(UnmanagedType.LPArray)]  byte[] FileInformation,
			UInt32 Length,
			UInt32 FileInformationClass);

		/**
		 *	Routine Description:
		 *		Retrieves information about the computer system.
		 *	Arguments:
		 *	SystemInformationClass (in) - Specifies the kind of system information to be retrieved. 
		 *	SystemInformation      (out)- Pointer to an SYSTEM_BASIC_INFORMATION buffer that receives the requested system information.	
		 *	SystemInformationLength(in) - Specifies the length, in bytes, of the buffer pointed to by the SystemInformation parameter.	
		 *	ReturnLength           (out)- Pointer to a variable that receives the size of SYSTEM_BASIC_INFORMATION buffer.
		 *	NtDll Import:
		 * NTSYSAPI NTSTATUS WINAPI NtQuerySystemInformation(IN UINT SystemInformationClass,                                                
		 *																									 INOUT PVOID SystemInformation,                                                
		 *																									 IN ULONG SystemInformationLength,       
		 *																									 OUT PULONG ReturnLength OPTIONAL);
		 */
		[DllImport("ntdll.dll", SetLastError = false)]
		private extern static UInt32 NtQuerySystemInformation(UInt32 SystemInformationClass,
			ref SYSTEM_BASIC_INFORMATION SystemInformation,
			UInt32 SystemInformationLength,
			ref UInt32 ReturnLength);

		/**
		 *	Routine Description:
		 *		The NtOpenSymbolicLinkObject function opens an existing symbolic link object.
		 *	Arguments:
		 *		SymbolicLinkHandle (out) - Returns the symbolic link object's handle
		 *	Others - see DDK
		 *	NtDll Import:
		 *	NTSYSAPI NTSTATUS NTAPI NtOpenSymbolicLinkObject (OUT PHANDLE SymbolicLinkHandle,
		 *																										IN ACCESS_MASK DesiredAccess,
		 *																										IN POBJECT_ATTRIBUTES ObjectAttributes);
		 */
		[DllImport("ntdll.dll", SetLastError = false)]
		private extern static UInt32 NtOpenSymbolicLinkObject(out IntPtr SymbolicLinkHandle,
						UInt32 DesiredAccess,
						ref OBJECT_ATTRIBUTES ObjectAttributes);

		/**
		 *	Routine Description:
		 *		The NtQuerySymbolicLinkObject function retrieves the path for the symbolic link object.
		 *	Arguments:
		 *		NameString   (out)  - Receives the name of the symbolic link object in a UNICODE_STRING structure.
		 *	Others - see DDK
		 *	NtDll Import:
		 *	NTSYSAPI NTSTATUS NTAPI NtQuerySymbolicLinkObject (IN HANDLE SymbolicLinkHandle,
		 *																										 IN OUT PUNICODE_STRING NameString,
		 *																										 OUT PULONG ResultLength OPTIONAL);
		 */
		[DllImport("ntdll.dll", SetLastError = false)]
		private extern static UInt32 NtQuerySymbolicLinkObject(IntPtr SymbolicLinkHandle,
						ref UNICODE_STRING NameString, IntPtr ResultLength);

		/**
		 * Routine Description:
		 *		Deletes a filesystem-resident file.
		 *	Arguments:
		 *		ObjectAttributes (in) - Supplies a pointer to an OBJECT_ATTRIBUTES structure that specifies the object name.
		 *	NtDll Import:
		 *	NTSYSAPI NTSTATUS NTAPI NtDeleteFile (IN POBJECT_ATTRIBUTES ObjectAttributes);
		 */
		[DllImport("ntdll.dll", SetLastError = false)]
		private extern static UInt32 NtDeleteFile(ref OBJECT_ATTRIBUTES ObjectAttributes);

		/**
		 * Routine Description:
		 *		The NtClose function closes an open handle to an object.
		 *	Arguments:
		 *		Handle (in) - Supplies an open handle to an object. This can be any open handle created by executive named object service or by any open handle to a file, file system directory,
		 *		symbolic link, or other open handle to an object managed by an executive system service routine.
		 *	NtDll Import:
		 *	NTSYSCALLAPI NTSTATUS NtClose (IN HANDLE Handle);
		 */
		[DllImport("ntdll.dll", SetLastError = false)]
		extern static UInt32 NtClose(IntPtr Handle);

		[DllImport("ntdll.dll")]
		extern static void RtlMoveMemory(IntPtr Destination, IntPtr Source, Int32 Length);

		[DllImport("ntdll.dll")]
		static extern UInt32 RtlGetLastWin32Error();

		[DllImport("ntdll.dll", EntryPoint = "RtlGetVersion")]
		static extern unsafe UInt32 RtlGetVersionExW(ref OSVERSIONINFOEXW lpVersionInformation);

		[DllImport("ntdll.dll", EntryPoint = "RtlGetVersion")]
		static extern unsafe UInt32 RtlGetVersionW(ref OSVERSIONINFOW lpVersionInformation);

		[DllImport("ntdll.dll")]
		static extern IntPtr RtlAllocateHeap(
		  IntPtr hHeap,
		  UInt32 dwFlags,
		  UInt32 dwBytes
		);

		[DllImport("ntdll.dll")]
		static extern UInt32 RtlFreeHeap(
		  IntPtr hHeap,
		  UInt32 dwFlags,
		  IntPtr lpMem
		);

		[DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
		extern static int GetVolumePathNamesForVolumeName(string lpszVolumeName,
			 byte[] lpszVolumeNamePaths, UInt32 cchBuferLength, ref UInt32 lpcchReturnLength);

		[DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
		extern static UInt32 QueryDosDevice(string lpDeviceName,
			byte[] lpTargetPath, UInt32 ucchMax);

		[DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
		extern static UInt32 GetFinalPathNameByHandle(IntPtr hFile,
			[Out] byte[] lpszFilePath, UInt32 cchFilePath, UInt32 dwFlags);

		[DllImport("kernel32.dll")]
		static extern IntPtr GetProcessHeap();

		#endregion

		/**
		 * Routine Description:
		 *		The NtGetCurrentProcess function returns a pseudohandle for the current process.
		 *	NtDll Import:
		 *	NTBASEAPI HANDLE NTAPI NtGetCurrentProcess (VOID);
		 */
		public static IntPtr NtGetCurrentProcess()
		{
			// -1 is the current-process pseudo-handle. It needs no close.
			return (IntPtr)(-1);
		}

		/**
		 * Routine Description:
		 *		The RtlGetProcessHeap function returns a handle for the calling process' heap.
		 *	NtDll Import:
		 *		HANDLE NTAPI RtlGetProcessHeap (VOID);
		 */
		public static IntPtr RtlGetProcessHeap()
		{
			return GetProcessHeap();
		}

		/**
		 *	Routine Description:
		 *		The InitializeObjectAttributes macro initializes the opaque OBJECT_ATTRIBUTES structure, 
		 *	which specifies the properties of an object handle to routines that open handles.
		 *	Arguments:
		 *		InitializedAttributes (out) - Pointer to the structure to be initialized.	
		 *		ObjectName             (in)	 - Supplies a Unicode string that is the object name.
		 *		Attributes             (in)	 - Supplies the attributes for the object. This parameter can be one or more of the OBJ_XXX flags. 
		 *		RootDirectory          (in)	 - Supplies an optional handle to the root object directory for the path name specified by the object name string.
		 *		SecurityDescriptor     (in)  - Supplies an optional security descriptor to be applied to the object when it is created.	
		 */
		public static unsafe void InitializeObjectAttributes(
			out OBJECT_ATTRIBUTES InitializedAttributes,
			ref UNICODE_STRING ObjectName,
			UInt32 Attributes,
			IntPtr RootDirectory,
			IntPtr SecurityDescriptor)
		{
			// The address stored in ObjectName is valid only while ObjectName stays where it is.
			// Callers pass a local variable on their own stack, so the OBJECT_ATTRIBUTES must be
			// used within that same method.
			fixed (UNICODE_STRING* tmpObjectName = &ObjectName)
			{
				InitializedAttributes.Length = sizeof(OBJECT_ATTRIBUTES);
				InitializedAttributes.RootDirectory = RootDirectory;
				InitializedAttributes.ObjectName = (IntPtr)(tmpObjectName);
				InitializedAttributes.Attributes = Attributes;
				InitializedAttributes.SecurityDescriptor = SecurityDescriptor;
				InitializedAttributes.SecurityQualityOfService = WinNT.NULL;
			}
		}

		/**
		 *	Routine Description:
		 *		The QueryAttributes macro obtains attribute information about a specified file.
		 *	Arguments:
		 *		NtPathName (in)  - Specifies the absolute path of a file to be tested.
		 *		Attributes (out) - Represents information about a file or directory
		 */
		public static UInt32 QueryAttributes(String NtPathName, out UInt32 Attributes)
		{
			Attributes = 0;
			UNICODE_STRING ustrFilename;
			WinNT.RtlInitUnicodeString(out ustrFilename, NtPathName);

			OBJECT_ATTRIBUTES objInfo;
			InitializeObjectAttributes(out objInfo, ref ustrFilename, 0, WinNT.NULL, WinNT.NULL);

			UInt32 rc;
			// NtQueryAttributesFile fills FILE_BASIC_INFORMATION: four 8-byte times, then
			// FileAttributes at offset 32. The 48-byte buffer covers that ULONG with room to
			// spare.
			Byte[] fileInfo = new Byte[48];
			rc = WinNT.NtQueryAttributesFile(ref objInfo, fileInfo);

			if (rc == 0)
				Attributes = BitConverter.ToUInt32(fileInfo, 32);
			return rc;
		}

		/**
		*	Routine Description:
		*		The GetFileSize function retrieves the size of the specified file.
		*	Arguments:
		*		NtPathName (in)  - Specifies the absolute path of a file to be tested.
		*		FileSize   (out) - Represents file size
		*	File Size:
		*	NTSYSAPI NTSTATUS NTAPI NtQueryAttributesFile(IN POBJECT_ATTRIBUTES ObjectAttributes,
		*		OUT PFILE_BASIC_INFORMATION FileInformation);
		*	In NtQueryAttributesFile routine function, the following structure used to specify 
		*		a FILE_BASIC_INFORMATION structure that contains the time and attribute information.
		*	typedef struct _FILE_BASIC_INFORMATION
		*	{
		*		LARGE_INTEGER CreationTime;
		*		LARGE_INTEGER LastAccessTime;
		*		LARGE_INTEGER LastWriteTime;
		*		LARGE_INTEGER ChangeTime;
		*		ULONG FileAttributes;
		*	}
		*	FILE_BASIC_INFORMATION, *PFILE_BASIC_INFORMATION;
		*
		*	It cannot retrieve the size of the file from the FILE_BASIC_INFORMATION structure.
		*	Unlike NtQueryAttributesFile, NtQueryFullAttributesFile can retrieve the size of the specified file.
		*	NTSYSAPI NTSTATUS NTAPI NtQueryFullAttributesFile(IN POBJECT_ATTRIBUTES ObjectAttributes,
		*		OUT PFILE_NETWORK_OPEN_INFORMATION FileInformation);
		*	where FILE_NETWORK_OPEN_INFORMATION is
		*	typedef struct _FILE_NETWORK_OPEN_INFORMATION
		*	{
		*		LARGE_INTEGER CreationTime;
		*		LARGE_INTEGER LastAccessTime;
		*		LARGE_INTEGER LastWriteTime;
		*		LARGE_INTEGER ChangeTime;
		*		LARGE_INTEGER AllocationSize;
		*		LARGE_INTEGER EndOfFile;
		*		ULONG FileAttributes;
		*	}
		*	FILE_NETWORK_OPEN_INFORMATION, *PFILE_NETWORK_OPEN_INFORMATION;
		*/
		public static UInt32 GetFileSize(String NtPathName, out Int64 FileSize)
		{
			FileSize = 0;
			OBJECT_ATTRIBUTES objInfo;
			UNICODE_STRING ustrFilename;
			WinNT.RtlInitUnicodeString(out ustrFilename, NtPathName);

			WinNT.InitializeObjectAttributes(out objInfo, ref ustrFilename, 0, WinNT.NULL, WinNT.NULL);

			UInt32 rc;
			// FILE_NETWORK_OPEN_INFORMATION has AllocationSize at offset 32 and EndOfFile at 40.
			// The value reported is EndOfFile, the logical size, not the space allocated on disk.
			Byte[] fileInfo = new Byte[56];
			rc = WinNT.NtQueryFullAttributesFile(ref objInfo, fileInfo);

			if (rc == 0)
				FileSize = BitConverter.ToInt64(fileInfo, 40);

			return rc;
		}

		/**
		 *	Routine Description:
		 *		The Exists macro obtains attribute information about a specified file.
		 *	Arguments:
		 *		NtPathName (in)  - Specifies the absolute path of a file to be tested.	
		 *	File status:
		 *		0 - the file exists
		 *	0xc0000043 - STATUS_SHARING_VIOLATION 
		 *		0xc0000034 - STATUS_OBJECT_NAME_NOT_FOUND 
		 *		0xc0000033 - STATUS_OBJECT_NAME_INVALID 
		 *		0xc000003b - STATUS_OBJECT_PATH_SYNTAX_BAD 
		 *	NTSYSAPI NTSTATUS NTAPI NtQueryAttributesFile (IN POBJECT_ATTRIBUTES ObjectAttributes,
		 *																									OUT PFILE_BASIC_INFORMATION FileInformation);
		 */
		static uint ExistsA01(String ntPathName)
		{
			OBJECT_ATTRIBUTES objInfo;
			UNICODE_STRING fileName;
			WinNT.RtlInitUnicodeString(out fileName, ntPathName);
			WinNT.InitializeObjectAttributes(out objInfo, ref fileName, 0, WinNT.NULL, WinNT.NULL);

			Byte[] fileInfo = new Byte[48];
			UInt32 rc = WinNT.NtQueryAttributesFile(ref objInfo, fileInfo);
			return rc;
		}

		public static UInt32 Exists(String NtPathName)
		{
			OBJECT_ATTRIBUTES objInfo;
			UNICODE_STRING fileName;
			WinNT.RtlInitUnicodeString(out fileName, NtPathName);

			WinNT.InitializeObjectAttributes(out objInfo, ref fileName, 0, WinNT.NULL, WinNT.NULL);

			IO_STATUS_BLOCK io;
			UInt32 rc;
			// SYNCHRONIZE alone plus full sharing lets the open succeed even while others hold the
			// file. The handle is closed at once, and only the status is the answer: 0 means the
			// file exists.
			UInt32 shareAccess = FILE_SHARE_READ | FILE_SHARE_WRITE | FILE_SHARE_DELETE;
			UInt32 createOpts = FILE_SYNCHRONOUS_IO_NONALERT;
			IntPtr handle = WinNT.NULL;
			rc = WinNT.NtOpenFile(out handle, SYNCHRONIZE, ref objInfo, out io, shareAccess, createOpts);
			if (rc == 0)
			{
				WinNT.NtClose(handle);
			}
			return rc;
		}

		/**
		*	Routine Description:
		*		The DosPathNameToNtPathName converts a DOS file name to a NT Path Name
		*	Arguments:
		*		path       (in)  - DOS path name, with a prefix "\\?\"
		*		NtPathName (out) - NT Path Name
		*/
		public static UInt32 DosPathNameToNtPathName(String Path, out String NtPathName)
		{
			String tmpStr;
			int len = Path.Length;
			if (len >= 2)
			{
				if (Path[1] == ':')
				{

					// A drive-letter path gets the "\??\" prefix. A bare "C:" becomes "\??\C:"
					// with 6 characters, and gets a trailing backslash so that it names the root
					// directory.
					NtPathName = "\\??\\" + Path;

					// when there is no "\\?\" prefix, than add a path sep, make it a complete path
					if (NtPathName.Length == 6)
					{
						NtPathName = NtPathName + @"\";
					}

					return 0;
				}

				// "\Device\..." paths are already NT paths. Length 23 matches a bare
				// "\Device\HarddiskVolumeN" with a single-digit N, which gets a trailing
				// backslash.
				if (len > 8)
				{
					tmpStr = Path.Substring(0, 8);
					if (tmpStr == @"\Device\")
					{
						NtPathName = Path;

						// when there is no "\\?\" prefix, than add a path sep, make it a complete path
						if (NtPathName.Length == 23)
						{
							NtPathName = NtPathName + @"\";
						}
						return 0;
					}
				}

				if (len > 12)
				{
					tmpStr = Path.Substring(0, 12);
					if (tmpStr == @"\DosDevices\")
					{
						NtPathName = Path;
						// when there is no "\\?\" prefix, than add a path sep, make it a complete path
						if (NtPathName.Length == 14)
						{
							NtPathName = NtPathName + @"\";
						}
						return 0;
					}
				}

				if (len > 10)
				{
					// The "\\?\Volume{GUID}" form becomes "\??\Volume{GUID}". With a 38-character
					// braced GUID, the bare volume name is 48 characters long and gets a trailing
					// backslash.
					tmpStr = Path.Substring(4, 6);
					if (tmpStr == @"Volume")
					{
						NtPathName = Path.Substring(3);
						NtPathName = @"\??" + NtPathName;
						// when there is no "\\?\" prefix, than add a path sep, make it a complete path
						if (NtPathName.Length == 48)
						{
							NtPathName = NtPathName + @"\";
						}
						return 0;
					}
				}

				// This check comes after the Volume check, and "\\?\C:\..." becomes "\??\C:\...".
				if (len > 5 && Path[5] == ':')
				{
					NtPathName = Path.Substring(4);
					NtPathName = "\\??\\" + NtPathName;

					// when there is no "\\?\" prefix, than add a path sep, make it a complete path
					if (NtPathName.Length == 6)
					{
						NtPathName = NtPathName + @"\";
					}
					return 0;
				}

				if (len > 8)
				{
					// "\\?\UNC\server\share" becomes "\??\UNC\server\share".
					tmpStr = Path.Substring(3, 5);
					if (tmpStr == @"\UNC\")
					{
						NtPathName = Path.Substring(3);
						NtPathName = @"\??" + NtPathName;
						return 0;
					}
				}

				// This must be tested last, because every "\\?\" form also starts with two
				// backslashes. "\\server\share" becomes "\??\UNC\server\share".
				if (len > 6)
				{
					tmpStr = Path.Substring(0, 2);
					if (tmpStr == @"\\")
					{
						NtPathName = Path.Substring(1);
						NtPathName = @"\??\UNC" + NtPathName;
						return 0;
					}
				}
			}
			// Relative paths and any other form end here.
			NtPathName = String.Empty;
			return STATUS_OBJECT_PATH_SYNTAX_BAD;
		}

		/**
		 *	Routine Description:
		 *		The GetDevicePathNameA02 function converts a Win32 filename to NT device based filename.
		 *	Arguments:
		 *		path (in)  - Specifies the Win32 filename.
		 *		device (out) - Receives the Device based filename.
		 *	Example:
		 *	   "c:\a.txt" -> "\Device\HarddiskVolume2\a.txt"
		 *	    If C: is an SUBST'ed virtual drive (to a path e.g. "D:\foo"), then the above will become
		 *	   "D:\foo\a.txt" -> "\Device\HarddiskVolume2\foo\a.txt"
		 *	Take note that '\' need to be appended between the end of the first part and the beginning
		 *	of the second part.
		 */
		static UInt32 GetDevicePathNameA02(String Path, out String DevicePath)
		{
			String tmpPath, tmpStr, drivePath, path2, devicePath;

			UInt32 rc;
			int len = Path.Length;
			if (len >= 2)
			{
				tmpPath = Path;
				if (tmpPath[1] != ':')
				{
					if (len > 8)
					{
						tmpStr = tmpPath.Substring(0, 8);
						if (tmpStr == @"\Device\")
						{
							DevicePath = tmpPath;
							return 0;
						}
					}

					bool resolved = false;
					if (len > 12)
					{
						tmpStr = tmpPath.Substring(0, 12);
						if (tmpStr == @"\DosDevices\")
						{
							tmpPath = tmpPath.Substring(12);
							resolved = true;
						}
					}

					if (!resolved && len > 10)
					{
						// Characters 4 to 9 equal "Volume" only for the "\\?\Volume{GUID}" form.
						tmpStr = tmpPath.Substring(4, 6);
						if (tmpStr == @"Volume")
						{
							tmpPath = @"\\?" + tmpPath.Substring(3);
							rc = PathNameFromVolume(tmpPath, out tmpPath);
							if (rc != 0)
							{
								DevicePath = String.Empty;
								return STATUS_OBJECT_PATH_SYNTAX_BAD;
							}
							resolved = true;
						}
					}

					// The "\\?\C:\..." form is recognised by the colon at index 5. Stripping the
					// 4-character prefix leaves "C:\...".
					if (!resolved && len > 6 && tmpPath[5] == ':')
					{
						tmpPath = tmpPath.Substring(4);
					}
				}

				// From here on, tmpPath must start with a drive letter and colon. path2 is
				// whatever follows the "X:\" prefix and is joined with a single backslash.
				drivePath = tmpPath.Substring(0, 2);
				if (drivePath[1] != ':')
				{
					DevicePath = String.Empty;
					return STATUS_OBJECT_PATH_SYNTAX_BAD;
				}

				path2 = String.Empty;
				// For "C:" or "C:\", path2 is empty, so the result ends with a backslash, such as
				// "\Device\HarddiskVolume2\".
				if (tmpPath.Length > 3)
				{
					path2 = tmpPath.Substring(3);
				}

				len = 64;
				byte[] tmpbuf = new byte[len * 2];
				// QueryDosDevice returns the number of characters stored, including the null that
				// ends the target and the extra null that ends the list. This function receives a
				// 64-character buffer.
				len = (int)WinNT.QueryDosDevice(drivePath, tmpbuf, (uint)len);
				if (len == 0)
				{
					DevicePath = String.Empty;
					return STATUS_OBJECT_PATH_SYNTAX_BAD;
				}
				// Removing the two nulls and converting characters to bytes leaves only the first
				// target. For example, a return of 25 becomes 23 characters, which is 46 bytes.
				len -= 2;
				len *= 2;
				devicePath = System.Text.Encoding.Unicode.GetString(tmpbuf, 0, len);
				DevicePath = devicePath + "\\" + path2;
				return 0;
			}

			DevicePath = String.Empty;
			return STATUS_OBJECT_PATH_SYNTAX_BAD;
		}

		/// <summary>
		/// 获取UNICODE_STRING结构初始化的一个空字符串，目标字符串为MaximumLength空间
		/// </summary>
		/// <param name="DestinationString">UNICODE_STRING结构</param>
		/// <param name="MaximumLength">DestinationString字符串</param>
		public static unsafe void RtlInitEmptyUnicodeString(out UNICODE_STRING DestinationString, ushort MaximumLength)
		{
			// The dummy string has MaximumLength/2 - 1 characters, so RtlInitUnicodeString sets
			// MaximumLength to exactly the requested byte count including the terminator. For
			// example, 64 bytes gives 31 characters, with Length 62 and MaximumLength 64.
			int destLen = MaximumLength / 2;
			destLen--;
			// The buffer is unmanaged memory, which the caller frees with Marshal.FreeHGlobal.
			WinNT.RtlInitUnicodeString(out DestinationString, Marshal.StringToHGlobalUni(new String('1', destLen)));
			// Length is then reset to 0 and the first character set to null, so the string reads
			// as empty while keeping its full capacity for an output call.
			DestinationString.Length = 0;
			char* ptr = (char*)DestinationString.Buffer.ToPointer();
			*ptr = (char)0;
			return;
		}

		// resolves the device name a DOS drive link points to
		private static UInt32 SolveSymbolicLink(string DosDrive, ref String Device)
		{
			OBJECT_ATTRIBUTES linkInf;
			UNICODE_STRING linkStr;
			String linkName;
			// Drive letters are looked up as symbolic links in the "\??\" namespace. For example,
			// "C:" becomes "\??\C:".
			linkName = "\\??\\" + DosDrive;
			RtlInitUnicodeString(out linkStr, Marshal.StringToHGlobalUni(linkName));
			InitializeObjectAttributes(out linkInf, ref linkStr, 0, NULL, NULL);
			UInt32 rc;
			IntPtr handle = NULL;

			// open a link object (in read mode)
			rc = NtOpenSymbolicLinkObject(out handle, SYMBOLIC_LINK_QUERY, ref linkInf);
			Marshal.FreeHGlobal(linkStr.Buffer);
			if (rc == WinNT.STATUS_SUCCESS)
			{
				// prepare the buffer for a query
				RtlInitEmptyUnicodeString(out linkStr, 64);
				// query the volume device of the link object
				rc = WinNT.NtQuerySymbolicLinkObject(handle, ref linkStr, WinNT.NULL);
				if (rc == WinNT.STATUS_SUCCESS)
				{
					unsafe
					{
						char* ptr = (char*)linkStr.Buffer.ToPointer();
						// UNICODE_STRING.Length is in bytes and excludes any terminator, so
						// halving it gives the character count.
						int len = linkStr.Length / 2;
						Device = new String(ptr, 0, len);
					}
				}
				Marshal.FreeHGlobal(linkStr.Buffer);
			}
			// close the link object handle
			if (handle != NULL)
				WinNT.NtClose(handle);
			return rc;
		}

		/**
		 * Routine Description:
		 *		The GetDevicePathName function converts a Win32 filename to NT device based filename.
		 * Arguments:
		 *		path (in)  - Specifies the Win32 filename.
		 *		device (out) - Receives the Device based filename.
		 * Example:
		 *	   "c:\a.txt" -> "\Device\HarddiskVolume2\a.txt"
		 *	    If C: is an SUBST'ed virtual drive (to a path e.g. "D:\foo"), then the above will become
		 *	   "D:\foo\a.txt" -> "\Device\HarddiskVolume2\foo\a.txt"
		 *	Take note that '\' need to be appended between the end of the first part and the beginning
		 *	of the second part.
		 */
		public static UInt32 GetDevicePathName(String Path, out String DevicePath)
		{
			String tmpPath, tmpStr, drivePath, path2, devicePath;

			UInt32 rc;
			int len = Path.Length;
			if (len >= 2)
			{
				tmpPath = Path;
				if (tmpPath[1] != ':')
				{
					if (len > 8)
					{
						tmpStr = tmpPath.Substring(0, 8);
						if (tmpStr == @"\Device\")
						{
							DevicePath = tmpPath;
							return 0;
						}
					}

					// A path rooted at '/', as the host's file dialogs give it, is taken by the NT
					// calls as it stands after "\??\".
					if (tmpPath[0] == '/')
					{
						DevicePath = @"\??\" + tmpPath;
						return 0;
					}

					bool resolved = false;
					if (len > 12)
					{
						tmpStr = tmpPath.Substring(0, 12);
						if (tmpStr == @"\DosDevices\")
						{
							tmpPath = tmpPath.Substring(12);
							resolved = true;
						}
					}

					if (!resolved && len > 10)
					{
						tmpStr = tmpPath.Substring(4, 6);
						if (tmpStr == @"Volume")
						{
							tmpPath = @"\\?" + tmpPath.Substring(3);
							rc = PathNameFromVolume(tmpPath, out tmpPath);
							if (rc != 0)
							{
								DevicePath = String.Empty;
								return STATUS_OBJECT_PATH_SYNTAX_BAD;
							}
							resolved = true;
						}
					}

					// For the "\\?\C:\..." form, stripping the 4-character prefix leaves "C:\...".
					if (!resolved && len > 6 && tmpPath[5] == ':')
					{
						tmpPath = tmpPath.Substring(4);
					}
				}

				// Paths that reach here without a drive letter and colon are rejected, including
				// UNC paths.
				drivePath = tmpPath.Substring(0, 2);
				if (drivePath[1] != ':')
				{
					DevicePath = String.Empty;
					return STATUS_OBJECT_PATH_SYNTAX_BAD;
				}

				path2 = String.Empty;
				if (tmpPath.Length > 3)
				{
					path2 = tmpPath.Substring(3);
				}

				devicePath = String.Empty;
				// Unlike QueryDosDevice, this resolves the drive through the "\??\X:" link object.
				// A SUBST drive therefore resolves to its full target path, which path2 is then
				// appended to.
				rc = SolveSymbolicLink(drivePath, ref devicePath);
				if (rc != 0)
				{
					DevicePath = String.Empty;
					return STATUS_OBJECT_PATH_SYNTAX_BAD;
				}

				// "C:\a.txt" becomes the device string + "\" + "a.txt".
				DevicePath = devicePath + "\\" + path2;
				return 0;
			}

			DevicePath = String.Empty;
			return STATUS_OBJECT_PATH_SYNTAX_BAD;
		}

		/**
		 *	Routine Description:
		 *		The GetDosPathFromDeviceA01 function converts a NT device based filename to Win32 filename.
		 *	Arguments:
		 *		devicepath (in)  - Specifies the Device based filename. ("\Device\HarddiskVolume2\foo\a.txt")
		 *		path (out) - Receives the Win32 filename. ("D:\foo\a.txt")
		 */
		static UInt32 GetDosPathFromDeviceA01(String DevicePath, out String Path)
		{
			UInt32 rc = 0;
			if (DevicePath != null && DevicePath.Length >= 24 && DevicePath.StartsWith(@"\Device\HarddiskVolume"))
			{
				String tmpStr, path2;

				// The search starts after "\Device\HarddiskVolume" and a digit. This version keeps
				// the separator in the volume part, so it opens the volume root directory rather
				// than the raw volume.
				int len = DevicePath.IndexOf('\\', 23); // | index of nth "\\"
				if (len != -1)
				{
					// get the second part 'foo\a.txt'
					len++; // include the backslash
					tmpStr = DevicePath.Substring(0, len);
					path2 = DevicePath.Substring(len);

					OBJECT_ATTRIBUTES linkInf;
					UNICODE_STRING linkStr;
					RtlInitUnicodeString(out linkStr, tmpStr);
					InitializeObjectAttributes(out linkInf, ref linkStr, 0, NULL, NULL);
					UInt32 DesiredAccess = SYNCHRONIZE;
					UInt32 CreateOptions = FILE_SYNCHRONOUS_IO_NONALERT;
					UInt32 ShareAccess = FILE_SHARE_READ | FILE_SHARE_WRITE | FILE_SHARE_DELETE;
					IO_STATUS_BLOCK IoStatusBlock;
					IntPtr handle = NULL;

					// open the file handle for the volume device
					rc = WinNT.NtOpenFile(out handle, DesiredAccess, ref linkInf, out IoStatusBlock, ShareAccess, CreateOptions);
					if (rc == 0)
					{
						UInt32 bufSize = 16;
						byte[] buf = new byte[bufSize * 2];
						UInt32 flags = 0;
						// GetFinalPathNameByHandle counts in characters, and on success returns
						// the length excluding the terminator. The buffer holds 16 characters,
						// enough for "\\?\D:\".
						bufSize = WinNT.GetFinalPathNameByHandle(handle, buf, bufSize, flags);
						if (bufSize == 0)
						{
							// A return of 0 means the name was not obtained. If the name needs
							// more than 16 characters, the return value is the size required,
							// which is larger than the buffer.
							rc = WinNT.STATUS_OBJECT_NAME_NOT_FOUND;
						}
						else
						{
							len = (int)bufSize * 2;
							Path = System.Text.Encoding.Unicode.GetString(buf, 0, len);
							// Dropping the 4-character "\\?\" prefix leaves "D:\". path2 does not
							// start with a backslash here, so appending it gives "D:\foo\a.txt".
							Path = Path.Substring(4); // skip "\\?\"
							Path = Path + path2;
							WinNT.NtClose(handle);
							return rc;
						}
						WinNT.NtClose(handle);
					}
				}
			}

			// error handles...
			Path = null;
			return rc;
		}

		private static unsafe void lstrcpyW(out String DestinationString, byte[] SourceString)
		{
			fixed (byte* tmpPtr = SourceString)
			{
				char* ptr = (char*)tmpPtr;
				DestinationString = new String(ptr);
			}
			return;
		}

		/**
		 *	Routine Description:
		 *		Routine Description: The GetDosPathFromDevice function converts a device based filename (NT path) to Win32 filename (DOS path).
		 *	Arguments:
		 *		DevicePath (in)  - Specifies the Device based filename. ("\Device\HarddiskVolume2\foo\a.txt")
		 *		Path (out) - Receives the Win32 filename. ("D:\foo\a.txt")
		 */
		public static UInt32 GetDosPathFromDevice(String DevicePath, out String Path)
		{
			Path = String.Empty;
			if (DevicePath != null && DevicePath != String.Empty && DevicePath.Length >= 24 && DevicePath.StartsWith(@"\Device\HarddiskVolume"))
			{
				String tmpStr, path2, driveDevice, drivePath;
				byte[] tmpbuf = null;
				Char drive;
				UInt32 rc = STATUS_OBJECT_PATH_SYNTAX_BAD;

				// The search starts at 23, past "\Device\HarddiskVolume" (22 characters) and at
				// least one digit. It finds the backslash that ends the volume part. A bare device
				// path with no trailing backslash returns STATUS_OBJECT_PATH_SYNTAX_BAD.
				int len = DevicePath.IndexOf('\\', 23); // | index of nth "\\"
				if (len != -1)
				{
					// get the first part containing the volume device '\Device\HarddiskVolume2'
					tmpStr = DevicePath.Substring(0, len);
					path2 = DevicePath.Substring(len);

					// query the device map of the current process
					UInt32 processInformationClass = 23;
					UInt32 processInformationLen = (UInt32)(IntPtr.Size == 8 ? 40 : 36);
					// ProcessDeviceMap (class 23) returns a ULONG DriveMap followed by 32
					// drive-type bytes, 36 bytes in total, padded to 40 in a 64-bit process by
					// the handle it shares a union with. Only the bitmask at offset 0 is read.
					tmpbuf = new byte[processInformationLen];
					rc = NtQueryInformationProcess(CurrentProcess, processInformationClass, tmpbuf, processInformationLen, NULL);
					if (rc == 0)
					{
						UInt32 driveMap = System.BitConverter.ToUInt32(tmpbuf, 0);
						driveDevice = String.Empty;
						drivePath = String.Empty;
						rc = STATUS_OBJECT_NAME_NOT_FOUND;
						drive = 'A';

						// enumerate all drives, can be optimized...
						do
						{
							// Bit 0 of DriveMap is drive A, bit 1 is B, and so on. The letter and
							// the mask advance together. The loop ends as soon as no higher drive
							// bits remain, so at most 26 letters are tried.
							UInt32 i = driveMap & 1;
							if (i == 1)
							{
								drivePath = String.Empty + drive + ':';
								// This compares each drive's link target with the volume device,
								// such as "\Device\HarddiskVolume2". The first matching letter
								// wins, so when two letters map to the same volume, the one
								// earlier in the alphabet is used.
								rc = SolveSymbolicLink(drivePath, ref driveDevice);
								if (rc == 0 && tmpStr == driveDevice)
								{
									// Here path2 still begins with the backslash, so "D:" +
									// "\foo\a.txt" gives "D:\foo\a.txt".
									Path = drivePath + path2;
									rc = 0;
									break;
								}
							}
							drive++;
							driveMap = driveMap >> 1;
						} while (driveMap != 0);
						// No drive letter matched: the last lookup's status is not the answer.
						if (Path == String.Empty) rc = STATUS_OBJECT_NAME_NOT_FOUND;
					}
				}
				return rc;
			}

			return STATUS_OBJECT_PATH_SYNTAX_BAD;
		}

		#region Volume Infomation

		/**
		 *	Routine Description:
		 *		The QueryVolumeSerialNumber function obtains a volume serial number (group identifier) for the filesystem.
		 *	Arguments::
		 *		drive (in)  - Supplies the NT name of the drive, e.g. "\??\X:".
		 *		volumeSerialNumber (out)  - Receives a value representing a volume serial number.
		 *	NT Path Example:
		 *	Yet another way is to use the NTDDK APIs like NtOpenFile and NtQueryVolumeInformationFile.
		 *	The NtOpenFile API is called and, the Name string " \??\X:" is given to it, where X is the drive, for which the device name has to be found.
		 *	The FILE_FS_VOLUME_INFORMATION and FileFsVolumeInformation is given to NtQueryVolumeInformationFile in the second and third parameter,
		 *	respectively, which would return the VolumeSerialNumber. In this case, the hardware is NOT probed to find out the Device name.
		 *	In all cases, the device name is referenced as  "\??\X:" where X is the drive.
		 */
		public static UInt32 QueryVolumeSerialNumber(String Drive, out UInt32 VolumeSerialNumber)
		{
			// Drive: "\\??\\c:"
			VolumeSerialNumber = 0;
			OBJECT_ATTRIBUTES objInfo;
			UNICODE_STRING ustrFilename;
			WinNT.RtlInitUnicodeString(out ustrFilename, Drive);

			WinNT.InitializeObjectAttributes(out objInfo, ref ustrFilename, 0, WinNT.NULL, WinNT.NULL);

			IO_STATUS_BLOCK io;
			UInt32 createOptions = FILE_SYNCHRONOUS_IO_NONALERT;
			UInt32 rc;
			IntPtr handle = WinNT.NULL;
			// A share access of 0 is passed here, but SYNCHRONIZE alone carries no data access, so
			// other openers are not blocked.
			rc = WinNT.NtOpenFile(out handle, SYNCHRONIZE, ref objInfo, out io, 0, createOptions);
			if (rc == 0)
			{
				UInt32 volumeSerialNumberClass = 1;
				const UInt32 volumeSerialNumberLen = 24;
				byte[] volumeSerialNumberBuf = new byte[volumeSerialNumberLen];
				rc = WinNT.NtQueryVolumeInformationFile(handle, out io, volumeSerialNumberBuf, volumeSerialNumberLen, volumeSerialNumberClass);
				// The 24-byte buffer holds the fixed fields but only a few label characters. A
				// longer label reports STATUS_BUFFER_OVERFLOW with the serial already filled in,
				// so overflow counts as success here.
				if (rc == STATUS_BUFFER_OVERFLOW)
					rc = 0;

				if (rc == 0)
				{
					// FILE_FS_VOLUME_INFORMATION has VolumeCreationTime at offset 0,
					// VolumeSerialNumber at 8, VolumeLabelLength at 12, SupportsObjects at 16 and
					// VolumeLabel at 18.
					VolumeSerialNumber = BitConverter.ToUInt32(volumeSerialNumberBuf, 8);
				}

				WinNT.NtClose(handle);
				return rc;
			}
			return rc;
		}

		/**
		 *	Routine Description:
		 *		The QueryVolumeSerialNumber function obtains a volume serial number (group identifier) and the volume label for the filesystem.
		 *	Arguments:
		 *		drive (in)  - Supplies the NT name of the drive, e.g. "\??\X:".
		 *		volumeSerialNumber (out)  - Receives a value representing a volume serial number.
		 *		volumeLabel (out)  - Receives the volume label.
		 *	NT Path Example:
		 *		Yet another way is to use the NTDDK APIs like NtOpenFile and NtQueryVolumeInformationFile.
		 *		The NtOpenFile API is called and, the Name string " \??\X:" is given to it, where X is the drive, for which the device name has to be found.
		 *		The FILE_FS_VOLUME_INFORMATION and FileFsVolumeInformation is given to NtQueryVolumeInformationFile in the second and third parameter,
		 *	respectively, which would return the VolumeSerialNumber. In this case, the hardware is NOT probed to find out the Device name.
		 *	In all cases, the device name is referenced as  "\??\X:" where X is the drive.
		 */
		public static unsafe UInt32 QueryVolumeSerialNumber(String Drive, out UInt32 VolumeSerialNumber, out String VolumeLabel)
		{
			VolumeSerialNumber = 0;
			VolumeLabel = String.Empty;
			OBJECT_ATTRIBUTES objInfo;
			UNICODE_STRING ustrFilename;
			WinNT.RtlInitUnicodeString(out ustrFilename, Drive);

			WinNT.InitializeObjectAttributes(out objInfo, ref ustrFilename, 0, WinNT.NULL, WinNT.NULL);

			IO_STATUS_BLOCK io;
			UInt32 createOptions = FILE_SYNCHRONOUS_IO_NONALERT;
			UInt32 rc, volumeLabelLen;
			IntPtr handle = WinNT.NULL;


			rc = WinNT.NtOpenFile(out handle, SYNCHRONIZE, ref objInfo, out io, 0, createOptions);
			if (rc == 0)
			{
				UInt32 volumeSerialNumberClass = 1;
				UInt32 volumeSerialNumberLen = 24;
				byte[] volumeSerialNumberBuf = new byte[volumeSerialNumberLen];
				rc = WinNT.NtQueryVolumeInformationFile(handle, out io, volumeSerialNumberBuf, volumeSerialNumberLen, volumeSerialNumberClass);
				if (rc == STATUS_BUFFER_OVERFLOW)
				{
					// On overflow, VolumeLabelLength already holds the full label size in bytes.
					// The buffer is regrown to 18 fixed bytes plus the label, and the query is
					// repeated.
					volumeLabelLen = System.BitConverter.ToUInt32(volumeSerialNumberBuf, 12);
					volumeSerialNumberLen = 18 + volumeLabelLen;
					volumeSerialNumberBuf = new byte[volumeSerialNumberLen];
					rc = WinNT.NtQueryVolumeInformationFile(handle, out io, volumeSerialNumberBuf, volumeSerialNumberLen, volumeSerialNumberClass);
				}

				if (rc == 0)
				{
					VolumeSerialNumber = BitConverter.ToUInt32(volumeSerialNumberBuf, 8);
					volumeLabelLen = BitConverter.ToUInt32(volumeSerialNumberBuf, 12);


					fixed (byte* tmpPtr = volumeSerialNumberBuf)
					{
						char* ptr = (char*)((IntPtr)tmpPtr + 18);
						// VolumeLabelLength is in bytes and the label is not null-terminated. For
						// example, 10 bytes give 5 characters.
						int len = (int)(volumeLabelLen / 2);
						VolumeLabel = new String(ptr, 0, len);
					}
				}

				WinNT.NtClose(handle);
				return rc;
			}
			return rc;
		}

		/**
		 *	Routine Description:
		 *		The QueryVolumeID function obtains the object identifier of the volume.
		 *	Arguments:
		 *		drive (in)  - Supplies the NT name of the drive, e.g. "\??\X:".
		 *		volumeId (out)  - Receives the volume object identifier as a string in braces.
		 *	NT Path Example:
		 *		Yet another way is to use the NTDDK APIs like NtOpenFile and NtQueryVolumeInformationFile.
		 *		The NtOpenFile API is called and, the Name string " \??\X:" is given to it, where X is the drive, for which the device name has to be found.
		 *	In all cases, the device name is referenced as  "\??\X:" where X is the drive.
		 */
		public static UInt32 QueryVolumeID(String Drive, out String VolumeId)
		{
			VolumeId = String.Empty;
			OBJECT_ATTRIBUTES objInfo;
			UNICODE_STRING ustrFilename;
			WinNT.RtlInitUnicodeString(out ustrFilename, Drive);


			WinNT.InitializeObjectAttributes(out objInfo, ref ustrFilename, 0, WinNT.NULL, WinNT.NULL);

			IO_STATUS_BLOCK io;
			UInt32 createOptions = FILE_SYNCHRONOUS_IO_NONALERT;
			UInt32 rc;
			IntPtr handle = WinNT.NULL;
			rc = WinNT.NtOpenFile(out handle, SYNCHRONIZE, ref objInfo, out io, 0, createOptions);
			if (rc == 0)
			{
				// FileFsObjectIdInformation (class 8) starts with the 16-byte volume object ID.
				// The remaining bytes of the 128-byte buffer are not read.
				UInt32 volumeIdClass = 8;
				UInt32 volumeIdLen = 128;
				byte[] volumeIdBuf = new byte[volumeIdLen];

				// query volume id
				rc = WinNT.NtQueryVolumeInformationFile(handle, out io, volumeIdBuf, 128, volumeIdClass);
				if (rc == 0)
				{
					VolumeId = "{";
					// Bytes are printed in the order they are stored, with dashes after bytes 3, 5
					// and 7. The result is "{8-4-4-16}" hex digits in lower case, and the last 8
					// bytes are not split.
					for (uint i = 0; i != 16; ++i)
					{
						String tmpStr = volumeIdBuf[i].ToString("X2");
						VolumeId = VolumeId + tmpStr;
						switch (i)
						{
							case 3:
							case 5:
							case 7:
								{
									VolumeId = VolumeId + '-';
								}
								break;
						}
					}
					VolumeId = VolumeId + '}';
					VolumeId = VolumeId.ToLower();
				}
				WinNT.NtClose(handle);
			}
			return rc;
		}
		#endregion

		#region get path
		/**
		 * Routine Description:
		 *		The PathNameFromVolume function
		 * Arguments:
		 *		path (in) - Directory path contains the volume name.
		 *		path (out) - Receives the path contains drive information.
		 */
		static UInt32 PathNameFromVolume(String volumePath, out String path)
		{
			// # a check: tmpbuf len == 6 correct for win32 api "\\\\?\\volume{...}\\" ?

			String tmpPath = volumePath.Substring(0, 49);
			// The first 49 characters are treated as the volume GUID name with its trailing
			// backslash, which is the form GetVolumePathNamesForVolumeName expects. Everything
			// after that is the path inside the volume and is appended unchanged to the drive root
			// that is found.
			String tmpStr = volumePath.Substring(49); // 'a' skip volume{GUID} e.g. skip "\\?\Volume{5c251632-8c4d-11db-86c9-0050294f1ea4}"
			UInt32 len, rc = 0;

			len = 8;
			byte[] tmpbuf = new byte[len * 2];
			// The buffer holds 8 UTF-16 characters, enough for one drive root such as "C:\" plus
			// the double null that ends the multi-string list. If the volume has more mount points
			// than fit, the call returns 0, which is reported as STATUS_OBJECT_PATH_SYNTAX_BAD.
			int result = (int)GetVolumePathNamesForVolumeName(tmpPath, tmpbuf, len, ref len);
			if (result == 0) // error
			{
				rc = STATUS_OBJECT_PATH_SYNTAX_BAD;
			}
			else // (1 == ret)
			{

				// Only the first mount path is used, and only its first 3 characters (6 bytes),
				// such as "C:\". A volume mounted only on a folder therefore yields the first 3
				// characters of that folder path. The result already ends in a backslash, so
				// tmpStr is appended without adding one.
				tmpPath = System.Text.Encoding.Unicode.GetString(tmpbuf, 0, 6);
				path = tmpPath + tmpStr;
				return rc;
			}

			// error handles...
			path = null;
			return rc;
		}

		/**
		 *	Routine Description:
		 *		The QueryProcessPathName function gets the NT path of the current process executable PE file.
		 *	See Also:
		 *		GetModuleFileNameExW, GetModuleFileName
		 */
		public static unsafe UInt32 QueryProcessPathName(out String ExePathName)
		{
			ExePathName = String.Empty;
			byte[] tmpbuf;
			UInt32 len;
			UInt32 processInformationClass = 27;
			len = 0;
			// The first call uses a zero-length buffer only to learn the size of the
			// ProcessImageFileName (class 27) data. Any status other than
			// STATUS_INFO_LENGTH_MISMATCH is returned as is.
			UInt32 rc = NtQueryInformationProcess(CurrentProcess, processInformationClass, NULL, 0, ref len);
			if (rc == STATUS_INFO_LENGTH_MISMATCH)
			{
				tmpbuf = new byte[len];
				rc = NtQueryInformationProcess(CurrentProcess, processInformationClass, tmpbuf, len, NULL); //  len
				if (rc == 0)
				{
					fixed (byte* tmpPtr = tmpbuf)
					{
						// The result is a UNICODE_STRING header whose Buffer points into tmpbuf
						// itself, just past the header. It must be read while the array is pinned.
						// The name is in NT device form, such as
						// "\Device\HarddiskVolume2\...\a.exe".
						PROCESS_IMAGE_FILENAME* imageName = (PROCESS_IMAGE_FILENAME*)tmpPtr;
						char* ptr = (char*)((IntPtr)imageName->Buffer).ToPointer();
						int len2 = imageName->Length / 2;
						ExePathName = new String(ptr, 0, len2);
					}
				}
			}

			return rc;
		}

		/**
		 *	Routine Description:
		 *		The QueryProcessPath function
		 *	Arguments:
		 *		path (in) - Supplies an file-path string
		 */
		public static UInt32 QueryProcessPath(out String ExePath)
		{
			ExePath = String.Empty;
			int i;
			UInt32 rc = QueryProcessPathName(out ExePath);
			if (rc == 0)
			{
				// This keeps the directory without a trailing backslash. A name with no backslash
				// is returned whole.
				i = ExePath.LastIndexOf('\\'); // the index of the last '\\'
				if (i != -1)
				{
					ExePath = ExePath.Substring(0, i);
				}
			}
			return rc;
		}
		#endregion

		/**
		 *	Routine Description:
		 *		The getFileName function retrieves filename from an absolute path name.
		 *	Arguments:
		 *		path (in) - Supplies an file-path string
		 *	Has the same effect to Path.GetFileName()
		 *	Sample: Sample: "c:\test1230\a.dll" -> "a.dll"
		 */
		public static UInt32 GetFileName(String Path, out String FileName)
		{
			FileName = String.Empty;
			if (Path != null && Path.Length > 0)
			{
				// A trailing backslash yields an empty file name with status 0. A path with no
				// backslash is returned whole.
				int i = Path.LastIndexOf('\\');
				if (i == -1)
					FileName = Path;
				else
				{
					i++;
					FileName = Path.Substring(i);
				}
				return 0;
			}
			return WinNT.STATUS_OBJECT_NAME_NOT_FOUND;
		}

		/**
		 *	Routine Description:
		 *		The getExtension function retrieves file Extension from an absolute path name.
		 *	Arguments:
		 *		path (in)  - Supplies an file-path string
		 *	function also returns NULL if such substring not found.
		 *	Has the same effect to Path.GetExtension()
		 *	Sample: "c:\test1230\a.dll" -> ".dll"
		 */
		public static UInt32 GetExtension(String Path, out String Extension)
		{
			Extension = String.Empty;
			if (Path != null && Path.Length > 0)
			{
				String FileName;
				UInt32 rc = GetFileName(Path, out FileName);
				if (rc == 0)
				{
					// Only the final component is searched, so dots in directory names are
					// ignored. "a." yields ".", and a name without a dot returns
					// STATUS_OBJECT_NAME_NOT_FOUND.
					int i = FileName.LastIndexOf('.'); // the index of the last '.' 
					if (i != -1)
					{
						Extension = FileName.Substring(i);
						return 0;
					}
				}
			}
			return WinNT.STATUS_OBJECT_NAME_NOT_FOUND;
		}

		/**
		 *	Routine Description:
		 *		The MoveFile function moves an existing file to a new file.
		 *	Arguments:
		 *		existingFileName (in) - Supplies an pointer to a null-terminated
		 *	string that specifies the filename of an existing file.
		 *		newFileName (in) - Supplies an pointer to a null-terminated string
		 *	that specifies the new name for the file.
		 */
		public static unsafe uint MoveFile(String existingFileName, String newFileName)
		{
			OBJECT_ATTRIBUTES objInfo;
			UNICODE_STRING ustrFilename;
			WinNT.RtlInitUnicodeString(out ustrFilename, existingFileName);
			WinNT.InitializeObjectAttributes(out objInfo, ref ustrFilename, 0, WinNT.NULL, WinNT.NULL);

			uint rc;
			// Renaming requires DELETE access on the source. FILE_NON_DIRECTORY_FILE makes the
			// open fail when the path names a directory.
			uint DesiredAccess = DELETE | SYNCHRONIZE;
			uint CreateOptions = FILE_SYNCHRONOUS_IO_NONALERT | FILE_NON_DIRECTORY_FILE;
			uint ShareAccess = FILE_SHARE_READ | FILE_SHARE_WRITE | FILE_SHARE_DELETE;
			IO_STATUS_BLOCK IoStatusBlock;
			IntPtr handle;

			rc = WinNT.NtOpenFile(out handle, DesiredAccess, ref objInfo, out IoStatusBlock, ShareAccess, CreateOptions);
			if (rc == WinNT.STATUS_SUCCESS)
			{
				int structLen = 0;
				if (IntPtr.Size == 8) // x64 ?
				{
					// On 64-bit, FILE_RENAME_INFORMATION has ReplaceIfExists at offset 0, padding
					// to 8, RootDirectory at 8 and FileNameLength at 16, so FileName starts at 20.
					// The managed struct is used only to write FileNameLength; the name itself is
					// copied to this offset by hand.
					structLen = 20; // offset of FileName in FILE_RENAME_INFORMATION on x64
				}

				if (IntPtr.Size == 4) // x32 ?
				{
					// On 32-bit, the fields sit at offsets 0, 4 and 8, so FileName starts at 12.
					structLen = 12; // offset of FileName in FILE_RENAME_INFORMATION on x86
				}

				UNICODE_STRING ustrDst;
				RtlInitUnicodeString(out ustrDst, newFileName);

				// calculate the required buffer length
				int len = ustrDst.MaximumLength + structLen;
				// This sizes the buffer to the header plus the name and its terminator, rounded to
				// a multiple of 8. For example, on x64 a name with MaximumLength 20 gives 20 + 20
				// = 40, then 40 & ~7 = 40, then 40 + 8 = 48. A length that is already a multiple
				// of 8 still gains 8 bytes.
				len = len & (~7); // round down
				len += 8; // round up to 8 bytes (two dwords)

				// The buffer is freshly zeroed, so ReplaceIfExists is false and RootDirectory is
				// null. The rename therefore fails if the target exists, and newFileName must be a
				// full NT path.
				byte[] tmpbuf = new byte[len];
				fixed (byte* tmpPtr = tmpbuf)
				{
					FILE_RENAME_INFORMATION* newname = (FILE_RENAME_INFORMATION*)tmpPtr;
					newname->FileNameLength = ustrDst.Length;

					// copy the new name into the buffer
					IntPtr destination = (IntPtr)((long)newname + structLen);
					// MaximumLength also covers the terminating null, so the name copied into the
					// buffer is null-terminated. FileNameLength is set only from Length, which
					// excludes the null.
					RtlMoveMemory(destination, ustrDst.Buffer, ustrDst.MaximumLength);

					uint FileInformationClass = 10; // FileRenameInformation
					// The handle is closed only after this call returns, because the rename acts
					// on the open file object.
					rc = NtSetInformationFile(handle, out IoStatusBlock, tmpbuf, (uint)len, FileInformationClass);
					WinNT.NtClose(handle);
				}
			}
			return rc;
		}

		/**
		 *	Routine Description:
		 *		The remove and unlink functions delete a file.
		 *	Arguments:
		 *		fileName (in) - Supplies an pointer to a null-terminated string that specifies the file name of the file to be removed.
		 */
		public static UInt32 DeleteFile(String fileName)
		{
			uint rc;
			UNICODE_STRING ustrFilename;
			WinNT.RtlInitUnicodeString(out ustrFilename, fileName);
			OBJECT_ATTRIBUTES objInfo;
			WinNT.InitializeObjectAttributes(out objInfo, ref ustrFilename, 0, WinNT.NULL, WinNT.NULL);
			rc = WinNT.NtDeleteFile(ref objInfo);
			return rc;
		}

		/**
		 *	Routine Description:
		 *		The GetFilePointer macro gets current offset of the file pointer.
		 */
		public static UInt32 GetFilePointer(IntPtr hFile, ref Int64 ByteOffset)
		{
			IO_STATUS_BLOCK io;
			Byte[] position;

			const UInt32 FilePositionInformation = 14;
			const uint LongSize = sizeof(Int64);
			position = new Byte[LongSize];
			UInt32 ret = WinNT.NtQueryInformationFile(hFile, out io, position, LongSize, FilePositionInformation);
			if (ret == 0)
				ByteOffset = BitConverter.ToInt64(position, 0);
			return ret;
		}

		/**
		 *	Routine Description:
		 *		The QueryFileSize function retrieves the size of the specified file. Retrieves the file size in bytes.
		 *	Description:
		 *		Uses NtQueryInformationFile with the FileStandardInformation argument.
		 *	Arguments:
		 *		FileHandle (in) - Handle to the file or device
		 */
		public static UInt32 QueryFileSize(IntPtr FileHandle, ref Int64 FileSize)
		{
			IO_STATUS_BLOCK IoStatusBlock;
			Byte[] FileInformation;
			const UInt32 FileInformationClass = 5;
			// FileStandardInformation (class 5) has AllocationSize at offset 0 and EndOfFile at 8.
			// The 24-byte buffer covers both and the link count.
			FileInformation = new Byte[24];
			UInt32 rc = NtQueryInformationFile(FileHandle, out IoStatusBlock, FileInformation, 24, FileInformationClass);

			if (rc == 0)
				FileSize = BitConverter.ToInt64(FileInformation, 8);

			return rc;
		}

		/**
		 *	Routine Description:
		 *		The SetFilePointer function moves the file pointer of an open file.
		 *	Arguments:
		 *		FileHandle (in)   - Handle to the file or device
		 *		ByteOffset (in)   - Number of bytes by which the file pointer should be moved
		 *		MoveMethod (in)   - Starting point for the file pointer move
		 *		ret (return)      - Function return status (NTSTATUS)
		 */
		public static UInt32 SetFilePointer(IntPtr FileHandle, Int64 ByteOffset, UInt32 MoveMethod)
		{
			if (MoveMethod > FILE_END)
				return 0xc00000f1;

			IO_STATUS_BLOCK IoStatusBlock;
			Byte[] FileInformation;

			const UInt32 LongSize = sizeof(Int64);
			const UInt32 FILE_POSITION_INFORMATION = 14;
			FileInformation = new Byte[LongSize];
			// The current position is read even for FILE_BEGIN, so any query failure is returned
			// before anything is moved.
			UInt32 rc = NtQueryInformationFile(FileHandle, out IoStatusBlock, FileInformation, LongSize, FILE_POSITION_INFORMATION);

			if (rc == 0)
			{
				Int64 Position = BitConverter.ToInt64(FileInformation, 0);
				switch (MoveMethod)
				{
					case FILE_CURRENT:
						Position += ByteOffset;
						break;
					case FILE_BEGIN:
						Position = ByteOffset;
						break;
					case FILE_END:
						Int64 FileSize = 0;
						// For FILE_END, the new position is EndOfFile plus ByteOffset. For
						// example, a 1000-byte file and an offset of -10 give 990.
						rc = QueryFileSize(FileHandle, ref FileSize);
						if (rc != 0)
							return rc;
						Position = FileSize + ByteOffset;
						break;
					default:
						break;

				}
				// FilePositionInformation is a single 8-byte offset, so the Int64 is passed
				// directly. A negative result is left for the system to reject.
				rc = NtSetInformationFile(FileHandle, out IoStatusBlock, ref Position, LongSize, FILE_POSITION_INFORMATION);
			}
			return rc;
		}

		/**
		 *	Routine Description:
		 *		The QueryVolumeInformation function returns specified information about the volume associated with the file handle.
		 *	Description:
		 *		echo NtQueryVolumeInformationFile(handle, out IO_STATUS_BLOCK iosb, byte[] FileInformation, FileInformationLength, FileInformationClass);
		 *	Arguments:
		 *		FileHandle                     (in) - Handle to the device
		 *		BytesPerSector                 (out)- Retrieves the number of bytes per sector
		 *		SectorsPerAllocationUnit       (out)- Retrieves the number of sectors per allocation unit
		 *		BytesPerSectorForAtomicity     (out)- Retrieves the product of bytes per sector and sectors per allocation unit.
		 *	Others - See NTDDK
		 */
		public static UInt32 QueryVolumeInformation(IntPtr FileHandle, ref UInt32 BytesPerSector, ref UInt32 SectorsPerAllocationUnit, ref UInt32 BytesPerSectorForAtomicity)
		{
			IO_STATUS_BLOCK IoStatusBlock;
			Byte[] FileInformation;

			const UInt32 FileInformationClass = 3;
			FileInformation = new Byte[24];
			UInt32 rc = NtQueryVolumeInformationFile(FileHandle, out IoStatusBlock, FileInformation, 24, FileInformationClass);

			if (rc == 0)
			{
				// FileFsSizeInformation (class 3) has two 8-byte unit counts at offsets 0 and 8,
				// then SectorsPerAllocationUnit at 16 and BytesPerSector at 20.
				SectorsPerAllocationUnit = BitConverter.ToUInt32(FileInformation, 16);
				BytesPerSector = BitConverter.ToUInt32(FileInformation, 20);

				// This is the cluster size. For example, 8 sectors × 512 bytes gives 4096.
				BytesPerSectorForAtomicity = BytesPerSector * SectorsPerAllocationUnit;
			}

			return rc;
		}

		/**
		 *	Routine Description:
		 *		The QuerySystemInformation function retrieves information about the computer system.
		 *	Decription:
		 *		NtQuerySystemInformation (SystemBasicInformation, SYSTEM_BASIC_INFORMATIO...)
		 *	Arguments:
		 *		PageSize (out) - Receives the page size.
		 *		NumberofPhysicalPages
		 *		AllocationGranularity
		 *	returns the NTSTATUS of the query.
		 */
		public static UInt32 QuerySystemInformation(ref UInt32 PageSize, ref UInt32 AllocationGranularity, ref UInt32 NumberOfPhysicalPages)
		{
			UInt32 SystemInformationClass = 0;
			UInt32 SystemInformationLength;
			// SYSTEM_BASIC_INFORMATION is 44 bytes on x86 and 64 bytes on x64 because of its
			// pointer-sized fields. The same variable then receives the returned length.
			if (IntPtr.Size == 8)
			{
				SystemInformationLength = 64;
			}
			else
			{
				SystemInformationLength = 44;
			}

			SYSTEM_BASIC_INFORMATION SystemInformation = new SYSTEM_BASIC_INFORMATION();
			UInt32 rc = NtQuerySystemInformation(SystemInformationClass, ref SystemInformation, (uint)SystemInformationLength, ref SystemInformationLength);

			if (rc == 0)
			{
				NumberOfPhysicalPages = SystemInformation.NumberOfPhysicalPages;
				AllocationGranularity = SystemInformation.AllocationGranularity;
				PageSize = SystemInformation.PageSize;
			}

			return rc;
		}

		/**
		 * Routine Description:
		 *		queryProcessId function retrieves the unique process id from handle.
		 * Arguments:
		 *		h (in)  - Specifies the process to retrieve information about.
		 *		UniqueProcessId (out) - Receives the unique process id.
		 */
		private static UInt32 QueryProcessId(IntPtr ProcessHandle, out UInt32 UniqueProcessId)
		{
			UniqueProcessId = 0;

			UInt32 ProcessInformationClass = 0;
			UInt32 ProcessInformationLength;
			if (IntPtr.Size == 8)
			{
				// PROCESS_BASIC_INFORMATION is six pointer-sized slots: 48 bytes on x64 and 24 on
				// x86.
				ProcessInformationLength = 48;
			}
			else
			{
				ProcessInformationLength = 24;
			}

			PROCESS_BASIC_INFORMATION ProcessInformation = new PROCESS_BASIC_INFORMATION();
			UInt32 rc = NtQueryInformationProcess(ProcessHandle, ProcessInformationClass, ref ProcessInformation, ProcessInformationLength, ref ProcessInformationLength);

			if (rc == 0)
				UniqueProcessId = (UInt32)ProcessInformation.UniqueProcessId;

			return rc;
		}

		/**
		 *	Routine Description:
		 *		The RtlGetVersion function return version information about the currently running operating system.
		 *	NtDll Import:
		 *	NTSYSAPI NTSTATUS NTAPI RtlGetVersion( PRTL_OSVERSIONINFOW lpVersionInformation);
		 */
		static UInt32 RtlGetVersion(ref OSVERSIONINFOEXW lpVersionInformation)
		{
			// Sizes below 148 are rejected with STATUS_BUFFER_OVERFLOW without calling the system.
			// The status returned by RtlGetVersion itself is not passed on.
			if (lpVersionInformation.dwOSVersionInfoSize < 148)
			{
				return WinNT.STATUS_BUFFER_OVERFLOW;
			}
			RtlGetVersionExW(ref lpVersionInformation);
			return WinNT.STATUS_SUCCESS;
		}

		static UInt32 RtlGetVersion(ref OSVERSIONINFOW lpVersionInformation)
		{
			if (lpVersionInformation.dwOSVersionInfoSize < 148)
			{
				return WinNT.STATUS_BUFFER_OVERFLOW;
			}
			RtlGetVersionW(ref lpVersionInformation);
			return WinNT.STATUS_SUCCESS;
		}

		/**
		 *	Routine Description:
		 *		The NtGetVersion function returns the major and minor version numbers of the operating system on the computer. 
		 *	The major version number is written to the second byte of the Version variable, the minor version number to the low byte.
		 */
		public static UInt32 NtGetVersion(out UInt32 Version)
		{
			OSVERSIONINFOEXW VersionInformation = new OSVERSIONINFOEXW();

			// 284 is the size written into the structure header and passes the 148 check in
			// RtlGetVersion.
			VersionInformation.dwOSVersionInfoSize = 284;

			RtlGetVersion(ref VersionInformation);
			UInt32 MajorVersion = VersionInformation.dwMajorVersion;
			UInt32 MinorVersion = VersionInformation.dwMinorVersion;
			// Major goes into the second byte and minor into the low byte. For example, 6.1 gives
			// 0x0601 and 10.0 gives 0x0A00. The result is always 0, even if the version call was
			// skipped or failed.
			MajorVersion = MajorVersion << 8;
			MajorVersion |= MinorVersion;
			Version = MajorVersion & 0xffffffff;
			return 0;
		}

		/**
		 *	Routine Description:
		 *		NtGetVersionA02 function retrieves the operating system version (major version*2^8+minor version) into 32-bit UInt32 Version variable.
		 *	Based: actually it calls RtlGetVersion 
		 */
		public static UInt32 NtGetVersionA02(out UInt32 Version)
		{
			OSVERSIONINFOW VersionInformation = new OSVERSIONINFOW();
			VersionInformation.dwOSVersionInfoSize = 148;

			RtlGetVersion(ref VersionInformation);
			UInt32 MajorVersion = VersionInformation.dwMajorVersion;
			UInt32 MinorVersion = VersionInformation.dwMinorVersion;
			MajorVersion = MajorVersion << 8;
			MajorVersion |= MinorVersion;
			Version = MajorVersion & 0xffffffff;
			return 0;
		}
	}
}
