namespace MicSoundboard;

/// <summary>
/// The live captions: a borderless topmost window at the top-left of the screen with your mic text and
/// the voice's line. It never takes the focus and hides itself a few seconds after the last update.
/// </summary>
internal sealed class CaptionOverlay : Form
{
    private const int WS_EX_TOPMOST = 0x00000008;
    private const int WS_EX_TOOLWINDOW = 0x00000080;
    private const int WS_EX_NOACTIVATE = 0x08000000;
    private const int Pad = 12;

    private readonly Label mic;
    private readonly Label voice;
    private readonly Font finalFont = new("Segoe UI", 18F);
    private readonly Font partialFont = new("Segoe UI", 18F, FontStyle.Italic);
    private readonly System.Windows.Forms.Timer hideTimer = new();

    // No Handle is touched here: MainForm creates the overlay in a field initialiser.
    public CaptionOverlay()
    {
        FormBorderStyle = FormBorderStyle.None;
        TopMost = true;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.Manual;
        BackColor = Color.FromArgb(24, 24, 24);
        mic = new Label { ForeColor = Color.White, Font = finalFont };
        voice = new Label { ForeColor = Color.White, Font = finalFont };
        Controls.Add(mic);
        Controls.Add(voice);
        hideTimer.Tick += (_, _) => HideNow();
    }

    protected override bool ShowWithoutActivation => true;

    protected override CreateParams CreateParams
    {
        get
        {
            var cp = base.CreateParams;
            cp.ExStyle |= WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW | WS_EX_TOPMOST;
            return cp;
        }
    }

    /// <summary>Your words: a partial guess in grey italics, a final transcript in white.</summary>
    public void SetMic(string? text, bool final)
    {
        mic.Text = string.IsNullOrEmpty(text) ? "" : "You: " + text;
        mic.Font = final ? finalFont : partialFont;
        mic.ForeColor = final ? Color.White : Color.Silver;
        Reveal(final ? 4000 : 8000);
    }

    /// <summary>What the voice says, as "NAME: text".</summary>
    public void SetVoice(string name, string? text)
    {
        voice.Text = string.IsNullOrEmpty(text) ? "" : name + ": " + text;
        Reveal(4000);
    }

    public void HideNow()
    {
        hideTimer.Stop();
        mic.Text = "";
        voice.Text = "";
        Hide();
    }

    // Fits the window to the lines (wrapped at 60% of the screen's width), shows it without taking the
    // focus and restarts the hide countdown.
    private void Reveal(int hideAfterMs)
    {
        var area = Screen.PrimaryScreen.WorkingArea;
        var maxWidth = area.Width * 6 / 10 - 2 * Pad;
        int y = Pad, width = 0;
        foreach (var line in new[] { mic, voice })
        {
            // Visible reads false while the window is hidden, so the text decides.
            line.Visible = line.Text != "";
            if (line.Text == "") continue;
            var size = TextRenderer.MeasureText(line.Text, line.Font, new Size(maxWidth, 0), TextFormatFlags.WordBreak);
            // A few spare pixels keep the label from wrapping differently than it was measured.
            line.Bounds = new Rectangle(Pad, y, Math.Min(size.Width + 8, maxWidth), size.Height);
            y += size.Height;
            width = Math.Max(width, line.Width);
        }
        if (width == 0)
        {
            HideNow();
            return;
        }
        Bounds = new Rectangle(area.Left, area.Top, width + 2 * Pad, y + Pad);
        if (!Visible) Show();
        hideTimer.Stop();
        hideTimer.Interval = hideAfterMs;
        hideTimer.Start();
    }

    // The timer goes with the window, so no late tick reaches a closed overlay; the fonts go after the labels.
    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        if (!disposing) return;
        hideTimer.Dispose();
        finalFont.Dispose();
        partialFont.Dispose();
    }
}
