/* Stand-in help for trying the program on a pseudo-terminal, preloaded into mono (LD_PRELOAD).
 * Mono's SerialPort sets DTR and RTS with the modem-line ioctls, which a pseudo-terminal refuses
 * (ENOTTY); those are answered as by a port with no modem lines, everything else passes through. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real)(int, unsigned long, ...);
    va_list ap;
    va_start(ap, request);
    void *arg = va_arg(ap, void *);
    va_end(ap);

    if (!real)
        real = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    int res = real(fd, request, arg);
    if (res == -1 && errno == ENOTTY && (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC))
    {
        if (request == TIOCMGET)
            *(int *)arg = 0;
        return 0;
    }
    return res;
}
