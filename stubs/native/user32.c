/* Stand-in voor de user32.dll-functies die BelveTro-Client aanroept (libuser32.so via LD_LIBRARY_PATH). */
#include <stdint.h>

#define WINDOWS 256
static intptr_t windows[WINDOWS];
static uint32_t affinities[WINDOWS];

int SetProcessDpiAwarenessContext(intptr_t context) { (void)context; return 1; }

static int slot(intptr_t window, int create) {
    for (int i = 0; i < WINDOWS; i++) if (windows[i] == window) return i;
    if (create) for (int i = 0; i < WINDOWS; i++) if (!windows[i]) { windows[i] = window; return i; }
    return -1;
}
int SetWindowDisplayAffinity(intptr_t window, uint32_t affinity) { int i = slot(window, 1); if (!window || i < 0) return 0; affinities[i] = affinity; return 1; }
int GetWindowDisplayAffinity(intptr_t window, uint32_t *affinity) { if (!window) return 0; int i = slot(window, 0); *affinity = i < 0 ? 0 : affinities[i]; return 1; }
