/* Stand-in for DirectSound (dsound.dll's COM objects) on Linux: ole32's CoCreateInstance
 * (CLSID_DirectSound) gets here a C object with the IDirectSound vtable. Its buffers are
 * IDirectSoundBuffer objects (also IDirectSoundNotify, when created with DSBCAPS_CTRLPOSITIONNOTIFY);
 * a playing secondary buffer is consumed by a device thread at the real rate of its format through
 * the stand-in audio output (audioout.c), which sets the notification events as its play cursor
 * passes their offsets. Methods the caller declares without [PreserveSig] get a hidden last argument,
 * the managed return value: they store 0 there and return S_OK, or return the failing HRESULT.
 * The device plays 8 to 32-bit PCM, mono or stereo, from 8 kHz to 192 kHz (GetCaps tells so). */
#include "winstub.h"
#include <stddef.h>
#include <stdlib.h>
#include <string.h>

typedef int32_t HRESULT;
#define S_OK 0
#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_OUTOFMEMORY ((HRESULT)0x8007000E)
#define REGDB_E_CLASSNOTREG ((HRESULT)0x80040154)
#define DSERR_INVALIDPARAM ((HRESULT)0x80070057)
#define DSERR_INVALIDCALL ((HRESULT)0x88780032)
#define DSERR_PRIOLEVELNEEDED ((HRESULT)0x88780046)
#define DSERR_BADFORMAT ((HRESULT)0x88780064)
#define DSERR_NODRIVER ((HRESULT)0x88780078)
#define DSERR_ALREADYINITIALIZED ((HRESULT)0x88780082)
#define DSERR_NOAGGREGATION ((HRESULT)0x8878008C)
#define DSERR_UNINITIALIZED ((HRESULT)0x887800AA)
#define DSBCAPS_PRIMARYBUFFER 0x1
#define DSBCAPS_LOCSOFTWARE 0x8
#define DSBCAPS_CTRLPOSITIONNOTIFY 0x100
#define DSBLOCK_FROMWRITECURSOR 0x1
#define DSBLOCK_ENTIREBUFFER 0x2
#define DSBPLAY_LOOPING 0x1
#define DSSCL_NORMAL 1
#define DSSCL_PRIORITY 2
#define DSSCL_WRITEPRIMARY 4
#define MIN_RATE 8000
#define MAX_RATE 192000

typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;
static const GUID CLSID_DirectSound = {0x47D4D946, 0x62E8, 0x11CF, {0x93, 0xBC, 0x44, 0x45, 0x53, 0x54, 0x00, 0x00}};
static const GUID IID_IUnknown = {0x00000000, 0x0000, 0x0000, {0xC0, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x46}};
static const GUID IID_IDirectSound = {0x279AFA83, 0x4981, 0x11CE, {0xA5, 0x21, 0x00, 0x20, 0xAF, 0x0B, 0xE5, 0x60}};
static const GUID IID_IDirectSoundBuffer = {0x279AFA85, 0x4981, 0x11CE, {0xA5, 0x21, 0x00, 0x20, 0xAF, 0x0B, 0xE5, 0x60}};
static const GUID IID_IDirectSoundNotify = {0xB0210783, 0x89CD, 0x11D0, {0xAF, 0x08, 0x00, 0xA0, 0xC9, 0x25, 0xCD, 0x16}};
#define IS_IID(a, b) (memcmp((a), &(b), sizeof(GUID)) == 0)

typedef struct {
    uint16_t wFormatTag, nChannels;
    uint32_t nSamplesPerSec, nAvgBytesPerSec;
    uint16_t nBlockAlign, wBitsPerSample, cbSize;
} WAVEFORMATEX;
typedef struct { uint32_t dwSize, dwFlags, dwBufferBytes, dwReserved; WAVEFORMATEX *lpwfxFormat; GUID guid3DAlgorithm; } DSBUFFERDESC;
typedef struct { uint32_t dwSize, dwFlags, dwBufferBytes, dwUnlockTransferRate, dwPlayCpuOverhead; } DSBCAPS;
typedef struct { uint32_t dwSize, dwFlags, dwMinSecondarySampleRate, dwMaxSecondarySampleRate, dwPrimaryBuffers, rest[19]; } DSCAPS;
typedef struct { uint32_t dwOffset; HANDLE hEventNotify; } DSBPOSITIONNOTIFY;

typedef struct {
    void **vtbl;
    int refs, initialized, level;
} dsound;

typedef struct {
    void **vtbl;                /* IDirectSoundBuffer */
    void **notify_vtbl;         /* IDirectSoundNotify: &notify_vtbl is that interface */
    int refs, level;
    uint32_t flags, size;
    WAVEFORMATEX fmt;
    uint8_t *mem;
    pthread_mutex_t lock;
    pthread_cond_t cond;
    pthread_t thread;
    int has_thread, quit, playing, looping;
    uint32_t cursor, chunk;     /* play cursor; bytes played at a time (10 ms) */
    uint32_t nnotify;
    DSBPOSITIONNOTIFY *notify;
    ws_audio *audio;
} dsbuffer;

static HRESULT notimpl(void *self) { return E_NOTIMPL; }
static HRESULT ok(int32_t *retval) { if (retval) *retval = 0; return S_OK; }

static int format_ok(const WAVEFORMATEX *f)
{
    uint32_t b = f->wBitsPerSample;
    return f->wFormatTag == 1 && f->nChannels >= 1 && f->nChannels <= 2 && (b == 8 || b == 16 || b == 24 || b == 32) &&
        f->nSamplesPerSec >= MIN_RATE && f->nSamplesPerSec <= MAX_RATE && f->nBlockAlign == f->nChannels * b / 8 &&
        f->nAvgBytesPerSec == f->nSamplesPerSec * f->nBlockAlign;
}

/* ---- IDirectSoundBuffer / IDirectSoundNotify ---- */

static dsbuffer *from_notify(void *self) { return (dsbuffer *)((char *)self - offsetof(dsbuffer, notify_vtbl)); }

static uint32_t buf_addref(dsbuffer *b) { return __atomic_add_fetch(&b->refs, 1, __ATOMIC_SEQ_CST); }

static uint32_t buf_release(dsbuffer *b)
{
    int n = __atomic_sub_fetch(&b->refs, 1, __ATOMIC_SEQ_CST);
    if (n) return n;
    if (b->has_thread) {
        pthread_mutex_lock(&b->lock);
        b->quit = 1;
        pthread_cond_broadcast(&b->cond);
        pthread_mutex_unlock(&b->lock);
        pthread_join(b->thread, NULL);
    }
    ws_audio_close(b->audio);
    pthread_cond_destroy(&b->cond);
    pthread_mutex_destroy(&b->lock);
    free(b->notify);
    free(b->mem);
    free(b);
    return 0;
}

static HRESULT buf_qi(dsbuffer *b, const GUID *iid, void **out)
{
    if (!out) return DSERR_INVALIDPARAM;
    *out = NULL;
    if (IS_IID(iid, IID_IUnknown) || IS_IID(iid, IID_IDirectSoundBuffer)) *out = b;
    else if (IS_IID(iid, IID_IDirectSoundNotify) && (b->flags & DSBCAPS_CTRLPOSITIONNOTIFY)) *out = &b->notify_vtbl;
    else return E_NOINTERFACE;
    buf_addref(b);
    return S_OK;
}

static HRESULT buf_getcaps(dsbuffer *b, DSBCAPS *caps, int32_t *retval)
{
    if (!caps || caps->dwSize != sizeof(DSBCAPS)) return DSERR_INVALIDPARAM;
    caps->dwFlags = b->flags | DSBCAPS_LOCSOFTWARE;
    caps->dwBufferBytes = b->size;
    caps->dwUnlockTransferRate = caps->dwPlayCpuOverhead = 0;
    return ok(retval);
}

static HRESULT buf_getposition(dsbuffer *b, uint32_t *play, uint32_t *write)
{
    pthread_mutex_lock(&b->lock);
    if (play) *play = b->cursor;
    if (write) *write = b->size ? (b->cursor + (b->playing ? b->chunk : 0)) % b->size : 0;
    pthread_mutex_unlock(&b->lock);
    return S_OK;
}

static HRESULT buf_lock(dsbuffer *b, uint32_t off, uint32_t bytes, void **p1, uint32_t *n1, void **p2, uint32_t *n2, uint32_t flags)
{
    if (b->flags & DSBCAPS_PRIMARYBUFFER) return DSERR_INVALIDCALL;      /* the mixer's: no memory of its own here */
    if (flags & DSBLOCK_FROMWRITECURSOR) buf_getposition(b, NULL, &off);
    if (flags & DSBLOCK_ENTIREBUFFER) bytes = b->size;
    if (!p1 || !n1 || off >= b->size || !bytes || bytes > b->size) return DSERR_INVALIDPARAM;
    *p1 = b->mem + off;
    *n1 = bytes < b->size - off ? bytes : b->size - off;
    if (p2) *p2 = bytes > *n1 ? b->mem : NULL;
    if (n2) *n2 = p2 ? bytes - *n1 : 0;
    return S_OK;
}

static HRESULT buf_unlock(dsbuffer *b, void *p1, uint32_t n1, void *p2, uint32_t n2)
{
    uint8_t *a = p1, *c = p2;
    if (!a || a < b->mem || a + n1 > b->mem + b->size || (c && (c != b->mem || n2 > b->size))) return DSERR_INVALIDPARAM;
    return S_OK;
}

/* the device: plays the secondary buffer 10 ms at a time from the play cursor; as the cursor
 * reaches a notification offset, its event is set */
static void *buf_thread(void *arg)
{
    dsbuffer *b = arg;
    uint8_t *piece = malloc(b->chunk);
    pthread_mutex_lock(&b->lock);
    while (!b->quit) {
        if (!b->playing) { pthread_cond_wait(&b->cond, &b->lock); continue; }
        uint32_t c = b->cursor, n = b->size - c < b->chunk ? b->size - c : b->chunk;
        for (uint32_t i = 0; i < b->nnotify; i++)     /* a piece ends at the next offset */
            if (b->notify[i].dwOffset > c && b->notify[i].dwOffset < c + n) n = b->notify[i].dwOffset - c;
        memcpy(piece, b->mem + c, n);
        for (uint32_t i = 0; i < b->nnotify; i++) {
            ws_obj *o;
            if (b->notify[i].dwOffset == c && (o = ws_get(b->notify[i].hEventNotify))) ws_signal(o, 1);
        }
        pthread_mutex_unlock(&b->lock);
        ws_audio_write(b->audio, piece, n);
        pthread_mutex_lock(&b->lock);
        b->cursor = (c + n) % b->size;
        if (!b->cursor && !b->looping) b->playing = 0;
    }
    pthread_mutex_unlock(&b->lock);
    free(piece);
    return NULL;
}

static HRESULT buf_play(dsbuffer *b, uint32_t r1, uint32_t r2, uint32_t flags)
{
    HRESULT r = S_OK;
    pthread_mutex_lock(&b->lock);
    if (b->flags & DSBCAPS_PRIMARYBUFFER) b->playing = 1;
    else {
        if (!b->audio) b->audio = ws_audio_open(b->fmt.nSamplesPerSec, b->fmt.wBitsPerSample, b->fmt.nChannels);
        if (!b->has_thread) b->has_thread = pthread_create(&b->thread, NULL, buf_thread, b) == 0;
        if (!b->audio || !b->has_thread) r = E_OUTOFMEMORY;
        else {
            b->playing = 1;
            b->looping = flags & DSBPLAY_LOOPING;
            pthread_cond_broadcast(&b->cond);
        }
    }
    pthread_mutex_unlock(&b->lock);
    return r;
}

static HRESULT buf_setformat(dsbuffer *b, const WAVEFORMATEX *f)
{
    if (!(b->flags & DSBCAPS_PRIMARYBUFFER)) return DSERR_INVALIDCALL;
    if (b->level < DSSCL_PRIORITY) return DSERR_PRIOLEVELNEEDED;
    if (!f) return DSERR_INVALIDPARAM;
    if (!format_ok(f)) return DSERR_BADFORMAT;
    b->fmt = *f;
    return S_OK;
}

static HRESULT buf_stop(dsbuffer *b, int32_t *retval)
{
    ws_obj *o;
    pthread_mutex_lock(&b->lock);
    b->playing = 0;
    for (uint32_t i = 0; i < b->nnotify; i++)     /* DSBPN_OFFSETSTOP */
        if (b->notify[i].dwOffset == 0xFFFFFFFFu && (o = ws_get(b->notify[i].hEventNotify))) ws_signal(o, 1);
    pthread_mutex_unlock(&b->lock);
    return ok(retval);
}

static HRESULT notify_set(void *self, uint32_t count, const DSBPOSITIONNOTIFY *pos, int32_t *retval)
{
    dsbuffer *b = from_notify(self);
    if (count && !pos) return DSERR_INVALIDPARAM;
    for (uint32_t i = 0; i < count; i++)
        if (pos[i].dwOffset >= b->size && pos[i].dwOffset != 0xFFFFFFFFu) return DSERR_INVALIDPARAM;
    pthread_mutex_lock(&b->lock);
    HRESULT r = b->playing ? DSERR_INVALIDCALL : S_OK;
    DSBPOSITIONNOTIFY *copy = count ? malloc(count * sizeof *pos) : NULL;
    if (!r && count && !copy) r = E_OUTOFMEMORY;
    if (!r) {
        if (count) memcpy(copy, pos, count * sizeof *pos);
        free(b->notify);
        b->notify = copy;
        b->nnotify = count;
    } else free(copy);
    pthread_mutex_unlock(&b->lock);
    return r ? r : ok(retval);
}

static HRESULT notify_qi(void *self, const GUID *iid, void **out) { return buf_qi(from_notify(self), iid, out); }
static uint32_t notify_addref(void *self) { return buf_addref(from_notify(self)); }
static uint32_t notify_release(void *self) { return buf_release(from_notify(self)); }

static void *buf_vtbl[21] = {
    buf_qi, buf_addref, buf_release, buf_getcaps, buf_getposition, notimpl, notimpl, notimpl, notimpl, notimpl,
    notimpl, buf_lock, buf_play, notimpl, buf_setformat, notimpl, notimpl, notimpl, buf_stop, buf_unlock, notimpl};
static void *notify_vtbl[4] = {notify_qi, notify_addref, notify_release, notify_set};

/* ---- IDirectSound ---- */

static uint32_t ds_addref(dsound *d) { return __atomic_add_fetch(&d->refs, 1, __ATOMIC_SEQ_CST); }

static uint32_t ds_release(dsound *d)
{
    int n = __atomic_sub_fetch(&d->refs, 1, __ATOMIC_SEQ_CST);
    if (!n) free(d);
    return n;
}

static HRESULT ds_qi(dsound *d, const GUID *iid, void **out)
{
    if (!out) return DSERR_INVALIDPARAM;
    *out = NULL;
    if (!IS_IID(iid, IID_IUnknown) && !IS_IID(iid, IID_IDirectSound)) return E_NOINTERFACE;
    *out = d;
    ds_addref(d);
    return S_OK;
}

static HRESULT ds_createbuffer(dsound *d, const DSBUFFERDESC *desc, void **out, void *outer)
{
    if (!d->initialized) return DSERR_UNINITIALIZED;
    if (outer) return DSERR_NOAGGREGATION;
    if (!out || !desc || (desc->dwSize != sizeof(DSBUFFERDESC) && desc->dwSize != offsetof(DSBUFFERDESC, guid3DAlgorithm)))
        return DSERR_INVALIDPARAM;
    if (!d->level) return DSERR_PRIOLEVELNEEDED;
    int primary = desc->dwFlags & DSBCAPS_PRIMARYBUFFER;
    if (primary ? desc->lpwfxFormat || desc->dwBufferBytes : !desc->lpwfxFormat || desc->dwBufferBytes < 4 || desc->dwBufferBytes > 0x0FFFFFFF)
        return DSERR_INVALIDPARAM;
    if (!primary && (!format_ok(desc->lpwfxFormat) || desc->dwBufferBytes % desc->lpwfxFormat->nBlockAlign)) return DSERR_BADFORMAT;
    dsbuffer *b = calloc(1, sizeof *b);
    if (!b) return E_OUTOFMEMORY;
    b->vtbl = buf_vtbl;
    b->notify_vtbl = notify_vtbl;
    b->refs = 1;
    b->level = d->level;
    b->flags = desc->dwFlags;
    /* the primary buffer starts as 22.05 kHz 8-bit stereo, as DirectSound's does */
    WAVEFORMATEX def = {1, 2, 22050, 44100, 2, 8, 0};
    b->fmt = primary ? def : *desc->lpwfxFormat;
    b->size = primary ? b->fmt.nAvgBytesPerSec / 10 : desc->dwBufferBytes;
    b->chunk = (b->fmt.nSamplesPerSec + 99) / 100 * b->fmt.nBlockAlign;
    if (!primary && !(b->mem = calloc(1, b->size))) { free(b); return E_OUTOFMEMORY; }
    pthread_mutex_init(&b->lock, NULL);
    pthread_cond_init(&b->cond, NULL);
    *out = b;
    return S_OK;
}

static HRESULT ds_getcaps(dsound *d, DSCAPS *caps, int32_t *retval)
{
    if (!d->initialized) return DSERR_UNINITIALIZED;
    if (!caps || caps->dwSize != sizeof(DSCAPS)) return DSERR_INVALIDPARAM;
    memset(&caps->dwFlags, 0, sizeof(DSCAPS) - 4);
    caps->dwFlags = 0xF1F;     /* PRIMARY/SECONDARY MONO, STEREO, 8BIT, 16BIT; CONTINUOUSRATE */
    caps->dwMinSecondarySampleRate = MIN_RATE;
    caps->dwMaxSecondarySampleRate = MAX_RATE;
    caps->dwPrimaryBuffers = 1;
    return ok(retval);
}

static HRESULT ds_setcooperativelevel(dsound *d, void *hwnd, uint32_t level)
{
    if (!d->initialized) return DSERR_UNINITIALIZED;
    if (!hwnd || level < DSSCL_NORMAL || level > DSSCL_WRITEPRIMARY) return DSERR_INVALIDPARAM;
    d->level = level;
    return S_OK;
}

/* one device, the default one: NULL is the only device GUID it answers to */
static HRESULT ds_initialize(dsound *d, const GUID *device)
{
    if (d->initialized) return DSERR_ALREADYINITIALIZED;
    if (device) return DSERR_NODRIVER;
    d->initialized = 1;
    return S_OK;
}

static void *ds_vtbl[11] = {
    ds_qi, ds_addref, ds_release, ds_createbuffer, ds_getcaps, notimpl, ds_setcooperativelevel, notimpl, notimpl, notimpl,
    ds_initialize};

int32_t ws_dsound_create(const uint8_t *clsid, const uint8_t *iid, void **out)
{
    if (!IS_IID(clsid, CLSID_DirectSound)) return REGDB_E_CLASSNOTREG;
    dsound *d = calloc(1, sizeof *d);
    if (!d) return E_OUTOFMEMORY;
    d->vtbl = ds_vtbl;
    d->refs = 1;
    HRESULT r = ds_qi(d, (const GUID *)iid, out);
    ds_release(d);
    return r;
}
