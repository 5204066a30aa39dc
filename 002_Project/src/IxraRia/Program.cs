/*
 * Starts the application as a single instance. Main checks a named mutex, and a later instance
 * hands its files to the running one through Playlist and exits. The first instance initializes
 * Harmonizer and runs the main form. It then releases the player resources and the mutex handle,
 * even when initialization failed.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace IxraRia
{
    static class Program
    {
        static private IntPtr uAppMutex;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern IntPtr CreateMutex(IntPtr lpMutexAttributes, bool bInitialOwner, string lpName);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern IntPtr OpenMutex(int dwDesiredAccess, bool bInheritHandle, string lpName);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern int CloseHandle(IntPtr hObject);

      [STAThread]
        static void Main()
        {
            if (SingleInstance(ref uAppMutex) == false) //this is a second instance
            {
                Playlist.SendRemoteFiletoPlay();
                return;
            }

            
            int result;

            // IntializeApplication returns 1 on success and 0 after showing an error, the reverse
            // of the status codes it checks.
            result = IntializeApplication();
            if (result != 0)
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new formMain());
            }
            CloseApplication();
        }

        static int IntializeApplication()
        {
            uint ntRes;

            ntRes = Harmonizer.LoadLibraryOpus();
            if (ntRes != 0)
            {
                string sz;
                sz = "Norsatra audio player - Error:0x" + ntRes.ToString("X8");
                string sz2 = "Unable to load opus.dll";
                MessageBox.Show(sz2, sz, MessageBoxButtons.OK, MessageBoxIcon.Stop);
                return 0;
            }

            ntRes = Harmonizer.OpusStart();
            if (ntRes != 0)
            {
                string sz;
                sz = "Norsatra audio player - Error:0x" + ntRes.ToString("X8");
                string sz2 = "Unable to start opus.exe";
                MessageBox.Show(sz2, sz, MessageBoxButtons.OK, MessageBoxIcon.Stop);
                return 0;
            }

            return 1;
        }
            

        static void CloseApplication()
        {   
            PcmBuffer.Close(); //will abort also the thread waiting for events from the device 
            Harmonizer.FreeHarmonizer();
            CloseHandle(uAppMutex);
        }

        /// <summary>
        /// Returns false if another instance already owns the named mutex, either because OpenMutex
        /// finds it or because CreateMutex reports it already exists. On true, hMutex keeps the
        /// owned mutex open so later instances detect it, and CloseApplication closes it.
        /// </summary>
        public static bool SingleInstance(ref IntPtr hMutex)
        {
            IntPtr NULL = IntPtr.Zero;
            
            hMutex = OpenMutex(2031617,false,"11A71F21-BC9A-5BE4-0000-000000000000");
            if (hMutex != NULL)
            {
                CloseHandle(hMutex);
                return false;
            }

            hMutex = CreateMutex(NULL,true,"11A71F21-BC9A-5BE4-0000-000000000000");
            if (hMutex != NULL && Marshal.GetLastWin32Error() == 183) //ERROR_ALREADY_EXISTS
            {
                CloseHandle(hMutex);
                return false;
            }

            return true;
        
        }
    }
}
