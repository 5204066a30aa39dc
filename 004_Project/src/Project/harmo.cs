/*
 * Reads a whole file into a pagefile-backed memory section using the native NT file calls. A
 * background thread then copies that data back and forth between two such sections a chosen number
 * of times at a fixed pace, and the data is written back out from whichever section received it
 * last. LoadFile must run first: it sizes and fills the buffers, stores the file length, and
 * records the pointer width that SaveFile and StartCleanup later branch on. Harmonize starts the
 * worker and returns at once, so callers poll ProgressValue and JobInProgress, set QueryStop to
 * end after the current pass, and call SaveFile once the worker is done. Failures come back as a 0
 * return, and many paths also fill LastError and its text through Win32error. Smaller helpers
 * rename or delete files, launch a companion executable, store and compare an executable's write
 * time in the registry, and hold or probe a named mutex.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.IO;
using System.Security.Principal;
using System.Threading;
using Microsoft.Win32;

namespace Project
{
    /// <summary>
    /// All state is static, so there is one file, one pair of buffers and one worker per process,
    /// and every public method works on that shared state.
    /// </summary>
    static class Harmo
    {
        /// <summary>
        /// Sequential layout lets this struct be passed by reference to NtOpenFile and NtCreateFile
        /// with its fields in native order. Only Length and ObjectName are filled in. The root
        /// directory stays zero, so the name must be a full NT path.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct OBJECT_ATTRIBUTES
        {
            /// <summary>
            /// Must hold sizeof(OBJECT_ATTRIBUTES) for the current process width. The load and save
            /// methods set it that way.
            /// </summary>
            public Int32 Length;
            public IntPtr RootDirectory;
            public IntPtr ObjectName;
            public UInt32 Attributes;       // Bitvector
            public IntPtr SecurityDescriptor;
            public IntPtr SecurityQualityOfService;
        }

        /// <summary>
        /// The NT calls fill this in. status is the NTSTATUS of the request.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct IO_STATUS_BLOCK
        {
            public UInt32 status;
            /// <summary>
            /// After a read or write, this holds the number of bytes actually transferred. The load
            /// and save loops advance their pointer and running total by it.
            /// </summary>
            public IntPtr information;
        }

        /// <summary>
        /// Length and MaximumLength count bytes, not characters. Buffer points at the text, and
        /// RtlInitUnicodeString fills all three.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct UNICODE_STRING
        {
            public UInt16 Length;
            public UInt16 MaximumLength;
            public IntPtr Buffer;
        }

        /////////////////////////////////////////////////
        //
        // windows constants (#defines)
        //
        private const string LOCAL_CLEAN = "clean.exe";
        private const string LOCAL_AUDIOGUI = "audiogui.exe";
        
        // File I/O

        private const int INVALID_HANDLE_VALUE = -1;
        private const int ERROR_ALREADY_EXISTS = 183;

        // File Mapping
        private const int FILE_MAP_WRITE = 0x0002;
        /// <summary>
        /// The target length in milliseconds of one pass in ThreadHarmonizer, measured from the
        /// start of the pass. It is also the cap used to spot a wrapped unsigned wait.
        /// </summary>
        private const int HARMONIZATION_TIME = 4940;
        private const UInt32 SEC_COMMIT = 0x8000000;
        private const UInt32 SEC_NOCACHE = 0x10000000;
        private const UInt32 PAGE_READWRITE = 0x00000004;

        // CreateFile
        private const int FILE_READ_DATA = (0x0001);
        private const int FILE_READ_ATTRIBUTES = (0x0080);
        private const int FILE_WRITE_DATA = (0x0002);
        private const int FILE_SHARE_READ = 0x00000001;
        private const int FILE_SHARE_WRITE = 0x00000002;
        private const int CREATE_ALWAYS = 2;
        private const int OPEN_EXISTING = 3;
        private const int FILE_ATTRIBUTE_ARCHIVE = 32;
        private const int FILE_ATTRIBUTE_NORMAL = 0x00000080;
        private const int FILE_BEGIN = 0;
        private const int FILE_CURRENT = 1;
        private const int FILE_END = 2;

        // CreateProcess
        private const int STARTF_USESHOWWINDOW = 0x00000001;
        private const int SW_HIDE = 0;
        private const int SW_NORMAL = 1;

        // NtDLL

        private const Int32 FILE_SYNCHRONOUS_IO_NONALERT = 0x00000020;
        private const Int32 FILE_NON_DIRECTORY_FILE      = 0x00000040;
        private const Int32 SYNCHRONIZE                  = 0x00100000;
        private const Int32 FILE_SUPERSEDE               = 0x00000000;

        /////////////////////////////////////////////////
        // 
        // Kernel32.dll Win32 (Windows API functions) 
        //
        [DllImport("kernel32.dll", EntryPoint = "CreateFile", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr CreateFile(string lpFileName, Int32 dwDesiredAccess, Int32 dwShareMode,
                                      Int32 lpSecurityAttributes, Int32 dwCreationDisposition,
                                       Int32 dwFlagsAndAttributes, Int32 hTemplateFile);

        [DllImport("kernel32.dll", EntryPoint = "ReadFile", SetLastError = true)]
        private static extern Int32 ReadFile(IntPtr hFile, IntPtr lpBuffer,
                                            UInt32 nNumberOfBytesToRead,
                                            out UInt32 lpNumberOfBytesRead, Int32 lpOverlapped);

        [DllImport("kernel32.dll", EntryPoint = "MoveFile", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern Int32 MoveFile(string lpExistingFileName, string lpNewFileName);

        [DllImport("kernel32.dll", EntryPoint = "DeleteFile", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern Int32 DeleteFile(string lpFileName);

        [DllImport("kernel32.dll", EntryPoint = "SetFilePointerEx", SetLastError = true)]
        private static extern Int32 SetFilePointerEx(IntPtr hFile, Int64 liDistanceToMove,ref Int64 lpNewFilePointer, Int32 dwMoveMethod);

        [DllImport("kernel32.dll", EntryPoint = "GetFileSizeEx", SetLastError = true)]
        private static extern Int32 GetFileSizeEx(IntPtr hFile,ref Int64 lpFileSize);

        [DllImport("kernel32.dll", EntryPoint = "CloseHandle", SetLastError = true)]
        private static extern Int32 CloseHandle(IntPtr hObject);

        /// <summary>
        /// Returns milliseconds as a UInt32. The worker subtracts two readings in an unchecked
        /// block, so the difference stays correct even when the counter wraps between them.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "GetTickCount")]
        private static extern UInt32 GetTickCount();

        /// <summary>
        /// Passing 0 for alertable makes this a plain sleep that queued APCs cannot cut short.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "SleepEx")]
        private static extern Int32 SleepEx(UInt32 dwMilliseconds, Int32 alertable);

        // File Map

        [DllImport("kernel32.dll", EntryPoint = "CreateFileMapping", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr CreateFileMapping(IntPtr hFile, IntPtr lpAttributes, UInt32 flProtect, UInt32 dwMaximumSizeHigh, UInt32 dwMaximumSizeLow, string lpName);

        [DllImport("kernel32.dll", EntryPoint = "MapViewOfFile", SetLastError = true)]
        private static extern IntPtr MapViewOfFile(IntPtr hFileMappingObject, Int32 dwDesiredAccess, UInt32 dwFileOffsetHigh, UInt32 dwFileOffsetLow, Int64 dwNumberOfBytesToMap);

        [DllImport("kernel32.dll", EntryPoint = "UnmapViewOfFile", SetLastError = true)]
        private static extern Int32 UnmapViewOfFile(IntPtr lpBaseAddress);

        [DllImport("kernel32.dll", EntryPoint = "CreateProcess", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern Int32 CreateProcess(string lpApplicationName, string lpCommandLine, IntPtr lpProcessAttributes, IntPtr lpThreadAttributes,
                                            Int32 bInheritHandles, Int32 dwCreationFlags, IntPtr lpEnvironment, string lpCurrentDirectory,
                                            [In] ref STARTUPINFO lpStartupInfo, out PROCESS_INFORMATION lpProcessInformation);

        /// <summary>
        /// CreateProcess returns a process handle and a thread handle here. The caller owns both
        /// and must close them.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct PROCESS_INFORMATION
        {
            public IntPtr hProcess;
            public IntPtr hThread;
            public Int32 dwProcessId;
            public Int32 dwThreadId;
        }

        /// <summary>
        /// cb must be set to the native size of this structure before CreateProcess is called.
        /// StartCleanup sets it by pointer width.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct STARTUPINFO
        {
            public Int32 cb;
            public string lpReserved;
            public string lpDesktop;
            public string lpTitle;
            public Int32 dwX;
            public Int32 dwY;
            public Int32 dwXSize;
            public Int32 dwYSize;
            public Int32 dwXCountChars;
            public Int32 dwYCountChars;
            public Int32 dwFillAttribute;
            public Int32 dwFlags;
            public Int16 wShowWindow;
            public Int16 cbReserved2;
            public IntPtr lpReserved2;
            public IntPtr hStdInput;
            public IntPtr hStdOutput;
            public IntPtr hStdError;
        }

        /// <summary>
        /// With SetLastError, a caller can read ERROR_ALREADY_EXISTS from Marshal.GetLastWin32Error
        /// when the named mutex already existed. The returned handle is then a second handle to
        /// that existing mutex.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "CreateMutex", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr CreateMutex(IntPtr lpMutexAttributes,bool bInitialOwner, string lpName);

        [StructLayout(LayoutKind.Sequential)]
        public struct SYSTEMTIME
        {
            public Int16 wYear;
            public Int16 wMonth;
            public Int16 wDayOfWeek;
            public Int16 wDay;
            public Int16 wHour;
            public Int16 wMinute;
            public Int16 wSecond;
            public Int16 wMilliseconds;
        }

        /// <summary>
        /// Each time comes back as a 64-bit count of 100-nanosecond ticks in FILETIME form, the
        /// form DateTime.FromFileTime takes and the form stored in the registry.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "GetFileTime", SetLastError = true)]
        private static extern Int32 GetFileTime(IntPtr hFile, ref Int64 lpCreationTime, ref Int64 lpLastAccessTime, ref Int64 lpLastWriteTime);

        /////////////////////////////////////////////////
        // 
        // Ntdll.dll NT Native system programmer functions 
        //
        [DllImport("ntdll.dll", EntryPoint = "RtlMoveMemory")]
        private static extern void RtlMoveMemory(IntPtr Destination, IntPtr Source, IntPtr Length);

        /// <summary>
        /// Used by the worker to clear a whole buffer after its contents have been copied to the
        /// other one.
        /// </summary>
        [DllImport("ntdll.dll", EntryPoint = "RtlZeroMemory")]
        private static extern void RtlZeroMemory(IntPtr Destination, IntPtr Length);

        /// <summary>
        /// Does not copy the text: the result's Buffer points at the source memory. That memory
        /// must therefore stay allocated until the open or create call has used the name.
        /// </summary>
        [DllImport("ntdll.dll", EntryPoint = "RtlInitUnicodeString")]
        private static extern void RtlInitUnicodeString(out UNICODE_STRING DestinationString,
                                                        IntPtr SourceString);

        /// <summary>
        /// Returns an NTSTATUS, where 0 means success. The 32-bit save path uses this import.
        /// </summary>
        [DllImport("ntdll.dll", EntryPoint = "NtCreateFile")]
        private static extern UInt32 NtCreateFile(out IntPtr FileHandle,
                                          UInt32 DesiredAccess,
                                          ref OBJECT_ATTRIBUTES ObjectAttributes,
                                          out IO_STATUS_BLOCK IoStatusBlock,
                                          IntPtr AllocationSize,
                                          UInt32 FileAttributes,
                                          UInt32 ShareAccess,
                                          UInt32 CreateDisposition,
                                          UInt32 CreateOptions,
                                          IntPtr EaBuffer,
                                          UInt32 EaLength);

        /// <summary>
        /// Returns an NTSTATUS, where 0 means success. The 32-bit load path uses this import.
        /// </summary>
        [DllImport("Ntdll.dll", EntryPoint = "NtOpenFile")]
        private static extern UInt32 NtOpenFile(out IntPtr FileHandle,
                                          UInt32 DesiredAccess,
                                          ref OBJECT_ATTRIBUTES ObjectAttributes,
                                          out IO_STATUS_BLOCK IoStatusBlock,
                                          UInt32 ShareAccess,
                                          UInt32 OpenOptions);

        /// <summary>
        /// With a handle opened for synchronous I/O and a null ByteOffset, each call continues from
        /// the file's current position. The load loop relies on this instead of passing offsets.
        /// </summary>
        [DllImport("Ntdll.dll", EntryPoint = "NtReadFile")]
        private static extern UInt32 NtReadFile(IntPtr FileHandle,
                                          IntPtr Event,
                                          IntPtr ApcRoutine,
                                          IntPtr ApcContext,
                                          out IO_STATUS_BLOCK IoStatusBlock,
                                          IntPtr Buffer,
                                          UInt32 Length,
                                          IntPtr ByteOffset,
                                          IntPtr Key);

        [DllImport("ntdll.dll", EntryPoint = "NtWriteFile")]
        private static extern UInt32 NtWriteFile(IntPtr FileHandle,
                                          IntPtr Event,
                                          IntPtr ApcRoutine,
                                          IntPtr ApcContext,
                                          out IO_STATUS_BLOCK IoStatusBlock,
                                          IntPtr Buffer,
                                          UInt32 Length,
                                          IntPtr ByteOffset,
                                          IntPtr Key);

        [DllImport("Ntdll.dll", EntryPoint = "NtClose")]
        private static extern UInt32 NtClose(IntPtr Handle);

        /// <summary>
        /// Turns an NTSTATUS into the Win32 error code that Win32error can describe.
        /// </summary>
        [DllImport("ntdll.dll", EntryPoint = "RtlNtStatusToDosError")]
        private static extern UInt32 RtlNtStatusToDosError(UInt32 Status);

        /////////////////////////////////////////////////
        // 
        // 64 bit Nt functions
        //
        [DllImport("ntdll.dll", EntryPoint = "NtCreateFile")]
        private static extern Int64 NtCreateFile64(out IntPtr FileHandle,
                                          Int64 DesiredAccess,
                                          ref OBJECT_ATTRIBUTES ObjectAttributes,
                                          out IO_STATUS_BLOCK IoStatusBlock,
                                          Int64 AllocationSize,
                                          Int64 FileAttributes,
                                          Int64 ShareAccess,
                                          Int64 CreateDisposition,
                                          Int64 CreateOptions,
                                          Int64 EaBuffer,
                                          Int64 EaLength);

        /// <summary>
        /// Like the other 64-suffixed imports, this binds to the same export as its 32-bit twin but
        /// widens every argument to Int64. On x64 each argument fills a full 8-byte register or
        /// stack slot, so the callee still finds each value where it expects it.
        /// </summary>
        [DllImport("ntdll.dll", EntryPoint = "NtOpenFile")]
        private static extern Int64 NtOpenFile64(out IntPtr FileHandle,
                                          Int64 DesiredAccess,
                                          ref OBJECT_ATTRIBUTES ObjectAttributes,
                                          out IO_STATUS_BLOCK IoStatusBlock,
                                          Int64 ShareAccess,
                                          Int64 OpenOptions);

        [DllImport("ntdll.dll", EntryPoint = "NtReadFile")]
        private static extern Int64 NtReadFile64(IntPtr FileHandle,
                                          Int64 Event,
                                          Int64 ApcRoutine,
                                          Int64 ApcContext,
                                          out IO_STATUS_BLOCK IoStatusBlock,
                                          Int64 Buffer,
                                          Int64 Length,
                                          Int64 ByteOffset,
                                          Int64 Key);

        [DllImport("ntdll.dll", EntryPoint = "NtWriteFile")]
        private static extern Int64 NtWriteFile64(IntPtr FileHandle,
                                          Int64 Event,
                                          Int64 ApcRoutine,
                                          Int64 ApcContext,
                                          out IO_STATUS_BLOCK IoStatusBlock,
                                          Int64 Buffer,
                                          Int64 Length,
                                          Int64 ByteOffset,
                                          Int64 Key);

        /// <summary>
        /// The 64-bit paths call SleepEx through this import instead of the kernel32 one.
        /// </summary>
        [DllImport("KernelBase.dll", EntryPoint = "SleepEx")]
        private static extern Int64 SleepEx64(Int64 dwMilliseconds, Int64 alertable);

        /// <summary>
        /// The first mapping and its view. LoadFile reads the file into uMem1, and the worker
        /// copies between it and uMem2.
        /// </summary>
        private static IntPtr uHmap1 = IntPtr.Zero;
        private static IntPtr uMem1 = IntPtr.Zero;
        /// <summary>
        /// The second mapping and its view. Each is the same size as the first.
        /// </summary>
        private static IntPtr uHmap2 = IntPtr.Zero;
        private static IntPtr uMem2 = IntPtr.Zero;
        /// <summary>
        /// Points at whichever view holds the current copy of the data. CreateBuffer sets it to
        /// uMem1, the worker flips it after each pass, and SaveFile writes from it.
        /// </summary>
        private static IntPtr uMemActive = IntPtr.Zero;
        /// <summary>
        /// The byte size of each mapping, kept as an IntPtr because the Rtl memory calls take their
        /// length that way.
        /// </summary>
        private static IntPtr uBufferSize = IntPtr.Zero;
        /// <summary>
        /// Set by the load path from the open file. The save path writes exactly this many bytes,
        /// so any padding beyond it in the buffer is never written.
        /// </summary>
        private static Int64 uFileSize = 0;
        /// <summary>
        /// Set by Harmonize and read by the worker thread as its pass count.
        /// </summary>
        private static Int32 uLoopCount = 0;
        /// <summary>
        /// A percentage from 0 to 100, written by SetProgressValue during saves and by the worker
        /// during passes.
        /// </summary>
        private static Int32 uProgressValue = 0;

        /// <summary>
        /// Query stop
        /// </summary>
        private static bool uQueryStop = false;
        /// <summary>
        /// Set true around each public operation, and by the worker for the length of its run.
        /// </summary>
        private static bool uJobInProgress = false;
        /// <summary>
        /// StartCleanup launches its executable only when this is true.
        /// </summary>
        private static bool uCleanUp = false;

        /// <summary>
        /// Track the last error condition
        /// </summary>
        private static int uLastError = 0;

        /// <summary>
        /// Filled by the LastError setter, or directly through the LastErrorDescription property.
        /// </summary>
        private static string uLastErrorDescription = "";

        /// <summary>
        /// True - 64 bit, False - 32 bit
        /// </summary>
        private static bool uIs64 = true;
        /// <summary>
        /// Exactly one of uIs64 and uIs86 is true once LoadFile has run. Before that, only uIs64 is
        /// true.
        /// </summary>
        private static bool uIs86 = false;

        /// <summary>
        /// The handle DisablePlayer keeps open, held until EnablePlayer closes it.
        /// </summary>
        private static IntPtr uMutex = IntPtr.Zero;

        /// <summary>
        /// While true, PlayerIsRunning returns false at once, because this process itself holds the
        /// mutex and the check would otherwise see it.
        /// </summary>
        private static bool uPlayerIsDisabled = false;

        /// <summary>
        /// Read this while a save or a worker run is in progress to follow how far it has got.
        /// </summary>
        public static int ProgressValue
        {
            get { return uProgressValue; }
        }

        /// <summary>
        /// The worker checks this only after a full pass finishes, so a stop can take up to one
        /// pass length (about 4.9 s) to take effect.
        /// </summary>
        public static bool QueryStop
        {
            set { uQueryStop = value; }
        }

        public static bool JobInProgress
        {
            get { return uJobInProgress; }
        }

        public static bool CleanUp
        {
            set { uCleanUp = value; }
        }

        /// <summary>
        /// Setting a code also refreshes LastErrorDescription, so the two always describe the same
        /// error unless LastErrorDescription is set on its own afterwards.
        /// </summary>
        public static int LastError
        {
            get { return uLastError; }
            set
            {
                uLastError = value;
                string p;
                // Win32error returns 1 only when the system has text for the code. Otherwise the
                // fallback names the bare number.
                if(Win32error.GetErrorDescription(uLastError,out p) == 1)
                {
                    uLastErrorDescription = p;
                }
                else 
                { 
                    uLastErrorDescription = "Unspecified error number: " + uLastError.ToString(); 
                }
            }
        }

        public static string LastErrorDescription
        {
            get { return uLastErrorDescription; }
            set { uLastErrorDescription = value; }
        }

        /// <summary>
        /// Returns 1 once both mappings exist and are mapped. Each is sized to the file rounded up
        /// to an even number of 4608-byte blocks, and always strictly larger than the file.
        /// </summary>
        private static Int32 CreateBuffer(Int64 fileSize)
        {
            // Releases the buffers from any earlier load, so repeated loads do not stack up
            // mappings.
            FreeMemory();
            Int64 sectors = 0;
            // 8 * 24 * 24 is 4608, so the buffer is sectors * 4608 bytes. For a 10,000-byte file:
            // 10000 / 4608 = 2, plus one makes 3, which is odd and becomes 4, giving 4 * 4608 =
            // 18,432 bytes.
            sectors = fileSize / 4608;
            sectors++;
            if ((sectors & 0x1) != 0) sectors++;
            // An exact multiple still gains a block: 9,216 bytes gives 2, then 3, then 4 blocks.
            Int64 lengthBytes = (sectors * 8) * 24 * 24;
            UInt64 tmp = (UInt64)lengthBytes;
            // CreateFileMapping takes the size as separate low and high 32-bit halves. s1 is the
            // low half and s2 the high half, which is nonzero only for buffers of 4 GiB or more.
            UInt32 s1 = (UInt32)(tmp & 0xFFFFFFFF);
            UInt32 s2 = (UInt32)(tmp >> 32);
            
            // INVALID_HANDLE_VALUE as the file handle makes this a section backed by the paging
            // file, whose pages start zeroed. The protection flags are distinct bits, so adding
            // them gives the same value as OR-ing them.
            uHmap1 = CreateFileMapping((IntPtr)INVALID_HANDLE_VALUE, IntPtr.Zero, PAGE_READWRITE + SEC_COMMIT + SEC_NOCACHE,
                                           s2, s1, "Local\\" + "3C21844");
            // A length of 0 maps the whole section.
            uMem1 = MapViewOfFile(uHmap1, FILE_MAP_WRITE, 0, 0, 0);
            // Set before the check so that a fresh load always starts with uMem1 as the active
            // buffer.
            uMemActive = uMem1;
            if(uMem1 == IntPtr.Zero) return 0;
            // Reads the first eight bytes and discards them, touching the view once before it is
            // used.
            Marshal.ReadInt64(uMem1);

            uHmap2 = CreateFileMapping((IntPtr)INVALID_HANDLE_VALUE, IntPtr.Zero, PAGE_READWRITE + SEC_COMMIT + SEC_NOCACHE,
                                           s2, s1, "Local\\" + "4C21844");
            uMem2 = MapViewOfFile(uHmap2, FILE_MAP_WRITE, 0, 0, 0);
            if(uMem2 == IntPtr.Zero) return 0;
            Marshal.ReadInt64(uMem2);

            // Set only after both views exist. The worker copies and zeroes exactly this many
            // bytes in each.
            uBufferSize = (IntPtr)lengthBytes;
            // Returns 0 when a mapping or its view can't be made; GetLastWin32Error tells why.
            return 1;
        }

        /// <summary>
        /// Each view is unmapped before its mapping handle is closed. Every pointer is reset to
        /// zero, so calling this twice, or before any load, is harmless.
        /// </summary>
        public static void FreeMemory()
        {
            if(uMem2 != IntPtr.Zero)
            {
                UnmapViewOfFile(uMem2);
                uMem2 = IntPtr.Zero;
            }
            if(uHmap2 != IntPtr.Zero)
            {
                CloseHandle(uHmap2);
                uHmap2 = IntPtr.Zero;
            }
            if(uMem1 != IntPtr.Zero)
            {
                UnmapViewOfFile(uMem1);
                uMem1 = IntPtr.Zero;
            }
            if(uHmap1 != IntPtr.Zero)
            {
                CloseHandle(uHmap1);
                uHmap1 = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Returns 1 immediately when CleanUp was not set. Otherwise it returns 0 if the executable
        /// is missing or cannot be started, and 1 once it has started; it does not wait for the new
        /// process.
        /// </summary>
        public static int StartCleanup()
        {
            if(!uCleanUp) return 1;

            string p = Application.ExecutablePath;
            // The executable is looked for in the same folder as the running program.
            p = Path.GetDirectoryName(p) + "\\" + "clean.exe";
            if(!File.Exists(p)) return 0;
            PROCESS_INFORMATION pi = new PROCESS_INFORMATION();
            STARTUPINFO si = new STARTUPINFO();
            // 68 and 104 are the native sizes of STARTUPINFO for 32-bit and 64-bit processes. They
            // depend on the flags LoadFile sets, so with no earlier load the 64-bit value is used.
            if(uIs86)
            {
                si.cb = 68;
            }
            if(uIs64)
            {
                si.cb = 104;
            }
            
            // Together with SW_NORMAL, this shows the new process's window in its normal state.
            si.dwFlags = STARTF_USESHOWWINDOW;
            si.wShowWindow = SW_NORMAL;
            // CreateProcess returns a nonzero BOOL on success; this code accepts only 1.
            if(CreateProcess(p,null,IntPtr.Zero,IntPtr.Zero, 0, 0, IntPtr.Zero, null, ref si, out pi) != 1) 
            {
                return 0;
            }
            // The new process keeps running. Closing these handles only drops this process's
            // references to it.
            CloseHandle(pi.hProcess);
            CloseHandle(pi.hThread);
            return 1;
         }

        /// <summary>
        /// Chooses the native call path from IntPtr.Size and records that choice in uIs64 and uIs86
        /// for SaveFile and StartCleanup. It returns the chosen loader's result, with 1 for
        /// success.
        /// </summary>
        public static int LoadFile(string fileName)
        {
            Int32 retVal = 0;

            // JobInProgress is true for the whole load, which runs on the caller's thread.
            uJobInProgress = true;
            switch(IntPtr.Size)
            {
                case 4:
                    uIs64 = false;
                    uIs86 = true;
                    retVal = LoadFile86(fileName);
                    break;
                case 8:
                    uIs64 = true;
                    uIs86 = false;
                    retVal = LoadFile64(fileName);
                    break;
            }
            uJobInProgress = false;
            return retVal;
        }
        // 64 bit
        private static unsafe Int32 LoadFile64(string fileName)
        {
            // Opens the file for shared reading, sizes the buffers from it, and reads it into
            // uMem1 in chunks of about 1/24 of its length. Returns 1 when every byte has been
            // read.
            UNICODE_STRING uStr;

            // Prefixing the path with \??\ turns a Win32 absolute path into the NT form that
            // NtOpenFile resolves. The unmanaged copy has to live until the open returns, because
            // the UNICODE_STRING only points at it.
            RtlInitUnicodeString(out uStr, Marshal.StringToHGlobalUni("\\??\\" + fileName));

             // Create device pointer
            IntPtr objHandle = IntPtr.Zero;

            // Create object attribute structure
            OBJECT_ATTRIBUTES objAttribs = new OBJECT_ATTRIBUTES();

            // Create iostat structure to record status of the operation
            IO_STATUS_BLOCK ioStatus = new IO_STATUS_BLOCK();

            // Initialise the OBJECT_ATTRIBUTES structure
            objAttribs.ObjectName = (IntPtr)(UNICODE_STRING*)&uStr;
            // sizeof needs the unsafe context. It gives 48 bytes in a 64-bit process and 24 in a
            // 32-bit one.
            objAttribs.Length = sizeof(OBJECT_ATTRIBUTES);

            // Create file

            Int64 createOptions = FILE_SYNCHRONOUS_IO_NONALERT | FILE_NON_DIRECTORY_FILE;
            // Synchronous, non-alertable I/O needs SYNCHRONIZE access. FILE_NON_DIRECTORY_FILE
            // makes the open fail if the path names a directory.
            Int64 desiredAccess = FILE_READ_DATA | SYNCHRONIZE;
            Int64 opnStatus;
            // FILE_SHARE_READ lets others read the file while it is loaded but refuses writers
            // during the read.
            opnStatus = NtOpenFile64(out objHandle, 
                                      desiredAccess,
                                      ref objAttribs, out ioStatus,
                                      FILE_SHARE_READ,
                                      createOptions);
            // The name is read by the open only: its unmanaged copy is freed here.
            Marshal.FreeHGlobal(uStr.Buffer);

            // Any nonzero NTSTATUS is treated as failure, warnings included.
            if(opnStatus != 0)
            {
                // The NTSTATUS is turned into the Win32 error it stands for, the kind of number
                // LastError looks up.
                LastError = (int)RtlNtStatusToDosError((UInt32)opnStatus);
                return 0;
            }
            // Create file finishes here
            
            GetFileSizeEx(objHandle,ref uFileSize);

            // CreateBuffer leaves the Win32 error of whichever mapping call failed, and that error
            // is captured here before the handle is closed.
            if(CreateBuffer(uFileSize) == 0)
            {
                LastError = Marshal.GetLastWin32Error();
                NtClose(objHandle);
                return 0;
            }
            
            Int64 retOpn = 0;
            unchecked
            {
                Int64 totalBytesRead = 0;
                // The destination pointer is kept as a plain integer so it can be advanced by the
                // byte count of each read.
                Int64 bufferAddress = (Int64)(IntPtr)uMem1;
                Int64 bytesToRead = 0;
                // The chunk is (size / 3) / 64 * 8, roughly 1/24 of the file and a multiple of 8.
                // For 10,000 bytes: 3,333, then 416, then 52, then 416. That takes 25 reads, the
                // last one clamped to 16 bytes.
                bytesToRead = uFileSize / 3;
                bytesToRead = bytesToRead >> 3;
                bytesToRead = bytesToRead >> 3;
                bytesToRead = bytesToRead << 3;
                // Files under 192 bytes give a chunk of 0, so they are read in a single request.
                if(bytesToRead == 0) bytesToRead = uFileSize;
                SleepEx64(127, 0);
                do
                {
                    // The last request is cut back to the bytes that remain, so the loop never
                    // asks for more than the file holds.
                    if((totalBytesRead + bytesToRead) > uFileSize)
                    {
                        bytesToRead = uFileSize - totalBytesRead;
                    }
                    // The event, APC and key arguments are zero, and the offset is null. Each call
                    // therefore blocks and continues from the current file position.
                    retOpn = NtReadFile64(objHandle, 
                                          0, 
                                          0, 
                                          0, 
                                          out ioStatus, 
                                          bufferAddress, 
                                          bytesToRead, 
                                          0, 
                                          0);

                    // A failing read closes the handle and returns 0, leaving LastError as it was.
                    if(retOpn != 0)
                    {
                        NtClose(objHandle);
                        return 0;
                    }
                    // The loop advances by what was actually read, so a short read is followed by
                    // another request for the rest.
                    Int64 iOops = (Int64)(IntPtr)ioStatus.information;
                    totalBytesRead += iOops;
                    bufferAddress += iOops;
                }
                while(totalBytesRead != uFileSize);
                SleepEx64(127, 0);
                // The handle is closed once every byte has been read. The data stays in uMem1,
                // which is also uMemActive after CreateBuffer.
                NtClose(objHandle);
            }
            return 1;
        }

        //32 bit
        private static unsafe Int32 LoadFile86(string fileName)
        {
            // The 32-bit twin of LoadFile64, with the same steps and chunk sizes, working in
            // UInt32.
            UNICODE_STRING uStr;

            RtlInitUnicodeString(out uStr, Marshal.StringToHGlobalUni("\\??\\" + fileName));

             // Create device pointer
            IntPtr objHandle = IntPtr.Zero;

            // Create object attribute structure
            OBJECT_ATTRIBUTES objAttribs = new OBJECT_ATTRIBUTES();

            // Create iostat structure to record status of the operation
            IO_STATUS_BLOCK ioStatus = new IO_STATUS_BLOCK();

            // Initialise the OBJECT_ATTRIBUTES structure
            objAttribs.ObjectName = (IntPtr)(UNICODE_STRING*)&uStr;
            objAttribs.Length = sizeof(OBJECT_ATTRIBUTES);

            // Create file

            UInt32 createOptions = FILE_SYNCHRONOUS_IO_NONALERT | FILE_NON_DIRECTORY_FILE;
            UInt32 desiredAccess = FILE_READ_DATA | SYNCHRONIZE;
            UInt32 opnStatus;
            opnStatus = NtOpenFile(out objHandle, desiredAccess,
                                      ref objAttribs, out ioStatus, 
                                      FILE_SHARE_READ,
                                      createOptions);
            // The name is read by the open only: its unmanaged copy is freed here.
            Marshal.FreeHGlobal(uStr.Buffer);

            if(opnStatus != 0)
            {
                LastError = (int)RtlNtStatusToDosError(opnStatus);
                return 0;
            }
            // Create file finishes here
            
            GetFileSizeEx(objHandle,ref uFileSize);

            if(CreateBuffer(uFileSize) == 0)
            {
                LastError = Marshal.GetLastWin32Error();
                NtClose(objHandle);
                return 0;
            }

            UInt32 retOpn = 0;

            unchecked
            {
                UInt32 totalBytesRead = 0;
                // In a 32-bit process, pointers fit in 32 bits, so the address is kept and
                // advanced as a UInt32.
                UInt32 bufferAddress = (UInt32)(Int32)(IntPtr)uMem1;
                UInt32 bytesToRead = 0;
                // The size is cut to 32 bits before dividing. The 3, 64 and 8 steps then give the
                // same chunk as on the 64-bit path for any size under 4 GiB.
                bytesToRead = (UInt32)uFileSize / 3;
                bytesToRead = bytesToRead >> 3;
                bytesToRead = bytesToRead >> 3;
                bytesToRead = bytesToRead << 3;
                if(bytesToRead == 0) bytesToRead = (UInt32)uFileSize;
                SleepEx(127, 0);
                do
                {
                    // The sum is widened to Int64 only after the addition, which is done in 32
                    // bits.
                    if((Int64)(totalBytesRead + bytesToRead) > uFileSize)
                    {
                        bytesToRead = (UInt32)uFileSize - totalBytesRead;
                    }
                    retOpn = NtReadFile(objHandle, 
                                        IntPtr.Zero, 
                                        IntPtr.Zero, 
                                        IntPtr.Zero, 
                                        out ioStatus,
                                        (IntPtr)(Int64)bufferAddress, bytesToRead, 
                                        IntPtr.Zero, IntPtr.Zero);

                    if(retOpn != 0)
                    {
                        NtClose(objHandle);
                        return 0;
                    }
                    // information is pointer-sized, so here it is a 32-bit count of bytes read.
                    UInt32 iOops = (UInt32)(Int32)(IntPtr)ioStatus.information;
                    totalBytesRead += iOops;
                    bufferAddress += iOops;
                }
                while((Int64)totalBytesRead != uFileSize);
                SleepEx(127, 0);
                NtClose(objHandle);
            }
            return 1;
        }

        /*****************************************************************************/
        //
        //  SaveFile(fileName)
        //  Unicode version
        // 
        /*****************************************************************************/
        public static int SaveFile(string fileName)
        {
            // Returns 1 when every byte of the loaded length has been written. It returns 0 when
            // the file cannot be created or a write fails, and LastError is set in both cases.
            int retVal = 0;

            uJobInProgress = true;
            // Only the flags set by LoadFile decide the path. If LoadFile never ran, uIs64 is
            // still true by default, and the write comes from whatever uMemActive and uFileSize hold.
            if(uIs64) retVal = SaveFile64(fileName);
            if(uIs86) retVal = SaveFile86(fileName);
            uJobInProgress = false;
            return retVal;
        }

        /// <summary>
        /// Writes the buffer to the file and if failure
        /// then deletes the partial file
        /// </summary>
        public static unsafe int SaveFile64(string fileName)
        {
            // Creates or replaces the target with FILE_SUPERSEDE and writes uFileSize bytes from
            // uMemActive in the same chunk sizes the load used. Progress and window messages are
            // updated during the write.
            UNICODE_STRING uStr;
            RtlInitUnicodeString(out uStr, Marshal.StringToHGlobalUni("\\??\\" + fileName));
             
             // Create device pointer
            IntPtr objHandle = IntPtr.Zero;

            // Create object attribute structure
            OBJECT_ATTRIBUTES objAttribs = new OBJECT_ATTRIBUTES();

            // Create iostat structure to record status of the operation
            IO_STATUS_BLOCK ioStatus = new IO_STATUS_BLOCK();

            // Initialise the OBJECT_ATTRIBUTES structure
            objAttribs.ObjectName = (IntPtr)(UNICODE_STRING*)&uStr;
            objAttribs.Length = sizeof(OBJECT_ATTRIBUTES);

            // Create file
            Int64 desiredAccess = FILE_WRITE_DATA | SYNCHRONIZE;
            Int64 createOptions = FILE_SYNCHRONOUS_IO_NONALERT | FILE_NON_DIRECTORY_FILE;
            Int64 fileAttributes = FILE_ATTRIBUTE_NORMAL;
            // FILE_SUPERSEDE replaces any existing file at the path and creates one if there is
            // none.
            Int64 createDisposition = FILE_SUPERSEDE;
            Int64 output = 0;
            // A share access of 0 opens the file exclusively, so no other handle can open it until
            // it is closed.
            output = NtCreateFile64(out objHandle, 
                                    desiredAccess, 
                                    ref objAttribs, out ioStatus, 
                                    0, 
                                    fileAttributes, 
                                    0, 
                                    createDisposition,
                                    createOptions, 
                                    0, 
                                    0);
            Marshal.FreeHGlobal(uStr.Buffer);

            // A failed create returns before any write, and nothing is deleted.
            if(output != 0)
            {
                LastError = (int)RtlNtStatusToDosError((UInt32)output);
                return 0;
            }
            // Create file finishes here
            
            Int64 totalBytesRead = 0;
            // The write starts from the buffer the last pass left the data in and writes
            // uFileSize bytes of it.
            Int64 bufferAddress = (Int64)(IntPtr)uMemActive;
            Int64 bytesToWrite = 0;
            // The first progress update waits at least one second from the start of the write.
            Int64 tCount = (Int64)GetTickCount() + 1000;
            bytesToWrite = uFileSize / 3;
            bytesToWrite = bytesToWrite >> 3;
            bytesToWrite = bytesToWrite >> 3;
            bytesToWrite = bytesToWrite << 3;
            // Same chunk rule as the load: (size / 3) / 64 * 8, or the whole length when that is
            // 0.
            if(bytesToWrite == 0) bytesToWrite = uFileSize;
            SleepEx64(127, 0);
            do
            {
                if((totalBytesRead + bytesToWrite) > uFileSize)
                {
                    bytesToWrite = uFileSize - totalBytesRead;
                }
                output = NtWriteFile64(objHandle, 0, 0,
                                       0, out ioStatus, 
                                       bufferAddress, bytesToWrite, 
                                       0, 0);
                // A failed write closes the handle first, because the file cannot be deleted while
                // this exclusive handle is open.
                if(output != 0)
                {
                    LastError = (int)RtlNtStatusToDosError((UInt32)output);
                    NtClose(objHandle);
                    // Takes the Win32 path, without the \??\ prefix, and removes the partly
                    // written file.
                    DeleteFile(fileName);
                    return 0;
                }
                Int64 iOops = (Int64)(IntPtr)ioStatus.information;
                totalBytesRead += iOops;
                bufferAddress += iOops;
                // The progress and message work runs only while bytes remain. The final chunk goes
                // straight to the closing pause.
                if(totalBytesRead != uFileSize)
                {
                    // Each update resets the deadline to 680 ms ahead, so updates come at most
                    // about every 0.68 s.
                    if(GetTickCount() > tCount)
                    {
                        SetProgressValue(totalBytesRead,uFileSize);
                        Application.DoEvents();
                        // Application.DoEvents runs the calling thread's pending window messages
                        // in the middle of the write, so a form on that thread can repaint. It
                        // also means its event handlers can run before this method returns.
                        tCount = GetTickCount() + 680;
                    }
                }
                else 
                { 
                    // The loop ends here rather than at its condition, after a 127 ms pause.
                    SleepEx64(127, 0); 
                    break; 
                }
            }
            while(totalBytesRead != uFileSize);
            // Closing the handle ends the exclusive open of the new file.
            NtClose(objHandle);
            return 1;
        }

        /// <summary>
        /// The 32-bit twin of SaveFile64: the same create, chunking, progress and delete-on-failure
        /// steps, working in UInt32.
        /// </summary>
        public static unsafe int SaveFile86(string fileName)
        {
            UNICODE_STRING uStr;
            RtlInitUnicodeString(out uStr, Marshal.StringToHGlobalUni("\\??\\" + fileName));
             
             // Create device pointer
            IntPtr objHandle = IntPtr.Zero;

            // Create object attribute structure
            OBJECT_ATTRIBUTES objAttribs = new OBJECT_ATTRIBUTES();

            // Create iostat structure to record status of the operation
            IO_STATUS_BLOCK ioStatus = new IO_STATUS_BLOCK();

            // Initialise the OBJECT_ATTRIBUTES structure
            objAttribs.ObjectName = (IntPtr)(UNICODE_STRING*)&uStr;
            objAttribs.Length = sizeof(OBJECT_ATTRIBUTES);

            // Create file
            UInt32 DesiredAccess = FILE_WRITE_DATA | SYNCHRONIZE;
            UInt32 createOptions = FILE_SYNCHRONOUS_IO_NONALERT | FILE_NON_DIRECTORY_FILE;
            UInt32 FileAttributes = FILE_ATTRIBUTE_NORMAL;
            UInt32 CreateDisposition = FILE_SUPERSEDE;

            UInt32 output = 0;
            output = NtCreateFile(out objHandle, 
                                  DesiredAccess, 
                                  ref objAttribs, 
                                  out ioStatus, 
                                  IntPtr.Zero,
                                  FileAttributes, 
                                  0, 
                                  CreateDisposition,
                                  createOptions, 
                                  IntPtr.Zero, 
                                  0);
            Marshal.FreeHGlobal(uStr.Buffer);

            if(output != 0)
            {
                LastError = (int)RtlNtStatusToDosError(output);
                return 0;
            }
            // Create file finishes here
            
            UInt32 totalBytesRead = 0;
            // The active buffer's address fits in 32 bits in a 32-bit process.
            UInt32 bufferAddress = (UInt32)(Int64)(Int32)(IntPtr)uMemActive;
            UInt32 bytesToWrite = 0;
            // The deadline is a UInt32 compared with GetTickCount directly.
            UInt32 tCount = GetTickCount() + 1000;
            bytesToWrite = (UInt32)uFileSize / 3;
            bytesToWrite = bytesToWrite >> 3;
            bytesToWrite = bytesToWrite >> 3;
            bytesToWrite = bytesToWrite << 3;
            if(bytesToWrite == 0) bytesToWrite = (UInt32)uFileSize;
            SleepEx((uint)127, 0);
            do
            {
                // The sum is formed in 32 bits and only then widened for the comparison with the
                // stored length.
                if((Int64)(totalBytesRead + bytesToWrite) > uFileSize)
                {
                    bytesToWrite = (UInt32)uFileSize - totalBytesRead;
                }
                output = NtWriteFile(objHandle, IntPtr.Zero, IntPtr.Zero, 
                                     IntPtr.Zero, out ioStatus, 
                                     (IntPtr)(Int64)bufferAddress, bytesToWrite, 
                                     IntPtr.Zero, IntPtr.Zero);
                if(output != 0)
                {
                    LastError = (int)RtlNtStatusToDosError(output);
                    NtClose(objHandle);
                    DeleteFile(fileName);
                    return 0;
                }
                UInt32 iOops = (UInt32)(Int32)(IntPtr)ioStatus.information;
                totalBytesRead += iOops;
                bufferAddress += iOops;
                // The final write is detected by comparing the running total with the stored
                // length.
                if((Int64)totalBytesRead != uFileSize)
                {
                    if(GetTickCount() > tCount)
                    {
                        SetProgressValue(totalBytesRead,uFileSize);
                        Application.DoEvents();
                        tCount = GetTickCount() + 680;
                    }
                }
                else 
                { 
                    SleepEx((uint)127, 0); 
                    break; 
                }
            }
            while((Int64)totalBytesRead != uFileSize);
            NtClose(objHandle);
            return 1;
        }

        /// <summary>
        /// Passes MoveFile's BOOL straight through, so a nonzero result means success. On failure,
        /// the Win32 error is captured into LastError.
        /// </summary>
        public static int RenameFile(string existingFileName, string newFileName)
        {
            uJobInProgress = true;
            // The old name must exist. Whether an existing target name is replaced is decided by
            // MoveFile, not here.
            int retVal = MoveFile(existingFileName,newFileName);
            if(retVal == 0) 
            {
                LastError = Marshal.GetLastWin32Error();
            }
            uJobInProgress = false;
            return retVal;
        }

        /// <summary>
        /// Returns DeleteFile's BOOL unchanged and records the Win32 error when it is 0.
        /// </summary>
        public static int DelFile(string fileName)
        {
            uJobInProgress = true;
            int retVal = DeleteFile(fileName);
            if(retVal == 0) 
            {
                LastError = Marshal.GetLastWin32Error();
            }
            uJobInProgress = false;
            return retVal;
        }

        /// <summary>
        /// Starts the worker and returns 1 straight away, without waiting for any pass. Buffers
        /// must already hold a loaded file, because the worker copies between uMem1 and uMem2.
        /// </summary>
        public static int Harmonize(int loopCount)
        {
            uLoopCount = loopCount;
            // The pass count reaches the thread only through the static uLoopCount.
            Thread worker = new Thread(ThreadHarmonizer);
            worker.Name = "Optimizer";
            // BelowNormal priority lets the UI thread take precedence over the worker.
            worker.Priority = ThreadPriority.BelowNormal;
            worker.Start();
            return 1;
        }

        /// <summary>
        /// Makes sure the two-level key under the current user's Software key exists. CreateSubKey
        /// opens a key that already exists instead of failing.
        /// </summary>
        static int CreateKeys()
        {
            // The Software key is opened writable because creating subkeys under it needs write
            // access.
            RegistryKey softwareKey = Registry.CurrentUser.OpenSubKey("Software",true);
            softwareKey = softwareKey.CreateSubKey("Norsatra");
            softwareKey = softwareKey.CreateSubKey("Audio player");
            softwareKey.Close();
            return 1;
        }

        /// <summary>
        /// Returns 1 and a date text only when the stored value equals the last-write time of the
        /// executable next to this program, meaning the file has not been written since
        /// WriteRegistry stored that time. Otherwise it returns 0 with an empty text.
        /// </summary>
        public static int GetLastOptimization(out string InstallDate)
        {
            InstallDate = "";
            CreateKeys();
            RegistryKey playerKey = Registry.CurrentUser.OpenSubKey("Software\\Norsatra\\Audio player",false);
            Int64 iValue = 0;
            // GetValue returns null when the value is absent. The compared value then stays 0, and
            // the method returns 0.
            Object tmp2 = playerKey.GetValue("Optimize");
            if(tmp2 != null)
            {
                // Unboxing to Int64 needs the value to be a QWord, which is how WriteRegistry
                // stores it.
                iValue = (Int64)tmp2;
            }
            playerKey.Close();

            // The same file that WriteRegistry reads, so both methods compare the same timestamp.
            string p = Path.GetDirectoryName(Application.ExecutablePath) + "\\" + "audiogui.exe";
            IntPtr hFile = IntPtr.Zero;
            // Read-data and read-attributes access, opened only if the file already exists. The
            // handle is used just to read its times.
            hFile = CreateFile(p, FILE_READ_DATA | FILE_READ_ATTRIBUTES, FILE_SHARE_READ, 0, OPEN_EXISTING, 0, 0);

            // CreateFile reports failure with INVALID_HANDLE_VALUE, which is -1, not zero.
            if(hFile.ToInt64() == (long)INVALID_HANDLE_VALUE)
            {
                LastError = Marshal.GetLastWin32Error();
                return 0;
            }
            Int64 creationTime = 0;
            Int64 lastAccess = 0;
            Int64 lastWrite = 0;
            // Only the last-write time is used. The other two are read because the call fills all
            // three.
            GetFileTime(hFile, ref creationTime, ref lastAccess, ref lastWrite);
            CloseHandle(hFile);
            // An exact match of the 64-bit tick counts is required. Any later write to the file
            // changes the value and gives 0.
            if(lastWrite != iValue) return 0;
            // FromFileTime converts to local time, so the text follows the machine's time zone.
            DateTime dateTime = DateTime.FromFileTime(lastWrite);
            InstallDate = dateTime.ToString();
            // Drops the last three characters of the current culture's default date and time text.
            // Where that text ends with a colon and two seconds digits, the seconds are removed.
            InstallDate = InstallDate.Substring(0, InstallDate.Length - 3);
            return 1;
        }

        /// <summary>
        /// Probes the named mutex: it creates or opens it, reads the error left by that call, and
        /// closes the handle at once. The result is true only for ERROR_ALREADY_EXISTS.
        /// </summary>
        public static bool PlayerIsRunning()
        {
            // After DisablePlayer this process holds the mutex itself, so a probe would always
            // find it. The flag short-circuits to false instead.
            if(uPlayerIsDisabled) return false;
            bool bRet = false;
            string sPlayerMutexGUID = "11A71F21-BC9A-5BE4-0000-000000000000";

            // Ownership is not requested, so the probe never takes the mutex from its holder.
            IntPtr hMutex = CreateMutex(IntPtr.Zero, false, sPlayerMutexGUID);
            // Read immediately after CreateMutex, before CloseHandle, which could change the
            // thread's last error.
            int lastError = Marshal.GetLastWin32Error();
            // If the mutex did not exist before, closing the only handle removes it again.
            CloseHandle(hMutex);
            if(lastError == ERROR_ALREADY_EXISTS)
            {
                bRet = true;
            }
            // Any other error, such as being denied access to the name, also leaves the result
            // false.
            if(lastError == 0)
            {
                bRet = false; 
            }
            return bRet;
        }

        /// <summary>
        /// Creates the named mutex with initial ownership and keeps the handle. Any probe such as
        /// PlayerIsRunning in another process then sees it as existing until EnablePlayer.
        /// </summary>
        public static void DisablePlayer()
        {
            string sPlayerMutexGUID = "11A71F21-BC9A-5BE4-0000-000000000000";
            // If the mutex already exists, ownership is not granted, but a handle to it is still
            // returned and kept.
            uMutex = CreateMutex(IntPtr.Zero, true, sPlayerMutexGUID);
            uPlayerIsDisabled = true;
        }

        /// <summary>
        /// Closes the kept mutex handle. It does nothing, and leaves the disabled flag set, when no
        /// handle is held.
        /// </summary>
        public static void EnablePlayer()
        {
            // Closing the handle lets the mutex go away once no process holds it, so later probes
            // report it as absent.
            if(uMutex != IntPtr.Zero)
            {
                CloseHandle(uMutex);
                uMutex = IntPtr.Zero;
                uPlayerIsDisabled = false;
            }
        }

        /// <summary>
        /// Stores the last-write time of the executable next to this program as the QWord value
        /// that GetLastOptimization compares against. Returns 0 with LastError set when the file
        /// cannot be opened.
        /// </summary>
        public static int WriteRegistry()
        {
            string p = Path.GetDirectoryName(Application.ExecutablePath) + "\\" + "audiogui.exe";
            IntPtr hFile = IntPtr.Zero;
            hFile = CreateFile(p, FILE_READ_DATA | FILE_READ_ATTRIBUTES, FILE_SHARE_READ, 0, OPEN_EXISTING, 0, 0);

            if(hFile.ToInt64() == (long)INVALID_HANDLE_VALUE)
            {
                LastError = Marshal.GetLastWin32Error();
                return 0;
            }
            Int64 creationTime = 0;
            Int64 lastAccess = 0;
            Int64 lastWrite = 0;
            // The file handle is closed before the registry is touched, so no file handle is left
            // open if the registry calls throw.
            GetFileTime(hFile, ref creationTime, ref lastAccess, ref lastWrite);
            CloseHandle(hFile);
            // Creating the keys first means the writable OpenSubKey below finds the key and does
            // not return null.
            CreateKeys();
            RegistryKey playerKey = Registry.CurrentUser.OpenSubKey("Software\\Norsatra\\Audio player",true);
            // QWord keeps all 64 bits of the time and matches the unboxing in GetLastOptimization.
            playerKey.SetValue("Optimize",(Object)lastWrite,RegistryValueKind.QWord);
            playerKey.Close();
            return 1;
        }

        /// <summary>
        /// Turns a done/total pair into a whole percentage, capped at 100. For example, 500 of 2000
        /// gives 50000 / 2000 = 25.
        /// </summary>
        public static void SetProgressValue(Int64 ActualValue, Int64 MaxValue)
        {
            Int64 iPerCent = 0;
            // Multiplying before dividing keeps the integer result exact to the whole percent.
            iPerCent = ActualValue * 100;
            iPerCent /= MaxValue;
            // The cap keeps progress at 100 even if more than the total is reported.
            if(iPerCent > 100) iPerCent = 100;
            uProgressValue = (int)iPerCent;
        }

        /// <summary>
        /// Runs uLoopCount passes. Each pass copies one buffer into the other and clears the
        /// source, and is paced to take about HARMONIZATION_TIME ms. Progress grows by a fixed step
        /// per pass, and the run ends at 100 with JobInProgress false.
        /// </summary>
        public static void ThreadHarmonizer()
        {
            // The step is worked out in integer division before it becomes a float. With 3 passes
            // the step is 33, giving 33, 66 and 99, then the final 100. With 4 passes it is 25.
            float inc = 100 / uLoopCount;
            float actValue = 0;
            uProgressValue = 1;
            uJobInProgress = true;
            UInt32 uBegin = 0;
            UInt32 uWaitOps = 0;
            // The loop stops when the counter equals the pass count, or earlier after a pass if
            // QueryStop was set.
            for (int c = 0; c != uLoopCount; c++)
            {
                // Even passes move data from uMem1 to uMem2, and odd passes move it back. Which
                // buffer holds the data therefore depends only on how many passes have finished.
                if ((c & 1) == 0)
                {
                    unchecked
                    {
                        // Each instruction is surrounded with tests
                        // of the time elapsed.
                            uBegin = GetTickCount();
                            // Each pass copies the whole buffer from uMem1 to uMem2 and then
                            // zeroes uMem1, so after an odd number of passes the data sits only in
                            // uMem2. uMemActive names that buffer for SaveFile.
                            RtlMoveMemory(uMem2, uMem1, uBufferSize);
                            uMemActive = uMem2;
                            // Elapsed time since the start of the pass. Because the arithmetic is
                            // unsigned and unchecked, it stays correct even when the tick counter
                            // wraps during the pass.
                            uWaitOps = GetTickCount() - uBegin;
                            // Sleeps until 3053 ms after the pass began. If the copy took 200 ms,
                            // the wait is 2853.
                            uWaitOps = 3053 - uWaitOps;
                            // When the copy took longer than 3053 ms, the subtraction wraps to a
                            // huge unsigned value above 4940. The wait is then cut to 10 ms
                            // instead of sleeping for days.
                            if (uWaitOps > HARMONIZATION_TIME) uWaitOps = 10;
                            SleepEx(uWaitOps, 0);
                            // Clears the source only after its data is in the other buffer, so the
                            // copy is never lost. The next pass overwrites this buffer.
                            RtlZeroMemory(uMem1, uBufferSize);
                            uWaitOps = GetTickCount() - uBegin;
                            // Sleeps until 4940 ms after the pass began. If 3100 ms have passed,
                            // the wait is 1840. The same wrap guard applies.
                            uWaitOps = HARMONIZATION_TIME - uWaitOps;
                            if (uWaitOps > HARMONIZATION_TIME) uWaitOps = 10;
                            SleepEx(uWaitOps, 0);
                        // Progress moves once per finished pass, not during one.
                        actValue += inc;
                        uProgressValue = (int)actValue;
                    }
                }
                else
                {
                    // The mirror of the even pass: uMem2 is copied back to uMem1, uMemActive
                    // returns to uMem1, and uMem2 is cleared. The same timing targets apply.
                    unchecked
                    {
                        // Each instruction is surrounded with tests
                        // of the time elapsed.
                            uBegin = GetTickCount();
                            RtlMoveMemory(uMem1, uMem2, uBufferSize);
                            uMemActive = uMem1;
                            uWaitOps = GetTickCount() - uBegin;
                            uWaitOps = 3053 - uWaitOps;
                            if (uWaitOps > HARMONIZATION_TIME) uWaitOps = 10;
                            SleepEx(uWaitOps, 0);
                            RtlZeroMemory(uMem2, uBufferSize);
                            uWaitOps = GetTickCount() - uBegin;
                            uWaitOps = HARMONIZATION_TIME - uWaitOps;
                            if (uWaitOps > HARMONIZATION_TIME) uWaitOps = 10;
                            SleepEx(uWaitOps, 0);
                        actValue += inc;
                        uProgressValue = (int)actValue;
                    }
                }
                // Checked only here, so a stop request lets the current pass finish, and
                // uMemActive still names the buffer that holds the data.
                if (uQueryStop) break;
            }
            // Set to 100 whether the run finished or was stopped.
            uProgressValue = 100;
            uJobInProgress = false;
        }

    }

    /// <summary>
    /// Text of an error number, as the system words it.
    /// </summary>
    static class Win32error
    {
        /// <summary>
        /// Stops FormatMessage from expanding %1-style inserts, which would need arguments this
        /// code does not pass.
        /// </summary>
        private const Int32 FORMAT_MESSAGE_IGNORE_INSERTS = 0x00000200;
        private const Int32 FORMAT_MESSAGE_FROM_SYSTEM = 0x00001000;

        /// <summary>
        /// Takes a char array buffer and its size in characters. It returns the number of
        /// characters written, without the terminator, or 0 on failure.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "FormatMessageW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern Int32 FormatMessage(Int32 dwFlags, IntPtr lpSource, Int32 dwMessageId, Int32 dwLanguageId,
                                                  char[] lpBuffer, Int32 nSize, IntPtr Arguments);

        /// <summary>
        /// Returns 1 and the text for a code the system knows, 0 otherwise.
        /// </summary>
        public static int GetErrorDescription(int errorNumber, out string errorDescription)
        {
            // 512 characters is the most that one message can fill here.
            char[] buffer = new char[512];
            // Message source from the system table. A language id of 0 lets the system pick the
            // language for the text.
            Int32 length = FormatMessage(FORMAT_MESSAGE_FROM_SYSTEM | FORMAT_MESSAGE_IGNORE_INSERTS, IntPtr.Zero,
                                         errorNumber, 0, buffer, buffer.Length, IntPtr.Zero);
            // System messages end with a line break, which TrimEnd removes. When length is 0, the
            // result is an empty string.
            errorDescription = new string(buffer, 0, length).TrimEnd();
            // A length of 0 means the system has no text for this code, so the caller falls back
            // to its own wording.
            if(length == 0) return 0;
            return 1;
        }
    }
}
