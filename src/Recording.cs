using System;
using System.Text.Json;

// The last recording received from the server; its PCM is converted to the engine rate on demand
// and cached.
internal sealed class LastRecording
{
    public string Id, Text;
    /// <summary>
    /// 4 bytes per frame, so Seconds divides by 48000*4; 384000 bytes is 2 s.
    /// </summary>
    public byte[] Pcm;                            // 48 kHz stereo s16le
    private float[] data;
    private int rate;
    private readonly object gate = new();

    public double Seconds => Pcm.Length / (double)(48000 * 4);

    public float[] For(int engineRate)
    {
        lock (gate)
        {
            // Reconverts only when the engine rate differs from the cached one; the lock keeps
            // concurrent callers from converting twice.
            if (data == null || rate != engineRate) { data = Pcm16.ToEngine(Pcm, engineRate); rate = engineRate; }
            return data;
        }
    }

    // The converted samples when already cached for this rate, else null.
    public float[] Cached(int engineRate)
    {
        lock (gate) { return data != null && rate == engineRate ? data : null; }
    }
}

internal static class Pcm16
{
    public static float[] ToEngine(byte[] pcm, int engineRate)
    {
        int frames = pcm.Length / 4;
        var f = new float[frames * 2];
        for (int i = 0; i < frames * 2; i++)
            f[i] = (short)(pcm[2 * i] | pcm[2 * i + 1] << 8) / 32768f;
        return Resample(f, frames, 48000, engineRate);
    }

    // A whole interleaved stereo clip at another rate.
    public static float[] Resample(float[] f, int frames, int rate, int engineRate)
    {
        if (engineRate == rate) return f;
        var rs = new StreamResampler(rate, engineRate, 2);
        float[] a = null, b = null;
        int n = rs.Process(f, frames, ref a);
        // Flush emits the tail the streaming resampler still holds, so the clip end is not cut
        // off.
        int m = rs.Flush(ref b);
        var o = new float[(n + m) * 2];
        Array.Copy(a, o, n * 2);
        Array.Copy(b, 0, o, n * 2, m * 2);
        return o;
    }
}
