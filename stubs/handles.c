/* Stand-in for the Windows system DLLs on Linux: the one handle table behind kernel32, ntdll and the other
 * stand-ins (files, sections, events, mutexes, processes, threads), path and string conversion, last error,
 * the Windows command line, and the bridge into Mono (window messages, FileStream handles). */
#define _GNU_SOURCE
#include "winstub.h"
#include <dirent.h>
#include <dlfcn.h>
#include <errno.h>
#include <fcntl.h>
#include <limits.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/file.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

/* ---- handle table ---- */

typedef struct { uintptr_t key; ws_obj *o; } ws_slot;
static pthread_mutex_t ws_lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t ws_cond;
static ws_slot *slots;
static size_t nslots, capslots;
static uintptr_t next_key = 0x10000;

__attribute__((constructor)) static void ws_init(void)
{
    pthread_condattr_t a;
    pthread_condattr_init(&a);
    pthread_condattr_setclock(&a, CLOCK_MONOTONIC);
    pthread_cond_init(&ws_cond, &a);
}

static ws_slot *find_slot(uintptr_t key)
{
    for (size_t i = 0; i < nslots; i++)
        if (LOW32(slots[i].key) == LOW32(key)) return &slots[i];
    return NULL;
}

static void free_obj(ws_obj *o)
{
    free(o->path);
    free(o);
}

void ws_ref(ws_obj *o) { pthread_mutex_lock(&ws_lock); o->refs++; pthread_mutex_unlock(&ws_lock); }

void ws_unref(ws_obj *o)
{
    pthread_mutex_lock(&ws_lock);
    int last = --o->refs == 0;
    pthread_mutex_unlock(&ws_lock);
    if (last) free_obj(o);
}

HANDLE ws_new(int type, ws_obj **out)
{
    ws_obj *o = calloc(1, sizeof *o);
    o->type = type;
    o->fd = -1;
    o->refs = 1;
    pthread_mutex_lock(&ws_lock);
    if (nslots == capslots) {
        capslots = capslots ? capslots * 2 : 64;
        slots = realloc(slots, capslots * sizeof *slots);
    }
    uintptr_t key = next_key;
    next_key += 4;
    slots[nslots].key = key;
    slots[nslots++].o = o;
    pthread_mutex_unlock(&ws_lock);
    if (out) *out = o;
    return (HANDLE)key;
}

HANDLE ws_new_fd(int type, int fd, const char *path)
{
    ws_obj *o;
    HANDLE h = ws_new(type, &o);
    o->fd = fd;
    o->path = path ? strdup(path) : NULL;
    return h;
}

ws_obj *ws_get(HANDLE h)
{
    pthread_mutex_lock(&ws_lock);
    ws_slot *s = find_slot((uintptr_t)h);
    pthread_mutex_unlock(&ws_lock);
    return s ? s->o : NULL;
}

int ws_close(HANDLE h)
{
    pthread_mutex_lock(&ws_lock);
    ws_slot *s = find_slot((uintptr_t)h);
    if (!s) { pthread_mutex_unlock(&ws_lock); return 0; }
    ws_obj *o = s->o;
    *s = slots[--nslots];
    pthread_mutex_unlock(&ws_lock);
    if (o->on_close) o->on_close(o);
    if (o->delete_on_close && o->path) unlink(o->path);
    if (o->fd >= 0) close(o->fd);
    o->fd = -1;
    if (o->mono_handle) ws_mono_close(o->mono_handle);
    o->mono_handle = 0;
    ws_unref(o);
    return 1;
}

HANDLE ws_rekey(HANDLE h, HANDLE key)
{
    pthread_mutex_lock(&ws_lock);
    ws_slot *stale = find_slot((uintptr_t)key);   /* Mono reused a descriptor number we still list */
    ws_obj *old = NULL;
    if (stale) { old = stale->o; *stale = slots[--nslots]; }
    ws_slot *s = find_slot((uintptr_t)h);
    if (s) s->key = (uintptr_t)key;
    pthread_mutex_unlock(&ws_lock);
    if (old) {
        if (old->fd >= 0) close(old->fd);
        old->fd = -1;
        old->mono_handle = 0;
        ws_unref(old);
    }
    return s ? key : NULL;
}

void ws_signal(ws_obj *o, int on)
{
    pthread_mutex_lock(&ws_lock);
    o->signaled = on;
    pthread_cond_broadcast(&ws_cond);
    pthread_mutex_unlock(&ws_lock);
}

DWORD ws_wait(HANDLE h, int64_t ms)
{
    struct timespec end;
    clock_gettime(CLOCK_MONOTONIC, &end);
    if (ms >= 0) {
        end.tv_sec += ms / 1000;
        end.tv_nsec += (ms % 1000) * 1000000;
        if (end.tv_nsec >= 1000000000) { end.tv_sec++; end.tv_nsec -= 1000000000; }
    }
    pthread_mutex_lock(&ws_lock);
    ws_slot *s = find_slot((uintptr_t)h);
    if (!s) { pthread_mutex_unlock(&ws_lock); ws_set_error(6); return 0xFFFFFFFF; }
    ws_obj *o = s->o;
    o->refs++;
    DWORD r;
    for (;;) {
        if (o->type == WS_FILE || o->type == WS_DIR) { r = 0; break; }
        if (o->type == WS_MUTEX && o->fd >= 0) {          /* named mutex: a lock on a file */
            if (o->signaled || flock(o->fd, LOCK_EX | LOCK_NB) == 0) { o->signaled = 1; r = 0; break; }
        } else if (o->signaled) {
            if ((o->type == WS_EVENT && !o->manual_reset) || o->type == WS_MUTEX) o->signaled = 0;
            r = 0;
            break;
        }
        struct timespec now, until = end;
        clock_gettime(CLOCK_MONOTONIC, &now);
        if (ms >= 0 && (now.tv_sec > end.tv_sec || (now.tv_sec == end.tv_sec && now.tv_nsec >= end.tv_nsec))) {
            r = 0x102;
            break;
        }
        if (o->type == WS_MUTEX || ms < 0) {           /* poll the file lock; bound infinite waits too */
            until = now;
            until.tv_nsec += 10000000;
            if (until.tv_nsec >= 1000000000) { until.tv_sec++; until.tv_nsec -= 1000000000; }
            if (ms >= 0 && (until.tv_sec > end.tv_sec || (until.tv_sec == end.tv_sec && until.tv_nsec > end.tv_nsec)))
                until = end;
        }
        pthread_cond_timedwait(&ws_cond, &ws_lock, &until);
    }
    int last = --o->refs == 0;
    pthread_mutex_unlock(&ws_lock);
    if (last) free_obj(o);
    ws_set_error(0);
    return r;
}

/* ---- last error ---- */

static __thread DWORD ws_last_error;

void ws_set_error(DWORD e) { ws_last_error = e; errno = (int)e; }
DWORD ws_get_error(void) { return ws_last_error; }

DWORD ws_errno_to_win32(int e)
{
    switch (e) {
    case 0: return 0;
    case ENOENT: return 2;
    case ENOTDIR: return 3;
    case EACCES: case EPERM: case EISDIR: case EROFS: return 5;
    case EBADF: return 6;
    case ENOMEM: return 8;
    case EEXIST: return 183;
    case ENOSPC: return 112;
    case EINVAL: return 87;
    case ENAMETOOLONG: return 206;
    case ENOTEMPTY: return 145;
    case EBUSY: case ETXTBSY: return 32;
    case EXDEV: return 17;
    default: return 31;
    }
}

NTSTATUS ws_errno_to_status(int e)
{
    switch (e) {
    case 0: return 0;
    case ENOENT: return (NTSTATUS)0xC0000034;
    case ENOTDIR: return (NTSTATUS)0xC000003A;
    case EACCES: case EPERM: case EROFS: return (NTSTATUS)0xC0000022;
    case EISDIR: return (NTSTATUS)0xC00000BA;
    case EEXIST: return (NTSTATUS)0xC0000035;
    case EBADF: return (NTSTATUS)0xC0000008;
    case ENOMEM: return (NTSTATUS)0xC0000017;
    case ENOSPC: return (NTSTATUS)0xC000007F;
    case EINVAL: return (NTSTATUS)0xC000000D;
    case ENOTEMPTY: return (NTSTATUS)0xC0000101;
    case EBUSY: case ETXTBSY: return (NTSTATUS)0xC0000043;
    case ENAMETOOLONG: return (NTSTATUS)0xC0000033;
    default: return (NTSTATUS)0xC0000001;
    }
}

/* ---- strings ---- */

size_t ws_wlen(const WCHAR *w) { size_t n = 0; if (w) while (w[n]) n++; return n; }

WCHAR *ws_wdup(const WCHAR *w)
{
    size_t n = ws_wlen(w);
    WCHAR *r = malloc((n + 1) * 2);
    if (n) memcpy(r, w, n * 2);
    r[n] = 0;
    return r;
}

char *ws_utf8n(const WCHAR *w, size_t n)
{
    char *r = malloc(n * 3 + 1), *p = r;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = w[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && w[i + 1] >= 0xDC00 && w[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
        if (c < 0x80) *p++ = c;
        else if (c < 0x800) { *p++ = 0xC0 | c >> 6; *p++ = 0x80 | (c & 63); }
        else if (c < 0x10000) { *p++ = 0xE0 | c >> 12; *p++ = 0x80 | (c >> 6 & 63); *p++ = 0x80 | (c & 63); }
        else { *p++ = 0xF0 | c >> 18; *p++ = 0x80 | (c >> 12 & 63); *p++ = 0x80 | (c >> 6 & 63); *p++ = 0x80 | (c & 63); }
    }
    *p = 0;
    return r;
}

char *ws_utf8(const WCHAR *w) { return ws_utf8n(w, ws_wlen(w)); }

WCHAR *ws_wide(const char *s)
{
    size_t n = strlen(s);
    WCHAR *r = malloc((n + 1) * 2), *p = r;
    const unsigned char *u = (const unsigned char *)s;
    while (*u) {
        uint32_t c = *u++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more) c &= 0x3F >> more;
        while (more-- && (*u & 0xC0) == 0x80) c = c << 6 | (*u++ & 63);
        if (c >= 0x10000) { c -= 0x10000; *p++ = 0xD800 + (c >> 10); *p++ = 0xDC00 + (c & 0x3FF); }
        else *p++ = c;
    }
    *p = 0;
    return r;
}

size_t ws_wput(WCHAR *dst, size_t cap, const char *s)
{
    WCHAR *w = ws_wide(s);
    size_t n = ws_wlen(w);
    if (n + 1 > cap) { free(w); return n + 1; }
    memcpy(dst, w, (n + 1) * 2);
    free(w);
    return n;
}

/* ---- paths ---- */

static int prefix(const char *s, const char *p) { return strncasecmp(s, p, strlen(p)) == 0; }

/* Windows names are case-insensitive: when a path does not exist as spelled, match each missing
 * component against its directory without regard to case. */
static char *case_fold(char *p)
{
    if (access(p, F_OK) == 0 || errno != ENOENT) return p;
    char *r = malloc(strlen(p) + 2), *q = p;
    size_t n = 0;
    if (*q == '/') r[n++] = '/', q++;
    r[n] = 0;
    while (*q) {
        size_t len = strcspn(q, "/");
        memcpy(r + n, q, len);
        r[n + len] = 0;
        if (access(r, F_OK) != 0) {
            r[n] = 0;
            DIR *d = opendir(n ? r : ".");
            struct dirent *e;
            while (d && (e = readdir(d)))
                if (strlen(e->d_name) == len && strncasecmp(e->d_name, q, len) == 0) break;
            memcpy(r + n, d && e ? e->d_name : q, len);
            r[n + len] = 0;
            if (d) closedir(d);
        }
        n += len;
        q += len;
        if (*q == '/') r[n++] = '/', r[n] = 0, q++;
    }
    free(p);
    return r;
}

char *ws_path8(const char *s)
{
    char *p = strdup(s), *q;
    for (q = p; *q; q++) if (*q == '\\') *q = '/';
    q = p;
    if (prefix(q, "//?/") || prefix(q, "/?" "?/") || prefix(q, "//./")) q += 4;
    else if (prefix(q, "/DosDevices/")) q += 12;
    else if (prefix(q, "/GLOBAL?" "?/")) q += 10;
    if (prefix(q, "/Device/HarddiskVolume")) { q += 22; while (*q >= '0' && *q <= '9') q++; if (!*q) q = "/"; }
    else if (prefix(q, "Volume{") && strchr(q, '}')) { q = strchr(q, '}') + 1; if (!*q) q = "/"; }
    if (((*q | 32) >= 'a' && (*q | 32) <= 'z') && q[1] == ':') q += 2;
    char *r = malloc(strlen(q) + 2);
    sprintf(r, "%s%s", q != p && *q != '/' ? "/" : "", q);   /* whatever followed a prefix is rooted */
    free(p);
    return case_fold(r);
}

char *ws_path(const WCHAR *w)
{
    char *u = ws_utf8(w), *r = ws_path8(u);
    free(u);
    return r;
}

char *ws_dospath(const char *posix)
{
    char *r, cwd[PATH_MAX];
    if (*posix != '/' && getcwd(cwd, sizeof cwd)) {
        r = malloc(strlen(cwd) + strlen(posix) + 2);
        sprintf(r, "%s/%s", cwd, posix);
    } else
        r = strdup(posix);
    for (char *q = r; *q; q++) if (*q == '/') *q = '\\';
    return r;
}

/* ---- the Windows command line ---- */

char **ws_split_cmdline(const char *c, int *argc)
{
    size_t n = strlen(c);
    char **v = calloc(n / 2 + 2, sizeof *v);
    int k = 0;
    while (*c == ' ' || *c == '\t') c++;
    if (*c) {                                   /* the program name: quotes only, no escapes */
        const char *e;
        if (*c == '"') { c++; e = strchr(c, '"'); if (!e) e = c + strlen(c); }
        else e = c + strcspn(c, " \t");
        v[k++] = strndup(c, e - c);
        c = *e == '"' ? e + 1 : e;
    }
    for (;;) {
        while (*c == ' ' || *c == '\t') c++;
        if (!*c) break;
        char *a = malloc(n + 1), *p = a;
        int inq = 0;
        while (*c && (inq || (*c != ' ' && *c != '\t'))) {
            size_t bs = 0;
            while (*c == '\\') bs++, c++;
            if (*c == '"') {
                for (size_t i = 0; i < bs / 2; i++) *p++ = '\\';
                if (bs & 1) *p++ = '"';
                else if (inq && c[1] == '"') *p++ = '"', c++;
                else inq = !inq;
                c++;
            } else {
                for (size_t i = 0; i < bs; i++) *p++ = '\\';
                if (*c && (inq || (*c != ' ' && *c != '\t'))) *p++ = *c++;
            }
        }
        *p = 0;
        v[k++] = a;
    }
    v[k] = NULL;
    if (argc) *argc = k;
    return v;
}

static void *mono_sym(const char *name) { return dlsym(RTLD_DEFAULT, name); }

char *ws_main_assembly(void)
{
    void *(*get_main)(void) = mono_sym("mono_assembly_get_main");
    void *(*get_image)(void *) = mono_sym("mono_assembly_get_image");
    const char *(*get_name)(void *) = mono_sym("mono_image_get_filename");
    void *a = get_main && get_image && get_name ? get_main() : NULL;
    char buf[PATH_MAX];
    if (a) return realpath(get_name(get_image(a)), buf) ? strdup(buf) : strdup(get_name(get_image(a)));
    ssize_t n = readlink("/proc/self/exe", buf, sizeof buf - 1);
    buf[n > 0 ? n : 0] = 0;
    return strdup(buf);
}

/* A child started by CreateProcessW gets its command line in WINSTUB_CMDLINE (with the parent's pid, so
 * that a grandchild started otherwise does not take it over); a process started from a shell gets
 * "<program>" "<arg>"... made from its own argv. */
static WCHAR *cmdline;

const WCHAR *ws_cmdline(void)
{
    if (cmdline) return cmdline;
    const char *c = getenv("WINSTUB_CMDLINE"), *pp = getenv("WINSTUB_PPID");
    if (c && pp && atol(pp) == (long)getppid()) { cmdline = ws_wide(c); return cmdline; }
    char *exe = ws_main_assembly(), *dos = ws_dospath(exe), args[65536];
    int fd = open("/proc/self/cmdline", O_RDONLY);
    ssize_t n = fd >= 0 ? read(fd, args, sizeof args - 1) : 0;
    if (fd >= 0) close(fd);
    args[n > 0 ? n : 0] = 0;
    size_t len = strlen(dos) + 3;
    char *out = malloc(len + (n > 0 ? n : 0) * 2 + 8), *tail = NULL;
    sprintf(out, "\"%s\"", dos);
    for (char *a = args; a < args + (n > 0 ? n : 0); a += strlen(a) + 1) {
        char buf[PATH_MAX];
        if (tail) { strcat(out, " \""); strcat(out, a); strcat(out, "\""); }
        else if (realpath(a, buf) && strcmp(buf, exe) == 0) tail = a;
    }
    cmdline = ws_wide(out);
    free(out); free(dos); free(exe);
    return cmdline;
}

__attribute__((constructor)) static void ws_take_cmdline(void)
{
    ws_cmdline();
    unsetenv("WINSTUB_CMDLINE");
    unsetenv("WINSTUB_PPID");
}

/* ---- Mono bridge ---- */

typedef struct {
    void *(*root_domain)(void);
    void *(*domain_get)(void);
    void *(*thread_attach)(void *);
    void *(*image_loaded)(const char *);
    void *(*class_from_name)(void *, const char *, const char *);
    void *(*method_from_name)(void *, const char *, int);
    void *(*invoke)(void *, void *, void **, void **);
    void *(*unbox)(void *);
    void *(*string_new)(void *, const char *);
    void *(*desc_new)(const char *, int);
    void *(*desc_search)(void *, void *);
} mono_api;

static mono_api *mono(void)
{
    static mono_api m;
    static int done;
    if (!done) {
        m.root_domain = mono_sym("mono_get_root_domain");
        m.thread_attach = mono_sym("mono_thread_attach");
        m.domain_get = mono_sym("mono_domain_get");
        m.image_loaded = mono_sym("mono_image_loaded");
        m.class_from_name = mono_sym("mono_class_from_name");
        m.method_from_name = mono_sym("mono_class_get_method_from_name");
        m.invoke = mono_sym("mono_runtime_invoke");
        m.unbox = mono_sym("mono_object_unbox");
        m.string_new = mono_sym("mono_string_new");
        m.desc_new = mono_sym("mono_method_desc_new");
        m.desc_search = mono_sym("mono_method_desc_search_in_class");
        done = 1;
    }
    return m.root_domain && m.invoke && m.image_loaded && m.desc_new ? &m : NULL;
}

/* attach the calling thread to the caller's domain (a test host runs the code in its own AppDomain) */
static void *attach(mono_api *m)
{
    void *dom = m->domain_get ? m->domain_get() : NULL;
    if (!dom) dom = m->root_domain();
    m->thread_attach(dom);
    return dom;
}

/* System.Windows.Forms.XplatUI.PostMessage/SendMessage(IntPtr, Msg, IntPtr, IntPtr): Mono's window queue */
static void *xplatui(const char *name, void *hwnd, uint32_t msg, intptr_t wparam, intptr_t lparam, int *ok)
{
    mono_api *m = mono();
    *ok = 0;
    if (!m) return NULL;
    attach(m);
    void *img = m->image_loaded("System.Windows.Forms");
    void *k = img ? m->class_from_name(img, "System.Windows.Forms", "XplatUI") : NULL;
    void *method = k ? m->method_from_name(k, name, 4) : NULL;
    if (!method) return NULL;
    int32_t imsg = (int32_t)msg;
    void *args[4] = { &hwnd, &imsg, &wparam, &lparam }, *exc = NULL;
    void *r = m->invoke(method, NULL, args, &exc);
    *ok = !exc && r;
    return *ok ? m->unbox(r) : NULL;
}

int ws_mono_post_message(void *hwnd, uint32_t msg, intptr_t wparam, intptr_t lparam)
{
    int ok;
    void *r = xplatui("PostMessage", hwnd, msg, wparam, lparam, &ok);
    return ok && *(uint8_t *)r;
}

intptr_t ws_mono_send_message(void *hwnd, uint32_t msg, intptr_t wparam, intptr_t lparam)
{
    int ok;
    void *r = xplatui("SendMessage", hwnd, msg, wparam, lparam, &ok);
    return ok ? *(intptr_t *)r : 0;
}

static void *monoio(const char *desc)
{
    mono_api *m = mono();
    if (!m) return NULL;
    attach(m);
    void *img = m->image_loaded("mscorlib");
    void *k = img ? m->class_from_name(img, "System.IO", "MonoIO") : NULL;
    void *d = k ? m->desc_new(desc, 1) : NULL;
    return d ? m->desc_search(d, k) : NULL;
}

intptr_t ws_mono_open(const char *path, int write)
{
    static void *method;
    mono_api *m = mono();
    if (!method) method = monoio("System.IO.MonoIO:Open(string,System.IO.FileMode,System.IO.FileAccess,"
                                 "System.IO.FileShare,System.IO.FileOptions,System.IO.MonoIOError&)");
    if (!method) return -1;
    int32_t mode = 3 /* Open */, access = write ? 3 : 1, share = 7 /* ReadWrite|Delete */, options = 0, err = 0;
    void *s = m->string_new(attach(m), path), *exc = NULL;
    void *args[6] = { s, &mode, &access, &share, &options, &err };
    void *r = m->invoke(method, NULL, args, &exc);
    intptr_t h = !exc && r ? *(intptr_t *)m->unbox(r) : -1;
    return err ? -1 : h;
}

void ws_mono_close(intptr_t h)
{
    static void *method;
    mono_api *m = mono();
    if (!method) method = monoio("System.IO.MonoIO:Close(intptr,System.IO.MonoIOError&)");
    if (!method) return;
    int32_t err = 0;
    void *args[2] = { &h, &err }, *exc = NULL;
    m->invoke(method, NULL, args, &exc);
}
