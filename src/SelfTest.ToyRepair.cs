/*
 * Runs the toy-repair checks over every design that has a revised layout. Each design is rendered
 * offscreen at rest and at chosen stages of its Bag, Mailbox and Clipboard regions. The 880×732
 * Pbgra32 buffers are compared pixel by pixel, and each group of results goes to check with a pass
 * condition and a detail string. The rest renders taken in the first loop are stored in restRenders and
 * reused by the mailbox, chest and reduced-motion passes, so that loop must run first. Chest
 * failures save rest and after images, and the method ends by writing contact sheets of each dock
 * at five stages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CompanionDock;

internal static partial class SelfTest
{
    /// <summary>
    /// Reports four checks through check in a fixed order, then writes one PNG sheet per group of
    /// 18 docks into output.
    /// </summary>
    private static void ToyRepairTour(string output, Checker check)
    {
        // Only designs whose Revised layout is non-null are tested. This list sets the order for
        // every later loop and for the sheet pages.
        var revised = DockDesign.Listed.Where(d => d.Revised?.Layout is not null).ToList();
        // Sums the absolute differences of the four bytes of one pixel, starting at byte offset
        // at. For example, (10,20,30,255) against (12,20,25,255) gives 2+0+5+0 = 7.
        int Diff(byte[] a, byte[] b, int at) => Math.Abs(a[at] - b[at]) + Math.Abs(a[at + 1] - b[at + 1]) + Math.Abs(a[at + 2] - b[at + 2]) + Math.Abs(a[at + 3] - b[at + 3]);
        // A revised dock staged and painted at 2× (as bytes, or the visual itself), the bounds of
        // a polygon, and where a pixel of that 880×732 render lies in dock units.
        byte[] StagedPixels(RevisedDock r, Func<DockRegion, double?> age, bool front, bool reduced) => Paint(r, age, front, reduced);
        DrawingVisual StagedVisual(RevisedDock r, Func<DockRegion, double?> age, bool front, bool reduced) => PaintVisual(r, age, front, reduced);
        Box boundsOf(IEnumerable<(double X, double Y)> points) => Bounds(points);
        (double X, double Y) UnitsAt(int px, int py) => ToUnits(px, py);

    // Each striking head moves whole at both ends of its wiggle while only
    // the picture around its toy changes.
    var appearance = new List<string>();
    // Keyed by design key and filled here with each rest render. Later passes index it by the same
    // keys.
    var restRenders = new Dictionary<string, byte[]>();
    foreach (var design in revised)
    {
        var layout = design.Revised!;
        var mech = layout.Layout;
        // Rest render with no region playing, made with the same flags as the Bag stages so the
        // pixel comparisons line up.
        var rest = StagedPixels(layout, _ => null, true, false);
        restRenders[design.Key] = rest;
        // The striking target is its oval when it has one, otherwise the bounds of its points. It
        // is then inset by -20 on each side.
        var striking = mech.Target.Oval ?? boundsOf(mech.Target.Points);
        var nearTarget = striking.Inset(-20, -20);
        // Two stages of the Bag region are sampled and compared with the rest render.
        foreach (var stage in new[] { 0.121, 0.362 })
        {
            var staged = StagedPixels(layout, k => k == DockRegion.Bag ? stage : null, true, false);
            // near counts changed pixels inside nearTarget, and away counts those outside the Bag
            // frame inset by -40. Changes lying between the two boxes are not counted.
            int near = 0, away = 0;
            for (int py = 0; py < 732; py++)
                for (int px = 0; px < 880; px++)
                    if (Diff(staged, rest, (py * 880 + px) * 4) >= 24)
                    {
                        var (x, y) = UnitsAt(px, py);
                        if (nearTarget.Contains(x, y)) near++;
                        else if (!layout.Frame(DockRegion.Bag)!.Value.Inset(-40, -40).Contains(x, y)) away++;
                    }
            // A stage fails with fewer than 40 changed pixels near the toy, or with any change
            // outside the wider box.
            if (near < 40 || away > 0) appearance.Add($"{design.Key} bag {stage}: {near} near, {away} away");
        }
    }

    // In front, the striking toy's still footprint (judged grown) plus a
    // 1.5-unit rim is left out of the clip it plays in.
    var inFront = revised.Select(d => d.Revised!).Where(r => r.ForegroundKinds.Contains(DockRegion.Bag)).Select(r =>
    {
        var target = r.Layout.Target;
        // The footprint is the oval's rectangle or the polygon's bounds, compared below with the
        // bounds of the excluded geometry.
        var footprint = target.Oval is { } oval ? DockPaint.R(oval) : DockPaint.Polygon(target.Points.ToArray()).Bounds;
        var excluded = RevisedPaint.Excluded(target).Bounds;
        var left = System.Windows.Media.Geometry.Combine(RevisedPaint.PlayingClip(r, r.Layout, DockRegion.Bag), RevisedPaint.Excluded(target), GeometryCombineMode.Intersect, null).GetArea();
        // Grown is the smallest gap between footprint and excluded bounds over the four sides.
        // Left is the area of the playing clip that still overlaps the excluded geometry.
        return (Key: r.Key, Grown: Math.Min(Math.Min(footprint.Left - excluded.Left, excluded.Right - footprint.Right), Math.Min(footprint.Top - excluded.Top, excluded.Bottom - footprint.Bottom)), Left: left);
    }).ToList();
    // Passes when no stage failed, at least one dock has the Bag in front, and each such dock has
    // a gap between 1.4 and 1.6 and less than 1 square unit left in the clip.
    check("every striking head moves whole at both ends of its wiggle, changing only the picture around its toy; in front, its still footprint and a 1.5-unit rim are left out while it plays",
        appearance.Count == 0 && inFront.Count > 0 && inFront.All(g => g.Grown > 1.4 && g.Grown < 1.6 && g.Left < 1),
        $"{revised.Count} docks, {inFront.Count} with the striking toy in front" + (inFront.Count == 0 ? "" : $" (grown {inFront.Min(g => g.Grown):0.00}–{inFront.Max(g => g.Grown):0.00}, left in front up to {inFront.Max(g => g.Left):0.000} square units at {inFront.MaxBy(g => g.Left).Key})") + $"; problems: {string.Join("; ", appearance)}");

    var problems = new List<string>();
    var film = new List<string>();
    int intactCount = 0;
    foreach (var design in revised)
    {
        var layout = design.Revised!;
        var mech = layout.Layout;
        var rest = StagedPixels(layout, _ => null, false, false);
        // Mailbox at stage 1.20, compared with a rest render made with the same flags.
        var raised = StagedPixels(layout, k => k == DockRegion.Mailbox ? 1.20 : null, false, false);
        // Only pixels inside this rectangle built from MailboxRegion are examined below.
        var mailboxArea = RevisedDock.Rect(RevisedDock.MailboxRegion.Item1, RevisedDock.MailboxRegion.Item2, RevisedDock.MailboxRegion.Item3, RevisedDock.MailboxRegion.Item4);
        var pivot = mech.Flag.Pivot;
        // Radius around the pivot that reaches the farthest flag point, plus 3. A farthest point
        // 10 units away gives 13.
        var flagRadius = mech.Flag.Points.Max(p => Math.Sqrt((p.Item1 - pivot.Item1) * (p.Item1 - pivot.Item1) + (p.Item2 - pivot.Item2) * (p.Item2 - pivot.Item2))) + 3;
        var frame = layout.Frame(DockRegion.Mailbox)!.Value;
        // The envelope rises from the middle of the mailbox plate; that
        // rectangle is left out of every count.
        var envelope = new Box(frame.MidX - 12, frame.MidY - 4, 24, 30);
        int flagPixelsMoved = 0, filmPixels = 0, changedPixels = 0, holePixels = 0;
        // Mailboxes listed as intact take the flag-stillness test. All others take the hole and
        // film tests.
        bool mailboxKept = RevisedDock.IntactMailboxes.Contains(mech.Key);
        var filmSpread = Spread.None;
        var flagBounds = boundsOf(mech.Flag.Points).Inset(-1, -1);
        // Renders the plain plate image alone at scale 2 into a buffer of the same size, so its
        // alpha can be read per pixel.
        var plateVisual = new DrawingVisual();
        using (var ctx = plateVisual.RenderOpen())
        {
            ctx.PushTransform(new ScaleTransform(2, 2));
            ctx.DrawImage(DockPaint.Image(mech.Plate + ".png", 880), DockPaint.R(DockDesign.ArtworkRect));
        }
        var plateImage = new RenderTargetBitmap(880, 732, 96, 96, PixelFormats.Pbgra32);
        plateImage.Render(plateVisual);
        var platePixels = new byte[880 * 732 * 4];
        plateImage.CopyPixels(platePixels, 880 * 4, 0);

        for (int py = 0; py < 732; py++)
        for (int px = 0; px < 880; px++)
        {
            var (x, y) = UnitsAt(px, py);
            if (!mailboxArea.Contains(x, y)) continue;
            int offset = (py * 880 + px) * 4;
            // Pixels within the flag's radius of the pivot are left out of the film count.
            bool nearFlag = Math.Sqrt((x - pivot.Item1) * (x - pivot.Item1) + (y - pivot.Item2) * (y - pivot.Item2)) <= flagRadius;
            if (Diff(raised, rest, offset) >= 24) changedPixels++;
            // Film: a pixel clear at rest that turns faint, with alpha from 1 to 199, once the
            // flag rises.
            if (!mailboxKept && !nearFlag && !envelope.Contains(x, y) && rest[offset + 3] == 0 && raised[offset + 3] > 0 && raised[offset + 3] < 200)
            {
                filmPixels++;
                filmSpread = filmSpread.Union(x, y);
            }
            // Where the plain plate is opaque, the raised mailbox must not
            // leave it mostly clear.
            if (!mailboxKept && !envelope.Contains(x, y) && platePixels[offset + 3] >= 250 && raised[offset + 3] < 128)
                holePixels++;
            // A kept mailbox leaves the pixels around its own flag unchanged.
            if (mailboxKept && flagBounds.Contains(x, y) && !envelope.Contains(x, y) && Diff(raised, rest, offset) > 8) flagPixelsMoved++;
        }
        if (mailboxKept) intactCount++;
        // Film over 40 pixels is only reported in the detail text and does not fail the check.
        if (filmPixels > 40) film.Add($"{design.Key} {filmPixels} {filmSpread}");
        // Fails when fewer than 20 pixels changed at all, more than 40 opaque plate pixels were
        // left under alpha 128, or any kept flag pixel moved.
        if (changedPixels < 20 || holePixels > 40 || flagPixelsMoved > 0)
            problems.Add($"{design.Key}: {changedPixels} changed, {holePixels} hole pixels, {flagPixelsMoved} flag pixels moved");
    }
    // Also requires exactly four intact mailboxes among the revised docks.
    check("each mailbox stays whole while its flag rises, with no hole where the flag or mailbox stood; the four kept intact keep their own flag still while the envelope rises",
        problems.Count == 0 && intactCount == 4, $"intact {intactCount}; faint plate film over clear art (pixels at 2×): {(film.Count == 0 ? "none" : string.Join("; ", film))}; problems: {string.Join("; ", problems)}");

    // The five chests whose plate is closed blend to the plain artwork over
    // the hold and back, and leave nothing changed once picked away.
    var chestIssues = new List<string>();
    foreach (var design in revised.Where(d => RevisedDock.ClosedChests.ContainsKey(d.Key)))
    {
        var layout = design.Revised!;
        var mech = layout.Layout;
        var box = RevisedDock.ClosedChests[design.Key];
        var chest = RevisedDock.Rect(box.Item1, box.Item2, box.Item3, box.Item4);
        // An inset of 1.5 on each side keeps the chest's edge pixels out of every count.
        var core = chest.Inset(1.5, 1.5);
        var plainDrawing = new DrawingVisual();
        using (var ctx = plainDrawing.RenderOpen())
        {
            ctx.PushTransform(new ScaleTransform(2, 2));
            ctx.DrawImage(DockPaint.Image(mech.Plate + ".png", 880), DockPaint.R(DockDesign.ArtworkRect));
        }
        var plainImage = new RenderTargetBitmap(880, 732, 96, 96, PixelFormats.Pbgra32);
        plainImage.Render(plainDrawing);
        var plain = new byte[880 * 732 * 4];
        plainImage.CopyPixels(plain, 880 * 4, 0);
        var rest = StagedPixels(layout, _ => null, false, false);
        // Stage 0.24 is expected to match the plain plate, and stage 0.42 is expected to lie
        // partway between rest and plain.
        var blended = StagedPixels(layout, k => k == DockRegion.Clipboard ? 0.24 : null, false, false);
        var halfway = StagedPixels(layout, k => k == DockRegion.Clipboard ? 0.42 : null, false, false);
        // Weight of the plain picture at 0.42. For rest 200, plain 100 and weight 0.25, the
        // expected channel is 200·0.75 + 100·0.25 = 175.
        double plainWeight = RevisedDock.ClosedChestBlend(0.42);
        // Stage 0.60 is rendered with the same flags as the stored rest render, so the two can be
        // compared for exact equality below.
        var restFar = StagedPixels(layout, k => k == DockRegion.Clipboard ? 0.60 : null, true, false);
        int offAtHold = 0, closedPixels = 0, corePixels = 0, offHalfway = 0;
        for (int py = 0; py < 732; py++)
        for (int px = 0; px < 880; px++)
        {
            var (x, y) = UnitsAt(px, py);
            if (!core.Contains(x, y)) continue;
            int offset = (py * 880 + px) * 4;
            corePixels++;
            if (Diff(blended, plain, offset) > 12) offAtHold++;
            // At rest the closed plate shows.
            if (Diff(rest, plain, offset) > 40) closedPixels++;
            // Halfway, each channel is the rest and plain pictures mixed by
            // the blend's own weight.
            for (int channel = 0; channel < 4; channel++)
                if (Math.Abs(halfway[offset + channel] - (rest[offset + channel] * (1 - plainWeight) + plain[offset + channel] * plainWeight)) > 6)
                {
                    offHalfway++;
                    break;
                }
        }
        // Once the chest is picked away, nothing is left changed from the
        // art at rest.
        var leftSpread = Spread.None;
        var leftBehind = 0;
        // Scans the whole image, not just the chest, and counts any byte that differs.
        for (int p = 0; p < 880 * 732; p++)
            if (Diff(restFar, restRenders[design.Key], p * 4) > 0)
            {
                leftBehind++;
                var (x, y) = UnitsAt(p % 880, p / 880);
                leftSpread = leftSpread.Union(x, y);
            }
        if (leftBehind > 0)
        {
            // Saves the after and rest pictures for a failing chest so the difference can be
            // inspected.
            BitmapSource ToBitmap(byte[] p) => BitmapSource.Create(880, 732, 96, 96, PixelFormats.Pbgra32, null, p, 880 * 4);
            { using var o = File.Create(Path.Combine(output, "197-chest-after-" + design.Key + ".png")); var e = new PngBitmapEncoder(); e.Frames.Add(BitmapFrame.Create(ToBitmap(restFar))); e.Save(o); }
            { using var o = File.Create(Path.Combine(output, "197-chest-rest-" + design.Key + ".png")); var e = new PngBitmapEncoder(); e.Frames.Add(BitmapFrame.Create(ToBitmap(restRenders[design.Key]))); e.Save(o); }
        }
        // Limits use integer division of the core pixel count. With 1000 core pixels, up to 5 may
        // be off at the hold or halfway, and at least 20 must show the closed plate.
        if (offAtHold > corePixels / 200 || offHalfway > corePixels / 200 || closedPixels < corePixels / 50 || leftBehind > 0)
            chestIssues.Add($"{design.Key}: {offAtHold}/{corePixels} off at the hold, {offHalfway} off halfway, {closedPixels} closed pixels, {leftBehind} changed after {leftSpread}");
    }
    // Also requires exactly five entries in ClosedChests.
    check("the five chests whose plate is closed blend shut over 0.16 s and open again, the two pictures added together, back exactly to the artwork",
        chestIssues.Count == 0 && RevisedDock.ClosedChests.Count == 5, "problems: " + string.Join("; ", chestIssues));

    // With reduced motion nothing changes beyond a few units around the
    // middle of the playing region.
    var still = new List<string>();
    // Only the first 12 revised docks are tried here, each with three regions at stage 1.0.
    foreach (var design in revised.Take(12))
    {
        var layout = design.Revised!;
        var rest = restRenders[design.Key];
        foreach (var kind in new[] { DockRegion.Bag, DockRegion.Mailbox, DockRegion.Clipboard })
        {
            // The final true is the reduced-motion flag. This is the only call in this method that
            // passes it.
            var reduced = StagedPixels(layout, k => k == kind ? 1.0 : null, true, true);
            var frame = layout.Frame(kind)!.Value;
            int moved = 0;
            for (int py = 0; py < 732; py++)
            for (int px = 0; px < 880; px++)
            {
                if (Diff(reduced, rest, (py * 880 + px) * 4) == 0) continue;
                var (x, y) = UnitsAt(px, py);
                // A changed pixel within 5 units of the region frame's middle on both axes is
                // allowed.
                if (Math.Abs(x - frame.MidX) <= 5 && Math.Abs(y - frame.MidY) <= 5) continue;
                moved++;
            }
            if (moved > 0) still.Add($"{design.Key} {kind} {moved}");
        }
    }
    check("with reduced motion the artwork stays whole while the striking toy, mailbox or chest plays; only a glint shows at the toy",
        still.Count == 0, string.Join("; ", still));

    // Pages of 18 docks. With 40 docks, pages 0, 1 and 2 are written, the last holding 4.
    for (int page = 0; page * 18 < revised.Count; page++)
    {
        var skip = page * 18;
        var pageDocks = revised.Skip(skip).Take(18).ToList();
        var stages = new[] { new Func<DockRegion, double?>(_ => null),
                             k => k == DockRegion.Bag ? 0.121 : null, k => k == DockRegion.Bag ? 0.362 : null,
                             k => k == DockRegion.Mailbox ? 1.20 : null, k => k == DockRegion.Clipboard ? 0.24 : null };
        // Each column is 440 wide and each row 366 tall, which is half the 880×732 render.
        int width = stages.Length * 440, height = 366 * pageDocks.Count;
        var sheet = new DrawingVisual();
        using (var ctx = sheet.RenderOpen())
        {
            ctx.DrawRectangle(new SolidColorBrush(Color.FromRgb(40, 40, 46)), null, new Rect(0, 0, width, height));
            for (int i = 0; i < pageDocks.Count; i++) for (int stage = 0; stage < stages.Length; stage++)
            {
                ctx.PushTransform(new TranslateTransform(stage * 440, i * 366));
                // Scales each full-size staged drawing by half so it fits its cell.
                ctx.PushTransform(new ScaleTransform(0.5, 0.5));
                ctx.DrawDrawing(StagedVisual(pageDocks[i].Revised!, stages[stage], true, false).Drawing);
                ctx.Pop(); ctx.Pop();
            }
        }
        var image = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        image.Render(sheet);
        // Page numbers in the file name start at 1.
        using var stream = File.Create(Path.Combine(output, $"195-toy-repairs-{page + 1}.png"));
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(image));
        encoder.Save(stream);
    }
    }
}
