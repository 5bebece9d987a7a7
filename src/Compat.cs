#if NETFRAMEWORK
// The .NET 8 members that the program calls and .NET Framework 4.8 (as Mono runs it) lacks, and that
// no package supplies.
using System;
using System.Net;
using System.Net.Http;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace System.Windows.Forms
{
    internal enum HighDpiMode { DpiUnaware, SystemAware, PerMonitor, PerMonitorV2, DpiUnawareGdiScaled }
}

namespace System.Threading
{
    // Ticks at a fixed period; WaitForNextTickAsync completes at the next tick not yet waited for.
    internal sealed class PeriodicTimer : IDisposable
    {
        private readonly long period;
        private long next;

        public PeriodicTimer(TimeSpan period)
        {
            this.period = (long)period.TotalMilliseconds;
            next = Environment.TickCount64 + this.period;
        }

        public async Task<bool> WaitForNextTickAsync(CancellationToken ct = default)
        {
            long wait = next - Environment.TickCount64;
            if (wait > 0) await Task.Delay((int)wait, ct);
            next = Math.Max(next + period, Environment.TickCount64);
            return true;
        }

        public void Dispose() { }
    }
}

internal static class Compat
{
    private static readonly object TickGate = new();
    private static long lastTick, wraps;
    private static readonly ConditionalWeakTable<TextBox, string> Placeholders = new();

    extension(Environment)
    {
        // Environment.TickCount with its 32-bit wrap-around undone.
        public static long TickCount64
        {
            get
            {
                lock (TickGate)
                {
                    long t = (uint)Environment.TickCount;
                    if (t < lastTick) wraps++;
                    lastTick = t;
                    return (wraps << 32) + t;
                }
            }
        }
    }

    extension(Application)
    {
        // Windows Forms on .NET Framework reads its DPI mode from app.config; Mono has none to set.
        public static bool SetHighDpiMode(HighDpiMode mode) => true;
    }

    extension(TextBox box)
    {
        // Mono's TextBox draws no cue banner, so the text is only kept.
        public string PlaceholderText
        {
            get => Placeholders.TryGetValue(box, out var t) ? t : "";
            set { Placeholders.Remove(box); Placeholders.Add(box, value); }
        }
    }

    extension(Task task)
    {
        public bool IsCompletedSuccessfully => task.Status == TaskStatus.RanToCompletion;
    }

    extension(HttpRequestException ex)
    {
        // Set by the client code in Data, since this exception has no status of its own here.
        public HttpStatusCode? StatusCode => ex.Data["StatusCode"] as HttpStatusCode?;
    }

    extension(WebSocket ws)
    {
        public Task SendAsync(ReadOnlyMemory<byte> data, WebSocketMessageType type, bool endOfMessage, CancellationToken ct)
            => ws.SendAsync(ToSegment(data), type, endOfMessage, ct);

        public Task<WebSocketReceiveResult> ReceiveAsync(Memory<byte> buffer, CancellationToken ct)
            => ws.ReceiveAsync(ToSegment(buffer), ct);
    }

    private static ArraySegment<byte> ToSegment(ReadOnlyMemory<byte> m)
        => System.Runtime.InteropServices.MemoryMarshal.TryGetArray(m, out var s) ? s : new ArraySegment<byte>(m.ToArray());
}
#endif
