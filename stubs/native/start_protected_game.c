/* Stand-in for the anti-cheat bootstrapper (start_protected_game.exe), for running the launcher
   locally. Starts AMo.exe from its own folder with the same arguments and environment and hands
   off. It lingers a few seconds (or until the game ends) so the launcher can see that the game is
   its child before the game is reparented. */
#include <limits.h>
#include <stdio.h>
#include <string.h>
#include <sys/wait.h>
#include <unistd.h>

int main(int argc, char **argv)
{
    (void)argc;
    char game[PATH_MAX];
    ssize_t n = readlink("/proc/self/exe", game, sizeof game - 16);
    if (n <= 0) return 1;
    game[n] = 0;
    strcpy(strrchr(game, '/') + 1, "AMo.exe");

    pid_t child = fork();
    if (child < 0) { perror("fork"); return 1; }
    if (child == 0) {
        argv[0] = game;
        execv(game, argv);
        perror(game);
        _exit(127);
    }
    for (int i = 0; i < 30 && waitpid(child, NULL, WNOHANG) == 0; i++) usleep(100000);
    return 0;
}
