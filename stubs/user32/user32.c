/*
 * Stand-in for Windows' user32.dll under Mono (built as libuser32.dll.so, found through
 * LD_LIBRARY_PATH). RegisterWindowMessageW gives the same name the same number, from 0xC000 to
 * 0xFFFF, in every process, as Windows does; PostMessageW succeeds, since there is no other
 * window here for the message to reach.
 */
#include <stdint.h>

int RegisterWindowMessageW(const uint16_t *name)
{
    uint32_t hash = 2166136261u;
    if (name == 0 || *name == 0) return 0;
    for (; *name; name++) hash = (hash ^ *name) * 16777619u;
    return 0xC000 + (int)(hash % 0x4000);
}

int PostMessageW(void *window, int message, void *wParam, void *lParam)
{
    (void)window; (void)message; (void)wParam; (void)lParam;
    return 1;
}
