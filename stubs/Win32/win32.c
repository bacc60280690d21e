/* Stand-in for the Windows window manager entry points (user32, gdi32) the add-in calls: under Mono the windows
 * are Mono's own, so messages, styles, scroll bars, carets, redraws and edit colours need no work; brushes are
 * kept in memory. A hook is not offered: the add-in then handles keys in its controls. No keyboard state is kept
 * either, so GetAsyncKeyState reads no key as down; the stand-in Inventor ends a pick on Esc or Space itself. */
#include <stdint.h>
#include <stdlib.h>

typedef struct { uint32_t color; } brush;

intptr_t SendMessage(void *window, int message, intptr_t wparam, intptr_t lparam) { return 0; }
int32_t GetWindowLong(void *window, int index) { return 0; }
int SetWindowPos(void *window, void *after, int x, int y, int cx, int cy, unsigned flags) { return 1; }
int ShowScrollBar(void *window, int bar, int show) { return 1; }
int RedrawWindow(void *window, const void *update_rect, void *update_region, unsigned flags) { return 1; }
int HideCaret(void *window) { return 1; }
void *GetWindow(void *window, unsigned command) { return NULL; }
int32_t SetWindowLong(void *window, int index, int32_t value) { return 0; }
int SetWindowTextW(void *window, const uint16_t *text) { return 1; }
int DestroyIcon(void *icon) { return 1; }
int16_t GetAsyncKeyState(int key) { return 0; }

void *CreateSolidBrush(uint32_t color)
{
    brush *created = malloc(sizeof(brush));
    if (created) created->color = color;
    return created;
}

int DeleteObject(void *object) { free(object); return 1; }
uint32_t SetBkColor(void *device_context, uint32_t color) { return 0; }
uint32_t SetTextColor(void *device_context, uint32_t color) { return 0; }
