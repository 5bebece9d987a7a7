namespace MicSoundboard;

/// <summary>A small bar showing Level (0..1).</summary>
internal sealed class LevelMeter : Control
{
    private float level;

    public LevelMeter()
    {
        DoubleBuffered = true;
        BackColor = Color.FromArgb(40, 40, 40);
    }

    public float Level
    {
        get => level;
        set
        {
            value = Math.Clamp(value, 0f, 1f);
            if (value == level) return;
            level = value;
            Invalidate();
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var w = (int)(Width * level);
        if (w <= 0) return;
        // Green up to -12 dB on the meter's scale, then orange, then red near the top.
        var color = level > 0.9f ? Color.Firebrick : level > 0.8f ? Color.DarkOrange : Color.ForestGreen;
        using var brush = new SolidBrush(color);
        e.Graphics.FillRectangle(brush, 0, 0, w, Height);
    }
}
