/* Stand-in for Windows' regsvr32.exe: with /s and a DLL path, loads that DLL and calls its
   DllRegisterServer. Exits non-zero when the DLL cannot be loaded or registration fails. */
#include <dlfcn.h>
#include <string.h>
#include "com.h"

int main(int argc, char **argv)
{
    const char *dll = NULL;
    for (int i = 1; i < argc; i++)
        if (strcmp(argv[i], "/s"))
            dll = argv[i];
    if (!dll) {
        fprintf(stderr, "regsvr32: no DLL given\n");
        return 1;
    }

    void *library = dlopen(dll, RTLD_NOW);
    HRESULT (*registerServer)(void) = library ? (HRESULT (*)(void))dlsym(library, "DllRegisterServer") : NULL;
    if (!registerServer) {
        fprintf(stderr, "regsvr32: %s\n", dlerror());
        return 1;
    }
    HRESULT hr = registerServer();
    if (hr < 0) {
        fprintf(stderr, "regsvr32: DllRegisterServer in %s failed: 0x%08X\n", dll, (unsigned)hr);
        return 1;
    }
    return 0;
}
