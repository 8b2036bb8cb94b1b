/* Stand-in for Windows' kernel32.dll CreateDirectoryW, for running Dradevel for Windows under Mono.
   Only this one call is provided; src/App.config maps kernel32.dll here off Windows. */
#include <errno.h>
#include <stddef.h>
#include <stdint.h>
#include <sys/stat.h>

int CreateDirectoryW(const uint16_t *name, void *security)
{
    char path[4096];
    size_t n = 0;
    (void)security;
    /* Mono hands the path over as UTF-16; mkdir wants UTF-8. */
    for (; *name && n + 4 < sizeof path; name++) {
        uint32_t c = *name;
        if (c >= 0xD800 && c < 0xDC00 && name[1] >= 0xDC00 && name[1] < 0xE000) c = 0x10000 + ((c - 0xD800) << 10) + (*++name - 0xDC00);
        if (c < 0x80) path[n++] = (char)c;
        else if (c < 0x800) { path[n++] = (char)(0xC0 | c >> 6); path[n++] = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { path[n++] = (char)(0xE0 | c >> 12); path[n++] = (char)(0x80 | (c >> 6 & 0x3F)); path[n++] = (char)(0x80 | (c & 0x3F)); }
        else { path[n++] = (char)(0xF0 | c >> 18); path[n++] = (char)(0x80 | (c >> 12 & 0x3F)); path[n++] = (char)(0x80 | (c >> 6 & 0x3F)); path[n++] = (char)(0x80 | (c & 0x3F)); }
    }
    path[n] = 0;
    if (mkdir(path, 0777) == 0) return 1;
    /* Mono's Marshal.GetLastWin32Error reads errno: 183 is ERROR_ALREADY_EXISTS, 3 ERROR_PATH_NOT_FOUND. */
    errno = errno == EEXIST ? 183 : errno == ENOENT ? 3 : errno;
    return 0;
}
