/* Stand-in for the game client executable (AMo.exe), for running the launcher locally.
   Records what the launcher handed over into AMo-session.log beside itself, then stays up
   until killed or 60 seconds pass. */
#include <dirent.h>
#include <limits.h>
#include <stdio.h>
#include <string.h>
#include <strings.h>
#include <time.h>
#include <unistd.h>

extern char **environ;

int main(int argc, char **argv)
{
    char dir[PATH_MAX], path[PATH_MAX + 64];
    ssize_t n = readlink("/proc/self/exe", dir, sizeof dir - 1);
    if (n <= 0) return 1;
    dir[n] = 0;
    *strrchr(dir, '/') = 0;
    snprintf(path, sizeof path, "%s/AMo-session.log", dir);
    FILE *log = fopen(path, "a");
    if (!log) return 1;

    time_t now = time(NULL);
    char cwd[PATH_MAX];
    fprintf(log, "=== session pid %d at %s", (int)getpid(), ctime(&now));
    fprintf(log, "cwd: %s\n", getcwd(cwd, sizeof cwd) ? cwd : "?");
    for (int i = 0; i < argc; i++) fprintf(log, "arg[%d]: %s\n", i, argv[i]);

    static const char *prefixes[] = { "TORVARO_", "DXVK_", "VK_", "DISABLE_VK_" };
    for (char **e = environ; *e; e++)
        for (size_t p = 0; p < sizeof prefixes / sizeof *prefixes; p++)
            if (!strncmp(*e, prefixes[p], strlen(prefixes[p]))) { fprintf(log, "env: %s\n", *e); break; }

    DIR *d = opendir(dir);
    for (struct dirent *entry; d && (entry = readdir(d));) {
        size_t len = strlen(entry->d_name);
        if (len < 5 || strcasecmp(entry->d_name + len - 4, ".ini")) continue;
        snprintf(path, sizeof path, "%s/%s", dir, entry->d_name);
        FILE *ini = fopen(path, "r");
        if (!ini) continue;
        fprintf(log, "--- %s\n", entry->d_name);
        char buf[4096];
        for (size_t got; (got = fread(buf, 1, sizeof buf, ini)) > 0;) fwrite(buf, 1, got, log);
        fprintf(log, "\n--- end of %s\n", entry->d_name);
        fclose(ini);
    }
    if (d) closedir(d);

    snprintf(path, sizeof path, "%s/ServerList.ten", dir);
    fprintf(log, "ServerList.ten: %s\n", access(path, F_OK) == 0 ? "present" : "missing");
    fclose(log);

    for (int i = 0; i < 60; i++) sleep(1);
    return 0;
}
