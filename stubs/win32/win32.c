/* Stand-in for the few kernel32.dll/user32.dll functions CodexLink P/Invokes,
   so it runs under Mono on Linux (mapped with a dllmap). Window calls do
   nothing; the Toolhelp32 process snapshot is read from /proc.
   Build: gcc -shared -fPIC -O2 -o libcodexlink-win32.so stubs/win32/win32.c */
#include <ctype.h>
#include <dirent.h>
#include <pthread.h>
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define ERROR_NO_MORE_FILES 18
#define ERROR_BAD_LENGTH 24
#define ERROR_INVALID_HANDLE 6

/* Same layout as the C# ProcessEntry (Sequential, Unicode) on x86_64. */
typedef struct {
    uint32_t Size, Usage, ProcessId;
    void *DefaultHeapId;
    uint32_t ModuleId, Threads, ParentProcessId;
    int32_t BasePriority;
    uint32_t Flags;
    uint16_t ExeFile[260];
} PROCESSENTRY32W;

typedef struct { uint32_t pid, ppid, threads; int32_t prio; char name[64]; } proc_t;
typedef struct snapshot { struct snapshot *live_next; size_t count, next; proc_t *procs; } snapshot_t;

/* Live snapshots, so a foreign or stale handle is never dereferenced. */
static snapshot_t *live;
static pthread_mutex_t live_lock = PTHREAD_MUTEX_INITIALIZER;

static int is_live(void *h) {
    int found = 0;
    pthread_mutex_lock(&live_lock);
    for (snapshot_t *s = live; s && !found; s = s->live_next) found = (s == h);
    pthread_mutex_unlock(&live_lock);
    return found;
}

int SetDllDirectory(const void *path) { (void)path; return 1; }
int AllowSetForegroundWindow(int pid) { (void)pid; return 1; }
int ReleaseCapture(void) { return 1; }
void *SendMessage(void *hwnd, int msg, int wparam, int lparam) { (void)hwnd; (void)msg; (void)wparam; (void)lparam; return NULL; }
int DestroyIcon(void *h) { (void)h; return 1; }

static int read_proc(const char *pid, proc_t *p) {
    char path[64], buf[4096], *s;
    FILE *f;
    size_t n;
    snprintf(path, sizeof path, "/proc/%s/stat", pid);
    if (!(f = fopen(path, "r"))) return 0;
    n = fread(buf, 1, sizeof buf - 1, f);
    fclose(f);
    buf[n] = 0;
    /* comm may hold spaces or ')': the fields we need follow the last ')'. */
    if (!(s = strrchr(buf, ')'))) return 0;
    /* fields after ')': state ppid pgrp session tty tpgid flags minflt cminflt
       majflt cmajflt utime stime cutime cstime priority nice num_threads */
    long nice = 0, threads = 0;
    unsigned ppid = 0;
    if (sscanf(s + 1, " %*c %u %*d %*d %*d %*d %*u %*u %*u %*u %*u %*u %*u %*d %*d %*d %ld %ld",
               &ppid, &nice, &threads) != 3) return 0;
    p->pid = (uint32_t)strtoul(pid, NULL, 10);
    p->ppid = ppid;
    p->threads = (uint32_t)threads;
    p->prio = 8 - (int32_t)nice / 5; /* rough: NORMAL_PRIORITY_CLASS base 8 */
    p->name[0] = 0;
    snprintf(path, sizeof path, "/proc/%s/comm", pid);
    if ((f = fopen(path, "r"))) {
        if (fgets(p->name, sizeof p->name, f)) p->name[strcspn(p->name, "\n")] = 0;
        fclose(f);
    }
    return 1;
}

void *CreateToolhelp32Snapshot(unsigned flags, unsigned pid) {
    (void)flags; (void)pid;
    DIR *d = opendir("/proc");
    struct dirent *de;
    snapshot_t *s = calloc(1, sizeof *s);
    size_t cap = 0;
    if (!d || !s) { if (d) closedir(d); free(s); errno = ENOMEM; return (void *)-1; }
    while ((de = readdir(d))) {
        if (!isdigit((unsigned char)de->d_name[0])) continue;
        if (s->count == cap) {
            proc_t *np = realloc(s->procs, (cap = cap ? cap * 2 : 256) * sizeof *np);
            if (!np) { closedir(d); free(s->procs); free(s); errno = ENOMEM; return (void *)-1; }
            s->procs = np;
        }
        if (read_proc(de->d_name, &s->procs[s->count])) s->count++; /* gone meanwhile: skip */
    }
    closedir(d);
    pthread_mutex_lock(&live_lock);
    s->live_next = live;
    live = s;
    pthread_mutex_unlock(&live_lock);
    return s;
}

/* UTF-8 -> UTF-16, NUL-terminated, truncated to max units. */
static void to_utf16(const char *in, uint16_t *out, size_t max) {
    const unsigned char *p = (const unsigned char *)in;
    size_t o = 0;
    while (*p && o + 1 < max) {
        uint32_t c = *p++;
        int extra = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (extra) c &= 0x3F >> extra;
        else if (c >= 0x80) c = '?';
        for (; extra && (*p & 0xC0) == 0x80; extra--) c = (c << 6) | (*p++ & 0x3F);
        if (extra) c = '?';
        if (c >= 0x10000) {
            if (o + 2 >= max) break;
            c -= 0x10000;
            out[o++] = (uint16_t)(0xD800 | (c >> 10));
            c = 0xDC00 | (c & 0x3FF);
        }
        out[o++] = (uint16_t)c;
    }
    out[o] = 0;
}

static int fill(snapshot_t *s, PROCESSENTRY32W *e) {
    if (!is_live(s)) { errno = ERROR_INVALID_HANDLE; return 0; }
    if (!e || e->Size < sizeof *e) { errno = ERROR_BAD_LENGTH; return 0; }
    if (s->next >= s->count) { errno = ERROR_NO_MORE_FILES; return 0; }
    proc_t *p = &s->procs[s->next++];
    uint32_t size = e->Size;
    memset(e, 0, sizeof *e);
    e->Size = size;
    e->ProcessId = p->pid;
    e->Threads = p->threads;
    e->ParentProcessId = p->ppid;
    e->BasePriority = p->prio;
    to_utf16(p->name, e->ExeFile, 260);
    return 1;
}

int Process32FirstW(void *snap, PROCESSENTRY32W *e) {
    if (is_live(snap)) ((snapshot_t *)snap)->next = 0;
    return fill(snap, e);
}

int Process32NextW(void *snap, PROCESSENTRY32W *e) { return fill(snap, e); }

int CloseHandle(void *h) {
    snapshot_t **pp, *s = NULL;
    pthread_mutex_lock(&live_lock);
    for (pp = &live; *pp; pp = &(*pp)->live_next)
        if (*pp == h) { s = *pp; *pp = s->live_next; break; }
    pthread_mutex_unlock(&live_lock);
    if (s) { free(s->procs); free(s); }
    return 1; /* other handles: nothing to close here */
}
