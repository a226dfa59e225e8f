/* Stand-in for a USB serial line's modem lines, loaded with LD_PRELOAD. A pseudo-terminal, which the
 * instrument stand-in (atmos-device) offers as the serial port, refuses the modem-line ioctls with
 * ENOTTY, so SerialPort.Open fails once DtrEnable or RtsEnable is set. Where the real call fails so,
 * this reports success, and TIOCMGET reports CTS, DSR and CD up.
 * Build: gcc -shared -fPIC -o stubs/modem-lines.so stubs/modem-lines.c -ldl */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, void *);
    va_list args;
    va_start(args, request);
    void *arg = va_arg(args, void *);
    va_end(args);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    int result = real_ioctl(fd, request, arg);
    if (result == -1 && errno == ENOTTY &&
        (request == TIOCMBIS || request == TIOCMBIC || request == TIOCMSET || request == TIOCMGET)) {
        if (request == TIOCMGET)
            *(int *)arg = TIOCM_CTS | TIOCM_DSR | TIOCM_CD;
        return 0;
    }
    return result;
}
