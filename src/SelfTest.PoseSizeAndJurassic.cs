/*
 * Two self-test tours for the companion dock. The first takes each character with a
 * PosePresentation profile. It measures each pose as drawn against the same pose as shown, then
 * the walk frames and five battle moves in both directions. It reports three checks and renders a
 * PNG contact sheet into the output folder. The second switches the dock to the dinosaur battle
 * design with two teams of two. It tests seating, which points hit the front toy window, a toy
 * strike by pixel comparison, toy shortcuts, a duel and tucking. Its finally block restores the
 * saved dock state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CompanionDock;

internal static partial class SelfTest
{
    // Every reviewed character's poses have to stand on the reviewed floor at the
    // reviewed height, and the window has to show them that way. A contact sheet
    // of each pose as drawn and as shown is saved beside the checks.
    async static Task PoseSizeTour(App app, string output, Checker check)
    {
        // Returns control to the awaiting caller before the synchronous work below runs.
        await Task.Yield();
        // Only characters whose Folder has a presentation profile are reviewed; the first check
        // requires exactly nine of them.
        var reviewed = Characters.All
            .Where(c => PosePresentation.Profiles.ContainsKey(c.Folder))
            .ToList();
        // Each list gathers failure messages for one check; heights gathers every standing height
        // so the first check's report shows them.
        var registration = new List<string>();
        var loops = new List<string>();
        var battle = new List<string>();
        var heights = new List<string>();
        var poses = new[]
        {
            "neutral-right", "wave-right", "listening-right", "thinking-right",
            "cheer-right", "action-music", "being-dragged", "flight-right"
        };
        foreach (var info in reviewed)
        {
            var profile = app.Profile(info.Name);
            var presentation = PosePresentation.Profiles[info.Folder];
            // Positions are fractions of the canvas with y growing downward, so a Bottom of 0.08
            // puts the floor at 0.92.
            var floor = 1 - presentation.Bottom;
            foreach (var pose in poses)
            {
                var source = Catalog.CharacterPath(profile, pose);
                // A pose without a registration for its source picture is skipped rather than
                // failed.
                if (Catalog.Registration(info, source) is null) continue;
                var body = Catalog.Body(profile, pose);
                // The pose as the window shows it, rendered at 320 and measured in the same canvas
                // fractions as the drawn body.
                var shown = Catalog.CanvasBounds(Catalog.Pose(profile, pose, 320).Item1);
                // Feet must be within 0.006 of the floor; the shown bottom and height within 0.012
                // of the drawn ones. For example, feet at 0.915 against a floor of 0.92 pass, and
                // feet at 0.910 fail.
                if (Math.Abs(body.MaxY - floor) > 0.006 ||
                    Math.Abs(shown.MaxY - body.MaxY) > 0.012 ||
                    Math.Abs(shown.H - body.H) > 0.012)
                    registration.Add($"{info.Name} {pose}: feet {body.MaxY:F3} (floor {floor:F3}), shown {shown.MaxY:F3}/{shown.H:F3} against {body.H:F3}");
                if (pose == "neutral-right") heights.Add($"{info.Name} {body.H:F3}");
                // A standing body may be shorter than the profile Height, but not more than 0.006
                // taller.
                if (pose == "neutral-right" && body.H > presentation.Height + 0.006)
                    registration.Add($"{info.Name}: standing {body.H:F3} taller than {presentation.Height}");
            }
            // And their walks: one height, one floor, nothing clipped.
            var walk = Catalog.WalkFrames(profile, 320);
            if (walk is null)
                loops.Add($"{info.Name}: no walk");
            else
            {
                var boxes = walk.Select(Catalog.CanvasBounds).ToList();
                // A walk frame counts as clipped when its box comes within 0.01 of any canvas
                // edge.
                if (boxes.Any(x => x.X <= .01 || x.MaxX >= .99 || x.Y <= .01 || x.MaxY >= .99))
                    loops.Add($"{info.Name}: clipped");
                // The spread across the cycle must stay under 0.012. Heights from 0.600 to 0.611
                // pass; 0.600 to 0.612 fail.
                if (boxes.Max(x => x.H) - boxes.Min(x => x.H) >= .012)
                    loops.Add($"{info.Name}: heights {boxes.Min(x => x.H):F3}–{boxes.Max(x => x.H):F3}");
                if (boxes.Max(x => x.MaxY) - boxes.Min(x => x.MaxY) >= .012)
                    loops.Add($"{info.Name}: floors {boxes.Min(x => x.MaxY):F3}–{boxes.Max(x => x.MaxY):F3}");
            }

            // And their battle moves, both ways: each frame has to stay inside its
            // canvas and stand on the standing pose's floor.
            var design = DockDesign.For(info.Name);
            // Three basic moves, indices 0 to 2, plus the design's power and special abilities.
            var moves = new[]
            {
                PackMoves.Basic(info, 0), PackMoves.Basic(info, 1), PackMoves.Basic(info, 2),
                PackMoves.For(info, design.PowerAbility, 1, 0),
                PackMoves.For(info, design.SpecialAbility, 2, 0)
            };
            foreach (var move in moves)
                foreach (var facing in new[] { 1, -1 })
                {
                    // A null move, or frames other than exactly three, is reported as missing;
                    // move?.Move leaves the name blank for a null move.
                    if (move is null || Catalog.MoveFrames(profile, move, facing, 320) is not { Length: 3 } frames)
                    {
                        battle.Add($"{info.Name} {move?.Move} {facing}: missing");
                        continue;
                    }
                    // Each direction is compared with the standing pose facing the same way: the
                    // left pose when facing is negative.
                    var standingFloor = Catalog.Body(profile, facing < 0 ? "neutral-left" : "neutral-right").MaxY;
                    // Each frame carries a lift added to its measured bottom, so the lifted feet
                    // must land within 0.015 of the standing floor. The clipping margin here is
                    // 0.001, tighter than the walk's 0.01.
                    foreach (var (image, lift) in frames)
                    {
                        var box = Catalog.CanvasBounds(image);
                        if (box.X <= .001 || box.MaxX >= .999 || box.Y <= .001 || box.MaxY >= .999)
                            battle.Add($"{info.Name} {move.Move} {facing}: clipped {box}");
                        if (Math.Abs(box.MaxY + lift - standingFloor) > .015)
                            battle.Add($"{info.Name} {move.Move} {facing}: feet {box.MaxY + lift:F3} against {standingFloor:F3}");
                    }
                }
        }
        // Passes only with nine reviewed characters and no failures; the detail lists at most the
        // first ten failures.
        check("the Sugar Rush Rebels' and Jurassic Rascals' everyday poses stand on their reviewed floor at their one reviewed height, as their windows show them (Mac PosePresentation)",
            reviewed.Count == 9 && registration.Count == 0, String.Join("; ", registration.Take(10)) + "; standing heights " + String.Join(", ", heights));
        check("their walks keep one height and one floor across the cycle, nothing clipped", loops.Count == 0, String.Join("; ", loops));
        check("their battle frames take the standing pose's scale: nothing clipped, both ways, each on the standing pose's floor", battle.Count == 0,
            String.Join("; ", battle.Take(10)));

        // The contact sheet: each pose as drawn beside it as shown, with the
        // reviewed floor drawn across the shown one.
        var cell = 150;
        var sheetPoses = new[]
        {
            ("neutral-right", "standing"), ("action-music", "dance"), ("being-dragged", "dragged"), ("flight-right", "flight")
        };
        // Mushroom Witch joins the sheet whether reviewed or not.
        var sheetCharacters = reviewed.Concat(new[] { Characters.Find("Mushroom Witch")! }).ToList();
        var sheet = new DrawingVisual();
        using (var c = sheet.RenderOpen())
        {
            // Width allows one slot per span plus one for the walk, each slot two cells wide: 150
            // × 5 × 2 = 1500. Each row is the cell plus 18 for its label.
            c.DrawRectangle(new SolidColorBrush(Color.FromRgb(30, 30, 30)), null,
                new Rect(0, 0, cell * (sheetPoses.Length + 1) * 2, sheetCharacters.Count * (cell + 18)));
            var type = new Typeface("Segoe UI");
            for (var i = 0; i < sheetCharacters.Count; i++)
            {
                var info = sheetCharacters[i];
                var profile = app.Profile(info.Name);
                var y = i * (cell + 18);
                var label = new FormattedText($"{info.Name} — as drawn | as shown", CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                    type, 11, Brushes.White, 1);
                c.DrawText(label, new Point(4, y + 2));
                // The walk's own pictures, so that everyone with a walk joins in.
                var walkPose = RestingPoses.WalkFrames(info).FirstOrDefault();
                var walkFrames = Catalog.WalkFrames(profile, cell);
                var walk = walkFrames?.FirstOrDefault();
                var pictures = sheetPoses.Select<(string, string), (BitmapSource, BitmapSource)>(x =>
                    (Catalog.Picture(Catalog.CharacterPath(profile, x.Item1), cell), Catalog.Pose(profile, x.Item1, cell).Item1)).ToList();
                if (walkPose is not null && walk is not null)
                    pictures.Add((Catalog.Picture(PackAssets.Resolve($"Characters/{info.Folder}/movement/{walkPose}.png"), cell), walk));
                for (var k = 0; k < pictures.Count; k++)
                {
                    // Pair k starts at k × 300, with the drawn picture on the left cell and the
                    // shown picture on the right.
                    var x = k * cell * 2;
                    c.DrawImage(pictures[k].Item1, new Rect(x, y + 16, cell, cell));
                    c.DrawImage(pictures[k].Item2, new Rect(x + cell, y + 16, cell, cell));
                    // Characters without a profile get a Bottom of 0, so their line lies on the
                    // bottom edge of the cell.
                    var bottom = PosePresentation.Profiles.TryGetValue(info.Folder, out var value) ? value.Bottom : 0.0;
                    // The floor line crosses only the shown half, at the same fraction from the
                    // top used by the floor check.
                    c.DrawLine(new Pen(new SolidColorBrush(Color.FromRgb(0, 170, 170)), 1),
                        new Point(x + cell, y + 16 + cell * (1 - bottom)), new Point(x + 2 * cell, y + 16 + cell * (1 - bottom)));
                }
            }
        }
        // At 96 dpi one drawing unit is one pixel, so the bitmap matches the background rectangle
        // exactly.
        var bitmap = new RenderTargetBitmap(cell * (sheetPoses.Length + 1) * 2, sheetCharacters.Count * (cell + 18), 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(sheet);
        using var stream = File.Create(Path.Combine(output, "160-pose-registration.png"));
        var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(bitmap)); encoder.Save(stream);
    }

    async static Task JurassicTour(App app, Checker check, Action<string, Window[]> save)
    {
        // Design, teams, music and reduced motion are saved here and put back in the finally
        // block.
        var dockSettings = app.State.Dock;
        var design = dockSettings.Design; var teams = dockSettings.Teams; var music = dockSettings.Music;
        var reduced = app.State.ReducedMotion;
        try
        {
            app.State.ReducedMotion = false;
            var dinos = Characters.All.Where(c => c.Kind == CharacterKind.Dinosaur).Select(c => c.Name).ToArray();
            // First two dinosaurs form one team and the next two the other; the check below
            // expects five dinosaurs, so one sits out.
            dockSettings.Teams = new[] { dinos.Take(2).ToArray(), dinos.Skip(2).Take(2).ToArray() };
            app.SetDockDesign("dinosaur-battle", false);
            app.SetDockEnabled(true);
            await Wait(2);
            var dock = app.Dock!;
            var key = dock.Design.Key;
            // A seat stands within its own side's playable area of the field (mirrored for the
            // right side), which also keeps it on its own half.
            bool OnOwnSide(CompanionWindow w) => dock.FeetOf(w) is { } f && dock.SideOf(w) is { } side
                && DockDesign.SideAt(f.X) == side && BattleFormation.For(key).Contains(side == 0 ? f.X : DockDesign.Units - f.X, f.Y);
            // Name, side and feet of a seat, for the report.
            string Mark(CompanionWindow w) => $"{w.Profile.Name} side {dock.SideOf(w)} at {dock.FeetOf(w)}";
            // The middle of an outline, as the mean of its points.
            (double X, double Y) Centre((double X, double Y)[] outline) => Centroid(outline);
            check("the Jurassic Rascals Battle Dock opens with two dinosaurs a side, each standing on its own floor on its own half",
                dock.Design.Jurassic && dock.Design.GalleryTitle == "Jurassic Rascals Battle Dock"
                && dock.SeatWindows.Count == 4 && dock.SeatWindows.All(OnOwnSide) && dinos.Length == 5,
                string.Join(", ", dock.SeatWindows.Select(Mark)));
            // Saves a picture of the dock, its front toy window and all four seat windows.
            save("200-jurassic-dock", new Window[] { dock, dock.FrontToys }.Concat(dock.SeatWindows).ToArray());

            // The drums and the spring target come in front of the companions,
            // by their traces alone; the arena and the other toys don't.
            var front = new WindowInteropHelper(dock.FrontToys).Handle;
            var drum = Centre(JurassicArt.Drums);
            var target = Centre(JurassicArt.Target);
            // Centres of the drums and target must fall to the front window; the point (220, 120)
            // and the reminder's centre must not.
            check("its drums and spring target come in front of companions by their traces; the arena and the other toys don't",
                dock.HitWindow(drum.X, drum.Y) == front && dock.HitWindow(target.X, target.Y) == front
                && dock.HitWindow(220, 120) != front
                && dock.HitWindow(JurassicArt.Reminder.MidX, JurassicArt.Reminder.MidY) != front, "");

            var rest = dock.CanvasPicture();
            var restPx = Pixels(rest);
            int W = rest.PixelWidth, H = rest.PixelHeight;
            // Flash count before the strike, so a new flash shows the strike played a move.
            var flashesBefore = dock.Effects.FlashCount;
            dock.ActivateToy(DockRegion.Bag, 1);
            // Polls up to 60 times, waiting 0.02 each time, until the horizontal offset reaches 2
            // in either direction.
            for (var i = 0; i < 60 && Math.Abs(dock.Offset.X) < 2; i++) await Wait(0.02);
            var struck = dock.CanvasPicture();
            var strikePx = Pixels(struck);
            var lean = dock.Offset.X;
            // Between rest and strike only the target's outline may change,
            // sampled at every other pixel.
            var near = 0; var far = 0;
            // Changes count as near when they fall within the target's bounds with an inset of -9
            // and -3.
            var outline = StarfallArt.Bounds(JurassicArt.Target).Inset(-9, -3);
            for (var py = 0; py < H; py += 2)
                for (var px = 0; px < W; px += 2)
                {
                    // Four bytes per pixel in row-major order. A pixel counts as changed when the
                    // fourth and first bytes differ by 30 or more in total.
                    var i = (py * W + px) * 4;
                    if (Math.Abs(strikePx[i + 3] - restPx[i + 3]) + Math.Abs(strikePx[i] - restPx[i]) < 30) continue;
                    // Maps the pixel to art coordinates: x scaled to a 440 width, y flipped to
                    // grow upward to UnitHeight. With W = 880, px = 440 gives tx = 220.
                    var tx = px * DockDesign.Units / W;
                    var ty = dock.Design.UnitHeight - py * dock.Design.UnitHeight / H;
                    if (outline.Contains(tx, ty)) near++; else far++;
                }
            await Wait(3.2);
            // After the wait the canvas must match the rest picture byte for byte.
            var settled = Pixels(dock.CanvasPicture()).SequenceEqual(restPx);
            check("a click on the striking toy plays a dinosaur's basic there and the target leans on its spring, only within its own outline, then stands exactly as supplied",
                dock.Effects.FlashCount > flashesBefore && near > 20 && far == 0 && settled,
                $"label {dock.Effects.LastFlash}, lean {lean:F2}, {near} pixels at the target, {far} elsewhere, settled {settled}");

            // Its modular toys go through the same controller, with its own behaviors:
            // the music drums open the music, the tablet opens Reminders, the pack
            // opens the Clipboard — each through the real activation and the real
            // window, and only through those.
            var opened = new List<string>();
            // Collects shortcut ids. The check expects only "music", so the tablet and pack must
            // open their windows without reporting a shortcut.
            dock.ShortcutOpened = (id, _) => opened.Add(id);
            // Gives the drums a link to open.
            dockSettings.Music = new DockLink { Target = "https://music.youtube.com", Name = "music.youtube.com" };
            dock.ActivateToy(DockRegion.Boombox, 1);
            dock.ActivateToy(DockRegion.Reminder, 1);
            await Wait(0.4);
            // Kept for the check, then closed so it does not linger.
            var reminders = app.Windows.OfType<ReminderListWindow>().FirstOrDefault();
            reminders?.Close();
            dock.ActivateToy(DockRegion.Clipboard, 1);
            await Wait(0.4);
            var clipboard = app.ClipboardWindow;
            clipboard?.Close();
            // Cleared so later activations are no longer recorded.
            dock.ShortcutOpened = null;
            // A duel runs on it. Tucked away, the dock takes its front toys along,
            // and brings them back with it.
            dock.StartDuel(); await Wait(2.5);
            var fought = dock.Dueling;
            dock.EndDuel(); await Wait(1);
            dock.Tuck(TuckSide.Left); await Wait(0.4);
            // Counts as hidden when the front toy window is missing or not visible.
            var hidden = dock.FrontToys is not { IsVisible: true };
            // Toggling brings the dock back, and the check then requires its front toys visible
            // again and every seat on its own side.
            dock.ToggleTuck(); await Wait(0.6);
            check("its drums open the music, the fossil tablet Reminders and the pack Clipboard favorites; a battle runs on it; hidden, it takes its front toys along, back with it",
                opened.SequenceEqual(new[] { "music" }) && reminders is not null && clipboard is not null && fought && hidden
                && dock.FrontToys is { IsVisible: true } && dock.SeatWindows.All(OnOwnSide),
                $"opened {string.Join(", ", opened)}; reminders {reminders is not null}, clipboard {clipboard is not null}, battle {fought}, hidden {hidden}");
        }
        finally
        {
            // Restored in finally, so later tours start from the saved state even when a step
            // above throws.
            app.State.ReducedMotion = reduced;
            dockSettings.Teams = teams; dockSettings.Music = music;
            app.SetDockDesign(design, false);
            await Wait(1.2);
        }
    }
}
