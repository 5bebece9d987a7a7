using System.Net;
using System.Text;

// The jobs that talk to the CASSIE server: Connect / test, the live voice, Record and Play last, remote pads, updates.
public class ServerTests
{
    public ServerTests() => TestEnv.Fresh();

    private static Window With(Action<AppSettings> set)
    {
        var s = AppSettings.Load();
        s.ServerUrl = CassieServer.Url;
        s.SendMic = true;
        set(s);
        s.Save();
        return new Window();
    }

    private static SoundEntry Voice(string kind, string name) => new() { Id = name, Name = name, Kind = kind, Cassie = new CassieSettings() };

    private static void Trigger(Window w, string name)
    {
        foreach (ListViewItem it in w.Get<ListView>("list").Items) it.Selected = it.Text == name;
        w.Click("▶ Play");
    }

    private static string Live(Window w) => w.Get<Label>("liveLabel").Text;

    [Fact]
    public void Connect_test_normalises_the_url_shows_the_status_and_names_a_failure()
    {
        var s = AppSettings.Load();
        s.Save();
        using var w = new Window();
        var box = w.Get<TextBox>("serverBox");
        var label = w.Get<Label>("serverLabel");
        w.Click("Connect / test");
        Assert.Equal("Paste the CASSIE server URL first (run_cassie.sh prints it).", label.Text);
        TestEnv.Find<CheckBox>(w.Form, "Allow remote sounds (the web page's Remote tab plays its pads through this mic)").Checked = true;
        Assert.Equal("Remote sounds: set the server URL first.", w.Get<Label>("remoteLabel").Text);

        box.Text = CassieServer.Url.Substring("http://".Length) + "/";
        w.Click("Connect / test");
        Assert.Equal(CassieServer.Url, box.Text);
        Assert.True(TestEnv.PumpUntil(() => label.Text.StartsWith("✔")), label.Text);
        Assert.StartsWith("✔ Connected. Live mode ready (ASR stand-in", label.Text);
        w.Click("Refresh options");
        Assert.True(TestEnv.PumpUntil(() => w.Status.StartsWith("Server options")));
        Assert.Equal("Server options: 3 checkpoints, 4 voices, 3 filters, 2 prefixes.", w.Status);
        Assert.Equal(3, ServerOptions.Parse(AppSettings.Load().ServerOptionsJson!)!.Checkpoints.Count);

        box.Text = CassieServer.FreeUrl();
        w.Click("Connect / test");
        Assert.True(TestEnv.PumpUntil(() => label.Text.StartsWith("✖")));
        Assert.Equal("✖ Can't reach the server: Connection refused", label.Text);
    }

    [Fact]
    public async Task A_server_without_an_endpoint_answers_with_a_status_the_caller_can_read()
    {
        var ex = await Assert.ThrowsAsync<HttpRequestException>(() => CassieHttp.GetStringAsync(CassieServer.Url, "/api/nothing", 4000));
        Assert.Equal(System.Net.HttpStatusCode.NotFound, ex.StatusCode);
    }

    [Fact]
    public void A_live_voice_sends_each_phrase_back_into_the_cable_with_captions_while_the_mic_stays_out()
    {
        Audio.Write(Audio.Wav("Microphone"), 48000, 1, (0, 1.5), (500, 1.0), (0, 1.0), (700, 0.8), (0, 2.0));
        using var w = With(s => s.Tabs![0].Entries.Add(Voice("live", "Live")));
        Trigger(w, "Live");
        Assert.True(TestEnv.PumpUntil(() => Live(w).Contains("● LISTENING"), 3000), Live(w));
        Assert.True(TestEnv.PumpUntil(() => Live(w).StartsWith("CASSIE says"), 5000), Live(w));
        Assert.True(w.Get<CaptionOverlay>("overlay").Visible);
        TestEnv.Pump(3500);
        var (cable, rate) = Audio.Read(Audio.Wav("CABLE Input"));
        Assert.InRange(Audio.Sound(cable, rate).Seconds, 1.7, 1.9);     // the two phrases, and no mic
        w.Click("■ Stop all");
        Assert.False(w.Get<CaptionOverlay>("overlay").Visible);
        Assert.Equal("\"Live\": off.", Live(w));
    }

    [Fact]
    public void A_start_the_server_refuses_ends_with_its_message()
    {
        var entry = Voice("live", "Live");
        entry.Cassie!.Ckpt = "no_such_checkpoint";
        using var w = With(s => s.Tabs![0].Entries.Add(entry));
        Trigger(w, "Live");
        Assert.True(TestEnv.PumpUntil(() => w.Status.Contains("stopped"), 5000), w.Status);
        Assert.Equal("\"Live\" stopped: unknown checkpoint 'no_such_checkpoint'", w.Status);
        Assert.Null(w.Get<LiveSession>("liveSession"));
    }

    [Fact]
    public void A_recorded_take_is_announced_and_the_next_start_picks_it_up_for_play_last()
    {
        var (url, server) = CassieServer.StartNew();
        try
        {
            Audio.Write(Audio.Wav("Microphone"), 48000, 1, (0, 1.0), (600, 1.0), (0, 3.0));
            void Entries(AppSettings s) { s.ServerUrl = url; s.Tabs![0].Entries.AddRange([Voice("record", "Rec"), Voice("playlast", "Last")]); }
            using (var w = With(Entries))
            {
                Trigger(w, "Last");
                Assert.True(TestEnv.PumpUntil(() => w.Status == "The CASSIE server has no recording yet."), w.Status);
                Trigger(w, "Rec");
                Assert.True(TestEnv.PumpUntil(() => Live(w).Contains("● RECORDING"), 3000), Live(w));
                TestEnv.Pump(2500);
                Trigger(w, "Rec");
                Assert.True(TestEnv.PumpUntil(() => Live(w).StartsWith("CASSIE recording ready"), 8000), Live(w));
                Assert.Equal("CASSIE recording ready (1.0 s): \"(recording of 1.0 s)\". Press your \"Play last\" key.", Live(w));
            }
            // The next start's Connect / test picks the waiting take up quietly; Play last then plays it from memory.
            File.Delete(Audio.Wav("Microphone"));
            using var again = With(s => s.ServerUrl = url);
            Assert.True(TestEnv.PumpUntil(() => again.Get<LastRecording>("lastRec") != null), again.Status);
            Assert.StartsWith("✔ Connected", again.Get<Label>("serverLabel").Text);
            Trigger(again, "Last");
            Assert.Equal("Playing the last CASSIE recording: \"(recording of 1.0 s)\"", again.Status);
            TestEnv.Pump(1500);
            var (cable, rate) = Audio.Read(Audio.Wav("CABLE Input"));
            Assert.InRange(Audio.Sound(cable, rate).Hz, 590, 610);
            Assert.InRange(Audio.Sound(cable, rate).Seconds, 0.95, 1.1);
        }
        finally { server.Kill(); }
    }

    [Fact]
    public void A_pad_pressed_with_the_pin_plays_into_the_cable_and_a_new_pin_ends_the_old_one()
    {
        using var client = new HttpClient();
        HttpStatusCode Press(string pin) => client.PostAsync(CassieServer.Url + "/api/remote/play",
            new StringContent($"{{\"pin\":\"{pin}\",\"pad\":\"horn\"}}", Encoding.UTF8, "application/json")).Result.StatusCode;
        using var w = With(s => { s.AllowRemote = true; s.RemotePin = "4321"; });
        var label = w.Get<Label>("remoteLabel");
        Assert.True(TestEnv.PumpUntil(() => label.Text.Contains("linked")), label.Text);
        Assert.Contains("PIN 4321", label.Text);
        Assert.Equal(HttpStatusCode.NotFound, Press("1111"));
        Assert.Equal(HttpStatusCode.OK, Press("4321"));
        TestEnv.Pump(1500);
        var (cable, rate) = Audio.Read(Audio.Wav("CABLE Input"));
        Assert.InRange(Audio.Sound(cable, rate).Hz, 655, 665);
        Assert.InRange(Audio.Sound(cable, rate).Seconds, 0.95, 1.05);

        w.Click("New PIN");
        var pin = w.Settings.RemotePin!;
        Assert.True(TestEnv.PumpUntil(() => label.Text.Contains("PIN " + pin) && label.Text.Contains("linked")), label.Text);
        Assert.Equal(HttpStatusCode.NotFound, Press("4321"));
        TestEnv.Find<CheckBox>(w.Form, "Allow remote sounds (the web page's Remote tab plays its pads through this mic)").Checked = false;
        Assert.Equal("", label.Text);
        TestEnv.Pump(500);
        Assert.Equal(HttpStatusCode.NotFound, Press(pin));
    }

    [Fact]
    public void An_update_whose_download_does_not_match_its_checksum_is_refused()
    {
        using var w = With(_ => { });
        var exe = File.ReadAllBytes(typeof(AppUpdate).Assembly.Location);
        File.AppendAllText(CassieServer.AppFile, "changed after the server announced it");
        TestEnv.WhenOpen("Update", f => TestEnv.Find<Button>(f, "Yes").PerformClick());
        w.Click("Check for updates");
        Assert.True(TestEnv.PumpUntil(() => w.Status.StartsWith("Update refused"), 10000), w.Status);
        Assert.Equal(exe, File.ReadAllBytes(typeof(AppUpdate).Assembly.Location));
    }
}
