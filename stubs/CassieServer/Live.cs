// The stand-in's live session (WebSocket /api/live): 16 kHz mono s16le comes up, a phrase is speech up to the first
// 0.6 s of silence, its "transcript" says how long it was and its "voice" is its own audio at 48 kHz stereo s16le.
using System.Globalization;
using System.Net.WebSockets;
using System.Text.Json;

sealed class Live(WebSocket ws)
{
    public record Checkpoint(string Id, string Label, string Character);
    public static readonly Checkpoint[] Checkpoints =
    [
        new("cassie_v3", "CASSIE v3", "cassie"),
        new("cassie_v2", "CASSIE v2 (older)", "cassie"),
        new("celebrimbor_v1", "Celebrimbor v1", "celebrimbor"),
    ];

    public record Recording(string Id, string Text, double Seconds, byte[] Pcm);
    public static volatile Recording? Last;

    static int sessions;
    public static int Sessions => Volatile.Read(ref sessions);

    const int Block = 320;                     // 20 ms at 16 kHz
    const double Threshold = 0.02 * 32768;     // RMS of a speech block
    const int EndBlocks = 30;                  // 0.6 s of silence ends a phrase
    const int PartialSamples = 8000;           // a partial every 0.5 s of an open phrase
    const int Chunk = 19200;                   // 0.1 s of 48 kHz stereo s16le per binary message

    bool record;
    readonly List<short> pending = [];         // samples short of a whole block
    List<short>? phrase;                       // the open phrase, with its trailing silence so far
    int silent;                                // silent blocks at the end of the open phrase
    readonly List<short> take = [];            // record mode: every phrase of the take

    public async Task RunAsync()
    {
        Interlocked.Increment(ref sessions);
        try { await Session(); }
        catch (WebSocketException) { }
        finally { Interlocked.Decrement(ref sessions); }
    }

    async Task Session()
    {
        var (type, data) = await Receive();
        if (type != WebSocketMessageType.Text) return;
        using (var start = JsonDocument.Parse(data))
        {
            var e = start.RootElement;
            record = e.TryGetProperty("mode", out var m) && m.GetString() == "record";
            if (e.TryGetProperty("ckpt", out var c) && c.ValueKind == JsonValueKind.String
                && !Checkpoints.Any(x => x.Id == c.GetString()))
            {
                await SendJson(ws, new { type = "error", message = $"unknown checkpoint '{c.GetString()}'" });
                await Close();
                return;
            }
        }
        await SendJson(ws, new { type = "ready" });

        while (true)
        {
            (type, data) = await Receive();
            if (type == WebSocketMessageType.Close) return;
            if (type == WebSocketMessageType.Binary)
            {
                for (int i = 0; i + 1 < data.Length; i += 2) pending.Add((short)(data[i] | data[i + 1] << 8));
                int whole = pending.Count / Block * Block;
                for (int i = 0; i < whole; i += Block) await OnBlock(pending.GetRange(i, Block));
                pending.RemoveRange(0, whole);
                continue;
            }
            using var doc = JsonDocument.Parse(data);
            var t = doc.RootElement.TryGetProperty("type", out var tp) ? tp.GetString() : null;
            if (t == "ping") await SendJson(ws, new { type = "pong" });
            if (t != "stop") continue;

            if (phrase != null) await EndPhrase();
            if (!record)
                await SendJson(ws, new { type = "stopped" });
            else if (take.Count == 0)
                await SendJson(ws, new { type = "error", message = "nothing was heard" });
            else
            {
                double seconds = take.Count / 16000.0;
                var rec = new Recording(Guid.NewGuid().ToString("N")[..12], $"(recording of {S(seconds)} s)",
                                        Math.Round(seconds, 2), Audio.From16kMono([.. take]));
                Last = rec;
                await SendJson(ws, new { type = "recorded", id = rec.Id, text = rec.Text, seconds = rec.Seconds });
            }
            await Close();
            return;
        }
    }

    async Task OnBlock(List<short> block)
    {
        double sum = 0;
        foreach (var s in block) sum += (double)s * s;
        bool speech = Math.Sqrt(sum / block.Count) > Threshold;
        if (phrase == null)
        {
            if (!speech) return;
            phrase = [];
            silent = 0;
        }
        phrase.AddRange(block);
        silent = speech ? 0 : silent + 1;
        if (silent >= EndBlocks) await EndPhrase();
        else if (phrase.Count % PartialSamples == 0)
            await SendJson(ws, new { type = "partial", text = $"speaking… {S(phrase.Count / 16000.0)} s" });
    }

    // Closes the open phrase without its trailing silence: streamed back (continuous) or kept for the take (record).
    async Task EndPhrase()
    {
        var p = phrase!;
        phrase = null;
        p.RemoveRange(p.Count - silent * Block, silent * Block);
        if (record) { take.AddRange(p); return; }
        var text = $"(phrase of {S(p.Count / 16000.0)} s)";
        await SendJson(ws, new { type = "utterance", text });
        await SendJson(ws, new { type = "tts_start", text });
        var pcm = Audio.From16kMono([.. p]);
        for (int off = 0; off < pcm.Length; off += Chunk)
            await ws.SendAsync(pcm.AsMemory(off, Math.Min(Chunk, pcm.Length - off)), WebSocketMessageType.Binary, true, default);
        await SendJson(ws, new { type = "tts_end" });
    }

    static string S(double seconds) => seconds.ToString("0.0", CultureInfo.InvariantCulture);

    public static Task SendJson(WebSocket ws, object ev)
        => ws.SendAsync(JsonSerializer.SerializeToUtf8Bytes(ev), WebSocketMessageType.Text, true, default);

    // One whole message.
    async Task<(WebSocketMessageType, byte[])> Receive()
    {
        var buf = new byte[64 * 1024];
        using var ms = new MemoryStream();
        while (true)
        {
            var r = await ws.ReceiveAsync(buf, default);
            if (r.MessageType == WebSocketMessageType.Close) return (r.MessageType, []);
            ms.Write(buf, 0, r.Count);
            if (r.EndOfMessage) return (r.MessageType, ms.ToArray());
        }
    }

    async Task Close()
    {
        using var cts = new CancellationTokenSource(2000);
        try { await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "", cts.Token); } catch { }
    }
}
