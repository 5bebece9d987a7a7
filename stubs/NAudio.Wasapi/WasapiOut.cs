// Stand-in for NAudio.Wasapi's WasapiOut on Linux: pulls its provider in real time and writes what it plays to the device's WAV file.
using System;
using System.IO;
using System.Threading;
using NAudio.CoreAudioApi;

namespace NAudio.Wave
{
    public class WasapiOut : IWavePlayer
    {
        private readonly MMDevice device;
        private readonly SynchronizationContext syncContext = SynchronizationContext.Current;
        private IWaveProvider provider;
        private WaveFileWriter writer;
        private Thread thread;
        private volatile PlaybackState state;
        private float volume = 1;

        public WasapiOut(MMDevice device, AudioClientShareMode shareMode, bool useEventSync, int latency) => this.device = device;

        public event EventHandler<StoppedEventArgs> PlaybackStopped;

        public PlaybackState PlaybackState => state;
        public WaveFormat OutputWaveFormat { get; private set; }

        public float Volume
        {
            get => volume;
            set => volume = value < 0 || value > 1 ? throw new ArgumentOutOfRangeException(nameof(value), "Volume must be between 0.0 and 1.0") : value;
        }

        // Shared mode takes the mix format only: 32-bit float at the device's rate and channels.
        public void Init(IWaveProvider waveProvider)
        {
            var f = waveProvider.WaveFormat;
            var mix = (WaveFormatExtensible)device.AudioClient.MixFormat;
            bool isFloat = f.Encoding == WaveFormatEncoding.IeeeFloat || f is WaveFormatExtensible x && x.SubFormat == mix.SubFormat;
            if (!isFloat || f.BitsPerSample != 32 || f.SampleRate != mix.SampleRate || f.Channels != mix.Channels)
                throw new ArgumentException($"Unsupported wave format {f}; the device mixes {mix}", nameof(waveProvider));
            provider = waveProvider;
            OutputWaveFormat = f;
            writer?.Dispose();
            writer = Open();
        }

        private WaveFileWriter Open() => new WaveFileWriter(
            new FileStream(StandInDevices.WavPath(device.ID), FileMode.Create, FileAccess.Write, FileShare.ReadWrite),
            WaveFormat.CreateIeeeFloatWaveFormat(OutputWaveFormat.SampleRate, OutputWaveFormat.Channels));

        public void Play()
        {
            if (provider == null) throw new InvalidOperationException("Must call Init first");
            if (state == PlaybackState.Stopped)
            {
                writer ??= Open();
                state = PlaybackState.Playing;
                thread = new Thread(Render) { IsBackground = true };
                thread.Start();
            }
            else state = PlaybackState.Playing;
        }

        public void Pause()
        {
            if (state == PlaybackState.Playing) state = PlaybackState.Paused;
        }

        public void Stop()
        {
            if (state == PlaybackState.Stopped) return;
            state = PlaybackState.Stopped;
            if (thread != Thread.CurrentThread) thread.Join();
        }

        // While paused the device plays silence; a provider returning 0 bytes ends playback, as in NAudio.
        private void Render()
        {
            Exception error = null;
            try
            {
                var buffer = new WaveBuffer(0);
                int blockAlign = OutputWaveFormat.BlockAlign;
                StandInDevices.RealTime(OutputWaveFormat.SampleRate, () => state != PlaybackState.Stopped, frames =>
                {
                    int bytes = frames * blockAlign, read = 0;
                    if (buffer.ByteBufferCount < bytes) buffer = new WaveBuffer(bytes);
                    if (state == PlaybackState.Playing)
                    {
                        read = provider.Read(buffer.ByteBuffer, 0, bytes);
                        if (read == 0) { state = PlaybackState.Stopped; return; }
                    }
                    Array.Clear(buffer.ByteBuffer, read, bytes - read);
                    if (volume != 1)
                        for (int i = 0; i < bytes / 4; i++) buffer.FloatBuffer[i] *= volume;
                    writer.Write(buffer.ByteBuffer, 0, bytes);
                    writer.Flush();
                });
            }
            catch (Exception e)
            {
                error = e;
                state = PlaybackState.Stopped;
            }
            writer.Dispose();
            writer = null;
            StandInDevices.RaiseStopped(syncContext, PlaybackStopped, this, error);
        }

        public void Dispose()
        {
            Stop();
            writer?.Dispose();
            writer = null;
        }
    }
}
