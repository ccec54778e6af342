/* Shared by the native stand-ins: the UTF-16 strings they hand out (char16_t, allocated with
 * malloc) and their error texts. */
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <uchar.h>

static char16_t *u16(const char *s)
{
    size_t n = strlen(s), o = 0;
    char16_t *r = malloc((n + 1) * sizeof(char16_t));
    for (const unsigned char *p = (const unsigned char *)s; *p;) {
        uint32_t c = *p++;
        int extra = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (extra)
            c &= 0x3F >> extra;
        while (extra-- && (*p & 0xC0) == 0x80)
            c = (c << 6) | (*p++ & 0x3F);
        if (c >= 0x10000) {
            c -= 0x10000;
            r[o++] = 0xD800 + (c >> 10);
            c = 0xDC00 + (c & 0x3FF);
        }
        r[o++] = (char16_t)c;
    }
    r[o] = 0;
    return r;
}

/* Sets *error to the formatted text and returns 0 (false), the failure value of every call. */
static int fail(char16_t **error, const char *format, ...)
{
    char text[1024];
    va_list args;
    va_start(args, format);
    vsnprintf(text, sizeof text, format, args);
    va_end(args);
    if (error)
        *error = u16(text);
    return 0;
}

