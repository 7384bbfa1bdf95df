/*
 * Stand-in for advapi32.dll (built as stubs/bin/advapi32.dll): the registry calls that the library
 * makes work on Mono's own registry store, so that they see what Microsoft.Win32.Registry writes
 * and the other way round. HKEY_LOCAL_MACHINE is the folder $MONO_REGISTRY_PATH/LocalMachine
 * (default /etc/mono/registry/LocalMachine): one folder a key, its name lowercased, its values in
 * that folder's values.xml. ConvertStringSecurityDescriptorToSecurityDescriptor checks SDDL text;
 * the descriptor it hands back holds that text, since only the spooler stand-in receives it.
 */
#include <ctype.h>
#include <dirent.h>
#include <errno.h>
#include <locale.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>
#include <wchar.h>
#include <wctype.h>
#include "stub.h"

#define HKEY_LOCAL_MACHINE ((uintptr_t)0x80000002u)
#define FIRST_HANDLE 0x1000
#define MAX_KEYS 256

static char *keys[MAX_KEYS];

static char *store(void)
{
    const char *root = getenv("MONO_REGISTRY_PATH");
    char *path = malloc(strlen(root ? root : "/etc/mono/registry") + 14);
    sprintf(path, "%s/LocalMachine", root ? root : "/etc/mono/registry");
    return path;
}

/* The folder of an open key, in memory the caller frees; NULL for a handle that is not open. */
static char *folder(uintptr_t key)
{
    if (key == HKEY_LOCAL_MACHINE)
        return store();
    if (key >= FIRST_HANDLE && key < FIRST_HANDLE + MAX_KEYS && keys[key - FIRST_HANDLE])
        return strdup(keys[key - FIRST_HANDLE]);
    return NULL;
}

/* UTF-8, whatever the process's own locale is. */
static locale_t utf8Locale(void)
{
    static locale_t utf;
    if (!utf)
        utf = newlocale(LC_CTYPE_MASK, "C.UTF-8", (locale_t)0);
    return utf;
}

/* UTF-8 text as wide characters, in memory the caller frees; n is their count. */
static wchar_t *widen(const char *text, size_t *n)
{
    locale_t old = uselocale(utf8Locale());
    *n = mbstowcs(NULL, text, 0);
    wchar_t *wide = malloc((*n + 1) * sizeof *wide);
    mbstowcs(wide, text, *n + 1);
    uselocale(old);
    return wide;
}

/* base/subKey with backslashes as slashes and the name lowercased, as Mono stores it. */
static char *join(const char *base, const char *subKey)
{
    if (!subKey || !*subKey)
        return strdup(base);
    size_t n;
    wchar_t *wide = widen(subKey, &n);
    for (size_t i = 0; i < n; i++)
        wide[i] = wide[i] == L'\\' ? L'/' : towlower(wide[i]);
    char *path = malloc(strlen(base) + n * 4 + 2);
    sprintf(path, "%s/", base);
    locale_t old = uselocale(utf8Locale());
    wcstombs(path + strlen(path), wide, n * 4 + 1);
    uselocale(old);
    free(wide);
    return path;
}

static int isFolder(const char *path)
{
    struct stat info;
    return stat(path, &info) == 0 && S_ISDIR(info.st_mode);
}

int RegOpenKeyExW(uintptr_t key, const uint16_t *subKey, uint32_t options, uint32_t access, uintptr_t *result)
{
    *result = 0;
    char *base = folder(key);
    if (!base)
        return ERROR_INVALID_HANDLE;
    char *name = utf8(subKey), *path = join(base, name);
    free(base);
    free(name);
    if (!isFolder(path)) {
        free(path);
        return ERROR_FILE_NOT_FOUND;
    }
    for (int i = 0; i < MAX_KEYS; i++)
        if (!keys[i]) {
            keys[i] = path;
            *result = FIRST_HANDLE + i;
            return ERROR_SUCCESS;
        }
    free(path);
    return ERROR_ACCESS_DENIED;
}

int RegCloseKey(uintptr_t key)
{
    if (key == HKEY_LOCAL_MACHINE)
        return ERROR_SUCCESS;
    if (key < FIRST_HANDLE || key >= FIRST_HANDLE + MAX_KEYS || !keys[key - FIRST_HANDLE])
        return ERROR_INVALID_HANDLE;
    free(keys[key - FIRST_HANDLE]);
    keys[key - FIRST_HANDLE] = NULL;
    return ERROR_SUCCESS;
}

/* Removes a key that has no subkeys. The name arrives as UTF-8 (no CharSet under Mono). */
int RegDeleteKeyEx(uintptr_t key, const char *subKey, uint32_t access, uint32_t reserved)
{
    char *base = folder(key);
    if (!base)
        return ERROR_INVALID_HANDLE;
    char *path = join(base, subKey);
    free(base);
    DIR *dir = isFolder(path) ? opendir(path) : NULL;
    int result = dir ? ERROR_SUCCESS : ERROR_FILE_NOT_FOUND;
    struct dirent *entry;
    char file[4096];
    while (dir && (entry = readdir(dir)))
        if (strcmp(entry->d_name, ".") && strcmp(entry->d_name, "..")) {
            snprintf(file, sizeof file, "%s/%s", path, entry->d_name);
            if (isFolder(file))
                result = ERROR_ACCESS_DENIED;
        }
    if (dir)
        rewinddir(dir);
    while (result == ERROR_SUCCESS && (entry = readdir(dir)))
        if (strcmp(entry->d_name, ".") && strcmp(entry->d_name, "..")) {
            snprintf(file, sizeof file, "%s/%s", path, entry->d_name);
            unlink(file);
        }
    if (dir)
        closedir(dir);
    if (result == ERROR_SUCCESS && rmdir(path) != 0)
        result = ERROR_ACCESS_DENIED;
    free(path);
    return result;
}

/* XML text from start to end with its entities replaced, in memory the caller frees. */
static char *unescape(const char *start, const char *end)
{
    static const char *entities[][2] = { { "&amp;", "&" }, { "&lt;", "<" }, { "&gt;", ">" }, { "&quot;", "\"" }, { "&apos;", "'" } };
    char *out = malloc(end - start + 1), *o = out;
    while (start < end) {
        size_t i = 0;
        while (i < 5 && strncmp(start, entities[i][0], strlen(entities[i][0])) != 0)
            i++;
        if (i < 5) {
            *o++ = entities[i][1][0];
            start += strlen(entities[i][0]);
        } else
            *o++ = *start++;
    }
    *o = 0;
    return out;
}

/* Appends UTF-8 text as UTF-16 with its terminator; returns the new length in bytes. */
static size_t appendUtf16(uint8_t **data, size_t length, const char *text)
{
    size_t n;
    wchar_t *wide = widen(text, &n);
    *data = realloc(*data, length + (n + 1) * 4);
    for (size_t i = 0; i <= n; i++) {
        uint32_t c = (uint32_t)wide[i];
        if (c >= 0x10000) {
            c -= 0x10000;
            (*data)[length++] = (uint8_t)(0xD800 + (c >> 10));
            (*data)[length++] = (uint8_t)((0xD800 + (c >> 10)) >> 8);
            c = 0xDC00 + (c & 0x3FF);
        }
        (*data)[length++] = (uint8_t)c;
        (*data)[length++] = (uint8_t)(c >> 8);
    }
    free(wide);
    return length;
}

static size_t base64(uint8_t **data, const char *text)
{
    static const char alphabet[] = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/";
    *data = malloc(strlen(text) * 3 / 4 + 3);
    size_t length = 0;
    uint32_t bits = 0;
    int count = 0;
    for (; *text; text++) {
        const char *at = strchr(alphabet, *text);
        if (!at)
            continue;
        bits = bits << 6 | (uint32_t)(at - alphabet);
        if ((count += 6) >= 8)
            (*data)[length++] = (uint8_t)(bits >> (count -= 8));
    }
    return length;
}

/* The value's kind and data as Windows gives them, read from the key's values.xml. */
static int readValue(const char *path, const char *wanted, uint32_t *kind, uint8_t **data, size_t *length)
{
    char file[4096];
    snprintf(file, sizeof file, "%s/values.xml", path);
    FILE *in = fopen(file, "rb");
    if (!in)
        return ERROR_FILE_NOT_FOUND;
    fseek(in, 0, SEEK_END);
    long size = ftell(in);
    char *xml = calloc(size + 1, 1);
    fseek(in, 0, SEEK_SET);
    size = (long)fread(xml, 1, size, in);
    fclose(in);
    int result = ERROR_FILE_NOT_FOUND;
    for (char *at = strstr(xml, "<value name=\""); at; at = strstr(at, "<value name=\"")) {
        at += 13;
        char *quote = strchr(at, '"');
        char *name = unescape(at, quote), *type = strstr(quote, "type=\"") + 6;
        int match = strcmp(name, wanted) == 0;
        free(name);
        if (!match)
            continue;
        char *close = strchr(type, '>');
        char *content = close[-1] == '/' ? close : close + 1;
        char *end = close[-1] == '/' ? close : strstr(content, "</value>");
        char *text = unescape(content, end);
        *length = 0;
        *data = NULL;
        if (!strncmp(type, "string\"", 7) || !strncmp(type, "expand\"", 7)) {
            *kind = type[0] == 's' ? 1 : 2;
            *length = appendUtf16(data, 0, text);
        } else if (!strncmp(type, "int\"", 4)) {
            uint32_t number = (uint32_t)strtol(text, NULL, 10);
            *kind = 4;
            *data = malloc(*length = 4);
            memcpy(*data, &number, 4);
        } else if (!strncmp(type, "qword\"", 6)) {
            uint64_t number = (uint64_t)strtoll(text, NULL, 10);
            *kind = 11;
            *data = malloc(*length = 8);
            memcpy(*data, &number, 8);
        } else if (!strncmp(type, "bytearray\"", 10)) {
            *kind = 3;
            *length = base64(data, text);
        } else {
            *kind = 7;
            for (char *s = strstr(content, "<string"); s && s < end; s = strstr(s + 1, "<string")) {
                char *sClose = strchr(s, '>');
                char *item = sClose[-1] == '/' ? strdup("") : unescape(sClose + 1, strstr(sClose, "</string>"));
                *length = appendUtf16(data, *length, item);
                free(item);
            }
            *length = appendUtf16(data, *length, "");
        }
        free(text);
        result = ERROR_SUCCESS;
        break;
    }
    free(xml);
    return result;
}

int RegQueryValueExW(uintptr_t key, const uint16_t *valueName, void *reserved, uint32_t *kind, uint8_t *data, uint32_t *size)
{
    char *path = folder(key);
    if (!path)
        return ERROR_INVALID_HANDLE;
    char *name = valueName ? utf8(valueName) : strdup("");
    uint8_t *value = NULL;
    size_t length = 0;
    uint32_t valueKind = 0;
    int result = readValue(path, name, &valueKind, &value, &length);
    free(path);
    free(name);
    if (result == ERROR_SUCCESS) {
        if (kind)
            *kind = valueKind;
        if (data && size && *size < length)
            result = ERROR_MORE_DATA;
        else if (data)
            memcpy(data, value, length);
        if (size)
            *size = (uint32_t)length;
    }
    free(value);
    return result;
}

/* S-1-... or a two-letter alias such as BA; returns the text after it, or NULL. */
static const char *sid(const char *p)
{
    if (p[0] == 'S' && p[1] == '-' && isdigit((unsigned char)p[2])) {
        for (p += 2; isdigit((unsigned char)*p) || (*p == '-' && isdigit((unsigned char)p[1])); p++)
            ;
        return p;
    }
    return isupper((unsigned char)p[0]) && isupper((unsigned char)p[1]) ? p + 2 : NULL;
}

/* ACL flags (P, AI, AR, NO_ACCESS_CONTROL...) then ACEs: (type;flags;rights;object;inherited;sid[;attribute]) */
static const char *acl(const char *p)
{
    for (; *p && *p != '(' && !(strchr("OGDS", *p) && p[1] == ':'); p++)
        if (!isupper((unsigned char)*p) && *p != '_')
            return NULL;
    while (*p == '(') {
        const char *field = ++p;
        int fields = 0;
        if (!isupper((unsigned char)*p))
            return NULL;
        for (;; p++) {
            if (*p == ';' || *p == ')') {
                if (fields == 5 && sid(field) != p)
                    return NULL;
                fields++;
                field = p + 1;
                if (*p == ')')
                    break;
            } else if (!*p || (fields < 5 && !isalnum((unsigned char)*p) && *p != '-'))
                return NULL;
        }
        p++;
        if (fields != 6 && fields != 7)
            return NULL;
    }
    return p;
}

int ConvertStringSecurityDescriptorToSecurityDescriptor(const uint16_t *text, uint32_t revision, void **descriptor, uint32_t *size)
{
    char *sddl = utf8(text);
    const char *p = sddl;
    int seen = 0;
    while (p && *p) {
        const char *part = strchr("OGDS", *p);
        if (!part || p[1] != ':' || (seen & 1 << (part - "OGDS")))
            p = NULL;
        else {
            seen |= 1 << (part - "OGDS");
            p = *p == 'O' || *p == 'G' ? sid(p + 2) : acl(p + 2);
        }
    }
    if (revision != 1 || !p || !seen) {
        free(sddl);
        errno = ERROR_INVALID_PARAMETER;
        return 0;
    }
    *descriptor = sddl;
    *size = (uint32_t)strlen(sddl) + 1;
    return 1;
}
