// PLACEHOLDER: replaced by the real overlay.
namespace MicSoundboard;

internal sealed class CaptionOverlay : Form
{
    public void SetMic(string? text, bool final) { }
    public void SetVoice(string name, string? text) { }
    public void HideNow() { }
}
