/* Stand-in for the Windows kernel32 functions this project imports (GetTickCount64,
 * GetFileInformationByHandle, GetFileInformationByHandleEx class 0 = FileBasicInfo,
 * CreateHardLinkW), for running under Mono on Linux. Built as out/native/libkernel32.so and
 * loaded with LD_PRELOAD: Mono then finds these symbols for DllImport("kernel32.dll").
 * Under Mono a FileStream's SafeFileHandle is the file descriptor; errors set errno, which Mono
 * reports as Marshal.GetLastWin32Error(). */
#define _GNU_SOURCE
#include <errno.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

typedef struct { uint32_t low, high; } FILETIME;
typedef struct { /* BY_HANDLE_FILE_INFORMATION, 52 bytes */
    uint32_t attributes;
    FILETIME created, accessed, written;
    uint32_t volume, size_high, size_low, links, index_high, index_low;
} BY_HANDLE_FILE_INFORMATION;
typedef struct { /* FILE_BASIC_INFO, 40 bytes */
    int64_t created, accessed, written, changed;
    uint32_t attributes;
} FILE_BASIC_INFO;

uint64_t GetTickCount64(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return (uint64_t)t.tv_sec * 1000 + t.tv_nsec / 1000000;
}

/* 100 ns intervals since 1601-01-01 UTC. */
static int64_t filetime(struct timespec t)
{
    return ((int64_t)t.tv_sec + 11644473600LL) * 10000000 + t.tv_nsec / 100;
}

static uint32_t attributes(const struct stat *s)
{
    uint32_t a = S_ISDIR(s->st_mode) ? 0x10 : 0x80; /* DIRECTORY : NORMAL */
    if (!(s->st_mode & S_IWUSR))
        a = (a & 0x10) | 0x01;                      /* READONLY */
    return a;
}

/* Linux keeps no creation time in stat: the older of the write and change times stands in. */
static struct timespec created(const struct stat *s)
{
    return filetime(s->st_mtim) < filetime(s->st_ctim) ? s->st_mtim : s->st_ctim;
}

static FILETIME split(int64_t t)
{
    FILETIME f = { (uint32_t)t, (uint32_t)((uint64_t)t >> 32) };
    return f;
}

int GetFileInformationByHandle(intptr_t handle, BY_HANDLE_FILE_INFORMATION *info)
{
    struct stat s;
    if (!info) { errno = EINVAL; return 0; }
    if (fstat((int)handle, &s) != 0)
        return 0;
    info->attributes = attributes(&s);
    info->created = split(filetime(created(&s)));
    info->accessed = split(filetime(s.st_atim));
    info->written = split(filetime(s.st_mtim));
    info->volume = (uint32_t)(s.st_dev ^ ((uint64_t)s.st_dev >> 32));
    info->size_high = (uint32_t)((uint64_t)s.st_size >> 32);
    info->size_low = (uint32_t)s.st_size;
    info->links = (uint32_t)s.st_nlink;
    info->index_high = (uint32_t)((uint64_t)s.st_ino >> 32);
    info->index_low = (uint32_t)s.st_ino;
    return 1;
}

/* Only class 0 (FileBasicInfo); Changed is the inode change time (st_ctim). */
int GetFileInformationByHandleEx(intptr_t handle, int cls, FILE_BASIC_INFO *info, uint32_t size)
{
    struct stat s;
    if (cls != 0 || !info || size < sizeof *info) { errno = EINVAL; return 0; }
    if (fstat((int)handle, &s) != 0)
        return 0;
    info->created = filetime(created(&s));
    info->accessed = filetime(s.st_atim);
    info->written = filetime(s.st_mtim);
    info->changed = filetime(s.st_ctim);
    info->attributes = attributes(&s);
    return 1;
}

/* UTF-16 (what Mono passes for CharSet.Unicode) to a malloc'd UTF-8 string; '\' becomes '/'. */
static char *utf8(const uint16_t *w)
{
    size_t n = 0, i = 0;
    while (w[n]) n++;
    char *out = malloc(n * 3 + 1), *p = out;
    if (!out) return NULL;
    while (i < n) {
        uint32_t c = w[i++];
        if (c >= 0xD800 && c < 0xDC00 && i < n && w[i] >= 0xDC00 && w[i] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (w[i++] - 0xDC00);
        if (c == '\\') c = '/';
        if (c < 0x80) *p++ = (char)c;
        else if (c < 0x800) { *p++ = 0xC0 | c >> 6; *p++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *p++ = 0xE0 | c >> 12; *p++ = 0x80 | (c >> 6 & 0x3F); *p++ = 0x80 | (c & 0x3F); }
        else { *p++ = 0xF0 | c >> 18; *p++ = 0x80 | (c >> 12 & 0x3F); *p++ = 0x80 | (c >> 6 & 0x3F); *p++ = 0x80 | (c & 0x3F); }
    }
    *p = 0;
    return out;
}

/* Mono looks up "CreateHardLink", then "CreateHardLinkW" for CharSet.Unicode. */
int CreateHardLinkW(const uint16_t *name, const uint16_t *existing, void *security)
{
    (void)security;
    if (!name || !existing) { errno = EINVAL; return 0; }
    char *to = utf8(name), *from = utf8(existing);
    int ok = to && from && link(from, to) == 0;
    int saved = to && from ? errno : ENOMEM;
    free(to);
    free(from);
    if (!ok) errno = saved;
    return ok;
}
