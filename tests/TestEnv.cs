/*
 * Gives every test a fresh temporary folder and points the config and audio-device environment
 * variables into it, so settings and device files from one test never reach the next. Test
 * parallelization is off because those variables belong to the whole process. The other helpers
 * walk a form's control tree, read private fields by reflection, and pump the message loop so
 * timers and modal dialogs run while the test thread waits. WhenOpen and Answer must be called
 * before the click that opens the dialog, since that click blocks in the modal loop and only a
 * timer tick can reach the dialog.
 */
using System.Diagnostics;
using System.Reflection;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test gets its own settings folder and stand-in device folder; the window helpers drive a MainForm under Xvfb.
internal static class TestEnv
{
    public static string Fresh()
    {
        var dir = Path.Combine(Path.GetTempPath(), "msb-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(dir, "config"));
        Environment.SetEnvironmentVariable("AUDIO_DEVICES_DIR", Path.Combine(dir, "devices"));
        return dir;
    }

    /// <summary>
    /// On Unix, .NET takes ApplicationData from XDG_CONFIG_HOME, so after Fresh this lands inside
    /// the test's own folder.
    /// </summary>
    public static string SettingsDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MicSoundboard");

    /// <summary>
    /// Depth first, each control comes before its descendants, and the root itself is left out.
    /// </summary>
    public static IEnumerable<Control> All(Control root) => root.Controls.Cast<Control>().SelectMany(c => All(c).Prepend(c));

    public static T Find<T>(Control root, string text) where T : Control => All(root).OfType<T>().First(c => c.Text == text);

    public static T Field<T>(object o, string name)
        => (T)o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(o)!;

    public static string Status(Form f) => All(f).OfType<StatusStrip>().Single().Items[0].Text;

    public static void Pump(int ms) => PumpUntil(() => false, ms);

    /// <summary>
    /// Returns true as soon as done holds, and checks once more after time runs out so a late
    /// success still counts; Pump passes a never-true condition just to run the loop for ms.
    /// </summary>
    public static bool PumpUntil(Func<bool> done, int ms = 5000)
    {
        var sw = Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < ms)
        {
            Application.DoEvents();
            if (done()) return true;
            Thread.Sleep(5);
        }
        return done();
    }

    // Runs `act` on the dialog titled `title` once a modal loop has opened it.
    public static void WhenOpen(string title, Action<Form> act) => WhenOpen(f => f.Text == title, act);

    public static void WhenOpen(Func<Form, bool> match, Action<Form> act)
    {
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            // Only visible forms count; the timer is disposed before act runs so a tick during a
            // modal loop that act opens cannot match again.
            var f = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.Visible && match(x));
            if (f == null) return;
            timer.Dispose();
            act(f);
        };
        timer.Start();
    }

    public static void Answer(string title, string text) => WhenOpen(title, f =>
    {
        // Fills the dialog's first text box, then presses its accept button, which the dialog must
        // have.
        All(f).OfType<TextBox>().First().Text = text;
        f.AcceptButton!.PerformClick();
    });
}
