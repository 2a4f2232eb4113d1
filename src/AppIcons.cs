/*
 * Draws each action's icon on demand: Make fills a circle in the kind's BaseColor, then scales the
 * Graphics so the private Draw helpers plot on a fixed 36-unit grid whatever pixel size is asked
 * for. ToIcon reuses Make at 32 pixels to get a Windows icon. Make creates the pen and brushes on
 * every call and hands them to the helpers, so no state is shared between calls.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace MidaVel;

/// <summary>
/// Flat, white-on-colored-circle line icons drawn with GDI+, sized for the
/// custom (owner-drawn) menu rows and buttons. One per intent:
/// plus = add, down-tray = extract, key = query password,
/// up-tray = compress, lock = compress with password,
/// stacked plates = cut into volumes.
/// </summary>
public static class AppIcons {
    public enum Kind {
        Add, Extract, QueryKey, Compress, CompressPwd, CompressVol,
        Settings, Login, Feedback
    }

    /// <summary>Circle fill colour for a row kind.</summary>
    public static Color BaseColor(Kind k) => k switch {
        Kind.Add => Color.FromArgb(0x3B, 0x82, 0xF6),
        Kind.Extract => Color.FromArgb(0x22, 0xC5, 0x5E),
        Kind.QueryKey => Color.FromArgb(0xF5, 0x9E, 0x0B),
        Kind.Compress => Color.FromArgb(0xEF, 0x44, 0x44),
        Kind.CompressPwd => Color.FromArgb(0x8B, 0x5C, 0xF6),
        Kind.CompressVol => Color.FromArgb(0x63, 0x66, 0xF1),
        Kind.Settings => Color.FromArgb(0x64, 0x74, 0x8B),
        Kind.Login => Color.FromArgb(0x14, 0xB8, 0xA6),
        Kind.Feedback => Color.FromArgb(0x94, 0xA3, 0xB8),
        _ => Color.FromArgb(0x3B, 0x82, 0xF6),
    };

    /// <summary>A coloured circle with the tool's glyph in white. Caller owns
    /// the returned bitmap.</summary>
    public static Bitmap Make(Kind k, int d = 36) {
        var bmp = new Bitmap(d, d);
        using Graphics g = Graphics.FromImage(bmp);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // Scale factor from design units to pixels, e.g. d = 18 gives s = 0.5, so grid point 18
        // lands on pixel 9, the centre.
        float s = d / 36f;                       // design grid is 36x36
        using var pen = new Pen(Color.White, 2.7f * s);
        pen.StartCap = pen.EndCap = LineCap.Round;
        using var white = new SolidBrush(Color.White);
        // The circle is filled before the scale transform, so it is sized in pixels and inset 1
        // pixel on each side to keep its anti-aliased edge inside the bitmap.
        using (var fill = new SolidBrush(BaseColor(k)))
            g.FillEllipse(fill, 1, 1, d - 2, d - 2);
        // Everything after this line is in 36-unit grid coordinates, so the circle fill must stay
        // above it.
        g.ScaleTransform(s, s);
        switch (k) {
            case Kind.Add: DrawPlus(g, pen); break;
            case Kind.Extract: DrawTrayArrow(g, pen, up: false); break;
            case Kind.QueryKey: DrawKey(g, pen); break;
            case Kind.Compress: DrawTrayArrow(g, pen, up: true); break;
            case Kind.CompressPwd: DrawLock(g, pen, white); break;
            case Kind.CompressVol: DrawVolumes(g, pen); break;
            // The bore is filled with the circle colour so it reads as a hole punched through the
            // white ring.
            case Kind.Settings: DrawGear(g, pen, BaseColor(k)); break;
            case Kind.Login: DrawPerson(g, white); break;
            case Kind.Feedback: DrawChat(g, pen, white); break;
        }
        return bmp;
    }

    public static Icon ToIcon(Kind k) {
        using Bitmap bmp = Make(k, 32);
        // FromHandle does not own the handle, so the icon keeps a copy and the handle is freed
        // here (where Windows has DestroyIcon; Mono has not).
        var handle = bmp.GetHicon();
        using var borrowed = Icon.FromHandle(handle);
        var icon = (Icon)borrowed.Clone();
        if (OperatingSystem.IsWindows()) NativeMethods.DestroyIcon(handle);
        return icon;
    }

    internal static void DrawPlus(Graphics g, Pen p) {
        // Both arms are centred on (18, 18) and span 8 units each way.
        g.DrawLine(p, 18, 10, 18, 26);
        g.DrawLine(p, 10, 18, 26, 18);
    }

    // tray (open-top shelf) with the item rising (up=True) or falling (False)
    internal static void DrawTrayArrow(Graphics g, Pen p, bool up) {
        g.DrawLine(p, 10, 25, 26, 25);   // shelf floor
        g.DrawLine(p, 10, 25, 10, 22);
        g.DrawLine(p, 26, 25, 26, 22);
        if (up) {
            // The shaft stops at 11 and the head meets at 10.5, so the round caps merge into one
            // point; the down branch mirrors this at 21 and 21.5.
            g.DrawLine(p, 18, 22, 18, 11);
            g.DrawLine(p, 13.5f, 15, 18, 10.5f);
            g.DrawLine(p, 22.5f, 15, 18, 10.5f);
        } else {
            g.DrawLine(p, 18, 10, 18, 21);
            g.DrawLine(p, 13.5f, 17, 18, 21.5f);
            g.DrawLine(p, 22.5f, 17, 18, 21.5f);
        }
    }

    internal static void DrawKey(Graphics g, Pen p) {
        g.DrawEllipse(p, 8.5f, 8.5f, 9f, 9f);        // bow (key head)
        g.DrawLine(p, 15, 15, 26, 15);                // shaft
        g.DrawLine(p, 22, 15, 22, 20);                // teeth
        g.DrawLine(p, 26, 15, 26, 19);
    }

    static void DrawLock(Graphics g, Pen p, Brush f) {
        // The arc's circle is centred at (18, 13.5) with radius 6; starting at 150° and sweeping
        // 240° leaves the lower 120° open, where the body drawn from y = 14.5 covers it.
        g.DrawArc(p, 12, 7.5f, 12, 12, 150, 240);     // shackle
        using GraphicsPath body = RoundedRect(10, 14.5f, 16, 12.5f, 3);
        g.FillPath(f, body);
    }

    static void DrawVolumes(Graphics g, Pen p) {
        // Each plate is a diamond shifted 4.5 units lower than the one above; i = 0 is the top
        // plate and is drawn last.
        for (int i = 2; i >= 0; i--) {
            float dy = i * 4.5f;
            var pts = new[] { new PointF(18, 10 + dy), new PointF(27, 15.5f + dy),
                              new PointF(18, 21 + dy), new PointF(9, 15.5f + dy) };
            g.DrawPolygon(p, pts);
        }
    }

    internal static void DrawGear(Graphics g, Pen p, Color baseColor) {
        // 8 teeth, 45 deg apart, offset by 22.5 deg
        for (int i = 0; i < 8; i++) {
            // i = 0 gives π/8 (22.5°), so no tooth sits exactly on an axis.
            double a = i * Math.PI / 4 + Math.PI / 8;
            // Teeth run from radius 7.5 to 12.5 and cross the ring, which has radius 8.5.
            float x1 = 18 + 7.5f * (float)Math.Cos(a), y1 = 18 + 7.5f * (float)Math.Sin(a);
            float x2 = 18 + 12.5f * (float)Math.Cos(a), y2 = 18 + 12.5f * (float)Math.Sin(a);
            g.DrawLine(p, x1, y1, x2, y2);
        }
        g.DrawEllipse(p, 9.5f, 9.5f, 17, 17);                 // ring
        using var hole = new SolidBrush(baseColor);
        g.FillEllipse(hole, 15.5f, 15.5f, 5, 5);              // center bore
    }

    static void DrawPerson(Graphics g, Brush f) {
        g.FillEllipse(f, 13.5f, 9, 9, 9);                 // head
        using var body = new GraphicsPath();              // shoulders: half disc
        // GDI+ angles run clockwise with y pointing down, so 180° to 360° is the upper half of the
        // ellipse; filling closes it along the chord at y = 27.5.
        body.AddArc(9.5f, 20, 17, 15, 180, 180);
        g.FillPath(f, body);
    }

    static void DrawChat(Graphics g, Pen p, Brush f) {
        using GraphicsPath bubble = RoundedRect(8.5f, 9.5f, 19, 13.5f, 3.5f);
        g.FillPath(f, bubble);
        // The bubble's bottom edge is at y = 23, so a tail starting at y = 22 overlaps it by one
        // unit and leaves no seam.
        var tail = new[] { new PointF(14, 22), new PointF(20, 22), new PointF(13.5f, 28) };
        g.FillPolygon(f, tail);
    }

    /// <summary>
    /// r must not exceed half of w or h, or the corner arcs overlap.
    /// </summary>
    internal static GraphicsPath RoundedRect(float x, float y, float w, float h, float r) {
        var path = new GraphicsPath();
        float d = r * 2;
        path.AddArc(x, y, d, d, 180, 90);
        path.AddArc(x + w - d, y, d, d, 270, 90);
        path.AddArc(x + w - d, y + h - d, d, d, 0, 90);
        path.AddArc(x, y + h - d, d, d, 90, 90);
        // AddArc joins each arc to the previous one with a straight edge; CloseFigure adds the
        // last edge, the left side.
        path.CloseFigure();
        return path;
    }
}
