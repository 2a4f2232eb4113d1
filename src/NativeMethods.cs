/*
 * Win32 and DWM calls for a borderless window: dragging it from any control by posing as a caption
 * click, and requesting rounded corners and a frame that follows the theme.
 */
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace MidaVel;

internal static class NativeMethods
{
    public const int WM_NCLBUTTONDOWN = 0xA1;
    public const int HTCAPTION = 0x2;
    public const int DWMWA_WINDOW_CORNER_PREFERENCE = 33;
    public const int DWMWCP_ROUND = 2;

    [DllImport("user32.dll")]
    private static extern bool ReleaseCapture();

    [DllImport("user32.dll")]
    private static extern nint SendMessage(nint hWnd, int msg, nint wParam, nint lParam);

    [DllImport("user32.dll")]
    public static extern bool DestroyIcon(nint hIcon);

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int attrValue, int attrSize);

    /// <summary>无边框窗口：把一次按下转交给 Windows 原生，从而得到系统原生的拖动手感。</summary>
    public static void BeginDrag(Form form)
    {
        // 拖动必须发生在按钮按下的同时：在 MouseDown 里调用，而不是 MouseMove。
        ReleaseCapture();
        // After mouse capture is released, a non-client left-button press with a caption hit-test
        // starts the system's own move loop, which runs until the button is let go.
        SendMessage(form.Handle, WM_NCLBUTTONDOWN, HTCAPTION, 0);
    }

    /// <summary>圆角窗口需要 Windows 11；调用失败时直接忽略。</summary>
    public static void EnableRoundedWindow(Form form)
    {
        try
        {
            var pref = DWMWCP_ROUND;
            // The returned result code is ignored, so where the attribute is unsupported nothing
            // changes.
            DwmSetWindowAttribute(form.Handle, DWMWA_WINDOW_CORNER_PREFERENCE, ref pref, sizeof(int));
        }
        catch
        {
        }
    }

    public static void ApplyWindowTheme(Form form)
    {
        // Returns early on builds below 10.0.22000; otherwise sets attribute 20 to 1 or 0
        // following UiTheme.IsDark.
        if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000))
        {
            return;
        }
        var enabled = UiTheme.IsDark ? 1 : 0;
        DwmSetWindowAttribute(form.Handle, 20, ref enabled, sizeof(int));
    }

    public static void AttachDrag(Control control)
    {
        control.MouseDown += (_, e) =>
        {
            if (e.Button == MouseButtons.Left)
            {
                // The form is looked up on every press, so a control that is not on a form yet is
                // simply skipped.
                if (control.FindForm() is { } form)
                {
                    BeginDrag(form);
                }
            }
        };
    }
}
