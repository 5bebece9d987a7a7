// Stand-in for NAudio.Wasapi's WasapiCapture on Linux: plays the device's WAV file once, then silence, in real time.
using System;
using System.IO;
using System.Threading;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace NAudio.CoreAudioApi
{
    public class WasapiCapture : IWaveIn
    {
        private readonly MMDevice device;
        private readonly SynchronizationContext syncContext = SynchronizationContext.Current;
        private Thread thread;
        private volatile bool recording;

        public WasapiCapture(MMDevice captureDevice)
        {
            device = captureDevice;
            WaveFormat = device.AudioClient.MixFormat;
        }

        public event EventHandler<WaveInEventArgs> DataAvailable;
        public event EventHandler<StoppedEventArgs> RecordingStopped;

        public virtual WaveFormat WaveFormat { get; set; }

        public void StartRecording()
        {
            if (thread != null && thread.IsAlive) throw new InvalidOperationException("Previous recording still in progress");
            recording = true;
            var format = WaveFormat;
            thread = new Thread(() => Capture(format)) { IsBackground = true };
            thread.Start();
        }

        public void StopRecording() => recording = false;

        private void Capture(WaveFormat format)
        {
            Exception error = null;
            try
            {
                var path = StandInDevices.WavPath(device.ID);
                using var reader = File.Exists(path) ? new WaveFileReader(path) : null;
                var source = reader == null ? null : Convert(reader.ToSampleProvider(), format);
                var buffer = new byte[0];
                // Timing comes from a 10 ms sleep loop instead of device buffer events, so each
                // DataAvailable carries about 10 ms of frames. A device without a WAV file gives
                // silence rather than an error.
                StandInDevices.RealTime(format.SampleRate, () => recording, frames =>
                {
                    int bytes = frames * format.BlockAlign, read = 0;
                    if (buffer.Length < bytes) buffer = new byte[bytes];
                    while (source != null && read < bytes)
                    {
                        int n = source.Read(buffer, read, bytes - read);
                        if (n == 0) source = null;
                        read += n;
                    }
                    Array.Clear(buffer, read, bytes - read);
                    DataAvailable?.Invoke(this, new WaveInEventArgs(buffer, bytes));
                });
            }
            catch (Exception e)
            {
                error = e;
            }
            StandInDevices.RaiseStopped(syncContext, RecordingStopped, this, error);
        }

        // Any WAV to the capture format: mono or stereo, its rate, 32-bit float or 16-bit PCM.
        private static IWaveProvider Convert(ISampleProvider source, WaveFormat format)
        {
            if (source.WaveFormat.Channels == 2 && format.Channels == 1) source = new StereoToMonoSampleProvider(source);
            if (source.WaveFormat.SampleRate != format.SampleRate) source = new WdlResamplingSampleProvider(source, format.SampleRate);
            if (source.WaveFormat.Channels == 1 && format.Channels == 2) source = new MonoToStereoSampleProvider(source);
            return format.BitsPerSample == 16 ? new SampleToWaveProvider16(source) : new SampleToWaveProvider(source);
        }

        public void Dispose()
        {
            StopRecording();
            if (thread != null && thread != Thread.CurrentThread) thread.Join();
        }
    }
}
