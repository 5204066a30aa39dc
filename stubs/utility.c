/* Stand-in for the maker's utility.dll on Linux: ChangeEndian turns big-endian samples of
 * BitDepth bits (16 or 24 for AIFF) into little-endian samples at Destination. */
#include <stdint.h>

void ChangeEndian(int64_t Destination, const uint8_t *Source, int64_t Length, uint32_t BitDepth)
{
    uint8_t *dest = (uint8_t *)(intptr_t)Destination;
    int64_t n = BitDepth / 8, i, j;
    if (n == 0)
        return;
    for (i = 0; i + n <= Length; i += n)
        for (j = 0; j < n; j++)
            dest[i + j] = Source[i + n - 1 - j];
}
