/*
 * Captures the given dock windows into one bitmap and shows it in a transparent, click-through
 * window that never takes focus. Open renders each window's content at the owner's DPI and
 * composes the results at their relative positions. It sizes the preview to the union of the
 * current bounds and the bounds at maxFactor, cut to the screen, so every scale up to that factor
 * fits. Callers then set Factor as the drag moves, and the picture is never re-rendered.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CompanionDock;

// A non-interactive picture of the dock windows, scaled about an anchor while a resize is dragged.
internal sealed class DockResizePreview : Window, ILayered
{
    /// <summary>
    /// Shared by the image's RenderTransform and Factor, so setting Factor rescales the picture.
    /// </summary>
    private readonly ScaleTransform scale;

    private DockResizePreview(BitmapSource picture, Rect pictureAt, Point anchor, Rect window)
    {
        Title = "Dock resize preview";
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = Layering.Front;
        ShowInTaskbar = false;
        ShowActivated = false;
        ResizeMode = ResizeMode.NoResize;
        IsHitTestVisible = false;
        Layering.Track(this);
        Left = window.X;
        Top = window.Y;
        Width = window.Width;
        Height = window.Height;
        // The centre is given in the image's own coordinates, so the picture's top-left is
        // subtracted from the anchor.
        scale = new ScaleTransform(1, 1, anchor.X - pictureAt.X, anchor.Y - pictureAt.Y);
        var image = new Image
        {
            Source = picture,
            Width = pictureAt.Width,
            Height = pictureAt.Height,
            Stretch = Stretch.Fill,
            RenderTransform = scale
        };
        RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
        var canvas = new Canvas();
        // Places the picture relative to the preview window, whose bounds can extend beyond the
        // picture on any side.
        Canvas.SetLeft(image, pictureAt.X - window.X);
        Canvas.SetTop(image, pictureAt.Y - window.Y);
        canvas.Children.Add(image);
        Content = canvas;
        // Click-through is applied once the native window handle exists.
        SourceInitialized += (_, _) => Native.ClickThrough(this);
    }

    /// <summary>Uniform scale of the picture about the anchor.</summary>
    public double Factor
    {
        get => scale.ScaleX;
        set => scale.ScaleX = scale.ScaleY = value;
    }

    public static DockResizePreview Open(Window owner, IReadOnlyList<Window> windows,
        Point anchor, double maxFactor, Rect screen)
    {
        // Windows with no size or with non-visual content are skipped; Aggregate throws if none
        // remain.
        var visuals = windows.Where(w => w.ActualWidth > 0 && w.ActualHeight > 0
            && w.Content is Visual).ToList();
        Rect window = visuals.Select(w => new Rect(w.Left, w.Top, w.ActualWidth, w.ActualHeight))
            .Aggregate(Rect.Union);
        DpiScale dpi = VisualTreeHelper.GetDpi(owner);
        var content = new DrawingVisual();
        using (DrawingContext drawing = content.RenderOpen())
            foreach (Window visual in visuals)
            {
                // Pixel sizes round up and never fall below 1, and the DPI matches that scale so
                // the bitmap keeps the window's size in device-independent units.
                var bitmap = new RenderTargetBitmap(Math.Max(1, (int)Math.Ceiling(visual.ActualWidth
                    * dpi.DpiScaleX)), Math.Max(1, (int)Math.Ceiling(visual.ActualHeight
                    * dpi.DpiScaleY)), 96 * dpi.DpiScaleX, 96 * dpi.DpiScaleY,
                    PixelFormats.Pbgra32);
                // Each window's own content is rendered as it is currently displayed.
                bitmap.Render((Visual)visual.Content);
                drawing.DrawImage(bitmap, new Rect(visual.Left - window.X, visual.Top - window.Y,
                    visual.ActualWidth, visual.ActualHeight));
            }
        var picture = new RenderTargetBitmap(Math.Max(1, (int)Math.Ceiling(window.Width * dpi.DpiScaleX)),
            Math.Max(1, (int)Math.Ceiling(window.Height * dpi.DpiScaleY)),
            96 * dpi.DpiScaleX, 96 * dpi.DpiScaleY, PixelFormats.Pbgra32);
        picture.Render(content);
        picture.Freeze();
        // Both axes scale the current bounds about the anchor; for example, anchor x 500, window x
        // 300 and factor 2 give a left edge of 100.
        Rect largest = new(anchor.X + (window.X - anchor.X) * maxFactor,
            anchor.Y - (anchor.Y - window.Y) * maxFactor, window.Width * maxFactor,
            window.Height * maxFactor);
        Rect covered = Rect.Union(window, largest);
        covered.Intersect(screen);
        // When the bounds miss the screen entirely, the preview falls back to the current bounds.
        if (covered.IsEmpty)
            covered = window;
        var preview = new DockResizePreview(picture, window, anchor, covered) { Owner = owner };
        preview.Show();
        return preview;
    }
}
