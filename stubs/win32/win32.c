/*
 * Stand-in for the Windows desktop and process API that the project's own DllImports of
 * user32.dll, kernel32.dll and ntdll.dll import, built into libuser32.so, libkernel32.so and
 * libntdll.so. Windows are the top-level X11 client windows of the display in $DISPLAY, managed by
 * an EWMH window manager (openbox here); a window handle is a number of the window's own that no
 * later window takes (see handle_of). Processes come from /proc. Only the functions the project
 * imports.
 */
#include <X11/Xatom.h>
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <X11/extensions/XRes.h>
#include <pthread.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/syscall.h>
#include <time.h>
#include <unistd.h>

typedef int32_t BOOL;
typedef uintptr_t HWND;
typedef void *HANDLE;
typedef struct { int32_t left, top, right, bottom; } RECT;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static Display *display;

static int ignore_errors(Display *d, XErrorEvent *e) { (void)d; (void)e; return 0; }

static Display *open_display(void)
{
    static int init;
    if (!init) { XInitThreads(); XSetErrorHandler(ignore_errors); init = 1; }
    return XOpenDisplay(NULL);
}

/* The shared connection, taken under the lock; NULL without a display. */
static Display *dpy(void)
{
    pthread_mutex_lock(&lock);
    if (!display) display = open_display();
    if (!display) pthread_mutex_unlock(&lock);
    return display;
}

static void done(void) { XFlush(display); pthread_mutex_unlock(&lock); }

static Atom atom(Display *d, const char *name) { return XInternAtom(d, name, False); }

static unsigned char *prop(Display *d, Window w, const char *name, Atom type, unsigned long *count)
{
    Atom actual; int format; unsigned long after; unsigned char *data = NULL;
    *count = 0;
    if (XGetWindowProperty(d, w, atom(d, name), 0, 1024, False, type, &actual, &format, count, &after, &data) != Success
        || !data || !*count) {
        if (data) XFree(data);
        *count = 0;
        return NULL;
    }
    return data;
}

static long card(Display *d, Window w, const char *name, Atom type, long fallback)
{
    unsigned long n; unsigned char *data = prop(d, w, name, type, &n);
    long value = data ? ((long *)data)[0] : fallback;
    if (data) XFree(data);
    return value;
}

static int has_state(Display *d, Window w, const char *state)
{
    unsigned long n; Atom *atoms = (Atom *)prop(d, w, "_NET_WM_STATE", XA_ATOM, &n);
    Atom wanted = atom(d, state); int found = 0;
    for (unsigned long i = 0; i < n; i++) found |= atoms[i] == wanted;
    if (atoms) XFree(atoms);
    return found;
}

static int hidden(Display *d, Window w) { return card(d, w, "_HC_HIDDEN", XA_CARDINAL, 0) != 0; }

static Window client_of(Display *d, Window w, int depth)
{
    Window root, parent, *children, found = 0; unsigned int n;
    if (card(d, w, "WM_STATE", AnyPropertyType, -1) != -1) return w;
    if (depth == 0 || !XQueryTree(d, w, &root, &parent, &children, &n)) return 0;
    for (unsigned int i = 0; i < n && !found; i++) found = client_of(d, children[i], depth - 1);
    if (children) XFree(children);
    return found;
}

/* The client windows, top of the stacking order first; hidden (withdrawn) ones included. */
static int list_windows(Display *d, Window **out)
{
    Window root, parent, *children; unsigned int n; int count = 0;
    *out = NULL;
    if (!XQueryTree(d, DefaultRootWindow(d), &root, &parent, &children, &n)) return 0;
    *out = malloc(sizeof(Window) * (n + 1));
    for (int i = (int)n - 1; i >= 0; i--) {
        XWindowAttributes a;
        if (!XGetWindowAttributes(d, children[i], &a) || a.override_redirect) continue;
        Window c = hidden(d, children[i]) ? children[i] : client_of(d, children[i], 3);
        if (!c || (c == children[i] && !hidden(d, c) && card(d, c, "WM_STATE", AnyPropertyType, 0) == WithdrawnState))
            continue;
        (*out)[count++] = c;
    }
    if (children) XFree(children);
    return count;
}

/* A window's handle: a number given to each client window when first seen, kept in its property
 * _HC_HANDLE and counted on the root window (under a server grab), so that every process gives the
 * same handle and a later window, even one with the X id of a window gone, a new one. */
static HWND handle_of(Display *d, Window w)
{
    long h = w ? card(d, w, "_HC_HANDLE", XA_CARDINAL, 0) : 0;
    if (h || !w) return (HWND)h;
    XGrabServer(d);
    h = card(d, w, "_HC_HANDLE", XA_CARDINAL, 0);
    if (!h) {
        Window root = DefaultRootWindow(d);
        h = card(d, root, "_HC_NEXT_HANDLE", XA_CARDINAL, 0x10000) + 2;
        XChangeProperty(d, root, atom(d, "_HC_NEXT_HANDLE"), XA_CARDINAL, 32, PropModeReplace, (unsigned char *)&h, 1);
        XChangeProperty(d, w, atom(d, "_HC_HANDLE"), XA_CARDINAL, 32, PropModeReplace, (unsigned char *)&h, 1);
    }
    XUngrabServer(d);
    XSync(d, False);
    return (HWND)h;
}

/* The client window of a handle, 0 when it names none; the last ones found are remembered. */
static Window window_of(Display *d, HWND h)
{
    static struct { HWND h; Window w; } known[64];
    static int next;
    Window *list, found = 0; int n;
    if (!h) return 0;
    for (int i = 0; i < 64; i++)
        if (known[i].h == h && card(d, known[i].w, "_HC_HANDLE", XA_CARDINAL, 0) == (long)h) return known[i].w;
    n = list_windows(d, &list);
    for (int i = 0; i < n && !found; i++)
        if (card(d, list[i], "_HC_HANDLE", XA_CARDINAL, 0) == (long)h) found = list[i];
    free(list);
    if (found) { known[next].h = h; known[next].w = found; next = (next + 1) % 64; }
    return found;
}

static int utf16(const char *s, uint16_t *buf, int max)
{
    int n = 0;
    for (const unsigned char *p = (const unsigned char *)s; *p && n < max - 1;) {
        uint32_t c = *p++;
        if (c >= 0xC0) {
            int extra = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : 1;
            c &= 0x3F >> extra;
            while (extra-- && (*p & 0xC0) == 0x80) c = (c << 6) | (*p++ & 0x3F);
        }
        buf[n++] = c > 0xFFFF ? '?' : (uint16_t)c;
    }
    if (max > 0) buf[n] = 0;
    return n;
}

static char *title(Display *d, Window w)
{
    unsigned long n;
    char *name = (char *)prop(d, w, "_NET_WM_NAME", atom(d, "UTF8_STRING"), &n);
    if (!name) name = (char *)prop(d, w, "WM_NAME", AnyPropertyType, &n);
    return name;
}

typedef BOOL (*EnumProc)(HWND, intptr_t);

BOOL EnumWindows(EnumProc proc, intptr_t param)
{
    Display *d = dpy(); Window *list; int n;
    if (!d) return 0;
    n = list_windows(d, &list);
    for (int i = 0; i < n; i++) list[i] = handle_of(d, list[i]);
    done();
    for (int i = 0; i < n && proc(list[i], param); i++) {}
    free(list);
    return 1;
}

int GetWindowTextW(HWND hwnd, uint16_t *buf, int max)
{
    Display *d = dpy(); int n = 0;
    if (!d) return 0;
    char *name = title(d, window_of(d, hwnd));
    if (name) { n = utf16(name, buf, max); XFree(name); } else if (max > 0) buf[0] = 0;
    done();
    return n;
}

int GetWindowTextLengthW(HWND hwnd)
{
    uint16_t buf[1024];
    return GetWindowTextW(hwnd, buf, 1024);
}

int GetClassNameW(HWND hwnd, uint16_t *buf, int max)
{
    Display *d = dpy(); XClassHint hint; int n = 0;
    if (!d) return 0;
    if (XGetClassHint(d, window_of(d, hwnd), &hint)) {
        n = utf16(hint.res_class ? hint.res_class : "", buf, max);
        XFree(hint.res_name); XFree(hint.res_class);
    }
    done();
    return n;
}

/* The process of a window: _NET_WM_PID, else the X server's record of the client (X-Resource). */
static long window_pid(Display *d, Window w)
{
    long pid = card(d, w, "_NET_WM_PID", XA_CARDINAL, 0);
    XResClientIdSpec spec = { w, XRES_CLIENT_ID_PID_MASK };
    XResClientIdValue *ids = NULL; long count = 0;
    if (pid || XResQueryClientIds(d, 1, &spec, &count, &ids) != Success) return pid;
    for (long i = 0; i < count && !pid; i++) pid = XResGetClientPid(&ids[i]) > 0 ? XResGetClientPid(&ids[i]) : 0;
    XResClientIdsDestroy(count, ids);
    return pid;
}

uint32_t GetWindowThreadProcessId(HWND hwnd, uint32_t *pid)
{
    Display *d = dpy(); long value = 0;
    if (d) { Window w = window_of(d, hwnd); value = w ? window_pid(d, w) : 0; done(); }
    if (pid) *pid = (uint32_t)value;
    return (uint32_t)value;
}

BOOL IsWindow(HWND hwnd)
{
    Display *d = dpy(); BOOL ok;
    if (!d) return 0;
    ok = window_of(d, hwnd) != 0;
    done();
    return ok;
}

BOOL IsWindowVisible(HWND hwnd)
{
    Display *d = dpy(); Window w; BOOL visible;
    if (!d) return 0;
    w = window_of(d, hwnd);
    visible = w && !hidden(d, w);
    done();
    return visible;
}

BOOL IsIconic(HWND hwnd)
{
    Display *d = dpy(); Window w; BOOL iconic;
    if (!d) return 0;
    w = window_of(d, hwnd);
    iconic = !hidden(d, w) && (card(d, w, "WM_STATE", AnyPropertyType, 0) == IconicState || has_state(d, w, "_NET_WM_STATE_HIDDEN"));
    done();
    return iconic;
}

BOOL IsZoomed(HWND hwnd)
{
    Display *d = dpy(); Window w; BOOL zoomed;
    if (!d) return 0;
    w = window_of(d, hwnd);
    zoomed = has_state(d, w, "_NET_WM_STATE_MAXIMIZED_VERT") && has_state(d, w, "_NET_WM_STATE_MAXIMIZED_HORZ");
    done();
    return zoomed;
}

BOOL GetWindowRect(HWND hwnd, RECT *rect)
{
    Display *d = dpy(); XWindowAttributes a; Window w, child; int x, y; BOOL ok = 0;
    if (!d) return 0;
    w = window_of(d, hwnd);
    if (w && XGetWindowAttributes(d, w, &a) && XTranslateCoordinates(d, w, DefaultRootWindow(d), 0, 0, &x, &y, &child)) {
        rect->left = x; rect->top = y; rect->right = x + a.width; rect->bottom = y + a.height;
        ok = 1;
    }
    done();
    return ok;
}

HWND GetForegroundWindow(void)
{
    Display *d = dpy(); long w;
    if (!d) return 0;
    w = (long)handle_of(d, (Window)card(d, DefaultRootWindow(d), "_NET_ACTIVE_WINDOW", XA_WINDOW, 0));
    done();
    return (HWND)w;
}

static void message(Display *d, Window w, const char *type, long l0, long l1, long l2, long l3, long l4)
{
    XEvent e;
    memset(&e, 0, sizeof e);
    e.xclient.type = ClientMessage;
    e.xclient.window = w;
    e.xclient.message_type = atom(d, type);
    e.xclient.format = 32;
    e.xclient.data.l[0] = l0; e.xclient.data.l[1] = l1; e.xclient.data.l[2] = l2;
    e.xclient.data.l[3] = l3; e.xclient.data.l[4] = l4;
    XSendEvent(d, DefaultRootWindow(d), False, SubstructureRedirectMask | SubstructureNotifyMask, &e);
}

/* _NET_WM_STATE: 0 remove, 1 add. */
static void set_state(Display *d, Window w, int add, const char *s1, const char *s2)
{
    message(d, w, "_NET_WM_STATE", add, atom(d, s1), s2 ? atom(d, s2) : 0, 2, 0);
}

static void activate(Display *d, Window w) { message(d, w, "_NET_ACTIVE_WINDOW", 2, CurrentTime, 0, 0, 0); }

/* Moves and sizes the client window so that its inside stands at x, y: the frame goes there less its extents. */
static void move_resize(Display *d, Window w, int x, int y, int cx, int cy, int move, int size)
{
    unsigned long n; long *extents = (long *)prop(d, w, "_NET_FRAME_EXTENTS", XA_CARDINAL, &n);
    if (extents && n == 4) { x -= (int)extents[0]; y -= (int)extents[2]; }
    if (extents) XFree(extents);
    message(d, w, "_NET_MOVERESIZE_WINDOW", 1 /* north-west */ | (move ? 0x300 : 0) | (size ? 0xC00 : 0) | (2 << 12),
            x, y, cx, cy);
}

BOOL SetForegroundWindow(HWND hwnd)
{
    Display *d = dpy(); Window w; BOOL ok;
    if (!d) return 0;
    w = window_of(d, hwnd);
    ok = w != 0;
    if (ok) activate(d, w);
    done();
    return ok;
}

/* Maps a hidden window again at the place it had (_HC_HIDDEN: 1, x, y). */
static void show(Display *d, Window w)
{
    unsigned long n; long *place = (long *)prop(d, w, "_HC_HIDDEN", XA_CARDINAL, &n);
    if (place && place[0]) {
        XDeleteProperty(d, w, atom(d, "_HC_HIDDEN"));
        XMapWindow(d, w);
        XSync(d, False);
        usleep(100000);
        if (n == 3) move_resize(d, w, (int)place[1], (int)place[2], 0, 0, 1, 0);
    }
    if (place) XFree(place);
}

/* SW_HIDE 0, SW_SHOWNORMAL 1, SW_SHOWMINIMIZED 2, SW_SHOWMAXIMIZED 3, SW_SHOW 5, SW_MINIMIZE 6, SW_RESTORE 9 */
BOOL ShowWindow(HWND hwnd, int cmd)
{
    Display *d = dpy(); Window w; BOOL was;
    if (!d) return 0;
    w = window_of(d, hwnd);
    if (!w) { done(); return 0; }
    was = !hidden(d, w);
    switch (cmd) {
    case 0:
        if (was) {
            long place[3] = { 1, 0, 0 }; int x = 0, y = 0; Window child;
            XTranslateCoordinates(d, w, DefaultRootWindow(d), 0, 0, &x, &y, &child);
            place[1] = x; place[2] = y;
            XChangeProperty(d, w, atom(d, "_HC_HIDDEN"), XA_CARDINAL, 32, PropModeReplace, (unsigned char *)place, 3);
            XWithdrawWindow(d, w, DefaultScreen(d));
        }
        break;
    case 2: case 6: case 7:
        show(d, w);
        XIconifyWindow(d, w, DefaultScreen(d));
        break;
    case 3:
        show(d, w);
        set_state(d, w, 1, "_NET_WM_STATE_MAXIMIZED_VERT", "_NET_WM_STATE_MAXIMIZED_HORZ");
        activate(d, w);
        break;
    case 1: case 9:
        show(d, w);
        if (cmd == 1) set_state(d, w, 0, "_NET_WM_STATE_MAXIMIZED_VERT", "_NET_WM_STATE_MAXIMIZED_HORZ");
        activate(d, w);
        break;
    default:
        show(d, w);
        XMapWindow(d, w);
        break;
    }
    done();
    return was;
}

#define SWP_NOSIZE 0x1
#define SWP_NOMOVE 0x2
#define SWP_NOZORDER 0x4
#define SWP_SHOWWINDOW 0x40
#define SWP_HIDEWINDOW 0x80

BOOL SetWindowPos(HWND hwnd, HWND after, int x, int y, int cx, int cy, uint32_t flags)
{
    Display *d = dpy(); Window w; XWindowAttributes a;
    if (!d) return 0;
    w = window_of(d, hwnd);
    if (!w || !XGetWindowAttributes(d, w, &a)) { done(); return 0; }
    if (!(flags & SWP_NOMOVE) || !(flags & SWP_NOSIZE)) {
        set_state(d, w, 0, "_NET_WM_STATE_MAXIMIZED_VERT", "_NET_WM_STATE_MAXIMIZED_HORZ");
        move_resize(d, w, x, y, cx, cy, !(flags & SWP_NOMOVE), !(flags & SWP_NOSIZE));
    }
    if (!(flags & SWP_NOZORDER)) {
        intptr_t place = (intptr_t)after;
        if (place == -1 || place == -2) set_state(d, w, place == -1, "_NET_WM_STATE_ABOVE", NULL);
        if (place == 1) XLowerWindow(d, w); else if (place != -2) XRaiseWindow(d, w);
    }
    done();
    if (flags & SWP_HIDEWINDOW) ShowWindow(hwnd, 0);
    if (flags & SWP_SHOWWINDOW) ShowWindow(hwnd, 5);
    return 1;
}

/* WM_CLOSE asks the window manager to close the window. */
BOOL PostMessageW(HWND hwnd, uint32_t msg, uintptr_t wparam, intptr_t lparam)
{
    Display *d = dpy(); Window w; BOOL ok;
    (void)wparam; (void)lparam;
    if (!d) return 0;
    w = window_of(d, hwnd);
    ok = w != 0;
    if (ok && msg == 0x10) {
        if (hidden(d, w)) {
            Atom protocol = atom(d, "WM_DELETE_WINDOW");
            XEvent e;
            memset(&e, 0, sizeof e);
            e.xclient.type = ClientMessage; e.xclient.window = w; e.xclient.format = 32;
            e.xclient.message_type = atom(d, "WM_PROTOCOLS");
            e.xclient.data.l[0] = protocol; e.xclient.data.l[1] = CurrentTime;
            XSendEvent(d, w, False, NoEventMask, &e);
        } else
            message(d, w, "_NET_CLOSE_WINDOW", CurrentTime, 2, 0, 0, 0);
    }
    done();
    return ok;
}

static ssize_t read_proc(uint32_t pid, const char *name, char *buf, size_t size)
{
    char path[64]; ssize_t n = -1;
    snprintf(path, sizeof path, "/proc/%u/%s", pid, name);
    if (!strcmp(name, "exe")) n = readlink(path, buf, size - 1);
    else { FILE *f = fopen(path, "r"); if (f) { n = (ssize_t)fread(buf, 1, size - 1, f); fclose(f); } }
    if (n >= 0) buf[n] = 0;
    return n;
}

static int parent_pid(uint32_t pid)
{
    char buf[512], *p; int ppid = 0;
    if (read_proc(pid, "stat", buf, sizeof buf) > 0 && (p = strrchr(buf, ')'))) sscanf(p + 2, "%*c %d", &ppid);
    return ppid;
}

static char process_state(uint32_t pid)
{
    char buf[512], *p;
    return read_proc(pid, "stat", buf, sizeof buf) > 0 && (p = strrchr(buf, ')')) && p[1] ? p[2] : 0;
}

/* A window is hung while its process is stopped (or gone): then it answers no message. */
intptr_t SendMessageTimeoutW(HWND hwnd, uint32_t msg, uintptr_t wparam, intptr_t lparam, uint32_t flags,
                             uint32_t timeout, uintptr_t *result)
{
    uint32_t pid = 0; char state;
    (void)msg; (void)wparam; (void)lparam; (void)flags; (void)timeout;
    if (result) *result = 0;
    if (!IsWindow(hwnd)) return 0;
    GetWindowThreadProcessId(hwnd, &pid);
    state = pid ? process_state(pid) : 'R';
    return state && state != 'T' && state != 't' && state != 'Z';
}

BOOL AttachThreadInput(uint32_t attach, uint32_t attachTo, BOOL on) { (void)attach; (void)attachTo; (void)on; return 1; }

int GetSystemMetrics(int index)
{
    Display *d = dpy(); int value = 0;
    if (!d) return 0;
    if (index == 0) value = DisplayWidth(d, DefaultScreen(d));
    if (index == 1) value = DisplayHeight(d, DefaultScreen(d));
    done();
    return value;
}

/* WinEvent hooks: a thread per hook compares snapshots of the windows every 50 ms; a change of the
 * active window is also taken from the root window's PropertyNotify, so that none is missed. */
typedef void (*WinEventProc)(HANDLE, uint32_t, HWND, int32_t, int32_t, uint32_t, uint32_t);

typedef struct { HWND h; uint32_t pid; int iconic, x, y, width, height; } Snapshot;

typedef struct {
    uint32_t min, max, pid, flags;
    WinEventProc proc;
    volatile int stop;
    pthread_t thread;
    Display *display;
    Snapshot *first;
    int count;
    HWND active;
} Hook;

static uint32_t now_ms(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return (uint32_t)(t.tv_sec * 1000 + t.tv_nsec / 1000000);
}

static int snapshot(Display *d, Snapshot **out)
{
    Window *list; int n = list_windows(d, &list);
    *out = calloc(n + 1, sizeof(Snapshot));
    for (int i = 0; i < n; i++) {
        Snapshot *s = &(*out)[i]; XWindowAttributes a; Window child;
        s->h = handle_of(d, list[i]);
        s->pid = (uint32_t)window_pid(d, list[i]);
        s->iconic = !hidden(d, list[i]) && card(d, list[i], "WM_STATE", AnyPropertyType, 0) == IconicState;
        if (XGetWindowAttributes(d, list[i], &a)) {
            XTranslateCoordinates(d, list[i], DefaultRootWindow(d), 0, 0, &s->x, &s->y, &child);
            s->width = a.width; s->height = a.height;
        }
    }
    free(list);
    return n;
}

static const Snapshot *find(const Snapshot *list, int n, HWND h)
{
    for (int i = 0; i < n; i++) if (list[i].h == h) return &list[i];
    return NULL;
}

static void raise_event(Hook *h, uint32_t event, const Snapshot *s)
{
    if (event < h->min || event > h->max) return;
    if (h->pid && s->pid != h->pid) return;
    if ((h->flags & 2) && s->pid == (uint32_t)getpid()) return;
    h->proc(h, event, s->h, 0, 0, s->pid, now_ms());
}

static void *watch(void *arg)
{
    Hook *h = arg;
    Display *d = h->display;
    Snapshot *old = h->first, *cur;
    int nold = h->count, ncur;
    HWND active_old = h->active;
    Atom active_atom = atom(d, "_NET_ACTIVE_WINDOW");
    while (!h->stop) {
        int active_changed = 0;
        usleep(50000);
        while (XPending(d)) {
            XEvent e;
            XNextEvent(d, &e);
            active_changed |= e.type == PropertyNotify && e.xproperty.atom == active_atom;
        }
        ncur = snapshot(d, &cur);
        HWND active = handle_of(d, (Window)card(d, DefaultRootWindow(d), "_NET_ACTIVE_WINDOW", XA_WINDOW, 0));
        for (int i = 0; i < nold && !h->stop; i++)
            if (!find(cur, ncur, old[i].h)) raise_event(h, 0x8001, &old[i]);
        for (int i = 0; i < ncur && !h->stop; i++) {
            const Snapshot *o = find(old, nold, cur[i].h);
            if (!o) { raise_event(h, 0x8000, &cur[i]); continue; }
            if (o->iconic != cur[i].iconic) raise_event(h, cur[i].iconic ? 0x16 : 0x17, &cur[i]);
            if (!o->iconic && !cur[i].iconic && (o->x != cur[i].x || o->y != cur[i].y || o->width != cur[i].width || o->height != cur[i].height)) {
                raise_event(h, 0xB, &cur[i]);
                raise_event(h, 0x800B, &cur[i]);
            }
        }
        if ((active != active_old || active_changed) && !h->stop) {
            const Snapshot *s = find(cur, ncur, active);
            if (s) raise_event(h, 0x3, s);
        }
        active_old = active;
        free(old);
        old = cur; nold = ncur;
    }
    free(old);
    XCloseDisplay(d);
    return NULL;
}

HANDLE SetWinEventHook(uint32_t min, uint32_t max, HANDLE module, WinEventProc proc, uint32_t pid, uint32_t tid,
                       uint32_t flags)
{
    (void)module; (void)tid;
    Hook *h = calloc(1, sizeof(Hook));
    h->min = min; h->max = max; h->pid = pid; h->flags = flags; h->proc = proc;
    h->display = open_display();
    if (!h->display) { free(h); return NULL; }
    XSelectInput(h->display, DefaultRootWindow(h->display), PropertyChangeMask);
    h->count = snapshot(h->display, &h->first);
    h->active = handle_of(h->display, (Window)card(h->display, DefaultRootWindow(h->display), "_NET_ACTIVE_WINDOW", XA_WINDOW, 0));
    pthread_create(&h->thread, NULL, watch, h);
    return h;
}

BOOL UnhookWinEvent(HANDLE hook)
{
    Hook *h = hook;
    if (!h || h->stop) return 0;
    h->stop = 1;
    if (!pthread_equal(h->thread, pthread_self())) pthread_join(h->thread, NULL);
    return 1;
}

/* kernel32: a process handle carries the process id; a job object kills its processes on close. */
#define PROCESS_TAG ((uintptr_t)1 << 40)

typedef struct { uint32_t magic, kill_on_close, count, pids[256]; } Job;

static Job *jobs[64];
static int job_count;

HANDLE OpenProcess(uint32_t rights, BOOL inherit, uint32_t pid)
{
    char path[64];
    (void)rights; (void)inherit;
    snprintf(path, sizeof path, "/proc/%u", pid);
    return pid && access(path, F_OK) == 0 ? (HANDLE)(PROCESS_TAG | pid) : NULL;
}

static uint32_t pid_of(HANDLE process)
{
    uintptr_t h = (uintptr_t)process;
    return (h & PROCESS_TAG) ? (uint32_t)(h & 0xFFFFFFFF) : 0;
}

/* Seconds since the process started. */
static double age(uint32_t pid)
{
    char buf[512], *p; unsigned long long start = 0; double uptime = 0;
    FILE *f = fopen("/proc/uptime", "r");
    if (f) { if (fscanf(f, "%lf", &uptime) != 1) uptime = 0; fclose(f); }
    if (read_proc(pid, "stat", buf, sizeof buf) > 0 && (p = strrchr(buf, ')')))
        sscanf(p + 2, "%*c %*d %*d %*d %*d %*d %*u %*u %*u %*u %*u %*u %*u %*d %*d %*d %*d %*d %*d %llu", &start);
    return uptime - (double)start / sysconf(_SC_CLK_TCK);
}

/* Right after a start the child still runs its parent's program (same image, same command line)
 * until it has executed its own: that is waited for while the process is less than a second old. */
BOOL QueryFullProcessImageNameW(HANDLE process, uint32_t flags, uint16_t *buf, uint32_t *size)
{
    char exe[4096], parent[4096], line[4096], parent_line[4096];
    uint32_t pid = pid_of(process); ssize_t n = 0, len;
    (void)flags;
    for (;; usleep(10000)) {
        uint32_t ppid = (uint32_t)parent_pid(pid);
        if ((n = read_proc(pid, "exe", exe, sizeof exe)) <= 0) return 0;
        if (!ppid || read_proc(ppid, "exe", parent, sizeof parent) <= 0 || strcmp(exe, parent)) break;
        len = read_proc(pid, "cmdline", line, sizeof line);
        if (len != read_proc(ppid, "cmdline", parent_line, sizeof parent_line) || memcmp(line, parent_line, (size_t)len)
            || age(pid) > 1) break;
    }
    if ((uint32_t)n >= *size) return 0;
    *size = (uint32_t)utf16(exe, buf, (int)*size);
    return 1;
}

HANDLE CreateJobObjectW(void *attributes, const uint16_t *name)
{
    (void)attributes; (void)name;
    if (job_count == 64) return NULL;
    Job *job = calloc(1, sizeof(Job));
    job->magic = 0x4A4F4221;
    pthread_mutex_lock(&lock);
    jobs[job_count++] = job;
    pthread_mutex_unlock(&lock);
    return job;
}

static Job *job_of(HANDLE h)
{
    for (int i = 0; i < job_count; i++) if (jobs[i] == h) return jobs[i];
    return NULL;
}

/* JobObjectExtendedLimitInformation (9): LimitFlags at offset 16, KILL_ON_JOB_CLOSE 0x2000. */
BOOL SetInformationJobObject(HANDLE h, int infoClass, void *info, uint32_t length)
{
    Job *job = job_of(h);
    if (!job || infoClass != 9 || length < 20) return 0;
    job->kill_on_close = (*(uint32_t *)((char *)info + 16) & 0x2000) != 0;
    return 1;
}

BOOL AssignProcessToJobObject(HANDLE h, HANDLE process)
{
    Job *job = job_of(h);
    if (!job || !pid_of(process) || job->count == 256) return 0;
    job->pids[job->count++] = pid_of(process);
    return 1;
}

static void close_job(Job *job)
{
    if (job->kill_on_close)
        for (uint32_t i = 0; i < job->count; i++) kill((pid_t)job->pids[i], SIGTERM);
    job->count = 0;
}

BOOL CloseHandle(HANDLE h)
{
    Job *job = job_of(h);
    if (job) close_job(job);
    return job || pid_of(h);
}

/* The jobs close with the process that holds them. */
__attribute__((destructor)) static void close_jobs(void)
{
    for (int i = 0; i < job_count; i++) close_job(jobs[i]);
}

uint32_t GetCurrentThreadId(void) { return (uint32_t)syscall(SYS_gettid); }

uint64_t GetTickCount64(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return (uint64_t)t.tv_sec * 1000 + t.tv_nsec / 1000000;
}

/* ntdll: ProcessBasicInformation (0) gives the process id and its parent's. */
typedef struct { intptr_t exitStatus, peb, affinity, priority; uintptr_t pid, parentPid; } ProcessBasicInformation;

int32_t NtQueryInformationProcess(HANDLE process, int infoClass, ProcessBasicInformation *info, uint32_t length,
                                  uint32_t *returned)
{
    char buf[8]; uint32_t pid = pid_of(process); int ppid;
    if (infoClass != 0 || length < sizeof *info || !pid) return (int32_t)0xC0000003; /* STATUS_INVALID_INFO_CLASS */
    if (read_proc(pid, "stat", buf, sizeof buf) < 0) return (int32_t)0xC0000008; /* STATUS_INVALID_HANDLE */
    ppid = parent_pid(pid);
    memset(info, 0, sizeof *info);
    info->pid = pid;
    info->parentPid = (uintptr_t)ppid;
    if (returned) *returned = sizeof *info;
    return 0;
}
