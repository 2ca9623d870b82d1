/*
 * Stand-in for Windows' input system (user32.dll) under Mono, where there is none. It exports only
 * the calls InputInjector makes and prints each call with its arguments on one line to standard
 * error, so the host's injected input can be seen. Built as libuser32.so beside DistantDesktop.exe,
 * which maps user32.dll to it (DistantDesktop.exe.config).
 */
#include <stdint.h>
#include <stdio.h>

int SetCursorPos(int x, int y)
{
    fprintf(stderr, "user32: SetCursorPos(%d, %d)\n", x, y);
    return 1;
}

void mouse_event(uint32_t flags, int32_t dx, int32_t dy, int32_t data, uintptr_t extra)
{
    fprintf(stderr, "user32: mouse_event(flags=0x%04x, dx=%d, dy=%d, data=%d)\n", flags, dx, dy, data);
}

void keybd_event(uint8_t vk, uint8_t scan, uint32_t flags, uintptr_t extra)
{
    fprintf(stderr, "user32: keybd_event(vk=0x%02x, scan=%u, flags=0x%x)\n", vk, scan, flags);
}
