/*
 * The mode of the stand-in Windows shell that user32.c and ole32.c share, held in the environment
 * variable SHELL_STANDIN: desktop (also when it is unset), startmenu, metroapp, or none.
 */
#include <stdlib.h>
#include <string.h>

static int IsMode(const char *mode)
{
    const char *current = getenv("SHELL_STANDIN");
    return strcmp(current == NULL || *current == '\0' ? "desktop" : current, mode) == 0;
}
