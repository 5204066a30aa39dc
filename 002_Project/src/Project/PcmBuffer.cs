using System;
using System.Runtime.InteropServices;

namespace Project
{
    /// <summary>
    /// The buffer the engines play: the whole decoded track as interleaved stereo little-endian
    /// PCM, with the rate and bit depth the loader published for it.
    /// </summary>
    static class PcmBuffer
    {
        private static IntPtr uSoundbuffer = IntPtr.Zero;
        private static long uBufferLength = 0;
        private static int uSamplingFrequency = 0;
        private static int uBitDepth = 0;

        public static IntPtr Soundbuffer
        {
            get { return uSoundbuffer; }
        }
        public static long BufferLength
        {
            get { return uBufferLength; }
        }
        public static int SamplingFrequency
        {
            get { return uSamplingFrequency; }
            set { uSamplingFrequency = value; }
        }
        public static int BitDepth
        {
            get { return uBitDepth; }
            set { uBitDepth = value; }
        }

        /// <summary>
        /// Starts with no track loaded. Returns 1 if OK, 0 on error.
        /// </summary>
        public static int Initialize()
        {
            Close();
            return 1;
        }

        /// <summary>
        /// Drops the loaded track; safe to call when nothing was set up.
        /// </summary>
        public static void Close()
        {
            if (uSoundbuffer != IntPtr.Zero) { Marshal.FreeHGlobal(uSoundbuffer); }
            uSoundbuffer = IntPtr.Zero;
            uBufferLength = 0;
            uSamplingFrequency = 0;
            uBitDepth = 0;
        }

        /// <summary>
        /// Replaces the previous track's buffer with one of Length bytes; IntPtr.Zero when the
        /// memory can't be had. The allocation is rounded up to 8 bytes, since decoders write
        /// their last block padded to a multiple of 8.
        /// </summary>
        public static IntPtr CreatePcmBuffer(long Length)
        {
            Close();
            if (Length < 0) { return IntPtr.Zero; }
            try
            {
                uSoundbuffer = Marshal.AllocHGlobal(new IntPtr((Length + 7) & ~7L));
            }
            catch (OutOfMemoryException)
            {
                return IntPtr.Zero;
            }
            uBufferLength = Length;
            return uSoundbuffer;
        }
    }
}
