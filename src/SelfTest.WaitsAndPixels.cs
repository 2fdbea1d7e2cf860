/*
 * Static helpers that self-test code calls to drive and inspect the app's windows. The polling
 * waits call a condition until it holds or a time limit passes, and report which happened. The
 * pixel readers turn bitmaps into 4-byte-per-pixel arrays, which the comparison and coverage
 * functions then measure. The geometry helpers scale the companion's fractional Body rectangle by
 * the window size to find on-screen points. The sheet and snapshot writers render into 96-DPI
 * bitmaps and encode them as PNG. Several delay and tolerance helpers under numbered names have
 * identical bodies.
 */
namespace CompanionDock;

using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

internal static partial class SelfTest
{
    internal static IntPtr Hwnd(Window w) => Native.Handle(w);
    internal static bool Higher(Window upper, Window lower) => Native.Above(Hwnd(upper), Hwnd(lower));
    internal static string Stacking(IEnumerable<Window> windows) =>
        string.Join(", ", windows.Select(w => w.Title));
    internal static Task Delay(double seconds) => Task.Delay(TimeSpan.FromSeconds(seconds));
    /// <summary>
    /// Checks the condition before the clock, so a condition already true returns true even with a
    /// zero limit; after the limit passes it returns false without a final check.
    /// </summary>
    internal static async Task<bool> Wait(Func<bool> done, double seconds)
    {
        var clock = Stopwatch.StartNew();
        while (!done()) { if (clock.Elapsed.TotalSeconds > seconds) return false; await Task.Delay(5); }
        return true;
    }
    internal static byte[] Pixels(BitmapSource b)
    {
        // Converting to Pbgra32 gives a fixed layout of premultiplied B, G, R, A bytes per pixel
        // whatever the source format, so the stride is simply width*4.
        var f = new FormatConvertedBitmap(b, System.Windows.Media.PixelFormats.Pbgra32, null, 0);
        var p = new byte[f.PixelWidth * f.PixelHeight * 4];
        f.CopyPixels(p, f.PixelWidth * 4, 0);
        return p;
    }
    internal static BitmapSource Take(Profile p, string role, double size) => Catalog.Pose(p, role, size).Image;
    internal static DockSettings Dock(App a) => a.State.Dock;
    internal static Task Delay2(double seconds) => Task.Delay(TimeSpan.FromSeconds(seconds));

    internal static System.Windows.Controls.MenuItem? LastMenuItem(System.Windows.Controls.ItemsControl menu) =>
        menu.Items.OfType<System.Windows.Controls.MenuItem>().LastOrDefault();

    internal static Task Delay1(double seconds) => Task.Delay(TimeSpan.FromSeconds(seconds));
    internal static bool Near2(double a, double b, double e) => Math.Abs(a - b) <= e;

    /// <summary>
    /// Body holds fractions of the window, so X is the body's horizontal midpoint and Bottom its
    /// lower edge; e.g. Left 100, Width 200, Body.X 0.25, Body.W 0.5 gives X = 100 + 0.5*200 = 200.
    /// </summary>
    internal static (double X, double Bottom) Foot(CompanionWindow w)
    {
        return (w.Left + (w.Body.X + w.Body.W / 2) * w.Width, w.Top + (w.Body.Y + w.Body.H) * w.Height);
    }

    internal static Task Delay0(double seconds) => Task.Delay(TimeSpan.FromSeconds(seconds));

    internal static (double X, double Y, double W) Geometry(Window w) => (w.Left, w.Top, w.Width);
    /// <summary>
    /// Produces the same Pbgra32 bytes as Pixels, so its output can be compared with Pixels output
    /// or passed to Shown.
    /// </summary>
    internal static byte[] Frame(BitmapSource b)
    {
        var px = new byte[b.PixelWidth * b.PixelHeight * 4];
        new FormatConvertedBitmap(b, System.Windows.Media.PixelFormats.Pbgra32, null, 0).CopyPixels(px, b.PixelWidth * 4, 0);
        return px;
    }
    /// <summary>
    /// Counts pixels where any colour channel differs by more than 24, ignoring alpha, and returns
    /// them as a fraction of a's pixels; e.g. 3 differing pixels out of 100 gives 0.03. b must be
    /// at least as long as a, and an empty a gives 0/0, which is NaN.
    /// </summary>
    internal static double Differs(byte[] a, byte[] b)
    {
        int n = 0;
        for (int i = 0; i < a.Length; i += 4)
            if (Math.Abs(a[i] - b[i]) > 24 || Math.Abs(a[i + 1] - b[i + 1]) > 24 || Math.Abs(a[i + 2] - b[i + 2]) > 24) n++;
        return n / (a.Length / 4.0);
    }
    internal static async Task<bool> Wait1(Func<bool> done, double seconds)
    {
        var t = Stopwatch.StartNew();
        while (!done())
        {
            if (t.Elapsed.TotalSeconds > seconds) return false;
            await Task.Delay(10);
        }
        return true;
    }

    /// <summary>
    /// Layout is a 30-unit title band, then per row an 18-unit label strip and a square cell per
    /// image, with 2 units to spare; e.g. 3 rows and at most 4 images at cell 150 give 600x540. Max
    /// throws on an empty row list. Ground is a fraction of the cell height where a teal line is
    /// drawn across the whole sheet.
    /// </summary>
    internal static void WriteSheet(string path, string title, IReadOnlyList<(string Label, IReadOnlyList<BitmapSource> Images, double? Ground)> rows, int cell = 150)
    {
        int width = rows.Max(r => r.Images.Count) * cell, height = 30 + rows.Count * (cell + 20);
        var v = new DrawingVisual();
        var face = new Typeface("Segoe UI");
        using (var dc = v.RenderOpen())
        {
            void Text(string s, double x, double y, double size)
            {
                dc.DrawText(new FormattedText(s, System.Globalization.CultureInfo.InvariantCulture,
                    System.Windows.FlowDirection.LeftToRight, face, size, System.Windows.Media.Brushes.White, 1),
                    new System.Windows.Point(x, y));
            }
            dc.DrawRectangle(new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(28, 28, 28)), null,
                new Rect(0, 0, width, height));
            Text(title, 8, 6, 14);
            for (int row = 0; row < rows.Count; row++)
            {
                int rowY = 30 + row * (cell + 20);
                Text(rows[row].Label, 8, rowY, 11);
                for (int i = 0; i < rows[row].Images.Count; i++)
                    dc.DrawImage(rows[row].Images[i],
                        new Rect(i * cell, rowY + 18, cell, cell));
                if (rows[row].Ground is double ground)
                    dc.DrawLine(new System.Windows.Media.Pen(System.Windows.Media.Brushes.Teal, 1),
                        new System.Windows.Point(0, rowY + 18 + ground * cell),
                        new System.Windows.Point(width, rowY + 18 + ground * cell));
            }
        }
        // 96 DPI makes one device-independent unit equal one pixel, so the computed width and
        // height are the PNG's pixel size.
        var bitmap = new RenderTargetBitmap(width, height, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        bitmap.Render(v);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = File.Create(path);
        encoder.Save(stream);
    }

    /// <summary>
    /// Raises a left-button event of the given routed kind straight on the target with Source set
    /// to it, so handlers run without any real mouse input.
    /// </summary>
    internal static void Drag(UIElement target, System.Windows.RoutedEvent e)
    {
        target.RaiseEvent(new System.Windows.Input.MouseButtonEventArgs(
            System.Windows.Input.Mouse.PrimaryDevice, Environment.TickCount, MouseButton.Left)
            { RoutedEvent = e, Source = target });
    }
    /// <summary>
    /// Replays a drag in order: start, move by dx, finish, then report the window's centre in
    /// device pixels; e.g. Left 100, Width 200 at DPI scale 1.5 gives centre round(200*1.5) = 300.
    /// </summary>
    internal static void Drag(CompanionWindow w, double dx)
    {
        w.BeginDrag();
        w.Left += dx; // the DragMove the cursor would drive, delivered at once
        w.FinishDrag();
        int centre = (int)Math.Round((w.Left + w.Width / 2)
            * VisualTreeHelper.GetDpi(w).DpiScaleX);
        w.DragEnded(centre);
    }
    /// <summary>
    /// Needs exact byte equality with a frame from Pixels or Frame; false whenever Shown is not a
    /// BitmapSource.
    /// </summary>
    internal static bool Shown(CompanionWindow w, byte[] frame) =>
        w.Shown is BitmapSource b && Pixels(b).SequenceEqual(frame);
    internal static Task Delay3(double seconds) => Task.Delay(TimeSpan.FromSeconds(seconds));
    internal static bool Near3(double a, double b, double e) => Math.Abs(a - b) <= e;
    /// <summary>
    /// Matches only string headers exactly, taking the first match; a null menu or a non-string
    /// header yields no match.
    /// </summary>
    internal static MenuItem? Item(ItemsControl menu, string header)
    {
        return menu is null ? null : menu.Items.OfType<MenuItem>()
            .FirstOrDefault(i => i.Header as string == header);
    }

    /// <summary>
    /// Raises only the Click routed event, and does nothing for a null item.
    /// </summary>
    internal static void Click(MenuItem item)
    {
        item?.RaiseEvent(new System.Windows.RoutedEventArgs(MenuItem.ClickEvent));
    }

    /// <summary>
    /// Keeps menu order and turns non-string headers into empty strings; a null entry gives an
    /// empty array.
    /// </summary>
    internal static string[] SubHeaders(MenuItem? entry) =>
        entry?.Items.OfType<MenuItem>().Select(i => i.Header as string ?? "")
        .ToArray() ?? Array.Empty<string>();
    internal static string[] Ticked(MenuItem? entry) =>
        entry?.Items.OfType<MenuItem>().Where(i => i.IsChecked)
        .Select(i => i.Header as string ?? "").ToArray() ?? Array.Empty<string>();

    /// <summary>
    /// FillMenuForTest must run first so the menu has items to search; the result is null if no
    /// entry has that header.
    /// </summary>
    internal static MenuItem? Open(CompanionWindow w)
    {
        w.FillMenuForTest();
        return Item(w.Menu, "Change Companion Size");
    }
    internal static double FormHeight(CompanionWindow w) =>
        w.Body.H * w.Height;

    internal static (double X, double Y) BodyBase(CompanionWindow w) =>
        (w.Left + (w.Body.X + w.Body.W / 2) * w.Width, w.Top + (w.Body.Y + w.Body.H) * w.Height);

    /// <summary>
    /// Both points must be present, and each axis is checked separately against the tolerance (0.6
    /// by default); either being null gives false.
    /// </summary>
    internal static bool AtSpot((double X, double Y)? a, (double X, double Y)? b, double e = 0.6) =>
        a is { } p && b is { } q && Near(p.X, q.X, e) && Near(p.Y, q.Y, e);

    internal static (double X, double Y, double W) Geometry2(Window w) =>
        (w.Left, w.Top, w.Width);

    /// <summary>
    /// Null when nothing is selected, the selection is not a ComboBoxItem, or its content is not a
    /// string.
    /// </summary>
    internal static string? Picked(System.Windows.Controls.ComboBox box) =>
        (box.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content as string;
    /// <summary>
    /// First throws if no item's string content equals name, so a wrong name fails loudly instead
    /// of leaving the selection unchanged.
    /// </summary>
    internal static void Pick(System.Windows.Controls.ComboBox box, string name)
    {
        box.SelectedItem = box.Items.OfType<System.Windows.Controls.ComboBoxItem>()
            .First(i => i.Content as string == name);
    }
    /// <summary>
    /// First throws if no seat window matches both the profile name and the side.
    /// </summary>
    internal static CompanionWindow SeatWindow(DockWindow d, string name, int side) =>
        d.SeatWindows.First(w => w.Profile.Name == name && d.SideOf(w) == side);
    internal static Task Delay4(double seconds) => Task.Delay(TimeSpan.FromSeconds(seconds));
    /// <summary>
    /// Counts steps instead of reading a clock: a limit of 1 second gives about 20 checks plus a
    /// final one, and real time can run longer because each delay is only a minimum.
    /// </summary>
    internal static async Task<bool> Wait2(Func<bool> done, double seconds)
    {
        for (double t = 0; t < seconds; t += 0.05)
        {
            if (done()) return true;
            await Delay4(0.05);
        }
        return done();
    }
    /// <summary>
    /// "action-music-" is 13 characters, so index 13 is the character after the dash;
    /// "action-music-3" gives 3, "action-music-x" or "action-music" gives 0, and anything else
    /// gives -1.
    /// </summary>
    internal static int MusicRank(string pose) =>
        pose.StartsWith("action-music-", StringComparison.Ordinal) && char.IsDigit(pose[13])
            ? pose[13] - '0'
            : pose.StartsWith("action-music", StringComparison.Ordinal) ? 0 : -1;
    internal static string Describe(Dictionary<string, List<string>> d) =>
        string.Join("; ", d.Select(kv => kv.Key + ": " + string.Join(" ", kv.Value)));
    /// <summary>
    /// Counts distinct music poses recorded for the name; the indexer throws KeyNotFoundException
    /// if the name has no entry.
    /// </summary>
    internal static int Unique(Dictionary<string, List<string>> d, string name) =>
        d[name].Where(p => p.StartsWith("action-music", StringComparison.Ordinal)).Distinct().Count();

    internal static async Task<bool> Wait3(Func<bool> done, double seconds)
    {
        for (double t = 0; t < seconds; t += 0.05)
        {
            if (done()) return true;
            await Task.Delay(TimeSpan.FromSeconds(0.05));
        }
        return done();
    }

    internal static bool Near4(double a, double b, double e) => Math.Abs(a - b) <= e;
    internal static Task Delay5(double seconds)
    {
        return Task.Delay(TimeSpan.FromSeconds(seconds));
    }

    /// <summary>
    /// "Armored Crab" needs rank 8 or more and must sit on the side opposite left; every other name
    /// needs rank 6 or more and LeftSide true, whatever left is.
    /// </summary>
    internal static bool SombreSettled(string name, (int Rank, bool LeftSide, int Order) v, bool left)
    {
        if (name == "Armored Crab") return v.Rank >= 8 && v.LeftSide == !left;
        return v.Rank >= 6 && v.LeftSide;
    }
    /// <summary>
    /// Yields two entries per character in the pack, power then special, following the order of
    /// Characters.All.
    /// </summary>
    internal static string[] PackAbilities(string pack) =>
        Characters.All.Where(c => c.Pack == pack)
            .Select(c => DockDesign.For(c.Name))
            .SelectMany(d => new[] { d.PowerAbility, d.SpecialAbility })
            .ToArray();
    internal static Task Delay6(double seconds)
    {
        return Task.Delay(TimeSpan.FromSeconds(seconds));
    }
    internal static bool Near5(double a, double b, double e) => Math.Abs(a - b) <= e;
    internal static string Where2(Window w) => $"{w.Left:F0},{w.Top:F0} {w.ActualWidth:F0}x{w.ActualHeight:F0}";
    /// <summary>
    /// Counts pixels whose alpha byte (offset 3 in each Pbgra32 group) exceeds 128 and returns
    /// their share of all pixels; a null picture gives 0.
    /// </summary>
    internal static double Lit(BitmapSource? picture)
    {
        if (picture is null) return 0;
        var f = new FormatConvertedBitmap(picture, System.Windows.Media.PixelFormats.Pbgra32, null, 0);
        var px = new byte[f.PixelWidth * f.PixelHeight * 4];
        f.CopyPixels(px, f.PixelWidth * 4, 0);
        int lit = 0;
        for (int i = 3; i < px.Length; i += 4) if (px[i] > 128) lit++;
        return lit / (double)(f.PixelWidth * f.PixelHeight);
    }
    internal static Task Delay7(double seconds)
    {
        return Task.Delay(TimeSpan.FromSeconds(seconds));
    }

    /// <summary>
    /// Draws at twice scale into an 880x732 bitmap, which is 440x366 units doubled, the size
    /// RedPixelsAround assumes. Freezing makes the bitmap readable from other threads.
    /// </summary>
    internal static System.Windows.Media.Imaging.RenderTargetBitmap Frame(DockDesign d, MechanismPaint.Clock clock, double phantomAge)
    {
        const double scale = 2;
        var v = new System.Windows.Media.DrawingVisual();
        using (var dc = v.RenderOpen())
        {
            dc.PushTransform(new System.Windows.Media.ScaleTransform(scale, scale));
            DockCanvas.Personal(dc, d, (0, 0), clock, false, 880, scale, phantomAge, scale);
            dc.Pop();
        }
        var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(880, 732, 96, 96,
            System.Windows.Media.PixelFormats.Pbgra32);
        bitmap.Render(v);
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>
    /// Crops only when a rectangle is given, then writes name.png in the output folder, replacing
    /// any file of that name.
    /// </summary>
    private static void Save(BitmapSource image, string name, Int32Rect? crop, string output)
    {
        var cut = crop is { } r ? new CroppedBitmap(image, r) : image;
        using var f = System.IO.File.Create(System.IO.Path.Combine(output, name + ".png"));
        var e = new System.Windows.Media.Imaging.PngBitmapEncoder();
        e.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(cut));
        e.Save(f);
    }

    /// <summary>
    /// Expects an 880x732 Pbgra32 image like the one Frame returns. It scans a band 6 units beyond
    /// rect, skipping rect grown by 1 unit, and flips y because rect uses bottom-up units measured
    /// from 365.2. For example, rect X 10 to MaxX 20 scans device columns 8 to 51. Each pixel is
    /// counted when red exceeds green by more than 40 and blue by more than 70.
    /// </summary>
    internal static int RedPixelsAround(BitmapSource image, Box rect)
    {
        const int scale = 2, w = 440 * scale, h = 366 * scale;
        var px = new byte[w * h * 4];
        image.CopyPixels(px, w * 4, 0);
        int hits = 0;
        for (int x = (int)((rect.X - 6) * scale); x < (int)((rect.MaxX + 6) * scale); x++)
            for (int y = (int)((DockDesign.Height - rect.MaxY - 6) * scale); y < (int)((DockDesign.Height - rect.Y + 6) * scale); y++)
            {
                if (x < 0 || y < 0 || x >= w || y >= h) continue;
                double dx = x / (double)scale, dy = DockDesign.Height - y / (double)scale;
                if (dx >= rect.X - 1 && dx <= rect.MaxX + 1 && dy >= rect.Y - 1 && dy <= rect.MaxY + 1)
                    continue;
                int i = (y * w + x) * 4;
                byte b = px[i], g = px[i + 1], rr = px[i + 2];
                if (rr > g + 40 && rr > b + 70) hits++; // a pink or red here
            }
        return hits;
    }
    internal static Task Delay9(double seconds)
    {
        return Task.Delay(TimeSpan.FromSeconds(seconds));
    }

    internal static bool Near6(double a, double b, double e) => Math.Abs(a - b) <= e;
    /// <summary>
    /// Sends a preview key-down then a preview key-up through the input manager to the active
    /// source; with no active source nothing is sent.
    /// </summary>
    internal static void Key(Key key)
    {
        var source = System.Windows.Input.Keyboard.PrimaryDevice.ActiveSource;
        if (source is null) return; // nothing to send to
        foreach (var routed in new[] { System.Windows.Input.Keyboard.PreviewKeyDownEvent, System.Windows.Input.Keyboard.PreviewKeyUpEvent })
        {
            InputManager.Current.ProcessInput(new System.Windows.Input.KeyEventArgs(
                System.Windows.Input.Keyboard.PrimaryDevice, source, Environment.TickCount, key)
            { RoutedEvent = routed });
        }
    }
    /// <summary>
    /// Null when no element has keyboard focus or the focused element is not a DependencyObject.
    /// </summary>
    internal static Window? Focused()
    {
        return System.Windows.Input.Keyboard.FocusedElement is DependencyObject d
            ? Window.GetWindow(d) : null;
    }
    internal static Task Delay10(double seconds)
    {
        return Task.Delay(TimeSpan.FromSeconds(seconds));
    }

    /// <summary>
    /// Uses straight (non-premultiplied) Bgra32, unlike Pixels, so translucent pixels give
    /// different bytes from the Pixels output; a null or non-bitmap source gives an empty array.
    /// </summary>
    internal static byte[] Argb(ImageSource? s)
    {
        if (s is not BitmapSource b) return Array.Empty<byte>();
        var f = new FormatConvertedBitmap(b, System.Windows.Media.PixelFormats.Bgra32, null, 0);
        var px = new byte[f.PixelWidth * f.PixelHeight * 4];
        f.CopyPixels(px, f.PixelWidth * 4, 0);
        return px;
    }
    internal static Task Delay11(double seconds)
    {
        return Task.Delay(TimeSpan.FromSeconds(seconds));
    }

    internal static bool Near7(double a, double b, double e)
    {
        return Math.Abs(a - b) <= e;
    }
}
