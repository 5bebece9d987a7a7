/*
 * Holds user settings that are saved as JSON under the roaming application data folder. Load reads
 * the tabbed v2 file, falls back to its backups and then to the flat legacy file, and fills in
 * missing ids, names and defaults so later code gets non-null tabs and entries. Save writes the v2
 * file and a flat legacy copy. It skips any file that Load could neither read nor back up, using
 * flags that Load sets on the instance it returns.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MicSoundboard;

internal sealed class AppSettings
{
    public string? MicId { get; set; }
    public string? MonitorId { get; set; }
    public int MicVolume { get; set; } = 100;
    public int SoundsVolume { get; set; } = 80;
    public int MonitorVolume { get; set; } = 60;
    public bool SendMic { get; set; } = true;
    public bool HearMic { get; set; }
    public bool HearSounds { get; set; } = true;
    public bool UseCableAsDefault { get; set; } = true;
    public bool OneAtATime { get; set; } = true;
    public Hotkey? StopHotkey { get; set; }
    public string? RestoreConsoleId { get; set; }
    public string? RestoreCommsId { get; set; }
    /// <summary>Flat sound list of the first tab, kept for the pre-tabs settings file.</summary>
    public List<SoundEntry> Sounds { get; set; } = new();
    public List<SoundTab>? Tabs { get; set; }
    public int ActiveTab { get; set; }
    public Hotkey? NextTabHotkey { get; set; }
    public Hotkey? PrevTabHotkey { get; set; }
    public Hotkey? MonitorUpHotkey { get; set; }
    public Hotkey? MonitorDownHotkey { get; set; }
    public int MonitorStep { get; set; } = 10;
    public bool Overlay { get; set; } = true;
    public string? ServerUrl { get; set; }
    public string? ServerOptionsJson { get; set; }
    public bool AllowRemote { get; set; }
    public string? RemotePin { get; set; }
    [JsonExtensionData] public Dictionary<string, JsonElement>? Extra { get; set; }

    // A file that could not be read and could not be backed up is never overwritten.
    [JsonIgnore] bool v2ReadOnly;
    [JsonIgnore] bool legacyReadOnly;
    /// <summary>
    /// Set per instance, so only the first Save of a loaded object copies the existing v2 file to a
    /// timestamped backup; it stays false if that copy fails, so the next Save tries again.
    /// </summary>
    [JsonIgnore] bool backedUpThisSession;

    const int KeepBackups = 8;

    static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    static string SettingsDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MicSoundboard");
    static string V2File => Path.Combine(SettingsDir, "settings.v2.json");
    static string LegacyFile => Path.Combine(SettingsDir, "settings.json");
    static string BackupDir => Path.Combine(SettingsDir, "backups");
    /// <summary>
    /// The local time is fixed-width and runs to the second, so ordinal order of backup names is
    /// time order; two stamps in the same second collide, and the later copy overwrites the earlier
    /// one.
    /// </summary>
    static string Stamp => DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);

    /// <summary>
    /// Returns false on any exception instead of throwing; with overwrite false, an existing target
    /// is left as is and still counts as success.
    /// </summary>
    static bool CopyTo(string from, string to, bool overwrite = true)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(to)!);
            if (overwrite || !File.Exists(to)) File.Copy(from, to, overwrite);
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// A missing file gives null with unreadable false; a read or parse error, or a file holding
    /// JSON null, gives null with unreadable true.
    /// </summary>
    static AppSettings? TryRead(string path, out bool unreadable)
    {
        unreadable = false;
        if (!File.Exists(path)) return null;
        try
        {
            var s = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path));
            if (s != null) return s;
        }
        catch { }
        unreadable = true;
        return null;
    }

    static bool HasTabs(AppSettings? s) => s?.Tabs != null && s.Tabs.Any(t => t != null);

    /// <summary>Timestamped backups, newest first.</summary>
    static IEnumerable<string> Backups()
    {
        try
        {
            // The "2" after the dash matches only the timestamped names and leaves out the
            // "unreadable" copies; ToList runs inside the try, so a missing folder yields an empty
            // list.
            return Directory.GetFiles(BackupDir, "settings.v2-2*.json")
                            .OrderByDescending(f => f, StringComparer.Ordinal).ToList();
        }
        catch { return Enumerable.Empty<string>(); }
    }

    public static AppSettings Load()
    {
        bool v2ReadOnly = false, legacyReadOnly = false;

        var s = TryRead(V2File, out bool v2Unreadable);
        if (v2Unreadable)
        {
            if (!CopyTo(V2File, Path.Combine(BackupDir, "settings.v2-unreadable-" + Stamp + ".json")))
                v2ReadOnly = true;
            // Tries the .bak first, then the backups newest first, and stops at the first one with
            // a tab; if none has a tab, the legacy branch below replaces whatever s holds.
            foreach (var file in Backups().Prepend(V2File + ".bak"))
                if (HasTabs(s = TryRead(file, out _))) break;
        }

        // Also taken when the v2 file is missing, or is readable but has no non-null tab, in which
        // case its contents are dropped.
        if (!HasTabs(s))
        {
            var legacy = TryRead(LegacyFile, out bool legacyUnreadable);
            if (legacyUnreadable && !CopyTo(LegacyFile, Path.Combine(SettingsDir, "settings.unreadable-" + Stamp + ".json")))
                legacyReadOnly = true;
            // Keeps a one-time snapshot: overwrite is false, so the first copy made is never
            // replaced.
            if (File.Exists(LegacyFile))
                CopyTo(LegacyFile, Path.Combine(SettingsDir, "settings.before-tabs.json"), overwrite: false);
            if (!HasTabs(legacy) && HasTabs(TryRead(LegacyFile + ".bak", out _)))
                legacy = TryRead(LegacyFile + ".bak", out _);

            s = legacy ?? new AppSettings();
            s.Sounds ??= new();
            if (!HasTabs(s))
                s.Tabs = new() { new SoundTab { Name = "Main", Entries = s.Sounds.ToList() } };
        }

        s!.v2ReadOnly = v2ReadOnly;
        s.legacyReadOnly = legacyReadOnly;

        // At least one tab survives this, since every path above ends with HasTabs true or with a
        // newly made tab.
        s.Tabs!.RemoveAll(t => t == null);
        foreach (var tab in s.Tabs)
        {
            tab.Id ??= Guid.NewGuid().ToString("N");
            if (string.IsNullOrWhiteSpace(tab.Name)) tab.Name = "Tab";
            tab.Entries ??= new();
            // Sound-kind entries without a file name are dropped; other kinds need no file.
            tab.Entries.RemoveAll(e => e == null || e.IsSound && string.IsNullOrEmpty(e.FileName));
            foreach (var e in tab.Entries)
            {
                e.Id ??= Guid.NewGuid().ToString("N");
                e.Name ??= e.IsSound ? Path.GetFileNameWithoutExtension(e.FileName) : "CASSIE";
                // Only live and record entries get default CASSIE settings; playlast and sound
                // entries are left as they are.
                if (e.Kind is SoundEntry.KindLive or SoundEntry.KindRecord)
                    e.Cassie ??= new CassieSettings();
            }
        }

        // For example, ActiveTab 5 with two tabs becomes 1 and -3 becomes 0; on the next line a
        // MonitorStep of 0 becomes 1.
        s.ActiveTab = Math.Clamp(s.ActiveTab, 0, s.Tabs.Count - 1);
        s.MonitorStep = Math.Clamp(s.MonitorStep, 1, 50);
        return s;
    }

    /// <summary>Write to a temp file, then swap it in; falls back to a plain copy.</summary>
    static void WriteSwap(string path, string json, bool keepBak)
    {
        string tmp = path + ".tmp";
        File.WriteAllText(tmp, json);
        if (File.Exists(path))
        {
            try
            {
                // File.Replace needs the target to exist, hence the check; if Replace or Move
                // fails, the plain copy below runs instead.
                if (keepBak) File.Replace(tmp, path, path + ".bak", true);
                else File.Move(tmp, path, true);
                return;
            }
            catch { }
        }
        File.Copy(tmp, path, true);
        File.Delete(tmp);
    }

    public void Save()
    {
        if (Tabs == null || Tabs.Count == 0) return;
        // Keeps the flat Sounds list equal to the sound entries of tab 0, which is all the legacy
        // file can hold.
        Sounds = Tabs[0].Entries.Where(e => e.IsSound).ToList();

        try { Directory.CreateDirectory(SettingsDir); }
        catch { return; }

        if (!v2ReadOnly)
        {
            try
            {
                if (!backedUpThisSession && File.Exists(V2File))
                {
                    backedUpThisSession = CopyTo(V2File, Path.Combine(BackupDir, "settings.v2-" + Stamp + ".json"));
                    // The names come newest first, so skipping eight deletes only older backups;
                    // with ten backups, the two oldest go.
                    foreach (var old in Backups().Skip(KeepBackups))
                    {
                        try { File.Delete(old); } catch { }
                    }
                }
                WriteSwap(V2File, JsonSerializer.Serialize(this, JsonOptions), keepBak: true);
            }
            catch { }
        }

        if (!legacyReadOnly)
        {
            try
            {
                // Older builds read only this flat shape; chord hotkeys are unknown to them.
                var legacy = new
                {
                    MicId,
                    MonitorId,
                    MicVolume,
                    SoundsVolume,
                    MonitorVolume,
                    SendMic,
                    HearMic,
                    HearSounds,
                    UseCableAsDefault,
                    StopHotkey = (StopHotkey?.IsChord ?? false) ? null : StopHotkey,
                    Sounds = Sounds.Select(e => new
                    {
                        e.Id,
                        e.Name,
                        e.FileName,
                        e.Volume,
                        Hotkey = (e.Hotkey?.IsChord ?? false) ? null : e.Hotkey,
                    }).ToList(),
                    RestoreConsoleId,
                    RestoreCommsId,
                };
                // The legacy file gets no .bak, and this write runs even if the v2 write above
                // failed.
                WriteSwap(LegacyFile, JsonSerializer.Serialize(legacy, JsonOptions), keepBak: false);
            }
            catch { }
        }
    }
}
