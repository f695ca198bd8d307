/* Stand-in for ole32.dll's CoGetObject. There is no COM elevation on this machine, so the
 * elevation moniker is refused with E_ACCESSDENIED and no interface is handed out. */
#include <stdint.h>
#include <stddef.h>

#define E_ACCESSDENIED ((int32_t)0x80070005)

int32_t CoGetObject(const uint16_t *name, void *bindOptions, const void *iid, void **ppv)
{
    (void)name;
    (void)bindOptions;
    (void)iid;
    if (ppv != NULL)
        *ppv = NULL;
    return E_ACCESSDENIED;
}
