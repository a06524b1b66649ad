/*
 * Stand-in for the Windows API (user32 and ole32) on machines without Windows.
 * It is not Windows: it keeps a table of top-level windows in z-order and answers the
 * calls that the agent and the PowerPoint stand-in make, so that their code runs unchanged.
 * Built twice from this file, as libuser32.so and libole32.so, where Mono finds them.
 * It also stands in for a clicker: when WIN32_STANDIN_KEYBOARD names a file or FIFO, a thread reads
 * one virtual-key code a line from it and sends each through the low-level keyboard hooks, and a
 * key-down that no hook swallows on to the foreground window's procedure.
 */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

typedef void *HWND;
typedef uint16_t WCHAR;
typedef intptr_t (*WNDPROC)(HWND, uint32_t, uintptr_t, intptr_t);

typedef struct {
    uint32_t style;
    WNDPROC lpfnWndProc;
    int cbClsExtra, cbWndExtra;
    void *hInstance, *hIcon, *hCursor, *hbrBackground;
    const WCHAR *lpszMenuName;
    const WCHAR *lpszClassName;
} WNDCLASSW;

typedef struct { int32_t left, top, right, bottom; } RECT;
typedef intptr_t (*HOOKPROC)(int, uintptr_t, intptr_t);
typedef struct { uint32_t vkCode, scanCode, flags, time; uintptr_t dwExtraInfo; } KBDLLHOOKSTRUCT;

#define MAX_CLASSES 64
#define MAX_WINDOWS 4096
#define CLASS_LEN 128
#define HANDLE_BASE 0x10000
#define HANDLE_STEP 0x10

#define SWP_NOSIZE 0x1
#define SWP_NOMOVE 0x2
#define SWP_NOZORDER 0x4
#define SWP_NOACTIVATE 0x10
#define SWP_SHOWWINDOW 0x40
#define SWP_HIDEWINDOW 0x80
#define WS_VISIBLE 0x10000000
#define WS_EX_TOPMOST 0x8
#define GWL_EXSTYLE (-20)
#define GW_HWNDFIRST 0
#define GW_HWNDNEXT 2
#define GW_HWNDPREV 3
#define WH_KEYBOARD_LL 13
#define WM_KEYDOWN 0x100
#define WM_KEYUP 0x101
#define MAX_HOOKS 16

typedef struct { WCHAR name[CLASS_LEN]; WNDPROC proc; } Class;

typedef struct {
    intptr_t handle;
    WCHAR cls[CLASS_LEN];
    WNDPROC proc;
    RECT rect;
    int visible, topmost, alive, ours;
} Window;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static Class classes[MAX_CLASSES];
static int class_count;
static Window windows[MAX_WINDOWS];
static int window_count;
static int zorder[MAX_WINDOWS]; /* indexes into windows[], front first; live windows only */
static int z_count;
static intptr_t foreground;
static HOOKPROC hooks[MAX_HOOKS]; /* index + 1 is the hook's handle */
static int keyboard_started;

static void wcopy(WCHAR *dst, const WCHAR *src)
{
    int i = 0;
    for (; src && src[i] && i < CLASS_LEN - 1; i++) dst[i] = src[i];
    dst[i] = 0;
}

static int wequal(const WCHAR *a, const WCHAR *b)
{
    for (; *a && *a == *b; a++, b++) {}
    return *a == *b;
}

static int z_position(int w)
{
    for (int i = 0; i < z_count; i++) if (zorder[i] == w) return i;
    return -1;
}

static void z_remove(int w)
{
    int at = z_position(w);
    if (at < 0) return;
    memmove(&zorder[at], &zorder[at + 1], (size_t)(z_count - at - 1) * sizeof(int));
    z_count--;
}

static void z_insert(int w, int at)
{
    memmove(&zorder[at + 1], &zorder[at], (size_t)(z_count - at) * sizeof(int));
    zorder[at] = w;
    z_count++;
}

/* The top of the window's band: topmost windows stand before all others. */
static void z_front(int w)
{
    int at = 0;
    z_remove(w);
    if (!windows[w].topmost) while (at < z_count && windows[zorder[at]].topmost) at++;
    z_insert(w, at);
}

/* A nonzero handle not made here is a live visible window of another process, at the bottom. */
static int find(HWND h)
{
    intptr_t handle = (intptr_t)h;
    if (handle == 0) return -1;
    for (int i = 0; i < window_count; i++) if (windows[i].handle == handle) return i;
    if (window_count == MAX_WINDOWS) return -1;
    Window *w = &windows[window_count];
    memset(w, 0, sizeof(*w));
    w->handle = handle;
    w->visible = w->alive = 1;
    z_insert(window_count, z_count);
    return window_count++;
}

static int live(HWND h)
{
    int w = find(h);
    return w >= 0 && windows[w].alive ? w : -1;
}

uint16_t RegisterClassW(const WNDCLASSW *wc)
{
    pthread_mutex_lock(&lock);
    uint16_t atom = 0;
    if (class_count < MAX_CLASSES && wc && wc->lpszClassName) {
        wcopy(classes[class_count].name, wc->lpszClassName);
        classes[class_count].proc = wc->lpfnWndProc;
        atom = (uint16_t)(0xC000 + class_count++);
    }
    pthread_mutex_unlock(&lock);
    return atom;
}

HWND CreateWindowExW(uint32_t exStyle, const WCHAR *className, const WCHAR *windowName, uint32_t style,
                     int x, int y, int width, int height, HWND parent, void *menu, void *instance, void *param)
{
    (void)windowName; (void)parent; (void)menu; (void)instance; (void)param;
    pthread_mutex_lock(&lock);
    HWND result = 0;
    if (window_count < MAX_WINDOWS) {
        Window *w = &windows[window_count];
        memset(w, 0, sizeof(*w));
        if ((uintptr_t)className < 0x10000) {
            int c = (int)((uintptr_t)className - 0xC000);
            if (c >= 0 && c < class_count) { wcopy(w->cls, classes[c].name); w->proc = classes[c].proc; }
        } else {
            wcopy(w->cls, className);
            for (int c = 0; c < class_count; c++) if (wequal(classes[c].name, className)) w->proc = classes[c].proc;
        }
        w->handle = HANDLE_BASE + HANDLE_STEP * (intptr_t)window_count;
        w->rect = (RECT){ x, y, x + width, y + height };
        w->visible = (style & WS_VISIBLE) != 0;
        w->topmost = (exStyle & WS_EX_TOPMOST) != 0;
        w->alive = w->ours = 1;
        z_front(window_count);
        foreground = w->handle;
        result = (HWND)w->handle;
        window_count++;
    }
    pthread_mutex_unlock(&lock);
    return result;
}

int DestroyWindow(HWND h)
{
    pthread_mutex_lock(&lock);
    int w = live(h), ok = w >= 0 && windows[w].ours;
    if (ok) {
        windows[w].alive = 0;
        z_remove(w);
        if (foreground == windows[w].handle) foreground = z_count > 0 ? windows[zorder[0]].handle : 0;
    }
    pthread_mutex_unlock(&lock);
    return ok;
}

int IsWindow(HWND h)
{
    pthread_mutex_lock(&lock);
    int ok = live(h) >= 0;
    pthread_mutex_unlock(&lock);
    return ok;
}

int IsWindowVisible(HWND h)
{
    pthread_mutex_lock(&lock);
    int w = live(h), ok = w >= 0 && windows[w].visible;
    pthread_mutex_unlock(&lock);
    return ok;
}

HWND GetForegroundWindow(void)
{
    pthread_mutex_lock(&lock);
    HWND h = (HWND)foreground;
    pthread_mutex_unlock(&lock);
    return h;
}

HWND FindWindowW(const WCHAR *className, const WCHAR *windowName)
{
    (void)windowName;
    pthread_mutex_lock(&lock);
    HWND h = 0;
    for (int i = 0; i < z_count && !h; i++)
        if (!className || wequal(windows[zorder[i]].cls, className)) h = (HWND)windows[zorder[i]].handle;
    pthread_mutex_unlock(&lock);
    return h;
}

int GetWindowRect(HWND h, RECT *rect)
{
    pthread_mutex_lock(&lock);
    int w = live(h);
    if (w >= 0 && rect) *rect = windows[w].rect;
    pthread_mutex_unlock(&lock);
    return w >= 0;
}

int SetWindowPos(HWND h, HWND after, int x, int y, int cx, int cy, uint32_t flags)
{
    pthread_mutex_lock(&lock);
    int w = live(h);
    if (w >= 0) {
        Window *win = &windows[w];
        if (!(flags & SWP_NOMOVE)) {
            win->rect.right += x - win->rect.left; win->rect.bottom += y - win->rect.top;
            win->rect.left = x; win->rect.top = y;
        }
        if (!(flags & SWP_NOSIZE)) { win->rect.right = win->rect.left + cx; win->rect.bottom = win->rect.top + cy; }
        if (flags & SWP_SHOWWINDOW) win->visible = 1;
        if (flags & SWP_HIDEWINDOW) win->visible = 0;
        if (!(flags & SWP_NOZORDER)) {
            intptr_t a = (intptr_t)after;
            if (a == 0) z_front(w);                                   /* HWND_TOP */
            else if (a == 1) { win->topmost = 0; z_remove(w); z_insert(w, z_count); } /* HWND_BOTTOM */
            else if (a == -1) { win->topmost = 1; z_front(w); }       /* HWND_TOPMOST */
            else if (a == -2) { win->topmost = 0; z_front(w); }       /* HWND_NOTOPMOST */
            else {
                int other = live(after);
                if (other >= 0 && other != w) {
                    z_remove(w);
                    win->topmost = windows[other].topmost;
                    z_insert(w, z_position(other) + 1);
                }
            }
        }
        if (!(flags & SWP_NOACTIVATE)) foreground = win->handle;
    }
    pthread_mutex_unlock(&lock);
    return w >= 0;
}

HWND GetWindow(HWND h, uint32_t cmd)
{
    pthread_mutex_lock(&lock);
    HWND result = 0;
    if (cmd == GW_HWNDFIRST) {
        if (z_count > 0) result = (HWND)windows[zorder[0]].handle;
    } else {
        int w = live(h), at = w >= 0 ? z_position(w) : -1;
        if (at >= 0 && cmd == GW_HWNDNEXT && at + 1 < z_count) result = (HWND)windows[zorder[at + 1]].handle;
        if (at > 0 && cmd == GW_HWNDPREV) result = (HWND)windows[zorder[at - 1]].handle;
    }
    pthread_mutex_unlock(&lock);
    return result;
}

int32_t GetWindowLongW(HWND h, int index)
{
    pthread_mutex_lock(&lock);
    int w = live(h);
    int32_t value = (w >= 0 && index == GWL_EXSTYLE && windows[w].topmost) ? WS_EX_TOPMOST : 0;
    pthread_mutex_unlock(&lock);
    return value;
}

/* ole32: keeps the thread's message filter (with a reference, as COM does) and hands back the
 * previous one, whose reference passes to the caller. */
typedef struct { struct { void *query; uint32_t (*add_ref)(void *); uint32_t (*release)(void *); } *vtbl; } IUnknown;

static IUnknown *message_filter;

int32_t CoRegisterMessageFilter(IUnknown *filter, IUnknown **previous)
{
    pthread_mutex_lock(&lock);
    if (filter) filter->vtbl->add_ref(filter);
    if (previous) *previous = message_filter;
    else if (message_filter) message_filter->vtbl->release(message_filter);
    message_filter = filter;
    pthread_mutex_unlock(&lock);
    return 0;
}

/* Sends one key through the hooks, newest first; zero from a hook passes the key on. */
static int through_hooks(uintptr_t message, KBDLLHOOKSTRUCT *key)
{
    HOOKPROC chain[MAX_HOOKS];
    int n = 0;
    pthread_mutex_lock(&lock);
    for (int i = MAX_HOOKS - 1; i >= 0; i--) if (hooks[i]) chain[n++] = hooks[i];
    pthread_mutex_unlock(&lock);
    for (int i = 0; i < n; i++) if (chain[i](0, message, (intptr_t)key) != 0) return 1;
    return 0;
}

static void press(uint32_t vk)
{
    KBDLLHOOKSTRUCT key = { vk, 0, 0, (uint32_t)time(NULL), 0 };
    if (!through_hooks(WM_KEYDOWN, &key)) {
        WNDPROC proc = 0;
        intptr_t target = 0;
        pthread_mutex_lock(&lock);
        int w = foreground ? live((HWND)foreground) : -1;
        if (w >= 0) { proc = windows[w].proc; target = windows[w].handle; }
        pthread_mutex_unlock(&lock);
        if (proc) proc((HWND)target, WM_KEYDOWN, vk, 0);
    }
    key.flags = 0x80; /* LLKHF_UP */
    through_hooks(WM_KEYUP, &key);
}

/* The clicker: follows the file like tail -f, one virtual-key code (decimal or 0x hex) a line. */
static void *keyboard(void *path)
{
    FILE *in = fopen((const char *)path, "r");
    char line[64];
    if (!in) { free(path); return 0; }
    for (;;) {
        if (fgets(line, sizeof line, in)) {
            long vk = strtol(line, 0, 0);
            if (vk > 0 && vk < 256) press((uint32_t)vk);
        } else {
            /* Once no hook is left (the program removed its own at exit), the clicker ends. */
            pthread_mutex_lock(&lock);
            int any = 0;
            for (int i = 0; i < MAX_HOOKS; i++) any |= hooks[i] != 0;
            if (!any) keyboard_started = 0;
            pthread_mutex_unlock(&lock);
            if (!any) break;
            clearerr(in);
            usleep(20000);
        }
    }
    fclose(in);
    free(path);
    return 0;
}

intptr_t SetWindowsHookExW(int id, HOOKPROC proc, void *module, uint32_t thread)
{
    (void)module; (void)thread;
    intptr_t handle = 0;
    pthread_mutex_lock(&lock);
    for (int i = 0; id == WH_KEYBOARD_LL && proc && i < MAX_HOOKS && !handle; i++)
        if (!hooks[i]) { hooks[i] = proc; handle = i + 1; }
    const char *path = getenv("WIN32_STANDIN_KEYBOARD");
    if (handle && path && *path && !keyboard_started) {
        pthread_t reader;
        keyboard_started = pthread_create(&reader, 0, keyboard, strdup(path)) == 0;
        if (keyboard_started) pthread_detach(reader);
    }
    pthread_mutex_unlock(&lock);
    return handle;
}

int UnhookWindowsHookEx(intptr_t hook)
{
    pthread_mutex_lock(&lock);
    int ok = hook >= 1 && hook <= MAX_HOOKS && hooks[hook - 1];
    if (ok) hooks[hook - 1] = 0;
    pthread_mutex_unlock(&lock);
    return ok;
}

intptr_t CallNextHookEx(intptr_t hook, int code, uintptr_t wParam, intptr_t lParam)
{
    (void)hook; (void)code; (void)wParam; (void)lParam;
    return 0;
}
