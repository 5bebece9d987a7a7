// PLACEHOLDER: replaced by the real updater.
using System;
using System.Threading.Tasks;
using System.Windows.Forms;

internal static class AppUpdate
{
    public static string Describe => "1.0.0";
    public static void CleanUp() { }
    public static Task Run(Form owner, string url, Action<string> setStatus) => Task.CompletedTask;
}
