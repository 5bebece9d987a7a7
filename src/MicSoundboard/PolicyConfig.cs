using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;

namespace MicSoundboard;

/// <summary>Sets Windows' default audio endpoint through IPolicyConfig.</summary>
internal static class PolicyConfig
{
    private static readonly Guid PolicyConfigClient = new("870af99c-171d-4f9e-af0d-e63df40c2bc9");
    private const uint CLSCTX_ALL = 0x17;

    [DllImport("ole32.dll")]
    private static extern int CoCreateInstance(ref Guid clsid, IntPtr outer, uint context, ref Guid iid,
        [MarshalAs(UnmanagedType.Interface)] out IPolicyConfig config);

    /// <summary>Makes the endpoint the default for each role; a failed call throws.</summary>
    public static void SetDefault(string id, params Role[] roles)
    {
        var clsid = PolicyConfigClient;
        var iid = typeof(IPolicyConfig).GUID;
        Marshal.ThrowExceptionForHR(CoCreateInstance(ref clsid, IntPtr.Zero, CLSCTX_ALL, ref iid, out var config));
        try
        {
            foreach (var role in roles) Marshal.ThrowExceptionForHR(config.SetDefaultEndpoint(id, (int)role));
        }
        finally
        {
            Marshal.ReleaseComObject(config);
        }
    }
}
