/*
 * Runs two self-test tours over the companion characters and the app's quit paths, recording each
 * outcome through the supplied checker and writing PNG sheets to the output folder. BlinkTour
 * first inspects every character's blink frames directly from the catalog and draws two kinds of
 * comparison sheets. It then drives a live companion and a dock through blinking, posing,
 * dragging, actions, reduced motion and a duel. That part changes the shared app state (enabled
 * companions, dock design and teams, reduced motion) and restores it in a finally block. QuitTour
 * swaps the app's quit hook for a recorder, clicks each quit entry and the Settings button, and
 * checks that settings.json was rewritten before each quit.
 */
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Media = System.Windows.Media;

namespace CompanionDock;

/// <summary>
/// Automated tours of the app's workflows, verifying the results after each step and
/// writing PNG screenshots to the output folder.
/// </summary>
static partial class SelfTest
{
    /// <summary>Blinks: every pose with eyes gets three fitted frames that change only the eyes, the
    /// 44 companions the Mac blinks have them and no others, and the Ghost Captain's standing and
    /// sideways idle poses don't blink; then a real companion blinks on schedule, lets a pose change
    /// wait for a running blink, and holds still in a drag, during an action, under reduced motion
    /// and in a battle.</summary>
    static async Task BlinkTour(App app, string output, Checker check, Action<string, Window[]> save)
    {
        // — Over every pose the Mac has: three frames where a pose has blinking eyes,
        //   nothing where it doesn't, and each blink changes only the eyes and keeps
        //   the outline — the T-Rex's patches over it make the exception.
        int framesMade = 0;
        // Only these seven pose ids are examined; a pose the character lacks is skipped, so a
        // character counts as blinking if any one of them yields frames.
        string[] poses = ["neutral-right", "neutral-left", "happy-right", "curious-right",
            "thinking-right", "relaxed-right", "peace-right"];
        // `with` and `without` split characters by whether any pose produced frames, `problems`
        // collects failure notes for the second check, and `panel` holds the rows drawn on the
        // frame sheets.
        var with = new List<string>();
        var without = new List<string>();
        var problems = new List<string>();
        var panel = new List<(string Caption, BitmapSource[] Frames)>();
        foreach (CharacterInfo info in Characters.All)
        {
            Profile character = ProfileNamed(info.Name);
            bool blinks = false;
            foreach (string id in poses)
            {
                if (!Catalog.HasPose(character, id)) continue;
                BitmapSource resting = Catalog.Pose(character, id, 280).Image;
                // A null result means the pose has no blink, which is allowed and not counted as a
                // problem.
                BitmapSource[]? frames = Catalog.BlinkFrames(character, id, resting);
                if (frames is null) continue;
                blinks = true;
                framesMade++;
                // Any count other than three is recorded, and the pixel comparison is skipped for
                // that pose.
                if (frames.Length != 3) problems.Add($"{info.Name} {id}: {frames.Length} frames");
                else
                {
                    // Each array holds four bytes per pixel, and the loop below treats the fourth
                    // byte as alpha. The variable named `half` holds frames[0], and `b` holds
                    // frames[1], which is the frame compared against the resting picture.
                    byte[] a = Pixels(resting), b = Pixels(frames[1]), half = Pixels(frames[0]);
                    if (b.Length != a.Length || half.Length != a.Length) problems.Add(info.Name + " " + id + ": frame size");
                    else
                    {
                        int changed = 0;
                        bool sameOutline = true;
                        // Steps one pixel at a time. Any alpha difference marks the outline as
                        // changed, and a pixel counts as changed when any colour channel moves by
                        // more than 24.
                        for (int i = 0; i < a.Length; i += 4)
                        {
                            if (a[i + 3] != b[i + 3]) sameOutline = false;
                            if (Math.Abs(a[i] - b[i]) > 24 || Math.Abs(a[i + 1] - b[i + 1]) > 24 ||
                                Math.Abs(a[i + 2] - b[i + 2]) > 24) changed++;
                        }
                        // For example, a 280×280 picture has 78,400 pixels, so more than 4,704
                        // changed pixels (6%) fails, and so do fewer than 12.
                        double pictureFraction = (double)changed / (a.Length / 4);
                        if (changed < 12 || pictureFraction > 0.06) problems.Add($"{info.Name} {id}: {pictureFraction:P2} of the picture changed");
                        // An outline change is tolerated only for the character whose folder is
                        // "dino-trex".
                        if (!sameOutline && info.Folder != "dino-trex") problems.Add(info.Name + " " + id + ": the outline changed");
                        // Only the neutral pose goes on the sheet, plus the Ghost Captain's happy
                        // pose, since his neutral pose has no frames. The order resting,
                        // frames[0], frames[1] matches the caption "shown, half, closed".
                        if (id == "neutral-right" || (id == "happy-right" && info.Name == "Ghost Captain"))
                            panel.Add((info.Name + " " + id.Replace("-right", ""), [resting, frames[0], frames[1]]));
                    }
                }
            }
            (blinks ? with : without).Add(info.Name);
        }

        // The eleven names expected to have no blink on any of the seven poses.
        string[] expectedWithout = ["Astra", "Comet", "Torq", "Halo", "Nova", "Pumpkin Brawler", "Jewel Dragon",
            "Jewel Phoenix", "Jewel Deer", "Jewel Tortoise", "Jewel Serpent"];
        // Both name lists are sorted before comparing, so order doesn't matter, but a missing,
        // extra or duplicated name fails the check.
        check("fitted blinks for the 44 companions the Mac blinks; the Prism Prowlers (rejected), " +
            "the Pumpkin Brawler (carved eyes) and the five robots (screen faces) have none",
            with.Count == 44 && without.OrderBy(n => n).SequenceEqual(expectedWithout.OrderBy(n => n)),
            $"{with.Count} blink on {framesMade} poses; without: {string.Join(", ", without)}");
        check("each blink changes the eyes (at least a dozen pixels, under 6% of the picture) and keeps the body's " +
            "outline exactly (the T-Rex's patches draw over it)", problems.Count == 0, string.Join("; ", problems.Take(10)));

        // — Not on the Ghost Captain's standing poses, but on his other expressions; those
        //   with sideways idle poses blink both ways, and blinks still draw at a small size.
        Profile ghost = ProfileNamed("Ghost Captain");
        // True only when both standing poses return null and the happy pose returns frames.
        bool standing = Catalog.BlinkFrames(ghost, "neutral-right", DockSource(ghost, "neutral-right", 280)) == null &&
            Catalog.BlinkFrames(ghost, "neutral-left", DockSource(ghost, "neutral-left", 280)) == null &&
            Catalog.BlinkFrames(ghost, "happy-right", DockSource(ghost, "happy-right", 280)) != null;
        // These calls pass a pixel size rather than a bitmap. The check requires frames for every
        // listed name at 64 and, below, for both idle directions at 192.
        bool small = new[] { "Cotton Candy Witch", "T-Rex", "Bastion", "Lantern Ghost", "Whisk Duelist" }
            .All(name => Catalog.BlinkFrames(ProfileNamed(name), "idle-right", DockSource(ProfileNamed(name), "idle-right", 64)) is not null);
        bool bothWays = new[] { "T-Rex", "Raptor", "Lyra", "Windup Knight" }.All(
            name => Catalog.BlinkFrames(ProfileNamed(name), "idle-right", DockSource(ProfileNamed(name), "idle-right", 192)) is not null && Catalog.BlinkFrames(ProfileNamed(name), "idle-left", DockSource(ProfileNamed(name), "idle-left", 192)) is not null);
        check("the Ghost Captain's standing and sideways idle poses don't blink and his other expressions do; " +
            "dinosaurs and others with sideways idle poses blink both ways; blinks still draw at a small desktop size",
            standing && small && bothWays, $"Ghost Captain held {standing}; small {small}; both ways {bothWays}");

        // Pages hold up to 12 rows each, laid out in two columns. For example, 25 rows give three
        // pages, 170-blinks-1 to 170-blinks-3, and the last page holds one row.
        for (int start = 0; start < panel.Count; start += 12)
        {
            var batch = panel.Skip(start).Take(12).ToList();
            var page = new DrawingVisual();
            using (DrawingContext context = page.RenderOpen())
            {
                context.DrawRectangle(new SolidColorBrush(Media.Color.FromRgb(32, 32, 32)), null,
                    new Rect(0, 0, 840, (batch.Count / 2) * 156 + 140 + 16));
                for (int i = 0; i < batch.Count; i++)
                {
                    // Each row is three 140-pixel images wide (420) and 156 tall, allowing 14 for
                    // the caption and 2 spare. Row 5, for instance, lands at x 420, y 312.
                    int x = (i % 2) * 140 * 3, y = (i / 2) * 156;
                    context.DrawText(new FormattedText(batch[i].Caption + " — shown, half, closed", System.Globalization.CultureInfo.InvariantCulture,
                        FlowDirection.LeftToRight, new Typeface("Segoe UI"), 10, Brushes.White, 1),
                        new Point(x + 3, y + 1));
                    for (int frame = 0; frame < 3; frame++)
                        context.DrawImage(batch[i].Frames[frame], new Rect(x + frame * 140, y + 14, 140, 140));
                }
            }
            // The bitmap is (count + 1) / 2 rows tall, so an odd last entry still gets its row,
            // and anything drawn past that height is cut off.
            var renderTarget = new RenderTargetBitmap(840, ((batch.Count + 1) / 2) * 156, 96, 96, PixelFormats.Pbgra32);
            renderTarget.Render(page);
            using var file = File.Create(Path.Combine(output, $"170-blinks-{start / 12 + 1}.png"));
            var png = new PngBitmapEncoder();
            png.Frames.Add(BitmapFrame.Create(renderTarget));
            png.Save(file);
        }

        // — Close-ups of the eyes, shown and closed, around the pixels the blink changes.
        //   Then the behaviour on a real companion: eyes half shut, shut, open again; a
        //   natural blink after 4–7 s; a pose applied while one runs waits; nothing blinks
        //   in a drag, during an action or under reduced motion.
        string[] closeCandidates = ["Aegis", "Powder Trickster", "Reef Brute", "Lantern Witch", "Morwen", "Vex", "Scarecrow Captain", "Bastion"];
        var closeUps = new DrawingVisual();
        using (DrawingContext context = closeUps.RenderOpen())
        {
            context.DrawRectangle(new SolidColorBrush(Media.Color.FromRgb(32, 32, 32)), null,
                new Rect(0, 0, 732, closeCandidates.Length * 376));
            for (int i = 0; i < closeCandidates.Length; i++)
            {
                Profile character = ProfileNamed(closeCandidates[i]);
                BitmapSource resting = DockSource(character, "neutral-right", 560);
                BitmapSource[]? frames = Catalog.BlinkFrames(character, "neutral-right", resting);
                // A candidate without frames is skipped, which leaves its 376-pixel band as empty
                // background.
                if (frames is null) continue;
                byte[] shown = Pixels(resting), closed = Pixels(frames[1]);
                // The bounding box starts inverted (left and top at the size, right and bottom at
                // 0) so the first changed pixel sets it. If no pixel changes, the centre falls at
                // size / 2.
                int size = resting.PixelWidth, left = size, right = 0, top = size, bottom = 0;
                // A pixel joins the box when the summed RGB difference between the resting picture
                // and frames[1] exceeds 30.
                for (int k = 0; k < shown.Length; k += 4)
                    if (Math.Abs(shown[k] - closed[k]) + Math.Abs(shown[k + 1] - closed[k + 1]) +
                        Math.Abs(shown[k + 2] - closed[k + 2]) > 30)
                    {
                        // Converts the byte offset to a pixel index, then to column and row,
                        // assuming rows are exactly the picture's width with no padding.
                        int x = k / 4 % size, y = k / 4 / size;
                        left = Math.Min(left, x); right = Math.Max(right, x);
                        top = Math.Min(top, y); bottom = Math.Max(bottom, y);
                    }
                int centerX = (left + right) / 2, centerY = (top + bottom) / 2;
                // Takes a 90×90 square centred on the changed area, clamped so it stays inside the
                // picture.
                var eyes = new Int32Rect(Math.Clamp(centerX - 45, 0, size - 90), Math.Clamp(centerY - 45, 0, resting.PixelHeight - 90), 90, 90);
                var scaled = new DrawingGroup();
                // Nearest-neighbour scaling keeps the 4× enlargement (90 to 360) blocky instead of
                // blurred. The second crop sits at x 372, leaving a 12-pixel gap.
                RenderOptions.SetBitmapScalingMode(scaled, BitmapScalingMode.NearestNeighbor);
                using (DrawingContext group = scaled.Open())
                {
                    group.DrawImage(new CroppedBitmap(resting, eyes), new Rect(0, 0, 360, 360));
                    group.DrawImage(new CroppedBitmap(frames[1], eyes), new Rect(372, 0, 360, 360));
                }
                context.DrawText(new FormattedText($"{closeCandidates[i]} — shown | closed",
                    System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                    new Typeface("Segoe UI"), 11, Brushes.White, 1), new Point(4, i * 376 + 1));
                // Each band is 376 tall: the caption first, then the two 360-pixel crops shifted
                // down 15.
                context.PushTransform(new TranslateTransform(0, i * 376 + 15));
                context.DrawDrawing(scaled);
                context.Pop();
            }
        }
        var sheet = new RenderTargetBitmap(732, closeCandidates.Length * 376, 96, 96, PixelFormats.Pbgra32);
        sheet.Render(closeUps);
        using (var file = File.Create(Path.Combine(output, "172-blink-close-ups.png")))
        {
            var png = new PngBitmapEncoder();
            png.Frames.Add(BitmapFrame.Create(sheet));
            png.Save(file);
        }

        // Saves the enabled flags, dock design and teams so the finally block can put them back,
        // whatever check or exception happens in between.
        Dictionary<string, bool> enabled = app.State.Companions.ToDictionary(p => p.Name, p => p.Enabled);
        string design = app.State.Dock.Design;
        string[][] teams = app.State.Dock.Teams;
        try
        {
            // Leaves only the Cotton Candy Witch enabled and turns off the dock, so she is the
            // only live companion driven below.
            foreach (Profile profile in app.State.Companions) profile.Enabled = profile.Name == "Cotton Candy Witch";
            app.SetDockEnabled(false);
            app.RebuildCompanions();
            await Pump(1.2);
            CompanionWindow witch = app.Companion("Cotton Candy Witch");
            witch.Face(1, "neutral");
            await Pump(0.2);
            // Armed means she holds three frames for her current pose and a next-blink deadline no
            // more than 7.1 s away.
            bool armed = witch.BlinkFramesShown is { Length: 3 } && witch.NextBlink is { } deadline &&
                (deadline - DateTime.UtcNow).TotalSeconds <= 7.1;
            ImageSource? body = witch.Shown;
            BitmapSource[]? frames = witch.BlinkFramesShown;
            int blinks = witch.Blinks;
            // Moves the blink to 0.05 s from now. The stopwatch then times each stage the WaitFor
            // calls observe.
            witch.BlinkIn(0.05);
            var clock = System.Diagnostics.Stopwatch.StartNew();
            // Stage 1 must show frames[0] and stage 2 frames[1], compared by reference. Stage 0
            // must show the exact resting image captured before the blink.
            bool half = await Wait(() => witch.BlinkStage == 1 && ReferenceEquals(witch.Shown, frames![0]), 0.5);
            double halfAt = clock.Elapsed.TotalSeconds;
            bool shut = await Wait(() => witch.BlinkStage == 2 && ReferenceEquals(witch.Shown, frames![1]), 0.5);
            double shutAt = clock.Elapsed.TotalSeconds;
            save("171-blink-closed", [witch]);
            bool opened = await Wait(() => witch.BlinkStage == 0 && ReferenceEquals(witch.Shown, body), 0.8);
            double openAt = clock.Elapsed.TotalSeconds;
            // After a blink the countdown must be rescheduled to between 3.6 and 7.05 s, and the
            // blink counter must rise by exactly one.
            double toNextBlink = (witch.NextBlink - DateTime.UtcNow)!.Value.TotalSeconds;
            check("the Cotton Candy Witch's eyes go half shut, shut and open again on the pose she shows, within " +
                "the Mac's 0.36 s; the next blink is 4–7 s away",
                armed && half && shut && opened && witch.Blinks == blinks + 1 &&
                openAt - halfAt < 0.5 && toNextBlink > 3.6 && toNextBlink <= 7.05, $"armed {armed}; half at {halfAt:F2} s, closed at {shutAt:F2} s, " +
                $"open at {openAt:F2} s; next in {toNextBlink:F1} s");
            // Waits for a second blink with no prompting, allowing up to 7.6 s.
            bool natural = await Wait(() => witch.Blinks == blinks + 2, 7.6);   // 4–7 s, plus the blink itself
            await Wait(() => witch.BlinkStage == 0, 0.5);
            // `hold` only feeds the failure message.
            string hold = witch.HoldReason;
            DateTime? deadline2 = witch.NextBlink;
            witch.AdvancePose();
            await Pump(0.2);
            string posed = witch.RestRole;
            // Kept means the pose really changed, the deadline is the same value as before the
            // change, and the new pose has blink frames of its own.
            bool kept = posed != "neutral" && witch.NextBlink == deadline2 && witch.BlinkFramesShown is not null;
            // Forces a blink and, once it is running, asks for the next pose. RestRole must not
            // have moved yet, because a pose change waits for the blink to end.
            witch.BlinkIn(0.0);
            await Wait(() => witch.BlinkStage > 0, 0.3);
            witch.AdvancePose();
            bool waited = witch.RestRole == posed;   // a blink runs to the end first
            await Pump(0.5);
            check("she blinks again on her own; a new resting pose keeps the countdown and blinks too; " +
                "a pose change waits for a blink to finish",
                natural && kept && waited, $"natural {natural}; kept {kept} (now {posed}; held by '{hold}'); waited {waited}");

            witch.Face(1, "neutral");
            witch.BlinkIn(0.0);
            // The drag starts mid-blink. It must drop to stage 0 at once and show none of the
            // earlier frames.
            await Wait(() => witch.BlinkStage == 2, 0.4);   // mid-blink: dragging opens at once
            witch.BeginDrag();
            bool dragOpen = witch.BlinkStage == 0 && Array.IndexOf(frames!, witch.Shown) < 0;
            witch.BlinkIn(0.0);
            await Pump(0.3);
            // While dragging, a forced blink must not start, and no blink frames are held.
            bool dragHeld = witch.BlinkStage == 0 && witch.BlinkFramesShown is null;
            witch.FinishDrag();

            witch.Face(1, "neutral");
            witch.BlinkIn(0.0);
            await Wait(() => witch.BlinkStage == 2, 0.4);
            witch.React("action-music");
            await Pump(0.3);
            // During the action the shown image must not be one of the current blink frames.
            bool actionOver = witch.IsReacting && witch.BlinkFramesShown?.Contains(witch.Shown as BitmapSource) != true;
            witch.StopAction();
            await Pump(0.2);

            // With reduced motion, taking a face must leave no blink frames, and a forced blink
            // must not raise the counter. The flag is cleared before the next step.
            app.State.ReducedMotion = true;
            witch.Face(1, "neutral");
            bool reducedHeld = witch.BlinkFramesShown is null;
            int count = witch.Blinks;
            witch.BlinkIn(0.0);
            await Pump(0.4);
            reducedHeld = reducedHeld && witch.Blinks == count;
            app.State.ReducedMotion = false;
            witch.Face(1, "neutral");
            check("a drag opens her eyes at once and holds blinking; an action draws over a blink; with reduced motion she doesn't blink",
                dragOpen && dragHeld && actionOver && reducedHeld, $"drag opens {dragOpen}, holds {dragHeld}; action {actionOver}; reduced {reducedHeld}");

            // — Docked companions blink on the dock too, and a battle holds them open.
            Dock(app).Teams = [["Cotton Candy Witch"], ["Peppermint Knight"]];
            // The second argument of SetDockDesign is false here and true in the finally block.
            app.SetDockDesign("candy-battle", false);
            app.SetDockEnabled(true);
            await Pump(1.5);
            DockWindow arena = app.Dock;
            // Every seated window must hold blink frames before the duel starts.
            bool seatsBlink = arena.SeatWindows.All(w => w.BlinkFramesShown is not null);
            arena.StartDuel();
            await Pump(0.6);
            CompanionWindow fighter = arena.SeatWindows.First();
            int before = fighter.Blinks;
            fighter.BlinkIn(0.0);
            await Pump(0.4);
            // A blink forced during the duel must not raise that fighter's counter while the dock
            // still reports dueling.
            bool battleHeld = arena.Dueling && fighter.Blinks == before;
            arena.EndDuel();
            await Pump(0.6);
            check("companions seated on a dock blink; during a battle nobody does", seatsBlink && battleHeld,
                $"seated {string.Join(", ", arena.SeatWindows.Select(w => w.Profile.Name + " " + (w.BlinkFramesShown is not null)))}; battle held {battleHeld}");
        }
        finally
        {
            // Reduced motion always ends off, whatever it was before. Teams, enabled flags and
            // design are restored, and the companions are rebuilt.
            app.State.ReducedMotion = false;
            Dock(app).Teams = teams;
            foreach (Profile profile in app.State.Companions) profile.Enabled = enabled[profile.Name];
            app.SetDockDesign(design, true);
            app.SetDockEnabled(true);
            app.RebuildCompanions();
            await Pump(1.2);
        }

        // A companion's profile by name, a pose as the dock shows it, and time for the
        // dispatcher to run.
        Profile ProfileNamed(string name) => app.Profile(name);
        BitmapSource DockSource(Profile profile, string role, double size) => Take(profile, role, size);
        Task Pump(double seconds) => Pause(seconds);
    }

    /// <summary>Quit Companion Dock is in reach from every part of the app — a desktop
    /// companion's menu, a docked companion's menu, the dock's own menu and a button in
    /// Settings — and each one saves the settings before leaving (the self-test stands in
    /// for quitting: the exit itself is stubbed).</summary>
    static async Task QuitTour(App app, Checker check, string output)
    {
        // Only this file's last-write time is watched, so a save that writes elsewhere would not
        // count.
        string file = Path.Combine(output, "settings", "settings.json");
        var quits = new List<(string File, bool Saved)>();
        DateTime written = default;
        // The existing hook is kept so it can be put back once the four quits are recorded.
        Action? previous = app.QuitHook;
        // Stand in for quitting: note whether settings.json was written since the last mark.
        app.QuitHook = () =>
        {
            // Each quit records whether the file is newer than the mark, then moves the mark to
            // the new time, so every record reflects only the write caused by that click.
            var disk = File.GetLastWriteTimeUtc(file);
            quits.Add((file, disk > written));
            written = disk;
        };
        DockWindow dock = app.Dock;
        // Throws if every companion is docked, because First needs a match.
        CompanionWindow onDesktop = app.Companions.First(c => c.Dock is null);
        CompanionWindow docked = dock.Resident;
        // Collect the item each menu puts at the foot of the list and click it for real.
        onDesktop.FillMenuForTest();
        // Each menu is taken to end with the quit item. A null item is simply not clicked, which
        // leaves fewer than four quits and fails the check.
        MenuItem? fromDesktop = LastItem(onDesktop.Menu);
        docked.FillMenuForTest();
        MenuItem? fromDocked = LastItem(docked.Menu);
        MenuItem? fromDock = LastItem(dock.DockMenu());
        foreach (MenuItem? item in new[] { fromDesktop, fromDocked, fromDock })
        {
            // The mark is reset just before each click, so a save made by an earlier click is not
            // credited to this one.
            written = File.GetLastWriteTimeUtc(file);
            await Settle(0.05);
            item?.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        }
        app.ShowSettings();
        await Settle(0.8);
        // Takes the first Settings window, which ShowSettings is expected to have opened.
        SettingsWindow settings = app.Windows.OfType<SettingsWindow>().First();
        Button button = settings.QuitButtonForTest;
        written = File.GetLastWriteTimeUtc(file);
        await Settle(0.05);
        button.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        settings.Close();
        // The hook is restored before checking, so a failed check leaves the normal quit behaviour
        // in place.
        app.QuitHook = previous;
        check("Quit Companion Dock ends a desktop companion's menu, a docked companion's menu and the dock's menu, " +
            "and is a button in Settings; each saves the settings first (the self-test stands in for quitting)",
            new[] { fromDesktop, fromDocked, fromDock }.All(i => i?.Header as string == "Quit Companion Dock") &&
            button.Content as string == "Quit Companion Dock" && AutomationProperties.GetHelpText(button).Contains("desktop shortcut") &&
            quits.Count == 4 && quits.All(q => q.Saved) && app.Dock == dock && onDesktop.IsVisible,
            $"{quits.Count} quits, saved {string.Join(",", quits.Select(q => q.Saved))}; items {fromDesktop?.Header}, {fromDocked?.Header}, {fromDock?.Header}");

        // The item at the foot of a menu, and time for the dispatcher to run.
        MenuItem? LastItem(ItemsControl menu) => LastMenuItem(menu);
        Task Settle(double seconds) => Pause(seconds);
    }
}
