/*
 * Entry point of the player: it runs an ordered chain of native setup steps, then the main window,
 * then cleanup. Each step must succeed before the next one runs. A failure shows its hex status in
 * a message box and ends the process before any window opens, except when another instance is
 * already running: then the file is forwarded to that instance and the process exits without a
 * message.
 */
using System;
using System.Windows.Forms;

namespace Valvinex
{
    static class Program
    {
        private static readonly IntPtr NULL = IntPtr.Zero;
        private const UInt32 STATUS_SUCCESS = 0;

        [STAThread]
        static void Main()
        {
            // On failure, Main returns at once and CloseApplication is never called.
            uint ioStatus = IntializeApplication();

            if (ioStatus != STATUS_SUCCESS)
            {
                return;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
			Application.Run(new FormMain());

			CloseApplication();
        }

        /// <summary>
        /// Native function tables come first, since the later Kernel and Harmonizer steps follow
        /// them.
        /// </summary>
        private static UInt32 IntializeApplication()
        {
            String errorTitle;
            String errorMsg;

            UInt32 ioStatus = Ntdll.LoadNativeFunctions();
            if (ioStatus != STATUS_SUCCESS)
            {
                errorTitle = "Norsatra Audio player error: 0x" + ioStatus.ToString("X8");
                errorMsg = "Unable to load function from ntdll.dll.";
                MessageBox.Show(errorMsg, errorTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);

                return (ioStatus);
            }

            ioStatus = Kernel.LoadKernel32Functions();
            if (ioStatus != STATUS_SUCCESS)
            {
                errorTitle = "Norsatra Audio player error: 0x" + ioStatus.ToString("X8");
                errorMsg = "Unable to load function from kernel32.dll.";
                MessageBox.Show(errorMsg, errorTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);

                return (ioStatus);
            }

            ioStatus = Kernel.InitAsmCode();
            if (ioStatus != STATUS_SUCCESS)
            {
                errorTitle = "Norsatra Audio player error: 0x" + ioStatus.ToString("X8");
                errorMsg = "Unable to init ASM code.";
                MessageBox.Show(errorMsg, errorTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);

                return (ioStatus);
            }

            // A non-success status here means another instance holds the single-instance check, so
            // the file to play is sent to it and startup ends without showing an error.
            ioStatus = Kernel.SingleInstance();
            if (ioStatus != STATUS_SUCCESS)
            {
                Playlist.SendRemoteFiletoPlay();
                return (ioStatus);
            }

            ioStatus = Kernel.InitPEB();
            if (ioStatus != STATUS_SUCCESS)
            {
                errorTitle = "Norsatra Audio player error: 0x" + ioStatus.ToString("X8");
                errorMsg = "Unable to initialize application";
                MessageBox.Show(errorMsg, errorTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);

                return (ioStatus);
            }

            // This result is overwritten by the next assignment, so affinity setup never stops
            // startup.
            ioStatus = Harmonizer.SetProcessAffinity();
            ioStatus = Memory.AllocateCache();
            if (ioStatus != STATUS_SUCCESS)
            {
                errorTitle = "Norsatra Audio player error: 0x" + ioStatus.ToString("X8");
                errorMsg = "Unable to allocate memory for cache.";
                MessageBox.Show(errorMsg, errorTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);

                return (ioStatus);
            }

            ioStatus = Harmonizer.OpusStart();
            if (ioStatus != STATUS_SUCCESS)
            {
                errorTitle = "Norsatra Audio player error: 0x" + ioStatus.ToString("X8");
                errorMsg = "Unable to start opus.exe";
                MessageBox.Show(errorMsg, errorTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);

                return (ioStatus);
            }

            return (STATUS_SUCCESS);
        }

        /// <summary>
        /// Runs only after Application.Run returns, once the main form has closed.
        /// </summary>
        private static void CloseApplication()
        {
			PcmBuffer.Close();

            // The mutex handle is read from PEB.Mutex, where startup stored it.
            IntPtr hmutex = PEB.Mutex;
			Kernel.CloseMutex(hmutex);
            PEB.Mutex = NULL; //mutex has been closed therefore need to reset to NULL.
        }
    }
}
