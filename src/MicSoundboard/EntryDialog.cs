namespace MicSoundboard;

/// <summary>
/// The Add… / Edit… dialog for one entry of any kind: a sound file, a live voice, a voice recording or
/// "play last", with the CASSIE settings of the voice kinds. The entry is changed only on OK.
/// </summary>
internal sealed class EntryDialog : Form
{
    private static readonly string[] Kinds = { SoundEntry.KindSound, SoundEntry.KindLive, SoundEntry.KindRecord, SoundEntry.KindPlayLast };
    private static readonly string[] KindLabels = { "Sound file", "Live voice", "Record voice", "Play last recording" };
    private const string ServerDefault = "(server default)";

    /// <summary>A checkpoint in the combo, shown by its label; a null Id is the server's default.</summary>
    private sealed class CkptItem(string? id, string label)
    {
        public readonly string? Id = id;
        public override string ToString() => label;
    }

    private readonly SoundEntry entry;
    private readonly Func<Task<ServerOptions>> refresh;
    private ServerOptions? options;

    private readonly TableLayoutPanel table;
    private readonly ComboBox kindCombo, characterCombo, ckptCombo, voiceCombo, filterCombo, presetCombo;
    private readonly TextBox nameBox, fileBox;
    private readonly FlowLayoutPanel fileRow, paceRow, refreshRow;
    private readonly CheckBox quickChk, paceChk, inGameChk, muteChk;
    private readonly CheckedListBox prefixList;
    private readonly NumericUpDown prefixDbNum, paceNum, seedNum, fxNum;
    private readonly Label statusLabel;

    public EntryDialog(SoundEntry entry, ServerOptions? options, Func<Task<ServerOptions>> refresh, bool isNew)
    {
        this.entry = entry;
        this.options = options;
        this.refresh = refresh;
        var c = entry.Cassie ?? new CassieSettings();

        Text = isNew ? "Add entry" : "Edit entry";
        Font = new Font("Segoe UI", 9F);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        MaximizeBox = false;
        ShowInTaskbar = false;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;

        table = new TableLayoutPanel { AutoSize = true, ColumnCount = 2, Padding = new Padding(10) };
        table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 330F));

        kindCombo = Combo(false);
        kindCombo.Items.AddRange(KindLabels);
        kindCombo.SelectedIndex = Math.Max(0, Array.IndexOf(Kinds, entry.Kind ?? SoundEntry.KindSound));
        nameBox = new TextBox { Text = entry.Name ?? "", Dock = DockStyle.Fill };
        fileBox = new TextBox { Text = entry.FileName ?? "", Width = 240 };
        fileRow = Flow(fileBox, Btn("Browse…", Browse));

        // With no character set, the checkpoint decides it, as in MainForm.IsCelebEntry.
        characterCombo = Combo(false);
        characterCombo.Items.AddRange(new object[] { "CASSIE", "Celebrimbor" });
        characterCombo.SelectedIndex = c.Character == "celebrimbor" || (c.Character == null && options?.IsCeleb(c.Ckpt) == true) ? 1 : 0;
        ckptCombo = Combo(true);
        voiceCombo = Combo(true);
        filterCombo = Combo(true);
        presetCombo = Combo(true);
        quickChk = new CheckBox { Text = "Quick", AutoSize = true, Checked = c.Quick };
        prefixList = new CheckedListBox { CheckOnClick = true, Height = 80, Dock = DockStyle.Fill };
        prefixDbNum = Num(-60, 20, 1, c.PrefixDb);
        paceChk = new CheckBox { Text = "Set", AutoSize = true, Checked = c.Pace != null, Margin = new Padding(3, 5, 3, 3) };
        paceNum = Num(0.25, 4, 2, c.Pace ?? 1);
        paceNum.Increment = 0.05m;
        paceNum.Enabled = paceChk.Checked;
        paceChk.CheckedChanged += (_, _) => paceNum.Enabled = paceChk.Checked;
        paceRow = Flow(paceChk, paceNum);
        seedNum = Num(0, 999999, 0, c.Seed);
        fxNum = Num(0, 200, 0, c.Fx);
        inGameChk = new CheckBox { Text = "In-game", AutoSize = true, Checked = c.InGame };
        muteChk = new CheckBox { Text = "Mutes your mic while it talks", AutoSize = true, Checked = entry.MuteMic };
        statusLabel = new Label { AutoSize = true, ForeColor = SystemColors.GrayText, Margin = new Padding(3, 8, 3, 3) };
        refreshRow = Flow(Btn("Refresh from server", RefreshOptions), statusLabel);

        Row("Kind:", kindCombo);
        Row("Name:", nameBox);
        Row("File:", fileRow);
        Row("Character:", characterCombo);
        Row("Checkpoint:", ckptCombo);
        Row("Voice:", voiceCombo);
        Row("Filter:", filterCombo);
        Row("SFX preset:", presetCombo);
        Row("", quickChk);
        Row("Prefixes:", prefixList);
        Row("Prefix dB:", prefixDbNum);
        Row("Pace:", paceRow);
        Row("Seed:", seedNum);
        Row("Effects %:", fxNum);
        Row("", inGameChk);
        Row("", muteChk);
        Row("", refreshRow);

        var ok = new Button { Text = "OK", Width = 80 };
        ok.Click += (_, _) => Apply();
        var cancel = new Button { Text = "Cancel", Width = 80, DialogResult = DialogResult.Cancel };
        var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Fill };
        buttons.Controls.AddRange(new Control[] { cancel, ok });
        table.Controls.Add(buttons, 0, table.RowCount);
        table.SetColumnSpan(buttons, 2);
        table.RowCount++;
        AcceptButton = ok;
        CancelButton = cancel;
        Controls.Add(table);

        Fill(c.Ckpt, c.Voice, c.Filter, c.Preset, c.Prefixes ?? new List<string>());
        kindCombo.SelectedIndexChanged += (_, _) => UpdateFields();
        characterCombo.SelectedIndexChanged += (_, _) => { FillFromControls(); UpdateFields(); };
        UpdateFields();
    }

    private string Kind => Kinds[kindCombo.SelectedIndex];
    private bool Celeb => characterCombo.SelectedIndex == 1;

    private static ComboBox Combo(bool editable) => new()
    {
        DropDownStyle = editable ? ComboBoxStyle.DropDown : ComboBoxStyle.DropDownList,
        Dock = DockStyle.Fill,
    };

    private static NumericUpDown Num(double min, double max, int decimals, double value) => new()
    {
        Minimum = (decimal)min,
        Maximum = (decimal)max,
        DecimalPlaces = decimals,
        Value = (decimal)Math.Clamp(value, min, max),
        Width = 90,
    };

    private static FlowLayoutPanel Flow(params Control[] controls)
    {
        var p = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
        p.Controls.AddRange(controls);
        return p;
    }

    private static Button Btn(string text, Action click)
    {
        var b = new Button { Text = text, AutoSize = true };
        b.Click += (_, _) => click();
        return b;
    }

    // A label + control row. The label rides in the control's Tag so both hide together.
    private void Row(string label, Control control)
    {
        var l = new Label { Text = label, AutoSize = true, Margin = new Padding(3, 7, 3, 3) };
        control.Tag = l;
        table.Controls.Add(l, 0, table.RowCount);
        table.Controls.Add(control, 1, table.RowCount);
        table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        table.RowCount++;
    }

    private static void ShowRows(bool visible, params Control[] controls)
    {
        foreach (var c in controls)
        {
            c.Visible = visible;
            ((Label)c.Tag!).Visible = visible;
        }
    }

    // Only the fields of the chosen kind and character are shown.
    private void UpdateFields()
    {
        var voice = Kind is SoundEntry.KindLive or SoundEntry.KindRecord;
        ShowRows(Kind == SoundEntry.KindSound, fileRow);
        ShowRows(voice, characterCombo, ckptCombo, voiceCombo, prefixList, prefixDbNum, paceRow, seedNum, fxNum, inGameChk, muteChk, refreshRow);
        ShowRows(voice && !Celeb, filterCombo);
        ShowRows(voice && Celeb, presetCombo, quickChk);
    }

    private void FillFromControls() =>
        Fill(SelectedCkpt(), voiceCombo.Text, filterCombo.Text, presetCombo.Text, prefixList.CheckedItems.Cast<string>().ToList());

    // Refills the lists from the options (or just the given values when there are none), keeping the
    // given choices even when the server does not list them.
    private void Fill(string? ckpt, string voice, string filter, string preset, List<string> prefixes)
    {
        var character = Celeb ? "celebrimbor" : "cassie";
        var ckpts = options?.Checkpoints.Where(x => x.Character == null || x.Character == character).ToList() ?? new();
        // A checkpoint the server gives to the other character falls back to the server default.
        if (options?.Checkpoints.Any(x => x.Id == ckpt && x.Character != null && x.Character != character) == true) ckpt = null;
        ckptCombo.Items.Clear();
        ckptCombo.Items.Add(new CkptItem(null, ServerDefault));
        foreach (var x in ckpts) ckptCombo.Items.Add(new CkptItem(x.Id, x.Label));
        if (ckpt != null && ckpts.All(x => x.Id != ckpt)) ckptCombo.Items.Add(new CkptItem(ckpt, ckpt));
        ckptCombo.SelectedItem = ckptCombo.Items.Cast<CkptItem>().First(x => x.Id == ckpt);

        FillList(voiceCombo, options?.Voices, voice);
        FillList(filterCombo, options?.Filters, filter);
        FillList(presetCombo, options?.Presets, preset);

        prefixList.Items.Clear();
        foreach (var p in (options?.Prefixes ?? new List<string>()).Union(prefixes))
            prefixList.Items.Add(p, prefixes.Contains(p));
    }

    private static void FillList(ComboBox combo, List<string>? items, string value)
    {
        combo.Items.Clear();
        foreach (var x in items ?? new List<string>()) combo.Items.Add(x);
        if (!string.IsNullOrEmpty(value) && !combo.Items.Contains(value)) combo.Items.Add(value);
        combo.Text = value;
    }

    // The typed or chosen checkpoint: an item's id when the text is an item's label, else the text itself.
    private string? SelectedCkpt()
    {
        var text = ckptCombo.Text.Trim();
        var item = ckptCombo.Items.Cast<CkptItem>().FirstOrDefault(x => x.ToString() == text);
        return item != null ? item.Id : text == "" ? null : text;
    }

    private async void RefreshOptions()
    {
        statusLabel.Text = "Loading…";
        try
        {
            var opts = await refresh();
            if (IsDisposed) return;
            options = opts;
            FillFromControls();
            statusLabel.Text = $"{opts.Checkpoints.Count} checkpoints, {opts.Voices.Count} voices.";
        }
        catch (Exception ex)
        {
            if (!IsDisposed) statusLabel.Text = CassieHttp.Describe(ex);
        }
    }

    private void Browse()
    {
        using var dlg = new OpenFileDialog
        {
            Title = "Choose a sound",
            Filter = "Audio files|" + string.Join(";", MainForm.AudioExtensions.Select(x => "*" + x)) + "|All files|*.*",
        };
        if (dlg.ShowDialog(this) == DialogResult.OK) fileBox.Text = dlg.FileName;
    }

    // OK: checks the fields, then writes them into the entry and closes.
    private void Apply()
    {
        var name = nameBox.Text.Trim();
        var file = fileBox.Text.Trim();
        if (Kind == SoundEntry.KindSound)
        {
            if (file == "")
            {
                MessageBox.Show(this, "Choose the sound file to play.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (name == "") name = Path.GetFileNameWithoutExtension(file);
            entry.FileName = file;
        }
        else if (name == "")
        {
            name = Kind == SoundEntry.KindPlayLast ? "Play last" : Celeb ? "Celebrimbor" : "CASSIE";
        }

        // Only the voice kinds write CASSIE settings; the other kinds keep theirs untouched.
        if (Kind is SoundEntry.KindLive or SoundEntry.KindRecord)
        {
            var c = entry.Cassie ??= new CassieSettings();
            c.Character = Celeb ? "celebrimbor" : "cassie";
            c.Ckpt = SelectedCkpt();
            c.Voice = voiceCombo.Text.Trim();
            if (Celeb)
            {
                c.Preset = presetCombo.Text.Trim();
                c.Quick = quickChk.Checked;
            }
            else
            {
                c.Filter = filterCombo.Text.Trim();
            }
            c.Prefixes = prefixList.CheckedItems.Cast<string>().ToList();
            c.PrefixDb = (double)prefixDbNum.Value;
            c.Pace = paceChk.Checked ? (double)paceNum.Value : null;
            c.Seed = (int)seedNum.Value;
            c.Fx = (int)fxNum.Value;
            c.InGame = inGameChk.Checked;
            entry.MuteMic = muteChk.Checked;
        }
        entry.Kind = Kind;
        entry.Name = name;
        DialogResult = DialogResult.OK;
    }
}
