/*
 * Paints a rounded, combo-box-like field showing the selected ArchiveFormat and uses a themed
 * ContextMenuStrip as its drop-down. SetItems builds one menu item per format, and each item's
 * click goes through SelectFromMenu into SelectedIndex. SelectedIndex is the only place that
 * clamps the index and raises SelectedIndexChanged. Hover and focus affect painting only, and keys
 * either cycle formats directly or open the menu. ApplyTheme has to be called after a theme change
 * because the menu items carry their own colors.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace MidaVel;

public sealed class FormatSelector : Control
{
    private readonly List<ArchiveFormat> _items = new();
    private readonly ContextMenuStrip _menu = new();
    private int _selectedIndex;
    private bool _hover, _focused;
    public event EventHandler? SelectedIndexChanged;

    public FormatSelector()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.SupportsTransparentBackColor | ControlStyles.ResizeRedraw | ControlStyles.Selectable | ControlStyles.UserPaint, true);
        Height = 42;
        Font = UiTheme.Font(9.5f);
        TabStop = true;
        Cursor = Cursors.Hand;
        BackColor = Color.Transparent;
        AccessibleRole = AccessibleRole.ComboBox;
        AccessibleName = "压缩格式";
        AccessibleDescription = "选择 7z、ZIP 或 TAR 压缩格式";
        _menu.ShowImageMargin = false;
        _menu.ShowCheckMargin = false;
        _menu.BackColor = UiTheme.Surface;
        _menu.ForeColor = UiTheme.TextPrimary;
        _menu.Renderer = new ThemeMenuRenderer();
    }

    public IReadOnlyList<ArchiveFormat> Items => _items;

    /// <summary>
    /// SetItems gave each item explicit colors, so changing the menu's colors alone would leave the
    /// items unchanged.
    /// </summary>
    public void ApplyTheme()
    {
        _menu.BackColor = UiTheme.Surface;
        _menu.ForeColor = UiTheme.TextPrimary;
        foreach (var item in _menu.Items.OfType<ToolStripMenuItem>())
        {
            item.BackColor = UiTheme.Surface;
            item.ForeColor = UiTheme.TextPrimary;
        }
        Invalidate();
    }

    public int SelectedIndex
    {
        get => _selectedIndex;
        set
        {
            // Clamps into 0..Count-1, or to 0 when there are no items. The event fires only when
            // the clamped value differs, so assigning the current index does nothing.
            var clamped = Math.Clamp(value, 0, Math.Max(0, _items.Count - 1));
            if (clamped == _selectedIndex) return;
            _selectedIndex = clamped;
            Invalidate();
            SelectedIndexChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public ArchiveFormat? SelectedFormat => _selectedIndex >= 0 && _selectedIndex < _items.Count ? _items[_selectedIndex] : null;

    public void SetItems(IEnumerable<ArchiveFormat> items)
    {
        _items.Clear();
        _items.AddRange(items);
        _menu.Items.Clear();
        for (var i = 0; i < _items.Count; i++)
        {
            // Copied because the for-loop variable is shared across iterations. Without the copy,
            // every click handler would see the final count.
            var index = i;
            var item = new ToolStripMenuItem(_items[i].DisplayName) { Tag = index, ForeColor = UiTheme.TextPrimary, BackColor = UiTheme.Surface, Font = UiTheme.Font(9.5f, i == _selectedIndex ? FontStyle.Bold : FontStyle.Regular), AutoSize = false, Height = 30, Width = Math.Max(Width, 180) };
            item.Click += (_, _) => SelectFromMenu(index);
            item.MouseEnter += (_, _) => item.BackColor = UiTheme.AccentSoft;
            item.MouseLeave += (_, _) => item.BackColor = UiTheme.Surface;
            _menu.Items.Add(item);
        }
        // Clamps to the new count without raising SelectedIndexChanged.
        _selectedIndex = Math.Clamp(_selectedIndex, 0, Math.Max(0, _items.Count - 1));
        Invalidate();
    }

    protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnGotFocus(EventArgs e) { _focused = true; Invalidate(); base.OnGotFocus(e); }
    protected override void OnLostFocus(EventArgs e) { _focused = false; Invalidate(); base.OnLostFocus(e); }
    /// <summary>
    /// Any press on the control focuses it and opens the menu; the arrow has no separate hit area.
    /// </summary>
    protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); Focus(); OpenDropDown(); }
    /// <summary>
    /// Returning true sends these keys to OnKeyDown instead of dialog navigation, so Enter opens
    /// the menu rather than pressing the form's accept button.
    /// </summary>
    protected override bool IsInputKey(Keys keyData) => keyData switch
    {
        Keys.Up or Keys.Down or Keys.Enter or Keys.Space => true,
        _ when (keyData & Keys.Alt) == Keys.Alt && (keyData & Keys.Down) == Keys.Down => true,
        _ => base.IsInputKey(keyData),
    };
    /// <summary>
    /// Up and Down change the selection at once, wrapping around, without opening the menu. With
    /// three items, Down from 2 gives 0, and Up from 0 gives (0 - 1 + 3) % 3 = 2.
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs e)
    {
        if ((e.Alt && e.KeyCode == Keys.Down) || e.KeyCode == Keys.F4) { OpenDropDown(); e.Handled = true; }
        else if (e.KeyCode == Keys.Down && _items.Count > 1) { SelectedIndex = (_selectedIndex + 1) % _items.Count; e.Handled = true; }
        else if (e.KeyCode == Keys.Up && _items.Count > 1) { SelectedIndex = (_selectedIndex - 1 + _items.Count) % _items.Count; e.Handled = true; }
        else if (e.KeyCode is Keys.Enter or Keys.Space) { OpenDropDown(); e.Handled = true; }
        else base.OnKeyDown(e);
    }

    /// <summary>
    /// Fills with the parent's color so the corners outside the rounded path blend in, using
    /// UiTheme.Card when there is no parent.
    /// </summary>
    protected override void OnPaintBackground(PaintEventArgs e) => e.Graphics.Clear(Parent?.BackColor ?? UiTheme.Card);
    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.PixelOffsetMode = PixelOffsetMode.Half;
        using var path = UiTheme.RoundRect(new RectangleF(.5f, .5f, Width - 1.5f, Height - 1.5f), 10);
        using (var fill = new SolidBrush(UiTheme.FieldFill)) g.FillPath(fill, path);
        using (var pen = new Pen(_focused ? UiTheme.Accent : _hover ? UiTheme.Accent : UiTheme.BorderStrong, _focused ? 1.5f : 1f)) g.DrawPath(pen, path);
        var selected = SelectedFormat?.DisplayName ?? "";
        // Text starts 12 px in and ends 30 px before the right edge, leaving room for the chevron
        // drawn around Width - 21.
        TextRenderer.DrawText(g, selected, Font, new Rectangle(12, 0, Width - 42, Height), UiTheme.TextPrimary, TextFormatFlags.NoPadding | TextFormatFlags.VerticalCenter);
        using var arrow = new Pen(_hover || _focused ? UiTheme.Accent : UiTheme.TextSecondary, 1.7f){StartCap=LineCap.Round,EndCap=LineCap.Round};
        // The two strokes form a V that is 8 px wide and runs from Height / 2 - 2 down to Height /
        // 2 + 2, centered vertically.
        var cx = Width - 21f; var cy = Height / 2f - 2;
        g.DrawLine(arrow, cx - 4, cy, cx, cy + 4);
        g.DrawLine(arrow, cx, cy + 4, cx + 4, cy);
    }

    /// <summary>
    /// Every item is restyled on each opening because the keyboard may have changed the selection
    /// since SetItems ran. The menu is then matched to the control's width, shown 2 px below it and
    /// focused so arrow keys move through it.
    /// </summary>
    private void OpenDropDown()
    {
        if (_items.Count == 0) return;
        _menu.MinimumSize = new Size(Width, 0);
        _menu.Width = Width;
        for (var index = 0; index < _menu.Items.Count; index++)
        {
            if (_menu.Items[index] is not ToolStripMenuItem item) continue;
            var selected = index == _selectedIndex;
            item.BackColor = selected ? UiTheme.AccentSoft : UiTheme.Surface;
            item.ForeColor = selected ? UiTheme.Accent : UiTheme.TextPrimary;
            var previous = item.Font;
            item.Font = UiTheme.Font(9.5f, selected ? FontStyle.Bold : FontStyle.Regular);
            previous.Dispose();
        }
        _menu.Show(this, new Point(0, Height + 2));
        _menu.Focus();
    }

    /// <summary>
    /// Focus goes back to the field after the menu closes, so keyboard cycling can continue there.
    /// </summary>
    private void SelectFromMenu(int index)
    {
        SelectedIndex = index;
        _menu.Close();
        Focus();
    }

    private sealed class ThemeMenuRenderer : ToolStripProfessionalRenderer { public ThemeMenuRenderer() : base(new ThemeColorTable()) { } }
    /// <summary>
    /// Supplies the professional renderer with theme colors for the menu background, borders, hover
    /// highlight and margins, reading UiTheme each time a color is requested.
    /// </summary>
    private sealed class ThemeColorTable : ProfessionalColorTable
    {
        public override Color ToolStripDropDownBackground => UiTheme.Surface;
        public override Color MenuBorder => UiTheme.Border;
        public override Color MenuItemBorder => UiTheme.Accent;
        public override Color MenuItemSelected => UiTheme.AccentSoft;
        public override Color MenuItemSelectedGradientBegin => UiTheme.AccentSoft;
        public override Color MenuItemSelectedGradientEnd => UiTheme.AccentSoft;
        public override Color ImageMarginGradientBegin => UiTheme.Surface;
        public override Color ImageMarginGradientMiddle => UiTheme.Surface;
        public override Color ImageMarginGradientEnd => UiTheme.Surface;
        public override Color SeparatorDark => UiTheme.Border;
        public override Color SeparatorLight => UiTheme.Surface;
    }
}
