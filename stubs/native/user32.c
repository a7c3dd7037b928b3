/*
 * A stand-in for Windows' user32.dll on Linux, built as libuser32.so so that Mono resolves the
 * program's "user32.dll" imports to it. Everything the rain reads about the screen comes from the
 * X display named by DISPLAY: its size is the one monitor, the top-level windows (X window id as
 * HWND) are the windows rain settles on, and the pointer is the cursor the umbrella follows.
 * Windows the program makes itself, and the message queue, belong to no display: they are kept
 * here as plain records that nothing else sees, so the overlay never shows up among the windows
 * it rains on. With no display every question is answered with "nothing".
 */
#include <X11/XKBlib.h>
#include <X11/Xatom.h>
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <errno.h>
#include <poll.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef int BOOL;
typedef intptr_t HANDLE;
typedef uint16_t WCHAR;
typedef struct { int32_t left, top, right, bottom; } RECT;
typedef struct { int32_t x, y; } POINT;
typedef struct { HANDLE hwnd; uint32_t message; intptr_t wParam, lParam; uint32_t time; POINT pt; } MSG;
typedef struct { uint32_t cbSize; RECT rcMonitor, rcWork; uint32_t dwFlags; } MONITORINFO;
typedef struct { MONITORINFO info; WCHAR szDevice[32]; } MONITORINFOEXW;
typedef struct {
    uint32_t cbSize, style;
    void *lpfnWndProc;
    int32_t cbClsExtra, cbWndExtra;
    HANDLE hInstance, hIcon, hCursor, hbrBackground;
    const WCHAR *lpszMenuName, *lpszClassName;
    HANDLE hIconSm;
} WNDCLASSEXW;
typedef BOOL (*EnumWindowsProc)(HANDLE hwnd, intptr_t lParam);
typedef BOOL (*MonitorEnumProc)(HANDLE monitor, HANDLE hdc, RECT *rect, intptr_t data);

#define WS_OVERLAPPEDWINDOW 0x00CF0000u
#define WS_POPUP 0x80000000u
#define WS_VISIBLE 0x10000000u
#define WS_MINIMIZE 0x20000000u
#define WS_EX_TOPMOST 0x00000008u
#define WS_EX_TOOLWINDOW 0x00000080u
#define WS_EX_WINDOWEDGE 0x00000100u
#define WS_EX_LAYERED 0x00080000u
#define GWL_STYLE (-16)
#define GWL_EXSTYLE (-20)
#define SWP_NOSIZE 0x0001u
#define SWP_NOMOVE 0x0002u
#define MOD_NOREPEAT 0x4000u
#define MONITORINFOF_PRIMARY 1u

/* GetLastError codes, left in errno where Mono reads them for SetLastError imports. */
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INVALID_WINDOW_HANDLE 1400
#define ERROR_CANNOT_FIND_WND_CLASS 1407
#define ERROR_HOTKEY_ALREADY_REGISTERED 1409
#define ERROR_CLASS_ALREADY_EXISTS 1410
#define ERROR_HOTKEY_NOT_REGISTERED 1419

/* The one monitor, and where the handles of the program's own windows start: above the 29 bits
 * an X resource id can use, so they never collide with a real window. */
#define THE_MONITOR ((HANDLE)0x10001)
#define OWN_BASE ((HANDLE)0x40000000)
#define MAX_OWN 64

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

/* ---- The X display ---- */

static Display *dpy;
static int dpy_tried;
static Atom wm_state, net_wm_pid, net_active_window;
static int (*other_errors)(Display *, XErrorEvent *);
static Display *hotkey_dpy;
static volatile int hotkey_refused;

/* A window can vanish between listing and asking; on our connection that is just "no answer",
 * while errors on any other connection (Mono's own) go to whoever handled them before. The
 * hotkey's connection (see RegisterHotKey) is ours too, and there a BadAccess means another
 * client already grabbed the keys. */
static int on_error(Display *d, XErrorEvent *e)
{
    if (d == hotkey_dpy && e->error_code == BadAccess)
        hotkey_refused = 1;
    if (d == dpy || d == hotkey_dpy)
        return 0;
    return other_errors ? other_errors(d, e) : 0;
}

/* Opened once, on first use, with the lock held. */
static Display *display(void)
{
    if (!dpy_tried) {
        dpy_tried = 1;
        if (getenv("DISPLAY") && (dpy = XOpenDisplay(NULL))) {
            other_errors = XSetErrorHandler(on_error);
            wm_state = XInternAtom(dpy, "WM_STATE", False);
            net_wm_pid = XInternAtom(dpy, "_NET_WM_PID", False);
            net_active_window = XInternAtom(dpy, "_NET_ACTIVE_WINDOW", False);
        }
    }
    return dpy;
}

static int screen_size(int *w, int *h)
{
    Display *d = display();
    if (!d)
        return 0;
    *w = DisplayWidth(d, DefaultScreen(d));
    *h = DisplayHeight(d, DefaultScreen(d));
    return 1;
}

/* The first 32-bit item of a window property, or 0 when it isn't there. */
static long property_long(Display *d, Window w, Atom name)
{
    Atom type;
    int format;
    unsigned long count, after;
    unsigned char *data = NULL;
    long value = 0;
    if (name != None
        && XGetWindowProperty(d, w, name, 0, 1, False, AnyPropertyType, &type, &format, &count, &after, &data) == Success
        && data && format == 32 && count > 0)
        value = ((long *)data)[0];
    if (data)
        XFree(data);
    return value;
}

static int iconic(Display *d, Window w)
{
    return property_long(d, w, wm_state) == IconicState;
}

/* ---- The program's own windows and classes ---- */

typedef struct {
    HANDLE hwnd;
    int cls;
    uint32_t style, exstyle;
    int x, y, w, h, visible;
    int layered;
    uint32_t key, lwa;
    uint8_t alpha;
} OwnWindow;

typedef struct {
    WCHAR name[256];
    void *proc;
} OwnClass;

static OwnWindow own[MAX_OWN];
static OwnClass classes[MAX_OWN];
static int class_count;
static HANDLE next_own = OWN_BASE;

static int is_own(HANDLE h) { return h >= OWN_BASE; }

static OwnWindow *own_window(HANDLE h)
{
    for (int i = 0; i < MAX_OWN; i++)
        if (own[i].hwnd && own[i].hwnd == h)
            return &own[i];
    return NULL;
}

/* Class names compare without regard to ASCII case, as on Windows. */
static int same_name(const WCHAR *a, const WCHAR *b)
{
    for (;; a++, b++) {
        WCHAR x = *a >= 'a' && *a <= 'z' ? *a - 32 : *a, y = *b >= 'a' && *b <= 'z' ? *b - 32 : *b;
        if (x != y)
            return 0;
        if (!x)
            return 1;
    }
}

static int find_class(const WCHAR *name)
{
    for (int i = 0; i < class_count; i++)
        /* A value below 0x10000 is an atom from RegisterClassEx instead of a name. */
        if ((uintptr_t)name < 0x10000 ? (uintptr_t)name == 0xC000u + (unsigned)i : same_name(classes[i].name, name))
            return i;
    return -1;
}

uint16_t RegisterClassExW(const WNDCLASSEXW *wc)
{
    uint16_t atom = 0;
    pthread_mutex_lock(&lock);
    if (!wc || wc->cbSize != sizeof *wc || !wc->lpszClassName || (uintptr_t)wc->lpszClassName < 0x10000)
        errno = ERROR_INVALID_PARAMETER;
    else if (find_class(wc->lpszClassName) >= 0)
        errno = ERROR_CLASS_ALREADY_EXISTS;
    else if (class_count < MAX_OWN) {
        OwnClass *c = &classes[class_count];
        int n = 0;
        while (n < 255 && wc->lpszClassName[n]) {
            c->name[n] = wc->lpszClassName[n];
            n++;
        }
        c->name[n] = 0;
        c->proc = wc->lpfnWndProc;
        atom = (uint16_t)(0xC000 + class_count++);
    }
    pthread_mutex_unlock(&lock);
    return atom;
}

HANDLE CreateWindowExW(uint32_t exstyle, const WCHAR *cls, const WCHAR *title, uint32_t style, int x, int y,
                       int w, int h, HANDLE parent, HANDLE menu, HANDLE instance, void *param)
{
    (void)title; (void)parent; (void)menu; (void)instance; (void)param;
    HANDLE hwnd = 0;
    pthread_mutex_lock(&lock);
    int c = cls ? find_class(cls) : -1;
    if (c < 0)
        errno = ERROR_CANNOT_FIND_WND_CLASS;
    else
        for (int i = 0; i < MAX_OWN; i++)
            if (!own[i].hwnd) {
                own[i] = (OwnWindow){ .hwnd = hwnd = next_own++, .cls = c, .style = style, .exstyle = exstyle,
                                      .x = x, .y = y, .w = w, .h = h, .visible = (style & WS_VISIBLE) != 0 };
                break;
            }
    pthread_mutex_unlock(&lock);
    return hwnd;
}

intptr_t DefWindowProcW(HANDLE hwnd, uint32_t msg, intptr_t wParam, intptr_t lParam)
{
    (void)hwnd; (void)msg; (void)wParam; (void)lParam;
    return 0;
}

BOOL DestroyWindow(HANDLE hwnd)
{
    pthread_mutex_lock(&lock);
    OwnWindow *o = own_window(hwnd);
    if (o)
        o->hwnd = 0;
    else
        errno = ERROR_INVALID_WINDOW_HANDLE;
    pthread_mutex_unlock(&lock);
    return o != NULL;
}

/* Returns whether the window was visible before, as ShowWindow does. */
BOOL ShowWindow(HANDLE hwnd, int command)
{
    BOOL was = 0;
    pthread_mutex_lock(&lock);
    OwnWindow *o = own_window(hwnd);
    if (o) {
        was = o->visible;
        o->visible = command != 0; /* SW_HIDE is 0; every other command shows */
    }
    pthread_mutex_unlock(&lock);
    return was;
}

BOOL SetWindowPos(HANDLE hwnd, HANDLE after, int x, int y, int w, int h, uint32_t flags)
{
    (void)after;
    pthread_mutex_lock(&lock);
    OwnWindow *o = own_window(hwnd);
    if (o) {
        if (!(flags & SWP_NOMOVE)) { o->x = x; o->y = y; }
        if (!(flags & SWP_NOSIZE)) { o->w = w; o->h = h; }
    } else
        errno = ERROR_INVALID_WINDOW_HANDLE;
    pthread_mutex_unlock(&lock);
    return o != NULL;
}

BOOL SetLayeredWindowAttributes(HANDLE hwnd, uint32_t key, uint8_t alpha, uint32_t flags)
{
    pthread_mutex_lock(&lock);
    OwnWindow *o = own_window(hwnd);
    BOOL ok = o && (o->exstyle & WS_EX_LAYERED);
    if (ok) {
        o->layered = 1;
        o->key = key;
        o->alpha = alpha;
        o->lwa = flags;
    } else
        errno = ERROR_INVALID_PARAMETER;
    pthread_mutex_unlock(&lock);
    return ok;
}

/* Only a layered window given attributes has any; no X window is layered. */
BOOL GetLayeredWindowAttributes(HANDLE hwnd, uint32_t *key, uint8_t *alpha, uint32_t *flags)
{
    pthread_mutex_lock(&lock);
    OwnWindow *o = own_window(hwnd);
    BOOL ok = o && o->layered;
    if (ok) {
        if (key) *key = o->key;
        if (alpha) *alpha = o->alpha;
        if (flags) *flags = o->lwa;
    }
    pthread_mutex_unlock(&lock);
    return ok;
}

/* No messages ever arrive: nothing here posts any. */
BOOL PeekMessageW(MSG *msg, HANDLE hwnd, uint32_t min, uint32_t max, uint32_t remove)
{
    (void)hwnd; (void)min; (void)max; (void)remove;
    if (msg)
        memset(msg, 0, sizeof *msg);
    return 0;
}

BOOL TranslateMessage(const MSG *msg) { (void)msg; return 0; }

intptr_t DispatchMessageW(const MSG *msg) { (void)msg; return 0; }

/* Icon handles are made by Mono's own drawing library and freed with the icon there. */
BOOL DestroyIcon(HANDLE icon) { return icon != 0; }

/* The installer only re-enables the screensaver, which has no setting to keep here. */
BOOL SystemParametersInfoA(uint32_t action, uint32_t param, void *value, uint32_t flags)
{
    (void)action; (void)param; (void)value; (void)flags;
    return 1;
}

/* ---- The hotkey: grabbed on the X display and posted to its window as WM_HOTKEY ---- */

/* One hotkey, as the program registers no more. Its grab lives on a connection of its own, read
 * by a thread that turns each press into the ClientMessage Mono's driver posts as a message to
 * the window it names (a control's handle is its X window). Xlib wants one thread at a time on a
 * connection: RegisterHotKey uses it until the thread starts, then only the thread does until
 * UnregisterHotKey has joined it and closes it. */
typedef struct {
    HANDLE hwnd;
    int id;
    uint32_t mods, vk;
    Atom post;
    pthread_t thread;
    volatile int stop;
} HotKey;
static HotKey hotkey;

static void *hotkey_thread(void *arg)
{
    Display *d = arg;
    struct pollfd p = { ConnectionNumber(d), POLLIN, 0 };
    int held = 0;
    /* Wakes every tenth of a second to see whether UnregisterHotKey wants it to stop. */
    while (!hotkey.stop) {
        if (!XPending(d)) {
            poll(&p, 1, 100);
            continue;
        }
        XEvent e;
        XNextEvent(d, &e);
        /* With detectable auto-repeat a held key repeats presses alone, so skipping presses
         * until its release makes MOD_NOREPEAT one message per hold. */
        if (e.type == KeyRelease)
            held = 0;
        else if (e.type == KeyPress && !(held && (hotkey.mods & MOD_NOREPEAT))) {
            held = 1;
            XEvent m = { .xclient = { .type = ClientMessage, .window = (Window)hotkey.hwnd,
                                      .message_type = hotkey.post, .format = 32,
                                      .data.l = { hotkey.hwnd, 0x0312 /* WM_HOTKEY */, hotkey.id,
                                                  (long)(hotkey.vk << 16 | (hotkey.mods & ~MOD_NOREPEAT)) } } };
            /* An empty event mask sends it to the client that made the window: the program. */
            XSendEvent(d, (Window)hotkey.hwnd, False, 0, &m);
            XFlush(d);
        }
    }
    return NULL;
}

BOOL RegisterHotKey(HANDLE hwnd, int id, uint32_t mods, uint32_t vk)
{
    pthread_mutex_lock(&lock);
    if (hotkey_dpy) {
        errno = ERROR_HOTKEY_ALREADY_REGISTERED;
        pthread_mutex_unlock(&lock);
        return 0;
    }
    hotkey_refused = 0;
    hotkey_dpy = display() ? XOpenDisplay(NULL) : NULL;
    /* Mono puts in its own error handler when it starts, perhaps after display() put in ours, so
     * ours goes back in front: it is what hears that the grab was refused. */
    int (*was)(Display *, XErrorEvent *) = XSetErrorHandler(on_error);
    if (was != on_error)
        other_errors = was;
    /* A letter's or digit's virtual-key code is its capital, and its keysym the lower case. */
    KeyCode code = hotkey_dpy ? XKeysymToKeycode(hotkey_dpy, vk >= 'A' && vk <= 'Z' ? vk + 32 : vk) : 0;
    if (code) {
        /* MOD_ALT, MOD_CONTROL, MOD_SHIFT and MOD_WIN, as X modifiers. */
        unsigned int x = (mods & 1 ? Mod1Mask : 0) | (mods & 2 ? ControlMask : 0)
                       | (mods & 4 ? ShiftMask : 0) | (mods & 8 ? Mod4Mask : 0);
        /* Caps Lock and Num Lock (Mod2) count as modifiers to X, so each way they can be set
         * takes a grab of its own. */
        unsigned int locks[] = { 0, LockMask, Mod2Mask, LockMask | Mod2Mask };
        for (int i = 0; i < 4; i++)
            XGrabKey(hotkey_dpy, code, x | locks[i], DefaultRootWindow(hotkey_dpy), True,
                     GrabModeAsync, GrabModeAsync);
        XkbSetDetectableAutoRepeat(hotkey_dpy, True, NULL);
        /* Waits for the grabs' answers: another client holding the keys refuses with BadAccess. */
        XSync(hotkey_dpy, False);
    }
    BOOL ok = code && !hotkey_refused;
    if (ok) {
        hotkey = (HotKey){ .hwnd = hwnd, .id = id, .mods = mods, .vk = vk,
                           .post = XInternAtom(hotkey_dpy, "_SWF_PostMessageAtom", False) };
        ok = pthread_create(&hotkey.thread, NULL, hotkey_thread, hotkey_dpy) == 0;
    }
    if (!ok) {
        /* Closing the connection lets go of any grabs that did succeed. */
        if (hotkey_dpy)
            XCloseDisplay(hotkey_dpy);
        hotkey_dpy = NULL;
        errno = ERROR_HOTKEY_ALREADY_REGISTERED;
    }
    pthread_mutex_unlock(&lock);
    return ok;
}

BOOL UnregisterHotKey(HANDLE hwnd, int id)
{
    pthread_mutex_lock(&lock);
    BOOL ok = hotkey_dpy && hotkey.hwnd == hwnd && hotkey.id == id;
    if (ok) {
        hotkey.stop = 1;
        pthread_join(hotkey.thread, NULL);
        XCloseDisplay(hotkey_dpy);
        hotkey_dpy = NULL;
    } else
        errno = ERROR_HOTKEY_NOT_REGISTERED;
    pthread_mutex_unlock(&lock);
    return ok;
}

/* ---- The screen and its one monitor ---- */

int GetSystemMetrics(int index)
{
    int w = 0, h = 0;
    pthread_mutex_lock(&lock);
    screen_size(&w, &h);
    pthread_mutex_unlock(&lock);
    switch (index) {
    case 78: /* SM_CXVIRTUALSCREEN */
        return w;
    case 79: /* SM_CYVIRTUALSCREEN */
        return h;
    default: /* SM_XVIRTUALSCREEN and SM_YVIRTUALSCREEN are 0: the X screen starts there */
        return 0;
    }
}

BOOL EnumDisplayMonitors(HANDLE hdc, const RECT *clip, MonitorEnumProc proc, intptr_t data)
{
    (void)clip;
    int w, h, have;
    pthread_mutex_lock(&lock);
    have = screen_size(&w, &h);
    pthread_mutex_unlock(&lock);
    if (have) {
        RECT r = { 0, 0, w, h };
        proc(THE_MONITOR, hdc, &r, data);
    }
    return 1;
}

HANDLE MonitorFromWindow(HANDLE hwnd, uint32_t flags)
{
    (void)hwnd; (void)flags;
    int w, h, have;
    pthread_mutex_lock(&lock);
    have = screen_size(&w, &h);
    pthread_mutex_unlock(&lock);
    return have ? THE_MONITOR : 0;
}

/* The X screen is the primary monitor, and with no taskbar its working area is all of it. */
BOOL GetMonitorInfoW(HANDLE monitor, MONITORINFO *info)
{
    int w, h, have;
    pthread_mutex_lock(&lock);
    have = screen_size(&w, &h);
    pthread_mutex_unlock(&lock);
    if (!have || monitor != THE_MONITOR || !info
        || (info->cbSize != sizeof(MONITORINFO) && info->cbSize != sizeof(MONITORINFOEXW)))
        return 0;
    info->rcMonitor = info->rcWork = (RECT){ 0, 0, w, h };
    info->dwFlags = MONITORINFOF_PRIMARY;
    if (info->cbSize == sizeof(MONITORINFOEXW)) {
        static const char device[] = "\\\\.\\DISPLAY1";
        WCHAR *out = ((MONITORINFOEXW *)info)->szDevice;
        for (size_t i = 0; i < sizeof device; i++)
            out[i] = (WCHAR)device[i];
    }
    return 1;
}

/* ---- The windows on the screen ---- */

/* The top-level windows, topmost first. XQueryTree lists the root's children bottom to top, so
 * the list is walked backwards. Input-only windows draw nothing and have no Windows equivalent.
 * The callback runs without the lock, as it calls back into the functions below. */
BOOL EnumWindows(EnumWindowsProc proc, intptr_t lParam)
{
    Window *list = NULL, *kids = NULL, root, parent;
    unsigned int n = 0, count = 0;
    pthread_mutex_lock(&lock);
    Display *d = display();
    if (d && XQueryTree(d, DefaultRootWindow(d), &root, &parent, &kids, &n)) {
        list = malloc((n ? n : 1) * sizeof *list);
        for (unsigned int i = n; i-- > 0;) {
            XWindowAttributes a;
            if (XGetWindowAttributes(d, kids[i], &a) && a.class == InputOutput)
                list[count++] = kids[i];
        }
        if (kids)
            XFree(kids);
    }
    pthread_mutex_unlock(&lock);
    for (unsigned int i = 0; i < count; i++)
        if (!proc((HANDLE)list[i], lParam))
            break;
    free(list);
    return 1;
}

BOOL IsWindowVisible(HANDLE hwnd)
{
    BOOL visible = 0;
    pthread_mutex_lock(&lock);
    OwnWindow *o = own_window(hwnd);
    Display *d = display();
    XWindowAttributes a;
    if (o)
        visible = o->visible;
    else if (d && hwnd && !is_own(hwnd) && XGetWindowAttributes(d, (Window)hwnd, &a))
        visible = a.map_state == IsViewable;
    pthread_mutex_unlock(&lock);
    return visible;
}

/* A minimized X window is one its window manager marked iconic. */
BOOL IsIconic(HANDLE hwnd)
{
    BOOL min = 0;
    pthread_mutex_lock(&lock);
    Display *d = display();
    if (d && hwnd && !is_own(hwnd))
        min = iconic(d, (Window)hwnd);
    pthread_mutex_unlock(&lock);
    return min;
}

/* The outer rectangle, border included, in screen co-ordinates. */
BOOL GetWindowRect(HANDLE hwnd, RECT *rect)
{
    BOOL ok = 0;
    pthread_mutex_lock(&lock);
    OwnWindow *o = own_window(hwnd);
    Display *d = display();
    XWindowAttributes a;
    int x, y;
    Window child;
    if (o) {
        *rect = (RECT){ o->x, o->y, o->x + o->w, o->y + o->h };
        ok = 1;
    } else if (d && hwnd && !is_own(hwnd) && XGetWindowAttributes(d, (Window)hwnd, &a)
               && XTranslateCoordinates(d, (Window)hwnd, a.root, 0, 0, &x, &y, &child)) {
        int b = a.border_width;
        *rect = (RECT){ x - b, y - b, x + a.width + b, y + a.height + b };
        ok = 1;
    } else
        errno = ERROR_INVALID_WINDOW_HANDLE;
    pthread_mutex_unlock(&lock);
    return ok;
}

/* An X window reads as a plain captioned window, except that an override-redirect one (a menu,
 * a tooltip) is what Windows would make a topmost popup tool window. */
intptr_t GetWindowLongPtrW(HANDLE hwnd, int index)
{
    intptr_t value = 0;
    pthread_mutex_lock(&lock);
    OwnWindow *o = own_window(hwnd);
    Display *d = display();
    XWindowAttributes a;
    if (o)
        value = index == GWL_STYLE ? (intptr_t)(o->style | (o->visible ? WS_VISIBLE : 0))
              : index == GWL_EXSTYLE ? (intptr_t)o->exstyle : 0;
    else if (d && hwnd && !is_own(hwnd) && XGetWindowAttributes(d, (Window)hwnd, &a)) {
        if (index == GWL_STYLE)
            value = (a.override_redirect ? WS_POPUP : WS_OVERLAPPEDWINDOW)
                  | (a.map_state == IsViewable ? WS_VISIBLE : 0)
                  | (iconic(d, (Window)hwnd) ? WS_MINIMIZE : 0);
        else if (index == GWL_EXSTYLE)
            value = a.override_redirect ? WS_EX_TOOLWINDOW | WS_EX_TOPMOST : WS_EX_WINDOWEDGE;
    } else
        errno = ERROR_INVALID_WINDOW_HANDLE;
    pthread_mutex_unlock(&lock);
    return value;
}

/* The class half of WM_CLASS, which is Latin-1 and so maps straight to UTF-16. */
int GetClassNameW(HANDLE hwnd, WCHAR *name, int capacity)
{
    int n = 0;
    if (capacity <= 0 || !name)
        return 0;
    pthread_mutex_lock(&lock);
    OwnWindow *o = own_window(hwnd);
    Display *d = display();
    XClassHint hint = { 0 };
    if (o) {
        const WCHAR *c = classes[o->cls].name;
        while (n < capacity - 1 && c[n]) {
            name[n] = c[n];
            n++;
        }
    } else if (d && hwnd && !is_own(hwnd) && XGetClassHint(d, (Window)hwnd, &hint)) {
        const unsigned char *c = (const unsigned char *)(hint.res_class ? hint.res_class : "");
        while (n < capacity - 1 && c[n]) {
            name[n] = c[n];
            n++;
        }
    }
    name[n] = 0;
    if (hint.res_name)
        XFree(hint.res_name);
    if (hint.res_class)
        XFree(hint.res_class);
    pthread_mutex_unlock(&lock);
    return n;
}

/* The process is the one the window names in _NET_WM_PID; X has no thread to report, so the
 * process id stands in for it. */
uint32_t GetWindowThreadProcessId(HANDLE hwnd, uint32_t *pid)
{
    uint32_t id = 0;
    pthread_mutex_lock(&lock);
    Display *d = display();
    if (own_window(hwnd))
        id = (uint32_t)getpid();
    else if (d && hwnd && !is_own(hwnd))
        id = (uint32_t)property_long(d, (Window)hwnd, net_wm_pid);
    pthread_mutex_unlock(&lock);
    if (pid)
        *pid = id;
    return id;
}

/* The window manager's active window, or else the top-level window holding the keyboard focus. */
HANDLE GetForegroundWindow(void)
{
    Window w = 0;
    pthread_mutex_lock(&lock);
    Display *d = display();
    if (d) {
        Window root = DefaultRootWindow(d), parent, *kids;
        unsigned int n;
        int revert;
        w = (Window)property_long(d, root, net_active_window);
        if (!w) {
            XGetInputFocus(d, &w, &revert);
            /* Climbs from the focused window to its ancestor among the root's children. */
            while (w > PointerRoot && w != root) {
                if (!XQueryTree(d, w, &root, &parent, &kids, &n)) {
                    w = 0;
                    break;
                }
                if (kids)
                    XFree(kids);
                if (parent == root)
                    break;
                w = parent;
            }
            if (w <= PointerRoot || w == root)
                w = 0;
        }
    }
    pthread_mutex_unlock(&lock);
    return (HANDLE)w;
}

/* X has no shell window: the desktop is the root, which no process owns. */
HANDLE GetShellWindow(void) { return 0; }

BOOL GetCursorPos(POINT *point)
{
    BOOL ok = 0;
    pthread_mutex_lock(&lock);
    Display *d = display();
    Window root, child;
    int rx, ry, wx, wy;
    unsigned int mask;
    if (d && point) {
        XQueryPointer(d, DefaultRootWindow(d), &root, &child, &rx, &ry, &wx, &wy, &mask);
        point->x = rx;
        point->y = ry;
        ok = 1;
    }
    pthread_mutex_unlock(&lock);
    return ok;
}
