/*
 * Stand-in for a real serial port's modem lines, loaded with LD_PRELOAD in front of Mono so that
 * SerialPort opens a socat pseudo-terminal as if it were a COM port. A pty has no modem lines:
 * TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC fail there with ENOTTY, and Mono's SerialPort.Open gives
 * up. Here they succeed (no lines set); every other call goes to the real ioctl unchanged.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, void *);
    va_list ap;
    void *arg;
    int result;

    va_start(ap, request);
    arg = va_arg(ap, void *);
    va_end(ap);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    result = real_ioctl(fd, request, arg);
    if (result == -1 && errno == ENOTTY
        && (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)) {
        if (request == TIOCMGET)
            *(int *)arg = 0;
        return 0;
    }
    return result;
}
