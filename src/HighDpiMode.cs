/*
 * net48 has no Application.SetHighDpiMode. This supplies it as a static extension member, so
 * ApplicationConfiguration reads as it does on newer frameworks. The process asks user32 for the
 * matching DPI awareness context where the system offers it; elsewhere (older Windows, Mono) the
 * call returns false and nothing changes.
 */
using System.Runtime.InteropServices;

namespace System.Windows.Forms;

/// <summary>
/// Each value is the DPI_AWARENESS_CONTEXT handle that user32 takes for that mode.
/// </summary>
public enum HighDpiMode { Unaware = -1, SystemAware = -2, PerMonitor = -3, PerMonitorV2 = -4, UnawareGdiScaled = -5 }

public static class HighDpiModeExtensions
{
    [DllImport("user32.dll")]
    private static extern bool SetProcessDpiAwarenessContext(nint value);

    extension(Application)
    {
        public static bool SetHighDpiMode(HighDpiMode mode)
        {
            try
            {
                return SetProcessDpiAwarenessContext((nint)mode);
            }
            catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
            {
                return false;
            }
        }
    }
}
