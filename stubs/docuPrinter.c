/* Stand-in for the driver vendor's SDK DLL docuPrinter.dll, a COM server: the SDK object behind the
   interface Neevia.SDK (stubs/Neevia.SDK.cs), whose setters keep the values they are given and whose
   ApplySettings writes them to docuPrinter.ini in the current folder; DllRegisterServer, which writes the
   CLSID and this DLL's path into registry.txt; and DllGetClassObject, which hands out a new SDK object. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdlib.h>
#include <string.h>
#include "com.h"

#define SDK_CLSID "{3BED362E-698D-4A20-8909-E18255484DA7}"
#define SDK_IID "{717CF756-21F0-4B6A-93C6-CD82E0A3BFF7}"
#define IUNKNOWN_IID "{00000000-0000-0000-C000-000000000046}"

enum { FORMAT, NAME, ROTATE, FONTS, SAVE_AS, ACTION, CONVERTING, SETTINGS };
static const char *setting_names[SETTINGS] = { "DocumentOutputFormat", "DocumentOutputName", "PDFAutoRotatePage",
    "PDFEmbedAllFonts", "HideSaveAsWindow", "DefaultAction", "HideConvertingWindow" };

typedef struct Sdk {
    void **vtable;
    int references;
    char *values[SETTINGS];
} Sdk;

static HRESULT keep(Sdk *sdk, int setting, char *value)
{
    if (!value)
        return E_OUTOFMEMORY;
    free(sdk->values[setting]);
    sdk->values[setting] = value;
    return S_OK;
}

/* A copy of a BSTR (UTF-16, 0-terminated, freed by the caller) as UTF-8. */
static char *utf8(const uint16_t *text)
{
    size_t length = 0;
    while (text && text[length])
        length++;
    char *copy = malloc(length * 3 + 1), *out = copy;
    for (size_t i = 0; copy && i < length; i++) {
        uint32_t c = text[i];
        if (c >= 0xD800 && c < 0xDC00 && text[i + 1] >= 0xDC00 && text[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);
        if (c < 0x80)
            *out++ = c;
        else if (c < 0x800)
            *out++ = 0xC0 | c >> 6, *out++ = 0x80 | (c & 0x3F);
        else if (c < 0x10000)
            *out++ = 0xE0 | c >> 12, *out++ = 0x80 | (c >> 6 & 0x3F), *out++ = 0x80 | (c & 0x3F);
        else
            *out++ = 0xF0 | c >> 18, *out++ = 0x80 | (c >> 12 & 0x3F), *out++ = 0x80 | (c >> 6 & 0x3F),
            *out++ = 0x80 | (c & 0x3F);
    }
    if (copy)
        *out = 0;
    return copy;
}

static char *flag(int16_t value) { return strdup(value ? "true" : "false"); }

static HRESULT query_interface(Sdk *sdk, const GUID *iid, void **object);
static uint32_t add_ref(Sdk *sdk) { return ++sdk->references; }

static uint32_t release(Sdk *sdk)
{
    if (--sdk->references)
        return sdk->references;
    for (int i = 0; i < SETTINGS; i++)
        free(sdk->values[i]);
    free(sdk);
    return 0;
}

static HRESULT set_format(Sdk *sdk, const uint16_t *value) { return keep(sdk, FORMAT, utf8(value)); }
static HRESULT set_name(Sdk *sdk, const uint16_t *value) { return keep(sdk, NAME, utf8(value)); }
static HRESULT set_rotate(Sdk *sdk, const uint16_t *value) { return keep(sdk, ROTATE, utf8(value)); }
static HRESULT set_fonts(Sdk *sdk, int16_t value) { return keep(sdk, FONTS, flag(value)); }
static HRESULT set_save_as(Sdk *sdk, int16_t value) { return keep(sdk, SAVE_AS, flag(value)); }
static HRESULT set_converting(Sdk *sdk, int16_t value) { return keep(sdk, CONVERTING, flag(value)); }

static HRESULT set_action(Sdk *sdk, int32_t value)
{
    char text[12];
    snprintf(text, sizeof text, "%d", value);
    return keep(sdk, ACTION, strdup(text));
}

static HRESULT apply_settings(Sdk *sdk)
{
    FILE *ini = fopen("docuPrinter.ini", "w");
    if (!ini)
        return E_FAIL;
    for (int i = 0; i < SETTINGS; i++)
        fprintf(ini, "%s=%s\n", setting_names[i], sdk->values[i] ? sdk->values[i] : "");
    return fclose(ini) ? E_FAIL : S_OK;
}

/* In the order of Neevia.SDK, after IUnknown's three. */
static void *sdk_vtable[] = { query_interface, add_ref, release, set_format, set_name, set_rotate, set_fonts,
    set_save_as, set_action, set_converting, apply_settings };

static HRESULT query_interface(Sdk *sdk, const GUID *iid, void **object)
{
    char text[39];
    guid_text(iid, text);
    if (strcmp(text, IUNKNOWN_IID) && strcmp(text, SDK_IID)) {
        *object = NULL;
        return E_NOINTERFACE;
    }
    add_ref(sdk);
    *object = sdk;
    return S_OK;
}

HRESULT DllGetClassObject(const GUID *clsid, const GUID *iid, void **object)
{
    char text[39];
    guid_text(clsid, text);
    *object = NULL;
    if (strcmp(text, SDK_CLSID))
        return CLASS_E_CLASSNOTAVAILABLE;
    Sdk *sdk = calloc(1, sizeof *sdk);
    if (!sdk)
        return E_OUTOFMEMORY;
    sdk->vtable = sdk_vtable;
    sdk->references = 1;
    HRESULT hr = query_interface(sdk, iid, object);
    release(sdk);
    return hr;
}

/* Keeps the other classes' lines of registry.txt and sets this class's. */
HRESULT DllRegisterServer(void)
{
    Dl_info self;
    char line[4096], *kept = NULL, *path;
    size_t size = 0;
    if (!dladdr((void *)DllRegisterServer, &self) || !(path = realpath(self.dli_fname, NULL)))
        return E_FAIL;

    FILE *registry = fopen("registry.txt", "r"), *others = open_memstream(&kept, &size);
    while (registry && fgets(line, sizeof line, registry))
        if (strncmp(line, SDK_CLSID, strlen(SDK_CLSID)))
            fputs(line, others);
    if (registry)
        fclose(registry);
    fclose(others);

    registry = fopen("registry.txt", "w");
    if (registry)
        fprintf(registry, "%s%s\t%s\n", kept, SDK_CLSID, path);
    free(kept);
    free(path);
    return registry && !fclose(registry) ? S_OK : E_FAIL;
}
