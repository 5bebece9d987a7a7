namespace MicSoundboard;

/// <summary>A one-line input box.</summary>
internal static class Prompt
{
    /// <summary>The text typed, or null on Cancel.</summary>
    public static string? Show(IWin32Window owner, string title, string label, string? initial)
    {
        using var form = new Form
        {
            Text = title,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent,
            MinimizeBox = false,
            MaximizeBox = false,
            ShowInTaskbar = false,
            ClientSize = new Size(360, 110),
            Font = new Font("Segoe UI", 9F),
        };
        var text = new Label { Text = label, AutoSize = true, Location = new Point(12, 12) };
        var box = new TextBox { Text = initial ?? "", Location = new Point(12, 36), Width = 336 };
        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(192, 72), Width = 75 };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(273, 72), Width = 75 };
        form.Controls.AddRange([text, box, ok, cancel]);
        form.AcceptButton = ok;
        form.CancelButton = cancel;
        return form.ShowDialog(owner) == DialogResult.OK ? box.Text : null;
    }
}
