/*
 * Stand-in for Windows iphlpapi.dll, used only to run and test the launcher on Linux
 * under Mono. Built by native.targets as libiphlpapi.dll.so beside Launcher.dll.
 *
 * GetExtendedTcpTable returns this machine's real IPv4 TCP table, read from
 * /proc/net/tcp, in the Windows MIB_TCPTABLE_OWNER_PID layout:
 *   uint32 count, then per row uint32 state, localAddr, localPort, remoteAddr,
 *   remotePort, owningPid.
 * Addresses are in network byte order as stored in memory; ports are in network byte
 * order in the low 16 bits; states use the MIB_TCP_STATE numbers. The owning pid is
 * found by scanning /proc/[pid]/fd for "socket:[inode]" (0 when not found, e.g.
 * TIME_WAIT or another user's process).
 *
 * Only AF_INET with TCP_TABLE_OWNER_PID_ALL, unsorted, is supported.
 * When the buffer is missing or too small, *size gets the needed size plus room for
 * a few more rows (so a table that grows a little between two calls still fits) and
 * the result is ERROR_INSUFFICIENT_BUFFER.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <dirent.h>
#include <unistd.h>
#include <arpa/inet.h>

#define NO_ERROR 0
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define AF_INET_WIN 2
#define TCP_TABLE_OWNER_PID_ALL 5
#define SLACK_ROWS 32

typedef struct {
    uint32_t state, local_addr, local_port, remote_addr, remote_port, pid;
} ROW;

typedef struct { ROW row; unsigned long inode; } ENTRY;

/* Linux TCP state (1..12, include/net/tcp_states.h) to MIB_TCP_STATE. */
static uint32_t mib_state(int s)
{
    static const uint32_t map[13] = {
        1,  /* 0: unused -> CLOSED */
        5,  /* ESTABLISHED -> ESTAB */
        3,  /* SYN_SENT */
        4,  /* SYN_RECV -> SYN_RCVD */
        6,  /* FIN_WAIT1 */
        7,  /* FIN_WAIT2 */
        11, /* TIME_WAIT */
        1,  /* CLOSE -> CLOSED */
        8,  /* CLOSE_WAIT */
        10, /* LAST_ACK */
        2,  /* LISTEN */
        9,  /* CLOSING */
        4,  /* NEW_SYN_RECV -> SYN_RCVD */
    };
    return (s >= 0 && s <= 12) ? map[s] : 1;
}

static int by_inode(const void *a, const void *b)
{
    unsigned long x = ((const ENTRY *)a)->inode, y = ((const ENTRY *)b)->inode;
    return x < y ? -1 : x > y;
}

/* Reads /proc/net/tcp; returns the number of entries (array in *out, caller frees). */
static int read_table(ENTRY **out)
{
    *out = NULL;
    FILE *f = fopen("/proc/net/tcp", "r");
    if (!f) return 0;
    int n = 0, cap = 0;
    ENTRY *e = NULL;
    char line[512];
    if (!fgets(line, sizeof line, f)) { fclose(f); return 0; } /* header */
    while (fgets(line, sizeof line, f)) {
        unsigned int la, lp, ra, rp, st;
        unsigned long inode;
        /* sl local rem st tx:rx tr:when retrnsmt uid timeout inode */
        if (sscanf(line, " %*d: %x:%x %x:%x %x %*x:%*x %*x:%*x %*x %*u %*d %lu",
                   &la, &lp, &ra, &rp, &st, &inode) != 6)
            continue;
        uint32_t state = mib_state((int)st);
        if (n == cap) {
            cap = cap ? cap * 2 : 64;
            ENTRY *g = realloc(e, cap * sizeof *e);
            if (!g) break;
            e = g;
        }
        /* The kernel prints the address as the in-memory (network order) 32-bit value. */
        e[n].row.state = state;
        e[n].row.local_addr = la;
        e[n].row.local_port = htons((uint16_t)lp);
        e[n].row.remote_addr = ra;
        e[n].row.remote_port = htons((uint16_t)rp);
        e[n].row.pid = 0;
        e[n].inode = inode;
        n++;
    }
    fclose(f);
    *out = e;
    return n;
}

/* Fills each entry's pid from the processes' open socket descriptors. */
static void find_pids(ENTRY *e, int n)
{
    if (n == 0) return;
    qsort(e, n, sizeof *e, by_inode);
    DIR *proc = opendir("/proc");
    if (!proc) return;
    struct dirent *p;
    while ((p = readdir(proc))) {
        char *end;
        long pid = strtol(p->d_name, &end, 10);
        if (*end || pid <= 0) continue;
        char path[64];
        snprintf(path, sizeof path, "/proc/%ld/fd", pid);
        DIR *fds = opendir(path);
        if (!fds) continue;
        struct dirent *d;
        while ((d = readdir(fds))) {
            char lnk[320], target[64];
            snprintf(lnk, sizeof lnk, "%s/%s", path, d->d_name);
            ssize_t len = readlink(lnk, target, sizeof target - 1);
            if (len <= 0) continue;
            target[len] = 0;
            ENTRY key;
            if (sscanf(target, "socket:[%lu]", &key.inode) != 1 || key.inode == 0) continue;
            ENTRY *hit = bsearch(&key, e, n, sizeof *e, by_inode);
            if (hit && hit->row.pid == 0) hit->row.pid = (uint32_t)pid;
        }
        closedir(fds);
    }
    closedir(proc);
}

__attribute__((visibility("default")))
uint32_t GetExtendedTcpTable(void *buf, uint32_t *size, int order, uint32_t af,
                             int table_class, uint32_t reserved)
{
    (void)reserved;
    if (!size || order || af != AF_INET_WIN || table_class != TCP_TABLE_OWNER_PID_ALL)
        return ERROR_INVALID_PARAMETER;

    ENTRY *e;
    int n = read_table(&e);
    uint32_t need = 4 + (uint32_t)n * sizeof(ROW);
    if (!buf || *size < need) {
        free(e);
        *size = need + SLACK_ROWS * sizeof(ROW);
        return ERROR_INSUFFICIENT_BUFFER;
    }
    find_pids(e, n);

    uint32_t count = (uint32_t)n;
    memcpy(buf, &count, 4);
    for (int i = 0; i < n; i++)
        memcpy((char *)buf + 4 + i * sizeof(ROW), &e[i].row, sizeof(ROW));
    free(e);
    *size = need;
    return NO_ERROR;
}
