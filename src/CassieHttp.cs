using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

// The REST side of the CASSIE server: URL checks, GETs with a time limit, the live status line,
// the last recording, and a one-line reason for any failure.
internal static class CassieHttp
{
    private static readonly HttpClient Client = new(new HttpClientHandler { UseProxy = false }) { Timeout = Timeout.InfiniteTimeSpan };

    public static bool IsValid(string url)
        => !string.IsNullOrEmpty(url) && Uri.TryCreate(url, UriKind.Absolute, out var u)
           && (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps) && u.Host.Length > 0;

    // "192.168.0.236:8780/" becomes "http://192.168.0.236:8780"; blanks become "".
    public static string Normalize(string text)
    {
        var t = (text ?? "").Trim();
        if (t.Length == 0) return "";
        if (!t.Contains("://")) t = "http://" + t;
        return t.TrimEnd('/');
    }

    public static async Task<string> GetStringAsync(string url, string path, int timeoutMs)
    {
        using var cts = new CancellationTokenSource(timeoutMs);
        using var r = await Send(url, path, cts.Token);
        return await r.Content.ReadAsStringAsync();
    }

    public static async Task<byte[]> GetBytesAsync(string url, string path, int timeoutMs)
    {
        using var cts = new CancellationTokenSource(timeoutMs);
        using var r = await Send(url, path, cts.Token);
        return await r.Content.ReadAsByteArrayAsync();
    }

    // Throws an HttpRequestException that carries the status when the answer is not a success.
    private static async Task<HttpResponseMessage> Send(string url, string path, CancellationToken ct)
    {
        var r = await Client.GetAsync(url + path, HttpCompletionOption.ResponseContentRead, ct);
        if (r.IsSuccessStatusCode) return r;
        r.Dispose();
        var message = $"HTTP {(int)r.StatusCode} ({r.ReasonPhrase})";
#if NETFRAMEWORK
        var ex = new HttpRequestException(message);
        ex.Data["StatusCode"] = r.StatusCode;
        throw ex;
#else
        throw new HttpRequestException(message, null, r.StatusCode);
#endif
    }

    // /api/live/status as one line: {"asr", "tts", "sessions", "message"}.
    public static string DescribeStatus(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var e = doc.RootElement;
            var message = Json.Str(e, "message");
            if (message != null) return "✔ Connected: " + message;
            int sessions = e.ValueKind == JsonValueKind.Object && e.TryGetProperty("sessions", out var s) && s.ValueKind == JsonValueKind.Number ? s.GetInt32() : 0;
            return $"✔ Connected. Live mode ready (ASR {Json.Str(e, "asr") ?? "?"}, TTS {Json.Str(e, "tts") ?? "?"}, {sessions} session(s) open).";
        }
        catch (JsonException)
        {
            var t = (json ?? "").Trim();
            return "✔ Connected (live status: " + (t.Length > 80 ? t.Substring(0, 80) + "…" : t) + ")";
        }
    }

    // "http://host:8780" + "/api/live" becomes ws://host:8780/api/live; a bad URL throws UriFormatException.
    public static Uri WsUri(string url, string path)
    {
        var u = new Uri(url);
        return new Uri((u.Scheme == Uri.UriSchemeHttps ? "wss://" : "ws://") + u.Authority + u.AbsolutePath.TrimEnd('/') + path);
    }

    // The server's last recording with its PCM, or null when it has none yet.
    public static async Task<LastRecording> GetLastAsync(string url)
    {
        string json;
        try { json = await GetStringAsync(url, "/api/live/last.json", 6000); }
        catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.NotFound) { return null; }
        string id, text;
        using (var doc = JsonDocument.Parse(json))
        {
            id = Json.Str(doc.RootElement, "id");
            text = Json.Str(doc.RootElement, "text");
        }
        if (id == null) return null;
        var pcm = await GetBytesAsync(url, "/api/live/last.pcm", 60000);
        return new LastRecording { Id = id, Text = text ?? "", Pcm = pcm };
    }

    // A short reason for a failed request or connection.
    public static string Describe(Exception ex)
    {
        if (ex is AggregateException a) ex = a.Flatten().InnerExceptions.FirstOrDefault() ?? ex;
        if (ex is OperationCanceledException) return "no answer in time (timed out)";
        if (ex is HttpRequestException h && h.StatusCode != null) return "the server answered " + h.Message;
        // The innermost exception names the real cause, such as "Connection refused".
        var inner = ex;
        while (inner.InnerException != null) inner = inner.InnerException;
        var text = string.IsNullOrWhiteSpace(inner.Message) ? ex.Message : inner.Message;
        return text.TrimEnd('.');
    }
}
