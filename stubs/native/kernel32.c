/* Stand-in voor de kernel32.dll-functies die BelveTro-Client aanroept. Mono zoekt kernel32.dll in het
   proces zelf, dus deze bibliotheek komt er via LD_PRELOAD in. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdint.h>
#include <stdlib.h>
#include <sys/socket.h>

static char *narrow(const uint16_t *wide) {
    size_t n = 0, o = 0;
    while (wide[n]) n++;
    char *out = malloc(n * 3 + 1);
    for (size_t i = 0; i < n; i++) {
        uint32_t c = wide[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n) c = 0x10000 + ((c - 0xD800) << 10) + (wide[++i] - 0xDC00);
        if (c < 0x80) out[o++] = c;
        else if (c < 0x800) { out[o++] = 0xC0 | c >> 6; out[o++] = 0x80 | (c & 63); }
        else if (c < 0x10000) { out[o++] = 0xE0 | c >> 12; out[o++] = 0x80 | (c >> 6 & 63); out[o++] = 0x80 | (c & 63); }
        else { out[o++] = 0xF0 | c >> 18; out[o++] = 0x80 | (c >> 12 & 63); out[o++] = 0x80 | (c >> 6 & 63); out[o++] = 0x80 | (c & 63); }
    }
    out[o] = 0;
    return out;
}

int SetDllDirectoryW(const uint16_t *path) { (void)path; return 1; }
void *LoadLibraryW(const uint16_t *path) { char *file = narrow(path); void *module = dlopen(file, RTLD_NOW | RTLD_LOCAL); free(file); return module; }
void *GetProcAddress(void *module, const char *name) { return dlsym(module, name); }
int FreeLibrary(void *module) { return dlclose(module) == 0; }

/* Mono's pijphandle is een Unix-socket: de peer-gegevens geven het proces van de server. */
int GetNamedPipeServerProcessId(intptr_t handle, uint32_t *pid) {
    struct ucred peer; socklen_t size = sizeof peer;
    if (getsockopt((int)handle, SOL_SOCKET, SO_PEERCRED, &peer, &size) != 0) return 0;
    *pid = (uint32_t)peer.pid;
    return 1;
}
