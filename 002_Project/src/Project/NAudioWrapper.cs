/*
 * Declares int-backed codes for playback requests and thread states, and a PCMREADER struct
 * holding a request, status, device and format settings, and a buffer length and read index.
 */
using System;

namespace Project
{
    public enum WasapiThreadQuery : int
    {
        Play = 0,
        Stop = 1,
        Pause = 2
    }
    public enum WasapiThreadState : int
    {
        Unknow = 0,
        ReturnOK = 1,
        Starting = 2,
        Running = 3,
        ReturnError = 4
    }
    public struct PCMREADER
    {
        /// <summary>
        /// Typed as int rather than the enums, so WasapiThreadQuery and WasapiThreadState values
        /// need casts.
        /// </summary>
        public int QueryUser;
        public int ThreadStatus;
        public int ReturnCode;
        public int SoundCardID;
        public int DevicePeriod;
        public IntPtr EventDone;
        public int ProcessPriority;
        public int ThreadPriority;
        public int AvTask;
        public int AvThreadPriority;
        public int SampleRate;
        public int BitDepth;
        public long PcmBufferLength;
        public long PcmBufferIndex; // Index of reading in buffer
    }
}
