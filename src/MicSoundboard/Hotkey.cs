using System.Text.Json.Serialization;

namespace MicSoundboard;

/// <summary>
/// A key combo (Modifiers + Key) or a chord (hold HoldKey, then press Key). Modifiers holds the
/// MOD_ALT / MOD_CONTROL / MOD_SHIFT bits of RegisterHotKey; Key and HoldKey are Keys values.
/// </summary>
internal sealed class Hotkey
{
    public uint Modifiers { get; set; }
    public int Key { get; set; }
    /// <summary>The key held down for a chord; 0 for a plain combo.</summary>
    public int HoldKey { get; set; }

    [JsonIgnore] public bool IsChord => HoldKey != 0;

    public bool Same(Hotkey? other) =>
        other != null && other.Modifiers == Modifiers && other.Key == Key && other.HoldKey == HoldKey;

    // "Ctrl+Numpad1", or for a chord "Numpad0 + Numpad1".
    public override string ToString()
    {
        var mods = "";
        if ((Modifiers & 0x0002) != 0) mods += "Ctrl+";
        if ((Modifiers & 0x0001) != 0) mods += "Alt+";
        if ((Modifiers & 0x0004) != 0) mods += "Shift+";
        return IsChord ? $"{mods}{KeyName(HoldKey)} + {KeyName(Key)}" : mods + KeyName(Key);
    }

    private static string KeyName(int key)
    {
        var k = (Keys)key;
        if (k is >= Keys.D0 and <= Keys.D9) return ((char)('0' + (k - Keys.D0))).ToString();
        var name = k.ToString();
        return name.StartsWith("NumPad", StringComparison.Ordinal) ? "Numpad" + name.Substring(6) : name;
    }
}
