/*
 * A stand-in for Windows' kernel32.dll on Linux, built as libkernel32.so. Only GetModuleHandleW
 * is here, the one kernel32 call the program makes itself.
 *
 * Mono's own config (/etc/mono/config) maps "kernel32.dll" to the running executable
 * ("__Internal") for every entry, so Mono never opens this file by name: it looks the symbol up
 * among the libraries loaded globally. libuser32.so names this library as a dependency, and
 * Mono loads its DllImport libraries globally, so once any user32 call has been made (the
 * overlay measures the monitors before it asks for its module handle) GetModuleHandleW is found.
 */
#include <errno.h>
#include <stdint.h>

#define ERROR_MOD_NOT_FOUND 126

/* The program's own module has a handle that only serves to name it back to the stand-in
 * user32, which never looks inside it; no other module is loaded the Windows way. */
intptr_t GetModuleHandleW(const uint16_t *name)
{
    if (!name)
        return 0x400000; /* where a Windows executable image is traditionally based */
    errno = ERROR_MOD_NOT_FOUND;
    return 0;
}
