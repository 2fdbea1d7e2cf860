/*
 * Runs one long scripted pass over the companion windows. In each stage it changes app state or
 * moves a window directly, waits, reads back positions, poses and counters, and passes a pass/fail
 * result with a detail string to the check callback; the save callback captures screenshots. The
 * stages share a few locals (astra, packs, the undocked list and the homes snapshot taken before
 * any stroll), so they depend on running in order. Movement mode, travel and pose frequencies and
 * reduced motion are set to known values between stages, with app.MovementChanged called after
 * most of these changes. The Settings stage drives the real controls and verifies both app.State
 * and the settings.json file under output, and the pass ends by rebuilding with robots only.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CompanionDock;

internal static partial class SelfTest
{
    /// Checks every companion's resting poses and walk cycle, how companions stroll
    /// beside the Companion Dock, along the entire bottom or not at all, their pose
    /// timing, reduced motion and dragging, and Settings › Movement, saving screenshots.
    public static async Task StrollsAsync(App app, Action<string, Window[]> save, Checker check, string output)
    {
        // Collects one entry per missing asset so the first check can report up to twenty of them
        // at once rather than stopping at the first gap.
        var problems = new List<string>();
        foreach (var profile in app.State.Companions)
        {
            // Each profile name must resolve through Characters.Find, because the loop
            // dereferences the result without a null test.
            var companion = Characters.Find(profile.Name);
            foreach (var pose in RestingPoses.For(companion))
                foreach (var facing in new[] { "-left", "-right" })
                    if (!Catalog.HasPose(profile, pose + facing))
                        problems.Add($"{profile.Name} {pose}{facing}");
            // Robots are exempt from the walk-cycle test, and a pack companion with no walk frames
            // skips the length comparison below through continue, so it is reported once as "walk"
            // rather than twice.
            if (!companion.Robot && Catalog.WalkFrames(profile, 150) is not { Length: > 0 })
            {
                problems.Add($"{profile.Name} walk");
                continue;
            }
            // The catalog's frame count must equal the count from RestingPoses.WalkFrames; for
            // example, six catalog frames against a six-frame definition passes.
            if (!companion.Robot && Catalog.WalkFrames(profile, 150).Length != RestingPoses.WalkFrames(companion).Length)
                problems.Add($"{profile.Name} walk length");
        }
        // Both conditions must hold: no problems at all and exactly 55 companion profiles in
        // state.
        check("all 55 companions have their resting poses both ways, and all 50 pack companions a complete walk cycle",
            problems.Count == 0 && app.State.Companions.Count == 55, string.Join(", ", problems.Take(20)));

        // Only the robots and four pack companions take part, so the frames read cleanly.
        var others = new[] { "Bastion", "Jewel Dragon", "Windup Knight", "Ghost Captain" };
        // Animation is turned off when the dock design is set so the rebuild below starts from a
        // settled dock.
        app.SetDockDesign("torq-companion", false);
        foreach (var profile in app.State.Companions)
            profile.Enabled = Characters.Find(profile.Name).Robot || others.Contains(profile.Name);
        app.RebuildCompanions();
        await Watch(2);

        var dock = app.Dock;
        var torq = app.Companion("Torq")!;
        // Companions with no Dock are the free-standing ones; their saved X and Y (either may be
        // null) are captured here so later stages can restore them and check that strolling never
        // moved a saved home.
        var undocked = app.Companions.Where(c => c.Dock == null).ToList();
        var homes = undocked.ToDictionary(c => c.Profile.Name, c => (c.Profile.X, c.Profile.Y));

        // — A robot walks one body length, eased, and rests facing the way it went.
        var astra = Find("Astra");
        var from = astra.Left;
        // Picks a direction with room: it walks left (-1) only if one body length to the left
        // still ends more than 40 DIPs inside the work area, whose pixel edge is divided by the
        // DPI scale to get DIPs. Example: Left 300, body 80, area left 0 at scale 1 gives 220 >
        // 40, so -1.
        var way = astra.Left - BodyLength(astra)
            > System.Windows.Forms.Screen.FromHandle(new System.Windows.Interop.WindowInteropHelper(astra).Handle).WorkingArea.Left
                  / VisualTreeHelper.GetDpi(astra).DpiScaleX + 40 ? -1 : 1;
        var begun = astra.BeginWalk(0.1, way);
        // Samples position and pose partway through the walk, where the check expects an eased
        // walk to have covered less than 40% of a body length.
        await Watch(0.6);
        var mid = astra.Left;
        var midPose = astra.CurrentPose;
        var heading = astra.Facing;
        await RestAsync(astra);
        // Requires a distance within 1 DIP of one body length, the flight pose for the heading
        // mid-walk, exactly one completed walk, and a resting pose that ends with the heading's
        // side and is not a flight pose.
        check("a robot strolls one body length, eased, in its travel pose, and rests facing the way it went",
            begun && midPose == (heading < 0 ? "flight-left" : "flight-right") && Near(Math.Abs(astra.Left - from), BodyLength(astra), 1)
                  && Math.Abs(mid - from) < BodyLength(astra) * 0.4 && astra.CompletedWalks == 1
                  && astra.CurrentPose.EndsWith(heading < 0 ? "-left" : "-right") && !astra.CurrentPose.StartsWith("flight"),
            $"{from:F0} → {astra.Left:F0} (body {BodyLength(astra):F0}); at 0.6 s {mid:F0} in {midPose}; now {astra.CurrentPose}");

        // — The four pack companions stand in a row along the bottom and walk one way,
        // then the other.
        var packs = others.Select(Find).ToList();

        var screen = System.Windows.Forms.Screen.FromHandle(new System.Windows.Interop.WindowInteropHelper(dock).Handle).WorkingArea;
        var dpi = VisualTreeHelper.GetDpi(dock).DpiScaleX;
        // Lays the four out centred on the dock's screen, spaced 1.4 times the widest one.
        // Example: work area 0–1920 px at scale 1, widths 100: spacing 140, first = 960 − 210 − 50
        // = 700, giving lefts 700, 840, 980 and 1120, whose row spans 700–1220 around the centre
        // 960.
        var spacing = packs.Max(c => c.Width) * 1.4;
        var first = (screen.Left + screen.Right) / 2 / dpi - spacing * (packs.Count - 1) / 2 - packs[0].Width / 2;
        for (var i = 0; i < packs.Count; i++)
        {
            packs[i].Left = first + i * spacing;
            // Each window is placed with its bottom edge on the work area's bottom edge.
            packs[i].Top = screen.Bottom / dpi - packs[i].Height;
        }
        // EntireBottom is set so the pack walks are not cut short by the dock's edge, and it is
        // reset to BesideDock right after the two reports.
        app.State.Movement = MovementMode.EntireBottom;

        var leftWalks = await Report(-1, "46-walking-left");
        var rightWalks = await Report(1, "47-walking-right");
        app.State.Movement = MovementMode.BesideDock;
        // Every sampled entry needs Item1 of at least 6 and Item2 true, the left and right runs
        // together must show exactly two distinct Item3 values, and each pack companion must have
        // finished two walks, one per report.
        check("Guardians, Jewel Beasts, Toy Box Renegades and Ghost Pirates walk in their six-frame cycles, mirrored only when walking left",
            leftWalks.Concat(rightWalks).All(kv => kv.Value.Item1 >= 6 && kv.Value.Item2) && leftWalks.Concat(rightWalks).Select(v => v.Value.Item3).Distinct().Count() == 2
                  && packs.All(c => c.CompletedWalks == 2),
            string.Join("; ", leftWalks.Select(PaceLine)));

        // — Beside the Dock, a companion stops at the Dock's edge and strolls back.
        screen = System.Windows.Forms.Screen.FromHandle(new System.Windows.Interop.WindowInteropHelper(dock).Handle).WorkingArea;
        dpi = VisualTreeHelper.GetDpi(dock).DpiScaleX;
        // The test walks from whichever side of the dock has room for more than three body lengths
        // plus a window width, so the stroll can reach the dock's edge.
        var fromLeft = dock.Left - screen.Left / dpi > BodyLength(astra) * 3 + astra.Width;
        // The expected stopping Left puts the body's visible edge 4 DIPs from the dock. Body.MaxX
        // and Body.X are scaled by Width, so with dock.Left 500, MaxX 0.8 and width 100 it is 500
        // − 4 − 80 = 416.
        var edge = fromLeft ? dock.Left - 4 - astra.Body.MaxX * astra.Width
                            : dock.Left + dock.Width + 4 - astra.Body.X * astra.Width;
        var stroll = fromLeft ? 1 : -1;
        RestAstra();
        astra.BeginWalk(0.9, stroll);
        await RestAsync(astra);
        (double from, double to) stopped = astra.LastWalk;
        // A second walk asked for in the same direction must go the opposite way, because the
        // companion already stands at the dock's edge.
        astra.BeginWalk(0.9, stroll);
        await RestAsync(astra);
        (double from, double to) turned = astra.LastWalk;
        // The stop must land within 0.6 DIPs of the computed edge.
        check("beside the Companion Dock a companion stops at the dock's edge, then turns back",
            Near(stopped.to, edge, 0.6) && Math.Sign(turned.to - turned.from) == -stroll,
            $"stopped at {stopped.to:F1} (edge {edge:F1}); then {turned.from:F0} → {turned.to:F0}");

        // On the entire bottom nobody stops short of the edge.
        app.State.Movement = MovementMode.EntireBottom;
        // MovementChanged is called after every mode switch here so the new mode applies before
        // the next BeginWalk.
        app.MovementChanged();
        RestAstra();
        astra.BeginWalk(0.9, stroll);
        await RestAsync(astra);
        (double from, double to) wide = astra.LastWalk;
        app.State.Movement = MovementMode.Stationary;
        app.MovementChanged();
        // In Stationary mode BeginWalk must refuse and return false.
        var walkedStationary = astra.BeginWalk(0.9, stroll);
        // Passing means the wide walk ends more than 0.4 body lengths beyond the edge, in the
        // walking direction.
        check("on the entire bottom it walks on past the dock; stationary companions never stroll",
            (wide.to - edge) * stroll > BodyLength(astra) * 0.4 && !walkedStationary,
            $"{wide.from:F0} → {wide.to:F0}; stationary started {walkedStationary}");
        app.State.Movement = MovementMode.BesideDock;
        app.MovementChanged();
        save("48-beside-the-dock", Array.Empty<Window>());

        // — An open launcher holds a companion still, and so does the dock.
        var autoClose = LauncherWindow.AutoClose;
        // AutoClose is saved and turned off so the launcher stays open during the wait; the saved
        // value is restored afterwards.
        LauncherWindow.AutoClose = false;
        app.OpenLauncher(astra);
        await Watch(0.5);
        var walkedWithLauncher = astra.BeginWalk(0.1, 1);   // its launcher open: it stays still
        app.CloseLauncher();
        await Watch(0.3);
        LauncherWindow.AutoClose = autoClose;
        // Torq is the docked companion, and the check expects the dock to refuse its walk just as
        // an open launcher does.
        var walkedDocked = torq.BeginWalk(0.1, 1);
        check("its open launcher and the dock hold a companion still",
            !walkedWithLauncher && !walkedDocked && torq.Dock == dock, $"with launcher {walkedWithLauncher}, docked Torq {walkedDocked}");

        // Puts each undocked companion back at its saved home; a null coordinate keeps the current
        // one.
        foreach (var d in undocked) { d.Left = homes[d.Profile.Name].X ?? d.Left; d.Top = homes[d.Profile.Name].Y ?? d.Top; }
        // Only companions selected by LevelWithDock are watched for passing behind the dock, while
        // every undocked companion is watched for leaving its screen.
        var besideDock = undocked.Where(LevelWithDock).ToList();
        var completedBefore = undocked.Sum(c => c.CompletedWalks);
        var posesBefore = undocked.ToDictionary(c => c.Profile.Name, c => c.RestingPosesShown);
        // The first 80 steps run strolls only, with poses off, and the remaining 70 run poses
        // only.
        app.State.TravelFrequency = 10;
        app.State.PoseFrequency = 0;
        app.MovementChanged();
        var behindTheDock = new HashSet<string>();
        var offScreen = new HashSet<string>();
        for (var step = 0; step < 150; step++)
        {
            if (step == 80)
            {
                // Strolls are switched off and RestAsync is awaited for all undocked companions
                // before pose changes are switched on, so the two phases do not overlap.
                app.State.TravelFrequency = 0;
                app.MovementChanged();
                await RestAsync(undocked.ToArray());
                app.State.PoseFrequency = 10;
                app.MovementChanged();
            }
            await Watch(0.1);
            foreach (var d in besideDock.Where(PassesBehindDock)) behindTheDock.Add(d.Profile.Name);
            foreach (var d in undocked)
            {
                var area = System.Windows.Forms.Screen.FromHandle(new System.Windows.Interop.WindowInteropHelper(d).Handle).WorkingArea;
                var factor = VisualTreeHelper.GetDpi(d).DpiScaleX;
                // Bounds is converted to DIPs against the companion's own monitor, and any extent
                // within 3 DIPs of that work area's left or right edge counts as off screen.
                if (Bounds(d).Item1 < area.Left / factor + 3 || Bounds(d).Item2 > area.Right / factor - 3) offScreen.Add(d.Profile.Name);
            }
            if (step == 40) save("49-strolling", undocked.Cast<Window>().Append(dock).ToArray());
        }
        app.State.PoseFrequency = 0;
        app.MovementChanged();
        await Watch(0.7);
        save("50-resting-poses", undocked.Cast<Window>().ToArray());
        var walks = undocked.Sum(c => c.CompletedWalks) - completedBefore;
        // Walks are summed across companions, while poses count companions whose RestingPosesShown
        // rose, so one busy companion cannot cover for another.
        var poses = undocked.Count(c => c.RestingPosesShown > posesBefore[c.Profile.Name]);
        var notPosing = string.Join("; ", undocked.Where(c => c.RestingPosesShown == posesBefore[c.Profile.Name])
            .Select(c => c.Profile.Name + " held by [" + c.HoldReason + "]"));
        // One companion is allowed not to change pose, and the detail string names each one that
        // did not, with its HoldReason. Torq must still show zero walks and zero resting poses and
        // stay in the dock.
        check("at the quickest rhythms they stroll and change resting poses on their own, stay on their screen and never pass behind the dock; Torq stays on it",
            walks >= undocked.Count && poses >= undocked.Count - 1
                  && behindTheDock.Count == 0 && offScreen.Count == 0 && torq.CompletedWalks == 0 && torq.RestingPosesShown == 0
                  && torq.Dock == dock,
            $"{walks} strolls, {poses} of {undocked.Count} changed pose" + (notPosing.Length > 0 ? $" (not: {notPosing})" : "")
                  + $"; behind the dock: {string.Join(",", behindTheDock)}; off screen: {string.Join(",", offScreen)}; poses now {string.Join(", ", undocked.Select(c => c.Profile.Name + " " + c.CurrentPose))}");

        // — Every companion's way of taking a rest: robots get theirs, everyone else
        // the everyday set.
        var robotRests = undocked.Where(c => Characters.Find(c.Profile.Name).Robot && c.RestRole != "neutral")
                                 .Select(c => $"{c.Profile.Name} {c.RestRole}").ToList();
        // Pack companions count only if their RestRole is not neutral, and each such role must end
        // with one of the five everyday names.
        var packRests = packs.Where(c => c.RestRole != "neutral").Select(c => $"{c.Profile.Name} {c.RestRole}").ToList();
        check("robots rest in their own poses (Astra and Comet's nineteen, Halo's six, Nova's four) and pack companions in their everyday ones",
            robotRests.Count >= 3 && packRests.Count >= 3
                  && packRests.All(r => new[] { "happy", "curious", "thinking", "relaxed", "peace" }.Any(r.EndsWith)),
            string.Join(", ", robotRests.Concat(packRests)));
        app.State.ReducedMotion = true;
        app.MovementChanged();
        await Watch(0.2);
        // Positions are sampled 0.2 s after reduced motion is switched on and must match exactly
        // 1.5 s later, with no companion still walking or waiting.
        var resting = undocked.Select(c => c.Left).ToList();
        await Watch(1.5);
        check("reduce motion stops every stroll and resting pose at once",
            undocked.All(c => !c.IsWalking && !c.Waiting) && undocked.Select(c => c.Left).SequenceEqual(resting),
            string.Join(", ", undocked.Where(c => c.IsWalking || c.Waiting).Select(c => c.Profile.Name)));
        app.State.ReducedMotion = false;
        app.State.TravelFrequency = 0;
        app.State.PoseFrequency = 10;
        app.MovementChanged();
        var timed = undocked.ToDictionary(c => c.Profile.Name, c => c.RestingPosesShown);
        await Watch(6.6);
        // 6.6 s is longer than the longest wait the next check allows (1.25 × 5 = 6.25 s), so
        // every companion should have changed pose at least once.
        var shuffled = undocked.Count(c => c.RestingPosesShown > timed[c.Profile.Name]);
        // An older settings file that still has Match poses to movement loads.
        var revived = JsonSerializer.Deserialize<Settings>("""{"MatchPosesToMovement":true,"PoseFrequency":7}""");
        check("resting poses change on their timer without strolls; an older settings file with Match poses to movement on still loads",
            shuffled == undocked.Count && revived != null && revived.PoseFrequency == 7,
            $"{shuffled} of {undocked.Count} changed pose in 6.6 s");
        // Zero waits are dropped. The rest must fall within 3.75–6.25 s, with a 1e-6 tolerance,
        // and include at least two distinct values.
        var cadences = undocked.Select(c => c.RestWaitSeconds).Where(w => w > 0).ToList();
        check("each companion's resting-pose wait is drawn on its own, 75–125% of Fast's 5 s, so they don't change together",
            cadences.Count >= 2 && cadences.All(w => w is >= 0.75 * 5 - 1e-6 and <= 1.25 * 5 + 1e-6)
                  && cadences.Distinct().Count() > 1,
            string.Join(", ", cadences.Select(w => w.ToString("0.00"))));
        app.State.PoseFrequency = 0;
        app.MovementChanged();
        // Each companion's saved X and Y must still equal the snapshot, and the detail lists only
        // those whose saved home changed.
        check("strolling never changes a companion's saved home",
            undocked.All(c => c.Profile.X == homes[c.Profile.Name].X && c.Profile.Y == homes[c.Profile.Name].Y),
            string.Join(", ", undocked.Where(c => c.Profile.X != homes[c.Profile.Name].X || c.Profile.Y != homes[c.Profile.Name].Y).Select(c => c.Profile.Name)));

        // — A pack companion's peace sign shows for a moment, then its next resting
        // pose follows.
        app.State.PoseFrequency = 0;
        app.MovementChanged();
        await Watch(0.3);
        // Up to three pack companions that have a peace pose for their current facing are tried,
        // and the check fails outright if fewer than two qualify.
        var withPeace = packs.Where(c => Catalog.HasPose(c.Profile, "peace" + (c.Facing < 0 ? "-left" : "-right"))).Take(3).ToList();
        var found = new List<string>();
        var sawAll = withPeace.Count >= 2;
        foreach (var d in withPeace)
        {
            // Waits for any blink to finish, bounded at 40 polls of 0.02 s, so the forced peace
            // pose is not mixed with a blink.
            for (var guard = 0; d.BlinkStage > 0 && guard < 40; guard++)
                await Watch(0.02);
            d.BlinkIn(30);
            d.NextRestIs("peace");
            d.AdvancePose();
            // The pose is sampled at about 0, 0.3 and 0.8 s: peace must show in the first two
            // samples and be gone by the third, which brackets the 0.55 s named in the check.
            var quick = d.QuickPose && d.RestRole == "peace";
            await Watch(0.3);
            var peaceHeld = d.RestRole == "peace";
            await Watch(0.5);
            var restored = !d.QuickPose && d.RestRole != "peace";
            found.Add($"{d.Profile.Name} {quick}/{peaceHeld}/{d.RestRole}");
            sawAll &= quick && peaceHeld && restored;
        }
        // Dragging a companion drops its peace sign for good.
        var grabbed = withPeace.FirstOrDefault();
        var dropped = false;
        if (grabbed != null)
        {
            grabbed.NextRestIs("peace");
            grabbed.AdvancePose();
            grabbed.BeginDrag();
            grabbed.FinishDrag();
            // The role is read right after the drag ends, and it must already be neutral and still
            // be neutral 0.8 s later.
            var role = grabbed.RestRole;
            await Watch(0.8);
            dropped = !grabbed.QuickPose && role == "neutral" && grabbed.RestRole == "neutral";
        }
        check("a pack companion's wink and peace sign lasts 0.55 s, then the next resting pose follows; a drag drops it for good",
            sawAll && dropped, $"{string.Join("; ", found)}; dropped {dropped}");

        // — Settings › Movement shows and saves the two rhythms.
        app.ShowSettings();
        await Watch(1);
        // First throws if opening the settings did not produce a SettingsWindow.
        var settings = app.Windows.OfType<SettingsWindow>().First();
        var whereStroll = FindControl<ComboBox>("Where companions stroll");
        var travelSlider = FindControl<Slider>("How often companions stroll");
        var poseSlider = FindControl<Slider>("Pose changes: Off, Slow, Normal, Fast");
        var matchToStroll = FindControl<CheckBox>("Match poses to movement");
        // Scrolls the Movement controls into view so the screenshot taken below shows them.
        if (whereStroll != null) settings.ScrollToForTest(whereStroll);
        await Watch(0.4);
        // Defaults must be three location choices with "Beside the Companion Dock" selected, both
        // sliders at 0, and no "Match poses to movement" checkbox.
        var movementOrderGood = whereStroll?.Items.Count == 3
            && (((whereStroll.SelectedItem as ComboBoxItem)?.Content as string) == "Beside the Companion Dock"
                && travelSlider?.Value == 0 && poseSlider?.Value == 0 && matchToStroll == null);
        if (travelSlider != null) travelSlider.Value = 3;   // every 3 min
        // The check below expects a pose slider value of 2 to be stored as PoseFrequency 5.
        if (poseSlider != null) poseSlider.Value = 2;       // Normal
        if (whereStroll != null) whereStroll.SelectedIndex = 2;   // the entire bottom
        await Watch(0.3);
        var label = settings.EnumerateDescendants().OfType<TextBlock>().Select(t => t.Text)
                            .FirstOrDefault(t => t.StartsWith("Stroll every"));
        // The file text is searched for indented JSON with a space after each colon, so a compact
        // serializer layout would fail this test.
        var json = File.ReadAllText(Path.Combine(output, "settings", "settings.json"));
        save("51-settings-movement", new Window[] { settings });
        check("Settings › Movement shows where and how often companions stroll and change pose, and saves changes",
            movementOrderGood && app.State.TravelFrequency == 3 && app.State.PoseFrequency == 5
                  && app.State.Movement == MovementMode.EntireBottom
                  && label == "Stroll every: 3 min"
                  && json.Contains("\"Movement\": \"EntireBottom\"") && json.Contains("\"TravelFrequency\": 3"),
            $"{label}; {app.State.Movement}");
        // Restores the defaults; the final check expects BesideDock and a TravelFrequency of 0
        // after this.
        if (whereStroll != null) whereStroll.SelectedIndex = 1;
        if (travelSlider != null) travelSlider.Value = 0;
        if (poseSlider != null) poseSlider.Value = 0;
        settings.Close();

        // — After a rebuild with the robots only, every companion stands at home, still,
        // for the tours that follow.
        foreach (var profile in app.State.Companions) profile.Enabled = Characters.Find(profile.Name).Robot;
        // A rebuild with robots only, followed by a wait, leaves the later passes a settled set of
        // windows.
        app.RebuildCompanions();
        await Watch(1.5);
        // The X pattern fails for a companion with no saved home, so every undocked companion here
        // must have one. Torq must be back as the dock's resident.
        check("after a rebuild everyone stands at home again, movement off for the later tours",
            app.Companions.Where(c => c.Dock == null)
                .All(c => c.Profile.X is { } x && Near(c.Left, x, 0.5))
                  && app.State.TravelFrequency == 0 && app.State.Movement == MovementMode.BesideDock && app.Dock?.Resident?.Profile.Name == "Torq",
            string.Join(", ", app.Companions.Select(c => $"{c.Profile.Name} {c.Left:F0}/{c.Profile.X:F0}")));

        Task Watch(double seconds) => Wait(seconds);

        CompanionWindow Find(string name) => app.Companion(name)!;

        // One body length, as a stroll measures it: the visible body's width, at least 1.
        double BodyLength(CompanionWindow c) => Math.Max(1, c.Body.W * c.Width);

        // The visible body's left and right edges, in DIPs.
        (double, double) Bounds(CompanionWindow c) => (c.Left + c.Body.X * c.Width, c.Left + c.Body.MaxX * c.Width);

        // Waits, at most 10 s, until none of the companions is still walking.
        async Task RestAsync(params CompanionWindow[] walkers)
        {
            for (var i = 0; i < 200 && walkers.Any(c => c.IsWalking); i++)
                await Wait(0.05);
        }

        // Stands Astra one and a half body lengths short of the dock's edge on the side with room,
        // so a two-length stroll toward the dock reaches that edge.
        void RestAstra() => astra.Left = edge - stroll * BodyLength(astra) * 1.5;

        // Whether the companion's body overlaps the shown dock vertically, so that the dock is in
        // its way when it strolls beside it now.
        bool LevelWithDock(CompanionWindow c) =>
            dock is { IsVisible: true } && !dock.IsTucked
            && c.Top + c.Body.MaxY * c.Height > dock.Top && c.Top + c.Body.Y * c.Height < dock.Top + dock.Height;

        // Whether the companion's body is over the dock's span, side to side as well as up and down.
        bool PassesBehindDock(CompanionWindow c) =>
            LevelWithDock(c) && Bounds(c).Item1 < dock.Left + dock.Width && Bounds(c).Item2 > dock.Left;

        // Walks the four pack companions the given way at once and samples each while it walks: the
        // frames it shows, whether it is mirrored as its art's facing asks for that way, and the
        // way it went; the screenshot is taken about half a second in.
        Task<Dictionary<string, (int Frames, bool Mirrored, int Way)>> Report(int direction, string shot) =>
            SampleWalks(packs, direction, 200, shot, save);

        string PaceLine(KeyValuePair<string, (int Frames, bool Mirrored, int Way)> kv) =>
            $"{kv.Key} {kv.Value.Frames} frames, mirrored {kv.Value.Mirrored}, way {kv.Value.Way}";

        // The Settings control of the given type that a screen reader names so.
        T? FindControl<T>(string name) where T : FrameworkElement =>
            settings.EnumerateDescendants().OfType<T>()
                .FirstOrDefault(e => System.Windows.Automation.AutomationProperties.GetName(e) == name);
    }
}
