using System;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

internal sealed class LiveEvent
{
    public LiveSession Session;
    public string Type, Text, Id;
    public double Seconds;
}

// One streaming session against the live endpoint: sends the bus's mic ring to the server and
// writes the returned audio into the Cassie ring, reconnecting after a lost link.
internal sealed class LiveSession
{
    private readonly LiveBus bus;
    private readonly System.Uri uri;
    private readonly string startJson;
    private readonly Action<LiveEvent> onEvent;
    private readonly CancellationTokenSource cts = new();
    /// <summary>
    /// everReady stays true after the first ready event, so a later connection that drops is
    /// retried instead of failed.
    /// </summary>
    private volatile bool capturing = true, ready, everReady, dropAudio;
    private volatile string serverError;
    private long lastRx, connectedAt;
    private int failures;
    private bool inPhrase;                               // mirrors this session's share of OpenPhrases

    // Open phrases are counted on the bus; every exit path closes this session's phrase so the
    // count stays balanced.
    private void PhraseOpen(bool open)
    {
        // Repeated open or close events are ignored, so a duplicate tts_start or tts_end cannot
        // skew the shared count.
        if (open == inPhrase) return;
        inPhrase = open;
        Interlocked.Add(ref bus.OpenPhrases, open ? 1 : -1);
    }

    // Resamplers for the mic path and the returned audio; both are recreated per connection and
    // whenever the engine rate changes.
    private StreamResampler micRs;
    private int micRsRate;

    private StreamResampler outRs;
    private int outRsRate;

    /// <summary>
    /// carry holds up to 3 bytes of a 4-byte stereo frame split across two binary messages.
    /// </summary>
    private int carryN;
    private readonly byte[] carry = new byte[4];

    public readonly bool Record;
    public readonly SoundEntry Entry;
    public bool IsReady => ready;

    public LiveSession(SoundEntry entry, bool record, LiveBus bus, System.Uri uri,
                       string startJson, Action<LiveEvent> onEvent)
    {
        Entry = entry;
        Record = record;
        this.bus = bus;
        this.uri = uri;
        this.startJson = startJson;
        this.onEvent = onEvent;
    }

    public void Start() => Task.Run(RunAsync);

    // Ends capture; the remaining mic audio is sent, the server is asked to stop, and the session
    // ends once it finishes.
    public void StopCapture() => capturing = false;

    public void Abort()
    {
        capturing = false; try { cts.Cancel(); } catch { }
    }

    public void DropAudio() => dropAudio = true;

    private void Emit(string type, string text = null)
    {
        var ev = new LiveEvent { Session = this, Type = type, Text = text };
        try { onEvent(ev); } catch { }
    }

    private void Emit(LiveEvent ev)
    {
        try { onEvent(ev); } catch { }
    }

    private void Touch() => Volatile.Write(ref lastRx, Environment.TickCount64);
    private long SinceRx => Environment.TickCount64 - Volatile.Read(ref lastRx);

    private async Task RunAsync()
    {
        try
        {
            while (!cts.IsCancellationRequested)
            {
                // The "connecting" type is sent on every attempt; the text tells a first connect
                // from a reconnect.
                Emit("connecting", failures > 0 ? "reconnecting" : "connecting");
                var ws = new ClientWebSocket();
                var conn = CancellationTokenSource.CreateLinkedTokenSource(cts.Token);
                Task<bool> recv = null;
                try
                {
                    ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(15);
                    ws.Options.Proxy = null;  // a system proxy would stall connects
                    using (var cto = CancellationTokenSource.CreateLinkedTokenSource(conn.Token))
                    {
                        cto.CancelAfter(5000);
                        await ws.ConnectAsync(uri, cto.Token);
                    }
                    // Per-connection state is reset only after the connect succeeds, so an event
                    // from the old link cannot mark this one ready.
                    ready = false;
                    serverError = null;
                    carryN = 0; outRs = null; micRs = null;    // fresh converters per connection
                    Touch();
                    Volatile.Write(ref connectedAt, Environment.TickCount64);
                    await SendText(ws, startJson, conn.Token);
                    Emit("connected");
                    recv = ReceiveLoop(ws, conn.Token);

                    // False means capture stopped first, so stop is sent and the final reply
                    // awaited.
                    bool server = await PumpUntilStopped(ws, recv, conn.Token);   // throws on a dead link
                    if (!server)
                    {
                        await SendText(ws, "{\"type\":\"stop\"}", conn.Token);
                        await WaitForFinish(recv, conn.Token);
                    }
                    try
                    {
                        using var cto = new CancellationTokenSource(2000);
                        await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", cto.Token);
                    }
                    catch { }
                    // A finished session leaves the loop; only failures reconnect.
                    return;
                }
                catch (Exception ex) when (!cts.IsCancellationRequested)
                {
                    failures++;
                    string why = serverError != null && !ready ? serverError : CassieHttp.Describe(ex);
                    // Recordings, stopped captures, sessions that never became ready and server
                    // errors before ready fail at once rather than retrying.
                    if (Record || !capturing || !everReady || (serverError != null && !ready))
                    {
                        Emit("failed", why);
                        return;
                    }
                    // Back-off is 1 s, then 2 s, then 5 s for every later attempt; failures resets
                    // on each ready.
                    int wait = failures == 1 ? 1000 : failures == 2 ? 2000 : 5000;
                    Emit(failures == 1 ? "lost" : "retry", $"{why} (retrying in {wait / 1000} s)");
                    // Waiting in 100 ms steps lets StopCapture end the session during back-off.
                    for (int t = 0; t < wait && capturing; t += 100)
                    {
                        await Task.Delay(100, cts.Token);
                    }
                    if (!capturing) return;
                }
                finally
                {
                    // Cancelling conn ends the receive loop; it is awaited before the socket is
                    // disposed so nothing touches a disposed socket.
                    try { conn.Cancel(); } catch { }
                    if (recv != null) { try { await recv; } catch { } }
                    PhraseOpen(false);  // whatever the server left open, this connection's playback is gone
                    ws.Dispose(); conn.Dispose();
                }
            }
        }
        catch { }
        finally { PhraseOpen(false); cts.Dispose(); Emit("closed"); }
    }

    private static Task SendText(ClientWebSocket ws, string text, CancellationToken ct)
        => ws.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(text)), WebSocketMessageType.Text, true, ct);

    // Pumps mic audio until the capture stops. Returns true if the server ended the stream first
    // — in that case nothing more may be sent.
    private async Task<bool> PumpUntilStopped(ClientWebSocket ws, Task<bool> recv, CancellationToken ct)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(20));
        long lastPing = Environment.TickCount64;
        while (true)
        {
            if (recv.IsCompleted)
            {
                if (await recv) return true;
                throw new IOException("the server closed the connection");
            }
            // Read before pumping so the final drain after StopCapture still sends everything
            // captured up to that point.
            bool last = !capturing;
            await PumpMic(ws, ct);
            if (last) return false;
            long now = Environment.TickCount64;
            if (now - lastPing > 15000) { await SendText(ws, "{\"type\":\"ping\"}", ct); lastPing = now; }
            // The 60 s silence check applies only after ready; before that the 90 s connect limit
            // applies.
            if (ready && SinceRx > 60000) throw new IOException("no reply from the server for 60 s");
            if (!ready && now - Volatile.Read(ref connectedAt) > 90000)
                throw new TimeoutException("the server didn't get ready within 90 s");
            await timer.WaitForNextTickAsync(ct);
        }
    }

    // Drains the mic ring, resamples it to 16 kHz mono and sends it as s16 PCM.
    private readonly float[] micIn = new float[8192];
    private float[] mic16 = new float[4096];
    private byte[] pcmOut = new byte[8192];
    private float[] rx = new float[16384];
    private float[] rxRs = new float[16384];

    private async Task PumpMic(ClientWebSocket ws, CancellationToken ct)
    {
        int rate = bus.EngineRate;
        int n;
        do
        {
            // Until the server is ready, only the newest half second of mic audio is kept.
            lock (bus.MicReadGate)
            {
                // break leaves the do loop with n unassigned on this path; nothing is sent before
                // ready, and rate/2 frames is half a second.
                if (!ready) { bus.MicRing.KeepNewest(rate / 2); break; }
                n = bus.MicRing.Read(micIn, 0, micIn.Length);
            }
            if (n == 0) return;
            float[] src = micIn;
            int m = n;
            if (rate != 16000)
            {
                if (micRs == null || micRsRate != rate) { micRs = new StreamResampler(rate, 16000, 1); micRsRate = rate; }
                m = micRs.Process(micIn, n, ref mic16);
                src = mic16;
            }
            if (pcmOut.Length < m * 2) pcmOut = new byte[m * 2];
            for (int i = 0; i < m; i++)
            {
                // Clamped so overdriven samples saturate instead of wrapping when cast to 16-bit.
                float f = src[i]; if (f > 1) f = 1; if (f < -1) f = -1;
                int s = (int)MathF.Round(f * 32767);
                pcmOut[2 * i] = (byte)s; pcmOut[2 * i + 1] = (byte)(s >> 8);
            }
            if (m > 0)
                await ws.SendAsync(pcmOut.AsMemory(0, m * 2), WebSocketMessageType.Binary, true, ct);
        }
        while (n >= micIn.Length);
    }

    // Waits for the receive loop to end after "stop", failing when the server stays silent too long.
    // A recording must end with the server's own reply, not a bare close.
    private async Task WaitForFinish(Task<bool> recv, CancellationToken ct)
    {
        // Recordings get 300 s of silence allowance, other sessions 120 s, counted from the last
        // received message.
        long limit = Record ? 300_000 : 120_000;
        while (!recv.IsCompleted)
        {
            await Task.WhenAny(recv, Task.Delay(1000, ct));
            ct.ThrowIfCancellationRequested();
            if (!recv.IsCompleted && SinceRx > limit)
                throw new TimeoutException("the server didn't finish");
        }
        if (!await recv && Record)
            throw new IOException("the server closed the connection without sending the recording");
    }

    private async Task<bool> ReceiveLoop(ClientWebSocket ws, CancellationToken ct)
    {
        var buf = new byte[64 * 1024];
        var text = new MemoryStream();
        while (true)
        {
            var r = await ws.ReceiveAsync(buf.AsMemory(), ct);
            Touch();
            if (r.MessageType == WebSocketMessageType.Close) return false;
            if (r.MessageType == WebSocketMessageType.Binary)
            {
                // Recording sessions ignore streamed audio; the clip arrives separately.
                if (!Record) await FeedAudio(buf, r.Count, ct);
                continue;
            }
            text.Write(buf, 0, r.Count);
            if (!r.EndOfMessage) continue;
            // Text frames accumulate until EndOfMessage, so a JSON event split across frames is
            // parsed whole.
            var ev = Parse(text.GetBuffer(), (int)text.Length);
            text.SetLength(0);
            if (ev == null || ev.Type == "pong") continue;

            switch (ev.Type)
            {
                case "ready": ready = everReady = true; failures = 0; break;
                case "error": serverError = ev.Text ?? "error"; break;
                case "tts_start": PhraseOpen(true); break;
                case "tts_end": PhraseOpen(false); break;
            }
            Emit(ev);
            // An error before ready aborts this connection; RunAsync then reports serverError
            // rather than the socket exception.
            if (ev.Type == "error" && !ready) throw new IOException(serverError);
            // stopped or recorded end the stream normally; returning true tells callers the server
            // finished.
            if (ev.Type == "stopped" || ev.Type == "recorded") break;
        }
        PhraseOpen(false);   // receive loop gone; nothing left to balance the count with
        return true;
    }

    private LiveEvent Parse(byte[] b, int n)
    {
        try
        {
            using var doc = JsonDocument.Parse(new ReadOnlyMemory<byte>(b, 0, n));
            var e = doc.RootElement;
            if (e.ValueKind != JsonValueKind.Object) return null;
            var ev = new LiveEvent { Session = this, Type = Json.Str(e, "type") };
            ev.Text = Json.Str(e, "text") ?? Json.Str(e, "message");
            ev.Id = Json.Str(e, "id");
            if (e.TryGetProperty("seconds", out var s) && s.ValueKind == JsonValueKind.Number)
                ev.Seconds = s.GetDouble();
            return ev.Type == null ? null : ev;
        }
        catch { return null; }
    }

    // Decodes the server's audio, resamples it to the engine rate and writes it to the Cassie ring.
    // Once DropAudio() has been called, incoming audio is discarded.
    private async Task FeedAudio(byte[] b, int n, CancellationToken ct)
    {
        if (dropAudio) return;
        int frames = DecodePcm(b, n);
        if (frames == 0) return;
        float[] src = rx;
        int rate = bus.EngineRate;
        if (rate != 48000)
        {
            if (outRs == null || outRsRate != rate)
            {
                outRs = new StreamResampler(48000, rate, 2);
                outRsRate = rate;
            }
            frames = outRs.Process(rx, frames, ref rxRs);
            src = rxRs;
        }
        int samples = frames * 2;
        int off = 0;
        while (true)
        {
            // Write may accept only part; off resumes where it stopped so no sample is written
            // twice.
            lock (bus.CassieWriteGate) { off += bus.CassieRing.Write(src, off, samples - off); }  // resume, don't rewrite
            bus.MarkCassieWrite();
            // If the engine stops, remaining audio is abandoned rather than waiting forever on a
            // full ring.
            if (off >= samples || !bus.EngineRunning) break;
            await Task.Delay(20, ct);  // ring full: wait, never drop
        }
    }

    // s16 PCM → interleaved float stereo frames, joining frames the transport split in half.
    // Returns the number of output frames.
    private int DecodePcm(byte[] b, int n)
    {
        int total = carryN + n;
        int frames = total / 4;
        if (frames == 0) { Array.Copy(b, 0, carry, carryN, n); carryN = total; return 0; }
        if (rx.Length < frames * 2) rx = new float[frames * 2];
        int o = 0, src = 0;
        if (carryN > 0)
        {
            Span<byte> f = stackalloc byte[4];
            // Completes the split frame with the first 4-carryN bytes of this message.
            for (int i = 0; i < 4; i++) f[i] = i < carryN ? carry[i] : b[i - carryN];
            rx[0] = (short)(f[0] | f[1] << 8) / 32768f;
            rx[1] = (short)(f[2] | f[3] << 8) / 32768f;
            src = 4 - carryN;
            o = 1;
        }
        for (; o < frames; o++, src += 4)
        {
            rx[2 * o] = (short)(b[src] | b[src + 1] << 8) / 32768f;
            rx[2 * o + 1] = (short)(b[src + 2] | b[src + 3] << 8) / 32768f;
        }
        // The 0 to 3 trailing bytes that do not fill a frame are kept for the next message.
        carryN = total - frames * 4;
        Array.Copy(b, n - carryN, carry, 0, carryN);
        return frames;
    }
}
