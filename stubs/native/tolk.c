/* Stand-in for Tolk.dll (the Tolk screen-reader abstraction library), as
 * ScreenReader.cs imports it. The "running" reader is BUNNY_SCREEN_READER (see
 * reader.h); with none running, SAPI stands in when Tolk_TrySAPI(true) was
 * called. Speech is written on the console and is done when Tolk_Output
 * returns. Strings are UTF-16. */
#include "reader.h"

#include <stdbool.h>
#include <stdio.h>

static bool loaded;
static bool try_sapi;
static uint16_t name_utf16[64];

/* The reader Tolk would use now, or NULL when it has none. */
static const char *active_reader(void)
{
    const char *name = reader_name();
    if (name == NULL && try_sapi)
        name = "SAPI";
    return loaded ? name : NULL;
}

void Tolk_Load(void) { loaded = true; }

void Tolk_Unload(void) { loaded = false; }

bool Tolk_IsLoaded(void) { return loaded; }

void Tolk_TrySAPI(bool enabled) { try_sapi = enabled; }

bool Tolk_HasSpeech(void) { return active_reader() != NULL; }

const uint16_t *Tolk_DetectScreenReader(void)
{
    const unsigned char *s = (const unsigned char *)active_reader();
    if (s == NULL)
        return NULL;
    /* UTF-8 to UTF-16 into the static name buffer. */
    size_t n = 0;
    while (*s != 0 && n + 2 < sizeof name_utf16 / sizeof name_utf16[0]) {
        uint32_t cp = *s++;
        int more = cp >= 0xF0 ? 3 : cp >= 0xE0 ? 2 : cp >= 0xC0 ? 1 : 0;
        if (more != 0)
            cp &= 0x3F >> more;
        for (; more > 0 && (*s & 0xC0) == 0x80; more--)
            cp = (cp << 6) | (*s++ & 0x3F);
        if (cp >= 0x10000) {
            cp -= 0x10000;
            name_utf16[n++] = (uint16_t)(0xD800 + (cp >> 10));
            cp = 0xDC00 + (cp & 0x3FF);
        }
        name_utf16[n++] = (uint16_t)cp;
    }
    name_utf16[n] = 0;
    return name_utf16;
}

bool Tolk_Output(const uint16_t *text, bool interrupt)
{
    (void)interrupt; /* earlier speech is already done: nothing to cut off */
    const char *name = active_reader();
    if (name == NULL || text == NULL)
        return false;
    char prefix[80];
    snprintf(prefix, sizeof prefix, "Tolk %s", name);
    reader_write(prefix, text);
    return true;
}

bool Tolk_Silence(void)
{
    const char *name = active_reader();
    if (name == NULL)
        return false;
    char prefix[96];
    snprintf(prefix, sizeof prefix, "Tolk %s silence", name);
    reader_write(prefix, NULL);
    return true;
}
