// The soundboard and the mic, heard in what the stand-in cable and headphones played.
public class SoundTests
{
    private readonly string dir = TestEnv.Fresh();

    private static Window WithEntry(string file, int volume, Action<AppSettings>? set = null)
    {
        var s = AppSettings.Load();
        s.Tabs![0].Entries.Add(new SoundEntry { Id = "clip", Name = "Clip", FileName = file, Volume = volume });
        s.SoundsVolume = 50;
        s.SendMic = false;
        set?.Invoke(s);
        s.Save();
        var w = new Window();
        w.Get<ListView>("list").Items[0].Selected = true;
        return w;
    }

    [Fact]
    public void A_sound_plays_into_the_cable_at_its_volume_and_into_the_headphones_only_while_heard()
    {
        var tone = Path.Combine(dir, "a440.wav");
        Audio.WriteTone(tone, 440, 1.0, 44100, 1);
        using var w = WithEntry(tone, 80, s => s.HearSounds = false);
        w.Click("▶ Play");
        Assert.Equal("Playing: Clip", w.Status);
        TestEnv.Pump(1500);
        var (cable, rate) = Audio.Read(Audio.Wav("CABLE Input"));
        var (seconds, hz) = Audio.Sound(cable, rate);
        Assert.InRange(seconds, 0.97, 1.03);
        Assert.InRange(hz, 435, 445);
        Assert.InRange(cable.Max(), 0.19, 0.21);                     // 0.5 × 80 % × 50 %
        Assert.Equal(0, Audio.Sound(Audio.Read(Audio.Wav("Headphones")).Left, rate).Seconds);

        TestEnv.Find<CheckBox>(w.Form, "Hear the soundboard").Checked = true;
        w.Click("▶ Play");
        TestEnv.Pump(1500);
        Assert.InRange(Audio.Sound(Audio.Read(Audio.Wav("Headphones")).Left, rate).Seconds, 0.9, 1.1);
        File.Delete(tone);
        w.Click("▶ Play");
        Assert.Equal("File not found: " + tone, w.Status);
    }

    [Fact]
    public void A_playing_sound_follows_its_volume_slider_and_stops_on_stop_all()
    {
        var tone = Path.Combine(dir, "long.wav");
        Audio.WriteTone(tone, 440, 3.0, 48000, 1);
        using var w = WithEntry(tone, 100);
        w.Click("▶ Play");
        TestEnv.Pump(500);
        w.Get<TrackBar>("clipVolBar").Value = 50;
        TestEnv.Pump(500);
        w.Click("■ Stop all");
        Assert.Equal("Stopped all sounds.", w.Status);
        TestEnv.Pump(500);
        var (cable, rate) = Audio.Read(Audio.Wav("CABLE Input"));
        Assert.InRange(Audio.Sound(cable, rate).Seconds, 0.8, 1.2);
        Assert.InRange(cable.Max(), 0.24, 0.26);                      // 0.5 × 100 % × 50 %, then half that
        var start = Array.FindIndex(cable, x => x != 0);
        Assert.InRange(cable.Skip(start + rate * 7 / 10).Max(), 0.12, 0.13);
        Assert.Equal(50, w.Settings.Tabs![0].Entries[0].Volume);
    }

    [Fact]
    public void The_mic_reaches_the_cable_only_while_it_is_sent_and_moves_the_meter()
    {
        Audio.WriteTone(Audio.Wav("Microphone"), 1000, 1.0, 48000, 1);
        var cable = Audio.Wav("CABLE Input");
        using (var w = WithEntry("/none.wav", 100, s => s.SendMic = true))
        {
            Assert.True(TestEnv.PumpUntil(() => w.Get<LevelMeter>("micMeter").Level > 0.5f, 1000));
            TestEnv.Pump(1000);
            var (left, rate) = Audio.Read(cable);
            Assert.InRange(Audio.Sound(left, rate).Seconds, 0.95, 1.05);
            Assert.InRange(Audio.Sound(left, rate).Hz, 990, 1010);
            TestEnv.Find<CheckBox>(w.Form, "Send my mic to the cable").Checked = false;
            w.Get<ComboBox>("monitorCombo").SelectedIndex = 0;        // no headphones: the engine restarts and the mic plays again
            Assert.Equal("Off (no headphones selected).", w.Get<Label>("monitorLabel").Text);
            TestEnv.Pump(1500);
            Assert.Equal(0, Audio.Sound(Audio.Read(cable).Left, rate).Seconds);
        }
    }

    [Fact]
    public void A_cable_at_44100_plays_an_mp3_at_its_pitch_and_length_and_tab_cues_stay_in_the_headphones()
    {
        var devices = Path.Combine(Environment.GetEnvironmentVariable("AUDIO_DEVICES_DIR")!, "devices.txt");
        Audio.DeviceId("CABLE Input");                                  // writes the default devices
        File.WriteAllLines(devices, File.ReadAllLines(devices).Select(l => l.Contains("CABLE Input") ? l.Replace("\t48000\t", "\t44100\t") : l));
        var wav = Path.Combine(dir, "a660.wav");
        Audio.WriteTone(wav, 660, 1.5, 48000, 2);
        var mp3 = Path.ChangeExtension(wav, ".mp3");
        System.Diagnostics.Process.Start("ffmpeg", $"-v error -nostdin -i \"{wav}\" \"{mp3}\"")!.WaitForExit();
        using var w = WithEntry(mp3, 100, s => { s.HearSounds = false; s.Tabs!.Add(new SoundTab { Name = "Second" }); });
        w.Click("▶ Play");
        TestEnv.Pump(2000);
        var (cable, rate) = Audio.Read(Audio.Wav("CABLE Input"));
        Assert.Equal(44100, rate);
        var (seconds, hz) = Audio.Sound(cable, rate);
        Assert.InRange(seconds, 1.45, 1.55);
        Assert.InRange(hz, 655, 665);

        w.Get<TabControl>("tabs").SelectedIndex = 1;                   // two beeps in the headphones only
        TestEnv.Pump(1000);
        Assert.Equal(seconds, Audio.Sound(Audio.Read(Audio.Wav("CABLE Input")).Left, rate).Seconds);
        Assert.InRange(Audio.Sound(Audio.Read(Audio.Wav("Headphones")).Left, 48000).Seconds, 0.1, 0.3);
    }
}
