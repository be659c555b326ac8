using System.Runtime.InteropServices;

namespace MIRARIO.Calc.App.Licensing.Native;

internal static class NativeMethods
{
    /// <summary>kernel32 GetSystemFirmwareTable (Windows only; callers catch the failure elsewhere).</summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern uint GetSystemFirmwareTable(uint firmwareTableProviderSignature, uint firmwareTableId, IntPtr firmwareTableBuffer, uint bufferSize);
}
