// PLACEHOLDER: replaced by the real hook.
namespace MicSoundboard;

internal sealed class ChordHook : IDisposable
{
    public sealed record Config(List<(Hotkey Hk, int Id)> Chords, int Version);
    public ChordHook(IntPtr hwnd) { }
    public bool Running => false;
    public int LastCall => 0;
    public void Configure(Config? config) { }
    public void Reinstall() { }
    public void Dispose() { }
}
