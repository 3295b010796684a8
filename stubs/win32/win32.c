/* Stand-in for the Windows DLLs (shell32, kernel32, user32, nvapi64) on Linux.
 *
 * Mono maps the programs' DllImports here with <dllmap os="!windows"> in App.config. Only the
 * functions the code imports are exported, each doing what it does on Windows: answers come
 * from /proc, statvfs and the mount table; window-manager calls, which have no counterpart
 * here (Mono WinForms windows are not Win32 HWNDs), return what Windows returns when the call
 * fails or does nothing; NVAPI answers that there is no NVIDIA GPU.
 *
 * Windows strings are UTF-16 (uint16_t, not the 32-bit wchar_t); Linux paths are UTF-8.
 * Errors are left in errno as Windows error codes, where Mono's GetLastWin32Error reads them.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <mntent.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/statvfs.h>
#include <unistd.h>

#define EXPORT __attribute__((visibility("default")))
typedef int32_t BOOL;
typedef uint16_t WCHAR;

enum { ERROR_PATH_NOT_FOUND = 3, ERROR_ACCESS_DENIED = 5, ERROR_NOT_ENOUGH_MEMORY = 8,
       ERROR_INVALID_PARAMETER = 87, ERROR_FILENAME_EXCED_RANGE = 206 };

static BOOL fail(int error) { errno = error; return 0; }

static int windows_error(int e)
{
    switch (e) {
    case ENOENT: case ENOTDIR: return ERROR_PATH_NOT_FOUND;
    case EACCES: case EPERM: return ERROR_ACCESS_DENIED;
    case ENAMETOOLONG: return ERROR_FILENAME_EXCED_RANGE;
    case ENOMEM: return ERROR_NOT_ENOUGH_MEMORY;
    default: return ERROR_INVALID_PARAMETER;
    }
}

/* ---- UTF-16 <-> UTF-8 ---- */

/* A Windows path as a Linux one: UTF-8, with '\' as the separator it is on Windows. */
static char *linux_path(const WCHAR *s)
{
    size_t n = 0;
    while (s[n]) n++;
    char *out = malloc(n * 3 + 1), *d = out;
    if (!out) return NULL;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        else if (c >= 0xD800 && c < 0xE000)
            c = 0xFFFD;
        if (c == '\\') *d++ = '/';
        else if (c < 0x80) *d++ = (char)c;
        else if (c < 0x800) { *d++ = (char)(0xC0 | c >> 6); *d++ = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) {
            *d++ = (char)(0xE0 | c >> 12); *d++ = (char)(0x80 | (c >> 6 & 0x3F));
            *d++ = (char)(0x80 | (c & 0x3F));
        } else {
            *d++ = (char)(0xF0 | c >> 18); *d++ = (char)(0x80 | (c >> 12 & 0x3F));
            *d++ = (char)(0x80 | (c >> 6 & 0x3F)); *d++ = (char)(0x80 | (c & 0x3F));
        }
    }
    *d = 0;
    return out;
}

/* Writes UTF-8 text as UTF-16 into out (room for size units, NUL included) and returns the
 * length in units; out may be NULL to measure. Invalid bytes become U+FFFD. */
static size_t to_utf16(const char *s, WCHAR *out, size_t size)
{
    const unsigned char *p = (const unsigned char *)s;
    size_t n = 0, kept = 0;
    while (*p) {
        uint32_t c = *p++;
        int more = c >= 0xF0 && c < 0xF8 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (c >= 0x80 && (!more || c >= 0xF8)) c = 0xFFFD, more = 0;
        else if (more) c &= 0x3F >> more;
        for (; more; more--, p++) {
            if ((*p & 0xC0) != 0x80) { c = 0xFFFD; break; }
            c = c << 6 | (*p & 0x3F);
        }
        if (c > 0x10FFFF) c = 0xFFFD;
        WCHAR units[2] = { (WCHAR)c };
        size_t length = 1;
        if (c >= 0x10000) {
            units[0] = (WCHAR)(0xD800 + ((c - 0x10000) >> 10));
            units[1] = (WCHAR)(0xDC00 + ((c - 0x10000) & 0x3FF));
            length = 2;
        }
        if (out && kept == n && n + length < size) { /* stops at the first that does not fit */
            memcpy(out + n, units, length * sizeof *units);
            kept = n + length;
        }
        n += length;
    }
    if (out && size) out[kept] = 0;
    return n;
}

/* ---- shell32 ---- */

static int blank(WCHAR c) { return c == ' ' || c == '\t'; }

/* Splits by the rules of shell32's CommandLineToArgvW. The first argument is the program name:
 * up to the next quote if it starts with one, else up to the first blank, with no escapes.
 * After it: blanks separate arguments outside quotes; 2n backslashes before a quote give n
 * backslashes and the quote opens or closes quoting, 2n+1 give n backslashes and a literal
 * quote; other backslashes are literal. A run of quotes that opens or sits in a quoted
 * section, counted with its opening quote: 3n+1 quotes give n literal quotes and stay open,
 * 3n+2 give n and close, 3n+3 give n+1 and close.
 * With text NULL it only measures: returns the argument count and sets *units to the UTF-16
 * units the text needs. Otherwise it fills argv and text. */
static int split(const WCHAR *s, WCHAR **argv, WCHAR *text, size_t *units)
{
    size_t d = 0, peak = 0; /* peak: backslashes are written, then some taken back */
    int argc = 1;
#define PUT(c) do { if (text) text[d] = (c); if (++d > peak) peak = d; } while (0)
    if (argv) argv[0] = text;
    if (*s == '"') {
        for (s++; *s && *s != '"'; s++) PUT(*s);
        if (*s) s++;
    } else {
        for (; *s && !blank(*s); s++) PUT(*s);
    }
    PUT(0);
    while (blank(*s)) s++;
    if (*s) {
        int quoted = 0;
        size_t backslashes = 0;
        if (argv) argv[argc] = text + d;
        argc++;
        while (*s) {
            if (blank(*s) && !quoted) {
                PUT(0);
                while (blank(*s)) s++;
                if (*s) { if (argv) argv[argc] = text + d; argc++; }
                backslashes = 0;
            } else if (*s == '\\') {
                PUT(*s);
                s++;
                backslashes++;
            } else if (*s == '"') {
                d -= backslashes / 2;
                if (backslashes % 2) { d--; PUT('"'); }
                else quoted++;
                for (s++, backslashes = 0; *s == '"'; s++)
                    if (++quoted == 3) { PUT('"'); quoted = 0; }
                if (quoted == 2) quoted = 0;
            } else {
                PUT(*s);
                s++;
                backslashes = 0;
            }
        }
        PUT(0);
    }
#undef PUT
    if (argv) argv[argc] = NULL;
    *units = peak;
    return argc;
}

/* One block, freed by LocalFree: argc+1 pointers (NULL last), then the strings. An empty
 * command line gives the path of the current executable, as on Windows. */
EXPORT WCHAR **CommandLineToArgvW(const WCHAR *command, int32_t *count)
{
    static const WCHAR none[1];
    WCHAR exe[4097];
    size_t units;
    if (!count) { errno = ERROR_INVALID_PARAMETER; return NULL; }
    if (!command || !*command) {
        char path[4097];
        ssize_t n = readlink("/proc/self/exe", path, sizeof path - 1);
        path[n > 0 ? n : 0] = 0;
        /* Quoted so the program-name rule takes it whole, blanks and all. */
        exe[0] = '"';
        to_utf16(path, exe + 1, sizeof exe / sizeof *exe - 1);
        command = n > 0 ? exe : none;
    }
    int argc = split(command, NULL, NULL, &units);
    WCHAR **argv = malloc((argc + 1) * sizeof *argv + units * sizeof(WCHAR));
    if (!argv) { errno = ERROR_NOT_ENOUGH_MEMORY; return NULL; }
    split(command, argv, (WCHAR *)(argv + argc + 1), &units);
    *count = argc;
    return argv;
}

/* ---- kernel32 ---- */

/* NULL on success, as on Windows. */
EXPORT void *LocalFree(void *memory)
{
    free(memory);
    return NULL;
}

/* FILETIME counts of 100 ns summed over all processors; kernel time includes idle time. */
EXPORT BOOL GetSystemTimes(uint64_t *idle, uint64_t *kernel, uint64_t *user)
{
    unsigned long long t[8] = {0}; /* user nice system idle iowait irq softirq steal */
    FILE *f = fopen("/proc/stat", "r");
    int fields = f ? fscanf(f, "cpu %llu %llu %llu %llu %llu %llu %llu %llu",
                            &t[0], &t[1], &t[2], &t[3], &t[4], &t[5], &t[6], &t[7]) : 0;
    if (f) fclose(f);
    long hz = sysconf(_SC_CLK_TCK);
    if (fields < 4 || hz <= 0) return fail(ERROR_INVALID_PARAMETER);
    uint64_t scale = 10000000ULL / (uint64_t)hz; /* USER_HZ is 100: ticks of 10 ms */
    uint64_t i = (t[3] + t[4]) * scale, k = (t[2] + t[5] + t[6] + t[7]) * scale + i;
    uint64_t u = (t[0] + t[1]) * scale; /* guest time is already part of user */
    if (idle) memcpy(idle, &i, sizeof i);
    if (kernel) memcpy(kernel, &k, sizeof k);
    if (user) memcpy(user, &u, sizeof u);
    return 1;
}

typedef struct {
    uint32_t dwLength, dwMemoryLoad;
    uint64_t ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile,
             ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
} MEMORYSTATUSEX; /* 64 bytes, as HardwareProbe.MemoryStatus marshals it */

/* Physical memory and RAM+swap from /proc/meminfo; the process's user address space (its size
 * rounded up to a power of two from the highest mapping, less what is mapped) from
 * /proc/self/maps. */
EXPORT BOOL GlobalMemoryStatusEx(MEMORYSTATUSEX *status)
{
    if (!status || status->dwLength != sizeof *status) return fail(ERROR_INVALID_PARAMETER);
    static const char *const keys[] = { "MemTotal:", "MemAvailable:", "MemFree:", "Buffers:",
                                        "Cached:", "SwapTotal:", "SwapFree:" };
    unsigned long long kb[7] = {0}, value, start, end, top = 0, mapped = 0;
    int seen = 0;
    char line[512], key[64];
    FILE *f = fopen("/proc/meminfo", "r");
    if (!f) return fail(windows_error(errno));
    while (fgets(line, sizeof line, f))
        if (sscanf(line, "%63s %llu", key, &value) == 2)
            for (int i = 0; i < 7; i++)
                if (!strcmp(key, keys[i])) kb[i] = value, seen |= 1 << i;
    fclose(f);
    if (!kb[0]) return fail(ERROR_INVALID_PARAMETER);
    if (!(seen & 2)) kb[1] = kb[2] + kb[3] + kb[4]; /* kernels before 3.14 */
    if (kb[1] > kb[0]) kb[1] = kb[0];
    f = fopen("/proc/self/maps", "r");
    while (f && fgets(line, sizeof line, f)) {
        if (sscanf(line, "%llx-%llx", &start, &end) != 2 || end >> 63) continue; /* [vsyscall] */
        mapped += end - start;
        if (end > top) top = end;
        if (!strchr(line, '\n')) /* a long path: skip the rest of the line */
            while (fgets(line, sizeof line, f) && !strchr(line, '\n')) {}
    }
    if (f) fclose(f);
    unsigned long long space = 1;
    while (space < top) space <<= 1;
    status->dwMemoryLoad = (uint32_t)(((kb[0] - kb[1]) * 100 + kb[0] / 2) / kb[0]);
    status->ullTotalPhys = kb[0] * 1024;
    status->ullAvailPhys = kb[1] * 1024;
    status->ullTotalPageFile = (kb[0] + kb[5]) * 1024;
    status->ullAvailPageFile = (kb[1] + kb[6]) * 1024;
    status->ullTotalVirtual = top ? space : 0;
    status->ullAvailVirtual = top && space > mapped ? space - mapped : 0;
    status->ullAvailExtendedVirtual = 0;
    return 1;
}

EXPORT BOOL GetDiskFreeSpaceExW(const WCHAR *directory, uint64_t *available, uint64_t *total,
                                uint64_t *total_free)
{
    struct statvfs fs;
    char *path = directory ? linux_path(directory) : strdup(".");
    if (!path) return fail(ERROR_NOT_ENOUGH_MEMORY);
    int result = statvfs(path, &fs), error = errno;
    free(path);
    if (result) return fail(windows_error(error));
    uint64_t a = (uint64_t)fs.f_bavail * fs.f_frsize, t = (uint64_t)fs.f_blocks * fs.f_frsize,
             f = (uint64_t)fs.f_bfree * fs.f_frsize;
    if (available) memcpy(available, &a, sizeof a);
    if (total) memcpy(total, &t, sizeof t);
    if (total_free) memcpy(total_free, &f, sizeof f);
    return 1;
}

/* Makes an absolute path (UTF-8, '/') canonical in place: no ".", "..", or repeated '/'. */
static void collapse(char *p)
{
    char *in = p, *out = p;
    while (*in) {
        while (*in == '/') in++;
        char *part = in;
        while (*in && *in != '/') in++;
        size_t n = (size_t)(in - part);
        if (!n || (n == 1 && *part == '.')) continue;
        if (n == 2 && part[0] == '.' && part[1] == '.') {
            while (out > p && *--out != '/') {}
            continue;
        }
        *out++ = '/';
        memmove(out, part, n);
        out += n;
    }
    if (out == p) *out++ = '/';
    *out = 0;
}

/* The mount point of the file system holding the path (the longest one in /proc/self/mounts
 * containing it, after symbolic links), with a trailing '/' as Windows gives a trailing '\'.
 * Like Windows, the path need not exist: its longest existing part decides. */
EXPORT BOOL GetVolumePathNameW(const WCHAR *filename, WCHAR *volume, uint32_t size)
{
    if (!filename || !*filename || !volume) return fail(ERROR_INVALID_PARAMETER);
    char *given = linux_path(filename), *cwd = getcwd(NULL, 0), *path = NULL, *real = NULL;
    if (given && cwd && asprintf(&path, "%s/%s", *given == '/' ? "" : cwd, given) < 0) path = NULL;
    free(given);
    free(cwd);
    if (!path) return fail(ERROR_NOT_ENOUGH_MEMORY);
    collapse(path);
    for (char *cut; !(real = realpath(path, NULL)) && path[1] && (cut = strrchr(path, '/'));)
        cut[cut == path] = 0; /* drop the last part; "/" itself always resolves */
    free(path);
    if (!real) return fail(ERROR_NOT_ENOUGH_MEMORY);

    char best[4097] = "/", buffer[8192];
    size_t best_length = 1;
    struct mntent entry;
    FILE *mounts = setmntent("/proc/self/mounts", "r");
    while (mounts && getmntent_r(mounts, &entry, buffer, sizeof buffer)) {
        size_t n = strlen(entry.mnt_dir);
        if (n > best_length && n < sizeof best - 1 && !strncmp(real, entry.mnt_dir, n)
            && (real[n] == '/' || !real[n]))
            memcpy(best, entry.mnt_dir, n + 1), best_length = n;
    }
    if (mounts) endmntent(mounts);
    free(real);
    if (best_length > 1) strcpy(best + best_length, "/");
    if (to_utf16(best, NULL, 0) + 1 > size) return fail(ERROR_FILENAME_EXCED_RANGE);
    to_utf16(best, volume, size);
    return 1;
}

/* ---- user32: no window manager counterpart, so each call fails or does nothing ---- */

typedef struct { int32_t left, top, right, bottom; } RECT;
typedef struct { int32_t x, y; } POINT;
typedef BOOL (*WNDENUMPROC)(void *window, intptr_t state);

EXPORT void *GetActiveWindow(void) { return NULL; }
EXPORT void *GetLastActivePopup(void *window) { (void)window; return NULL; }
EXPORT void *GetWindow(void *window, uint32_t command) { (void)window; (void)command; return NULL; }
EXPORT BOOL IsIconic(void *window) { (void)window; return 0; }
EXPORT BOOL IsWindowVisible(void *window) { (void)window; return 0; }
EXPORT BOOL IsWindowEnabled(void *window) { (void)window; return 0; }
EXPORT BOOL ShowWindowAsync(void *window, int32_t command) { (void)window; (void)command; return 0; }
EXPORT BOOL SetForegroundWindow(void *window) { (void)window; return 0; }
EXPORT BOOL GetClientRect(void *window, RECT *bounds) { (void)window; (void)bounds; return 0; }
EXPORT BOOL GetWindowRect(void *window, RECT *bounds) { (void)window; (void)bounds; return 0; }
EXPORT BOOL ClientToScreen(void *window, POINT *point) { (void)window; (void)point; return 0; }
EXPORT BOOL PrintWindow(void *window, void *device, uint32_t flags)
{ (void)window; (void)device; (void)flags; return 0; }
EXPORT BOOL EnumChildWindows(void *window, WNDENUMPROC callback, intptr_t state)
{ (void)window; (void)callback; (void)state; return 0; }
EXPORT int32_t GetWindowTextW(void *window, WCHAR *text, int32_t length)
{ (void)window; if (text && length > 0) *text = 0; return 0; }
EXPORT int32_t GetClassNameW(void *window, WCHAR *text, int32_t length)
{ (void)window; if (text && length > 0) *text = 0; return 0; }
EXPORT intptr_t SendMessageW(void *window, uint32_t message, uintptr_t wparam, intptr_t lparam)
{ (void)window; (void)message; (void)wparam; (void)lparam; return 0; }

/* ---- nvapi64: no NVIDIA GPU, so no interface is available ---- */

EXPORT void *nvapi_QueryInterface(uint32_t id) { (void)id; return NULL; }
