/* Stand-in for winmm.dll's waveOut functions on Linux: one output device (device 0, also the wave
 * mapper) that plays the queued headers through the stand-in audio output (audioout.c) at the real
 * rate of their format, and calls the application's CALLBACK_FUNCTION from its own native thread
 * (WOM_OPEN, WOM_DONE when a header has played or is returned by waveOutReset, WOM_CLOSE), as winmm
 * does. Like a real device it refuses formats it cannot play (WAVERR_BADFORMAT). */
#include "winstub.h"
#include <stdlib.h>
#include <string.h>

#define MMSYSERR_BADDEVICEID 2
#define MMSYSERR_INVALHANDLE 5
#define MMSYSERR_NOMEM 7
#define MMSYSERR_NOTSUPPORTED 8
#define MMSYSERR_INVALPARAM 11
#define WAVERR_BADFORMAT 32
#define WAVERR_STILLPLAYING 33
#define WAVERR_UNPREPARED 34
#define WAVE_MAPPER 0xFFFFFFFFu
#define WAVE_FORMAT_QUERY 0x1
#define CALLBACK_TYPEMASK 0x70000
#define CALLBACK_FUNCTION 0x30000
#define WOM_OPEN 0x3BB
#define WOM_CLOSE 0x3BC
#define WOM_DONE 0x3BD
#define WHDR_DONE 0x1
#define WHDR_PREPARED 0x2
#define WHDR_BEGINLOOP 0x4
#define WHDR_ENDLOOP 0x8
#define WHDR_INQUEUE 0x10

typedef struct WAVEHDR {
    char *lpData;
    uint32_t dwBufferLength, dwBytesRecorded;
    uintptr_t dwUser;
    uint32_t dwFlags, dwLoops;
    struct WAVEHDR *lpNext;
    uintptr_t reserved;
} WAVEHDR;
_Static_assert(sizeof(WAVEHDR) == 48, "managed WAVEHDR is 48 bytes");

typedef struct {
    uint16_t wFormatTag, nChannels;
    uint32_t nSamplesPerSec, nAvgBytesPerSec;
    uint16_t nBlockAlign, wBitsPerSample, cbSize;
} WAVEFORMATEX;

typedef void (*WAVEPROC)(void *hwo, uint32_t msg, uintptr_t instance, uintptr_t p1, uintptr_t p2);

typedef struct waveout {
    pthread_mutex_t lock;
    pthread_cond_t cond;
    pthread_t thread;
    ws_audio *audio;
    WAVEPROC proc;
    uintptr_t instance;
    uint32_t chunk;             /* bytes played at a time: 10 ms */
    WAVEHDR *head, *tail;       /* queued headers, linked through lpNext */
    uint32_t pos, loops;        /* bytes of head played, loops of head done */
    int paused, reset, closing;
} waveout;

#define MAX_WAVEOUT 16
static waveout *wo_open[MAX_WAVEOUT];
static pthread_mutex_t wo_lock = PTHREAD_MUTEX_INITIALIZER;

static waveout *wo_get(void *h)
{
    waveout *w = NULL;
    pthread_mutex_lock(&wo_lock);
    for (int i = 0; i < MAX_WAVEOUT; i++)
        if (h && wo_open[i] == h) w = h;
    pthread_mutex_unlock(&wo_lock);
    if (w) pthread_mutex_lock(&w->lock);
    return w;
}

static void wo_callback(waveout *w, uint32_t msg, WAVEHDR *hdr)
{
    if (!w->proc) return;
    pthread_mutex_unlock(&w->lock);
    w->proc(w, msg, w->instance, (uintptr_t)hdr, 0);
    pthread_mutex_lock(&w->lock);
}

static WAVEHDR *wo_dequeue(waveout *w)
{
    WAVEHDR *h = w->head;
    w->head = h->lpNext;
    if (!w->head) w->tail = NULL;
    h->lpNext = NULL;
    h->dwFlags = (h->dwFlags & ~WHDR_INQUEUE) | WHDR_DONE;
    w->pos = w->loops = 0;
    return h;
}

/* the device: plays the head header 10 ms at a time and hands played headers back */
static void *wo_thread(void *arg)
{
    waveout *w = arg;
    pthread_mutex_lock(&w->lock);
    wo_callback(w, WOM_OPEN, NULL);
    for (;;) {
        if (w->reset) {
            while (w->head) wo_callback(w, WOM_DONE, wo_dequeue(w));
            w->reset = 0;
            pthread_cond_broadcast(&w->cond);
            continue;
        }
        if (w->closing) break;
        if (w->paused || !w->head) { pthread_cond_wait(&w->cond, &w->lock); continue; }
        WAVEHDR *h = w->head;
        uint32_t n = h->dwBufferLength - w->pos;
        if (n > w->chunk) n = w->chunk;
        const char *p = h->lpData + w->pos;
        pthread_mutex_unlock(&w->lock);
        ws_audio_write(w->audio, p, n);
        pthread_mutex_lock(&w->lock);
        if (w->reset || w->head != h) continue;
        w->pos += n;
        if (w->pos < h->dwBufferLength) continue;
        w->pos = 0;
        if ((h->dwFlags & (WHDR_BEGINLOOP | WHDR_ENDLOOP)) == (WHDR_BEGINLOOP | WHDR_ENDLOOP) && ++w->loops < h->dwLoops)
            continue;
        wo_callback(w, WOM_DONE, wo_dequeue(w));
    }
    wo_callback(w, WOM_CLOSE, NULL);
    pthread_mutex_unlock(&w->lock);
    return NULL;
}

uint32_t waveOutOpen(void **phwo, uintptr_t device, const WAVEFORMATEX *f, uintptr_t callback, uintptr_t instance, uint32_t flags)
{
    if (LOW32(device) != 0 && LOW32(device) != WAVE_MAPPER) return MMSYSERR_BADDEVICEID;
    if (!f) return MMSYSERR_INVALPARAM;
    if ((flags & CALLBACK_TYPEMASK) && (flags & CALLBACK_TYPEMASK) != CALLBACK_FUNCTION) return MMSYSERR_NOTSUPPORTED;
    /* the device plays 8, 16, 24 and 32-bit PCM, mono or stereo, from 8 kHz to 192 kHz */
    uint32_t b = f->wBitsPerSample;
    if (f->wFormatTag != 1 || f->nChannels < 1 || f->nChannels > 2 || (b != 8 && b != 16 && b != 24 && b != 32) ||
        f->nSamplesPerSec < 8000 || f->nSamplesPerSec > 192000 || f->nBlockAlign != f->nChannels * b / 8 ||
        f->nAvgBytesPerSec != f->nSamplesPerSec * f->nBlockAlign)
        return WAVERR_BADFORMAT;
    if (flags & WAVE_FORMAT_QUERY) return 0;
    if (!phwo) return MMSYSERR_INVALPARAM;
    waveout *w = calloc(1, sizeof *w);
    if (!w || !(w->audio = ws_audio_open(f->nSamplesPerSec, b, f->nChannels))) { free(w); return MMSYSERR_NOMEM; }
    pthread_mutex_init(&w->lock, NULL);
    pthread_cond_init(&w->cond, NULL);
    w->proc = (flags & CALLBACK_TYPEMASK) ? (WAVEPROC)callback : NULL;
    w->instance = instance;
    w->chunk = (f->nSamplesPerSec + 99) / 100 * f->nBlockAlign;
    int slot = -1;
    pthread_mutex_lock(&wo_lock);
    for (int i = 0; i < MAX_WAVEOUT && slot < 0; i++)
        if (!wo_open[i]) slot = i;
    if (slot >= 0 && pthread_create(&w->thread, NULL, wo_thread, w) == 0) wo_open[slot] = w;
    else slot = -1;
    pthread_mutex_unlock(&wo_lock);
    if (slot < 0) { ws_audio_close(w->audio); free(w); return MMSYSERR_NOMEM; }
    *phwo = w;
    return 0;
}

uint32_t waveOutPrepareHeader(void *hwo, WAVEHDR *h, uint32_t cb)
{
    waveout *w = wo_get(hwo);
    if (!w) return MMSYSERR_INVALHANDLE;
    uint32_t r = 0;
    if (!h || cb < sizeof(WAVEHDR)) r = MMSYSERR_INVALPARAM;
    else if (h->dwFlags & WHDR_INQUEUE) r = WAVERR_STILLPLAYING;
    else h->dwFlags |= WHDR_PREPARED;
    pthread_mutex_unlock(&w->lock);
    return r;
}

uint32_t waveOutWrite(void *hwo, WAVEHDR *h, uint32_t cb)
{
    waveout *w = wo_get(hwo);
    if (!w) return MMSYSERR_INVALHANDLE;
    uint32_t r = 0;
    if (!h || cb < sizeof(WAVEHDR)) r = MMSYSERR_INVALPARAM;
    else if (!(h->dwFlags & WHDR_PREPARED)) r = WAVERR_UNPREPARED;
    else if (h->dwFlags & WHDR_INQUEUE) r = WAVERR_STILLPLAYING;
    else {
        h->dwFlags = (h->dwFlags & ~WHDR_DONE) | WHDR_INQUEUE;
        h->lpNext = NULL;
        if (w->tail) w->tail->lpNext = h; else w->head = h;
        w->tail = h;
        pthread_cond_broadcast(&w->cond);
    }
    pthread_mutex_unlock(&w->lock);
    return r;
}

static uint32_t wo_pause(void *hwo, int on)
{
    waveout *w = wo_get(hwo);
    if (!w) return MMSYSERR_INVALHANDLE;
    w->paused = on;
    pthread_cond_broadcast(&w->cond);
    pthread_mutex_unlock(&w->lock);
    return 0;
}

uint32_t waveOutPause(void *hwo) { return wo_pause(hwo, 1); }
uint32_t waveOutRestart(void *hwo) { return wo_pause(hwo, 0); }

/* stops playback and returns every queued header (WOM_DONE) before it returns */
uint32_t waveOutReset(void *hwo)
{
    waveout *w = wo_get(hwo);
    if (!w) return MMSYSERR_INVALHANDLE;
    w->reset = 1;
    pthread_cond_broadcast(&w->cond);
    while (w->reset) pthread_cond_wait(&w->cond, &w->lock);
    pthread_mutex_unlock(&w->lock);
    return 0;
}

uint32_t waveOutClose(void *hwo)
{
    waveout *w = wo_get(hwo);
    if (!w) return MMSYSERR_INVALHANDLE;
    if (w->head) { pthread_mutex_unlock(&w->lock); return WAVERR_STILLPLAYING; }
    w->closing = 1;
    pthread_cond_broadcast(&w->cond);
    pthread_mutex_unlock(&w->lock);
    pthread_join(w->thread, NULL);
    pthread_mutex_lock(&wo_lock);
    for (int i = 0; i < MAX_WAVEOUT; i++)
        if (wo_open[i] == w) wo_open[i] = NULL;
    pthread_mutex_unlock(&wo_lock);
    ws_audio_close(w->audio);
    pthread_cond_destroy(&w->cond);
    pthread_mutex_destroy(&w->lock);
    free(w);
    return 0;
}
