// Stands in for the Windows API of user32.dll on Linux: hotkeys, the low-level keyboard hook, GetLastInputInfo and
// PostMessageW. The keyboard is the X server of DISPLAY; messages go into Mono's Windows Forms queue.
#include <X11/XKBlib.h>
#include <X11/Xlib.h>
#include <X11/keysym.h>
#include <dlfcn.h>
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

#define WH_KEYBOARD_LL 13
#define WM_KEYDOWN 0x0100
#define WM_KEYUP 0x0101
#define WM_SYSKEYDOWN 0x0104
#define WM_SYSKEYUP 0x0105
#define WM_HOTKEY 0x0312
#define MOD_NOREPEAT 0x4000
#define ERROR_HOTKEY_ALREADY_REGISTERED 1409
#define ERROR_INVALID_PARAMETER 87
#define MAX_HOTKEYS 512
#define MAX_HOOKS 16

typedef intptr_t (*HOOKPROC)(int code, uintptr_t wParam, intptr_t lParam);
typedef struct { uint32_t vkCode, scanCode, flags, time; uintptr_t dwExtraInfo; } KBDLLHOOKSTRUCT;
typedef struct { uint32_t cbSize, dwTime; } LASTINPUTINFO;

static struct { void *hwnd; int id; unsigned mods, vk; } hotkeys[MAX_HOTKEYS];
static int hotkeyCount;
static HOOKPROC hooks[MAX_HOOKS];
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static int started;
static volatile uint32_t lastInput;
static unsigned char vkDown[256];

static uint32_t ticks(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return (uint32_t)(t.tv_sec * 1000 + t.tv_nsec / 1000000);
}

// The Mono embedding API, exported by the mono process that loaded this library.
static void *mono(const char *name) { return dlsym(RTLD_DEFAULT, name); }

// Returns the thread's MonoThread (NULL outside Mono).
static void *attach_to_mono(void)
{
    void *(*root)(void) = mono("mono_get_root_domain");
    void *(*attach)(void *) = mono("mono_thread_attach");
    return root && attach ? attach(root()) : NULL;
}

// PostMessage queues the message for the window through System.Windows.Forms.XplatUI.PostMessage. Its callers are
// managed code and the keyboard thread while attached.
int PostMessageW(void *hwnd, unsigned msg, uintptr_t wParam, intptr_t lParam)
{
    static void *method;
    void *(*invoke)(void *, void *, void **, void **) = mono("mono_runtime_invoke");
    if (!invoke) return 0;
    if (!method)
    {
        void *(*image_loaded)(const char *) = mono("mono_image_loaded");
        void *(*class_from_name)(void *, const char *, const char *) = mono("mono_class_from_name");
        void *(*method_from_name)(void *, const char *, int) = mono("mono_class_get_method_from_name");
        void *image = image_loaded("System.Windows.Forms");
        void *cls = image ? class_from_name(image, "System.Windows.Forms", "XplatUI") : NULL;
        method = cls ? method_from_name(cls, "PostMessage", 4) : NULL;
        if (!method) return 0;
    }
    int m = (int)msg;
    void *args[4] = {&hwnd, &m, &wParam, &lParam};
    void *exc = NULL;
    invoke(method, NULL, args, &exc);
    return exc == NULL;
}

// Windows virtual-key code of a keysym, 0 for keys the stand-in does not map.
static unsigned vk_of(KeySym s)
{
    if (s >= XK_a && s <= XK_z) return 'A' + (unsigned)(s - XK_a);
    if (s >= XK_0 && s <= XK_9) return '0' + (unsigned)(s - XK_0);
    if (s >= XK_F1 && s <= XK_F24) return 0x70 + (unsigned)(s - XK_F1);
    if (s >= XK_KP_0 && s <= XK_KP_9) return 0x60 + (unsigned)(s - XK_KP_0);
    switch (s)
    {
    case XK_KP_Multiply: return 0x6A;
    case XK_KP_Add: return 0x6B;
    case XK_KP_Subtract: return 0x6D;
    case XK_KP_Decimal: return 0x6E;
    case XK_KP_Divide: return 0x6F;
    case XK_Left: return 0x25;
    case XK_Up: return 0x26;
    case XK_Right: return 0x27;
    case XK_Down: return 0x28;
    case XK_Escape: return 0x1B;
    case XK_space: return 0x20;
    case XK_Return: case XK_KP_Enter: return 0x0D;
    case XK_BackSpace: return 0x08;
    case XK_Tab: return 0x09;
    case XK_Insert: return 0x2D;
    case XK_Delete: return 0x2E;
    case XK_Home: return 0x24;
    case XK_End: return 0x23;
    case XK_Prior: return 0x21;
    case XK_Next: return 0x22;
    case XK_Shift_L: return 0xA0;
    case XK_Shift_R: return 0xA1;
    case XK_Control_L: return 0xA2;
    case XK_Control_R: return 0xA3;
    case XK_Alt_L: return 0xA4;
    case XK_Alt_R: case XK_ISO_Level3_Shift: return 0xA5;
    }
    return 0;
}

static int is_modifier(unsigned vk) { return vk >= 0xA0 && vk <= 0xA5; }

// One key going down or up: the hooks see it first, then a key going down may fire a hotkey.
static void key_event(unsigned kc, unsigned vk, int down)
{
    uint32_t now = ticks();
    lastInput = now;
    vkDown[vk] = (unsigned char)down;
    int alt = vkDown[0xA4] || vkDown[0xA5], ctrl = vkDown[0xA2] || vkDown[0xA3], shift = vkDown[0xA0] || vkDown[0xA1];
    KBDLLHOOKSTRUCT k = {vk, kc - 8, (down ? 0 : 0x80) | (alt ? 0x20 : 0), now, 0};
    uintptr_t msg = alt && !ctrl ? (down ? WM_SYSKEYDOWN : WM_SYSKEYUP) : (down ? WM_KEYDOWN : WM_KEYUP);

    HOOKPROC procs[MAX_HOOKS];
    pthread_mutex_lock(&lock);
    memcpy(procs, hooks, sizeof procs);
    pthread_mutex_unlock(&lock);
    intptr_t swallowed = 0;
    for (int i = 0; i < MAX_HOOKS; i++)
        if (procs[i]) swallowed |= procs[i](0, msg, (intptr_t)&k);
    if (!down || swallowed) return;

    unsigned mods = (alt ? 1 : 0) | (ctrl ? 2 : 0) | (shift ? 4 : 0);
    void *hwnd = NULL;
    int id = 0;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < hotkeyCount; i++)
        if (hotkeys[i].vk == vk && hotkeys[i].mods == mods) { hwnd = hotkeys[i].hwnd; id = hotkeys[i].id; break; }
    pthread_mutex_unlock(&lock);
    if (hwnd) PostMessageW(hwnd, WM_HOTKEY, (uintptr_t)id, (intptr_t)(mods | vk << 16));
}

// Polls the X keymap every 5 ms (a plain "xdotool key" holds a key about 6 ms). Within one poll, modifiers going
// down come first and modifiers going up last.
static void *keyboard(void *arg)
{
    (void)arg;
    Display *d = XOpenDisplay(NULL);
    if (!d) return NULL;
    void (*detach)(void *) = mono("mono_thread_detach");
    unsigned vks[256] = {0};
    for (int kc = 8; kc < 256; kc++)
    {
        KeySym numLocked = XkbKeycodeToKeysym(d, (KeyCode)kc, 0, 1);
        vks[kc] = (numLocked >= XK_KP_0 && numLocked <= XK_KP_9) || numLocked == XK_KP_Decimal
            ? vk_of(numLocked) : vk_of(XkbKeycodeToKeysym(d, (KeyCode)kc, 0, 0));
    }
    char prev[32], cur[32];
    XQueryKeymap(d, prev);
    for (;;)
    {
        usleep(5000);
        XQueryKeymap(d, cur);
        if (!memcmp(cur, prev, sizeof cur)) continue;
        // The thread joins the runtime only while it calls into it, so Mono's shutdown never waits for it.
        void *thread = attach_to_mono();
        for (int pass = 0; pass < 3; pass++)
            for (unsigned kc = 8; kc < 256; kc++)
            {
                int down = cur[kc >> 3] >> (kc & 7) & 1;
                if (!vks[kc] || down == (prev[kc >> 3] >> (kc & 7) & 1)) continue;
                int mod = is_modifier(vks[kc]);
                if ((pass == 0 && mod && down) || (pass == 1 && !mod) || (pass == 2 && mod && !down))
                    key_event(kc, vks[kc], down);
            }
        if (thread && detach) detach(thread);
        memcpy(prev, cur, sizeof prev);
    }
}

// Called with the lock held.
static void start_keyboard(void)
{
    if (started) return;
    started = 1;
    lastInput = ticks();
    pthread_t t;
    if (pthread_create(&t, NULL, keyboard, NULL) == 0) pthread_detach(t);
}

int RegisterHotKey(void *hwnd, int id, unsigned mods, unsigned vk)
{
    mods &= ~MOD_NOREPEAT;
    pthread_mutex_lock(&lock);
    int ok = hotkeyCount < MAX_HOTKEYS;
    for (int i = 0; i < hotkeyCount; i++)
        if ((hotkeys[i].mods == mods && hotkeys[i].vk == vk) || (hotkeys[i].hwnd == hwnd && hotkeys[i].id == id))
            ok = 0;
    if (ok)
    {
        hotkeys[hotkeyCount].hwnd = hwnd;
        hotkeys[hotkeyCount].id = id;
        hotkeys[hotkeyCount].mods = mods;
        hotkeys[hotkeyCount++].vk = vk;
        start_keyboard();
    }
    pthread_mutex_unlock(&lock);
    if (!ok) errno = ERROR_HOTKEY_ALREADY_REGISTERED;   // what Marshal.GetLastWin32Error reads under Mono
    return ok;
}

int UnregisterHotKey(void *hwnd, int id)
{
    int found = 0;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < hotkeyCount; i++)
        if (hotkeys[i].hwnd == hwnd && hotkeys[i].id == id) { hotkeys[i] = hotkeys[--hotkeyCount]; found = 1; break; }
    pthread_mutex_unlock(&lock);
    return found;
}

int GetLastInputInfo(LASTINPUTINFO *info)
{
    info->dwTime = lastInput ? lastInput : ticks();
    return 1;
}

// Only WH_KEYBOARD_LL; the handle is the slot number plus one.
void *SetWindowsHookExW(int idHook, HOOKPROC proc, void *hMod, unsigned threadId)
{
    (void)hMod;
    (void)threadId;
    intptr_t handle = 0;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < MAX_HOOKS && idHook == WH_KEYBOARD_LL && proc && !handle; i++)
        if (!hooks[i]) { hooks[i] = proc; handle = i + 1; start_keyboard(); }
    pthread_mutex_unlock(&lock);
    if (!handle) errno = ERROR_INVALID_PARAMETER;
    return (void *)handle;
}

int UnhookWindowsHookEx(void *hook)
{
    intptr_t i = (intptr_t)hook - 1;
    if (i < 0 || i >= MAX_HOOKS) return 0;
    pthread_mutex_lock(&lock);
    int ok = hooks[i] != NULL;
    hooks[i] = NULL;
    pthread_mutex_unlock(&lock);
    return ok;
}

// Every hook is called by the stand-in itself, so there is no next hook to call.
intptr_t CallNextHookEx(void *hook, int code, uintptr_t wParam, intptr_t lParam)
{
    (void)hook;
    (void)code;
    (void)wParam;
    (void)lParam;
    return 0;
}
