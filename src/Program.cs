/*
 * Routes the process on its command-line arguments. "--md5" prints a file checksum. "--apitest"
 * sends one password query with a placeholder token and prints the outcome. Four shell switches
 * rewrite the Explorer menu entries and then exit. Any other arguments are parsed as a launch
 * request that opens the main window. Every branch returns the exit code 0 on success, or 1 after
 * writing the exception to a log in the temp folder.
 */
using System.Windows.Forms;

namespace MidaVel;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        // Both test modes need exactly two arguments; "--md5" followed by extra arguments falls
        // through to the normal window launch.
        if (args.Length == 2 && args[0] == "--md5")
        {
            Console.WriteLine(SevenZipKernel.ComputeMd5Async(args[1]).GetAwaiter().GetResult());
            return 0;
        }

        if (args.Length == 2 && args[0] == "--apitest")
        {
            // 构造无效 token 验证请求格式是否正确
            AppConfig.Load();
            var client = new ApiClient { Token = "invalid-token-selftest", ApiBase = AppConfig.ApiBase };
            try
            {
                var md5 = SevenZipKernel.ComputeMd5Async(args[1]).GetAwaiter().GetResult();
                client.QueryPasswordAsync(Path.GetFileName(args[1]), new FileInfo(args[1]).Length, md5)
                    .GetAwaiter().GetResult();
                Console.WriteLine("QUERY OK");
            }
            catch (Exception ex)
            {
                // 期望得到业务错误（token 无效），说明请求已抵达服务器
                Console.WriteLine("API RESULT: " + ex.Message);
            }
            return 0;
        }

        string? repairCommand = args.FirstOrDefault();
        if (repairCommand is "--register-context-menu" or "--unregister-context-menu"
            or "--installer-shell-sync" or "--installer-shell-remove")
        {
            try
            {
                AppConfig.Load();
                // The two "--installer-" switches only write the registry and return before the
                // saved configuration is touched.
                bool installerMode = args[0].StartsWith("--installer-", StringComparison.Ordinal);
                bool enabled = args[0] == "--register-context-menu" ||
                    (args[0] == "--installer-shell-sync" && AppConfig.ContextMenuEnabled);
                // Removal is skipped when the menu entries point at a different executable, so
                // uninstalling one copy leaves another copy's entries in place.
                if (args[0] == "--installer-shell-remove" &&
                    !ShellIntegration.IsRegisteredTo(Application.ExecutablePath))
                {
                    return 0;
                }

                // "--flat" overrides the saved layout: for example, "--register-context-menu
                // --flat" applies ungrouped, direct entries with ShellDirectActions.All, whatever
                // the config holds.
                bool flat = args.Contains("--flat");
                bool grouped = !flat && AppConfig.ContextMenuGrouped;
                bool direct = flat || AppConfig.ContextMenuDirect;
                ShellDirectActions directActions = flat ? ShellDirectActions.All : AppConfig.ContextMenuDirectMask;
                ShellIntegration.Apply(enabled, grouped, direct, directActions, Application.ExecutablePath,
                    null, true);
                // 安装器在提权写入的后台进程中执行此修复；该用户自己的 AppData 配置不能被
                // 提权/浏览器会话下为管理员保存的值覆盖，所以仅交互式入口保持原有行为。
                if (installerMode)
                {
                    return 0;
                }

                // This runs only after Apply returned without throwing; if Apply throws, the catch
                // logs it and the config is never saved.
                AppConfig.ContextMenuEnabled = enabled;
                if (enabled)
                {
                    AppConfig.ContextMenuGrouped = grouped;
                    AppConfig.ContextMenuDirect = direct;
                    AppConfig.ContextMenuDirectMask = directActions;
                    // 关闭右键菜单时保留子项偏好，这样再次打开会恢复上次选择。
                }
                AppConfig.Save();
                return 0;
            }
            catch (Exception ex)
            {
                File.WriteAllText(Path.Combine(Path.GetTempPath(),
                    "MidaVel-context-menu-error.log"), ex.ToString());
                return 1;
            }
        }

        var launch = ShellLaunchRequest.Parse(args);
        ApplicationConfiguration.Initialize();
        try
        {
            using var form = new MainForm(launch.Paths, launch.Action, true);
            Application.Run(form);
            // Runs only after Application.Run returns, once the form has closed, and is given at
            // most 10 seconds.
            form.DrainShellMenuUpdates(TimeSpan.FromSeconds(10));
            return 0;
        }
        catch (Exception ex)
        {
            string path = Path.Combine(Path.GetTempPath(), "MidaVel-startup-error.log");
            // A failed log write is swallowed so the message box still appears, though it then
            // names a file that may not exist.
            try { File.WriteAllText(path, ex.ToString()); } catch { }
            MessageBox.Show($"启动失败：{ex.Message}{Environment.NewLine}{Environment.NewLine}{path}",
                "解压", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }
}
