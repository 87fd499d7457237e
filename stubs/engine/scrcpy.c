/* Stand-in for the engine's patched scrcpy. It reaches the stand-in phone through adb.exe beside
 * it: --version answers; --new-display[=WxH[/DPI]] and --create-display:v0 WxH[/DPI] (named by
 * --display-name) create a virtual display on the phone; with --no-playback it exits once that is
 * done, otherwise it stays running like a mirror window until it is closed. */
#include <libgen.h>
#include <limits.h>
#include <stdio.h>
#include <string.h>
#include <sys/wait.h>
#include <unistd.h>

static char adb[PATH_MAX];

/* adb [-s serial] shell a b [c], its output passed through; returns its exit status */
static int shell(const char *serial, const char *a, const char *b, const char *c) {
    pid_t pid = fork();
    if (pid == 0) {
        if (serial) execl(adb, adb, "-s", serial, "shell", a, b, c, (char *)NULL);
        else execl(adb, adb, "shell", a, b, c, (char *)NULL);
        _exit(127);
    }
    int st = 0;
    waitpid(pid, &st, 0);
    return WIFEXITED(st) ? WEXITSTATUS(st) : 1;
}

int main(int argc, char **argv) {
    const char *serial = NULL, *size = NULL, *name = "scrcpy";
    int playback = 1;
    for (int i = 1; i < argc; i++) {
        if (!strcmp(argv[i], "--version")) { puts("scrcpy 3.1 (stand-in)"); return 0; }
        if (!strcmp(argv[i], "-s") && i + 1 < argc) serial = argv[++i];
        else if (!strcmp(argv[i], "--display-name") && i + 1 < argc) name = argv[++i];
        else if (!strcmp(argv[i], "--create-display:v0") && i + 1 < argc) size = argv[++i];
        else if (!strcmp(argv[i], "--display-max-fps:v0") && i + 1 < argc) i++;
        else if (!strcmp(argv[i], "--new-display")) size = "1280x720";
        else if (!strncmp(argv[i], "--new-display=", 14)) size = argv[i] + 14;
        else if (!strcmp(argv[i], "--no-playback")) playback = 0;
    }
    ssize_t n = readlink("/proc/self/exe", adb, sizeof adb - 16);
    if (n < 0) return 1;
    adb[n] = 0;
    strcat(dirname(adb), "/adb.exe");

    char display[512], label[512];
    snprintf(display, sizeof display, "new_display=%s", size ? size : "");
    snprintf(label, sizeof label, "name='%s'", name);
    if (shell(serial, size ? "scrcpy-server" : "getprop", size ? display : "ro.product.model", size ? label : NULL) != 0) {
        fprintf(stderr, "ERROR: Server connection failed\n");
        return 1;
    }
    fflush(stdout);
    if (!playback) return 0;
    for (;;) pause();
}
