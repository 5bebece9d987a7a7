using System;
using System.Linq;
using System.Runtime;
using System.Windows.Forms;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        // Requesting initial ownership makes createdNew true only for the first instance; the
        // using keeps the mutex held until Main returns.
        using var mutex = new System.Threading.Mutex(true,
            "MicSoundboard_SingleInstance_5b1e", out bool createdNew);

        // A manual (Background InstallUpdate) swap relaunches the new build with
        // --after-update while this instance may still be shutting down. Wait briefly
        // for the old holder to exit instead of greeting the user with an
        // "already running" box about an update they explicitly clicked.
        if (!createdNew && args.Contains("--after-update"))
        {
            // An abandoned mutex means the old holder exited without releasing it; ownership still
            // passes to this thread, so it counts as acquired.
            try { createdNew = mutex.WaitOne(20000); }
            catch (System.Threading.AbandonedMutexException) { createdNew = true; }
        }

        if (!createdNew)
        {
            MessageBox.Show("Mic Soundboard is already running.", "Mic Soundboard",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Set before the window opens so audio playback avoids long blocking collections.
        GCSettings.LatencyMode = GCLatencyMode.SustainedLowLatency;
        Application.SetHighDpiMode(HighDpiMode.SystemAware);
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        AppUpdate.CleanUp();
        Application.Run(new MainForm());
    }
}
