/*
 * Stand-in for Windows' user32.dll, which Mono does not have. Not the real library: the build
 * compiles it into libuser32.so beside BraveTro.exe, and it holds only the functions BraveTro
 * calls. There is no cursor to draw (CreateCursor gives 0, GetCursorInfo fails), the input desktop
 * always opens, and SendInput prints each event it receives on standard error instead of moving
 * a real pointer or pressing real keys.
 */
#include <stdint.h>
#include <stdio.h>

typedef struct { int32_t dx, dy; uint32_t mouseData, dwFlags, time; uintptr_t dwExtraInfo; } MOUSEINPUT;
typedef struct { uint16_t wVk, wScan; uint32_t dwFlags, time; uintptr_t dwExtraInfo; } KEYBDINPUT;
typedef struct { uint32_t type; union { MOUSEINPUT mi; KEYBDINPUT ki; } u; } INPUT;

void *CreateCursor(void *hInst, int xHotSpot, int yHotSpot, int nWidth, int nHeight,
                   const uint8_t *andPlane, const uint8_t *xorPlane)
{
    return 0;
}

int GetCursorInfo(void *pci)
{
    return 0;
}

void *OpenInputDesktop(uint32_t dwFlags, int fInherit, uint32_t dwDesiredAccess)
{
    return (void *)1;
}

int CloseDesktop(void *hDesktop)
{
    return 1;
}

uint32_t SendInput(uint32_t nInputs, const INPUT *pInputs, int cbSize)
{
    for (uint32_t i = 0; i < nInputs; i++) {
        const INPUT *in = &pInputs[i];
        if (in->type == 0)
            fprintf(stderr, "SendInput mouse flags=0x%04x dx=%d dy=%d data=%d\n",
                    in->u.mi.dwFlags, in->u.mi.dx, in->u.mi.dy, (int32_t)in->u.mi.mouseData);
        else
            fprintf(stderr, "SendInput key vk=0x%02x %s\n", in->u.ki.wVk, (in->u.ki.dwFlags & 2) ? "up" : "down");
    }
    return nInputs;
}
