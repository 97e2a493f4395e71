/*
 * Stand-in for kernel32.dll's DeleteFileW, which Setup calls to drop the download mark
 * (file:Zone.Identifier). Mono looks kernel32 functions up in the process itself, so this is
 * built as stubs/bin/libkernel32.so and loaded with LD_PRELOAD. It deletes the named file and
 * returns whether it did; Linux has no alternate data streams, so for the mark it returns false.
 */
#include <iconv.h>
#include <uchar.h>
#include <unistd.h>

int DeleteFileW(const char16_t *name)
{
    char path[4096], *in = (char *)name, *out = path;
    size_t len = 0, outLeft = sizeof path - 1;
    while (name[len]) len++;
    size_t inLeft = len * 2;
    iconv_t cd = iconv_open("UTF-8", "UTF-16LE");
    iconv(cd, &in, &inLeft, &out, &outLeft);
    iconv_close(cd);
    *out = 0;
    return unlink(path) == 0;
}
