/* Stand-in for the NVIDIA driver's nvapi64.dll on machines without it: only the driver settings
 * (DRS) calls that NvApi.cs asks for by id, over the base profile and the application profiles
 * kept in nvidia.txt in the stand-in folder (WINDOWS_STANDIN). A line "id value" is a setting of
 * the base profile, a line with only an executable's name (no spaces) declares that application's
 * profile, and "exe id value" is one of its settings. Load reads the file into the session and
 * save writes it back; no profile is ever created here. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>

#define MAX_SETTINGS 256
#define MAX_PROFILES 64
#define OFF_ID 4100
#define OFF_CURRENT 8220
#define SETTING_NOT_FOUND (-160)
#define EXECUTABLE_NOT_FOUND (-166)

struct profile { char exe[260]; int count; uint32_t ids[MAX_SETTINGS], values[MAX_SETTINGS]; };

/* profiles[0] is the base profile; a handle is the address of its profile. */
static struct profile profiles[MAX_PROFILES];
static int profile_count = 1;
static int session;

static const char *state_file(void)
{
    static char path[4096];
    const char *dir = getenv("WINDOWS_STANDIN");
    if (dir && *dir) snprintf(path, sizeof path, "%s", dir);
    else snprintf(path, sizeof path, "%s/.windows-standin", getenv("HOME") ? getenv("HOME") : ".");
    mkdir(path, 0755);
    snprintf(path + strlen(path), sizeof path - strlen(path), "/nvidia.txt");
    return path;
}

static int find(const struct profile *p, uint32_t id)
{
    for (int i = 0; i < p->count; i++)
        if (p->ids[i] == id) return i;
    return -1;
}

static int put(struct profile *p, uint32_t id, uint32_t value)
{
    int i = find(p, id);
    if (i < 0) {
        if (p->count == MAX_SETTINGS) return -1;
        i = p->count++;
        p->ids[i] = id;
    }
    p->values[i] = value;
    return 0;
}

/* Executable names are compared ignoring case, as Windows does. */
static struct profile *application(const char *exe, int declare)
{
    for (int i = 1; i < profile_count; i++)
        if (strcasecmp(profiles[i].exe, exe) == 0) return &profiles[i];
    if (!declare || profile_count == MAX_PROFILES) return NULL;
    struct profile *p = &profiles[profile_count++];
    snprintf(p->exe, sizeof p->exe, "%s", exe);
    p->count = 0;
    return p;
}

/* The caller passes the name as zero-terminated UTF-16LE; nvidia.txt keeps it as UTF-8. */
static void to_utf8(const uint16_t *w, char *out, size_t cap)
{
    size_t n = 0;
    for (; *w && n + 5 < cap; w++) {
        uint32_t c = *w;
        if (c >= 0xD800 && c < 0xDC00 && w[1] >= 0xDC00 && w[1] < 0xE000) c = 0x10000 + ((c - 0xD800) << 10) + (*++w - 0xDC00);
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) { out[n++] = (char)(0xC0 | c >> 6); out[n++] = (char)(0x80 | (c & 63)); }
        else if (c < 0x10000) { out[n++] = (char)(0xE0 | c >> 12); out[n++] = (char)(0x80 | (c >> 6 & 63)); out[n++] = (char)(0x80 | (c & 63)); }
        else { out[n++] = (char)(0xF0 | c >> 18); out[n++] = (char)(0x80 | (c >> 12 & 63)); out[n++] = (char)(0x80 | (c >> 6 & 63)); out[n++] = (char)(0x80 | (c & 63)); }
    }
    out[n] = 0;
}

static int initialize(void) { return 0; }

static int create_session(void **s) { *s = &session; return 0; }

static int destroy_session(void *s) { (void)s; return 0; }

static int load_settings(void *s)
{
    (void)s;
    profiles[0].count = 0;
    profile_count = 1;
    FILE *f = fopen(state_file(), "r");
    if (!f) return 0;
    char line[1024], exe[260];
    uint32_t id, value;
    struct profile *p;
    while (fgets(line, sizeof line, f)) {
        if (sscanf(line, "%u %u", &id, &value) == 2) put(&profiles[0], id, value);
        else if (sscanf(line, "%259s %u %u", exe, &id, &value) == 3) { if ((p = application(exe, 1))) put(p, id, value); }
        else if (sscanf(line, "%259s", exe) == 1) application(exe, 1);
    }
    fclose(f);
    return 0;
}

static int save_settings(void *s)
{
    (void)s;
    FILE *f = fopen(state_file(), "w");
    if (!f) return -1;
    for (int i = 0; i < profiles[0].count; i++) fprintf(f, "%u %u\n", profiles[0].ids[i], profiles[0].values[i]);
    for (int p = 1; p < profile_count; p++) {
        fprintf(f, "%s\n", profiles[p].exe);
        for (int i = 0; i < profiles[p].count; i++) fprintf(f, "%s %u %u\n", profiles[p].exe, profiles[p].ids[i], profiles[p].values[i]);
    }
    fclose(f);
    return 0;
}

static int get_base_profile(void *s, void **p) { (void)s; *p = &profiles[0]; return 0; }

/* Every struct version that NvApi.cs tries is accepted; the application struct is left as given. */
static int find_application(void *s, const uint16_t *name, void **p, void *app)
{
    (void)s; (void)app;
    char exe[1024];
    to_utf8(name, exe, sizeof exe);
    struct profile *found = application(exe, 0);
    if (!found) return EXECUTABLE_NOT_FOUND;
    *p = found;
    return 0;
}

static int get_setting(void *s, struct profile *p, uint32_t id, uint8_t *setting)
{
    (void)s;
    int i = find(p, id);
    if (i < 0) return SETTING_NOT_FOUND;
    *(uint32_t *)(setting + OFF_CURRENT) = p->values[i];
    return 0;
}

static int set_setting(void *s, struct profile *p, uint8_t *setting)
{
    (void)s;
    return put(p, *(uint32_t *)(setting + OFF_ID), *(uint32_t *)(setting + OFF_CURRENT));
}

static int delete_setting(void *s, struct profile *p, uint32_t id)
{
    (void)s;
    int i = find(p, id);
    if (i < 0) return SETTING_NOT_FOUND;
    p->ids[i] = p->ids[--p->count];
    p->values[i] = p->values[p->count];
    return 0;
}

void *nvapi_QueryInterface(uint32_t id)
{
    switch (id) {
    case 0x0150E828u: return (void *)initialize;
    case 0x0694D52Eu: return (void *)create_session;
    case 0xDAD9CFF8u: return (void *)destroy_session;
    case 0x375DBD6Bu: return (void *)load_settings;
    case 0xFCBC7E14u: return (void *)save_settings;
    case 0xDA8466A0u: return (void *)get_base_profile;
    case 0xEEE566B2u: return (void *)find_application;
    case 0x73BF8338u: return (void *)get_setting;
    case 0x577DD202u: return (void *)set_setting;
    case 0xE4A26362u: return (void *)delete_setting;
    default: return NULL;
    }
}
