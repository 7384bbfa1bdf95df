/*
 * Stand-in for winspool.drv (built as stubs/bin/winspool.drv). The print spooler is Windows' own,
 * so AddPrinter writes the new printer's name, port, driver, print processor, comment and whether
 * a security descriptor came to the journal (stub.h) and hands back a handle, pointer-sized as the
 * spooler's are; ClosePrinter writes the name of the printer whose handle it closes and refuses a
 * handle that it did not hand out. Strings arrive as UTF-8 (CharSet.Auto under Mono).
 */
#include <errno.h>
#include <string.h>
#include "stub.h"

typedef struct {
    char *pServerName, *pPrinterName, *pShareName, *pPortName, *pDriverName, *pComment, *pLocation;
    void *pDevMode;
    char *pSepFile, *pPrintProcessor, *pDatatype, *pParameters;
    void *pSecurityDescriptor;
    uint32_t Attributes, Priority, DefaultPriority, StartTime, UntilTime, Status, cJobs, AveragePPM;
} PRINTER_INFO_2;

/* An open handle: the printer's name, in a list of those not closed yet. */
typedef struct Handle { char *name; struct Handle *next; } Handle;

static Handle *handles;

static const char *text(const char *value)
{
    return value ? value : "";
}

void *AddPrinter(const char *server, uint32_t level, const PRINTER_INFO_2 *printer)
{
    if (level != 2 || !printer || !printer->pPrinterName || !*printer->pPrinterName
        || !printer->pPortName || !*printer->pPortName || !printer->pDriverName || !*printer->pDriverName) {
        errno = ERROR_INVALID_PARAMETER;
        return NULL;
    }
    journal("AddPrinter name=%s port=%s driver=%s processor=%s comment=%s security=%s",
            printer->pPrinterName, printer->pPortName, printer->pDriverName,
            text(printer->pPrintProcessor), text(printer->pComment),
            printer->pSecurityDescriptor ? "yes" : "no");
    Handle *handle = malloc(sizeof *handle);
    handle->name = strdup(printer->pPrinterName);
    handle->next = handles;
    handles = handle;
    return handle;
}

int ClosePrinter(void *printer)
{
    for (Handle **at = &handles; *at; at = &(*at)->next)
        if (*at == printer) {
            Handle *handle = *at;
            *at = handle->next;
            journal("ClosePrinter %s", handle->name);
            free(handle->name);
            free(handle);
            return 1;
        }
    journal("ClosePrinter refused a handle that AddPrinter did not give");
    errno = ERROR_INVALID_HANDLE;
    return 0;
}
