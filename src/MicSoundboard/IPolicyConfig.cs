/*
 * Declares a COM interface by its IID so native code can be called through it. With
 * InterfaceIsIUnknown, methods map to vtable slots in declaration order, so removing or reordering
 * any of them breaks the call to SetDefaultEndpoint. PreserveSig makes each method return its
 * HRESULT as an int instead of throwing.
 */
using System.Runtime.InteropServices;

namespace MicSoundboard;

/// <summary>Undocumented Windows audio policy interface, used to set the default endpoint.</summary>
[ComImport]
[Guid("f8679f50-850a-41cf-9c72-430f290290c8")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IPolicyConfig
{
    [PreserveSig] int GetMixFormat(nint deviceName, nint format);
    [PreserveSig] int GetDeviceFormat(nint deviceName, int useDefault, nint format);
    [PreserveSig] int ResetDeviceFormat(nint deviceName);
    [PreserveSig] int SetDeviceFormat(nint deviceName, nint endpointFormat, nint mixFormat);
    [PreserveSig] int GetProcessingPeriod(nint deviceName, int useDefault, nint defaultPeriod, nint minimumPeriod);
    [PreserveSig] int SetProcessingPeriod(nint deviceName, nint period);
    [PreserveSig] int GetShareMode(nint deviceName, nint mode);
    [PreserveSig] int SetShareMode(nint deviceName, nint mode);
    [PreserveSig] int GetPropertyValue(nint deviceName, int fxStore, nint key, nint value);
    [PreserveSig] int SetPropertyValue(nint deviceName, int fxStore, nint key, nint value);
    /// <summary>
    /// Only this method takes a managed string; the others take raw pointers.
    /// </summary>
    [PreserveSig] int SetDefaultEndpoint([MarshalAs(UnmanagedType.LPWStr)] string deviceId, int role);
    [PreserveSig] int SetEndpointVisibility(nint deviceName, int visible);
}
