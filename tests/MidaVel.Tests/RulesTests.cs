/*
 * The rules the jobs rest on, called in-process: the launch switches, where extracted files go,
 * the archive extension the compress dialog proposes, and the theme switch reaching open dialogs.
 */
namespace MidaVel.Tests;

public class RulesTests
{
    [Theory]
    [InlineData("--extract-here", ShellDirectActions.ExtractHere)]
    [InlineData("--extract-smart", ShellDirectActions.ExtractSmart)]
    [InlineData("--extract-folder", ShellDirectActions.ExtractFolder)]
    [InlineData("--compress", ShellDirectActions.Compress)]
    [InlineData("a.zip", ShellDirectActions.None)]
    public void LaunchReadsOnlyALeadingSwitch(string first, ShellDirectActions action)
    {
        // Only the first argument is checked for a switch, so the later --compress is kept as a
        // path. A first argument that is not a switch gives Action None and leaves all three
        // arguments as paths.
        var request = ShellLaunchRequest.Parse([first, "b dir", "--compress"]);

        Assert.Equal(action, request.Action);
        string[] paths = action == ShellDirectActions.None ? [first, "b dir", "--compress"] : ["b dir", "--compress"];
        Assert.Equal(paths, request.Paths);
    }

    [Fact]
    public void SmartExtractionPlacesOneFileBesideTheArchiveAndSeveralInAFolder()
    {
        using var sandbox = new AppSandbox();
        var archive = Path.Combine(sandbox.Home, "pack.zip");
        var staging = Path.Combine(sandbox.Home, "staging");
        // CreateFile paths are relative to sandbox.Files, so ../staging lands in Home/staging. The
        // staging folder holds one file, nested under deep.
        sandbox.CreateFile("../staging/deep/only.txt");

        // A single file, even nested, goes beside the archive and ignores the global folder
        // /elsewhere. Adding a second file makes Smart use a folder named after the archive
        // instead.
        Assert.Equal(sandbox.Home, ExtractionLayout.ResolveAfterExtraction(archive, ExtractionMode.Smart, staging, "/elsewhere"));
        sandbox.CreateFile("../staging/second.txt");
        Assert.Equal(Path.Combine(sandbox.Home, "pack"), ExtractionLayout.ResolveAfterExtraction(archive, ExtractionMode.Smart, staging, "/elsewhere"));
        // SubfolderGlobal uses the global folder when one is set. When the global folder is only
        // whitespace, it falls back to the archive's own folder.
        Assert.Equal("/elsewhere/pack", ExtractionLayout.Destination(archive, ExtractionMode.SubfolderGlobal, "/elsewhere"));
        Assert.Equal(Path.Combine(sandbox.Home, "pack"), ExtractionLayout.Destination(archive, ExtractionMode.SubfolderGlobal, " "));
    }

    [Fact]
    public void AnEntryNamedLikeTheArchiveIsRefused()
    {
        using var sandbox = new AppSandbox();
        var staging = Path.GetDirectoryName(sandbox.CreateFile("staging/PACK.ZIP"))!;

        // The entry PACK.ZIP matches pack.zip ignoring case, so placing it in the archive's own
        // folder throws IOException. Placing it in the pack subfolder is allowed.
        Assert.Throws<IOException>(() => ExtractionLayout.ProtectArchive(staging, sandbox.Home, Path.Combine(sandbox.Home, "pack.zip")));
        ExtractionLayout.ProtectArchive(staging, Path.Combine(sandbox.Home, "pack"), Path.Combine(sandbox.Home, "pack.zip"));
    }

    /// <summary>
    /// The format's extension replaces a known archive extension, including the double .tar.gz,
    /// whatever its case. After any other extension it is appended, as with notes.txt.zip; the
    /// format is picked by exact display name.
    /// </summary>
    [Theory]
    [InlineData("data.tar.gz", "7z", "data.7z")]
    [InlineData("notes.txt", "ZIP", "notes.txt.zip")]
    [InlineData("backup.ZIP", "TAR", "backup.tar")]
    public void ProposedNamesTakeTheFormatsExtension(string path, string format, string expected) =>
        Assert.Equal(expected, ArchiveFormat.All.Single(f => f.DisplayName == format).EnsureExtension(path));

    [Fact]
    public void SwitchingTheThemeRecoloursAnOpenDialogOnce()
    {
        using var dialog = new ModalCardForm("对话框", new System.Drawing.Size(300, 200));
        var light = dialog.BackColor;
        var raised = 0;
        EventHandler count = (_, _) => raised++;
        UiTheme.ThemeChanged += count;
        try
        {
            // Setting dark twice must raise ThemeChanged only once, so asking for the current
            // theme changes nothing. The open dialog must then take UiTheme.Card as its
            // background.
            UiTheme.SetDark(true);
            UiTheme.SetDark(true);

            Assert.Equal(1, raised);
            Assert.Equal(UiTheme.Card, dialog.BackColor);
            Assert.NotEqual(light, dialog.BackColor);
        }
        finally
        {
            // Restores light mode and unhooks the handler even when an assert fails, because the
            // theme and its event are static.
            UiTheme.SetDark(false);
            UiTheme.ThemeChanged -= count;
        }
    }
}
