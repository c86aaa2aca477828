/* Stand-in for a serial adapter's modem lines, loaded with LD_PRELOAD. A pseudo-terminal has no
   DTR or RTS, so Mono's SerialPort.Open fails there with "Inappropriate ioctl for device". This
   lets the modem-line ioctls succeed on a pseudo-terminal, with every line reported off. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
	static int (*real)(int, unsigned long, void *);
	va_list list;
	va_start(list, request);
	void *argument = va_arg(list, void *);
	va_end(list);
	if (!real) real = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
	int result = real(fd, request, argument);
	if (result < 0 && errno == ENOTTY && (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)) {
		if (request == TIOCMGET) *(int *)argument = 0;
		return 0;
	}
	return result;
}
