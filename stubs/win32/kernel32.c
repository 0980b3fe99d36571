/* Stand-in for the Windows kernel32 functions the launcher imports, for running it under Mono on
   Linux (mapped with <dllmap dll="kernel32.dll" target="libkernel32.so" os="!windows"/>).
   Firmware tables come from /sys (or a synthetic SMBIOS block), processes from /proc. */
#include <dirent.h>
#include <limits.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef int32_t BOOL;

/* ---- GetSystemFirmwareTable ('RSMB' only) ---- */

static uint8_t *read_all(const char *path, size_t *len)
{
    FILE *f = fopen(path, "rb");
    if (!f) return NULL;
    uint8_t *data = NULL;
    size_t cap = 0, got;
    *len = 0;
    do {
        if (*len == cap) data = realloc(data, cap = cap ? cap * 2 : 4096);
        got = fread(data + *len, 1, cap - *len, f);
        *len += got;
    } while (got);
    fclose(f);
    if (*len == 0) { free(data); return NULL; }
    return data;
}

/* Raw SMBIOS data as Windows returns it: an 8-byte header (calling method, major, minor,
   revision, uint32 LE length) followed by the structure table. */
static uint8_t *smbios(size_t *size)
{
    size_t len, eplen;
    uint8_t *table = read_all("/sys/firmware/dmi/tables/DMI", &len), *out;
    uint8_t major = 3, minor = 0;
    if (table) {
        uint8_t *ep = read_all("/sys/firmware/dmi/tables/smbios_entry_point", &eplen);
        if (ep && eplen >= 9 && !memcmp(ep, "_SM3_", 5)) major = ep[7], minor = ep[8];
        else if (ep && eplen >= 8 && !memcmp(ep, "_SM_", 4)) major = ep[6], minor = ep[7];
        free(ep);
    } else {
        /* Synthetic table: one type-1 (system) structure whose UUID is the machine id, then the
           type-127 end marker. Each structure ends with the double NUL of an empty string set. */
        size_t idlen;
        uint8_t *id = read_all("/etc/machine-id", &idlen);
        if (!id) id = read_all("/var/lib/dbus/machine-id", &idlen);
        if (!id || idlen < 32) { free(id); return NULL; }
        len = 0x1B + 2 + 4 + 2;
        table = calloc(1, len);
        table[0] = 1, table[1] = 0x1B, table[2] = 1; /* type, formatted length, handle 1 */
        for (int i = 0; i < 16; i++) {
            char hex[3] = { (char)id[2 * i], (char)id[2 * i + 1], 0 };
            table[8 + i] = (uint8_t)strtoul(hex, NULL, 16);
        }
        table[0x18] = 6; /* wake-up type: power switch */
        uint8_t *end = table + 0x1B + 2;
        end[0] = 127, end[1] = 4, end[2] = 2;
        free(id);
    }
    *size = 8 + len;
    out = calloc(1, *size);
    out[1] = major, out[2] = minor;
    for (int i = 0; i < 4; i++) out[4 + i] = (uint8_t)(len >> (8 * i));
    memcpy(out + 8, table, len);
    free(table);
    return out;
}

uint32_t GetSystemFirmwareTable(uint32_t provider, uint32_t id, uint8_t *buffer, uint32_t size)
{
    (void)id;
    size_t needed;
    uint8_t *data;
    if (provider != 0x52534D42 || !(data = smbios(&needed))) return 0;
    if (buffer && size >= needed) memcpy(buffer, data, needed);
    free(data);
    return (uint32_t)needed;
}

/* ---- Handles: process snapshots and opened processes ---- */

typedef struct {
    int pid, count, pos; /* pid for a process handle; count/pos/pids for a snapshot */
    unsigned long long start;
    int *pids;
} Handle;

typedef struct {
    uint32_t dwSize, cntUsage, th32ProcessID;
    uint64_t th32DefaultHeapID;
    uint32_t th32ModuleID, cntThreads, th32ParentProcessID;
    int32_t pcPriClassBase;
    uint32_t dwFlags;
    uint16_t szExeFile[260];
} PROCESSENTRY32W;

/* Reads state, parent, thread count and start time from /proc/<pid>/stat. */
static int proc_stat(int pid, char *state, int *ppid, long *threads, unsigned long long *start)
{
    char path[64], buf[1024];
    snprintf(path, sizeof path, "/proc/%d/stat", pid);
    FILE *f = fopen(path, "r");
    if (!f) return 0;
    size_t n = fread(buf, 1, sizeof buf - 1, f);
    fclose(f);
    buf[n] = 0;
    char *p = strrchr(buf, ')');
    /* Fields after the name: 3 state, 4 ppid, ..., 20 num_threads, 21 itrealvalue, 22 starttime. */
    return p && sscanf(p + 2, "%c %d %*d %*d %*d %*d %*u %*u %*u %*u %*u %*u %*u %*d %*d %*d %*d %ld %*d %llu",
                       state, ppid, threads, start) == 4;
}

/* Converts UTF-8 to NUL-terminated UTF-16; returns the unit count without NUL, or -1 if it does not fit. */
static int utf16(const char *s, uint16_t *out, int capacity)
{
    int n = 0;
    for (const unsigned char *p = (const unsigned char *)s; *p;) {
        uint32_t c = *p++;
        int extra = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (extra) c &= 0x3F >> extra;
        while (extra-- && (*p & 0xC0) == 0x80) c = (c << 6) | (*p++ & 0x3F);
        if (c >= 0x10000) {
            if (n + 2 >= capacity) return -1;
            c -= 0x10000;
            out[n++] = (uint16_t)(0xD800 | (c >> 10));
            out[n++] = (uint16_t)(0xDC00 | (c & 0x3FF));
        } else {
            if (n + 1 >= capacity) return -1;
            out[n++] = (uint16_t)c;
        }
    }
    out[n] = 0;
    return n;
}

static int exe_path(int pid, char *path, size_t size)
{
    char link[64];
    snprintf(link, sizeof link, "/proc/%d/exe", pid);
    ssize_t n = readlink(link, path, size - 1);
    if (n <= 0) return 0;
    path[n] = 0;
    return 1;
}

intptr_t CreateToolhelp32Snapshot(uint32_t flags, uint32_t pid)
{
    (void)flags, (void)pid;
    DIR *d = opendir("/proc");
    if (!d) return -1;
    Handle *h = calloc(1, sizeof *h);
    int cap = 0;
    for (struct dirent *e; (e = readdir(d));) {
        int id = atoi(e->d_name);
        if (id <= 0) continue;
        if (h->count == cap) h->pids = realloc(h->pids, sizeof(int) * (cap = cap ? cap * 2 : 256));
        h->pids[h->count++] = id;
    }
    closedir(d);
    return (intptr_t)h;
}

BOOL Process32NextW(intptr_t snapshot, PROCESSENTRY32W *entry)
{
    Handle *h = (Handle *)snapshot;
    if (!h || snapshot == -1 || !h->pids || entry->dwSize < sizeof *entry) return 0;
    while (h->pos < h->count) {
        int pid = h->pids[h->pos++], ppid;
        char state, name[PATH_MAX];
        long threads;
        unsigned long long start;
        if (!proc_stat(pid, &state, &ppid, &threads, &start)) continue; /* exited meanwhile */
        uint32_t size = entry->dwSize;
        memset(entry, 0, sizeof *entry);
        entry->dwSize = size;
        entry->th32ProcessID = (uint32_t)pid;
        entry->th32ParentProcessID = (uint32_t)ppid;
        entry->cntThreads = (uint32_t)threads;
        entry->pcPriClassBase = 8;
        if (!exe_path(pid, name, sizeof name)) {
            char path[64];
            snprintf(path, sizeof path, "/proc/%d/comm", pid);
            FILE *f = fopen(path, "r");
            if (!f || !fgets(name, sizeof name, f)) strcpy(name, "?");
            if (f) fclose(f);
            name[strcspn(name, "\n")] = 0;
        }
        const char *base = strrchr(name, '/');
        if (utf16(base ? base + 1 : name, entry->szExeFile, 260) < 0) entry->szExeFile[259] = 0;
        return 1;
    }
    return 0;
}

BOOL Process32FirstW(intptr_t snapshot, PROCESSENTRY32W *entry)
{
    if (snapshot && snapshot != -1) ((Handle *)snapshot)->pos = 0;
    return Process32NextW(snapshot, entry);
}

intptr_t OpenProcess(uint32_t access, BOOL inherit, uint32_t pid)
{
    (void)access, (void)inherit;
    char state;
    int ppid;
    long threads;
    unsigned long long start;
    if (!proc_stat((int)pid, &state, &ppid, &threads, &start)) return 0;
    Handle *h = calloc(1, sizeof *h);
    h->pid = (int)pid, h->start = start;
    return (intptr_t)h;
}

/* A process counts as alive while its /proc entry exists, is not a zombie and has the start time
   recorded when the handle was opened (so a reused pid is not mistaken for it). */
static int alive(Handle *h)
{
    char state;
    int ppid;
    long threads;
    unsigned long long start;
    return proc_stat(h->pid, &state, &ppid, &threads, &start) && start == h->start && state != 'Z' && state != 'X';
}

uint32_t WaitForSingleObject(intptr_t handle, uint32_t timeout)
{
    Handle *h = (Handle *)handle;
    if (!h || handle == -1 || h->pids) return 0xFFFFFFFF; /* WAIT_FAILED */
    for (uint32_t waited = 0;; waited += 10) {
        if (!alive(h)) return 0;                               /* WAIT_OBJECT_0 */
        if (timeout != 0xFFFFFFFF && waited >= timeout) return 0x102; /* WAIT_TIMEOUT */
        usleep(10000);
    }
}

BOOL GetExitCodeProcess(intptr_t handle, uint32_t *code)
{
    Handle *h = (Handle *)handle;
    if (!h || handle == -1 || h->pids || !alive(h)) return 0; /* a reaped process leaves no code */
    *code = 259; /* STILL_ACTIVE */
    return 1;
}

BOOL QueryFullProcessImageNameW(intptr_t handle, uint32_t flags, uint16_t *buffer, int32_t *size)
{
    (void)flags;
    Handle *h = (Handle *)handle;
    char path[PATH_MAX];
    if (!h || handle == -1 || h->pids || !buffer || !size || *size <= 0 || !exe_path(h->pid, path, sizeof path)) return 0;
    int n = utf16(path, buffer, *size);
    if (n < 0) return 0;
    *size = n;
    return 1;
}

BOOL CloseHandle(intptr_t handle)
{
    if (!handle || handle == -1) return 0;
    free(((Handle *)handle)->pids);
    free((Handle *)handle);
    return 1;
}
