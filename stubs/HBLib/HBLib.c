/*
 * Stand-in for HBLib, the native backup host's own library, which is not to be had here.
 * It exports every function that PELRILOR.Managed.Interfaces/Native.cs imports, and the few
 * that the example host needs to open a Link and to make and read lists and strings:
 * - a native string holds UTF-16 text;
 * - the log writes each line to standard error with its event's name;
 * - a Link is a settings file of Key=Value lines (UTF-8), written back on every set;
 * - a file list and a string list keep what is added.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef uint16_t wchar16;

/* ---- UTF-16 text ---- */

static size_t length16(const wchar16 *s)
{
    size_t n = 0;
    while (s && s[n]) n++;
    return n;
}

static wchar16 *copy16(const wchar16 *s)
{
    size_t n = length16(s);
    wchar16 *r = malloc((n + 1) * sizeof(wchar16));
    if (n) memcpy(r, s, n * sizeof(wchar16));
    r[n] = 0;
    return r;
}

static char *to_utf8(const wchar16 *s)
{
    size_t n = length16(s), o = 0;
    char *r = malloc(n * 3 + 1);
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) r[o++] = (char)c;
        else if (c < 0x800) { r[o++] = (char)(0xC0 | c >> 6); r[o++] = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { r[o++] = (char)(0xE0 | c >> 12); r[o++] = (char)(0x80 | (c >> 6 & 0x3F)); r[o++] = (char)(0x80 | (c & 0x3F)); }
        else { r[o++] = (char)(0xF0 | c >> 18); r[o++] = (char)(0x80 | (c >> 12 & 0x3F)); r[o++] = (char)(0x80 | (c >> 6 & 0x3F)); r[o++] = (char)(0x80 | (c & 0x3F)); }
    }
    r[o] = 0;
    return r;
}

static wchar16 *from_utf8(const char *s)
{
    const unsigned char *p = (const unsigned char *)s;
    wchar16 *r = malloc((strlen(s) + 1) * sizeof(wchar16));
    size_t o = 0;
    while (*p) {
        uint32_t c = *p++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more) c &= 0x3F >> more;
        for (; more && (*p & 0xC0) == 0x80; more--) c = c << 6 | (*p++ & 0x3F);
        if (c >= 0x10000) { c -= 0x10000; r[o++] = (wchar16)(0xD800 + (c >> 10)); c = 0xDC00 + (c & 0x3FF); }
        r[o++] = (wchar16)c;
    }
    r[o] = 0;
    return r;
}

/* ---- Strings ---- */

typedef struct { wchar16 *text; } String;

String *String_Alloc(const wchar16 *value)
{
    String *s = malloc(sizeof(String));
    s->text = copy16(value);
    return s;
}

void String_Assign(String *s, const wchar16 *value)
{
    wchar16 *text = copy16(value);
    free(s->text);
    s->text = text;
}

String *String_Dup(String *s) { return String_Alloc(s->text); }
const wchar16 *String_CStr(String *s) { return s->text; }
const wchar16 *String_CStrDup(String *dup) { return dup->text; }

void String_Free(String *s)
{
    if (!s) return;
    free(s->text);
    free(s);
}

void String_FreeDup(String *dup) { String_Free(dup); }

/* ---- Log ---- */

void Log_Write(void *log, int e, const wchar16 *message)
{
    static const char *names[] = { "MESSAGE", "WARNING", "FAILURE", "VERBOSE", "SESSION_START", "SESSION_END" };
    char *text = to_utf8(message);
    (void)log;
    fprintf(stderr, "%s %s\n", e >= 0 && e < 6 ? names[e] : "EVENT", text);
    free(text);
}

/* ---- Link: a settings file of Key=Value lines ---- */

typedef struct {
    char *path;
    size_t count;
    char **keys;
    char **values;
} Link;

static void link_set(Link *link, const char *key, const char *value)
{
    for (size_t i = 0; i < link->count; i++) {
        if (strcmp(link->keys[i], key) == 0) {
            free(link->values[i]);
            link->values[i] = strdup(value);
            return;
        }
    }
    link->keys = realloc(link->keys, (link->count + 1) * sizeof(char *));
    link->values = realloc(link->values, (link->count + 1) * sizeof(char *));
    link->keys[link->count] = strdup(key);
    link->values[link->count++] = strdup(value);
}

static Link *link_load(const char *path)
{
    Link *link = calloc(1, sizeof(Link));
    link->path = strdup(path);
    FILE *f = fopen(path, "r");
    if (!f) return link;
    char *line = NULL;
    size_t size = 0;
    while (getline(&line, &size, f) >= 0) {
        line[strcspn(line, "\r\n")] = 0;
        char *eq = strchr(line, '=');
        if (!eq) continue;
        *eq = 0;
        link_set(link, line, eq + 1);
    }
    free(line);
    fclose(f);
    return link;
}

void Link_Free(Link *link)
{
    if (!link) return;
    for (size_t i = 0; i < link->count; i++) {
        free(link->keys[i]);
        free(link->values[i]);
    }
    free(link->keys);
    free(link->values);
    free(link->path);
    free(link);
}

Link *Link_Open(const wchar16 *path)
{
    char *p = to_utf8(path);
    Link *link = link_load(p);
    free(p);
    return link;
}

int Link_GetValue1(Link *link, const wchar16 *paramName, String **value)
{
    char *key = to_utf8(paramName);
    int found = 0;
    for (size_t i = 0; i < link->count && !found; i++) {
        if (strcmp(link->keys[i], key) == 0) {
            wchar16 *text = from_utf8(link->values[i]);
            *value = String_Alloc(text);
            free(text);
            found = 1;
        }
    }
    free(key);
    return found;
}

int Link_GetValue2(Link *link, const wchar16 *file, const wchar16 *paramName, String **value)
{
    (void)link;
    Link *other = Link_Open(file);
    int found = Link_GetValue1(other, paramName, value);
    Link_Free(other);
    return found;
}

int Link_SetValue(Link *link, const wchar16 *paramName, const wchar16 *value)
{
    char *key = to_utf8(paramName), *text = to_utf8(value);
    link_set(link, key, text);
    free(key);
    free(text);
    FILE *f = fopen(link->path, "w");
    if (!f) return 0;
    for (size_t i = 0; i < link->count; i++)
        fprintf(f, "%s=%s\n", link->keys[i], link->values[i]);
    return fclose(f) == 0;
}

/* ---- File list: names with the layout of FileList.FileAttributesWrapper ---- */

typedef struct {
    int32_t HasCreationDate;
    int64_t CreationDate;
    int32_t HasLastAccessDate;
    int64_t LastAccessDate;
    int32_t HasLastModificationDate;
    int64_t LastModificationDate;
    int32_t HasSize;
    uint64_t Size;
    uint32_t Type;
    String *Custom;
} FileAttributes;

typedef struct {
    size_t count;
    wchar16 **names;
    FileAttributes *attributes;
} FileList;

FileList *FileList_New(void) { return calloc(1, sizeof(FileList)); }
int FileList_Count(FileList *list) { return (int)list->count; }
const wchar16 *FileList_Name(FileList *list, int i) { return list->names[i]; }
const FileAttributes *FileList_Attributes(FileList *list, int i) { return &list->attributes[i]; }

void FileList_Add(FileList *list, const wchar16 *name, const FileAttributes *attributes)
{
    list->names = realloc(list->names, (list->count + 1) * sizeof(wchar16 *));
    list->attributes = realloc(list->attributes, (list->count + 1) * sizeof(FileAttributes));
    list->names[list->count] = copy16(name);
    list->attributes[list->count] = *attributes;
    if (attributes->Custom) list->attributes[list->count].Custom = String_Dup(attributes->Custom);
    list->count++;
}

void FileList_Free(FileList *list)
{
    for (size_t i = 0; i < list->count; i++) {
        free(list->names[i]);
        String_Free(list->attributes[i].Custom);
    }
    free(list->names);
    free(list->attributes);
    free(list);
}

/* ---- String list ---- */

typedef struct {
    size_t count;
    wchar16 **items;
} StringList;

StringList *StringList_New(void) { return calloc(1, sizeof(StringList)); }
int StringList_Count(StringList *list) { return (int)list->count; }
const wchar16 *StringList_Get(StringList *list, int i) { return list->items[i]; }

void StringList_Add(StringList *list, const wchar16 *value)
{
    list->items = realloc(list->items, (list->count + 1) * sizeof(wchar16 *));
    list->items[list->count++] = copy16(value);
}

void StringList_Free(StringList *list)
{
    for (size_t i = 0; i < list->count; i++) free(list->items[i]);
    free(list->items);
    free(list);
}
