/* Stand-in for the Windows audio endpoint COM objects (MMDevAPI: IMMDeviceEnumerator, the default
 * render IMMDevice, IAudioClient, IAudioRenderClient) on Linux. One stereo endpoint that takes
 * exclusive-mode, event-driven streams of 16/24/32-bit stereo PCM at the rates a typical DAC has
 * (44.1 to 192 kHz; others are refused with AUDCLNT_E_UNSUPPORTED_FORMAT), and
 * plays what the render client queues at the real rate through ws_audio_* (audioout.c), signalling
 * the stream's event each time its buffer is free again. ole32's CoCreateInstance calls
 * ws_mmdevice_create. */
#include "winstub.h"
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define S_OK 0
#define S_FALSE 1
#define E_NOINTERFACE ((int32_t)0x80004002)
#define E_NOTIMPL ((int32_t)0x80004001)
#define E_POINTER ((int32_t)0x80004003)
#define E_OUTOFMEMORY ((int32_t)0x8007000E)
#define CLASS_E_CLASSNOTAVAILABLE ((int32_t)0x80040111)
#define AUDCLNT_E_NOT_INITIALIZED ((int32_t)0x88890001)
#define AUDCLNT_E_ALREADY_INITIALIZED ((int32_t)0x88890002)
#define AUDCLNT_E_NOT_STOPPED ((int32_t)0x88890005)
#define AUDCLNT_E_BUFFER_TOO_LARGE ((int32_t)0x88890006)
#define AUDCLNT_E_OUT_OF_ORDER ((int32_t)0x88890007)
#define AUDCLNT_E_UNSUPPORTED_FORMAT ((int32_t)0x88890008)
#define AUDCLNT_E_INVALID_SIZE ((int32_t)0x88890009)
#define AUDCLNT_E_DEVICE_IN_USE ((int32_t)0x8889000A)
#define AUDCLNT_E_BUFDURATION_PERIOD_NOT_EQUAL ((int32_t)0x88890013)
#define AUDCLNT_E_EVENTHANDLE_NOT_SET ((int32_t)0x88890014)
#define AUDCLNT_E_INVALID_DEVICE_PERIOD ((int32_t)0x88890020)
#define AUDCLNT_STREAMFLAGS_EVENTCALLBACK 0x00040000
#define AUDCLNT_BUFFERFLAGS_SILENT 2
#define DEVICE_PERIOD_DEFAULT 100000    /* 10 ms, in 100 ns units */
#define DEVICE_PERIOD_MIN 30000         /* 3 ms */
#define DEVICE_PERIOD_MAX 5000000       /* 500 ms */

typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } guid;
static const guid CLSID_MMDeviceEnumerator = {0xBCDE0395, 0xE52F, 0x467C, {0x8E, 0x3D, 0xC4, 0x57, 0x92, 0x91, 0x69, 0x2E}};
static const guid IID_IUnknown = {0x00000000, 0x0000, 0x0000, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
static const guid IID_IMMDeviceEnumerator = {0xA95664D2, 0x9614, 0x4F35, {0xA7, 0x46, 0xDE, 0x8D, 0xB6, 0x36, 0x17, 0xE6}};
static const guid IID_IMMDevice = {0xD666063F, 0x1587, 0x4E43, {0x81, 0xF1, 0xB9, 0x48, 0xE8, 0x07, 0x36, 0x3F}};
static const guid IID_IAudioClient = {0x1CB9AD4C, 0xDBFA, 0x4C32, {0xB1, 0x78, 0xC2, 0xF5, 0x68, 0xA7, 0x03, 0xB2}};
static const guid IID_IAudioRenderClient = {0xF294ACFC, 0x3146, 0x4483, {0xA7, 0xBF, 0xAD, 0xDC, 0xA7, 0xC2, 0x60, 0xE2}};

#pragma pack(push, 2)
typedef struct {
    uint16_t wFormatTag, nChannels;
    uint32_t nSamplesPerSec, nAvgBytesPerSec;
    uint16_t nBlockAlign, wBitsPerSample, cbSize;
} wavefmt;
#pragma pack(pop)

/* Every object: vtable first (the methods up to the last one the player calls), then a reference count and the one interface it answers besides
 * IUnknown. */
typedef struct com { void **vtbl; int refs; const guid *iid; void (*destroy)(struct com *); } com;

static int32_t com_qi(com *c, const void *iid, void **out)
{
    if (!out) return E_POINTER;
    if (memcmp(iid, &IID_IUnknown, 16) && memcmp(iid, c->iid, 16)) { *out = NULL; return E_NOINTERFACE; }
    __atomic_add_fetch(&c->refs, 1, __ATOMIC_SEQ_CST);
    *out = c;
    return S_OK;
}
static uint32_t com_addref(com *c) { return __atomic_add_fetch(&c->refs, 1, __ATOMIC_SEQ_CST); }
static uint32_t com_release(com *c)
{
    int n = __atomic_sub_fetch(&c->refs, 1, __ATOMIC_SEQ_CST);
    if (n == 0) { if (c->destroy) c->destroy(c); free(c); }
    return n;
}
static int32_t com_notimpl(void) { return E_NOTIMPL; }

static com *com_new(size_t size, void **vtbl, const guid *iid, void (*destroy)(com *))
{
    com *c = calloc(1, size);
    if (!c) return NULL;
    c->vtbl = vtbl; c->refs = 1; c->iid = iid; c->destroy = destroy;
    return c;
}

/* ---- IAudioClient / IAudioRenderClient ---- */
typedef struct client {
    com c;
    pthread_mutex_t lock;
    pthread_cond_t cond;
    pthread_t thread;
    int initialized, running, quit, has_thread;
    uint32_t rate, bits, align, frames;     /* frames: buffer size */
    int64_t period;                         /* 100 ns units */
    HANDLE event;
    uint8_t *queue, *stage;                 /* frames played next, frames the app is writing */
    uint32_t queued, requested;             /* frames */
    int in_getbuffer;
    ws_audio *out;
} client;

typedef struct render { com c; client *owner; } render;

static pthread_mutex_t exclusive_lock = PTHREAD_MUTEX_INITIALIZER;
static client *exclusive_owner;             /* the one stream that holds the endpoint */

/* 1 if the endpoint plays this format in exclusive mode */
static int format_ok(const wavefmt *f)
{
    static const uint32_t rates[] = {44100, 48000, 88200, 96000, 176400, 192000};
    int rate = 0;
    for (unsigned i = 0; i < sizeof rates / sizeof *rates; i++) rate |= f->nSamplesPerSec == rates[i];
    return f->wFormatTag == 1 /* WAVE_FORMAT_PCM */ && rate && f->nChannels == 2 &&
        (f->wBitsPerSample == 16 || f->wBitsPerSample == 24 || f->wBitsPerSample == 32) &&
        f->nBlockAlign == f->nChannels * f->wBitsPerSample / 8 &&
        f->nAvgBytesPerSec == f->nSamplesPerSec * f->nBlockAlign;
}

static void signal_event(client *a)
{
    ws_obj *o = ws_get(a->event);
    if (o) ws_signal(o, 1);
}

/* The device: takes the queued buffer, frees it for the app (event), then plays it for its real
 * duration. With nothing queued it plays nothing for one period and signals again. */
static void *device_thread(void *p)
{
    client *a = p;
    uint8_t *play = malloc((size_t)a->frames * a->align);
    pthread_mutex_lock(&a->lock);
    while (!a->quit) {
        if (!a->running) { pthread_cond_wait(&a->cond, &a->lock); continue; }
        uint32_t n = a->queued;
        memcpy(play, a->queue, (size_t)n * a->align);
        a->queued = 0;
        pthread_mutex_unlock(&a->lock);
        signal_event(a);
        if (n) ws_audio_write(a->out, play, (size_t)n * a->align);
        pthread_mutex_lock(&a->lock);
        if (!n && a->running && !a->quit) {
            struct timespec t;
            clock_gettime(CLOCK_REALTIME, &t);
            int64_t ns = t.tv_nsec + a->period * 100;
            t.tv_sec += ns / 1000000000; t.tv_nsec = ns % 1000000000;
            pthread_cond_timedwait(&a->cond, &a->lock, &t);
        }
    }
    pthread_mutex_unlock(&a->lock);
    free(play);
    return NULL;
}

static void client_destroy(com *c)
{
    client *a = (client *)c;
    if (a->has_thread) {
        pthread_mutex_lock(&a->lock);
        a->quit = 1;
        pthread_cond_broadcast(&a->cond);
        pthread_mutex_unlock(&a->lock);
        pthread_join(a->thread, NULL);
    }
    ws_audio_close(a->out);
    pthread_mutex_lock(&exclusive_lock);
    if (exclusive_owner == a) exclusive_owner = NULL;
    pthread_mutex_unlock(&exclusive_lock);
    free(a->queue); free(a->stage);
}

static int32_t ac_qi(client *a, const void *iid, void **out) { return com_qi(&a->c, iid, out); }

static int32_t ac_is_format_supported(client *a, int32_t share, const wavefmt *f, wavefmt **closest)
{
    if (closest) *closest = NULL;   /* exclusive mode never proposes another format */
    if (!f) return E_POINTER;
    return format_ok(f) ? S_OK : AUDCLNT_E_UNSUPPORTED_FORMAT;
}

static int32_t ac_initialize(client *a, int32_t share, uint32_t flags, int64_t duration, int64_t periodicity,
    const wavefmt *f, const void *session)
{
    if (a->initialized) return AUDCLNT_E_ALREADY_INITIALIZED;
    if (!f) return E_POINTER;
    if (!format_ok(f)) return AUDCLNT_E_UNSUPPORTED_FORMAT;
    if ((flags & AUDCLNT_STREAMFLAGS_EVENTCALLBACK) && duration != periodicity)
        return AUDCLNT_E_BUFDURATION_PERIOD_NOT_EQUAL;
    if (duration < DEVICE_PERIOD_MIN || duration > DEVICE_PERIOD_MAX) return AUDCLNT_E_INVALID_DEVICE_PERIOD;
    pthread_mutex_lock(&exclusive_lock);
    int busy = exclusive_owner != NULL;
    if (!busy) exclusive_owner = a;
    pthread_mutex_unlock(&exclusive_lock);
    if (busy) return AUDCLNT_E_DEVICE_IN_USE;
    a->rate = f->nSamplesPerSec; a->bits = f->wBitsPerSample; a->align = f->nBlockAlign;
    a->period = duration;
    a->frames = (uint32_t)((duration * a->rate + 5000000) / 10000000);
    a->queue = malloc((size_t)a->frames * a->align);
    a->stage = malloc((size_t)a->frames * a->align);
    a->out = ws_audio_open(a->rate, a->bits, f->nChannels);
    if (!a->queue || !a->stage || !a->out) return E_OUTOFMEMORY;
    a->initialized = 1;
    return S_OK;
}

static int32_t ac_get_buffer_size(client *a, uint32_t *frames)
{
    if (!a->initialized) return AUDCLNT_E_NOT_INITIALIZED;
    *frames = a->frames;
    return S_OK;
}

static int32_t ac_get_device_period(client *a, int64_t *def, int64_t *min)
{
    if (def) *def = DEVICE_PERIOD_DEFAULT;
    if (min) *min = DEVICE_PERIOD_MIN;
    return S_OK;
}

static int32_t ac_start(client *a)
{
    if (!a->initialized) return AUDCLNT_E_NOT_INITIALIZED;
    if (!a->event) return AUDCLNT_E_EVENTHANDLE_NOT_SET;
    pthread_mutex_lock(&a->lock);
    int32_t hr = a->running ? AUDCLNT_E_NOT_STOPPED : S_OK;
    a->running = 1;
    if (!a->has_thread) a->has_thread = pthread_create(&a->thread, NULL, device_thread, a) == 0;
    pthread_cond_broadcast(&a->cond);
    pthread_mutex_unlock(&a->lock);
    return hr;
}

static int32_t ac_stop(client *a)
{
    if (!a->initialized) return AUDCLNT_E_NOT_INITIALIZED;
    pthread_mutex_lock(&a->lock);
    int32_t hr = a->running ? S_OK : S_FALSE;
    a->running = 0;
    pthread_cond_broadcast(&a->cond);
    pthread_mutex_unlock(&a->lock);
    return hr;
}

static int32_t ac_set_event_handle(client *a, HANDLE h)
{
    if (!a->initialized) return AUDCLNT_E_NOT_INITIALIZED;
    a->event = h;
    return S_OK;
}

static int32_t rc_get_buffer(render *r, uint32_t frames, uint8_t **data)
{
    client *a = r->owner;
    if (!data) return E_POINTER;
    *data = NULL;
    pthread_mutex_lock(&a->lock);
    int32_t hr = a->in_getbuffer ? AUDCLNT_E_OUT_OF_ORDER
        : frames > a->frames - a->queued ? AUDCLNT_E_BUFFER_TOO_LARGE : S_OK;
    if (hr == S_OK) { a->in_getbuffer = 1; a->requested = frames; *data = a->stage; }
    pthread_mutex_unlock(&a->lock);
    return hr;
}

static int32_t rc_release_buffer(render *r, uint32_t frames, uint32_t flags)
{
    client *a = r->owner;
    pthread_mutex_lock(&a->lock);
    int32_t hr = !a->in_getbuffer ? AUDCLNT_E_OUT_OF_ORDER
        : frames > a->requested || frames > a->frames - a->queued ? AUDCLNT_E_INVALID_SIZE : S_OK;
    if (hr == S_OK) {
        uint8_t *dst = a->queue + (size_t)a->queued * a->align;
        if (flags & AUDCLNT_BUFFERFLAGS_SILENT) memset(dst, 0, (size_t)frames * a->align);
        else memcpy(dst, a->stage, (size_t)frames * a->align);
        a->queued += frames;
        a->in_getbuffer = 0;
    }
    pthread_mutex_unlock(&a->lock);
    return hr;
}

static void render_destroy(com *c) { com_release(&((render *)c)->owner->c); }
static int32_t rc_qi(render *r, const void *iid, void **out) { return com_qi(&r->c, iid, out); }
static void *render_vtbl[] = { rc_qi, com_addref, com_release, rc_get_buffer, rc_release_buffer };

static int32_t ac_get_service(client *a, const void *iid, void **out)
{
    if (!out) return E_POINTER;
    *out = NULL;
    if (!a->initialized) return AUDCLNT_E_NOT_INITIALIZED;
    if (memcmp(iid, &IID_IAudioRenderClient, 16)) return E_NOINTERFACE;
    render *r = (render *)com_new(sizeof(render), render_vtbl, &IID_IAudioRenderClient, render_destroy);
    if (!r) return E_OUTOFMEMORY;
    com_addref(&a->c);
    r->owner = a;
    *out = r;
    return S_OK;
}

static void *client_vtbl[] = {
    ac_qi, com_addref, com_release,
    ac_initialize, ac_get_buffer_size, com_notimpl /* GetStreamLatency */, com_notimpl /* GetCurrentPadding */,
    ac_is_format_supported, com_notimpl /* GetMixFormat */, ac_get_device_period,
    ac_start, ac_stop, com_notimpl /* Reset */, ac_set_event_handle, ac_get_service,
};

/* ---- IMMDevice (the default render endpoint) ---- */
static int32_t dev_activate(com *d, const void *iid, uint32_t clsctx, void *params, void **out)
{
    if (!out) return E_POINTER;
    *out = NULL;
    if (memcmp(iid, &IID_IAudioClient, 16)) return E_NOINTERFACE;
    client *a = (client *)com_new(sizeof(client), client_vtbl, &IID_IAudioClient, client_destroy);
    if (!a) return E_OUTOFMEMORY;
    pthread_mutex_init(&a->lock, NULL);
    pthread_cond_init(&a->cond, NULL);
    *out = a;
    return S_OK;
}

static void *device_vtbl[] = { com_qi, com_addref, com_release, dev_activate };

/* ---- IMMDeviceEnumerator ---- */
static int32_t en_get_default(com *e, int32_t flow, int32_t role, void **out)
{
    if (!out) return E_POINTER;
    *out = NULL;
    if (flow != 0) return (int32_t)0x80070490;   /* eRender only: HRESULT_FROM_WIN32(ERROR_NOT_FOUND) */
    *out = com_new(sizeof(com), device_vtbl, &IID_IMMDevice, NULL);
    return *out ? S_OK : E_OUTOFMEMORY;
}

static void *enumerator_vtbl[] = { com_qi, com_addref, com_release, com_notimpl /* EnumAudioEndpoints */, en_get_default };

int32_t ws_mmdevice_create(const uint8_t *clsid, const uint8_t *iid, void **out)
{
    if (memcmp(clsid, &CLSID_MMDeviceEnumerator, 16)) return CLASS_E_CLASSNOTAVAILABLE;
    com *e = com_new(sizeof(com), enumerator_vtbl, &IID_IMMDeviceEnumerator, NULL);
    if (!e) return E_OUTOFMEMORY;
    int32_t hr = com_qi(e, iid, out);
    com_release(e);
    return hr;
}
