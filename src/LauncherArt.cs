/*
 * Resolves a picture for each launcher shortcut by trying, in order, an image the user stored for
 * it, the Windows shell's icon for an existing local file or folder, a bundled PNG or SVG named
 * after the shortcut's reference, and finally a built-in SVG symbol tinted to the shortcut's
 * colour. Results, including failed loads stored as null, go into one shared dictionary keyed by a
 * source prefix and a name, so repeated requests reuse the first result. Describe names the source
 * that same order would pick, and Emblem builds a layered metallic vector image from the same
 * symbol outlines. The nested Shell class fetches shell icons through COM and GDI and copies them
 * into 32-bit WPF bitmaps.
 */
namespace CompanionDock;

using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

public static class LauncherArt
{
    /// <summary>
    /// Edge length in pixels for shell icons and SVG renders; Custom also uses it as the count of
    /// cached custom images that triggers eviction.
    /// </summary>
    public const int Pixels = 128;

    static readonly string Folder = Path.Combine(AppContext.BaseDirectory,
        "Assets", "Resources", "Icons");
    /// <summary>
    /// Shared by every source, with keys prefixed "shell:", "png:", "svg:", "symbol:" or "custom:";
    /// Cached stores null on failure, so a failed asset is not retried.
    /// </summary>
    static readonly Dictionary<string, BitmapSource> cache = [];

    /// <summary>
    /// Default tint when a shortcut has none: white at alpha 230.
    /// </summary>
    public static readonly Color Label = Color.FromArgb(230, 255, 255, 255);
    public static readonly Color Secondary = Color.FromArgb(140, 255, 255, 255);

    /// <summary>
    /// Counts every entry, null results included.
    /// </summary>
    public static int CacheCount => cache.Count;

    /// <summary>
    /// Checks sources in the same order as For, but only tests whether files exist, so "shell",
    /// "png" or "svg" can be reported even if loading that file would later fail and For would fall
    /// back. The custom check does read and decode the stored image.
    /// </summary>
    public static string Describe(Shortcut item, ShortcutImageStore? images = null)
    {
        if (Custom(item, images) is not null) return "custom";
        if (item.Kind != ShortcutKind.Web && Exists(item.Destination)) return "shell";
        string reference = LauncherIcons.Reference(item);
        // As in Brand, a reference that ShortcutCatalog.ValidID rejects is never joined into a path.
        if (ShortcutCatalog.ValidID(reference))
        {
            if (File.Exists(Path.Combine(Folder, reference + ".png"))) return "png";
            if (File.Exists(Path.Combine(Folder, reference + ".svg"))) return "svg";
        }
        // The last step reports the fallback name, e.g. "symbol:globe", whether or not that name
        // is a key of Symbols.
        return "symbol:" + LauncherIcons.Symbol(reference);
    }

    /// <summary>
    /// Empty paths and paths rejected by ShortcutCatalog.ValidPath return false without touching
    /// the file system.
    /// </summary>
    static bool Exists(string path) =>
        path.Length > 0 && ShortcutCatalog.ValidPath(path)
        && (File.Exists(path) || Directory.Exists(path));

    public static BitmapSource? For(
        Shortcut item, ShortcutImageStore? images = null,
        IReadOnlyDictionary<string, byte[]>? pending = null)
    {
        BitmapSource? custom = Custom(item, images, pending);
        if (custom is not null) return custom;
        // Web links never use the shell icon, even when their destination happens to name a local
        // path.
        if (item.Kind != ShortcutKind.Web && Exists(item.Destination))
        {
            // If the shell gives no image, the null is cached under this key and later calls go
            // straight on to the brand or symbol art.
            BitmapSource? art = Cached("shell:" + item.Destination,
                () => Shell.Icon(item.Destination, Pixels));
            if (art is not null) return art;
        }
        string reference = LauncherIcons.Reference(item);
        // The tint value is unpacked as 0xRRGGBB; for example 0x3366CC gives R 0x33, G 0x66, B
        // 0xCC at full opacity.
        Color tint = LauncherIcons.Tint(item) is { } t ? Color.FromRgb(
            (byte)(t >> 16), (byte)(t >> 8), (byte)t) : Label;
        return Brand(reference, tint) ?? Symbol(LauncherIcons.Symbol(reference), tint);
    }

    /// <summary>
    /// PNGs are returned as drawn. SVGs are rendered once untinted and then, unless listed in
    /// FullColor, tinted once per colour under a key that includes the colour's text form, e.g.
    /// "svg:name:#E6FFFFFF".
    /// </summary>
    public static BitmapSource? Brand(string reference, Color tint)
    {
        // References rejected by ShortcutCatalog.ValidID are never joined into a file path.
        if (!ShortcutCatalog.ValidID(reference)) return null;
        string png = Path.Combine(Folder, reference + ".png");
        if (File.Exists(png)) return Cached("png:" + reference, () => LoadPng(png));
        string svg = Path.Combine(Folder, reference + ".svg");
        if (!File.Exists(svg)) return null;
        bool full = LauncherIcons.FullColor.Contains(reference);
        var art = Cached("svg:" + reference, () => Svg.Render(File.ReadAllText(svg), Pixels));
        // A failed render stays null; full-colour art is returned without tinting.
        return art is null || full ? art
            : Cached($"svg:{reference}:{tint}", () => Tinted(art, tint));
    }

    /// <summary>
    /// Returns null when the shortcut has no icon reference or when the reference yields no Digest,
    /// so only references in the store's own format get here.
    /// </summary>
    public static BitmapSource? Custom(Shortcut item, ShortcutImageStore? images,
        IReadOnlyDictionary<string, byte[]>? pending = null)
    {
        string? reference = item.Icon;
        if (reference is null || ShortcutImageStore.Digest(reference) is null) return null;
        // Use the editor's unsaved choice when one is supplied, without
        // poisoning the shared cache with a preview that may be discarded.
        if (pending is not null && pending.TryGetValue(reference, out byte[]? bytes))
            return ShortcutImageStore.Valid(bytes, reference) ? Decode(bytes) : null;
        string key = "custom:" + reference;
        // A cached null is ignored, so a custom image that failed earlier is read again.
        if (cache.TryGetValue(key, out BitmapSource? cached) && cached is not null)
            return cached;
        // With no store supplied, bytes is null and the method returns null.
        bytes = images?.Read(reference);
        if (bytes is null) return null;
        BitmapSource? image = Decode(bytes);
        if (image is not null)
        {
            // Keep the cache bounded so a long-running process cannot grow
            // without limit as users revise their choices.
            List<string> old = [.. cache.Keys.Where(k => k.StartsWith("custom:", StringComparison.Ordinal))];
            // Once 128 custom entries exist, all of them are dropped before the new one is added,
            // so the count restarts at one; entries of other kinds are kept.
            if (old.Count >= Pixels) foreach (string k in old) cache.Remove(k);
            cache[key] = image;
        }
        return image;
    }

    /// <summary>
    /// Decodes image bytes in memory and returns null for any of the listed decode failures instead
    /// of throwing.
    /// </summary>
    static BitmapSource? Decode(byte[] data)
    {
        try
        {
            var src = new BitmapImage();
            src.BeginInit();
            src.StreamSource = new MemoryStream(data, writable: false);
            // OnLoad reads the whole stream during EndInit, so the image does not depend on the
            // stream afterward.
            src.CacheOption = BitmapCacheOption.OnLoad;
            src.EndInit();
            // Freezing makes the bitmap read-only so it can be shared across threads and cached.
            src.Freeze();
            return src;
        }
        catch (Exception e) when (e is IOException or NotSupportedException
            or FileFormatException or ArgumentException or InvalidOperationException
            or COMException)
        {
            return null;
        }
    }

    /// <summary>
    /// Unknown names fall back to the "globe" symbol. Each name and tint pair is rendered and
    /// tinted once, and a failed render caches null.
    /// </summary>
    public static BitmapSource? Symbol(string name, Color tint) =>
        Cached($"symbol:{name}:{tint}", () => Svg.Render(
                Symbols.GetValueOrDefault(name, Symbols["globe"]), Pixels) is { } art
            ? Tinted(art, tint) : null);

    /// <summary>
    /// Returns the cached entry for key if present, null included. Otherwise it runs make once,
    /// turns the listed exceptions into null, freezes any image and stores the result.
    /// </summary>
    static BitmapSource? Cached(string key, Func<BitmapSource?> make)
    {
        if (cache.TryGetValue(key, out BitmapSource? cached)) return cached;
        BitmapSource? image;
        try { image = make(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
            or System.Xml.XmlException or FormatException or NotSupportedException
            or ArgumentException or InvalidOperationException or COMException)
        { image = null; }
        // LoadPng, Svg.Render and Shell.Icon return unfrozen bitmaps; freezing here covers every
        // cached source in one place.
        image?.Freeze();
        cache[key] = image; return image;
    }

    /// <summary>
    /// Loads from the file's URI; OnLoad reads the pixels during EndInit so the file is not kept
    /// open.
    /// </summary>
    static BitmapSource LoadPng(string path)
    {
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.UriSource = new Uri(path);
        image.EndInit();
        return image;
    }

    /// <summary>
    /// Keeps only the art's alpha as a shape mask and fills it with the tint, writing premultiplied
    /// Pbgra32.
    /// </summary>
    public static BitmapSource Tinted(BitmapSource art, Color tint)
    {
        // Converting first guarantees four bytes per pixel in B, G, R, A order for the loop below.
        var source = art.Format == PixelFormats.Pbgra32 ? art
            : new FormatConvertedBitmap(art, PixelFormats.Pbgra32, null, 0);
        int width = source.PixelWidth, height = source.PixelHeight;
        var pixels = new byte[width * height * 4];
        source.CopyPixels(pixels, width * 4, 0);
        for (int i = 0; i < pixels.Length; i += 4)
        {
            // Source alpha is scaled by the tint's alpha; with tint Label (A 230) a fully opaque
            // pixel gets 255 * 230 / 255 = 230.
            int alpha = pixels[i + 3] * tint.A / 255;
            // Colour channels are premultiplied by the new alpha, so white at alpha 230 stores 255
            // * 230 / 255 = 230 in each channel.
            pixels[i] = (byte)(tint.B * alpha / 255);
            pixels[i + 1] = (byte)(tint.G * alpha / 255);
            pixels[i + 2] = (byte)(tint.R * alpha / 255);
            pixels[i + 3] = (byte)alpha;
        }
        return BitmapSource.Create(width, height, 96, 96, PixelFormats.Pbgra32,
            null, pixels, width * 4);
    }

    /// <summary>
    /// Built-in symbols on a 24-by-24 view box, drawn in black or default fill; Tinted and Emblem
    /// use only their shape, not their colour.
    /// </summary>
    static readonly Dictionary<string, string> Symbols = new()
    {
        ["globe"] = "<svg viewBox='0 0 24 24'><g fill='none' stroke='#000' stroke-width='1.8'>"
            + "<circle cx='12' cy='12' r='9'/><ellipse cx='12' cy='12' rx='4' ry='9'/>"
            + "<path d='M3 12h18M4.6 7.5h14.8M4.6 16.5h14.8'/></g></svg>",
        ["folder"] = "<svg viewBox='0 0 24 24'><path d='M3 6.5A1.5 1.5 0 0 1 4.5 5H9.2l2 2"
            + "h8.3A1.5 1.5 0 0 1 21 8.5v9a1.5 1.5 0 0 1-1.5 1.5h-15A1.5 1.5 0 0 1 3 17.5z'/></svg>",
        ["photo"] = "<svg viewBox='0 0 24 24'><rect x='2.5' y='4.5' width='19' height='15' rx='2'"
            + " fill='none' stroke='#000' stroke-width='1.8'/><circle cx='8' cy='9.5' r='1.9'/>"
            + "<path d='M4.2 17.8l5-5.6 3.4 3.4 3-3 4.2 5.2z'/></svg>",
        ["app"] = "<svg viewBox='0 0 24 24'><rect x='3' y='3' width='18' height='18' rx='4.5'/></svg>",
        ["circle"] = "<svg viewBox='0 0 24 24'><circle cx='12' cy='12' r='8'/></svg>",
        ["sparkles"] = "<svg viewBox='0 0 24 24'><path d='M10 2.5l1.7 5.3 5.3 1.7-5.3 1.7L10 16.5"
            + "l-1.7-5.3L3 9.5l5.3-1.7zM18 13l.9 2.6 2.6.9-2.6.9L18 20l-.9-2.6-2.6-.9 2.6-.9z'/></svg>",
        ["computer"] = "<svg viewBox='0 0 24 24'><path fill-rule='evenodd'"
            + " d='M4 4h16a1.5 1.5 0 0 1 1.5 1.5V15a1.5 1.5 0 0 1-1.5 1.5H4A1.5 1.5 0 0 1 2.5 15"
            + "V5.5A1.5 1.5 0 0 1 4 4zm.5 2v8.5h15V6zM11 16.5h2V19h-2zM8 19h8v1.5H8z'/></svg>",
        ["letter-m"] = "<svg viewBox='0 0 24 24'><path fill-rule='evenodd' d='M6 3h12a3 3 0 0 1 3 3v12a3"
            + " 3 0 0 1-3 3H6a3 3 0 0 1-3-3V6a3 3 0 0 1 3-3zm1.5 4.5v9h2.2v-5.4l2.3 3.6 2.3-3.6v5.4"
            + "h2.2v-9h-2.2L12 11.3 9.7 7.5z'/></svg>",
        ["plus"] = "<svg viewBox='0 0 24 24'><path d='M10.8 4h2.4v6.8H20v2.4h-6.8V20h-2.4v-6.8H4v-2.4h6.8z'/></svg>",
        ["bell"] = "<svg viewBox='0 0 24 24'><path d='M12 2.5a1.5 1.5 0 0 1 1.5 1.5v.7A6 6 0 0 1 18 10.5v4.2"
            + "l1.8 2.3v1H4.2v-1L6 14.7v-4.2a6 6 0 0 1 4.5-5.8V4A1.5 1.5 0 0 1 12 2.5z"
            + "M9.5 19.5h5a2.5 2.5 0 0 1-5 0z'/></svg>",
        ["clipboard"] = "<svg viewBox='0 0 24 24'><path fill-rule='evenodd' d='M9 2.5h6a1 1 0 0 1 1 1V4h2.5"
            + "A1.5 1.5 0 0 1 20 5.5v15a1.5 1.5 0 0 1-1.5 1.5h-13A1.5 1.5 0 0 1 4 20.5v-15A1.5 1.5 0 0 1"
            + " 5.5 4H8v-.5a1 1 0 0 1 1-1zM9.5 4v1.5h5V4zM6 6v14h12V6h-2v1.5H8V6zM8 10.5h8V12H8zM8 14h8v1.5H8"
            + "zM8 17.5h5V19H8z'/></svg>",
        ["gear"] = Gear(),
        ["shrink"] = "<svg viewBox='0 0 24 24'><path d='M10.5 10.5H4.5L6.6 8.4L3.2 5L5 3.2L8.4 6.6L10.5 4.5ZM13.5 13.5H19.5L17.4 15.6L20.8 19L19 20.8L15.6 17.4L13.5 19.5Z'/></svg>",
        ["expand"] = "<svg viewBox='0 0 24 24'><path d='M3 3H9L6.9 5.1L10.3 8.5L8.5 10.3L5.1 6.9L3 9ZM21 21H15L17.1 18.9L13.7 15.5L15.5 13.7L18.9 17.1L21 15Z'/></svg>",
    };

    /// <summary>
    /// Builds an eight-toothed gear outline with a round hole, as SVG path text.
    /// </summary>
    static string Gear()
    {
        var d = new System.Text.StringBuilder();
        var c = System.Globalization.CultureInfo.InvariantCulture;
        const double outer = 10.3, tip = 7.9;
        // Teeth are centred every π/4 radians. Each adds four points: radius tip at ±0.30 rad and
        // radius outer at ±0.17 rad around its centre.
        for (int tooth = 0; tooth < 8; tooth++)
        {
            double center = tooth * Math.PI / 4;
            foreach (var (angle, radius) in new[] {
                (center - 0.30, tip), (center - 0.17, outer),
                (center + 0.17, outer), (center + 0.30, tip) })
            {
                // The first point starts the path with M and every later one is a line. For tooth
                // 0 the first point is 12 + 7.9·cos(−0.3) ≈ 19.547 and 12 + 7.9·sin(−0.3) ≈ 9.665,
                // written "M19.547 9.665".
                char command = d.Length == 0 ? 'M' : 'L';
                // The invariant culture keeps a dot as the decimal separator, which SVG path data
                // requires.
                d.Append(command).Append((12 + radius * Math.Cos(angle))
                    .ToString("0.###", c)).Append(' ')
                    .Append((12 + radius * Math.Sin(angle)).ToString("0.###", c));
            }
        }
        // Closes the outline, then adds a circle of radius 3.4 at the centre; with evenodd filling
        // it becomes a hole.
        d.Append("ZM15.4 12A3.4 3.4 0 1 0 8.6 12A3.4 3.4 0 1 0 15.4 12Z");
        return $"<svg viewBox='0 0 24 24'><path fill-rule='evenodd' d='{d}'/></svg>";
    }

    // A polished metal mark with a drop shadow on a transparent square.
    // Geometry comes from the SVG path data.
    public static DrawingImage Emblem(string name, Color color)
    {
        // Blends a toward b by fraction t per channel, e.g. (200, 100, 40) half toward black gives
        // (100, 50, 20); alpha is dropped.
        static Color Mix(Color a, Color b, double t) => Color.FromRgb(
            (byte)(a.R + (b.R - a.R) * t), (byte)(a.G + (b.G - a.G) * t),
            (byte)(a.B + (b.B - a.B) * t));
        // Indexes Symbols directly, so unlike Symbol an unknown name throws KeyNotFoundException.
        Geometry shape = Svg.Outline(Symbols[name]);
        Geometry Moved(double dy)
        {
            // Each shadow layer needs its own copy because the offset is set through the
            // geometry's Transform.
            Geometry copy = shape.Clone();
            copy.Transform = new TranslateTransform(0, dy);
            return copy;
        }
        // The gradient runs from bottom-left to upper-right: dark, base, a near-white band in the
        // middle, base, then dark again.
        var metal = new LinearGradientBrush { StartPoint = new Point(0, 1), EndPoint = new Point(1, 0.3) };
        metal.GradientStops.Add(new GradientStop(Mix(color, Colors.Black, 0.5), 0));
        metal.GradientStops.Add(new GradientStop(color, 0.25));
        metal.GradientStops.Add(new GradientStop(Mix(color, Colors.White, 0.85), 0.5));
        metal.GradientStops.Add(new GradientStop(color, 0.75));
        metal.GradientStops.Add(new GradientStop(Mix(color, Colors.Black, 0.35), 1));
        var group = new DrawingGroup();
        // A transparent 24-by-24 square fixes the drawing's bounds to the full view box, so the
        // emblem keeps its position and proportions when scaled.
        group.Children.Add(new GeometryDrawing(Brushes.Transparent, null, new RectangleGeometry(new Rect(0, 0, 24, 24))));
        // Two soft shadows at 1.9 and 1.3 units below, then a dark copy at 1.32 that shows as a
        // rim beneath the metal face drawn last.
        group.Children.Add(new GeometryDrawing(new SolidColorBrush(Color.FromArgb(50, 0, 0, 0)), null, Moved(1.9)));
        group.Children.Add(new GeometryDrawing(new SolidColorBrush(Color.FromArgb(80, 0, 0, 0)), null, Moved(1.3)));
        group.Children.Add(new GeometryDrawing(new SolidColorBrush(Mix(color, Colors.Black, 0.65)), null, Moved(1.32)));
        group.Children.Add(new GeometryDrawing(metal, null, shape));
        var image = new DrawingImage(group);
        // Frozen so it can be shared and used from any thread.
        image.Freeze();
        return image;
    }

    // Loads the shell's icon for a file or folder, so the asset
    // keeps its own outline, badge, and transparency.
    static class Shell
    {
        [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
        static extern void SHCreateItemFromParsingName(string path, IntPtr context,
            [In] ref Guid id, [MarshalAs(UnmanagedType.Interface)] out IShellItemImageFactory item);

        [DllImport("gdi32.dll")]
        static extern int GetObject(IntPtr h, int size, ref BitmapHeader header);

        [DllImport("gdi32.dll")]
        static extern int GetDIBits(IntPtr dc, IntPtr bitmap, uint start, uint lines,
            byte[] bits, ref BitmapInfo info, uint usage);

        [DllImport("user32.dll")] static extern IntPtr GetDC(IntPtr window);
        [DllImport("user32.dll")] static extern int ReleaseDC(IntPtr window, IntPtr dc);
        [DllImport("gdi32.dll")] static extern bool DeleteObject(IntPtr h);

        /// <summary>
        /// Mirrors the GDI BITMAP structure filled by GetObject.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct BitmapHeader
        {
            public int Type, Width, Height, WidthBytes;
            public short Planes, BitsPixel;
            public IntPtr Bits;
        }

        /// <summary>
        /// Mirrors BITMAPINFOHEADER, the format request passed to GetDIBits.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct BitmapInfo
        {
            public int Size, Width, Height;
            public short Planes, BitCount;
            public int Compression, ImageSize, XPels, YPels, Used, Important;
        }

        [StructLayout(LayoutKind.Sequential)]
        struct Size { public int Cx, Cy; }

        [ComImport, Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b"),
         InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface IShellItemImageFactory
        {
            /// <summary>
            /// PreserveSig returns the HRESULT as an int rather than throwing, so a failed image
            /// request becomes null below.
            /// </summary>
            [PreserveSig]
            int GetImage(Size size, int flags, out IntPtr bitmap);
        }

        public static BitmapSource? Icon(string path, int pixels)
        {
            Guid id = typeof(IShellItemImageFactory).GUID;
            // With PreserveSig false a failure here throws, and Cached turns that exception into a
            // cached null.
            SHCreateItemFromParsingName(path, IntPtr.Zero, ref id, out var item);
            try
            {
                if (item.GetImage(new Size { Cx = pixels, Cy = pixels }, 0x04
                        // IconOnly: one shell representation for both the
                        // executable and the icon it advertises. The icon may
                        // be larger than requested; the canvas scales to fit.
                        | 0x01, out IntPtr bitmap) != 0 || bitmap == IntPtr.Zero)
                    return null;
                try
                {
                    var header = new BitmapHeader();
                    GetObject(bitmap, Marshal.SizeOf<BitmapHeader>(), ref header);
                    // GDI bitmaps may store a negative height for top-down rows, so only its
                    // magnitude is used.
                    int width = header.Width, height = Math.Abs(header.Height);
                    // Empty or oversized images are rejected; 1024 by 1024 caps the buffer at 4
                    // MiB.
                    if (width <= 0 || height <= 0 || width > 1024 || height > 1024)
                        return null;
                    var info = new BitmapInfo { Size = Marshal.SizeOf<BitmapInfo>(),
                        Width = width, Height = -height, Planes = 1, BitCount = 32 };
                    var representation = new byte[width * height * 4];
                    // A screen device context is needed only for the GetDIBits call and is
                    // released right after.
                    IntPtr dc = GetDC(IntPtr.Zero);
                    try
                    {
                        // Usage 0 asks for RGB values; a return of 0 means no lines were copied.
                        if (GetDIBits(dc, bitmap, 0, (uint)height, representation,
                                ref info, 0) == 0)
                            return null;
                    }
                    finally { ReleaseDC(IntPtr.Zero, dc); }
                    // An all-zero alpha channel is an opaque device bitmap.
                    var format = PixelFormats.Pbgra32;
                    // Without this, a bitmap whose alpha bytes are all zero would show fully
                    // transparent as Pbgra32; Bgr32 ignores that byte.
                    if (representation.Where((_, i) => i % 4 == 3).All(a => a == 0))
                        format = PixelFormats.Bgr32;
                    // The returned bitmap holds its own copy of the pixels, so the HBITMAP can be
                    // deleted afterward.
                    return BitmapSource.Create(width, height, 96, 96, format,
                        null, representation, width * 4);
                }
                finally { DeleteObject(bitmap); }
            }
            finally { Marshal.ReleaseComObject(item); }
        }
    }
}
