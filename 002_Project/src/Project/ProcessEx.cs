using System;
using System.Runtime.InteropServices;
using System.Security;

namespace Project {
    internal class ProcessEx {
        /// <summary>
        /// Field order and types mirror SHELLEXECUTEINFOW. Unicode marshaling matches the wide
        /// ShellExecuteExW entry point it is passed to.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct SHELLEXECUTEINFO
        {
	        public Int32 cbSize;
	        public UInt32 fMask;
	        public IntPtr hwnd;
	        public String lpVerb;
	        public String lpFile;
	        public String lpParameters;
	        public IntPtr lpDirectory;
	        public UInt32 nShow;
	        public IntPtr hInstApp;
	        public IntPtr lpIDList;
	        public IntPtr lpClass;
	        public IntPtr hkeyClass;
	        public UInt32 dwHotKey;
	        public IntPtr hMonitor;
	        public IntPtr hProcess;
        }
        private static readonly IntPtr NULL = IntPtr.Zero;

        [DllImport("kernel32.dll", EntryPoint = "CreateProcessW", CharSet = CharSet.Unicode, SetLastError = false, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        [SuppressUnmanagedCodeSecurity]
        private static extern Int32 CreateProcess(String lpApplicationName, [In, Out] String lpCommandLine, IntPtr lpProcessAttributes, IntPtr lpThreadAttributes,
            [MarshalAs(UnmanagedType.Bool)] Boolean bInheritHandles, UInt32 dwCreationFlags, IntPtr lpEnvironment, IntPtr lpCurrentDirectory, ref STARTUPINFO lpStartupInfo,
            out PROCESS_INFORMATION lpProcessInformation);

        [DllImport("kernel32.dll", EntryPoint = "CreateProcessInternalW", CharSet = CharSet.Unicode, SetLastError = false, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        [SuppressUnmanagedCodeSecurity]
        private static extern Int32 CreateProcessInternal(IntPtr hToken, String lpApplicationName, [In, Out] String lpCommandLine, IntPtr lpProcessAttributes,
            IntPtr lpThreadAttributes, [MarshalAs(UnmanagedType.Bool)] Boolean bInheritHandles, UInt32 dwCreationFlags, IntPtr lpEnvironment, IntPtr lpCurrentDirectory,
            ref STARTUPINFO lpStartupInfo, out PROCESS_INFORMATION lpProcessInformation);

        [DllImport("kernel32.dll", EntryPoint = "CreateProcessInternalW", CharSet = CharSet.Unicode, SetLastError = false)]
        [SuppressUnmanagedCodeSecurity]
        private static extern Int32 CreateProcessInternal(IntPtr hToken, IntPtr lpApplicationName, IntPtr lpCommandLine, IntPtr lpProcessAttributes, IntPtr lpThreadAttributes,
            [MarshalAs(UnmanagedType.Bool)] Boolean bInheritHandles, UInt32 dwCreationFlags, IntPtr lpEnvironment, IntPtr lpCurrentDirectory, IntPtr lpStartupInfo, IntPtr lpProcessInformation,
            IntPtr hNewToken);

        [DllImport("kernel32.dll", EntryPoint = "CreateProcessInternalW", CharSet = CharSet.Unicode, SetLastError = false, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        [SuppressUnmanagedCodeSecurity]
        private static extern Int32 CreateProcessInternal(IntPtr hToken, String lpApplicationName, [In, Out] String lpCommandLine, IntPtr lpProcessAttributes, IntPtr lpThreadAttributes,
            [MarshalAs(UnmanagedType.Bool)] Boolean bInheritHandles, UInt32 dwCreationFlags, String lpEnvironment, String lpCurrentDirectory, ref STARTUPINFO lpStartupInfo,
            out PROCESS_INFORMATION lpProcessInformation, IntPtr hNewToken);

        [DllImport("kernel32.dll", EntryPoint = "CreateProcessInternalW", CharSet = CharSet.Unicode, SetLastError = false, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        [SuppressUnmanagedCodeSecurity]
        private static extern Int32 CreateProcessInternal(IntPtr hToken, String lpApplicationName, [In, Out] String lpCommandLine, IntPtr lpProcessAttributes, IntPtr lpThreadAttributes,
            [MarshalAs(UnmanagedType.Bool)] Boolean bInheritHandles, UInt32 dwCreationFlags, IntPtr lpEnvironment, IntPtr lpCurrentDirectory, ref STARTUPINFO lpStartupInfo,
            out PROCESS_INFORMATION lpProcessInformation, IntPtr hNewToken);
        
        [DllImport("kernel32.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern UInt32 GetLastError();

        [DllImport("Shell32.dll", EntryPoint = "ShellExecuteExW", CharSet = CharSet.Unicode, SetLastError = false, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        [SuppressUnmanagedCodeSecurity]
        private static extern Int32 ShellExecuteEx(ref SHELLEXECUTEINFO pExecInfo);

        [DllImport("Shell32.dll", EntryPoint = "ShellExecuteW", CharSet = CharSet.Unicode, SetLastError = false, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        [SuppressUnmanagedCodeSecurity]
        private static extern UInt32 ShellExecute(IntPtr hwnd, IntPtr lpOperation, [MarshalAs(UnmanagedType.LPWStr)] String lpFile, [MarshalAs(UnmanagedType.LPWStr)] String lpParameters, IntPtr lpDirectory,
            UInt32 nShowCmd);

        [DllImport("Shell32.dll", EntryPoint = "ShellExecuteW", CharSet = CharSet.Unicode, SetLastError = false, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        [SuppressUnmanagedCodeSecurity]
        private static extern UInt32 ShellExecute(IntPtr hwnd, String lpOperation, String lpFile, String lpParameters, IntPtr lpDirectory, UInt32 nShowCmd);

        /// <summary>
        /// Starts the optimizer with /install, elevated. Returns 0 on success, otherwise an
        /// NTSTATUS-style code derived from the Win32 error.
        /// </summary>
        public static UInt32 win32Execute()
        {
	        // Win32
	        SHELLEXECUTEINFO ExecInfo;
	        // Fixed install path; if the player is installed elsewhere, the launch fails with
	        // error 2.
	        string lpFile=@"C:\Program Files\Norsatra Audio player\optimize.exe";
	        string lpParameters="/install";
	        ExecInfo=new SHELLEXECUTEINFO();
	        // cbSize must equal the native SHELLEXECUTEINFOW size for the running bitness: 60
	        // bytes for 32-bit and 112 for 64-bit. These numbers match the struct above only while
	        // its field order and types stay as they are.
	        if (IntPtr.Size==4) // 32-bit
		        ExecInfo.cbSize=60;
	        if (IntPtr.Size==8) // 64-bit
		        ExecInfo.cbSize=112;
	        ExecInfo.lpFile=lpFile;
	        ExecInfo.lpParameters=lpParameters;
	        // The "runas" verb asks for elevation, so the user sees a consent prompt and may
	        // refuse it.
	        ExecInfo.lpVerb="runas";
	        ExecInfo.nShow=1; // SW_SHOWNORMAL
	        // Neither flag asks for a process handle, so hProcess stays zero. Nothing waits for
	        // the optimizer and nothing needs closing.
	        ExecInfo.fMask=0x00000800|0x00800000;
	        // ShellExecuteEx returns nonzero on success and zero on failure.
	        int hr=ShellExecuteEx(ref ExecInfo);
	        if (hr==0)
	        {
		        UInt32 err=GetLastError();
		        // Only file not found (2), out of memory (8) and a refused elevation prompt (1223)
		        // get their own status. Any other error becomes STATUS_UNSUCCESSFUL.
		        UInt32 status=0xC0000001; // STATUS_UNSUCCESSFUL
		        if (err==2)
			        status=0xC0000034; // STATUS_OBJECT_NAME_NOT_FOUND
		        if (err==8)
			        status=0xC0000017; // STATUS_NO_MEMORY
		        if (err==1223)
			        status=0xC0000240; // STATUS_REQUEST_ABORTED
		        return status;
	        }
	        else
		        return 0;
        }
    }
}
