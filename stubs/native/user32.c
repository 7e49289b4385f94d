/* Stand-in for the window calls of Windows' user32.dll that
 * LogMaintenanceHandler (LogFileRetention.cs) imports: IsWindowVisible and
 * ShowWindow, for the console window of the kernel32.dll stand-in (the only
 * window there is). A change of visibility is reported on the console. */
#include "console.h"

#include <stdio.h>

#define SW_HIDE 0

int IsWindowVisible(intptr_t window)
{
    return window == GetConsoleWindow() && console_window.visible;
}

/* Like Windows: returns whether the window was visible before. */
int ShowWindow(intptr_t window, int command)
{
    if (window != GetConsoleWindow())
        return 0;
    int was_visible = console_window.visible;
    console_window.visible = command != SW_HIDE;
    if (console_window.visible != was_visible) {
        printf("[console window] %s\n", console_window.visible ? "shown" : "hidden");
        fflush(stdout);
    }
    return was_visible;
}
