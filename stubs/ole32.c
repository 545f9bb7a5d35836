/* Stand-in for Windows' COM activation (ole32), CoCreateInstance only: finds the CLSID in registry.txt
   in the current folder (the CLSID, a tab, the path of its DLL, a line each), loads that DLL and gets
   the object from its DllGetClassObject. */
#include <dlfcn.h>
#include <string.h>
#include "com.h"

HRESULT CoCreateInstance(const GUID *clsid, void *outer, uint32_t context, const GUID *iid, void **object)
{
    char wanted[39], line[4096];
    HRESULT hr = REGDB_E_CLASSNOTREG;
    (void)outer;
    (void)context;
    *object = NULL;
    guid_text(clsid, wanted);

    FILE *registry = fopen("registry.txt", "r");
    while (registry && fgets(line, sizeof line, registry)) {
        if (strncmp(line, wanted, 38) || line[38] != '\t')
            continue;
        line[strcspn(line, "\r\n")] = 0;
        void *library = dlopen(line + 39, RTLD_NOW);
        HRESULT (*getClassObject)(const GUID *, const GUID *, void **) =
            library ? (HRESULT (*)(const GUID *, const GUID *, void **))dlsym(library, "DllGetClassObject") : NULL;
        hr = getClassObject ? getClassObject(clsid, iid, object) : E_FAIL;
        break;
    }
    if (registry)
        fclose(registry);
    return hr;
}
