using System;
using System.IO;

namespace Project
{
    /// <summary>
    /// Loads an audio file into PcmBuffer with the decoder its extension names, as
    /// IDTag.GetMetaData picks the tag reader.
    /// </summary>
    static class Media
    {
        private const int ERROR_BAD_FORMAT = 11;
        private static int uLastError = 0;
        private static string uLastErrorDescription = string.Empty;

        public static int GetLastError(ref string ErrorDescription)
        {
            ErrorDescription = uLastErrorDescription;
            return uLastError;
        }

        /// <summary>
        /// Returns 1 if OK, 0 on error with the decoder's error in GetLastError.
        /// </summary>
        public static int LoadAudioFile(string audioFile)
        {
            uint SamplingFrequency = 0;
            uint BitDepth = 0;
            string waveFile;
            int result = 0;

            uLastError = 0;
            uLastErrorDescription = string.Empty;

            switch (Path.GetExtension(audioFile).ToLower())
            {
                case ".wav":
                case ".wave":
                    result = Wave.FillSharedBuffer(audioFile, ref SamplingFrequency, ref BitDepth);
                    if (result == 0) { uLastError = Wave.GetLastError(ref uLastErrorDescription); }
                    break;
                case ".flac":
                    result = Flac.FillSharedBuffer(audioFile, ref SamplingFrequency, ref BitDepth);
                    if (result == 0) { uLastError = Flac.GetLastError(ref uLastErrorDescription); }
                    break;
                case ".aif":
                case ".aiff":
                case ".aifc":
                    result = Aiff.FillSharedBuffer(audioFile, ref SamplingFrequency, ref BitDepth);
                    if (result == 0) { uLastError = Aiff.GetLastError(ref uLastErrorDescription); }
                    break;
                case ".mp3":
                    // Lame decodes into a temporary WAVE file, which the Wave decoder loads.
                    result = Mp3.ConvertToWave(audioFile, out waveFile);
                    if (result == 0) { uLastError = Mp3.GetLastError(ref uLastErrorDescription); break; }
                    result = Wave.FillSharedBuffer(waveFile, ref SamplingFrequency, ref BitDepth);
                    if (result == 0) { uLastError = Wave.GetLastError(ref uLastErrorDescription); }
                    break;
                case ".dsf":
                    result = DSF.FillSharedBuffer(audioFile, ref SamplingFrequency, ref BitDepth);
                    if (result == 0) { uLastError = DSF.GetLastError(ref uLastErrorDescription); }
                    break;
                case ".dff":
                    // DFF has no decoder of its own: ffmpeg converts it to 176.4KHz PCM.
                    result = Mpeg.ConvertDSDtoWave(audioFile, out waveFile);
                    if (result == 0) { uLastError = Mpeg.GetLastError(ref uLastErrorDescription); break; }
                    result = Wave.FillSharedBuffer(waveFile, ref SamplingFrequency, ref BitDepth);
                    if (result == 0) { uLastError = Wave.GetLastError(ref uLastErrorDescription); }
                    break;
                default:
                    uLastError = ERROR_BAD_FORMAT;
                    uLastErrorDescription = "Unsupported audio file format.";
                    break;
            }
            if (result == 0) { return 0; }

            PcmBuffer.SamplingFrequency = (int)SamplingFrequency;
            PcmBuffer.BitDepth = (int)BitDepth;
            return 1;
        }
    }
}
