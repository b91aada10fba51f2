/*
 * Stand-in for the kernel32 serial calls that PInvokeSerialPort makes and for the com0com driver
 * behind them: this machine has neither. Mono loads it for kernel32.dll (PInvokeSerialPort.dll.config).
 *
 * \\.\CNCB<n> opens a Linux pty as com0com pair n. The pty's other side is the A end, linked as
 * CNCA<n> in the folder COM0COM_STANDIN_DIR (default /tmp) for any terminal program. The A end's
 * termios are the paired port's settings (a pty keeps 8 data bits and no parity); the A end being
 * open stands for its DTR and RTS, seen at the B end as DSR and CTS. Overlapped calls complete at
 * once.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <poll.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <termios.h>
#include <unistd.h>

typedef int BOOL;
typedef unsigned int DWORD;

#define EV_RXCHAR 0x0001
#define MS_CTS_ON 0x0010
#define MS_DSR_ON 0x0020
#define IOCTL_SERIAL_LSRMST_INSERT 0x001B007C
#define C0CE_INSERT_ENABLE_MST 0x2
#define C0CE_INSERT_ENABLE_RBR 0x100
#define C0CE_INSERT_ENABLE_RLC 0x200
#define C0CE_INSERT_IOCTL_GET 0x01000000

typedef struct {
    int fd;
    unsigned long pair;
    char link[512];
    volatile DWORD mask;
    unsigned char esc;
    DWORD options;
    int rts, dtr;
    /* what the B end was last told of the A end */
    int open, baud, lc[3];
    unsigned char ins[256];
    int nins;
    pthread_mutex_t lock;
} port_t;

static const struct { speed_t speed; int baud; } speeds[] = {
    { B300, 300 }, { B1200, 1200 }, { B2400, 2400 }, { B4800, 4800 }, { B9600, 9600 },
    { B19200, 19200 }, { B38400, 38400 }, { B57600, 57600 }, { B115200, 115200 },
    { B230400, 230400 }, { B460800, 460800 }, { B921600, 921600 }
};

/* The pairs whose B end is open: a port is opened by one at a time */
static unsigned long in_use[64];
static int n_in_use;

static int a_open(port_t *p)
{
    struct pollfd pf = { p->fd, 0, 0 };
    poll(&pf, 1, 0);
    return !(pf.revents & POLLHUP);
}

/* Appends the insertions for what changed at the A end (everything when all is set) */
static void insert_changes(port_t *p, int all)
{
    struct termios t;
    int baud = 0, lc[3], open = a_open(p);
    unsigned char *q = p->ins + p->nins;
    size_t i;
    tcgetattr(p->fd, &t);
    for (i = 0; i < sizeof(speeds) / sizeof(speeds[0]); i++)
        if (speeds[i].speed == cfgetospeed(&t))
            baud = speeds[i].baud;
    lc[0] = (t.c_cflag & CSIZE) == CS5 ? 5 : (t.c_cflag & CSIZE) == CS6 ? 6 : (t.c_cflag & CSIZE) == CS7 ? 7 : 8;
    lc[1] = !(t.c_cflag & PARENB) ? 0 : (t.c_cflag & CMSPAR) ? ((t.c_cflag & PARODD) ? 3 : 4) : ((t.c_cflag & PARODD) ? 1 : 2);
    lc[2] = (t.c_cflag & CSTOPB) ? 2 : 0;
    if ((p->options & C0CE_INSERT_ENABLE_MST) && (all || open != p->open)) {
        *q++ = p->esc; *q++ = 3;
        *q++ = (open ? MS_CTS_ON | MS_DSR_ON : 0) | (open != p->open ? 0x03 : 0);
    }
    if ((p->options & C0CE_INSERT_ENABLE_RBR) && (all || baud != p->baud)) {
        *q++ = p->esc; *q++ = 16;
        *q++ = baud; *q++ = baud >> 8; *q++ = baud >> 16; *q++ = baud >> 24;
    }
    if ((p->options & C0CE_INSERT_ENABLE_RLC) && (all || memcmp(lc, p->lc, sizeof(lc)))) {
        *q++ = p->esc; *q++ = 17;
        *q++ = lc[0]; *q++ = lc[1]; *q++ = lc[2];
    }
    p->nins = q - p->ins;
    p->open = open;
    p->baud = baud;
    memcpy(p->lc, lc, sizeof(lc));
}

void *CreateFileA(const char *name, DWORD access, DWORD share, void *security, DWORD creation, DWORD flags, void *template)
{
    const char *prefix = "\\\\.\\CNCB", *dir = getenv("COM0COM_STANDIN_DIR");
    char *end;
    unsigned long pair;
    struct termios t;
    port_t *p;
    int fd, a;
    if (strncmp(name, prefix, strlen(prefix)) || !name[strlen(prefix)]) {
        errno = 2; /* ERROR_FILE_NOT_FOUND */
        return (void *)-1;
    }
    pair = strtoul(name + strlen(prefix), &end, 10);
    if (*end) {
        errno = 2;
        return (void *)-1;
    }
    for (a = 0; a < n_in_use; a++)
        if (in_use[a] == pair) {
            errno = 5; /* ERROR_ACCESS_DENIED */
            return (void *)-1;
        }
    fd = posix_openpt(O_RDWR | O_NOCTTY | O_NONBLOCK);
    if (fd < 0 || grantpt(fd) || unlockpt(fd) || (a = open(ptsname(fd), O_RDWR | O_NOCTTY)) < 0) {
        errno = 2;
        return (void *)-1;
    }
    /* A new pair: raw, 9600 baud; the A end closed */
    tcgetattr(a, &t);
    cfmakeraw(&t);
    cfsetspeed(&t, B9600);
    tcsetattr(a, TCSANOW, &t);
    close(a);
    p = calloc(1, sizeof(port_t));
    p->fd = fd;
    p->pair = pair;
    in_use[n_in_use++] = pair;
    pthread_mutex_init(&p->lock, NULL);
    snprintf(p->link, sizeof(p->link), "%s/CNCA%lu", dir ? dir : "/tmp", pair);
    unlink(p->link);
    symlink(ptsname(fd), p->link);
    return p;
}

BOOL CloseHandle(port_t *p)
{
    int i;
    for (i = 0; i < n_in_use; i++)
        if (in_use[i] == p->pair)
            in_use[i] = in_use[--n_in_use];
    close(p->fd);
    unlink(p->link);
    pthread_mutex_destroy(&p->lock);
    free(p);
    return 1;
}

BOOL SetCommState(port_t *p, void *dcb)
{
    return 1;
}

BOOL SetCommTimeouts(port_t *p, void *timeouts)
{
    return 1;
}

BOOL SetCommMask(port_t *p, DWORD mask)
{
    p->mask = mask;
    return 1;
}

/* Takes com0com's extended input: escape, "c0c", options; GET answers the current values */
BOOL DeviceIoControl(port_t *p, DWORD code, unsigned char *in, DWORD in_size, unsigned char *out, DWORD out_size, DWORD *returned, void *overlapped)
{
    if (code != IOCTL_SERIAL_LSRMST_INSERT || in_size < 1) {
        errno = 1; /* ERROR_INVALID_FUNCTION */
        return 0;
    }
    pthread_mutex_lock(&p->lock);
    p->esc = in[0];
    p->options = in_size >= 9 && !memcmp(in + 1, "c0c", 4) ? in[5] | in[6] << 8 | in[7] << 16 | (DWORD)in[8] << 24 : 0;
    p->nins = 0;
    insert_changes(p, 1);
    *returned = 0;
    if (p->options & C0CE_INSERT_IOCTL_GET) {
        *returned = p->nins < (int)out_size ? p->nins : out_size;
        memcpy(out, p->ins, *returned);
    }
    p->nins = 0;
    pthread_mutex_unlock(&p->lock);
    return 1;
}

/* Returns once data or an insertion is there to read, or once the mask is cleared */
BOOL WaitCommEvent(port_t *p, DWORD *events, void *overlapped)
{
    for (;;) {
        struct pollfd pf = { p->fd, POLLIN, 0 };
        int pending;
        if (!p->mask) {
            *events = 0;
            return 1;
        }
        pthread_mutex_lock(&p->lock);
        insert_changes(p, 0);
        pending = p->nins;
        pthread_mutex_unlock(&p->lock);
        poll(&pf, 1, pending ? 0 : 50);
        if (pending || (pf.revents & POLLIN)) {
            *events = EV_RXCHAR;
            return 1;
        }
        if (pf.revents & POLLHUP)
            usleep(50000);
    }
}

/* Insertions first, then the A end's bytes, the escape character doubled as escape 0 */
BOOL ReadFile(port_t *p, unsigned char *buffer, DWORD size, DWORD *read_count, void *overlapped)
{
    unsigned char data[512];
    DWORD n;
    ssize_t r, i;
    pthread_mutex_lock(&p->lock);
    n = (DWORD)p->nins < size ? (DWORD)p->nins : size;
    memcpy(buffer, p->ins, n);
    memmove(p->ins, p->ins + n, p->nins - n);
    p->nins -= n;
    r = read(p->fd, data, (size - n) / 2 < sizeof(data) ? (size - n) / 2 : sizeof(data));
    for (i = 0; i < r; i++) {
        buffer[n++] = data[i];
        if (p->esc && data[i] == p->esc)
            buffer[n++] = 0;
    }
    pthread_mutex_unlock(&p->lock);
    *read_count = n;
    return 1;
}

BOOL WriteFile(port_t *p, const unsigned char *buffer, DWORD size, DWORD *written, void *overlapped)
{
    ssize_t r = write(p->fd, buffer, size);
    *written = r > 0 ? r : 0;
    return 1;
}

/* Nothing is ever left pending */
BOOL GetOverlappedResult(port_t *p, void *overlapped, DWORD *count, BOOL wait)
{
    *count = 0;
    return 1;
}

/* RTS and DTR set at the B end are kept; a pty has no lines to carry them */
BOOL EscapeCommFunction(port_t *p, DWORD function)
{
    switch (function) {
    case 3: p->rts = 1; break;
    case 4: p->rts = 0; break;
    case 5: p->dtr = 1; break;
    case 6: p->dtr = 0; break;
    default: errno = 87; return 0; /* ERROR_INVALID_PARAMETER */
    }
    return 1;
}

BOOL GetCommModemStatus(port_t *p, DWORD *status)
{
    *status = a_open(p) ? MS_CTS_ON | MS_DSR_ON : 0;
    return 1;
}
