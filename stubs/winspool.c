/*
 * Stand-in for winspool.drv (built as stubs/bin/winspool.drv). The print spooler is Windows' own,
 * so AddPrinter writes the new printer's name, port, driver, print processor, comment and whether
 * a security descriptor came to the journal (stub.h) and hands back a handle; ClosePrinter writes
 * the handle it closes. Strings arrive as UTF-8 (CharSet.Auto under Mono).
 */
#include <errno.h>
#include "stub.h"

typedef struct {
    char *pServerName, *pPrinterName, *pShareName, *pPortName, *pDriverName, *pComment, *pLocation;
    void *pDevMode;
    char *pSepFile, *pPrintProcessor, *pDatatype, *pParameters;
    void *pSecurityDescriptor;
    uint32_t Attributes, Priority, DefaultPriority, StartTime, UntilTime, Status, cJobs, AveragePPM;
} PRINTER_INFO_2;

static int lastHandle;

static const char *text(const char *value)
{
    return value ? value : "";
}

int AddPrinter(const char *server, uint32_t level, const PRINTER_INFO_2 *printer)
{
    if (level != 2 || !printer || !printer->pPrinterName || !*printer->pPrinterName
        || !printer->pPortName || !*printer->pPortName || !printer->pDriverName || !*printer->pDriverName) {
        errno = ERROR_INVALID_PARAMETER;
        return 0;
    }
    journal("AddPrinter name=%s port=%s driver=%s processor=%s comment=%s security=%s",
            printer->pPrinterName, printer->pPortName, printer->pDriverName,
            text(printer->pPrintProcessor), text(printer->pComment),
            printer->pSecurityDescriptor ? "yes" : "no");
    return ++lastHandle;
}

int ClosePrinter(int printer)
{
    journal("ClosePrinter %d", printer);
    return 1;
}
