/*
 * Stand-in for Windows' kernel32.dll, built as libkernel32.so beside the host: the module handle
 * that SetWindowsHookEx is given.
 */
#include <stdint.h>

static int module_marker;

intptr_t GetModuleHandleW(const uint16_t *name)
{
    (void)name;
    return (intptr_t)&module_marker;
}
