/* Stand-in for the audio device on Linux (the output behind the winmm, DirectSound and WASAPI
 * stand-ins): consumes PCM at the real rate of its format and, when WINSTUB_AUDIO_OUT names a file,
 * writes every frame played there as a WAV file. A "%d" in that name is replaced by the number of
 * the stream (1, 2, ... in this process), so each stream gets its own file; without it each stream
 * rewrites the file. The header is kept up to date after every write. */
#include "winstub.h"
#include <errno.h>
#include <fcntl.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

struct ws_audio {
    uint32_t rate, bits, channels, align;
    int fd;                     /* WAV capture, -1 if none */
    uint32_t data_bytes;
    struct timespec due;        /* when the frames written so far have been played */
};

static int audio_streams;

static void put16(uint8_t *p, uint32_t v) { p[0] = v; p[1] = v >> 8; }
static void put32(uint8_t *p, uint32_t v) { put16(p, v); put16(p + 2, v >> 16); }

static void audio_sizes(ws_audio *a)
{
    uint8_t b[4];
    put32(b, 36 + a->data_bytes);
    if (pwrite(a->fd, b, 4, 4) == 4) {
        put32(b, a->data_bytes);
        if (pwrite(a->fd, b, 4, 40) != 4) fprintf(stderr, "winstub: audio capture header not written\n");
    }
}

ws_audio *ws_audio_open(uint32_t rate, uint32_t bits, uint32_t channels)
{
    if (!rate || !channels || !bits || bits % 8) return NULL;
    ws_audio *a = calloc(1, sizeof *a);
    if (!a) return NULL;
    a->rate = rate; a->bits = bits; a->channels = channels; a->align = channels * bits / 8;
    a->fd = -1;
    clock_gettime(CLOCK_MONOTONIC, &a->due);
    int n = __atomic_add_fetch(&audio_streams, 1, __ATOMIC_SEQ_CST);
    const char *out = getenv("WINSTUB_AUDIO_OUT");
    if (out && *out) {
        char name[4096];
        const char *pct = strstr(out, "%d");
        if (pct) snprintf(name, sizeof name, "%.*s%d%s", (int)(pct - out), out, n, pct + 2);
        else snprintf(name, sizeof name, "%s", out);
        a->fd = open(name, O_WRONLY | O_CREAT | O_TRUNC | O_CLOEXEC, 0644);
        if (a->fd < 0) fprintf(stderr, "winstub: audio capture %s: %s\n", name, strerror(errno));
        uint8_t h[44];
        memcpy(h, "RIFF\0\0\0\0WAVEfmt ", 16);
        put32(h + 16, 16); put16(h + 20, 1); put16(h + 22, channels); put32(h + 24, rate);
        put32(h + 28, rate * a->align); put16(h + 32, a->align); put16(h + 34, bits);
        memcpy(h + 36, "data\0\0\0\0", 8);
        if (a->fd >= 0 && write(a->fd, h, 44) == 44) audio_sizes(a);
    }
    return a;
}

void ws_audio_write(ws_audio *a, const void *pcm, size_t bytes)
{
    if (!a || !bytes) return;
    if (a->fd >= 0) {
        const char *p = pcm;
        size_t left = bytes;
        while (left) {
            ssize_t w = write(a->fd, p, left);
            if (w <= 0) break;
            p += w; left -= w;
        }
        a->data_bytes += bytes - left;
        audio_sizes(a);
    }
    /* the frames play from the later of now and the end of the frames before them */
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    if (now.tv_sec > a->due.tv_sec || (now.tv_sec == a->due.tv_sec && now.tv_nsec > a->due.tv_nsec))
        a->due = now;
    int64_t ns = (int64_t)(bytes / a->align) * 1000000000 / a->rate;
    a->due.tv_sec += ns / 1000000000;
    a->due.tv_nsec += ns % 1000000000;
    if (a->due.tv_nsec >= 1000000000) { a->due.tv_sec++; a->due.tv_nsec -= 1000000000; }
    while (clock_nanosleep(CLOCK_MONOTONIC, TIMER_ABSTIME, &a->due, NULL) == EINTR) {}
}

void ws_audio_close(ws_audio *a)
{
    if (!a) return;
    if (a->fd >= 0) close(a->fd);
    free(a);
}
