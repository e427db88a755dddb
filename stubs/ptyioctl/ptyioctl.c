/*
 * Stands in for the modem-control lines of a real serial port, which a pseudo-terminal does not have.
 *
 * System.IO.Ports sets DTR/RTS with ioctl(TIOCMBIS/TIOCMBIC/TIOCMSET) and reads them with TIOCMGET; on a pty
 * those fail with ENOTTY ("Inappropriate ioctl for device"), so SerialPort.Open with DtrEnable = true throws.
 * Preloaded (LD_PRELOAD=.../libptyioctl.so) into the process that opens the pty, this library lets exactly those
 * requests succeed when the kernel refuses them with ENOTTY or EINVAL: the line bits are kept per process (one
 * set for all descriptors), so a later TIOCMGET returns what was set. Every other request, and every modem
 * request that the kernel accepts (a real serial port), goes to the C library's ioctl unchanged.
 *
 * Build: gcc -shared -fPIC -O2 -o libptyioctl.so ptyioctl.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

static int lines = TIOCM_DSR | TIOCM_CTS | TIOCM_CAR;

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list ap;
    void *arg;

    va_start(ap, request);
    arg = va_arg(ap, void *);
    va_end(ap);

    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");

    int rc = real_ioctl(fd, request, arg);
    if (rc == 0 || (errno != ENOTTY && errno != EINVAL))
        return rc;

    switch (request) {
    case TIOCMGET: *(int *)arg = lines; return 0;
    case TIOCMSET: lines = *(int *)arg; return 0;
    case TIOCMBIS: lines |= *(int *)arg; return 0;
    case TIOCMBIC: lines &= ~*(int *)arg; return 0;
    default: return rc;
    }
}
