/* Stand-in for the two kernel32 calls that Program.Main makes on Windows, built into
   libkernel32.so beside TriPDF.exe so that Mono finds "kernel32" on Linux. */
#include <stddef.h>
#include <stdint.h>
#include <sys/stat.h>

int SetDefaultDllDirectories(uint32_t flags) { (void)flags; return 1; }

/* Takes a UTF-16 path; gives a non-null cookie when that folder exists, else NULL. */
void *AddDllDirectory(const uint16_t *path) {
  static char utf8[4096];
  size_t n = 0;
  for (; *path && n + 4 < sizeof utf8; path++) {
    uint32_t c = *path;
    if (c >= 0xD800 && c < 0xDC00 && path[1] >= 0xDC00 && path[1] < 0xE000)
      c = 0x10000 + ((c - 0xD800) << 10) + (*++path - 0xDC00);
    if (c < 0x80) utf8[n++] = (char)c;
    else if (c < 0x800) { utf8[n++] = (char)(0xC0 | c >> 6); utf8[n++] = (char)(0x80 | (c & 0x3F)); }
    else if (c < 0x10000) { utf8[n++] = (char)(0xE0 | c >> 12); utf8[n++] = (char)(0x80 | (c >> 6 & 0x3F)); utf8[n++] = (char)(0x80 | (c & 0x3F)); }
    else { utf8[n++] = (char)(0xF0 | c >> 18); utf8[n++] = (char)(0x80 | (c >> 12 & 0x3F)); utf8[n++] = (char)(0x80 | (c >> 6 & 0x3F)); utf8[n++] = (char)(0x80 | (c & 0x3F)); }
  }
  utf8[n] = 0;
  struct stat info;
  return stat(utf8, &info) == 0 && S_ISDIR(info.st_mode) ? (void *)utf8 : 0;
}
