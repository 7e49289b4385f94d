/* Stand-in for the console calls of Windows' kernel32.dll that
 * LogMaintenanceHandler (LogFileRetention.cs) imports: GetConsoleWindow and
 * GetConsoleProcessList. This process has a console window of its own, that no
 * other process shares; it is visible until user32.dll's ShowWindow hides it. */
#include "console.h"

#include <unistd.h>

struct console_window console_window = { 1 };

intptr_t GetConsoleWindow(void)
{
    return (intptr_t)&console_window;
}

/* Like Windows: the number of processes attached to the console; the ids are
 * stored only when they all fit. */
uint32_t GetConsoleProcessList(uint32_t *ids, uint32_t capacity)
{
    if (capacity >= 1)
        ids[0] = (uint32_t)getpid();
    return 1;
}
