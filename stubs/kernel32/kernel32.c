/* Stand-in for the two Windows kernel32 INI calls that src/Utility.cs imports
   (GetPrivateProfileString, WritePrivateProfileString), for machines without kernel32.
   The program's build compiles it beside the program as kernel32.dll.so. */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

/* Trims blanks and the line end in place and returns the start. */
static char *trim(char *s)
{
    char *e = s + strlen(s);
    while (e > s && isspace((unsigned char)e[-1])) *--e = 0;
    while (isspace((unsigned char)*s)) s++;
    return s;
}

/* Section name of a "[name]" line, or NULL. The line is a trimmed copy. */
static char *section_of(char *line)
{
    size_t n = strlen(line);
    if (n < 2 || line[0] != '[' || line[n - 1] != ']') return NULL;
    line[n - 1] = 0;
    return trim(line + 1);
}

/* Value of a "key=value" line in place when its key is the one asked for, else NULL. */
static char *value_of(char *line, const char *key)
{
    char *eq = strchr(line, '=');
    if (!eq) return NULL;
    *eq = 0;
    return strcasecmp(trim(line), key) == 0 ? trim(eq + 1) : NULL;
}

/* Reads the file into lines that keep their own line ends; returns the count, -1 when missing. */
static int read_lines(const char *file, char ***lines)
{
    FILE *f = fopen(file, "r");
    *lines = NULL;
    if (!f) return -1;
    int count = 0;
    char *line = NULL;
    size_t size = 0;
    while (getline(&line, &size, f) != -1) {
        *lines = realloc(*lines, (count + 1) * sizeof(char *));
        (*lines)[count++] = strdup(line);
    }
    free(line);
    fclose(f);
    return count;
}

static void free_lines(char **lines, int count)
{
    for (int i = 0; i < count; i++) free(lines[i]);
    free(lines);
}

/* Finds key in section: *key_line is its line or -1, *last the last non-blank line of the
   section or -1 when the section is missing. */
static void find_key(char **lines, int count, const char *section, const char *key, int *key_line, int *last, char **value)
{
    int in_section = 0;
    *key_line = *last = -1;
    for (int i = 0; i < count; i++) {
        char *copy = strdup(lines[i]), *line = trim(copy), *name = section_of(line), *found;
        if (name) in_section = strcasecmp(name, section) == 0;
        if (in_section && *line) *last = i;
        if (in_section && !name && *key_line < 0 && (found = value_of(line, key))) {
            *key_line = i;
            if (value) *value = strdup(found);
        }
        free(copy);
    }
}

unsigned int GetPrivateProfileString(const char *section, const char *key, const char *def, char *buffer, unsigned int size, const char *file)
{
    char **lines, *value = NULL;
    int count = read_lines(file, &lines), key_line, last;
    if (count >= 0) {
        find_key(lines, count, section, key, &key_line, &last, &value);
        free_lines(lines, count);
    }
    const char *result = value ? value : def;
    size_t n = strlen(result);
    if (n > size - 1) n = size - 1;
    memcpy(buffer, result, n);
    buffer[n] = 0;
    free(value);
    return (unsigned int)n;
}

int WritePrivateProfileString(const char *section, const char *key, const char *value, const char *file)
{
    char **lines;
    int count = read_lines(file, &lines), key_line = -1, last = -1;
    if (count < 0) count = 0;
    else find_key(lines, count, section, key, &key_line, &last, NULL);
    FILE *f = fopen(file, "w");
    if (!f) {
        free_lines(lines, count);
        return 0;
    }
    for (int i = 0; i < count; i++) {
        const char *line = lines[i];
        size_t n = strlen(line);
        if (i == key_line) fprintf(f, "%s=%s\n", key, value);
        else fprintf(f, "%s%s", line, n && line[n - 1] == '\n' ? "" : "\n");
        if (i == last && key_line < 0) fprintf(f, "%s=%s\n", key, value);
    }
    if (last < 0) fprintf(f, "[%s]\n%s=%s\n", section, key, value);
    free_lines(lines, count);
    return fclose(f) == 0;
}
