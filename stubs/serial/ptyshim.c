/*
 * Stand-in glue for serial devices: the far end of a pseudo-terminal pair plays the radio or rotator.
 * Mono's SerialPort.Open sets DTR/RTS with TIOCMGET/TIOCMSET, which a pty refuses with ENOTTY.
 * This LD_PRELOAD shim answers those modem-line calls with success (TIOCMGET reports 0) when they
 * fail with ENOTTY; every other ioctl passes through unchanged.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
	static int (*real_ioctl)(int, unsigned long, ...);
	va_list ap;
	void *arg;
	int r;

	if (!real_ioctl)
		real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
	va_start(ap, request);
	arg = va_arg(ap, void *);
	va_end(ap);

	r = real_ioctl(fd, request, arg);
	if (r == -1 && errno == ENOTTY &&
	    (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)) {
		if (request == TIOCMGET && arg)
			*(int *)arg = 0;
		errno = 0;
		return 0;
	}
	return r;
}
