/*
 * Stand-in for a serial line's driver under LD_PRELOAD, so that Mono's SerialPort works on a
 * pseudo-terminal as Windows' does on a serial port:
 * - SerialPort.Open reads and sets DTR/RTS, which a pseudo-terminal refuses with ENOTTY; for
 *   those two requests that refusal becomes success (no lines set).
 * - ReadExisting returns at once on Windows when nothing is waiting, while Mono waits for data
 *   with no end; a wait with no end on a pseudo-terminal with nothing waiting answers "readable",
 *   so the zero-byte read that follows returns at once.
 * Every other call passes through.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <poll.h>
#include <stdarg.h>
#include <string.h>
#include <sys/ioctl.h>
#include <unistd.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*realIoctl)(int, unsigned long, ...) = 0;
    if (!realIoctl) realIoctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");

    va_list args;
    va_start(args, request);
    void *argument = va_arg(args, void *);
    va_end(args);

    int result = realIoctl(fd, request, argument);
    if (result == -1 && errno == ENOTTY && (request == TIOCMGET || request == TIOCMSET))
    {
        if (request == TIOCMGET) *(int *)argument = 0;
        return 0;
    }
    return result;
}

int poll(struct pollfd *fds, nfds_t count, int timeout)
{
    static int (*realPoll)(struct pollfd *, nfds_t, int) = 0;
    if (!realPoll) realPoll = (int (*)(struct pollfd *, nfds_t, int))dlsym(RTLD_NEXT, "poll");

    int waiting = 0;
    const char *name = timeout < 0 && count == 1 && (fds[0].events & POLLIN) ? ttyname(fds[0].fd) : NULL;
    if (name != NULL && strncmp(name, "/dev/pts/", 9) == 0
        && ioctl(fds[0].fd, FIONREAD, &waiting) == 0 && waiting == 0)
    {
        fds[0].revents = POLLIN;
        return 1;
    }
    return realPoll(fds, count, timeout);
}
