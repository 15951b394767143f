/* Stand-in for the Steam client's steam.exe (a host, not rebuilt). Without arguments it writes its pid
   beside itself and stays running; "-shutdown" ends the running one. */
#include <signal.h>
#include <stdio.h>
#include <string.h>
#include <unistd.h>

int main(int argc, char **argv)
{
    char path[4096]; int pid; FILE *file;
    snprintf(path, sizeof path, "%s.pid", argv[0]);
    if (argc > 1 && strcmp(argv[1], "-shutdown") == 0) {
        if ((file = fopen(path, "r")) && fscanf(file, "%d", &pid) == 1) kill(pid, SIGTERM);
        return 0;
    }
    if ((file = fopen(path, "w"))) { fprintf(file, "%d\n", (int)getpid()); fclose(file); }
    for (;;) pause();
}
