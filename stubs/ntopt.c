/* Stand-in for ntdll.dll on Linux: what only the optimizer (optimize.exe) calls beyond ntdll.c. */
#include "winstub.h"

/* The Win32 error an NTSTATUS stands for: in this stand-in both come from the same errno. */
DWORD RtlNtStatusToDosError(NTSTATUS Status)
{
    if (Status == 0)
        return 0;
    for (int e = 1; e < 256; e++)
        if (ws_errno_to_status(e) == Status)
            return ws_errno_to_win32(e);
    return 317;                                   /* ERROR_MR_MID_NOT_FOUND */
}
