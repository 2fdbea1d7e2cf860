/*
 * Animates parts of the dock artwork by cutting pieces out of the original picture with polygon or
 * oval masks given in source-pixel coordinates, then redrawing those pieces moved, turned or
 * squashed. Before a piece moves, its home spot is painted over with the clean plate image, so the
 * gap shows the plate rather than a doubled picture. Draw asks the age callback for each toy
 * region, converts the raw age to an opening amount with RevisedDock.Opening, and dispatches on
 * the region. StrikerForeground redraws the bag and a tail strip using the same wobble formula as
 * the Bag case.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace CompanionDock;

internal static class RevisedKnight
{
    public const string Key = "toybox-knight-companion";
    public const string Plate = "knight-toys-clean-plate";

    /// <summary>
    /// Scales source pixels by 440/1536 horizontally and 303/1024 vertically, mirroring y about
    /// 338; for example, (0,0) maps to (0,338) and (1536,1024) maps to (440,35).
    /// </summary>
    public static (double X, double Y) Pt(double x, double y) => (x * DockDesign.Units / 1536.0, 338.0 - y * 303.0 / 1024.0);
    /// <summary>
    /// Because y is mirrored, the corner at y+h gives the smaller Y, so the box origin is its
    /// minimum corner; for example, Rect(418,76,60,119) gives about (119.7, 280.3, 17.2, 35.2).
    /// </summary>
    public static Box Rect(double x, double y, double w, double h) => new(Pt(x, y + h).X, Pt(x, y + h).Y, w * DockDesign.Units / 1536, h * 303.0 / 1024);
    private static Geometry Poly(params double[] xy) { var p = new (double X, double Y)[xy.Length / 2]; for (int i = 0; i < p.Length; i++) p[i] = Pt(xy[2 * i], xy[2 * i + 1]); return DockPaint.Polygon(p); }
    private static Geometry Oval(Box b) => new EllipseGeometry(DockPaint.R(b));
    private static Geometry Square(Box b) => new RectangleGeometry(DockPaint.R(b));
    private static Point P(double x, double y) => DockPaint.P(x, y);
    private static Brush Fill(Color c, double a) => DockPaint.Brush(c, a);
    private static Pen Line(Color c, double a, double w) { var p = new Pen(Fill(c, a), w) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round }; p.Freeze(); return p; }
    /// <summary>
    /// Both images are drawn into the same Art rect, so the clipped plate lines up exactly with the
    /// original underneath.
    /// </summary>
    private static void Patch(DrawingContext dc, Geometry mask, ImageSource plate) { dc.PushClip(mask); dc.DrawImage(plate, Art); dc.Pop(); }
    /// <summary>
    /// The clip is pushed after the transform, so the mask moves with the piece. Opacity is pushed
    /// only when alpha is below 1, and the pops mirror that, leaving the stack balanced.
    /// </summary>
    private static void Piece(DrawingContext dc, Geometry mask, (double X, double Y) pivot, ImageSource image, double angle = 0, double dx = 0, double dy = 0, double sy = 1, double alpha = 1) {
        var a = Affine.Identity.Translate(pivot.X + dx, pivot.Y + dy).Rotate(angle).Scale(1, sy).Translate(-pivot.X, -pivot.Y);
        dc.PushTransform(new MatrixTransform(MechanismPaint.ToWpf(a))); dc.PushClip(mask);
        if (alpha < 1) dc.PushOpacity(Math.Max(0, alpha));
        dc.DrawImage(image, Art); if (alpha < 1) dc.Pop(); dc.Pop(); dc.Pop();
    }
    private static void Sparkle(DrawingContext dc, double x, double y, double size, double alpha)
    {
        // Builds an eight-point star that alternates between the full radius and a quarter radius
        // at 45° steps, skipping near-invisible alphas.
        if (alpha <= 0.003) return;
        var g = new StreamGeometry(); using (var ctx = g.Open())
            for (int i = 0; i < 8; i++) { double a = i * Math.PI / 4, r = i % 2 == 0 ? size : size * 0.25; var p = P(x + Math.Cos(a) * r, y + Math.Sin(a) * r); if (i == 0) ctx.BeginFigure(p, true, true); else ctx.LineTo(p, true, false); }
        dc.DrawGeometry(Fill(Spark, Math.Min(1, alpha)), null, g);
    }

    /// <summary>
    /// Setting only limits drawing to one region. A null age means the region is idle and draws
    /// nothing. The opening amount o scales most motion and alpha, while raw drives oscillations.
    /// </summary>
    public static void Draw(DrawingContext dc, Visual visual, RevisedDock dock, Func<DockRegion, double?> age, bool reduced, ImageSource original, ImageSource plate, DockRegion? only = null)
    {
        foreach (var r in RevisedPaint.Toys) {
            if (only.HasValue && r != only) continue;
            if (age(r) is not { } raw) continue;
            double o = RevisedDock.Opening(raw);
            // Reduced motion replaces every animation with a size-5 sparkle at the region frame's
            // centre, faded by o.
            if (reduced) { if (dock.Frame(r) is { } b) Sparkle(dc, b.MidX, b.MidY, 5, o); continue; }
            switch (r) {
                case DockRegion.Mailbox: {
                    var geo = Poly(425,94,470,80,471,112,443,126,444,190,423,190);
                    Patch(dc, Square(Rect(418,76,60,119)), plate); Piece(dc, geo, Pt(432,188), original, -o * 1.15);
                    // The envelope box is 16 by 10, and its Y grows by o*9 as it opens.
                    var ap = Pt(370,160); var a = new Box(ap.X - 8, ap.Y + o * 9, 16, 10);
                    dc.DrawRoundedRectangle(Fill(Colors.White, o * .9), null, DockPaint.R(a), 1, 1);
                    var env = new StreamGeometry(); using (var ctx = env.Open()) { ctx.BeginFigure(P(a.X, a.MaxY), false, false); ctx.LineTo(P(a.MidX, a.MidY), true, true); ctx.LineTo(P(a.MaxX, a.MaxY), true, true); }
                    dc.DrawGeometry(null, Line(Orange, o, .8), env); break; }
                case DockRegion.Voice: {
                    var mouth = Poly(1232,372,1261,350,1294,347,1314,357,1354,345,1407,351,1450,366,1481,390,1499,425,1495,449,1461,453,1423,440,1406,407,1316,383,1294,412,1242,409);
                    // The mouth rocks by sin(raw*8)*0.055*o and shifts by o*11 on the Y axis.
                    Patch(dc, Square(Rect(1225,340,290,128)), plate); Piece(dc, mouth, Pt(1363,385), original, Math.Sin(raw*8)*.055*o, 0, o*11);
                    // Seven bars spaced 3 apart, with half-heights between 2 and 8 set by
                    // |sin(raw*12+i)|.
                    var p = Pt(1354,450); for (int i=0;i<7;i++) { double x=p.X+(i-3)*3, h=2+Math.Abs(Math.Sin(raw*12+i))*6; dc.DrawLine(Line(Cyan,o*.8,1.3),P(x,p.Y-h),P(x,p.Y+h)); } break; }
                case DockRegion.Bag: {
                    var mask = Oval(Rect(1075,482,191,210)); Patch(dc, Square(Rect(1068,478,205,221)), plate);
                    // A damped wobble: the exp(-1.35*raw) decay shrinks the swing over time, and
                    // the piece rises by ten times its absolute angle. StrikerForeground repeats
                    // this formula, so the two must change together.
                    double a = Math.Sin(raw*13)*Math.Exp(-raw*1.35)*.2; Piece(dc, mask, Pt(1158,709), original, a, 0, -Math.Abs(a)*10);
                    // Seven sparkles spread outward on a ring; at raw 0.425 the radius is 22.6 and
                    // the alpha is 0.5. They stop at raw 0.85.
                    if (raw < .85) { var c = Pt(1162,585); for (int i=0;i<7;i++) { double ang=i*Math.PI*2/7.0, rr=raw*32+9; Sparkle(dc,c.X+Math.Cos(ang)*rr,c.Y+Math.Sin(ang)*rr,2.5,1-raw/.85);} }
                    break; }
                case DockRegion.Reminder: {
                    var left=Oval(Rect(678,575,85,66)); var door=Oval(Rect(774,573,87,66)); Patch(dc,left,plate); Patch(dc,door,plate);
                    // The two ovals turn by equal and opposite angles, and the line tip leans by
                    // ang*25.
                    double ang=Math.Sin(raw*27)*.14*o; Piece(dc,left,Pt(705,582),original,ang); Piece(dc,door,Pt(832,582),original,-ang);
                    var heart=Pt(770,599); dc.DrawLine(Line(Yellow,o,1.7),P(heart.X,heart.Y),P(heart.X+ang*25,heart.Y+5));
                    foreach(double x in new double[]{667,873}) { var s=Pt(x,590); Sparkle(dc,s.X,s.Y+Math.Sin(raw*8)*2,3,o);} break; }
                case DockRegion.Boombox: {
                    // The rotation is wrapped in a vertical scale by H/W and its inverse, so the
                    // turn follows the oval's proportions. No plate is needed here because the
                    // rotated image fills the same oval clip.
                    var pivot=Rect(129,422,122,48); var lamp=Affine.Identity.Translate(pivot.MidX,pivot.MidY).Scale(1,pivot.H/pivot.W).Rotate(raw*5.5).Scale(1,pivot.W/pivot.H).Translate(-pivot.MidX,-pivot.MidY);
                    dc.PushClip(Oval(pivot)); dc.PushTransform(new MatrixTransform(MechanismPaint.ToWpf(lamp))); dc.DrawImage(original,Art); dc.Pop(); dc.Pop();
                    var indicator=Poly(237,490,258,490,267,508,267,527,293,526,299,539,290,548,265,546,251,535,250,514,237,510);
                    Patch(dc,Square(Rect(231,484,72,70)),plate); Piece(dc,indicator,Pt(243,501),original,raw*Math.PI*3*o);
                    for (int i=0;i<3;i++){var p=Pt(220+i*35,310);DockPaint.Text(dc,visual,"♪",p.X+Math.Sin(raw*3+i)*4,p.Y+raw*14,10,true,Fill(Yellow,o*.8));} break; }
                case DockRegion.ArcadeLeft: {
                    var belt=Poly(352,542,441,551,455,623,338,614); dc.PushClip(belt); dc.DrawGeometry(Fill(Cyan,o*.1),null,belt);
                    // The star crosses 50 source pixels every 0.9 of raw age and then restarts;
                    // for example, raw 1.35 gives x = 390. The pop releases the belt clip.
                    var star=Pt(365+(raw%.9)/.9*50,592); Sparkle(dc,star.X,star.Y,3,o); dc.Pop();
                    var xs=new double[]{383,413};
                    // Glow runs from 0 to o. The green channel goes from 71 at glow 0 to 199 at
                    // glow 1, and each oval lifts by glow*1.1.
                    for (int k=0;k<xs.Length;k++) { var b=Rect(xs[k]-12,640,25,17); double glow=Math.Max(0,Math.Sin(raw*12+k*2))*o; DockPaint.Oval(dc,Fill(Color.FromRgb(255,(byte)Math.Round((.28+glow*.5)*255),38),(.25+glow*.6)*o),null,b.Offset(0,-glow*1.1)); }
                    Patch(dc,Oval(Rect(312,603,34,35)),plate); Piece(dc,Oval(Rect(312,603,34,35)),Pt(331,639),original,Math.Sin(raw*9)*.1*o); break; }
                case DockRegion.Clipboard:
                    Chest(dc,raw,o,original,plate); break;
            }
        }
    }

    public static void StrikerForeground(DrawingContext dc, double? age, bool reduced, ImageSource original)
    {
        var tail = Poly(1073,648,1090,641,1111,680,1130,692,1190,691,1214,649,1235,650,1248,737,1215,755,1120,755,1069,737);
        Piece(dc,tail,(0,0),original);
        // When reduced or idle the angle is 0, so the bag is still redrawn unmoved.
        double a = age is { } raw && !reduced ? Math.Sin(raw*13)*Math.Exp(-raw*1.35)*.2 : 0;
        Piece(dc,Oval(Rect(1075,482,191,210)),Pt(1158,709),original,a,0,-Math.Abs(a)*10);
    }

    private static void Chest(DrawingContext dc, double age, double o, ImageSource original, ImageSource plate)
    {
        var lid = Poly(1018,261,1020,235,1047,207,1080,191,1127,194,1164,195,1208,203,1254,221,1284,246,1292,284,1211,329,1026,282);
        Patch(dc, Square(Rect(1008,184,292,148)), plate);
        // hi and lo are the ends of the lid's hinge edge. gap is the pocket depth, up to 29 at o =
        // 1.
        var hi = Pt(1109,232); var lo = Pt(1284,270); double gap = 29*o;
        var pocket = new StreamGeometry(); using (var ctx = pocket.Open()) {
            ctx.BeginFigure(P(hi.X,hi.Y),true,true); ctx.LineTo(P(lo.X,lo.Y),true,false); ctx.LineTo(P(lo.X-2*o,lo.Y+gap),true,false);
            ctx.BezierTo(P(lo.X-12,lo.Y+gap+8*o),P(hi.X+10,hi.Y+gap+8*o),P(hi.X-2*o,hi.Y+gap),true,false);
        }
        // The pocket fill fades in with o, clamped to 0 through 255.
        byte a=(byte)Math.Round(Math.Clamp(o,0,1)*255);
        var brush=new LinearGradientBrush(Color.FromArgb(a,66,26,9),Color.FromArgb(a,31,10,5),new Point(0,1),new Point(0,0));
        dc.DrawGeometry(brush,Line(Color.FromRgb(173,97,20),o,2),pocket);
        dc.PushClip(pocket);
        // Six seams at sevenths of the gap, clipped to the pocket so the curves never spill past
        // its outline.
        for(int i=1;i<=6;i++){double f=i/7.0; var seam=new StreamGeometry(); using(var ctx=seam.Open()){ctx.BeginFigure(P(hi.X-2,hi.Y+gap*f),false,false);ctx.BezierTo(P(hi.X+15,hi.Y+gap*f+4),P(lo.X-15,lo.Y+gap*f-3),P(lo.X+2,lo.Y+gap*f),true,true);}dc.DrawGeometry(null,Line(Color.FromRgb(138,74,26),o*.4,.6),seam);}
        dc.Pop();
        foreach(double f in new[]{.16,.84}){double x=hi.X+(lo.X-hi.X)*f,y=hi.Y+(lo.Y-hi.Y)*f; dc.DrawRoundedRectangle(Fill(Color.FromRgb(217,150,46),o),null,DockPaint.R(new Box(x-2,y-1,4,3)),.7,.7);}
        // The lid squashes toward hi to 20% of its height and fades to fully transparent at o = 1.
        Piece(dc,lid,hi,original,0,0,0,1-o*.8,1-o);
        for(int i=0;i<5;i++){var p=Pt(1110+i*25,277);Sparkle(dc,p.X+Math.Sin(age*2+i)*4,p.Y+o*8+(i%2)*4,2,o*.8);}
    }

    /// <summary>
    /// The shared destination for both the original and the plate, which keeps masks, patches and
    /// pieces aligned.
    /// </summary>
    private static readonly System.Windows.Rect Art = DockPaint.R(DockDesign.ArtworkRect);
    private static readonly Color Spark = Color.FromRgb(255, 214, 89);
    private static readonly Color Yellow = Color.FromRgb(255, 204, 0);
    private static readonly Color Orange = Color.FromRgb(255, 149, 0);
    private static readonly Color Cyan = Color.FromRgb(0, 255, 255);
}
