/*
 * Stand-in for Windows' user32.dll, built as libuser32.so beside the host so that Mono's
 * DllImport("user32.dll") finds it. It keeps the registered hotkeys, the installed low-level
 * keyboard hooks, the key state and the windows' extended styles. StubKeyEvent is its keyboard:
 * a key going down or up reaches every installed hook and GetAsyncKeyState.
 */
#include <stdint.h>
#include <unistd.h>

typedef intptr_t (*HookProc)(int nCode, intptr_t wParam, intptr_t lParam);
typedef int (*EnumProc)(intptr_t hwnd, intptr_t lParam);

typedef struct { uint32_t vkCode, scanCode, flags, time; intptr_t dwExtraInfo; } KBDLLHOOKSTRUCT;
typedef struct { intptr_t hwnd; int id; uint32_t mods, vk; int used; } Hotkey;
typedef struct { intptr_t hwnd; int32_t exStyle; } WindowLong;

#define MAX_HOTKEYS 512
#define MAX_HOOKS 32
#define MAX_WINDOWS 1024
#define WH_KEYBOARD_LL 13
#define GWL_EXSTYLE (-20)
#define MOD_NOREPEAT 0x4000

static Hotkey hotkeys[MAX_HOTKEYS];
static HookProc hooks[MAX_HOOKS];
static WindowLong windows[MAX_WINDOWS];
static unsigned char keyDown[256], keyPressed[256];
static uint32_t ticks;

int RegisterHotKey(intptr_t hwnd, int id, uint32_t mods, uint32_t vk)
{
    int i, free = -1;
    mods &= ~MOD_NOREPEAT;
    for (i = 0; i < MAX_HOTKEYS; i++) {
        if (!hotkeys[i].used) { if (free < 0) free = i; continue; }
        /* A combination belongs to one registration at a time, as on Windows. */
        if (hotkeys[i].mods == mods && hotkeys[i].vk == vk) return 0;
        if (hotkeys[i].hwnd == hwnd && hotkeys[i].id == id) return 0;
    }
    if (free < 0) return 0;
    hotkeys[free] = (Hotkey){ hwnd, id, mods, vk, 1 };
    return 1;
}

int UnregisterHotKey(intptr_t hwnd, int id)
{
    for (int i = 0; i < MAX_HOTKEYS; i++)
        if (hotkeys[i].used && hotkeys[i].hwnd == hwnd && hotkeys[i].id == id) {
            hotkeys[i].used = 0;
            return 1;
        }
    return 0;
}

intptr_t SetWindowsHookExW(int idHook, HookProc proc, intptr_t hmod, uint32_t threadId)
{
    (void)hmod; (void)threadId;
    if (idHook != WH_KEYBOARD_LL || proc == 0) return 0;
    for (int i = 0; i < MAX_HOOKS; i++)
        if (hooks[i] == 0) { hooks[i] = proc; return i + 1; }
    return 0;
}

int UnhookWindowsHookEx(intptr_t hhk)
{
    if (hhk < 1 || hhk > MAX_HOOKS || hooks[hhk - 1] == 0) return 0;
    hooks[hhk - 1] = 0;
    return 1;
}

/* Every hook is called by StubKeyEvent in turn, so passing on has nothing left to do. */
intptr_t CallNextHookEx(intptr_t hhk, int nCode, intptr_t wParam, intptr_t lParam)
{
    (void)hhk; (void)nCode; (void)wParam; (void)lParam;
    return 0;
}

/* Bit 15: the key is down; bit 0: it was pressed since the previous call. */
short GetAsyncKeyState(int vk)
{
    if (vk < 0 || vk > 255) return 0;
    short state = (short)((keyDown[vk] ? 0x8000 : 0) | (keyPressed[vk] ? 1 : 0));
    keyPressed[vk] = 0;
    return state;
}

/* The keyboard: WM_KEYDOWN (0x100) or WM_KEYUP (0x101) to each installed hook. */
void StubKeyEvent(int vk, int down)
{
    if (vk < 0 || vk > 255) return;
    if (down) { keyDown[vk] = 1; keyPressed[vk] = 1; }
    else keyDown[vk] = 0;
    KBDLLHOOKSTRUCT info = { (uint32_t)vk, 0, down ? 0u : 0x80u, ++ticks, 0 };
    for (int i = 0; i < MAX_HOOKS; i++)
        if (hooks[i]) hooks[i](0, down ? 0x100 : 0x101, (intptr_t)&info);
}

static WindowLong *FindWindow(intptr_t hwnd, int create)
{
    WindowLong *free = 0;
    for (int i = 0; i < MAX_WINDOWS; i++) {
        if (windows[i].hwnd == hwnd) return &windows[i];
        if (!free && windows[i].hwnd == 0) free = &windows[i];
    }
    if (create && free) { free->hwnd = hwnd; free->exStyle = 0; return free; }
    return 0;
}

int32_t GetWindowLongW(intptr_t hwnd, int index)
{
    WindowLong *w = index == GWL_EXSTYLE ? FindWindow(hwnd, 0) : 0;
    return w ? w->exStyle : 0;
}

int32_t SetWindowLongW(intptr_t hwnd, int index, int32_t value)
{
    WindowLong *w = index == GWL_EXSTYLE && hwnd ? FindWindow(hwnd, 1) : 0;
    if (!w) return 0;
    int32_t old = w->exStyle;
    w->exStyle = value;
    return old;
}

int SetLayeredWindowAttributes(intptr_t hwnd, uint32_t key, unsigned char alpha, uint32_t flags)
{
    (void)key; (void)alpha; (void)flags;
    return hwnd != 0;
}

/* Mono's own driver shows, moves and focuses the windows; these only answer. */
int ShowWindow(intptr_t hwnd, int cmd) { (void)cmd; return hwnd != 0; }
int SetForegroundWindow(intptr_t hwnd) { return hwnd != 0; }
int ReleaseCapture(void) { return 1; }
intptr_t SendMessageW(intptr_t hwnd, unsigned msg, intptr_t w, intptr_t l)
{
    (void)hwnd; (void)msg; (void)w; (void)l;
    return 0;
}

/* No native top-level windows exist here beside Mono's own, so there is none to enumerate. */
int EnumWindows(EnumProc proc, intptr_t lParam) { (void)proc; (void)lParam; return 1; }
uint32_t GetWindowThreadProcessId(intptr_t hwnd, uint32_t *pid)
{
    (void)hwnd;
    if (pid) *pid = (uint32_t)getpid();
    return 0;
}
int IsWindowVisible(intptr_t hwnd) { (void)hwnd; return 0; }
