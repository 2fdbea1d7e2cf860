/*
 * Renders one chooser thumbnail per design key, draws it with the dock's own DockPaint helpers and
 * caches the frozen result. Arcade designs other than astra-mini get the whole 471 by 369 cabinet
 * card fitted and centered, with base, both cabinets and the resting spring. Every other design
 * gets one image, fitted by its visible pixels. DockPaint.Uncached is raised for the drawing so
 * images load through Catalog.Fresh, and the bitmap is rasterized at the largest monitor scale.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CompanionDock;

/// <summary>Chooser thumbnails are rendered by the same drawing code as the dock.</summary>
internal static class DockThumbnails
{
    public const double Width = 222;
    public const double Height = 128;
    static readonly Dictionary<string, BitmapSource> Cache = [];

    public static BitmapSource For(DockDesign d)
    {
        if (Cache.TryGetValue(d.Key, out var cached)) return cached;
        // Never below 1; at scale 1.5 the bitmap is 333 by 192 pixels but its 144 DPI keeps it 222
        // by 128 DIPs.
        var scale = Math.Max(1.0, Native.MaxMonitorScale());
        var visual = new DrawingVisual();
        RenderOptions.SetBitmapScalingMode(visual, BitmapScalingMode.HighQuality);
        DockPaint.Uncached = true;
        try
        {
            using var dc = visual.RenderOpen();
            if (d.Arcade && d.Key != "astra-mini")
            {
                // The complete cabinet artwork keeps its physical aspect; a thumbnail must not slice it into a different product.
                var cardScale = Math.Min(Width / 471, Height / 369);
                // Example: cardScale is Min(0.471, 0.347) = 0.347, so the card is about 163 wide
                // and is centered with about 29 on each side and no vertical margin.
                dc.PushTransform(new TranslateTransform((Width - 471 * cardScale) / 2, (Height - 369 * cardScale) / 2));
                dc.PushTransform(new ScaleTransform(cardScale, cardScale));
                dc.PushTransform(new TranslateTransform(15.5, 10.8));
                // Image sizes are requested in device pixels, so the card scale and the monitor
                // scale are multiplied.
                var thumbScale = cardScale * scale;
                var s = d.Cabinet;
                dc.DrawImage(DockPaint.Image(s.Base + ".png", 471 * thumbScale), DockPaint.R(DockDesign.ArcadeBaseRect));
                DockPaint.Trimmed(dc, s.Left + ".png", DockPaint.R(DockDesign.Cabinets[0]), thumbScale);
                DockPaint.Trimmed(dc, s.Right + ".png", DockPaint.R(DockDesign.Cabinets[1]), thumbScale);
                // The launcher is shown at rest.
                DockPaint.Spring(dc, (0, 0), thumbScale, s.Spring + ".png");
                dc.Pop();
                dc.Pop();
                dc.Pop();
            }
            else
            {
                var resource = (d.Key == "astra-mini" ? "dock-astra-solo-mini" : d.Resource) + ".png";
                // Measure the displayed pixels rather than the file's shape: companion PNGs keep a transparent border,
                // and sizing from it would draw a small companion.
                var path = PackAssets.Resolve(resource);
                var box = Catalog.VisibleBounds(path, 26);
                // VisibleBounds is a fraction of the image, so times the file's aspect it gives
                // the visible pixels' ratio; ratio 2 yields 222 by 111, ratio 1 yields 128 by 128.
                var ratio = box.W * Catalog.AspectOf(path) / box.H;
                var w = Math.Min(Width, Height * ratio);
                var h = w / ratio;
                DockPaint.Trimmed(dc, resource, new Rect((Width - w) / 2, (Height - h) / 2, w, h), scale);
            }
        }
        finally
        {
            // Reset even when a load throws, or later drawing on this thread would keep skipping
            // the cache.
            DockPaint.Uncached = false;
        }
        var bitmap = new RenderTargetBitmap((int)(Width * scale), (int)(Height * scale), 96 * scale, 96 * scale, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        bitmap.Freeze();
        // Entries are never replaced, so a design keeps its first thumbnail.
        Cache[d.Key] = bitmap;
        return bitmap;
    }
}
