/*
 * Full-client overlay that dims its host and shows a centred card for one extract or pack job.
 * Callers begin with Start, feed SetProgress while the job runs, and end with Complete, Fail or
 * Cancelled; each of these makes the overlay visible and repaints it. OnPaint rebuilds the card
 * and button layout from Geometry on every paint. The mouse and key handlers turn clicks and
 * Escape into CancelRequested, OpenRequested or DismissRequested, depending on the state and on
 * whether an open path exists. Hiding happens only through Dismiss, never inside those handlers.
 */
using System.Drawing.Drawing2D;

namespace MidaVel;

public sealed class TaskOverlay : Control
{
    public enum TaskState { Running, Completed, Failed, Cancelled }

    private TaskState _state;
    private string _title = "", _fileName = "", _detail = "";
    private int _percent;
    /// <summary>
    /// Set to a non-null value only by Complete; it decides whether a finished card shows two
    /// buttons or a single close button in the primary slot.
    /// </summary>
    private string? _openPath;
    /// <summary>
    /// Hit rectangles written by OnPaint; Rectangle.Empty marks a slot with no button in the
    /// current state. Only InButton reads them, to choose the cursor.
    /// </summary>
    private Rectangle _primaryRect;
    private Rectangle _secondaryRect;
    private bool _primaryHot, _secondaryHot;

    public event EventHandler? CancelRequested;
    public event EventHandler? OpenRequested;
    public event EventHandler? DismissRequested;

    public TaskOverlay()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
        Visible = false;
        // TabStop lets the overlay take focus, so the Focus call in Start routes Escape to
        // OnKeyDown.
        TabStop = true;
    }

    public void Start(string title, string fileName)
    {
        _state = TaskState.Running;
        _title = title;
        _fileName = fileName;
        _detail = "";
        _percent = 0;
        _openPath = null;
        Visible = true;
        BringToFront();
        // Only Start takes focus; the end states leave focus where it already is.
        Focus();
        Invalidate();
    }

    public void SetProgress(int percent, string? fileName = null)
    {
        // Clamped, so 130 shows 100% and -5 shows 0%. The value is stored in every state, but a
        // repaint is requested only while running.
        _percent = Math.Clamp(percent, 0, 100);
        // A null or blank name keeps the previous file name.
        if (!string.IsNullOrWhiteSpace(fileName)) _fileName = fileName;
        if (_state == TaskState.Running) Invalidate();
    }

    public void Complete(string title, string fileName, string openPath)
    {
        _state = TaskState.Completed;
        _title = title;
        _fileName = fileName;
        _detail = "";
        _percent = 100;
        _openPath = openPath;
        Visible = true;
        BringToFront();
        Invalidate();
    }

    /// <summary>
    /// Fail keeps the current file name and percent, so the card still shows how far the job got,
    /// with the detail drawn in the danger colour.
    /// </summary>
    public void Fail(string title, string detail)
    {
        _state = TaskState.Failed;
        _title = title;
        _detail = detail;
        _openPath = null;
        Visible = true;
        BringToFront();
        Invalidate();
    }

    public void Cancelled(string fileName)
    {
        // The percent is kept as well, so a cancelled card shows where the job stopped.
        _state = TaskState.Cancelled;
        _title = "已取消";
        _fileName = fileName;
        _detail = "操作已停止";
        _openPath = null;
        Visible = true;
        BringToFront();
        Invalidate();
    }

    public void Dismiss() => Visible = false;
    public bool IsRunning => _state == TaskState.Running;

    private (RectangleF card, RectangleF primary, RectangleF secondary) Geometry()
    {
        // The card is at most 430 wide and keeps a 24 px margin on each side in narrower controls.
        // For a 600×400 control: card X 85, Y 94, Right 515, Bottom 306. The primary button spans
        // 395–487, the secondary spans 309–385, and both start at y 258.
        float width = Math.Min(430, Width - 48);
        const float height = 212;
        var card = new RectangleF((Width - width) / 2, (Height - height) / 2, width, height);
        var primary = new RectangleF(card.Right - 28 - 92, card.Bottom - 48, 92, 32);
        var secondary = new RectangleF(primary.Left - 10 - 76, card.Bottom - 48, 76, 32);
        return (card, primary, secondary);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // The mask covers the whole client area, so the host underneath appears dimmed around the
        // card.
        using (var mask = new SolidBrush(UiTheme.OverlayMask)) g.FillRectangle(mask, ClientRectangle);
        var (card, primary, secondary) = Geometry();
        // The shadow is the card shape shifted 4 px right and 8 px down, and it is darker in dark
        // mode.
        using (var shadow = new SolidBrush(Color.FromArgb(UiTheme.IsDark ? 95 : 38, 0, 0, 0)))
        using (var path = UiTheme.RoundRect(new RectangleF(card.X + 4, card.Y + 8, card.Width, card.Height), 18))
            g.FillPath(shadow, path);
        UiTheme.FillRound(g, card, 18, UiTheme.OverlayCard);
        UiTheme.DrawRound(g, card, 18, UiTheme.Border);

        var accent = _state switch { TaskState.Completed => UiTheme.Success, TaskState.Failed => UiTheme.Danger, TaskState.Cancelled => UiTheme.Warning, _ => UiTheme.Accent };
        var tile = _state switch { TaskState.Completed => UiTheme.TaskGreen, TaskState.Failed => UiTheme.TaskRed, TaskState.Cancelled => UiTheme.TaskAmber, _ => UiTheme.TaskBlue };
        float x = card.X + 26, y = card.Y + 24;
        UiTheme.FillRound(g, new RectangleF(x, y, 40, 40), 11, tile);
        Glyphs.Draw(g, _state == TaskState.Completed ? GlyphKind.Check : _state == TaskState.Failed ? GlyphKind.Close : _state == TaskState.Cancelled ? GlyphKind.Pause : GlyphKind.Extract, new RectangleF(x + 11, y + 11, 18, 18), accent, 2);
        using (var title = UiTheme.Font(11, FontStyle.Bold)) TextRenderer.DrawText(g, _title, title, new Rectangle((int)(card.X + 78), (int)(card.Y + 22), (int)(card.Width - 104), 24), UiTheme.TextPrimary, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        using (var file = UiTheme.Font(8.5f, FontStyle.Regular)) TextRenderer.DrawText(g, _fileName, file, new Rectangle((int)(card.X + 78), (int)(card.Y + 46), (int)(card.Width - 104), 20), UiTheme.TextSecondary, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        float left = card.X + 28, top = card.Y + 92, width = card.Width - 56;
        UiTheme.FillRound(g, new RectangleF(left, top, width, 8), 4, UiTheme.ProgressTrack);
        // The fill scales with the percent: the 374 px track of a 430 px card fills 187 px at 50%.
        // Widths under half a pixel draw nothing, and the brush rectangle is at least 2 px wide,
        // so the gradient never gets a degenerate rectangle.
        float fill = width * _percent / 100f;
        if (fill > 0.5f)
        {
            using var progress = new LinearGradientBrush(new RectangleF(left, top, Math.Max(fill, 2), 8), UiTheme.Accent, Color.FromArgb(0, 196, 159), LinearGradientMode.Horizontal);
            using var path = UiTheme.RoundRect(new RectangleF(left, top, fill, 8), 4);
            g.FillPath(progress, path);
        }
        // The percent sits at the left and the optional detail is right-aligned in the remaining
        // width, with 80 px reserved for the percent.
        using (var pct = UiTheme.Font(8.5f, FontStyle.Bold)) TextRenderer.DrawText(g, $"{_percent}%", pct, new Rectangle((int)left, (int)(top + 15), 80, 20), UiTheme.TextSecondary, TextFormatFlags.Left | TextFormatFlags.VerticalCenter);
        if (!string.IsNullOrEmpty(_detail))
            using (var detail = UiTheme.Font(8.25f, FontStyle.Regular)) TextRenderer.DrawText(g, _detail, detail, new Rectangle((int)(left + 80), (int)(top + 15), (int)(width - 80), 20), _state == TaskState.Failed ? UiTheme.Danger : UiTheme.TextTertiary, TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);

        // Button layout by state. Running shows only cancel, in the secondary slot. Finished with
        // an open path shows close in the secondary slot and open folder in the primary slot.
        // Every other end state shows close in the primary slot. OnMouseMove and OnMouseUp repeat
        // this mapping, so a change here must be mirrored there.
        if (_state == TaskState.Running)
        {
            DrawButton(g, secondary, "取消", false, _secondaryHot);
            _primaryRect = Rectangle.Empty;
            _secondaryRect = Rectangle.Round(secondary);
        }
        else if (_openPath != null)
        {
            DrawButton(g, secondary, "关闭", false, _secondaryHot);
            DrawButton(g, primary, "打开目录", true, _primaryHot);
            _primaryRect = Rectangle.Round(primary);
            _secondaryRect = Rectangle.Round(secondary);
        }
        else
        {
            DrawButton(g, primary, "关闭", true, _primaryHot);
            _primaryRect = Rectangle.Round(primary);
            _secondaryRect = Rectangle.Empty;
        }
    }

    public void ApplyTheme() => Invalidate();

    private static void DrawButton(Graphics g, RectangleF r, string text, bool primary, bool hot)
    {
        // A primary button is filled with the accent colour, and its border takes the same colour.
        // A secondary button uses the neutral fill and border, and its text turns accent on hover.
        var fill = primary ? (hot ? UiTheme.AccentHover : UiTheme.Accent) : (hot ? UiTheme.ButtonSecondaryHover : UiTheme.ButtonSecondary);
        var border = primary ? fill : UiTheme.Border;
        var fore = primary ? Color.White : hot ? UiTheme.Accent : UiTheme.TextPrimary;
        using var path = UiTheme.RoundRect(r, 8);
        using var b = new SolidBrush(fill);
        using var p = new Pen(border);
        g.FillPath(b, path);
        g.DrawPath(p, path);
        using var font = UiTheme.Font(9, FontStyle.Bold);
        TextRenderer.DrawText(g, text, font, Rectangle.Round(r), fore, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
    }

    /// <summary>
    /// Reads the rectangles from the last paint, so a slot marked empty never matches.
    /// </summary>
    private bool InButton(Point p) => _primaryRect.Contains(p) || _secondaryRect.Contains(p);

    protected override void OnMouseMove(MouseEventArgs e)
    {
        // Hover is tested against a freshly computed Geometry rather than the stored rectangles.
        var (_, primary, secondary) = Geometry();
        bool nextPrimary = _state != TaskState.Running && primary.Contains(e.Location);
        bool nextSecondary = (_state == TaskState.Running || _openPath != null) && secondary.Contains(e.Location);
        // The cursor and a repaint change only when a hover flag flips, not on every mouse move.
        if (nextPrimary != _primaryHot || nextSecondary != _secondaryHot) { _primaryHot = nextPrimary; _secondaryHot = nextSecondary; Cursor = InButton(e.Location) ? Cursors.Hand : Cursors.Default; Invalidate(); }
        base.OnMouseMove(e);
    }

    protected override void OnMouseLeave(EventArgs e) { _primaryHot = _secondaryHot = false; Cursor = Cursors.Default; Invalidate(); base.OnMouseLeave(e); }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        // Only left clicks act; other buttons pass straight to the base handler.
        if (e.Button != MouseButtons.Left) { base.OnMouseUp(e); return; }
        var (_, primary, secondary) = Geometry();
        // Clicks are resolved with the same state-to-slot mapping that OnPaint uses to draw the
        // buttons.
        if (_state == TaskState.Running)
        {
            if (secondary.Contains(e.Location)) CancelRequested?.Invoke(this, EventArgs.Empty);
        }
        else if (_openPath != null)
        {
            if (primary.Contains(e.Location)) OpenRequested?.Invoke(this, EventArgs.Empty);
            else if (secondary.Contains(e.Location)) DismissRequested?.Invoke(this, EventArgs.Empty);
        }
        else if (primary.Contains(e.Location)) DismissRequested?.Invoke(this, EventArgs.Empty);
        base.OnMouseUp(e);
    }

    /// <summary>
    /// Marking Escape and Enter as input keys lets them reach OnKeyDown instead of being consumed
    /// by dialog key processing.
    /// </summary>
    protected override bool IsInputKey(Keys keyData) => keyData == Keys.Escape || keyData == Keys.Enter || base.IsInputKey(keyData);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Escape)
        {
            // Escape cancels while a job runs and otherwise dismisses, whichever end state is
            // showing.
            if (_state == TaskState.Running) CancelRequested?.Invoke(this, EventArgs.Empty);
            else DismissRequested?.Invoke(this, EventArgs.Empty);
            e.Handled = true;
        }
        base.OnKeyDown(e);
    }
}
