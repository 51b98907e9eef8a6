/* Stand-in for the two Win32 calls (kernel32 GetCurrentProcess, user32 GetGuiResources) that the
 * FeatureEngine's GraphicsObjectHeadroom makes before each SolidWorks call: Windows, the host system,
 * is not rebuilt. Mono has neither; Vellafen.FeatureEngine.dll.config maps just these two here.
 * There are no Windows graphics objects on this machine, so a process holds none of either table. */
#include <stdint.h>

/* The calling process's pseudo-handle, which needs no closing. */
void *GetCurrentProcess(void)
{
    return (void *)(intptr_t)-1;
}

/* Graphics objects of the given table the process holds: none here. */
uint32_t GetGuiResources(void *process, uint32_t flags)
{
    (void)process;
    (void)flags;
    return 0;
}
