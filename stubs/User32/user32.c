/*
 * Stand-in for the window functions of user32.dll that 018's NativeMethods imports, for Mono on
 * X11 (Xvfb), where each top-level window of a WinForms program is an X window of the display that
 * DISPLAY names. A window handle is the X window id. It walks a window's siblings in stacking
 * order, tells a window's process through the X-Resource extension, reports a window as shown or
 * minimized by its map state, and brings a window forward by mapping, raising and focusing it.
 * There is no window manager behind it.
 */
#include <X11/Xlib.h>
#include <X11/extensions/XRes.h>
#include <stdint.h>

#define GW_HWNDNEXT 2
#define GW_HWNDPREV 3
#define SW_HIDE 0
#define SW_SHOWNORMAL 1
#define SW_SHOWMINIMIZED 2

typedef struct {
    int x, y;
} Point;

/* The layout of the WindowPlacement that 018 passes: System.Drawing's Point and Rectangle. */
typedef struct {
    int length, flags, show_cmd;
    Point min_position, max_position;
    int x, y, width, height;
} WindowPlacement;

/* A window that is gone or of the wrong kind is an answer of "none", not the end of the program. */
static int ignore(Display *display, XErrorEvent *error)
{
    return 0;
}

static Display *display(void)
{
    static Display *opened;
    if (!opened && (opened = XOpenDisplay(NULL)))
        XSetErrorHandler(ignore);
    return opened;
}

static Window window(void *hwnd)
{
    return (Window)(uintptr_t)hwnd;
}

static void *handle(Window window)
{
    return (void *)(uintptr_t)window;
}

/* The parent of a window and its children, bottom first; 0 when the window is not there. */
static int children_of_parent(Display *d, Window w, Window *parent, Window **children, unsigned *count)
{
    Window root, *own;
    unsigned owned;
    if (!XQueryTree(d, w, &root, parent, &own, &owned))
        return 0;
    if (own)
        XFree(own);
    return XQueryTree(d, *parent, &root, parent, children, count);
}

void *GetTopWindow(void *hwnd)
{
    Display *d = display();
    Window root, parent, *children, top = 0;
    unsigned count;
    if (d && XQueryTree(d, hwnd ? window(hwnd) : DefaultRootWindow(d), &root, &parent, &children, &count)) {
        if (count)
            top = children[count - 1];
        if (children)
            XFree(children);
    }
    return handle(top);
}

void *GetWindow(void *hwnd, unsigned command)
{
    Display *d = display();
    Window parent, *children, found = 0;
    unsigned count;
    if (!d || !hwnd || !children_of_parent(d, window(hwnd), &parent, &children, &count))
        return 0;
    for (unsigned i = 0; i < count; i++)
        if (children[i] == window(hwnd)) {
            if (command == GW_HWNDNEXT && i > 0)
                found = children[i - 1];
            else if (command == GW_HWNDPREV && i + 1 < count)
                found = children[i + 1];
        }
    if (children)
        XFree(children);
    return handle(found);
}

/* A top-level window, a child of the root window, has no parent. */
void *GetParent(void *hwnd)
{
    Display *d = display();
    Window root, parent = 0, *children;
    unsigned count;
    if (!d || !hwnd || !XQueryTree(d, window(hwnd), &root, &parent, &children, &count))
        return 0;
    if (children)
        XFree(children);
    return handle(parent == root ? 0 : parent);
}

/* The process of the X client that made the window; its threads are not told apart. */
unsigned GetWindowThreadProcessId(void *hwnd, unsigned *process_id)
{
    Display *d = display();
    XResClientIdSpec spec = { window(hwnd), XRES_CLIENT_ID_PID_MASK };
    XResClientIdValue *values;
    long count;
    unsigned pid = 0;
    if (d && hwnd && XResQueryClientIds(d, 1, &spec, &count, &values) == Success) {
        for (long i = 0; i < count; i++)
            if (XResGetClientPid(&values[i]) > 0)
                pid = (unsigned)XResGetClientPid(&values[i]);
        XResClientIdsDestroy(count, values);
    }
    if (process_id)
        *process_id = pid;
    return pid;
}

int GetWindowPlacement(void *hwnd, WindowPlacement *placement)
{
    Display *d = display();
    XWindowAttributes attributes;
    if (!d || !hwnd || !XGetWindowAttributes(d, window(hwnd), &attributes))
        return 0;
    placement->flags = 0;
    placement->show_cmd = attributes.map_state == IsViewable ? SW_SHOWNORMAL : SW_SHOWMINIMIZED;
    placement->x = attributes.x;
    placement->y = attributes.y;
    placement->width = attributes.width;
    placement->height = attributes.height;
    return 1;
}

int SetWindowPlacement(void *hwnd, const WindowPlacement *placement)
{
    Display *d = display();
    if (!d || !hwnd)
        return 0;
    if (placement->show_cmd == SW_HIDE)
        XUnmapWindow(d, window(hwnd));
    else
        XMapWindow(d, window(hwnd));
    XSync(d, False);
    return 1;
}

int SetForegroundWindow(void *hwnd)
{
    Display *d = display();
    if (!d || !hwnd)
        return 0;
    XRaiseWindow(d, window(hwnd));
    XSetInputFocus(d, window(hwnd), RevertToParent, CurrentTime);
    XSync(d, False);
    return 1;
}
