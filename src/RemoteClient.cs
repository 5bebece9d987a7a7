// PLACEHOLDER: replaced by the real client.
using System;
using System.Windows.Forms;

internal sealed class RemoteClient
{
    public RemoteClient(Control owner, Func<AudioEngine> engine, LiveBus bus, Action<string> status) { }
    public void Start(string url, string pin) { }
    public void Stop(string message) { }
}
