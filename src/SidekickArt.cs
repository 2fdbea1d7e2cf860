/*
 * The pipeline that reworks a sidekick's artwork. SidekickArt loads an image into a frozen
 * 96-DPI premultiplied BGRA bitmap and derives frames from it. KickFrames builds and caches 24
 * leg-kick frames per body bitmap, while Blink and Gaze rewrite pixels inside eye ellipses
 * supplied by DesktopSidekicks. All derived bitmaps are frozen and may come back from a cache, so
 * callers share them.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using WpfButton = System.Windows.Controls.Button;
using WpfPanel = System.Windows.Controls.Panel;
using WpfTextBox = System.Windows.Controls.TextBox;
using WpfPoint = System.Windows.Point;
using WpfCursors = System.Windows.Input.Cursors;
using DrawingColor = System.Drawing.Color;
using DrawingIcon = System.Drawing.Icon;
using DrawingImage = System.Drawing.Image;
using WpfColor = System.Windows.Media.Color;
using GdiPoint = System.Drawing.Point;

namespace CompanionDock;

internal static class SidekickArt
{
    /// <summary>
    /// Decodes at the given pixel width, and the height follows the aspect ratio. OnLoad reads the
    /// file fully at EndInit. The pixels are then copied into a new bitmap pinned to 96 DPI, so one
    /// pixel equals one drawing unit in KickFrame.
    /// </summary>
    internal static BitmapSource Load(string path, int pixels)
    {
        var source = new BitmapImage();
        source.BeginInit(); source.UriSource = new System.Uri(path);
        source.DecodePixelWidth = pixels; source.CacheOption = BitmapCacheOption.OnLoad;
        source.CreateOptions = BitmapCreateOptions.IgnoreColorProfile; source.EndInit(); source.Freeze();
        var converted = new FormatConvertedBitmap(source, PixelFormats.Pbgra32, null, 0);
        var pixelsArray = new byte[converted.PixelWidth * converted.PixelHeight * 4];
        converted.CopyPixels(pixelsArray, converted.PixelWidth*4, 0);
        var result = BitmapSource.Create(converted.PixelWidth, converted.PixelHeight, 96, 96, PixelFormats.Pbgra32, null, pixelsArray, converted.PixelWidth*4);
        result.Freeze(); return result;
    }
    /// <summary>
    /// Keyed only by the body bitmap, so the kind given on the first request fixes the cached
    /// frames. An entry goes away once its body is collected.
    /// </summary>
    static readonly System.Runtime.CompilerServices.ConditionalWeakTable<BitmapSource, BitmapSource[]> Kicks = new();
    internal static BitmapSource[] KickFrames(DesktopSidekicks.Kind kind, BitmapSource body) => Kicks.GetValue(body, b =>
        Enumerable.Range(0, DesktopSidekicks.KickFrames).Select(i => KickFrame(kind, b, DesktopSidekicks.Phase(i), 1)).ToArray());
    internal static BitmapSource KickFrame(DesktopSidekicks.Kind kind, BitmapSource body, double phase, double strength)
    {
        int w = body.PixelWidth, h = body.PixelHeight;
        // hip is the hip line in pixels, and split is the x that separates the left leg from the
        // right.
        double hip = kind.Hip * h, split = kind.Split * w;
        var whole = new Rect(0, 0, w, h);
        var composed = new DrawingVisual();
        RenderOptions.SetBitmapScalingMode(composed, BitmapScalingMode.HighQuality);
        using (var c = composed.RenderOpen())
        {
            // The body above the hip is drawn unchanged.
            c.PushClip(new RectangleGeometry(new Rect(0, 0, w, hip)));
            c.DrawImage(body, whole); c.Pop();
            for (int leg = 0; leg < 2; leg++)
            {
                // The matrix maps (x, y) to (x + shear·(y − hip), hip + scale·(y − hip)), so
                // points on the hip stay put. With hip 100, scale 0.9 and shear 0.1, a foot at y
                // 200 lands at y 190, shifted 10 px right.
                var (scale, shear) = DesktopSidekicks.Leg(DesktopSidekicks.Wave(phase, leg, strength), leg);
                // Shear around the shared hip, then scale vertically below it.
                c.PushTransform(new MatrixTransform(1, 0, shear, scale, -shear * hip, hip * (1 - scale)));
                // Pushed after the transform, the clip moves with the leg. It starts half a pixel
                // above the hip, so the leg overlaps the upper body slightly.
                c.PushClip(new RectangleGeometry(leg == 0 ? new Rect(0, hip - .5, split, h - hip + .5)
                                                          : new Rect(split, hip - .5, w - split, h - hip + .5)));
                // The two pops remove the clip and the transform before the next leg.
                c.DrawImage(body, whole); c.Pop(); c.Pop();
            }
        }
        var result = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
        result.Render(composed); result.Freeze(); return result;
    }
    /// <summary>
    /// Returns premultiplied BGRA bytes, four per pixel, with rows packed without padding.
    /// </summary>
    static byte[] Pixels(BitmapSource b)
    {
        var f = new FormatConvertedBitmap(b, PixelFormats.Pbgra32, null, 0);
        var p = new byte[f.PixelWidth * f.PixelHeight * 4];
        f.CopyPixels(p, f.PixelWidth * 4, 0); return p;
    }
    /// <summary>
    /// Shared across threads under its own lock, and emptied whole once it passes 64 entries.
    /// </summary>
    static readonly Dictionary<string, BitmapSource> Faces = new();
    internal static BitmapSource Blink(string id, BitmapSource body, BitmapSource? donor)
        => Face(id, body, donor, 0);
    internal static BitmapSource Gaze(string id, BitmapSource body, double amount)
        => Face(id, body, null, amount);
    static BitmapSource Face(string id, BitmapSource body, BitmapSource? donor, double gaze)
    {
        int width = body.PixelWidth, height = body.PixelHeight;
        // The key holds the id, the width, and either the gaze rounded to three decimals or
        // "blink". The donor bitmap is not part of it.
        string key = $"{id}@{width}|" + (donor == null ? "gaze" + gaze.ToString("F3") : "blink");
        // The face is built outside the lock, so two threads may build the same face, and the
        // later store wins.
        lock (Faces) if (Faces.TryGetValue(key, out var ready)) return ready;
        var source = Pixels(body);
        // Gaze reads from the untouched source while writing into the copy, so a pixel never
        // samples one that was already moved.
        var pixels = (byte[])source.Clone();
        // A donor of another size yields null, and the blink then returns an unchanged copy of the
        // body.
        var donorPixels = donor != null && donor.PixelWidth == width && donor.PixelHeight == height ? Pixels(donor) : null;
        // Eye coordinates use a width of 1254. For a 300 px body, scale is about 0.239, so an eye
        // at x 627 lands near pixel 150.
        double scale = width / 1254d;
        foreach (var (centerX, centerY, rx, ry) in DesktopSidekicks.Eyes(id))
            for (int y = Math.Max(0, (int)((centerY - ry) * scale)); y < Math.Min(height, (int)((centerY + ry) * scale) + 1); y++)
                for (int x = Math.Max(0, (int)((centerX - rx) * scale)); x < Math.Min(width, (int)((centerX + rx) * scale) + 1); x++)
                {
                    // distance is 0 at the eye centre and 1 on the ellipse outline; only pixels
                    // strictly inside are changed.
                    double dx = (x / scale - centerX) / rx, dy = (y / scale - centerY) / ry, distance = Math.Sqrt(dx * dx + dy * dy);
                    if (distance >= 1) continue;
                    int offset = (y * width + x) * 4;
                    if (donor != null)
                    {
                        if (donorPixels is null) continue;
                        double weight = DesktopSidekicks.BlinkWeight(distance);
                        // Only the three colour channels are blended, weighted by BlinkWeight;
                        // alpha keeps the body's value.
                        for (int i = 0; i < 3; i++) pixels[offset + i] = (byte)Math.Round(pixels[offset + i] * (1 - weight) + donorPixels[offset + i] * weight);
                        continue;
                    }
                    // Shift the eye ink inside the eye outline.
                    double sourceX = Math.Clamp(x - DesktopSidekicks.GazeShift(gaze, scale, distance), 0, width - 1);
                    // Interpolates between two neighbours on the same row. A shift of 2.3 at x 100
                    // gives sourceX 97.7, which takes 30% of pixel 97 and 70% of pixel 98.
                    int x0 = (int)sourceX, x1 = Math.Min(width - 1, x0 + 1); double frac = sourceX - x0;
                    for (int i = 0; i < 3; i++)
                    {
                        double a = source[(y * width + x0) * 4 + i], b = source[(y * width + x1) * 4 + i];
                        pixels[offset + i] = (byte)Math.Round(a + (b - a) * frac);
                    }
                }
        var result = BitmapSource.Create(width, height, 96, 96, PixelFormats.Pbgra32, null, pixels, width * 4);
        result.Freeze(); lock (Faces) { if (Faces.Count > 64) Faces.Clear(); Faces[key] = result; }
        return result;
    }
}
