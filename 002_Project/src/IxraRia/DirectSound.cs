/*
 * Maps a sampling frequency to a fixed device period value, grouping rates that share one and
 * sending every other rate, DSD rates included, to the default.
 */
namespace IxraRia
{
    static class DirectSound
    {
        /// <summary>
        /// Only exact matches get their own value; 22050 and 44100 both give 4858957, while 44000
        /// falls to the default.
        /// </summary>
        static public uint GetOptimalDevicePeriod(uint SamplingFrequency)
        {
            uint optimalPeriod=0;
            switch(SamplingFrequency)
            {
                case 8000: optimalPeriod = 4860000; break;
                case 11025: optimalPeriod = 4859864; break;
                case 12000: optimalPeriod = 4858333; break;
                case 24000: optimalPeriod = 4859167; break;
                case 22050:
                case 44100: optimalPeriod = 4858957; break;
                case 88200:
                case 176400: optimalPeriod = 4858730; break;
                case 352800: optimalPeriod = 4858673; break;
                case 16000:
                case 32000:
                case 48000:
                case 96000: optimalPeriod = 4858750; break;
                case 192000: optimalPeriod = 4858750; break;
                case 384000: optimalPeriod = 4858698; break;
                default: optimalPeriod = 4858683; break; //2.8224MHz 5.6448MHz 11.2896MHz 22.5792MHz (x2) (x4) (x8) DSD
            }
            return optimalPeriod;
        }     
    }
}
