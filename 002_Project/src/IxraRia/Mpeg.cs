/*
 * Runs an ffmpeg executable shipped beside the application to turn an audio file into a temporary
 * WAV file. Both conversion methods clear the shared error state, delete the previous output,
 * check the input file and the converter, then start ffmpeg and poll until it exits. Failures are
 * recorded with SetLastError and read back with GetLastError. The DSD method also times each run
 * and stores a byte rate that GetProgressStep uses on the next run.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;
using System.Windows.Forms;
using System.Diagnostics;

namespace IxraRia
{
    static class Mpeg
    {
        /// <summary>
        /// Seed ratio for GetProgressStep, replaced after each successful DSD conversion.
        /// </summary>
        private static long uBytesPerSecondes = 31240;
        /// <summary>
        /// Relative to the folder of the running executable; the subfolder is chosen by process
        /// bitness.
        /// </summary>
        private const string FFMPEGx64 = "x64\\ffmpeg.exe";
        private const string FFMPEGx86 = "x86\\ffmpeg.exe";


        const Int32 FILE_READ_DATA = 0x00000001; /* file & pipe */
        const Int32 FILE_WRITE_DATA = 0x00000002; /* file & pipe */
        const Int32 FILE_SHARE_READ = 0x00000001;
        const Int32 FILE_SHARE_WRITE = 0x00000002;
        const Int32 CREATE_ALWAYS = 2;
        const Int32 OPEN_EXISTING = 3;
        const Int32 FILE_ATTRIBUTE_ARCHIVE = 0x00000020;
        const Int32 FILE_ATTRIBUTE_NORMAL = 0x00000080;
        const Int32 FILE_BEGIN = 0;
        const Int32 FILE_CURRENT = 1;
        const Int32 FILE_END = 2;

        /* Windows error codes */
        const Int32 ERROR_MOD_NOT_FOUND = 126;

        /// <summary>
        /// Shared by both conversions and cleared at the start of each one, so it describes only
        /// the latest call.
        /// </summary>
        static int uLastError;
        static string uLastErrorDescription;

        [DllImport("kernel32.dll")]
        static extern UInt32 GetTickCount();

        [DllImport("kernel32.dll")]
        static extern Int32 SleepEx(UInt32 dwMilliseconds, Boolean bAlertable);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern Int32 DeleteFile(string lpFileName);

        /////////////////////////////////////

        public static int GetLastError(ref string ErrorDescription)
        {
            // Returns the error number and hands back the matching description; 0 and "" mean the
            // last conversion succeeded.
            ErrorDescription = uLastErrorDescription;
            return uLastError;
        }

        /// <summary>
        /// With AddWin32Description set, a text for the number is added. An empty description
        /// becomes that text alone; otherwise it is appended on a new line in brackets. Example:
        /// (2, "", true) stores "File not found".
        /// </summary>
        static void SetLastError(int ErrorNumber, string ErrorDescription, bool AddWin32Description)
        {
            uLastError = ErrorNumber;
            uLastErrorDescription = ErrorDescription;
            if (AddWin32Description == false)
                return;

            var WinDescription = "";

            switch (ErrorNumber)
            {
                case 2:     // File not found
                    WinDescription = "File not found";
                    break;
                case 3:     // Path not found
                    WinDescription = "Path not found";
                    break;
                case 4:     // Too many open files
                    WinDescription = "Too many open files";
                    break;
                case 5:     // Access denied
                    WinDescription = "Access denied";
                    break;
                case 14:     // Out of memory
                    WinDescription = "Out of memory";
                    break;
                case ERROR_MOD_NOT_FOUND:
                    WinDescription = "The specified module could not be found";
                    break;
                default:
                    WinDescription = "Unspecified error code:" + ErrorNumber;
                    break;
            }

            if (uLastErrorDescription == "")
            {
                uLastErrorDescription = WinDescription;
                return;
            }
            uLastErrorDescription += "\r\n[" + WinDescription + "]";
        }

        static void ClearLastError()
        {
            uLastError = 0;
            uLastErrorDescription = "";
        }

        /////////////////////////////////////

        public static int ConvertToWave(string mpegFile, out string waveFile)
        {
            // Output always goes to the same track01.wav in the temp folder, so each call replaces
            // the previous result. Returns 1 on success and 0 after recording an error.
            waveFile = Path.GetTempPath() + "track01.wav";
            var Params = "-loglevel quiet -i \"" + mpegFile + "\" \"" + waveFile + "\"";
            string MpegConverter;

            ClearLastError();
            // The old output is deleted first so that a leftover file is not taken for this run's
            // result.
            DeleteFile(waveFile);

            if (File.Exists(mpegFile) == false)
            {
                SetLastError(2, "", true);
                return 0;
            }

            if (Mpeg.ffmpeg(out MpegConverter) == 0)
            {
                SetLastError(ERROR_MOD_NOT_FOUND, "No ffmpeg converter installed", false);
                return 0;
            }

            // For the first second the loop only sleeps, in 200 ms steps. After that, each time
            // the tick count passes RefreshTime, it pumps window messages with
            // Application.DoEvents and sets the next pump 680 ms later, keeping the UI responsive
            // during the blocking wait.
            ulong StartTime = GetTickCount();
            ulong RefreshTime = StartTime + 1000;
            Int64 Progress = 20;

            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = MpegConverter;
            psi.Arguments = Params;
            psi.CreateNoWindow = true;
            psi.UseShellExecute = false;
            var ffmpegProcess = Process.Start(psi);

            while (ffmpegProcess.HasExited == false)
            {
                if (GetTickCount() > RefreshTime)
                {
                    Application.DoEvents();
                    RefreshTime = GetTickCount() + 680u;
                    Progress += 2;
                }
                else
                    SleepEx(200, false);
            }

            // The ffmpeg exit code becomes the error number, so SetLastError finds a specific text
            // only for codes 2, 3, 4, 5, 14 or 126.
            var ExitCode = ffmpegProcess.ExitCode;
            if (ExitCode != 0)
            {
                SetLastError(ExitCode, "Error during decompression.", true);
                return 0;
            }
            return 1;
        }


        /// <summary>
        /// IntPtr.Size is 4 in a 32-bit process and 8 in a 64-bit one. The out value holds the full
        /// path even when 0 is returned because the file is missing.
        /// </summary>
        public static int ffmpeg(out string mpegConverter)
        {
            mpegConverter = Application.ExecutablePath;

            if (IntPtr.Size == 4) //x86
                mpegConverter = Path.GetDirectoryName(mpegConverter) + "\\" + FFMPEGx86;

            if (IntPtr.Size == 8) //x64
                mpegConverter = Path.GetDirectoryName(mpegConverter) + "\\" + FFMPEGx64;

            if (File.Exists(mpegConverter) == false)
                return 0;

            return 1;
        }

        public static int ConvertDSDtoWave(string dsdFile, out string waveFile)
        {
            waveFile = Path.GetTempPath() + "track01.wav";
            // -ar 176400 sets the output sample rate to 176400 Hz.
            var Params = "-loglevel quiet -i \"" + dsdFile + "\" -ar 176400 \"" + waveFile + "\"";

            long DSDFileBytesSize, ProgressStep;
            ulong StartTime, RefreshTime, EndTime, ElapsedTime;
            Int64 Progress;
            string MpegConverter;

            ClearLastError();
            DeleteFile(waveFile);

            if (File.Exists(dsdFile) == false)
            {
                SetLastError(2, "", true);
                return 0;
            }

            var FI = new FileInfo(dsdFile);
            DSDFileBytesSize = FI.Length;
            // The step is worked out from the file size before the run, using the rate measured on
            // the previous run.
            ProgressStep = GetProgressStep(DSDFileBytesSize);

            StartTime = GetTickCount();
            RefreshTime = StartTime + 1000;
            Progress = 20;

            if (Mpeg.ffmpeg(out MpegConverter) == 0)
            {
                SetLastError(ERROR_MOD_NOT_FOUND, "No DSD converter installed", false);
                return 0;
            }

            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = MpegConverter;
            psi.Arguments = Params;
            psi.CreateNoWindow = true;
            psi.UseShellExecute = false;
            var ffmpegProcess = Process.Start(psi);

            while (ffmpegProcess.HasExited == false)
            {
                if (GetTickCount() > RefreshTime)
                {
                    Application.DoEvents();
                    RefreshTime = GetTickCount() + 680;
                    // Progress grows by the step at each pump. Once past 100, it drops back to 80,
                    // so it never stays above 100.
                    Progress += ProgressStep;
                    if (Progress > 100)
                        Progress = 80;
                }
                else
                    SleepEx(200, false);
            }

            var ExitCode = ffmpegProcess.ExitCode;
            if (ExitCode != 0)
            {
                SetLastError(ExitCode, "Error during decompression.", true);
                return 0;
            }

            // Only a successful run updates the stored rate, from its elapsed tick count.
            EndTime = GetTickCount();
            ElapsedTime = EndTime - StartTime;
            SetProgressDuration(ElapsedTime, DSDFileBytesSize);
            return 1;
        }


        /// <summary>
        /// Duration is elapsed GetTickCount milliseconds, so the stored ratio is file bytes per
        /// millisecond: 40,000,000 bytes in 20,000 ms stores 2,000.
        /// </summary>
        static void SetProgressDuration(ulong Duration, long FileSize)
        {
            uBytesPerSecondes = FileSize / (long)Duration;
        }


        /// <summary>
        /// Example with the seed 31240: a 10,000,000-byte file gives 320, plus 1000 makes 1320, and
        /// 68000 / 1320 = 51. After a stored rate of 2,000, a 40,000,000-byte file gives 68000 /
        /// 21000 = 3.
        /// </summary>
        static long GetProgressStep(long FileSize)
        {
            long FileDurationInSeconde;
            // On ajoute 1 sec de sécurité, permet d'atteindre 100% à la fin de process réel
            FileDurationInSeconde = FileSize / uBytesPerSecondes;
            FileDurationInSeconde += 1000;
            return 68000 / FileDurationInSeconde;
        }
    }
}
