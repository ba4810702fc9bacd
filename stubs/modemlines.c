/*
 * Stand-in for a serial line's modem lines, for the tests only: a pseudo-terminal has no DTR or
 * RTS, so TIOCMGET and TIOCMSET fail there with ENOTTY and System.IO.Ports cannot open it.
 * Loaded with LD_PRELOAD, this wraps ioctl: where the real call fails so for those two requests,
 * the lines are kept in a variable and the call succeeds. Every other call is passed through.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

static int modem_lines;

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list args;
    va_start(args, request);
    void *argument = va_arg(args, void *);
    va_end(args);
    if (!real_ioctl) real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    int result = real_ioctl(fd, request, argument);
    if (result == -1 && errno == ENOTTY && (request == TIOCMGET || request == TIOCMSET))
    {
        if (request == TIOCMGET) *(int *)argument = modem_lines;
        else modem_lines = *(const int *)argument;
        return 0;
    }
    return result;
}
