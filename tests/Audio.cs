using NAudio.CoreAudioApi;
using NAudio.Wave;

// Test sounds for the stand-in devices, and measurements of what the stand-in devices played.
internal static class Audio
{
    // A WAV of tones and silences (Hz 0), 16-bit, at half scale.
    public static void Write(string path, int rate, int channels, params (double Hz, double Seconds)[] parts)
    {
        using var w = new WaveFileWriter(path, new WaveFormat(rate, 16, channels));
        foreach (var (hz, seconds) in parts)
            for (int i = 0; i < (int)(seconds * rate); i++)
                for (int c = 0; c < channels; c++) w.WriteSample(hz == 0 ? 0 : (float)(0.5 * Math.Sin(2 * Math.PI * hz * i / rate)));
    }

    public static void WriteTone(string path, double hz, double seconds, int rate, int channels) => Write(path, rate, channels, (hz, seconds));

    public static string DeviceId(string name) => new MMDeviceEnumerator()
        .EnumerateAudioEndPoints(DataFlow.All, DeviceState.Active).First(d => d.FriendlyName.StartsWith(name)).ID;

    // Where a stand-in device reads or writes its sound.
    public static string Wav(string name) => StandInDevices.WavPath(DeviceId(name));

    // The left channel of a WAV that a stand-in device may still be writing, and its rate.
    public static (float[] Left, int Rate) Read(string path)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        using var r = new WaveFileReader(fs);
        var sp = r.ToSampleProvider();
        var all = new List<float>();
        var buf = new float[4096 * r.WaveFormat.Channels];
        int n;
        while ((n = sp.Read(buf, 0, buf.Length)) > 0)
            for (int i = 0; i < n; i += r.WaveFormat.Channels) all.Add(buf[i]);
        return (all.ToArray(), r.WaveFormat.SampleRate);
    }

    public static double Rms(float[] s, int from = 0, int to = int.MaxValue)
    {
        to = Math.Min(to, s.Length);
        double sum = 0;
        for (int i = from; i < to; i++) sum += s[i] * s[i];
        return to > from ? Math.Sqrt(sum / (to - from)) : 0;
    }

    // Seconds of sound (blocks of 10 ms above a small level), and the pitch from the zero crossings.
    public static (double Seconds, double Hz) Sound(float[] s, int rate)
    {
        int block = rate / 100, loud = 0, crossings = 0, first = 0, last = 0;
        for (int b = 0; b + block <= s.Length; b += block)
            if (Rms(s, b, b + block) >= 0.01) loud++;
        for (int i = 1; i < s.Length; i++)
        {
            if (s[i - 1] >= 0 || s[i] < 0 || s[i] - s[i - 1] < 0.005) continue;
            if (crossings++ == 0) first = i;
            last = i;
        }
        return (loud / 100.0, crossings > 1 ? (crossings - 1) * (double)rate / (last - first) : 0);
    }
}
