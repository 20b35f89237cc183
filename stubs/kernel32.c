/* Stand-in for kernel32's SetHandleInformation, which SecureTcpServer.Start calls on the listening socket.
 * Built by Directory.Build.targets into every output folder as libkernel32.dll.so, the name the runtime probes.
 * On Linux the handle is a file descriptor; the INHERIT flag is the opposite of FD_CLOEXEC. */
#include <fcntl.h>

#define HANDLE_FLAG_INHERIT 0x01

int SetHandleInformation(void *hObject, unsigned int dwMask, unsigned int dwFlags)
{
	int fd = (int)(long)hObject;
	int flags = fcntl(fd, F_GETFD);
	if (flags == -1)
		return 0;

	if (dwMask & HANDLE_FLAG_INHERIT)
	{
		if (dwFlags & HANDLE_FLAG_INHERIT)
			flags &= ~FD_CLOEXEC;
		else
			flags |= FD_CLOEXEC;
	}

	return fcntl(fd, F_SETFD, flags) == -1 ? 0 : 1;
}
