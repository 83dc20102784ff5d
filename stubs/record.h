/* Shared by the C stand-ins: appends one line to $STUBS_STATE/records.log. */
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>

static void record(const char *format, ...)
{
    char path[4096];
    snprintf(path, sizeof path, "%s/records.log", getenv("STUBS_STATE"));
    FILE *log = fopen(path, "a");
    if (log == NULL)
        return;
    va_list args;
    va_start(args, format);
    vfprintf(log, format, args);
    va_end(args);
    fputc('\n', log);
    fclose(log);
}
