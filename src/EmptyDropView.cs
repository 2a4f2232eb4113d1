/*
 * Paints a centred placeholder for an empty drop area: a faint shadow disc, a bordered ring, a
 * drop icon and a bold caption beneath. Both the background pass and the paint pass clear to the
 * parent's back colour, or to the theme card colour when there is no parent, so the transparent
 * control blends into whatever hosts it.
 */
using System.Drawing.Drawing2D;

namespace MidaVel;

public sealed class EmptyDropView : Control
{
    public EmptyDropView()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent; Cursor = Cursors.Hand; AccessibleName = "拖入文件或压缩包";
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Parent?.BackColor ?? UiTheme.Card);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.PixelOffsetMode = PixelOffsetMode.HighQuality;
        var cx = Width / 2f;
        // The centre sits 18 px above the middle, so the ring (radius 26) and the caption that
        // starts 36 px below the centre read as one roughly centred group.
        var cy = Height / 2f - 18f;
        using (var soft = new SolidBrush(Color.FromArgb(UiTheme.IsDark ? 42 : 18, 0, 0, 0)))
            g.FillEllipse(soft, cx - 29, cy - 29, 58, 58);
        using (var b = new SolidBrush(UiTheme.EmptyRing)) g.FillEllipse(b, cx - 26, cy - 26, 52, 52);
        using (var p = new Pen(UiTheme.EmptyRingBorder, 1)) g.DrawEllipse(p, cx - 26, cy - 26, 52, 52);
        AppBranding.DrawDropIcon(g, new RectangleF(cx - 14, cy - 14, 28, 28));
        using var font = UiTheme.Font(11, FontStyle.Bold);
        TextRenderer.DrawText(g, "拖入文件或压缩包", font, new Rectangle(0, (int)(cy + 36), Width, 28), UiTheme.TextPrimary, TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPadding);
    }

    protected override void OnPaintBackground(PaintEventArgs e) => e.Graphics.Clear(Parent?.BackColor ?? UiTheme.Card);
}
