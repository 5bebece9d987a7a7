using System;

// Streaming mono/stereo sinc-interpolation resampler with a 256-phase windowed-sinc table. One
// instance keeps its resample position and input history across calls, so any input block size works.
internal sealed class StreamResampler
{
    private const int Phases = 256;
    private readonly int ch, half, taps;
    private readonly double step;                 // input frames per output frame
    private readonly float[] table;               // (Phases+1) * taps, row i = weights at phase i/Phases
    private float[] hist;                         // last `half` input frames + the current block
    private int histFrames, ipos;                 // ipos: input index of the next output's integer part
    private double frac;

    public StreamResampler(int inRate, int outRate, int channels)
    {
        ch = channels;
        // Downsampling narrows the cutoff to the output rate; upsampling keeps ratio at 1, so the
        // kernel stays at 16 taps per side.
        double ratio = Math.Min(1, (double)outRate / inRate);
        double fc = 0.45 * ratio;                 // passband edge as a fraction of the input rate
        // Example: 48000 to 16000 gives ratio 1/3, so half is 48 and taps is 96.
        half = (int)Math.Ceiling(16 / ratio);     // cutoff below the output Nyquist needs a longer kernel
        taps = 2 * half;
        step = (double)inRate / outRate;
        // One extra row, Phases+1, lets phase Phases-1 interpolate toward phase Phases without a
        // bounds check.
        table = new float[(Phases + 1) * taps];
        double denom = I0(8);
        for (int p = 0; p <= Phases; p++)
        {
            double sum = 0;
            for (int k = 0; k < taps; k++)
            {
                // x is the distance of tap k from the output instant; tap half-1 sits on the
                // integer position ipos.
                double x = (double)p / Phases + half - 1 - k;
                double u = x / half;
                double win = Math.Abs(u) < 1 ? I0(8 * Math.Sqrt(1 - u * u)) / denom : 0;
                double sinc = x == 0 ? 1 : Math.Sin(2 * Math.PI * fc * x) / (2 * Math.PI * fc * x);
                double v = 2 * fc * sinc * win;
                table[p * taps + k] = (float)v;
                sum += v;                         // normalise DC to 1 (unity gain)
            }
            for (int k = 0; k < taps; k++) table[p * taps + k] = (float)(table[p * taps + k] / sum);
        }
        hist = new float[(taps + 8192) * ch];
        // histFrames starts equal to ipos, so the first output waits until half more real frames
        // have arrived.
        histFrames = ipos = half - 1;             // zero pre-roll so the clip's first sample keeps its phase
    }

    private static double I0(double x)
    {
        // Power series for the modified Bessel function I0, used by the Kaiser window with beta 8.
        double s = 1, t = 1, q = x * x / 4;
        for (int n = 1; n < 60; n++)
        {
            t *= q / ((double)n * n); s += t;
            if (t < 1e-12 * s) break;
        }
        return s;
    }

    // input: interleaved frames. output set to (or grown within) an interleaved buffer.
    // Returns output frames written.
    public int Process(float[] input, int frames, ref float[] output)
    {
        int need = (histFrames + frames) * ch;
        if (hist.Length < need) Array.Resize(ref hist, need + (8192 * ch));
        Array.Copy(input, 0, hist, histFrames * ch, frames * ch);
        histFrames += frames;
        // Upper bound on outputs this call; the +2 covers rounding of frac so the loop never
        // overruns output.
        int max = (int)((histFrames - ipos) / step) + 2;
        if (output == null || output.Length < max * ch) output = new float[max * ch];
        int o = 0;
        // An output needs frames up to ipos+half, so it is produced only once that frame is in
        // history.
        while (ipos + half < histFrames)
        {
            double r = frac * Phases;
            int phase = (int)r;
            // Guards frac*Phases rounding up to Phases, which would read past the last table row.
            if (phase >= Phases) phase = Phases - 1;
            float phaseFrac = (float)(r - phase);
            int tA = phase * taps, tB = tA + taps;
            int s = (ipos - half + 1) * ch;       // first tap aligns with the start of the kernel row
            if (ch == 1)
            {
                float acc = 0;
                for (int k = 0; k < taps; k++)
                {
                    float w = table[tA + k] + phaseFrac * (table[tB + k] - table[tA + k]);
                    acc += hist[s + k] * w;
                }
                output[o++] = acc;
            }
            else if (ch == 2)
            {
                float accL = 0, accR = 0;
                for (int k = 0; k < taps; k++)
                {
                    float w = table[tA + k] + phaseFrac * (table[tB + k] - table[tA + k]);
                    accL += hist[s + 2 * k] * w;
                    accR += hist[s + 2 * k + 1] * w;
                }
                output[o++] = accL;
                output[o++] = accR;
            }
            else
            {
                for (int c = 0; c < ch; c++)
                {
                    float acc = 0;
                    for (int k = 0; k < taps; k++)
                    {
                        float w = table[tA + k] + phaseFrac * (table[tB + k] - table[tA + k]);
                        acc += hist[s + k * ch + c] * w;
                    }
                    output[o++] = acc;
                }
            }
            // frac stays in [0,1); ipos advances by whole input frames. At step 3 each output
            // moves ipos by 3.
            frac += step;
            int adv = (int)frac;
            frac -= adv;
            ipos += adv;
        }
        // The oldest frame still read is ipos-half+1; everything before it is discarded to keep
        // hist bounded.
        int drop = ipos - half + 1;                // keep the tail that future outputs still read
        if (drop > 0)
        {
            Array.Copy(hist, drop * ch, hist, 0, (histFrames - drop) * ch);
            histFrames -= drop;
            ipos -= drop;
        }
        return o / ch;
    }

    // End of stream: outputs whose kernels reach past the last input frame, reading as silence.
    public int Flush(ref float[] output)
    {
        // half silent frames push the last real samples through the kernel centre; calling Process
        // again afterwards continues from that padded state.
        return Process(new float[half * ch], half, ref output);
    }
}
