/*
 * Plays a loaded PCM sound through DirectSound on its own thread and gives the caller play, pause,
 * stop and end controls. PcmPlay loads the file through Media and copies the rate and bit depth
 * from PcmBuffer. It then has InitDSCore check that the default device accepts that format, and
 * starts PlayBuffer on a highest-priority thread. The caller and the player thread share two
 * static fields: uDSThreadQueryUser carries the request from PcmStop, PcmPause and PcmEnd to the
 * thread, and uDSThreadStatus carries the thread's state back. When the thread finishes, ThreadEnd
 * records the result and may post WM_PLAYDONE or WM_ERROR to uhWndComm. PlayBuffer44 and
 * PlayBufferA00 are two more player loops built on the same setup and control protocol.
 */
using System;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Threading;

namespace Project {
  internal static class DirectSound {
    #region constants
    /// <summary>
    /// Messages that ThreadEnd posts to uhWndComm: WM_PLAYDONE once the whole sound has played,
    /// WM_ERROR when the player thread failed. Both sit just above WM_APP, the start of the message
    /// range left free for applications.
    /// </summary>
    public const int WM_APP = 0x8000;
    public const int WM_PLAYDONE = (WM_APP + 1);
    public const int WM_ERROR = (WM_APP + 2);
    private const ushort WAVE_FORMAT_PCM = 0x0001;
    /// <summary>
    /// CLSCTX_INPROC_SERVER is the only context passed to CoCreateInstance, so the DirectSound
    /// object is loaded into this process.
    /// </summary>
    private const uint CLSCTX_INPROC_SERVER = 0x00000001;
    private const uint CLSCTX_INPROC_HANDLER = 0x00000002;
    private const uint CLSCTX_LOCAL_SERVER = 0x00000004;
    private const uint CLSCTX_REMOTE_SERVER = 0x00000010;
    private const uint CLSCTX_ALL = 
      CLSCTX_INPROC_SERVER |
      CLSCTX_INPROC_HANDLER |
      CLSCTX_LOCAL_SERVER |
      CLSCTX_REMOTE_SERVER;
    private const uint AUDCLNT_STREAMFLAGS_EVENTCALLBACK = 0x00040000;
    /// <summary>
    /// HRESULTs that SetLastError turns into readable text. InitDSCore also reports DSERR_BADFORMAT
    /// when the sampling rate is outside the device's range.
    /// </summary>
    private const uint DSERR_NODRIVER = 0x88780078;
    private const uint DSERR_BADFORMAT = 0x88780064;
    private const uint WAIT_OBJECT_0 = 0x00000000;
    private const uint WAIT_ABANDONED = 0x00000080;
    private const uint WAIT_TIMEOUT = 0x00000102;
    private const uint WAIT_FAILED = 0xFFFFFFFF;
    private const uint SPEAKER_FRONT_LEFT = 0x00000001;
    private const uint SPEAKER_FRONT_RIGHT = 0x00000002;
    private const int DS_PLAYBACSTOP = 0x00000001;
    private const int DS_PLAYBACKDONE = 0x00000002;
    private const uint DSBCAPS_PRIMARYBUFFER = 0x00000001;
    private const uint DSBCAPS_STATIC = 0x00000002;
    private const uint DSBCAPS_LOCHARDWARE = 0x00000004;
    private const uint DSBCAPS_LOCSOFTWARE = 0x00000008;
    private const uint DSBCAPS_CTRLFREQUENCY = 0x00000020;
    private const uint DSBCAPS_CTRLVOLUME = 0x00000080;
    private const uint DSBCAPS_GLOBALFOCUS = 0x00008000;
    private const uint DSBCAPS_STICKYFOCUS = 0x00004000;
    private const uint DSBCAPS_CTRLPOSITIONNOTIFY = 0x00000100;
    #endregion

    /// <summary>
    /// Last failure code and text, written by SetLastError and ClearLastError and read by
    /// GetLastError. The text stays null until the first call to either writer.
    /// </summary>
    private static int uLastError = 0;
    private static string uLastErrorDescription = null;
    /// <summary>
    /// Format of the loaded sound, copied from PcmBuffer by PcmPlay before InitDSCore and the
    /// player thread build their WAVEFORMATEX from it. Output is always two channels, so only the
    /// rate and the bit depth come from here.
    /// </summary>
    public static int uSamplingFrequency;
    public static int uBitDepth;
    /// <summary>
    /// Window that receives WM_PLAYDONE and WM_ERROR from ThreadEnd; it must be set by the caller
    /// before playback for those messages to reach a window.
    /// </summary>
    public 
      static IntPtr uhWndComm = IntPtr.Zero;
    /// <summary>
    /// State of the player thread. PcmPlay sets Starting, the thread sets Running as its first step
    /// and ReturnOK or ReturnError as its last. PcmStop, PcmPause and PcmEnd act only while it is
    /// Running.
    /// </summary>
    public enum DSThreadState {
      Unknow = 0,
      ReturnOK = 1,
      Starting = 2,
      Running = 4,
      ReturnError = 8
    }
    /// <summary>
    /// Polled by PcmEnd every 262 ms to learn when the thread has left Running.
    /// </summary>
    private static DSThreadState uDSThreadStatus = DSThreadState.Unknow;
    /// <summary>
    /// Request from the caller to the player thread, read by the player after each chunk it copies.
    /// Pause makes the thread stop its buffer and sleep in 262 ms steps until the value changes.
    /// </summary>
    public enum DSThreadQuery {
      Play = 0,
      Stop = 1,
      Pause = 2
    }
    /// <summary>
    /// Starts as Play, the enum's zero value. PcmPlay sets it to Play again before starting a
    /// thread, so a Stop left over from the last run does not end the new one.
    /// </summary>
    private static DSThreadQuery uDSThreadQueryUser;

    #region structures
    public struct TIMECAPS {
      public uint wPeriodMin;
      public uint wPeriodMax;
    }

    /// <summary>
    /// These structs mirror the native DirectSound structures field for field and are passed by
    /// reference or by pointer, so field order and types must not change. dwSize has to hold
    /// Marshal.SizeOf of the struct before it is handed to GetCaps or CreateSoundBuffer.
    /// </summary>
    public struct DSCAPS {
      public int dwSize;
      public int dwFlags;
      public int dwMinSecondarySampleRate;
      public int dwMaxSecondarySampleRate;
      public int dwPrimaryBuffers;
      public int dwMaxHwMixingAllBuffers;
      public int dwMaxHwMixingStaticBuffers;
      public int dwMaxHwMixingStreamingBuffers;
      public int dwFreeHwMixingAllBuffers;
      public int dwFreeHwMixingStaticBuffers;
      public int dwFreeHwMixingStreamingBuffers;
      public int dwMaxHw3DAllBuffers;
      public int dwMaxHw3DStaticBuffers;
      public int dwMaxHw3DStreamingBuffers;
      public int dwFreeHw3DAllBuffers;
      public int dwFreeHw3DStaticBuffers;
      public int dwFreeHw3DStreamingBuffers;
      public int dwTotalHwMemBytes;
      public int dwFreeHwMemBytes;
      public int dwMaxContigFreeHwMemBytes;
      public int dwUnlockTransferRateHwBuffers;
      public int dwPlayCpuOverheadSwBuffers;
      public int dwReserved1;
      public int dwReserved2;
    }

    public struct DSBCAPS {
      public int dwSize;
      public int dwFlags;
      public int dwBufferBytes;
      public int dwUnlockTransferRate;
      public int dwPlayCpuOverhead;
    }

    /// <summary>
    /// For the primary buffer, dwBufferBytes is 0 and lpwfxFormat is zero. For a secondary buffer
    /// both are filled, and lpwfxFormat points at a pinned WAVEFORMATEX.
    /// </summary>
    public struct DSBUFFERDESC {
      public int dwSize;
      public uint dwFlags;
      public uint dwBufferBytes;
      public uint dwReserved;
      public IntPtr lpwfxFormat;
      public System.Guid guid3DAlgorithm;
    }

    /// <summary>
    /// One entry per play-cursor offset at which DirectSound signals hEventNotify. PlayBuffer
    /// registers offsets 0 and dwBufferBytes, the starts of the two halves.
    /// </summary>
    public struct DSBPOSITIONNOTIFY {
      public int dwOffset;
      public IntPtr hEventNotify;
    }
    #endregion

    #region DirectSound interfaces
    /// <summary>
    /// COM calls go through vtable slots in declaration order, so the methods of these interfaces
    /// must stay in the native order. PreserveSig methods hand back the raw HRESULT, which the code
    /// tests against 0; on the others a failing HRESULT is raised as an exception.
    /// </summary>
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), 
      Guid("279AFA85-4981-11CE-A521-0020AF0BE560")]
    internal interface IDirectSoundBuffer {
      int GetCaps(ref DSBCAPS lpDSBufferCaps);
      [PreserveSig]
      int GetCurrentPosition(
        out int currentPlayCursor, 
        out int currentWriteCursor);
      int GetFormat(
        ref WAVEFORMATEX wfxFormat, 
        int dwSizeAllocated, 
        ref int lpdwSizeWritten);
      int GetVolume();
      int GetPan(out uint pan);
      int GetFrequency(out int frequency);
      int GetStatus();
      int Initialize(
        [In, MarshalAs(UnmanagedType.Interface)] 
        IDirectSound directSound, 
        [In] int desc);
      [PreserveSig]
      int Lock(
        int dwOffset, 
        int dwBytes, 
        out IntPtr audioPtr1, 
        out int audioBytes1, 
        out IntPtr audioPtr2, 
        out int audioBytes2, 
        int dwFlags);
      [PreserveSig]
      int Play(
        uint dwReserved1, 
        uint dwReserved2, 
        int dwFlags);
      int SetCurrentPosition(uint dwNewPosition);
      [PreserveSig]
      int SetFormat(ref WAVEFORMATEX pcfxFormat);
      int SetVolume(int volume);
      int SetPan(uint pan);
      int SetFrequency(uint frequency);
      int Stop();
      [PreserveSig]
      int Unlock(
        IntPtr pvAudioPtr1, 
        int dwAudioBytes1, 
        IntPtr pvAudioPtr2, 
        int dwAudioBytes2);
      int Restore();
    }

    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), 
      Guid("B0210783-89CD-11D0-AF08-00A0C925CD16")]
    internal interface IDirectSoundNotify {
      int SetNotificationPositions(
        uint positionNotifies, 
        [In, MarshalAs(UnmanagedType.LPArray)] 
        DSBPOSITIONNOTIFY[] pcPositionNotifies);
    }

    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), 
      Guid("279AFA83-4981-11CE-A521-0020AF0BE560")]
    internal interface IDirectSound {
      [PreserveSig]
      int CreateSoundBuffer(
        ref DSBUFFERDESC desc,
        [MarshalAs(UnmanagedType.Interface)] 
        out object pDSBuffer, 
        IntPtr pUnkOuter);
      int GetCaps(ref DSCAPS pDSCaps);
      int DuplicateSoundBuffer(
        [In, MarshalAs(UnmanagedType.Interface)] 
        IDirectSoundBuffer bufferOriginal, 
        [In, MarshalAs(UnmanagedType.Interface)] 
        IDirectSoundBuffer bufferDuplicate);
      [PreserveSig]
      int SetCooperativeLevel(IntPtr HWND, int dwLevel);
      int Compact();
      int GetSpeakerConfig(IntPtr pdwSpeakerConfig);
      int SetSpeakerConfig(uint pdwSpeakerConfig);
      [PreserveSig]
      int Initialize(IntPtr guid);
    }
    #endregion

    #region constants
    /// <summary>
    /// Cooperative levels for SetCooperativeLevel. InitDSCore, PlayBuffer and PlayBufferA00 use
    /// DSSCL_EXCLUSIVE. PlayBuffer44 uses DSSCL_WRITEPRIMARY so it can write samples into the
    /// primary buffer itself.
    /// </summary>
    private const int DSSCL_NORMAL = 0x00000001;
    private const int DSSCL_PRIORITY = 0x00000002;
    private const int DSSCL_EXCLUSIVE = 0x00000003;
    private const int DSSCL_WRITEPRIMARY = 0x00000004;
    private const int DSBLOCK_FROMWRITECURSOR = 0x00000001;
    /// <summary>
    /// DSBLOCK_ENTIREBUFFER makes Lock ignore offset and size and return the whole buffer.
    /// DSBPLAY_LOOPING restarts playback from offset 0 at the end, which every player loop relies
    /// on to reuse its buffer as a ring.
    /// </summary>
    private const int DSBLOCK_ENTIREBUFFER = 0x00000002;
    private const int DSBPLAY_LOOPING = 0x00000001;
    #endregion

    [DllImport("ole32.dll")]
    private static extern int CoCreateInstance(
      ref Guid clsid, 
      [MarshalAs(UnmanagedType.IUnknown)] object inner, 
      uint context, 
      ref Guid uuid, 
      [MarshalAs(UnmanagedType.IUnknown)] out object rReturnedComObject);

    /// <summary>
    /// The window handle given to SetCooperativeLevel, so cooperation is not tied to any window of
    /// this application.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern IntPtr GetDesktopWindow();

    /// <summary>
    /// PlayBuffer calls this with bManualReset and bInitialState false, giving an unnamed
    /// auto-reset event that starts unsignaled. Each completed wait consumes one signal.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "CreateEvent", 
      CharSet = CharSet.Unicode)]
    private static extern IntPtr CreateEvent(IntPtr lpEventAttributes, 
      bool bManualReset, bool bInitialState, string lpName);

    /// <summary>
    /// PlayBuffer waits on its notification event with this, using -1 to wait without timeout or
    /// 6000 for a bounded wait.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern int WaitForSingleObject(IntPtr hHandle,
      int dwMilliseconds);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern int CloseHandle(IntPtr hObject);

    [DllImport("Kernel32.dll")]
    private static extern uint GetTickCount();

    /// <summary>
    /// Queues the message and returns without waiting for the window to handle it, so the player
    /// thread never blocks on the receiving window.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    private static extern int PostMessage(IntPtr hWnd, 
      uint Msg, int wParam, int lParam);

    [DllImport("kernel32.dll", EntryPoint="RtlCopyMemory")]
    private static extern void RtlCopyMemory(IntPtr Destination,
      IntPtr Source,int Length);

    /// <summary>
    /// Zero-fill and byte copy on unmanaged memory. PlayBuffer uses them to clear buffer halves and
    /// to copy from PcmBuffer.Soundbuffer into locked buffer memory; RtlMoveMemory also copes with
    /// overlapping ranges.
    /// </summary>
    [DllImport("kernel32.dll")]
    private static extern void RtlZeroMemory(IntPtr Destination,
      IntPtr Length);

    [DllImport("ntdll.dll")]
    private static extern void RtlMoveMemory(IntPtr Destination, 
      IntPtr Source,IntPtr Length);

    [DllImport("msvcrt.dll", 
      CallingConvention=CallingConvention.Cdecl)] 
    private static extern void memcpy([MarshalAs(UnmanagedType.SysInt)] 
      IntPtr dest, [MarshalAs(UnmanagedType.I4)] int src,
      [MarshalAs(UnmanagedType.I4)] int count);

    [DllImport("msvcrt.dll", 
      CallingConvention=CallingConvention.Cdecl)] 
    private static extern void memcpy(IntPtr dest, 
      IntPtr src, int count);

    /// <summary>
    /// Hands back the last stored code, with its text through ErrorDescription. Both keep their
    /// values until ClearLastError or SetLastError runs, so a call that succeeds without clearing
    /// first leaves an older error visible.
    /// </summary>
    public static int GetLastError(ref string ErrorDescription) {
      ErrorDescription = uLastErrorDescription;
      return uLastError;
    } // GetLastError

    /// <summary>
    /// Stores the code and text. With AddWin32Description set, it adds a fixed description for the
    /// four codes it knows and "Unspecified error code:" plus the number for any other. For
    /// example, ThreadEnd with DSERR_BADFORMAT stores "Direct Sound thread error." followed by a
    /// line break and "[iDirectSound bad format: 0x88780064]".
    /// </summary>
    private static void SetLastError(int ErrorNumber,
      string ErrorDescription,bool AddWin32Description) {
      uLastError = ErrorNumber;
      uLastErrorDescription = ErrorDescription;
      if (AddWin32Description) {
        string err;
        switch (ErrorNumber) {
          // The HRESULT constants are declared uint. Casting them unchecked yields the negative
          // int values that the COM calls return here and that the switch compares against.
          case unchecked((int)DSERR_NODRIVER):
            err = "iDirectSound no driver: 0x88780078";
            break;
          case unchecked((int)DSERR_BADFORMAT):
            err = "iDirectSound bad format: 0x88780064";
            break;
          case -2004287478:
            err = "iAudioClient is in use: 0x8889000A";
            break;
          case 14:
            err = "Out of memory: 14";
            break; 
          default:
            err = "Unspecified error code:"+ErrorNumber.ToString();
            break;
        }
        // Only an empty text is replaced outright. A null text, as before any ClearLastError, is
        // not equal to "", so the bracketed part is appended after a line break.
        if (uLastErrorDescription == "")
          uLastErrorDescription = err;
        else
          uLastErrorDescription += "\r\n["+err+"]";
      }
    } // SetLastError

    /// <summary>
    /// Sets the text to "" rather than null, so a later SetLastError with an empty description
    /// stores the code text alone.
    /// </summary>
    private static void ClearLastError() {
      uLastError = 0;
      uLastErrorDescription = "";
    } // ClearLastError

    /// <summary>
    /// A thread that was asked to stop is waited for first. A call while a thread is running starts
    /// no new playback. If that thread is paused, it is
    /// resumed through PcmPause. The call returns 1 either way. Otherwise it loads the file,
    /// validates the format, and starts a highest-priority player thread. It returns 0 with the
    /// last error set if loading or validation fails.
    /// </summary>
    public static int PcmPlay(string audioFile) {
      // PcmEnd returns at once when no thread is Running, so a Stop left by a run that already
      // finished costs nothing here.
      if (uDSThreadQueryUser == DSThreadQuery.Stop)
        PcmEnd();
      if (uDSThreadStatus == DSThreadState.Running) {
        if (uDSThreadQueryUser == DSThreadQuery.Pause)
          PcmPause();
        return 1;
      }
      // Cleared only after the early return for a running thread, so that thread's last error is
      // kept.
      ClearLastError();
      int result;
      // Media.LoadAudioFile fills PcmBuffer, which supplies the rate, bit depth, data pointer and
      // length that the player reads. A zero result has its code and text copied into this class's
      // last error, without the added code text.
      result = Media.LoadAudioFile(audioFile);
      if (result == 0) { 
        string errormsg = string.Empty;
        SetLastError(Media.GetLastError(ref errormsg), errormsg, false);
        return 0; // fail
      }
      uSamplingFrequency = PcmBuffer.SamplingFrequency;
      uBitDepth = PcmBuffer.BitDepth;
      // InitDSCore sets its own last error when it fails, so nothing needs copying here.
      result = InitDSCore();
      if (result == 0) {
        return 0;
      }
      // Status and request are set before Start. The new thread switches status to Running as its
      // first step; until then PcmStop, PcmPause and PcmEnd see no running thread and do nothing.
      uDSThreadStatus = DSThreadState.Starting;
      uDSThreadQueryUser = DSThreadQuery.Play;
      var pt = new ThreadStart(PlayBuffer);
      var t = new Thread(pt);
      t.Name = "DirectSoundPlayer";
      // Highest priority lets the player be scheduled ahead of normal-priority threads when a
      // buffer notification wakes it.
      t.Priority = ThreadPriority.Highest;
      t.Start();
      return 1; // OK
    } // PcmPlay

    /// <summary>
    /// Only posts the Stop request and returns without waiting. The thread sees it after the chunk
    /// it is copying, stops its buffers and ends with code 1, so no WM_PLAYDONE is posted.
    /// </summary>
    public static int PcmStop() {
      if (uDSThreadStatus == DSThreadState.Running)
        uDSThreadQueryUser = DSThreadQuery.Stop;
      return 1; // OK
    } // PcmStop

    /// <summary>
    /// Blocking form of PcmStop: requests Stop, then polls until the thread leaves Running. In
    /// PlayBuffer the request is read only after a buffer notification, so the wait lasts at least
    /// until the next half boundary, in steps of 262 ms.
    /// </summary>
    public static int PcmEnd() {
      // Player thread status test
      if (uDSThreadStatus != DSThreadState.Running)
        return 1; // OK
      // Stop thread
      uDSThreadQueryUser = DSThreadQuery.Stop;
      // wait player stop
      do {
        Thread.Sleep(262);
      } while (uDSThreadStatus == DSThreadState.Running);
      return 1; // OK
    } // PcmEnd

    /// <summary>
    /// Toggles between Play and Pause while the thread is Running and returns the new state as a
    /// PlayerFlags value. With no running thread it returns STOP and changes nothing. Example: the
    /// first call on a playing sound sets Pause and returns PAUSE; the next sets Play and returns
    /// PLAY, and the thread then restarts its buffer.
    /// </summary>
    public static PlayerFlags PcmPause() {
      if (uDSThreadStatus != DSThreadState.Running)
        return PlayerFlags.STOP;
      switch (uDSThreadQueryUser) {
        case DSThreadQuery.Play:
          uDSThreadQueryUser = DSThreadQuery.Pause;
          return PlayerFlags.PAUSE;
        case DSThreadQuery.Pause:
          uDSThreadQueryUser = DSThreadQuery.Play;
          return PlayerFlags.PLAY;
        // A stop request pending on a running thread reports STOP.
        case DSThreadQuery.Stop:
          return PlayerFlags.STOP;
      }
      return PlayerFlags.STOP;
    } // PcmPause

    /// <summary>
    /// Checks the loaded format against the default device before any thread starts. It creates
    /// DirectSound, tests uSamplingFrequency against the device's secondary rate range, takes
    /// exclusive cooperation and sets the primary buffer to the stereo PCM format. Everything it
    /// creates is released before it returns, so the player thread repeats this setup itself.
    /// Returns 1 on success, or 0 with the last error set.
    /// </summary>
    private static int InitDSCore() {
      int result = 1; // OK
      Guid clsid_directsound;
      clsid_directsound = new System.Guid( 
        0x47D4D946,0x62E8,0x11CF,0x93,0xBC,
        0x44,0x45,0x53,0x54,0x00,0x00);
      Guid iid_idirectsound;
      iid_idirectsound = new System.Guid(
        0x279AFA83,0x4981,0x11CE,0xA5,0x21,
        0x00,0x20,0xAF,0x0B,0xE5,0x60);
      object temp;
      temp = null;
      int hr = CoCreateInstance(
        ref clsid_directsound, 
        null, 
        CLSCTX_INPROC_SERVER, 
        ref iid_idirectsound, 
        out temp);
      IDirectSound pDirectSound = temp as IDirectSound;
      temp = null;
      IntPtr hwnd = IntPtr.Zero;
      // Initialize with a zero GUID pointer selects the default playback device. A nonzero HRESULT
      // skips every later step and is reported with its mapped text.
      hr = pDirectSound.Initialize(hwnd);
      if (hr != 0) {
        SetLastError(hr, "Unable to initialize DirectSound.", true);
        result = 0;
      } else {
        DSCAPS dsCaps;
        dsCaps = new DSCAPS();
        dsCaps.dwSize = System.Runtime.InteropServices.Marshal.SizeOf(dsCaps);
        // GetCaps fills in the device's minimum and maximum secondary-buffer rates. Example: a
        // device reporting 100 to 200000 accepts 44100, while 250000 fails with DSERR_BADFORMAT
        // and a text naming both numbers.
        hr = pDirectSound.GetCaps(ref dsCaps);
        int dwMinSecondarySampleRate = dsCaps.dwMinSecondarySampleRate;
        int dwMaxSecondarySampleRate = dsCaps.dwMaxSecondarySampleRate;
        if (uSamplingFrequency > dwMaxSecondarySampleRate) {
          hr = unchecked((int)DSERR_BADFORMAT);
          SetLastError(hr,
            "Sampling frequency ("+uSamplingFrequency.ToString()+
            ") exceed max value ("+dwMaxSecondarySampleRate.ToString()+")",
            false);
          result = 0;
        } else if (uSamplingFrequency < dwMinSecondarySampleRate) {
          hr = unchecked((int)DSERR_BADFORMAT);
          SetLastError(hr,
            "Sampling frequency ("+uSamplingFrequency.ToString()+
            ") is under lin value ("+dwMinSecondarySampleRate.ToString()+")",
            false);
          result = 0;
        } else {
          // SetFormat on the primary buffer needs priority level or higher, which exclusive
          // provides; the desktop window is passed as the owning window.
          hr = pDirectSound.SetCooperativeLevel(
            GetDesktopWindow(), DSSCL_EXCLUSIVE);
          DSBUFFERDESC dsbdesc;
          dsbdesc = new DSBUFFERDESC();
          dsbdesc.dwSize = System.Runtime.InteropServices.Marshal.SizeOf(dsbdesc);
          dsbdesc.dwBufferBytes = 0;
          // Primary buffer description: size 0 and no format, because DirectSound decides the
          // primary size and the format is applied afterwards through SetFormat.
          dsbdesc.dwFlags = DSBCAPS_PRIMARYBUFFER;
          dsbdesc.dwReserved = 0;
          dsbdesc.lpwfxFormat = IntPtr.Zero;
          dsbdesc.guid3DAlgorithm = Guid.Empty;
          temp = null;
          hr = pDirectSound.CreateSoundBuffer(
            ref dsbdesc,
            out temp,
            IntPtr.Zero);
          if (hr != 0) {
            SetLastError(hr, "Unable to create primary DirectSound buffer.", true);
            result = 0;
          } else {
            IDirectSoundBuffer primaryBuffer = temp as IDirectSoundBuffer;
            temp = null;
            DSBCAPS primaryBufferCaps;
            primaryBufferCaps = new DSBCAPS();
            primaryBufferCaps.dwSize = System.Runtime.InteropServices.Marshal.SizeOf(primaryBufferCaps);
            hr = primaryBuffer.GetCaps(ref primaryBufferCaps);
            // Always two channels; block align and byte rate follow from rate and depth. Example:
            // 44100 Hz at 16 bits gives nBlockAlign 2*16/8 = 4 and nAvgBytesPerSec 44100*2*16/8 =
            // 176400.
            WAVEFORMATEX sound_format = new WAVEFORMATEX();
            sound_format.wFormatTag = WAVE_FORMAT_PCM;
            sound_format.nChannels = 2;
            sound_format.nSamplesPerSec = 
              (uint) uSamplingFrequency;
            sound_format.wBitsPerSample = (ushort)uBitDepth;
            sound_format.cbSize = 0;
            sound_format.nBlockAlign = (ushort)
              (sound_format.nChannels*sound_format.wBitsPerSample/8);
            sound_format.nAvgBytesPerSec = (uint)
              (sound_format.nSamplesPerSec*sound_format.nChannels*
              sound_format.wBitsPerSample)/8;
            // SetFormat is PreserveSig, so a format the device refuses comes back as a nonzero
            // HRESULT rather than an exception, and is stored with its mapped text.
            hr = primaryBuffer.SetFormat(ref sound_format);
            if (hr != 0) {
              SetLastError(hr, "DirectSound bad format.", true);
              result = 0;
            }
            // release primaryBuffer
            if (primaryBuffer != null) {
              // GetIUnknownForObject adds one reference and Marshal.Release takes it away again,
              // so the pair leaves the count unchanged. The object is actually let go by
              // FinalReleaseComObject, after which the wrapper must not be used.
              hr = System.Runtime.InteropServices.Marshal.Release( // +++
                System.Runtime.InteropServices.Marshal.
                GetIUnknownForObject(primaryBuffer));
              IntPtr hj = IntPtr.Zero; // venting VS warning
              System.Runtime.InteropServices.Marshal.
                FinalReleaseComObject(primaryBuffer);
              primaryBuffer = null;
            }
          }
        }
      }
      // release pDirectSound
      if (pDirectSound != null) {
        // The DirectSound object is released last, after any buffer that was created from it.
        hr = System.Runtime.InteropServices.Marshal.Release( // +++
          System.Runtime.InteropServices.Marshal.
          GetIUnknownForObject(pDirectSound));
        IntPtr hj = IntPtr.Zero; // venting VS warning
        System.Runtime.InteropServices.Marshal.
          FinalReleaseComObject(pDirectSound);
        pDirectSound = null;
      }
      return result;
    } // InitDSCore

    /// <summary>
    /// Maps the player's result onto the final status and message. Code 1 means stopped on request:
    /// ReturnOK, no message. Code 2 means played to the end: ReturnOK plus WM_PLAYDONE. Any other
    /// code, such as a failing HRESULT, sets ReturnError, records the code with mapped text and
    /// posts WM_ERROR.
    /// </summary>
    private unsafe static void ThreadEnd(int returnCode) {
      switch (returnCode) {
        case 1:
          uDSThreadStatus = DSThreadState.ReturnOK;
          break;
        case 2:
          uDSThreadStatus = DSThreadState.ReturnOK;
          PostMessage(uhWndComm, WM_PLAYDONE, 0, 0);
          break;
        default:
          uDSThreadStatus = DSThreadState.ReturnError;
          SetLastError(returnCode, "Direct Sound thread error.", true);
          PostMessage(uhWndComm, WM_ERROR, 0, 0);
          break;
      }
    } // ThreadEnd

    /// <summary>
    /// Player that writes straight into the primary buffer under DSSCL_WRITEPRIMARY, without a
    /// secondary buffer. It zeroes the whole buffer and starts it looping. It then sleeps 127 ms
    /// and polls the play cursor until playback has passed the next chunk boundary, and copies the
    /// next latencyInterval bytes of PcmBuffer.Soundbuffer. It ends through ThreadEnd with the same
    /// codes as PlayBuffer.
    /// </summary>
    private unsafe static void PlayBuffer44() {
      uDSThreadStatus = DSThreadState.Running;
      int hres = 0;
      int err = 0;
      int ret = 0;
      Guid clsid_directsound;
      clsid_directsound = new Guid( 
        0x47D4D946,0x62E8,0x11CF,0x93,0xBC,
        0x44,0x45,0x53,0x54,0x00,0x00);
      Guid iid_idirectsound;
      iid_idirectsound = new Guid(
        0x279AFA83,0x4981,0x11CE,0xA5,0x21,
        0x00,0x20,0xAF,0x0B,0xE5,0x60);
      object temp;
      temp = null;
      hres = CoCreateInstance(
        ref clsid_directsound, 
        null, 
        CLSCTX_INPROC_SERVER, 
        ref iid_idirectsound, 
        out temp);
      IDirectSound pDirectSound = temp as IDirectSound;
      temp = null;
      IntPtr hwnd = IntPtr.Zero;
      hres = pDirectSound.Initialize(hwnd);
      if (hres!=0) {
        err = hres;
      } else {
        hres = pDirectSound.SetCooperativeLevel(
          GetDesktopWindow(), DSSCL_WRITEPRIMARY);
        DSBUFFERDESC dsbdesc;
        dsbdesc = new DSBUFFERDESC();
        dsbdesc.dwSize = System.Runtime.InteropServices.Marshal.SizeOf(dsbdesc);
        dsbdesc.dwBufferBytes = 0;
        dsbdesc.dwFlags = DSBCAPS_PRIMARYBUFFER;
        dsbdesc.dwReserved = 0;
        dsbdesc.lpwfxFormat = IntPtr.Zero;
        dsbdesc.guid3DAlgorithm = Guid.Empty;
        temp = null;
        hres = pDirectSound.CreateSoundBuffer(
          ref dsbdesc,
          out temp,
          IntPtr.Zero);
        if (hres!=0) {
          err = hres;
        } else {
          IDirectSoundBuffer primaryBuffer = temp as IDirectSoundBuffer;
          temp = null;
          WAVEFORMATEX sound_format = new WAVEFORMATEX();
          sound_format.wFormatTag = WAVE_FORMAT_PCM;
          sound_format.nChannels = 2;
          sound_format.nSamplesPerSec = 
            (uint) uSamplingFrequency;
          sound_format.wBitsPerSample = (ushort)uBitDepth;
          sound_format.cbSize = 0;
          sound_format.nBlockAlign = (ushort)
            (sound_format.nChannels*sound_format.wBitsPerSample/8);
          sound_format.nAvgBytesPerSec = (uint)
            (sound_format.nSamplesPerSec*sound_format.nChannels*
            sound_format.wBitsPerSample)/8;
          hres = primaryBuffer.SetFormat(ref sound_format);
          if (hres!=0) {
            err = hres;
          } else {
            // ...stuff
            DSBCAPS primaryCaps;
            primaryCaps = new DSBCAPS();
            primaryCaps.dwSize = 
              System.Runtime.InteropServices.Marshal.SizeOf(
              primaryCaps);
            hres = primaryBuffer.GetCaps(ref primaryCaps);
            // The device decides the primary buffer size; data2silence is a zero-filled array of
            // that size.
            int bufferSize = primaryCaps.dwBufferBytes;
            byte[] data2silence = new byte[bufferSize];
            IntPtr audioPtr1;
            int audioBytes1;
            IntPtr audioPtr2;
            int audioBytes2;
            // With DSBLOCK_ENTIREBUFFER, offset and size are ignored and audioPtr1 covers the
            // whole buffer, so one copy of zeros clears it.
            hres = primaryBuffer.Lock(
              0, 
              0,
              out audioPtr1,
              out audioBytes1,
              out audioPtr2,
              out audioBytes2,
              DSBLOCK_ENTIREBUFFER);
            System.Runtime.InteropServices.
              Marshal.Copy(data2silence, 0, audioPtr1, audioBytes1);
            hres = primaryBuffer.Unlock(
              audioPtr1, 
              audioBytes1, 
              audioPtr2, 
              audioBytes2);
            //... end of stuff
            int latencyInterval = 22440;              // 22.44 kB (0.127 s)
            // Number of whole chunks in the sound. Example: 1000000 bytes / 22440 = 44.56,
            // truncated to 44; the remaining 12640 bytes are never copied.
            int howbuffer = (int)Math.Truncate(
              (double)PcmBuffer.BufferLength/(double)latencyInterval);
            // The mask gives offsets modulo bufferSize only when bufferSize is a power of two.
            // Example with 65536: 66000 & 65535 = 464.
            int bufferMask = bufferSize-1;
            int loadCursor = 0;
            loadCursor &= bufferMask;
            int nextFillPosition = loadCursor+latencyInterval;
            nextFillPosition &= bufferMask;
            hres = primaryBuffer.Play(0, 0, DSBPLAY_LOOPING);
            if (hres != 0) { // 0x88780096 : DSERR_BUFFERLOST
              err = hres;
            } else {
              int playCursor = 0;
              int cnt = 0;
              int deltaPos = 0, diffPos = 0, playedBytes = 0;
              // Played-byte target for the first refill. The loop waits until one chunk, 22440
              // bytes, has been played, writes chunk 0 at offset 0, then raises the target by
              // another chunk.
              int next = latencyInterval;
              IntPtr sbuffer = PcmBuffer.Soundbuffer;
              int i = 0;
              while (true) { // infinite loop
                // While chunks stream, the runtime is asked for low-latency GC mode, which holds
                // off full blocking collections; Interactive is restored when the loop leaves.
                GCSettings.LatencyMode = GCLatencyMode.LowLatency;
                for (; i != howbuffer; i++) {
                  Thread.Sleep(127);
                  // Adds up the play cursor's movement since the last reading. A cursor below the
                  // last reading is taken to have wrapped at 0x8000. Example: last 0x7F00 and now
                  // 0x0100 counts 0x100 + 0x100 = 0x200 bytes.
                  while (playedBytes < next) { // loop until enough bytes are played
                    hres = primaryBuffer.
                      GetCurrentPosition(
                      out playCursor, out cnt);
                    if (playCursor < diffPos) {
                      deltaPos = (int)0x8000-diffPos+playCursor;
                      playedBytes += deltaPos;
                    } else {
                      deltaPos = playCursor-diffPos;
                      playedBytes += deltaPos;
                    }
                    diffPos = playCursor;
                  }
                  // make sound 
                  hres = primaryBuffer.Lock(
                    loadCursor,
                    latencyInterval,
                    out audioPtr1,
                    out audioBytes1,
                    out audioPtr2,
                    out audioBytes2,
                    0);
                  if (audioBytes1 != 0) { // memcpy
                    RtlMoveMemory(
                      audioPtr1,
                      sbuffer,
                      (System.IntPtr)audioBytes1);
                    sbuffer = sbuffer+(int)audioBytes1;
                  }
                  if (audioBytes2 != 0) { // memcpy
                    RtlMoveMemory(
                      audioPtr2,
                      sbuffer,
                      (System.IntPtr)audioBytes2);
                    sbuffer = sbuffer+(int)audioBytes2;
                  }
                  hres = primaryBuffer.Unlock(
                    audioPtr1, 
                    audioBytes1, 
                    audioPtr2, 
                    audioBytes2);
                  // loadCursor takes the precomputed position, and nextFillPosition moves one
                  // chunk further, masked to stay inside the buffer.
                  loadCursor = nextFillPosition;
                  nextFillPosition += latencyInterval;
                  nextFillPosition &= bufferMask; // mask high bits
                  // The played-byte target rises by one chunk, keeping the refills one chunk
                  // behind the play cursor.
                  next += latencyInterval;
                  // for thread communication
                  if (uDSThreadQueryUser != DSThreadQuery.Play)
                    break;
                } // for
                GCSettings.LatencyMode = GCLatencyMode.Interactive;
                // for thread communication
                bool endLoop = false;
                // The for loop ends either when all howbuffer chunks are copied, with the request
                // still Play, or when another request broke out. Play here means the sound ran
                // out: the buffer stops and ret 2 later posts WM_PLAYDONE.
                if (uDSThreadQueryUser == DSThreadQuery.Play) {
                  hres = primaryBuffer.Stop();
                  ret = 2;
                }
                // Pause stops the buffer and polls every 262 ms until PcmPause or PcmStop changes
                // the request.
                if (uDSThreadQueryUser == DSThreadQuery.Pause) {
                  hres = primaryBuffer.Stop();
                  while (uDSThreadQueryUser == DSThreadQuery.Pause)
                    Thread.Sleep(262);
                  endLoop = true;
                }
                if (uDSThreadQueryUser == DSThreadQuery.Play) {
                  if (endLoop) {
                    // The break skipped the for increment for the chunk already copied. Counting
                    // it here keeps i equal to the chunks copied; without it the loop would copy
                    // one chunk more than howbuffer.
                    i++; // to be skiped by loop increment
                    hres = primaryBuffer.Play(0, 0, DSBPLAY_LOOPING);
                    continue; // to loop while
                  }
                }
                // Stop ends playback with ret 1, so ThreadEnd posts no message.
                if (uDSThreadQueryUser == DSThreadQuery.Stop) {
                  hres = primaryBuffer.Stop();
                  ret = 1;
                }
                break; // while
              } // while 
            }
            // ready to release primaryBuffer
            if (primaryBuffer != null) {
              hres = System.Runtime.InteropServices.Marshal.Release( // +++
                System.Runtime.InteropServices.Marshal.
                GetIUnknownForObject(primaryBuffer));
              IntPtr hj = IntPtr.Zero; // venting VS warning
              System.Runtime.InteropServices.Marshal.
                FinalReleaseComObject(primaryBuffer);
              primaryBuffer = null;
            }
          }
        }
      }
      // release pDirectSound
      if (pDirectSound != null) {
        hres = System.Runtime.InteropServices.Marshal.Release( // +++
          System.Runtime.InteropServices.Marshal.
          GetIUnknownForObject(pDirectSound));
        IntPtr hj = IntPtr.Zero; // venting VS warning
        System.Runtime.InteropServices.Marshal.
          FinalReleaseComObject(pDirectSound);
        pDirectSound = null;
      }
      // Thread end
      if (err != 0) {
        uDSThreadStatus = DSThreadState.ReturnError;
        ThreadEnd(err);
      } else {
        uDSThreadStatus = DSThreadState.ReturnOK;
        ThreadEnd(ret);
      }
    } // PlayBuffer44

    /// <summary>
    /// Player that uses a looping secondary buffer of two halves with position notifications on
    /// managed EventWaitHandle objects. Compared with PlayBuffer, it uses a smaller chunk factor
    /// and a third notification for buffer stop. It also waits with timeouts, runs in low-latency
    /// GC mode while streaming, and stops after the last chunk without zeroing the halves.
    /// </summary>
    private unsafe static void PlayBufferA00() {
      uDSThreadStatus = DSThreadState.Running;
      int hres = 0;
      int err = 0;
      int ret = 0;
      Guid clsid_directsound;
      clsid_directsound = new Guid( 
        0x47D4D946,0x62E8,0x11CF,0x93,0xBC,
        0x44,0x45,0x53,0x54,0x00,0x00);
      Guid iid_idirectsound;
      iid_idirectsound = new Guid(
        0x279AFA83,0x4981,0x11CE,0xA5,0x21,
        0x00,0x20,0xAF,0x0B,0xE5,0x60);
      object temp;
      temp = null;
      hres = CoCreateInstance(
        ref clsid_directsound, 
        null, 
        CLSCTX_INPROC_SERVER, 
        ref iid_idirectsound, 
        out temp);
      IDirectSound pDirectSound = temp as IDirectSound;
      temp = null;
      IntPtr hwnd = IntPtr.Zero;
      hres = pDirectSound.Initialize(hwnd);
      if (hres!=0) {
        err = hres;
      } else {
        hres = pDirectSound.SetCooperativeLevel(
          GetDesktopWindow(), DSSCL_EXCLUSIVE);
        if (hres!=0) {
          err = hres;
        } else {
          DSBUFFERDESC dsbdesc;
          dsbdesc = new DSBUFFERDESC();
          dsbdesc.dwSize = System.Runtime.InteropServices.Marshal.SizeOf(dsbdesc);
          dsbdesc.dwBufferBytes = 0;
          dsbdesc.dwFlags = DSBCAPS_PRIMARYBUFFER;
          dsbdesc.dwReserved = 0;
          dsbdesc.lpwfxFormat = IntPtr.Zero;
          dsbdesc.guid3DAlgorithm = Guid.Empty;
          temp = null;
          hres = pDirectSound.CreateSoundBuffer(
            ref dsbdesc,
            out temp,
            IntPtr.Zero);
          if (hres!=0) {
            err = hres;
          } else {
            IDirectSoundBuffer primaryBuffer = temp as IDirectSoundBuffer;
            temp = null;
            WAVEFORMATEX sound_format = new WAVEFORMATEX();
            sound_format.wFormatTag = WAVE_FORMAT_PCM;
            sound_format.nChannels = 2;
            sound_format.nSamplesPerSec = 
              (uint) uSamplingFrequency;
            sound_format.wBitsPerSample = (ushort)uBitDepth;
            sound_format.cbSize = 0;
            sound_format.nBlockAlign = (ushort)
              (sound_format.nChannels*sound_format.wBitsPerSample/8);
            sound_format.nAvgBytesPerSec = (uint)
              (sound_format.nSamplesPerSec*sound_format.nChannels*
              sound_format.wBitsPerSample)/8;
            hres = primaryBuffer.SetFormat(ref sound_format);
            if (hres!=0) {
              err = hres;
            } else {
              hres = primaryBuffer.Play(0, 0, DSBPLAY_LOOPING);
              if (hres!=0) { // 0x88780096 : DSERR_BUFFERLOST
                err = hres;
              } else {
                //... secondary buffer
                int dwBufferBytes 
                  = (int)Math.Round(((double)uSamplingFrequency*0.12720196))
                  *sound_format.nBlockAlign;
                int dwFileBytes = dwBufferBytes*2;
                // Division binds tighter than the shift, so this is (4 × length / half) >> 2, the
                // count of whole halves in the sound. Example: 100000 bytes with 22440-byte halves
                // gives 400000 / 22440 = 17, and 17 >> 2 = 4.
                int dwNumber = (int)((4L*PcmBuffer.BufferLength)/dwBufferBytes >> 2);
                dsbdesc = new DSBUFFERDESC();
                dsbdesc.dwSize = 
                  System.Runtime.InteropServices.Marshal.SizeOf(dsbdesc);
                dsbdesc.dwBufferBytes = (uint)dwFileBytes;
                dsbdesc.dwFlags = (
                  DSBCAPS_CTRLPOSITIONNOTIFY |
                  DSBCAPS_GLOBALFOCUS);
                dsbdesc.dwReserved = 0;
                dsbdesc.guid3DAlgorithm = Guid.Empty;
                // Alloc boxes a copy of sound_format and pins it, so lpwfxFormat holds a fixed
                // address during CreateSoundBuffer. The handle is freed right after success; the
                // later IsAllocated check frees it only on the failure path.
                GCHandle h_format = GCHandle.Alloc(
                  sound_format, GCHandleType.Pinned);
                dsbdesc.lpwfxFormat = h_format.AddrOfPinnedObject();
                temp = null;
                hres = pDirectSound.CreateSoundBuffer(
                  ref dsbdesc,
                  out temp,
                  IntPtr.Zero);
                if (hres!=0) {
                  err = hres;
                } else {
                  IDirectSoundBuffer secondBuffer = temp as IDirectSoundBuffer;
                  // Both casts return the same wrapper object, so secondNotify needs no release of
                  // its own.
                  IDirectSoundNotify secondNotify = temp as IDirectSoundNotify;
                  temp = null;
                  h_format.Free();
                  EventWaitHandle ewh_playpos = new 
                    EventWaitHandle(false, EventResetMode.AutoReset);
                  EventWaitHandle ewh_cancel = new 
                    EventWaitHandle(false, EventResetMode.AutoReset);
                  // Offsets 0 and dwBufferBytes signal ewh_playpos when the play cursor reaches
                  // the start of either half. Offset -1 is DirectSound's stop position and signals
                  // ewh_cancel when the buffer stops.
                  DSBPOSITIONNOTIFY[] pos = new DSBPOSITIONNOTIFY[3];
                  pos[0] = new DSBPOSITIONNOTIFY();
                  pos[0].dwOffset = 0;
                  pos[0].hEventNotify = 
                    ewh_playpos.SafeWaitHandle.DangerousGetHandle();
                  pos[1] = new DSBPOSITIONNOTIFY();
                  pos[1].dwOffset = dwBufferBytes;
                  pos[1].hEventNotify = 
                    ewh_playpos.SafeWaitHandle.DangerousGetHandle();
                  pos[2] = new DSBPOSITIONNOTIFY();
                  pos[2].dwOffset = -1;
                  pos[2].hEventNotify = 
                    ewh_cancel.SafeWaitHandle.DangerousGetHandle();
                  hres = secondNotify.SetNotificationPositions(
                    3, pos);
                  // ... prepare 2 silent chunck
                  byte[] pbData = new byte[dwBufferBytes];
                  IntPtr pvAudioPtr1 = IntPtr.Zero;
                  int dwAudioBytes1 = 0;
                  IntPtr pvAudioPtr2 = IntPtr.Zero;
                  int dwAudioBytes2 = 0;
                  GC.Collect();
                  hres = secondBuffer.Lock(
                    0, 
                    dwBufferBytes, 
                    out pvAudioPtr1, 
                    out dwAudioBytes1, 
                    out pvAudioPtr2, 
                    out dwAudioBytes2, 
                    0);
                  // copy from pbData1 into pvAudioPtr1
                  System.Runtime.InteropServices.Marshal.Copy(
                    pbData, 
                    0, 
                    pvAudioPtr1, 
                    dwAudioBytes1);
                  hres = secondBuffer.Unlock(
                    pvAudioPtr1, 
                    dwAudioBytes1, 
                    pvAudioPtr2, 
                    dwAudioBytes2);
                  // continue with another silent chunck
                  hres = secondBuffer.Lock(
                    (int)dwBufferBytes, 
                    dwBufferBytes, 
                    out pvAudioPtr1, 
                    out dwAudioBytes1, 
                    out pvAudioPtr2, 
                    out dwAudioBytes2, 
                    0);
                  // copy from pbData1 into pvAudioPtr1
                  System.Runtime.InteropServices.Marshal.Copy(
                    pbData, 
                    0, 
                    pvAudioPtr1,
                    dwAudioBytes1);
                  hres = secondBuffer.Unlock(
                    pvAudioPtr1, 
                    dwAudioBytes1, 
                    pvAudioPtr2, 
                    dwAudioBytes2);
                  // make it play (in loop mode)
                  hres = secondBuffer.Play(0, 0, DSBPLAY_LOOPING);
                  if (hres!=0) { // 0x88780096 : DSERR_BUFFERLOST
                    err = hres;
                  } else {
                    // Waits up to 300 ms for the signal at the start of the first half, so the
                    // loop's first wait lines up with the next half boundary.
                    ewh_playpos.WaitOne(300, false);
                    int loadCursor = 0;
                    IntPtr sbuffer = 
                      (IntPtr)PcmBuffer.Soundbuffer;
                    int i = 0;
                    while (true) { // infinite loop
                      System.Runtime.GCSettings.LatencyMode = 
                        System.Runtime.GCLatencyMode.LowLatency;
                      // Each pass waits up to 6 s for a notification, refills the half at
                      // loadCursor with the next dwBufferBytes of sound, and switches loadCursor
                      // to the other half.
                      for (; i != dwNumber; i++) {
                        // wait event
                        ewh_playpos.WaitOne(6000, false);
                        // load next sound chunk
                        hres = secondBuffer.Lock(
                          loadCursor, 
                          dwBufferBytes, 
                          out pvAudioPtr1, 
                          out dwAudioBytes1, 
                          out pvAudioPtr2, 
                          out dwAudioBytes2, 
                          0);
                        RtlMoveMemory(
                          pvAudioPtr1,
                          sbuffer,
                          (System.IntPtr)dwAudioBytes1);
                        sbuffer = sbuffer+(int)dwAudioBytes1;
                        hres = secondBuffer.Unlock(
                          pvAudioPtr1, 
                          dwAudioBytes1, 
                          System.IntPtr.Zero,
                          0);
                        // loadCursor is only ever 0 or dwBufferBytes, so XOR swaps between them:
                        // with 22440-byte halves, 0 ^ 22440 = 22440 and 22440 ^ 22440 = 0.
                        loadCursor ^= (int)dwBufferBytes;
                        // for thread communication
                        if (uDSThreadQueryUser != DSThreadQuery.Play)
                          break;
                      } // for
                      System.Runtime.GCSettings.LatencyMode = 
                        System.Runtime.GCLatencyMode.Interactive;
                      // for thread communication
                      bool endLoop = false;
                      // Still Play after the loop means all whole halves were copied: the
                      // secondary buffer stops and ret 2 leads to WM_PLAYDONE.
                      if (uDSThreadQueryUser == DSThreadQuery.Play) {
                        hres = secondBuffer.Stop();
                        ret = 2;
                      }
                      if (uDSThreadQueryUser == DSThreadQuery.Pause) {
                        hres = secondBuffer.Stop();
                        while (uDSThreadQueryUser == DSThreadQuery.Pause)
                          Thread.Sleep(262);
                        endLoop = true;
                      }
                      if (uDSThreadQueryUser == DSThreadQuery.Play) {
                        if (endLoop) {
                          // As in the other players, this counts the chunk copied just before the
                          // break, so the resumed loop does not copy one chunk past dwNumber.
                          i++; // to be skiped by loop increment
                          hres = secondBuffer.Play(0, 0, DSBPLAY_LOOPING);
                          continue; // to loop while
                        }
                      }
                      // A Stop request halts the secondary and the primary buffer and ends with
                      // ret 1.
                      if (uDSThreadQueryUser == DSThreadQuery.Stop) {
                        hres = secondBuffer.Stop();
                        hres = primaryBuffer.Stop();
                        ret = 1;
                      }
                      break; // while
                    } // while 
                  }
                  // close event handles
                  ewh_playpos.Close();
                  ewh_cancel.Close();
                  // ready to release secondBuffer
                  if (secondBuffer != null) {
                    hres = System.Runtime.InteropServices.Marshal.Release( // +++
                      System.Runtime.InteropServices.Marshal.
                      GetIUnknownForObject(secondBuffer));
                    IntPtr hj = IntPtr.Zero; // venting VS warning
                    System.Runtime.InteropServices.Marshal.
                      FinalReleaseComObject(secondBuffer);
                    secondBuffer = null;
                  }
                }
                if (h_format.IsAllocated)
                  h_format.Free();
              }
            }
            // ready to release primaryBuffer
            if (primaryBuffer != null) {
              hres = System.Runtime.InteropServices.Marshal.Release( // +++
                System.Runtime.InteropServices.Marshal.
                GetIUnknownForObject(primaryBuffer));
              IntPtr hj = IntPtr.Zero; // venting VS warning
              System.Runtime.InteropServices.Marshal.
                FinalReleaseComObject(primaryBuffer);
              primaryBuffer = null;
            }
          }
        }
      }
      // release pDirectSound
      if (pDirectSound != null) {
        hres = System.Runtime.InteropServices.Marshal.Release( // +++
          System.Runtime.InteropServices.Marshal.
          GetIUnknownForObject(pDirectSound));
        IntPtr hj = IntPtr.Zero; // venting VS warning
        System.Runtime.InteropServices.Marshal.
          FinalReleaseComObject(pDirectSound);
        pDirectSound = null;
      }
      // Thread end
      if (err != 0) {
        uDSThreadStatus = DSThreadState.ReturnError;
        ThreadEnd(err);
      } else {
        uDSThreadStatus = DSThreadState.ReturnOK;
        ThreadEnd(ret);
      }
    } // PlayBufferA00

    /// <summary>
    /// Player thread started by PcmPlay. It rebuilds DirectSound, takes exclusive cooperation, sets
    /// the primary format and starts the primary buffer looping. It then creates a two-half
    /// secondary buffer with a notification at the start of each half on one auto-reset event,
    /// zeroes both halves and starts them looping. After each notification it copies the next
    /// half-sized chunk of PcmBuffer.Soundbuffer into the half at loadCursor. Pause and Stop are
    /// handled between chunks; the buffers and the event are released before ThreadEnd reports.
    /// </summary>
    private unsafe static void PlayBuffer() {
      // Running is set first, so from here on PcmStop, PcmPause and PcmEnd accept requests.
      uDSThreadStatus = DSThreadState.Running;
      int hres = 0;
      int err = 0;
      int ret = 0;
      Guid clsid_directsound;
      clsid_directsound = new Guid( 
        0x47D4D946,0x62E8,0x11CF,0x93,0xBC,
        0x44,0x45,0x53,0x54,0x00,0x00);
      Guid iid_idirectsound;
      iid_idirectsound = new Guid(
        0x279AFA83,0x4981,0x11CE,0xA5,0x21,
        0x00,0x20,0xAF,0x0B,0xE5,0x60);
      object temp;
      temp = null;
      hres = CoCreateInstance(
        ref clsid_directsound, 
        null, 
        CLSCTX_INPROC_SERVER, 
        ref iid_idirectsound, 
        out temp);
      IDirectSound pDirectSound = temp as IDirectSound;
      temp = null;
      IntPtr hwnd = IntPtr.Zero;
      hres = pDirectSound.Initialize(hwnd);
      if (hres!=0) {
        err = hres;
      } else {
        // A failing cooperative level ends setup here; its HRESULT goes to ThreadEnd as the error.
        hres = pDirectSound.SetCooperativeLevel(
          GetDesktopWindow(), DSSCL_EXCLUSIVE);
        if (hres!=0) {
          err = hres;
        } else {
          DSBUFFERDESC dsbdesc;
          dsbdesc = new DSBUFFERDESC();
          dsbdesc.dwSize = System.Runtime.InteropServices.Marshal.SizeOf(dsbdesc);
          dsbdesc.dwBufferBytes = 0;
          dsbdesc.dwFlags = DSBCAPS_PRIMARYBUFFER;
          dsbdesc.dwReserved = 0;
          dsbdesc.lpwfxFormat = IntPtr.Zero;
          dsbdesc.guid3DAlgorithm = Guid.Empty;
          temp = null;
          hres = pDirectSound.CreateSoundBuffer(
            ref dsbdesc,
            out temp,
            IntPtr.Zero);
          if (hres!=0) {
            err = hres;
          } else {
            IDirectSoundBuffer primaryBuffer = temp as IDirectSoundBuffer;
            temp = null;
            WAVEFORMATEX sound_format = new WAVEFORMATEX();
            sound_format.wFormatTag = WAVE_FORMAT_PCM;
            sound_format.nChannels = 2;
            sound_format.nSamplesPerSec = 
              (uint) uSamplingFrequency;
            sound_format.wBitsPerSample = (ushort)uBitDepth;
            sound_format.cbSize = 0;
            sound_format.nBlockAlign = (ushort)
              (sound_format.nChannels*sound_format.wBitsPerSample/8);
            sound_format.nAvgBytesPerSec = (uint)
              (sound_format.nSamplesPerSec*sound_format.nChannels*
              sound_format.wBitsPerSample)/8;
            hres = primaryBuffer.SetFormat(ref sound_format);
            if (hres!=0) {
              err = hres;
            } else {
              hres = primaryBuffer.Play(0, 0, DSBPLAY_LOOPING);
              if (hres!=0) { // 0x88780096 : DSERR_BUFFERLOST
                err = hres;
              } else {
                //... secondary buffer
                int dwBufferBytes 
                  = (int)Math.Round(((double)uSamplingFrequency*0.53883617))
                  *sound_format.nBlockAlign;
                int dwFileBytes = dwBufferBytes*2;
                // Whole halves in the sound. Example: 1000000 bytes gives 4000000 / 95052 = 42,
                // and 42 >> 2 = 10 halves; the 49480 bytes after the tenth half are never copied.
                int dwNumber = (int)((4L*PcmBuffer.BufferLength)/dwBufferBytes >> 2);
                dsbdesc = new DSBUFFERDESC();
                dsbdesc.dwSize = 
                  System.Runtime.InteropServices.Marshal.SizeOf(dsbdesc);
                dsbdesc.dwBufferBytes = (uint)dwFileBytes;
                // CTRLPOSITIONNOTIFY lets the buffer accept SetNotificationPositions; GLOBALFOCUS
                // keeps it audible while another application has the focus.
                dsbdesc.dwFlags = (
                  DSBCAPS_CTRLPOSITIONNOTIFY |
                  DSBCAPS_GLOBALFOCUS);
                dsbdesc.dwReserved = 0;
                dsbdesc.guid3DAlgorithm = Guid.Empty;
                GCHandle h_format = GCHandle.Alloc(
                  sound_format, GCHandleType.Pinned);
                dsbdesc.lpwfxFormat = h_format.AddrOfPinnedObject();
                temp = null;
                hres = pDirectSound.CreateSoundBuffer(
                  ref dsbdesc,
                  out temp,
                  IntPtr.Zero);
                if (hres!=0) {
                  err = hres;
                } else {
                  IDirectSoundBuffer secondBuffer = temp as IDirectSoundBuffer;
                  IDirectSoundNotify secondNotify = temp as IDirectSoundNotify;
                  temp = null;
                  h_format.Free();
                  // One auto-reset event serves both positions, so each wait wakes once per half
                  // boundary and clears the signal it consumed.
                  IntPtr ewh_playpos = CreateEvent(IntPtr.Zero, 
                    false, false, null);
                  DSBPOSITIONNOTIFY[] pos = new DSBPOSITIONNOTIFY[2];
                  pos[0] = new DSBPOSITIONNOTIFY();
                  pos[0].dwOffset = 0;
                  pos[0].hEventNotify = ewh_playpos;
                  pos[1] = new DSBPOSITIONNOTIFY();
                  pos[1].dwOffset = dwBufferBytes;
                  pos[1].hEventNotify = ewh_playpos;
                  // DirectSound accepts notification positions only while the buffer is stopped,
                  // so this must come before Play.
                  hres = secondNotify.SetNotificationPositions(
                    2, pos);
                  // ... prepare 2 silent chunck
                  IntPtr pvAudioPtr1 = IntPtr.Zero;
                  int dwAudioBytes1 = 0;
                  IntPtr pvAudioPtr2 = IntPtr.Zero;
                  int dwAudioBytes2 = 0;
                  // Locking exactly one half never wraps, since a half starts at 0 or
                  // dwBufferBytes in a buffer twice that size, so only pvAudioPtr1 gets data.
                  hres = secondBuffer.Lock(
                    0, 
                    dwBufferBytes, 
                    out pvAudioPtr1, 
                    out dwAudioBytes1, 
                    out pvAudioPtr2, 
                    out dwAudioBytes2, 
                    0);
                  RtlZeroMemory(pvAudioPtr1,(IntPtr)dwAudioBytes1);
                  hres = secondBuffer.Unlock(
                    pvAudioPtr1, 
                    dwAudioBytes1, 
                    pvAudioPtr2, 
                    dwAudioBytes2);
                  hres = secondBuffer.Lock(
                    (int)dwBufferBytes, 
                    dwBufferBytes, 
                    out pvAudioPtr1, 
                    out dwAudioBytes1, 
                    out pvAudioPtr2, 
                    out dwAudioBytes2, 
                    0);
                  RtlZeroMemory(pvAudioPtr1,(IntPtr)dwAudioBytes1);
                  hres = secondBuffer.Unlock(
                    pvAudioPtr1, 
                    dwAudioBytes1, 
                    pvAudioPtr2, 
                    dwAudioBytes2);
                  // make it play (in loop mode)
                  hres = secondBuffer.Play(0, 0, DSBPLAY_LOOPING);
                  if (hres!=0) { // 0x88780096 : DSERR_BUFFERLOST
                    err = hres;
                  } else {
                    // warmup
                    hres = WaitForSingleObject(
                      ewh_playpos, 6000);
                    int loadCursor = 0;
                    // Kept as a long so the read position can advance by plain addition.
                    long sbuffer = (long)(IntPtr)PcmBuffer.Soundbuffer;
                    int i = 0;
                    while (true) { // infinite loop
                      while (i != dwNumber) {
                        // wait event
                        hres = WaitForSingleObject(
                          ewh_playpos, -1);
                        // load next sound chunk
                        hres = secondBuffer.Lock(
                          loadCursor, 
                          dwBufferBytes, 
                          out pvAudioPtr1, 
                          out dwAudioBytes1, 
                          out pvAudioPtr2, 
                          out dwAudioBytes2, 
                          0);
                        RtlMoveMemory(
                          pvAudioPtr1,
                          (System.IntPtr)sbuffer,
                          (System.IntPtr)dwAudioBytes1);
                        // Advances by the bytes actually locked, which equals dwBufferBytes for a
                        // half.
                        sbuffer += dwAudioBytes1;
                        hres = secondBuffer.Unlock(
                          pvAudioPtr1, 
                          dwAudioBytes1, 
                          System.IntPtr.Zero,
                          0);
                        // Flips between the two halves: with 95052-byte halves, 0 becomes 95052
                        // and 95052 becomes 0.
                        loadCursor ^= (int)dwBufferBytes;
                        // for thread communication
                        if (uDSThreadQueryUser != DSThreadQuery.Play)
                          break;
                        // Counted only after the request check, so a break leaves the chunk just
                        // copied uncounted; the resume path makes up for it.
                        i++;
                      } // while
                      // Still Play means every whole half was copied. The first wait lets the half
                      // still playing finish, and that half is zeroed. The second lets the last
                      // chunk finish, and that half is zeroed too. The looping buffer thus plays
                      // only zeros until Stop, and ret 2 leads to WM_PLAYDONE.
                      if (uDSThreadQueryUser == DSThreadQuery.Play) {
                        // clear buffer 1
                        hres = WaitForSingleObject(
                          ewh_playpos, 6000);
                        hres = secondBuffer.Lock(
                          loadCursor, 
                          dwBufferBytes, 
                          out pvAudioPtr1, 
                          out dwAudioBytes1, 
                          out pvAudioPtr2, 
                          out dwAudioBytes2, 
                          0);
                        RtlZeroMemory(
                          pvAudioPtr1,
                          (System.IntPtr)dwAudioBytes1);
                        hres = secondBuffer.Unlock(
                          pvAudioPtr1, 
                          dwAudioBytes1, 
                          pvAudioPtr2, 
                          dwAudioBytes2);
                        loadCursor ^= (int)dwBufferBytes;
                        // clear buffer 2
                        hres = WaitForSingleObject(
                          ewh_playpos, 6000);
                        hres = secondBuffer.Lock(
                          loadCursor, 
                          dwBufferBytes, 
                          out pvAudioPtr1, 
                          out dwAudioBytes1, 
                          out pvAudioPtr2, 
                          out dwAudioBytes2, 
                          0);
                        RtlZeroMemory(
                          pvAudioPtr1,
                          (System.IntPtr)dwAudioBytes1);
                        hres = secondBuffer.Unlock(
                          pvAudioPtr1, 
                          dwAudioBytes1, 
                          pvAudioPtr2, 
                          dwAudioBytes2);
                        hres = secondBuffer.Stop();
                        ret = 2;
                      }
                      // for thread communication
                      bool endLoop = false;
                      // Pause stops only the secondary buffer and polls every 262 ms until the
                      // request changes.
                      if (uDSThreadQueryUser == DSThreadQuery.Pause) {
                        hres = secondBuffer.Stop();
                        while (uDSThreadQueryUser == DSThreadQuery.Pause)
                          Thread.Sleep(262);
                        endLoop = true;
                      }
                      if (uDSThreadQueryUser == DSThreadQuery.Play)
                        if (endLoop) {
                          // Counts the chunk copied just before the break, so the resumed loop
                          // stops after dwNumber chunks instead of copying one more.
                          i++; // to be skiped by loop increment
                          hres = secondBuffer.Play(0, 0, DSBPLAY_LOOPING);
                          continue; // to loop while
                        }
                      // A Stop request, including one made during a pause, halts both buffers and
                      // ends with ret 1. The end-of-sound path stops only the secondary buffer
                      // before release.
                      if (uDSThreadQueryUser == DSThreadQuery.Stop) {
                        hres = secondBuffer.Stop();
                        hres = primaryBuffer.Stop();
                        ret = 1;
                      }
                      break; // while
                    } // while 
                  }
                  // close event handles
                  CloseHandle(ewh_playpos);
                  // ready to release secondBuffer
                  if (secondBuffer != null) {
                    // Released before the primary buffer and the DirectSound object it came from;
                    // secondNotify shares this wrapper.
                    hres = System.Runtime.InteropServices.Marshal.Release( // +++
                      System.Runtime.InteropServices.Marshal.
                      GetIUnknownForObject(secondBuffer));
                    IntPtr hj = IntPtr.Zero; // venting VS warning
                    System.Runtime.InteropServices.Marshal.
                      FinalReleaseComObject(secondBuffer);
                    secondBuffer = null;
                  }
                }
                // True only when CreateSoundBuffer failed, since the success path already freed
                // the pinned format.
                if (h_format.IsAllocated)
                  h_format.Free();
              }
            }
            // ready to release primaryBuffer
            if (primaryBuffer != null) {
              hres = System.Runtime.InteropServices.Marshal.Release( // +++
                System.Runtime.InteropServices.Marshal.
                GetIUnknownForObject(primaryBuffer));
              IntPtr hj = IntPtr.Zero; // venting VS warning
              System.Runtime.InteropServices.Marshal.
                FinalReleaseComObject(primaryBuffer);
              primaryBuffer = null;
            }
          }
        }
      }
      // release pDirectSound
      if (pDirectSound != null) {
        hres = System.Runtime.InteropServices.Marshal.Release( // +++
          System.Runtime.InteropServices.Marshal.
          GetIUnknownForObject(pDirectSound));
        IntPtr hj = IntPtr.Zero; // venting VS warning
        System.Runtime.InteropServices.Marshal.
          FinalReleaseComObject(pDirectSound);
        pDirectSound = null;
      }
      // Thread end
      if (err != 0) {
        // A setup HRESULT takes precedence over ret. Both paths end in ThreadEnd, which sets the
        // final status again and posts the message, if any.
        uDSThreadStatus = DSThreadState.ReturnError;
        ThreadEnd(err);
      } else {
        uDSThreadStatus = DSThreadState.ReturnOK;
        ThreadEnd(ret);
      }
    } // PlayBuffer

  } // class
} // nspace
