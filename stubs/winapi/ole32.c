// Stands in for the Windows API of ole32.dll on Linux: CoCreateInstance of the audio PolicyConfigClient, whose
// IPolicyConfig::SetDefaultEndpoint writes defaults.txt in the stand-in's device folder (AUDIO_DEVICES_DIR).
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

#define S_OK 0
#define E_NOTIMPL ((int32_t)0x80004001)
#define E_NOINTERFACE ((int32_t)0x80004002)
#define E_POINTER ((int32_t)0x80004003)
#define E_FAIL ((int32_t)0x80004005)
#define REGDB_E_CLASSNOTREG ((int32_t)0x80040154)

typedef struct { uint32_t a; uint16_t b, c; uint8_t d[8]; } GUID;
static const GUID CLSID_PolicyConfigClient =
    {0x870af99c, 0x171d, 0x4f9e, {0xaf, 0x0d, 0xe6, 0x3d, 0xf4, 0x0c, 0x2b, 0xc9}};
static const GUID IID_IPolicyConfig = {0xf8679f50, 0x850a, 0x41cf, {0x9c, 0x72, 0x43, 0x0f, 0x29, 0x02, 0x90, 0xc8}};
static const GUID IID_IUnknown = {0, 0, 0, {0xc0, 0, 0, 0, 0, 0, 0, 0x46}};

typedef struct { void **vtbl; int refs; } PolicyConfig;

static uint32_t AddRef(PolicyConfig *self) { return (uint32_t)__sync_add_and_fetch(&self->refs, 1); }

static uint32_t Release(PolicyConfig *self)
{
    int refs = __sync_sub_and_fetch(&self->refs, 1);
    if (refs == 0) free(self);
    return (uint32_t)refs;
}

static int32_t QueryInterface(PolicyConfig *self, const GUID *iid, void **out)
{
    if (!out) return E_POINTER;
    *out = NULL;
    if (memcmp(iid, &IID_IUnknown, sizeof(GUID)) && memcmp(iid, &IID_IPolicyConfig, sizeof(GUID))) return E_NOINTERFACE;
    AddRef(self);
    *out = self;
    return S_OK;
}

// The methods the program never calls; on this platform the caller cleans the stack, so one stub fits every slot.
static int32_t NotImplemented(void) { return E_NOTIMPL; }

// The id as UTF-8 from the UTF-16 string the interop layer passes.
static char *utf8(const uint16_t *w)
{
    size_t n = 0;
    while (w[n]) n++;
    char *s = malloc(n * 3 + 1), *p = s;
    for (size_t i = 0; i < n; i++)
    {
        uint32_t c = w[i];
        if (c >= 0xD800 && c < 0xDC00 && w[i + 1] >= 0xDC00 && w[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
        int extra = c < 0x80 ? 0 : c < 0x800 ? 1 : c < 0x10000 ? 2 : 3;
        *p++ = (char)(extra ? (0xFF00 >> (extra + 1) & 0xFF) | c >> 6 * extra : c);
        for (int k = extra - 1; k >= 0; k--) *p++ = (char)(0x80 | (c >> 6 * k & 0x3F));
    }
    *p = 0;
    return s;
}

// Replaces (or adds) the line "<flow>\t<role>\t<id>" of defaults.txt; the flow comes from the id's prefix.
static int32_t SetDefaultEndpoint(PolicyConfig *self, const uint16_t *deviceId, int role)
{
    (void)self;
    static const char *roles[] = {"console", "multimedia", "communications"};
    if (!deviceId || role < 0 || role > 2) return E_FAIL;
    char *id = utf8(deviceId);
    const char *flow = strncmp(id, "{0.0.1.", 7) == 0 ? "capture" : "render";

    char dir[4096], path[4200], temp[4300], key[64], line[8192];
    const char *env = getenv("AUDIO_DEVICES_DIR"), *tmp = getenv("TMPDIR");
    if (env && *env) snprintf(dir, sizeof dir, "%s", env);
    else snprintf(dir, sizeof dir, "%s/audio-devices", tmp && *tmp ? tmp : "/tmp");
    mkdir(dir, 0777);
    snprintf(path, sizeof path, "%s/defaults.txt", dir);
    snprintf(temp, sizeof temp, "%s/defaults.txt.%d.tmp", dir, (int)getpid());
    snprintf(key, sizeof key, "%s\t%s\t", flow, roles[role]);

    FILE *in = fopen(path, "r"), *out = fopen(temp, "w");
    if (!out) { free(id); if (in) fclose(in); return E_FAIL; }
    int written = 0;
    while (in && fgets(line, sizeof line, in))
    {
        if (strncmp(line, key, strlen(key)) != 0) fputs(line, out);
        else if (!written++) fprintf(out, "%s%s\n", key, id);
    }
    if (!written) fprintf(out, "%s%s\n", key, id);
    if (in) fclose(in);
    int ok = fclose(out) == 0 && rename(temp, path) == 0;
    free(id);
    return ok ? S_OK : E_FAIL;
}

// IUnknown, then the twelve IPolicyConfig methods in declaration order; SetDefaultEndpoint is the eleventh.
static void *vtbl[] = {
    (void *)QueryInterface, (void *)AddRef, (void *)Release,
    (void *)NotImplemented, (void *)NotImplemented, (void *)NotImplemented, (void *)NotImplemented,
    (void *)NotImplemented, (void *)NotImplemented, (void *)NotImplemented, (void *)NotImplemented,
    (void *)NotImplemented, (void *)NotImplemented, (void *)SetDefaultEndpoint, (void *)NotImplemented,
};

int32_t CoCreateInstance(const GUID *clsid, void *outer, uint32_t context, const GUID *iid, void **out)
{
    (void)outer;
    (void)context;
    if (!out) return E_POINTER;
    *out = NULL;
    if (memcmp(clsid, &CLSID_PolicyConfigClient, sizeof(GUID))) return REGDB_E_CLASSNOTREG;
    PolicyConfig *obj = malloc(sizeof *obj);
    obj->vtbl = vtbl;
    obj->refs = 1;
    int32_t hr = QueryInterface(obj, iid, out);
    Release(obj);
    return hr;
}
