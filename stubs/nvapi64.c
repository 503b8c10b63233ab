/* Stand-in for the NVIDIA driver's nvapi64.dll on machines without it: only the driver settings
 * (DRS) calls that NvApi.cs asks for by id, over one base profile whose settings are kept in
 * nvidia.txt ("id value" a line) in the stand-in folder (WINDOWS_STANDIN). Load reads the file
 * into the session and save writes it back. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#define MAX_SETTINGS 256
#define OFF_ID 4100
#define OFF_CURRENT 8220
#define SETTING_NOT_FOUND (-160)

static uint32_t ids[MAX_SETTINGS], values[MAX_SETTINGS];
static int count;
static int session, base_profile;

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

static int find(uint32_t id)
{
    for (int i = 0; i < count; i++)
        if (ids[i] == id) return i;
    return -1;
}

static int initialize(void) { return 0; }

static int create_session(void **s) { *s = &session; return 0; }

static int destroy_session(void *s) { (void)s; return 0; }

static int load_settings(void *s)
{
    (void)s;
    count = 0;
    FILE *f = fopen(state_file(), "r");
    if (!f) return 0;
    while (count < MAX_SETTINGS && fscanf(f, "%u %u", &ids[count], &values[count]) == 2) count++;
    fclose(f);
    return 0;
}

static int save_settings(void *s)
{
    (void)s;
    FILE *f = fopen(state_file(), "w");
    if (!f) return -1;
    for (int i = 0; i < count; i++) fprintf(f, "%u %u\n", ids[i], values[i]);
    fclose(f);
    return 0;
}

static int get_base_profile(void *s, void **p) { (void)s; *p = &base_profile; return 0; }

static int get_setting(void *s, void *p, uint32_t id, uint8_t *setting)
{
    (void)s; (void)p;
    int i = find(id);
    if (i < 0) return SETTING_NOT_FOUND;
    *(uint32_t *)(setting + OFF_CURRENT) = values[i];
    return 0;
}

static int set_setting(void *s, void *p, uint8_t *setting)
{
    (void)s; (void)p;
    uint32_t id = *(uint32_t *)(setting + OFF_ID);
    int i = find(id);
    if (i < 0) {
        if (count == MAX_SETTINGS) return -1;
        i = count++;
        ids[i] = id;
    }
    values[i] = *(uint32_t *)(setting + OFF_CURRENT);
    return 0;
}

static int delete_setting(void *s, void *p, uint32_t id)
{
    (void)s; (void)p;
    int i = find(id);
    if (i < 0) return SETTING_NOT_FOUND;
    ids[i] = ids[--count];
    values[i] = values[count];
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
    case 0x73BF8338u: return (void *)get_setting;
    case 0x577DD202u: return (void *)set_setting;
    case 0xE4A26362u: return (void *)delete_setting;
    default: return NULL;
    }
}
