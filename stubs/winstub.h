/* Stand-in for the Windows system DLLs on Linux (kernel32, ntdll, user32, shell32, ole32, winmm, ...):
 * shared declarations of the one native library that stubs/mono.config maps every DLL name to.
 * One handle table for files, sections, events, mutexes, processes and threads. */
#ifndef WINSTUB_H
#define WINSTUB_H
#include <stdint.h>
#include <pthread.h>
#include <sys/types.h>

typedef uint16_t WCHAR;
typedef int32_t BOOL;
typedef uint32_t DWORD;
typedef int32_t NTSTATUS;
typedef void *HANDLE;

#define INVALID_HANDLE ((HANDLE)(intptr_t)-1)
/* 32-bit C# arguments for pointer-sized parameters arrive with unspecified upper bits (aarch64) */
#define LOW32(p) ((uint32_t)(uintptr_t)(p))
#define IS_NULLP(p) (LOW32(p) == 0)
#define IS_INVALID(h) (LOW32(h) == 0xFFFFFFFFu)

enum ws_type { WS_FREE = 0, WS_FILE, WS_DIR, WS_SECTION, WS_EVENT, WS_MUTEX, WS_PROCESS, WS_THREAD, WS_OTHER };

typedef struct ws_obj {
    int type;
    int fd;                 /* file, directory or section (shared memory) descriptor */
    char *path;             /* POSIX path of a file or directory; name of a section */
    int64_t size;           /* section size */
    int delete_on_close;
    void *extra;            /* per-type state (directory listing, ...) */
    intptr_t mono_handle;   /* handle that Mono's FileStream accepts, when one was made */
    /* waitable state: events, mutexes, processes, threads */
    int signaled, manual_reset;
    pid_t pid;
    DWORD exit_code;
    void (*on_close)(struct ws_obj *);
    int refs;               /* table entry + waiters; the object is freed when it drops to 0 */
} ws_obj;

/* handle table (handles.c) */
HANDLE ws_new(int type, ws_obj **out);
ws_obj *ws_get(HANDLE h);              /* NULL if not a valid handle */
int ws_close(HANDLE h);                /* 1 closed, 0 unknown handle */
void ws_signal(ws_obj *o, int on);     /* set or reset the signaled state, wake waiters */
DWORD ws_wait(HANDLE h, int64_t ms);   /* 0 = WAIT_OBJECT_0, 0x102 = WAIT_TIMEOUT, 0xFFFFFFFF failed; ms < 0: infinite */
void ws_ref(ws_obj *o);                /* keep an object alive after its handle is closed */
void ws_unref(ws_obj *o);
HANDLE ws_rekey(HANDLE h, HANDLE key); /* give an entry another handle value (one Mono knows) */
HANDLE ws_new_fd(int type, int fd, const char *path); /* file or directory entry for an open descriptor */

/* strings and paths (handles.c) */
char *ws_utf8(const WCHAR *w);                 /* malloc'ed UTF-8 of a NUL-terminated UTF-16 string */
char *ws_utf8n(const WCHAR *w, size_t n);      /* same, n code units */
WCHAR *ws_wide(const char *s);                 /* malloc'ed UTF-16 */
size_t ws_wlen(const WCHAR *w);
char *ws_path(const WCHAR *w);                 /* DOS, NT (\??\C:\, \??\/...) or POSIX path -> POSIX path, malloc'ed */
char *ws_path8(const char *s);                 /* same for UTF-8 input */
char *ws_dospath(const char *posix);           /* POSIX -> backslash form as Mono's MONO_IOMAP reads it, malloc'ed */
WCHAR *ws_wdup(const WCHAR *w);                /* malloc'ed copy */
size_t ws_wput(WCHAR *dst, size_t cap, const char *s); /* copy UTF-8 into a UTF-16 buffer of cap chars, NUL included;
                                                  returns the length written, or the size needed (+1) if cap is short */
char **ws_split_cmdline(const char *cmd, int *argc); /* Windows (msvcrt) command-line splitting, NULL-terminated */
char *ws_main_assembly(void);                  /* POSIX path of the main assembly of this process */
const WCHAR *ws_cmdline(void);                 /* this process's Windows command line */

/* files and processes (kernel32.c) */
struct stat;
DWORD ws_attributes(const char *path, const struct stat *st);   /* FILE_ATTRIBUTE_* of a file */
int ws_spawn(const char *app, const char *cmd, const void *env, int env_wide, const char *cwd,
             HANDLE *process, HANDLE *thread, pid_t *pid);    /* start a program the Windows way; 1/0 + last error */

/* last error: errno (SetLastError=true imports) and a thread-local value (GetLastError imports) */
void ws_set_error(DWORD e);
DWORD ws_get_error(void);
DWORD ws_errno_to_win32(int e);
NTSTATUS ws_errno_to_status(int e);

/* Mono embedding helpers (handles.c): invoke a static managed method by name */
int ws_mono_post_message(void *hwnd, uint32_t msg, intptr_t wparam, intptr_t lparam);
intptr_t ws_mono_send_message(void *hwnd, uint32_t msg, intptr_t wparam, intptr_t lparam);
intptr_t ws_mono_open(const char *path, int write); /* a handle Mono's FileStream accepts (MonoIO.Open), -1 if none */
void ws_mono_close(intptr_t h);

/* Stand-in audio device output (audioout.c), shared by winmm, DirectSound and WASAPI stand-ins:
 * consumes PCM at the real rate of its format and, when WINSTUB_AUDIO_OUT names a file, writes every
 * frame played there as a WAV file. */
typedef struct ws_audio ws_audio;
ws_audio *ws_audio_open(uint32_t rate, uint32_t bits, uint32_t channels);
void ws_audio_write(ws_audio *a, const void *pcm, size_t bytes);   /* blocks for the real duration */
void ws_audio_close(ws_audio *a);

/* COM objects created by ole32's CoCreateInstance (weak: defined by dsound.c, mmdevice.c) */
int32_t ws_dsound_create(const uint8_t *clsid, const uint8_t *iid, void **out) __attribute__((weak));
int32_t ws_mmdevice_create(const uint8_t *clsid, const uint8_t *iid, void **out) __attribute__((weak));
#endif
