/* The stand-in console window shared by the kernel32.dll and user32.dll
 * stand-ins: kernel32.dll owns it, user32.dll shows and hides it. */
#ifndef BUNNY_STUB_CONSOLE_H
#define BUNNY_STUB_CONSOLE_H

#include <stdint.h>

struct console_window {
    int visible;
};

/* The window behind the handle GetConsoleWindow returns. */
extern struct console_window console_window;

intptr_t GetConsoleWindow(void);

#endif
