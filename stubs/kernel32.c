/* Stand-in for the Windows DLLs kernel32 and kernelbase on Linux: files, sections, events, mutexes,
 * processes, memory, time and environment for the player, the optimizer and the MP3 loader, done with
 * POSIX calls on the one handle table of handles.c. */
#define _GNU_SOURCE
#include "winstub.h"
#include <errno.h>
#include <fcntl.h>
#include <limits.h>
#include <signal.h>
#include <spawn.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/file.h>
#include <sys/mman.h>
#include <sys/stat.h>
#include <sys/wait.h>
#include <sys/xattr.h>
#include <time.h>
#include <unistd.h>

extern char **environ;

#define OK(r) (ws_set_error(0), (r))
#define FAIL(e, r) (ws_set_error(e), (r))
#define FAIL_ERRNO(r) (ws_set_error(ws_errno_to_win32(errno)), (r))

static int64_t filetime(struct timespec t) { return (int64_t)t.tv_sec * 10000000 + t.tv_nsec / 100 + 116444736000000000LL; }

/* Win32 error for a path that cannot be found: 2 when its folder exists, 3 when it does not */
static DWORD missing(const char *p, int e)
{
    if (e != ENOENT) return ws_errno_to_win32(e);
    char *d = strdup(p), *s = strrchr(d, '/');
    if (s) *s = 0;
    int parent = !s || !*d || access(d, F_OK) == 0;
    free(d);
    return parent ? 2 : 3;
}

DWORD ws_attributes(const char *path, const struct stat *st)
{
    const char *b = strrchr(path, '/');
    b = b ? b + 1 : path;
    DWORD a = S_ISDIR(st->st_mode) ? 0x10 : 0x20;
    char v[16];
    ssize_t n = getxattr(path, "user.DOSATTRIB", v, sizeof v - 1);   /* set by NtSetInformationFile */
    if (n > 0) {
        v[n] = 0;
        a = (a & 0x10) | (strtoul(v, NULL, 0) & 0x127);
        if (!a) a = 0x80;                                 /* FILE_ATTRIBUTE_NORMAL */
    }
    if (!(st->st_mode & 0222)) a = (a & ~0x80) | 1;
    if (b[0] == '.' && b[1] && strcmp(b, "..")) a = (a & ~0x80) | 2;
    return a;
}

/* ---- handles, last error ---- */

BOOL CloseHandle(HANDLE h) { return ws_close(h) ? OK(1) : FAIL(6, 0); }
DWORD GetLastError(void) { return ws_get_error(); }

DWORD WaitForSingleObject(HANDLE h, DWORD ms) { return ws_wait(h, ms == 0xFFFFFFFF ? -1 : (int64_t)ms); }

/* ---- sections ---- */

/* Named sections are POSIX shared memory objects, per user, and "Local\" names per session (as on
 * Windows). Every handle holds a shared lock on its object, so a name nobody holds any more (left over
 * by a process that died) counts as gone. */
static char *section_name(const WCHAR *name)
{
    char *u = ws_utf8(name), *r = malloc(strlen(u) + 60);
    if (strncasecmp(u, "Local\\", 6) == 0) sprintf(r, "/winstub-%u-s%ld-%s", (unsigned)getuid(), (long)getsid(0), u);
    else sprintf(r, "/winstub-%u-%s", (unsigned)getuid(), u);
    for (char *q = r + 1; *q; q++) if (*q == '/' || *q == '\\') *q = '_';
    free(u);
    return r;
}

static int section_open(const char *name, int create, int *existed)
{
    int fd = shm_open(name, O_RDWR, 0600);
    if (fd >= 0 && flock(fd, LOCK_EX | LOCK_NB) == 0) {   /* nobody holds it: stale */
        close(fd);
        shm_unlink(name);
        fd = -1;
    }
    *existed = fd >= 0;
    if (fd < 0 && create) fd = shm_open(name, O_RDWR | O_CREAT | O_EXCL, 0600);
    if (fd >= 0) flock(fd, LOCK_SH);
    return fd;
}

static HANDLE section_handle(int fd, const char *name, int creator)
{
    ws_obj *o;
    HANDLE h = ws_new(WS_SECTION, &o);
    struct stat st;
    o->fd = fd;
    o->size = fstat(fd, &st) == 0 ? st.st_size : 0;
    if (name) { o->path = malloc(strlen(name) + 10); sprintf(o->path, "/dev/shm%s", name); }
    o->delete_on_close = creator && name;
    return h;
}

HANDLE CreateFileMappingW(HANDLE file, void *sa, DWORD protect, DWORD hi, DWORD lo, const WCHAR *name)
{
    int64_t size = (int64_t)hi << 32 | lo;
    ws_obj *f = IS_INVALID(file) ? NULL : ws_get(file);
    if (!IS_INVALID(file) && !f) return FAIL(6, NULL);
    if (f) {                                              /* a view of an open file */
        struct stat st;
        if (size && ftruncate(f->fd, size) && fstat(f->fd, &st) == 0 && st.st_size < size) return FAIL_ERRNO(NULL);
        return OK(section_handle(dup(f->fd), NULL, 0));
    }
    int existed = 0, fd;
    char *n = NULL;
    if (IS_NULLP(name)) {
        fd = memfd_create("section", 0);
    } else {
        n = section_name(name);
        fd = section_open(n, 1, &existed);
    }
    if (fd < 0 || (!existed && ftruncate(fd, size))) { DWORD e = ws_errno_to_win32(errno); free(n); return FAIL(e, NULL); }
    HANDLE h = section_handle(fd, n, !existed);
    free(n);
    return FAIL(existed ? 183 : 0, h);
}

HANDLE OpenFileMappingW(DWORD access, BOOL inherit, const WCHAR *name)
{
    int existed;
    char *n = section_name(name);
    int fd = section_open(n, 0, &existed);
    HANDLE h = fd >= 0 ? section_handle(fd, n, 0) : NULL;
    free(n);
    return h ? OK(h) : FAIL(2, NULL);
}

/* mmap'ed ranges handed out, by list: views of sections, and VirtualAlloc's regions */
typedef struct range { void *p; size_t n; struct range *next; } range;
typedef struct { range *head; pthread_mutex_t lock; } ranges;
static ranges views = { NULL, PTHREAD_MUTEX_INITIALIZER }, regions = { NULL, PTHREAD_MUTEX_INITIALIZER };

static void *keep_range(ranges *l, void *p, size_t n)
{
    range *r = malloc(sizeof *r);
    r->p = p; r->n = n;
    pthread_mutex_lock(&l->lock);
    r->next = l->head; l->head = r;
    pthread_mutex_unlock(&l->lock);
    return OK(p);
}

/* unmaps the range that starts at p: 1, or 0 (error 487) when p is none of the list's */
static BOOL drop_range(ranges *l, void *p)
{
    pthread_mutex_lock(&l->lock);
    range **pr = &l->head, *r;
    while ((r = *pr) && r->p != p) pr = &r->next;
    if (r) *pr = r->next;
    pthread_mutex_unlock(&l->lock);
    if (!r) return FAIL(487, 0);
    munmap(r->p, r->n);
    free(r);
    return OK(1);
}

void *MapViewOfFile(HANDLE h, DWORD access, DWORD offhi, DWORD offlo, size_t n)
{
    ws_obj *o = ws_get(h);
    if (!o || o->fd < 0) return FAIL(6, NULL);
    struct stat st;
    int64_t off = (int64_t)offhi << 32 | offlo;
    if (!n && fstat(o->fd, &st) == 0) n = st.st_size - off;
    int prot = access & 2 ? PROT_READ | PROT_WRITE : PROT_READ;   /* FILE_MAP_WRITE */
    void *p = n ? mmap(NULL, n, prot, MAP_SHARED, o->fd, off) : MAP_FAILED;
    if (p == MAP_FAILED) return FAIL(n ? ws_errno_to_win32(errno) : 87, NULL);
    return keep_range(&views, p, n);
}

BOOL UnmapViewOfFile(void *p) { return drop_range(&views, p); }

/* ---- processes ---- */

typedef struct { ws_obj *p, *t; } reaper;

static void *reap(void *arg)
{
    reaper *r = arg;
    int st = 0;
    pid_t pid = r->p->pid;
    pid_t w;
    while ((w = waitpid(pid, &st, 0)) < 0 && errno == EINTR) ;
    if (w < 0)                                              /* reaped by someone else (Mono) */
        while (kill(pid, 0) == 0) usleep(20000);
    DWORD code = WIFEXITED(st) ? WEXITSTATUS(st) : 0xC000013A;
    r->p->exit_code = r->t->exit_code = code;
    ws_signal(r->p, 1);
    ws_signal(r->t, 1);
    ws_unref(r->p);
    ws_unref(r->t);
    free(r);
    return NULL;
}

static int is_managed(const char *path)
{
    char mz[2] = { 0 };
    int fd = open(path, O_RDONLY);
    if (fd < 0) return 0;
    ssize_t n = read(fd, mz, 2);
    close(fd);
    return n == 2 && mz[0] == 'M' && mz[1] == 'Z';
}

static int has_var(char **env, const char *kv)
{
    size_t k = strcspn(kv, "=");
    for (; env && *env; env++) if (strncmp(*env, kv, k) == 0 && (*env)[k] == '=') return 1;
    return 0;
}

/* Start a program the Windows way: app (a Windows, NT or POSIX path; NULL: the first word of cmd), cmd
 * (the command line the child sees), env (a Windows environment block, NULL: this one), cwd.
 * A .NET assembly runs under mono with this MONO_CONFIG and its GetCommandLineW returns cmd exactly;
 * any other program gets cmd split into argv the Windows way. */
int ws_spawn(const char *app, const char *cmd, const void *env, int env_wide, const char *cwd,
             HANDLE *hp, HANDLE *ht, pid_t *pidout)
{
    int argc, i, n = 0;
    char **args = ws_split_cmdline(cmd ? cmd : "", &argc);
    char *path = NULL;
    if (app) path = ws_path8(app);
    else if (argc) {
        char *p = ws_path8(args[0]);
        if (!strchr(strrchr(p, '/') ? strrchr(p, '/') : p, '.')) {
            char *q = malloc(strlen(p) + 5);
            sprintf(q, "%s.exe", p);
            if (access(q, F_OK) == 0) { free(p); p = q; } else free(q);
        }
        if (!strchr(p, '/') && access(p, F_OK) != 0) {  /* a bare name: the search path */
            const char *sp = getenv("PATH");
            char *dirs = strdup(sp ? sp : "/usr/bin:/bin"), *save, *d;
            for (d = strtok_r(dirs, ":", &save); d; d = strtok_r(NULL, ":", &save)) {
                char *q = malloc(strlen(d) + strlen(p) + 2);
                sprintf(q, "%s/%s", d, p);
                if (access(q, X_OK) == 0) { free(p); p = q; break; }
                free(q);
            }
            free(dirs);
        }
        path = p;
    }
    struct stat st;
    if (!path || stat(path, &st) != 0 || S_ISDIR(st.st_mode)) {
        DWORD e = !path ? 2 : S_ISDIR(st.st_mode) ? 5 : missing(path, errno);
        for (i = 0; i < argc; i++) free(args[i]);
        free(args); free(path);
        ws_set_error(e);
        return 0;
    }
    /* the environment: this one, with a given block's entries put over it */
    size_t ne = 0;
    while (environ[ne]) ne++;
    char **envp = calloc(ne + 3 + (env ? 4096 : 0), sizeof *envp);
    if (env && env_wide)
        for (const WCHAR *w = env; *w; w += ws_wlen(w) + 1) envp[n++] = ws_utf8(w);
    else if (env)
        for (const char *c = env; *c; c += strlen(c) + 1) envp[n++] = strdup(c);
    for (i = 0; i < (int)ne; i++) if (!has_var(envp, environ[i])) envp[n++] = strdup(environ[i]);
    char **argv = calloc(argc + 4, sizeof *argv);
    int managed = is_managed(path), script = 0, k = 0;
    char mono[PATH_MAX] = "mono";
    if (managed) {
        ssize_t l = readlink("/proc/self/exe", mono, sizeof mono - 1);
        mono[l > 0 ? l : 0] = 0;
        const char *b = strrchr(mono, '/');
        if (l <= 0 || strncmp(b ? b + 1 : mono, "mono", 4)) strcpy(mono, "mono");
        argv[k++] = mono;
        argv[k++] = path;
        for (i = 1; i < argc; i++) argv[k++] = args[i];
        envp[n] = malloc(strlen(cmd ? cmd : app) + 20);
        sprintf(envp[n++], "WINSTUB_CMDLINE=%s", cmd ? cmd : app);
        envp[n] = malloc(40);
        sprintf(envp[n++], "WINSTUB_PPID=%ld", (long)getpid());
    } else if ((script = access(path, X_OK) != 0)) {  /* written without the execute bit (any file runs on Windows) */
        argv[k++] = "sh";
        argv[k++] = path;
        for (i = 1; i < argc; i++) argv[k++] = args[i];
    } else {
        for (i = 0; i < argc; i++) argv[k++] = args[i];
        if (!k) argv[k++] = path;
    }
    posix_spawn_file_actions_t fa;
    posix_spawn_file_actions_init(&fa);
    char *dir = cwd ? ws_path8(cwd) : NULL;
    if (dir) posix_spawn_file_actions_addchdir_np(&fa, dir);
    pid_t pid;
    int r = managed && !strchr(mono, '/') ? posix_spawnp(&pid, mono, &fa, NULL, argv, envp)
                                          : posix_spawn(&pid, managed ? mono : script ? "/bin/sh" : path,
                                                        &fa, NULL, argv, envp);
    posix_spawn_file_actions_destroy(&fa);
    for (i = 0; i < n; i++) free(envp[i]);
    for (i = 0; i < argc; i++) free(args[i]);
    free(envp); free(args); free(argv); free(path); free(dir);
    if (r) { ws_set_error(ws_errno_to_win32(r)); return 0; }
    reaper *rp = malloc(sizeof *rp);
    HANDLE a = ws_new(WS_PROCESS, &rp->p), b = ws_new(WS_THREAD, &rp->t);
    rp->p->pid = rp->t->pid = pid;
    rp->p->exit_code = rp->t->exit_code = 259;            /* STILL_ACTIVE */
    ws_ref(rp->p);
    ws_ref(rp->t);
    pthread_t th;
    pthread_create(&th, NULL, reap, rp);
    pthread_detach(th);
    if (hp) *hp = a; else ws_close(a);
    if (ht) *ht = b; else ws_close(b);
    if (pidout) *pidout = pid;
    ws_set_error(0);
    return 1;
}

typedef struct { HANDLE hProcess, hThread; DWORD pid, tid; } PROCESS_INFORMATION;

BOOL CreateProcessW(const WCHAR *app, const WCHAR *cmd, void *psa, void *tsa, BOOL inherit, DWORD flags,
                    const void *env, const WCHAR *cwd, void *si, PROCESS_INFORMATION *pi)
{
    char *a = IS_NULLP(app) ? NULL : ws_utf8(app), *c = IS_NULLP(cmd) ? NULL : ws_utf8(cmd);
    char *d = IS_NULLP(cwd) ? NULL : ws_utf8(cwd);
    pid_t pid = 0;
    HANDLE hp = NULL, ht = NULL;
    int r = (a || c) && ws_spawn(a, c, IS_NULLP(env) ? NULL : env, flags & 0x400, d, &hp, &ht, &pid);
    DWORD e = r ? 0 : (a || c) ? ws_get_error() : 87;
    free(a); free(c); free(d);
    if (!r) return FAIL(e, 0);
    pi->hProcess = hp;
    pi->hThread = ht;
    pi->pid = pi->tid = pid;
    return OK(1);
}

/* ---- command line, module, paths, messages ---- */

const WCHAR *GetCommandLineW(void) { return ws_cmdline(); }
int lstrlenW(const WCHAR *s) { return IS_NULLP(s) ? 0 : (int)ws_wlen(s); }
WCHAR *lstrcpyW(WCHAR *d, const WCHAR *s) { memcpy(d, s, (ws_wlen(s) + 1) * 2); return d; }

/* copy s into a buffer of n chars the Windows way: the length on success, else the size needed */
static DWORD put_string(const char *s, WCHAR *buf, DWORD n)
{
    size_t r = ws_wput(IS_NULLP(buf) ? NULL : buf, IS_NULLP(buf) ? 0 : n, s);
    return OK((DWORD)r);
}

DWORD GetModuleFileNameW(void *module, WCHAR *buf, DWORD n)
{
    char *p = ws_main_assembly(), *d = ws_dospath(p);
    WCHAR *w = ws_wide(d);
    DWORD len = ws_wlen(w), c = len < n ? len : n ? n - 1 : 0;
    if (n) { memcpy(buf, w, c * 2); buf[c] = 0; }
    free(p); free(d); free(w);
    return len < n ? OK(len) : FAIL(122, n);
}

DWORD GetTempPathW(DWORD n, WCHAR *buf)
{
    const char *t = getenv("TMPDIR");
    char *d = ws_dospath(t && *t ? t : "/tmp"), *s = malloc(strlen(d) + 2);
    sprintf(s, "%s%s", d, d[strlen(d) - 1] == '\\' ? "" : "\\");
    DWORD r = put_string(s, buf, n);
    free(d); free(s);
    return r;
}

DWORD GetFullPathNameW(const WCHAR *name, DWORD n, WCHAR *buf, WCHAR **filepart)
{
    char *u = ws_utf8(name), *r = malloc(strlen(u) + PATH_MAX + 2), cwd[PATH_MAX];
    int dos = strchr(u, '\\') || (u[0] && u[1] == ':');
    char sep = dos ? '\\' : '/';
    if (u[0] == '/' || u[0] == '\\' || (u[0] && u[1] == ':')) strcpy(r, u);
    else { char *d = getcwd(cwd, sizeof cwd) ? (dos ? ws_dospath(cwd) : strdup(cwd)) : strdup(""); sprintf(r, "%s%c%s", d, sep, u); free(d); }
    /* drop "." and ".." components, keeping the root (and a drive) */
    char *out = malloc(strlen(r) + 1), *o = out, *p = r;
    if (p[0] && p[1] == ':') { *o++ = *p++; *o++ = *p++; }
    char *root = o;
    while (*p) {
        while (*p == '\\' || *p == '/') p++;
        size_t l = strcspn(p, "\\/");
        if (!l) break;
        if (l == 1 && p[0] == '.') ;
        else if (l == 2 && p[0] == '.' && p[1] == '.') { while (o > root && o[-1] != sep) o--; if (o > root) o--; }
        else { *o++ = sep; memcpy(o, p, l); o += l; }
        p += l;
    }
    if (o == root || (p > r && (p[-1] == '\\' || p[-1] == '/'))) *o++ = sep;
    *o = 0;
    DWORD res = put_string(out, buf, n);
    if (!IS_NULLP(filepart) && res < n) {
        WCHAR *s = buf;
        for (WCHAR *q = buf; *q; q++) if (*q == sep) s = q + 1;
        *filepart = *s ? s : NULL;
    }
    free(u); free(r); free(out);
    return res;
}

/* FORMAT_MESSAGE_FROM_SYSTEM: the system's text of the Win32 errors this stand-in reports */
DWORD FormatMessageW(DWORD flags, const void *source, DWORD id, DWORD lang, WCHAR *buf, DWORD n, void *args)
{
    static const struct { DWORD id; const char *text; } msgs[] = {
        { 0, "The operation completed successfully." }, { 1, "Incorrect function." },
        { 2, "The system cannot find the file specified." }, { 3, "The system cannot find the path specified." },
        { 5, "Access is denied." }, { 6, "The handle is invalid." },
        { 8, "Not enough memory resources are available to process this command." },
        { 17, "The system cannot move the file to a different disk drive." },
        { 31, "A device attached to the system is not functioning." },
        { 32, "The process cannot access the file because it is being used by another process." },
        { 80, "The file exists." }, { 87, "The parameter is incorrect." },
        { 112, "There is not enough space on the disk." }, { 122, "The data area passed to a system call is too small." },
        { 131, "An attempt was made to move the file pointer before the beginning of the file." },
        { 145, "The directory is not empty." }, { 183, "Cannot create a file when that file already exists." },
        { 206, "The filename or extension is too long." }, { 487, "Attempt to access invalid address." },
    };
    if (!(flags & 0x1000)) return FAIL(87, 0);            /* FORMAT_MESSAGE_FROM_SYSTEM only */
    for (size_t i = 0; i < sizeof msgs / sizeof *msgs; i++)
        if (msgs[i].id == id) {
            char t[160];
            snprintf(t, sizeof t, "%s\r\n", msgs[i].text);
            DWORD r = ws_wput(buf, n, t);
            return r < n ? OK(r) : FAIL(122, 0);
        }
    return FAIL(317, 0);                                  /* ERROR_MR_MID_NOT_FOUND */
}

DWORD GetLongPathNameW(const WCHAR *s, WCHAR *buf, DWORD n)
{
    char *u = ws_utf8(s);
    DWORD r = put_string(u, buf, n);
    free(u);
    return r;
}

DWORD GetShortPathNameW(const WCHAR *s, WCHAR *buf, DWORD n) { return GetLongPathNameW(s, buf, n); }

/* ---- files ---- */

HANDLE CreateFileW(const WCHAR *name, DWORD access, DWORD share, void *sa, DWORD disp, DWORD flags, void *tmpl)
{
    char *p = ws_path(name);
    int rd = access & (0x80000000 | 0x10000000 | 1), wr = access & (0x40000000 | 0x10000000 | 2 | 4);
    int of = (wr ? (rd ? O_RDWR : O_WRONLY) : O_RDONLY) | O_CLOEXEC;
    struct stat st;
    int exists = stat(p, &st) == 0;
    if (exists && S_ISDIR(st.st_mode)) {
        if (!(flags & 0x02000000)) { free(p); return FAIL(5, INVALID_HANDLE); }   /* FILE_FLAG_BACKUP_SEMANTICS */
        of = O_RDONLY | O_DIRECTORY | O_CLOEXEC;
    } else switch (disp) {
    case 1: of |= O_CREAT | O_EXCL; break;                /* CREATE_NEW */
    case 2: of |= O_CREAT | O_TRUNC; break;               /* CREATE_ALWAYS */
    case 4: of |= O_CREAT; break;                         /* OPEN_ALWAYS */
    case 5: of |= O_TRUNC; break;                         /* TRUNCATE_EXISTING */
    }
    int fd = open(p, of, 0666);
    if (fd < 0) {
        DWORD e = errno == EEXIST ? 80 : missing(p, errno);
        free(p);
        return FAIL(e, INVALID_HANDLE);
    }
    HANDLE h = ws_new_fd(S_ISDIR(st.st_mode) && exists ? WS_DIR : WS_FILE, fd, p);
    ws_obj *o = ws_get(h);
    o->delete_on_close = (flags & 0x04000000) != 0;
    free(p);
    return FAIL(exists && (disp == 2 || disp == 4) ? 183 : 0, h);
}

static ws_obj *file(HANDLE h)
{
    ws_obj *o = ws_get(h);
    if (!o || o->fd < 0 || (o->type != WS_FILE && o->type != WS_DIR)) return NULL;
    return o;
}

BOOL ReadFile(HANDLE h, void *buf, DWORD n, DWORD *done, void *ovl)
{
    ws_obj *o = file(h);
    if (!IS_NULLP(done)) *done = 0;
    if (!o) return FAIL(6, 0);
    size_t got = 0;
    while (got < n) {
        ssize_t r = read(o->fd, (char *)buf + got, n - got);
        if (r < 0 && errno == EINTR) continue;
        if (r < 0) return FAIL_ERRNO(0);
        if (r == 0) break;
        got += r;
    }
    if (!IS_NULLP(done)) *done = got;
    return OK(1);
}

BOOL WriteFile(HANDLE h, const void *buf, DWORD n, DWORD *done, void *ovl)
{
    ws_obj *o = file(h);
    if (!IS_NULLP(done)) *done = 0;
    if (!o) return FAIL(6, 0);
    size_t put = 0;
    while (put < n) {
        ssize_t r = write(o->fd, (const char *)buf + put, n - put);
        if (r < 0 && errno == EINTR) continue;
        if (r < 0) return FAIL_ERRNO(0);
        put += r;
    }
    if (!IS_NULLP(done)) *done = put;
    return OK(1);
}

BOOL SetFilePointerEx(HANDLE h, int64_t dist, int64_t *newpos, DWORD method)
{
    ws_obj *o = file(h);
    if (!o) return FAIL(6, 0);
    if (method > 2) return FAIL(87, 0);
    off_t r = lseek(o->fd, dist, method == 0 ? SEEK_SET : method == 1 ? SEEK_CUR : SEEK_END);
    if (r < 0) return FAIL(errno == EINVAL ? 131 : ws_errno_to_win32(errno), 0);   /* ERROR_NEGATIVE_SEEK */
    if (!IS_NULLP(newpos)) *newpos = r;
    return OK(1);
}

DWORD SetFilePointer(HANDLE h, int32_t dist, int32_t *high, DWORD method)
{
    int64_t d = IS_NULLP(high) ? dist : (int64_t)*high << 32 | (uint32_t)dist, pos;
    if (!SetFilePointerEx(h, d, &pos, method)) return 0xFFFFFFFF;
    if (!IS_NULLP(high)) *high = (int32_t)(pos >> 32);
    return OK((DWORD)pos);
}

BOOL GetFileSizeEx(HANDLE h, int64_t *size)
{
    ws_obj *o = file(h);
    struct stat st;
    if (!o) return FAIL(6, 0);
    if (fstat(o->fd, &st)) return FAIL_ERRNO(0);
    *size = st.st_size;
    return OK(1);
}

BOOL GetFileTime(HANDLE h, int64_t *created, int64_t *accessed, int64_t *written)
{
    ws_obj *o = file(h);
    struct stat st;
    if (!o) return FAIL(6, 0);
    if (fstat(o->fd, &st)) return FAIL_ERRNO(0);
    if (!IS_NULLP(created)) *created = filetime(st.st_mtim);   /* Linux keeps no creation time here */
    if (!IS_NULLP(accessed)) *accessed = filetime(st.st_atim);
    if (!IS_NULLP(written)) *written = filetime(st.st_mtim);
    return OK(1);
}

DWORD GetFileAttributesW(const WCHAR *name)
{
    char *p = ws_path(name);
    struct stat st;
    DWORD r = stat(p, &st) == 0 ? OK(ws_attributes(p, &st)) : FAIL(missing(p, errno), 0xFFFFFFFF);
    int e = errno;
    free(p);
    errno = e;
    return r;
}

BOOL GetFileAttributesExW(const WCHAR *name, int level, void *data)
{
    char *p = ws_path(name);
    struct stat st;
    if (stat(p, &st) != 0) { DWORD e = missing(p, errno); free(p); return FAIL(e, 0); }
    uint8_t *d = data;                                    /* WIN32_FILE_ATTRIBUTE_DATA, 36 bytes */
    DWORD a = ws_attributes(p, &st), hi = (uint64_t)st.st_size >> 32, lo = (DWORD)st.st_size;
    int64_t c = filetime(st.st_mtim), ac = filetime(st.st_atim);
    memcpy(d, &a, 4);
    memcpy(d + 4, &c, 8);
    memcpy(d + 12, &ac, 8);
    memcpy(d + 20, &c, 8);
    memcpy(d + 28, &hi, 4);
    memcpy(d + 32, &lo, 4);
    free(p);
    return OK(1);
}

BOOL DeleteFileW(const WCHAR *name)
{
    char *p = ws_path(name);
    struct stat st;
    int r = lstat(p, &st) == 0 && S_ISDIR(st.st_mode) ? (errno = EISDIR, -1) : unlink(p);
    DWORD e = r ? missing(p, errno) : 0;
    free(p);
    return r ? FAIL(e, 0) : OK(1);
}

BOOL MoveFileW(const WCHAR *from, const WCHAR *to)
{
    char *a = ws_path(from), *b = ws_path(to);
    int r = renameat2(AT_FDCWD, a, AT_FDCWD, b, RENAME_NOREPLACE);
    if (r && errno == EINVAL) {                           /* file system without RENAME_NOREPLACE */
        r = access(b, F_OK) == 0 ? (errno = EEXIST, -1) : rename(a, b);
    }
    DWORD e = r ? (errno == EEXIST ? 183 : missing(a, errno)) : 0;
    free(a); free(b);
    return r ? FAIL(e, 0) : OK(1);
}

/* ---- memory ---- */

void *VirtualAlloc(void *addr, size_t n, DWORD type, DWORD protect)
{
    if (!IS_NULLP(addr) && !(type & 0x2000)) return OK(addr);   /* committing reserved pages */
    void *p = mmap(NULL, n, PROT_READ | PROT_WRITE, MAP_PRIVATE | MAP_ANONYMOUS, -1, 0);
    if (p == MAP_FAILED) return FAIL(8, NULL);
    return keep_range(&regions, p, n);
}

BOOL VirtualFree(void *p, size_t n, DWORD type)
{
    if (!(type & 0x8000)) return OK(1);                   /* decommit: the pages stay */
    return drop_range(&regions, p);
}

void RtlZeroMemory(void *p, size_t n) { memset(p, 0, (uint32_t)n); }
void RtlMoveMemory(void *d, const void *s, size_t n) { memmove(d, s, (uint32_t)n); }

/* ---- time ---- */

static uint64_t now_ms(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return (uint64_t)t.tv_sec * 1000 + t.tv_nsec / 1000000;
}

DWORD GetTickCount(void) { return (DWORD)now_ms(); }
uint64_t GetTickCount64(void) { return now_ms(); }

DWORD SleepEx(DWORD ms, BOOL alertable)
{
    if (ms == 0xFFFFFFFF) for (;;) pause();
    struct timespec t = { ms / 1000, (long)(ms % 1000) * 1000000 };
    while (nanosleep(&t, &t) && errno == EINTR) ;
    return 0;
}

DWORD SetThreadExecutionState(DWORD flags)
{
    static DWORD state = 0x80000000;                      /* ES_CONTINUOUS */
    DWORD old = state;
    if (flags & 0x80000000) state = flags;
    return old;
}

/* ---- events and mutexes ---- */

HANDLE CreateEventW(void *sa, BOOL manual, BOOL initial, const WCHAR *name)
{
    ws_obj *o;
    HANDLE h = ws_new(WS_EVENT, &o);
    o->manual_reset = manual;
    o->signaled = initial;
    return OK(h);
}


/* Named mutexes are two lock files: every handle holds a shared lock on "<name>.obj" (so the name exists
 * while any process holds it), and the owner an exclusive lock on "<name>.own". */
static void mutex_close(ws_obj *o) { if (o->extra) close((int)(intptr_t)o->extra - 1); }

static HANDLE mutex_open(const WCHAR *name, int create, int own)
{
    char *u = ws_utf8(name), *p = malloc(strlen(u) + 64);
    for (char *q = u; *q; q++) if (*q == '/' || *q == '\\') *q = '_';
    sprintf(p, "/dev/shm/winstub-%u-mutex-%s.obj", (unsigned)getuid(), u);
    int fo = open(p, O_RDWR | O_CLOEXEC | (create ? O_CREAT : 0), 0600);
    int existed = fo >= 0 && flock(fo, LOCK_EX | LOCK_NB) != 0;
    if (fo < 0 || (!create && !existed)) {
        if (fo >= 0) close(fo);
        free(u); free(p);
        return FAIL(2, NULL);
    }
    flock(fo, LOCK_SH);
    strcpy(p + strlen(p) - 3, "own");
    ws_obj *o;
    HANDLE h = ws_new(WS_MUTEX, &o);
    o->fd = open(p, O_RDWR | O_CREAT | O_CLOEXEC, 0600);
    o->extra = (void *)(intptr_t)(fo + 1);
    o->on_close = mutex_close;
    if (own) o->signaled = flock(o->fd, LOCK_EX | LOCK_NB) == 0;
    free(u); free(p);
    return FAIL(existed ? 183 : 0, h);
}

HANDLE CreateMutexW(void *sa, BOOL own, const WCHAR *name)
{
    if (!IS_NULLP(name)) return mutex_open(name, 1, own);
    ws_obj *o;
    HANDLE h = ws_new(WS_MUTEX, &o);
    o->signaled = !own;                                   /* unnamed: signaled = free */
    return OK(h);
}

HANDLE OpenMutexW(DWORD access, BOOL inherit, const WCHAR *name) { return mutex_open(name, 0, 0); }
