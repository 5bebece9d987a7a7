/*
 * Runs the main window of a soundboard that mixes a chosen microphone and sound files into a
 * virtual audio cable. It can also send the mic to a voice server and feed the server's
 * synthesized speech back into the same cable. Settings load once into `settings`, and each
 * handler writes changes back through settings.Save(). StartEngine rebuilds the AudioEngine
 * whenever a device changes. Hotkeys come from global keys, one per tab and the current tab's
 * entries; RegisterAllHotkeys re-derives them after any change, and WndProc routes WM_HOTKEY and
 * chord messages to Trigger, SwitchToTab or a global action. Live-session events reach OnLiveEvent
 * on the UI thread through InvokeSafe.
 */
using NAudio.CoreAudioApi;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace MicSoundboard;

internal sealed class MainForm : Form
{
    /// <summary>
    /// WM_HOTKEY and WM_ACTIVATEAPP are the standard Win32 message ids. WndProc handles the first
    /// as a registered hotkey press and uses the second only to reinstall the chord hook.
    /// </summary>
    private const int WM_HOTKEY = 0x0312;
    private const int WM_ACTIVATEAPP = 0x001C;
    /// <summary>
    /// A private message in the application range above 0x8000. WndProc reads it as a chord press,
    /// with the hotkey id in WParam and the chordVersion it was sent under in LParam.
    /// </summary>
    private const int WM_CHORD = 0x8051;
    /// <summary>
    /// Modifier flags in RegisterHotKey's format. WndProc masks WM_HOTKEY's low word with only Alt,
    /// Control and Shift, so MOD_NOREPEAT matters only at registration, where it keeps a held key
    /// from firing again.
    /// </summary>
    private const uint MOD_ALT = 0x0001;
    private const uint MOD_CONTROL = 0x0002;
    private const uint MOD_SHIFT = 0x0004;
    private const uint MOD_NOREPEAT = 0x4000;

    /// <summary>
    /// Hotkey ids shared by RegisterHotKey, the chord hook and the dispatch maps. Global keys use
    /// fixed ids from 90 to 99, tabs use 200 plus their index, and entries use 2000 plus their
    /// position in the current tab.
    /// </summary>
    private const int NextTabId = 90;
    private const int PrevTabId = 91;
    private const int MonUpId = 92;
    private const int MonDownId = 93;
    private const int LiveKeyId = 98;       // fallback id for the current live-voice entry's own key
    private const int StopHotkeyId = 99;
    private const int FirstTabHotkeyId = 200;   // + tab index (200..)
    private const int FirstSoundHotkeyId = 2000; // + sound index

    /// <summary>
    /// Lower-case, dot-prefixed extensions. AddSounds compares
    /// Path.GetExtension(f).ToLowerInvariant() against this list, so "Song.MP3" passes. Both file
    /// dialogs build their filter from it as "*.wav;*.mp3;…".
    /// </summary>
    internal static readonly string[] AudioExtensions =
        { ".wav", ".mp3", ".m4a", ".aac", ".wma", ".flac", ".aif", ".aiff" };

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

    [DllImport("user32.dll")]
    private static extern bool GetLastInputInfo(ref LASTINPUTINFO plii);

    /// <summary>
    /// Loaded while the form is constructed, before BuildUi, which reads it for every control's
    /// starting value.
    /// </summary>
    private readonly AppSettings settings = AppSettings.Load();
    /// <summary>
    /// Filled in the constructor before BuildUi runs, because BuildUi attaches a capture button to
    /// each GlobalKey and UpdateTabUi labels those buttons.
    /// </summary>
    private readonly GlobalKey[] globals;

    // --- audio ---
    private AudioEngine? engine;
    /// <summary>
    /// Set by LoadDevices, and null when that endpoint isn't present. cableInputId is the render
    /// endpoint the engine writes into; cableOutputId is the capture endpoint that can be made the
    /// Windows default mic.
    /// </summary>
    private string? cableInputId;
    private string? cableOutputId;
    /// <summary>
    /// The default capture devices from before this app made the cable the default mic. They are
    /// mirrored into settings so that a run that ends without restoring can hand them back on the
    /// next start.
    /// </summary>
    private string? restoreConsoleId;
    private string? restoreCommsId;
    /// <summary>
    /// True while this app holds the cable as the default mic. It gates RestoreDefaultMic and the
    /// re-enforcement in OnWindowsDefaultChanged.
    /// </summary>
    private bool tookOverDefault;
    private DefaultDeviceWatcher? watcher;
    /// <summary>
    /// Set only after RegisterEndpointNotificationCallback succeeds, so OnFormClosing unregisters
    /// only a callback that was actually registered.
    /// </summary>
    private bool watcherRegistered;
    private readonly MMDeviceEnumerator enumerator = new();
    /// <summary>
    /// Stamped by SetCableAsDefault. The device watcher ignores notifications within one second of
    /// it, because those are this app's own change coming back.
    /// </summary>
    private DateTime lastEnforce = DateTime.MinValue;
    private ChordHook? chordHook;
    /// <summary>
    /// Raised each time RegisterAllHotkeys hands the hook a new chord set. A WM_CHORD carrying any
    /// other value is dropped.
    /// </summary>
    private int chordVersion;
    private readonly Dictionary<string, float[]> tones = new();   // generated beeps, per name and sample rate

    // --- hotkeys ---
    private readonly List<int> registeredHotkeys = new();
    /// <summary>
    /// Maps ids to entries for both registered keys and chords, including LiveKeyId.
    /// UnregisterAllHotkeys clears it and RegisterAllHotkeys refills it, so it always matches the
    /// current tab's entries.
    /// </summary>
    private readonly Dictionary<int, SoundEntry> hotkeyMap = new();
    private readonly Dictionary<int, int> tabHotkeyMap = new();   // hotkey id -> tab index
    /// <summary>
    /// True until OnLoad has filled the device lists and registered hotkeys. The Check, Slider and
    /// combo handlers ignore changes while it is set, so the initial selections neither save
    /// settings nor start the engine once per control.
    /// </summary>
    private bool loading = true;
    /// <summary>
    /// During capture, the virtual-key code of the first key pressed, or 0 while none has been
    /// pressed yet. captureMods holds that key's Ctrl/Alt/Shift state as MOD_ flags.
    /// </summary>
    private int captureFirst;
    private uint captureMods;
    /// <summary>
    /// Counts uiTimer ticks between ChordWatchdog checks, and is reset to 0 after each check.
    /// </summary>
    private int watchdogTicks;
    /// <summary>
    /// The GlobalKey, SoundTab or SoundEntry a hotkey is being captured for. While non-null,
    /// RegisterAllHotkeys registers nothing and ProcessCmdKey and OnKeyUp interpret the keys.
    /// </summary>
    private object? capturingFor;

    // --- CASSIE's voice (the web-app protocol) ---
    private SoundEntry? renaming;
    private readonly List<LiveSession> sessions = new();     // every live session the worker still knows about
    private LiveSession? liveSession;                        // the one that owns the live toggle
    private ServerOptions? serverOptions;
    /// <summary>
    /// The most recently applied recording. Only the newest FetchLast may replace it, as decided by
    /// fetchSeq and appliedSeq.
    /// </summary>
    private LastRecording? lastRec;
    /// <summary>
    /// fetchSeq numbers each FetchLast call. appliedSeq is the number of the fetch whose result
    /// currently sits in lastRec.
    /// </summary>
    private int fetchSeq;
    private int appliedSeq;
    /// <summary>
    /// Set while SyncClipVolume moves the slider, so OnClipVolumeChanged doesn't write the shown
    /// value back into the selected entries.
    /// </summary>
    private bool syncingClipVolume;
    /// <summary>
    /// Set while code changes tabs.SelectedIndex, so the SelectedIndexChanged handler doesn't
    /// re-enter SwitchToTab.
    /// </summary>
    private bool syncingTabs;
    private readonly CaptionOverlay overlay = new();         // the live captions, in the corner of the screen
    private readonly LiveBus bus = new();                    // the session -> engine link (the ring + the TTS feed)
    private ComboBox micCombo = null!;
    private ComboBox monitorCombo = null!;
    private Label cableLabel = null!;
    private Label monitorLabel = null!;
    private Label serverLabel = null!;
    private Label liveLabel = null!;
    private Label remoteLabel = null!;
    private RemoteClient? remote;
    // Controls created by BuildUi.
    private CheckBox sendMicChk = null!, hearMicChk = null!, hearSoundsChk = null!, useDefaultChk = null!;
    private TrackBar micVolBar = null!, monitorVolBar = null!, soundsVolBar = null!, clipVolBar = null!;
    private LevelMeter micMeter = null!;
    private TabControl tabs = null!;
    private ListView list = null!;
    private TextBox serverBox = null!;
    private Button tabHotkeyBtn = null!;
    private ToolStripStatusLabel status = null!;
    private System.Windows.Forms.Timer uiTimer = null!;

    public MainForm()
    {
        // Each GlobalKey pairs a fixed id with a getter and setter into AppSettings and the action
        // its key runs. EndCapture, ClaimHotkey, RegisterAllHotkeys and WndProc all handle them
        // generically through these delegates.
        globals =
        [
            new GlobalKey
            {
                Label = "Stop all", Id = StopHotkeyId,
                Get = s => s.StopHotkey, Set = (s, h) => s.StopHotkey = h, Run = () => StopAll()
            },
            new GlobalKey
            {
                Label = "Next tab", Id = NextTabId,
                Get = s => s.NextTabHotkey, Set = (s, h) => s.NextTabHotkey = h, Run = () => SwitchToTab(settings.ActiveTab + 1)
            },
            new GlobalKey
            {
                Label = "Previous tab", Id = PrevTabId,
                Get = s => s.PrevTabHotkey, Set = (s, h) => s.PrevTabHotkey = h, Run = () => SwitchToTab(settings.ActiveTab - 1)
            },
            new GlobalKey
            {
                Label = "Headphones louder", Id = MonUpId,
                Get = s => s.MonitorUpHotkey, Set = (s, h) => s.MonitorUpHotkey = h, Run = () => NudgeMonitor(+1)
            },
            new GlobalKey
            {
                Label = "Headphones quieter", Id = MonDownId,
                Get = s => s.MonitorDownHotkey, Set = (s, h) => s.MonitorDownHotkey = h, Run = () => NudgeMonitor(-1)
            },
        ];
        // Options cached from the last successful fetch are parsed here, so entry descriptions and
        // per-character defaults work before the server has been reached.
        serverOptions = ServerOptions.Parse(settings.ServerOptionsJson);
        BuildUi();
    }

    /// <summary>
    /// These assume settings.ActiveTab is a valid index. The tab code keeps it in range:
    /// SwitchToTab wraps, RemoveTab clamps and refuses to remove the last tab, and NewTab and
    /// MoveTab set it to an existing position.
    /// </summary>
    private SoundTab CurrentTab => settings.Tabs[settings.ActiveTab];
    private List<SoundEntry> Entries => CurrentTab.Entries;

    /// <summary>
    /// Returns 32 hex digits with no hyphens. The value serves as tab and entry ids and as the key
    /// the engine uses to stop or re-gain a playing clip.
    /// </summary>
    private static string NewId() => Guid.NewGuid().ToString("N");

    // --- UI construction ---

    private void BuildUi()
    {
        SuspendLayout();
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Segoe UI", 9F);
        Text = "Mic Soundboard";
        ClientSize = new Size(920, 800);
        MinimumSize = new Size(700, 640);
        StartPosition = FormStartPosition.CenterScreen;

        // A single-column layout. The local Add appends one AutoSize row per control, except the
        // tab control, which gets a 100% row and so takes all remaining height.
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 0, Padding = new Padding(10) };
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        void Add(Control c, bool fill = false)
        {
            root.RowCount++;
            root.RowStyles.Add(fill ? new RowStyle(SizeType.Percent, 100F) : new RowStyle(SizeType.AutoSize));
            root.Controls.Add(c, 0, root.RowCount - 1);
        }

        // --- devices ---
        Add(Header("Devices"));
        {
            var grid = new TableLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 2, RowCount = 4 };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            for (var i = 0; i < grid.RowCount; i++) grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            micCombo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
            monitorCombo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
            cableLabel = new Label { AutoSize = true, Margin = new Padding(3, 6, 3, 3) };
            monitorLabel = new Label { AutoSize = true, Margin = new Padding(3, 6, 3, 3) };
            grid.Controls.Add(RowLabel("Your real microphone:"), 0, 0); grid.Controls.Add(micCombo, 1, 0);
            grid.Controls.Add(RowLabel("Headphones (to hear yourself):"), 0, 1); grid.Controls.Add(monitorCombo, 1, 1);
            grid.Controls.Add(RowLabel("Virtual cable:"), 0, 2); grid.Controls.Add(cableLabel, 1, 2);
            grid.Controls.Add(RowLabel("Hearing yourself:"), 0, 3); grid.Controls.Add(monitorLabel, 1, 3);
            Add(grid);
            // A device change saves and restarts the engine, because AudioEngine binds its devices
            // when it is constructed.
            micCombo.SelectedIndexChanged += (_, _) =>
            {
                if (loading) return;
                settings.MicId = (micCombo.SelectedItem as DeviceItem)?.Id;
                settings.Save();
                StartEngine();
            };
            monitorCombo.SelectedIndexChanged += (_, _) =>
            {
                if (loading) return;
                // The "none" item has a null Id and is stored as "". LoadDevices reads "" as the
                // user's choice of no headphones, while null means nothing has been chosen yet.
                settings.MonitorId = (monitorCombo.SelectedItem as DeviceItem)?.Id ?? "";
                settings.Save();
                StartEngine();
            };
        }

        // --- mixing ---
        Add(Header("Mic and hearing yourself"));
        {
            var row = Flow();
            sendMicChk = Check("Send my mic to the cable", settings.SendMic, v => { settings.SendMic = v; if (engine != null) engine.SendMic = v; });
            var micVol = ValueLabel();
            // Slider percentages become linear gains, so 150% on the mic bar sends MicGain 1.5f.
            // The mic bar goes up to 200, the headphone bar only to 100.
            micVolBar = Slider(200, settings.MicVolume, micVol, v => { settings.MicVolume = v; if (engine != null) engine.MicGain = v / 100f; });
            micMeter = new LevelMeter { Width = 140, Height = 14, Margin = new Padding(3, 10, 3, 3) };
            row.Controls.AddRange(
            [
                sendMicChk,
                RowLabel("Mic volume"), micVolBar, micVol,
                RowLabel("Level"), micMeter,
            ]);
            Add(row);

            row = Flow();
            hearMicChk = Check("Hear my mic", settings.HearMic, v => { settings.HearMic = v; if (engine != null) engine.HearMic = v; });
            hearSoundsChk = Check("Hear the soundboard", settings.HearSounds, v => { settings.HearSounds = v; if (engine != null) engine.HearSounds = v; });
            var monVol = ValueLabel();
            monitorVolBar = Slider(100, settings.MonitorVolume, monVol, v => { settings.MonitorVolume = v; if (engine != null) engine.MonitorGain = v / 100f; });
            row.Controls.AddRange(
            [
                hearMicChk,
                hearSoundsChk,
                RowLabel("Headphone volume"), monitorVolBar, monVol,
            ]);
            Add(row);
        }

        // --- cable default ---
        {
            var row = Flow();
            // Ticking takes over the default mic at once and unticking restores it. The setting is
            // saved after the device change so the restore ids are already persisted.
            useDefaultChk = Check("Make CABLE Output the default Windows mic while this app is open", settings.UseCableAsDefault, v =>
            {
                settings.UseCableAsDefault = v;
                if (v) TakeOverDefaultMic(); else RestoreDefaultMic();
                settings.Save();
            });
            row.Controls.Add(useDefaultChk);
            Add(row);
        }

        // --- cassie ---
        Add(Header("Live voice  (your voice → the Linux server → CASSIE's or Celebrimbor's voice into the cable)"));
        {
            var row = Flow();
            serverBox = new TextBox { Width = 250, Text = settings.ServerUrl ?? "", PlaceholderText = "http://192.168.0.236:8780", Margin = new Padding(3, 5, 3, 3) };
            // Leave normalises and saves the URL. Enter runs TestServer, which saves through
            // ServerBase, and SuppressKeyPress keeps the Enter from reaching the TextBox.
            serverBox.Leave += (_, _) => SaveServerUrl();
            serverBox.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; TestServer(); } };
            serverLabel = new Label { AutoSize = true, Margin = new Padding(3, 8, 3, 3), ForeColor = SystemColors.GrayText, Text = "Not connected yet." };
            row.Controls.AddRange(
            [
                RowLabel("Server URL:"), serverBox,
                Btn("Connect / test", TestServer),
                Btn("Refresh options", () => RefreshOptions(true)),
                serverLabel,
            ]);
            Add(row);

            row = Flow();
            row.Controls.Add(Check("Caption overlay (your live mic text, top-left of the screen)", settings.Overlay, v =>
            {
                settings.Overlay = v;
                settings.Save();
                // Turning the overlay off hides any caption at once. The handlers in OnLiveEvent
                // check settings.Overlay before showing new text.
                if (!v) overlay.HideNow();
            }));
            row.Controls.Add(Btn("Check for updates", CheckForUpdates));
            row.Controls.Add(new Label { AutoSize = true, Margin = new Padding(3, 8, 3, 3), ForeColor = SystemColors.GrayText, Text = "app version " + AppUpdate.Describe });
            Add(row);

            row = Flow();
            remoteLabel = new Label { AutoSize = true, Margin = new Padding(3, 8, 3, 3), ForeColor = SystemColors.GrayText, Text = "" };
            row.Controls.Add(Check("Allow remote sounds (the web page's Remote tab plays its pads through this mic)", settings.AllowRemote, v =>
            {
                settings.AllowRemote = v;
                settings.Save();
                // UpdateRemote starts or stops the remote client according to the new setting and
                // the current URL.
                UpdateRemote();
            }));
            row.Controls.AddRange(
            [
                Btn("New PIN", () => { settings.RemotePin = NewPin(); settings.Save(); UpdateRemote(); }),
                remoteLabel,
            ]);
            Add(row);

            liveLabel = new Label
            {
                AutoSize = true, Margin = new Padding(3, 3, 3, 3),
                ForeColor = SystemColors.GrayText
            };
            // The live label starts with the idle hint. OnLiveEvent returns to it when the last
            // session closes.
            SetLiveIdle();
            Add(liveLabel);
        }

        // --- soundboard ---
        Add(Header("Soundboard  (tabs = categories; double-click an entry to play it, drag files in to add them)"));
        {
            var row = Flow();
            row.Controls.AddRange(
            [
                Btn("+ New tab", NewTab),
                Btn("Rename tab…", () => RenameTab(settings.ActiveTab)),
                Btn("Remove tab", RemoveTab),
                Btn("◀ Move tab", () => MoveTab(-1)),
                Btn("Move tab ▶", () => MoveTab(+1)),
                tabHotkeyBtn = Btn("", () => BeginCapture(CurrentTab)),
                MenuBtn("Tab switch sound ▾", BuildTabSoundMenu),
            ]);
            Add(row);
        }

        tabs = new TabControl { Dock = DockStyle.Fill, Margin = new Padding(3, 3, 3, 6), Padding = new Point(10, 4) };
        tabs.SelectedIndexChanged += (_, _) =>
        {
            // A user's click on the tab strip arrives here. Code-driven selection changes set
            // syncingTabs first, so they don't switch twice.
            if (!syncingTabs && tabs.SelectedIndex >= 0) SwitchToTab(tabs.SelectedIndex);
        };
        tabs.MouseDoubleClick += (_, e) =>
        {
            // Double-click a tab to rename it.
            for (var i = 0; i < tabs.TabCount; i++)
            {
                // Finds which tab's header rectangle holds the click point, and renames only that
                // tab.
                if (tabs.GetTabRect(i).Contains(e.Location)) { RenameTab(i); break; }
            }
        };

        list = new ListView
        {
            Dock = DockStyle.Fill,
            View = View.Details,
            FullRowSelect = true,
            MultiSelect = true,
            HideSelection = false,
            LabelEdit = true,
            AllowDrop = true,
        };
        list.Columns.Add("Name", 200);
        list.Columns.Add("Hotkey", 130);
        list.Columns.Add("Volume", 70);
        list.Columns.Add("File / what it does", 420);
        list.DoubleClick += (_, _) => PlaySelected();
        list.SelectedIndexChanged += (_, _) => SyncClipVolume();
        list.BeforeLabelEdit += (_, e) => renaming = (SoundEntry)list.Items[e.Item].Tag!;
        // The edit is always cancelled and the name applied by hand. Blank or whitespace labels
        // leave the entry unchanged, and the new name is trimmed before it is saved.
        list.AfterLabelEdit += (_, e) =>
        {
            var entry = renaming;
            renaming = null;
            e.CancelEdit = true;   // we update the text ourselves, so the name is never lost
            if (entry == null || string.IsNullOrWhiteSpace(e.Label)) return;
            entry.Name = e.Label.Trim();
            settings.Save();
            // The row text is set later through BeginInvoke because a cancelled edit keeps the old
            // label once this handler returns. Rows are matched by Tag, so the right one is
            // updated even if the list was rebuilt.
            BeginInvoke(new Action(() =>
            {
                foreach (ListViewItem it in list.Items)
                {
                    if (it.Tag == entry) it.Text = entry.Name;
                }
            }));
        };
        list.DragEnter += (_, e) =>
        {
            // Only drops carrying files are accepted, as a copy. AddSounds then skips any file
            // whose extension isn't in AudioExtensions.
            if (e.Data != null && e.Data.GetDataPresent(DataFormats.FileDrop)) e.Effect = DragDropEffects.Copy;
        };
        list.DragDrop += (_, e) =>
        {
            if (e.Data?.GetData(DataFormats.FileDrop) is string[] files) AddSounds(files);
        };
        list.KeyDown += (_, e) =>
        {
            // Delete removes the selected entries. F2 edits the first selected entry's name in
            // place, and Enter opens the full edit dialog.
            if (e.KeyCode == Keys.Delete) RemoveSelected();
            else if (e.KeyCode == Keys.F2 && list.SelectedItems.Count > 0) list.SelectedItems[0]!.BeginEdit();
            else if (e.KeyCode == Keys.Enter) EditSelected();
        };
        Add(tabs, fill: true);   // the tab strip on top of the list; everything in the list belongs to the current tab

        {
            var row = Flow();
            row.Controls.AddRange(
            [
                Btn("Add sounds…", AddSoundsDialog),
                Btn("Add…", AddEntryDialog),
                Btn("Edit…", EditSelected),
                Btn("Remove", RemoveSelected),
                MenuBtn("Move to tab ▾", BuildMoveMenu),
                Btn("Set hotkey…", () => { var e = SelectedEntries().FirstOrDefault(); if (e != null) BeginCapture(e); else SetStatus("Select an entry first."); }),
                Btn("Clear hotkey", ClearSelectedHotkeys),
                Btn("▶ Play", PlaySelected),
                Btn("■ Stop all", () => StopAll()),
                Check("One at a time", settings.OneAtATime, v => { settings.OneAtATime = v; settings.Save(); }),
            ]);
            Add(row);
        }
        {
            var row = Flow();
            var clipVol = ValueLabel();
            // Starts disabled at 100. SyncClipVolume enables it and shows the first selected
            // entry's volume, and a change applies to every selected entry.
            clipVolBar = Slider(200, 100, clipVol, OnClipVolumeChanged);
            clipVolBar.Enabled = false;   // enabled while an entry is selected
            var soundsVol = ValueLabel();
            soundsVolBar = Slider(200, settings.SoundsVolume, soundsVol, v =>
            {
                settings.SoundsVolume = v; if (engine != null) engine.SoundsGain = v / 100f;
            });
            row.Controls.AddRange(
            [
                RowLabel("Selected entry volume"), clipVolBar, clipVol,
                RowLabel("   All sounds volume"), soundsVolBar, soundsVol,
            ]);
            Add(row);
        }

        Add(Header("Global hotkeys  (work in every tab; tab hotkeys are set per tab above)"));
        {
            var row = Flow();
            foreach (var g in globals)
            {
                // Each global key gets its own button that starts a capture for that key.
                // UpdateTabUi keeps the button text as "<Label>: <hotkey>…".
                g.Button = Btn("", () => BeginCapture(g));
                row.Controls.Add(g.Button);
            }
            Add(row);
        }

        // --- status ---
        var strip = new StatusStrip();
        status = new ToolStripStatusLabel { Spring = true, TextAlign = System.Drawing.ContentAlignment.MiddleLeft };
        strip.Items.Add(status);

        Controls.Add(root);
        Controls.Add(strip);
        root.BringToFront();

        // Ticks every 50 ms to decay the level meter and to count toward ChordWatchdog's check
        // every 200 ticks, about 10 seconds.
        uiTimer = new System.Windows.Forms.Timer { Interval = 50 };
        uiTimer.Tick += (_, _) => { UpdateMeter(); ChordWatchdog(); };

        // Lets the form see key events before the focused control, which the hotkey capture in
        // OnKeyUp depends on.
        KeyPreview = true;
        ResumeLayout(false);
        PerformLayout();
    }

    private Label Header(string text) => new()
    {
        Text = text,
        AutoSize = true,
        Font = new Font(Font, FontStyle.Bold),
        Margin = new Padding(0, 10, 0, 4)
    };

    private static Label RowLabel(string text) => new() { Text = text, AutoSize = true, Margin = new Padding(3, 8, 3, 3) };

    private static Label ValueLabel() => new()
    {
        AutoSize = true,
        MinimumSize = new Size(40, 0),
        Margin = new Padding(0, 8, 8, 3)
    };

    private static FlowLayoutPanel Flow() => new()
    {
        Dock = DockStyle.Fill,
        AutoSize = true,
        WrapContents = true,
        Margin = new Padding(0)
    };

    private static Button Btn(string text, Action click)
    {
        var b = new Button { Text = text, AutoSize = true, Padding = new Padding(6, 2, 6, 2) };
        b.Click += (_, _) => click();
        return b;
    }

    // A button that opens a popup menu right under itself. The menu is disposed when it closes (BeginInvoke,
    // so a click that picks an item still runs that item before the menu goes away).
    private Button MenuBtn(string text, Func<ContextMenuStrip> build)
    {
        var b = new Button { Text = text, AutoSize = true, Padding = new Padding(6, 2, 6, 2) };
        b.Click += (_, _) =>
        {
            var menu = build();
            menu.Closed += (_, _) => BeginInvoke(new Action(menu.Dispose));
            menu.Show(b, new Point(0, b.Height));
        };
        return b;
    }

    /// <summary>
    /// The handler is attached after Checked is set in the initializer, so the starting value never
    /// fires it. Later changes reach `changed` only after loading ends.
    /// </summary>
    private CheckBox Check(string text, bool value, Action<bool> changed)
    {
        var c = new CheckBox { Text = text, AutoSize = true, Checked = value, Margin = new Padding(3, 7, 12, 3) };
        c.CheckedChanged += (_, _) => { if (!loading) changed(c.Checked); };
        return c;
    }

    /// <summary>
    /// Clamps the stored value into 0..max, so an out-of-range saved volume can't throw when
    /// assigned. The percentage label follows every move, but `changed` runs only once loading is
    /// over.
    /// </summary>
    private TrackBar Slider(int max, int value, Label valueLabel, Action<int> changed)
    {
        var bar = new TrackBar
        {
            Minimum = 0,
            Maximum = max,
            Value = Math.Clamp(value, 0, max),
            TickStyle = TickStyle.None,
            Width = 140,
            SmallChange = 5,
            LargeChange = 10,
            Margin = new Padding(3, 3, 0, 0)
        };
        valueLabel.Text = $"{bar.Value}%";
        bar.ValueChanged += (_, _) =>
        {
            valueLabel.Text = $"{bar.Value}%";
            if (!loading) changed(bar.Value);
        };
        return bar;
    }

    private void SetStatus(string text) => status.Text = text;

    // The "Remote sounds" setting, the pairing PIN and the messages under the checkbox. Started / redone
    // whenever the relevant bits change.
    private void UpdateRemote()
    {
        // The client is created once and reused. Its status callback skips the label once the form
        // is disposed, since that callback may come late.
        remote ??= new RemoteClient(this, () => engine, bus, t => { if (!IsDisposed) remoteLabel.Text = t; });
        // Enabling remote without a PIN generates and saves one first, so Start always receives a
        // four-digit PIN.
        if (settings.AllowRemote && string.IsNullOrEmpty(settings.RemotePin))
        {
            settings.RemotePin = NewPin();
            settings.Save();
        }
        if (settings.AllowRemote && CassieHttp.IsValid(settings.ServerUrl))
            remote.Start(settings.ServerUrl!, settings.RemotePin!);
        else
            remote.Stop(settings.AllowRemote ? "Remote sounds: set the server URL first." : "");
    }

    private static string NewPin() => System.Security.Cryptography.RandomNumberGenerator
        .GetInt32(1000, 10000)  // 1000..9999, always four digits
        .ToString(System.Globalization.CultureInfo.InvariantCulture);

    // A local sound takes over from any pad the remote page is playing.
    private void StopRemoteSounds() => engine?.StopWhere(k => k.StartsWith("remote:", StringComparison.Ordinal));

    /// <summary>
    /// Queues the action onto the UI thread for callbacks from audio, device and session threads.
    /// It does nothing without a window handle, and swallows the exception BeginInvoke can throw if
    /// the form closes between the check and the call.
    /// </summary>
    private void InvokeSafe(Action a)
    {
        try { if (IsHandleCreated && !IsDisposed) BeginInvoke(a); } catch { }
    }

    // --- lifecycle ---

    protected override void OnLoad(EventArgs e)
    {
        // The order matters. The chord hook needs the window handle, which exists by now.
        // FixCableAsDefaultSpeaker and the mic takeover need the cable ids from LoadDevices.
        // Hotkeys are registered and loading cleared before StartEngine, so later control changes
        // are live.
        base.OnLoad(e);
        chordHook = new ChordHook(Handle);
        LoadDevices();
        RebuildTabs();
        FixCableAsDefaultSpeaker();

        // With the takeover setting on, the default mic is taken over again. The restore ids saved
        // by an earlier run are reused rather than overwritten.
        if (settings.UseCableAsDefault)
        {
            TakeOverDefaultMic();
        }
        else if (settings.RestoreConsoleId != null)
        {
            // A previous run was killed without restoring. Give the user their mic back.
            restoreConsoleId = settings.RestoreConsoleId;
            restoreCommsId = settings.RestoreCommsId ?? restoreConsoleId;
            tookOverDefault = true;
            RestoreDefaultMic();
        }

        // Windows reports default-device changes to the watcher, which forwards them to
        // OnWindowsDefaultChanged. A failed registration only loses the re-enforcement of the
        // cable as default mic.
        watcher = new DefaultDeviceWatcher(OnWindowsDefaultChanged);
        try
        {
            enumerator.RegisterEndpointNotificationCallback(watcher);
            watcherRegistered = true;
        }
        catch
        {
            /* not worth crashing over */
        }

        RegisterAllHotkeys();
        loading = false;
        StartEngine();
        uiTimer.Start();
        // The server is tested only when a URL was saved, so a first start doesn't show an error
        // under the URL box.
        if (!string.IsNullOrEmpty(settings.ServerUrl)) TestServer();
        UpdateRemote();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Shuts down in order: timer, device callback, hotkeys and chord hook, then mic-to-server
        // and every session, the overlay, the remote client and the engine. The default mic is
        // restored last and the settings saved.
        uiTimer.Stop();

        if (watcherRegistered)
        {
            try { enumerator.UnregisterEndpointNotificationCallback(watcher); } catch { }
            watcherRegistered = false;
        }

        UnregisterAllHotkeys();
        chordHook?.Dispose();
        chordHook = null;
        bus.MicToServer = false;
        // ToList copies the sessions, because closing events may later remove them from the live
        // list.
        foreach (var s in sessions.ToList()) s.Abort();
        overlay.Close();
        remote?.Stop("");
        StopEngine();

        if (tookOverDefault) RestoreDefaultMic();
        settings.Save();
        base.OnFormClosing(e);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // The enumerator is disposed only here, after OnFormClosing has used it to unregister the
        // device callback.
        try { enumerator.Dispose(); } catch { }
        base.OnFormClosed(e);
    }

    // --- devices ---

    private static bool IsVbCable(string name) =>
        name.StartsWith("CABLE", StringComparison.OrdinalIgnoreCase) &&
        name.Contains("VB-Audio", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns null when Windows has no default endpoint for that flow and role, or the lookup
    /// throws.
    /// </summary>
    private string? DefaultId(DataFlow flow, Role role)
    {
        try { return enumerator.GetDefaultAudioEndpoint(flow, role).ID; } catch { return null; }
    }

    private void LoadDevices()
    {
        // The cable endpoints are left out of both pickers, so the cable can't be chosen as the
        // real mic or as the headphones. Only the "CABLE Output" capture and "CABLE Input" render
        // names are recorded.
        cableInputId = cableOutputId = null;
        var inputs = new List<DeviceItem>();
        foreach (var d in enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active))
        {
            if (IsVbCable(d.FriendlyName))
            {
                if (d.FriendlyName.StartsWith("CABLE Output", StringComparison.OrdinalIgnoreCase)) cableOutputId = d.ID;
            }
            else
            {
                inputs.Add(new DeviceItem(d.ID, d.FriendlyName));
            }
        }

        var outputs = new List<DeviceItem> { new(null, "(don't play anything to my headphones)") };
        foreach (var d in enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active))
        {
            if (IsVbCable(d.FriendlyName))
            {
                if (d.FriendlyName.StartsWith("CABLE Input", StringComparison.OrdinalIgnoreCase)) cableInputId = d.ID;
            }
            else
            {
                outputs.Add(new DeviceItem(d.ID, d.FriendlyName));
            }
        }

        micCombo.Items.Clear();
        micCombo.Items.AddRange(inputs.ToArray());
        // Candidates in order: the saved mic, then the mic that was default before the takeover,
        // then the current default. The current default may already be the cable output, which
        // isn't in this list.
        SelectById(micCombo, PickDevice(inputs, settings.MicId, settings.RestoreConsoleId,
            DefaultId(DataFlow.Capture, Role.Console)));

        monitorCombo.Items.Clear();
        monitorCombo.Items.AddRange(outputs.ToArray());
        // "" means the user picked no headphones. Otherwise the fallback index 1 skips the "none"
        // item and selects the first real output when one exists.
        if (settings.MonitorId == "")
            monitorCombo.SelectedIndex = 0;     // "none"
        else
            SelectById(monitorCombo,
                PickDevice(outputs, settings.MonitorId, DefaultId(DataFlow.Render, Role.Multimedia)),
                fallbackIndex: outputs.Count > 1 ? 1 : 0);

        if (cableInputId != null && cableOutputId != null)
        {
            cableLabel.ForeColor = Color.ForestGreen;
            cableLabel.Text = "✔ VB-Cable found. In Discord / your game, choose \"CABLE Output\" as the microphone.";
        }
        else
        {
            cableLabel.ForeColor = Color.Firebrick;
            cableLabel.Text =
                "✖ VB-Cable not found. Install it from vb-audio.com/Cable, restart your PC, then reopen this app.";
        }
    }

    private static bool IsSteamVirtual(string name) =>
        name.Contains("Steam Streaming", StringComparison.OrdinalIgnoreCase);

    // Prefer a real device over Steam's streaming speaker/mic.
    private static string? PickDevice(List<DeviceItem> items, params string?[] candidates)
    {
        var real = items.Where(d => d.Id != null && !IsSteamVirtual(d.Name)).ToList();
        foreach (var c in candidates)
        {
            if (c != null && real.Any(d => d.Id == c)) return c;
        }
        return real.FirstOrDefault()?.Id ?? items.FirstOrDefault(d => d.Id != null)?.Id;
    }

    private static void SelectById(ComboBox combo, string? id, int fallbackIndex = 0)
    {
        // Selects the item whose Id equals id. The "none" item's null Id never matches, so a null
        // id falls through to fallbackIndex when the list has that many items.
        for (var i = 0; i < combo.Items.Count; i++)
        {
            if (combo.Items[i] is DeviceItem d && d.Id != null && d.Id == id)
            {
                combo.SelectedIndex = i;
                return;
            }
        }
        if (combo.Items.Count > fallbackIndex) combo.SelectedIndex = fallbackIndex;
    }

    // If Windows is left with CABLE Input as its default speaker, every sound plays into the cable and you hear nothing.
    private void FixCableAsDefaultSpeaker()
    {
        // Acts only when Windows' console render default is the cable input. It picks the selected
        // headphones, or the first listed output with an id when "none" is selected.
        if (cableInputId == null || DefaultId(DataFlow.Render, Role.Console) != cableInputId) return;

        var target = (monitorCombo.SelectedItem as DeviceItem)?.Id
                     ?? monitorCombo.Items.OfType<DeviceItem>().FirstOrDefault(d => d.Id != null)?.Id;
        if (target == null) return;   // no headphones selected: nowhere good to send it
        try
        {
            PolicyConfig.SetDefault(target, Role.Console, Role.Multimedia, Role.Communications);
            SetStatus("CABLE Input was your default speaker (so you heard nothing). Switched it back to your real speakers.");
        }
        catch
        {
            /* leave it */
        }
    }

    // --- default mic takeover ---

    private void TakeOverDefaultMic()
    {
        // Does nothing when no cable output was found. The stored restore ids decide whether this
        // is a fresh takeover or a resumed one.
        if (cableOutputId == null) return;

        if (settings.RestoreConsoleId == null)
        {
            // First run: remember what was default BEFORE we touch it.
            var chosenId = (micCombo.SelectedItem as DeviceItem)?.Id;
            restoreConsoleId = DefaultId(DataFlow.Capture, Role.Console);
            restoreCommsId = DefaultId(DataFlow.Capture, Role.Communications);
            // If the current default is missing or already the cable, perhaps left over from an
            // earlier run, the chosen real mic is remembered instead, so a later restore never
            // hands back the cable.
            if (restoreConsoleId == null || restoreConsoleId == cableOutputId) restoreConsoleId = chosenId;
            if (restoreCommsId == null || restoreCommsId == cableOutputId) restoreCommsId = chosenId;
            settings.RestoreConsoleId = restoreConsoleId;
            settings.RestoreCommsId = restoreCommsId;
            settings.Save();
        }
        else
        {
            restoreConsoleId = settings.RestoreConsoleId;
            restoreCommsId = settings.RestoreCommsId ?? restoreConsoleId;
        }

        tookOverDefault = true;
        SetCableAsDefault();
    }

    private void SetCableAsDefault()
    {
        try
        {
            // Sets all three roles to the cable. lastEnforce is stamped only on success, so the
            // watcher's one-second echo window starts from a real change.
            PolicyConfig.SetDefault(cableOutputId!, Role.Console, Role.Multimedia, Role.Communications);
            lastEnforce = DateTime.Now;
        }
        catch (Exception ex)
        {
            SetStatus($"Couldn't make CABLE Output the default mic: {ex.Message}");
        }
    }

    private void RestoreDefaultMic()
    {
        // Does nothing unless a takeover is active. The console and multimedia roles get the
        // console id back, and communications gets its own.
        if (!tookOverDefault) return;
        try
        {
            if (restoreConsoleId != null) PolicyConfig.SetDefault(restoreConsoleId, Role.Console, Role.Multimedia);
            if (restoreCommsId != null) PolicyConfig.SetDefault(restoreCommsId, Role.Communications);
        }
        catch
        {
            /* the device may have vanished; don't crash over it */
        }

        // Cleared even if SetDefault threw, so a vanished device doesn't leave the app trying to
        // restore on every start.
        tookOverDefault = false;
        settings.RestoreConsoleId = settings.RestoreCommsId = null;
        settings.Save();
    }

    private void OnWindowsDefaultChanged(DataFlow flow, Role role, string? newDefaultId)
    {
        // Only capture-side changes matter here. The callback arrives on a non-UI thread, so the
        // checks run later through InvokeSafe.
        if (flow != DataFlow.Capture) return;
        InvokeSafe(() =>
        {
            if (!tookOverDefault || cableOutputId == null) return;
            if ((DateTime.Now - lastEnforce).TotalSeconds < 1) return;   // our own change echoed back
            var consoleDef = DefaultId(DataFlow.Capture, Role.Console);
            var commsDef = DefaultId(DataFlow.Capture, Role.Communications);
            // Both roles are re-read instead of trusting the notification, and the cable is
            // reasserted if either has moved away from it.
            if (consoleDef != cableOutputId || commsDef != cableOutputId)
                SetCableAsDefault();
        });
    }

    // --- audio engine ---

    private void StartEngine()
    {
        // The old engine is disposed first, so two engines never hold the cable at once. The cable
        // input is required, while the mic and headphones are optional and passed as null when
        // unset.
        StopEngine();
        if (cableInputId == null)
        {
            SetStatus("VB-Cable isn't installed, so there's nowhere to send audio yet.");
            return;
        }

        var micId = (micCombo.SelectedItem as DeviceItem)?.Id;
        var monId = (monitorCombo.SelectedItem as DeviceItem)?.Id;
        try
        {
            engine = new AudioEngine(micId != null ? enumerator.GetDevice(micId) : null,
                enumerator.GetDevice(cableInputId), monId != null ? enumerator.GetDevice(monId) : null, bus);
            engine.MicGain = settings.MicVolume / 100f;
            engine.SoundsGain = settings.SoundsVolume / 100f;
            engine.MonitorGain = settings.MonitorVolume / 100f;
            engine.SendMic = settings.SendMic;
            engine.HearMic = settings.HearMic;
            engine.HearSounds = settings.HearSounds;
            engine.Error += msg => InvokeSafe(() => SetStatus(msg));
            // Preloads every sound entry of every tab, plus each tab's cue file, so switching tabs
            // never waits on decoding.
            engine.Preload(settings.Tabs.SelectMany(t => t.Entries.Where(x => x.IsSound).Select(x => x.FileName)
                .Append(t.CueFile)));
            UpdateMonitorLabel(monId);

            if (engine.MonitorError != null)
                SetStatus($"Running, but your headphones couldn't be opened: {engine.MonitorError}");
            else if (micId == null)
                SetStatus("Running without a microphone (no mic found). Soundboard still works.");
            else
                SetStatus("Running. Your mic and sounds are going into the virtual cable.");
        }
        catch (Exception ex)
        {
            engine?.Dispose();
            engine = null;
            SetStatus($"Couldn't start audio: {ex.Message}");
            UpdateMonitorLabel(monId);
        }
    }

    private void UpdateMonitorLabel(string? monId)
    {
        // The checks go in order: no headphones chosen, no engine, engine without a working
        // monitor, then success.
        if (monId == null)
        {
            monitorLabel.ForeColor = SystemColors.GrayText;
            monitorLabel.Text = "Off (no headphones selected).";
            return;
        }

        if (engine == null)
        {
            monitorLabel.ForeColor = Color.Firebrick;
            monitorLabel.Text = "✖ Audio isn't running (see the message at the bottom).";
            return;
        }

        if (!engine.MonitorRunning)
        {
            monitorLabel.ForeColor = Color.Firebrick;
            monitorLabel.Text = $"✖ Couldn't open your headphones: {engine.MonitorError}";
            return;
        }

        monitorLabel.ForeColor = Color.ForestGreen;
        monitorLabel.Text = "✔ Playing to your headphones. Tick \"Hear my mic\" / \"Hear the soundboard\" below.";
    }

    private void StopEngine()
    {
        engine?.Dispose();
        engine = null;
    }

    private void UpdateMeter()
    {
        if (engine == null)
        {
            micMeter.Level = 0;
            return;
        }
        // Converts the peak to dB and maps -60..0 dB onto 0..1. A peak of 0.1 is -20 dB, which
        // gives 0.667, and silence gives -100 dB, clamped to 0. The bar then falls by at most 0.04
        // per 50 ms tick, so full scale drains in about 1.25 seconds.
        var peak = engine.TakePeak();
        var db = peak > 0 ? 20 * Math.Log10(peak) : -100;
        var level = (float)Math.Clamp((db + 60) / 60, 0, 1);   // -60 dB..0 dB -> 0..1
        micMeter.Level = Math.Max(level, micMeter.Level - 0.04f);   // fall back down smoothly
    }

    // A short cue tone in the headphones, generated once per name and sample rate.
    private void Beep(string key, Func<int, float[]> make)
    {
        if (engine == null) return;
        var rate = engine.WaveFormat.SampleRate;
        // The cache key includes the engine's sample rate, so "volup" at 48000 Hz becomes
        // "volup@48000". A rate change after an engine restart generates a fresh tone instead of
        // playing mismatched samples.
        key = key + "@" + rate;
        if (!tones.TryGetValue(key, out var samples)) tones[key] = samples = make(rate);
        engine.PlayCue(samples);
    }

    private void NudgeMonitor(int direction)
    {
        // Steps by settings.MonitorStep within the slider's range. With volume 50 and step 5,
        // louder gives 55, and the result never goes below 0 or above monitorVolBar.Maximum (100).
        // Only the headphone gain changes.
        var newVol = Math.Clamp(settings.MonitorVolume + direction * settings.MonitorStep, 0, monitorVolBar.Maximum);
        monitorVolBar.Value = newVol;
        settings.MonitorVolume = newVol;
        if (engine != null) engine.MonitorGain = newVol / 100f;
        settings.Save();
        Beep(direction > 0 ? "volup" : "voldown", r => Tones.Volume(r, direction > 0));
        SetStatus($"Headphone volume: {newVol}%  (only what you hear; the cable is unchanged)");
    }

    // --- tabs ---

    private string TabTitle(int i)
    {
        var t = settings.Tabs[i];
        // Tab index 0 named "Music" with a hotkey shows as "1. Music  [<hotkey>]", and without a
        // hotkey as "1. Music".
        return $"{i + 1}. {t.Name}" + (t.Hotkey != null ? $"  [{t.Hotkey}]" : "");
    }

    // (Re)build the ListView + the TabControl strip from settings: one tab per SoundTab, the current tab's
    // entries in the list.
    private void RebuildTabs()
    {
        // syncingTabs stops the SelectedIndexChanged handler from switching while pages are
        // removed and added. The list is detached first so disposing the old pages doesn't dispose
        // it, then reattached to the selected page.
        syncingTabs = true;
        list.Parent = null;   // keep the list alive while its page is cleared
        var old = tabs.TabPages.Cast<TabPage>().ToList();
        tabs.TabPages.Clear();
        foreach (var p in old) p.Dispose();
        for (var i = 0; i < settings.Tabs.Count; i++)
            tabs.TabPages.Add(new TabPage(TabTitle(i)) { Padding = new Padding(3), UseVisualStyleBackColor = true });
        tabs.SelectedIndex = settings.ActiveTab;
        list.Parent = tabs.SelectedTab;
        syncingTabs = false;
        RefreshList();
        UpdateTabUi();
    }

    private void UpdateTabUi()
    {
        for (var i = 0; i < tabs.TabCount && i < settings.Tabs.Count; i++)
        {
            var title = TabTitle(i);
            if (tabs.TabPages[i].Text != title) tabs.TabPages[i].Text = title;
        }
        Text = $"Mic Soundboard  —  tab {TabTitle(settings.ActiveTab)}";
        tabHotkeyBtn.Text = $"Tab hotkey: {CurrentTab.Hotkey?.ToString() ?? "none"}…";
        foreach (var g in globals)
            g.Button.Text = $"{g.Label}: {g.Get(settings)?.ToString() ?? "none"}…";
    }

    // Show tab `index` (wrapping): remember it on disk, cue it, and (un)register its hotkeys.
    private void SwitchToTab(int index, bool cue = true)
    {
        var n = settings.Tabs.Count;
        // Wraps both ways. With 3 tabs, index -1 becomes ((-1 % 3) + 3) % 3 = 2 and index 3
        // becomes 0, so the Next and Previous keys cycle.
        index = ((index % n) + n) % n;
        var changed = index != settings.ActiveTab;
        settings.ActiveTab = index;
        if (tabs.SelectedIndex != index)
        {
            syncingTabs = true;
            tabs.SelectedIndex = index;
            syncingTabs = false;
        }
        // The single ListView moves to whichever page is selected. It is refilled and saved only
        // on a real change, but hotkeys are always re-registered, because entry hotkeys belong to
        // the active tab.
        if (list.Parent != tabs.SelectedTab) list.Parent = tabs.SelectedTab;
        if (changed)
        {
            RefreshList();
            settings.Save();
        }
        UpdateTabUi();
        SetStatus($"Tab {index + 1}: {CurrentTab.Name}  ({Entries.Count} entries)");
        RegisterAllHotkeys();
        if (cue) PlayTabCue(index);
    }

    // Announce a tab: its own sound file if it has one, otherwise N beeps (long ones count as 5).
    private void PlayTabCue(int index)
    {
        if (engine == null) return;
        var tab = settings.Tabs[index];
        // The tab's cue file is used only if it is set and still exists. Otherwise the tab's
        // 1-based number is announced as beeps, so tab 3 gives three.
        if (!string.IsNullOrEmpty(tab.CueFile) && File.Exists(tab.CueFile))
            engine.PlayCueFile(tab.CueFile);
        else
            Beep("tab" + (index + 1), r => Tones.TabBeeps(r, index + 1));
    }

    private void NewTab()
    {
        // A null result from the prompt ends without adding a tab. The new tab becomes active
        // before RebuildTabs, so the following SwitchToTab only cues it and registers hotkeys.
        var name = Prompt.Show(this, "New tab", "Name of the new tab:", $"Tab {settings.Tabs.Count + 1}");
        if (name == null) return;
        settings.Tabs.Add(new SoundTab { Id = NewId(), Name = name });
        settings.ActiveTab = settings.Tabs.Count - 1;
        settings.Save();
        RebuildTabs();
        SwitchToTab(settings.ActiveTab);
    }

    private void RenameTab(int index)
    {
        if (index < 0 || index >= settings.Tabs.Count) return;
        var tab = settings.Tabs[index];
        var name = Prompt.Show(this, "Rename tab", "New name for this tab:", tab.Name);
        if (name == null) return;
        tab.Name = name;
        settings.Save();
        UpdateTabUi();
    }

    private void RemoveTab()
    {
        // At least one tab must remain, because CurrentTab and SwitchToTab's modulo need a
        // non-empty list. A tab with entries asks for confirmation first.
        if (settings.Tabs.Count <= 1)
        {
            SetStatus("The last tab can't be removed (rename it instead).");
            return;
        }
        var tab = CurrentTab;
        if (tab.Entries.Count > 0)
        {
            var r = MessageBox.Show(this,
                $"Remove the tab \"{tab.Name}\" and its {tab.Entries.Count} entries?",
                "Remove tab", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (r != DialogResult.Yes) return;
        }
        var gone = settings.Tabs.IndexOf(tab);
        if (gone < 0 || settings.Tabs.Count <= 1) return;   // moved or emptied while the dialog was open
        // The tab's sounds are stopped and its live session switched off before the tab
        // disappears, so nothing keeps playing from a removed entry.
        foreach (var e in tab.Entries)
        {
            engine?.Stop(e.Id);
            if (liveSession?.Entry == e) StopLive(beep: true);
        }
        settings.Tabs.RemoveAt(gone);
        // Keeps the active index pointing at the same tab when an earlier one goes, then clamps.
        // With tabs 0..3, removing active tab 3 leaves ActiveTab 3, which is clamped to 2.
        if (gone < settings.ActiveTab) settings.ActiveTab--;
        settings.ActiveTab = Math.Clamp(settings.ActiveTab, 0, settings.Tabs.Count - 1);
        settings.Save();
        RebuildTabs();
        SwitchToTab(settings.ActiveTab);
    }

    // Reorder the current tab (the ◀ ▶ buttons).
    private void MoveTab(int direction)
    {
        // Swaps the active tab with its neighbour and follows it. With [A, B, C], active 0 and
        // direction +1, the result is [B, A, C] with active 1. Moves off either end are ignored,
        // and no cue plays.
        var i = settings.ActiveTab;
        var j = i + direction;
        if (j < 0 || j >= settings.Tabs.Count) return;
        (settings.Tabs[i], settings.Tabs[j]) = (settings.Tabs[j], settings.Tabs[i]);
        settings.ActiveTab = j;
        settings.Save();
        RebuildTabs();
        SwitchToTab(j, cue: false);
    }

    private ContextMenuStrip BuildTabSoundMenu()
    {
        var menu = new ContextMenuStrip();
        // The tab is captured when the menu is built, so the menu's items act on that tab object
        // even if the active tab changes.
        var t = CurrentTab;
        var cueOn = !string.IsNullOrEmpty(t.CueFile);
        var beeps = new ToolStripMenuItem($"Beeps ({settings.ActiveTab + 1} for this tab; a long one counts 5)")
        {
            Checked = !cueOn,
        };
        beeps.Click += (_, _) =>
        {
            t.CueFile = null;
            settings.Save();
            PlayTabCue(settings.ActiveTab);   // preview the beeps
        };
        menu.Items.Add(beeps);

        if (cueOn)
        {
            menu.Items.Add(new ToolStripMenuItem("Sound: " + Path.GetFileName(t.CueFile)!) { Checked = true, Enabled = false });
        }
        menu.Items.Add("Choose a short sound file (an announcement)…", null, (_, _) =>
        {
            using var dlg = new OpenFileDialog
            {
                Title = "Sound to play in your headphones when switching to this tab",
                Filter = "Audio files|" + string.Join(";", AudioExtensions.Select(x => "*" + x)) + "|All files|*.*",
            };
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            t.CueFile = dlg.FileName;
            settings.Save();
            // The new cue file is preloaded and played straight away as a preview, in the same way
            // the Beeps item previews its beeps.
            engine?.Preload([t.CueFile]);
            PlayTabCue(settings.ActiveTab);
        });
        menu.Items.Add("Test", null, (_, _) => PlayTabCue(settings.ActiveTab));
        return menu;
    }

    // "Move to tab" popup for the selected entries: every other tab is listed; pick one to move them there.
    private ContextMenuStrip BuildMoveMenu()
    {
        var menu = new ContextMenuStrip();
        // The selection and source tab are fixed when the menu opens. MoveEntries rechecks that
        // both tabs still exist before moving anything.
        var sel = SelectedEntries().ToList();
        var src = CurrentTab;
        if (sel.Count == 0)
        {
            menu.Items.Add("(select entries first)").Enabled = false;
            return menu;
        }
        for (var i = 0; i < settings.Tabs.Count; i++)
        {
            if (i == settings.ActiveTab) continue;
            var dest = settings.Tabs[i];
            menu.Items.Add(TabTitle(i), null, (_, _) => MoveEntries(src, sel, dest));
        }
        if (menu.Items.Count == 0) menu.Items.Add("(add another tab first)").Enabled = false;
        return menu;
    }

    // `sel` were selected in `src` when the popup was built; entries no longer in `src` are skipped.
    private void MoveEntries(SoundTab src, List<SoundEntry> sel, SoundTab d)
    {
        var di = settings.Tabs.IndexOf(d);
        // Bails out if either tab was removed, or if the destination is the source. Entries
        // already gone from the source are skipped rather than added twice.
        if (di < 0 || d == src || !settings.Tabs.Contains(src))
        {
            SetStatus("Nothing moved (the tabs changed meanwhile).");
            return;
        }
        var cleared = 0;
        var moved = 0;
        foreach (var e in sel)
        {
            if (!src.Entries.Remove(e)) continue;
            moved++;
            // Don't arrive with a key combo the destination tab already uses.
            if (e.Hotkey != null && d.Entries.Any(x => e.Hotkey.Same(x.Hotkey)))
            {
                e.Hotkey = null;
                cleared++;
            }
            d.Entries.Add(e);
        }
        settings.Save();
        RefreshList();
        SetStatus($"Moved {moved} entr{(moved == 1 ? "y" : "ies")} to tab {di + 1} ({d.Name})."
                  + (cleared > 0 ? $" {cleared} hotkey(s) cleared because that tab already uses them." : ""));
        RegisterAllHotkeys();   // the current tab lost entries, so its entry hotkeys change
    }

    private IEnumerable<SoundEntry> SelectedEntries() =>
        list.SelectedItems.Cast<ListViewItem>().Select(i => (SoundEntry)i.Tag!).ToList();

    private void RefreshList(int selectIndex = -1)
    {
        // BeginUpdate and EndUpdate avoid a repaint per row. Styling and the clip-volume slider
        // are refreshed afterwards, because Items.Clear drops both row colours and selection.
        list.BeginUpdate();
        list.Items.Clear();
        foreach (var e in Entries)
        {
            var item = new ListViewItem(e.Name) { Tag = e };
            item.SubItems.Add(e.Hotkey?.ToString() ?? "—");
            item.SubItems.Add($"{e.Volume}%");
            item.SubItems.Add(Describe(e));
            list.Items.Add(item);
        }
        if (selectIndex >= 0 && selectIndex < list.Items.Count)
        {
            list.Items[selectIndex].Selected = true;
            list.Items[selectIndex].EnsureVisible();
        }
        list.EndUpdate();
        StyleRows();
        SyncClipVolume();
    }

    private string Describe(SoundEntry s)
    {
        if (s.IsSound) return s.FileName;
        if (s.Kind == SoundEntry.KindPlayLast) return "Plays the last live recording (instantly, from memory)";
        var c = s.Cassie ?? new CassieSettings();
        // A null checkpoint reads "default checkpoint". An id the server options know shows their
        // label, and any other id is shown raw.
        var ck = c.Ckpt == null ? "default checkpoint" : serverOptions?.Checkpoints.FirstOrDefault(x => x.Id == c.Ckpt)?.Label ?? c.Ckpt;
        // A live CASSIE entry shows as "Live CASSIE (toggle) · <checkpoint> · <voice> · filter
        // <filter>", followed by optional in-game, effects, prefix and pace parts, then the seed.
        var parts = new List<string>
        {
            (s.Kind == SoundEntry.KindRecord ? "Record " : "Live ") + VoiceName(s) + " (toggle)",
            ck,
            c.Voice,
            IsCelebEntry(s) ? "SFX " + (c.Preset ?? "none") : "filter " + c.Filter,
        };
        if (c.InGame) parts.Add("in-game");
        if (c.Fx != 100) parts.Add($"effects {c.Fx}%");
        if (c.Prefixes is { Count: > 0 }) parts.Add("prefix " + string.Join("+", c.Prefixes));
        if (c.Pace != null) parts.Add($"pace {c.Pace.Value:0.00}");
        parts.Add($"seed {c.Seed}");
        if (s.MuteMic) parts.Add("mutes your mic");
        return string.Join(" · ", parts);
    }

    // The live session's row is pink once it's hearing you (yellow while it connects); rows whose
    // session is still winding down are light blue.
    private void StyleRows()
    {
        foreach (ListViewItem it in list.Items)
        {
            var e = (SoundEntry)it.Tag!;
            var color = list.BackColor;
            // The toggle owner's row is coloured by its IsReady state. Rows of other sessions
            // still in `sessions` get the winding-down colour, and all other rows the list's
            // background.
            if (liveSession != null && liveSession.Entry == e)
            {
                color = liveSession.IsReady ? Color.MistyRose : Color.LightYellow;
            }
            else if (sessions.Any(x => x.Entry == e))
            {
                color = Color.AliceBlue;
            }
            if (it.BackColor != color) it.BackColor = color;
        }
    }

    // --- entries ---

    private void AddSoundsDialog()
    {
        using var dlg = new OpenFileDialog
        {
            Title = "Add sounds",
            Multiselect = true,
            Filter = "Audio files|" + string.Join(";", AudioExtensions.Select(x => "*" + x)) + "|All files|*.*"
        };
        if (dlg.ShowDialog(this) == DialogResult.OK) AddSounds(dlg.FileNames);
    }

    private void AddSounds(IEnumerable<string> files)
    {
        var added = 0;
        foreach (var f in files)
        {
            // The extension is lower-cased, so "Clip.WAV" is accepted, while a file with no or an
            // unknown extension is skipped silently.
            if (!AudioExtensions.Contains(Path.GetExtension(f).ToLowerInvariant())) continue;
            Entries.Add(new SoundEntry
            {
                Id = NewId(),
                Name = Path.GetFileNameWithoutExtension(f),
                FileName = f,
                Volume = 100
            });
            added++;
        }

        settings.Save();
        // Only the newly appended entries are preloaded. With 5 entries before and 3 added, Skip(8
        // - 3) yields just the 3 new ones.
        engine?.Preload(Entries.Skip(Entries.Count - added).Select(s => s.FileName));
        // Selects the last entry, which is the newest one added when anything was.
        RefreshList(Entries.Count - 1);
        SetStatus(added > 0
            ? $"Added {added} sound(s). Select one and click \"Set hotkey…\" to bind a key."
            : "No supported audio files found.");
        RegisterAllHotkeys();
    }

    // "Add…": create an entry of any kind with the entry dialog and add it to the tab that was current.
    private void AddEntryDialog()
    {
        // The tab is captured before the modal dialog. The entry goes to that tab, but it is
        // selected in the list only if that tab is still the current one.
        var tab = CurrentTab;
        var entry = new SoundEntry { Id = NewId(), Volume = 100, Kind = SoundEntry.KindSound };
        using (var dlg = new EntryDialog(entry, serverOptions, FetchOptionsAsync, isNew: true))
        {
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
        }

        tab.Entries.Add(entry);
        settings.Save();
        if (entry.IsSound) engine?.Preload([entry.FileName]);
        RefreshList(tab == CurrentTab ? Entries.Count - 1 : -1);
        SetStatus($"Added \"{entry.Name}\". Select it and click \"Set hotkey…\" to bind a key.");
        RegisterAllHotkeys();
    }

    private void EditSelected()
    {
        var entry = SelectedEntries().FirstOrDefault();
        if (entry == null)
        {
            SetStatus("Select an entry first.");
            return;
        }

        // The dialog edits a clone, so Cancel leaves the entry untouched. On OK, only kind, name,
        // file, voice settings and MuteMic are copied back; the Id, Hotkey and Volume stay on the
        // original object.
        var clone = entry.Clone();
        using (var dlg = new EntryDialog(clone, serverOptions, FetchOptionsAsync, isNew: false))
        {
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
        }

        // Apply onto the real entry so its list row and hotkey stay with it.
        if (entry.IsSound && !clone.IsSound) engine?.Stop(entry.Id);
        entry.Kind = clone.Kind;
        entry.Name = clone.Name;
        entry.FileName = clone.FileName;
        entry.Cassie = clone.Cassie;
        entry.MuteMic = clone.MuteMic;
        settings.Save();
        if (entry.IsSound) engine?.Preload([entry.FileName]);

        // An entry that is no longer a voice toggle can't keep a live session running.
        var isLive = entry.Kind is SoundEntry.KindLive or SoundEntry.KindRecord;
        if (liveSession?.Entry == entry && !isLive) StopLive(beep: true);
        var index = Entries.IndexOf(entry);
        RefreshList(index);
        RegisterAllHotkeys();
        SetStatus(liveSession?.Entry == entry ? "Saved. The new CASSIE settings apply the next time you switch it on." : $"Saved \"{entry.Name}\".");
    }

    private void RemoveSelected()
    {
        var selected = SelectedEntries().ToList();
        if (selected.Count == 0) return;
        // Each removed entry's clip is stopped first, and its live session switched off if it owns
        // the toggle.
        foreach (var s in selected)
        {
            engine?.Stop(s.Id);
            if (liveSession?.Entry == s) StopLive(beep: true);
            Entries.Remove(s);
        }

        settings.Save();
        RefreshList(-1);
        RegisterAllHotkeys();
    }

    private void ClearSelectedHotkeys()
    {
        foreach (var s in SelectedEntries()) s.Hotkey = null;
        settings.Save();
        // Reselects the first previously selected row by index, which still matches because
        // clearing hotkeys doesn't reorder entries.
        RefreshList(list.SelectedIndices.Count > 0 ? list.SelectedIndices[0] : -1);
        RegisterAllHotkeys();
    }

    private void PlaySelected()
    {
        foreach (var s in SelectedEntries()) Trigger(s);
    }

    private void Trigger(SoundEntry s)
    {
        var isLiveKind = s.Kind is SoundEntry.KindLive or SoundEntry.KindRecord;
        // Pressing the key of the live toggle's own entry is the "off" press, so "One at a time"
        // doesn't silence anything first. The toggle handles itself.
        if (settings.OneAtATime && !(isLiveKind && liveSession != null && liveSession.Entry == s))
            SilenceOthers(isLiveKind);
        switch (s.Kind)
        {
            case SoundEntry.KindLive:
            case SoundEntry.KindRecord:
                ToggleLive(s);
                break;
            case SoundEntry.KindPlayLast:
                PlayLast(s);
                break;
            default:
                PlaySound(s);
                break;
        }
    }

    // "One at a time": starting something new stops whatever else is still sounding — every sound and
    // the live toggle.
    private void SilenceOthers(bool switchingToLive)
    {
        engine?.StopAll();
        var prev = liveSession;
        if (prev != null)
        {
            // Any already decoded speech is dropped. A recording session is only stopped, not
            // aborted, so the server still finishes it. The off-beep is skipped when a live toggle
            // starts next, since it plays its own on-beep.
            prev.DropAudio();
            StopLive(beep: !switchingToLive, abort: !prev.Record);
        }
        bus.CassieRing.RequestClear();
    }

    private void PlaySound(SoundEntry s)
    {
        if (engine == null)
        {
            SetStatus("Audio isn't running, so the sound can't play.");
            return;
        }

        if (!File.Exists(s.FileName))
        {
            SetStatus($"File not found: {s.FileName}");
            return;
        }

        try
        {
            // Local sounds cut any remote pads first. Entry volume 80 plays at gain 0.8, and a
            // failed play only shows its message.
            StopRemoteSounds();
            engine.Play(s.Id, s.FileName, s.Volume / 100f);
            SetStatus($"Playing: {s.Name}");
        }
        catch (Exception ex)
        {
            SetStatus($"Couldn't play \"{s.Name}\": {ex.Message}");
        }
    }

    // The panic key: silence the soundboard AND kill both voice paths — the live-voice session and any
    // other non-recording session still playing.
    private void StopAll()
    {
        engine?.StopAll();
        var prev = liveSession;
        var had = prev != null;
        if (prev != null)
        {
            prev.DropAudio();      // kill the rest of any utterance already decoded to the cable
            StopLive(beep: true, abort: !prev.Record);   // a recording isn't aborted; the server just finishes it
        }
        // Sessions other than the toggle owner that aren't recordings are dropped and aborted too.
        // Recordings are left to finish on the server.
        foreach (var s in sessions.ToList())
        {
            if (s != prev && !s.Record)
            {
                s.DropAudio();
                s.Abort();
            }
        }
        bus.CassieRing.RequestClear();
        overlay.HideNow();
        SetStatus(had ? "Stopped all sounds and switched the live mic off." : "Stopped all sounds.");
    }

    // --- CASSIE's voice (/api/options, /api/live, /api/live/last.json) ---

    private async void CheckForUpdates()
    {
        var url = ServerBase();
        if (url == null)
        {
            SetStatus(ServerProblem());
            return;
        }
        try
        {
            // The update flow gets the validated server URL and reports through the status bar.
            // Any exception is described there instead of escaping the async void handler.
            await AppUpdate.Run(this, url, SetStatus);
        }
        catch (Exception ex)
        {
            SetStatus($"Update: {CassieHttp.Describe(ex)}");
        }
    }

    // An entry speaks as Celebrimbor when its character says so or, with no character set, when the server
    // counts its checkpoint as a Celebrimbor one.
    private bool IsCelebEntry(SoundEntry e)
    {
        var c = e?.Cassie;
        // For example, Character "celebrimbor" counts even when the checkpoint is unknown. With no
        // character set, the server options decide by checkpoint, and without options the entry
        // speaks as CASSIE.
        return c is { Character: "celebrimbor" } || (c is { Character: null } && serverOptions?.IsCeleb(c.Ckpt) == true);
    }

    private string VoiceName(SoundEntry e) => IsCelebEntry(e) ? "Celebrimbor" : "CASSIE";

    // The first selected entry drives the slider: show its volume.
    private void SyncClipVolume()
    {
        var entry = SelectedEntries().FirstOrDefault();
        // Enabling and moving the slider under syncingClipVolume keeps the entry's own volume from
        // being written back into every selected entry.
        syncingClipVolume = true;
        clipVolBar.Enabled = entry != null;
        if (entry != null) clipVolBar.Value = Math.Clamp(entry.Volume, 0, clipVolBar.Maximum);
        syncingClipVolume = false;
    }

    private void OnClipVolumeChanged(int v)
    {
        if (syncingClipVolume) return;
        // Applies to every selected row. It updates the stored volume, the Volume column, the gain
        // of a clip already playing under that entry's Id, and the live voice's gain if the entry
        // owns the toggle.
        foreach (ListViewItem it in list.SelectedItems)
        {
            var e = (SoundEntry)it.Tag!;
            e.Volume = v;
            it.SubItems[2].Text = $"{v}%";
            engine?.SetVolume(e.Id, v / 100f);   // a playing clip, not just the one played from now on
            if (liveSession?.Entry == e) bus.CassieGain = v / 100f;   // a live voice, mid-session
        }
    }

    private void SetLive(string text, Color color)
    {
        liveLabel.ForeColor = color;
        // Long texts are cut to 157 characters plus an ellipsis, so a 200-character transcript
        // shows 158 characters.
        liveLabel.Text = text.Length > 160 ? text.Substring(0, 157) + "…" : text;
    }

    private void SetLiveIdle() => SetLive(
        "Live voice is off. Add a \"Live voice\" or \"Record voice\" entry (Add… → type, then pick CASSIE or Celebrimbor) and give it a hotkey.",
        SystemColors.GrayText);

    // The configured server URL, validated; on a mistake, null and the reason below.
    private string? ServerBase()
    {
        SaveServerUrl();   // pick up what's typed if Enter/Leave hasn't fired yet
        // Returns null for an empty or invalid URL. ServerProblem then says which of the two it
        // was.
        return CassieHttp.IsValid(settings.ServerUrl) ? settings.ServerUrl : null;
    }

    private string ServerProblem()
    {
        if (!string.IsNullOrEmpty(settings.ServerUrl))
            return $"\"{settings.ServerUrl}\" isn't a valid server URL (it should look like http://192.168.0.236:8780).";
        return "Paste the CASSIE server URL first (run_cassie.sh prints it).";
    }

    // Keep the box canonical so display and requests match.
    private void SaveServerUrl()
    {
        // The normalised form is written back to the box and saved only when it differs. The
        // remote client is restarted only then, because it is bound to the URL.
        var url = CassieHttp.Normalize(serverBox.Text);
        if (url != serverBox.Text) serverBox.Text = url;
        if (url != (settings.ServerUrl ?? ""))
        {
            settings.ServerUrl = url;
            settings.Save();
            UpdateRemote();
        }
    }

    private void SetServerLabel(string text, Color color)
    {
        serverLabel.ForeColor = color;
        serverLabel.Text = text;
    }

    // "Connect / test": load the options (that proves the REST endpoint works) and check the voice runtime.
    private async void TestServer()
    {
        // Three stages, each stopping at its first failure: load the options, read the live
        // status, then pick up a pending recording. A missing /api/live/status, a 404, is reported
        // separately from other failures.
        var url = ServerBase();
        if (url == null)
        {
            SetServerLabel(ServerProblem(), Color.Firebrick);
            return;
        }
        SetServerLabel("Checking " + url + " …", SystemColors.GrayText);
        try
        {
            await FetchOptionsAsync();
        }
        catch (Exception ex)
        {
            SetServerLabel("✖ Can't reach the server: " + CassieHttp.Describe(ex), Color.Firebrick);
            return;
        }
        try
        {
            var json = await CassieHttp.GetStringAsync(url, "/api/live/status", 4000);
            SetServerLabel(CassieHttp.DescribeStatus(json), Color.ForestGreen);
        }
        catch (HttpRequestException hx) when (hx.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            SetServerLabel("Server found (options loaded), but it has no live mode yet (update the server).", Color.DarkGoldenrod);
            return;
        }
        catch (Exception ex)
        {
            SetServerLabel("Options loaded, but live status failed: " + CassieHttp.Describe(ex), Color.DarkGoldenrod);
            return;
        }

        // Pick up a recording the web UI may have left waiting.
        try
        {
            var last = await CassieHttp.GetStringAsync(url, "/api/live/last.json", 4000);
            using var doc = JsonDocument.Parse(last);
            var id = Json.Str(doc.RootElement, "id");
            // A recording is fetched only when the server's latest id differs from the one already
            // in memory, so repeated tests don't download it again.
            if (id != null && id != lastRec?.Id) FetchLast(announce: false, playAfter: null);
        }
        catch
        {
            /* no recording yet */
        }
    }

    private async void RefreshOptions(bool report)
    {
        try
        {
            // The counts go to the status bar only when report is set. Failures with report off
            // are swallowed, because FetchOptionsAsync keeps the previous options in that case.
            var opts = await FetchOptionsAsync();
            if (report)
                SetStatus($"Server options: {opts.Checkpoints.Count} checkpoints, {opts.Voices.Count} voices, " +
                          $"{opts.Filters.Count} filters, {opts.Prefixes.Count} prefixes.");
        }
        catch (Exception ex)
        {
            if (report) SetStatus("Couldn't load the server options: " + CassieHttp.Describe(ex));
        }
    }

    private async Task<ServerOptions> FetchOptionsAsync()
    {
        // Throws when no valid URL or unreadable JSON arrives, which TestServer and RefreshOptions
        // turn into messages. Good JSON is cached in settings for the next start, and the list is
        // redrawn because descriptions use checkpoint labels.
        var url = ServerBase() ?? throw new InvalidOperationException(ServerProblem());
        var json = await CassieHttp.GetStringAsync(url, "/api/options", 6000);
        var opts = ServerOptions.Parse(json) ?? throw new InvalidDataException("the server sent options this app can't read");
        serverOptions = opts;
        settings.ServerOptionsJson = json;
        settings.Save();
        RefreshList(list.SelectedIndices.Count > 0 ? list.SelectedIndices[0] : -1);
        return opts;
    }

    // The "start" command the server expects (resolved against its own defaults when a field is default).
    // Checkpoint/voice fall back to a per-character default.
    private string BuildStartJson(SoundEntry e, bool record)
    {
        // A default CASSIE entry produces {"type":"start","mode":"continuous","ckpt":<server
        // default, if
        // known>,"voice":"cassie_dry","filter":"none","ingame":false,"fx":…,"prefixes":[],"prefix_db":…,"pace":null,"seed":…}.
        // Celebrimbor entries add character, preset and quick, and fall back to "normal_talk" and
        // the Celebrimbor default checkpoint.
        var c = e.Cassie ?? new CassieSettings();
        using var ms = new MemoryStream();
        using (var w = new Utf8JsonWriter(ms))
        {
            w.WriteStartObject();
            w.WriteString("type", "start");
            w.WriteString("mode", record ? "record" : "continuous");
            var cel = IsCelebEntry(e);
            var ckpt = c.Ckpt ?? (cel ? serverOptions?.CelebDefaultCkpt : serverOptions?.DefaultCkpt);
            if (ckpt != null) w.WriteString("ckpt", ckpt);
            w.WriteString("voice", c.Voice ?? (cel ? "normal_talk" : "cassie_dry"));
            if (cel)
            {
                w.WriteString("character", "celebrimbor");
                w.WriteString("preset", c.Preset ?? "none");
                w.WriteBoolean("quick", c.Quick);
            }
            w.WriteString("filter", c.Filter ?? "none");
            w.WriteBoolean("ingame", c.InGame);
            w.WriteNumber("fx", c.Fx);
            w.WriteStartArray("prefixes");
            foreach (var p in c.Prefixes ?? new List<string>()) w.WriteStringValue(p);
            w.WriteEndArray();
            w.WriteNumber("prefix_db", c.PrefixDb);
            if (c.Pace != null) w.WriteNumber("pace", c.Pace.Value);
            else w.WriteNull("pace");
            w.WriteNumber("seed", c.Seed);
            w.WriteEndObject();
        }
        return System.Text.Encoding.UTF8.GetString(ms.ToArray());
    }

    private void ToggleLive(SoundEntry e)
    {
        // Any current toggle is switched off first. Pressing the same entry's key again ends
        // there, so the key acts as an on/off toggle.
        var wasThis = liveSession?.Entry == e;
        if (liveSession != null) StopLive(beep: true);
        if (wasThis) return;

        var url = ServerBase();
        if (url == null)
        {
            SetStatus(ServerProblem());
            Beep("error", Tones.Error);
            return;
        }
        if (engine == null || !engine.HasMic)
        {
            SetStatus("Live voice needs your microphone, and audio isn't running with one.");
            Beep("error", Tones.Error);
            return;
        }

        var record = e.Kind == SoundEntry.KindRecord;
        Uri uri;
        try
        {
            uri = CassieHttp.WsUri(url, "/api/live");
        }
        catch (UriFormatException)
        {
            SetStatus(ServerProblem());
            Beep("error", Tones.Error);
            return;
        }
        var session = new LiveSession(e, record, bus, uri, BuildStartJson(e, record),
            ev => InvokeSafe(() => OnLiveEvent(ev)));
        bus.CassieGain = e.Volume / 100f;
        // The mic buffer is cleared before MicToServer is set, so the new session starts from
        // fresh samples. The session is registered as both toggle owner and tracked session before
        // Start, because its events look both up.
        bus.MicRing.RequestClear();   // no stale samples from a previous session
        bus.MuteMic = e.MuteMic;
        bus.MicToServer = true;       // only now does the mic go to the server
        liveSession = session;
        sessions.Add(session);
        session.Start();
        Beep("on", Tones.On);
        SetStatus(record
            ? $"Record {VoiceName(e)} on: wait for the ready beep, speak, then press the key again."
            : $"Live {VoiceName(e)} on: wait for the ready beep, then speak. Press the key again to stop.");
        SetLive($"\"{e.Name}\": connecting to {url} …", Color.DarkGoldenrod);
        RegisterAllHotkeys();
        StyleRows();
    }

    private void StopLive(bool beep = true, bool abort = false)
    {
        // Clears ownership before stopping the session, so events it raises while winding down
        // aren't treated as the toggle's. Abort ends it at once, while StopCapture lets the server
        // finish the last phrase.
        var s = liveSession;
        if (s == null) return;
        liveSession = null;
        bus.MicToServer = false;
        bus.MuteMic = false;
        if (abort) s.Abort();
        else s.StopCapture();
        if (beep) Beep("off", Tones.Off);
        SetLive(s.Record
            ? $"\"{s.Entry.Name}\": stopped, the server is transcribing and synthesizing…"
            : abort ? $"\"{s.Entry.Name}\": off." : $"\"{s.Entry.Name}\": off ({VoiceName(s.Entry)} finishes the last phrase).",
            SystemColors.GrayText);
        RegisterAllHotkeys();
        StyleRows();
    }

    // The session's thread is finished: forget it so its hotkey (and its Stop-all) work again.
    private void EndLive(LiveSession s)
    {
        // Only acts if the session still owns the toggle. Unlike StopLive it doesn't stop the
        // session, which has already ended, and it plays no beep.
        if (liveSession != s) return;
        liveSession = null;
        bus.MicToServer = false;
        bus.MuteMic = false;
        RegisterAllHotkeys();
    }

    private void OnLiveEvent(LiveEvent ev)
    {
        if (IsDisposed) return;
        var s = ev.Session;
        // `mine` separates the toggle owner from sessions still winding down. Transcripts and
        // speech from either are shown, but status and beeps for connecting, ready and lost apply
        // only to the owner.
        var mine = s == liveSession;
        var name = $"\"{s.Entry.Name}\"";
        switch (ev.Type)
        {
            case "connecting":
                if (mine) SetLive($"{name}: {ev.Text ?? "connecting"} …", Color.DarkGoldenrod);
                break;

            case "connected":
                if (mine) SetLive($"{name}: connected, waiting for the server to load ASR + TTS…", Color.DarkGoldenrod);
                break;

            case "ready":
                if (!mine) break;
                Beep("ready", Tones.Ready);
                SetLive(s.Record
                        ? $"{name}: ● RECORDING, speak now. Press the key again to stop."
                        : $"{name}: ● LISTENING, speak now. Press the key again to stop.",
                    Color.Firebrick);   // deliberately loud: people should see they're live
                break;

            case "partial":
                if (mine) SetLive($"{name} hears: {ev.Text}…", Color.Firebrick);
                // Show the rolling guess until the final transcript arrives.
                if (mine && settings.Overlay) overlay.SetMic(ev.Text, false);
                break;

            case "utterance":
                SetLive($"Heard: \"{ev.Text}\"  → {VoiceName(s.Entry)} is synthesizing…",
                    mine ? Color.Firebrick : SystemColors.GrayText);
                if (settings.Overlay) overlay.SetMic(ev.Text, final: true);
                break;

            case "corrected":
                // A corrected transcript: swap the overlay's text for it.
                if (settings.Overlay) overlay.SetMic(ev.Text, final: true);
                break;

            case "tts_start":
                if (string.IsNullOrEmpty(ev.Text)) break;
                SetLive($"{VoiceName(s.Entry)} says: \"{ev.Text}\"", Color.ForestGreen);
                if (settings.Overlay) overlay.SetVoice(VoiceName(s.Entry), ev.Text);
                break;

            case "recorded":
                SetLive($"Recorded: \"{ev.Text}\" ({ev.Seconds:0.0} s). Fetching it…", SystemColors.GrayText);
                FetchLast(announce: true, playAfter: null);
                break;

            case "error":
                SetStatus("Voice server: " + ev.Text);
                Beep("error", Tones.Error);
                break;

            case "retry":
            case "lost":
                SetStatus("Lost the voice server: " + ev.Text);
                if (mine)
                {
                    if (ev.Type == "lost") Beep("error", Tones.Error);
                    SetLive($"{name}: connection lost, reconnecting… (press the key to give up)", Color.DarkGoldenrod);
                }
                break;

            case "failed":
                SetStatus($"{name} stopped: " + ev.Text);
                Beep("error", Tones.Error);
                EndLive(s);
                break;

            case "closed":
                // A closed session leaves `sessions`. The idle hint returns only when nothing is
                // left and the label isn't showing a recording message that the user still needs.
                sessions.Remove(s);
                if (mine)
                {
                    Beep("off", Tones.Off);
                    EndLive(s);
                }
                if (liveSession == null && sessions.Count == 0 &&
                    !liveLabel.Text.StartsWith("Recorded", StringComparison.Ordinal) &&
                    !liveLabel.Text.StartsWith("CASSIE recording", StringComparison.Ordinal))
                    SetLiveIdle();
                break;
        }
        // Partial transcripts arrive often and don't change row state, so only the other events
        // restyle the rows.
        if (ev.Type != "partial") StyleRows();
    }

    // Fetch the last recording and decode it for the engine's sample rate in the background.
    // `announce` adds a beep + status line; `playAfter` plays that entry once it's in memory.
    private async void FetchLast(bool announce, SoundEntry? playAfter)
    {
        var url = ServerBase();
        if (url == null)
        {
            SetStatus(ServerProblem());
            return;
        }
        var seq = ++fetchSeq;   // only the newest fetch may update lastRec (refreshes race each other)
        // Downloading and resampling run on a worker thread. Without an engine the audio is
        // prepared for 48000 Hz, and PlayLast re-prepares it if the engine's rate differs.
        var rate = engine?.WaveFormat.SampleRate ?? 48000;
        try
        {
            var rec = await Task.Run(async () =>
            {
                var r = await CassieHttp.GetLastAsync(url);
                r?.For(rate);
                return r;
            });
            if (IsDisposed) return;
            if (rec == null)
            {
                SetStatus("The CASSIE server has no recording yet.");
                if (playAfter != null) Beep("error", Tones.Error);
                return;
            }
            // Guards against out-of-order completion. Fetch 1 and fetch 2 start, fetch 2 finishes
            // and sets appliedSeq to 2, and fetch 1 then returns with seq 1, so its result is not
            // stored.
            if (seq > appliedSeq)
            {
                appliedSeq = seq;
                lastRec = rec;
            }
            if (announce)
            {
                Beep("recorded", Tones.Recorded);
                SetLive($"CASSIE recording ready ({rec.Seconds:0.0} s): \"{rec.Text}\". Press your \"Play last\" key.",
                    Color.ForestGreen);
            }
            // A waiting "Play last" press is served once the recording is in memory. Without a
            // recording the press gets the error beep.
            if (playAfter != null) PlayLast(playAfter);
        }
        catch (Exception ex)
        {
            if (IsDisposed) return;
            SetStatus($"Couldn't fetch the last CASSIE recording: {CassieHttp.Describe(ex)}");
            if (announce || playAfter != null) Beep("error", Tones.Error);
        }
    }

    private void PlayLast(SoundEntry s)
    {
        if (engine == null)
        {
            SetStatus("Audio isn't running, so the recording can't play.");
            return;
        }
        if (lastRec == null)
        {
            SetStatus("Fetching the last CASSIE recording…");
            FetchLast(announce: false, playAfter: s);
            return;
        }

        var rate = engine.WaveFormat.SampleRate;
        var rec = lastRec;
        // A version already prepared for the current rate plays at once. Otherwise it is prepared
        // in the background and played only if the engine is still running at that same rate.
        var hit = rec.Cached(rate);
        if (hit != null)
        {
            StopRemoteSounds();
            engine.PlayData(s.Id, hit, s.Volume / 100f);
            SetStatus($"Playing the last CASSIE recording: \"{rec.Text}\"");
            return;
        }
        SetStatus("Preparing the last CASSIE recording…");
        Task.Run(() => rec.For(rate))
            .ContinueWith(t => InvokeSafe(() =>
            {
                if (t.IsCompletedSuccessfully && engine != null && engine.WaveFormat.SampleRate == rate)
                {
                    StopRemoteSounds();
                    engine.PlayData(s.Id, t.Result!, s.Volume / 100f);
                    SetStatus($"Playing the last CASSIE recording: \"{rec.Text}\"");
                }
            }), TaskScheduler.Default);
    }

    // --- hotkeys ---

    private void BeginCapture(object target)
    {
        // Registered hotkeys and chord suppression stay off while capturing, so pressing a combo
        // that is already bound reaches this window instead of firing its action.
        capturingFor = target;
        captureFirst = 0;
        UnregisterAllHotkeys();
        chordHook?.Configure(null);   // no suppression while the capture logic handles the keys
        SetStatus(
            "Press the key combo you want (e.g. Ctrl+Numpad1), or hold one key and press another for a chord (e.g. Numpad0 + Numpad1).  Esc = cancel,  Backspace = no hotkey.");
    }

    protected override void OnDeactivate(EventArgs e)
    {
        base.OnDeactivate(e);
        // If the window loses focus mid-capture (alt+tab, a click, ...) the key release we were
        // waiting for may never arrive here, so give up on the capture now.
        if (capturingFor != null)
            EndCapture(null, cancelled: true);
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (capturingFor == null) return base.ProcessCmdKey(ref msg, keyData);

        // Splits the key from its modifier bits. Modifier-only presses are swallowed while
        // waiting, so Ctrl alone never becomes a hotkey.
        var key = keyData & Keys.KeyCode;
        var mods = keyData & Keys.Modifiers;

        // Pure modifier presses aren't the key; keep waiting for something we can name.
        if (key is Keys.ControlKey or Keys.ShiftKey or Keys.Menu or Keys.LWin or Keys.RWin or Keys.None)
            return true;

        if (captureFirst == 0)
        {
            // Only bare Esc, Backspace or Delete count as commands. With a modifier held, such as
            // Ctrl+Delete, they are captured as an ordinary hotkey.
            if (key == Keys.Escape && mods == Keys.None)
            {
                EndCapture(null, cancelled: true);
                return true;
            }
            if ((key == Keys.Back || key == Keys.Delete) && mods == Keys.None)
            {
                EndCapture(null, cancelled: false);
                return true;
            }

            // The first key is only recorded here. It becomes a plain hotkey when released in
            // OnKeyUp, or the hold key of a chord if a second key arrives first.
            captureFirst = (int)key;
            captureMods = 0;
            if ((mods & Keys.Control) != 0) captureMods |= MOD_CONTROL;
            if ((mods & Keys.Alt) != 0) captureMods |= MOD_ALT;
            if ((mods & Keys.Shift) != 0) captureMods |= MOD_SHIFT;
            SetStatus(
                $"{new Hotkey { Modifiers = captureMods, Key = captureFirst }} … release it for that key alone, or keep holding it and press a second key for a chord.");
            return true;
        }

        // A second key while the first is still down: a chord.
        if ((int)key != captureFirst)
            EndCapture(new Hotkey { Modifiers = captureMods, HoldKey = captureFirst, Key = (int)key }, cancelled: false);
        // Auto-repeat of the held first key lands here and is swallowed. A chord keeps the first
        // key's modifiers, with HoldKey as the first key and Key as the second.
        return true;
    }

    protected override void OnKeyUp(KeyEventArgs e)
    {
        // Releasing the first key with nothing else pressed makes it a plain hotkey.
        if (capturingFor != null && captureFirst != 0 && (int)e.KeyCode == captureFirst)
        {
            // Releasing the first key before any second one makes it a plain hotkey. Releases of
            // other keys during capture pass through to the base class.
            EndCapture(new Hotkey { Modifiers = captureMods, Key = captureFirst }, cancelled: false);
            e.Handled = true;
            return;
        }
        base.OnKeyUp(e);
    }

    private void EndCapture(Hotkey? hk, bool cancelled)
    {
        // Capture state is cleared first, so the RegisterAllHotkeys call at the end registers
        // again. A null hk with cancelled false removes the target's hotkey.
        var target = capturingFor;
        capturingFor = null;
        captureFirst = 0;

        var message = cancelled ? "Hotkey unchanged." : "";
        if (!cancelled)
        {
            // Other owners of the combo are cleared before the target takes it, and their names
            // are added to the status message.
            if (hk != null) message = ClaimHotkey(hk, target!);
            if (target is GlobalKey g) g.Set(settings, hk);
            else if (target is SoundTab t) t.Hotkey = hk;
            else if (target is SoundEntry se) se.Hotkey = hk;
            settings.Save();
            message = (hk == null ? "Hotkey removed. " : $"Hotkey set to {hk}. ") + message;
        }

        // Keep the captured entry selected in the refreshed list.
        var entry = target as SoundEntry;
        // The captured entry stays selected after the refresh. Tabs and global keys pass -1, which
        // selects nothing.
        var entryIndex = entry != null ? Entries.IndexOf(entry) : -1;
        RefreshList(entryIndex);
        UpdateTabUi();
        SetStatus(message);
        RegisterAllHotkeys();
    }

    // Remove the hotkey from wherever it currently lives (a tab's hotkey, an entry, a global key) so no two
    // actions end up on the same key — but don't disturb the target being assigned.
    private string ClaimHotkey(Hotkey hk, object target)
    {
        var cleared = "";
        // Tab and global hotkeys are cleared wherever the combo appears. For an entry target,
        // entries are cleared only in the entry's own tab, because other tabs' entries aren't
        // registered at the same time.
        var home = target is SoundEntry te ? settings.Tabs.FirstOrDefault(t => t.Entries.Contains(te)) : null;
        foreach (var tab in settings.Tabs)
        {
            if (tab != target && hk.Same(tab.Hotkey))
            {
                tab.Hotkey = null;
                cleared += $"(Removed it from tab \"{tab.Name}\".) ";
            }
            // Entry hotkeys only count within their tab: for an entry, only its own tab's entries are cleared.
            if (target is not SoundEntry || tab == home)
            {
                foreach (var e in tab.Entries)
                {
                    if (e != target && hk.Same(e.Hotkey))
                    {
                        e.Hotkey = null;
                        cleared += $"(Removed it from \"{e.Name}\".) ";
                    }
                }
            }
        }
        foreach (var g in globals)
        {
            if (g != target && hk.Same(g.Get(settings)))
            {
                g.Set(settings, null);
                cleared += $"(Removed it from {g.Label}.) ";
            }
        }
        return cleared;
    }

    // The global hotkeys first, then every tab's hotkey, then the entries in the current tab. A
    // taken/invalid combination is reported and left unregistered rather than crashing the app. Chords
    // aren't registered with Windows at all — the ChordHook watches the raw keyboard for them.
    private void RegisterAllHotkeys()
    {
        // Starts from nothing each time. While a capture runs, or before the window handle exists,
        // no hotkeys are registered and the hook gets no chords.
        UnregisterAllHotkeys();
        if (!IsHandleCreated || capturingFor != null)
        {
            chordHook?.Configure(null);
            return;
        }

        var failures = new List<string>();
        var chords = new List<(Hotkey Hk, int Id)>();

        bool TryRegister(int id, Hotkey hk)
        {
            // Chords are collected for the hook and count as success, so they still enter
            // tabHotkeyMap and hotkeyMap, which WM_CHORD dispatch reads.
            if (hk.IsChord)
            {
                chords.Add((hk, id));
                return true;
            }
            // RegisterHotKey fails when another program, or this one under another id, already
            // holds the combo. The caller then lists it in the failure message.
            if (!RegisterHotKey(Handle, id, hk.Modifiers | MOD_NOREPEAT, (uint)hk.Key)) return false;
            registeredHotkeys.Add(id);
            return true;
        }

        foreach (var g in globals)
        {
            var hk = g.Get(settings);
            if (hk != null && !TryRegister(g.Id, hk)) failures.Add(g.Label);
        }

        for (var t = 0; t < settings.Tabs.Count; t++)
        {
            var tab = settings.Tabs[t];
            if (tab.Hotkey == null) continue;
            // The id encodes the position. Tab 3 gets 203, and in the loop below the sixth entry
            // of the current tab gets 2005.
            var id = FirstTabHotkeyId + t;
            if (TryRegister(id, tab.Hotkey)) tabHotkeyMap[id] = t;
            else failures.Add($"tab {tab.Name}");
        }

        var entries = Entries;
        for (var i = 0; i < entries.Count; i++)
        {
            var s = entries[i];
            if (s.Hotkey == null) continue;
            var id = FirstSoundHotkeyId + i;
            if (TryRegister(id, s.Hotkey)) hotkeyMap[id] = s;
            else failures.Add(s.Name);
        }
        // The live entry's own key stands in while its entry isn't in the list.
        var live = liveSession?.Entry;
        if (live?.Hotkey != null && !entries.Contains(live) &&
            !entries.Any(x => live.Hotkey.Same(x.Hotkey)) && TryRegister(LiveKeyId, live.Hotkey))
            hotkeyMap[LiveKeyId] = live;

        // With no chords the hook has nothing to watch.
        if (chordHook != null)
        {
            // A fresh version for every set of chords: ids recycle, and messages still queued from the
            // old set must never find the new id there.
            chordHook.Configure(chords.Count > 0 ? new ChordHook.Config(chords, ++chordVersion) : null);
        }

        if (failures.Count > 0)
            SetStatus("Another app already uses these hotkeys, pick different ones: " + string.Join(", ", failures));
    }

    // Self-healing for the chord hook: fullscreen games and UAC prompts can knock out a global hook. Every
    // ~10 s, if Windows saw input more than a second after the hook's last call, reinstall it.
    private void ChordWatchdog()
    {
        // Runs once per 200 ticks and only while the hook is installed. It reinstalls when Windows
        // saw input more than 1000 ms after the hook's LastCall, a sign the hook stopped receiving
        // keys.
        if (chordHook == null || !chordHook.Running || ++watchdogTicks < 200) return;   // ~10 s at 50 ms ticks
        watchdogTicks = 0;
        // GetLastInputInfo needs cbSize set to the struct's size before the call.
        var info = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf<LASTINPUTINFO>() };
        if (GetLastInputInfo(ref info) && (int)info.dwTime - chordHook.LastCall > 1000)
            chordHook.Reinstall();
    }

    private void UnregisterAllHotkeys()
    {
        if (IsHandleCreated)
        {
            // Only ids Windows actually accepted are unregistered. The maps are cleared as well,
            // so a message arriving later finds no target.
            foreach (var id in registeredHotkeys) UnregisterHotKey(Handle, id);
        }
        registeredHotkeys.Clear();
        hotkeyMap.Clear();
        tabHotkeyMap.Clear();
    }

    protected override void WndProc(ref Message m)
    {
        if (m.Msg == WM_CHORD)
        {
            // A chord message from an older chord set is dropped, because the same id may now
            // belong to a different tab or entry.
            if ((int)m.LParam != chordVersion) return;
            var chordId = (int)m.WParam;
            var global = Array.Find(globals, x => x.Id == chordId);
            if (global != null)
            {
                // A global key's action runs only if that key is still bound to a chord, so a
                // chord message can't fire a key that was since rebound as a plain combo.
                if (global.Get(settings)?.IsChord == true) global.Run();
            }
            else if (tabHotkeyMap.TryGetValue(chordId, out var ti))
            {
                // The tab index is checked against the current count in case tabs were removed
                // since registration.
                if (ti < settings.Tabs.Count) SwitchToTab(ti);
            }
            else if (hotkeyMap.TryGetValue(chordId, out var chordEntry))
            {
                Trigger(chordEntry);
            }
            return;
        }

        if (m.Msg == WM_ACTIVATEAPP)
            chordHook?.Reinstall();   // the app was activated or deactivated: make sure the hook is still in place

        if (m.Msg == WM_HOTKEY)
        {
            var id = (int)m.WParam;
            // WM_HOTKEY carries the modifiers in LParam's low word and the virtual key in its high
            // word; Ctrl+Shift on a key gives mods 0x0006. MOD_NOREPEAT is masked out so the value
            // compares with the stored Modifiers.
            var mods = (uint)((long)m.LParam & 0xFFFF) & (MOD_ALT | MOD_CONTROL | MOD_SHIFT);
            var key = (int)(((long)m.LParam >> 16) & 0xFFFF);
            // The target's current binding must match the pressed combo. A queued message whose id
            // has since been remapped, for example to a different entry after a tab switch, then
            // triggers nothing.
            bool Hits(Hotkey? hk) => hk != null && hk.Modifiers == mods && hk.Key == key;

            var global = Array.Find(globals, x => x.Id == id);
            if (global != null)
            {
                if (Hits(global.Get(settings)))
                    global.Run();
            }
            else if (tabHotkeyMap.TryGetValue(id, out var tabIndexMsg))
            {
                if (tabIndexMsg < settings.Tabs.Count && Hits(settings.Tabs[tabIndexMsg].Hotkey))
                    SwitchToTab(tabIndexMsg);
            }
            else if (hotkeyMap.TryGetValue(id, out var entry))
            {
                if (Hits(entry.Hotkey)) Trigger(entry);   // the key is still the one bound to this entry
            }
            return;
        }

        base.WndProc(ref m);
    }

    /// <summary>
    /// Matches the Win32 LASTINPUTINFO layout. dwTime is the tick count of the last input event, in
    /// milliseconds.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct LASTINPUTINFO
    {
        public uint cbSize;
        public uint dwTime;
    }

    // Global (system-wide) hotkeys, not entries and not per-tab.
    private sealed class GlobalKey
    {
        public string Label = "";
        public int Id;
        public Func<AppSettings, Hotkey?> Get = null!;
        public Action<AppSettings, Hotkey?> Set = null!;
        public Action Run = null!;
        public Button Button = null!;   // the small "<Label>: <hotkey>" button under the other hotkeys
    }
}
