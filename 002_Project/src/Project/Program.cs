/*
 * Starts one instance of the player: a named mutex stops a second copy, the static audio classes
 * are initialized, the harmonizer and PCM buffer are loaded, and the main form runs only if all of
 * that succeeds. Teardown of the buffer and harmonizer runs after the form closes or after a
 * failed start, and the mutex is released last.
 */
using System;
using System.Windows.Forms;
using System.Security.Principal;
using System.Threading;

namespace Project
{
    static class Program
    {
        private static Mutex mutex;
        private static ulong bugTest;

        [STAThread]
        static void Main()
        {
            //--------Stock les id sous forme de chaîne de caractère--------//
            string guid = "11A71F21-BC9A-5BE4-0000-000000000000";

            //--------Booléen pour savoir si on a créer le Mutex--------//
            bool createdNew = false;

            // The mutex is requested with initial ownership; createdNew is false when the name
            // already exists, so a second launch exits before touching any audio state.
            mutex = new Mutex(true, guid, out createdNew);

            //--------Si le Mutex n'a pas pu être créé--------//
            if (!createdNew)
                return;

            //--------Show error if initialization fails--------//
            if (IntializeApplication() == 0)
            {
                MessageBox.Show("Unable to initialize application!", "Fatal error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
            else
            {
                //--------Lancement de la GUI--------//
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new formMain());
            }

            // Reached both after the form closes and after a failed initialization, so the Close
            // calls can meet a buffer or harmonizer that was never set up.
            CloseApplication();

            //--------Libération du Mutex--------//  
            mutex.ReleaseMutex();
        }

        //--------Initialization--------//
        private static int IntializeApplication()
        {
            Wasapi.InitPrivateVar();
            Wave.InitPrivateVar();
            Mpeg.InitPrivateVar();
            Flac.InitPrivateVar();
            Aiff.InitPrivateVar();
            Mp3.InitPrivateVar();

            //--------Initialize harmonizer--------//
            if (IxraRia.Optimize.LoadHarmonizer() != 0)
            {
                return 0;
            }

            // The two checks use opposite conventions: LoadHarmonizer fails on any nonzero value,
            // PcmBuffer.Initialize fails on zero, and either failure returns 0.
            if (PcmBuffer.Initialize() == 0)
            {
                return 0;
            }

            int Offset = 56;

            // 102 fits in the top byte, so the 56-bit shift loses nothing: 102 × 2^56 =
            // 7349874591868649472; a different result only shows the warning, and startup
            // continues.
            bugTest = 102;
            bugTest = bugTest << Offset;
            if (bugTest != 7349874591868649472)
            {
                MessageBox.Show("The Microsoft Framework .NET on this computer have known issue.\r\n\r\nPlease update your system to avoid some errors.", "Norsatra audio player - Framework .NET update needed",
                    MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }

            //--------DSD audio stream rely on ffmpeg binary--------//
            string ffmpeg2;
            // A zero result from the ffmpeg lookup only turns DSD off in the playlist and does not
            // fail startup.
            if (Mpeg.ffmpeg(out ffmpeg2) == 0)
            {
                Playlist.DSDEnabled = false;
            }

            return 1;
        }

        //--------Close--------//
        private static void CloseApplication()
        {
            PcmBuffer.Close();
            IxraRia.Optimize.Close();
        }

        /// <summary>
        /// True when the current Windows identity is in the built-in Administrators role.
        /// </summary>
        private static bool IsAdmin()
        {
            return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
        }
    }
}
