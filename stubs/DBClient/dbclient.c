/*
 * Stand-in for DBClient.dll, the runtime's native client library whose ConnectToSystem 011's
 * RalriFenOpcFactory calls to reach a system's server. Only that function: it hands back a COM
 * object for the system that remembers where it was asked for (the systems.xml path, the system
 * name and the server type); the OPC stand-in (stubs/Opc, OpcCom.Ae.Server) reads these back
 * through the object's one method and serves the system's alarms and events itself.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef struct SystemObject SystemObject;

struct SystemObject
{
    void **vtbl;
    int refs;
    uint16_t *systemsXml;
    uint16_t *system;
    int serverType;
};

static size_t wlen(const uint16_t *s)
{
    size_t n = 0;
    while (s != NULL && s[n] != 0)
        n++;
    return n;
}

static uint16_t *wdup(const uint16_t *s)
{
    size_t n = wlen(s);
    uint16_t *copy = malloc((n + 1) * sizeof(uint16_t));
    if (n > 0)
        memcpy(copy, s, n * sizeof(uint16_t));
    copy[n] = 0;
    return copy;
}

/* Every interface asked for is this object: the caller checks the server type through it. */
static int32_t QueryInterface(SystemObject *self, const void *iid, void **out)
{
    (void)iid;
    *out = self;
    self->refs++;
    return 0;
}

static uint32_t AddRef(SystemObject *self)
{
    return (uint32_t)++self->refs;
}

static uint32_t Release(SystemObject *self)
{
    int refs = --self->refs;
    if (refs == 0)
    {
        free(self->systemsXml);
        free(self->system);
        free(self);
    }
    return (uint32_t)refs;
}

/* The strings are the caller's to free (CoTaskMemFree, which is free here). */
static int32_t GetSystem(SystemObject *self, uint16_t **systemsXml, uint16_t **system, int32_t *serverType)
{
    *systemsXml = wdup(self->systemsXml);
    *system = wdup(self->system);
    *serverType = self->serverType;
    return 0;
}

static void *systemObjectVtbl[] = { (void *)QueryInterface, (void *)AddRef, (void *)Release, (void *)GetSystem };

void ConnectToSystem(const uint16_t *systemsXmlPath, const uint16_t *systemName, int32_t serverType, int32_t adviseEnabled, void **ppUnk)
{
    (void)adviseEnabled;
    SystemObject *object = calloc(1, sizeof(SystemObject));
    object->vtbl = systemObjectVtbl;
    object->refs = 1;
    object->systemsXml = wdup(systemsXmlPath);
    object->system = wdup(systemName);
    object->serverType = serverType;
    *ppUnk = object;
}
