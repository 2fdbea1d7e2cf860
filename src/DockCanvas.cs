/*
 * Draws the dock's own artwork as the dock window's content. OnRender fills the whole surface with
 * the nearly clear catch brush so every point takes the pointer, then maps the dock's bottom-up
 * design units onto the window and paints by kind: battle docks through BattlePaint, revised docks
 * through RevisedPaint's back layer, arcade docks as their base and two cabinets, solo docks as one
 * picture and the other personal docks through Personal; the arcade machines' screens light up
 * while ArcadeUntil runs. The peek visitor goes in before the art, so the art covers it; the title
 * strip under the art (the dock's Phase, while there is one) and the keyboard focus ring go on
 * last, in DIPs.
 */
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CompanionDock;

/// <summary>The dock's drawing surface; the window's content and its keyboard-focus target.</summary>
internal sealed class DockCanvas(DockWindow dock) : FrameworkElement
{
    readonly DockWindow dock = dock;

    /// <summary>Mechanism parts drawn in the last frame of a personal dock; 0 on every other kind.</summary>
    internal int MechanismParts { get; private set; }
    /// <summary>Frames that drew the peek visitor, counted so a check can see it was painted.</summary>
    internal int VisitorDraws { get; private set; }

    protected override AutomationPeer OnCreateAutomationPeer() => new DockPeer(this, dock);

    protected override void OnRender(DrawingContext dc)
    {
        var d = dock.Design;
        dc.DrawRectangle(DockPaint.Catch, null, new Rect(RenderSize));
        // Design y grows upward from the bottom of UnitHeight; the paint helpers mirror against
        // 365.2, so the shift by UnitHeight − 365.2 puts the design's bottom on the window's.
        dc.PushTransform(new ScaleTransform(dock.Scale, dock.Scale));
        dc.PushTransform(new TranslateTransform(0, d.UnitHeight - DockDesign.Height));
        if (dock.VisitorPlace is (var ghost, var opacity))
        {
            dc.PushOpacity(opacity);
            DockPaint.Oval(dc, DockPaint.Brush(Colors.White, .92), null, ghost);
            foreach (var x in new[] { .3, .58 })
                DockPaint.Oval(dc, DockPaint.Brush(Color.FromRgb(40, 40, 60), 1), null, new Box(ghost.X + ghost.W * x, ghost.Y + ghost.H * .55, ghost.W * .12, ghost.H * .16));
            dc.Pop();
            VisitorDraws++;
        }
        MechanismParts = 0;
        if (d.Battle)
        {
            if (d.Style == TeamStyle.Cloud) BattlePaint.Cloud(dc, dock, this); else BattlePaint.Surface(dc, dock, this);
            BattlePaint.Music(dc, this, dock);
        }
        else if (d.Revised is { } revised) RevisedPaint.Back(dc, this, revised, dock.ToyAge, dock.Reduced, dock.Width, dock.ToyDrag);
        else if (d.Arcade)
        {
            dc.DrawImage(DockPaint.Image(d.Cabinet.Base + ".png", 471 * dock.Scale), DockPaint.R(DockDesign.ArcadeBaseRect));
            DockPaint.Trimmed(dc, d.Cabinet.Left + ".png", DockPaint.R(DockDesign.Cabinets[0]), dock.Scale);
            DockPaint.Trimmed(dc, d.Cabinet.Right + ".png", DockPaint.R(DockDesign.Cabinets[1]), dock.Scale);
        }
        else if (d.Solo) DockPaint.Trimmed(dc, d.Resource + ".png", DockPaint.R(DockDesign.SoloArtworkRect), dock.Scale);
        else MechanismParts = Personal(dc, d, dock.Offset, dock.Mechanisms, dock.Reduced, dock.Width, dock.Scale, dock.Now - dock.SpringHitAt, dock.PixelsPerUnit);
        // An arcade machine's screen plays its wash for the 5 s of ArcadeUntil, inside the screen.
        if (d.Arcade || !d.Battle && !d.Solo && d.Revised is null)
            for (var i = 0; i < 2; i++)
                if (dock.ArcadeUntil[i] > dock.Now && d.ArcadeScreens[i] is var screen)
                {
                    dc.PushClip(new RectangleGeometry(DockPaint.R(screen)));
                    ToyPaint.Draw(dc, ToyEffects.ScreenLight(dock.Now - dock.ArcadeUntil[i] + 5, i, dock.Reduced, screen.W, screen.H), DockPaint.P(screen.MidX, screen.MidY), 1);
                    dc.Pop();
                }
        dc.Pop(); dc.Pop();
        // The title strip in the band under the art says what the dock is doing: the battle or
        // skirmish and its result, or the training stage; it is bare while the dock is idle.
        if (dock.Phase is { Length: > 0 } phase)
        {
            var text = DockPaint.Format(this, phase, 12 * dock.Scale, true, Brushes.White);
            var words = text.BuildGeometry(new Point(DockDesign.TitleBar.MidX * dock.Scale - text.Width / 2, (d.UnitHeight - DockDesign.TitleBar.MidY) * dock.Scale - text.Height / 2));
            dc.DrawGeometry(null, new Pen(DockPaint.Brush(Colors.Black, .8), 3), words);
            dc.DrawGeometry(Brushes.White, null, words);
        }
        // The ring is amber on battle docks and cyan elsewhere, like the arrows.
        if (dock.ShowsToyFocus && dock.ToyRect(dock.ToyFocus) is { IsEmpty: false } toy)
            dc.DrawRoundedRectangle(null, new Pen(DockPaint.Brush(d.Battle ? Color.FromRgb(214, 156, 71) : Colors.Cyan, 1), 2), toy, 6, 6);
    }

    /// <summary>
    /// Paints a personal dock in its bottom-up units: the artwork with holes where moving mechanism
    /// parts sit, the parts, the striking toy bent by the offset and, on the phantom's dock, its
    /// spectral target. While the toy bends the still artwork replaces the full one under it.
    /// Returns the parts drawn.
    /// </summary>
    internal static int Personal(DrawingContext dc, DockDesign d, (double X, double Y) offset, MechanismPaint.Clock clock, bool reduced,
        double displayDip, double unitDip, double phantomAge, double pixelsPerUnit)
    {
        // The phantom's striking box never moves; its hits show as the target instead.
        var moving = !d.Phantom && (Math.Abs(offset.X) > .05 || Math.Abs(offset.Y) > .05);
        var clips = MechanismPaint.Cutouts(d.Resource, clock, reduced);
        if (clips.Count > 0)
        {
            // Even-odd: each cutout inside the large rectangle is outside the clip.
            var cutter = new GeometryGroup { FillRule = FillRule.EvenOdd };
            cutter.Children.Add(new RectangleGeometry(new Rect(-100, -100, 640, 600)));
            foreach (var c in clips.Distinct()) cutter.Children.Add(new RectangleGeometry(MechanismPaint.Snap(DockPaint.R(c), pixelsPerUnit)));
            dc.PushClip(cutter);
        }
        if (moving) dc.DrawImage(DockPaint.Image(d.Resource + "-still.png", displayDip), DockPaint.R(DockDesign.LayerRect));
        else DockPaint.Trimmed(dc, d.Resource + ".png", DockPaint.R(DockDesign.ArtworkRect), unitDip);
        if (clips.Count > 0) dc.Pop();
        var parts = MechanismPaint.Draw(dc, d.Resource, clock, reduced, unitDip, pixelsPerUnit);
        if (moving)
        {
            var (sx, sy, tx, ty) = d.StrikerTransform(offset);
            dc.PushTransform(new MatrixTransform(1, 0, sx, sy, tx, ty));
            dc.DrawImage(DockPaint.Image(d.Resource + "-striker.png", displayDip), DockPaint.R(DockDesign.LayerRect));
            dc.Pop();
        }
        if (d.Phantom) parts += MechanismPaint.Phantom(dc, phantomAge, reduced, unitDip, d.Striking);
        return parts;
    }

    /// <summary>The canvas as it is drawn now, at the window's DPI.</summary>
    internal BitmapSource Snapshot()
    {
        // Redrawn first, so a picture taken right after a fight or training ends has no stale title strip.
        InvalidateVisual(); UpdateLayout();
        var dpi = VisualTreeHelper.GetDpi(this);
        var bitmap = new RenderTargetBitmap(Math.Max(1, (int)Math.Ceiling(ActualWidth * dpi.DpiScaleX)), Math.Max(1, (int)Math.Ceiling(ActualHeight * dpi.DpiScaleY)),
            96 * dpi.DpiScaleX, 96 * dpi.DpiScaleY, PixelFormats.Pbgra32);
        bitmap.Render(this);
        bitmap.Freeze();
        return bitmap;
    }
}
