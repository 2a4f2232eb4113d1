/*
 * The palette, fonts and shapes every window draws with. Each colour has a light and a dark
 * value and is read through IsDark on every access, so a repaint after SetDark picks up the new
 * theme. SetDark raises ThemeChanged, which open windows use to recolour themselves at once.
 * Glyphs draws the small line icons of buttons and menus on the 36-unit grid of AppIcons, and the
 * brand's compress icon.
 */
using System.Drawing.Drawing2D;

namespace MidaVel;

public static class UiTheme
{
    public static bool IsDark { get; private set; }
    public static event EventHandler? ThemeChanged;

    /// <summary>
    /// Raises ThemeChanged only when the theme really changes, so repeating the current value
    /// repaints nothing.
    /// </summary>
    public static void SetDark(bool dark)
    {
        if (IsDark == dark) return;
        IsDark = dark;
        ThemeChanged?.Invoke(null, EventArgs.Empty);
    }

    private static Color Pick(int light, int dark) => Color.FromArgb(unchecked((int)0xFF000000) | (IsDark ? dark : light));

    public static Color Surface => Pick(0xF5F6F8, 0x1B1D21);
    public static Color SurfaceMuted => Pick(0xEEF0F3, 0x16181B);
    public static Color Card => Pick(0xFFFFFF, 0x24272C);
    public static Color Border => Pick(0xE3E6EB, 0x33373E);
    public static Color BorderStrong => Pick(0xCBD1D9, 0x474C55);
    public static Color TextPrimary => Pick(0x1F2329, 0xE8EAED);
    public static Color TextSecondary => Pick(0x5F6670, 0xA4AAB3);
    public static Color TextTertiary => Pick(0x8A919B, 0x7B828C);
    public static Color Accent => Pick(0x2F6BFF, 0x4C82FF);
    public static Color AccentHover => Pick(0x1F58E6, 0x6A98FF);
    public static Color AccentSoft => Pick(0xE8EFFF, 0x25324F);
    public static Color Danger => Pick(0xE5484D, 0xF2555A);
    public static Color Success => Pick(0x18A058, 0x3DD68C);
    public static Color Warning => Pick(0xE8A317, 0xF5B83D);
    public static Color FieldFill => Pick(0xFFFFFF, 0x1E2024);
    public static Color ButtonSecondary => Pick(0xF2F3F5, 0x2E3238);
    public static Color ButtonSecondaryHover => Pick(0xE6E8EC, 0x393E45);
    public static Color EmptyRing => Pick(0xF2F5FF, 0x263048);
    public static Color EmptyRingBorder => Pick(0xD6E0FF, 0x34446B);
    public static Color MenuBack => Pick(0xFFFFFF, 0x272A30);
    public static Color MenuBorder => Pick(0xDDE1E7, 0x3A3F47);
    public static Color MenuHover => Pick(0xEEF2FF, 0x323845);
    public static Color MenuSeparator => Pick(0xE8EAEE, 0x363A41);
    public static Color MenuDisabledText => Pick(0xA8AEB7, 0x646A73);
    public static Color OverlayMask => IsDark ? Color.FromArgb(150, 0, 0, 0) : Color.FromArgb(110, 20, 24, 31);
    public static Color OverlayCard => Pick(0xFFFFFF, 0x272A30);
    public static Color ProgressTrack => Pick(0xE9ECF1, 0x363A41);
    public static Color TaskBlue => Pick(0xE8EFFF, 0x25324F);
    public static Color TaskGreen => Pick(0xE3F6EC, 0x1F3A2D);
    public static Color TaskRed => Pick(0xFDE8E9, 0x452326);
    public static Color TaskAmber => Pick(0xFDF3DC, 0x45391F);

    /// <summary>
    /// A new font on every call; the caller disposes it.
    /// </summary>
    public static Font Font(float size, FontStyle style = FontStyle.Regular) => new("Microsoft YaHei UI", size, style);

    /// <summary>
    /// The radius is capped at half the shorter side, and a radius of zero gives a plain rectangle.
    /// </summary>
    public static GraphicsPath RoundRect(RectangleF r, float radius)
    {
        radius = Math.Min(radius, Math.Min(r.Width, r.Height) / 2);
        if (radius > 0) return AppIcons.RoundedRect(r.X, r.Y, r.Width, r.Height, radius);
        var path = new GraphicsPath();
        path.AddRectangle(r);
        return path;
    }

    public static void FillRound(Graphics g, RectangleF r, float radius, Color color)
    {
        using var path = RoundRect(r, radius);
        using var brush = new SolidBrush(color);
        g.FillPath(brush, path);
    }

    public static void DrawRound(Graphics g, RectangleF r, float radius, Color color)
    {
        using var path = RoundRect(r, radius);
        using var pen = new Pen(color);
        g.DrawPath(pen, path);
    }
}

public enum GlyphKind { Add, Check, ChevronDown, Close, Compress, ContextMenu, Extract, Folder, Gear, Key, Pause }

public static class Glyphs
{
    /// <summary>
    /// The glyphs span about 20 units around the centre (18, 18) of the AppIcons grid, so that
    /// square is scaled onto the bounds; the stroke width stays in pixels.
    /// </summary>
    public static void Draw(Graphics g, GlyphKind kind, RectangleF bounds, Color color, float strokeWidth)
    {
        // Compressing has the brand's own icon, recoloured to the glyph colour.
        if (kind == GlyphKind.Compress)
        {
            AppBranding.DrawCompressIcon(g, bounds, color);
            return;
        }
        var state = g.Save();
        try
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            var scale = Math.Min(bounds.Width, bounds.Height) / 20f;
            g.TranslateTransform(bounds.X + bounds.Width / 2, bounds.Y + bounds.Height / 2);
            g.ScaleTransform(scale, scale);
            g.TranslateTransform(-18, -18);
            using var pen = new Pen(color, strokeWidth / scale) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
            switch (kind)
            {
                case GlyphKind.Add: AppIcons.DrawPlus(g, pen); break;
                case GlyphKind.Extract: AppIcons.DrawTrayArrow(g, pen, up: false); break;
                case GlyphKind.Key: AppIcons.DrawKey(g, pen); break;
                case GlyphKind.Gear: AppIcons.DrawGear(g, pen, Color.Transparent); break;
                case GlyphKind.Check: g.DrawLines(pen, [new PointF(10, 18.5f), new PointF(15.5f, 24), new PointF(26, 12.5f)]); break;
                case GlyphKind.ChevronDown: g.DrawLines(pen, [new PointF(12, 15), new PointF(18, 21), new PointF(24, 15)]); break;
                case GlyphKind.Close: g.DrawLine(pen, 11, 11, 25, 25); g.DrawLine(pen, 25, 11, 11, 25); break;
                case GlyphKind.Pause: g.DrawLine(pen, 14, 11, 14, 25); g.DrawLine(pen, 22, 11, 22, 25); break;
                case GlyphKind.Folder: g.DrawPolygon(pen, [new PointF(9, 11), new PointF(15, 11), new PointF(17, 13.5f), new PointF(27, 13.5f), new PointF(27, 25), new PointF(9, 25)]); break;
                case GlyphKind.ContextMenu:
                    using (var frame = AppIcons.RoundedRect(9, 9, 18, 18, 3)) g.DrawPath(pen, frame);
                    for (var y = 14.5f; y < 22; y += 3.5f) g.DrawLine(pen, 13, y, 23, y);
                    break;
            }
        }
        finally
        {
            g.Restore(state);
        }
    }
}
