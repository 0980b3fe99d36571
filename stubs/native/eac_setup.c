/* Stand-in for the anti-cheat service installer (EasyAntiCheat_EOS_Setup.exe), for running the
   launcher locally. "verify-installation <productId>" and "install <productId>" succeed when the
   product id is 32 lowercase hex digits and appears in Settings.json beside this program. */
#include <limits.h>
#include <stdio.h>
#include <string.h>
#include <unistd.h>

int main(int argc, char **argv)
{
    if (argc != 3 || (strcmp(argv[1], "verify-installation") && strcmp(argv[1], "install"))) {
        fprintf(stderr, "usage: %s verify-installation|install <productId>\n", argv[0]);
        return 2;
    }
    if (strlen(argv[2]) != 32 || strspn(argv[2], "0123456789abcdef") != 32) {
        fprintf(stderr, "invalid product id\n");
        return 3;
    }
    char path[PATH_MAX], settings[65536];
    ssize_t n = readlink("/proc/self/exe", path, sizeof path - 16);
    if (n <= 0) return 1;
    path[n] = 0;
    strcpy(strrchr(path, '/') + 1, "Settings.json");
    FILE *f = fopen(path, "r");
    size_t got = f ? fread(settings, 1, sizeof settings - 1, f) : 0;
    if (f) fclose(f);
    settings[got] = 0;
    if (!strstr(settings, argv[2])) {
        fprintf(stderr, "product %s is not configured in %s\n", argv[2], path);
        return 1;
    }
    printf("%s %s: ok\n", argv[1], argv[2]);
    return 0;
}
