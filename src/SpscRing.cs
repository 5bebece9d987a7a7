using System;
using System.Threading;

// Single-producer single-consumer float ring. Positions only grow; the writer owns tail and the
// reader owns head, so neither side takes a lock.
internal sealed class SpscRing
{
    private readonly float[] buf;
    private long head, tail;
    private long clearTo = -1;                           // tail at the last RequestClear, -1 = none

    public SpscRing(int capacity) => buf = new float[capacity];

    public int Available => (int)(Volatile.Read(ref tail) - Volatile.Read(ref head));

    // Producer: copies what fits and returns that count.
    public int Write(float[] src, int offset, int count)
    {
        long t = tail;
        int n = Math.Min(count, buf.Length - (int)(t - Volatile.Read(ref head)));
        if (n <= 0) return 0;
        int at = (int)(t % buf.Length);
        int first = Math.Min(n, buf.Length - at);
        Array.Copy(src, offset, buf, at, first);
        Array.Copy(src, offset + first, buf, 0, n - first);
        Volatile.Write(ref tail, t + n);
        return n;
    }

    // Consumer: serves a pending clear first, then copies up to count samples.
    public int Read(float[] dst, int offset, int count)
    {
        long c = Interlocked.Exchange(ref clearTo, -1);
        if (c > head) Volatile.Write(ref head, c);
        long h = head;
        int n = Math.Min(count, (int)(Volatile.Read(ref tail) - h));
        if (n <= 0) return 0;
        int at = (int)(h % buf.Length);
        int first = Math.Min(n, buf.Length - at);
        Array.Copy(buf, at, dst, offset, first);
        Array.Copy(buf, 0, dst, offset + first, n - first);
        Volatile.Write(ref head, h + n);
        return n;
    }

    // Consumer: drops the oldest samples so at most n remain.
    public void KeepNewest(int n)
    {
        long keepFrom = Volatile.Read(ref tail) - n;
        if (keepFrom > head) Volatile.Write(ref head, keepFrom);
    }

    // Any thread: what is in the ring now is dropped by the reader at its next Read.
    public void RequestClear() => Interlocked.Exchange(ref clearTo, Volatile.Read(ref tail));
}
