/*
 * Stand-in for the Windows API calls the two programs make (kernel32, user32, dwmapi, shcore),
 * used only off Windows: built as libwin32.so beside each program and reached through the
 * dllmap entries of its app config here (FentaDor.exe.config, InstallationApp.exe.config).
 */
#include <dirent.h>
#include <stdint.h>
#include <stdlib.h>
#include <sys/resource.h>
#include <time.h>

#define IDLE_PRIORITY_CLASS 0x00000040

/* kernel32: milliseconds since the system started. */
uint64_t GetTickCount64(void)
{
    struct timespec now;
    clock_gettime(CLOCK_BOOTTIME, &now);
    return (uint64_t)now.tv_sec * 1000 + (uint64_t)now.tv_nsec / 1000000;
}

/* kernel32: power throttling has no counterpart here; the request is accepted. */
int SetProcessInformation(void *process, int informationClass, void *information, uint32_t size)
{
    return 1;
}

/* kernel32: IDLE_PRIORITY_CLASS is nice 19, NORMAL_PRIORITY_CLASS nice 0. Linux keeps a nice
 * value per thread, so it is set on every thread of this process. */
int SetPriorityClass(void *process, uint32_t priorityClass)
{
    int nice = priorityClass == IDLE_PRIORITY_CLASS ? 19 : 0;
    DIR *threads = opendir("/proc/self/task");
    struct dirent *thread;

    setpriority(PRIO_PROCESS, 0, nice);
    if (threads == NULL)
        return 1;
    while ((thread = readdir(threads)) != NULL)
    {
        if (thread->d_name[0] != '.')
            setpriority(PRIO_PROCESS, (id_t)atoi(thread->d_name), nice);
    }
    closedir(threads);
    return 1;
}

/* user32: there is no mouse capture to release. */
int ReleaseCapture(void)
{
    return 1;
}

/* user32: no window procedure takes the message. */
intptr_t SendMessage(void *window, int message, int wParam, int lParam)
{
    return 0;
}

/* user32: one monitor, behind a non-null handle. */
void *MonitorFromWindow(void *window, uint32_t flags)
{
    return (void *)1;
}

/* dwmapi: there is no compositor to round the corners; S_OK. */
int DwmSetWindowAttribute(void *window, int attribute, void *value, int size)
{
    return 0;
}

/* shcore: 96 by 96, that is 100 percent scaling; S_OK. */
int GetDpiForMonitor(void *monitor, int dpiType, uint32_t *dpiX, uint32_t *dpiY)
{
    *dpiX = 96;
    *dpiY = 96;
    return 0;
}
