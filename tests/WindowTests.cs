// The main window's own jobs: start on the devices, keep the tabs, hotkeys and chords, the default-mic takeover.
public class WindowTests
{
    /// <summary>
    /// Modifiers 0x0002 is the Win32 Ctrl flag, so this is Ctrl+F9.
    /// </summary>
    private static readonly Hotkey CtrlF9 = new() { Modifiers = 0x0002, Key = (int)Keys.F9 };

    /// <summary>
    /// xUnit makes a new instance for each test, so every test starts with no settings and a fresh
    /// device folder.
    /// </summary>
    public WindowTests() => TestEnv.Fresh();

    private static string DefaultsFile => Path.Combine(Environment.GetEnvironmentVariable("AUDIO_DEVICES_DIR")!, "defaults.txt");
    private static string Defaults() => File.ReadAllText(DefaultsFile);
    /// <summary>
    /// One defaults.txt line is flow, role and device id, separated by tabs; for example
    /// Line("console", "Microphone") is "capture", "console" and the id Audio.DeviceId gives for
    /// "Microphone".
    /// </summary>
    private static string Line(string role, string name, string flow = "capture") => $"{flow}\t{role}\t{Audio.DeviceId(name)}";

    [Fact]
    public void The_window_opens_on_the_stand_in_devices_and_runs_into_the_cable()
    {
        using var w = new Window();
        Assert.Equal(["Microphone (Stand-in USB Mic)"], w.Get<ComboBox>("micCombo").Items.Cast<DeviceItem>().Select(d => d.Name));
        Assert.Equal(["(don't play anything to my headphones)", "Headphones (Stand-in Audio)"],
            w.Get<ComboBox>("monitorCombo").Items.Cast<DeviceItem>().Select(d => d.Name));
        Assert.Equal("Headphones (Stand-in Audio)", w.Get<ComboBox>("monitorCombo").Text);
        Assert.StartsWith("✔ VB-Cable found", w.Get<Label>("cableLabel").Text);
        Assert.Equal("Running. Your mic and sounds are going into the virtual cable.", w.Status);
    }

    [Fact]
    public void Tabs_made_renamed_moved_and_removed_are_there_after_a_restart()
    {
        using (var w = new Window())
        {
            TestEnv.Answer("New tab", "Voice");
            w.Click("+ New tab");
            TestEnv.Answer("New tab", "Calls");
            w.Click("+ New tab");
            TestEnv.Answer("Rename tab", "Phone");
            w.Click("Rename tab…");
            w.Click("◀ Move tab");
            w.Get<TabControl>("tabs").SelectedIndex = 2;
            w.Click("Remove tab");
        }
        using var again = new Window();
        Assert.Equal(["1. Main", "2. Phone"], again.Get<TabControl>("tabs").TabPages.Cast<TabPage>().Select(p => p.Text));
    }

    [Fact]
    public void A_hotkey_message_runs_its_action_only_while_that_key_is_bound()
    {
        var s = AppSettings.Load();
        s.Tabs!.Add(new SoundTab { Name = "Second" });
        s.NextTabHotkey = CtrlF9;
        s.Save();
        using var w = new Window();
        // 0x0312 is WM_HOTKEY, with modifiers in the low word of lParam and the key in the high
        // word; this is Ctrl+F10 under the next-tab id, which must be ignored because it is not
        // the bound combo.
        w.Send(0x0312, 90, 0x0002 | (int)Keys.F10 << 16);     // a message left from another binding
        Assert.Equal(0, w.Settings.ActiveTab);
        w.Send(0x0312, 90, 0x0002 | (int)Keys.F9 << 16);
        Assert.Equal(1, w.Settings.ActiveTab);
        Assert.Equal("Tab 2: Second  (0 entries)", w.Status);
    }

    [Fact]
    public void A_combo_another_app_holds_is_reported_and_the_headphone_keys_nudge_only_the_headphones()
    {
        var s = AppSettings.Load();
        s.Tabs![0].Entries.Add(new SoundEntry { Id = "e", Name = "Horn", FileName = "/none.wav", Hotkey = CtrlF9 });
        s.MonitorUpHotkey = new Hotkey { Modifiers = 0x0002, Key = (int)Keys.F8 };
        s.Save();
        // Taking Ctrl+F9 first under another handle makes the window's own registration of it
        // fail; finally frees it for later tests.
        Assert.True(RegisterHotKey((IntPtr)1, 1, CtrlF9.Modifiers, (uint)CtrlF9.Key));   // another app's window
        try
        {
            using var w = new Window();
            w.Click("Clear hotkey");                                // registers again, with nothing selected
            Assert.Equal("Another app already uses these hotkeys, pick different ones: Horn", w.Status);
            // Ctrl+F8 under id 92 is the bound headphone-up combo, raising the monitor bar to 70.
            w.Send(0x0312, 92, 0x0002 | (int)Keys.F8 << 16);
            Assert.Equal("Headphone volume: 70%  (only what you hear; the cable is unchanged)", w.Status);
            Assert.Equal(70, w.Get<TrackBar>("monitorVolBar").Value);
            TestEnv.Pump(500);
            // After half a second the headphone file holds between 0.1 and 0.2 seconds of sound in
            // its left channel at 48000 Hz, while the cable file holds none.
            Assert.InRange(Audio.Sound(Audio.Read(Audio.Wav("Headphones")).Left, 48000).Seconds, 0.1, 0.2);
            Assert.Equal(0, Audio.Sound(Audio.Read(Audio.Wav("CABLE Input")).Left, 48000).Seconds);
        }
        finally { UnregisterHotKey((IntPtr)1, 1); }
    }

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

    [Fact]
    public void A_captured_combo_is_taken_from_where_it_was_and_a_chord_fires_by_its_message()
    {
        var s = AppSettings.Load();
        s.Tabs![0].Entries.Add(new SoundEntry { Id = "e", Name = "Horn", FileName = "/none.wav" });
        s.StopHotkey = CtrlF9;
        s.Save();
        using var w = new Window();
        var list = w.Get<ListView>("list");
        list.Items[0].Selected = true;
        w.Click("Set hotkey…");
        // The combo arrives the way ProcessCmdKey sees it during capture; the key-up ends capture,
        // and the combo then moves from Stop all to the entry.
        w.KeyDown(Keys.Control | Keys.F9);
        w.KeyUp(Keys.F9);
        Assert.True(CtrlF9.Same(w.Settings.Tabs![0].Entries[0].Hotkey));
        Assert.Null(w.Settings.StopHotkey);
        Assert.Equal("Hotkey set to Ctrl+F9. (Removed it from Stop all.) ", w.Status);
        Assert.Equal("Ctrl+F9", list.Items[0].SubItems[1].Text);

        // Escape during capture leaves the next-tab binding as it was.
        w.Click("Next tab: none…");
        w.KeyDown(Keys.Escape);
        Assert.Equal("Hotkey unchanged.", w.Status);
        TestEnv.Answer("New tab", "Second");
        w.Click("+ New tab");
        w.Click("Next tab: none…");
        // Two keys pressed in a row with no modifier and no key-up between them make a chord.
        w.KeyDown(Keys.NumPad0);
        w.KeyDown(Keys.NumPad1);
        Assert.Equal("Numpad0 + Numpad1", w.Settings.NextTabHotkey!.ToString());
        // 0x8051 lies above WM_APP (0x8000), so it is a private message; lParam carries a
        // chord-set version, and only the current chordVersion counts, so this one leaves the new
        // tab at index 1 and the next wraps back to tab 0.
        w.Send(0x8051, 90, w.Get<int>("chordVersion") - 1);   // from an older chord set: dropped
        Assert.Equal(1, w.Settings.ActiveTab);
        w.Send(0x8051, 90, w.Get<int>("chordVersion"));
        Assert.Equal(0, w.Settings.ActiveTab);
    }

    [Fact]
    public void Cable_output_is_the_default_mic_while_the_box_is_ticked_and_the_window_open()
    {
        using (var w = new Window())
        {
            // With default settings the cable holds all three capture roles, and the microphone's
            // id is kept to give back later.
            foreach (var role in new[] { "console", "multimedia", "communications" }) Assert.Contains(Line(role, "CABLE Output"), Defaults());
            Assert.Equal(Audio.DeviceId("Microphone"), w.Settings.RestoreConsoleId);
            // Unticking gives the console role back to the microphone and clears the kept id.
            TestEnv.Find<CheckBox>(w.Form, "Make CABLE Output the default Windows mic while this app is open").Checked = false;
            Assert.Contains(Line("console", "Microphone"), Defaults());
            Assert.Null(w.Settings.RestoreConsoleId);
            TestEnv.Find<CheckBox>(w.Form, "Make CABLE Output the default Windows mic while this app is open").Checked = true;
            TestEnv.Pump(1100);                                       // past the guard against its own change
            // An outside change of the communications default to the mic must be taken back within
            // the five seconds PumpUntil allows.
            PolicyConfig.SetDefault(Audio.DeviceId("Microphone"), NAudio.CoreAudioApi.Role.Communications);
            Assert.True(TestEnv.PumpUntil(() => Defaults().Contains(Line("communications", "CABLE Output"))));
        }
        // Closing the window hands the roles back to the microphone.
        Assert.Contains(Line("console", "Microphone"), Defaults());
        Assert.Contains(Line("communications", "Microphone"), Defaults());
    }

    [Fact]
    public void A_start_gives_back_the_mic_a_killed_run_took_and_moves_the_speaker_off_the_cable()
    {
        var s = AppSettings.Load();
        s.UseCableAsDefault = false;
        s.RestoreConsoleId = Audio.DeviceId("Microphone");
        s.Save();
        // Leaves things as a killed run would: the cable holds every capture role and CABLE Input
        // is the console speaker, with a kept mic id though the box is unticked.
        File.WriteAllLines(DefaultsFile, new[] { "console", "multimedia", "communications" }.Select(r => Line(r, "CABLE Output"))
            .Append(Line("console", "CABLE Input", "render")));
        using var w = new Window();
        foreach (var role in new[] { "console", "multimedia", "communications" })
        {
            // Startup gives each capture role back to the microphone and each render role to the
            // headphones.
            Assert.Contains(Line(role, "Microphone"), Defaults());
            Assert.Contains(Line(role, "Headphones", "render"), Defaults());
        }
        Assert.Null(w.Settings.RestoreConsoleId);
    }
}
