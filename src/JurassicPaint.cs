/*
 * Draws the Jurassic artwork in two passes. A still pass is clipped outside the target polygon for
 * the background, or inside the drums polygon for the foreground. The target region is then drawn
 * again under a sway matrix from the horizontal offset, held at 0 under reduced motion.
 */
using System.Windows;
using System.Windows.Media;

namespace CompanionDock;

internal static class JurassicPaint {
    public static void Draw(DrawingContext dc, DockWindow dock, bool foreground) {
        var destination = DockPaint.R(JurassicArt.Picture);
        var image = DockPaint.Image(dock.Design.Resource + ".png", JurassicArt.Picture.W * dock.Scale);
        Geometry hide = DockPaint.Polygon(JurassicArt.Target);
        if (foreground) dc.PushClip(DockPaint.Polygon(JurassicArt.Drums));
        else {
            var cutter = new GeometryGroup { FillRule = FillRule.EvenOdd };
            cutter.Children.Add(new RectangleGeometry(new Rect(-100, -100, 640, 600)));
            cutter.Children.Add(hide);
            dc.PushClip(cutter);
        }
        dc.DrawImage(image, destination);
        dc.Pop();
        var (m11, m12, m21, m22, offsetX, offsetY) = StarfallArt.Canvas(JurassicArt.Sway(dock.Reduced ? 0 : dock.Offset.X), DockDesign.Height);
        dc.PushTransform(new MatrixTransform(m11, m12, m21, m22, offsetX, offsetY));
        // The clip follows the sway transform, so the target moves as one piece.
        dc.PushClip(hide);
        dc.DrawImage(image, destination);
        dc.Pop(); dc.Pop();
    }
}
