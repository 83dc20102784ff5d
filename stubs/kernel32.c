/* Stand-in for the kernel32 calls the installer makes, loaded with LD_PRELOAD since Mono maps
 * kernel32.dll to its own process. MoveFileExW (its strings arrive as UTF-16) records a
 * delay-until-reboot move as pending in $STUBS_STATE/records.log and renames at once otherwise;
 * CreateSymbolicLink makes a symbolic link. Both return nonzero on success, as Windows does. */
#include <iconv.h>
#include <stdint.h>
#include <unistd.h>
#include "record.h"

#define MOVEFILE_DELAY_UNTIL_REBOOT 0x4

static void to_utf8(const uint16_t *utf16, char *out, size_t size)
{
    out[0] = '\0';
    if (utf16 == NULL)
        return;
    size_t length = 0;
    while (utf16[length])
        length++;
    char *in = (char *)utf16;
    size_t in_left = length * 2, out_left = size - 1;
    iconv_t converter = iconv_open("UTF-8", "UTF-16LE");
    iconv(converter, &in, &in_left, &out, &out_left);
    iconv_close(converter);
    *out = '\0';
}

int MoveFileExW(const uint16_t *existing, const uint16_t *target, unsigned int flags)
{
    char from[4096], to[4096];
    to_utf8(existing, from, sizeof from);
    to_utf8(target, to, sizeof to);
    if (flags & MOVEFILE_DELAY_UNTIL_REBOOT) {
        record("MoveFileEx pending until reboot: %s -> %s", from, target == NULL ? "(delete)" : to);
        return 1;
    }
    return rename(from, to) == 0;
}

int CreateSymbolicLink(const char *link, const char *target, int flags)
{
    return symlink(target, link) == 0;
}
