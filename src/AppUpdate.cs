using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;

// "Check for updates": fetches the server's build when it is newer, swaps it in for the running exe
// (the old one kept aside as "<exe>.old") and restarts into it.
internal static class AppUpdate
{
    // The program's own assembly rather than the entry one, so a test host gets the same answers.
    private static readonly System.Reflection.Assembly Self = typeof(AppUpdate).Assembly;
    private static string Exe => Self.Location;
    private static Version Running => Full(Self.GetName().Version);

    public static string Describe => Running.ToString(3);

    // "1.0.1" and "1.0.1.0" compare as equal.
    private static Version Full(Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));

    // Removes what a previous swap left beside the exe; a file still in use stays until next time.
    public static void CleanUp()
    {
        foreach (var f in new[] { Exe + ".old", Exe + ".new" })
        {
            try { File.Delete(f); } catch { }
        }
    }

    public static async Task Run(Form owner, string url, Action<string> setStatus)
    {
        setStatus("Checking for updates…");
        string json;
        try { json = await CassieHttp.GetStringAsync(url, "/api/app/latest.json", 10000); }
        catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
        {
            setStatus("The server has no app build to offer.");
            return;
        }
        string version, sha256;
        using (var doc = JsonDocument.Parse(json))
        {
            version = Json.Str(doc.RootElement, "version");
            sha256 = Json.Str(doc.RootElement, "sha256");
        }
        if (Full(Version.Parse(version)) <= Running)
        {
            setStatus($"Up to date (version {Describe}).");
            return;
        }
        if (MessageBox.Show(owner, $"Version {version} is available (you have {Describe}). Download and restart now?",
                "Update", MessageBoxButtons.YesNo) != DialogResult.Yes)
        {
            setStatus("Update skipped.");
            return;
        }

        setStatus($"Downloading version {version}…");
        var exe = await CassieHttp.GetBytesAsync(url, "/api/app/download", 600000);
        string hash;
        using (var sha = SHA256.Create()) hash = string.Concat(sha.ComputeHash(exe).Select(b => b.ToString("x2")));
        if (!string.Equals(hash, sha256, StringComparison.OrdinalIgnoreCase))
        {
            setStatus("Update refused: the download doesn't match the server's checksum.");
            return;
        }

        // Windows lets a running exe be renamed but not overwritten, so it is moved aside first.
        string path = Exe, old = path + ".old", next = path + ".new";
        bool moved = false;
        try
        {
            File.WriteAllBytes(next, exe);
            File.Move(path, old, true);
            moved = true;
            File.Move(next, path);
            // Mono runs a managed exe that is started directly with itself.
            Process.Start(new ProcessStartInfo(path, "--after-update") { UseShellExecute = false });
        }
        catch (Exception ex)
        {
            if (moved) { try { File.Move(old, path, true); } catch { } }
            setStatus($"Update failed: {CassieHttp.Describe(ex)}");
            return;
        }
        owner.Close();
    }
}
