/*
 * Loads the embedded images once, when the class is first touched, and draws them scaled to fit a
 * rectangle. Resources are read from the assembly under names prefixed with "MidaVel.". A missing
 * one throws during type initialization, which makes every later use of the class fail. The drop
 * icon switches bitmaps by physical pixel size; the compress icon is recolored to a single solid
 * color.
 */
using System.IO;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace MidaVel;

internal static class AppBranding
{
    public const string Name = "解压";
    public static readonly Bitmap Logo = LoadLogo();
    public static readonly Icon WindowIcon = LoadIcon();
    public static readonly Bitmap DropIcon = LoadBitmap("DropIcon.png");
    private static readonly Bitmap DropIconSmall = LoadBitmap("DropIconSmall.png");
    public static readonly Bitmap CompressIcon = LoadBitmap("CompressIcon.png");

    private static Bitmap LoadLogo() => LoadBitmap("BrandLogo.png");

    private static Bitmap LoadBitmap(string name)
    {
        using var stream = OpenResource(name);
        using var image = Image.FromStream(stream);
        // Copying into a new Bitmap frees the image from its stream, which is disposed on return;
        // GDI+ needs a stream-backed image's stream kept open.
        return new Bitmap(image);
    }

    private static Icon LoadIcon()
    {
        using var stream = OpenResource("App.ico");
        using var icon = new Icon(stream, new Size(32, 32));
        return (Icon)icon.Clone();
    }

    public static void DrawDropIcon(Graphics g, RectangleF bounds)
    {
        // Restoring in finally hands the caller back its own Graphics settings even if drawing
        // throws.
        var state = g.Save();
        try
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
            g.CompositingMode = CompositingMode.SourceOver;
            g.CompositingQuality = CompositingQuality.HighQuality;
            // Converts the larger side from 96-DPI units to device pixels. A 24-unit box at 144
            // DPI is 36 pixels, above 32, so the full-size bitmap is used.
            var physicalSize = Math.Max(bounds.Width, bounds.Height) * g.DpiX / 96F;
            var source = physicalSize <= 32F ? DropIconSmall : DropIcon;
            var target = SquareFit(bounds, source.Width, source.Height);
            g.DrawImage(source, target);
        }
        finally
        {
            g.Restore(state);
        }
    }

    public static void DrawCompressIcon(Graphics g, RectangleF bounds, Color color)
    {
        var state = g.Save();
        try
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
            g.CompositingMode = CompositingMode.SourceOver;
            g.CompositingQuality = CompositingQuality.HighQuality;
            var target = SquareFit(bounds, CompressIcon.Width, CompressIcon.Height);
            using var attributes = new ImageAttributes();
            // The matrix zeroes the source colors, keeps alpha and adds the requested color as a
            // constant, so each pixel becomes that color with its original transparency; color.A
            // is not used.
            attributes.SetColorMatrix(new ColorMatrix(new[]
            {
                new float[] { 0, 0, 0, 0, 0 },
                new float[] { 0, 0, 0, 0, 0 },
                new float[] { 0, 0, 0, 0, 0 },
                new float[] { 0, 0, 0, 1, 0 },
                new float[] { color.R / 255F, color.G / 255F, color.B / 255F, 0, 1 }
            }));
            g.DrawImage(CompressIcon, Rectangle.Round(target), 0, 0,
                CompressIcon.Width, CompressIcon.Height, GraphicsUnit.Pixel, attributes);
        }
        finally
        {
            g.Restore(state);
        }
    }

    /// <summary>
    /// Scales uniformly to fit and then centers. A 64x32 image in a 100x100 box scales by 1.5625 to
    /// 100x50, placed 25 down from the top.
    /// </summary>
    private static RectangleF SquareFit(RectangleF bounds, float sourceWidth, float sourceHeight)
    {
        var scale = Math.Min(bounds.Width / sourceWidth, bounds.Height / sourceHeight);
        var width = sourceWidth * scale;
        var height = sourceHeight * scale;
        return new RectangleF(
            bounds.X + (bounds.Width - width) / 2F,
            bounds.Y + (bounds.Height - height) / 2F,
            width,
            height);
    }

    private static Stream OpenResource(string name)
    {
        return typeof(AppBranding).Assembly.GetManifestResourceStream("MidaVel." + name)
            ?? throw new InvalidOperationException("缺少应用资源：" + name);
    }
}
