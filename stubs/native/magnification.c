/* Stand-in voor Magnification.dll (Windows Magnification API): het "scherm" is het bestand
   ~/.magnification, dat de 5x5-kleurmatrix van het hele scherm bewaart (zonder bestand: de gewone kleuren). */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

static void screen(char *path, size_t size) { const char *home = getenv("HOME"); snprintf(path, size, "%s/.magnification", home ? home : "/tmp"); }

int MagInitialize(void) { return 1; }
int MagSetFullscreenColorEffect(const float *effect) {
    char path[4096]; screen(path, sizeof path);
    FILE *file = fopen(path, "wb"); if (!file) return 0;
    int ok = fwrite(effect, sizeof(float), 25, file) == 25;
    return fclose(file) == 0 && ok;
}
int MagGetFullscreenColorEffect(float *effect) {
    char path[4096]; screen(path, sizeof path);
    FILE *file = fopen(path, "rb");
    if (!file) { memset(effect, 0, 25 * sizeof(float)); for (int i = 0; i < 5; i++) effect[i * 6] = 1; return 1; }
    int ok = fread(effect, sizeof(float), 25, file) == 25;
    fclose(file);
    return ok;
}
