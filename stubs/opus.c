/* Stand-in for opus.dll, the maker's harmonizer engine (not in the tree), on Linux: the nine exports
 * the optimizer's Optimize class calls. One buffer holds the files at the offsets the caller chose;
 * a harmonize pass moves the whole buffer back and forth between two copies in 24 timed rounds, as
 * Harmo.ThreadHarmonizer does, and ends with the contents where they were. Results are NTSTATUS; a
 * job holds the buffer until it returns, so Opus_Exit after Opus_QueryStop waits for it.
 * WINSTUB_OPUS_PASS_MS sets the length of one pass (default 118560 ms, 24 rounds of 4940 ms). */
#include "winstub.h"
#include <errno.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

#define STATUS_INVALID_HANDLE 0xC0000008
#define STATUS_END_OF_FILE 0xC0000011
#define STATUS_NO_MEMORY 0xC0000017
#define STATUS_ACCESS_VIOLATION 0xC0000005
#define STATUS_CANCELLED 0xC0000120
#define ROUNDS 24
#define CHUNK (1 << 20)
#define SECTOR 4096

static char *buffer[2];       /* the buffer and the copy a round moves it to */
static int64_t buffer_size;
static volatile int stop;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static int64_t pass_ms(void)
{
    const char *s = getenv("WINSTUB_OPUS_PASS_MS");
    int64_t ms = s ? atoll(s) : 0;
    return ms > 0 ? ms : (int64_t)ROUNDS * 4940;
}

static int64_t now_ms(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return (int64_t)t.tv_sec * 1000 + t.tv_nsec / 1000000;
}

/* waits until the given time, 1 if a stop was requested meanwhile */
static int wait_until(int64_t t)
{
    while (!stop && now_ms() < t)
        usleep(10000);
    return stop;
}

uint32_t Opus_Nop(void) { return 0; }

uint32_t Opus_Init(void)
{
    stop = 0;
    return 0;
}

static void free_buffer(void)
{
    free(buffer[0]);
    free(buffer[1]);
    buffer[0] = buffer[1] = NULL;
    buffer_size = 0;
}

/* runs a job on the buffer, one at a time */
#define JOB(call) pthread_mutex_lock(&lock); uint32_t r = call; pthread_mutex_unlock(&lock); return r

uint32_t Opus_Exit(void)
{
    pthread_mutex_lock(&lock);
    free_buffer();
    pthread_mutex_unlock(&lock);
    return 0;
}

uint32_t Opus_AllocateLargeBuffer(int64_t *Length)
{
    uint32_t r = 0;
    pthread_mutex_lock(&lock);
    free_buffer();
    if (posix_memalign((void **)&buffer[0], SECTOR, *Length) || posix_memalign((void **)&buffer[1], SECTOR, *Length)) {
        free_buffer();
        r = STATUS_NO_MEMORY;
    } else
        buffer_size = *Length;
    pthread_mutex_unlock(&lock);
    return r;
}

/* clears the buffer (progress in percent) and gives the duration of one pass in 100 ns units */
static uint32_t init_buffers(int64_t *CycleDuration, int64_t *ProgressValue)
{
    if (!buffer[0])
        return STATUS_NO_MEMORY;
    for (int i = 0; i < 100; i++) {
        int64_t from = buffer_size * i / 100, to = buffer_size * (i + 1) / 100;
        memset(buffer[0] + from, 0, to - from);
        memset(buffer[1] + from, 0, to - from);
        __atomic_add_fetch(ProgressValue, 1, __ATOMIC_RELAXED);
        if (stop)
            return STATUS_CANCELLED;
    }
    *CycleDuration = pass_ms() * 10000;
    return 0;
}

/* one pass: each round copies the buffer into the other copy, waits, clears the source, then waits
 * out the round; after the 24 rounds, or a stop, the contents are in buffer[0] again */
static uint32_t harmonize(void)
{
    int64_t round = pass_ms() / ROUNDS, r;
    if (!buffer[0])
        return STATUS_NO_MEMORY;
    for (r = 0; r < ROUNDS; r++) {
        int64_t begin = now_ms();
        char *from = buffer[r & 1], *to = buffer[(r + 1) & 1];
        memcpy(to, from, buffer_size);
        if (wait_until(begin + round * 618 / 1000))
            return STATUS_CANCELLED;
        memset(from, 0, buffer_size);
        if (wait_until(begin + round)) {
            if (!(r & 1)) memcpy(buffer[0], to, buffer_size);
            return STATUS_CANCELLED;
        }
    }
    return 0;
}

/* the range a file takes in the buffer; NULL if it does not fit */
static char *range(int64_t offset, int64_t length)
{
    if (!buffer[0] || offset < 0 || length < 0 || offset + length > buffer_size)
        return NULL;
    return buffer[0] + offset;
}

static uint32_t load_file(HANDLE FileHandle, int64_t *DestinationOffset, int64_t *Length, int64_t *ProgressValue)
{
    ws_obj *o = ws_get(FileHandle);
    char *p = range(*DestinationOffset, *Length);
    int64_t done = 0;
    if (!o || o->type != WS_FILE)
        return STATUS_INVALID_HANDLE;
    if (!p)
        return STATUS_ACCESS_VIOLATION;
    while (done < *Length) {
        ssize_t n = pread(o->fd, p + done, *Length - done < CHUNK ? *Length - done : CHUNK, done);
        if (n < 0)
            return ws_errno_to_status(errno);
        if (n == 0)
            return STATUS_END_OF_FILE;
        done += n;
        __atomic_add_fetch(ProgressValue, n, __ATOMIC_RELAXED);
        if (stop)
            return STATUS_CANCELLED;
    }
    return 0;
}

/* writes whole sectors, as an unbuffered handle takes them, then sets the end of file to Length */
static uint32_t save_file(HANDLE FileHandle, int64_t *SourceOffset, int64_t *Length, int64_t *ProgressValue)
{
    ws_obj *o = ws_get(FileHandle);
    int64_t padded = (*Length + SECTOR - 1) / SECTOR * SECTOR, done = 0;
    char *p;
    if (!o || o->type != WS_FILE)
        return STATUS_INVALID_HANDLE;
    if (*SourceOffset + padded > buffer_size)
        padded = *Length;
    if (!(p = range(*SourceOffset, padded)))
        return STATUS_ACCESS_VIOLATION;
    while (done < padded) {
        ssize_t n = pwrite(o->fd, p + done, padded - done < CHUNK ? padded - done : CHUNK, done);
        if (n < 0)
            return ws_errno_to_status(errno);
        __atomic_add_fetch(ProgressValue, (done + n < *Length ? done + n : *Length) - (done < *Length ? done : *Length),
                           __ATOMIC_RELAXED);
        done += n;
        if (stop)
            return STATUS_CANCELLED;
    }
    if (ftruncate(o->fd, *Length) < 0)
        return ws_errno_to_status(errno);
    return 0;
}

uint32_t Opus_InitBuffers(int64_t *CycleDuration, int64_t *ProgressValue) { JOB(init_buffers(CycleDuration, ProgressValue)); }
uint32_t Opus_HarmonizeBuffer(void) { JOB(harmonize()); }
uint32_t Opus_LoadFile(HANDLE FileHandle, int64_t *DestinationOffset, int64_t *Length, int64_t *ProgressValue)
{
    JOB(load_file(FileHandle, DestinationOffset, Length, ProgressValue));
}
uint32_t Opus_SaveFile(HANDLE FileHandle, int64_t *SourceOffset, int64_t *Length, int64_t *ProgressValue)
{
    JOB(save_file(FileHandle, SourceOffset, Length, ProgressValue));
}

uint32_t Opus_QueryStop(void)
{
    stop = 1;
    return 0;
}
