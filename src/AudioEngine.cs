using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NAudio.CoreAudioApi;
using NAudio.Dmo;
using NAudio.Wave;

// The mixer. The cable's output thread is the clock: each of its reads takes the mic from a link
// the capture thread fills, the live voice from the bus and every clip, and mixes both the cable's
// buffer and the headphones' one. The headphones' mix (resampled to their rate when it differs)
// goes into a second link that the headphones' own output thread drains, so each clip advances once
// and sounds in both outputs in step, the headphones a few blocks later. A link bridges two device
// clocks: it pads a shortfall with silence and drops the oldest audio once it holds too much, so
// neither link grows past about 100 ms (more when its writer's blocks are long).
internal sealed class AudioEngine : IDisposable
{
    private sealed class Clip
    {
        public string Id;                                // null for a cue
        public float[] Data;                             // interleaved stereo at the engine rate
        public int Pos;                                  // advanced by the cable thread only
        public volatile float Volume;
    }

    // A device's output in its own mix format, filled by a callback.
    private sealed class Output : IWaveProvider
    {
        private readonly Func<byte[], int, int, int> read;
        public Output(WaveFormat format, Func<byte[], int, int, int> read) { WaveFormat = format; this.read = read; }
        public WaveFormat WaveFormat { get; }
        public int Read(byte[] buffer, int offset, int count) => read(buffer, offset, count);
    }

    // A ring between two clocks. After a shortfall the reader waits until its own read, the
    // writer's block and 20 ms of slack are buffered, which bridges the gaps between the writer's
    // blocks; when clock drift piles up 50 ms past the most that holds (that plus one block), the
    // oldest samples are dropped back to that level. With 10 ms blocks the ring stays under 100 ms.
    private sealed class Link
    {
        private readonly SpscRing ring;
        private readonly int margin, limit;
        private volatile int block;                      // the writer's last block, in samples
        private bool flowing;

        public Link(int rate, int channels)
        {
            ring = new SpscRing(rate * channels);
            margin = rate / 50 * channels;
            limit = rate / 20 * channels;
        }

        public void Write(float[] src, int count)
        {
            block = count;
            ring.Write(src, 0, count);
        }

        public void Read(float[] dst, int count)
        {
            int want = count + block + margin;
            if (ring.Available > want + block + limit) ring.KeepNewest(want);
            if (!flowing) flowing = ring.Available >= want;
            int got = flowing ? ring.Read(dst, 0, count) : 0;
            if (got < count) { flowing = false; Array.Clear(dst, got, count - got); }
        }
    }

    private readonly LiveBus bus;
    private readonly WasapiCapture capture;
    private readonly WasapiOut cableOut, monitorOut;
    private readonly WaveFormat monitorFormat;
    private readonly ConcurrentDictionary<string, float[]> cache = new(StringComparer.OrdinalIgnoreCase);
    private readonly object gate = new();
    private Clip[] clips = new Clip[0];                  // copy-on-write under gate; readers take the reference
    private volatile bool disposed, monitorRunning;
    private float peak;

    // Capture thread -> cable thread (mono mic), cable thread -> headphones (stereo at their rate).
    private readonly Link micLink, monitorLink;
    private readonly StreamResampler micRs, monitorRs;   // mic to the engine rate; engine to the headphones' rate
    private readonly bool micFloat;

    // The capture thread's, the cable thread's and the headphones thread's buffers.
    private float[] micMono = new float[0], micRsOut;
    private float[] mic = new float[0], sounds = new float[0], monMix = new float[0], cableBuf = new float[0], monRsOut;
    private float[] monIn = new float[0], monBuf = new float[0];

    public WaveFormat WaveFormat { get; }
    public volatile float MicGain = 1, SoundsGain = 1, MonitorGain = 1;
    public volatile bool SendMic, HearMic, HearSounds;
    public bool HasMic => capture != null;
    public bool MonitorRunning => monitorRunning;
    public string MonitorError { get; private set; }
    public event Action<string> Error;

    public AudioEngine(MMDevice mic, MMDevice cable, MMDevice monitor, LiveBus bus)
    {
        this.bus = bus;
        using (var ac = cable.AudioClient) WaveFormat = ac.MixFormat;
        int rate = WaveFormat.SampleRate;
        bus.EngineRate = rate;
        bus.EngineRunning = true;
        micLink = new Link(rate, 1);
        try
        {
            cableOut = new WasapiOut(cable, AudioClientShareMode.Shared, true, 50);
            cableOut.PlaybackStopped += (_, e) =>
            {
                if (e.Exception != null) bus.EngineRunning = false;
                Fault("The virtual cable", e.Exception);
            };
            cableOut.Init(new Output(WaveFormat, ReadCable));

            // The headphones are optional: when they fail, the engine runs without them.
            if (monitor != null)
            {
                try
                {
                    using (var ac = monitor.AudioClient) monitorFormat = ac.MixFormat;
                    int mrate = monitorFormat.SampleRate;
                    monitorLink = new Link(mrate, 2);
                    if (mrate != rate) monitorRs = new StreamResampler(rate, mrate, 2);
                    monitorOut = new WasapiOut(monitor, AudioClientShareMode.Shared, true, 50);
                    monitorOut.PlaybackStopped += (_, e) =>
                    {
                        if (e.Exception != null) monitorRunning = false;
                        Fault("Your headphones", e.Exception);
                    };
                    monitorOut.Init(new Output(monitorFormat, ReadMonitor));
                    monitorOut.Play();
                    monitorRunning = true;
                }
                catch (Exception ex)
                {
                    monitorOut?.Dispose();
                    monitorOut = null;
                    MonitorError = ex.Message;
                }
            }

            if (mic != null)
            {
                capture = new WasapiCapture(mic);
                var f = capture.WaveFormat;
                micFloat = f.Encoding == WaveFormatEncoding.IeeeFloat
                    || f is WaveFormatExtensible x && x.SubFormat == AudioMediaSubtypes.MEDIASUBTYPE_IEEE_FLOAT;
                if (f.SampleRate != rate) micRs = new StreamResampler(f.SampleRate, rate, 1);
                capture.DataAvailable += OnMic;
                capture.RecordingStopped += (_, e) => Fault("Your microphone", e.Exception);
                capture.StartRecording();
            }
            cableOut.Play();
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    private void Fault(string what, Exception ex)
    {
        if (ex == null || disposed) return;
        Error?.Invoke($"{what} stopped: {ex.Message}");
    }

    public float TakePeak() => Interlocked.Exchange(ref peak, 0);

    // Capture thread: to mono float, to the engine rate, then to the server ring and the cable's link.
    private void OnMic(object sender, WaveInEventArgs e)
    {
        var f = capture.WaveFormat;
        int ch = f.Channels, bytes = f.BitsPerSample / 8, frames = e.BytesRecorded / f.BlockAlign;
        if (micMono.Length < frames) micMono = new float[frames];
        var b = e.Buffer;
        for (int i = 0, at = 0; i < frames; i++)
        {
            float s = 0;
            for (int c = 0; c < ch; c++, at += bytes)
                s += micFloat ? BitConverter.ToSingle(b, at)
                    : bytes == 2 ? (short)(b[at] | b[at + 1] << 8) / 32768f
                    : bytes == 3 ? (b[at] << 8 | b[at + 1] << 16 | b[at + 2] << 24) / 2147483648f
                    : BitConverter.ToInt32(b, at) / 2147483648f;
            micMono[i] = s / ch;
        }
        float[] src = micMono;
        int n = frames;
        if (micRs != null) { n = micRs.Process(micMono, frames, ref micRsOut); src = micRsOut; }

        float p = 0;
        for (int i = 0; i < n; i++) p = Math.Max(p, Math.Abs(src[i]));
        p *= MicGain;
        if (p > peak) peak = p;

        if (bus.MicToServer) bus.MicRing.Write(src, 0, n);
        micLink.Write(src, n);
    }

    // Cable thread: mixes the cable's block and the headphones' block of the same moment.
    private int ReadCable(byte[] buffer, int offset, int count)
    {
        int ch = WaveFormat.Channels, frames = count / WaveFormat.BlockAlign, n = frames * 2;
        Grow(ref mic, frames); Grow(ref sounds, n); Grow(ref monMix, n); Grow(ref cableBuf, frames * ch);
        micLink.Read(mic, frames);

        // The sounds bus: the live voice, then the clips; cues go to the headphones' mix only.
        int got = bus.ReadCassie(sounds, n);
        float cg = bus.CassieGain, sg = SoundsGain;
        for (int i = 0; i < got; i++) sounds[i] *= cg;
        Array.Clear(sounds, got, n - got);
        bool mon = monitorRunning;
        Array.Clear(monMix, 0, n);
        var list = clips;
        bool ended = false;
        foreach (var c in list)
        {
            int m = Math.Min(n, c.Data.Length - c.Pos);
            var dst = c.Id == null ? monMix : sounds;
            float v = c.Id == null ? c.Volume : c.Volume * sg;
            for (int i = 0; i < m; i++) dst[i] += c.Data[c.Pos + i] * v;
            c.Pos += m;
            if (c.Pos >= c.Data.Length) ended = true;
        }
        if (ended) lock (gate) clips = Array.FindAll(clips, c => c.Pos < c.Data.Length);

        float mg = MicGain;
        float toCable = SendMic && !bus.MuteMic ? mg : 0;
        for (int i = 0, o = 0; i < frames; i++, o += ch)
        {
            float m = mic[i] * toCable;
            cableBuf[o] = sounds[2 * i] + m;
            if (ch > 1) cableBuf[o + 1] = sounds[2 * i + 1] + m;
        }
        Buffer.BlockCopy(cableBuf, 0, buffer, offset, frames * ch * 4);

        if (mon)
        {
            float hm = HearMic ? mg : 0, hs = HearSounds ? 1 : 0, g = MonitorGain;
            for (int i = 0; i < n; i++) monMix[i] = (monMix[i] + sounds[i] * hs + mic[i / 2] * hm) * g;
            float[] src = monMix;
            int len = n;
            if (monitorRs != null) { len = monitorRs.Process(monMix, frames, ref monRsOut) * 2; src = monRsOut; }
            monitorLink.Write(src, len);
        }
        return count;
    }

    // Monitor thread: the headphones' mix from the link, stereo into their channel layout.
    private int ReadMonitor(byte[] buffer, int offset, int count)
    {
        int ch = monitorFormat.Channels, frames = count / monitorFormat.BlockAlign;
        Grow(ref monIn, frames * 2); Grow(ref monBuf, frames * ch);
        monitorLink.Read(monIn, frames * 2);
        for (int i = 0, o = 0; i < frames; i++, o += ch)
        {
            monBuf[o] = monIn[2 * i];
            if (ch > 1) monBuf[o + 1] = monIn[2 * i + 1];
        }
        Buffer.BlockCopy(monBuf, 0, buffer, offset, frames * ch * 4);
        return count;
    }

    // Channels past the first two are never written, so a fresh array keeps them silent.
    private static void Grow(ref float[] a, int n)
    {
        if (a.Length < n) a = new float[n];
    }

    public void Preload(IEnumerable<string> files)
    {
        var list = files.Where(f => !string.IsNullOrEmpty(f) && File.Exists(f)).ToList();
        Task.Run(() =>
        {
            foreach (var f in list)
            {
                try { Load(f); } catch { }
            }
        });
    }

    private float[] Load(string file)
    {
        string path = Path.GetFullPath(file);
        if (!cache.TryGetValue(path, out var data)) cache[path] = data = Decode(path, WaveFormat.SampleRate);
        return data;
    }

    // A whole file as interleaved stereo float at the engine rate.
    private static float[] Decode(string file, int rate)
    {
        string ext = Path.GetExtension(file).ToLowerInvariant();
        using WaveStream reader = ext == ".wav" ? new WaveFileReader(file)
            : ext == ".aif" || ext == ".aiff" ? new AiffFileReader(file)
            : new MediaFoundationReader(file);
        // ToSampleProvider takes plain PCM and float only, so an extensible WAV (24-bit, more
        // channels) is read as the plain format its sub-format names: the GUID's first two bytes,
        // 6 bytes into the extra data, are that format's tag.
        var f = reader.WaveFormat;
        var sp = f.Encoding == WaveFormatEncoding.Extensible && f is WaveFormatExtraData xf
            ? new RawSourceWaveStream(reader, xf.ExtraData[6] == (int)WaveFormatEncoding.IeeeFloat
                ? WaveFormat.CreateIeeeFloatWaveFormat(f.SampleRate, f.Channels)
                : new WaveFormat(f.SampleRate, f.BitsPerSample, f.Channels)).ToSampleProvider()
            : reader.ToSampleProvider();
        int ch = sp.WaveFormat.Channels, srcRate = sp.WaveFormat.SampleRate;
        var buf = new float[srcRate * ch];
        var data = new float[1 << 16];
        int n = 0, got;
        // Mono is doubled; of more channels the first two are kept.
        while ((got = sp.Read(buf, 0, buf.Length)) > 0)
        {
            int frames = got / ch;
            if (n + frames * 2 > data.Length) Array.Resize(ref data, Math.Max(data.Length * 2, n + frames * 2));
            for (int i = 0; i < frames; i++)
            {
                data[n++] = buf[i * ch];
                data[n++] = buf[i * ch + (ch > 1 ? 1 : 0)];
            }
        }
        Array.Resize(ref data, n);
        return Pcm16.Resample(data, n / 2, srcRate, rate);
    }

    // A clip with the id of one already playing replaces it, so it starts over; cues (id null) overlap.
    private void Start(string id, float[] data, float volume)
    {
        var clip = new Clip { Id = id, Data = data, Volume = volume };
        lock (gate) clips = clips.Where(c => id == null || c.Id != id).Append(clip).ToArray();
    }

    public void Play(string id, string file, float volume) => Start(id, Load(file), volume);

    public void PlayData(string id, float[] stereo, float volume) => Start(id, stereo, volume);

    public void PlayCue(float[] samples)
    {
        if (monitorRunning) Start(null, samples, 1);
    }

    public void PlayCueFile(string file)
    {
        if (!monitorRunning) return;
        try { Start(null, Load(file), 1); }
        catch (Exception ex) { Error?.Invoke($"Couldn't play the cue {Path.GetFileName(file)}: {ex.Message}"); }
    }

    public void Stop(string id) => StopWhere(k => k == id);

    public void StopAll() => StopWhere(_ => true);

    // Cues are never stopped here.
    public void StopWhere(Func<string, bool> match)
    {
        lock (gate) clips = clips.Where(c => c.Id == null || !match(c.Id)).ToArray();
    }

    public void SetVolume(string id, float volume)
    {
        foreach (var c in clips)
            if (c.Id == id) c.Volume = volume;
    }

    public void Dispose()
    {
        disposed = true;
        monitorRunning = false;
        bus.EngineRunning = false;
        capture?.Dispose();
        cableOut?.Dispose();
        monitorOut?.Dispose();
    }
}
