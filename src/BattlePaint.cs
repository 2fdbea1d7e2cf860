/*
 * Paints the battle scenes in layers. Surface draws the base artwork, punches holes where animated
 * toy pieces sit, redraws each piece displaced and scaled, then adds mechanism parts and, while
 * the dock is offset, the striker. Front repeats the surface inside per-design masks so toys
 * appear over other content. Cloud wraps Surface to spin a rotor, and Music overlays lights or
 * glowing caps while music time remains. Starter, Starfall and Jurassic designs take their own
 * paths.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace CompanionDock;

internal static class BattlePaint {
    private static readonly Brush Cavity = DockPaint.Brush(Color.FromRgb(33,19,6), 1);
    private static readonly Color Gold = Color.FromRgb(255,194,64);
    private static readonly Color BrassColor = Color.FromRgb(214,156,71);
    /// <summary>
    /// Rotor outline in the coordinates that CloudToDock in Cloud converts into artwork space.
    /// </summary>
    private static readonly (double x, double y)[] Rotor = new[]{(924.0,8.0),(980,94),(1042,20),(1100,80),(1000,119),(1081,195),(1026,229),(978,139),(909,213),(853,155),(956,116),(866,62)};
    private static readonly Brush Roof = DockPaint.Brush(Color.FromRgb(115,64,23), 1);
    private static readonly Brush Plate = DockPaint.Brush(BrassColor, 0.025);
    private static readonly Brush Rays = DockPaint.Brush(Colors.Yellow, 1);
    private static readonly Pen PlateEdge = new(DockPaint.Brush(BrassColor, 0.3), 1);
    private static readonly Pen Divider = new(DockPaint.Brush(BrassColor, 0.45), 1) {
        DashStyle = new DashStyle(new double[]{3,4}, 0) };
    /// <summary>
    /// One box per glowing cap drawn by Caps; the index also staggers each cap's hue and pulse.
    /// </summary>
    private static readonly Box[] CapRects = {
        new(171,166,18,13), new(186,171,23,16), new(206,172,31,21), new(235,170,23,17), new(256,166,18,13)
    };

    /// <summary>
    /// Starter, Starfall and Jurassic designs return early through their own painters; every other
    /// design continues with the layered path below.
    /// </summary>
    public static void Surface(DrawingContext dc, DockWindow dock, Visual visual = null) => Surface(dc, dock, visual, true);

    private static void Surface(DrawingContext dc, DockWindow dock, Visual visual, bool striker) {
        DockDesign d = dock.Design;
        if (d.Style == TeamStyle.Starter) { Starter(dc, dock, visual); return; }
        if (d.Starfall) { StarfallPaint.Draw(dc, dock, false); return; }
        if (d.Jurassic) { JurassicPaint.Draw(dc, dock, false); return; }
        bool moving = Math.Abs(dock.Offset.X) > 0.05; double now = dock.Now; bool reduced = dock.Reduced;
        var pieces = new List<ToyPiece>();
        // Unless motion is reduced, collects the animated pieces of the reminder and clipboard regions,
        // each aged by the time since that region's UtilityAt entry.
        if (!reduced) for (int i = 0; i < 2; i++) pieces.AddRange(d.UtilityPieces(i == 0 ? DockRegion.Reminder : DockRegion.Clipboard, now - dock.UtilityAt[i]));
        double fixedY = d.UnitHeight - DockDesign.Height;
        var mechanism = dock.Mechanisms;
        var clips = MechanismPaint.Cutouts(d.Resource, mechanism, reduced);
        // Distinct matters because the cutter uses the even-odd rule: the same hole added twice
        // would cancel out and let the base show through again.
        var holes = pieces.Select(p => p.Hole).Distinct().ToList();
        if (holes.Count == 0 && clips.Count == 0) { Base(dc, dock, moving); }
        else {
            var cutter = new GeometryGroup { FillRule = FillRule.EvenOdd };
            // The large rectangle covers the whole drawing; each hole or cutout inside it counts
            // as outside under even-odd, so Base is clipped away only there.
            cutter.Children.Add(new RectangleGeometry(new Rect(-100, -100, 640, 600)));
            foreach (var h in holes) cutter.Children.Add(new RectangleGeometry(DockPaint.R(h)));
            foreach (var c in clips) cutter.Children.Add(new RectangleGeometry(MechanismPaint.Snap(DockPaint.R(c), dock.PixelsPerUnit, fixedY)));
            dc.PushClip(cutter); Base(dc, dock, moving); dc.Pop();
            // The emptied holes get a dark rounded cavity before the pieces are redrawn over them.
            foreach (var h in holes) dc.DrawRoundedRectangle(Cavity, null, DockPaint.R(h), 5, 5);
            foreach (var p in pieces) {
                double bottom = DockPaint.R(p.Source).Y;
                // Scales vertically about the source rectangle's Y edge and shifts by Dx right and
                // Dy up: with ScaleY 0.5 and that edge at 100, y 120 maps to 110 minus Dy. The
                // clip is pushed after the transform, so the clipped piece of artwork moves with
                // it.
                dc.PushTransform(new MatrixTransform(1, 0, 0, p.ScaleY, p.Dx, bottom * (1 - p.ScaleY) - p.Dy));
                dc.PushClip(new RectangleGeometry(DockPaint.R(p.Source)));
                Base(dc, dock, moving);
                dc.Pop(); dc.Pop();
            }
        }
        // The mechanism drawing returns its parts, which are kept on the dock.
        dock.BattleMechanismParts = MechanismPaint.Draw(dc, d.Resource, mechanism, reduced,
            dock.Scale, dock.PixelsPerUnit, fixedY, false);
        if (moving && striker) Striker(dc, dock);
    }

    public static void Striker(DrawingContext dc, DockWindow dock) {
        // sx goes into m21, so the striker image is sheared horizontally in proportion to y, while
        // sy scales it vertically.
        var (sx, sy, tx, ty) = dock.Design.StrikerTransform(dock.Offset);
        dc.PushTransform(new MatrixTransform(1, 0, sx, sy, tx, ty));
        dc.DrawImage(Catalog.Resource(dock.Design.Resource + "-striker.png", dock.Width), DockPaint.R(DockDesign.LayerRect));
        dc.Pop();
    }

    private static void Base(DrawingContext dc, DockWindow dock, bool moving) {
        // While moving, the -still image over the layer rectangle replaces the trimmed full
        // artwork.
        if (moving) dc.DrawImage(Catalog.Resource(dock.Design.Resource + "-still.png", dock.Width), DockPaint.R(DockDesign.LayerRect));
        else DockPaint.Trimmed(dc, dock.Design.Resource + ".png", DockPaint.R(ArtworkRect(dock.Design)), dock.Scale);
    }

    public static Box ArtworkRect(DockDesign design) {
        if (design.Starfall) return StarfallArt.Artwork;
        if (design.Jurassic) return JurassicArt.Artwork;
        if (!design.Scenery) return DockDesign.BattleArtworkRect;
        string path = PackAssets.Resolve(design.Resource + ".png");
        var bounds = Catalog.VisibleBounds(path, 26);
        // Scenery designs size their artwork from the image's visible bounds: the ratio passed on
        // is visible height over visible width times the image's aspect.
        return design.TeamArtworkRect(bounds.H / (bounds.W * Catalog.AspectOf(path)));
    }

    public static void Cloud(DrawingContext dc, DockWindow dock, Visual visual) {
        Box rect = ArtworkRect(dock.Design);
        (double x, double y) CloudToDock((double x, double y) p) => (p.x / 1942 * DockDesign.Units, rect.MaxY - p.y / 809 * rect.H);
        var rotor = DockPaint.Polygon(Rotor.Select(CloudToDock).ToArray());
        (double x, double y) = CloudToDock((980.0, 116.0));
        var pivot = DockPaint.P(x, y);
        var mask = Geometry.Combine(new RectangleGeometry(new Rect(-100, -100, 640, 600)), rotor, GeometryCombineMode.Exclude, null);
        // Outside the rotor the normal surface is drawn; inside it a fixed roof triangle goes down
        // first, then the rotated blades over it.
        dc.PushClip(mask); Surface(dc, dock, visual); dc.Pop();
        dc.PushClip(rotor);
        dc.DrawGeometry(Roof, null, DockPaint.Polygon(CloudToDock((908.0, 193.0)), CloudToDock((980.0, 103.0)), CloudToDock((1050.0, 193.0))));
        dc.Pop();
        // The angle is in radians, converted to degrees and negated; the rotor clip is pushed
        // after the rotation, so the blade outline turns with the artwork it cuts out.
        dc.PushTransform(new RotateTransform(-dock.WindmillAngle * 180 / Math.PI, pivot.X, pivot.Y));
        dc.PushClip(rotor);
        DockPaint.Trimmed(dc, dock.Design.Resource + ".png", DockPaint.R(rect), dock.Scale);
        dc.Pop(); dc.Pop();
    }

    private static void Starter(DrawingContext dc, DockWindow dock, Visual visual) {
        DockPaint.Trimmed(dc, "dock-wood-brass.png", DockPaint.R(DockDesign.StarterArtworkRect), dock.Scale);
        // age stays -1 when no training has started, which keeps special false.
        double age = dock.TrainingStart >= 0 ? dock.Now - dock.TrainingStart : -1; bool reduced = dock.Reduced;
        // The special animation runs from 1 to 3.4 seconds of age in 0.8-second cycles, and ctrl
        // holds between 0.24 and 0.43 of each cycle. At age 1.3 the phase is 0.3, so ctrl is true
        // and bonk is sin(2.7)*9, about 3.85, moving the toy about 1.54 right.
        bool special = !reduced && age >= 1 && age < 3.4, ctrl = special && (age - 1) % 0.8 > 0.24 && (age - 1) % 0.8 < 0.43;
        double bonk = special ? Math.Sin((age - 1) % 0.8 * 9) * 9 : 0;
        foreach (var (x, t) in new[]{ (24.0,"LEFT"),(228.0,"RIGHT") }) {
            dc.DrawRoundedRectangle(Plate, PlateEdge, DockPaint.R(new Box(x, 57, 188, 45)), 14, 14);
            // Labels are drawn only when a visual is supplied, since the text call needs it.
            if (visual != null) DockPaint.Text(dc, visual, t, x + 68, 51, 10, true, DockPaint.Brush(BrassColor, 1));
        }
        dc.DrawLine(Divider, DockPaint.P(220, 34), DockPaint.P(220, 115));
        // The toy follows six sevenths of the dock's horizontal offset.
        double pull = dock.Offset.X * 6 / 7;
        DockPaint.Trimmed(dc, "dock-striking-toy.png", DockPaint.R(new Box(187 + bonk * 0.4 + pull, 40, 66, 76)), dock.Scale);
        if (ctrl) {
            var pen = new Pen(Rays, 1);
            // Seven evenly spaced spokes from radius 18 to 25 around (220, 88) mark the ctrl
            // window.
            for (int i = 0; i < 7; i++) {
                double angle = i * Math.PI * 2 / 7;
                dc.DrawLine(pen, DockPaint.P(220 + Math.Cos(angle) * 18, 88 + Math.Sin(angle) * 18),
                    DockPaint.P(220 + Math.Cos(angle) * 25, 88 + Math.Sin(angle) * 25));
            }
        }
        DockPaint.Trimmed(dc, "dock-music-turntable.png", DockPaint.R(new Box(180, 117, 80, 57)), dock.Scale);
    }

    public static void Music(DrawingContext dc, Visual visual, DockWindow dock) {
        double now = dock.Now;
        if (dock.MusicUntil <= now) return;
        var d = dock.Design; bool reduced = dock.Reduced; double animated = reduced ? 0 : now;
        // age counts up from 0 at the moment 5 seconds of music remain; animated freezes at 0
        // under reduced motion, so every sine below holds still.
        double age = 5 - (dock.MusicUntil - now);
        if (d.Style == TeamStyle.Mushroom) Caps(dc, animated, reduced);
        else if (d.FrontRectangles || d.Starfall || d.Jurassic) ToyPaint.Draw(dc, ToyEffects.MusicLight(age, reduced), DockPaint.P(d.Music.MidX, d.Music.MidY), 1, 0);
        else {
            int yOffset = d.Scenery ? 25 : 0;
            // Pulses between 0 and 1, fixed at 0.5 when reduced.
            double intensity = reduced ? 0.5 : (Math.Sin(animated * 5) + 1) / 2;
            for (int i = 0; i < 3; i++) {
                // Three dots a third of a turn apart orbit an ellipse 17 wide and 5 tall around
                // (220, 142).
                double angle = animated * 2.3 + i * Math.PI * 2 / 3;
                DockPaint.Oval(dc, DockPaint.Brush(Gold, 0.65), null,
                    new Box(220 + Math.Cos(angle) * 17 - 1.2, 142 + yOffset + Math.Sin(angle) * 5 - 0.6, 2.4, 1.2));
            }
            foreach (double ringX in new[]{192.0, 248}) {
                // Ring fill opacity runs from 0.12 to 0.29; the outline grows by intensity on
                // every side, so at intensity 1 it is 14 by 13, starting at ringX - 7.
                DockPaint.Oval(dc, DockPaint.Brush(Gold, 0.12 + intensity * 0.17), null,
                    new Box(ringX - 7, 147 + yOffset, 14, 13));
                DockPaint.Oval(dc, null, new Pen(DockPaint.Brush(Gold, 0.35 + intensity * 0.4), 0.65),
                    new Box(ringX - 6 - intensity, 148 + yOffset - intensity, 12 + intensity * 2, 11 + intensity * 2));
            }
            ToyPaint.Draw(dc, ToyEffects.MusicLight(age, reduced), DockPaint.P(220, 142 + yOffset), 1, 0);
        }
    }

    private static void Caps(DrawingContext dc, double t, bool reduced) {
        for (int i = 0; i < CapRects.Length; i++) {
            // Hue moves around the wheel at 0.15 turns per second, each cap 0.19 ahead of the one
            // before.
            var rect = CapRects[i]; var color = Hue((t * 0.15 + i * 0.19) % 1);
            // Pulses between 0 and 1, fixed at 0.6 when reduced.
            double strength = reduced ? 0.6 : 0.5 + 0.5 * Math.Sin(t * 3.2 + i * 1.3);
            var glow = new RadialGradientBrush(Color.FromArgb(204, color.R, color.G, color.B),
                Color.FromArgb(0, color.R, color.G, color.B));
            // A negative inset grows the glow: at strength 1 it spreads 7 units past each side of
            // the cap.
            DockPaint.Oval(dc, glow, null, rect.Inset(-(8 + strength * 6) / 2, -(8 + strength * 6) / 2));
            var path = new StreamGeometry(); using (var ctx = path.Open()) {
                // The cap is one closed figure of two curves joining 3 below the top corners: a
                // lower bulge reaching 2 below the box and a dome pulled toward 3 above it.
                ctx.BeginFigure(DockPaint.P(rect.X, rect.Y + 3), true, true);
                ctx.BezierTo(DockPaint.P(rect.X - 2, rect.MaxY + 2), DockPaint.P(rect.MaxX + 2, rect.MaxY + 2), DockPaint.P(rect.MaxX, rect.Y + 3), true, false);
                ctx.BezierTo(DockPaint.P(rect.MaxX - 4, rect.Y - 3), DockPaint.P(rect.X + 4, rect.Y - 3), DockPaint.P(rect.X, rect.Y + 3), true, false);
            }
            path.Freeze(); dc.DrawGeometry(DockPaint.Brush(color, 0.28 + strength * 0.18), null, path);
        }
    }

    private static Color Hue(double h) {
        // Converts a hue in [0, 1) to a colour at saturation 0.92 and full value by the six-sector
        // HSV rule; at h 0.5, sector 3 gives (0.08, 1, 1), which is RGB (20, 255, 255).
        double s = 0.92, v = 1, i = Math.Floor(h * 6) % 6, f = h * 6 - Math.Floor(h * 6),
               p = v * (1 - s), q = v * (1 - f * s), u = v * (1 - (1 - f) * s), r, g, b;
        (r,g,b) = (int)i switch { 0 => (v,u,p), 1 => (q,v,p), 2 => (p,v,u), 3 => (p,q,v), 4 => (u,p,v), _ => (v,p,q) };
        return Color.FromRgb((byte)(r*255), (byte)(g*255), (byte)(b*255));
    }

    public static void Front(DrawingContext dc, DockWindow dock) {
        DockDesign d = dock.Design;
        if (d.Starfall) { StarfallPaint.Draw(dc, dock, true); return; }
        if (d.Jurassic) { JurassicPaint.Draw(dc, dock, true); return; }
        // The candy design draws the striker first so its foreground pieces cover it.
        if (d.Key == "candy-battle") { Striker(dc, dock); CandyFront(dc, dock); return; }
        Geometry mask;
        // Designs with front rectangles draw the striker, then repeat the surface only inside
        // their toy rectangles.
        if (d.FrontRectangles) {
            Striker(dc, dock);
            var masks = new GeometryGroup(); foreach (var r in d.FrontToyRects) masks.Children.Add(new RectangleGeometry(DockPaint.R(r)));
            dc.PushClip(masks); Surface(dc, dock, null, false); dc.Pop(); return;
        }
        if (d.Style == TeamStyle.Scenic) {
            // Scenic front shapes depend on the horizontal offset, so the mask changes as the dock
            // moves.
            var group = new GeometryGroup(); foreach (var shape in d.FrontShapes(dock.Offset.X)) {
                var r = DockPaint.R(shape.Rect); group.Children.Add(shape.Oval ? new EllipseGeometry(r) : new RectangleGeometry(r, shape.Radius, shape.Radius));
            }
            mask = group;
        }
        else { var group = new GeometryGroup(); foreach (var p in d.FrontOutlines) group.Children.Add(DockPaint.Polygon(p)); mask = group; }
        dc.PushClip(mask); Surface(dc, dock); dc.Pop();
    }

    private static void CandyFront(DrawingContext dc, DockWindow dock) {
        DockDesign d = dock.Design; var m = dock.Mechanisms; bool reduced = dock.Reduced;
        // Nonzero fill unions the hourglass and chest even where they overlap.
        var hide = new GeometryGroup { FillRule = FillRule.Nonzero };
        hide.Children.Add(DockPaint.Polygon(CandyForeground.Hourglass));
        hide.Children.Add(DockPaint.Polygon(CandyForeground.Chest));
        Geometry candyVisible = hide;
        if (!reduced) { double chestTick = m.Chest;
            // While the chest tick is between 0 and 3 and motion is not reduced, the lid outline
            // is cut out of the mask, leaving that area to the mechanism drawing that follows.
            if (chestTick > 0 && chestTick < 3) { var lid = ToyMechanics.CandyParts.FirstOrDefault(p => p.Name == "lid");
                if (lid != null) candyVisible = Geometry.Combine(hide, DockPaint.Polygon(lid.Outline), GeometryCombineMode.Exclude, null); } }
        dc.PushClip(candyVisible);
        Base(dc, dock, Math.Abs(dock.Offset.X) > 0.05);
        dc.Pop();
        MechanismPaint.Draw(dc, d.Resource, m, reduced, dock.Scale, dock.PixelsPerUnit, d.UnitHeight - DockDesign.Height, true);
    }
}
