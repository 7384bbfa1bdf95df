/*
 * Stand-in for printui.dll (built as stubs/bin/printui.dll). The print spooler and its printer
 * dialogs are Windows' own, so PrintUIEntry only writes the command line that it was given to
 * the journal (stub.h) and answers success; a command line with an empty quoted name, such as
 * /n "" or PortName "", names no printer or port and is refused.
 */
#include <errno.h>
#include <string.h>
#include "stub.h"

int PrintUIEntry(void *hwnd, void *hinst, const uint16_t *commandLine, int show)
{
    char *line = utf8(commandLine);
    if (line && strstr(line, " \"\"")) {
        free(line);
        errno = ERROR_INVALID_PARAMETER;
        return ERROR_INVALID_PARAMETER;
    }
    journal("PrintUIEntry %s", line ? line : "");
    free(line);
    return ERROR_SUCCESS;
}
