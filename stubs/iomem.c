/*
 * Stand-in for the card printer's Iomem.dll, for running evPrimacyLibrary under Mono where no
 * printer can be had. It is not the printer maker's DLL: it holds only the functions that
 * CPrinter calls, and plays a plain printer.
 * - A printer is attached only under the name that IOMEM_PRINTER holds; unset, OpenPebble gives 0.
 * - S... and P... commands are answered "OK", the R... queries that the library sends get a value,
 *   anything else gets "ERR ...".
 * - Each command that arrives is written to standard error.
 * evPrimacyLibrary.dll.config maps Iomem.dll and its decorated names to this library.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define PRINTER_HANDLE 1

static const char *queries[][2] = {
    { "Rtp", "STAND-IN PRINTER" }, { "Rsn", "SN00000001" }, { "Rkn", "KIT00001" },
    { "Rfv", "FW 1.00" }, { "Rlr;p", "0" }, { "Rco;p", "0" }, { "Rco;c", "0" },
    { "Rco;r", "1000" }, { "Rlr;c", "0" }, { "Rem", "2" }, { "Rls", "0" }, { "Rlr;r", "0" },
};

static char answer[512];
static int answered = 1;

int OpenPebble(const char *printerName)
{
    const char *attached = getenv("IOMEM_PRINTER");
    if (attached == NULL || printerName == NULL || strcmp(attached, printerName) != 0)
        return 0;
    return PRINTER_HANDLE;
}

int ClosePebble(int printerHandle)
{
    return printerHandle == PRINTER_HANDLE;
}

int SetTimeout(int timeout)
{
    return 1;
}

int WritePebble(int printerHandle, const char *cde, int cdeSize)
{
    char command[512];
    int n = 0;
    size_t i;

    if (printerHandle != PRINTER_HANDLE || cdeSize <= 0)
        return 0;
    /* ESC command CR */
    if (cde[0] == 27) { cde++; cdeSize--; }
    while (n < cdeSize && n < (int)sizeof command - 1 && cde[n] != '\r') { command[n] = cde[n]; n++; }
    command[n] = '\0';
    fprintf(stderr, "printer: %s\n", command);

    snprintf(answer, sizeof answer, "ERR unknown command %.400s", command);
    if (command[0] == 'S' || command[0] == 'P')
        strcpy(answer, "OK");
    for (i = 0; i < sizeof queries / sizeof queries[0]; i++)
        if (strcmp(command, queries[i][0]) == 0)
            strcpy(answer, queries[i][1]);
    answered = 0;
    return 1;
}

int ReadPebble(int printerHandle, char *buffer, int bufferSize, int *dataSize)
{
    if (printerHandle != PRINTER_HANDLE || answered || bufferSize <= (int)strlen(answer))
        return 0;
    strcpy(buffer, answer);
    *dataSize = (int)strlen(answer);
    answered = 1;
    return 1;
}
