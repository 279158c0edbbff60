/* Stand-in for the few calls of Windows' user32, gdi32 and kernel32 that src/Native.cs makes,
   so the program runs under Mono on X11. Built as libuser32.so, libgdi32.so and libkernel32.so.
   The cursor is the X pointer; its "icon" is a small solid mark drawn through libgdiplus, since
   under Mono an HDC from Graphics.GetHdc() is libgdiplus' GpGraphics. RegisterHotKey grabs the
   key on the X root window and posts WM_HOTKEY to the window on each press. */
#include <X11/Xlib.h>
#include <X11/XKBlib.h>
#include <pthread.h>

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

/* The hotkey has a connection and a reader thread of its own (Mono calls XInitThreads before it
   opens any display). One registration serves the process: a newer one takes the key over, since
   a second grab of the same key from another connection fails with BadAccess. */
static Display *hk;
static Window to;
static long hid;
static int norepeat;

static void *hotkeys(void *arg)
{
    XEvent e, m = { 0 };
    int held = 0;
    /* Mono's X11 driver takes this ClientMessage as a message posted to the window. */
    m.xclient.type = ClientMessage;
    m.xclient.message_type = XInternAtom(hk, "_SWF_PostMessageAtom", False);
    m.xclient.format = 32;
    m.xclient.data.l[1] = 0x0312;
    for (;;)
    {
        XNextEvent(hk, &e);
        /* With detectable autorepeat a held key repeats its press without releases. */
        if (e.type == KeyRelease) held = 0;
        if (e.type != KeyPress || (held && norepeat)) continue;
        held = 1;
        m.xclient.window = to;
        m.xclient.data.l[0] = to; m.xclient.data.l[2] = hid;
        XSendEvent(hk, to, False, 0, &m);
        XFlush(hk);
    }
    return 0;
}

int RegisterHotKey(void *hwnd, int id, unsigned mods, unsigned vk)
{
    pthread_t th;
    Window root;
    unsigned m = (mods & 1 ? Mod1Mask : 0) | (mods & 2 ? ControlMask : 0) | (mods & 4 ? ShiftMask : 0) | (mods & 8 ? Mod4Mask : 0);
    int i, kc;
    if (!hk)
    {
        if (!(hk = XOpenDisplay(0))) return 0;
        XkbSetDetectableAutoRepeat(hk, True, 0);
        pthread_create(&th, 0, hotkeys, 0);
    }
    root = DefaultRootWindow(hk);
    /* A letter's or digit's VK code is its upper-case keysym. */
    if (!(kc = XKeysymToKeycode(hk, vk))) return 0;
    to = (Window)hwnd; hid = id; norepeat = (mods & 0x4000) != 0;
    XUngrabKey(hk, AnyKey, AnyModifier, root);
    /* Windows ignores Caps Lock and Num Lock here, so the key is grabbed with each of them. */
    for (i = 0; i < 4; i++) XGrabKey(hk, kc, m | (i & 1 ? LockMask : 0) | (i & 2 ? Mod2Mask : 0), root, False, GrabModeAsync, GrabModeAsync);
    XFlush(hk);
    return 1;
}

int SetProcessDpiAwarenessContext(void *ctx) { return 1; }
int DeleteObject(void *obj) { return 1; }
int SetProcessWorkingSetSize(void *proc, void *min, void *max) { return 1; }
