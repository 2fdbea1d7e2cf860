/*
 * Draws the Starfall artwork with its moving pieces cut out of the still picture and redrawn under
 * each piece's own motion matrix. The foreground pass limits everything to the union of all piece
 * outlines. The background pass first fills each moving piece's resting place with the backing
 * image, so no gap shows as the piece moves away.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CompanionDock;

internal static class StarfallPaint {
    public static void Draw(DrawingContext dc, DockWindow dock, bool foreground) {
        var destination = DockPaint.R(StarfallArt.Picture);
        double width = StarfallArt.Picture.W * dock.Scale;
        BitmapSource image = DockPaint.Image(dock.Design.Resource + ".png", width);
        // Without a backing image no piece counts as moving, so the picture is drawn whole.
        BitmapSource backing = File.Exists(PackAssets.Resolve("starfall-toys-backing.png")) ?
            DockPaint.Image("starfall-toys-backing.png", width) : null;
        var moving = backing == null ? new List<DockRegion>() : StarfallArt.Order
            .Where(k => StarfallArt.Moving(k, dock.StarfallAge(k), dock.Reduced)).ToList();
        if (foreground) {
            var outlines = new GeometryGroup { FillRule = FillRule.Nonzero };
            foreach (var k in StarfallArt.Order) outlines.Children.Add(DockPaint.Polygon(StarfallArt.Outlines[k]));
            dc.PushClip(outlines);
        }
        var cutout = new GeometryGroup { FillRule = FillRule.EvenOdd };
        cutout.Children.Add(new RectangleGeometry(new Rect(-100, -100, 640, 600)));
        // Under even-odd, each moving piece's polygon becomes a hole in the full-canvas rectangle.
        foreach (var k in moving) cutout.Children.Add(DockPaint.Polygon(StarfallArt.Pieces[k]));
        dc.PushClip(cutout);
        dc.DrawImage(image, destination);
        dc.Pop();
        foreach (var k in moving) {
            var clip = DockPaint.Polygon(StarfallArt.Pieces[k]);
            if (!foreground) { dc.PushClip(clip); dc.DrawImage(backing, destination); dc.Pop(); }
            var (m11, m12, m21, m22, offsetX, offsetY) = StarfallArt.Canvas(StarfallArt.Motion(k, dock.StarfallAge(k), dock.StrikeStrength, dock.Reduced), DockDesign.Height);
            dc.PushTransform(new MatrixTransform(m11, m12, m21, m22, offsetX, offsetY));
            // The clip follows the transform, so the cut-out piece travels with its motion.
            dc.PushClip(clip);
            dc.DrawImage(image, destination);
            dc.Pop(); dc.Pop();
        }
        if (foreground) dc.Pop();
    }
}
