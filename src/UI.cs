/*
 * Provides a borderless, themed modal dialog base plus two dialogs built on it: a single-field
 * text prompt and an account sign-in form. It also holds the static settings store, persisted as
 * JSON in the user's application-data folder. ModalCardForm fills itself with a card panel, draws
 * a title and separator, and closes with Cancel on Escape or the close button. It re-applies
 * UiTheme colors whenever the theme changes, until it closes. TextInputDialog.Show and
 * LoginDialog.Show each create, show and dispose one dialog; on success the sign-in form writes
 * the email and token into AppConfig and saves. AppConfig.Load resets every preference to its
 * default and then overlays whatever valid values the file holds.
 */
using System.Drawing.Drawing2D;

namespace MidaVel;

public class ModalCardForm : Form
{
    /// <summary>
    /// Fills the whole client area and hosts every child; subclasses add their controls to
    /// Card.Controls, which is the tree ApplyThemeControls walks.
    /// </summary>
    protected readonly RoundedPanel Card;
    protected readonly Label TitleLabel;
    private readonly CircleButton _close;

    public ModalCardForm(string title, Size clientSize)
    {
        Text = title;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        MinimizeBox = false;
        MaximizeBox = false;
        ClientSize = clientSize;
        BackColor = UiTheme.Card;
        Font = UiTheme.Font(9.5f);
        DoubleBuffered = true;
        KeyPreview = true;
        AutoScaleMode = AutoScaleMode.Dpi;
        Padding = Padding.Empty;

        Card = new RoundedPanel { Dock = DockStyle.Fill, FillColor = UiTheme.Card, BorderWidth = 0f, CornerRadius = 0 };
        Controls.Add(Card);

        // The title width leaves 96 pixels for margins and the close button: at width 430 the
        // title spans x 24 to 358.
        TitleLabel = new Label
        {
            Text = title,
            AutoSize = false,
            Location = new Point(24, 18),
            Size = new Size(clientSize.Width - 96, 30),
            Font = UiTheme.Font(13f, FontStyle.Bold),
            ForeColor = UiTheme.TextPrimary,
            BackColor = Color.Transparent
        };
        Card.Controls.Add(TitleLabel);
        NativeMethods.AttachDrag(TitleLabel);

        // The button sits 24 pixels from the right edge: at width 430 it spans x 374 to 406, clear
        // of the title.
        _close = new CircleButton
        {
            Glyph = GlyphKind.Close,
            DangerOnHover = true,
            Location = new Point(clientSize.Width - 24 - 32, 16),
            Size = new Size(32, 32),
            AccessibleName = "关闭"
        };
        _close.Click += (_, _) =>
        {
            // Setting DialogResult before Close makes ShowDialog return Cancel, which both Show
            // methods treat as no result.
            DialogResult = DialogResult.Cancel;
            Close();
        };
        Card.Controls.Add(_close);

        // KeyPreview (set above) lets the form see Escape even while a child text box has focus.
        KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) { DialogResult = DialogResult.Cancel; Close(); } };
        // Runs on HandleCreated rather than once in the constructor, so it is applied again if the
        // handle is recreated.
        HandleCreated += (_, _) => NativeMethods.EnableRoundedWindow(this);
        Card.Paint += (_, e) =>
        {
            using var separator = new Pen(UiTheme.Border);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // The separator sits at y 62, below the title (18 + 30 = 48), inset 22 pixels from
            // each side.
            e.Graphics.DrawLine(separator, 22, 62, Card.Width - 22, 62);
        };
        // The handler is kept in a variable so the same delegate can be removed on FormClosed;
        // ThemeChanged is static and would otherwise keep calling into closed forms. The
        // IsDisposed check skips a form whose controls are already gone.
        EventHandler themeHandler = (_, _) =>
        {
            if (!IsDisposed)
            {
                ApplyTheme();
            }
        };
        UiTheme.ThemeChanged += themeHandler;
        FormClosed += (_, _) => UiTheme.ThemeChanged -= themeHandler;
        // Subclass constructors add their controls after this base constructor has finished, so
        // theming again on Shown also covers those controls.
        Shown += (_, _) => ApplyTheme();
    }

    /// <summary>
    /// Recolors the form, card and title, then recurses through the card's children. Each child
    /// type restyles itself or is repainted.
    /// </summary>
    public void ApplyTheme()
    {
        BackColor = UiTheme.Card;
        Card.FillColor = UiTheme.Card;
        Card.BackColor = UiTheme.Card;
        Card.Invalidate();
        TitleLabel.ForeColor = UiTheme.TextPrimary;
        _close.Invalidate();
        ApplyThemeControls(Card);
        Invalidate();
    }

    /// <summary>
    /// Recurses depth-first through the whole control tree. The title label is skipped here because
    /// ApplyTheme colors it separately.
    /// </summary>
    private void ApplyThemeControls(Control parent)
    {
        foreach (Control c in parent.Controls)
        {
            switch (c)
            {
                case Label label when c != TitleLabel:
                    label.BackColor = Color.Transparent;
                    // The label's Tag string picks its color, and untagged labels get TextPrimary.
                    // For example, a label tagged "secondary" gets TextSecondary, and one tagged
                    // "danger" gets Danger.
                    label.ForeColor = label.Tag as string switch
                    {
                        "danger" => UiTheme.Danger,
                        "tertiary" => UiTheme.TextTertiary,
                        "secondary" => UiTheme.TextSecondary,
                        "accent" => UiTheme.Accent,
                        "success" => UiTheme.Success,
                        "warning" => UiTheme.Warning,
                        _ => UiTheme.TextPrimary
                    };
                    break;
                case UiTextBox textBox:
                    textBox.ApplyTheme();
                    break;
                case ActionButton button:
                    button.ApplyTheme();
                    break;
                case FormatSelector selector:
                    selector.ApplyTheme();
                    break;
                case CircleButton circle:
                    circle.Invalidate();
                    break;
            }
            // Children are visited after the control itself is matched, so labels and buttons
            // nested in panels are recolored too.
            if (c.HasChildren)
            {
                ApplyThemeControls(c);
            }
        }
    }

    /// <summary>
    /// Clears with the theme's card color rather than letting the base class paint the default
    /// background.
    /// </summary>
    protected override void OnPaintBackground(PaintEventArgs e) => e.Graphics.Clear(UiTheme.Card);
}

public sealed class TextInputDialog : ModalCardForm
{
    /// <summary>
    /// Kept as a field so Show can read the entered text after ShowDialog returns, while the form
    /// is still undisposed inside its using block.
    /// </summary>
    private readonly UiTextBox _input;

    private TextInputDialog(string title, string label, bool mask, string defaultValue, Action? invitationAction = null)
        : base(title, new Size(430, 264))
    {
        var prompt = new Label { Text = label, Location = new Point(30, 76), Size = new Size(370, 40), ForeColor = UiTheme.TextSecondary, BackColor = Color.Transparent };
        _input = new UiTextBox { Location = new Point(30, 122), Width = 370, UseSystemPasswordChar = mask, Text = defaultValue, TabIndex = 1 };
        // Both buttons carry a DialogResult, so clicking either one closes the dialog with that
        // result. Their TabIndex values put OK (2) before Cancel (3) when tabbing from the input.
        var cancel = new ActionButton { Text = "取消", Compact = true, DialogResult = DialogResult.Cancel, Location = new Point(214, 196), Size = new Size(76, 32), TabIndex = 3 };
        var ok = new ActionButton { Text = "确定", Primary = true, Compact = true, DialogResult = DialogResult.OK, Location = new Point(300, 196), Size = new Size(76, 32), TabIndex = 2 };
        prompt.Tag = "secondary";
        Card.Controls.AddRange(new Control[] { prompt, _input, cancel, ok });
        // The invite button is added only when an action is supplied. It has no DialogResult, so
        // clicking it runs the action and leaves the dialog open.
        if (invitationAction is not null)
        {
            var invite = new ActionButton { Text = "邀请赚积分", AccessibleName = "邀请赚积分", Primary = true, Compact = true, Location = new Point(30, 196), Size = new Size(140, 32), TabIndex = 4 };
            invite.Click += (_, _) => invitationAction();
            Card.Controls.Add(invite);
        }
        // Enter triggers OK and Escape triggers Cancel, in addition to the base form's Escape
        // handler.
        AcceptButton = ok;
        CancelButton = cancel;
        Shown += (_, _) => _input.Inner.Focus();
    }

    /// <summary>
    /// Returns the entered text on OK, which may be an empty string, or null on cancel or close.
    /// When offerInvitation is set, the invite button opens the promotion against the same owner.
    /// </summary>
    public static string? Show(IWin32Window owner, string title, string label, bool mask = false, string defaultValue = "", bool offerInvitation = false)
    {
        using var form = new TextInputDialog(title, label, mask, defaultValue, offerInvitation ? () => InvitationPromotion.Open(owner) : null);
        return form.ShowDialog(owner) == DialogResult.OK ? form._input.Text : null;
    }
}

/// <summary>
/// Process-wide settings held in static properties. The ContextMenu* values and the
/// ContextMenuApplied* values are kept and saved as separate sets, along with a pending flag and
/// the last error text.
/// </summary>
public static class AppConfig
{
    public static string Email { get; set; } = "";
    public static string? Token { get; set; }
    public static string ApiBase { get; set; } = ApiClient.DefaultApiBase;
    public static string OutDir { get; set; } = "";
    public static bool OpenAfterExtract { get; set; } = true;
    public static bool ExitOnEscape { get; set; } = true;
    public static bool ContextMenuEnabled { get; set; } = true;
    public static bool ContextMenuGrouped { get; set; } = true;
    public static bool ContextMenuDirect { get; set; }
    /// <summary>
    /// Values loaded from a number keep only the low four bits (value &amp; 15).
    /// </summary>
    public static ShellDirectActions ContextMenuDirectMask { get; set; } = ShellDirectActions.All;
    public static bool ContextMenuUpdatePending { get; set; }
    public static string? ContextMenuLastError { get; set; }
    public static bool ContextMenuAppliedEnabled { get; set; } = true;
    public static bool ContextMenuAppliedGrouped { get; set; } = true;
    public static bool ContextMenuAppliedDirect { get; set; }
    public static ShellDirectActions ContextMenuAppliedDirectMask { get; set; } = ShellDirectActions.All;
    public static string Theme { get; set; } = "light";
    public static int WindowWidth { get; set; } = DefaultWindowWidth;
    public static int WindowHeight { get; set; } = DefaultWindowHeight;
    public const int DefaultWindowWidth = 860;
    public const int DefaultWindowHeight = 560;
    /// <summary>
    /// A per-user path under the roaming application-data folder, in a MidaVel subfolder.
    /// </summary>
    private static readonly string ConfigPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MidaVel", "config.json");

    /// <summary>
    /// Resetting first means a missing file leaves every default in place, and a repeated Load
    /// never keeps earlier values. Any read or parse failure is swallowed. A failure partway
    /// through ReadJson keeps the values already assigned, with defaults for the rest.
    /// </summary>
    public static void Load()
    {
        ResetPreferences();
        try
        {
            if (!File.Exists(ConfigPath)) return;
            // JsonDocument is disposable, so the using statement releases it once its elements
            // have been read.
            using var document = System.Text.Json.JsonDocument.Parse(File.ReadAllText(ConfigPath));
            ReadJson(document.RootElement);
        }
        catch { }
    }

    private static void ResetPreferences()
    {
        ExitOnEscape = true;
        ContextMenuEnabled = true;
        ContextMenuGrouped = true;
        ContextMenuDirect = false;
        ContextMenuDirectMask = ShellDirectActions.All;
        ContextMenuUpdatePending = false;
        ContextMenuLastError = null;
        ContextMenuAppliedEnabled = true;
        ContextMenuAppliedGrouped = true;
        ContextMenuAppliedDirect = false;
        ContextMenuAppliedDirectMask = ShellDirectActions.All;
        Email = ""; Token = null; ApiBase = ApiClient.DefaultApiBase; OutDir = ""; OpenAfterExtract = true; Theme = "light";
        WindowWidth = DefaultWindowWidth; WindowHeight = DefaultWindowHeight;
    }

    /// <summary>
    /// Boolean flags such as openAfterExtract change only when the stored value is literally false.
    /// Any other value, or a missing key, keeps the true default set by ResetPreferences.
    /// </summary>
    private static void ReadJson(System.Text.Json.JsonElement root)
    {
        Email = GetStr(root, "email") ?? "";
        Token = GetStr(root, "token");
        var api = GetStr(root, "apiBase");
        // A missing, non-string or empty apiBase falls back to the built-in default.
        ApiBase = string.IsNullOrEmpty(api) ? ApiClient.DefaultApiBase : api;
        OutDir = GetStr(root, "outDir") ?? "";
        if (root.TryGetProperty("openAfterExtract", out var open) && open.ValueKind == System.Text.Json.JsonValueKind.False)
            OpenAfterExtract = false;
        if (root.TryGetProperty("exitOnEscape", out var escape) && escape.ValueKind == System.Text.Json.JsonValueKind.False)
            ExitOnEscape = false;
        if (root.TryGetProperty("contextMenuEnabled", out var contextMenu) && contextMenu.ValueKind == System.Text.Json.JsonValueKind.False)
            ContextMenuEnabled = false;
        // The presence of either contextMenuDirect or contextMenuDirectMask selects the branch
        // that reads grouped, direct and mask independently. With neither key present, grouped
        // alone decides both flags.
        var explicitDirect = root.TryGetProperty("contextMenuDirect", out var direct);
        var explicitMask = root.TryGetProperty("contextMenuDirectMask", out var mask);
        if (explicitDirect || explicitMask)
        {
            if (root.TryGetProperty("contextMenuGrouped", out var grouped)
                && grouped.ValueKind is System.Text.Json.JsonValueKind.True or System.Text.Json.JsonValueKind.False)
                ContextMenuGrouped = grouped.GetBoolean();
            if (explicitDirect && direct.ValueKind is System.Text.Json.JsonValueKind.True or System.Text.Json.JsonValueKind.False)
                ContextMenuDirect = direct.GetBoolean();
            // A numeric mask is clipped to four bits, so 31 becomes 15 and 6 stays 6. A string
            // array is translated name by name instead.
            if (explicitMask && mask.ValueKind == System.Text.Json.JsonValueKind.Number && mask.TryGetInt32(out var maskValue))
                ContextMenuDirectMask = (ShellDirectActions)maskValue & ShellDirectActions.All;
            else if (explicitMask && mask.ValueKind == System.Text.Json.JsonValueKind.Array)
                ContextMenuDirectMask = ParseDirectMask(mask);
        }
        else if (root.TryGetProperty("contextMenuGrouped", out var oldGrouped)
                 && oldGrouped.ValueKind is System.Text.Json.JsonValueKind.True or System.Text.Json.JsonValueKind.False)
        {
            ContextMenuGrouped = oldGrouped.GetBoolean();
            // Here direct is always the opposite of grouped. For example, grouped false gives
            // direct true with every action enabled.
            ContextMenuDirect = !ContextMenuGrouped;
            ContextMenuDirectMask = ShellDirectActions.All;
        }
        if (root.TryGetProperty("contextMenuUpdatePending", out var pending)
            && pending.ValueKind is System.Text.Json.JsonValueKind.True or System.Text.Json.JsonValueKind.False)
            ContextMenuUpdatePending = pending.GetBoolean();
        ContextMenuLastError = GetStr(root, "contextMenuLastError");
        if (root.TryGetProperty("contextMenuAppliedEnabled", out var appliedEnabled)
            && appliedEnabled.ValueKind is System.Text.Json.JsonValueKind.True or System.Text.Json.JsonValueKind.False)
            ContextMenuAppliedEnabled = appliedEnabled.GetBoolean();
        if (root.TryGetProperty("contextMenuAppliedGrouped", out var appliedGrouped)
            && appliedGrouped.ValueKind is System.Text.Json.JsonValueKind.True or System.Text.Json.JsonValueKind.False)
            ContextMenuAppliedGrouped = appliedGrouped.GetBoolean();
        if (root.TryGetProperty("contextMenuAppliedDirect", out var appliedDirect)
            && appliedDirect.ValueKind is System.Text.Json.JsonValueKind.True or System.Text.Json.JsonValueKind.False)
            ContextMenuAppliedDirect = appliedDirect.GetBoolean();
        // The applied mask accepts only the numeric form, unlike the desired mask, which also
        // accepts an array.
        if (root.TryGetProperty("contextMenuAppliedDirectMask", out var appliedDirectMask)
            && appliedDirectMask.ValueKind == System.Text.Json.JsonValueKind.Number
            && appliedDirectMask.TryGetInt32(out var appliedDirectMaskValue))
            ContextMenuAppliedDirectMask = (ShellDirectActions)appliedDirectMaskValue & ShellDirectActions.All;
        // Any theme value other than "dark", including a missing one, becomes "light".
        Theme = GetStr(root, "theme") == "dark" ? "dark" : "light";
        // Zero, negative, non-integer or out-of-range sizes fall back to the default; for example,
        // a width of 0 becomes 860.
        WindowWidth = GetPositiveInt(root, "windowWidth") ?? DefaultWindowWidth;
        WindowHeight = GetPositiveInt(root, "windowHeight") ?? DefaultWindowHeight;
    }

    /// <summary>
    /// ORs together the flags of recognized names. Unknown names and non-string items add nothing,
    /// duplicates are harmless, and an empty array yields None. For example, ["compress",
    /// "extract-here"] gives Compress | ExtractHere.
    /// </summary>
    private static ShellDirectActions ParseDirectMask(System.Text.Json.JsonElement array)
    {
        var result = ShellDirectActions.None;
        foreach (var item in array.EnumerateArray())
        {
            if (item.ValueKind != System.Text.Json.JsonValueKind.String) continue;
            result |= item.GetString() switch
            {
                "extract-here" => ShellDirectActions.ExtractHere,
                "extract-smart" => ShellDirectActions.ExtractSmart,
                "extract-folder" => ShellDirectActions.ExtractFolder,
                "compress" => ShellDirectActions.Compress,
                _ => ShellDirectActions.None
            };
        }
        return result;
    }

    public static void Save()
    {
        // Failures are discarded; callers that need the reason use TrySave.
        _ = TrySave(out _);
    }

    /// <summary>
    /// Creates the folder if needed and rewrites the whole file. It returns false with the
    /// exception message on any failure.
    /// </summary>
    public static bool TrySave(out string? error)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
            // The anonymous object's property names become the JSON keys, matching the names
            // ReadJson looks up. Both masks are written as integers.
            File.WriteAllText(ConfigPath, System.Text.Json.JsonSerializer.Serialize(new
            {
                email = Email, token = Token, apiBase = ApiBase, outDir = OutDir,
                openAfterExtract = OpenAfterExtract, exitOnEscape = ExitOnEscape,
                contextMenuEnabled = ContextMenuEnabled,
                contextMenuGrouped = ContextMenuGrouped,
                contextMenuDirect = ContextMenuDirect,
                contextMenuDirectMask = (int)ContextMenuDirectMask,
                contextMenuUpdatePending = ContextMenuUpdatePending,
                contextMenuLastError = ContextMenuLastError,
                contextMenuAppliedEnabled = ContextMenuAppliedEnabled,
                contextMenuAppliedGrouped = ContextMenuAppliedGrouped,
                contextMenuAppliedDirect = ContextMenuAppliedDirect,
                contextMenuAppliedDirectMask = (int)ContextMenuAppliedDirectMask,
                theme = Theme,
                windowWidth = WindowWidth,
                windowHeight = WindowHeight
            }));
            error = null;
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }
    /// <summary>
    /// Drops only the token and persists the change; the email is kept, so the sign-in form can
    /// prefill it.
    /// </summary>
    public static void ClearSession() { Token = null; Save(); }
    /// <summary>
    /// Yields null when the property is missing or is not a JSON string.
    /// </summary>
    private static string? GetStr(System.Text.Json.JsonElement r, string name) =>
        r.TryGetProperty(name, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.String ? v.GetString() : null;
    /// <summary>
    /// Yields null unless the property is a number that fits in an int and is greater than zero.
    /// </summary>
    private static int? GetPositiveInt(System.Text.Json.JsonElement root, string name) =>
        root.TryGetProperty(name, out var value) && value.ValueKind == System.Text.Json.JsonValueKind.Number
        && value.TryGetInt32(out var result) && result > 0 ? result : null;
}

public static class LoginDialog
{
    /// <summary>
    /// Returns true only when LoginAsync has signed in and set DialogResult to OK. Cancel, Escape
    /// or the close button return false.
    /// </summary>
    public static bool Show(IWin32Window owner, ApiClient api)
    {
        using var form = new LoginForm(api);
        return form.ShowDialog(owner) == DialogResult.OK;
    }

    private sealed class LoginForm : ModalCardForm
    {
        private readonly ApiClient _api;
        private readonly UiTextBox _email;
        private readonly UiTextBox _password;
        private readonly Label _error;
        private readonly ActionButton _login;

        public LoginForm(ApiClient api) : base("登录账号", new Size(430, 414))
        {
            _api = api;
            var emailLabel = MakeLabel("邮箱", 78);
            // Prefilled from the saved email, which also decides where focus lands when the dialog
            // is shown.
            _email = new UiTextBox { Location = new Point(30, 100), Width = 370, Text = AppConfig.Email, TabIndex = 1 };
            var passwordLabel = MakeLabel("密码", 156);
            _password = new UiTextBox { Location = new Point(30, 178), Width = 370, UseSystemPasswordChar = true, TabIndex = 2 };
            var hint = new Label
            {
                Text = "本软件仅解压密码查询需要积分，其他功能可免登录使用",
                Location = new Point(30, 234),
                Size = new Size(370, 40),
                Font = UiTheme.Font(9f),
                ForeColor = UiTheme.TextSecondary,
                BackColor = Color.Transparent,
                TextAlign = ContentAlignment.TopLeft,
                Tag = "secondary"
            };
            _error = new Label { Location = new Point(30, 280), Size = new Size(370, 32), ForeColor = UiTheme.Danger, BackColor = Color.Transparent, AutoEllipsis = true, Tag = "danger" };
            var cancel = new ActionButton { Text = "取消", Compact = true, DialogResult = DialogResult.Cancel, Location = new Point(214, 334), Size = new Size(76, 36), TabIndex = 4 };
            // Unlike Cancel, this button has no DialogResult, so clicking it or pressing Enter
            // runs LoginAsync instead of closing. The dialog closes only after a successful
            // sign-in.
            _login = new ActionButton { Text = "登录", Primary = true, Compact = true, Location = new Point(300, 334), Size = new Size(76, 36), TabIndex = 3 };
            _login.Click += async (_, _) => await LoginAsync();
            Card.Controls.AddRange(new Control[] { emailLabel, _email, passwordLabel, _password, hint, _error, cancel, _login });
            AcceptButton = _login;
            CancelButton = cancel;
            // With an email already filled in, focus goes straight to the password box.
            Shown += (_, _) => { if (_email.Text.Length == 0) _email.Inner.Focus(); else _password.Inner.Focus(); };
        }

        private static Label MakeLabel(string text, int y) => new()
        {
            Text = text,
            Location = new Point(30, y),
            Size = new Size(370, 20),
            ForeColor = UiTheme.TextSecondary,
            BackColor = Color.Transparent,
            Font = UiTheme.Font(9f),
            Tag = "secondary"
        };

        /// <summary>
        /// Rejects blank fields before any request is made. The button is disabled while the
        /// request is awaited, so no second attempt starts. On success, the trimmed email and the
        /// returned token are stored and saved, and the dialog closes with OK. On failure, the
        /// exception message is shown in red, the password is cleared and refocused, and the button
        /// is re-enabled.
        /// </summary>
        private async Task LoginAsync()
        {
            if (string.IsNullOrWhiteSpace(_email.Text) || string.IsNullOrWhiteSpace(_password.Text))
            {
                _error.Text = "请输入邮箱和密码";
                return;
            }
            _login.Enabled = false;
            _error.ForeColor = UiTheme.TextSecondary;
            _error.Text = "登录中…";
            try
            {
                // The endpoint is copied from settings on every attempt, so a changed ApiBase
                // takes effect without recreating the client.
                _api.ApiBase = AppConfig.ApiBase;
                // The email is trimmed but the password is sent exactly as typed.
                var token = await _api.LoginAsync(_email.Text.Trim(), _password.Text);
                // Cancelled while the request was awaited: the sign-in is not kept.
                if (DialogResult == DialogResult.Cancel) return;
                AppConfig.Email = _email.Text.Trim();
                AppConfig.Token = token;
                AppConfig.Save();
                _password.Text = "";
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception exception)
            {
                _password.Text = "";
                _error.ForeColor = UiTheme.Danger;
                _error.Text = exception.Message;
                _login.Enabled = true;
                _password.Inner.Focus();
            }
        }
    }
}
