/*
 * Renders dock paint into fixed 880 by 732 Pbgra32 byte buffers, turns bitmaps into raw bytes, and
 * compares or saves them as PNG files. It also maps design-unit points to screen pixels to find
 * the top window there, flags text and controls that run past a scroll viewer's width, and polls
 * conditions with a timeout. Shared state comes in through ref parameters built elsewhere. Paint,
 * CountDifferences, SavePixels and ToUnits all assume the same buffer layout: two pixels per
 * design unit, rows top to bottom, four bytes per pixel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Point = System.Windows.Point;
using Size = System.Windows.Size;

namespace CompanionDock;

internal static partial class SelfTest
{
    // The locals that the helpers below share with the test that calls them, passed by ref.
    internal struct SettingsView { public ScrollViewer scroller; public FrameworkElement content; public Window settings; public string output; }
    internal struct PictureFolder { public string output; }
    internal struct DockProbe { public DockWindow dock; public DockWindow haunted; public nint front; }
    internal struct DockFeet { public DockWindow dock; public List<(double X, double Y)> feet; }
    /// <summary>
    /// Builds report lines for two cases: visible labels and controls whose right edge passes the
    /// viewport by more than one unit, and NoWrap labels whose text needs more width than their
    /// box. For example, with a viewport of 300, a right edge at 302 is flagged and one at 300.8 is
    /// not.
    /// </summary>
    private static List<string> Clips(ref SelfTest.SettingsView a)
    {
        // Every right edge below is in a.content's coordinates and is checked against this one
        // width.
        double viewport = a.scroller.ViewportWidth;
        List<string> flagged = new();
        foreach (TextBlock label in AllElements(a.content).OfType<TextBlock>().Where(
            t => t.IsVisible && t.ActualWidth > 0 && !string.IsNullOrEmpty(t.Text)))
        {
            // Translating the top-right corner gives the label's right edge relative to a.content,
            // with margins and transforms between them applied.
            double right = label.TranslatePoint(new Point(label.ActualWidth, 0), a.content).X;
            // A label that does not wrap is cut at its box, so measure what it would need.
            if (label.TextWrapping == TextWrapping.NoWrap)
            {
                // The probe copies only the text and font settings and is never put in a tree, so
                // measuring it gives the single-line width the text needs, free of the label's own
                // box.
                TextBlock probe = new()
                {
                    Text = label.Text, FontSize = label.FontSize,
                    FontFamily = label.FontFamily, FontWeight = label.FontWeight,
                    FontStyle = label.FontStyle,
                };
                probe.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                // One unit of slack absorbs rounding: a need of 121.4 against a 120 box is
                // flagged, 120.8 is not.
                if (probe.DesiredSize.Width > label.ActualWidth + 1)
                    flagged.Add($"'{label.Text}' {probe.DesiredSize.Width:F0}>{label.ActualWidth:F0}");
            }
            if (right > viewport + 1)
                flagged.Add($"'{label.Text}' ends at {right:F0} of {viewport:F0}");
        }
        // TextBlock is not a Control, so labels handled above are not counted again here; any
        // visible Control subclass is checked, not only buttons.
        foreach (System.Windows.Controls.Control button in AllElements(a.content).OfType<System.Windows.Controls.Control>().Where(
            c => c.IsVisible && c.ActualWidth > 0))
        {
            double right = button.TranslatePoint(new Point(button.ActualWidth, 0), a.content).X;
            if (right > viewport + 1)
                flagged.Add($"{button.GetType().Name} '{System.Windows.Automation.AutomationProperties.GetName(button)}' ends at {right:F0} of {viewport:F0}");
        }
        // Identical messages collapse to one, and the report is capped at eight entries.
        return flagged.Distinct().Take(8).ToList();
    }

    // A composited capture of one area, so a reviewer can look at what was measured.
    private static void SaveFrame(string name, FrameworkElement visual,
        Rect area, double scale, ref SelfTest.SettingsView a)
    {
        // The background is painted under the visual so that transparent parts of the capture show
        // that brush rather than empty pixels.
        DrawingVisual drawing = new();
        using (DrawingContext dc = drawing.RenderOpen())
        {
            dc.DrawRectangle(a.settings.Background, null, new Rect(area.Size));
            // An absolute Viewbox crops the visual to the area in its own coordinates, and Fill
            // stretches that crop over a rectangle of the same size at the origin.
            dc.DrawRectangle(new VisualBrush(visual) { Stretch = Stretch.Fill,
                ViewboxUnits = BrushMappingMode.Absolute, Viewbox = area },
                null, new Rect(area.Size));
        }
        // Raising the DPI with the pixel size keeps one unit at scale pixels: an area 100.2 wide
        // at scale 2 gives 201 pixels at 192 DPI.
        RenderTargetBitmap bitmap = new((int)Math.Ceiling(area.Width * scale),
            (int)Math.Ceiling(area.Height * scale), 96 * scale, 96 * scale,
            PixelFormats.Pbgra32);
        bitmap.Render(drawing);
        PngBitmapEncoder encoder = new();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using FileStream stream = File.Create(Path.Combine(a.output, name + ".png"));
        encoder.Save(stream);
    }

    /// <summary>
    /// The other Wait helpers in this class are the same plain delay under other names.
    /// </summary>
    internal static Task Wait(double seconds) => Task.Delay(TimeSpan.FromSeconds(seconds));


    // Button labels, in the order the buttons sit in the launcher.
    internal static List<string> Labels(LauncherWindow l) => l.Buttons.Select(b => b.Label).ToList();

    // What a button's Click is handed; it carries no information of its own.
    internal static RoutedEventArgs ClickArgs() => new(System.Windows.Controls.Primitives.ButtonBase.ClickEvent);

    internal static Task WaitDrag(double seconds) => Task.Delay(TimeSpan.FromSeconds(seconds));

    /// <summary>
    /// Converting to Pbgra32 gives every pixel four premultiplied bytes in B, G, R, A order, with
    /// rows packed top to bottom at a stride of width times four; the other Pixels helpers do the
    /// same.
    /// </summary>
    internal static byte[] PixelsDrag(BitmapSource b)
    {
        FormatConvertedBitmap f = new(b, PixelFormats.Pbgra32, null, 0);
        byte[] p = new byte[f.PixelWidth * f.PixelHeight * 4];
        f.CopyPixels(p, f.PixelWidth * 4, 0);
        return p;
    }

    // The mean of a polygon's points.
    internal static (double X, double Y) Centroid((double X, double Y)[] p) =>
        (p.Average(q => q.X), p.Average(q => q.Y));

    /// <summary>
    /// The doubling transform is pushed before either layer, so everything RevisedPaint draws fills
    /// a bitmap twice its unit size. Back is always painted and Front only when front is true. The
    /// transform is never popped; disposing the context closes it.
    /// </summary>
    internal static DrawingVisual PaintVisual(RevisedDock r,
        Func<DockRegion, double?> age, bool front = true, bool reduced = false)
    {
        DrawingVisual v = new();
        using (DrawingContext c = v.RenderOpen())
        {
            c.PushTransform(new ScaleTransform(2, 2));
            RevisedPaint.Back(c, v, r, age, reduced, 880, null);
            if (front) RevisedPaint.Front(c, v, r, age, reduced, 880, null);
        }
        return v;
    }

    internal static byte[] Paint(RevisedDock r,
        Func<DockRegion, double?> age, bool front = true, bool reduced = false)
    {
        // At 96 DPI one device-independent unit is one pixel, so with the doubled drawing each
        // design unit covers two pixels.
        RenderTargetBitmap bitmap = new(880, 732, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(PaintVisual(r, age, front, reduced));
        // 880 × 732 × 4 is 2,576,640 bytes, copied at a stride of 3,520.
        byte[] px = new byte[880 * 732 * 4];
        bitmap.CopyPixels(px, 880 * 4, 0);
        return px;
    }

    /// <summary>
    /// Halves pixel coordinates and flips y so that it grows upward: pixel (100, 0) becomes (50,
    /// 365.2), and pixel (0, 732) becomes (0, -0.8).
    /// </summary>
    internal static (double X, double Y) ToUnits(int x, int y)
        => (x / 2.0, DockDesign.Height - y / 2.0);

    /// <summary>
    /// The buffer must match Paint's layout; a shorter one makes BitmapSource.Create throw.
    /// </summary>
    private static void SavePixels(byte[] px, string name, ref SelfTest.PictureFolder a)
    {
        BitmapSource b = BitmapSource.Create(880, 732, 96, 96,
            PixelFormats.Pbgra32, null, px, 880 * 4);
        using FileStream f = File.Create(Path.Combine(a.output, name + ".png"));
        PngBitmapEncoder e = new();
        e.Frames.Add(BitmapFrame.Create(b));
        e.Save(f);
    }

    /// <summary>
    /// The sequence is enumerated six times, so a lazy source runs again each time. An empty one
    /// throws from Min. For points (1,2) and (4,7), the values passed are 1, 2, 3 and 5.
    /// </summary>
    internal static Box Bounds(IEnumerable<(double X, double Y)> p) => new(
        p.Min(q => q.X), p.Min(q => q.Y),
        p.Max(q => q.X) - p.Min(q => q.X), p.Max(q => q.Y) - p.Min(q => q.Y));

    internal static Task WaitForeground(double seconds) => Task.Delay(TimeSpan.FromSeconds(seconds));
    internal static bool NearForeground(double a, double b, double e) => Math.Abs(a - b) <= e;

    // The mean of a polygon's points: a point inside a convex gem, enough here.
    internal static (double X, double Y) CentroidForeground((double X, double Y)[] p)
        => (p.Average(q => q.X), p.Average(q => q.Y));

    internal static byte[] PixelsForeground(BitmapSource b)
    {
        FormatConvertedBitmap f = new(b, PixelFormats.Pbgra32, null, 0);
        byte[] p = new byte[f.PixelWidth * f.PixelHeight * 4];
        f.CopyPixels(p, f.PixelWidth * 4, 0);
        return p;
    }

    // How many pixels of two renders differ clearly inside the stated area,
    // and how many outside it, with the area in design units.
    internal static (int Inside, int Outside) CountDifferences(byte[] a, byte[] b,
        int w, int h, double unitHeight, Box area)
    {
        // Unequal lengths return int.MaxValue for both counts, so any limit a caller sets fails.
        int inside = 0, outside = 0;
        if (a.Length != b.Length) return (int.MaxValue, int.MaxValue);
        for (int i = 0; i < a.Length; i += 4)
        {
            // A pixel counts when any channel moves by more than 24: 100 against 124 does not
            // count, 100 against 125 does.
            bool differs = Math.Abs(a[i] - b[i]) > 24
                || Math.Abs(a[i + 1] - b[i + 1]) > 24
                || Math.Abs(a[i + 2] - b[i + 2]) > 24
                || Math.Abs(a[i + 3] - b[i + 3]) > 24;
            if (!differs) continue;
            // The pixel's column is taken at its centre and scaled onto 0 to 440. At w = 880,
            // column 100 gives 50.25. The row is flipped the same way, so row 0 with unitHeight
            // 365.2 and h = 732 lands near 364.95.
            double x = (i / 4 % w + .5) / w * DockDesign.Units;
            double y = unitHeight - (i / 4 / w + .5) / h * unitHeight;
            if (area.Contains(x, y)) inside++;
            else outside++;
        }
        return (inside, outside);
    }

    internal static Task WaitShade(double seconds) => Task.Delay(TimeSpan.FromSeconds(seconds));

    internal static bool NearShade(double a, double b, double e) => Math.Abs(a - b) <= e;

    /// <summary>
    /// Scans rows from the top and returns the first one holding any pixel with alpha of at least
    /// 26. It returns -1 when there is none, and also for an empty bitmap.
    /// </summary>
    internal static int FirstOpaqueRow(BitmapSource b)
    {
        FormatConvertedBitmap f = new(b, PixelFormats.Pbgra32, null, 0);
        int w = f.PixelWidth, h = f.PixelHeight;
        byte[] p = new byte[w * h * 4];
        f.CopyPixels(p, w * 4, 0);
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                if (p[(y * w + x) * 4 + 3] >= 26) return y;
        return -1;
    }

    /// <summary>
    /// Flips y from UnitHeight and multiplies by Scale before converting to screen coordinates,
    /// which are then truncated. With Scale 2 and UnitHeight 365.2, the point (10, 5) maps to dock
    /// pixels (20, 720.4).
    /// </summary>
    private static nint WindowAt(double x, double y, ref SelfTest.DockProbe a)
    {
        Point p = a.dock.PointToScreen(
            new Point(x * a.dock.Scale, (a.dock.Design.UnitHeight - y) * a.dock.Scale));
        return Native.TopWindowAt((int)p.X, (int)p.Y);
    }

    // Where the window under a point disagrees with a toy's shape: its middle
    // must hit the front window, corners off its body must not.
    private static List<string> PickFailures(bool middles, ref SelfTest.DockProbe a)
    {
        // ToyFrame(...)!.Value throws if a toy has no frame, so both regions must have one before
        // this runs.
        List<string> fail = new();
        foreach ((string name, (double X, double Y)[] foreground, Box r) in new[]
        {
            ("hourglass", CandyForeground.Hourglass,
                a.dock.Design.ToyFrame(DockRegion.Reminder)!.Value),
            ("chest", CandyForeground.Chest,
                a.dock.Design.ToyFrame(DockRegion.Clipboard)!.Value),
        })
        {
            // The body's middle, where shape alone decides.
            if (middles)
            {
                (double X, double Y) m = (foreground.Average(p => p.X), foreground.Average(p => p.Y));
                // The middle is the mean of the polygon's points, and it must resolve to the front
                // window.
                if (WindowAt(m.X, m.Y, ref a) != a.front) fail.Add(name + " middle");
            }
            // Its four corners, inside the bounding box but possibly off the body.
            foreach ((double X, double Y) in new[]
            {
                (r.X + 2, r.Y + 2), (r.MaxX - 2, r.Y + 2),
                (r.X + 2, r.MaxY - 2), (r.MaxX - 2, r.MaxY - 2),
            })
            {
                // A corner that still lies on the body is skipped.
                if (RevisedDock.Inside(foreground, X, Y)) continue;
                // Corners are inset two units from the frame, and only those off the body are
                // tested; each of them must not hit the front window.
                if (WindowAt(X, Y, ref a) == a.front) fail.Add($"{name} corner {X:F0},{Y:F0}");
            }
        }
        return fail;
    }

    // The top window at the middle of a box in the haunted dock.
    private static nint WindowOver(Box b, ref SelfTest.DockProbe a)
    {
        // Uses the same flip and scale as WindowAt, but against the haunted dock and at the box's
        // middle.
        Point p = a.haunted.PointToScreen(
            new Point(b.MidX * a.haunted.Scale, (a.haunted.Design.UnitHeight - b.MidY) * a.haunted.Scale));
        return Native.TopWindowAt((int)p.X, (int)p.Y);
    }

    internal static Task WaitPress(double seconds) => Task.Delay(TimeSpan.FromSeconds(seconds));

    internal static Task WaitSky(double seconds) => Task.Delay(TimeSpan.FromSeconds(seconds));

    /// <summary>
    /// The condition is checked before the clock, so a condition that already holds returns true
    /// even for zero seconds. Otherwise it polls about every 10 ms and returns false on the first
    /// failing check after the time is past. Awaiting resumes on the caller's context, so done can
    /// read UI state.
    /// </summary>
    internal static async Task<bool> Until(Func<bool> done, double seconds)
    {
        System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
        while (!done())
        {
            if (clock.Elapsed.TotalSeconds > seconds) return false;
            await Task.Delay(10);
        }
        return true;
    }

    internal static byte[] PixelsPreview(BitmapSource b)
    {
        FormatConvertedBitmap f = new(b, PixelFormats.Pbgra32, null, 0);
        byte[] p = new byte[f.PixelWidth * f.PixelHeight * 4];
        f.CopyPixels(p, f.PixelWidth * 4, 0);
        return p;
    }

    /// <summary>
    /// Plain Euclidean distance: (0,0) to (3,4) gives 5.
    /// </summary>
    internal static double Distance((double X, double Y) a, (double X, double Y) b)
        => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

    // Menu item headers in order, headers that are not text as empty strings.
    internal static List<string> Headers(ContextMenu m)
        => m.Items.OfType<MenuItem>().Select(i => i.Header as string ?? "").ToList();

    // How many PNG frames the folder of an id and sub-folder holds.
    internal static int FrameCount(string id, string sub)
    {
        // A missing folder yields 0 instead of throwing, and only .png files directly in the
        // folder are counted.
        string d = SidekickHost.Folder(id, sub);
        return Directory.Exists(d)
            ? Directory.EnumerateFiles(d, "*.png").Count() : 0;
    }

    // A rider is docked here and visible, clear of every foot, and no wider than its side.
    private static bool Rides(SidekickWindow w, ref SelfTest.DockFeet a) =>
        ReferenceEquals(w.DockedOn, a.dock) && w.IsVisible
        && w.DockPoint is var p && p.HasValue
        && a.feet.All(f => Distance(f, p.Value) > 55)
        && w.Width <= 100 * a.dock.Scale + .5;

    internal static Task WaitSendback(double seconds) => Task.Delay(TimeSpan.FromSeconds(seconds));

    /// <summary>
    /// Polls exactly like Until.
    /// </summary>
    internal static async Task<bool> UntilSendback(Func<bool> done, double seconds)
    {
        System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
        while (!done())
        {
            if (clock.Elapsed.TotalSeconds > seconds) return false;
            await Task.Delay(10);
        }
        return true;
    }

    internal static byte[] PixelsVisual(BitmapSource b)
    {
        FormatConvertedBitmap f = new(b, PixelFormats.Pbgra32, null, 0);
        byte[] p = new byte[f.PixelWidth * f.PixelHeight * 4];
        f.CopyPixels(p, f.PixelWidth * 4, 0);
        return p;
    }

    // The screen column of a window's middle, in device pixels.
    internal static int ScreenColumn(CompanionWindow w) => (int)Math.Round(
        (w.Left + w.Width / 2.0) * VisualTreeHelper.GetDpi(w).DpiScaleX);

    internal static Task WaitWeb(double seconds) => Task.Delay(TimeSpan.FromSeconds(seconds));

    // The entry of a menu with a given header, if any.
    internal static MenuItem? ItemWeb(ItemsControl menu, string header)
        => menu.Items.OfType<MenuItem>().FirstOrDefault(i => i.Header as string == header);

    internal static byte[] PixelsWind(BitmapSource b)
    {
        FormatConvertedBitmap f = new(b, PixelFormats.Pbgra32, null, 0);
        byte[] p = new byte[f.PixelWidth * f.PixelHeight * 4];
        f.CopyPixels(p, f.PixelWidth * 4, 0);
        return p;
    }

    internal static Task WaitWind(double seconds) => Task.Delay(TimeSpan.FromSeconds(seconds));

    internal static async Task<bool> UntilWind(Func<bool> done, double seconds)
    {
        System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
        while (!done())
        {
            if (clock.Elapsed.TotalSeconds > seconds) return false;
            await Task.Delay(10);
        }
        return true;
    }

    /// <summary>
    /// Only string headers can match, and the first match wins; it returns null when nothing
    /// matches.
    /// </summary>
    internal static MenuItem? ItemWind(ItemsControl menu, string header)
        => menu.Items.OfType<MenuItem>().FirstOrDefault(i => i.Header as string == header);

    /// <summary>
    /// Raising ClickEvent on the item runs its Click handlers without opening the menu; a null item
    /// does nothing.
    /// </summary>
    internal static void ClickWind(MenuItem item)
        => item?.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));

    internal static bool NearWind(double a, double b, double e) => Math.Abs(a - b) <= e;

    internal static Task WaitWork(double seconds) => Task.Delay(TimeSpan.FromSeconds(seconds));

    internal static async Task<bool> UntilWork(Func<bool> done, double seconds)
    {
        System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
        while (!done())
        {
            if (clock.Elapsed.TotalSeconds > seconds) return false;
            await Task.Delay(10);
        }
        return true;
    }

    // The entry of a menu with a given header, if any.
    internal static MenuItem? ItemWork(ItemsControl menu, string header)
        => menu.Items.OfType<MenuItem>().FirstOrDefault(i => i.Header as string == header);

    /// <summary>
    /// Behaves the same as ClickWind.
    /// </summary>
    internal static void ClickWork(MenuItem item)
        => item?.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));

    /// <summary>
    /// First throws when no seat window carries the name; with duplicates, the earliest in
    /// SeatWindows is returned.
    /// </summary>
    internal static CompanionWindow Seat(DockWindow d, string name)
        => d.SeatWindows.First(w => w.Profile.Name == name);

    internal static Task WaitWorkLoad(double seconds) => Task.Delay(TimeSpan.FromSeconds(seconds));

    /// <summary>
    /// Polls exactly like Until, with the same timing and return rules.
    /// </summary>
    internal static async Task<bool> UntilWorkLoad(Func<bool> done, double seconds)
    {
        System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
        while (!done())
        {
            if (clock.Elapsed.TotalSeconds > seconds) return false;
            await Task.Delay(10);
        }
        return true;
    }
}
