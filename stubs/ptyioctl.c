/*
 * ptyioctl.c - stand-in help for trying the program's serial instruments on a pseudo-terminal.
 *
 * Loaded with LD_PRELOAD into the Mono process (see README). Mono's SerialPort sets and reads the
 * modem lines (DTR, RTS) when it opens a port, and a pseudo-terminal refuses those requests, so
 * the port never opens. This wraps ioctl and answers the modem-line requests with success where
 * the device refuses them; every other request goes through unchanged.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <stddef.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
	static int (*real_ioctl)(int, unsigned long, ...) = NULL;
	va_list ap;
	void *arg;
	int result;

	va_start(ap, request);
	arg = va_arg(ap, void *);
	va_end(ap);

	if (real_ioctl == NULL)
		real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");

	result = real_ioctl(fd, request, arg);
	if (result == -1 && (errno == ENOTTY || errno == EINVAL)
	    && (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)) {
		/* A pseudo-terminal has no modem lines: report them all up. */
		if (request == TIOCMGET)
			*(int *)arg = TIOCM_DTR | TIOCM_RTS | TIOCM_CTS | TIOCM_DSR | TIOCM_CAR;
		return 0;
	}
	return result;
}
