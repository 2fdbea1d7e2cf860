/*
 * Drawing helpers for the dock. Callers give positions bottom-up, and R, P and Text mirror them
 * against 365.2 into WPF's top-down space. Images are fetched cached or fresh depending on a
 * per-thread flag, and Trimmed draws only the visible part of an image. Glow and Silhouette render
 * an effect into a padded bitmap once and reuse it for the same image. Flight, Sprite and Spring
 * compose animated frames from these pieces.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CompanionDock;

internal static class DockPaint
{
    /// <summary>
    /// Per thread, so raising it while a thumbnail renders does not change image loading for
    /// drawing on other threads.
    /// </summary>
    [ThreadStatic] internal static bool Uncached;
    public static readonly Color Pink = Color.FromRgb(255, 45, 85), Orange = Color.FromRgb(255, 149, 0), Green = Color.FromRgb(52, 199, 89);
    /// <summary>
    /// An almost invisible fill: black at alpha 4 of 255.
    /// </summary>
    public static readonly Brush Catch = Brush(Colors.Black, 4 / 255.0);
    static readonly string[] FlightBirds = ["red", "orange", "yellow", "green", "pink"];

    public static Brush Brush(Color c, double alpha)
    {
        // Alpha is clamped to 0..1 and rounded, so 0.5 becomes 128; the brush is frozen.
        var brush = new SolidColorBrush(Color.FromArgb((byte)Math.Round(Math.Clamp(alpha, 0, 1) * 255), c.R, c.G, c.B));
        brush.Freeze();
        return brush;
    }

    public static Rect R(Box b)
    {
        // A negative width or height is normalized by moving the origin. Box(10, 20, 30, -5)
        // becomes (10, 15, 30, 5), then Rect(10, 345.2, 30, 5).
        if (b.W < 0) b = new(b.X + b.W, b.Y, -b.W, b.H);
        if (b.H < 0) b = new(b.X, b.Y + b.H, b.W, -b.H);
        return new(b.X, DockDesign.Height - b.Y - b.H, b.W, b.H);
    }

    public static Point P(double x, double y) => new(x, DockDesign.Height - y);

    /// <summary>
    /// Pixels per dip come from the visual's DPI, and an explicit weight overrides the bold flag.
    /// </summary>
    public static FormattedText Format(Visual visual, string text, double size, bool bold, Brush brush, FontWeight? weight = null)
        => new(text, System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal, weight ?? (bold ? FontWeights.Bold : FontWeights.Normal), FontStretches.Normal),
            size, brush, VisualTreeHelper.GetDpi(visual).PixelsPerDip);

    /// <summary>Places text by its bottom edge in the dock's bottom-up coordinates.</summary>
    public static void Text(DrawingContext dc, Visual visual, string text, double x, double y, double size, bool bold, Brush brush, FontWeight? weight = null)
    {
        var formatted = Format(visual, text, size, bold, brush, weight);
        // The y given is the text's bottom edge, so the measured height is subtracted after
        // mirroring.
        dc.DrawText(formatted, new(x, DockDesign.Height - y - formatted.Height));
    }

    public static void Oval(DrawingContext dc, Brush? fill, Pen? pen, Box b)
    {
        var r = R(b);
        dc.DrawEllipse(fill, pen, new(r.X + r.Width / 2, r.Y + r.Height / 2), r.Width / 2, r.Height / 2);
    }

    public static Geometry Polygon(params (double X, double Y)[] points)
    {
        // With no points there is no start point, so an empty geometry is returned.
        if (points.Length == 0) return Geometry.Empty;
        var geometry = new StreamGeometry();
        using (var c = geometry.Open())
        {
            // The figure is closed and filled, its points converted through P.
            c.BeginFigure(P(points[0].X, points[0].Y), true, true);
            c.PolyLineTo(points.Skip(1).Select(p => P(p.X, p.Y)).ToList(), true, false);
        }
        geometry.Freeze();
        return geometry;
    }

    public static BitmapSource Image(string resource, double displayDip)
        => Uncached ? Catalog.Fresh(resource, displayDip) : Catalog.Resource(resource, displayDip);

    /// <summary>Draws the visible part of a resource (optionally a fraction of it) into the destination rectangle.</summary>
    public static void Trimmed(DrawingContext dc, string resource, Rect dest, double unitDip, Box? slice = null)
    {
        // The visible bounds are fractions of the image. A slice picks a fraction of that area;
        // with no slice, the whole visible area is used.
        var visible = Catalog.VisibleBounds(PackAssets.Resolve(resource), 26);
        var part = slice ?? new Box(0, 0, 1, 1);
        var crop = new Box(visible.X + part.X * visible.W, visible.Y + part.Y * visible.H, part.W * visible.W, part.H * visible.H);
        // Each axis is scaled on its own so the crop fills dest, even if their aspects differ.
        // Example: crop width 0.8, dest width 100 → scale 125.
        var scaleX = dest.Width / crop.W;
        var scaleY = dest.Height / crop.H;
        dc.PushClip(new RectangleGeometry(dest));
        // The whole image is drawn at that scale, shifted so the crop lands on dest, and the clip
        // hides the rest. The image is requested at the drawn size times unitDip.
        dc.DrawImage(Image(resource, scaleX * unitDip), new Rect(dest.X - crop.X * scaleX, dest.Y - crop.Y * scaleY, scaleX, scaleY));
        dc.Pop();
    }

    internal static int Glows { get; private set; }

    /// <summary>Each cast glow is rendered once per image into a padded buffer and reused afterwards.</summary>
    static readonly ConditionalWeakTable<BitmapSource, Tuple<BitmapSource, double>> glows = new();

    public static (BitmapSource Image, double LeftTop) Glow(BitmapSource image, double drawnSize)
    {
        // The cache key is only the image instance, so a later call with a different drawnSize
        // gets the first buffer. Entries go away with the image.
        if (image is null) return (null!, 1);
        if (glows.TryGetValue(image, out var cached)) return (cached.Item1, cached.Item2);
        // r is source pixels per drawn unit, and the margin of 10r keeps the 10r blur inside the
        // buffer.
        var r = image.PixelWidth / Math.Max(1, drawnSize);
        var margin = Math.Ceiling(5 * r * 2);
        var width = image.PixelWidth + 2 * margin;
        var height = image.PixelHeight + 2 * margin;
        var visual = new DrawingVisual { Effect = new System.Windows.Media.Effects.DropShadowEffect { Color = Color.FromRgb(50, 173, 230), ShadowDepth = 0, BlurRadius = 10 * r, Opacity = 0.8, RenderingBias = System.Windows.Media.Effects.RenderingBias.Quality } };
        using (var dc = visual.RenderOpen()) dc.DrawImage(image, new Rect(margin, margin, image.PixelWidth, image.PixelHeight));
        var buffer = new RenderTargetBitmap((int)width, (int)height, 96, 96, PixelFormats.Pbgra32);
        buffer.Render(visual);
        buffer.Freeze();
        // Example: a 200-pixel image drawn at 100 gives r = 2, margin 20, a 240 by 240 buffer, and
        // a returned ratio of 1.2.
        var sizeRatio = Math.Max(width / image.PixelWidth, height / image.PixelHeight);
        Glows++;
        glows.AddOrUpdate(image, Tuple.Create<BitmapSource, double>(buffer, sizeRatio));
        return (buffer, sizeRatio);
    }

    internal static int Silhouettes { get; private set; }

    /// <summary>Mask-blur of the image's own alpha in a given color. Cached per image/color/radius: the dock asks once per outline, not per frame.</summary>
    static readonly ConditionalWeakTable<BitmapSource, Dictionary<(Color, double), (BitmapSource, double)>> silhouettes = new();

    public static (BitmapSource Image, double LeftTop) Silhouette(BitmapSource image, Color color, double radius)
    {
        // Rendering happens outside the lock, and only the lookup and the store lock the per-image
        // table.
        var layers = silhouettes.GetOrCreateValue(image);
        lock (layers)
            if (layers.TryGetValue((color, radius), out var cached)) return cached;
        // The margin is 2.5 times the radius, and the blur uses twice the radius; radius 4 gives a
        // margin of 10 and a blur of 8.
        var margin = Math.Ceiling(radius * 2.5);
        var width = (int)(image.PixelWidth + 2 * margin);
        var height = (int)(image.PixelHeight + 2 * margin);
        // mask-blur = fill color clipped by the blurred alpha
        var visual = new DrawingVisual
        {
            Effect = new System.Windows.Media.Effects.BlurEffect { Radius = radius * 2, KernelType = System.Windows.Media.Effects.KernelType.Gaussian, RenderingBias = System.Windows.Media.Effects.RenderingBias.Quality },
        };
        using (var dc = visual.RenderOpen())
        {
            // The image, stretched over the fill rectangle, masks it by its alpha, and the blur
            // then softens the filled shape.
            dc.PushOpacityMask(new ImageBrush(image) { Stretch = Stretch.Fill });
            dc.DrawRectangle(new SolidColorBrush(color), null, new Rect(margin, margin, image.PixelWidth, image.PixelHeight));
            dc.Pop();
        }
        var buffer = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        buffer.Render(visual);
        buffer.Freeze();
        Silhouettes++;
        lock (layers) layers[(color, radius)] = (buffer, margin);
        return (buffer, margin);
    }

    /// <summary>Each cast is five birds riding one arc, launched 40 ms apart; each ends in an impact burst at the target.</summary>
    public static void Flight(DrawingContext dc, Point from, Point to, double size, double age)
    {
        for (var i = 0; i < 5; i++)
        {
            // Bird i starts 0.04i s late and flies 0.72 s; the image is chosen by progress: launch
            // below 0.3, cruise below 0.65, then dive.
            var p = (age - i * .04) / .72;
            if (p is >= 0 and < 1)
            {
                var (cx, cy) = CastArtwork.Flight((from.X, from.Y), (to.X, to.Y), p);
                var phase = p < .3 ? "launch" : p < .65 ? "cruise" : "dive";
                Sprite(dc, Catalog.Bird(FlightBirds[i], phase, size), new(cx, cy), size, size, 0,
                    CastArtwork.Keyframes(p, [0, .25, 1], [.35, 1, .75]),
                    CastArtwork.Keyframes(p, [0, .08, .85, 1], [0, 1, 1, 0]));
            }
            // Each bird's impact starts at 0.68 + 0.04i s and lasts 0.3 s. Bird 4's impact ends at
            // 1.14 s, the last drawing of a cast.
            p = (age - .68 - i * .04) / .3;
            if (p is >= 0 and < 1)
                Sprite(dc, Catalog.Bird(FlightBirds[i], "impact", size * 1.3), to, size * 1.3, size * 1.3, 0,
                    .5 + .65 * p, CastArtwork.Keyframes(p, [0, .1, .5, 1], [0, 1, 1, 0]));
        }
    }

    /// <summary>Draws an image fitted into w by h, centered on the given point, rotated, scaled and faded.</summary>
    public static void Sprite(DrawingContext dc, ImageSource image, Point center, double w, double h, double rotation, double scale, double opacity)
    {
        if (opacity <= 0 || scale <= 0) return;
        // The image is fitted inside w by h with its aspect kept; a 2:1 image in 40 by 40 is 40 by
        // 20. The small minimum avoids dividing by a zero height.
        var aspect = image.Width / Math.Max(1e-6, image.Height);
        var width = Math.Min(w, h * aspect);
        var height = width / aspect;
        // Translate is pushed first, so rotation and scaling act around the center. Rotation
        // arrives in radians, and each of the four pushes is popped.
        dc.PushTransform(new TranslateTransform(center.X, center.Y));
        dc.PushTransform(new RotateTransform(rotation * 180 / Math.PI));
        dc.PushTransform(new ScaleTransform(scale, scale));
        dc.PushOpacity(Math.Clamp(opacity, 0, 1));
        dc.DrawImage(image, new Rect(-width / 2, -height / 2, width, height));
        dc.Pop();
        dc.Pop();
        dc.Pop();
        dc.Pop();
    }

    /// <summary>Draws the spring launcher in three bands: a fixed base, a middle band that stretches and
    /// shears with the offset, and a top that moves with it.</summary>
    public static void Spring(DrawingContext dc, (double X, double Y) o, double unitDip, string toy = "dock-spring-toy.png")
    {
        Trimmed(dc, toy, R(new(319, 157, 104, 24)), unitDip, new Box(0, .84, 1, .16));
        // The middle band is drawn above the matrix origin (371, 184.2), the base's top edge, so
        // its bottom stays put. Its top shifts by o.X and rises by o.Y, meeting the top band. The
        // 0.3 stretch floor matches the -32.5 limit on the top band's offset.
        dc.PushTransform(new MatrixTransform(1, 0, -o.X / 46.5, Math.Max(.3, 1 + o.Y / 46.5), 371, 184.2));
        Trimmed(dc, toy, new Rect(-52, -46.5, 104, 46.5), unitDip, new Box(0, .52, 1, .32));
        dc.Pop();
        Trimmed(dc, toy, R(new(319 + o.X, 227.5 + Math.Max(-32.5, o.Y), 104, 75.5)), unitDip, new Box(0, 0, 1, .52));
    }

}
