/*
 * The main window: a header with the brand and the settings button, the list of added files (the
 * drop area while it is empty), and the add, compress and extract buttons. Jobs run one at a time
 * through SevenZipKernel and report in the TaskOverlay. An extraction is staged in a temporary
 * folder, placed with ExtractionLayout and moved into its destination; passwords come from the
 * account service when signed in, else from the prompt. The one settings window is created on
 * first use and driven through its events, and every change is saved at once. Context-menu
 * updates run in the background one after another; DrainShellMenuUpdates waits for them.
 */
using System.Diagnostics;

namespace MidaVel;

public sealed class MainForm : Form
{
    /// <summary>
    /// Serialises config writes between the UI thread and the background context-menu updates.
    /// </summary>
    private static readonly object ConfigLock = new();
    private readonly List<string> _paths = new();
    private readonly Panel _header, _footer;
    private readonly RoundedPanel _content;
    private readonly ListBox _list;
    private readonly EmptyDropView _dropView = new() { Dock = DockStyle.Fill };
    private readonly CircleButton _settingsButton = new() { Glyph = GlyphKind.Gear, Size = new Size(36, 36), AccessibleName = "设置" };
    private readonly ActionButton _add, _compress, _extract, _extractMenu;
    private readonly TaskOverlay _overlay = new();
    private readonly ApiClient _api = new();
    private readonly ShellDirectActions _launchAction;
    private readonly bool _syncShellMenu;
    private SettingsForm? _settings;
    private CancellationTokenSource? _job;
    private string _jobName = "";
    private string? _openPath;
    private Task _shellQueue = Task.CompletedTask;
    private Task _sessionCheck = Task.CompletedTask;

    public MainForm(IReadOnlyList<string> paths, ShellDirectActions action, bool syncShellMenu)
    {
        AppConfig.Load();
        UiTheme.SetDark(AppConfig.Theme == "dark");
        _launchAction = action;
        _syncShellMenu = syncShellMenu;
        Text = AppBranding.Name;
        Icon = AppBranding.WindowIcon;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(AppConfig.WindowWidth, AppConfig.WindowHeight);
        MinimumSize = new Size(560, 420);
        Font = UiTheme.Font(9.5f);
        DoubleBuffered = true;
        Padding = new Padding(24, 8, 24, 0);

        _header = new Panel { Dock = DockStyle.Top, Height = 64 };
        _header.Paint += (_, e) => e.Graphics.DrawImage(AppBranding.Logo, new Rectangle(0, 12, 160, 40));
        _header.Controls.Add(_settingsButton);
        _header.Resize += (_, _) => _settingsButton.Location = new Point(_header.Width - _settingsButton.Width, 14);
        _settingsButton.Click += (_, _) => ShowSettings();

        _list = new ListBox { Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, IntegralHeight = false, HorizontalScrollbar = true, Font = UiTheme.Font(10) };
        _content = new RoundedPanel { Dock = DockStyle.Fill, CornerRadius = 14, Padding = new Padding(14) };
        _content.Controls.Add(_list);
        _content.Controls.Add(_dropView);
        _dropView.Click += (_, _) => BrowseFiles();

        _footer = new Panel { Dock = DockStyle.Bottom, Height = 80 };
        _add = new ActionButton { Text = "添加文件", Icon = GlyphKind.Add, Size = new Size(128, 40), Location = new Point(0, 20) };
        _compress = new ActionButton { Text = "压缩", Icon = GlyphKind.Compress, Size = new Size(104, 40) };
        _extract = new ActionButton { Text = "解压", Icon = GlyphKind.Extract, Primary = true, Size = new Size(104, 40) };
        _extractMenu = new ActionButton { Icon = GlyphKind.ChevronDown, Primary = true, Size = new Size(40, 40), AccessibleName = "解压方式" };
        _footer.Controls.AddRange([_add, _compress, _extract, _extractMenu]);
        // The compress, extract and menu buttons stay right-aligned, 8 px apart.
        _footer.Resize += (_, _) =>
        {
            _extractMenu.Location = new Point(_footer.Width - _extractMenu.Width, 20);
            _extract.Location = new Point(_extractMenu.Left - 6 - _extract.Width, 20);
            _compress.Location = new Point(_extract.Left - 8 - _compress.Width, 20);
        };
        _add.Click += (_, _) => BrowseFiles();
        _compress.Click += async (_, _) => await CompressAsync();
        _extract.Click += async (_, _) => await ExtractAsync(ExtractionMode.SubfolderGlobal);
        _extractMenu.Click += (_, _) => ThemeMenu.ShowAt(this, _extractMenu.PointToScreen(new Point(0, _extractMenu.Height + 4)),
        [
            new ThemeMenuItem("解压到当前位置", () => _ = ExtractAsync(ExtractionMode.Here)),
            new ThemeMenuItem("智能解压到当前位置", () => _ = ExtractAsync(ExtractionMode.Smart)),
            new ThemeMenuItem("解压到“对应文件名的文件夹”", () => _ = ExtractAsync(ExtractionMode.Subfolder)),
        ]);

        Controls.Add(_content);
        Controls.Add(_footer);
        Controls.Add(_header);
        // The overlay covers the whole client area rather than docking beside the other parts.
        _overlay.Bounds = ClientRectangle;
        _overlay.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        Controls.Add(_overlay);
        _overlay.CancelRequested += (_, _) => _job?.Cancel();
        _overlay.OpenRequested += (_, _) => { OpenFolder(_openPath); _overlay.Dismiss(); };
        _overlay.DismissRequested += (_, _) => _overlay.Dismiss();

        foreach (var target in new Control[] { this, _list, _dropView })
        {
            target.AllowDrop = true;
            target.DragEnter += (_, e) => e.Effect = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
            target.DragDrop += (_, e) => { if (e.Data.GetData(DataFormats.FileDrop) is string[] files) AddPaths(files); };
        }

        UiTheme.ThemeChanged += OnThemeChanged;
        ApplyTheme();
        AddPaths(paths);
    }

    /// <summary>
    /// Waits at most the given time for the queued context-menu updates; true when all finished.
    /// </summary>
    public bool DrainShellMenuUpdates(TimeSpan timeout) => _shellQueue.Wait(timeout);

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        if (_syncShellMenu && (AppConfig.ContextMenuUpdatePending || !ShellMenuChoiceApplied()))
        {
            QueueShellMenuUpdate();
        }
        _sessionCheck = RefreshSessionAsync();
        // Posted, so the window has painted before a job or its dialog starts.
        BeginInvoke(new Action(() =>
        {
            switch (_launchAction)
            {
                case ShellDirectActions.ExtractHere: _ = ExtractAsync(ExtractionMode.Here); break;
                case ShellDirectActions.ExtractSmart: _ = ExtractAsync(ExtractionMode.Smart); break;
                case ShellDirectActions.ExtractFolder: _ = ExtractAsync(ExtractionMode.Subfolder); break;
                case ShellDirectActions.Compress: _ = CompressAsync(); break;
            }
        }));
    }

    /// <summary>
    /// Esc closes the window when the setting allows it and no task card is showing; the card
    /// itself handles Esc while it is up.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (keyData == Keys.Escape && AppConfig.ExitOnEscape && !_overlay.Visible)
        {
            Close();
            return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        _job?.Cancel();
        if (WindowState == FormWindowState.Normal)
        {
            AppConfig.WindowWidth = ClientSize.Width;
            AppConfig.WindowHeight = ClientSize.Height;
            SaveConfig();
        }
        base.OnFormClosing(e);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        UiTheme.ThemeChanged -= OnThemeChanged;
        _api.Dispose();
        base.OnFormClosed(e);
    }

    private void OnThemeChanged(object? sender, EventArgs e) => ApplyTheme();

    private void ApplyTheme()
    {
        BackColor = _header.BackColor = _footer.BackColor = UiTheme.Surface;
        _content.FillColor = _list.BackColor = UiTheme.Card;
        _content.BorderColor = UiTheme.Border;
        _list.ForeColor = UiTheme.TextPrimary;
        foreach (var button in new[] { _add, _compress, _extract, _extractMenu }) button.ApplyTheme();
        _overlay.ApplyTheme();
        _settings?.ApplyTheme();
        if (IsHandleCreated) NativeMethods.ApplyWindowTheme(this);
        Invalidate(true);
    }

    private static void SaveConfig()
    {
        lock (ConfigLock) AppConfig.Save();
    }

    private ApiClient Api()
    {
        _api.ApiBase = AppConfig.ApiBase;
        _api.Token = AppConfig.Token;
        return _api;
    }

    /// <summary>
    /// Keeps existing files and folders only, each once, and shows the list instead of the drop
    /// area as soon as it holds anything.
    /// </summary>
    private void AddPaths(IEnumerable<string> paths)
    {
        foreach (var path in paths.Where(p => File.Exists(p) || Directory.Exists(p)).Select(Path.GetFullPath))
        {
            if (_paths.Contains(path, StringComparer.OrdinalIgnoreCase)) continue;
            _paths.Add(path);
            _list.Items.Add(path);
        }
        _dropView.Visible = _paths.Count == 0;
        _list.Visible = _paths.Count > 0;
    }

    private void BrowseFiles()
    {
        using var dialog = new OpenFileDialog { Multiselect = true, Title = "添加文件" };
        if (dialog.ShowDialog(this) == DialogResult.OK) AddPaths(dialog.FileNames);
    }

    /// <summary>
    /// Opening the folder is a convenience: where no file manager can be started it is skipped.
    /// </summary>
    private static void OpenFolder(string? path)
    {
        if (path == null) return;
        try
        {
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true })?.Dispose();
        }
        catch
        {
        }
    }

    private IProgress<(int Percent, string? FileName)> Progress() =>
        new Progress<(int Percent, string? FileName)>(p => _overlay.SetProgress(p.Percent, p.FileName));

    /// <summary>
    /// Runs one job in the overlay and returns the folder it produced, or null when it was
    /// cancelled or failed. A second job is refused while one runs.
    /// </summary>
    private async Task<string?> RunJobAsync(string doneTitle, string failTitle, Func<CancellationToken, Task<string>> work)
    {
        if (_job != null) return null;
        using var job = _job = new CancellationTokenSource();
        try
        {
            _openPath = await work(job.Token);
            _overlay.Complete(doneTitle, _jobName, _openPath);
            return _openPath;
        }
        catch (OperationCanceledException)
        {
            _overlay.Cancelled(_jobName);
        }
        catch (Exception ex)
        {
            _overlay.Fail(failTitle, ex.Message);
        }
        finally
        {
            _job = null;
        }
        return null;
    }

    private async Task ExtractAsync(ExtractionMode mode)
    {
        var archives = _paths.Where(File.Exists).ToList();
        if (archives.Count == 0) return;
        var folder = await RunJobAsync("解压完成", "解压失败", async ct =>
        {
            var destination = "";
            foreach (var archive in archives) destination = await ExtractOneAsync(archive, mode, ct);
            return destination;
        });
        if (folder != null && AppConfig.OpenAfterExtract) OpenFolder(folder);
    }

    /// <summary>
    /// Stages the archive, settles its destination from the staged files, refuses to overwrite the
    /// archive itself, then moves the files in (replacing existing ones). The staging folder is
    /// removed whatever happens.
    /// </summary>
    private async Task<string> ExtractOneAsync(string archive, ExtractionMode mode, CancellationToken ct)
    {
        _jobName = Path.GetFileName(archive);
        _overlay.Start("正在解压", _jobName);
        var staging = Path.Combine(Path.GetTempPath(), "MidaVel", Guid.NewGuid().ToString("N"));
        try
        {
            await ExtractWithPasswordAsync(archive, staging, ct);
            var destination = ExtractionLayout.ResolveAfterExtraction(archive, mode, staging, AppConfig.OutDir);
            ExtractionLayout.ProtectArchive(staging, destination, archive);
            Directory.CreateDirectory(destination);
            foreach (var directory in Directory.EnumerateDirectories(staging, "*", SearchOption.AllDirectories))
                Directory.CreateDirectory(Path.Combine(destination, Path.GetRelativePath(staging, directory)));
            foreach (var file in Directory.EnumerateFiles(staging, "*", SearchOption.AllDirectories))
            {
                var target = Path.Combine(destination, Path.GetRelativePath(staging, file));
                if (File.Exists(target)) File.Delete(target);
                File.Move(file, target);
            }
            return destination;
        }
        finally
        {
            if (Directory.Exists(staging)) Directory.Delete(staging, true);
        }
    }

    /// <summary>
    /// Tries no password first. When 7-Zip asks for one, a signed-in user's candidates from the
    /// account service are tried in turn; after them, or without an account, the prompt asks until
    /// a password works or the user cancels. A typed password that worked is shared back.
    /// </summary>
    private async Task ExtractWithPasswordAsync(string archive, string staging, CancellationToken ct)
    {
        var progress = Progress();
        var candidates = new Queue<string>();
        string? password = null, md5 = null;
        bool lookedUp = false, typed = false, offerInvitation = false;
        while (true)
        {
            try
            {
                await SevenZipKernel.ExtractAsync(archive, staging, password, progress, ct);
                break;
            }
            catch (SevenZipException ex) when (ex.IsPasswordError)
            {
                // A token renewal started with the window must end before the token is used.
                await _sessionCheck;
                if (!lookedUp && !string.IsNullOrEmpty(AppConfig.Token))
                {
                    lookedUp = true;
                    md5 = await SevenZipKernel.ComputeMd5Async(archive);
                    foreach (var candidate in await LookUpPasswordsAsync(archive, md5, ct)) candidates.Enqueue(candidate);
                    offerInvitation = candidates.Count == 0;
                }
                if (candidates.Count > 0)
                {
                    password = candidates.Dequeue();
                    continue;
                }
                password = TextInputDialog.Show(this, "需要密码",
                    typed ? "密码错误，请重新输入：" : $"“{_jobName}” 已加密，请输入解压密码：", mask: true, offerInvitation: offerInvitation);
                if (password == null) throw new OperationCanceledException();
                typed = true;
            }
        }

        if (typed && !string.IsNullOrEmpty(AppConfig.Token))
        {
            try
            {
                md5 ??= await SevenZipKernel.ComputeMd5Async(archive);
                await Api().UploadPasswordAsync(Path.GetFileName(archive), new FileInfo(archive).Length, md5, password!, ct);
            }
            catch (Exception)
            {
                // Sharing the password is a favour to other users; the extraction has succeeded.
            }
        }
    }

    /// <summary>
    /// The candidate endpoint first, the older single-password one where it is not deployed. A
    /// failed lookup gives no passwords; a rejected session signs the user out.
    /// </summary>
    private async Task<IReadOnlyList<string>> LookUpPasswordsAsync(string archive, string md5, CancellationToken ct)
    {
        var api = Api();
        var name = Path.GetFileName(archive);
        var size = new FileInfo(archive).Length;
        try
        {
            try
            {
                return await api.QueryPasswordCandidatesAsync(name, size, md5, ct);
            }
            catch (ApiException ex) when (ex.IsNotFound)
            {
                return [await api.QueryPasswordAsync(name, size, md5, ct)];
            }
        }
        catch (ApiException ex) when (ex.IsAuthError)
        {
            SignOut();
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
        }
        return [];
    }

    private async Task CompressAsync()
    {
        if (_paths.Count == 0 || _job != null) return;
        var paths = _paths.ToList();
        var first = paths[0];
        var name = Directory.Exists(first) ? Path.GetFileName(first) : Path.GetFileNameWithoutExtension(first);
        var options = CompressDialog.Show(this, Path.Combine(Path.GetDirectoryName(first)!, name + ".zip"), paths.Count);
        if (options == null) return;
        await RunJobAsync("压缩完成", "压缩失败", async ct =>
        {
            _jobName = Path.GetFileName(options.OutputPath);
            _overlay.Start("正在压缩", _jobName);
            await SevenZipKernel.CompressAsync(paths, options, Progress(), ct);
            return Path.GetDirectoryName(options.OutputPath)!;
        });
    }

    /// <summary>
    /// Drops an expired token, and renews one that expires within a day. Where the service can't
    /// be reached the token is kept until it expires.
    /// </summary>
    private async Task RefreshSessionAsync()
    {
        var expiry = AuthToken.GetExpiry(AppConfig.Token);
        if (expiry <= DateTimeOffset.UtcNow)
        {
            SignOut();
        }
        else if (expiry - DateTimeOffset.UtcNow < TimeSpan.FromDays(1))
        {
            try
            {
                AppConfig.Token = await Api().RefreshTokenAsync();
                SaveConfig();
            }
            catch (ApiException ex) when (ex.IsAuthError)
            {
                SignOut();
            }
            catch (Exception)
            {
            }
        }
    }

    private void SignOut()
    {
        lock (ConfigLock) AppConfig.ClearSession();
        _ = ShowAccountAsync();
    }

    private async Task ShowAccountAsync()
    {
        if (_settings == null) return;
        var signedIn = !string.IsNullOrEmpty(AppConfig.Token);
        _settings.SetAccount(signedIn, AppConfig.Email);
        if (!signedIn) return;
        _settings.SetPointsLoading();
        try
        {
            _settings.SetPoints(await Api().GetPointAsync());
        }
        catch (ApiException ex) when (ex.IsAuthError)
        {
            SignOut();
        }
        catch (Exception)
        {
            _settings.SetPointsError();
        }
    }

    private void ShowSettings()
    {
        if (_settings == null)
        {
            var settings = _settings = new SettingsForm { Owner = this };
            settings.OutDirRequested += (_, _) =>
            {
                using var dialog = new FolderBrowserDialog { SelectedPath = AppConfig.OutDir };
                if (dialog.ShowDialog(settings) != DialogResult.OK) return;
                AppConfig.OutDir = dialog.SelectedPath;
                SaveConfig();
                settings.SetOutDir(AppConfig.OutDir);
            };
            settings.ResetOutDirRequested += (_, _) => { AppConfig.OutDir = ""; SaveConfig(); settings.SetOutDir(""); };
            settings.OpenAfterChanged += (_, _) => { AppConfig.OpenAfterExtract = settings.OpenAfter; SaveConfig(); };
            settings.ExitOnEscapeChanged += (_, _) => { AppConfig.ExitOnEscape = settings.ExitOnEscape; SaveConfig(); };
            settings.ThemeModeChanged += (_, _) =>
            {
                AppConfig.Theme = settings.DarkMode ? "dark" : "light";
                SaveConfig();
                UiTheme.SetDark(settings.DarkMode);
            };
            settings.LoginRequested += (_, _) => { if (LoginDialog.Show(settings, Api())) _ = ShowAccountAsync(); };
            settings.LogoutRequested += (_, _) => SignOut();
            settings.InvitationRequested += (_, _) => InvitationPromotion.Open(settings);
            settings.ShellMenuOptionsChanged += (_, _) =>
            {
                AppConfig.ContextMenuEnabled = settings.ContextMenuEnabled;
                AppConfig.ContextMenuGrouped = settings.ContextMenuGrouped;
                AppConfig.ContextMenuDirect = settings.ContextMenuDirect;
                AppConfig.ContextMenuDirectMask = settings.ContextMenuDirectMask;
                QueueShellMenuUpdate();
            };
            settings.ContextMenuRepairRequested += (_, _) => QueueShellMenuUpdate();
            settings.SetOutDir(AppConfig.OutDir);
            settings.SetOpenAfter(AppConfig.OpenAfterExtract);
            settings.SetExitOnEscape(AppConfig.ExitOnEscape);
            settings.SetContextMenuOptions(AppConfig.ContextMenuEnabled, AppConfig.ContextMenuGrouped,
                AppConfig.ContextMenuDirect, AppConfig.ContextMenuDirectMask);
            ShowContextMenuStatus();
            _ = ShowAccountAsync();
        }
        _settings.Show();
        _settings.Activate();
    }

    private static bool ShellMenuChoiceApplied() =>
        AppConfig.ContextMenuAppliedEnabled == AppConfig.ContextMenuEnabled &&
        AppConfig.ContextMenuAppliedGrouped == AppConfig.ContextMenuGrouped &&
        AppConfig.ContextMenuAppliedDirect == AppConfig.ContextMenuDirect &&
        AppConfig.ContextMenuAppliedDirectMask == AppConfig.ContextMenuDirectMask;

    /// <summary>
    /// Marks the stored choice pending and applies it after any update already queued. The outcome
    /// is saved from the background, so it is kept even when the window has closed meanwhile.
    /// </summary>
    private void QueueShellMenuUpdate()
    {
        var (enabled, grouped, direct, mask) = (AppConfig.ContextMenuEnabled, AppConfig.ContextMenuGrouped,
            AppConfig.ContextMenuDirect, AppConfig.ContextMenuDirectMask);
        lock (ConfigLock)
        {
            AppConfig.ContextMenuUpdatePending = true;
            AppConfig.ContextMenuLastError = null;
            AppConfig.Save();
        }
        ShowContextMenuStatus();
        var executable = Application.ExecutablePath;
        _shellQueue = _shellQueue.ContinueWith(_ =>
        {
            string? error = null;
            try
            {
                ShellIntegration.Apply(enabled, grouped, direct, mask, executable, null, true);
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }
            lock (ConfigLock)
            {
                if (error == null)
                {
                    AppConfig.ContextMenuAppliedEnabled = enabled;
                    AppConfig.ContextMenuAppliedGrouped = grouped;
                    AppConfig.ContextMenuAppliedDirect = direct;
                    AppConfig.ContextMenuAppliedDirectMask = mask;
                    // A newer choice queued meanwhile keeps the flag until its own update ends.
                    AppConfig.ContextMenuUpdatePending = !ShellMenuChoiceApplied();
                }
                AppConfig.ContextMenuLastError = error;
                AppConfig.Save();
            }
            try
            {
                BeginInvoke(new Action(ShowContextMenuStatus));
            }
            catch (InvalidOperationException)
            {
                // The window has closed; the outcome is saved all the same.
            }
        }, TaskScheduler.Default);
    }

    private void ShowContextMenuStatus()
    {
        if (_settings == null || _settings.IsDisposed) return;
        if (AppConfig.ContextMenuLastError is { } error)
            _settings.SetContextMenuStatus("右键菜单更新失败：" + error, true);
        else if (AppConfig.ContextMenuUpdatePending)
            _settings.SetContextMenuStatus("正在更新右键菜单…");
        else
            _settings.SetContextMenuStatus(AppConfig.ContextMenuAppliedEnabled ? "右键菜单已注册" : "右键菜单已关闭");
    }
}
