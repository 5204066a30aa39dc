using System;
using System.Runtime.InteropServices;

namespace Project
{
    /// <summary>
    /// The native wave format header (18 bytes), shared by the engines and the decoders.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    public struct WAVEFORMATEX
    {
        public UInt16 wFormatTag;
        public UInt16 nChannels;
        public UInt32 nSamplesPerSec;
        public UInt32 nAvgBytesPerSec;
        public UInt16 nBlockAlign;
        public UInt16 wBitsPerSample;
        public UInt16 cbSize;
    }
}
