/*
 * Stand-in for the three registry functions of Windows' Advapi32.dll that Win32RegistryKey
 * calls (RegOpenKeyEx, RegCloseKey, RegNotifyChangeKeyValue). Under Mono the key's values are
 * read and written through Mono's managed registry; the native handle only serves change
 * notification, which is not here: a registration is accepted and no change is ever reported.
 * Built by the CdsUtilities project with gcc into libAdvapi32.so beside each assembly.
 */
#include <stdint.h>

static intptr_t next_handle = 0x1000;

int RegOpenKeyEx(void *key, const char *sub_key, unsigned int options, unsigned int access, void **result)
{
    (void)key; (void)sub_key; (void)options; (void)access;
    *result = (void *)__atomic_add_fetch(&next_handle, 1, __ATOMIC_SEQ_CST);
    return 0;
}

int RegCloseKey(void *key)
{
    (void)key;
    return 0;
}

int RegNotifyChangeKeyValue(void *key, int watch_subtree, unsigned int filter, void *event, int asynchronous)
{
    (void)key; (void)watch_subtree; (void)filter; (void)event; (void)asynchronous;
    return 0;
}
