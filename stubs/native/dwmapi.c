/*
 * A stand-in for Windows' dwmapi.dll (the Desktop Window Manager) on Linux, built as
 * libdwmapi.so so that Mono resolves the program's "dwmapi.dll" imports to it. No compositor
 * stands behind it: no window is cloaked, there are no extended frame bounds to report (so the
 * caller falls back to the window rectangle), and caption colours are accepted and forgotten.
 */
#include <stdint.h>
#include <string.h>

#define S_OK 0
#define E_INVALIDARG ((int32_t)0x80070057)
#define DWM_E_COMPOSITIONDISABLED ((int32_t)0x80263001)
#define DWMWA_EXTENDED_FRAME_BOUNDS 9
#define DWMWA_CLOAKED 14

int32_t DwmGetWindowAttribute(intptr_t hwnd, uint32_t attribute, void *value, uint32_t size)
{
    (void)hwnd;
    if (!value)
        return E_INVALIDARG;
    if (attribute == DWMWA_CLOAKED) {
        if (size != 4)
            return E_INVALIDARG;
        memset(value, 0, 4);
        return S_OK;
    }
    if (attribute == DWMWA_EXTENDED_FRAME_BOUNDS)
        return DWM_E_COMPOSITIONDISABLED;
    return E_INVALIDARG;
}

int32_t DwmSetWindowAttribute(intptr_t hwnd, uint32_t attribute, const void *value, uint32_t size)
{
    (void)hwnd; (void)attribute; (void)size;
    return value ? S_OK : E_INVALIDARG;
}
