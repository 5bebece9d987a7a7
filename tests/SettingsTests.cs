using System.Text.Json;

// The settings file: what is saved comes back, and a damaged file never costs the user their tabs.
public class SettingsTests
{
    public SettingsTests() => TestEnv.Fresh();

    [Fact]
    public void An_unreadable_file_is_kept_aside_and_its_backup_loads()
    {
        var s = AppSettings.Load();
        s.Tabs!.Add(new SoundTab { Name = "Voice" });
        s.Save();
        s.Save();                                                   // the second save keeps the first as .bak
        var file = Path.Combine(TestEnv.SettingsDir, "settings.v2.json");
        File.WriteAllText(file, "{ broken");
        var loaded = AppSettings.Load();
        Assert.Equal(new[] { "Main", "Voice" }, loaded.Tabs!.Select(t => t.Name));
        Assert.Single(Directory.GetFiles(Path.Combine(TestEnv.SettingsDir, "backups"), "settings.v2-unreadable-*.json"));
    }

    [Fact]
    public void The_flat_file_for_older_builds_leaves_chords_out()
    {
        var s = AppSettings.Load();
        s.StopHotkey = new Hotkey { HoldKey = (int)Keys.NumPad0, Key = (int)Keys.NumPad1 };
        s.Tabs![0].Entries.Add(new SoundEntry { Id = "a", FileName = "/x.wav", Hotkey = new Hotkey { Key = (int)Keys.F5 } });
        s.Save();
        using var legacy = JsonDocument.Parse(File.ReadAllText(Path.Combine(TestEnv.SettingsDir, "settings.json")));
        Assert.Equal(JsonValueKind.Null, legacy.RootElement.GetProperty("StopHotkey").ValueKind);
        Assert.Equal((int)Keys.F5, legacy.RootElement.GetProperty("Sounds")[0].GetProperty("Hotkey").GetProperty("Key").GetInt32());
        var back = AppSettings.Load();
        Assert.True(back.StopHotkey!.IsChord);
    }

    [Fact]
    public void A_flat_file_becomes_one_main_tab()
    {
        Directory.CreateDirectory(TestEnv.SettingsDir);
        File.WriteAllText(Path.Combine(TestEnv.SettingsDir, "settings.json"),
            """{"Sounds":[{"FileName":"/a.wav"},{"Name":"no file"}],"ActiveTab":4,"MonitorStep":80}""");
        var s = AppSettings.Load();
        var tab = Assert.Single(s.Tabs!);
        Assert.Equal("Main", tab.Name);
        Assert.Equal("a", Assert.Single(tab.Entries).Name);
        Assert.Equal(0, s.ActiveTab);
        Assert.Equal(50, s.MonitorStep);
    }
}
