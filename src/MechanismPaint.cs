/*
 * Paints the moving parts of each companion toy over its static artwork, driven by a Clock that
 * holds the age of each timer. Cutouts and Draw both branch on the resource name. Cutouts reports
 * which base rects the active parts cover. Draw wraps the DrawingContext in a Painter, which
 * counts the parts it draws and converts y-up page affines into WPF matrices through ToWpf. The
 * per-character routines lay down artwork patches first and then draw sprites whose transforms,
 * built with About, pivot at fixed points. Candy and ghost resources take their part lists and
 * motion from ToyMechanics, and Phantom draws a standalone glowing target.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using WpfPoint = System.Windows.Point;
using WpfRect = System.Windows.Rect;

namespace CompanionDock;

/// <summary>Draws the animated mechanism parts of each companion.</summary>
static class MechanismPaint
{
    /// <summary>
    /// Ages in seconds since each timer started. A negative age means the timer is idle, which is
    /// why Strike defaults to -1.
    /// </summary>
    public readonly record struct Clock(double Music, double Controls, double Chest, double Strike = -1);

    /// <summary>
    /// An age counts as playing only in the half-open window [0, length). At age 5.0 the
    /// five-second music timer has already stopped.
    /// </summary>
    static bool Playing(double age, double length) => age >= 0 && age < length;
    static bool Music(Clock c) => Playing(c.Music, 5.0);
    static bool Controls(Clock c) => Playing(c.Controls, 3.0);
    static bool Chest(Clock c) => Playing(c.Chest, 3.0);

    /// <summary>
    /// Rects of the mage's movable parts in page units, keyed by part name. The same rect positions
    /// a part's image and, for the keys ending in Patch, the cover laid over the static art.
    /// </summary>
    static readonly Dictionary<string, Box> Mage = new()
    {
        ["bell0"] = new(41.5, 179, 16.5, 19.5), ["bell1"] = new(57.5, 172.5, 17, 20.5),
        ["bell2"] = new(74, 168, 17.5, 20), ["rings"] = new(96, 285.5, 55.5, 53.5),
        ["star"] = new(111, 299, 25, 25), ["lid"] = new(286.5, 254.5, 87.5, 59.5),
        ["button0"] = new(102.5, 270, 13.5, 9), ["button1"] = new(105, 262.5, 16.5, 10),
        ["button2"] = new(127.5, 269.5, 17.5, 11), ["button3"] = new(143, 278.5, 16.5, 11),
        ["bellsPatch"] = new(40.5, 167, 52, 32.5), ["tablePatch"] = new(95, 261.5, 65.5, 78.5),
        ["chestPatch"] = new(285.5, 253.5, 89.5, 61.5),
    };

    /// <summary>
    /// Rabbit part rects in the same page units as the mage table. Buttons and records are looked
    /// up by index suffix, so the keys must stay numbered without gaps.
    /// </summary>
    static readonly Dictionary<string, Box> Rabbit = new()
    {
        ["pull"] = new(334.5, 246.5, 13, 27.5), ["record0"] = new(38.5, 189.5, 47.5, 23),
        ["record1"] = new(121, 144, 51.5, 26), ["button0"] = new(70, 273.5, 30, 19),
        ["button1"] = new(88, 262, 33.5, 20.5), ["button2"] = new(96, 284.5, 30.5, 19),
        ["button3"] = new(114, 274, 30.5, 19), ["button4"] = new(118, 294, 31, 18),
        ["button5"] = new(138.5, 283.5, 28.5, 19), ["buttonsPatch"] = new(69.5, 261.5, 98, 51),
        ["zipperPatch"] = new(334, 246, 14, 28.5),
    };

    /// <summary>Rects of the base artwork that the currently active mechanism parts cover.</summary>
    public static List<Box> Cutouts(string resource, Clock c, bool reduced)
    {
        // The reduced path returns an empty list, so callers see no cutouts when animation is off.
        var boxes = new List<Box>();
        if (reduced) return boxes;
        switch (resource)
        {
            // The knight and engineer rects must match the rects their Draw routines patch over.
            // Mage reuses its dictionary entries for the same purpose.
            case "toybox-knight-companion":
                if (Music(c)) boxes.Add(new(24, 202, 36, 51.5));
                if (Chest(c)) boxes.Add(new(274, 272, 99, 56));
                break;
            case "toybox-mage-companion":
                if (Controls(c)) boxes.Add(Mage["tablePatch"]);
                if (Chest(c)) boxes.Add(Mage["chestPatch"]);
                break;
            case "toybox-engineer-companion":
                if (Chest(c)) boxes.Add(new(267.5, 271, 102, 69.5));
                break;
            // Air and sand candy parts draw no patch in Candy, so they are left out here as well.
            case "dock-candy-battle":
                boxes.AddRange(ToyMechanics.CandyActive(ToyMechanics.CandyParts, resource, c.Music, c.Controls, c.Chest, c.Strike)
                    .Where(a => a.Item1.Mode is not ("air" or "sand")).Select(a => a.Item1.Frame));
                break;
            // Any resource without its own case, including the jack and rabbit names, is looked up
            // among the ghost parts.
            default:
                boxes.AddRange(ToyMechanics.GhostActive(ToyMechanics.GhostParts, resource, c.Music, c.Controls, c.Chest)
                    .Select(a => a.Item1.Frame));
                break;
        }
        return boxes;
    }

    /// <summary>Rounds a rect to whole device pixels.</summary>
    public static WpfRect Snap(WpfRect r, double pixelsPerUnit, double originY = 0)
    {
        // A non-positive scale leaves the rect untouched. Phantom builds its Painter with 0 here.
        if (pixelsPerUnit <= 0) return r;
        // The rect is shifted by originY, snapped, then shifted back, so rounding follows the
        // device pixel grid rather than the unshifted coordinates.
        if (originY != 0)
        {
            var local = Snap(new WpfRect(r.X, r.Y + originY, r.Width, r.Height), pixelsPerUnit);
            return new WpfRect(local.X, local.Y - originY, local.Width, local.Height);
        }
        // Example with pixelsPerUnit 2: 10.3 becomes round(20.6) = 21, divided by 2 gives 10.5.
        // Width and height come from the snapped edges, so rects that share an edge still share it
        // after snapping. Max(0) keeps a tiny rect from getting a negative size.
        double OnGrid(double v) => Math.Round(v * pixelsPerUnit) / pixelsPerUnit;
        return new WpfRect(OnGrid(r.X), OnGrid(r.Y), Math.Max(0, OnGrid(r.Right) - OnGrid(r.X)), Math.Max(0, OnGrid(r.Bottom) - OnGrid(r.Y)));
    }

    /// <summary>Draws all visible parts and returns the part count.</summary>
    public static int Draw(DrawingContext dc, string resource, Clock c, bool reduced,
        double unitDip, double pixelsPerUnit, double originY = 0,
        bool foreground = false)
    {
        // Returns 0 without touching the context when reduced motion is set, matching the empty
        // Cutouts list.
        if (reduced) return 0;
        var p = new Painter(dc, unitDip, pixelsPerUnit, originY);
        switch (resource)
        {
            case "toybox-knight-companion": Knight(p, c); break;
            case "toybox-jack-companion": Jack(p, c); break;
            case "toybox-engineer-companion": Engineer(p, c); break;
            case "toybox-mage-companion": MageToys(p, c); break;
            case "toybox-rabbit-companion": RabbitToys(p, c); break;
            case "dock-candy-battle": Candy(p, resource, c, foreground); break;
            default: Ghost(p, resource, c); break;
        }
        // Only Image, Patch and Sprite add to this count. Shadows, strips, fills and curves do
        // not.
        return p.Parts;
    }

    static void Knight(Painter p, Clock c)
    {
        // The crank turns, the drum scrolls and the pipes pulse for the whole five-second music
        // window.
        if (Music(c))
        {
            var age = c.Music;
            p.Image("toybox-knight-crank-patch", new(107, 145, 42, 42));
            p.Sprite("toybox-knight-crank", About(113, 177, t => t.Rotate(ToyMechanics.CrankAngle(age))));
            p.PushClip([(46, 208), (90, 195), (79, 161.5), (44, 176.5), (42, 191)]);
            // The drum pattern scrolls 24 units per second and wraps every 20 units. At age 1.5,
            // 36 % 20 gives a shift of 16. The seven strips from -3 to 3 keep the clip polygon
            // covered at any shift.
            var shift = age * 24 % 20;
            for (var i = -3; i <= 3; i++)
                p.Strip("toybox-knight-drum", new(42, 161 + shift + i * 20, 48, 20), new(99, 350, 46, 34));
            // A faint copy of the full drum sprite is laid over the strips while the clip is still
            // pushed.
            p.Sprite("toybox-knight-drum", Affine.Identity, 0.28);
            p.Pop();
            p.Patch("toybox-knight-pipes-patch", new(24, 202, 36, 51.5));
            // Seven 5-unit-wide clip columns let each pipe stretch on its own. Each one is scaled
            // vertically about y = 204 by up to 5.5%, with a phase step of 0.9 radians per pipe.
            for (var i = 0; i < 7; i++)
            {
                p.PushClip(new Box(25 + i * 5, 202, 5, 62));
                p.Sprite("toybox-knight-pipes", Affine.Identity.Translate(0, 204)
                    .Scale(1, 1 + Math.Sin(age * 12 + i * 0.9) * 0.055).Translate(0, -204));
                p.Pop();
            }
        }
        if (Controls(c))
        {
            var age = c.Controls;
            // Each entry is centre x, centre y, radius.
            double[][] gears = [[122, 305, 18], [97, 297, 10], [116.5, 289.5, 11.5], [150.5, 300.5, 12], [140, 314.5, 9.5]];
            for (var i = 0; i < 5; i++)
            {
                // A dark ellipse, squashed to 0.6 of its height, sits behind each gear so gaps in
                // the rotating sprite show shadow rather than static art.
                p.Oval(new(gears[i][0] - gears[i][2], gears[i][1] - gears[i][2] * 0.6,
                    gears[i][2] * 2, gears[i][2] * 1.2), Color.FromRgb(26, 46, 64));
                // Squashing to 0.6, rotating, then unsquashing turns the gear along an ellipse so
                // it appears to lie flat in perspective. Gear 0 turns at +3 rad/s and the other
                // four turn the opposite way.
                p.Sprite("toybox-knight-gear-" + i, About(gears[i][0], gears[i][1],
                    t => t.Scale(1, 0.6).Rotate(age * 3 * (i == 0 ? 1 : -1)).Scale(1, 1 / 0.6)));
            }
        }
        if (Chest(c))
        {
            var open = ToyMechanics.KnightLid(c.Chest);
            p.Patch("toybox-knight-lid-patch", new(274, 272, 99, 56));
            // A dark quad is drawn under the lid, so the opening shows darkness as the lid lifts.
            p.Fill([(276, 293.5), (348, 273.5), (371, 284.5), (298, 309)], Color.FromRgb(20, 26, 38));
            // The lid scales vertically about y = 310. Once open passes 1/1.8 the factor goes
            // negative and the lid mirrors past the hinge line. For example, 0.5 gives 0.1.
            p.Sprite("toybox-knight-lid", About(0, 310, t => t.Scale(1, 1 - open * 1.8)));
        }
    }

    static void Jack(Painter p, Clock c)
    {
        if (Music(c))
        {
            var age = c.Music;
            p.Image("toybox-jack-bells-patch", new(28, 187, 60, 45));
            double[][] bells = [[44, 230], [72, 212]];
            // Each bell swings about its own pivot. The bell index is passed so the two bells can
            // move differently.
            for (var i = 0; i < 2; i++)
                p.Sprite("toybox-jack-bell-" + i, About(bells[i][0], bells[i][1], t => t.Rotate(ToyMechanics.JackBellAngle(age, i))));
            p.Image("toybox-jack-crank-patch", new(92.5, 140, 44.5, 27.5));
            p.Sprite("toybox-jack-crank", About(98, 152.5, t => t.Rotate(ToyMechanics.CrankAngle(age))));
        }
        if (Controls(c))
        {
            var age = c.Controls;
            // The six tiles form a 3×2 grid in unit coordinates. Cell 4 gives x = 1/3 and y = 0.5,
            // because cell / 3 is integer division before dividing by 2.0.
            for (var cell = 0; cell < 6; cell++)
            {
                var local = ToyMechanics.Stagger(age, cell, 0.16, 1.25);
                // A tile outside its staggered window is skipped entirely, so it shows the static
                // art below.
                if (local <= 0 || local >= 1) continue;
                var x = cell % 3 / 3.0;
                var y = cell / 3 / 2.0;
                (double X, double Y)[] frame =
                [
                    ToyMechanics.JackPuzzlePoint(x, y), ToyMechanics.JackPuzzlePoint(x + 1 / 3.0, y),
                    ToyMechanics.JackPuzzlePoint(x + 1 / 3.0, y + 0.5), ToyMechanics.JackPuzzlePoint(x, y + 0.5),
                ];
                p.Fill(frame, Color.FromRgb(20, 59, 61));
                p.PushClip(frame);
                var center = ToyMechanics.JackPuzzlePoint(x + 1 / 6.0, y + 0.25);
                // Scaling x by cos(local·2π) flips the tile like a card. Width reaches zero at
                // local 0.25, the tile is mirrored at 0.5, and it is back to normal at 1.
                p.Sprite("toybox-jack-tile-" + cell, About(center.X, center.Y, t => t.Scale(Math.Cos(local * 2 * Math.PI), 1)));
                p.Pop();
            }
        }
    }

    static void Engineer(Painter p, Clock c)
    {
        if (Music(c))
        {
            p.Image("toybox-engineer-handle-patch", new(111, 132, 36, 25));
            p.Sprite("toybox-engineer-handle", About(115, 153, t => t.Rotate(ToyMechanics.CrankAngle(c.Music))));
        }
        if (Controls(c))
        {
            var age = c.Controls;
            p.Image("toybox-engineer-knobs-patch", new(92, 264, 64, 56));
            (double X, double Y)[] centers = [(101, 301), (127, 287), (131, 267)];
            double[] radii = [17, 11.5, 9.5];
            // Progress runs 0 to 1 over the three-second controls window, and p²(3−2p) eases it in
            // and out.
            var progress = age / 3;
            var turn = progress * progress * (3 - 2 * progress);
            for (var i = 0; i < 3; i++)
            {
                var (x, y) = centers[i];
                var r = radii[i];
                p.Oval(new(x - r, y - r, 2 * r, 2 * r), Color.FromRgb(23, 51, 43));
                // The angle scales with 17/r, so the 17-unit gear makes one turn and smaller gears
                // make more, like meshed gears. For r = 11.5 that is about 1.48 turns. Gear 1
                // turns the other way.
                p.Sprite("toybox-engineer-gear-" + i, About(x, y, t => t.Rotate(turn * Math.PI * 2 * (i == 1 ? -1 : 1) * 17 / r)));
            }
            Box[] rails = [new(123, 303.5, 14.5, 15), new(93.5, 266, 14.5, 15), new(140, 272.5, 14.5, 15)];
            for (var i = 0; i < 3; i++)
            {
                var (x, y) = ToyMechanics.EngineerKnob(age, i);
                // Each slider image keeps its rail's size and moves by the offset ToyMechanics
                // gives for this knob and age.
                p.Image("engineer-slider-" + i, rails[i].Offset(x, y));
            }
        }
        if (Chest(c))
        {
            var open = ToyMechanics.EngineerLid(c.Chest);
            p.Patch("toybox-engineer-lid-patch", new(267.5, 271, 102, 69.5));
            p.Fill([(269, 294), (341, 273), (367, 288), (294, 309)], Color.FromRgb(11, 26, 22));
            // Rotating by −16°, scaling, then rotating back squashes the lid along an axis tilted
            // 16 degrees, so it folds along its slanted hinge.
            p.Sprite("toybox-engineer-lid", About(321, 306,
                t => t.RotateDegrees(-16).Scale(1, 1 - open * 1.8).RotateDegrees(16)));
        }
    }

    static void MageToys(Painter p, Clock c)
    {
        // Loads the image named after the Mage key and draws it at that key's rect, moved
        // vertically by dy and optionally transformed.
        void piece(string name, Affine? t = null, double dy = 0)
            => p.Image("mage-mechanism-" + name, Mage[name].Offset(0, dy), t ?? Affine.Identity);
        if (Music(c))
        {
            var age = c.Music;
            piece("bellsPatch");
            for (var i = 0; i < 3; i++)
            {
                var bell = Mage["bell" + i];
                // Each bell pivots one unit above the bottom edge of its rect, at its horizontal
                // middle.
                piece("bell" + i, About(bell.MidX, bell.MaxY - 1, t => t.Rotate(ToyMechanics.MageBellAngle(age, i))));
            }
        }
        if (Controls(c))
        {
            var age = c.Controls;
            p.Patch("mage-mechanism-tablePatch", Mage["tablePatch"]);
            for (var i = 0; i < 4; i++)
            {
                var name = "button" + i;
                // Stagger gives each button its own phase. sin(phase·π) rises and falls once,
                // moving the button by up to 2.8 units.
                var dy = -Math.Sin(ToyMechanics.Stagger(age, i, 0.22, 0.9) * Math.PI) * 2.8;
                piece(name, null, dy);
            }
            var progress = age / 3;
            var turn = progress * progress * (3 - 2 * progress);
            // The ring makes exactly one eased turn about (124, 312) over the controls window. The
            // star is drawn afterwards without a transform, so it stays still on top.
            piece("rings", About(124, 312, t => t.Rotate(2 * Math.PI * turn)));
            piece("star");
        }
        if (Chest(c))
        {
            var open = ToyMechanics.MageLid(c.Chest);
            p.Patch("mage-mechanism-chestPatch", Mage["chestPatch"]);
            // The dark oval shows the open chest interior beneath the lid as it scales about y =
            // 284.
            p.Oval(new(287, 254, 86, 32), Color.FromRgb(48, 20, 71));
            piece("lid", About(0, 284, t => t.Scale(1, 1 - open * 1.75)));
        }
    }

    static void RabbitToys(Painter p, Clock c)
    {
        if (Music(c))
        {
            for (var i = 0; i < 2; i++)
            {
                var recordBox = Rabbit["record" + i];
                var ratio = recordBox.H / recordBox.W;
                // The record is scaled by its height-to-width ratio around its centre before and
                // after rotation, so it spins along its own elliptical outline.
                p.Image("rabbit-mechanism-record" + i, recordBox, About(recordBox.MidX, recordBox.MidY, t =>
                    t.Scale(1, ratio).Rotate(ToyMechanics.CrankAngle(c.Music)).Scale(1, 1 / ratio)));
            }
        }
        if (Controls(c))
        {
            var age = c.Controls;
            p.Image("rabbit-mechanism-buttonsPatch", Rabbit["buttonsPatch"]);
            for (var i = 0; i < 6; i++)
            {
                // dip runs from 0 up to 1 and back for each button in turn. It moves the button by
                // up to 2.5 units and sets the glow's blur and opacity.
                var dip = Math.Sin(ToyMechanics.Stagger(age, i, 0.22, 0.8) * Math.PI);
                var rect = Rabbit["button" + i].Offset(0, -dip * 2.5);
                // Below a dip of 0.01 the glow and highlight are skipped, so resting buttons show
                // only the plain image. Even buttons glow orange and odd ones glow cyan.
                if (dip > 0.01) p.Shadow("rabbit-mechanism-button" + i, rect, dip * 8,
                    i % 2 == 0 ? Color.FromRgb(255, 149, 0) : Colors.Cyan, dip * 0.9);
                p.Image("rabbit-mechanism-button" + i, rect);
                if (dip > 0.01) p.RoundedFill(rect.Inset(4, 3), 4, 3, Colors.White, dip * 0.22);
            }
        }
        if (Chest(c))
        {
            var closed = ToyMechanics.ZipperAmount(c.Chest);
            p.Image("rabbit-mechanism-zipperPatch", Rabbit["zipperPatch"]);
            var zip = (X: 342.0, Y: 273.5);
            // The zipper head travels up to 50 units left and 16 units along y as closed goes from
            // 0 to 1. The pull image below uses the same offset, so both stay together.
            var head = (X: 342 - 50 * closed, Y: 273.5 + 16 * closed);
            // The seam curve joins the head to the fixed zip point and thickens from 1 to 8 units
            // as the zipper closes.
            p.Curve(head, (head.X + 15, head.Y - 5 * closed), (zip.X - 15, zip.Y - 5 * closed), zip,
                1 + 7 * closed, Color.FromRgb(26, 43, 41), 1, round: true);
            p.Image("rabbit-mechanism-pull", Rabbit["pull"].Offset(-50 * closed, 16 * closed));
        }
    }

    static void Ghost(Painter p, string resource, Clock c)
    {
        var active = ToyMechanics.GhostActive(ToyMechanics.GhostParts, resource, c.Music, c.Controls, c.Chest);
        // All patches are drawn before any sprite, so one part's patch never paints over another
        // part's moving sprite.
        foreach (var (d, _) in active)
            p.Patch(d.Resource + "-patch", d.Frame);
        foreach (var (d, age) in active)
        {
            var (t, loop) = ToyMechanics.GhostMotion(d, age);
            // A looping part is clipped 2 units inside its frame and drawn three times, one frame
            // height apart. That covers the whole clip at any loopY offset within one height.
            if (loop is { } loopY)
            {
                var clip = d.Frame.Inset(2, 2);
                p.PushClip(clip);
                foreach (var off in (double[])[-clip.H, 0, clip.H])
                    p.Sprite(d.Resource, Affine.Identity.Translate(0, loopY + off));
                p.Pop();
            }
            else if (d.InFrame) p.Image(d.Resource, d.Frame, t);
            else p.Sprite(d.Resource, t);
        }
    }

    static void Candy(Painter p, string resource, Clock c, bool foreground)
    {
        var dc = p.Context;
        var parts = ToyMechanics.CandyActive(ToyMechanics.CandyParts, resource,
            c.Music, c.Controls, c.Chest, c.Strike);
        // In the foreground pass patches are skipped, so only the moving pieces are painted over
        // what is already there.
        if (!foreground)
            foreach (var (d, _) in parts)
                if (d.Mode is not ("air" or "sand")) p.Patch(d.Resource + "-patch", d.Frame);
        foreach (var (d, age) in parts)
        {
            if (d.Interior is { } inner)
            {
                // The interior is clipped to the ellipse, filled dark, and its artwork fades in
                // with CandyOpening. The two Pops undo the opacity and then the clip.
                dc.PushClip(new EllipseGeometry(DockPaint.R(inner)));
                DockPaint.Oval(dc, DockPaint.Brush(Color.FromRgb(33, 9, 23), 1), null, inner);
                dc.PushOpacity(ToyMechanics.CandyOpening(age));
                dc.DrawImage(p.Picture("candy-interior-shared", inner.W), DockPaint.R(inner));
                dc.Pop();
                dc.Pop();
            }
            // Hinged parts need an Interior to serve as the mouth. A hinge part without one falls
            // through to the plain image path.
            if (d.Mode == "hinge" && d.Interior is { } mouth) HingedLid(p, d, ToyMechanics.CandyOpening(age), mouth);
            else if (d.Mode == "sand") Sand(dc, d, age);
            else p.Image(d.Resource, d.Frame, ToyMechanics.CandyMotion(d, age));
        }
        // Only the first active part for each trigger gets accents, which rise from the middle of
        // its bottom edge. Music accents mix in note glyphs.
        foreach (var trigger in (string[])["music", "chest", "reminder"])
        {
            var found = parts.FirstOrDefault(a => a.Item1.Trigger == trigger);
            if (found.Item1 is { } part)
                CandyAccents(p, (part.Frame.MidX, part.Frame.MaxY), found.Item2,
                    part.Duration, music: trigger == "music");
        }
        // The strike burst lasts 0.85 s. With t = 0.5, the particles sit 19.5 units from the
        // striker at alpha 0.25.
        if (c.Strike is >= 0 and < .85)
        {
            var t = c.Strike / .85;
            var alpha = (1 - t) * (1 - t);
            for (var i = 0; i < 8; i++)
            {
                // Eight particles sit 45 degrees apart. Their y spread is squashed to 0.8, and
                // they drift by t²·8 as they fade. Even ones are sparkles and odd ones are small
                // pink bars.
                var a = i * Math.PI / 4;
                var d = 8 + t * 23;
                var x = CandyStriker.X + Math.Cos(a) * d;
                var y = CandyStriker.Y + Math.Sin(a) * d * .8 - t * t * 8;
                if (i % 2 == 0) CandySparkle(dc, x, y, 2.5 * alpha + .5, CandyTint, alpha);
                else dc.DrawRoundedRectangle(DockPaint.Brush(CandyPink, alpha), null,
                    DockPaint.R(new Box(x - 1, y - 2, 2, 4)), .7, .7);
            }
        }
    }

    static readonly Color CandyTint = Color.FromRgb(255, 191, 77), CandyPink = Color.FromRgb(255, 45, 85);
    static readonly (double X, double Y) CandyStriker = (407.5, 195.5);

    static void CandySparkle(DrawingContext dc, double x, double y, double size, Color color, double alpha)
    {
        // Near-invisible sparkles are skipped before any geometry is built.
        if (alpha <= 0.003) return;
        var g = new StreamGeometry();
        using (var c = g.Open())
        {
            // The eight vertices alternate between tip points at distance s and inner points at
            // 0.23·s, which makes a four-pointed star.
            var s = size;
            (double, double)[] v = [(x, y + s), (x + s * 0.23, y + s * 0.23), (x + s, y),
                (x + s * 0.23, y - s * 0.23), (x, y - s), (x - s * 0.23, y - s * 0.23),
                (x - s, y), (x - s * 0.23, y + s * 0.23)];
            c.BeginFigure(DockPaint.P(v[0].Item1, v[0].Item2), true, true);
            foreach (var q in v.Skip(1)) c.LineTo(DockPaint.P(q.Item1, q.Item2), true, false);
        }
        // The opacity is capped at 1, because callers may pass alpha above 1.
        dc.DrawGeometry(DockPaint.Brush(color, Math.Min(1, alpha)), null, g);
    }

    static void CandyAccents(Painter p, (double X, double Y) at, double age, double duration, bool music)
    {
        // When the envelope is zero or below, nothing is drawn.
        var env = ToyMechanics.CandyEnvelope(age, duration);
        if (env <= 0) return;
        for (var i = 0; i < 5; i++)
        {
            // Five particles cycle at 0.55 per second, spaced 0.19 apart in phase. Each one
            // travels 24 units on y and swings sideways on a sine track, fading as local nears 1.
            var local = (age * 0.55 + i * 0.19) % 1;
            var x = at.X + Math.Sin(i * 2.4) * (7 + local * 10);
            var y = at.Y + 5 + local * 24;
            var alpha = (1 - local) * env * 0.8;
            if (music && i % 2 == 0) DockPaint.Text(p.Context, p.Visual, "♪", x, y, 8, false, DockPaint.Brush(CandyTint, alpha));
            else CandySparkle(p.Context, x, y, 1.5 + (1 - local) * 1.4, CandyTint, alpha);
        }
    }

    static void Sand(DrawingContext dc, ToyMechanics.CandyPart part, double age)
    {
        // An hourglass: the outline must be set for sand parts, since it is used as the clip.
        var env = ToyMechanics.CandyEnvelope(age, part.Duration);
        var r = part.Frame;
        var pivot = part.Pivot;
        // Filling completes after 2.1 s. At age 1.05, fill is 0.5.
        var fill = Math.Clamp(age / 2.1, 0, 1);
        dc.PushClip(DockPaint.Polygon(part.Outline!));
        var sand = DockPaint.Brush(Color.FromRgb(255, 120, 191), env * 0.8);
        // The lower pile is a triangle from a surface line down to the pivot. The surface moves by
        // up to 20% of the frame height as fill grows.
        var surface = r.MaxY - 2 - fill * r.H * 0.2;
        dc.DrawGeometry(sand, null, DockPaint.Polygon([(r.X + 3, surface), (r.MaxX - 3, surface), pivot]));
        // The upper sand is a triangle from the frame's r.Y edge to a drain point that moves by up
        // to 28% of the height toward the pivot.
        var drain = r.Y + 3 + fill * r.H * 0.28;
        dc.DrawGeometry(sand, null, DockPaint.Polygon([(r.X + 2, r.Y + 2), (r.MaxX - 2, r.Y + 2), (pivot.X, drain)]));
        var drop = DockPaint.Brush(Colors.White, env * 0.8);
        for (var j = 0; j < 8; j++)
        {
            // Eight grains cycle at 1.4 per second from the pivot toward r.Y + 3, alternating by
            // 0.3 units in x.
            var t = (age * 1.4 + j / 8.0) % 1;
            var y = pivot.Y - t * (pivot.Y - r.Y - 3);
            DockPaint.Oval(dc, drop, null, new Box(pivot.X - 0.45 + j % 2 * 0.3, y, 0.7, 1.2));
        }
        dc.Pop();
    }

    static void HingedLid(Painter p, ToyMechanics.CandyPart part, double opening, Box mouth)
    {
        var dc = p.Context;
        var hinge = (X: mouth.MidX, Y: mouth.MaxY - 2);
        // centre is a smoothstep of opening/0.7, so the crossfade from closed lid to open flap finishes
        // when opening reaches 0.7.
        var centre = Math.Clamp(opening / .7, 0, 1);
        centre *= centre * (3 - 2 * centre);
        // The closed lid is squashed toward the hinge by up to 70% and fades out as centre rises.
        // Once centre reaches 1 it is no longer drawn.
        if (centre < 1)
        {
            var closed = Affine.Identity.Translate(hinge.X, hinge.Y).Scale(1, 1 - opening * .7)
                .Translate(-hinge.X, -hinge.Y);
            dc.PushOpacity(1 - centre);
            p.Image(part.Resource, part.Frame, closed);
            dc.Pop();
        }
        if (centre <= 0) return;
        // The flap grows with sin(opening·π/2) toward at least 8 units, or 0.8 of the frame height if
        // larger.
        var h = Math.Max(8, part.Frame.H * .8) * Math.Sin(opening * Math.PI / 2);
        var flap = new Box(mouth.X + 2, hinge.Y, mouth.W - 4, h);
        // The flap and its trim are tilted about the hinge by 0.35 of the part's Axis in degrees.
        // The final Pop at the end of this method removes this transform.
        dc.PushTransform(new MatrixTransform(ToWpf(Affine.Identity.Translate(hinge.X, hinge.Y)
            .RotateDegrees(part.Axis * .35).Translate(-hinge.X, -hinge.Y))));
        var g = new StreamGeometry();
        using (var gc = g.Open())
        {
            gc.BeginFigure(DockPaint.P(flap.X, flap.Y), true, true);
            gc.LineTo(DockPaint.P(flap.MaxX, flap.Y), true, false);
            // The sides run down 70% of the flap height, then a Bezier closes the bottom with a
            // rounded edge.
            gc.LineTo(DockPaint.P(flap.MaxX, flap.Y + h * .7), true, false);
            gc.BezierTo(DockPaint.P(flap.MaxX, flap.MaxY + h * .12), DockPaint.P(flap.X, flap.MaxY + h * .12),
                DockPaint.P(flap.X, flap.Y + h * .7), true, false);
        }
        var alpha = (byte)Math.Round(centre * 255);
        dc.DrawGeometry(new LinearGradientBrush(Color.FromArgb(alpha, 51, 9, 14),
            Color.FromArgb(alpha, 38, 7, 10), new WpfPoint(0, 1), new WpfPoint(0, 0)), null, g);
        dc.PushClip(g);
        var source = p.Picture("candy-interior-shared", flap.W);
        // The crop is given as fractions of a 384×160 layout, so it scales with the loaded
        // bitmap's pixel size. At a pixel width of 768, x = round(125/384·768) = 250.
        var crop = new CroppedBitmap(source, new Int32Rect(
            (int)Math.Round(125.0 / 384 * source.PixelWidth),
            (int)Math.Round(29.0 / 160 * source.PixelHeight),
            (int)Math.Round(140.0 / 384 * source.PixelWidth),
            (int)Math.Round(46.0 / 160 * source.PixelHeight)));
        var artwork = flap.Inset(2, 2);
        // Insetting can leave a narrow flap with no area, so the artwork is drawn only when both
        // sides are positive.
        if (artwork.W > 0 && artwork.H > 0)
        {
            dc.PushOpacity(centre * .5);
            dc.DrawImage(crop, DockPaint.R(artwork));
            dc.Pop();
        }
        // This Pop removes the flap clip. The outline and tabs are then drawn unclipped, still
        // under the hinge transform.
        dc.Pop();
        dc.DrawGeometry(null, new Pen(DockPaint.Brush(Color.FromRgb(245, 168, 51), centre), 2), g);
        var inner = flap.Inset(4, 4);
        if (inner.W > 0 && inner.H > 0)
            dc.DrawRoundedRectangle(null, new Pen(DockPaint.Brush(Color.FromRgb(255, 219, 120), centre * .7), .65),
                DockPaint.R(inner), 4, 4);
        // Two small tabs sit on the hinge line, 6 units in from the left edge and 9 units in from
        // the right.
        foreach (var x in (double[])[flap.X + 6, flap.MaxX - 9])
            dc.DrawRoundedRectangle(DockPaint.Brush(Color.FromRgb(242, 158, 41), centre), null,
                DockPaint.R(new Box(x, hinge.Y - 1, 4, 3)), 1, 1);
        dc.Pop();
    }

    public static int Phantom(DrawingContext dc, double age, bool reduced, double unitDip, Box target)
    {
        var o = ToyMechanics.PhantomOpacity(age);
        if (o <= 0) return 0;
        // A pixelsPerUnit of 0 turns off snapping for this painter.
        var p = new Painter(dc, unitDip, 0, 0);
        var blue = Color.FromRgb(133, 224, 255);
        // The glow opacity is 0.35·o², so it fades faster than the sprite's 0.5·o.
        p.SpriteShadow("phantom-target-spectral", Affine.Identity, 8, blue, 0.7 * o * .5 * o);
        p.Sprite("phantom-target-spectral", Affine.Identity, 0.5 * o);
        if (!reduced)
        {
            for (var i = 0; i < 3; i++)
                if (ToyMechanics.PhantomTrail(age, i) is (var dx, var dy, var a))
                {
                    var trail = Affine.Identity.Translate(dx, dy);
                    p.SpriteShadow("phantom-target-spectral", trail, 8, blue, 0.7 * o * a);
                    p.Sprite("phantom-target-spectral", trail, a);
                }
            for (var i = 0; i < 5; i++)
            {
                var (start, c1, c2, end) = ToyMechanics.PhantomVapour(age, i);
                p.Curve(start, c1, c2, end, 1.1, Color.FromRgb(166, 232, 255), 0.4 * o, round: false);
            }
        }
        // Shadows and curves do not add to the count, so this reports only the phantom sprites
        // drawn.
        return p.Parts;
    }

    /// <summary>
    /// Moves to (x, y), applies body, and moves back, so body's rotations and scales happen about
    /// that point.
    /// </summary>
    static Affine About(double x, double y, Func<Affine, Affine> body)
        => body(Affine.Identity.Translate(x, y)).Translate(-x, -y);

    /// <summary>
    /// Conjugates the affine with the vertical flip y ↦ page − y. A transform written in y-up page
    /// units then acts correctly in WPF's y-down space, which is why M12 and M21 change sign and
    /// the offsets include the page terms.
    /// </summary>
    public static Matrix ToWpf(Affine a)
    {
        const double page = DockDesign.Height;
        return new Matrix(a.M11, -a.M12, -a.M21, a.M22, page * a.M21 + a.Dx, page - page * a.M22 - a.Dy);
    }

    /// <summary>
    /// Wraps one DrawingContext for a single draw call and holds the unit scale, the snapping grid
    /// and the running part count.
    /// </summary>
    sealed class Painter
    {
        /// <summary>
        /// Strip brushes are cached per bitmap and per source rect. The weak table lets a bitmap's
        /// brushes go once the bitmap itself is collected.
        /// </summary>
        static readonly ConditionalWeakTable<BitmapSource, Dictionary<Box, ImageBrush>> Strips = new();

        readonly DrawingContext dc;
        readonly double unitDip;
        readonly double pixelsPerUnit;
        readonly double originY;
        public int Parts;

        /// <summary>
        /// A DrawingVisual created per painter and handed to text drawing.
        /// </summary>
        public Visual Visual { get; } = new DrawingVisual();

        public Painter(DrawingContext dc, double unitDip, double pixelsPerUnit, double originY)
        {
            this.dc = dc;
            this.unitDip = unitDip;
            this.pixelsPerUnit = pixelsPerUnit;
            this.originY = originY;
        }

        public DrawingContext Context => dc;

        public BitmapSource Picture(string name, double units) => Load(name, units);

        /// <summary>
        /// The bitmap is requested at the drawn width converted to DIPs.
        /// </summary>
        BitmapSource Load(string name, double units) => Catalog.Resource(name + ".png", units * unitDip);

        public void Image(string name, Box rect, Affine? t = null)
        {
            if (t is { } transform) dc.PushTransform(new MatrixTransform(ToWpf(transform)));
            dc.DrawImage(Load(name, rect.W), DockPaint.R(rect));
            if (t.HasValue) dc.Pop();
            Parts++;
        }

        public void Shadow(string name, Box rect, double blurUnits, Color color, double opacity)
        {
            // Faint or nearly unblurred shadows are skipped.
            if (opacity <= 0.003 || blurUnits <= 0.05) return;
            var picture = Load(name, rect.W);
            // scale is bitmap pixels per page unit. The blur is rounded to half units before
            // conversion, and the silhouette's pixel padding is turned back into units to grow the
            // draw rect on all sides.
            var scale = picture.PixelWidth / Math.Max(0.01, rect.W);
            var (silhouette, pad) = DockPaint.Silhouette(picture, color, Math.Round(blurUnits * 2) / 2 * scale);
            var margin = pad / scale;
            dc.PushOpacity(opacity);
            dc.DrawImage(silhouette, DockPaint.R(new Box(rect.X - margin, rect.Y - margin,
                rect.W + 2 * margin, rect.H + 2 * margin)));
            dc.Pop();
        }

        public void SpriteShadow(string name, Affine t, double blurUnits, Color color, double opacity)
        {
            // Works like Shadow, but over the whole sprite canvas and under the sprite's
            // transform.
            if (opacity <= 0.003) return;
            var canvas = ToyMechanics.Canvas;
            var picture = Load(name, canvas.W);
            var scale = picture.PixelWidth / canvas.W;
            var (silhouette, pad) = DockPaint.Silhouette(picture, color, blurUnits * scale);
            var margin = pad / scale;
            dc.PushTransform(new MatrixTransform(ToWpf(t)));
            dc.PushOpacity(opacity);
            dc.DrawImage(silhouette, DockPaint.R(new Box(canvas.X - margin, canvas.Y - margin,
                canvas.W + 2 * margin, canvas.H + 2 * margin)));
            dc.Pop();
            dc.Pop();
        }

        public void Patch(string name, Box rect)
        {
            // Patches are snapped to device pixels before drawing, unlike Image.
            dc.DrawImage(Load(name, rect.W), Snap(DockPaint.R(rect), pixelsPerUnit, originY));
            Parts++;
        }

        public void Sprite(string name, Affine t, double opacity = 1)
        {
            // A fully transparent sprite is skipped and not counted. The opacity layer is pushed
            // only when the sprite is partly transparent.
            if (opacity <= 0) return;
            dc.PushTransform(new MatrixTransform(ToWpf(t)));
            if (opacity < 1) dc.PushOpacity(opacity);
            dc.DrawImage(Load(name, ToyMechanics.Canvas.W), DockPaint.R(ToyMechanics.Canvas));
            if (opacity < 1) dc.Pop();
            dc.Pop();
            Parts++;
        }

        public void Strip(string name, Box dest, Box source)
        {
            var picture = Load(name, ToyMechanics.Canvas.W);
            var brushes = Strips.GetOrCreateValue(picture);
            if (!brushes.TryGetValue(source, out var brush))
            {
                brush = new ImageBrush(picture)
                {
                    ViewboxUnits = BrushMappingMode.RelativeToBoundingBox,
                    Viewbox = new WpfRect(source.X / 880, (730 - source.Y - source.H) / 730, source.W / 880, source.H / 730),
                    Stretch = Stretch.Fill,
                };
                // A frozen brush is immutable, which lets the same cached instance be reused
                // across frames.
                brush.Freeze();
                brushes[source] = brush;
            }
            dc.DrawRectangle(brush, null, DockPaint.R(dest));
        }

        public void PushClip((double, double)[] polygon) => dc.PushClip(DockPaint.Polygon(polygon));

        public void PushClip(Box rect) => dc.PushClip(new RectangleGeometry(DockPaint.R(rect)));

        public void Pop() => dc.Pop();

        public void Fill((double, double)[] polygon, Color color)
            => dc.DrawGeometry(DockPaint.Brush(color, 1), null, DockPaint.Polygon(polygon));

        public void Oval(Box rect, Color color) => DockPaint.Oval(dc, DockPaint.Brush(color, 1), null, rect);

        public void RoundedFill(Box rect, double rx, double ry, Color color, double alpha)
            => dc.DrawRoundedRectangle(DockPaint.Brush(color, alpha), null, DockPaint.R(rect), rx, ry);

        public void Curve((double, double) start, (double, double) c1, (double, double) c2, (double, double) end,
            double width, Color color, double alpha, bool round = true)
        {
            var g = new StreamGeometry();
            using (var gc = g.Open())
            {
                // The figure is open and unfilled, so the Bezier draws as a stroke only.
                gc.BeginFigure(DockPaint.P(start.Item1, start.Item2), false, false);
                gc.BezierTo(DockPaint.P(c1.Item1, c1.Item2), DockPaint.P(c2.Item1, c2.Item2),
                    DockPaint.P(end.Item1, end.Item2), true, false);
            }
            g.Freeze();
            var pen = new Pen(DockPaint.Brush(color, alpha), width);
            // Round caps are optional. Phantom vapour passes false and keeps flat ends.
            if (round) pen.StartLineCap = pen.EndLineCap = PenLineCap.Round;
            dc.DrawGeometry(null, pen, g);
        }
    }
}
