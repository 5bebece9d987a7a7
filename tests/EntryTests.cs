using System.Reflection;

// Entries: files dropped on the list, and the Add… / Edit… dialog with the server's option lists.
public class EntryTests
{
    private readonly string dir = TestEnv.Fresh();

    private static void Drop(ListView list, params string[] files)
        => typeof(Control).GetMethod("OnDragDrop", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(list,
            [new DragEventArgs(new DataObject(DataFormats.FileDrop, files), 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy)]);

    [Fact]
    public void Dropped_files_add_only_the_audio_ones()
    {
        using var w = new Window();
        var list = w.Get<ListView>("list");
        Drop(list, Path.Combine(dir, "Horn.MP3"), Path.Combine(dir, "notes.txt"));
        Assert.Equal(["Horn"], list.Items.Cast<ListViewItem>().Select(i => i.Text));
        Assert.Equal("Added 1 sound(s). Select one and click \"Set hotkey…\" to bind a key.", w.Status);
        Drop(list, Path.Combine(dir, "notes.txt"));
        Assert.Equal("No supported audio files found.", w.Status);
        Assert.Single(AppSettings.Load().Tabs![0].Entries);
    }

    [Fact]
    public void The_dialog_adds_a_voice_entry_from_the_server_lists_refuses_a_sound_without_a_file_and_cancel_keeps_it()
    {
        var s = AppSettings.Load();
        s.ServerOptionsJson = """
            {"checkpoints":[{"id":"c3","label":"CASSIE v3","character":"cassie"},{"id":"b1","label":"Celebrimbor v1","character":"celebrimbor"}],
             "voices":["cassie_dry","normal_talk"],"filters":["none"],"prefixes":["beep","static"],"presets":["none","forge"]}
            """;
        s.Save();
        using var w = new Window();
        TestEnv.WhenOpen(f => f is EntryDialog, d =>
        {
            TestEnv.Field<ComboBox>(d, "kindCombo").SelectedIndex = 1;
            TestEnv.Field<ComboBox>(d, "characterCombo").SelectedIndex = 1;
            var ckpts = TestEnv.Field<ComboBox>(d, "ckptCombo");
            Assert.Equal(["(server default)", "Celebrimbor v1"], ckpts.Items.Cast<object>().Select(x => x.ToString()));
            ckpts.SelectedIndex = 1;
            TestEnv.Field<ComboBox>(d, "voiceCombo").Text = "normal_talk";
            TestEnv.Field<ComboBox>(d, "presetCombo").Text = "forge";
            TestEnv.Field<CheckedListBox>(d, "prefixList").SetItemChecked(0, true);
            TestEnv.Field<CheckBox>(d, "paceChk").Checked = true;
            d.AcceptButton!.PerformClick();
        });
        w.Click("Add…");
        var item = w.Get<ListView>("list").Items[0];
        Assert.Equal("Celebrimbor", item.Text);
        Assert.Equal("Live Celebrimbor (toggle) · Celebrimbor v1 · normal_talk · SFX forge · prefix beep · pace 1.00 · seed 1 · mutes your mic",
            item.SubItems[3].Text);

        var refused = false;
        TestEnv.WhenOpen(f => f is EntryDialog, d =>
        {
            TestEnv.WhenOpen(f => f is not EntryDialog && f.Text == "Add entry", box => { refused = true; box.Close(); });
            d.AcceptButton!.PerformClick();
            Assert.True(d.Visible);
            d.CancelButton!.PerformClick();
        });
        w.Click("Add…");
        Assert.True(refused);
        Assert.Single(w.Get<ListView>("list").Items);

        item.Selected = true;
        TestEnv.WhenOpen(f => f is EntryDialog, d =>
        {
            TestEnv.Field<TextBox>(d, "nameBox").Text = "Renamed";
            TestEnv.Field<ComboBox>(d, "characterCombo").SelectedIndex = 0;
            d.CancelButton!.PerformClick();
        });
        w.Click("Edit…");
        var entry = w.Settings.Tabs![0].Entries[0];
        Assert.Equal("Celebrimbor", entry.Name);
        Assert.Equal("b1", entry.Cassie!.Ckpt);
    }
}
