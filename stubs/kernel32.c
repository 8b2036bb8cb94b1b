/* Stand-in for Windows' kernel32.dll CreateDirectoryW, for running Dradevel for Windows under Mono.
   Only this one call is provided; src/App.config maps kernel32.dll here off Windows. */
#include <errno.h>
#include <iconv.h>
#include <stdint.h>
#include <sys/stat.h>

int CreateDirectoryW(const uint16_t *name, void *security)
{
    char path[4096], *out = path, *in = (char *)name;
    size_t units = 0, inleft, outleft = sizeof path - 1;
    iconv_t utf8 = iconv_open("UTF-8", "UTF-16LE");
    (void)security;
    /* Mono hands the path over as UTF-16; mkdir wants UTF-8. */
    while (name[units]) units++;
    inleft = units * 2;
    iconv(utf8, &in, &inleft, &out, &outleft);
    iconv_close(utf8);
    *out = 0;
    if (mkdir(path, 0777) == 0) return 1;
    /* Mono's Marshal.GetLastWin32Error reads errno: 183 is ERROR_ALREADY_EXISTS, 3 ERROR_PATH_NOT_FOUND. */
    errno = errno == EEXIST ? 183 : errno == ENOENT ? 3 : errno;
    return 0;
}
