using System;
using System.Collections.Generic;

// Generated cue sounds for the headphones: interleaved stereo float at the given rate.
internal static class Tones
{
    public static float[] Volume(int rate, bool up) => Make(rate, up ? new[] { (660.0, 60), (0, 20), (990.0, 60) } : new[] { (990.0, 60), (0, 20), (660.0, 60) });

    // n beeps, a long one standing for five: 7 is one long beep and two short ones.
    public static float[] TabBeeps(int rate, int n)
    {
        var parts = new List<(double, int)>();
        for (int i = 0; i < n / 5; i++) { parts.Add((660, 450)); parts.Add((0, 150)); }
        for (int i = 0; i < n % 5; i++) { parts.Add((880, 90)); parts.Add((0, 110)); }
        return Make(rate, parts.ToArray());
    }

    public static float[] Error(int rate) => Make(rate, new[] { (220.0, 180), (0, 60), (180.0, 250) });
    public static float[] On(int rate) => Make(rate, new[] { (520.0, 70), (0, 30), (780.0, 90) });
    public static float[] Off(int rate) => Make(rate, new[] { (780.0, 70), (0, 30), (520.0, 90) });
    public static float[] Ready(int rate) => Make(rate, new[] { (1040.0, 120) });
    public static float[] Recorded(int rate) => Make(rate, new[] { (660.0, 80), (0, 30), (880.0, 80), (0, 30), (1320.0, 120) });

    // Each part is a tone (Hz, 0 for silence) and its length in ms; tones fade in and out over 5 ms.
    private static float[] Make(int rate, (double Hz, int Ms)[] parts)
    {
        var o = new List<float>();
        foreach (var (hz, ms) in parts)
        {
            int n = rate * ms / 1000, fade = Math.Max(1, rate / 200);
            for (int i = 0; i < n; i++)
            {
                float env = Math.Min(1f, Math.Min(i, n - 1 - i) / (float)fade);
                float v = hz == 0 ? 0 : (float)(0.3 * env * Math.Sin(2 * Math.PI * hz * i / rate));
                o.Add(v); o.Add(v);
            }
        }
        return o.ToArray();
    }
}
