/* Stand-in for the Windows DLL ntdll on Linux: NT file calls (open, create, read, write, query and set
 * information, directory listing), waits, delays, time, heap and UNICODE_STRING, done with POSIX calls on
 * the one handle table of handles.c. */
#define _GNU_SOURCE
#include "winstub.h"
#include <dirent.h>
#include <errno.h>
#include <fcntl.h>
#include <limits.h>
#include <stdio.h>
#include <stdlib.h>
#include <strings.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/xattr.h>
#include <time.h>
#include <unistd.h>

typedef struct { uint16_t Length, MaximumLength; WCHAR *Buffer; } UNICODE_STRING;
typedef struct { uint32_t Length; HANDLE RootDirectory; UNICODE_STRING *ObjectName; uint32_t Attributes; void *sd, *qos; } OBJECT_ATTRIBUTES;
typedef struct { NTSTATUS Status; uintptr_t Information; } IO_STATUS_BLOCK;

#define STATUS_SUCCESS 0
#define STATUS_NO_MORE_FILES ((NTSTATUS)0x80000006)
#define STATUS_INVALID_HANDLE ((NTSTATUS)0xC0000008)
#define STATUS_INFO_LENGTH_MISMATCH ((NTSTATUS)0xC0000004)
#define STATUS_INVALID_INFO_CLASS ((NTSTATUS)0xC0000003)
#define STATUS_END_OF_FILE ((NTSTATUS)0xC0000011)
#define STATUS_BUFFER_TOO_SMALL ((NTSTATUS)0xC0000023)
#define STATUS_OBJECT_NAME_COLLISION ((NTSTATUS)0xC0000035)
#define STATUS_FILE_IS_A_DIRECTORY ((NTSTATUS)0xC00000BA)
#define STATUS_NOT_A_DIRECTORY ((NTSTATUS)0xC0000103)
#define STATUS_TIMEOUT ((NTSTATUS)0x102)

static NTSTATUS done(IO_STATUS_BLOCK *io, NTSTATUS s, uintptr_t info)
{
    if (!IS_NULLP(io)) { io->Status = s; io->Information = info; }
    return s;
}

static int64_t filetime(struct timespec t) { return (int64_t)t.tv_sec * 10000000 + t.tv_nsec / 100 + 116444736000000000LL; }

/* the NT status of a path that cannot be found: name not found when its folder exists, else path not found */
static NTSTATUS missing(const char *p, int e)
{
    if (e != ENOENT) return ws_errno_to_status(e);
    char *d = strdup(p), *s = strrchr(d, '/');
    if (s) *s = 0;
    int parent = !s || !*d || access(d, F_OK) == 0;
    free(d);
    return parent ? (NTSTATUS)0xC0000034 : (NTSTATUS)0xC000003A;
}

void RtlInitUnicodeString(UNICODE_STRING *u, const WCHAR *s)
{
    /* a copy that is never freed: callers keep using Buffer after the managed string may have moved */
    size_t n = IS_NULLP(s) ? 0 : ws_wlen(s);
    u->Buffer = IS_NULLP(s) ? NULL : ws_wdup(s);
    u->Length = n * 2;
    u->MaximumLength = IS_NULLP(s) ? 0 : n * 2 + 2;
}

static char *oa_path(OBJECT_ATTRIBUTES *oa)
{
    UNICODE_STRING *u = oa->ObjectName;
    char *name = ws_utf8n(u->Buffer, u->Length / 2);
    ws_obj *root = IS_NULLP(oa->RootDirectory) ? NULL : ws_get(oa->RootDirectory);
    if (root && root->path) {
        char *j = malloc(strlen(root->path) + strlen(name) + 2);
        sprintf(j, "%s/%s", root->path, name);
        free(name);
        name = j;
    }
    char *p = ws_path8(name);
    free(name);
    return p;
}

static void dir_close(ws_obj *o) { if (o->extra) closedir(o->extra); o->extra = NULL; }

static NTSTATUS nt_create(HANDLE *out, uint32_t access, OBJECT_ATTRIBUTES *oa, IO_STATUS_BLOCK *io,
                          uint32_t disp, uint32_t options, int from_open)
{
    char *p = oa_path(oa);
    struct stat st;
    int exists = stat(p, &st) == 0, fd = -1, type = WS_FILE;
    NTSTATUS s = 0;
    uintptr_t info = 1;                                   /* FILE_OPENED */
    int rd = access & (0x80000000 | 0x10000000 | 0x02000000 | 1), wr = access & (0x40000000 | 0x10000000 | 2 | 4);
    if (exists && S_ISDIR(st.st_mode)) {
        if (options & 0x40) s = STATUS_FILE_IS_A_DIRECTORY;              /* FILE_NON_DIRECTORY_FILE */
        else if (disp == 2) s = STATUS_OBJECT_NAME_COLLISION;            /* FILE_CREATE */
        fd = s ? -1 : open(p, O_RDONLY | O_DIRECTORY | O_CLOEXEC);
        type = WS_DIR;
    } else if (!exists) {
        if (errno != ENOENT || disp == 1 || disp == 4) s = missing(p, errno);   /* FILE_OPEN, FILE_OVERWRITE */
        else if (options & 1) {                                          /* FILE_DIRECTORY_FILE */
            fd = mkdir(p, 0777) ? -1 : open(p, O_RDONLY | O_DIRECTORY | O_CLOEXEC);
            type = WS_DIR;
        } else
            fd = open(p, (rd ? O_RDWR : O_WRONLY) | O_CREAT | O_EXCL | O_CLOEXEC, 0666);
        info = 2;                                                        /* FILE_CREATED */
    } else {
        if (options & 1) s = STATUS_NOT_A_DIRECTORY;
        else if (disp == 2) s = STATUS_OBJECT_NAME_COLLISION;
        int tr = disp == 0 || disp == 4 || disp == 5;                    /* SUPERSEDE, OVERWRITE(_IF) */
        info = disp == 0 ? 0 : tr ? 3 : 1;
        int mode = wr || tr ? (rd ? O_RDWR : O_WRONLY) : O_RDONLY;
        fd = s ? -1 : open(p, mode | (tr ? O_TRUNC : 0) | O_CLOEXEC);
        if (fd < 0 && !s && !rd && !wr && !tr && errno == EACCES) fd = open(p, O_PATH | O_CLOEXEC);   /* attributes only */
    }
    if (!s && fd < 0) s = missing(p, errno);
    if (s) { free(p); *out = NULL; return done(io, s, 0); }
    HANDLE h = ws_new_fd(type, fd, p);
    ws_obj *o = ws_get(h);
    o->delete_on_close = (options & 0x1000) != 0;                        /* FILE_DELETE_ON_CLOSE */
    if (type == WS_DIR) o->on_close = dir_close;
    if (from_open && type == WS_FILE && rd && !wr) {
        /* Mono's FileStream takes only handles Mono opened: open the file through Mono too and hand
         * out that handle, sharing its descriptor (and so the file position) */
        intptr_t mh = ws_mono_open(p, 0);
        struct stat a, b;
        if (mh >= 0 && fstat((int)mh, &a) == 0 && fstat(fd, &b) == 0 && a.st_ino == b.st_ino && a.st_dev == b.st_dev) {
            int d = dup((int)mh);
            if (d >= 0) { close(o->fd); o->fd = d; }
            o->mono_handle = mh;
            h = ws_rekey(h, (HANDLE)mh);
        } else if (mh >= 0)
            ws_mono_close(mh);
    }
    free(p);
    *out = h;
    return done(io, 0, info);
}

NTSTATUS NtOpenFile(HANDLE *out, uint32_t access, OBJECT_ATTRIBUTES *oa, IO_STATUS_BLOCK *io, uint32_t share, uint32_t options)
{
    return nt_create(out, access, oa, io, 1, options, 1);
}

NTSTATUS NtCreateFile(HANDLE *out, uint32_t access, OBJECT_ATTRIBUTES *oa, IO_STATUS_BLOCK *io, int64_t *alloc,
                      uint32_t attrs, uint32_t share, uint32_t disp, uint32_t options, void *ea, uint32_t ealen)
{
    NTSTATUS s = nt_create(out, access, oa, io, disp, options, 0);
    ws_obj *o = s ? NULL : ws_get(*out);
    if (o && !IS_NULLP(alloc) && *alloc > 0 && o->type == WS_FILE) posix_fallocate(o->fd, 0, *alloc);
    return s;
}

static ws_obj *file(HANDLE h)
{
    ws_obj *o = ws_get(h);
    return o && o->fd >= 0 && (o->type == WS_FILE || o->type == WS_DIR) ? o : NULL;
}

NTSTATUS NtReadFile(HANDLE h, HANDLE ev, void *apc, void *ctx, IO_STATUS_BLOCK *io, void *buf, uint32_t n,
                    int64_t *offset, uint32_t *key)
{
    ws_obj *o = file(h);
    if (!o) return done(io, STATUS_INVALID_HANDLE, 0);
    int64_t off = IS_NULLP(offset) ? -2 : *offset;        /* -2: FILE_USE_FILE_POINTER_POSITION */
    size_t got = 0;
    while (got < n) {
        ssize_t r = off >= 0 ? pread(o->fd, (char *)buf + got, n - got, off + got) : read(o->fd, (char *)buf + got, n - got);
        if (r < 0 && errno == EINTR) continue;
        if (r < 0) return done(io, ws_errno_to_status(errno), got);
        if (r == 0) break;
        got += r;
    }
    if (off >= 0) lseek(o->fd, off + got, SEEK_SET);
    return done(io, n && !got ? STATUS_END_OF_FILE : STATUS_SUCCESS, got);
}

NTSTATUS NtWriteFile(HANDLE h, HANDLE ev, void *apc, void *ctx, IO_STATUS_BLOCK *io, const void *buf, uint32_t n,
                     int64_t *offset, uint32_t *key)
{
    ws_obj *o = file(h);
    if (!o) return done(io, STATUS_INVALID_HANDLE, 0);
    int64_t off = IS_NULLP(offset) ? -2 : *offset;
    if (off == -1) off = lseek(o->fd, 0, SEEK_END);       /* FILE_WRITE_TO_END_OF_FILE */
    size_t put = 0;
    while (put < n) {
        ssize_t r = off >= 0 ? pwrite(o->fd, (const char *)buf + put, n - put, off + put) : write(o->fd, (const char *)buf + put, n - put);
        if (r < 0 && errno == EINTR) continue;
        if (r < 0) return done(io, ws_errno_to_status(errno), put);
        put += r;
    }
    if (off >= 0) lseek(o->fd, off + put, SEEK_SET);
    return done(io, STATUS_SUCCESS, put);
}

NTSTATUS NtQueryInformationFile(HANDLE h, IO_STATUS_BLOCK *io, void *info, uint32_t n, int cls)
{
    ws_obj *o = file(h);
    struct stat st;
    if (!o) return done(io, STATUS_INVALID_HANDLE, 0);
    if (fstat(o->fd, &st)) return done(io, ws_errno_to_status(errno), 0);
    uint8_t *b = info;
    switch (cls) {
    case 14: {                                            /* FilePositionInformation */
        if (n < 8) return done(io, STATUS_INFO_LENGTH_MISMATCH, 0);
        int64_t pos = lseek(o->fd, 0, SEEK_CUR);
        memcpy(b, &pos, 8);
        return done(io, 0, 8);
    }
    case 5: {                                             /* FileStandardInformation */
        if (n < 24) return done(io, STATUS_INFO_LENGTH_MISMATCH, 0);
        int64_t alloc = (int64_t)st.st_blocks * 512, eof = S_ISDIR(st.st_mode) ? 0 : st.st_size;
        uint32_t links = st.st_nlink;
        memset(b, 0, 24);
        memcpy(b, &alloc, 8);
        memcpy(b + 8, &eof, 8);
        memcpy(b + 16, &links, 4);
        b[20] = o->delete_on_close;
        b[21] = S_ISDIR(st.st_mode);
        return done(io, 0, 24);
    }
    case 4: {                                             /* FileBasicInformation */
        if (n < 40) return done(io, STATUS_INFO_LENGTH_MISMATCH, 0);
        int64_t t[4] = { filetime(st.st_mtim), filetime(st.st_atim), filetime(st.st_mtim), filetime(st.st_ctim) };
        uint32_t a = ws_attributes(o->path ? o->path : "", &st), pad = 0;
        memcpy(b, t, 32);
        memcpy(b + 32, &a, 4);
        memcpy(b + 36, &pad, 4);
        return done(io, 0, 40);
    }
    }
    return done(io, STATUS_INVALID_INFO_CLASS, 0);
}

NTSTATUS NtSetInformationFile(HANDLE h, IO_STATUS_BLOCK *io, void *info, uint32_t n, int cls)
{
    ws_obj *o = file(h);
    if (!o) return done(io, STATUS_INVALID_HANDLE, 0);
    uint8_t *b = info;
    switch (cls) {
    case 14: {                                            /* FilePositionInformation */
        int64_t pos;
        if (n < 8) return done(io, STATUS_INFO_LENGTH_MISMATCH, 0);
        memcpy(&pos, b, 8);
        if (lseek(o->fd, pos, SEEK_SET) < 0) return done(io, ws_errno_to_status(errno), 0);
        return done(io, 0, 0);
    }
    case 4: {                                             /* FileBasicInformation: zero fields stay as they are */
        int64_t t[4];
        uint32_t attrs;
        if (n < 36) return done(io, STATUS_INFO_LENGTH_MISMATCH, 0);
        memcpy(t, b, 32);
        memcpy(&attrs, b + 32, 4);
        struct timespec ts[2] = { { 0, UTIME_OMIT }, { 0, UTIME_OMIT } };
        for (int i = 0; i < 2; i++)                       /* LastAccessTime, LastWriteTime (no creation time here) */
            if (t[i + 1] > 0) {
                int64_t u = t[i + 1] - 116444736000000000LL;
                ts[i].tv_sec = u / 10000000;
                ts[i].tv_nsec = u % 10000000 * 100;
            }
        if ((ts[0].tv_nsec != UTIME_OMIT || ts[1].tv_nsec != UTIME_OMIT) && o->path && utimensat(AT_FDCWD, o->path, ts, 0))
            return done(io, ws_errno_to_status(errno), 0);
        if (attrs && o->path) {                           /* kept as the xattr user.DOSATTRIB */
            char v[16];
            snprintf(v, sizeof v, "0x%x", attrs & 0x1A7);
            setxattr(o->path, "user.DOSATTRIB", v, strlen(v), 0);
        }
        return done(io, 0, 0);
    }
    case 10: {                                            /* FileRenameInformation (x64 layout) */
        uint32_t len;
        HANDLE root;
        if (n < 20) return done(io, STATUS_INFO_LENGTH_MISMATCH, 0);
        memcpy(&root, b + 8, 8);
        memcpy(&len, b + 16, 4);
        char *name = ws_utf8n((const WCHAR *)(b + 20), len / 2), *to;
        ws_obj *r = IS_NULLP(root) ? NULL : ws_get(root);
        if (r && r->path) {
            to = malloc(strlen(r->path) + strlen(name) + 2);
            sprintf(to, "%s/%s", r->path, name);
        } else if (!strpbrk(name, "\\/") && o->path) {   /* a bare name: the same folder */
            const char *s = strrchr(o->path, '/');
            int d = s ? (int)(s - o->path) : 0;
            to = malloc(d + strlen(name) + 2);
            sprintf(to, "%.*s%s%s", d, o->path, s ? "/" : "", name);
        } else
            to = ws_path8(name);
        free(name);
        int rc = o->path ? renameat2(AT_FDCWD, o->path, AT_FDCWD, to, b[0] ? 0 : RENAME_NOREPLACE) : -1;
        if (rc && errno == EINVAL && o->path)             /* file system without RENAME_NOREPLACE */
            rc = !b[0] && access(to, F_OK) == 0 ? (errno = EEXIST, -1) : rename(o->path, to);
        NTSTATUS st = rc ? ws_errno_to_status(o->path ? errno : EINVAL) : 0;
        if (!rc) { free(o->path); o->path = to; } else free(to);
        return done(io, st, 0);
    }
    }
    return done(io, STATUS_INVALID_INFO_CLASS, 0);
}

NTSTATUS NtDeleteFile(OBJECT_ATTRIBUTES *oa)
{
    char *p = oa_path(oa);
    struct stat st;
    int r = lstat(p, &st) == 0 && S_ISDIR(st.st_mode) ? rmdir(p) : unlink(p);
    NTSTATUS s = r ? missing(p, errno) : 0;
    free(p);
    return s;
}

NTSTATUS NtQueryAttributesFile(OBJECT_ATTRIBUTES *oa, void *info)
{
    char *p = oa_path(oa);
    struct stat st;
    if (stat(p, &st)) { NTSTATUS s = missing(p, errno); free(p); return s; }
    int64_t t[4] = { filetime(st.st_mtim), filetime(st.st_atim), filetime(st.st_mtim), filetime(st.st_ctim) };
    uint32_t a = ws_attributes(p, &st), pad = 0;
    memcpy(info, t, 32);
    memcpy((uint8_t *)info + 32, &a, 4);
    memcpy((uint8_t *)info + 36, &pad, 4);
    free(p);
    return STATUS_SUCCESS;
}

NTSTATUS NtQueryDirectoryFile(HANDLE h, HANDLE ev, void *apc, void *ctx, IO_STATUS_BLOCK *io, void *buf, uint32_t n,
                              int cls, BOOL single, UNICODE_STRING *mask, BOOL restart)
{
    ws_obj *o = ws_get(h);
    if (!o || o->type != WS_DIR) return done(io, STATUS_INVALID_HANDLE, 0);
    if (cls != 1) return done(io, STATUS_INVALID_INFO_CLASS, 0);    /* FileDirectoryInformation only */
    DIR *d = o->extra;
    if (!d) o->extra = d = fdopendir(dup(o->fd));
    else if (restart) rewinddir(d);
    if (!d) return done(io, ws_errno_to_status(errno), 0);
    uint8_t *b = buf;
    size_t off = 0, last = (size_t)-1;
    struct dirent *e;
    for (long pos = telldir(d); (e = readdir(d)); pos = telldir(d)) {
        struct stat st;
        if (fstatat(dirfd(d), e->d_name, &st, 0) && fstatat(dirfd(d), e->d_name, &st, AT_SYMLINK_NOFOLLOW)) continue;
        WCHAR *w = ws_wide(e->d_name);
        uint32_t wl = ws_wlen(w) * 2;
        if (off + 64 + wl > n) {                          /* no room: this entry comes next time */
            free(w);
            seekdir(d, pos);
            if (last == (size_t)-1) return done(io, (NTSTATUS)0x80000005, 0);   /* STATUS_BUFFER_OVERFLOW */
            break;
        }
        char *full = malloc(strlen(o->path ? o->path : ".") + strlen(e->d_name) + 2);
        sprintf(full, "%s/%s", o->path ? o->path : ".", e->d_name);
        uint8_t *r = b + off;
        int64_t t[4] = { filetime(st.st_mtim), filetime(st.st_atim), filetime(st.st_mtim), filetime(st.st_ctim) };
        int64_t eof = S_ISDIR(st.st_mode) ? 0 : st.st_size, alloc = (int64_t)st.st_blocks * 512;
        uint32_t zero = 0, a = ws_attributes(full, &st);
        memcpy(r, &zero, 4);
        memcpy(r + 4, &zero, 4);
        memcpy(r + 8, t, 32);
        memcpy(r + 40, &eof, 8);
        memcpy(r + 48, &alloc, 8);
        memcpy(r + 56, &a, 4);
        memcpy(r + 60, &wl, 4);
        memcpy(r + 64, w, wl);
        free(w);
        free(full);
        if (last != (size_t)-1) { uint32_t next = off - last; memcpy(b + last, &next, 4); }
        last = off;
        off = (off + 64 + wl + 7) & ~(size_t)7;
        if (single) break;
    }
    if (last == (size_t)-1) return done(io, STATUS_NO_MORE_FILES, 0);
    return done(io, 0, off);
}

/* Drive letters are symbolic links to the one volume: the root file system */
#define VOLUME "\\Device\\HarddiskVolume1"

NTSTATUS NtOpenSymbolicLinkObject(HANDLE *out, uint32_t access, OBJECT_ATTRIBUTES *oa)
{
    UNICODE_STRING *u = oa->ObjectName;
    char *name = ws_utf8n(u->Buffer, u->Length / 2), *q = name;
    if (!strncasecmp(q, "\\?" "?\\", 4)) q += 4;
    else if (!strncasecmp(q, "\\DosDevices\\", 12)) q += 12;
    else if (!strncasecmp(q, "\\GLOBAL?" "?\\", 10)) q += 10;
    int drive = ((q[0] | 32) >= 'a' && (q[0] | 32) <= 'z') && q[1] == ':' && !q[2];
    free(name);
    if (!drive) { *out = NULL; return (NTSTATUS)0xC0000034; }
    ws_obj *o;
    *out = ws_new(WS_OTHER, &o);
    o->path = strdup(VOLUME);
    return STATUS_SUCCESS;
}

NTSTATUS NtQuerySymbolicLinkObject(HANDLE h, UNICODE_STRING *target, uint32_t *retlen)
{
    ws_obj *o = ws_get(h);
    if (!o || o->type != WS_OTHER || !o->path) return STATUS_INVALID_HANDLE;
    WCHAR *w = ws_wide(o->path);
    uint32_t n = ws_wlen(w) * 2;
    if (!IS_NULLP(retlen)) *retlen = n + 2;
    if (n > target->MaximumLength || IS_NULLP(target->Buffer)) { free(w); return STATUS_BUFFER_TOO_SMALL; }
    memcpy(target->Buffer, w, n);
    if (n + 2 <= target->MaximumLength) target->Buffer[n / 2] = 0;
    target->Length = n;
    free(w);
    return STATUS_SUCCESS;
}

/* ProcessImageFileName (27): the main assembly as a device path, in a UNICODE_STRING followed by its text */
NTSTATUS NtQueryInformationProcess(HANDLE process, uint32_t cls, void *info, uint32_t n, uint32_t *retlen)
{
    if (cls != 27) return STATUS_INVALID_INFO_CLASS;
    char *exe = ws_main_assembly(), *dos = ws_dospath(exe), *dev = malloc(strlen(dos) + 32);
    sprintf(dev, "%s%s", VOLUME, dos);
    WCHAR *w = ws_wide(dev);
    uint32_t len = ws_wlen(w) * 2, need = sizeof(UNICODE_STRING) + len + 2;
    free(exe); free(dos); free(dev);
    if (!IS_NULLP(retlen)) *retlen = need;
    if (n < need || IS_NULLP(info)) { free(w); return STATUS_INFO_LENGTH_MISMATCH; }
    UNICODE_STRING *u = info;
    u->Length = len;
    u->MaximumLength = len + 2;
    u->Buffer = (WCHAR *)(u + 1);
    memcpy(u->Buffer, w, len + 2);
    free(w);
    return STATUS_SUCCESS;
}

/* Extended attributes are the file's "user." xattrs, in FILE_FULL_EA_INFORMATION records */
NTSTATUS NtQueryEaFile(HANDLE h, IO_STATUS_BLOCK *io, void *buf, uint32_t n, BOOL single, void *list, uint32_t listlen,
                       uint32_t *index, BOOL restart)
{
    ws_obj *o = file(h);
    if (!o) return done(io, STATUS_INVALID_HANDLE, 0);
    char names[4096], value[65536];
    ssize_t ln = flistxattr(o->fd, names, sizeof names);
    if (ln < 0 && o->path) ln = listxattr(o->path, names, sizeof names);
    if (ln < 0) return done(io, errno == ENOTSUP ? (NTSTATUS)0xC0000010 : ws_errno_to_status(errno), 0);
    uint8_t *b = buf;
    size_t off = 0, last = (size_t)-1;
    for (char *nm = names; nm < names + ln; nm += strlen(nm) + 1) {
        if (strncmp(nm, "user.", 5) || !strcmp(nm, "user.DOSATTRIB")) continue;
        ssize_t vl = fgetxattr(o->fd, nm, value, sizeof value);
        if (vl < 0 && o->path) vl = getxattr(o->path, nm, value, sizeof value);
        size_t nl = strlen(nm + 5);
        if (vl < 0 || nl > 255 || vl > 65535) continue;
        if (off + 8 + nl + 1 + vl > n) {
            if (last == (size_t)-1) return done(io, STATUS_BUFFER_TOO_SMALL, 0);
            break;
        }
        uint8_t *r = b + off;
        uint32_t zero = 0;
        uint16_t v16 = vl;
        memcpy(r, &zero, 4);
        r[4] = 0;
        r[5] = nl;
        memcpy(r + 6, &v16, 2);
        memcpy(r + 8, nm + 5, nl + 1);
        memcpy(r + 9 + nl, value, vl);
        if (last != (size_t)-1) { uint32_t next = off - last; memcpy(b + last, &next, 4); }
        last = off;
        off = (off + 9 + nl + vl + 3) & ~(size_t)3;
        if (single) break;
    }
    if (last == (size_t)-1) return done(io, (NTSTATUS)0xC0000052, 0);   /* STATUS_NO_EAS_ON_FILE */
    return done(io, 0, off);
}

NTSTATUS NtSetEaFile(HANDLE h, IO_STATUS_BLOCK *io, void *buf, uint32_t n)
{
    ws_obj *o = file(h);
    if (!o) return done(io, STATUS_INVALID_HANDLE, 0);
    uint8_t *r = buf;
    for (;;) {
        uint32_t next;
        uint16_t vl;
        memcpy(&next, r, 4);
        memcpy(&vl, r + 6, 2);
        char nm[300];
        snprintf(nm, sizeof nm, "user.%.*s", r[5], (const char *)r + 8);
        const void *v = r + 9 + r[5];
        int rc = vl ? fsetxattr(o->fd, nm, v, vl, 0) : fremovexattr(o->fd, nm);
        if (rc && (errno == EBADF || errno == EPERM) && o->path)
            rc = vl ? setxattr(o->path, nm, v, vl, 0) : removexattr(o->path, nm);
        if (rc && !(vl == 0 && errno == ENODATA))
            return done(io, errno == ENOTSUP ? (NTSTATUS)0xC0000010 : ws_errno_to_status(errno), 0);
        if (!next) break;
        r += next;
    }
    return done(io, 0, 0);
}

NTSTATUS RtlGetVersion(uint8_t *v)
{
    /* the Windows release this stand-in imitates: 10.0 build 19045, workstation */
    uint32_t size, major = 10, minor = 0, build = 19045, platform = 2;
    memcpy(&size, v, 4);
    memcpy(v + 4, &major, 4);
    memcpy(v + 8, &minor, 4);
    memcpy(v + 12, &build, 4);
    memcpy(v + 16, &platform, 4);
    memset(v + 20, 0, 256);
    if (size >= 284) { memset(v + 276, 0, 8); v[282] = 1; }   /* OSVERSIONINFOEXW: VER_NT_WORKSTATION */
    return STATUS_SUCCESS;
}

NTSTATUS NtClose(HANDLE h) { return ws_close(h) ? STATUS_SUCCESS : STATUS_INVALID_HANDLE; }

uint32_t NtGetTickCount(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return (uint32_t)((uint64_t)t.tv_sec * 1000 + t.tv_nsec / 1000000);
}

NTSTATUS NtDelayExecution(BOOL alertable, int64_t *interval)
{
    int64_t t = *interval;                                /* 100 ns units; negative: relative */
    if (t >= 0) {
        struct timespec now;
        clock_gettime(CLOCK_REALTIME, &now);
        t = filetime(now) - t;
        if (t > 0) t = 0;
    }
    t = -t;
    struct timespec d = { t / 10000000, (long)(t % 10000000) * 100 };
    while (nanosleep(&d, &d) && errno == EINTR) ;
    return STATUS_SUCCESS;
}
