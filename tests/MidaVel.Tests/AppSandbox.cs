/*
 * Runs the built MidaVel.exe as a user does, under Mono, with HOME and XDG_CONFIG_HOME in a fresh
 * temporary folder, so the config file and the Mono registry (~/.mono/registry) are the test's own.
 * Windows open on the display CI starts (DISPLAY); xdotool finds and drives them by their names.
 */
using System.Diagnostics;
using System.Text.Json;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MidaVel.Tests;

public sealed class AppSandbox : IDisposable
{
    private readonly List<Process> _started = new();

    public AppSandbox() => Directory.CreateDirectory(Files);

    public string Home { get; } = Path.Combine(Path.GetTempPath(), "midavel-test-" + Guid.NewGuid().ToString("N"));
    public string Files => Path.Combine(Home, "files");
    public string ConfigPath => Path.Combine(Home, ".config", "MidaVel", "config.json");
    public static string Exe => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MidaVel.exe");

    public Process Start(params string[] args) => StartExe(Exe, args);

    public Process StartExe(string exe, params string[] args)
    {
        var info = new ProcessStartInfo("mono", string.Join(" ", new[] { exe }.Concat(args).Select(a => "\"" + a + "\"")))
        {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardInput = true
        };
        info.EnvironmentVariables["HOME"] = Home;
        info.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(Home, ".config");
        var process = Process.Start(info)!;
        _started.Add(process);
        return process;
    }

    public (int Code, string Output) Run(params string[] args)
    {
        var process = Start(args);
        var output = process.StandardOutput.ReadToEnd();
        Assert.True(process.WaitForExit(60000), "MidaVel did not exit");
        return (process.ExitCode, output);
    }

    public void WriteConfig(string json)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
        File.WriteAllText(ConfigPath, json);
    }

    public JsonElement Config() => JsonDocument.Parse(File.ReadAllText(ConfigPath)).RootElement.Clone();

    /// <summary>
    /// Mono keeps HKCU\Software\Classes\&lt;target&gt;\shell in lower-case folders, one per key.
    /// </summary>
    public string ShellKey(string target, string entry) =>
        Path.Combine(Home, ".mono", "registry", "CurrentUser", "software", "classes", target, "shell", entry.ToLowerInvariant());

    public string CreateFile(string name, string content = "data")
    {
        var path = Path.Combine(Files, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        return path;
    }

    /// <summary>
    /// Runs a tool to its end with no console input and a UTF-8 locale (7zz encodes names by it).
    /// </summary>
    public static (int Code, string Output) Exec(string file, params string[] args)
    {
        var info = new ProcessStartInfo(file, string.Join(" ", args.Select(a => "\"" + a + "\"")))
        {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true
        };
        info.EnvironmentVariables["LC_ALL"] = "C.UTF-8";
        using var process = Process.Start(info)!;
        process.StandardInput.Close();
        var output = process.StandardOutput.ReadToEnd();
        process.StandardError.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output);
    }

    public static string SevenZip(params string[] args)
    {
        var (code, output) = Exec("7zz", args);
        Assert.True(code == 0, output);
        return output;
    }

    public static bool WaitUntil(Func<bool> condition, int seconds = 60)
    {
        for (var deadline = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < deadline; Thread.Sleep(200))
        {
            try
            {
                if (condition()) return true;
            }
            catch (Exception)
            {
                // A file read while the program writes it, or not written yet; the next round sees it.
            }
        }
        return false;
    }

    public static string Xdotool(params string[] args) => Exec("xdotool", args).Output.Trim();

    /// <summary>
    /// The visible form (topLevel) or control with exactly this name, or null. xdotool's own name
    /// search does not match Chinese names, so each name is read back.
    /// </summary>
    public static string? FindWindow(string name, bool topLevel = false)
    {
        var forms = Windows("--maxdepth", "1");
        return (topLevel ? forms : Windows().Except(forms)).FirstOrDefault(id => Xdotool("getwindowname", id) == name);
    }

    private static string[] Windows(params string[] depth) =>
        Xdotool(new[] { "search", "--onlyvisible" }.Concat(depth).Concat(["--name", "."]).ToArray())
            .Split(['\n'], StringSplitOptions.RemoveEmptyEntries);

    public static string WaitForWindow(string name, bool topLevel = false)
    {
        string? id = null;
        Assert.True(WaitUntil(() => (id = FindWindow(name, topLevel)) != null), "no window named " + name);
        return id!;
    }

    /// <summary>
    /// Gives the window the keyboard (there is no window manager under Xvfb) and types keys to it.
    /// </summary>
    public static void Keys(string window, params string[] keys)
    {
        Xdotool("windowfocus", "--sync", window);
        Xdotool(new[] { "key", "--delay", "50" }.Concat(keys).ToArray());
    }

    public static void Type(string window, string text)
    {
        Xdotool("windowfocus", "--sync", window);
        Xdotool("type", "--delay", "50", text);
    }

    public static void Click(string window) => Xdotool("mousemove", "--window", window, "8", "8", "click", "1");

    public void Dispose()
    {
        foreach (var process in _started)
        {
            try
            {
                if (!process.HasExited) process.Kill();
                process.WaitForExit(5000);
            }
            catch (InvalidOperationException)
            {
            }
            process.Dispose();
        }
        try
        {
            Directory.Delete(Home, true);
        }
        catch (IOException)
        {
        }
    }
}
