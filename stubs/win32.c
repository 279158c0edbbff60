/* Stand-in for the few calls of Windows' user32, gdi32 and kernel32 that src/Native.cs makes,
   so the program runs under Mono on X11. Built as libuser32.so, libgdi32.so and libkernel32.so.
   The cursor is the X pointer; its "icon" is a small solid mark drawn through libgdiplus, since
   under Mono an HDC from Graphics.GetHdc() is libgdiplus' GpGraphics. */
#include <X11/Xlib.h>

typedef struct { int x, y; } POINT;
typedef struct { int cbSize, flags; void *hCursor; POINT pt; } CURSORINFO;
typedef struct { int fIcon, xHot, yHot; void *hbmMask, *hbmColor; } ICONINFO;

int GdipCreateSolidFill(unsigned argb, void **brush);
int GdipFillRectangleI(void *g, void *brush, int x, int y, int w, int h);
int GdipDeleteBrush(void *brush);
int GdipGetDC(void *g, void **hdc);
int GdipReleaseDC(void *g, void *hdc);

static Display *dpy;

int GetCursorInfo(CURSORINFO *ci)
{
    Window root, child;
    int wx, wy;
    unsigned mask;
    if (!dpy && !(dpy = XOpenDisplay(0))) return 0;
    if (!XQueryPointer(dpy, DefaultRootWindow(dpy), &root, &child, &ci->pt.x, &ci->pt.y, &wx, &wy, &mask)) return 0;
    ci->flags = 1;
    ci->hCursor = (void *)1;
    return 1;
}

int GetIconInfo(void *icon, ICONINFO *ii)
{
    ii->fIcon = 0; ii->xHot = ii->yHot = 0; ii->hbmMask = ii->hbmColor = 0;
    return 1;
}

int DrawIconEx(void *hdc, int x, int y, void *icon, int cx, int cy, unsigned step, void *brush, unsigned flags)
{
    void *b, *dc;
    int st;
    if (GdipCreateSolidFill(0xff000000, &b)) return 0;
    /* libgdiplus refuses to draw while the HDC is out, so it is handed back for the fill and
       taken again for the caller's ReleaseHdc. */
    GdipReleaseDC(hdc, hdc);
    st = GdipFillRectangleI(hdc, b, x, y, 12, 12);
    GdipGetDC(hdc, &dc);
    GdipDeleteBrush(b);
    return st == 0;
}

/* X11 has no global hotkey call to hand these on to. */
int RegisterHotKey(void *hwnd, int id, unsigned mods, unsigned vk) { return 1; }
int SetProcessDpiAwarenessContext(void *ctx) { return 1; }
int DeleteObject(void *obj) { return 1; }
int SetProcessWorkingSetSize(void *proc, void *min, void *max) { return 1; }
