/*
 * The switches of the built program: the checksum, the API self-test against the stand-in server,
 * and the four context-menu switches with their registry entries and saved choice.
 */
using System.Security.Cryptography;

namespace MidaVel.Tests;

public class CommandLineTests
{
    /// <summary>
    /// The expected value is the lowercase two-digit hex MD5 computed in-process over the same
    /// bytes. The file name is non-ASCII, so the path must reach the program intact. Only the
    /// trimmed output is compared, so a trailing newline is allowed.
    /// </summary>
    [Fact]
    public void Md5PrintsTheFileDigest()
    {
        using var sandbox = new AppSandbox();
        var file = sandbox.CreateFile("文件.bin", new string('x', 100000));
        using var md5 = MD5.Create();
        var expected = string.Concat(md5.ComputeHash(File.ReadAllBytes(file)).Select(b => b.ToString("x2")));

        var (code, output) = sandbox.Run("--md5", file);

        Assert.Equal(0, code);
        Assert.Equal(expected, output.Trim());
    }

    [Fact]
    public void ApiTestQueriesTheConfiguredServer()
    {
        using var server = new StubServer();
        using var sandbox = new AppSandbox();
        // The program is pointed at StubServer through apiBase. The test passes when the printed
        // line carries the server's expired-login message and the exit code is still 0. An error
        // reply from the API therefore still counts as a finished self-test.
        sandbox.WriteConfig($$"""{"apiBase":"{{server.BaseUrl}}"}""");

        var (code, output) = sandbox.Run("--apitest", sandbox.CreateFile("a.zip"));

        Assert.Equal(0, code);
        Assert.Equal("API RESULT: 登录状态已过期，请重新登录", output.Trim());
    }

    [Fact]
    public void RegisterFlatThenUnregisterKeepsTheSubOptions()
    {
        using var sandbox = new AppSandbox();

        Assert.Equal(0, sandbox.Run("--register-context-menu").Code);
        // The sandbox keeps each registry key as a directory with a values.xml file. In that file
        // the quotes around the exe path and %1 are XML-escaped as &quot;.
        var grouped = File.ReadAllText(Path.Combine(sandbox.ShellKey("*", "MidaVel"), "shell", "extract-here", "command", "values.xml"));
        Assert.Contains(AppSandbox.Exe + "&quot; --extract-here &quot;%1&quot;", grouped);
        Assert.True(Directory.Exists(sandbox.ShellKey("directory", "MidaVel")));

        // Re-registering with --flat must delete the grouped MidaVel key for files. It must then
        // write one MidaVel.<action> key for each of the four actions.
        Assert.Equal(0, sandbox.Run("--register-context-menu", "--flat").Code);
        Assert.False(Directory.Exists(sandbox.ShellKey("*", "MidaVel")));
        foreach (var action in new[] { "extract-here", "extract-smart", "extract-folder", "compress" })
            Assert.True(Directory.Exists(sandbox.ShellKey("*", "MidaVel." + action)), action);
        // Folders get only the compress entry.
        Assert.Equal(["midavel.compress"], Directory.GetDirectories(sandbox.ShellKey("directory", "")).Select(Path.GetFileName));
        // The flat choice is saved as contextMenuGrouped false together with contextMenuDirect
        // true.
        var config = sandbox.Config();
        Assert.False(config.GetProperty("contextMenuGrouped").GetBoolean());
        Assert.True(config.GetProperty("contextMenuDirect").GetBoolean());

        // Unregistering empties both the * and directory shell keys but only turns
        // contextMenuEnabled off. The direct flag stays saved, and so does the mask of 15 left by
        // the flat registration of all four actions.
        Assert.Equal(0, sandbox.Run("--unregister-context-menu").Code);
        Assert.Empty(Directory.GetDirectories(sandbox.ShellKey("*", "")));
        Assert.Empty(Directory.GetDirectories(sandbox.ShellKey("directory", "")));
        config = sandbox.Config();
        Assert.False(config.GetProperty("contextMenuEnabled").GetBoolean());
        Assert.True(config.GetProperty("contextMenuDirect").GetBoolean());
        Assert.Equal(15, config.GetProperty("contextMenuDirectMask").GetInt32());
    }

    [Fact]
    public void InstallerSyncAppliesTheSavedChoiceAndSavesNothing()
    {
        using var sandbox = new AppSandbox();
        // The older config form: grouped alone, false meaning every direct entry.
        const string saved = """{"contextMenuGrouped":false}""";
        // Unlike --register-context-menu above, the installer sync must register direct entries
        // from this old-form config. It must also leave the config file byte-for-byte as written.
        sandbox.WriteConfig(saved);

        Assert.Equal(0, sandbox.Run("--installer-shell-sync").Code);

        Assert.True(Directory.Exists(sandbox.ShellKey("*", "MidaVel.extract-smart")));
        Assert.False(Directory.Exists(sandbox.ShellKey("*", "MidaVel")));
        Assert.Equal(saved, File.ReadAllText(sandbox.ConfigPath));
    }

    [Fact]
    public void InstallerRemoveLeavesAnotherCopysEntries()
    {
        using var sandbox = new AppSandbox();
        var copy = Path.Combine(sandbox.Home, "copy");
        Directory.CreateDirectory(copy);
        // Copies the built exe and every DLL beside it into a second folder, so a second install
        // runs from another path.
        foreach (var file in Directory.GetFiles(Path.GetDirectoryName(AppSandbox.Exe)!, "*.dll").Append(AppSandbox.Exe))
            File.Copy(file, Path.Combine(copy, Path.GetFileName(file)));
        var copyExe = Path.Combine(copy, "MidaVel.exe");
        var entry = sandbox.ShellKey("*", "MidaVel");

        // The copy registers the grouped entry, and the sandbox's own exe then runs the removal.
        // The key must survive that removal, and only the copy's own removal deletes it; each
        // start gets 60 seconds to exit.
        using (var register = sandbox.StartExe(copyExe, "--register-context-menu")) Assert.True(register.WaitForExit(60000));
        Assert.Equal(0, sandbox.Run("--installer-shell-remove").Code);
        Assert.True(Directory.Exists(entry));

        using (var remove = sandbox.StartExe(copyExe, "--installer-shell-remove")) Assert.True(remove.WaitForExit(60000));
        Assert.False(Directory.Exists(entry));
    }
}
