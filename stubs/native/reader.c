/* Shared part of the stand-in screen reader (see reader.h); compiled into each
 * stand-in reader library. */
#include "reader.h"

#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

const char *reader_name(void)
{
    const char *name = getenv("BUNNY_SCREEN_READER");
    if (name == NULL || name[0] == '\0')
        return "NVDA";
    if (strcasecmp(name, "none") == 0)
        return NULL;
    return name;
}

int reader_is(const char *name)
{
    const char *running = reader_name();
    return running != NULL && strcmp(running, name) == 0;
}

/* Appends code point cp as UTF-8. */
static size_t put_utf8(char *out, uint32_t cp)
{
    if (cp < 0x80) { out[0] = (char)cp; return 1; }
    if (cp < 0x800) {
        out[0] = (char)(0xC0 | (cp >> 6));
        out[1] = (char)(0x80 | (cp & 0x3F));
        return 2;
    }
    if (cp < 0x10000) {
        out[0] = (char)(0xE0 | (cp >> 12));
        out[1] = (char)(0x80 | ((cp >> 6) & 0x3F));
        out[2] = (char)(0x80 | (cp & 0x3F));
        return 3;
    }
    out[0] = (char)(0xF0 | (cp >> 18));
    out[1] = (char)(0x80 | ((cp >> 12) & 0x3F));
    out[2] = (char)(0x80 | ((cp >> 6) & 0x3F));
    out[3] = (char)(0x80 | (cp & 0x3F));
    return 4;
}

void reader_write(const char *prefix, const uint16_t *text)
{
    size_t units = 0;
    if (text != NULL)
        while (text[units] != 0)
            units++;
    /* At most 3 UTF-8 bytes per UTF-16 unit (a pair gives 4 for 2 units). */
    size_t size = strlen(prefix) + 4 + units * 3 + 2;
    char *line = malloc(size);
    if (line == NULL)
        return;
    size_t n = (size_t)sprintf(line, "[%s]", prefix);
    if (text != NULL) {
        line[n++] = ' ';
        for (size_t i = 0; i < units; i++) {
            uint32_t cp = text[i];
            if (cp >= 0xD800 && cp <= 0xDBFF && i + 1 < units
                && text[i + 1] >= 0xDC00 && text[i + 1] <= 0xDFFF) {
                cp = 0x10000 + ((cp - 0xD800) << 10) + (text[i + 1] - 0xDC00);
                i++;
            } else if (cp >= 0xD800 && cp <= 0xDFFF) {
                cp = 0xFFFD; /* lone surrogate */
            } else if (cp == '\r' || cp == '\n') {
                cp = ' ';
            }
            n += put_utf8(line + n, cp);
        }
    }
    line[n++] = '\n';
    flockfile(stdout);
    fwrite(line, 1, n, stdout);
    fflush(stdout);
    funlockfile(stdout);
    free(line);
}
