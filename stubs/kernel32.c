/*
 * Stand-in for the Windows profile API of kernel32 (GetPrivateProfileString,
 * WritePrivateProfileString, GetPrivateProfileSection), which IniFile calls through DllImport and
 * which does not exist on Linux. It does the INI-file work itself on the file that the path names.
 * The test build compiles it to libkernel32.so beside the assemblies; Mono's DllImport("kernel32")
 * and DllImport("kernel32.dll") find it there. Strings arrive as UTF-8 char*.
 */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

/* The whole file, NUL-terminated, or NULL when it cannot be read. */
static char *read_file(const char *path, long *len)
{
    FILE *f = fopen(path, "rb");
    char *data;
    if (!f) return NULL;
    fseek(f, 0, SEEK_END);
    *len = ftell(f);
    fseek(f, 0, SEEK_SET);
    data = malloc(*len + 1);
    *len = (long)fread(data, 1, *len, f);
    data[*len] = 0;
    fclose(f);
    return data;
}

static void trim(const char **b, const char **e)
{
    while (*b < *e && isspace((unsigned char)**b)) (*b)++;
    while (*e > *b && isspace((unsigned char)(*e)[-1])) (*e)--;
}

/* Sets [*b, *e) to the line at p without its line break; returns the start of the next line. */
static const char *next_line(const char *p, const char *end, const char **b, const char **e)
{
    const char *nl = memchr(p, '\n', end - p);
    *b = p;
    *e = nl ? nl : end;
    if (*e > *b && (*e)[-1] == '\r') (*e)--;
    return nl ? nl + 1 : end;
}

/* Whether the line is a section header; its trimmed name goes to [*nb, *ne). */
static int header(const char *b, const char *e, const char **nb, const char **ne)
{
    trim(&b, &e);
    if (e - b < 2 || *b != '[' || e[-1] != ']') return 0;
    *nb = b + 1;
    *ne = e - 1;
    trim(nb, ne);
    return 1;
}

/* Compares a name in the file with a name given by the caller, case-insensitively and trimmed. */
static int same(const char *b, const char *e, const char *name)
{
    const char *nb = name, *ne = name + strlen(name);
    trim(&nb, &ne);
    return e - b == ne - nb && strncasecmp(b, nb, e - b) == 0;
}

struct spot
{
    int section_found;
    const char *section_end;     /* just past the last non-blank line of the section */
    const char *line, *line_end; /* the key's line, without its line break */
    const char *value, *value_end;
};

static void find(const char *data, const char *end, const char *section, const char *key, struct spot *s)
{
    const char *p = data, *b, *e, *nb, *ne, *eq;
    int inside = 0;
    memset(s, 0, sizeof *s);
    while (p < end)
    {
        const char *after = next_line(p, end, &b, &e);
        if (header(b, e, &nb, &ne))
        {
            inside = same(nb, ne, section);
            if (inside)
            {
                s->section_found = 1;
                s->section_end = after;
            }
        }
        else if (inside)
        {
            nb = b;
            ne = e;
            trim(&nb, &ne);
            if (nb < ne) s->section_end = after;
            eq = memchr(b, '=', e - b);
            if (eq && !s->line)
            {
                nb = b;
                ne = eq;
                trim(&nb, &ne);
                if (same(nb, ne, key))
                {
                    s->line = b;
                    s->line_end = e;
                    s->value = eq + 1;
                    s->value_end = e;
                    trim(&s->value, &s->value_end);
                }
            }
        }
        p = after;
    }
}

int GetPrivateProfileString(const char *section, const char *key, const char *def, char *buffer, int size, const char *path)
{
    long len = 0;
    char *data = read_file(path, &len);
    const char *src = def ? def : "";
    size_t n = strlen(src);
    struct spot s;

    if (data)
    {
        find(data, data + len, section, key, &s);
        if (s.line)
        {
            src = s.value;
            n = s.value_end - s.value;
        }
    }
    if (size <= 0)
        n = 0;
    else
    {
        if (n > (size_t)size - 1) n = size - 1;
        memcpy(buffer, src, n);
        buffer[n] = 0;
    }
    free(data);
    return (int)n;
}

int WritePrivateProfileString(const char *section, const char *key, const char *value, const char *path)
{
    long len = 0;
    char *data = read_file(path, &len);
    const char *end, *cut, *rest;
    struct spot s;
    FILE *f;

    if (!data) data = calloc(1, 1);
    end = data + len;
    find(data, end, section, key, &s);

    f = fopen(path, "wb");
    if (!f)
    {
        free(data);
        return 0;
    }
    if (s.line)
    {
        cut = s.line;
        rest = s.line_end;
    }
    else
    {
        cut = rest = s.section_found ? s.section_end : end;
    }
    fwrite(data, 1, cut - data, f);
    if (!s.line && cut > data && cut[-1] != '\n') fputc('\n', f);
    if (!s.section_found) fprintf(f, "[%s]\n", section);
    fprintf(f, s.line ? "%s=%s" : "%s=%s\n", key, value);
    fwrite(rest, 1, end - rest, f);
    free(data);
    return fclose(f) == 0;
}

int GetPrivateProfileSection(const char *section, char *buffer, int size, const char *path)
{
    long len = 0;
    char *data = read_file(path, &len);
    const char *p, *end, *b, *e, *nb, *ne;
    int inside = 0, n = 0;

    if (size <= 0)
    {
        free(data);
        return 0;
    }
    if (data)
    {
        p = data;
        end = data + len;
        while (p < end)
        {
            p = next_line(p, end, &b, &e);
            if (header(b, e, &nb, &ne))
            {
                inside = same(nb, ne, section);
                continue;
            }
            trim(&b, &e);
            if (!inside || b == e) continue;
            /* room for the line, its NUL and the final NUL */
            if (n + (e - b) + 2 > size) break;
            memcpy(buffer + n, b, e - b);
            n += (int)(e - b);
            buffer[n++] = 0;
        }
    }
    buffer[n] = 0;
    free(data);
    return n;
}
