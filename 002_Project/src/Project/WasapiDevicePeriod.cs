using System;

namespace Project
{
    static partial class Wasapi
    {
        public static UInt32 GetOptimalDevicePeriodA08(UInt32 SamplingFrequency)
        {
            // Fixed periods per rate, with no rounding. Any other rate, including 0, returns the
            // base period.
            switch (SamplingFrequency) {
                case 44100:
                    return 4858957;
                case 88200:
                case 176400:
                    return 4858730;
                case 352800:
                    return 4858673;

                case 48000:
                case 96000:
                    return 4858750;
                case 192000:
                    return 4858750;
                case 384000:
                    return 4858698;
                default:
                    return 4858683;
            }
        }
        public static UInt32 GetOptimalDevicePeriodA09(UInt32 SamplingFrequency)
        {
            if (SamplingFrequency == 0)
            {
                return 4858683;
            }
            switch (SamplingFrequency)
            {
                case 44100:
                    return 4858957;
                case 88200:
                    return 4858730;
                case 176400:
                    return 4858730;
                case 352800:
                    return 4858673;

                case 48000:
                    return 4858750;
                case 96000:
                    return 4858750;
                case 192000:
                    return 4858750;
                case 384000:
                    return 4858698;
                default:
                    // Same even-sample rounding as GetOptimalDevicePeriod, without the per-rate
                    // adjustments.
                    UInt32 tmp_u320 = 4858683;
                    UInt64 tmp_u640 = tmp_u320;
                    tmp_u640 *= SamplingFrequency;
                    tmp_u640 /= 10000000;
                    UInt32 tmp_u321 = (UInt32)tmp_u640;
                    if ((tmp_u321 & 0x0000_0001) != 0)
                    {
                        tmp_u321++;
                    }
                    tmp_u640 = tmp_u321;
                    tmp_u640 *= 10000000;
                    tmp_u640 <<= 1;
                    tmp_u640 /= SamplingFrequency;
                    if ((tmp_u640 & 0x0000_0000_0000_0001) != 0)
                    {
                        tmp_u640 >>= 1;
                        tmp_u640++;
                    }
                    else {
                        tmp_u640 >>= 1;
                    }
                    return (UInt32)tmp_u640;
            }
        }
        public static UInt32 GetOptimalDevicePeriod(UInt32 SamplingFrequency)
        {
            // Base period in 100 ns units, used as is for a zero rate and as the starting point
            // for every other rate.
            UInt32 AudioDevicePeriodInHundredsOfNanoseconds = 4858683;
            // A zero rate would divide by zero below, so it returns the base period unchanged.
            if (SamplingFrequency == 0)
            {
                return AudioDevicePeriodInHundredsOfNanoseconds;
            }
            UInt64 tmp64 = AudioDevicePeriodInHundredsOfNanoseconds;
            // UInt32 times UInt32 always fits in UInt64, so this product cannot overflow.
            tmp64 *= SamplingFrequency;
            tmp64 /= 10000000;
            UInt32 OptimalPeriod = (UInt32)tmp64;
            // Rounds the sample count up to an even number. For 48000: 4858683*48000/10^7 = 23321,
            // which becomes 23322.
            if ((OptimalPeriod & 0x0000_0001) != 0)
            {
                OptimalPeriod++;
            }
            // Per-rate sample adjustments, applied after the even rounding so that the counts stay
            // even.
            switch (SamplingFrequency)
            {
                case 44100:
                    OptimalPeriod = OptimalPeriod + 0x0000_0002;
                    break;
                case 88200:
                    OptimalPeriod = OptimalPeriod - 0x0000_0002;
                    break;
                case 176400:
                    OptimalPeriod = OptimalPeriod + 0x0000_0000;
                    break;
                case 352800:
                    OptimalPeriod = OptimalPeriod + 0x0000_0000;
                    break;

                case 48000:
                    OptimalPeriod = OptimalPeriod + 0x0000_0000;
                    break;
                case 96000:
                    OptimalPeriod = OptimalPeriod - 0x0000_0000;
                    break;
                case 192000:
                    OptimalPeriod = OptimalPeriod + 0x0000_0000;
                    break;
                case 384000:
                    OptimalPeriod = OptimalPeriod + 0x0000_0000;
                    break;
            }
            tmp64 = OptimalPeriod;
            tmp64 *= 10000000;
            // Doubling before the divide leaves the half-unit remainder in bit 0, so the shift
            // below rounds half up. For 48000: 23322*10^7*2/48000 = 9717500, which is even, giving
            // 4858750.
            tmp64 <<= 1;
            tmp64 /= SamplingFrequency;
            if ((tmp64 & 0x0000_0000_0000_0001) != 0)
            {
                tmp64 >>= 1;
                tmp64++;
            }
            else {
                tmp64 >>= 1;
            }
            // Rates 1 and 2 give 0 samples and so return 0. Rate 3 gives 2 samples and returns
            // 6666667.
            AudioDevicePeriodInHundredsOfNanoseconds = (UInt32)tmp64;
            return AudioDevicePeriodInHundredsOfNanoseconds;
        }
    }
}
