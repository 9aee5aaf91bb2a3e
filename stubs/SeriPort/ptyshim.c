/* Stand-in glue for serial devices on this machine: an LD_PRELOAD shim that lets Mono's SerialPort open a
 * pseudo-terminal (e.g. one end of a socat pty pair) in place of a real serial line. Mono reads and sets the
 * modem lines (TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC) when it opens a port and when DTR/RTS change; a pty answers
 * those with ENOTTY and Mono gives up ("Inappropriate ioctl for device"). Here those four calls succeed on a pty
 * (DTR, RTS, CTS and DSR read as raised); every other ioctl is passed through unchanged.
 * Build: gcc -shared -fPIC -o ptyshim.so ptyshim.c -ldl      Use: LD_PRELOAD=$PWD/ptyshim.so mono OblaLin.exe
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <termios.h>

int ioctl(int fd, unsigned long req, ...)
{
    static int (*gercek)(int, unsigned long, ...) = 0;
    if (!gercek) gercek = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    va_list ap;
    va_start(ap, req);
    void *arg = va_arg(ap, void *);
    va_end(ap);
    int r = gercek(fd, req, arg);
    if (r < 0 && errno == ENOTTY && (req == TIOCMGET || req == TIOCMSET || req == TIOCMBIS || req == TIOCMBIC)) {
        if (req == TIOCMGET && arg) *(int *)arg = TIOCM_DTR | TIOCM_RTS | TIOCM_CTS | TIOCM_DSR;
        errno = 0;
        return 0;
    }
    return r;
}
