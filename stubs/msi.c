/*
 * Stand-in for msi.dll (built as stubs/bin/libmsi.so, the name under which Mono looks up "msi").
 * It is the installer session: it keeps the session's property table in memory. MsiSetProperty
 * also writes NAME=VALUE to the journal (stub.h), as the installer's log does. Strings arrive as
 * UTF-8 (CharSet.Auto under Mono); lengths count bytes.
 */
#include <string.h>
#include "stub.h"

typedef struct { char *name, *value; } Property;

static Property *properties;
static size_t count;

static Property *find(const char *name)
{
    for (size_t i = 0; i < count; i++)
        if (strcmp(properties[i].name, name) == 0)
            return &properties[i];
    return NULL;
}

uint32_t MsiSetProperty(void *session, const char *name, const char *value)
{
    if (!session)
        return ERROR_INVALID_HANDLE;
    if (!name || !*name)
        return ERROR_INVALID_PARAMETER;
    Property *property = find(name);
    if (!property) {
        properties = realloc(properties, (count + 1) * sizeof *properties);
        property = &properties[count++];
        property->name = strdup(name);
    } else
        free(property->value);
    property->value = strdup(value ? value : "");
    journal("MsiSetProperty %s=%s", name, property->value);
    return ERROR_SUCCESS;
}

/* A property never set reads as empty; a buffer too small gives ERROR_MORE_DATA and the length. */
uint32_t MsiGetProperty(void *session, const char *name, char *buffer, int *length)
{
    if (!session)
        return ERROR_INVALID_HANDLE;
    if (!name || !length)
        return ERROR_INVALID_PARAMETER;
    Property *property = find(name);
    const char *value = property ? property->value : "";
    int size = (int)strlen(value);
    if (!buffer || *length <= size) {
        if (buffer && *length > 0) {
            memcpy(buffer, value, *length - 1);
            buffer[*length - 1] = 0;
        }
        *length = size;
        return buffer ? ERROR_MORE_DATA : ERROR_SUCCESS;
    }
    memcpy(buffer, value, size + 1);
    *length = size;
    return ERROR_SUCCESS;
}
