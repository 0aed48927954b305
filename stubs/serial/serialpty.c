/*
 * Stand-in for a serial port's line control, preloaded (LD_PRELOAD) into the program so that one
 * end of a socat pty pair behaves as a serial port for Mono's SerialPort. A pty has no modem lines
 * and keeps 8 data bits without parity, so: on ENOTTY, TIOCMGET, TIOCMSET, TIOCMBIS and TIOCMBIC
 * work on modem bits remembered per descriptor; tcsetattr's EINVAL counts as success; and
 * tcgetattr gives back the termios last set on that descriptor.
 * Mono's SerialPort.ReadExisting, unlike .NET's, waits out the read timeout and throws when nothing
 * is buffered, and the drivers wake a silent device with it. So on a port (a descriptor whose
 * termios was set), a poll right after FIONREAD found nothing reports the port readable at once;
 * the read that follows returns at once when it asks for no bytes, and otherwise waits for data as
 * long as that poll would have, failing with EAGAIN when none comes.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <poll.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <termios.h>
#include <unistd.h>

#define MAXFD 4096

static struct termios saved[MAXFD];
static char has_saved[MAXFD];
static int modem[MAXFD];
static char empty[MAXFD];
static char faked[MAXFD];
static int waiting[MAXFD];
static int (*real_poll)(struct pollfd *, nfds_t, int);

static int known(int fd)
{
    return fd >= 0 && fd < MAXFD;
}

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real)(int, unsigned long, void *);
    va_list ap;
    va_start(ap, request);
    void *arg = va_arg(ap, void *);
    va_end(ap);
    if (!real)
        real = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    int result = real(fd, request, arg);
    if (request == FIONREAD && result == 0 && known(fd) && has_saved[fd])
        empty[fd] = *(int *)arg == 0;
    if (result == -1 && errno == ENOTTY && known(fd)) {
        int *bits = arg;
        switch (request) {
        case TIOCMGET: *bits = modem[fd]; return 0;
        case TIOCMSET: modem[fd] = *bits; return 0;
        case TIOCMBIS: modem[fd] |= *bits; return 0;
        case TIOCMBIC: modem[fd] &= ~*bits; return 0;
        }
    }
    return result;
}

int tcsetattr(int fd, int actions, const struct termios *termios)
{
    static int (*real)(int, int, const struct termios *);
    if (!real)
        real = (int (*)(int, int, const struct termios *))dlsym(RTLD_NEXT, "tcsetattr");
    int result = real(fd, actions, termios);
    if (result == -1 && errno == EINVAL)
        result = 0;
    if (result == 0 && known(fd)) {
        saved[fd] = *termios;
        has_saved[fd] = 1;
    }
    return result;
}

int tcgetattr(int fd, struct termios *termios)
{
    static int (*real)(int, struct termios *);
    if (known(fd) && has_saved[fd]) {
        *termios = saved[fd];
        return 0;
    }
    if (!real)
        real = (int (*)(int, struct termios *))dlsym(RTLD_NEXT, "tcgetattr");
    return real(fd, termios);
}

int close(int fd)
{
    static int (*real)(int);
    if (!real)
        real = (int (*)(int))dlsym(RTLD_NEXT, "close");
    if (known(fd)) {
        has_saved[fd] = 0;
        modem[fd] = 0;
        empty[fd] = 0;
        faked[fd] = 0;
    }
    return real(fd);
}

int poll(struct pollfd *fds, nfds_t count, int timeout)
{
    if (!real_poll)
        real_poll = (int (*)(struct pollfd *, nfds_t, int))dlsym(RTLD_NEXT, "poll");
    int fd = count == 1 ? fds[0].fd : -1;
    if (known(fd) && empty[fd] && (fds[0].events & POLLIN)) {
        empty[fd] = 0;
        faked[fd] = 1;
        waiting[fd] = timeout;
        fds[0].revents = POLLIN;
        return 1;
    }
    return real_poll(fds, count, timeout);
}

ssize_t read(int fd, void *buffer, size_t count)
{
    static ssize_t (*real)(int, void *, size_t);
    if (!real)
        real = (ssize_t (*)(int, void *, size_t))dlsym(RTLD_NEXT, "read");
    if (known(fd) && faked[fd]) {
        struct pollfd wait = { fd, POLLIN, 0 };
        faked[fd] = 0;
        if (count == 0)
            return 0;
        if (poll(&wait, 1, waiting[fd]) <= 0) {
            errno = EAGAIN;
            return -1;
        }
    }
    return real(fd, buffer, count);
}
