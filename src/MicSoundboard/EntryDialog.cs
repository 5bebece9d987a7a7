// PLACEHOLDER: replaced by the real dialog.
namespace MicSoundboard;

internal sealed class EntryDialog : Form
{
    public EntryDialog(SoundEntry entry, ServerOptions? options, Func<Task<ServerOptions>> refresh, bool isNew) { }
}
