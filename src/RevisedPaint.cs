/*
 * Draws a dock's toy artwork as two layers, each built from the full sprite, a clean plate image
 * and transformed cut-outs of single pieces. Back paints the sprite with holes where active or
 * carried toys sit, then paints plate patches into those holes and runs each toy's animation.
 * Front redraws each foreground region clipped to its outline, or to the outline minus its moving
 * parts while that region plays or is dragged, and then draws the same animation or drag over it.
 * Geometry derived from a piece is frozen and cached per piece, and background clip geometry is
 * cached by a signature string. A knight dock without a layout hands its animation to
 * RevisedKnight.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml.Linq;
using Forms = System.Windows.Forms;
using WpfApplication = System.Windows.Application;
using WpfClipboard = System.Windows.Clipboard;
using WpfColor = System.Windows.Media.Color;
using WpfMessageBox = System.Windows.MessageBox;

namespace CompanionDock
{
    /// <summary>
    /// Every member is static, so the geometry, clip and pixel caches below are shared by all docks
    /// drawn in the process.
    /// </summary>
    internal static class RevisedPaint
    {
        /// <summary>
        /// Appends the .png extension, so callers pass bare resource names such as a layout's Plate
        /// or the knight clean plate.
        /// </summary>
        static BitmapSource Image(string resource, double displayDip) => DockPaint.Image(resource + ".png", displayDip);
        /// <summary>
        /// Oval pieces become an ellipse over their box and other pieces a polygon of their points;
        /// this is rebuilt on every call, so it is cached only through the wrappers below.
        /// </summary>
        static Geometry Raw(MechPiece p) => p.Oval is Box b ? new EllipseGeometry(DockPaint.R(b))
            : DockPaint.Polygon(p.Points.ToArray());
        /// <summary>
        /// Holds the derived geometries of each piece under the names "shape", "patch", "lifted"
        /// and "excluded"; the weak keys let an entry go away with its piece.
        /// </summary>
        static readonly ConditionalWeakTable<MechPiece, Dictionary<string, Geometry>> Grown = new();
        /// <summary>
        /// Builds a named geometry on first request only and freezes it so the same instance can be
        /// reused on every frame; later calls with the same name ignore make.
        /// </summary>
        static Geometry Cached(MechPiece p, string name, Func<Geometry> make)
        {
            Dictionary<string, Geometry> geometries = Grown.GetOrCreateValue(p);
            if (!geometries.TryGetValue(name, out Geometry? cached))
            {
                cached = make();
                cached.Freeze();
                geometries[name] = cached;
            }
            return cached;
        }
        /// <summary>
        /// Approximates growing g outward by margin: it unions g with twelve copies shifted margin
        /// units along directions 30° apart. With margin 1.15 the first copy moves (1.15, 0) and
        /// the fourth (0, 1.15); between those directions the growth is slightly less than margin.
        /// </summary>
        internal static Geometry Expanded(Geometry g, double margin)
        {
            Geometry result = g;
            for (int i = 0; i < 12; i++)
            {
                double angle = i * Math.PI / 6;
                Geometry copy = g.Clone();
                // Consecutive offsets bridge the separate fragments while
                // keeping ordinary closed combines idempotent.
                copy.Transform = new TranslateTransform(Math.Cos(angle) * margin, Math.Sin(angle) * margin);
                result = Geometry.Combine(result, copy, GeometryCombineMode.Union, null);
            }
            return result;
        }
        /// <summary>
        /// A piece with EdgePadding uses its raw outline grown by that padding, and this is cached;
        /// otherwise the raw geometry is used as is. Piece clips to this shape when it moves a
        /// cut-out.
        /// </summary>
        static Geometry Shape(MechPiece p) => p.EdgePadding is double margin
            ? Cached(p, "shape", () => Expanded(Raw(p), margin)) : Raw(p);
        /// <summary>
        /// The area that Patch fills with clean plate. For padded pieces it is the shape grown by a
        /// further 1.15, so it reaches past the outline Piece clips to; otherwise an explicit Patch
        /// box wins over the piece's own shape.
        /// </summary>
        static Geometry PatchShape(MechPiece p) => p.EdgePadding is double margin
            ? Cached(p, "patch", () => Expanded(Shape(p), 1.15))
            : p.Patch is Box patch ? new RectangleGeometry(DockPaint.R(patch)) : Shape(p);
        /// <summary>
        /// The hole left behind by a carried bag target, 0.5 wider than its shape.
        /// </summary>
        internal static Geometry Lifted(MechPiece p) => Cached(p, "lifted", () => Expanded(Shape(p), 0.5));
        /// <summary>
        /// Used by PlayingClip for the bag. A padded piece grows its raw outline once by padding
        /// plus 1.15, which is not the same as PatchShape's two successive expansions.
        /// </summary>
        internal static Geometry Excluded(MechPiece p) => p.EdgePadding is double margin
            ? Cached(p, "excluded", () => Expanded(Raw(p), margin + 1.15)) : Shape(p);
        /// <summary>
        /// Builds a throwaway piece with no points, an oval box and its pivot at the box centre.
        /// Boombox discs and radio dials use it so they can be patched and animated like real
        /// pieces.
        /// </summary>
        static MechPiece Oval(Box b, Box? patch = null) => new([], b, (b.MidX, b.MidY), patch, null);
        static Brush Fill(WpfColor c, double alpha) => DockPaint.Brush(c, alpha);
        static Pen Line(WpfColor c, double alpha, double width)
        {
            Pen pen = new(Fill(c, alpha), width) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
            pen.Freeze();
            return pen;
        }
        static Point P(double x, double y) => DockPaint.P(x, y);
        /// <summary>
        /// Draws the whole artwork clipped to one piece's shape under a transform built about the
        /// piece's pivot from a y shift dy, a turn by angle and a vertical scale sy. The clip is
        /// pushed after the transform, so the clip outline moves with the image and the piece moves
        /// as a rigid cut-out.
        /// </summary>
        static void Piece(DrawingContext dc, MechPiece piece, ImageSource image, double angle = 0, double dy = 0, double sy = 1, double alpha = 1)
        {
            Affine a = Affine.Identity.Translate(piece.Pivot.X, piece.Pivot.Y + dy).Rotate(angle).Scale(1, sy)
                .Translate(-piece.Pivot.X, -piece.Pivot.Y);
            dc.PushTransform(new MatrixTransform(MechanismPaint.ToWpf(a)));
            dc.PushClip(Shape(piece));
            // The opacity layer is pushed and popped under the same test, so the count of Pop
            // calls always matches the pushes.
            if (alpha < 1) dc.PushOpacity(Math.Max(0, alpha));
            dc.DrawImage(image, Art);
            if (alpha < 1) dc.Pop();
            dc.Pop(); dc.Pop();
        }
        /// <summary>
        /// Returns the part of a piece to cut out of the sprite, or null when the piece has no
        /// ClearAbove value, so Holes yields nothing for it. The hole is the patch area from y =
        /// top downward, plus a band 1.5 wide on each side of the patch outline. That band is kept
        /// only from max(top, pivot y) + 0.5 downward.
        /// </summary>
        static Geometry? Cleared(MechPiece p)
        {
            if (p.ClearAbove is not double top) return null;
            Geometry plate = PatchShape(p);
            var above = new RectangleGeometry(DockPaint.R(new Box(-500, top, 1500, 1500)));
            Geometry outline = plate.GetWidenedPathGeometry(new Pen(Brushes.Black, 3));
            var protectedOutline = Geometry.Combine(outline,
                new RectangleGeometry(DockPaint.R(new Box(-500, Math.Max(top, p.Pivot.Y) + .5, 1500, 1500))),
                GeometryCombineMode.Intersect, null);
            return Geometry.Combine(Geometry.Combine(plate, above, GeometryCombineMode.Intersect, null),
                protectedOutline, GeometryCombineMode.Union, null);
        }
        /// <summary>
        /// Fills the patch area with clean plate. With ClearAbove only the part above y = top is
        /// filled, which is the part Cleared leaves in the sprite; the part from top downward stays
        /// a hole in the back layer.
        /// </summary>
        static void Patch(DrawingContext dc, MechPiece p, ImageSource plate)
        {
            Geometry clear = p.ClearAbove is double top
                ? Geometry.Combine(PatchShape(p),
                    new RectangleGeometry(DockPaint.R(new Box(-500, -500, 1500, top + 500))),
                    GeometryCombineMode.Intersect, null)
                : PatchShape(p);
            dc.PushClip(clear);
            dc.DrawImage(plate, Art);
            dc.Pop();
        }
        /// <summary>
        /// Converts a rectangle in the calibration space into a pixel rectangle clamped to the
        /// image, and into Place, that pixel rectangle mapped back into calibration units. For a
        /// 2200x1466 image (scale 2) and r = (10.3, 20, 50, 40): left = round(20.6) = 21, top = 40,
        /// right = round(120.6) = 121, bottom = 120. That gives pixels (21, 40, 100, 80) and Place
        /// (10.5, 20, 50, 40). Because right and bottom are clamped to at least left and top, width
        /// and height are never negative.
        /// </summary>
        static (Int32Rect Pixels, Rect Place) Region(BitmapSource image, (double X, double Y, double W, double H) r)
        {
            // All toy hole silhouettes are calibrated against the 1100x733
            // idle sprite. Sample the real image pixels with that
            // resolution-independent scale.
            double sx = image.PixelWidth / 1100d;
            double sy = image.PixelHeight / 733d;
            int left = Math.Clamp((int)Math.Round(r.X * sx), 0, image.PixelWidth);
            int top = Math.Clamp((int)Math.Round(r.Y * sy), 0, image.PixelHeight);
            int right = Math.Clamp((int)Math.Round((r.X + r.W) * sx), left, image.PixelWidth);
            int bottom = Math.Clamp((int)Math.Round((r.Y + r.H) * sy), top, image.PixelHeight);
            return (new Int32Rect(left, top, right - left, bottom - top),
                DockPaint.R(RevisedDock.Rect(left / sx, top / sy, (right - left) / sx, (bottom - top) / sy)));
        }
        /// <summary>
        /// Crops the rectangle and converts it to premultiplied BGRA, 4 bytes per pixel in rows of
        /// Width × 4 bytes.
        /// </summary>
        static byte[] Pixels(BitmapSource image, Int32Rect r)
        {
            byte[] pixels = new byte[r.Width * r.Height * 4];
            new FormatConvertedBitmap(new CroppedBitmap(image, r), PixelFormats.Pbgra32, null, 0).CopyPixels(pixels, r.Width * 4, 0);
            return pixels;
        }
        /// <summary>
        /// pixels must hold width × height × 4 bytes in the same premultiplied BGRA layout that
        /// Pixels produces; the bitmap is frozen at 96 dpi.
        /// </summary>
        static BitmapSource Picture(byte[] pixels, int width, int height)
        {
            var result = BitmapSource.Create(width, height, 96, 96, PixelFormats.Pbgra32, null, pixels, width * 4);
            result.Freeze(); return result;
        }
        /// <summary>
        /// One dehazed mailbox patch per plate bitmap. The factory runs only on the first request
        /// for a plate, which is enough because the region depends only on the plate's pixel size
        /// and a fixed rectangle.
        /// </summary>
        static readonly ConditionalWeakTable<BitmapSource, BitmapSource> Backings = new();
        /// <summary>
        /// Crops the mailbox area of the plate, passes the bytes to Dehaze, builds a bitmap from
        /// that same array and draws it over the pixel-snapped Place. Empty regions are skipped
        /// before any cropping.
        /// </summary>
        static void RestoreMailbox(DrawingContext dc, BitmapSource plate)
        {
            (Int32Rect region, Rect place) = Region(plate, RevisedDock.MailboxRegion);
            if (region.Width == 0 || region.Height == 0) return;
            BitmapSource clean = Backings.GetValue(plate, p =>
            {
                byte[] pixels = Pixels(p, region);
                RevisedDock.Dehaze(pixels);
                return Picture(pixels, region.Width, region.Height);
            });
            dc.DrawImage(clean, place);
        }
        /// <summary>
        /// The sprite's (open) and plate's (closed) bytes for one chest region, kept with the plate
        /// they came from so a different plate can be detected.
        /// </summary>
        sealed record ChestPixels(BitmapSource Plate, Int32Rect Region, Rect Place, byte[] Open, byte[] Closed);
        static readonly ConditionalWeakTable<BitmapSource, ChestPixels> Chests = new();
        /// <summary>
        /// Draws the chest region as a mix of the sprite and plate bytes, weighted by the blend
        /// that RevisedDock derives from age. It returns early when the blend is zero or below, or
        /// when the sprite and plate differ in pixel size, because the two crops must line up byte
        /// for byte. The byte crops are cached per sprite and rebuilt when the plate changes, but a
        /// new mixed bitmap is built on every call.
        /// </summary>
        static void ClosedChest(DrawingContext dc, BitmapSource image, BitmapSource plate,
            (double X, double Y, double W, double H) region, double age)
        {
            double alpha = RevisedDock.ClosedChestBlend(age);
            if (alpha <= 0 || plate.PixelWidth != image.PixelWidth || plate.PixelHeight != image.PixelHeight) return;
            if (!Chests.TryGetValue(image, out ChestPixels? pixels) || pixels.Plate != plate)
            {
                (Int32Rect crop, Rect place) = Region(image, region);
                pixels = new(plate, crop, place, Pixels(image, crop), Pixels(plate, crop));
                Chests.AddOrUpdate(image, pixels);
            }
            dc.DrawImage(Picture(Landing.Mix(pixels.Open, pixels.Closed, alpha), pixels.Region.Width, pixels.Region.Height), pixels.Place);
        }
        /// <summary>
        /// Yields the geometries to cut out of the sprite for one active toy. A Clipboard region of
        /// a closed-chest layout cuts its chest rectangle only while the blend is above zero. A
        /// Clipboard region without a closed chest fails the when guard and falls to the loop
        /// below. Bag cuts only its lifted target, and a mailbox that is not intact cuts its whole
        /// region. Every other region cuts the Cleared area of each part, skipping parts without
        /// ClearAbove.
        /// </summary>
        static IEnumerable<Geometry> Holes(MechLayout l, DockRegion kind, double age, BitmapSource image, BitmapSource plate)
        {
            switch (kind)
            {
                case DockRegion.Clipboard when RevisedDock.ClosedChests.TryGetValue(l.Key, out var region):
                    if (RevisedDock.ClosedChestBlend(age) > 0)
                        yield return new RectangleGeometry(Region(image, region).Place);
                    yield break;
                case DockRegion.Bag:
                    // A carried toy leaves a complete hole.
                    yield return Lifted(l.Target); yield break;
                case DockRegion.Mailbox:
                    if (RevisedDock.IntactMailboxes.Contains(l.Key)) yield break;
                    // The mailbox hole is measured on the plate's pixel grid, matching the Place
                    // that RestoreMailbox later draws into.
                    yield return new RectangleGeometry(Region(plate, RevisedDock.MailboxRegion).Place);
                    yield break;
            }
            foreach (MechPiece piece in l.Parts(kind))
                if (Cleared(piece) is Geometry clear) yield return clear;
        }
        /// <summary>
        /// The destination rectangle for every full-artwork draw. Sprite, plate and transformed
        /// copies all land here, so their pixels line up.
        /// </summary>
        static readonly Rect Art = DockPaint.R(DockDesign.ArtworkRect);
        /// <summary>
        /// Clip for the back layer, keyed by dock, sprite width and active-toy signature; a null
        /// value records that the signature produced no holes.
        /// </summary>
        static readonly Dictionary<string, Geometry> ArtClips = [];
        /// <summary>
        /// PlayingClip results per dock key and region; nothing removes entries from this cache.
        /// </summary>
        static readonly Dictionary<(string Key, DockRegion Kind), Geometry> FrontClips = [];
        /// <summary>
        /// The order in which Back collects and draws active toys, so a later toy's patches and
        /// animation paint over an earlier one's.
        /// </summary>
        public static readonly DockRegion[] Toys = [DockRegion.Mailbox, DockRegion.Voice, DockRegion.Boombox,
            DockRegion.ArcadeLeft, DockRegion.Clipboard, DockRegion.Reminder, DockRegion.Bag];
        static readonly WpfColor Gold = WpfColor.FromRgb(255, 209, 77);
        static readonly WpfColor Yellow = WpfColor.FromRgb(255, 204, 0);
        static readonly WpfColor Orange = WpfColor.FromRgb(255, 149, 0);
        static readonly WpfColor Cyan = WpfColor.FromRgb(0, 255, 255);
        /// <summary>
        /// Colours for the boombox disc rings, picked by ((int)(age × 2) + disc) % 6, so the colour
        /// steps every half unit of age. At age 1.3, disc 1 gets index (2 + 1) % 6 = 3.
        /// </summary>
        public static readonly WpfColor[] Accents =
        [
            WpfColor.FromRgb(255, 45, 85),
            WpfColor.FromRgb(50, 173, 230),
            WpfColor.FromRgb(255, 204, 0),
            WpfColor.FromRgb(175, 82, 222),
            WpfColor.FromRgb(52, 199, 89),
            WpfColor.FromRgb(255, 149, 0)
        ];
        /// <summary>
        /// Theme tint for JewelAction; an unknown or missing theme falls back to Cyan.
        /// </summary>
        static readonly Dictionary<string, WpfColor> Tints = new()
        {
            ["ghost-captain"] = Cyan,
            ["ghost-brute"] = Orange,
            ["ghost-trickster"] = WpfColor.FromRgb(255, 59, 48),
            ["ghost-witch"] = WpfColor.FromRgb(0, 199, 190),
            ["ghost-duelist"] = WpfColor.FromRgb(175, 82, 222),
            ["anime-necromancer"] = WpfColor.FromRgb(175, 82, 222),
            ["anime-archer"] = Cyan,
            ["anime-winged_knight"] = Yellow,
            ["anime-peach_fox"] = Orange,
            ["anime-music_catgirl"] = WpfColor.FromRgb(255, 59, 48),
            ["robot-astra"] = WpfColor.FromRgb(255, 45, 85),
            ["robot-comet"] = WpfColor.FromRgb(255, 59, 48),
            ["robot-halo"] = WpfColor.FromRgb(52, 199, 89),
            ["robot-nova"] = WpfColor.FromRgb(175, 82, 222),
            ["robot-torq"] = Yellow,
            ["candy-cotton-candy-witch"] = WpfColor.FromRgb(255, 45, 85),
            ["candy-licorice-rogue"] = Orange,
            ["candy-lollipop-healer"] = Yellow,
            ["candy-peppermint-knight"] = WpfColor.FromRgb(255, 59, 48),
            ["candy-gummy-brawler"] = WpfColor.FromRgb(255, 45, 85),
            ["jewel-phoenix"] = Orange,
            ["jewel-deer"] = WpfColor.FromRgb(52, 199, 89),
            ["jewel-serpent"] = WpfColor.FromRgb(175, 82, 222)
        };
        /// <summary>
        /// Draws a filled gold star. Its eight vertices lie 45° apart, with even ones at size and
        /// odd ones at a quarter of size, so it has four long points. Alpha is capped at 1, so
        /// callers may pass larger values, and near-zero alpha skips the draw.
        /// </summary>
        public static void Glint(DrawingContext dc, double x, double y, double size, double alpha)
        {
            if (alpha <= .003) return;
            StreamGeometry geometry = new();
            using (StreamGeometryContext c = geometry.Open())
            {
                for (int i = 0; i < 8; i++)
                {
                    double a = i * Math.PI / 4, r = i % 2 == 0 ? size : size * .25;
                    Point p = P(x + Math.Cos(a) * r, y + Math.Sin(a) * r);
                    if (i == 0) c.BeginFigure(p, true, true); else c.LineTo(p, true, false);
                }
            }
            dc.DrawGeometry(Fill(Gold, Math.Min(1, alpha)), null, geometry);
        }
        /// <summary>
        /// Draws a ♪ glyph in the given colour, with the same alpha cutoff and cap as Glint.
        /// </summary>
        static void Note(DrawingContext dc, Visual visual, double x, double y, double size, WpfColor color, double alpha)
        {
            if (alpha > .003) DockPaint.Text(dc, visual, "♪", x, y, size, true, Fill(color, Math.Min(1, alpha)));
        }
        /// <summary>
        /// Builds the foreground clip for a playing region: its outline with every moving part's
        /// shape removed, so the parts can be drawn moved on top without a static copy showing. The
        /// bag uses the wider Excluded shape. The result does not depend on age, so it is frozen
        /// and cached per dock key and region.
        /// </summary>
        internal static Geometry PlayingClip(RevisedDock dock, MechLayout l, DockRegion kind)
        {
            if (FrontClips.TryGetValue((dock.Key, kind), out Geometry? cached)) return cached;
            Geometry result = DockPaint.Polygon(dock.Outline(kind));
            foreach (MechPiece piece in l.Parts(kind))
                result = Geometry.Combine(result, kind == DockRegion.Bag ? Excluded(piece) : Shape(piece),
                    GeometryCombineMode.Exclude, null);
            result.Freeze();
            FrontClips[(dock.Key, kind)] = result;
            return result;
        }
        /// <summary>
        /// Draws the background layer. Active toys are those in Toys whose age is not null and
        /// whose frame exists. The sprite is drawn once, clipped around all their holes, and then
        /// each toy's patches and animation follow in Toys order. A held toy is drawn last through
        /// Drag.
        /// </summary>
        public static void Back(DrawingContext dc, Visual visual, RevisedDock dock, Func<DockRegion, double?> age, bool reduced,
            double displayDip, ToyDragMotion? drag = null)
        {
            BitmapSource image = Image(dock.Resource, displayDip);
            if (dock.Key == "toybox-knight-companion" && dock.Layout is not { } layout)
            {
                dc.DrawImage(image, Art);
                RevisedKnight.Draw(dc, visual, dock, age, reduced, image, Image("knight-toys-clean-plate", displayDip));
                return;
            }
            if (dock.Layout is not { } l) { dc.DrawImage(image, Art); return; }
            BitmapSource plate = Image(l.Plate, displayDip);
            (DockRegion Kind, double Age)[] actions = [.. Toys.Select(k => (K: k, A: age(k)))
                .Where(p => p.A is not null && dock.Frame(p.K) is not null).Select(p => (p.K, p.A!.Value))];
            // A drag cuts a hole for the bag target only when the bag is not already animating,
            // since an animating bag already cuts its own.
            bool lift = !reduced && drag is not null && dock.Frame(DockRegion.Bag) is not null
                && actions.All(p => p.Kind != DockRegion.Bag);
            // The clip depends only on which toys are active, whether the chest blend is running
            // ("+") and whether the target is lifted, because every hole above is independent of
            // age otherwise. For example, "x@2200|Mailbox,lifted" stands for dock x at sprite
            // width 2200. The width is included because the Region holes snap to the sprite's
            // pixel grid. Reduced mode gives an empty signature, which means no clip.
            string signature = reduced ? "" : string.Join(",", actions.Select(p =>
                p.Kind + (p.Kind == DockRegion.Clipboard && RevisedDock.ClosedChestBlend(p.Age) > 0 ? "+" : "")))
                + (lift ? ",lifted" : "");
            Geometry? clip = null;
            if (signature.Length > 0)
            {
                signature = $"{dock.Key}@{image.PixelWidth}|{signature}";
                if (!ArtClips.TryGetValue(signature, out clip))
                {
                    var holes = actions.SelectMany(p => Holes(l, p.Kind, p.Age, image, plate))
                        .Concat(lift ? [Lifted(l.Target)] : []).ToList();
                    if (holes.Count > 0)
                    {
                        clip = new RectangleGeometry(Art);
                        foreach (Geometry hole in holes)
                            clip = Geometry.Combine(clip, hole, GeometryCombineMode.Exclude, null);
                        clip.Freeze();
                    }
                    // Clears the whole cache once it holds more than 256 signatures, which bounds
                    // its size.
                    if (ArtClips.Count > 256) ArtClips.Clear();
                    // Also stores null when there were no holes, so later frames skip rebuilding
                    // and draw the sprite unclipped.
                    ArtClips[signature] = clip!;
                }
            }
            if (clip is not null)
            {
                dc.PushClip(clip);
                dc.DrawImage(image, Art);
                dc.Pop();
            }
            else dc.DrawImage(image, Art);
            foreach ((DockRegion kind, double actionAge) in actions)
            {
                // While a drag is in progress, Reminder and Bag are drawn only by the Drag loop
                // below, not here.
                if (drag is not null && !reduced && kind is DockRegion.Reminder or DockRegion.Bag) continue;
                if (!reduced)
                {
                    if (kind == DockRegion.Mailbox)
                    {
                        if (!RevisedDock.IntactMailboxes.Contains(l.Key)) RestoreMailbox(dc, plate);
                    }
                    // A closed chest is one complete bitmap transition.
                    else if (kind != DockRegion.Clipboard || !RevisedDock.ClosedChests.ContainsKey(l.Key))
                        foreach (MechPiece p in l.Parts(kind)) Patch(dc, p, plate);
                    // Discs are not among the boombox parts, so they get their own patches before
                    // the boombox pulse moves them.
                    if (kind == DockRegion.Boombox)
                        foreach (Box d in l.Discs) Patch(dc, Oval(d), plate);
                }
                // foreground is false here, so a closed chest draws its blend and the other toys
                // draw their back-layer animation.
                Action(dc, visual, dock, l, kind, actionAge, false, reduced, image, plate);
            }
            // Both draggable regions follow the held motion whenever they have a frame, even if
            // only one of them is being carried.
            if (drag is { } held && !reduced) foreach (DockRegion kind in new[] { DockRegion.Reminder, DockRegion.Bag })
                if (dock.Frame(kind) is not null) Drag(dc, l, kind, held, false, image, plate);
        }
        /// <summary>
        /// Animates a dragged toy from its motion state. The back layer first patches the parts
        /// with plate and the foreground pass does not. Age keeps running after release by adding
        /// the Released value. The bag flutters by sin(14 age) × 0.16 × strength and shifts 5 units
        /// per unit of flutter. Bells follow motion.Angle with 4 for the first bell and 12 for the
        /// rest when Hands is set, and otherwise shake by sin(20 age) × 0.1 × strength.
        /// </summary>
        static void Drag(DrawingContext dc, MechLayout l, DockRegion kind, ToyDragMotion motion, bool foreground, ImageSource image, ImageSource plate)
        {
            if (!foreground) foreach (MechPiece p in l.Parts(kind)) Patch(dc, p, plate);
            double age = motion.Age + (motion.Released ?? 0);
            if (kind == DockRegion.Bag)
            {
                double flutter = Math.Sin(age * 14) * .16 * motion.Strength;
                Piece(dc, l.Target, image, flutter, -Math.Abs(flutter) * 5);
            }
            else for (int i = 0; i < l.Bells.Count; i++)
                Piece(dc, l.Bells[i], image, l.Hands ? motion.Angle(i == 0 ? 4 : 12) : Math.Sin(age * 20) * .1 * motion.Strength);
        }
        /// <summary>
        /// Draws the foreground layer one region at a time. Each region's artwork is clipped either
        /// to its outline or, while it plays or is held and has parts, to the outline minus those
        /// parts. The drag or action is then drawn on top with foreground set. A held toy shows its
        /// drag instead of its action.
        /// </summary>
        public static void Front(DrawingContext dc, Visual visual, RevisedDock dock, Func<DockRegion, double?> age, bool reduced,
            double displayDip, ToyDragMotion? drag = null)
        {
            BitmapSource image = Image(dock.Resource, displayDip);
            MechLayout? l = dock.Layout;
            BitmapSource? plate = l is null ? null : Image(l.Plate, displayDip);
            // Uses the same knight test as Back: the knight dock is handled by RevisedKnight only
            // when it has no layout.
            bool knight = dock.Key == "toybox-knight-companion" && l is null;
            foreach (DockRegion kind in dock.ForegroundKinds)
            {
                Geometry isolated = DockPaint.Polygon(dock.Outline(kind));
                double? toyAge = age(kind);
                if (knight)
                {
                    if (kind == DockRegion.Bag) RevisedKnight.StrikerForeground(dc, toyAge, reduced, image);
                    else
                    {
                        dc.PushClip(isolated); dc.DrawImage(image, Art);
                        // The knight animation is drawn inside the region clip, so its effects
                        // stay within that region's outline.
                        if (toyAge is not null) RevisedKnight.Draw(dc, visual, dock, age, reduced, image, Image("knight-toys-clean-plate", displayDip), kind);
                        dc.Pop();
                    }
                    continue;
                }
                // Only Reminder and Bag can be dragged; a drag is ignored for every other region.
                bool draggable = !reduced && (kind is DockRegion.Reminder or DockRegion.Bag);
                ToyDragMotion? motion = draggable ? drag : null;
                // Both layers cut this artwork to one region's own silhouette.
                Geometry clip = (toyAge is not null || motion is not null) && !reduced
                    && l is not null && l.Parts(kind).Count > 0
                    ? PlayingClip(dock, l, kind) : isolated;
                dc.PushClip(clip);
                dc.DrawImage(image, Art);
                dc.Pop();
                if (motion is { } held && l is not null) Drag(dc, l, kind, held, true, image, plate!);
                else if (toyAge is { } a && l is not null) Action(dc, visual, dock, l, kind, a, true, reduced, image, plate!);
            }
        }
        /// <summary>
        /// Draws one toy's animation, with e from RevisedDock.Opening(age) scaling most movement
        /// and alpha. Reduced mode draws only a glint at the frame centre. A closed chest draws its
        /// blend in the back layer and nothing in the foreground. The boombox pushes one pulse
        /// transform around everything that follows, and the finally block pops it even when
        /// JewelAction returns early. Speaker themes that JewelAction handles skip the switch and
        /// Accent.
        /// </summary>
        static void Action(DrawingContext dc, Visual visual, RevisedDock dock, MechLayout l, DockRegion kind, double age,
            bool foreground, bool reduced, BitmapSource image, BitmapSource plate)
        {
            double e = RevisedDock.Opening(age);
            // The frame is read with !, which relies on the region having a frame; Back only
            // passes regions whose frame exists.
            Box frame = dock.Frame(kind)!.Value; double cx = frame.MidX, cy = frame.MidY;
            if (reduced) { Glint(dc, cx, cy, 3, e); return; }
            if (kind == DockRegion.Clipboard && RevisedDock.ClosedChests.TryGetValue(l.Key, out var closedChest))
            {
                if (!foreground) ClosedChest(dc, image, plate, closedChest, age);
                return;
            }
            bool pulsePushed = false;
            if (kind == DockRegion.Boombox)
            {
                // Shakes the boombox about its centre, sideways by sin(10 age) × 2.4e, in y by
                // |sin(10 age)| × 4.5e, and turns it by sin(10 age) × 0.035e. At sin = 1 and e = 1
                // that is a shift of (2.4, 4.5) with a turn of 0.035.
                Affine boomboxPulse = Affine.Identity.Translate(cx, cy)
                    .Translate(Math.Sin(age * 10) * 2.4 * e, Math.Abs(Math.Sin(age * 10)) * 4.5 * e)
                    .Rotate(Math.Sin(age * 10) * .035 * e)
                    .Translate(-cx, -cy);
                dc.PushTransform(new MatrixTransform(MechanismPaint.ToWpf(boomboxPulse)));
                pulsePushed = true;
                for (int i = 0; i < l.Discs.Count; i++)
                {
                    Box d = l.Discs[i];
                    // The ring brightness runs from 0.45 to 1, with each disc offset by one radian
                    // of phase. Two wide faint passes and one thin brighter pass give each ring a
                    // soft glow.
                    double pulse = .45 + .55 * Math.Abs(Math.Sin(age * 10 + i));
                    WpfColor accent = Accents[((int)(age * 2) + i) % Accents.Length];
                    foreach ((double width, double alpha) in new[] { (8.0, .16), (5.0, .24) })
                        DockPaint.Oval(dc, null, Line(accent, e * pulse * alpha, width), d.Inset(-1, -1));
                    DockPaint.Oval(dc, null, Line(accent, e * pulse * .5, 2.5), d.Inset(-1, -1));
                }
            }
            try
            {
            if (l.Music is "jewel-speakers" or "robot-speakers" or "candy-speakers"
                && JewelAction(dc, visual, l, kind, image, age, e, cx, cy)) return;
            switch (kind)
            {
                case DockRegion.Mailbox:
                    // The flag moves only where the mailbox is not intact. The robot-nova theme
                    // wiggles it and every other theme tilts it by a fixed -1.15e.
                    if (!RevisedDock.IntactMailboxes.Contains(l.Key))
                        Piece(dc, l.Flag, image, l.Theme == "robot-nova" ? Math.Sin(age * 7) * e * .25 : -e * 1.15);
                    // The letter is 16 × 11, centred on the frame's x and dropping 12e below its
                    // centre, with an orange V for the envelope flap.
                    double x = cx - 8, y = cy + e * 12;
                    dc.DrawRoundedRectangle(Fill(Colors.White, e), null, DockPaint.R(new Box(x, y, 16, 11)), 1, 1);
                    StreamGeometry triangle = new();
                    using (StreamGeometryContext t = triangle.Open())
                    {
                        t.BeginFigure(P(x, y + 11), false, false); t.LineTo(P(x + 8, y + 5.5), true, true); t.LineTo(P(x + 16, y + 11), true, true);
                    }
                    dc.DrawGeometry(null, Line(Orange, e, .8), triangle);
                    break;
                case DockRegion.Voice:
                    // The receiver shifts 10e in y and wobbles by sin(9 age) × 0.045e. The wire
                    // starts at a fixed offset from its pivot, and seven cyan bars 3 units apart
                    // bounce at the frame centre.
                    Piece(dc, l.Receiver, image, Math.Sin(age * 9) * .045 * e, e * 10);
                    double px = l.Receiver.Pivot.X - 28, py = l.Receiver.Pivot.Y - 14.46793997271487;
                    StreamGeometry wire = new();
                    using (StreamGeometryContext c = wire.Open())
                    {
                        c.BeginFigure(P(px, py), false, false); c.BezierTo(P(px - 6, py + e * 6), P(px + 10, py + e * 6), P(px + 5, py + e * 10), true, true);
                    }
                    dc.DrawGeometry(null, Line(Orange, e * .65, 1.2), wire);
                    for (int i = 0; i < 7; i++)
                    {
                        double lx = cx + (i - 3) * 3, h = 2 + Math.Abs(Math.Sin(age * 11 + i)) * 5;
                        dc.DrawLine(Line(Cyan, e * .65, 1.1), P(lx, cy - h), P(lx, cy + h));
                    }
                    break;
                case DockRegion.Reminder:
                    // Bells[0] is read below, so the whole block needs at least one bell.
                    if (l.Bells.Count > 0)
                    {
                        for (int i = 0; i < l.Bells.Count; i++)
                            if (l.Theme == "haunted-lantern-ghost") Piece(dc, l.Bells[i], image, 0, -e * 2);
                            else Piece(dc, l.Bells[i], image, Math.Sin(age * 28) * .14 * e * (i == 0 ? 1 : -1));
                        double top = l.Bells[0].Pivot.Y - 3.3069577080491133;
                        dc.DrawLine(Line(Yellow, 1, 1.3), P(cx, top), P(cx + Math.Sin(age * 28) * 3 * e, top + 4));
                        foreach (int side in new[] { -1, 1 }) Glint(dc, cx + side * 25, top + 2, 2.5, e);
                    }
                    break;
                case DockRegion.Bag:
                    // A damped hop: sin(13 age) × e^(-1.35 age) × 0.19. Themed layouts without
                    // haunted speakers only tilt and squash the target slightly; the rest tilt by
                    // the full bounce, shift 9 units per unit and squash by 0.12.
                    double bounce = Math.Sin(age * 13) * Math.Exp(-age * 1.35) * .19;
                    if (l.Theme is not null && l.Music != "haunted-speakers")
                        Piece(dc, l.Target, image, bounce * .28, 0, 1 - Math.Abs(bounce) * 1.1);
                    else Piece(dc, l.Target, image, bounce, -Math.Abs(bounce) * 9, 1 - Math.Abs(bounce) * .12);
                    // Seven glints spread from radius 8 at 29 units per unit of age and fade to
                    // zero at age 0.8; at age 0.4 they sit at radius 19.6 with alpha 0.5.
                    if (age < .8)
                        for (int i = 0; i < 7; i++)
                        {
                            double a = i * Math.PI * 2 / 7, rr = age * 29 + 8;
                            Glint(dc, cx + Math.Cos(a) * rr, cy + Math.Sin(a) * rr, 3, 1 - age / .8);
                        }
                    break;
                case DockRegion.ArcadeLeft:
                    // Each radio arc spins the artwork inside an elliptical clip; the scale, turn
                    // and inverse scale conjugate the turn by the ellipse's aspect ratio. The
                    // middle arc turns backwards. There is no break, so radio layouts go on to the
                    // joystick and button code.
                    if (l.Music == "radio")
                    {
                        Box[] arcs = [RevisedDock.Rect(189, 390, 36, 44), RevisedDock.Rect(186, 433, 54, 70), RevisedDock.Rect(229, 490, 34, 43)];
                        for (int a = 0; a < arcs.Length; a++)
                        {
                            Box d = arcs[a];
                            Affine rotation = Affine.Identity.Translate(d.MidX, d.MidY).Scale(1, d.H / d.W)
                                .Rotate(age * (a == 1 ? -1.8 : 3)).Scale(1, d.W / d.H).Translate(-d.MidX, -d.MidY);
                            dc.PushClip(new EllipseGeometry(DockPaint.R(d)));
                            dc.PushTransform(new MatrixTransform(MechanismPaint.ToWpf(rotation)));
                            dc.DrawImage(image, Art);
                            dc.Pop();
                            dc.Pop();
                        }
                    }
                    if (l.Music == "haunted-speakers")
                    {
                        // Haunted buttons press by a signed sin(7 age + 0.8 i) × e. The thorn and
                        // lantern themes also shift them sideways, by 3 or 2 times press, while
                        // other themes shift and squash them. A glint at each pivot follows the
                        // press, and the break skips the joystick and screen.
                        for (int i = 0; i < l.Buttons.Count; i++)
                        {
                            MechPiece button = l.Buttons[i];
                            double press = Math.Sin(age * 7 + i * .8) * e;
                            if (l.Theme is "haunted-thorn-creature" or "haunted-lantern-ghost")
                            {
                                dc.PushTransform(new TranslateTransform(press * (l.Theme == "haunted-thorn-creature" ? 3 : 2), 0));
                                Piece(dc, button, image, 0, press * 1.2);
                                dc.Pop();
                            }
                            else Piece(dc, button, image, 0, -Math.Abs(press) * 2, 1 - Math.Abs(press) * .12);
                            Glint(dc, button.Pivot.X, button.Pivot.Y, 2, Math.Abs(press) * .8);
                        }
                        break;
                    }
                    Piece(dc, l.Joystick, image, Math.Sin(age * 8) * .12 * e);
                    for (int i = 0; i < l.Buttons.Count; i++)
                    {
                        MechPiece b = l.Buttons[i];
                        // Only the positive half of each sine presses a button, so a button rests
                        // for half its cycle. The yellow flash is drawn over the button's unmoved
                        // shape offset by +1.4 press.
                        double press = Math.Max(0, Math.Sin(age * 11 + i * 1.7)) * e;
                        Piece(dc, b, image, 0, -press * 1.4, 1 - press * .14);
                        dc.PushTransform(new TranslateTransform(0, press * 1.4));
                        dc.DrawGeometry(Fill(Yellow, press * .36), null, Shape(b));
                        dc.Pop();
                    }
                    // The screen needs at least three points to form a polygon. Three glints sweep
                    // its bounding box left to right every 1.3 units of age, a third apart, and
                    // wave up to 22% of its height. At age 0.65 the phase is 0.5, so the first
                    // glint sits at the box's middle x.
                    if (l.Screen.Count >= 3)
                    {
                        Geometry screenShape = DockPaint.Polygon(l.Screen.ToArray());
                        dc.PushClip(screenShape);
                        dc.DrawGeometry(Fill(Cyan, e * .13), null, screenShape);
                        double x0 = l.Screen.Min(p => p.X), x1 = l.Screen.Max(p => p.X);
                        double y0 = l.Screen.Min(p => p.Y), y1 = l.Screen.Max(p => p.Y);
                        double phase = age % 1.3 / 1.3;
                        for (int i = 0; i < 3; i++)
                        {
                            double xx = x0 + ((phase + i * .33) % 1) * (x1 - x0);
                            Glint(dc, xx, (y0 + y1) / 2 + Math.Sin(age * 5 + i) * (y1 - y0) * .22, 2, e);
                        }
                        dc.Pop();
                    }
                    break;
                case DockRegion.Clipboard:
                    Chest(dc, l, image, age, e);
                    break;
                case DockRegion.Boombox:
                    for (int i = 0; i < l.Discs.Count; i++)
                    {
                        Box d = l.Discs[i];
                        // Record discs spin their artwork in alternate directions inside an
                        // elliptical clip. Other discs thump by a damped sin(25 age + 2i) ×
                        // e^(-0.8 age) × e, growing up to 20% of that pulse in y.
                        if (l.Music == "records")
                        {
                            Affine spin = Affine.Identity.Translate(d.MidX, d.MidY).Scale(1, d.H / d.W)
                                .Rotate(age * 5 * (i == 0 ? 1 : -1)).Scale(1, d.W / d.H).Translate(-d.MidX, -d.MidY);
                            dc.PushClip(new EllipseGeometry(DockPaint.R(d)));
                            dc.PushTransform(new MatrixTransform(MechanismPaint.ToWpf(spin)));
                            dc.DrawImage(image, Art);
                            dc.Pop();
                            dc.Pop();
                        }
                        else
                        {
                            double pulse = Math.Sin(age * 25 + i * 2) * Math.Exp(-age * .8) * e;
                            Piece(dc, Oval(d, d.Inset(-1.2, -1.2401091405184175)), image,
                                pulse * .07, 0, 1 + pulse * .2);
                            Glint(dc, d.MaxX + 3, d.MidY + 2, 3, e * Math.Abs(pulse));
                        }
                    }
                    // The radio screen flickers orange under six yellow level bars, and the two
                    // dials turn to +0.65e and -0.45e.
                    if (l.Music == "radio")
                    {
                        Box screen = RevisedDock.Rect(82, 249, 111, 96);
                        dc.PushClip(new RectangleGeometry(DockPaint.R(screen), 5, 5));
                        dc.DrawRectangle(Fill(Orange, e * (.08 + .1 * Math.Abs(Math.Sin(age * 15)))), null, DockPaint.R(screen));
                        for (int i = 0; i < 6; i++)
                        {
                            double width = 3 + Math.Abs(Math.Sin(age * 10 + i)) * 12;
                            dc.DrawRoundedRectangle(Fill(Yellow, e * .6), null, DockPaint.R(new Box(screen.X + 5 + i * 5, screen.Y + 4, 2, width)), 1, 1);
                        }
                        dc.Pop();
                        Box[] dials = [RevisedDock.Rect(34, 311, 29, 35), RevisedDock.Rect(90, 329, 31, 30)];
                        for (int i = 0; i < 2; i++) Piece(dc, Oval(dials[i]), image, e * (i == 0 ? .65 : -.45));
                    }
                    // Three notes 12 apart start 12 above the frame's bottom edge and move 9 units
                    // in y per unit of age.
                    for (int i = 0; i < 3; i++) Note(dc, visual, cx - 12 + i * 12, frame.MaxY - 12 + age * 9, 10, Yellow, e * .85);
                    break;
            }
            {
                // Only themed layouts get accent marks, and Accent itself limits them to three
                // regions.
                if (l.Theme is { } t) Accent(dc, t, kind, cx, cy, age, e);
            }
            }
            finally { if (pulsePushed) dc.Pop(); }
        }
        /// <summary>
        /// Animation for layouts with jewel, robot or candy speakers. It returns true when it has
        /// drawn the region, so Action skips its own animation and the accent. It returns false for
        /// a candy Reminder and for Mailbox, Voice and ArcadeLeft, which then use the normal
        /// animation. A missing theme looks up the empty key and so gets Cyan.
        /// </summary>
        static bool JewelAction(DrawingContext dc, Visual visual, MechLayout l, DockRegion kind, BitmapSource image, double age, double e, double cx, double cy)
        {
            WpfColor tint = Tints.GetValueOrDefault(l.Theme ?? "", Cyan);
            if (kind == DockRegion.Reminder)
            {
                if (l.Music == "candy-speakers") return false;
                // Bells tilt to a fixed -0.28e and -0.8e instead of swinging, while six glints
                // circle on a 26 × 23 ellipse that turns 0.8 radians per unit of age.
                for (int i = 0; i < l.Bells.Count; i++)
                    Piece(dc, l.Bells[i], image, -e * (i == 0 ? .28 : .8));
                for (int i = 0; i < 6; i++)
                {
                    double a = i * Math.PI / 3 + age * .8;
                    Glint(dc, cx + Math.Cos(a) * 26, cy + Math.Sin(a) * 23, 2.5, e);
                }
                return true;
            }
            if (kind == DockRegion.Bag)
            {
                // The bag hops with a faster decay than the normal bag (e^(-1.6 age)) inside a
                // tinted ring that grows from 36 × 20 to 56 × 30 as e goes from 0 to 1.
                double bounce = Math.Sin(age * 14) * Math.Exp(-age * 1.6) * e;
                Piece(dc, l.Target, image, bounce * .1, -Math.Abs(bounce) * 5, 1 - Math.Abs(bounce) * .1);
                DockPaint.Oval(dc, null, Line(tint, e * .7, 1.2), new Box(cx - 18 - e * 10, cy - 10 - e * 5, 36 + e * 20, 20 + e * 10));
                for (int i = 0; i < 6; i++)
                {
                    double a = i * Math.PI / 3, rr = 12 + age * 12;
                    Glint(dc, cx + Math.Cos(a) * rr, cy + Math.Sin(a) * rr, 2, Math.Max(0, 1 - age / 1.3));
                }
                return true;
            }
            if (kind == DockRegion.Clipboard)
            {
                Piece(dc, l.Lid, image, -e * .07, 0, 1 + e * .16);
                // The lid is drawn even when there are no two hinge points; only the seals need
                // them.
                if (l.Hinge.Count < 2) return true;
                (double X, double Y) a = l.Hinge[0], b = l.Hinge[1];
                for (int i = 0; i < 3; i++)
                {
                    // The three seals sit at a quarter, half and three quarters of the way from
                    // the first hinge point to the second, and drop 5e as the lid opens.
                    double x = a.X + (i + 1) * (b.X - a.X) / 4;
                    Box seal = new(x - 3, a.Y - 12 + e * 5, 9, 12);
                    dc.DrawRoundedRectangle(null, Line(tint, e * .42, .8), DockPaint.R(seal), 1, 1);
                    Glint(dc, x, seal.MaxY + 2, 2, e);
                }
                return true;
            }
            if (kind == DockRegion.Boombox)
            {
                foreach (Box d in l.Discs)
                {
                    // Each disc image scales by up to 3.5% about its centre inside its own
                    // ellipse, and then a tint wash of 12% to 30% times e covers it.
                    double pulse = 1 + Math.Sin(age * 20) * e * .035;
                    Affine scalePulse = Affine.Identity.Translate(d.MidX, d.MidY).Scale(pulse, pulse).Translate(-d.MidX, -d.MidY);
                    dc.PushClip(new EllipseGeometry(DockPaint.R(d)));
                    dc.PushTransform(new MatrixTransform(MechanismPaint.ToWpf(scalePulse)));
                    dc.DrawImage(image, Art);
                    dc.Pop();
                    dc.Pop();
                    DockPaint.Oval(dc, Fill(tint, e * (.12 + Math.Abs(Math.Sin(age * 20)) * .18)), null, d.Inset(2, 2));
                }
                for (int i = 0; i < 3; i++) Note(dc, visual, cx - 12 + i * 11, cy + 12 + age * 9, 11, tint, e);
                return true;
            }
            return false;
        }
        /// <summary>
        /// Adds theme marks to the Bag, ArcadeLeft and Clipboard regions only. Six marks sit on an
        /// ellipse flattened to 70% in y that turns 0.5 radians per unit of age. For the bag the
        /// ring widens as 12 + 20 age and fades linearly to zero at age 1.25. The other two regions
        /// use radius 8 + 8e and alpha 0.65e. A theme not in the lists gets cyan glints.
        /// </summary>
        static void Accent(DrawingContext dc, string theme, DockRegion kind, double cx, double cy, double age, double e)
        {
            if (kind is not (DockRegion.Bag or DockRegion.ArcadeLeft or DockRegion.Clipboard)) return;
            WpfColor accent = theme switch
            {
                "bastion" => Cyan,
                "fen" => WpfColor.FromRgb(140, 212, 255),
                "flint" => WpfColor.FromRgb(52, 199, 89),
                "kairo" => Orange,
                "orin" => Yellow,
                _ => Cyan
            };
            double fade = kind == DockRegion.Bag ? Math.Max(0, 1 - age / 1.25) : e * .65;
            if (fade <= 0) return;
            double r = kind == DockRegion.Bag ? 12 + age * 20 : 8 + e * 8;
            for (int i = 0; i < 6; i++)
            {
                double a = i * Math.PI / 3 + age * .5, x = cx + Math.Cos(a) * r, y = cy + Math.Sin(a) * r * .7;
                switch (theme)
                {
                    case "bastion":
                        DockPaint.Oval(dc, null, Line(accent, fade, .7), new Box(x - 1.8, y - 1.8, 3.6, 3.6));
                        break;
                    case "flint":
                        StreamGeometry leaf = new();
                        using (StreamGeometryContext leafContext = leaf.Open())
                        {
                            leafContext.BeginFigure(P(x - 3, y - 2), true, true);
                            leafContext.BezierTo(P(x - 3, y + 3), P(x + 1, y + 4), P(x + 3, y + 2), true, false);
                            leafContext.BezierTo(P(x + 3, y - 3), P(x - 1, y - 3), P(x - 3, y - 2), true, false);
                        }
                        dc.DrawGeometry(Fill(accent, fade * .8), null, leaf);
                        break;
                    case "kairo":
                        dc.DrawLine(Line(accent, fade, 1.5), P(x - 2, y - 3), P(x + 2, y + 3));
                        break;
                    case "fen":
                        for (int j = 0; j < 3; j++)
                        {
                            double b = j * Math.PI / 3;
                            dc.DrawLine(Line(accent, fade, .65), P(x - Math.Cos(b) * 3, y - Math.Sin(b) * 3), P(x + Math.Cos(b) * 3, y + Math.Sin(b) * 3));
                        }
                        break;
                    default:
                        Glint(dc, x, y, 3, fade);
                        break;
                }
            }
        }
        /// <summary>
        /// Draws an open chest between the two hinge points: an interior 27e deep with a curved
        /// bottom, lit bands, two hinge plates, a lid squashed and faded as e rises, and glints
        /// over the opening. With fewer than two hinge points nothing is drawn.
        /// </summary>
        static void Chest(DrawingContext dc, MechLayout l, ImageSource image, double age, double e)
        {
            if (l.Hinge.Count < 2) return;
            (double X, double Y) a = l.Hinge[0], b = l.Hinge[1];
            const double WorldDepth = 27d;
            double depth = WorldDepth * e;
            var silhouette = new StreamGeometry();
            using (StreamGeometryContext c = silhouette.Open())
            {
                c.BeginFigure(P(a.X, a.Y), true, true);
                c.LineTo(P(b.X, b.Y), true, false);
                c.LineTo(P(b.X - 2 * e, b.Y + depth), true, false);
                c.BezierTo(P(b.X - 12, b.Y + depth + 7 * e), P(a.X + 10, a.Y + depth + 7 * e), P(a.X - 2 * e, a.Y + depth), true, false);
            }
            // A key containing "mage" wins over "rabbit", and any other key uses brown; colorB is
            // colorA at half brightness by integer division.
            bool mage = l.Key.Contains("mage"), rabbit = l.Key.Contains("rabbit");
            WpfColor colorA = mage ? WpfColor.FromRgb(56, 15, 84) : rabbit ? WpfColor.FromRgb(15, 69, 66) : WpfColor.FromRgb(77, 33, 13);
            WpfColor colorB = WpfColor.FromArgb(255, (byte)(colorA.R / 2), (byte)(colorA.G / 2), (byte)(colorA.B / 2));
            // The brush runs in relative coordinates from (0, 1) to (0, 0), so colorA is at the
            // bottom and the darker colorB at the top, both with alpha e × 255.
            var fill = new LinearGradientBrush(WpfColor.FromArgb((byte)(e * 255), colorA.R, colorA.G, colorA.B),
                WpfColor.FromArgb((byte)(e * 255), colorB.R, colorB.G, colorB.B), new Point(0, 1), new Point(0, 0));
            dc.DrawGeometry(fill, Line(WpfColor.FromRgb(194, 122, 31), e, 1.6), silhouette);
            dc.PushClip(silhouette);
            // The band colour moves colorA a quarter of the way to white with integer division.
            // For the mage red channel that is 56 + 199 / 4 = 105.
            WpfColor band = WpfColor.FromRgb((byte)(colorA.R + (255 - colorA.R) / 4), (byte)(colorA.G + (255 - colorA.G) / 4),
                (byte)(colorA.B + (255 - colorA.B) / 4));
            // Five bands at sixths of the current depth are drawn inside the silhouette clip,
            // dashed only for mage and rabbit keys.
            for (int i = 1; i <= 5; i++)
            {
                double r = i / 6d; var p = new Pen(Fill(band, e * .5), .55);
                if (rabbit || mage) p.DashStyle = new DashStyle([2.1818181818181817, 2.545454545454545], 0);
                dc.DrawLine(p, P(a.X, a.Y + depth * r), P(b.X, b.Y + depth * r));
            }
            dc.Pop();
            foreach (double t in new[] { .16, .84 })
                dc.DrawRoundedRectangle(Fill(Orange, e), null, DockPaint.R(new Box(a.X + (b.X - a.X) * t - 2, a.Y + (b.Y - a.Y) * t - 1, 4, 3)), .6, .6);
            // At e = 1 the lid is scaled to 20% height and drawn at zero opacity, so only the
            // interior shows.
            Piece(dc, l.Lid, image, 0, 0, 1 - e * .8, 1 - e);
            for (int i = 0; i < 5; i++)
            {
                // Five glints sit at sixths along the hinge line, start 10 above it and settle
                // onto it as e reaches 1, bobbing ±3.
                double x = a.X + (b.X - a.X) * ((i + 1) / 6d);
                Glint(dc, x, a.Y + (b.Y - a.Y) * ((i + 1) / 6d) - 10 + e * 10 + Math.Sin(age * 3 + i) * 3, 2, e * .8);
            }
        }
    }
}
