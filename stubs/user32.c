/* Stand-in for the Windows DLL user32 on Linux: window messages go into Mono's Windows Forms queue
 * (XplatUI) through the Mono embedding API; the desktop window is a fixed pseudo handle. */
#include "winstub.h"

BOOL PostMessage(void *hwnd, uint32_t msg, int32_t wparam, int32_t lparam)
{
    if (ws_mono_post_message(hwnd, msg, wparam, lparam)) { ws_set_error(0); return 1; }
    ws_set_error(1400);                                   /* ERROR_INVALID_WINDOW_HANDLE */
    return 0;
}

intptr_t SendMessageW(void *hwnd, int32_t msg, int32_t wparam, int32_t lparam)
{
    return ws_mono_send_message(hwnd, (uint32_t)msg, wparam, lparam);
}

void *GetDesktopWindow(void) { return (void *)(intptr_t)0x10010; }
