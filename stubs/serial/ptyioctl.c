/* 串口设备线路的替身所需：设备线路是 socat 造的一对伪终端，而 Mono 6.8 打开串口时用
 * TIOCMGET/TIOCMSET 设置 DTR/RTS，当前内核的伪终端不接受这两个调用，打开即失败。
 * 本库以 LD_PRELOAD 载入，在伪终端上应答这两个调用（保存给定的调制解调器线位），
 * 其余调用原样交给系统。 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdarg.h>
#include <stdlib.h>
#include <string.h>
#include <sys/ioctl.h>
#include <unistd.h>

#define MAX_FD 1024

static int mModemBits[MAX_FD];

static int isPty(int fd)
{
    char *name = ttyname(fd);
    return fd >= 0 && fd < MAX_FD && name != NULL && strncmp(name, "/dev/pts/", 9) == 0;
}

int ioctl(int fd, unsigned long request, ...)
{
    static int (*realIoctl)(int, unsigned long, void *);
    va_list args;
    va_start(args, request);
    void *arg = va_arg(args, void *);
    va_end(args);
    if ((request == TIOCMGET || request == TIOCMSET) && isPty(fd))
    {
        if (request == TIOCMGET) *(int *)arg = mModemBits[fd];
        else mModemBits[fd] = *(int *)arg;
        return 0;
    }
    if (realIoctl == NULL) realIoctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    return realIoctl(fd, request, arg);
}
