/*
 * Keeps the program to one running instance by way of a named kernel mutex. SingleInstance either
 * finds the mutex already present and returns false, or creates and owns it and hands its handle
 * back through the ref parameter, to be passed to CloseMutex when the program ends.
 */
namespace Project;

using System.Runtime.InteropServices;

internal static class Globals
{
    public const uint WIN32_TO_NTSTATUS = 0xE8000000;
    public const uint STATUS_ALERTED = 0x00000101;
    public const uint STATUS_PENDING = 0x00000103;

    [DllImport("kernel32.dll", EntryPoint = "CreateMutexW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint CreateMutex(nint lpMutexAttributes, bool bInitialOwner, string lpName);

    [DllImport("kernel32.dll", EntryPoint = "OpenMutexW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint OpenMutex(int dwDesiredAccess, bool bInheritHandle, string lpName);

    [DllImport("kernel32.dll", EntryPoint = "CloseHandle", SetLastError = true)]
    private static extern int CloseHandle(nint hObject);

    public static bool SingleInstance(ref nint mutexHandle)
    {
        nint zero = 0;
        // A non-zero handle means another process already created this name. The handle is closed
        // straight away and false is returned.
        mutexHandle = OpenMutex(2031617, false, "11A71F21-BC9A-5BE4-0000-000000000002");
        if (mutexHandle != zero)
        {
            CloseHandle(mutexHandle);
            return false;
        }
        else
        {
            // The mutex is created with initial ownership. The caller must keep this handle open
            // while running, since closing it frees the name.
            mutexHandle = CreateMutex(zero, true, "11A71F21-BC9A-5BE4-0000-000000000002");
            return true;
        }
    }

    /// <summary>
    /// Pass only the handle returned by a true SingleInstance call.
    /// </summary>
    public static void CloseMutex(nint mutexHandle)
    {
        CloseHandle(mutexHandle);
    }
}
