/*
 * Opens the referral page through the shell in the default browser; if starting it throws, shows
 * the address in an information box owned by the given window.
 */
using System.Diagnostics;
using System.Windows.Forms;

namespace MidaVel;

/// <summary>
/// 邀请赚积分：桌面端统一引导到官网邀请专页。
/// </summary>
public static class InvitationPromotion {

    public const string Url = "https://unzip.example/invitation.html";

    public static void Open(IWin32Window? owner = null) {
        try {
            // The shell is needed to open a URL, because Process.Start defaults to false here.
            Process.Start(new ProcessStartInfo(Url) { UseShellExecute = true });
        } catch {
            MessageBox.Show(owner, $"无法打开浏览器，请访问：\n{Url}", "邀请赚积分", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }
}
