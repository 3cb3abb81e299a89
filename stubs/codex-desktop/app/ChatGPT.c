/* Stand-in for the Codex desktop app's ChatGPT.exe on Linux: runs Debian's chromium headless on
   app/codex.html, passing through the --remote-debugging-* arguments so CodexLink can reach it over
   DevTools. A native ELF program. Chromium runs detached (outside this process's tree, as Codex's
   renderer would not leave zombies behind on Windows) under a small sh watcher that kills chromium as
   soon as this process is gone, however it was ended; this process ends when chromium does.
   Build: gcc -O2 -o stubs/codex-desktop/app/ChatGPT.exe stubs/codex-desktop/app/ChatGPT.c */
#define _GNU_SOURCE
#include <libgen.h>
#include <limits.h>
#include <signal.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/wait.h>
#include <time.h>
#include <unistd.h>

static volatile sig_atomic_t stop_sig;
static void on_signal(int sig) { stop_sig = sig; }

static int alive(pid_t pid) {                          /* running, not a zombie */
    char path[64], buf[512];
    snprintf(path, sizeof path, "/proc/%d/stat", (int)pid);
    FILE *f = fopen(path, "r");
    if (!f) return 0;
    size_t n = fread(buf, 1, sizeof buf - 1, f);
    fclose(f);
    buf[n] = 0;
    char *end = strrchr(buf, ')');
    return end && end[1] == ' ' && end[2] != 'Z' && end[2] != 'X';
}

int main(int argc, char **argv) {
    char exe[PATH_MAX], page[PATH_MAX + 16], profile[] = "/tmp/codex-standin-XXXXXX";
    char *args[argc + 16];
    int n = 0, fds[2];
    ssize_t len = readlink("/proc/self/exe", exe, sizeof exe - 1);
    if (len < 0) { perror("readlink /proc/self/exe"); return 1; }
    exe[len] = 0;
    snprintf(page, sizeof page, "file://%s/codex.html", dirname(exe));
    if (!mkdtemp(profile)) { perror("mkdtemp"); return 1; }
    char *chromium = getenv("CODEXLINK_CHROMIUM");
    args[n++] = chromium && *chromium ? chromium : "/usr/bin/chromium";
    args[n++] = "--headless=new"; args[n++] = "--no-sandbox"; args[n++] = "--disable-gpu";
    args[n++] = "--disable-quic"; args[n++] = "--no-first-run";
    args[n++] = "--disable-background-networking"; args[n++] = "--disable-component-update";
    args[n++] = "--disable-sync";
    char datadir[sizeof profile + 20];
    snprintf(datadir, sizeof datadir, "--user-data-dir=%s", profile);
    args[n++] = datadir;
    for (int i = 1; i < argc; i++)
        if (strncmp(argv[i], "--remote-debugging-", 19) == 0) args[n++] = argv[i];
    args[n++] = page;
    args[n] = NULL;

    struct sigaction sa = { .sa_handler = on_signal };
    sigaction(SIGTERM, &sa, NULL);
    sigaction(SIGINT, &sa, NULL);
    if (pipe(fds) < 0) { perror("pipe"); return 1; }
    pid_t self = getpid(), first = fork();
    if (first < 0) { perror("fork"); return 1; }
    if (first == 0) {                                  /* detach: the watcher's parent becomes init */
        setsid();
        if (fork() != 0) _exit(0);
        pid_t browser = fork();
        if (browser == 0) {
            setpgid(0, 0);
            execv(args[0], args);
            perror(args[0]);
            _exit(127);
        }
        if (write(fds[1], &browser, sizeof browser) != sizeof browser) _exit(1);
        char script[PATH_MAX + 256];
        snprintf(script, sizeof script,
                 "while kill -0 %d 2>/dev/null && kill -0 %d 2>/dev/null; do sleep 0.05; done; "
                 "kill -KILL -%d 2>/dev/null; sleep 1; rm -rf '%s'",
                 (int)self, (int)browser, (int)browser, profile);
        execl("/bin/sh", "sh", "-c", script, (char *)NULL);
        _exit(127);
    }
    waitpid(first, NULL, 0);
    pid_t browser = 0;
    if (read(fds[0], &browser, sizeof browser) != sizeof browser) { perror("start chromium"); return 1; }
    while (!stop_sig && alive(browser))
        nanosleep(&(struct timespec){ 0, 200000000 }, NULL);
    return stop_sig ? 128 + stop_sig : 0;
}
