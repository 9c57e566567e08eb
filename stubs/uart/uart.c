/* A stand-in for the modem-control lines (DTR, RTS) of the board's USB UART, for a pseudo terminal
 * that plays the port; it is not a driver. Preloaded (LD_PRELOAD) into the viewer, it answers the
 * TIOCMGET and TIOCMSET calls that a pseudo terminal refuses with ENOTTY from a line state of its
 * own. On the board RTS drives the ESP32's EN pin, so when RTS drops after having been raised it
 * writes one newline to the port: the board stand-in on the other side takes it as the reset.
 * When the board stand-in goes away, a read of the port finds its end (0) and fails with EIO
 * instead, as a read does when a USB UART is unplugged. Closing the port forgets its lines.
 * Build: gcc -shared -fPIC -o uart.so uart.c -ldl */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <unistd.h>

static int lines;
static int port = -1;

int ioctl(int descriptor, unsigned long request, ...)
{
    static int (*real)(int, unsigned long, ...);
    va_list arguments;
    va_start(arguments, request);
    void *argument = va_arg(arguments, void *);
    va_end(arguments);
    if (real == NULL)
        real = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    int result = real(descriptor, request, argument);
    if (result != -1 || errno != ENOTTY || (request != TIOCMGET && request != TIOCMSET))
        return result;
    port = descriptor;
    if (request == TIOCMGET) {
        *(int *)argument = lines;
    } else {
        int next = *(const int *)argument;
        if ((lines & TIOCM_RTS) && !(next & TIOCM_RTS) && write(descriptor, "\n", 1) != 1)
            return -1;
        lines = next;
    }
    return 0;
}

ssize_t read(int descriptor, void *buffer, size_t count)
{
    static ssize_t (*real)(int, void *, size_t);
    if (real == NULL)
        real = (ssize_t (*)(int, void *, size_t))dlsym(RTLD_NEXT, "read");
    ssize_t result = real(descriptor, buffer, count);
    if (result == 0 && count > 0 && descriptor == port) {
        errno = EIO;
        return -1;
    }
    return result;
}

int close(int descriptor)
{
    static int (*real)(int);
    if (real == NULL)
        real = (int (*)(int))dlsym(RTLD_NEXT, "close");
    if (descriptor == port) {
        port = -1;
        lines = 0;
    }
    return real(descriptor);
}
