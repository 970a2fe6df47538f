/*
 * Stand-in for the user32.dll calls of CommTools' Win32Api, for running CommTools under Mono on
 * Linux: a stand-in Windows shell with no windows. Its mode is held in the environment variable
 * SHELL_STANDIN: desktop (also when it is unset), startmenu, metroapp, or none (no shell at all).
 * ole32's stand-in IAppVisibility answers from the same variable.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include "shellmode.h"

#define TRAY_WINDOW ((void *)0x10010)
#define FOREGROUND_WINDOW ((void *)0x10020)
#define PRIMARY_MONITOR ((void *)0x10030)

#define WM_COMMAND 0x0111
#define WM_SYSCOMMAND 0x0112
#define SC_TASKLIST 0xF130

static int metroAppLeaving = 0;

void *FindWindow(const char *className, const char *windowName)
{
    if (IsMode("none") || className == NULL || strcmp(className, "Shell_TrayWnd") != 0)
    {
        return NULL;
    }
    return TRAY_WINDOW;
}

/*
 * To the tray: WM_SYSCOMMAND SC_TASKLIST toggles the Start menu (from a Metro app it opens the
 * Start menu); WM_COMMAND 0x1A3 then 0x1A0 leaves a Metro app for the desktop.
 */
intptr_t SendMessage(void *window, unsigned int message, intptr_t wParam, intptr_t lParam)
{
    if (window != TRAY_WINDOW || IsMode("none"))
    {
        return 0;
    }

    if (message == WM_SYSCOMMAND && wParam == SC_TASKLIST)
    {
        setenv("SHELL_STANDIN", IsMode("startmenu") ? "desktop" : "startmenu", 1);
    }
    else if (message == WM_COMMAND && wParam == 0x1A3)
    {
        metroAppLeaving = IsMode("metroapp");
    }
    else if (message == WM_COMMAND && wParam == 0x1A0)
    {
        if (metroAppLeaving && IsMode("metroapp"))
        {
            setenv("SHELL_STANDIN", "desktop", 1);
        }
        metroAppLeaving = 0;
    }
    return 0;
}

void *GetForegroundWindow(void)
{
    return FOREGROUND_WINDOW;
}

void *MonitorFromWindow(void *window, unsigned int flags)
{
    return PRIMARY_MONITOR;
}
