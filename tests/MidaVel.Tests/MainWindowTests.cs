/*
 * The main window's jobs, run through the built program under Xvfb as a user runs them: started
 * with files or with the switches the menu entries run, driven with xdotool, and judged by the
 * files, the saved config and the registry they leave.
 */
namespace MidaVel.Tests;

public class MainWindowTests
{
    /// <summary>
    /// This password locks the test archives. It is also the one the program must end up using,
    /// whether it is uploaded to the server or typed into the prompt.
    /// </summary>
    private const string Password = "s3cret";

    private static string Archive(AppSandbox sandbox, string name, params string[] switches)
    {
        var archive = Path.Combine(sandbox.Files, name);
        // Packs a.txt and b.txt into an archive in sandbox.Files, with extra 7-Zip switches such
        // as -p<password> or -mhe=on appended.
        AppSandbox.SevenZip(new[] { "a", archive, sandbox.CreateFile("src/a.txt", "alpha"), sandbox.CreateFile("src/b.txt", "beta") }.Concat(switches).ToArray());
        return archive;
    }

    /// <summary>
    /// Checks that a.txt and b.txt sit directly in the folder and that b.txt holds "beta". A result
    /// nested one level deeper counts as a failure.
    /// </summary>
    private static bool Extracted(string folder) =>
        File.Exists(Path.Combine(folder, "a.txt")) && File.ReadAllText(Path.Combine(folder, "b.txt")) == "beta";

    [Fact]
    public void WindowKeepsItsSizeAndEscClosesIt()
    {
        using var sandbox = new AppSandbox();
        var process = sandbox.Start(sandbox.CreateFile("a.txt"));
        var window = AppSandbox.WaitForWindow("解压", topLevel: true);

        // --sync waits until the resize has happened before Esc is sent. Without it, the size
        // saved on close could be the old one.
        AppSandbox.Xdotool("windowsize", "--sync", window, "900", "620");
        AppSandbox.Keys(window, "Escape");

        // With the default config, Esc must close the window, and the new 900 x 620 size must be
        // in the config afterwards.
        Assert.True(process.WaitForExit(30000));
        Assert.Equal(900, sandbox.Config().GetProperty("windowWidth").GetInt32());
        Assert.Equal(620, sandbox.Config().GetProperty("windowHeight").GetInt32());
    }

    [Fact]
    public void ExtractButtonUsesTheOutputFolderAndFolderSwitchTheArchivesFolder()
    {
        using var sandbox = new AppSandbox();
        var output = Path.Combine(sandbox.Home, "out");
        // The output path is serialized as a JSON string, so any quotes or backslashes in it stay
        // valid. Opening the folder after extraction is turned off.
        sandbox.WriteConfig($$"""{"openAfterExtract":false,"outDir":{{System.Text.Json.JsonSerializer.Serialize(output)}}}""");
        var archive = Archive(sandbox, "pack.7z");

        sandbox.Start(archive);
        // Opening the archive and clicking 解压 must extract into outDir, under a folder named after
        // the archive without its extension.
        AppSandbox.Click(AppSandbox.WaitForWindow("解压"));
        Assert.True(AppSandbox.WaitUntil(() => Extracted(Path.Combine(output, "pack"))));

        // --extract-folder ignores outDir and puts the pack folder beside the archive. The archive
        // itself must remain.
        sandbox.Start("--extract-folder", archive);
        Assert.True(AppSandbox.WaitUntil(() => Extracted(Path.Combine(sandbox.Files, "pack"))));
        Assert.True(File.Exists(archive));
    }

    [Theory]
    [InlineData("--token-lifetime", "200000")]
    [InlineData("--token-lifetime", "200000", "--no-candidates")]
    public async Task SignedInExtractionTriesTheAccountsPasswords(params string[] switches)
    {
        // Both cases use an account holding 5 points and a long token lifetime; the second also
        // passes --no-candidates to StubServer. No password is typed, so the program must get the
        // uploaded one from the server.
        using var server = new StubServer(switches.Concat(["--account", "lookup@example.com:secret:5"]).ToArray());
        using var api = await server.SignInAsync("lookup@example.com");
        using var sandbox = new AppSandbox();
        var archive = Archive(sandbox, "locked.zip", "-p" + Password);
        // The password is filed under the archive's name, size and MD5. These are values the
        // program can compute from the archive itself.
        await api.UploadPasswordAsync("locked.zip", new FileInfo(archive).Length, await SevenZipKernel.ComputeMd5Async(archive), Password);
        sandbox.WriteConfig($$"""{"openAfterExtract":false,"apiBase":"{{server.BaseUrl}}","token":"{{api.Token}}"}""");

        sandbox.Start("--extract-folder", archive);

        Assert.True(AppSandbox.WaitUntil(() => Extracted(Path.Combine(sandbox.Files, "locked"))));
        // Exactly one point is used: the balance goes from 5 at sign-in to 4 after extraction.
        Assert.Equal(4, await api.GetPointAsync());
    }

    [Fact]
    public async Task PromptAsksAgainAfterAWrongPasswordAndSharesTheOneThatWorked()
    {
        using var server = new StubServer("--account", "lookup@example.com:secret:5", "--token-lifetime", "200000");
        using var api = await server.SignInAsync("lookup@example.com");
        using var sandbox = new AppSandbox();
        // -mhe=on also encrypts the headers, so 7-Zip needs the password even to list this
        // archive.
        var archive = Archive(sandbox, "locked.7z", "-p" + Password, "-mhe=on");
        sandbox.WriteConfig($$"""{"openAfterExtract":false,"apiBase":"{{server.BaseUrl}}","token":"{{api.Token}}"}""");

        sandbox.Start("--extract-folder", archive);
        // The lookup found nothing, so the prompt offers the invitation.
        AppSandbox.WaitForWindow("邀请赚积分");
        var prompt = AppSandbox.WaitForWindow("需要密码", topLevel: true);
        // A wrong password must bring back the 需要密码 prompt with the retry message, not end the
        // job. The second attempt uses the right password.
        AppSandbox.Type(prompt, "wrong");
        AppSandbox.Keys(prompt, "Return");
        AppSandbox.WaitForWindow("密码错误，请重新输入：");
        prompt = AppSandbox.WaitForWindow("需要密码", topLevel: true);
        AppSandbox.Type(prompt, Password);
        AppSandbox.Keys(prompt, "Return");

        Assert.True(AppSandbox.WaitUntil(() => Extracted(Path.Combine(sandbox.Files, "locked"))));
        var md5 = await SevenZipKernel.ComputeMd5Async(archive);
        // Polls the server until the password the user typed appears among the candidates for this
        // name and MD5. Sharing can come after the files appear, hence this second wait.
        Assert.True(AppSandbox.WaitUntil(() => api.QueryPasswordCandidatesAsync("locked.7z", 0, md5).GetAwaiter().GetResult().Contains(Password)));
    }

    [Fact]
    public void CompressSwitchWritesTheArchiveTheDialogProposes()
    {
        using var sandbox = new AppSandbox();
        var file = sandbox.CreateFile("report.txt", "numbers");

        // Only Return is pressed, so whatever the dialog proposes is used. That must be report.zip
        // beside the source file, and the archive listing must contain report.txt.
        sandbox.Start("--compress", file);
        AppSandbox.Keys(AppSandbox.WaitForWindow("新建压缩", topLevel: true), "Return");

        var archive = Path.Combine(sandbox.Files, "report.zip");
        Assert.True(AppSandbox.WaitUntil(() => File.Exists(archive) && AppSandbox.SevenZip("l", archive).Contains("report.txt")));
    }

    [Fact]
    public void SettingsSaveAtOnceAndEscThenStaysOpen()
    {
        using var sandbox = new AppSandbox();
        var process = sandbox.Start();
        var window = AppSandbox.WaitForWindow("解压", topLevel: true);

        // The gear sits at the header's right edge: 24 px padding, a 36 px button.
        AppSandbox.Xdotool("mousemove", "--window", window, "818", "40", "click", "1");
        AppSandbox.Click(AppSandbox.WaitForWindow("Esc 退出应用"));
        Assert.True(AppSandbox.WaitUntil(() => File.Exists(sandbox.ConfigPath) && !sandbox.Config().GetProperty("exitOnEscape").GetBoolean()));

        // Esc closes the settings dialog. With exitOnEscape now off, Esc on the main window must
        // leave the process running, so no exit within 3 seconds is a pass.
        AppSandbox.Keys(AppSandbox.WaitForWindow("设置", topLevel: true), "Escape");
        AppSandbox.Keys(window, "Escape");
        Assert.False(process.WaitForExit(3000));
    }

    [Fact]
    public void SignInFromSettingsSavesTheToken()
    {
        using var server = new StubServer("--account", "points@example.com:secret:20");
        using var sandbox = new AppSandbox();
        sandbox.WriteConfig($$"""{"apiBase":"{{server.BaseUrl}}"}""");
        sandbox.Start();
        var window = AppSandbox.WaitForWindow("解压", topLevel: true);

        // The same gear click, then the account page and its sign-in button. In the dialog, the
        // first field takes the email and Tab moves to the password.
        AppSandbox.Xdotool("mousemove", "--window", window, "818", "40", "click", "1");
        AppSandbox.Click(AppSandbox.WaitForWindow("账号"));
        AppSandbox.Click(AppSandbox.WaitForWindow("登录账号"));
        var dialog = AppSandbox.WaitForWindow("登录账号", topLevel: true);
        AppSandbox.Type(dialog, "points@example.com");
        AppSandbox.Keys(dialog, "Tab");
        AppSandbox.Type(dialog, "secret");
        AppSandbox.Keys(dialog, "Return");

        // Sign-in counts as saved once the token is a JSON string and the email is stored beside
        // it.
        Assert.True(AppSandbox.WaitUntil(() => sandbox.Config().GetProperty("token").ValueKind == System.Text.Json.JsonValueKind.String));
        Assert.Equal("points@example.com", sandbox.Config().GetProperty("email").GetString());
    }

    [Fact]
    public async Task StartDropsAnExpiredTokenAndRenewsOneNearExpiry()
    {
        // The token lifetime is 600 here, against 200000 in the extraction tests. At start the
        // program must swap the token for a new one, which must then work against the server and
        // report the account's 20 points.
        using var server = new StubServer("--account", "points@example.com:secret:20", "--token-lifetime", "600");
        using var api = await server.SignInAsync("points@example.com");
        using var renewing = new AppSandbox();
        renewing.WriteConfig($$"""{"apiBase":"{{server.BaseUrl}}","token":"{{api.Token}}"}""");
        using var expiring = new AppSandbox();
        // A JWT-shaped token whose exp lies in the past.
        var payload = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("""{"exp":1000000000}""")).TrimEnd('=');
        // This config holds a token whose exp is long past and a saved email.
        expiring.WriteConfig($$"""{"apiBase":"{{server.BaseUrl}}","token":"e30.{{payload}}.c2ln","email":"old@example.com"}""");

        renewing.Start();
        Assert.True(AppSandbox.WaitUntil(() => renewing.Config().GetProperty("token").GetString() != api.Token));
        // Takes over the renewed token, so the point query checks the new token rather than the
        // old one.
        api.Token = renewing.Config().GetProperty("token").GetString();
        Assert.Equal(20, await api.GetPointAsync());

        expiring.Start();
        // At start the expired token must become JSON null, while the saved email is kept.
        Assert.True(AppSandbox.WaitUntil(() => expiring.Config().GetProperty("token").ValueKind == System.Text.Json.JsonValueKind.Null));
        Assert.Equal("old@example.com", expiring.Config().GetProperty("email").GetString());
    }

    [Fact]
    public void StartAppliesAPendingContextMenuChoice()
    {
        using var sandbox = new AppSandbox();
        // A pending flat choice with direct mask 8. The program must apply it on start, record it
        // as applied and clear the pending flag.
        sandbox.WriteConfig("""{"contextMenuUpdatePending":true,"contextMenuGrouped":false,"contextMenuDirect":true,"contextMenuDirectMask":8}""");

        sandbox.Start();

        Assert.True(AppSandbox.WaitUntil(() => !sandbox.Config().GetProperty("contextMenuUpdatePending").GetBoolean()));
        var config = sandbox.Config();
        Assert.Equal(8, config.GetProperty("contextMenuAppliedDirectMask").GetInt32());
        Assert.False(config.GetProperty("contextMenuAppliedGrouped").GetBoolean());
        // Under mask 8 the only entry registered for files is compress.
        Assert.Equal(["midavel.compress"], Directory.GetDirectories(sandbox.ShellKey("*", "")).Select(Path.GetFileName));
    }
}
