/*
 * Writes the per-user Explorer context-menu entries under HKCU\Software\Classes and reads back
 * which executable they run. Files get every action and folders only compressing. Apply always
 * removes this program's entries first, then writes the grouped cascade ("MidaVel" holding one
 * verb per action) and/or one top-level "MidaVel.<switch>" entry per chosen action. Each command
 * runs the executable with the switch that ShellLaunchRequest.Parse turns back into an action.
 * Registry failures are thrown to the caller.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace MidaVel;

/// <summary>
/// The bit order follows SettingsForm's four direct-action checkboxes.
/// </summary>
[Flags]
public enum ShellDirectActions { None = 0, ExtractHere = 1, ExtractSmart = 2, ExtractFolder = 4, Compress = 8, All = 15 }

public static class ShellIntegration
{
    private const string EntryName = "MidaVel";
    private const int SHCNE_ASSOCCHANGED = 0x08000000;

    private static readonly (string Root, ShellDirectActions Allowed)[] Targets =
    [
        (@"Software\Classes\*\shell", ShellDirectActions.All),
        (@"Software\Classes\Directory\shell", ShellDirectActions.Compress),
    ];

    internal static readonly (ShellDirectActions Action, string Switch, string Title, string Icon)[] Actions =
    [
        (ShellDirectActions.ExtractHere, "--extract-here", "解压到当前位置", "extract-here.ico"),
        (ShellDirectActions.ExtractSmart, "--extract-smart", "智能解压到当前位置", "extract-smart.ico"),
        (ShellDirectActions.ExtractFolder, "--extract-folder", "解压到“对应文件名的文件夹”", "extract-folder.ico"),
        (ShellDirectActions.Compress, "--compress", "添加到压缩", "compress.ico"),
    ];

    [DllImport("shell32.dll")]
    private static extern void SHChangeNotify(int eventId, int flags, nint item1, nint item2);

    public static void Apply(bool enabled, bool grouped, bool direct, ShellDirectActions directActions,
        string executablePath, string? iconDirectory, bool notifyShell)
    {
        iconDirectory ??= Path.Combine(AppContext.BaseDirectory, "shell", "icons");
        foreach (var (root, allowed) in Targets)
        {
            using var shell = Registry.CurrentUser.CreateSubKey(root);
            foreach (var name in shell.GetSubKeyNames().Where(IsOwnEntry))
            {
                shell.DeleteSubKeyTree(name);
            }
            if (!enabled)
            {
                continue;
            }
            if (grouped)
            {
                using var group = shell.CreateSubKey(EntryName);
                group.SetValue("MUIVerb", "maxtry解压");
                // An empty SubCommands value tells Explorer to read the verbs from the shell subkey.
                group.SetValue("SubCommands", "");
                SetIcon(group, iconDirectory, "brand.ico");
                using var verbs = group.CreateSubKey("shell");
                foreach (var action in Actions.Where(a => (allowed & a.Action) != 0))
                {
                    WriteEntry(verbs, action.Switch.TrimStart('-'), action, executablePath, iconDirectory);
                }
            }
            if (direct)
            {
                foreach (var action in Actions.Where(a => (allowed & directActions & a.Action) != 0))
                {
                    WriteEntry(shell, EntryName + "." + action.Switch.TrimStart('-'), action, executablePath, iconDirectory);
                }
            }
        }

        if (notifyShell)
        {
            try
            {
                SHChangeNotify(SHCNE_ASSOCCHANGED, 0, 0, 0);
            }
            catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
            {
                // No shell to tell, as under Mono.
            }
        }
    }

    /// <summary>
    /// True when any of this program's entries runs the given executable; the quoted path at the
    /// start of each command is compared case-insensitively.
    /// </summary>
    public static bool IsRegisteredTo(string executablePath)
    {
        var commands = new List<string>();
        foreach (var (root, _) in Targets)
        {
            using var shell = Registry.CurrentUser.OpenSubKey(root);
            foreach (var name in shell?.GetSubKeyNames().Where(IsOwnEntry) ?? [])
            {
                using var entry = shell!.OpenSubKey(name);
                if (entry != null) CollectCommands(entry, commands);
            }
        }
        return commands.Any(c => c.StartsWith("\"" + executablePath + "\"", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Registry key names are case-insensitive (Mono even stores them in lower case).
    /// </summary>
    private static bool IsOwnEntry(string name) =>
        name.Equals(EntryName, StringComparison.OrdinalIgnoreCase) || name.StartsWith(EntryName + ".", StringComparison.OrdinalIgnoreCase);

    private static void CollectCommands(RegistryKey key, List<string> commands)
    {
        foreach (var name in key.GetSubKeyNames())
        {
            using var child = key.OpenSubKey(name);
            if (child == null) continue;
            if (name.Equals("command", StringComparison.OrdinalIgnoreCase) && child.GetValue("") is string command) commands.Add(command);
            else CollectCommands(child, commands);
        }
    }

    private static void WriteEntry(RegistryKey parent, string name,
        (ShellDirectActions Action, string Switch, string Title, string Icon) action, string executablePath, string iconDirectory)
    {
        using var key = parent.CreateSubKey(name);
        key.SetValue("MUIVerb", action.Title);
        SetIcon(key, iconDirectory, action.Icon);
        using var command = key.CreateSubKey("command");
        command.SetValue("", $"\"{executablePath}\" {action.Switch} \"%1\"");
    }

    /// <summary>
    /// A missing icon file leaves the entry without an icon.
    /// </summary>
    private static void SetIcon(RegistryKey key, string iconDirectory, string fileName)
    {
        var path = Path.Combine(iconDirectory, fileName);
        if (File.Exists(path)) key.SetValue("Icon", path);
    }
}

/// <summary>
/// What the process was started for: a leading action switch (as the menu entries run it) and the
/// file and folder arguments after it. Without a known switch the action is None and every
/// argument is a path, which just opens the window with them.
/// </summary>
public sealed record ShellLaunchRequest(IReadOnlyList<string> Paths, ShellDirectActions Action)
{
    public static ShellLaunchRequest Parse(string[] args)
    {
        var action = ShellIntegration.Actions.FirstOrDefault(a => args.Length > 0 && a.Switch == args[0]).Action;
        return new ShellLaunchRequest(action == ShellDirectActions.None ? args : args.Skip(1).ToArray(), action);
    }
}
