/*
 * Stand-in for fwpuclnt.dll, the user-mode API of Windows' filtering engine (WFP), which this
 * machine lacks. It has only the functions that ArkUpdateTrafficGuardCleanup calls, with the
 * signatures of its DllImports, and keeps the engine's objects in a plain-text store file named by
 * the environment variable FWPUCLNT_STORE, one object a line ('-' for no provider key or no data):
 *   provider KEY
 *   sublayer KEY
 *   filter KEY PROVIDERKEY SUBLAYERKEY DATAHEX
 * Changes are held in memory until FwpmTransactionCommit0 writes the store back.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define STORE_ERROR 0x80004005u

typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;

/* The leading fields of FWPM_FILTER0, in their native order. */
typedef struct {
    GUID filterKey;
    void *displayName, *displayDescription;
    uint32_t flags;
    GUID *providerKey;
    uint32_t providerDataSize;
    uint8_t *providerData;
    GUID layerKey, subLayerKey;
} FWPM_FILTER0;

enum { PROVIDER, SUBLAYER, FILTER, KINDS };
static const char *const kindNames[KINDS] = { "provider", "sublayer", "filter" };
static const uint32_t notFound[KINDS] = { 0x80320005u, 0x80320007u, 0x80320003u };

typedef struct {
    int kind, deleted, hasProviderKey;
    GUID key, providerKey, subLayerKey;
    uint32_t size;
    uint8_t *data;
} Object;

typedef struct {
    const char *path;
    Object *objects;
    int count;
} Engine;

static int ParseGuid(const char *s, GUID *g) {
    unsigned int b[8];
    int end = -1;
    sscanf(s, "%8x-%4hx-%4hx-%2x%2x-%2x%2x%2x%2x%2x%2x%n", &g->d1, &g->d2, &g->d3,
        &b[0], &b[1], &b[2], &b[3], &b[4], &b[5], &b[6], &b[7], &end);
    if (end != 36 || s[end] != '\0') {
        return -1;
    }
    for (int i = 0; i < 8; i++) {
        g->d4[i] = (uint8_t)b[i];
    }
    return 0;
}

static void PrintGuid(FILE *f, const GUID *g) {
    fprintf(f, "%08x-%04x-%04x-%02x%02x-%02x%02x%02x%02x%02x%02x", g->d1, g->d2, g->d3,
        g->d4[0], g->d4[1], g->d4[2], g->d4[3], g->d4[4], g->d4[5], g->d4[6], g->d4[7]);
}

static int ParseObject(char *line, Object *o) {
    char *word[5];
    int n = 0;
    for (char *t = strtok(line, " \t\r\n"); t != NULL; t = strtok(NULL, " \t\r\n")) {
        if (n == 5) {
            return -1;
        }
        word[n++] = t;
    }
    for (o->kind = 0; o->kind < KINDS && strcmp(word[0], kindNames[o->kind]) != 0; o->kind++) {
    }
    if (o->kind == KINDS || n != (o->kind == FILTER ? 5 : 2) || ParseGuid(word[1], &o->key) != 0) {
        return -1;
    }
    if (o->kind != FILTER) {
        return 0;
    }
    o->hasProviderKey = strcmp(word[2], "-") != 0;
    if ((o->hasProviderKey && ParseGuid(word[2], &o->providerKey) != 0) ||
        ParseGuid(word[3], &o->subLayerKey) != 0) {
        return -1;
    }
    if (strcmp(word[4], "-") == 0) {
        return 0;
    }
    size_t len = strlen(word[4]);
    if (len % 2 != 0 || strspn(word[4], "0123456789abcdefABCDEF") != len) {
        return -1;
    }
    o->size = (uint32_t)(len / 2);
    o->data = malloc(o->size);
    for (uint32_t i = 0; i < o->size; i++) {
        char pair[3] = { word[4][2 * i], word[4][2 * i + 1], '\0' };
        o->data[i] = (uint8_t)strtoul(pair, NULL, 16);
    }
    return 0;
}

static void DropObjects(Engine *e, int all) {
    int kept = 0;
    for (int i = 0; i < e->count; i++) {
        if (all || e->objects[i].deleted) {
            free(e->objects[i].data);
        } else {
            e->objects[kept++] = e->objects[i];
        }
    }
    e->count = kept;
}

static int LoadStore(Engine *e) {
    FILE *f = fopen(e->path, "r");
    if (f == NULL) {
        return -1;
    }
    char *line = NULL;
    size_t capacity = 0;
    int result = 0;
    while (result == 0 && getline(&line, &capacity, f) >= 0) {
        if (strspn(line, " \t\r\n") == strlen(line)) {
            continue;
        }
        Object o;
        memset(&o, 0, sizeof o);
        e->objects = realloc(e->objects, (e->count + 1) * sizeof(Object));
        result = ParseObject(line, &o);
        e->objects[e->count++] = o;
    }
    free(line);
    fclose(f);
    return result;
}

static Object *Find(Engine *e, int kind, const GUID *key) {
    for (int i = 0; e != NULL && key != NULL && i < e->count; i++) {
        Object *o = &e->objects[i];
        if (o->kind == kind && !o->deleted && memcmp(&o->key, key, sizeof(GUID)) == 0) {
            return o;
        }
    }
    return NULL;
}

uint32_t FwpmEngineClose0(void *engine) {
    Engine *e = engine;
    DropObjects(e, 1);
    free(e->objects);
    free(e);
    return 0;
}

uint32_t FwpmEngineOpen0(const void *server, uint32_t auth, void *identity, const void *session, void **engine) {
    Engine *e = calloc(1, sizeof(Engine));
    e->path = getenv("FWPUCLNT_STORE");
    *engine = NULL;
    if (e->path == NULL || LoadStore(e) != 0) {
        FwpmEngineClose0(e);
        return STORE_ERROR;
    }
    *engine = e;
    return 0;
}

uint32_t FwpmTransactionAbort0(void *engine) {
    Engine *e = engine;
    for (int i = 0; i < e->count; i++) {
        e->objects[i].deleted = 0;
    }
    return 0;
}

uint32_t FwpmTransactionBegin0(void *engine, uint32_t flags) {
    return 0;
}

uint32_t FwpmTransactionCommit0(void *engine) {
    Engine *e = engine;
    FILE *f = fopen(e->path, "w");
    if (f == NULL) {
        return STORE_ERROR;
    }
    for (int i = 0; i < e->count; i++) {
        Object *o = &e->objects[i];
        if (o->deleted) {
            continue;
        }
        fprintf(f, "%s ", kindNames[o->kind]);
        PrintGuid(f, &o->key);
        if (o->kind == FILTER) {
            fputc(' ', f);
            if (o->hasProviderKey) {
                PrintGuid(f, &o->providerKey);
            } else {
                fputc('-', f);
            }
            fputc(' ', f);
            PrintGuid(f, &o->subLayerKey);
            fputc(' ', f);
            for (uint32_t j = 0; j < o->size; j++) {
                fprintf(f, "%02x", o->data[j]);
            }
            if (o->size == 0) {
                fputc('-', f);
            }
        }
        fputc('\n', f);
    }
    if (fclose(f) != 0) {
        return STORE_ERROR;
    }
    DropObjects(e, 0);
    return 0;
}

/* A provider or a sublayer is returned as a copy of its key, the first field of both. */
static uint32_t GetKeyByKey(void *engine, int kind, const GUID *key, void **value) {
    Object *o = Find(engine, kind, key);
    *value = NULL;
    if (o == NULL) {
        return notFound[kind];
    }
    *value = malloc(sizeof(GUID));
    memcpy(*value, &o->key, sizeof(GUID));
    return 0;
}

uint32_t FwpmProviderGetByKey0(void *engine, const GUID *key, void **value) {
    return GetKeyByKey(engine, PROVIDER, key, value);
}

uint32_t FwpmSubLayerGetByKey0(void *engine, const GUID *key, void **value) {
    return GetKeyByKey(engine, SUBLAYER, key, value);
}

/* The filter, its provider key and its data are one block, so FwpmFreeMemory0 frees them all. */
uint32_t FwpmFilterGetByKey0(void *engine, const GUID *key, void **value) {
    Object *o = Find(engine, FILTER, key);
    *value = NULL;
    if (o == NULL) {
        return notFound[FILTER];
    }
    FWPM_FILTER0 *filter = calloc(1, sizeof(FWPM_FILTER0) + sizeof(GUID) + o->size);
    GUID *providerKey = (GUID *)(filter + 1);
    filter->filterKey = o->key;
    filter->subLayerKey = o->subLayerKey;
    if (o->hasProviderKey) {
        *providerKey = o->providerKey;
        filter->providerKey = providerKey;
    }
    if (o->size > 0) {
        filter->providerDataSize = o->size;
        filter->providerData = (uint8_t *)(providerKey + 1);
        memcpy(filter->providerData, o->data, o->size);
    }
    *value = filter;
    return 0;
}

static uint32_t DeleteByKey(void *engine, int kind, const GUID *key) {
    Object *o = Find(engine, kind, key);
    if (o == NULL) {
        return notFound[kind];
    }
    o->deleted = 1;
    return 0;
}

uint32_t FwpmFilterDeleteByKey0(void *engine, const GUID *key) {
    return DeleteByKey(engine, FILTER, key);
}

uint32_t FwpmSubLayerDeleteByKey0(void *engine, const GUID *key) {
    return DeleteByKey(engine, SUBLAYER, key);
}

uint32_t FwpmProviderDeleteByKey0(void *engine, const GUID *key) {
    return DeleteByKey(engine, PROVIDER, key);
}

void FwpmFreeMemory0(void **value) {
    free(*value);
    *value = NULL;
}
