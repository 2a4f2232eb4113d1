/*
 * Collects compression settings in a modal themed form and returns them as a CompressOptions, or
 * null when the user backs out. The format selector drives the rest of the form. Each format
 * change enables or disables the password and volume fields and rewrites the output path's
 * extension, and Browse uses the same format for its file filter. ValidateAndClose checks the
 * directory, the volume syntax and any overwrite, then stores Options before setting the OK result
 * that Show tests.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace MidaVel;

public static class CompressDialog
{
    /// <summary>
    /// Returns the options only when the form closed with OK; the cancel button, Escape or the
    /// close box all yield null.
    /// </summary>
    public static CompressOptions? Show(IWin32Window owner, string defaultPath, int fileCount)
    {
        using var form = new CompressForm(defaultPath, fileCount);
        return form.ShowDialog(owner) == DialogResult.OK ? form.Options : null;
    }

    private sealed class CompressForm : ModalCardForm
    {
        private readonly UiTextBox _output;
        private readonly FormatSelector _format;
        private readonly UiTextBox _password;
        private readonly UiTextBox _volume;
        private readonly Label _passwordLabel;
        private readonly Label _volumeLabel;
        private readonly Label _error;
        private readonly ActionButton _ok;
        private readonly int _fileCount;
        /// <summary>
        /// Stays unset until ValidateAndClose succeeds, so read it only after the dialog returned
        /// OK.
        /// </summary>
        public CompressOptions Options { get; private set; } = null!;

        /// <summary>
        /// Indexes into ArchiveFormat.All, the same list given to SetItems. An out-of-range index,
        /// as with an empty list, falls back to ArchiveFormat.Default.
        /// </summary>
        private ArchiveFormat CurrentFormat => _format.SelectedIndex >= 0 && _format.SelectedIndex < ArchiveFormat.All.Count
            ? ArchiveFormat.All[_format.SelectedIndex]
            : ArchiveFormat.Default;

        public CompressForm(string defaultPath, int fileCount) : base("新建压缩", new Size(520, 500))
        {
            _fileCount = fileCount;
            var outputLabel = MakeLabel("输出文件", 70);
            _output = new UiTextBox { Location = new Point(30, 96), Width = 338, Text = defaultPath, TabIndex = 1 };
            var browse = new ActionButton { Text = "浏览", Compact = true, Icon = GlyphKind.Folder, Location = new Point(378, 96), Size = new Size(92, 42), TabIndex = 2 };
            browse.Click += (_, _) => Browse();
            var formatLabel = MakeLabel("压缩格式", 148);
            _format = new FormatSelector { Location = new Point(30, 174), Width = 220, TabIndex = 3 };
            _format.SetItems(ArchiveFormat.All);
            _passwordLabel = MakeLabel($"密码（可选） · {fileCount} 个文件", 220);
            _password = new UiTextBox { Location = new Point(30, 246), Width = 440, UseSystemPasswordChar = true, PlaceholderText = "留空则不加密", TabIndex = 4 };
            _volumeLabel = MakeLabel("分卷大小（可选）", 300);
            _volume = new UiTextBox { Location = new Point(30, 326), Width = 220, PlaceholderText = "例如 100m", TabIndex = 5 };
            _error = new Label { Location = new Point(30, 376), Size = new Size(440, 24), ForeColor = UiTheme.Danger, BackColor = Color.Transparent, AutoEllipsis = true, Tag = "danger" };
            var cancel = new ActionButton { Text = "取消", Compact = true, DialogResult = DialogResult.Cancel, Location = new Point(304, 424), Size = new Size(76, 36), TabIndex = 7 };
            _ok = new ActionButton { Text = "压缩", Primary = true, Compact = true, Location = new Point(390, 424), Size = new Size(76, 36), TabIndex = 6 };
            _ok.Click += (_, _) => ValidateAndClose();
            // SetItems does not raise SelectedIndexChanged, so the initial state comes from the
            // explicit ApplyFormat call below.
            _format.SelectedIndexChanged += (_, _) => ApplyFormat();
            Card.Controls.AddRange([outputLabel, _output, browse, formatLabel, _format, _passwordLabel, _password, _volumeLabel, _volume, _error, cancel, _ok]);
            AcceptButton = _ok; CancelButton = cancel;
            ApplyFormat();
            // Puts the caret at the start with nothing selected, so typing does not replace the
            // whole default path.
            Shown += (_, _) => { _output.Inner.Focus(); _output.Inner.SelectionStart = 0; _output.Inner.SelectionLength = 0; };
        }

        private static Label MakeLabel(string text, int y) => new()
        {
            Text = text, Location = new Point(30, y), Size = new Size(440, 22),
            ForeColor = UiTheme.TextSecondary, BackColor = Color.Transparent,
            Font = UiTheme.Font(9), TextAlign = ContentAlignment.MiddleLeft, AutoSize = false, Tag = "secondary",
        };

        /// <summary>
        /// Unsupported fields are disabled, not cleared. Their leftover text is ignored because
        /// ValidateAndClose checks SupportsPassword and SupportsVolume again. A blank output box
        /// stays blank.
        /// </summary>
        private void ApplyFormat()
        {
            var format = CurrentFormat;
            _password.Enabled = format.SupportsPassword;
            _volume.Enabled = format.SupportsVolume;
            _passwordLabel.Text = format.SupportsPassword ? $"密码（可选） · {_fileCount} 个文件" : "密码（TAR 不支持）";
            _volumeLabel.Text = format.SupportsVolume ? "分卷大小（可选）" : "分卷大小（TAR 不支持）";
            if (!string.IsNullOrWhiteSpace(_output.Text))
                _output.Text = format.EnsureExtension(_output.Text);
        }

        private void Browse()
        {
            var format = CurrentFormat;
            var current = _output.Text.Trim();
            var directory = Path.GetDirectoryName(current);
            // The dialog opens in the current folder only when that folder exists, and its filter
            // offers only the selected format's extension.
            using var dialog = new SaveFileDialog { Title = "压缩为 " + format.DisplayName, Filter = format.DisplayName + " 压缩包|*" + format.Extension, DefaultExt = format.Extension.TrimStart('.'), AddExtension = true, FileName = Path.GetFileName(current), InitialDirectory = Directory.Exists(directory) ? directory : null, OverwritePrompt = true };
            if (dialog.ShowDialog(this) == DialogResult.OK)
                _output.Text = format.EnsureExtension(dialog.FileName);
        }

        private void ValidateAndClose()
        {
            var format = CurrentFormat;
            // The extension is enforced first, so the directory and existence checks below apply
            // to the path that will actually be written.
            var output = format.EnsureExtension(_output.Text.Trim());
            if (output.Length == 0) { _error.Text = "请选择输出文件"; return; }
            var directory = Path.GetDirectoryName(output);
            // A bare file name has no directory part and is rejected here, so the output must name
            // an existing folder.
            if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory)) { _error.Text = "输出目录不存在"; return; }
            if (Directory.Exists(output)) { _error.Text = "输出路径指向了目录"; return; }
            var rawVolume = _volume.Text.Trim();
            // Accepts digits with at most one size letter in either case. For example, "100m" and
            // "2G" pass, while "1.5g", "100mb" and "100 m" fail.
            if (format.SupportsVolume && rawVolume.Length > 0 && !Regex.IsMatch(rawVolume, @"^\d+[kKmMgGtT]?$"))
            { _error.Text = "分卷格式示例：100m、1g"; return; }
            // An empty password means no encryption. The password is not trimmed, so a password of
            // spaces still counts.
            var password = format.SupportsPassword && _password.Text.Length > 0 ? _password.Text : null;
            var volume = format.SupportsVolume && rawVolume.Length > 0 ? rawVolume : null;
            var overwrite = false;
            if (File.Exists(output))
            {
                // No is the default button, so pressing Enter keeps the existing file. Declining
                // returns and leaves the dialog open so another path can be chosen.
                if (MessageBox.Show(this, "输出文件已存在，是否覆盖？", "确认覆盖", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
                overwrite = true;
            }
            // Set before DialogResult because Show reads Options as soon as ShowDialog returns OK.
            Options = new CompressOptions(output, format, password, volume, overwrite);
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
