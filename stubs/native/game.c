/*
 * Stand-in for the game client system/Game.exe, used only to run and test the
 * launcher on Linux. A native Linux program (built by native.targets to
 * $(OutDir)stubs/Game.exe; copy it to <install>/system/Game.exe).
 *
 * It appends one line to game_runs.log in its working directory:
 *   pid=<pid> args=<arguments> MIDEVAN_...=<value> ...
 * then connects to 127.0.0.1 on MIDEVAN_GATE_PORT (retrying every second until the
 * gate answers, and again every second after the gate closes the connection) and
 * runs until it is killed. Its process name is "Game" (see main).
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include <fcntl.h>
#include <sys/prctl.h>
#include <sys/socket.h>
#include <netinet/in.h>
#include <arpa/inet.h>

extern char **environ;

static void log_run(int argc, char **argv)
{
    size_t cap = 256, len = 0;
    for (int i = 1; i < argc; i++) cap += strlen(argv[i]) + 1;
    for (char **e = environ; *e; e++) cap += strlen(*e) + 1;
    char *line = malloc(cap);
    if (!line) return;
    len += snprintf(line + len, cap - len, "pid=%d args=", (int)getpid());
    for (int i = 1; i < argc; i++)
        len += snprintf(line + len, cap - len, "%s%s", i > 1 ? " " : "", argv[i]);
    for (char **e = environ; *e; e++)
        if (strncmp(*e, "MIDEVAN_", 8) == 0)
            len += snprintf(line + len, cap - len, " %s", *e);
    line[len++] = '\n';
    /* One write to an O_APPEND file, so lines of clients started together do not mix. */
    int fd = open("game_runs.log", O_WRONLY | O_CREAT | O_APPEND, 0644);
    if (fd >= 0) {
        if (write(fd, line, len) < 0) perror("game_runs.log");
        fsync(fd);
        close(fd);
    }
    free(line);
}

int main(int argc, char **argv)
{
    /* The kernel's comm is the file name cut to 15 chars ("Game.exe"); set it to the
       name Windows would report, so /proc/<pid>/stat and comm say "Game". */
    prctl(PR_SET_NAME, "Game", 0, 0, 0);
    log_run(argc, argv);

    const char *port_s = getenv("MIDEVAN_GATE_PORT");
    int port = port_s ? atoi(port_s) : 0;
    for (;;) {
        if (port <= 0 || port > 65535) { sleep(1); continue; }
        int s = socket(AF_INET, SOCK_STREAM, 0);
        if (s < 0) { sleep(1); continue; }
        struct sockaddr_in a;
        memset(&a, 0, sizeof a);
        a.sin_family = AF_INET;
        a.sin_port = htons((unsigned short)port);
        a.sin_addr.s_addr = htonl(INADDR_LOOPBACK);
        if (connect(s, (struct sockaddr *)&a, sizeof a) == 0) {
            /* Online: read (and drop) whatever the gate sends until it closes. */
            char buf[4096];
            while (read(s, buf, sizeof buf) > 0) { }
        }
        close(s);
        sleep(1);
    }
}
