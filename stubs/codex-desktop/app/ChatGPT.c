/* Stand-in for the Codex desktop app's ChatGPT.exe on Linux: runs Debian's
   chromium headless on app/codex.html, passing through the --remote-debugging-*
   arguments so CodexLink can reach it over DevTools. A native ELF program.
   Build: gcc -O2 -o stubs/codex-desktop/app/ChatGPT.exe stubs/codex-desktop/app/ChatGPT.c */
#define _GNU_SOURCE
#include <errno.h>
#include <libgen.h>
#include <limits.h>
#include <signal.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/prctl.h>
#include <sys/wait.h>
#include <time.h>
#include <unistd.h>

static volatile sig_atomic_t stop_sig;
static void on_signal(int sig) { stop_sig = sig; }

int main(int argc, char **argv) {
    char exe[PATH_MAX], page[PATH_MAX + 16], profile[] = "/tmp/codex-standin-XXXXXX";
    char *args[argc + 16];
    int n = 0, status = 0;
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

    struct sigaction sa = { .sa_handler = on_signal };   /* no SA_RESTART: waitpid gets EINTR */
    sigaction(SIGTERM, &sa, NULL);
    sigaction(SIGINT, &sa, NULL);
    pid_t parent = getpid(), child = fork();
    if (child < 0) { perror("fork"); return 1; }
    if (child == 0) {
        prctl(PR_SET_PDEATHSIG, SIGTERM);
        if (getppid() != parent) _exit(1);             /* parent already gone */
        setpgid(0, 0);
        signal(SIGTERM, SIG_DFL); signal(SIGINT, SIG_DFL);
        execv(args[0], args);
        perror(args[0]);
        _exit(127);
    }
    setpgid(child, child);                             /* same as the child does; avoids a race */
    for (;;) {
        if (stop_sig) {                                /* SIGTERM/SIGINT: end the chromium group */
            kill(-child, SIGTERM);
            for (int i = 0; i < 50 && waitpid(child, &status, WNOHANG) == 0; i++)
                nanosleep(&(struct timespec){ 0, 100000000 }, NULL);
            kill(-child, SIGKILL);
            waitpid(child, &status, WNOHANG);
            break;
        }
        if (waitpid(child, &status, 0) == child) break;
        if (errno != EINTR) { perror("waitpid"); break; }
    }
    if (fork() == 0) { execlp("rm", "rm", "-rf", profile, (char *)NULL); _exit(127); }
    wait(NULL);
    if (stop_sig) return 128 + stop_sig;
    return WIFEXITED(status) ? WEXITSTATUS(status) : 128 + WTERMSIG(status);
}
