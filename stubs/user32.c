/*
 * user32.c - a stand-in for Windows' user32.dll, for running the net48 build
 * under Mono on X11.  Mono loads libuser32.so from the exe's folder for
 * [DllImport("user32.dll")].  Window queries are answered from the X server
 * (an HWND is an X Window id); everything else is a fixed reply that makes the
 * caller take its fallback path.  This is not Windows' behaviour otherwise.
 *
 * Build: gcc -shared -fPIC -O2 -o libuser32.so stubs/user32.c -lX11 -lXRes
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/Xutil.h>
#include <X11/extensions/XRes.h>

typedef struct { int32_t left, top, right, bottom; } RECT;
typedef struct { int32_t x, y; } POINT;
typedef struct { uint32_t cbSize; RECT rcMonitor; RECT rcWork; uint32_t dwFlags; } MONITORINFO;
typedef int (*WNDENUMPROC)(intptr_t hwnd, intptr_t lParam);

static Display *dpy;
static XErrorHandler prev_handler;

/* Ignore X errors on our own connection (e.g. BadWindow); pass others on. */
static int on_x_error(Display *d, XErrorEvent *e)
{
    if (d != dpy && prev_handler)
        return prev_handler(d, e);
    return 0;
}

/* The shared connection, opened on first use; NULL if there is no display.
   The handler is re-asserted each time, since the handler is process-wide and
   Mono's WinForms installs its own. */
static Display *display(void)
{
    if (!dpy && !(dpy = XOpenDisplay(NULL)))
        return NULL;
    XErrorHandler old = XSetErrorHandler(on_x_error);
    if (old != on_x_error)
        prev_handler = old;
    return dpy;
}

static Atom atom(const char *name)
{
    return XInternAtom(dpy, name, True);   /* None if no client ever made it */
}

/* Fetches a property of the given type and format; returns the item count
   (0 if absent or of another type).  *data must be XFree'd when nonzero. */
static unsigned long get_prop(Window w, Atom prop, Atom type, int format,
                              unsigned char **data)
{
    Atom got_type;
    int got_format;
    unsigned long n, after;
    *data = NULL;
    if (prop == None || type == None)
        return 0;
    if (XGetWindowProperty(dpy, w, prop, 0, 1 << 16, False, type, &got_type,
                           &got_format, &n, &after, data) != Success)
        return *data = NULL, 0;
    if (got_type != type || got_format != format || n == 0) {
        if (*data)
            XFree(*data);
        return *data = NULL, 0;
    }
    return n;
}

static char *copy_bytes(const char *s, size_t n)
{
    char *r = malloc(n + 1);
    if (r) {
        memcpy(r, s, n);
        r[n] = 0;
    }
    return r;
}

/* The window's name as malloc'd UTF-8: _NET_WM_NAME, else WM_NAME; or NULL. */
static char *window_name(Window w)
{
    Atom utf8 = atom("UTF8_STRING");
    unsigned char *data;
    unsigned long n = get_prop(w, atom("_NET_WM_NAME"), utf8, 8, &data);
    char *r = NULL;
    if (n) {
        r = copy_bytes((char *)data, n);
        XFree(data);
        return r;
    }
    XTextProperty tp;
    if (!XGetWMName(dpy, w, &tp) || !tp.value)
        return NULL;
    if (tp.format == 8 && tp.nitems && tp.encoding == XA_STRING) {
        /* Latin-1: each byte is its own code point */
        if ((r = malloc(2 * tp.nitems + 1))) {
            char *p = r;
            for (unsigned long i = 0; i < tp.nitems; i++) {
                unsigned char c = tp.value[i];
                if (c < 0x80) {
                    *p++ = c;
                } else {
                    *p++ = 0xC0 | (c >> 6);
                    *p++ = 0x80 | (c & 0x3F);
                }
            }
            *p = 0;
        }
    } else if (tp.format == 8 && tp.nitems && tp.encoding == utf8) {
        r = copy_bytes((char *)tp.value, tp.nitems);
    } else if (tp.nitems) {
        /* COMPOUND_TEXT and the like: let Xlib convert */
        char **list;
        int count;
        if (Xutf8TextPropertyToTextList(dpy, &tp, &list, &count) >= Success) {
            if (count > 0 && list[0])
                r = copy_bytes(list[0], strlen(list[0]));
            XFreeStringList(list);
        }
    }
    XFree(tp.value);
    return r;
}

/* Converts UTF-8 to UTF-16, writing at most max units to out (out may be NULL
   to only count).  Bad sequences become U+FFFD.  Returns the units written. */
static int utf8_to_utf16(const char *s, uint16_t *out, int max)
{
    const unsigned char *p = (const unsigned char *)s;
    int n = 0;
    while (*p) {
        uint32_t c = *p++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if ((c >= 0x80 && c < 0xC0) || c >= 0xF8) {
            c = 0xFFFD;
        } else if (more) {
            c &= 0x3F >> more;
            for (; more && (*p & 0xC0) == 0x80; more--)
                c = c << 6 | (*p++ & 0x3F);
            if (more || c > 0x10FFFF || (c >= 0xD800 && c < 0xE000))
                c = 0xFFFD;
        }
        int units = c >= 0x10000 ? 2 : 1;
        if (out && n + units > max)
            break;
        if (out) {
            if (units == 2) {
                out[n] = 0xD800 | ((c - 0x10000) >> 10);
                out[n + 1] = 0xDC00 | (c & 0x3FF);
            } else {
                out[n] = (uint16_t)c;
            }
        }
        n += units;
    }
    return n;
}

static int get_attrs(intptr_t hwnd, XWindowAttributes *a)
{
    return display() && hwnd && XGetWindowAttributes(dpy, (Window)hwnd, a);
}

int EnumWindows(WNDENUMPROC callback, intptr_t lParam)
{
    Window root, parent, *kids = NULL;
    unsigned int n;
    if (!display() || !callback)
        return 0;
    if (!XQueryTree(dpy, DefaultRootWindow(dpy), &root, &parent, &kids, &n))
        return 0;
    /* XQueryTree lists bottom to top; Windows enumerates top-most first */
    for (unsigned int i = n; i-- > 0;) {
        XWindowAttributes a;
        if (XGetWindowAttributes(dpy, kids[i], &a) && a.map_state == IsViewable
            && !callback((intptr_t)kids[i], lParam))
            break;
    }
    if (kids)
        XFree(kids);
    return 1;
}

int IsWindowVisible(intptr_t hwnd)
{
    XWindowAttributes a;
    return get_attrs(hwnd, &a) && a.map_state == IsViewable;
}

int IsIconic(intptr_t hwnd)
{
    unsigned char *data;
    int iconic = 0;
    if (!display() || !hwnd)
        return 0;
    Atom wm_state = atom("WM_STATE");
    if (get_prop((Window)hwnd, wm_state, wm_state, 32, &data)) {
        iconic = ((long *)data)[0] == IconicState;
        XFree(data);
    }
    Atom hidden = atom("_NET_WM_STATE_HIDDEN");
    unsigned long n = get_prop((Window)hwnd, atom("_NET_WM_STATE"), XA_ATOM, 32, &data);
    for (unsigned long i = 0; i < n && !iconic; i++)
        iconic = hidden != None && (Atom)((long *)data)[i] == hidden;
    if (n)
        XFree(data);
    return iconic;
}

int GetWindowTextLengthW(intptr_t hwnd)
{
    if (!display() || !hwnd)
        return 0;
    char *name = window_name((Window)hwnd);
    int n = name ? utf8_to_utf16(name, NULL, 0) : 0;
    free(name);
    return n;
}

int GetWindowTextW(intptr_t hwnd, uint16_t *buffer, int maxCount)
{
    if (!buffer || maxCount <= 0)
        return 0;
    buffer[0] = 0;
    if (!display() || !hwnd)
        return 0;
    char *name = window_name((Window)hwnd);
    int n = name ? utf8_to_utf16(name, buffer, maxCount - 1) : 0;
    buffer[n] = 0;
    free(name);
    return n;
}

int GetWindowRect(intptr_t hwnd, RECT *rect)
{
    XWindowAttributes a;
    Window child;
    int x, y;
    if (!rect || !get_attrs(hwnd, &a))
        return 0;
    if (!XTranslateCoordinates(dpy, (Window)hwnd, a.root, 0, 0, &x, &y, &child))
        return 0;
    /* Windows counts the frame in the rectangle; the X border is the nearest */
    rect->left = x - a.border_width;
    rect->top = y - a.border_width;
    rect->right = rect->left + a.width + 2 * a.border_width;
    rect->bottom = rect->top + a.height + 2 * a.border_width;
    return 1;
}

int GetWindowThreadProcessId(intptr_t hwnd, uint32_t *processId)
{
    XWindowAttributes a;
    uint32_t pid = 0;
    if (processId)
        *processId = 0;
    if (!get_attrs(hwnd, &a))
        return 0;
    /* The X-Resource extension knows the pid of the client owning the window */
    XResClientIdSpec spec = { (XID)hwnd, XRES_CLIENT_ID_PID_MASK };
    XResClientIdValue *ids = NULL;
    long n = 0;
    if (XResQueryClientIds(dpy, 1, &spec, &n, &ids) == Success) {
        for (long i = 0; i < n && !pid; i++) {
            pid_t p = XResGetClientPid(&ids[i]);
            if (p > 0)
                pid = (uint32_t)p;
        }
        XResClientIdsDestroy(n, ids);
    }
    if (processId)
        *processId = pid;
    return pid ? (int)pid : 1;
}

/* X11 offers no global hotkeys through this API: registration fails. */
int RegisterHotKey(intptr_t hwnd, int id, uint32_t modifiers, uint32_t vk)
{
    (void)hwnd, (void)id, (void)modifiers, (void)vk;
    return 0;
}

int UnregisterHotKey(intptr_t hwnd, int id)
{
    (void)hwnd, (void)id;
    return 1;
}

int ReleaseCapture(void)
{
    return 1;
}

/* No Windows messages here; exported under all names the loader may try. */
intptr_t SendMessage(intptr_t hwnd, int msg, int wParam, int lParam)
{
    (void)hwnd, (void)msg, (void)wParam, (void)lParam;
    return 0;
}

intptr_t SendMessageA(intptr_t hwnd, int msg, int wParam, int lParam)
{
    return SendMessage(hwnd, msg, wParam, lParam);
}

intptr_t SendMessageW(intptr_t hwnd, int msg, int wParam, int lParam)
{
    return SendMessage(hwnd, msg, wParam, lParam);
}

/* Fails, so the caller copies the screen rectangle instead. */
int PrintWindow(intptr_t hwnd, intptr_t hdc, uint32_t flags)
{
    (void)hwnd, (void)hdc, (void)flags;
    return 0;
}

/* No device contexts: fails, so the caller's fallback runs. */
intptr_t GetDC(intptr_t hwnd)
{
    (void)hwnd;
    return 0;
}

int ReleaseDC(intptr_t hwnd, intptr_t hdc)
{
    (void)hwnd, (void)hdc;
    return 0;
}

/* No monitor handles exist on X11. */
int GetMonitorInfoW(intptr_t hmonitor, MONITORINFO *info)
{
    (void)hmonitor, (void)info;
    return 0;
}

intptr_t MonitorFromPoint(POINT pt, uint32_t flags)
{
    (void)pt, (void)flags;
    return 0;
}
