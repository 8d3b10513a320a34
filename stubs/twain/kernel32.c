/* Stand-in for kernel32.dll's global-memory calls. Memory from Marshal.AllocHGlobal and from the
   scanner-manager stand-in is plain malloc memory here, so a handle is its own pointer. */
#include <malloc.h>
#include <stddef.h>

void *GlobalLock(void *handle) { return handle; }

int GlobalUnlock(void *handle) { (void)handle; return 0; }

/* Never less than was asked for; a DIB reader goes by its headers. */
size_t GlobalSize(void *handle) { return handle ? malloc_usable_size(handle) : 0; }
