/*
 * Borderless, top-most pop-up form that works as a themed context menu. ShowAt closes any menu
 * still open, builds a new one and clamps it inside the working area of the screen under the click
 * point. The constructor measures the items and fixes each row's top and height, and painting and
 * hit-testing both read those arrays. The static _open field holds at most one live menu. The menu
 * closes on deactivation, on Escape, or on a click on an enabled item, and in that last case it
 * closes before the item's action runs.
 */
using System.Drawing.Drawing2D;

namespace MidaVel;

/// <summary>
/// A separator row ignores its Text and Action and is never hoverable or clickable.
/// </summary>
public sealed record ThemeMenuItem(string Text, Action? Action = null, bool Enabled = true, bool Separator = false);

public sealed class ThemeMenu : Form
{
    /// <summary>
    /// The menu currently shown, if any; ShowAt closes it before opening another.
    /// </summary>
    private static ThemeMenu? _open;
    private readonly List<ThemeMenuItem> _items;
    private readonly int[] _tops;
    private readonly int[] _heights;
    /// <summary>
    /// Index of the hovered row, or -1 for none.
    /// </summary>
    private int _hover = -1;

    private ThemeMenu(List<ThemeMenuItem> items)
    {
        _items = items; _tops = new int[items.Count]; _heights = new int[items.Count];
        FormBorderStyle = FormBorderStyle.None; StartPosition = FormStartPosition.Manual; ShowInTaskbar = false; TopMost = true;
        AutoScaleMode = AutoScaleMode.Dpi; Font = UiTheme.Font(9); BackColor = UiTheme.MenuBack; Padding = Padding.Empty;
        DoubleBuffered = true; KeyPreview = true; AccessibleName = "上下文菜单";
        // Rows start 6 px down. Items are 32 px tall and separators 9 px. With an item, a
        // separator and another item, the tops are 6, 38 and 47, y ends at 79, and the client
        // height is 84. Width is at least 150, grows to the widest text plus 34, and is capped at
        // 280.
        int y = 6, width = 150;
        using (var font = UiTheme.Font(9))
        using (var graphics = CreateGraphics())
        {
            for (int i = 0; i < items.Count; i++)
            {
                var item = items[i]; _tops[i] = y; _heights[i] = item.Separator ? 9 : 32; y += _heights[i];
                if (!item.Separator) width = Math.Max(width, TextRenderer.MeasureText(graphics, item.Text, font).Width + 34);
            }
        }
        ClientSize = new Size(Math.Min(280, width), y + 5);
        // The window region is clipped to a rounded rectangle with radius 12, matching the painted
        // outline.
        using (var outline = UiTheme.RoundRect(new RectangleF(0, 0, ClientSize.Width, ClientSize.Height), 12)) Region = new Region(outline);
        // Clicking anywhere outside the menu deactivates it and so closes it.
        Deactivate += (_, _) => Close();
        // The form owns the font it was given above.
        Disposed += (_, _) => Font.Dispose();
    }

    public static void ShowAt(IWin32Window owner, Point screen, IEnumerable<ThemeMenuItem> items)
    {
        _open?.Close();
        var menu = new ThemeMenu(items.ToList());
        var work = Screen.FromPoint(screen).WorkingArea;
        // Clamping first keeps the right and bottom edges inside the work area, then keeps the
        // top-left corner on screen. For example, a 150 px menu opened 50 px from the right edge
        // is shifted 100 px left.
        int x = Math.Min(screen.X, work.Right - menu.Width), y = Math.Min(screen.Y, work.Bottom - menu.Height);
        x = Math.Max(work.Left, x); y = Math.Max(work.Top, y);
        menu.Location = new Point(x, y);
        _open = menu;
        // The field is cleared only if this menu is still the registered one, so closing an old
        // menu cannot erase a newer one.
        menu.FormClosed += (_, _) => { if (_open == menu) _open = null; };
        menu.Show(owner);
        // Activation is what later lets the Deactivate handler close the menu.
        menu.Activate();
    }

    protected override void OnPaintBackground(PaintEventArgs e) => e.Graphics.Clear(UiTheme.MenuBack);
    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
        UiTheme.FillRound(g, new RectangleF(.5f, .5f, Width - 1.5f, Height - 1.5f), 12, UiTheme.MenuBack);
        UiTheme.DrawRound(g, new RectangleF(.5f, .5f, Width - 1.5f, Height - 1.5f), 12, UiTheme.MenuBorder);
        for (int i = 0; i < _items.Count; i++)
        {
            var item = _items[i]; var r = new Rectangle(1, _tops[i], Width - 2, _heights[i]);
            if (item.Separator) { using var p = new Pen(UiTheme.MenuSeparator); g.DrawLine(p, 12, _tops[i] + 4, Width - 12, _tops[i] + 4); continue; }
            // Disabled rows never get the hover highlight, even when the pointer is over them.
            if (i == _hover && item.Enabled) UiTheme.FillRound(g, new RectangleF(4, r.Y + 2, Width - 8, r.Height - 4), 7, UiTheme.MenuHover);
            var fore = item.Enabled ? UiTheme.TextPrimary : UiTheme.MenuDisabledText;
            TextRenderer.DrawText(g, item.Text, Font, new Rectangle(14, r.Y, Width - 26, r.Height), fore, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        int hit = HitTest(e.Location);
        if (hit != _hover) { _hover = hit; Invalidate(); }
        Cursor = hit >= 0 && _items[hit].Enabled ? Cursors.Hand : Cursors.Default;
        base.OnMouseMove(e);
    }
    protected override void OnMouseLeave(EventArgs e) { _hover = -1; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnMouseUp(MouseEventArgs e)
    {
        // The menu closes before the action runs, so an action that opens a dialog or another menu
        // does not compete with it.
        if (e.Button == MouseButtons.Left) { int hit = HitTest(e.Location); if (hit >= 0 && _items[hit].Enabled && !_items[hit].Separator) { Close(); _items[hit].Action?.Invoke(); return; } }
        base.OnMouseUp(e);
    }
    protected override void OnKeyDown(KeyEventArgs e) { if (e.KeyCode == Keys.Escape) { Close(); e.Handled = true; } base.OnKeyDown(e); }
    /// <summary>
    /// Rows span the full form width; separators are skipped, so pointing at one yields -1.
    /// </summary>
    private int HitTest(Point p) { for (int i = 0; i < _items.Count; i++) if (!_items[i].Separator && new Rectangle(0, _tops[i], Width, _heights[i]).Contains(p)) return i; return -1; }
    protected override CreateParams CreateParams { get { var p = base.CreateParams; p.ClassStyle |= 0x20000; return p; } }
}
