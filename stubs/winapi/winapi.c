/*
 * Stand-in for Windows' user32.dll and gdi32.dll, which do not exist off Windows.
 * Not Windows: it has exactly the functions that Braridex.IO's WinApi classes import. Each
 * returns success (a non-zero handle where one is expected, 0 from GetForegroundWindow and
 * GetAsyncKeyState, the count from SendInput) and writes one line naming the call and its
 * arguments to standard error, or appends it to the file that BRARIDEX_WINAPI_LOG names.
 * Mono loads it in their place through mono.config beside this file.
 */
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

typedef struct { int32_t x, y; } POINT;
typedef struct { int32_t cx, cy; } SIZE;
typedef struct { uint8_t op, flags, constant_alpha, alpha_format; } BLENDFUNCTION;
typedef struct { int32_t dx, dy; uint32_t data, flags, time; uintptr_t extra; } MOUSEINPUT;
typedef struct { uint16_t vk, scan; uint32_t flags, time; uintptr_t extra; } KEYBDINPUT;
typedef struct { uint32_t type; union { MOUSEINPUT mi; KEYBDINPUT ki; } u; } INPUT;

static uintptr_t last_handle = 0x1000;

static void *new_handle(void) { return (void *)__sync_add_and_fetch(&last_handle, 0x10); }

static void trace(const char *format, ...) {
    char line[1024];
    va_list args;
    va_start(args, format);
    vsnprintf(line, sizeof line, format, args);
    va_end(args);

    const char *path = getenv("BRARIDEX_WINAPI_LOG");
    FILE *out = path && *path ? fopen(path, "a") : NULL;
    fprintf(out ? out : stderr, "%s\n", line);
    if (out) fclose(out);
}

/* user32 */

void *GetDC(void *hwnd) {
    void *dc = new_handle();
    trace("GetDC hwnd=%p -> %p", hwnd, dc);
    return dc;
}

int ReleaseDC(void *hwnd, void *dc) {
    trace("ReleaseDC hwnd=%p dc=%p", hwnd, dc);
    return 1;
}

int UpdateLayeredWindow(void *hwnd, void *dst, POINT *pos, SIZE *size, void *src, POINT *src_pos,
                        uint32_t key, BLENDFUNCTION *blend, uint32_t flags) {
    trace("UpdateLayeredWindow hwnd=%p dst=%p pos=%d,%d size=%dx%d src=%p src_pos=%d,%d key=%u "
          "blend=%u,%u,%u,%u flags=0x%x", hwnd, dst, pos->x, pos->y, size->cx, size->cy, src,
          src_pos->x, src_pos->y, key, blend->op, blend->flags, blend->constant_alpha,
          blend->alpha_format, flags);
    return 1;
}

void *SetWinEventHook(uint32_t event_min, uint32_t event_max, void *module, void *proc,
                      uint32_t process, uint32_t thread, uint32_t flags) {
    void *hook = new_handle();
    trace("SetWinEventHook min=0x%x max=0x%x module=%p proc=%p process=%u thread=%u flags=0x%x -> %p",
          event_min, event_max, module, proc, process, thread, flags, hook);
    return hook;
}

int UnhookWinEvent(void *hook) {
    trace("UnhookWinEvent hook=%p", hook);
    return 1;
}

uint32_t SendInput(uint32_t count, INPUT *inputs, int size) {
    char line[1024];
    int used = snprintf(line, sizeof line, "count=%u size=%d", count, size);
    for (uint32_t i = 0; i < count && used < (int)sizeof line; i++) {
        if (inputs[i].type == 0)
            used += snprintf(line + used, sizeof line - used, " mouse x=%d y=%d data=%u flags=0x%x",
                             inputs[i].u.mi.dx, inputs[i].u.mi.dy, inputs[i].u.mi.data, inputs[i].u.mi.flags);
        else
            used += snprintf(line + used, sizeof line - used, " keyboard vk=%u scan=%u flags=0x%x",
                             inputs[i].u.ki.vk, inputs[i].u.ki.scan, inputs[i].u.ki.flags);
    }
    trace("SendInput %s", line);
    return count;
}

int16_t GetAsyncKeyState(int key) {
    trace("GetAsyncKeyState key=%d", key);
    return 0;
}

void *GetForegroundWindow(void) {
    trace("GetForegroundWindow");
    return NULL;
}

void *MonitorFromWindow(void *hwnd, uint32_t flags) {
    trace("MonitorFromWindow hwnd=%p flags=0x%x", hwnd, flags);
    return (void *)0x1;
}

/* gdi32 */

void *CreateCompatibleDC(void *dc) {
    void *compatible = new_handle();
    trace("CreateCompatibleDC dc=%p -> %p", dc, compatible);
    return compatible;
}

void *SelectObject(void *dc, void *object) {
    void *previous = new_handle();
    trace("SelectObject dc=%p object=%p -> %p", dc, object, previous);
    return previous;
}

int DeleteObject(void *object) {
    trace("DeleteObject object=%p", object);
    return 1;
}

int DeleteDC(void *dc) {
    trace("DeleteDC dc=%p", dc);
    return 1;
}
