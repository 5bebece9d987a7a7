using System.Runtime.InteropServices;

namespace MicSoundboard;

/// <summary>
/// Low-level keyboard hook for chords (hold one key, then press another), which RegisterHotKey can't
/// express. A chord posts WM_CHORD (wParam the chord's id, lParam the config version) to the window
/// and its keys are swallowed.
/// </summary>
internal sealed class ChordHook : IDisposable
{
    public sealed record Config(List<(Hotkey Hk, int Id)> Chords, int Version);

    private const int WH_KEYBOARD_LL = 13;
    private const int WM_KEYDOWN = 0x0100;
    private const int WM_SYSKEYDOWN = 0x0104;
    private const int WM_CHORD = 0x8051;
    private const int VK_LSHIFT = 0xA0;
    private const int VK_RSHIFT = 0xA1;
    private const int VK_LCONTROL = 0xA2;
    private const int VK_RCONTROL = 0xA3;
    private const int VK_LMENU = 0xA4;
    private const int VK_RMENU = 0xA5;
    private const uint MOD_ALT = 0x0001;
    private const uint MOD_CONTROL = 0x0002;
    private const uint MOD_SHIFT = 0x0004;

    private delegate IntPtr LowLevelKeyboardProc(int nCode, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr SetWindowsHookExW(int idHook, LowLevelKeyboardProc proc, IntPtr hMod, uint threadId);

    [DllImport("user32.dll")]
    private static extern bool UnhookWindowsHookEx(IntPtr hook);

    [DllImport("user32.dll")]
    private static extern IntPtr CallNextHookEx(IntPtr hook, int nCode, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern bool PostMessageW(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

    private readonly IntPtr hwnd;
    // The native side only holds a pointer to the delegate, so this field keeps it from being collected.
    private readonly LowLevelKeyboardProc proc;
    private IntPtr hook;
    // Replaced as a whole and never changed after, so the hook's thread reads it without a lock.
    private volatile Config? config;
    private volatile int lastCall;
    // Which keys are down and which downs were swallowed as a chord key, seen by the hook alone.
    private readonly bool[] down = new bool[256];
    private readonly bool[] swallowed = new bool[256];

    public ChordHook(IntPtr hwnd)
    {
        this.hwnd = hwnd;
        proc = OnKey;
    }

    public bool Running => hook != IntPtr.Zero;

    /// <summary>Environment.TickCount of the hook's last call, or of its install.</summary>
    public int LastCall => lastCall;

    /// <summary>With chords the hook is installed; null removes it.</summary>
    public void Configure(Config? config)
    {
        this.config = config;
        if (config == null)
        {
            Unhook();
        }
        else if (hook == IntPtr.Zero)
        {
            // Keys that went up while the hook was out were never seen, so the old state is dropped.
            Array.Clear(down, 0, down.Length);
            Array.Clear(swallowed, 0, swallowed.Length);
            Hook();
        }
    }

    /// <summary>Hooks again, in case Windows dropped the hook; does nothing while it isn't running.</summary>
    public void Reinstall()
    {
        if (hook == IntPtr.Zero) return;
        Unhook();
        Hook();
    }

    public void Dispose()
    {
        config = null;
        Unhook();
    }

    private void Hook()
    {
        lastCall = Environment.TickCount;
        hook = SetWindowsHookExW(WH_KEYBOARD_LL, proc, Marshal.GetHINSTANCE(typeof(ChordHook).Module), 0);
    }

    private void Unhook()
    {
        if (hook != IntPtr.Zero) UnhookWindowsHookEx(hook);
        hook = IntPtr.Zero;
    }

    // Windows calls this for every key going down (repeats too) or up. It only reads the config and posts
    // messages, so it is safe on whatever thread the hook runs.
    private IntPtr OnKey(int nCode, IntPtr wParam, IntPtr lParam)
    {
        lastCall = Environment.TickCount;
        var cfg = config;
        if (nCode < 0 || cfg == null) return CallNextHookEx(hook, nCode, wParam, lParam);

        var vk = Marshal.ReadInt32(lParam) & 0xFF;   // KBDLLHOOKSTRUCT.vkCode
        var isDown = (int)wParam is WM_KEYDOWN or WM_SYSKEYDOWN;
        var wasDown = down[vk];
        down[vk] = isDown;

        if (isDown)
        {
            uint mods = 0;
            if (down[VK_LMENU] || down[VK_RMENU]) mods |= MOD_ALT;
            if (down[VK_LCONTROL] || down[VK_RCONTROL]) mods |= MOD_CONTROL;
            if (down[VK_LSHIFT] || down[VK_RSHIFT]) mods |= MOD_SHIFT;
            foreach (var (hk, id) in cfg.Chords)
            {
                if (hk.Key != vk || !down[hk.HoldKey & 0xFF] || hk.Modifiers != mods) continue;
                // A held chord key repeats its down; only the first press fires.
                if (!wasDown) PostMessageW(hwnd, WM_CHORD, (IntPtr)id, (IntPtr)cfg.Version);
                swallowed[vk] = true;
                return (IntPtr)1;
            }
        }
        else if (swallowed[vk])
        {
            swallowed[vk] = false;
            return (IntPtr)1;
        }

        // A chord's hold key does nothing on its own while the chord is configured.
        foreach (var (hk, _) in cfg.Chords)
            if (hk.HoldKey == vk) return (IntPtr)1;
        return CallNextHookEx(hook, nCode, wParam, lParam);
    }
}
