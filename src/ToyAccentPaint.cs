/*
 * Paints the accent items that ToyAccents produces onto a WPF DrawingContext. Draw runs each
 * item's logical X/Y through the caller's map function to get a screen point, multiplies sizes and
 * stroke widths by scale, and picks drawing code by the item's shape. Colors are palette indexes
 * into ToyAccents.Colors, so any index outside that array throws. The return value counts only the
 * items that were not skipped as invisible.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace CompanionDock;
internal static class ToyAccentPaint
{
    static readonly Typeface Heavy = new(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.Heavy, FontStretches.Normal);
    static readonly Typeface Mono = new(new FontFamily("Consolas"), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);
    static Color PaletteColor(int index) => Color.FromRgb(ToyAccents.Colors[index].R, ToyAccents.Colors[index].G, ToyAccents.Colors[index].B);
    static Brush Fill(Color c, double alpha) => DockPaint.Brush(c, alpha);
    /// <summary>
    /// Round caps and joins keep the short strokes soft at the ends, and freezing the pen makes it
    /// immutable.
    /// </summary>
    static Pen Stroke(Color c, double alpha, double width)
    {
        var pen = new Pen(Fill(c, alpha), width) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
        pen.Freeze();
        return pen;
    }
    /// <summary>
    /// The font size is clamped to at least 1 so a zero or negative item size still builds text,
    /// and PixelsPerDip comes from the visual's DPI.
    /// </summary>
    static FormattedText Text(Visual visual, string text, Typeface face, double size, Brush brush) => new(
        text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, face, Math.Max(1, size), brush, VisualTreeHelper.GetDpi(visual).PixelsPerDip);

    public static int Draw(DrawingContext dc, Visual visual, IEnumerable<AccentItem> items, Func<double, double, Point> map, double scale)
    {
        // Flips y so the clock parts can be laid out with y pointing up inside the local frame
        // pushed below, because WPF's y grows downward.
        static Point L(double x, double y) => new(x, -y);
        int drawn = 0;
        foreach (var item in items)
        {
            // Items at or below this alpha are neither drawn nor counted.
            if (item.Alpha <= .003) continue;
            var p = map(item.X, item.Y);
            drawn++;
            switch (item.Shape)
            {
                case AccentShape.Text:
                    // Tilt is in radians and is negated and converted to degrees about the anchor,
                    // so a tilt of .25 turns the text about 14.3 degrees counterclockwise; the
                    // text sits bottom-centred on the point, with its shadow one scale unit lower.
                    dc.PushTransform(new RotateTransform(-item.Tilt * 180 / Math.PI, p.X, p.Y));
                    var shadow = Text(visual, item.Text, Heavy, item.Size * scale, Fill(Colors.Black, item.Alpha * .35));
                    var shape = Text(visual, item.Text, Heavy, item.Size * scale, Fill(PaletteColor(item.Color), item.Alpha));
                    dc.DrawText(shadow, new(p.X - shadow.Width / 2, p.Y - shadow.Height + scale));
                    dc.DrawText(shape, new(p.X - shape.Width / 2, p.Y - shape.Height));
                    dc.Pop();
                    break;
                case AccentShape.Ring:
                    dc.DrawEllipse(null, Stroke(PaletteColor(item.Color), item.Alpha, 2 * scale), p, item.Size * scale, item.Size * scale);
                    break;
                case AccentShape.Wave:
                    var g = new StreamGeometry();
                    using (var path = g.Open())
                    {
                        // The curve runs from Y minus Size to Y plus Size, with both control
                        // points pushed 8 logical units along Side, so Side -1 and +1 bow in
                        // opposite directions and Side 0 gives a straight line; every point goes
                        // through map so it keeps the caller's orientation.
                        path.BeginFigure(map(item.X, item.Y - item.Size), false, false);
                        path.BezierTo(map(item.X + item.Side * 8, item.Y - item.Size / 2), map(item.X + item.Side * 8, item.Y + item.Size / 2), map(item.X, item.Y + item.Size), true, true);
                    }
                    g.Freeze();
                    dc.DrawGeometry(null, Stroke(PaletteColor(item.Color), item.Alpha, 2.4 * scale), g);
                    break;
                case AccentShape.Pill:
                    var label = Text(visual, item.Text, Mono, item.Size * scale, Fill(PaletteColor(item.Color), item.Alpha));
                    // The box pads the bottom-centred label by 7 units on each side and 4 above
                    // and below, all scaled.
                    var rect = new Rect(p.X - label.Width / 2 - 7 * scale, p.Y - label.Height - 4 * scale, label.Width + 14 * scale, label.Height + 8 * scale);
                    dc.DrawRoundedRectangle(Fill(Color.FromRgb(15, 15, 15), item.Alpha * .88), Stroke(PaletteColor(item.Color), item.Alpha, 1.2 * scale), rect, 7 * scale, 7 * scale);
                    dc.DrawText(label, new(p.X - label.Width / 2, p.Y - label.Height));
                    break;
                case AccentShape.Clock:
                    // Translate, rotate, then scale means the clock is drawn in unscaled local
                    // units around the origin, so its pen widths scale too; the three pops at the
                    // end must match these three pushes.
                    dc.PushTransform(new TranslateTransform(p.X, p.Y));
                    dc.PushTransform(new RotateTransform(-item.Tilt * 180 / Math.PI));
                    dc.PushTransform(new ScaleTransform(scale, scale));
                    // The clock always uses the Yellow and Orange palette entries and ignores the item's Color.
                    var brass = PaletteColor(ToyAccents.Yellow); var metal = PaletteColor(ToyAccents.Orange); double a = item.Alpha;
                    dc.DrawEllipse(Fill(Color.FromRgb(20, 20, 20), a * .85), Stroke(brass, a, 2), new Point(0, 0), 12, 12);
                    var lanyard = new StreamGeometry();
                    using (var path = lanyard.Open()) { path.BeginFigure(L(0, 8), false, false); path.LineTo(L(0, 0), true, true); path.LineTo(L(6, -3), true, true); }
                    lanyard.Freeze(); dc.DrawGeometry(null, Stroke(brass, a, 2), lanyard);
                    foreach (double side in new[] { -1d, 1d })
                    {
                        // After the y flip these two ellipses sit 13 units above the face's
                        // centre, 10 units to each side.
                        dc.DrawEllipse(Fill(metal, a), null, L(side * 10, 13), 5, 3);
                        for (int i = 0; i < 2; i++)
                        {
                            // Size pushes the two arcs on each side outward: with Size 2.5 they
                            // start 20.5 and 26.5 units from the centre.
                            double x = 18 + i * 6 + item.Size;
                            var wave = new StreamGeometry();
                            using (var path = wave.Open()) { path.BeginFigure(L(side * x, -8), false, false); path.BezierTo(L(side * (x + 5), -4), L(side * (x + 5), 4), L(side * x, 8), true, true); }
                            wave.Freeze(); dc.DrawGeometry(null, Stroke(brass, a, 2), wave);
                        }
                    }
                    var bang = Text(visual, "!", Heavy, 17, Fill(metal, a));
                    // The exclamation mark is drawn with its bottom 23 units above the face's
                    // centre.
                    dc.DrawText(bang, new(-bang.Width / 2, -23 - bang.Height));
                    dc.Pop(); dc.Pop(); dc.Pop();
                    break;
            }
        }
        return drawn;
    }
}
