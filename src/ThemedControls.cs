/*
 * The owner-drawn controls the windows are built from. Each paints itself from UiTheme on every
 * paint, so a theme switch needs only a repaint (ApplyTheme where a child control keeps colours
 * of its own). Corners outside a rounded shape are cleared to the parent's colour, so the controls
 * sit on cards and surfaces alike.
 */
using System.Drawing.Drawing2D;

namespace MidaVel;

/// <summary>
/// A panel painted as a rounded card. FillColor is the panel's BackColor, so transparent children
/// blend into the card.
/// </summary>
public class RoundedPanel : Panel
{
    public RoundedPanel()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        BackColor = UiTheme.Card;
    }

    public int CornerRadius { get; set; } = 12;
    public float BorderWidth { get; set; } = 1;
    public Color FillColor { get => BackColor; set => BackColor = value; }
    public Color BorderColor { get; set; } = UiTheme.Border;

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Parent?.BackColor ?? FillColor);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // The outline is inset by half its width so the whole stroke stays inside the panel.
        var bounds = new RectangleF(BorderWidth / 2, BorderWidth / 2, Width - 1 - BorderWidth, Height - 1 - BorderWidth);
        UiTheme.FillRound(g, bounds, CornerRadius, FillColor);
        if (BorderWidth <= 0) return;
        using var path = UiTheme.RoundRect(bounds, CornerRadius);
        using var pen = new Pen(BorderColor, BorderWidth);
        g.DrawPath(pen, path);
    }
}

/// <summary>
/// An owner-drawn clickable control showing a glyph, repainted as the pointer enters and leaves.
/// </summary>
public abstract class GlyphControl : Control
{
    protected GlyphControl()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        Cursor = Cursors.Hand;
    }

    public GlyphKind Glyph { get; set; }
    protected bool Hover { get; private set; }

    protected override void OnMouseEnter(EventArgs e) { Hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { Hover = false; Invalidate(); base.OnMouseLeave(e); }
}

/// <summary>
/// A borderless round button showing one glyph; hovering fills the circle, in red when
/// DangerOnHover is set.
/// </summary>
public sealed class CircleButton : GlyphControl
{
    public CircleButton() => Size = new Size(32, 32);

    public bool DangerOnHover { get; set; }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Parent?.BackColor ?? UiTheme.Card);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var danger = Hover && DangerOnHover;
        if (Hover)
        {
            using var fill = new SolidBrush(danger ? UiTheme.Danger : UiTheme.ButtonSecondaryHover);
            g.FillEllipse(fill, 0, 0, Width - 1, Height - 1);
        }
        var inset = Width * 0.28f;
        Glyphs.Draw(g, Glyph, new RectangleF(inset, inset, Width - 2 * inset, Height - 2 * inset),
            danger ? Color.White : Hover ? UiTheme.TextPrimary : UiTheme.TextSecondary, 1.6f);
    }
}

/// <summary>
/// A rounded push button: accent-filled when Primary, neutral otherwise, with an optional glyph
/// before the text. It stays a Button, so DialogResult, AcceptButton and CancelButton work.
/// </summary>
public sealed class ActionButton : Button
{
    private bool _hover, _pressed, _primary;

    public ActionButton()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        Size = new Size(112, 40);
        Cursor = Cursors.Hand;
    }

    public bool Primary { get => _primary; set { _primary = value; Invalidate(); } }
    /// <summary>
    /// The smaller, regular-weight text of dialog and card buttons.
    /// </summary>
    public bool Compact { get; set; }
    public GlyphKind? Icon { get; set; }

    public void ApplyTheme() => Invalidate();

    protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { _hover = _pressed = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnMouseDown(MouseEventArgs e) { _pressed = true; Invalidate(); base.OnMouseDown(e); }
    protected override void OnMouseUp(MouseEventArgs e) { _pressed = false; Invalidate(); base.OnMouseUp(e); }
    protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Parent?.BackColor ?? UiTheme.Card);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var hot = Enabled && (_hover || _pressed);
        var fill = Primary
            ? (!Enabled ? UiTheme.AccentSoft : hot ? UiTheme.AccentHover : UiTheme.Accent)
            : (hot ? UiTheme.ButtonSecondaryHover : UiTheme.ButtonSecondary);
        var fore = !Enabled ? UiTheme.MenuDisabledText : Primary ? Color.White : UiTheme.TextPrimary;
        var bounds = new RectangleF(.5f, .5f, Width - 1.5f, Height - 1.5f);
        UiTheme.FillRound(g, bounds, 8, fill);
        if (!Primary) UiTheme.DrawRound(g, bounds, 8, UiTheme.Border);
        using var font = UiTheme.Font(Compact ? 9.5f : 10.5f, Compact ? FontStyle.Regular : FontStyle.Bold);
        // The glyph and the text are centred together as one group, 6 px apart.
        var textWidth = Text.Length == 0 ? 0 : TextRenderer.MeasureText(g, Text, font, Size.Empty, TextFormatFlags.NoPadding).Width;
        var iconWidth = Icon is null ? 0 : Text.Length == 0 ? 16 : 22;
        var x = (Width - textWidth - iconWidth) / 2;
        if (Icon is { } glyph) Glyphs.Draw(g, glyph, new RectangleF(x, (Height - 16) / 2f, 16, 16), fore, 1.7f);
        TextRenderer.DrawText(g, Text, font, new Rectangle(x + iconWidth, 0, textWidth + 2, Height), fore,
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
    }
}

/// <summary>
/// A rounded field around a borderless TextBox (Inner). Text reads and writes the inner text, and
/// PlaceholderText shows while the field is empty and not focused.
/// </summary>
public sealed class UiTextBox : Control
{
    private readonly Label _placeholder = new() { AutoSize = false, Cursor = Cursors.IBeam, TextAlign = ContentAlignment.MiddleLeft, Tag = "tertiary" };

    public UiTextBox()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        SetStyle(ControlStyles.Selectable, false);
        Font = UiTheme.Font(10);
        Height = 42;
        Inner.Font = _placeholder.Font = Font;
        _placeholder.Click += (_, _) => Inner.Focus();
        Inner.TextChanged += (_, _) => { UpdatePlaceholder(); OnTextChanged(EventArgs.Empty); };
        Inner.GotFocus += (_, _) => { UpdatePlaceholder(); Invalidate(); };
        Inner.LostFocus += (_, _) => { UpdatePlaceholder(); Invalidate(); };
        Controls.Add(Inner);
        Controls.Add(_placeholder);
        // The placeholder must stack above the text box whichever native window comes first.
        Inner.HandleCreated += (_, _) => _placeholder.BringToFront();
        _placeholder.HandleCreated += (_, _) => _placeholder.BringToFront();
        UpdatePlaceholder();
        ApplyTheme();
    }

    public TextBox Inner { get; } = new() { BorderStyle = BorderStyle.None };
    public override string Text { get => Inner.Text; set => Inner.Text = value; }
    public bool UseSystemPasswordChar { get => Inner.UseSystemPasswordChar; set => Inner.UseSystemPasswordChar = value; }
    public string PlaceholderText { get => _placeholder.Text; set { _placeholder.Text = value; UpdatePlaceholder(); } }

    public void ApplyTheme()
    {
        Inner.BackColor = _placeholder.BackColor = Enabled ? UiTheme.FieldFill : UiTheme.SurfaceMuted;
        Inner.ForeColor = UiTheme.TextPrimary;
        _placeholder.ForeColor = UiTheme.TextTertiary;
        Invalidate();
    }

    private void UpdatePlaceholder() => _placeholder.Visible = Inner.Text.Length == 0 && !Inner.Focused && PlaceholderText.Length > 0;

    protected override void OnEnabledChanged(EventArgs e) { ApplyTheme(); base.OnEnabledChanged(e); }

    protected override void OnLayout(LayoutEventArgs e)
    {
        var top = (Height - Inner.PreferredHeight) / 2;
        Inner.SetBounds(12, top, Math.Max(1, Width - 24), Inner.PreferredHeight);
        // The full height, so the placeholder's line is never clipped (the borderless box is shorter than a line).
        _placeholder.SetBounds(Inner.Left, 1, Inner.Width, Height - 2);
        base.OnLayout(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Parent?.BackColor ?? UiTheme.Card);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var bounds = new RectangleF(.5f, .5f, Width - 1.5f, Height - 1.5f);
        UiTheme.FillRound(g, bounds, 10, Inner.BackColor);
        UiTheme.DrawRound(g, bounds, 10, Inner.Focused ? UiTheme.Accent : UiTheme.BorderStrong);
    }
}

/// <summary>
/// Stacks its children top to bottom in one column and scrolls when they overflow.
/// </summary>
public sealed class VerticalFlowPanel : FlowLayoutPanel
{
    public VerticalFlowPanel()
    {
        FlowDirection = FlowDirection.TopDown;
        WrapContents = false;
        AutoScroll = true;
    }
}

/// <summary>
/// A sidebar entry: a glyph and its text, drawn on an accent tint while Selected.
/// </summary>
public sealed class SettingsNavigationButton : GlyphControl
{
    private bool _selected;

    public bool Selected { get => _selected; set { _selected = value; Invalidate(); } }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Parent?.BackColor ?? UiTheme.SurfaceMuted);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        if (Selected || Hover)
            UiTheme.FillRound(g, new RectangleF(0, 0, Width - 1, Height - 1), 8, Selected ? UiTheme.AccentSoft : UiTheme.ButtonSecondaryHover);
        var fore = Selected ? UiTheme.Accent : UiTheme.TextPrimary;
        Glyphs.Draw(g, Glyph, new RectangleF(14, (Height - 18) / 2f, 18, 18), fore, 1.6f);
        using var font = UiTheme.Font(10, Selected ? FontStyle.Bold : FontStyle.Regular);
        TextRenderer.DrawText(g, Text, font, new Rectangle(44, 0, Width - 48, Height), fore,
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
    }
}
