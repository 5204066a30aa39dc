/* Stand-in for the Windows DLL ole32 on Linux: CoCreateInstance hands out the stand-in COM objects
 * (DirectSound in dsound.c, the WASAPI device enumerator in mmdevice.c). */
#include "winstub.h"

#define REGDB_E_CLASSNOTREG ((int32_t)0x80040154)
#define CLASS_E_CLASSNOTAVAILABLE ((int32_t)0x80040111)

int32_t CoCreateInstance(const uint8_t *clsid, void *outer, DWORD context, const uint8_t *iid, void **out)
{
    int32_t hr = REGDB_E_CLASSNOTREG;
    *out = NULL;
    if (ws_dsound_create) hr = ws_dsound_create(clsid, iid, out);
    if ((hr == REGDB_E_CLASSNOTREG || hr == CLASS_E_CLASSNOTAVAILABLE) && ws_mmdevice_create)
        hr = ws_mmdevice_create(clsid, iid, out);
    return hr == CLASS_E_CLASSNOTAVAILABLE ? REGDB_E_CLASSNOTREG : hr;
}
