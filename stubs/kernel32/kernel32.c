/*
 * Stand-in for the three Windows kernel32 calls that DigitalWM makes (INIOperation and
 * TransparentText), for Mono on Linux: GetPrivateProfileString and WritePrivateProfileString
 * read and write INI files, LoadLibrary loads a shared library with dlopen.
 * Built by test.sh and example.sh into libkernel32.so beside the assemblies that call it.
 */
#include <ctype.h>
#include <dlfcn.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

/* As on Windows, a backslash in a path separates folders. */
static char *unix_path(const char *path)
{
    char *copy = strdup(path);
    for (char *c = copy; *c; c++)
    {
        if (*c == '\\')
        {
            *c = '/';
        }
    }
    return copy;
}

/* The whole file as one NUL-terminated string; an empty one when it can't be read. */
static char *read_file(const char *path)
{
    char *text = calloc(1, 1);
    size_t length = 0;
    FILE *file = fopen(path, "r");
    if (file == NULL)
    {
        return text;
    }
    char chunk[4096];
    size_t count;
    while ((count = fread(chunk, 1, sizeof chunk, file)) > 0)
    {
        text = realloc(text, length + count + 1);
        memcpy(text + length, chunk, count);
        length += count;
        text[length] = '\0';
    }
    fclose(file);
    return text;
}

/* Trims [start, *end) of white space, in place of the two bounds. */
static const char *trim(const char *start, const char **end)
{
    while (start < *end && isspace((unsigned char)*start))
    {
        start++;
    }
    while (*end > start && isspace((unsigned char)(*end)[-1]))
    {
        (*end)--;
    }
    return start;
}

static int same(const char *start, const char *end, const char *name)
{
    size_t length = strlen(name);
    return (size_t)(end - start) == length && strncasecmp(start, name, length) == 0;
}

/* -1 when the line [start, end) is no section header, else whether it heads `section`. */
static int header_of(const char *start, const char *end, const char *section)
{
    start = trim(start, &end);
    if (start == end || *start != '[')
    {
        return -1;
    }
    const char *close = memchr(start, ']', end - start);
    if (close == NULL)
    {
        return -1;
    }
    start = trim(start + 1, &close);
    return same(start, close, section);
}

/* The value of `key` when the line [start, end) sets it, else NULL; *value_end ends it. */
static const char *value_of(const char *start, const char *end, const char *key, const char **value_end)
{
    const char *equals = memchr(start, '=', end - start);
    if (equals == NULL)
    {
        return NULL;
    }
    const char *name_end = equals;
    const char *name = trim(start, &name_end);
    if (!same(name, name_end, key))
    {
        return NULL;
    }
    *value_end = end;
    return trim(equals + 1, value_end);
}

int GetPrivateProfileString(const char *section, const char *key, const char *def,
                            char *buffer, int size, const char *path)
{
    char *file = unix_path(path);
    char *text = read_file(file);
    const char *value = def, *value_end = def + strlen(def);
    int in_section = 0;
    for (const char *line = text; *line; )
    {
        const char *end = strchr(line, '\n');
        const char *next = end ? end + 1 : line + strlen(line);
        end = end ? end : next;
        int header = header_of(line, end, section);
        const char *found;
        if (header >= 0)
        {
            in_section = header;
        }
        else if (in_section && (found = value_of(line, end, key, &value_end)) != NULL)
        {
            value = found;
            break;
        }
        line = next;
    }
    int count = 0;
    if (size > 0)
    {
        count = (int)(value_end - value) < size - 1 ? (int)(value_end - value) : size - 1;
        memcpy(buffer, value, count);
        buffer[count] = '\0';
    }
    free(text);
    free(file);
    return count;
}

long WritePrivateProfileString(const char *section, const char *key, const char *value, const char *path)
{
    char *file = unix_path(path);
    char *text = read_file(file);
    FILE *out = fopen(file, "w");
    free(file);
    if (out == NULL)
    {
        free(text);
        return 0;
    }
    int in_section = 0, written = 0;
    const char *unused;
    for (const char *line = text; *line; )
    {
        const char *end = strchr(line, '\n');
        const char *next = end ? end + 1 : line + strlen(line);
        end = end ? end : next;
        int header = header_of(line, end, section);
        if (header >= 0)
        {
            if (in_section && !written)
            {
                fprintf(out, "%s=%s\n", key, value);
                written = 1;
            }
            in_section = header;
        }
        else if (in_section && !written && value_of(line, end, key, &unused) != NULL)
        {
            fprintf(out, "%s=%s\n", key, value);
            written = 1;
            line = next;
            continue;
        }
        fprintf(out, "%.*s\n", (int)(end - line), line);
        line = next;
    }
    if (!written)
    {
        if (!in_section)
        {
            fprintf(out, "[%s]\n", section);
        }
        fprintf(out, "%s=%s\n", key, value);
    }
    free(text);
    return fclose(out) == 0;
}

void *LoadLibrary(const char *name)
{
    return dlopen(name, RTLD_NOW);
}
