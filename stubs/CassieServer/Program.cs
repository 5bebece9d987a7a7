// Stand-in for the CASSIE server (a Linux ASR + TTS server the program only talks to). No speech model can be had
// here, so recognition and voice are computed from the input: a phrase's "transcript" says how long it was and its
// "voice" is the phrase's own audio at 48 kHz stereo. Serves options, live status, the live WebSocket, the last
// recording, the Remote tab (pads from --pads DIR) and the app update (the build given by --app FILE).
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.UseShutdownTimeout(TimeSpan.FromSeconds(2));   // open sockets do not hold up a stop
var app = builder.Build();
app.UseWebSockets();

// The pads: every .wav of --pads DIR, converted once to 48 kHz stereo s16le.
var pads = new SortedDictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
if (app.Configuration["pads"] is string padDir)
    foreach (var f in Directory.GetFiles(padDir, "*.wav"))
        pads[Path.GetFileNameWithoutExtension(f)] = Audio.WavTo48kStereo(f);

// The update build: version and checksum read once; the download serves the file as it is now.
string? appFile = app.Configuration["app"];
string? appVersion = null, appSha = null;
if (appFile != null)
{
    appVersion = AssemblyName.GetAssemblyName(appFile).Version?.ToString();
    appSha = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(appFile)));
}

app.MapGet("/api/options", () => Results.Json(new
{
    checkpoints = Live.Checkpoints.Select(c => new { id = c.Id, label = c.Label, character = c.Character }),
    voices = new[] { "cassie_dry", "cassie_radio", "normal_talk", "deep_talk" },
    filters = new[] { "none", "radio", "phone" },
    prefixes = new[] { "beep", "static" },
    presets = new[] { "none", "forge", "echo" },
    default_ckpt = "cassie_v3",
    celeb_default_ckpt = "celebrimbor_v1",
}));

app.MapGet("/api/live/status", () => Results.Json(new
{
    asr = "stand-in (phrase length, no model)",
    tts = "stand-in (echoes the phrase, no model)",
    sessions = Live.Sessions,
}));

app.Map("/api/live", async (HttpContext ctx) =>
{
    if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
    using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
    await new Live(ws).RunAsync();
});

app.MapGet("/api/live/last.json", () => Live.Last is { } l
    ? Results.Json(new { id = l.Id, text = l.Text, seconds = l.Seconds })
    : Results.NotFound());
app.MapGet("/api/live/last.pcm", () => Live.Last is { } l
    ? Results.Bytes(l.Pcm, "application/octet-stream")
    : Results.NotFound());

// Remote: the program keeps one socket open per PIN; the page's buttons send pads to every socket of a PIN.
var links = new ConcurrentDictionary<WebSocket, (string Pin, SemaphoreSlim Gate)>();

app.Map("/api/remote", async (HttpContext ctx) =>
{
    string? pin = ctx.Request.Query["pin"];
    if (!ctx.WebSockets.IsWebSocketRequest || string.IsNullOrEmpty(pin)) { ctx.Response.StatusCode = 400; return; }
    using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
    var gate = new SemaphoreSlim(1);
    links[ws] = (pin, gate);
    try
    {
        var buf = new byte[4096];
        while (true)
        {
            var r = await ws.ReceiveAsync(buf, ctx.RequestAborted);
            if (r.MessageType == WebSocketMessageType.Close) break;
            if (r.MessageType == WebSocketMessageType.Text && Encoding.UTF8.GetString(buf, 0, r.Count).Contains("\"ping\""))
            {
                await gate.WaitAsync();
                try { await Live.SendJson(ws, new { type = "pong" }); } finally { gate.Release(); }
            }
        }
        await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
    }
    catch { }
    finally { links.TryRemove(ws, out _); }
});

// Sends one text event (and the pad's PCM as one binary message) to every socket linked under the PIN.
async Task<IResult> ToPin(string? pin, object ev, byte[]? pcm)
{
    var targets = links.Where(l => l.Value.Pin == pin).ToList();
    if (targets.Count == 0) return Results.Json(new { error = "no app is linked with that PIN" }, statusCode: 404);
    int sent = 0;
    foreach (var (ws, (_, gate)) in targets)
    {
        await gate.WaitAsync();
        try
        {
            await Live.SendJson(ws, ev);
            if (pcm != null) await ws.SendAsync(pcm, WebSocketMessageType.Binary, true, CancellationToken.None);
            sent++;
        }
        catch { links.TryRemove(ws, out _); }
        finally { gate.Release(); }
    }
    return Results.Json(new { ok = true, sent });
}

app.MapPost("/api/remote/play", async (RemoteRequest r) =>
    r.Pad != null && pads.TryGetValue(r.Pad, out var pcm)
        ? await ToPin(r.Pin, new { type = "play", id = r.Pad }, pcm)
        : Results.Json(new { error = "no such pad" }, statusCode: 404));
app.MapPost("/api/remote/stop", (RemoteRequest r) => ToPin(r.Pin, new { type = "stop" }, null));
app.MapGet("/api/remote/pads", () => Results.Json(pads.Keys));
app.MapGet("/remote", () => Results.Content(RemotePage, "text/html; charset=utf-8"));

app.MapGet("/api/app/latest.json", () => appFile == null
    ? Results.NotFound()
    : Results.Json(new { version = appVersion, sha256 = appSha }));
app.MapGet("/api/app/download", () => appFile == null
    ? Results.NotFound()
    : Results.Bytes(File.ReadAllBytes(appFile), "application/octet-stream", Path.GetFileName(appFile)));

app.Run();

partial class Program
{
    // The Remote tab: a PIN field, a button per pad and Stop.
    const string RemotePage = """
        <!doctype html>
        <html><head><meta charset="utf-8"><title>Remote</title></head>
        <body>
        <h1>Remote</h1>
        <p><label>PIN <input id="pin" size="6" inputmode="numeric"></label></p>
        <p id="pads"></p>
        <p><button onclick="send('stop', {})">Stop</button></p>
        <p id="out"></p>
        <script>
        async function send(what, body) {
          body.pin = document.getElementById('pin').value.trim();
          const r = await fetch('/api/remote/' + what, { method: 'POST', headers: { 'Content-Type': 'application/json' }, body: JSON.stringify(body) });
          const j = await r.json();
          document.getElementById('out').textContent = r.ok ? 'Sent to ' + j.sent + ' app(s).' : j.error;
        }
        fetch('/api/remote/pads').then(r => r.json()).then(names => {
          for (const n of names) {
            const b = document.createElement('button');
            b.textContent = n;
            b.onclick = () => send('play', { pad: n });
            document.getElementById('pads').append(b, ' ');
          }
        });
        </script>
        </body></html>
        """;
}

record RemoteRequest(string? Pin, string? Pad);

static class Audio
{
    // Any WAV NAudio reads, as 48 kHz stereo s16le.
    public static byte[] WavTo48kStereo(string file)
    {
        using var reader = new WaveFileReader(file);
        ISampleProvider sp = reader.ToSampleProvider();
        if (sp.WaveFormat.Channels == 1) sp = new MonoToStereoSampleProvider(sp);
        else if (sp.WaveFormat.Channels > 2) throw new InvalidDataException(file + ": more than two channels");
        if (sp.WaveFormat.SampleRate != 48000) sp = new WdlResamplingSampleProvider(sp, 48000);
        var all = new List<float>();
        var buf = new float[9600];
        int n;
        while ((n = sp.Read(buf, 0, buf.Length)) > 0) all.AddRange(buf.AsSpan(0, n));
        return ToS16(all.ToArray());
    }

    public static byte[] ToS16(float[] f)
    {
        var b = new byte[f.Length * 2];
        for (int i = 0; i < f.Length; i++)
        {
            short s = (short)Math.Round(Math.Clamp(f[i], -1f, 1f) * 32767);
            b[2 * i] = (byte)s; b[2 * i + 1] = (byte)(s >> 8);
        }
        return b;
    }

    // 16 kHz mono samples to 48 kHz stereo s16le, by linear interpolation.
    public static byte[] From16kMono(short[] x)
    {
        var f = new float[x.Length * 6];
        for (int i = 0; i < x.Length * 3; i++)
        {
            int a = i / 3, b = Math.Min(a + 1, x.Length - 1);
            float v = (x[a] + (x[b] - x[a]) * (i % 3) / 3f) / 32768f;
            f[2 * i] = f[2 * i + 1] = v;
        }
        return ToS16(f);
    }
}
