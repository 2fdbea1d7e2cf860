/*
 * Shows a cropped snapshot of the tucked board as a borderless, taskbar-less strip window and
 * routes its clicks, hover and drags to the DockWindow. Present takes the snapshot and side: Left
 * and Right crop to the visible columns, Top crops to the rows ending at the last art row, and
 * Bottom keeps the whole image so Expose can re-crop it from the first art row as the strip
 * resizes. The mouse handlers share press, last and dragged: a press records a DIP screen point,
 * moves beyond 4 DIPs become drag deltas, and the Click that ends a drag is swallowed. Static
 * scans measure alpha coverage of a bitmap.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using IO = System.IO;
using Imaging = System.Windows.Media.Imaging;
using Automation = System.Windows.Automation.AutomationProperties;

namespace CompanionDock;

/// <summary>
/// Click/press/drag-anywhere hot edge for a tucked board.
/// </summary>
sealed class EdgeHandleWindow : Window, ILayered
{
    readonly DockWindow dock;
    readonly App app;
    readonly Image image = new() { Stretch = Stretch.Fill };
    readonly Button button;
    /// <summary>
    /// Screen position in DIPs of the current left press, null when none; `last` holds the previous
    /// move point so each drag step forwards only the increment.
    /// </summary>
    Point? press;
    Point last;
    bool dragged;
    System.Windows.Threading.DispatcherTimer? hover;
    /// <summary>
    /// Fraction of the strip width where the last press landed, handed to StripClicked for bottom
    /// strips.
    /// </summary>
    double pressedAt = 0.5;
    Imaging.BitmapSource? whole;     // untinted copy for Expose()
    /// <summary>
    /// Pixel row of the first art row in `whole`, used by Expose and ArtTop.
    /// </summary>
    int firstRow;
    /// <summary>
    /// Saved by Present so Expose and Move can convert DIPs to device pixels later.
    /// </summary>
    DpiScale scale;

    public EdgeHandleWindow(DockWindow dock, App app)
    {
        this.dock = dock;
        this.app = app;
        Title = "Show Companion Dock";
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = System.Windows.Media.Brushes.Transparent;
        Topmost = Layering.Front;
        ShowInTaskbar = false;
        ShowActivated = false;
        ResizeMode = ResizeMode.NoResize;
        ToolTip = "Show Companion Dock";
        Cursor = Cursors.Hand;
        Layering.Track(this);

        // A real Button: keyboard activation, normal semantics.  Its template
        // has no chrome.
        button = new Button { Content = image, Template = BareTemplate(), Focusable = true };
        Automation.SetName(button, "Show Companion Dock");
        Content = button;
        // A drag is not a click, and only a tucked board reacts.
        button.Click += (_, _) =>
        {
            // The Click that ends a drag arrives while `dragged` is still set, because the
            // button-up preview only clears `press`; resetting here lets the next click through.
            if (dragged) { dragged = false; return; }
            if (!dock.IsTucked) return;
            // A bottom strip lets StripClicked decide from where it was pressed.
            if (Side == TuckSide.Bottom) dock.StripClicked(pressedAt);
            else dock.ToggleTuck();
        };

        PreviewMouseLeftButtonDown += (_, e) =>
        {
            hover?.Stop();                        // manual gesture wins
            press = Screen(e);
            last = press.Value;
            dragged = false;
            // Example: a press at x = 30 on a 120-DIP-wide strip gives 0.25.
            pressedAt = ActualWidth > 0 ? e.GetPosition(this).X / ActualWidth : 0.5;
            dock.Used();
        };
        PreviewMouseMove += (_, e) =>
        {
            if (press is not { } start || e.LeftButton != MouseButtonState.Pressed) return;
            Point now = Screen(e);
            // Until the pointer has moved 4 DIPs from the press, the gesture still counts as a
            // click; once crossed, `dragged` stays set until the next press or Click.
            if (!dragged && (now - start).Length < 4)
                return;                             // below the click threshold
            dragged = true;
            // Deltas are taken from `last`, not from the press point, so the board is moved step
            // by step rather than by the running total.
            double dx = now.X - last.X, dy = now.Y - last.Y;
            last = now;
            if (Side == TuckSide.Bottom) dock.AdjustTucked(dx, dy);
            else dock.SlideTucked(dx, dy);
        };
        PreviewMouseLeftButtonUp += (_, _) => press = null;
        MouseEnter += (_, _) =>
        {
            // Only left/right strips reveal on hover, after a short pause.
            if (Side is not (TuckSide.Left or TuckSide.Right) || !app.State.Dock.HoverReveal || press != null)
                return;
            hover?.Stop();
            // A fresh timer per entry, with any earlier one stopped, so at most one reveal is
            // pending; the tick re-checks press and tuck state because either may change during
            // the 0.3 s wait.
            hover = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(0.3) };
            hover.Tick += (_, _) => { hover?.Stop(); if (press == null && dock.IsTucked) dock.ToggleTuck(); };
            hover.Start();
        };
        // Leaving before the pause ends cancels the reveal.
        MouseLeave += (_, _) => { hover?.Stop(); hover = null; };
    }

    /// <summary>
    /// The template's only visual is a ContentPresenter, so a button using it draws its content and
    /// no button chrome; the arrow and strip windows reuse it.
    /// </summary>
    internal static ControlTemplate BareTemplate()
    {
        var t = new ControlTemplate(typeof(Button));
        t.VisualTree = new FrameworkElementFactory(typeof(ContentPresenter));
        return t;
    }

    Point Screen(MouseEventArgs e)
    {
        // PointToScreen yields device pixels; dividing by the DPI scale gives DIPs, the unit of
        // Left and Top. Example: pixel 300 at 150% becomes 200.
        var p = PointToScreen(e.GetPosition(this));
        var dpi = VisualTreeHelper.GetDpi(this);
        return new Point(p.X / dpi.DpiScaleX, p.Y / dpi.DpiScaleY);
    }

    public TuckSide Side { get; private set; }

    /// <summary>
    /// Present a peek snapshot.  Left/Right crop the visible columns to the
    /// strip's width; Top keeps the rows ending at the last art row; Bottom
    /// keeps the snapshot whole and exposes it from its first art row.
    /// </summary>
    public void Present(Imaging.BitmapSource snapshot, TuckSide side, Box rect, DpiScale dpi)
    {
        Side = side; scale = dpi;
        if (side == TuckSide.Bottom)
        {
            // Kept whole; Expose shows the region from `firstRow` down.
            whole = snapshot;
            firstRow = FirstArtRow(snapshot);
            Title = "Companion Dock, partly tucked";
            Automation.SetName(button, Title);
            Expose(rect, false);
            return;
        }
        if (side == TuckSide.Top)
        {
            // Strip height in pixels, clamped to 1 through the snapshot height. Example: 20 DIPs
            // at scale 1.5 keeps 30 rows.
            int keep = Math.Max(1, Math.Min(snapshot.PixelHeight,
                (int)Math.Round(rect.H * dpi.DpiScaleY)));
            int bottom = LastArtRow(snapshot) + 1;       // exclusive
            // The crop ends at the last art row and is clamped inside the image. Example: bottom
            // 200, keep 30 gives top 170; bottom 10 clamps to 0 and shows rows 0 to 29.
            int top = Math.Clamp(bottom - keep, 0, snapshot.PixelHeight - keep);
            image.Source = new Imaging.CroppedBitmap(snapshot,
                new Int32Rect(0, top, snapshot.PixelWidth, keep));
        }
        else   // vertical: crop the width, keep the full height
        {
            // A Left strip keeps the rightmost `keep` visible columns, a Right strip starts at the
            // leftmost visible column; the clamp keeps the crop inside the image.
            var (left, right) = VisibleColumns(snapshot);
            int keep = Math.Max(1, Math.Min(snapshot.PixelWidth,
                (int)Math.Round(rect.W * dpi.DpiScaleX)));
            int cropX = Math.Clamp(
                side == TuckSide.Left ? right - keep : left, 0, snapshot.PixelWidth - keep);
            image.Source = new Imaging.CroppedBitmap(snapshot,
                new Int32Rect(cropX, 0, keep, snapshot.PixelHeight));
        }
        Title = "Show Companion Dock";
        Automation.SetName(button, Title);
        Collapsed = false;
        Move(rect);
    }

    /// <summary>Bottom strip: collapsed shows no pixels; otherwise the rows
    /// from the first art row, at the strip's height.</summary>
    public void Expose(Box rect, bool collapsed)
    {
        var whole = this.whole;
        if (whole is null) return;
        if (collapsed)
        {
            // Collapsed clears the image, but the window is still placed below.
            image.Source = null;
        }
        else
        {
            int keep = Math.Max(1, Math.Min(whole.PixelHeight,
                (int)Math.Round(rect.H * scale.DpiScaleY)));
            // Example: firstRow 180, height 200, keep 30 gives top 170, so the crop never runs
            // past the bottom.
            int top = Math.Min(firstRow, whole.PixelHeight - keep);
            image.Source = new Imaging.CroppedBitmap(whole,
                new Int32Rect(0, top, whole.PixelWidth, keep));
        }
        Collapsed = collapsed;
        Move(rect);
    }

    void Move(Box rect)
    {
        Left = rect.X; Top = rect.Y; Width = rect.W; Height = rect.H;
        if (!IsVisible) Show();
        // The same rectangle converted to device pixels with the scale saved in Present.
        Native.Place(this, (int)Math.Round(rect.X * scale.DpiScaleX),
            (int)Math.Round(rect.Y * scale.DpiScaleY),
            (int)Math.Round(rect.W * scale.DpiScaleX),
            (int)Math.Round(rect.H * scale.DpiScaleY), Layering.Front);
    }

    /// <summary>Whether the strip is showing no art.</summary>
    internal bool Collapsed { get; private set; }
    internal Box Bounds => new(Left, Top, Width, Height);
    /// <summary>
    /// The guard avoids dividing by a zero scale before Present has set one.
    /// </summary>
    internal double ArtTop => firstRow / Math.Max(0.01, scale.DpiScaleY);
    /// <summary>Presented strip pixels.</summary>
    internal Imaging.BitmapSource? Picture => image.Source as Imaging.BitmapSource;

    /// <summary>Tests drive the exact gesture a click produces.  Carries the
    /// same position that StripClicked uses.</summary>
    internal void Invoke(double at = 0.5)
    {
        pressedAt = at;
        button.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent, button));
    }

    /// <summary>Columns holding any non-transparent pixel (alpha >= 6), right
    /// exclusive; the whole width when none do.</summary>
    internal static (int Left, int Right) VisibleColumns(Imaging.BitmapSource image)
    {
        var p = Pixels(image);
        int w = image.PixelWidth, left = w, right = -1;
        // In Pbgra32 the alpha is every fourth byte from index 3, and x is the pixel index modulo
        // the width.
        for (int i = 3; i < p.Length; i += 4) if (p[i] >= 6) { int x = (i / 4) % w; if (x < left) left = x; if (x > right) right = x; }
        // No pixel at alpha 6 or more yields the whole width.
        return right >= left ? (left, right + 1) : (0, w);
    }

    internal static (double Left, double Top, double Right, double Bottom)? SolidBounds(Imaging.BitmapSource image)
    {
        var p = Pixels(image);
        int w = image.PixelWidth, h = image.PixelHeight;
        var rows = new int[h]; var cols = new int[w];
        // Counts pixels with alpha of at least 128 per row and per column.
        for (int y = 0; y < h; y++) for (int x = 0; x < w; x++) if (p[(y * w + x) * 4 + 3] >= 128) { rows[y]++; cols[x]++; }
        // A row needs 2% of the width and a column 1% of the height. Example: a 500-pixel-wide
        // image needs 10 opaque pixels in a row.
        int rowNeed = Math.Max(1, w / 50), columnNeed = Math.Max(1, h / 100);
        int top = Array.FindIndex(rows, c => c >= rowNeed), bottom = Array.FindLastIndex(rows, c => c >= rowNeed);
        int left = Array.FindIndex(cols, c => c >= columnNeed), right = Array.FindLastIndex(cols, c => c >= columnNeed);
        // No qualifying row or column gives null; otherwise fractions of the image size, with
        // right and bottom exclusive.
        if (top < 0 || left < 0) return null;
        return (left / (double)w, top / (double)h, (right + 1) / (double)w, (bottom + 1) / (double)h);
    }

    /// <summary>Lip width in DIPs: a sparsely painted edge gets the wider lip.</summary>
    internal static double SideLip(Imaging.BitmapSource image, TuckSide side, double dipWidth)
    {
        var p = Pixels(image);
        int w = image.PixelWidth, h = image.PixelHeight;
        var (left, right) = VisibleColumns(image);
        // Probe band of 24 DIPs in pixels, capped at the visible width. Example: 300 pixels over
        // 200 DIPs gives 36 pixels.
        int width = Math.Min(right - left, Math.Max(1, (int)Math.Ceiling(24 / Math.Max(1, dipWidth) * w)));
        // The band sits at the art's outer edge: the right end for Left, the left end otherwise.
        int start = side == TuckSide.Left ? right - width : left, visible = 0;
        for (int y = 0; y < h; y++) for (int x = start; x < start + width; x++) if (p[(y * w + x) * 4 + 3] >= 128) visible++;
        // Under 18% opaque pixels in the band gives the 36-DIP lip, otherwise 24.
        return visible / (double)Math.Max(1, width * h) < 0.18 ? 36 : 24;
    }

    static byte[] Pixels(Imaging.BitmapSource image)
    {
        // Conversion to Pbgra32 puts alpha at byte 3 of every pixel, whatever the source format;
        // the stride is four bytes per pixel.
        var converted = new Imaging.FormatConvertedBitmap(image , PixelFormats.Pbgra32 , null , 0);
        var p = new byte[converted.PixelWidth * converted.PixelHeight * 4];
        converted.CopyPixels(p , converted.PixelWidth * 4 , 0);
        return p;
    }

    /// <summary>Last row that contains real artwork (alpha > 128).
    /// Scans up row by row and stops at the first row with at least 2% of its
    /// width opaque; the bottom row when none has.</summary>
    internal static int LastArtRow(Imaging.BitmapSource image)
    {
        int w = image.PixelWidth, h = image.PixelHeight;
        var row = new byte[w * 4];
        int need = Math.Max(1, w / 50);           // 2% of width
        // Rows are copied one at a time from the bottom, and the scan returns on reaching `need`
        // opaque pixels.
        for (int y = h - 1; y >= 0; y--)
        {
            image.CopyPixels(new Int32Rect(0, y, w, 1), row, w * 4, 0);
            int opaque = 0;
            for (int i = 3; i < row.Length; i += 4)
                if (row[i] > 128 && ++opaque >= need) return y;
        }
        // With no qualifying row, the bottom row lets a Top crop end at the image edge.
        return h - 1;
    }

    /// <summary>
    /// Mirrors LastArtRow scanning down from the top, with 0 when no row qualifies.
    /// </summary>
    internal static int FirstArtRow(Imaging.BitmapSource image)
    {
        int w = image.PixelWidth, h = image.PixelHeight;
        var row = new byte[w * 4]; int need = Math.Max(1, w / 50);
        for (int y = 0; y < h; y++)
        {
            image.CopyPixels(new Int32Rect(0, y, w, 1), row, w * 4, 0);
            int opaque = 0;
            for (int i = 3; i < row.Length; i += 4)
                if (row[i] > 128 && ++opaque >= need) return y;
        }
        return 0;
    }
}
