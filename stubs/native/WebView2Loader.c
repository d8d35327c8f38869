/* Stand-in voor WebView2Loader.dll: de echte loader start Microsoft Edge, dat Linux niet heeft. */
#include <stdint.h>
int32_t CreateCoreWebView2EnvironmentWithOptions(const void *folder, const void *data, void *options, void *handler) {
    (void)folder; (void)data; (void)options; (void)handler;
    return (int32_t)0x80004001; /* E_NOTIMPL */
}
