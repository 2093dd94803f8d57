/*
 * Stand-in for a serial port's modem-control lines, loaded with LD_PRELOAD into the process that
 * opens the port. Mono's SerialPort sets DTR and RTS through ioctl when it opens a port; a pty has
 * no such lines and refuses with ENOTTY, so the sensor stand-in's pty could not be opened. This
 * ioctl calls the real one and, only when it fails with ENOTTY for a modem-control request,
 * answers success (TIOCMGET: no line set).
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long req, ...)
{
    static int (*real)(int, unsigned long, ...);
    va_list ap;
    void *arg;
    int r;

    va_start(ap, req);
    arg = va_arg(ap, void *);
    va_end(ap);
    if (!real) real = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    r = real(fd, req, arg);
    if (r == -1 && errno == ENOTTY &&
        (req == TIOCMGET || req == TIOCMSET || req == TIOCMBIS || req == TIOCMBIC))
    {
        if (req == TIOCMGET && arg) *(int *)arg = 0;
        errno = 0;
        return 0;
    }
    return r;
}
