/*
 * Stand-in for the Windows functions that Wayfinder calls through DllImport, for Mono on Linux.
 * Built as libuser32.so beside Wayfinder.exe (user32.dll) and preloaded (kernel32.dll, which
 * Mono looks up in its own process). The user32 calls do nothing: there is no window manager to
 * tell. GlobalMemoryStatusEx reads this machine's memory from /proc/meminfo.
 */
#include <stdio.h>

int SetProcessDPIAware(void) { return 1; }
int ReleaseCapture(void) { return 1; }
void *SendMessage(void *window, int message, void *wparam, void *lparam) { return 0; }

/* The layout of Machine's Memory struct; sizes are in bytes. */
typedef struct {
    unsigned int Size, Load;
    unsigned long long RAM, Free, Page, FreePage, Virtual, FreeVirtual, Extended;
} Memory;

int GlobalMemoryStatusEx(Memory *status)
{
    FILE *info = fopen("/proc/meminfo", "r");
    char line[256];
    unsigned long long kib;
    if (!info) return 0;
    while (fgets(line, sizeof line, info)) {
        if (sscanf(line, "MemTotal: %llu", &kib) == 1) status->RAM = kib << 10;
        else if (sscanf(line, "MemAvailable: %llu", &kib) == 1) status->Free = kib << 10;
    }
    fclose(info);
    status->Load = status->RAM ? (unsigned int)(100 - status->Free * 100 / status->RAM) : 0;
    return status->RAM != 0;
}
