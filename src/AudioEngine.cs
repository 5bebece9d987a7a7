// PLACEHOLDER: replaced by the real mixer.
using System;
using System.Collections.Generic;
using NAudio.CoreAudioApi;
using NAudio.Wave;

internal sealed class AudioEngine : IDisposable
{
    public AudioEngine(MMDevice mic, MMDevice cable, MMDevice monitor, LiveBus bus) { }
    public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(48000, 2);
    public float MicGain, SoundsGain, MonitorGain;
    public bool SendMic, HearMic, HearSounds;
    public bool HasMic => false;
    public bool MonitorRunning => false;
    public string MonitorError => null;
    public event Action<string> Error;
    public float TakePeak() => 0;
    public void Preload(IEnumerable<string> files) { }
    public void Play(string id, string file, float volume) { }
    public void PlayData(string id, float[] stereo, float volume) { }
    public void PlayCue(float[] samples) { }
    public void PlayCueFile(string file) { }
    public void Stop(string id) { }
    public void StopAll() { }
    public void StopWhere(Func<string, bool> match) { }
    public void SetVolume(string id, float volume) { }
    public void Dispose() { Error?.Invoke(""); }
}
