using System;
using System.IO;
using System.Net.WebSockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

// "Allow remote sounds": a link to the server's remote endpoint paired by the PIN. The pads that the
// web page's Remote tab sends are played through the engine under "remote:<pad>" ids.
internal sealed class RemoteClient
{
    private readonly Control owner;
    private readonly Func<AudioEngine> engine;
    private readonly Action<string> status;
    private CancellationTokenSource cts;   // the running loop's; null while stopped
    private string url, pin;

    public RemoteClient(Control owner, Func<AudioEngine> engine, LiveBus bus, Action<string> status)
    {
        this.owner = owner;
        this.engine = engine;
        this.status = status;
    }

    public void Start(string url, string pin)
    {
        if (cts != null && url == this.url && pin == this.pin) return;
        Cancel();
        this.url = url;
        this.pin = pin;
        var run = cts = new CancellationTokenSource();
        var uri = CassieHttp.WsUri(url, "/api/remote?pin=" + Uri.EscapeDataString(pin));
        Task.Run(() => RunAsync(uri, pin, run));
    }

    public void Stop(string message)
    {
        Cancel();
        status(message);
    }

    // Cancelling aborts the pending connect or receive, which closes the socket.
    private void Cancel()
    {
        if (cts == null) return;
        cts.Cancel();
        cts = null;
    }

    // Runs a on the UI thread, unless the loop run has been stopped or replaced by then, so a late
    // message or pad of an old link is dropped.
    private void Post(CancellationTokenSource run, Action a)
    {
        try { if (owner.IsHandleCreated && !owner.IsDisposed) owner.BeginInvoke((Action)(() => { if (cts == run) a(); })); }
        catch { }
    }

    private async Task RunAsync(Uri uri, string pin, CancellationTokenSource run)
    {
        var ct = run.Token;
        int failures = 0;
        try
        {
            while (true)
            {
                using var ws = new ClientWebSocket();
                try
                {
                    ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(15);
                    ws.Options.Proxy = null;  // a system proxy would stall connects
                    using (var cto = CancellationTokenSource.CreateLinkedTokenSource(ct))
                    {
                        cto.CancelAfter(5000);
                        await ws.ConnectAsync(uri, cto.Token);
                    }
                    failures = 0;
                    Post(run, () => status($"Remote sounds: on, PIN {pin} (linked to the server)."));
                    await ReceiveLoop(ws, run);
                    throw new IOException("the server closed the connection");
                }
                catch (Exception ex) when (!ct.IsCancellationRequested)
                {
                    // Retries come 2 s after the first failure, then every 5 s.
                    var why = CassieHttp.Describe(ex);
                    Post(run, () => status($"Remote sounds: PIN {pin}, can't reach the server (retrying): {why}"));
                    await Task.Delay(++failures == 1 ? 2000 : 5000, ct);
                }
            }
        }
        catch { }
        finally { run.Dispose(); }
    }

    // Returns when the server closes the link. A "play" message is followed by one binary message
    // with the pad's 48 kHz stereo s16 PCM.
    private async Task ReceiveLoop(ClientWebSocket ws, CancellationTokenSource run)
    {
        var buf = new byte[64 * 1024];
        var msg = new MemoryStream();
        string playId = null;
        while (true)
        {
            var r = await ws.ReceiveAsync(buf.AsMemory(), run.Token);
            if (r.MessageType == WebSocketMessageType.Close) return;
            msg.Write(buf, 0, r.Count);
            if (!r.EndOfMessage) continue;
            var data = msg.ToArray();
            msg.SetLength(0);
            if (r.MessageType == WebSocketMessageType.Binary)
            {
                if (playId != null) Play(run, "remote:" + playId, data);
                playId = null;
                continue;
            }
            string type, id;
            try
            {
                using var doc = JsonDocument.Parse(data);
                type = Json.Str(doc.RootElement, "type");
                id = Json.Str(doc.RootElement, "id");
            }
            catch (JsonException) { continue; }
            if (type == "play") playId = id;
            else if (type == "stop")
                Post(run, () => engine()?.StopWhere(k => k.StartsWith("remote:", StringComparison.Ordinal)));
        }
    }

    // Without a running engine the pad is dropped.
    private void Play(CancellationTokenSource run, string key, byte[] pcm) => Post(run, () =>
    {
        var e = engine();
        e?.PlayData(key, Pcm16.ToEngine(pcm, e.WaveFormat.SampleRate), 1f);
    });
}
