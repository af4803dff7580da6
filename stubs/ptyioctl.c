/*
 * Stand-in for a serial line's modem control under LD_PRELOAD: Mono's SerialPort.Open reads and
 * sets DTR/RTS, which a pseudo-terminal refuses with ENOTTY. For those two requests only, that
 * refusal becomes success (no lines set); every other call passes through.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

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
