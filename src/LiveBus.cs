using System;
using System.Threading;

// The seam between the deck's UI-thread orchestration and the engine's audio threads.
internal sealed class LiveBus
{
    // Mic capture → network.
    public volatile bool MicToServer;

    // Push to Talk released.
    public volatile bool MuteMic;

    public volatile bool EngineRunning;
    /// <summary>
    /// Counts phrases open across all sessions; ReadCassie holds back playback while any are open.
    /// </summary>
    public int OpenPhrases;                          // updated with Interlocked by the sessions
    private long lastWrite;                          // TickCount64 of the last Cassie write
    private bool playing;                            // the reader's pacing state

    public void MarkCassieWrite() => Volatile.Write(ref lastWrite, Environment.TickCount64);

    // May return fewer frames than asked for. Playback starts once a fifth of a second is buffered,
    // no phrase is open, or writes have paused for 150 ms; it then runs until the ring runs dry.
    public int ReadCassie(float[] dst, int count)
    {
        // Once playing, reads continue without the start checks until a short read ends the run.
        if (!playing)
        {
            int have = CassieRing.Available;
            if (have <= 0)
            {
                CassieRing.Read(dst, 0, 0);  // dried/idle resets the head + clears overflow (must be
                                             // AFTER the Available read above)
                return 0;
            }
            bool quiet = Environment.TickCount64 - Volatile.Read(ref lastWrite) > 150;
            // EngineRate/5 frames is a fifth of a second; at 48000 that is 9600 frames.
            if (have < EngineRate / 5 && Volatile.Read(ref OpenPhrases) > 0 && !quiet) return 0;
            playing = true;
        }
        int got = CassieRing.Read(dst, 0, count);
        // A short read means the ring ran dry, so the next call waits for the start conditions
        // again.
        if (got < count) playing = false;
        return got;
    }

    public readonly SpscRing MicRing = new(256 * 1024);
    public readonly SpscRing CassieRing = new(4 * 1024 * 1024);
    /// <summary>
    /// Held while reading or trimming the mic ring so a trim never races a read.
    /// </summary>
    public readonly object MicReadGate = new();   // live engine vs clear-on-reconnect
    public readonly object CassieWriteGate = new();
    public volatile float CassieGain = 1; // applied downstream of the recording tap
    public volatile int EngineRate = 48000;  // the engines resample to it when it is not 48000
}
