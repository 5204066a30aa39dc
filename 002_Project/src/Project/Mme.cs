/*
 * Plays a whole decoded PCM buffer through the Windows waveOut API and reports completion to a
 * window. PcmPlay loads the file through Media, takes the sample rate and bit depth from PcmBuffer
 * and calls PlayBuffer. PlayBuffer stops any previous playback, opens device 0 as 2-channel PCM,
 * and prepares, pins and writes one header that covers the entire buffer. MmePlayerStatus tracks
 * stop, play and pause, and PcmPause toggles between the last two. When the device finishes,
 * waveOutProc posts WM_PLAYDONE to uhWndComm unless uDisableNotifications is set, so callers set
 * uhWndComm before playing.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Project
{
    internal static class Mme
    {
        /// <summary>
        /// One waveOutOpen overload takes a raw callback pointer and the other a delegate, which
        /// the marshaller turns into a function pointer; PlayBuffer uses the delegate form.
        /// </summary>
        [DllImport("winmm.dll")]
        private static extern int waveOutOpen(out IntPtr hwo, uint uDeviceID, ref WAVEFORMATEX pwfx, IntPtr dwCallBack, IntPtr dwCallbackInstance, uint fdwOpen);
        [DllImport("winmm.dll")]
        private static extern int waveOutOpen(out IntPtr hwo, uint uDeviceID, ref WAVEFORMATEX pwfx, waveOutDelegate dwCallBack, IntPtr dwCallbackInstance, uint fdwOpen);
        [DllImport("winmm.dll")]
        private static extern int waveOutReset(IntPtr hwo);
        [DllImport("winmm.dll")]
        private static extern int waveOutClose(IntPtr hwo);
        [DllImport("winmm.dll")]
        private static extern int waveOutPause(IntPtr hwo);
        [DllImport("winmm.dll")]
        private static extern int waveOutRestart(IntPtr hwo);
        [DllImport("winmm.dll")]
        private static extern int waveOutPrepareHeader(IntPtr hwo, ref WAVEHDR pwh, uint cbwh);
        [DllImport("winmm.dll")]
        private static extern int waveOutUnprepareHeader(IntPtr hwo, ref WAVEHDR pwh, uint cbwh);
        [DllImport("winmm.dll")]
        private static extern int waveOutGetPlaybackRate(IntPtr hwo, ref int pdwRate);
        /// <summary>
        /// Capabilities are read either into the structure or into a raw byte array; DeviceCaps
        /// uses both.
        /// </summary>
        [DllImport("winmm.dll", CharSet=CharSet.Ansi)]
        private static extern int waveOutGetDevCaps(IntPtr uDeviceID, ref WAVEOUTCAPS pwoc, int cbwoc);
        [DllImport("winmm.dll", CharSet=CharSet.Ansi)]
        private static extern int waveOutGetDevCaps(IntPtr uDeviceID, byte[] pwoc, int cbwoc);
        [DllImport("winmm.dll")]
        private static extern int waveOutWrite(IntPtr hwo, ref WAVEHDR pwh, uint cbwh);
        /// <summary>
        /// PlayBuffer uses this overload and passes the address of the pinned header as an IntPtr.
        /// </summary>
        [DllImport("winmm.dll")]
        private static extern int waveOutWrite(IntPtr hwo, IntPtr pwh, uint cbwh);
        [DllImport("winmm.dll")]
        private static extern int waveOutWrite(IntPtr hwo, UInt32 pwh, uint cbwh);
        [DllImport("kernel32.dll", SetLastError=true)]
        private static extern int CloseHandle(IntPtr hObject);
        /// <summary>
        /// Signature of the waveOut callback; winmm calls it with WOM_OPEN, WOM_DONE or WOM_CLOSE
        /// in uMsg.
        /// </summary>
        private delegate void waveOutDelegate(IntPtr hWaveOut, UInt32 uMsg, UInt32 dwInstance, UInt32 dwParam1, UInt32 dwParam2);

        /// <summary>
        /// Private window messages in the WM_APP range: WM_PLAYDONE is 0x8001 and WM_ERROR is
        /// 0x8002.
        /// </summary>
        public const int WM_APP = 0x8000;
        public const int WM_PLAYDONE = WM_APP + 1;
        public const int WM_ERROR = WM_APP + 2;
        private const int MAXPNAMELEN = 32;
        private const UInt16 WAVE_FORMAT_PCM = ((UInt16)(1 << 0));
        private const UInt32 CALLBACK_NULL = ((UInt32)0x00000000);
        private const UInt32 CALLBACK_FUNCTION = ((UInt32)0x00030000);
        /// <summary>
        /// Makes the driver play the format exactly as given, with no conversion to another format.
        /// </summary>
        private const UInt32 WAVE_FORMAT_DIRECT = ((UInt32)(1 << 3));
        private const UInt32 WOM_OPEN = 0x000003BB;
        private const UInt32 WOM_CLOSE = 0x000003BC;
        private const UInt32 WOM_DONE = 0x000003BD;
        /// <summary>
        /// Header state flags; PlayBuffer sets BEGINLOOP and ENDLOOP so that the single buffer
        /// forms a loop on its own.
        /// </summary>
        private const UInt32 WHDR_DONE = 0x00000001;
        private const UInt32 WHDR_PREPARED = 0x00000002;
        private const UInt32 WHDR_BEGINLOOP = 0x00000004;
        private const UInt32 WHDR_ENDLOOP = 0x00000008;
        private const UInt32 WHDR_INQUEUE = 0x00000010;
        /// <summary>
        /// Last failure kept for GetLastError; the description is null until an error is first set
        /// or cleared.
        /// </summary>
        private static int uLastError = 0;
        private static string uLastErrorDescription;
        /// <summary>
        /// Open device handle, zero when nothing is open; PcmStop closes it and sets it back to
        /// zero.
        /// </summary>
        private static IntPtr uhWaveOut = System.IntPtr.Zero;
        /// <summary>
        /// Pins the boxed WAVEHDR copy given to waveOutWrite so the driver sees a fixed address
        /// while it plays; PcmStop frees it.
        /// </summary>
        private static GCHandle gcWaveHdr;

        public static int GetLastError(ref string ErrorDescription)
        {
            ErrorDescription = uLastErrorDescription;
            return uLastError;
        }

        /// <summary>
        /// Stores an error number and text. With AddWin32Description, the number is mapped to a
        /// short text, which becomes the description if none was given and is otherwise appended in
        /// brackets on a new line; e.g. Audio device error. with 14 gives that text followed by a
        /// line break and [Out of memory].
        /// </summary>
        private static void SetLastError(int ErrorNumber, string ErrorDescription, bool AddWin32Description)
        {
            uLastError = 0;
            uLastErrorDescription = "";
            uLastError = ErrorNumber;
            uLastErrorDescription = ErrorDescription;
            if (!AddWin32Description) {return;}
            string sln = "";
            switch (ErrorNumber)
            {
                case -2004287480://0x88890008
                    sln = "No device player found: 0x2";
                    break;
                case -2004287478://0x8889000A
                    sln = "iAudioClient is in use: 0x8889000A";
                    break;
                case 14://ERROR_OUTOFMEMORY
                    sln = "Out of memory";
                    break;
                default:
                    sln = "Unspecified error code:" + ErrorNumber.ToString();
                    break;
            }
            if (uLastErrorDescription == "") {uLastErrorDescription = sln;return;}
            uLastErrorDescription = uLastErrorDescription + "\r\n[" + sln + "]";
        }

        private static void ClearLastError()
        {
            uLastError = 0; uLastErrorDescription = "";
        }

        /// <summary>
        /// Returns 1 when playback starts or resumes and 0 on a load or device failure.
        /// </summary>
        public static int PcmPlay(string audioFile)
        {
            // While paused, a call resumes the current sound and ignores audioFile.
            if (MmePlayerStatus == WaveStatusFlags.PCM_PAUSE) {PcmPause();return 1;}

            ClearLastError();

            if (Media.LoadAudioFile(audioFile) == 0)
            {
                string ls = string.Empty;
                // Media's error number and text are copied unchanged.
                SetLastError(Media.GetLastError(ref ls), ls, false);
                return 0;
            }
            uSamplingFrequency = PcmBuffer.SamplingFrequency;
            uBitDepth = PcmBuffer.BitDepth;

            // The status becomes PCM_PLAY only after the buffer was written; on failure it stays
            // PCM_STOP, as set by PcmStop inside PlayBuffer.
            if (PlayBuffer() == 0) {return 0;}
            MmePlayerStatus = WaveStatusFlags.PCM_PLAY;
            return 1;
        }

        /// <summary>
        /// Toggles between pause and resume and returns the resulting state; in PCM_STOP it does
        /// nothing and returns STOP.
        /// </summary>
        public static PlayerFlags PcmPause()
        {
            PlayerFlags ret = PlayerFlags.STOP;
            switch (MmePlayerStatus) 
            {
                case WaveStatusFlags.PCM_PAUSE:
                    waveOutRestart(uhWaveOut);
                    ret = PlayerFlags.PLAY;
                    MmePlayerStatus = WaveStatusFlags.PCM_PLAY;
                    break;
                case WaveStatusFlags.PCM_PLAY:
                    waveOutPause(uhWaveOut);
                    ret = PlayerFlags.PAUSE;
                    MmePlayerStatus = WaveStatusFlags.PCM_PAUSE;
                    break;
                case WaveStatusFlags.PCM_STOP:
                    ret = PlayerFlags.STOP;
                    MmePlayerStatus = WaveStatusFlags.PCM_STOP;
                    break;
            }
            return ret;
        }

        public static int PcmStop()
        {
            // Set first so that the WOM_DONE which waveOutReset triggers for the returned buffer
            // is not posted as a finished play.
            uDisableNotifications = true;
            if (uhWaveOut != IntPtr.Zero)
            {
                waveOutReset(uhWaveOut);
                waveOutClose(uhWaveOut);
                uhWaveOut = IntPtr.Zero;
            }
            // The pinned header is released only after the device has been reset and closed, so
            // winmm no longer refers to it.
            if (gcWaveHdr.IsAllocated) {gcWaveHdr.Free();}
            MmePlayerStatus = WaveStatusFlags.PCM_STOP;
            return 1;
        }

        /// <summary>
        /// Returns 1 once the buffer is queued. The format is always stereo, so block align is bit
        /// depth / 8 * 2 = bit depth / 4; e.g. 16-bit at 44100 Hz gives 4-byte frames and 176400
        /// bytes per second.
        /// </summary>
        private static int PlayBuffer()
        {
            // Releases any earlier device and header, and mutes notifications until the new write
            // succeeds.
            int li = PcmStop();

            WAVEFORMATEX wf = new WAVEFORMATEX();

            int iWaveHdrSize = 0;

            iWaveHdrSize = System.Runtime.InteropServices.Marshal.SizeOf(wf);

            wf.wFormatTag = WAVE_FORMAT_PCM;
            wf.nChannels = 2;
            wf.cbSize = 0;
            wf.nSamplesPerSec = (uint)uSamplingFrequency;
            wf.wBitsPerSample = (ushort)uBitDepth;
            wf.nBlockAlign = (ushort)(uBitDepth / 4);
            wf.nAvgBytesPerSec = (uint)(uSamplingFrequency * uBitDepth / 4);

            uint liFlags = CALLBACK_FUNCTION | WAVE_FORMAT_DIRECT;

            // pwaveOutProc is passed so that waveOutProc receives the device messages.
            li = waveOutOpen(out uhWaveOut, 0, ref wf, pwaveOutProc, IntPtr.Zero, liFlags);
            if (li != 0) 
            {
                // A nonzero result is a failure; the adjusted number and its mapped text are kept
                // for GetLastError.
                SetLastError(li - 2004287482, "Audio device error.", true);
                return 0;
            }

            IntPtr hWave = PcmBuffer.Soundbuffer;
            uint sizeWave = (uint)PcmBuffer.BufferLength;

            WAVEHDR WaveHdr = new WAVEHDR();

            WaveHdr.lpData = hWave;
            WaveHdr.dwBufferLength = sizeWave;
            WaveHdr.dwLoops = 1;
            WaveHdr.dwFlags = WHDR_BEGINLOOP | WHDR_ENDLOOP;

            iWaveHdrSize = System.Runtime.InteropServices.Marshal.SizeOf(WaveHdr);

            // Prepared on the stack copy; the copy pinned next carries the flags this call sets.
            li = waveOutPrepareHeader(uhWaveOut, ref WaveHdr, (uint)iWaveHdrSize);
            if (li != 0) 
            {
                return 0;
            }

            // GCHandle.Alloc boxes a copy of the struct, so from here on the driver works on the
            // pinned copy and not on WaveHdr.
            gcWaveHdr = GCHandle.Alloc(WaveHdr, GCHandleType.Pinned);

            IntPtr pwhd = gcWaveHdr.AddrOfPinnedObject();

            li = waveOutWrite(uhWaveOut, pwhd, (uint)iWaveHdrSize);
            if (li != 0) 
            {
                return 0;
            }

            // Notifications are turned on only after the write, so any failure above leaves them
            // muted.
            uDisableNotifications = false;

            return 1;
        }

        private static WaveStatusFlags MmePlayerStatus = WaveStatusFlags.PCM_STOP;
        /// <summary>
        /// Format of the buffer being played; PcmPlay copies it from PcmBuffer and PlayBuffer reads
        /// it.
        /// </summary>
        public static int uSamplingFrequency = 0;
        public static int uBitDepth = 0;
        /// <summary>
        /// When true, waveOutProc posts nothing; it starts true and only a successful PlayBuffer
        /// clears it.
        /// </summary>
        public static bool uDisableNotifications = true;

        public enum WaveStatusFlags {PCM_STOP, PCM_PLAY, PCM_PAUSE}

        /// <summary>
        /// Held in a static field so the delegate stays reachable for as long as winmm can call it.
        /// </summary>
        private static waveOutDelegate pwaveOutProc = new waveOutDelegate(waveOutProc);

        /// <summary>
        /// Runs on a thread owned by winmm, so it only posts a message and leaves the work to the
        /// window thread.
        /// </summary>
        private static void waveOutProc(IntPtr hWaveOut,
                uint uMsg,
                uint dwInstance,
                uint dwParam1,
                uint dwParam2)
        {
            if (uDisableNotifications) {return;}
            if (uMsg == WOM_DONE) 
            {
                PostMessage(uhWndComm, WM_PLAYDONE, 0, 0);
            }
        }

        /// <summary>
        /// Mirrors the Win32 WAVEHDR layout; the pointer-sized fields keep it correct in both 32-
        /// and 64-bit processes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential,CharSet=CharSet.Ansi)]
          private struct WAVEHDR 
        {
            public IntPtr lpData;
            public uint dwBufferLength; 
            public uint dwBytesRecorded; 
            public IntPtr dwUser; 
            public uint dwFlags; 
            public uint dwLoops; 
            public IntPtr lpNext; 
            public IntPtr reserved; 
        }
        
        /// <summary>
        /// Mirrors WAVEOUTCAPS, with an ANSI device name of MAXPNAMELEN characters.
        /// </summary>
        [StructLayout(LayoutKind.Sequential,CharSet=CharSet.Ansi)]
        private struct WAVEOUTCAPS {
                public UInt16 wMid;
                public UInt16 wPid;
                public UInt32 vDriverVersion;
                [MarshalAs(UnmanagedType.ByValTStr,SizeConst=MAXPNAMELEN)] public string szPname;
                public UInt32 dwFormats;
                public UInt16 wChannels;
                public UInt16 wReserved1;
                public UInt32 dwSupport;
        }

        /// <summary>
        /// Reads the playback rate and device capabilities for uhWaveOut, which is passed as the
        /// device ID, and decodes the raw copy by hand; the results stay in locals.
        /// </summary>
        private static void DeviceCaps(IntPtr uhWaveOut)
        {
            int li = 0;
            waveOutGetPlaybackRate(uhWaveOut, ref li);
            WAVEOUTCAPS Caps = new WAVEOUTCAPS();
            int iCapsSize = System.Runtime.InteropServices.Marshal.SizeOf(Caps);
            waveOutGetDevCaps(uhWaveOut, ref Caps, iCapsSize);

            byte[] lpCaps = new byte[96];
            iCapsSize = 96;
            waveOutGetDevCaps(uhWaveOut, lpCaps, iCapsSize);

            int i = 0;

            // Fields are little-endian, low byte first, at these offsets: wMid 0, wPid 2,
            // vDriverVersion 4, name 8 to 39, dwFormats 40, wChannels 44, reserved 46, dwSupport
            // 48.
            int wMid = (((lpCaps[1+i]) << 8) | (lpCaps[0+i]));

            i+=2;
            int wPid = (((lpCaps[1+i]) << 8) | (lpCaps[0+i]));

            i+=2;
            int vDriverVersion = ((((((lpCaps[3+i]) << 8) | (lpCaps[2+i])) << 8) | (lpCaps[1+i])) << 8) | (lpCaps[0+i]);

            i+=4;

            System.Text.StringBuilder szPname = new System.Text.StringBuilder(MAXPNAMELEN);
            char c = '\0';
            for (int j = 0; j != MAXPNAMELEN; j++)
            {
                // j + MAXPNAMELEN - 24 is j + 8, the offset where the name starts after the two
                // words and the version.
                c = (char)lpCaps[j + MAXPNAMELEN - 24];
                szPname.Append(c);
            }

            i+=32;
            int dwFormats = ((((((lpCaps[3+i]) << 8) | (lpCaps[2+i])) << 8) | (lpCaps[1+i])) << 8) | (lpCaps[0+i]);

            i+=4;
            int wChannels = (((lpCaps[1+i]) << 8) | (lpCaps[0+i]));

            i+=2;
            int wChannelsReserved1 = (((lpCaps[1+i]) << 8) | (lpCaps[0+i]));

            i+=2;
            int dwSupport = (((((lpCaps[3+i]) << 8) | (lpCaps[2+i])) << 8) | (lpCaps[1+i])) << 8;
            int dwSupportReserved1 = (lpCaps[0+i]);

            return;

        }

        /// <summary>
        /// PostMessage returns without waiting, so the callback does not block on the window
        /// thread.
        /// </summary>
        [DllImport("user32.dll", SetLastError=true)]
        private static extern int PostMessage(IntPtr hWnd, UInt32 Msg,
        int wParam, int lParam);

        /// <summary>
        /// Window that receives WM_PLAYDONE; the caller sets it before playback.
        /// </summary>
        public static IntPtr uhWndComm = System.IntPtr.Zero;

    }

}
