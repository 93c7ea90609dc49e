/*
 * Stand-in for Windows user32.dll, used only to run and test the launcher on Linux
 * under Mono. Built by native.targets as libuser32.dll.so beside Launcher.dll; Mono
 * maps [DllImport("user32.dll")] to that file in the declaring assembly's folder.
 *
 * It answers as a Windows desktop with no game windows: nothing is enumerated, no
 * handle is a window, window calls fail, SendMessageTimeout fails. Hot keys are kept
 * in a small table so RegisterHotKey / UnregisterHotKey behave as on Windows.
 *
 * Types follow the C# declarations: bool = 4-byte BOOL, IntPtr = pointer, uint =
 * 32-bit, StringBuilder with CharSet.Unicode = UTF-16 buffer. Exports use the exact
 * names declared in C#: Mono finds those first (for CharSet.Unicode it tries a
 * "W"-suffixed name first, for CharSet.Auto, which is Ansi on Linux, it tries the
 * plain name and then an "A" suffix).
 */
#include <stdint.h>
#include <pthread.h>

typedef int BOOL;
typedef void *HWND;
typedef intptr_t LPARAM, WPARAM, LRESULT;
typedef uint16_t WCHAR;
typedef BOOL (*ENUMPROC)(HWND, LPARAM);

#define TRUE 1
#define FALSE 0
#define EXPORT __attribute__((visibility("default")))

typedef struct { int left, top, right, bottom; } RECT;

/* Windows enumeration: there are no top-level or child windows. */
EXPORT BOOL EnumWindows(ENUMPROC cb, LPARAM lp) { (void)cb; (void)lp; return TRUE; }
EXPORT BOOL EnumChildWindows(HWND h, ENUMPROC cb, LPARAM lp) { (void)h; (void)cb; (void)lp; return TRUE; }

/* No handle names a window. */
EXPORT BOOL IsWindow(HWND h) { (void)h; return FALSE; }
EXPORT BOOL IsWindowVisible(HWND h) { (void)h; return FALSE; }
EXPORT BOOL IsIconic(HWND h) { (void)h; return FALSE; }
EXPORT BOOL ShowWindow(HWND h, int cmd) { (void)h; (void)cmd; return FALSE; }
EXPORT BOOL SetForegroundWindow(HWND h) { (void)h; return FALSE; }
EXPORT BOOL SetWindowPos(HWND h, HWND after, int x, int y, int cx, int cy, uint32_t flags)
{
    (void)h; (void)after; (void)x; (void)y; (void)cx; (void)cy; (void)flags;
    return FALSE;
}

EXPORT BOOL GetWindowRect(HWND h, RECT *r)
{
    (void)h;
    if (r) r->left = r->top = r->right = r->bottom = 0;
    return FALSE;
}

EXPORT uint32_t GetWindowThreadProcessId(HWND h, uint32_t *pid)
{
    (void)h;
    if (pid) *pid = 0;
    return 0;
}

static int empty_text(WCHAR *buf, int max)
{
    if (buf && max > 0) buf[0] = 0;
    return 0;
}
EXPORT int GetWindowTextW(HWND h, WCHAR *buf, int max) { (void)h; return empty_text(buf, max); }
EXPORT int GetClassNameW(HWND h, WCHAR *buf, int max) { (void)h; return empty_text(buf, max); }

EXPORT HWND GetForegroundWindow(void) { return 0; }
EXPORT HWND GetWindow(HWND h, uint32_t cmd) { (void)h; (void)cmd; return 0; }

/* Hot keys: a registration is the pair (hwnd, id); registering it twice fails. */
#define MAX_HOTKEYS 64
static struct { HWND hwnd; int id; int used; } hotkeys[MAX_HOTKEYS];
static pthread_mutex_t hotkey_lock = PTHREAD_MUTEX_INITIALIZER;

static int hotkey_find(HWND h, int id)
{
    for (int i = 0; i < MAX_HOTKEYS; i++)
        if (hotkeys[i].used && hotkeys[i].hwnd == h && hotkeys[i].id == id) return i;
    return -1;
}

EXPORT BOOL RegisterHotKey(HWND h, int id, uint32_t mods, uint32_t vk)
{
    (void)mods; (void)vk;
    BOOL ok = FALSE;
    pthread_mutex_lock(&hotkey_lock);
    if (hotkey_find(h, id) < 0) {
        for (int i = 0; i < MAX_HOTKEYS; i++) {
            if (!hotkeys[i].used) {
                hotkeys[i].hwnd = h; hotkeys[i].id = id; hotkeys[i].used = 1;
                ok = TRUE;
                break;
            }
        }
    }
    pthread_mutex_unlock(&hotkey_lock);
    return ok;
}

EXPORT BOOL UnregisterHotKey(HWND h, int id)
{
    pthread_mutex_lock(&hotkey_lock);
    int i = hotkey_find(h, id);
    if (i >= 0) hotkeys[i].used = 0;
    pthread_mutex_unlock(&hotkey_lock);
    return i >= 0;
}

/* Messages: there is no window to receive them. */
EXPORT LRESULT SendMessageTimeout(HWND h, int msg, WPARAM w, void *l, uint32_t flags, uint32_t timeout, intptr_t *result)
{
    (void)h; (void)msg; (void)w; (void)l; (void)flags; (void)timeout;
    if (result) *result = 0;
    return 0; /* failed (no such window / timed out) */
}

/* The message filter always accepts the change. */
EXPORT BOOL ChangeWindowMessageFilterEx(HWND h, uint32_t msg, uint32_t action, void *change)
{
    (void)h; (void)msg; (void)action; (void)change;
    return TRUE;
}
