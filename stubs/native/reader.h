/* Shared part of the stand-in screen reader (Tolk.dll, ZDSRAPI.dll,
 * BunnyNvdaControllerClient32.dll): which reader is "running", and writing what
 * it is told to speak or show in braille on the console. Not a Windows API. */
#ifndef BUNNY_STUB_READER_H
#define BUNNY_STUB_READER_H

#include <stdint.h>

#define STUB_HIDDEN __attribute__((visibility("hidden")))

/* The running reader, from BUNNY_SCREEN_READER: "NVDA" when unset or empty,
 * NULL when set to "none" (no reader running), otherwise the value itself. */
STUB_HIDDEN const char *reader_name(void);
/* 1 when the running reader is the named one. */
STUB_HIDDEN int reader_is(const char *name);
/* Writes "[prefix] text" as one line on stdout and flushes it; text is UTF-16
 * (may be NULL, then only "[prefix]" is written). Line breaks become spaces. */
STUB_HIDDEN void reader_write(const char *prefix, const uint16_t *text);

#endif
