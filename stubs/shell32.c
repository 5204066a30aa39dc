/* Stand-in for the Windows DLL shell32 on Linux: ShellExecuteExW starts a program the way CreateProcessW
 * does (a .NET assembly under mono) and hands folders, documents and URLs to xdg-open; each request is
 * logged to $WINSTUB_LOG when set. */
#define _GNU_SOURCE
#include "winstub.h"
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

typedef struct {
    DWORD cbSize, fMask;
    void *hwnd;
    const WCHAR *lpVerb, *lpFile, *lpParameters, *lpDirectory;
    int nShow;
    void *hInstApp, *lpIDList;
    const WCHAR *lpClass;
    void *hkeyClass;
    DWORD dwHotKey;
    void *hMonitor;
    HANDLE hProcess;
} SHELLEXECUTEINFOW;

static char *text(const WCHAR *w) { return IS_NULLP(w) ? strdup("") : ws_utf8(w); }

BOOL ShellExecuteExW(SHELLEXECUTEINFOW *i)
{
    char *verb = text(i->lpVerb), *file = text(i->lpFile), *params = text(i->lpParameters);
    char *dir = IS_NULLP(i->lpDirectory) ? NULL : ws_utf8(i->lpDirectory), *f = file;
    size_t l = strlen(f);
    if (l >= 2 && f[0] == '"' && f[l - 1] == '"') { f[l - 1] = 0; f++; }
    const char *log = getenv("WINSTUB_LOG");
    FILE *lf = log && *log ? fopen(log, "a") : NULL;
    if (lf) { fprintf(lf, "ShellExecuteEx %s \"%s\" %s\n", *verb ? verb : "(default)", f, params); fclose(lf); }
    char *p = ws_path8(f), *cmd = malloc(strlen(f) + strlen(p) + strlen(params) + 32);
    struct stat st;
    int url = strstr(f, "://") != NULL, r;
    HANDLE hp = NULL;
    if (!url && stat(p, &st) != 0) {
        r = 0;
        ws_set_error(2);
    } else if (!url && S_ISREG(st.st_mode) && (access(p, X_OK) == 0 || strcasestr(p, ".exe"))) {
        sprintf(cmd, "\"%s\"%s%s", f, *params ? " " : "", params);   /* a program: run it */
        r = ws_spawn(f, cmd, NULL, 0, dir, &hp, NULL, NULL);
    } else {
        sprintf(cmd, "xdg-open \"%s\"", url ? f : p);                 /* a folder, document or URL */
        r = ws_spawn(NULL, cmd, NULL, 0, dir, &hp, NULL, NULL);
        if (!r) ws_set_error(1155);                                    /* ERROR_NO_ASSOCIATION */
    }
    DWORD e = ws_get_error();
    i->hInstApp = (void *)(intptr_t)(r ? 42 : 2);
    if (r && (i->fMask & 0x40)) i->hProcess = hp;                      /* SEE_MASK_NOCLOSEPROCESS */
    else if (r) ws_close(hp);
    free(verb); free(file); free(params); free(dir); free(p); free(cmd);
    ws_set_error(r ? 0 : e);
    return r;
}
