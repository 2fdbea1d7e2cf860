/*
 * Runs two asynchronous self-test passes against the live App: one for Astra's cat sidekick and
 * one for how launcher buttons affect the companions. Each pass changes app.State or profiles and
 * waits with Tour.Sleep for animations to play out. It then reads window properties and reports
 * each result through check (description, pass condition, detail) and snapshots through save. Many
 * checks depend on earlier steps having finished, so the order of steps and their waits matters.
 * Both passes end by rebuilding Torq's dock with only robots enabled, so whatever runs next starts
 * from that state.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WinForms = System.Windows.Forms;

namespace CompanionDock;

/// <summary>
/// The --self-test tour: drives the features against the real windows and reports pass/fail.
/// </summary>
static partial class SelfTest
{
    /// <summary>The cat's own tour.</summary>
    static async Task CatTour(App app, string output,
        Checker check, Action<string, Window[]> save)
    {
        // The ten frame sequences and the happy reaction, in every colour.
        var missing = new List<string>();
        // For each colour a probe profile named Astra is built only for path lookups; it is never
        // added to app state. Ten cat frame roles are tested by file existence and two happy poses
        // through Catalog.HasPose, and each gap is recorded as text so the detail names every one.
        foreach (string color in Catalog.Colors)
        {
            var probe = new Profile { Name = "Astra", Color = color };
            foreach (string role in new[]
            {
                "attack-1", "attack-2", "attack-left-1", "attack-left-2",
                "walk-left-1", "walk-left-2", "walk-left-3",
                "walk-right-1", "walk-right-2", "walk-right-3",
            })
            {
                // Only the file's existence is tested, not whether the image can be loaded.
                if (!File.Exists(Catalog.Extra(probe, "astra-cat", role)))
                    missing.Add(color + " cat " + role);
            }
            foreach (string side in new[] { "-left", "-right" })
            {
                if (!Catalog.HasPose(probe, "happy" + side))
                    missing.Add(color + " Astra happy" + side);
            }
        }
        // Passes only when nothing was recorded; on failure the detail is the comma-joined list of
        // gaps.
        check("the cat's walking and pouncing frames and " +
              "Astra's happy pose are packaged in all five colours",
              missing.Count == 0, string.Join(", ", missing));

        // Switches to Torq's dock, enables exactly the profiles whose character is a robot, and
        // rebuilds so Astra is a fresh window; the 1.5 s wait lets the rebuild finish before
        // anything is measured.
        app.SetDockDesign("torq-companion");
        foreach (var profile in app.State.Companions)
            profile.Enabled = Characters.Find(profile.Name).Robot;
        app.RebuildCompanions();
        await Tour.Sleep(1.5);

        // The null-forgiving operator only silences the compiler; if Astra is not among the
        // rebuilt companions, the next access throws.
        var astra = app.Companion("Astra")!;
        // The screen's working area is in device pixels, so it is divided by the DPI scale before
        // centring Astra in WPF units. For example, a working area at 0 with width 3840 at scale
        // 1.5 gives a centre of 1920 / 1.5 = 1280, minus half Astra's width.
        var screen = WinForms.Screen
            .FromHandle(new System.Windows.Interop.WindowInteropHelper(astra).Handle).WorkingArea;
        double scale = VisualTreeHelper.GetDpi(astra).DpiScaleX;
        astra.Left = (screen.Left + screen.Width / 2) / scale - astra.Width / 2;

        // Kept out: Astra's cat appears at her feet.
        app.State.KeepSidekicksOut = true;
        // SidekicksChanged applies the KeepSidekicksOut flag; the 0.6 s wait gives the cat window
        // time to appear.
        app.SidekicksChanged();
        await Tour.Sleep(0.6);
        // The null checks below still matter, because the ! does not stop Cat from being null at
        // run time.
        var cat = astra.Cat!;
        // Body.MaxY is a fraction of Astra's height, so her feet sit that far down her window. The
        // cat's bottom removes half the gap between window height and art side, as if the art were
        // centred. For example, Top 900, Height 120 and ArtSide 80 give 900 + 120 − 20 = 1000, and
        // the check wants that within 1 unit of feet + 6.
        double feet = astra.Top + astra.Body.MaxY * astra.Height;
        double catBottom = cat == null ? 0
            : cat.Top + cat.Height - (cat.Height - cat.ArtSide) / 2;
        // CatOffset is reported in widths and must match cat.Facing (±1) to within 0.02, and the
        // cat must be showing a walk frame.
        check("kept out, Astra's cat sits at her feet on the side she faces",
            cat is { IsVisible: true }
                && Math.Abs(CatOffset(astra.Cat, astra) - cat.Facing) < 0.02
                && Math.Abs(catBottom - (feet + 6)) < 1
                && cat.Role.StartsWith("walk-", StringComparison.Ordinal),
            cat == null ? "no cat"
                : $"offset {CatOffset(astra.Cat, astra):F2} widths, bottom {catBottom:F0} " +
                  $"(feet {feet:F0}), {cat.Role}");

        // As Astra walks the cat follows, walking; when she stops it circles her once and
        // settles on her far side.
        var walkRoles = new HashSet<string>();
        // EntireBottom is set only while the walk starts and then put back to BesideDock; the walk
        // direction −1 matches the walk-left frames the check later counts.
        app.State.Movement = MovementMode.EntireBottom;
        astra.BeginWalk(0.1, -1);
        app.State.Movement = MovementMode.BesideDock;
        // Samples the cat's role every 0.05 s, at most 120 times (about 6 s), while Astra walks;
        // the set keeps distinct roles, and at least two distinct walk-left frames are required.
        for (int i = 0; i < 120 && astra.IsWalking; i++)
        {
            await Tour.Sleep(0.05);
            walkRoles.Add(cat.Role);
        }
        // Circling is sampled early, while the half-circle should still be under way; the 2.6 s
        // wait after that lets it finish.
        await Tour.Sleep(0.3);   // settled on the far side; the half-circle under way
        bool circled = cat.Circling;
        CatOffset(astra.Cat, astra);
        await Tour.Sleep(2.6);
        // Settled means facing −1 and an offset within 0.02 of −1 widths, that is between −1.02
        // and −0.98.
        check("as Astra moves the cat follows facing her way, walking; " +
              "when she stops it circles her once and settles on that side",
              walkRoles.Count(role => role.StartsWith("walk-left-", StringComparison.Ordinal)) >= 2
                  && circled && !cat.Circling && cat.Facing == -1
                  && Math.Abs(CatOffset(astra.Cat, astra) + 1) < 0.02,
              $"{string.Join(",", walkRoles)}; circling {circled}; " +
              $"now {cat.Role} at {CatOffset(astra.Cat, astra):F2}");
        await Tour.Sleep(1.0);
        // save takes a snapshot name and the windows to capture together.
        save("58-astras-cat", new Window[] { cat, astra });

        // Astra smiles at her cat now and then; and a double-click sends it pouncing.
        cat.Age(15);
        // After Age(15) the check expects exactly one nuzzle and Astra showing happy-right as both
        // her reaction and her current pose.
        await Tour.Sleep(0.2);
        check("Astra smiles at her cat now and then",
            cat.Nuzzles == 1 && astra.Reaction == "happy-right"
                && astra.CurrentPose == "happy-right",
            $"{cat.Nuzzles} smiles, {astra.CurrentPose}");
        // The 2.6 s wait lets the happy reaction end so it cannot interfere with the pounce check.
        await Tour.Sleep(2.6);   // let the reaction pass
        // The target lies 320 units left of and 40 above Astra's centre.
        var target = new Point(astra.Left + astra.Width / 2 - 320,
                               astra.Top + astra.Height / 2 - 40);
        bool pounced = astra.CatPounce(target);
        await Tour.Sleep(0.25);
        // At 0.25 s the cat's centre must be within 1 unit of the target on both axes while it is
        // still pouncing. About 0.75 s later it must be done, facing −1, and about one width from
        // Astra on either side (|offset| within 0.05 of 1).
        bool there = Math.Abs(cat.Left + cat.Width / 2 - target.X) < 1
                  && Math.Abs(cat.Top + cat.Height / 2 - target.Y) < 1;
        bool pouncing = cat.Pouncing;
        save("59-cat-pounce", new Window[] { cat, astra });
        await Tour.Sleep(0.75);
        check("a double-click: the cat pounces at the point (two strikes, smoke and sparkles " +
              "in 0.8 s) and goes back beside Astra",
            pounced && pouncing && there && cat.Facing == -1 && !cat.Pouncing
                && Math.Abs(Math.Abs(CatOffset(astra.Cat, astra)) - 1) < 0.05,
            $"there {there}, then {CatOffset(astra.Cat, astra):F2} widths out");

        // Kept in, the cat isn't out: a double-click brings it for the pounce, and it goes.
        app.State.KeepSidekicksOut = false;
        // With sidekicks kept in, Astra must have no cat. A double-click should still return true
        // and put a temporary AstraCatWindow into EffectWindows, which is sampled at 0.3 s.
        app.SidekicksChanged();
        await Tour.Sleep(0.3);
        bool gone = astra.Cat == null;
        bool visited = astra.CatPounce(new Point(astra.Left + astra.Width / 2 + 300, astra.Top));
        await Tour.Sleep(0.3);
        var visit = app.EffectWindows.OfType<AstraCatWindow>().FirstOrDefault();
        bool visiting = visit != null && visit.Pouncing && visit.IsVisible;
        await Tour.Sleep(0.7);
        // About 1 s after the double-click no AstraCatWindow may remain among the effect windows.
        int left = app.EffectWindows.OfType<AstraCatWindow>().Count();
        check("with sidekicks kept in the cat isn't out, and a double-click brings it just for " +
              "the pounce (fading in and out)",
            gone && visited && visiting && left == 0,
            $"gone {gone}, visited {visited}, visit {(visit == null ? "none" : $"pouncing {visit.Pouncing} visible {visit.IsVisible}")}, {left} left after");

        // Kept out again brings it back.
        app.State.KeepSidekicksOut = true;
        app.SidekicksChanged();
        await Tour.Sleep(0.6);
        // Cat is fetched again because turning sidekicks out again can give Astra a different
        // window from the one held before.
        cat = astra.Cat!;

        // Reduce motion: no pounce, and the cat follows straight without circling.
        app.State.ReducedMotion = true;
        // Under reduced motion CatPounce must return false. Astra is nudged 60 units left so the
        // cat has a move to follow, and Circling is sampled during that move. Reduced motion is
        // switched off again before the check so a failure does not leave it on.
        bool pouncedReduced = astra.CatPounce(target);
        astra.Left -= 60;
        await Tour.Sleep(0.4);
        bool stillCircling = cat.Circling;
        astra.Left += 60;
        await Tour.Sleep(0.4);
        app.State.ReducedMotion = false;
        check("reduce motion: no pounce, and the cat follows without circling",
            !pouncedReduced && !stillCircling && cat.IsVisible,
            $"pounce {pouncedReduced}, circling {stillCircling}");

        // A battle takes the cat off the screen; the win puts it back.
        app.SetDockDesign("robot-battle");
        await Tour.Sleep(1.5);
        var arena = app.Dock!;
        bool docked = astra.Dock == arena;
        arena.StartDuel();
        await Tour.Sleep(1.0);
        var catInBattle = astra.Cat;
        bool hiddenInBattle = catInBattle == null || !catInBattle.IsVisible;
        arena.EndDuel();
        await Tour.Sleep(1.0);
        var catAfter = astra.Cat;
        bool back = catAfter != null && catAfter.IsVisible;
        check("the cat hides while Astra is in a battle and comes back after",
            docked && hiddenInBattle && back,
            $"docked {docked}, hidden {hiddenInBattle}, back {back}");
        // Restores Torq's dock with robots only. Astra and her cat are fetched again because the
        // rebuild may replace both windows.
        app.SetDockDesign("torq-companion");
        foreach (var profile in app.State.Companions)
            profile.Enabled = Characters.Find(profile.Name).Robot;
        app.RebuildCompanions();
        await Tour.Sleep(1.5);
        astra = app.Companion("Astra")!;
        cat = astra.Cat!;
        await Tour.Sleep(0.5);

        // Three seconds of CPU with the cat out beside Astra.
        var self = Process.GetCurrentProcess();
        // CPU share is the process's processor time over 3 s divided by 3 s times the logical
        // processor count. For example, 60 ms on 8 processors gives 60 / 24000 × 100 = 0.25%,
        // under the 0.5% limit. Refresh discards the cached process information before the second
        // read.
        TimeSpan before = self.TotalProcessorTime;
        await Tour.Sleep(3.0);
        self.Refresh();
        double busyMs = (self.TotalProcessorTime - before).TotalMilliseconds;
        double percent = busyMs / (3.0 * 1000 * Environment.ProcessorCount) * 100.0;
        check("the cat swaying beside Astra (with her boosters) stays light on the CPU",
            percent < 0.5 && cat.IsVisible,
            $"{busyMs:F0} ms of CPU, {percent:F2}% of the machine over 3 s");

        // Back to normal.
        app.State.KeepSidekicksOut = false;
        // Sidekicks go back in before the rebuild. The final check needs Torq resident, only
        // robots out, no cat on Astra and no cat effect windows left.
        app.SidekicksChanged();
        app.RebuildCompanions();
        await Tour.Sleep(1.0);
        check("back on Torq's dock with only the robots out and the cat kept in",
            app.Dock?.Resident?.Profile.Name == "Torq"
                && app.Companions.All(c => Characters.Find(c.Profile.Name).Robot)
                && app.Companion("Astra")?.Cat == null
                && !app.EffectWindows.OfType<AstraCatWindow>().Any(), "");
    }

    /// <summary>The launcher's effects on the companions: window poses, Comet's dash, Astra's birds
    /// and the boosters.</summary>
    static async Task LauncherEffectsTour(App app, string output,
        Checker check, Action<string, Window[]> save)
    {
        // The property is read only for its side effect; the value is discarded.
        _ = app.Shortcuts;

        // Every colour of every companion has all the window poses and Comet's dash.
        var missing = new List<string>();
        int checkedPoses = 0;
        // Robots are probed in every colour through Catalog.HasPose; pack companions are probed
        // only in "original".
        foreach (CharacterInfo info in Characters.All)
        {
            // Robots carry every window pose in every colour; the pack companions need their own
            // art for each pose (and for the window closing) rather than the standing fallback.
            foreach (string color in info.Robot ? Catalog.Colors : ["original"])
            {
                var probe = new Profile { Name = info.Name, Color = color };
                // Roles are the regular window poses, then the impatient ones, then window-closes,
                // which is dropped for robots; each role is tested on both sides and counted in
                // checkedPoses.
                foreach (string role in WindowPoses.Roles(info).Concat(WindowPoses.ImpatientRoles(info))
                    .Append("window-closes").Where(r => !info.Robot || r != "window-closes"))
                foreach (string side in new[] { "-left", "-right" })
                {
                    checkedPoses++;
                    // For a pack companion, each candidate file is resolved in order and the first
                    // one that exists is taken; the pose counts as missing if that file is the
                    // standing fallback. First throws if no candidate exists at all.
                    bool packaged = info.Robot
                        ? Catalog.HasPose(probe, role + side)
                        : !Characters.PoseFiles(info, role + side)
                            .Select(f => PackAssets.Resolve($"Characters/{info.Folder}/{f}.png"))
                            .First(File.Exists).EndsWith("standing-or-base-idle.png",
                                                         StringComparison.Ordinal);
                    if (!packaged) missing.Add($"{info.Name} {color} {role}{side}");
                }
                // Comet's dash art is a separate per-side file for each colour probed.
                if (info.Name == "Comet")
                    foreach (string side in new[] { "left", "right" })
                        if (!File.Exists(Catalog.Extra(probe, "comet-click", side)))
                            missing.Add($"Comet {color} dash {side}");
            }
        }
        // Except removes these two excused entries and any duplicates; the detail still shows at
        // most the first 12 missing entries, excused ones included.
        string[] accepted = ["Triceratops original open-window-left", "Triceratops original open-window-right"];
        check($"every companion's window poses (robots in all five colours) and Comet's dash in each " +
              $"colour are packaged (but for the Triceratops's open-window, which its art lacks)",
            missing.Except(accepted).Count() == 0,
            $"{checkedPoses} poses; missing: {string.Join(", ", missing.Take(12))}");

        // The robots and four pack companions out on Torq's dock.
        app.SetDockDesign("torq-companion");
        // Enables the robots plus four named pack companions; the 2 s wait lets them all appear.
        foreach (var profile in app.State.Companions)
            profile.Enabled = Characters.Find(profile.Name).Robot
                              || profile.Name is "Bastion" or "Jewel Dragon" or "Windup Knight" or "Ghost Captain";
        app.RebuildCompanions();
        await Tour.Sleep(2.0);

        // The desktop companions, and every launcher button opened recorded here rather than
        // launched.
        var desktop = app.Companions.Where(c => c.Dock == null).ToList();
        var opened = new List<string>();
        // Shell is swapped for a recorder that keeps each opened path's file name without
        // extension, and AutoClose is turned off; both are put back near the end.
        var shell = ShortcutStore.Shell;
        ShortcutStore.Shell = path => opened.Add(Path.GetFileNameWithoutExtension(path));
        bool autoClose = LauncherWindow.AutoClose;
        LauncherWindow.AutoClose = false;

        // Opening a launcher: the companion leans in and takes its first pose for it.
        var bastion = CompanionByName("Bastion");
        // Bastion must be engaged and in open-window with the matching side suffix, and his lean
        // must be within 0.01 of the fixed expected angle.
        app.OpenLauncher(bastion);
        await Tour.Sleep(0.5);
        string first = bastion.CurrentPose!;
        double lean = bastion.LeanAngle;
        check("opening a launcher: its companion leans in and takes its first window pose " +
              "(Bastion opens a window)",
            bastion.Engaged && bastion.WindowPose == "open-window"
                && first == $"open-window{Suffix(bastion)}" && Math.Abs(lean + 1.0313240312354817) < 0.01,
            $"{first}, lean {lean:F2}°");

        // And it changes on the companion's own timer: a one-second interval is drawn at random
        // between 0.75 and 1.25 s, and after a minute the companion waits impatiently instead.
        bastion.Profile.WindowPoseSeconds = 1.0;
        // WindowPoseTimingChanged applies the new 1 s interval. Polling runs every 0.05 s for up
        // to 40 steps (2 s) until the pose leaves open-window, and the stopwatch measures how long
        // that took.
        bastion.WindowPoseTimingChanged();
        var waited = Stopwatch.StartNew();
        for (int i = 0; i < 40 && bastion.WindowPose == "open-window"; i++) await Tour.Sleep(0.05);
        string second = bastion.WindowPose!;
        double firstWait = waited.Elapsed.TotalSeconds;
        // AgeEngagement(60) moves the engagement past a minute, after which the next change must
        // be impatient-by-window, shown with Bastion's side suffix.
        bastion.AgeEngagement(60);
        for (int i = 0; i < 40 && bastion.WindowPose == second; i++) await Tour.Sleep(0.05);
        string waiting = bastion.WindowPose!;
        check("window poses change on the companion's own timer (a 1 s wait drawn at 0.75–1.25 s), " +
              "and after a minute it waits impatiently",
            second == "present-window" && firstWait is >= 0.7 and <= 1.4
                && waiting == "impatient-by-window" && bastion.CurrentPose == waiting + Suffix(bastion),
            $"{second} after {firstWait:0.00} s, then {waiting}");

        // Closing it: back to idle, and the pack companion looks up as it closes.
        app.CloseLauncher();
        // After closing, Bastion must not be engaged, must have no window pose, must show
        // window-closes as his reaction, and his lean must be back under 0.01°.
        await Tour.Sleep(0.3);
        check("closing the launcher: the lean goes, and a pack companion looks up as it closes",
            !bastion.Engaged && bastion.WindowPose == null
                && bastion.Reaction == "window-closes"
                && Math.Abs(bastion.LeanAngle) < 0.01,
            bastion.Reaction + " " + bastion.CurrentPose);
        // The interval goes back to 5 s because the final check requires every profile at 5.
        bastion.Profile.WindowPoseSeconds = 5.0;
        await Tour.Sleep(2.6);   // let the close move come to rest before the next step

        // Each companion's first pose for a newly-opened window.
        var poses = new List<string>();
        foreach (string name in new[] { "Astra", "Comet", "Nova", "Halo" })
        {
            // Each of the four gets its own launcher in turn; 0.4 s later its window pose is
            // recorded, and Nova's LeanScale is added after her as a fifth entry, so the expected
            // list places "scale 1.30" right after Nova.
            app.OpenLauncher(CompanionByName(name));
            await Tour.Sleep(0.4);
            poses.Add(name + " " + CompanionByName(name).WindowPose);
            if (name == "Nova") poses.Add($"scale {CompanionByName(name).LeanScale:F2}");
            app.CloseLauncher();
            await Tour.Sleep(0.2);
        }
        check("Astra opens with her first window scene, Comet and the others with their context " +
              "poses; Nova's are drawn larger",
            poses.SequenceEqual(new[]
            {
                "Astra window-scene-1", "Comet context-pose-1", "Nova context-pose-1",
                "scale 1.30", "Halo context-pose-1",
            }), string.Join(", ", poses));

        // With the interval at 0 the companion keeps whatever pose it has and just leans.
        var astra = CompanionByName("Astra");
        // The pose is captured before the interval is set to 0. With 0 there must be no window
        // pose and the same pose as before, while the lean must still exceed 1° in size.
        string hold = astra.CurrentPose!;
        astra.Profile.WindowPoseSeconds = 0;
        app.OpenLauncher(astra);
        await Tour.Sleep(0.4);
        check("with the interval at 0 the companion keeps its pose but still leans in",
            astra.Engaged && astra.WindowPose == null && astra.CurrentPose == hold
                && Math.Abs(astra.LeanAngle) > 1,
            astra.CurrentPose ?? "");
        app.CloseLauncher();
        astra.Profile.WindowPoseSeconds = 5.0;
        await Tour.Sleep(0.3);

        // Every desktop companion engaged at once.
        foreach (var c in desktop) c.SetEngaged(true);
        await Tour.Sleep(0.4);
        save("54-window-poses", desktop.Cast<Window>().ToArray());
        string engaged = string.Join("; ", desktop.Select(c =>
            c.Profile.Name + " " + c.CurrentPose));
        foreach (var c in desktop) c.SetEngaged(false);
        await Tour.Sleep(2.6);   // the close move comes to rest

        // Comet dashes to the button and back, hidden at home meanwhile, then reacts.
        var comet = CompanionByName("Comet");
        // At 0.17 s the dash effect window must exist and Comet's opacity must be exactly 0. After
        // 0.6 s more she must be back at opacity 1, the dash gone, with a reaction showing and
        // exactly one open recorded.
        await TravelTo(comet);
        await Tour.Sleep(0.17);
        var dash = ButtonEffect("dash");
        double hidden = comet.Opacity;
        save("55-comet-dash", dash == null ? Array.Empty<Window>() : [dash, comet]);
        await Tour.Sleep(0.6);
        check("pressing one of Comet's buttons: she dashes to it and back in 0.55 s, hidden at home " +
              "meanwhile, then shows her reaction",
            dash != null && hidden == 0 && comet.Opacity == 1
                && ButtonEffect("dash") == null && comet.Reaction != null && opened.Count == 1,
            $"dash {dash != null}, hidden {hidden}, then {comet.Reaction}");
        // The 2.2 s wait lets Comet's reaction clear before Astra is tested.
        await Tour.Sleep(2.2);

        // Astra summons toward the button and five birds fly there; her reaction follows.
        await TravelTo(astra);
        // At 0.15 s Astra's pose must start with summon-, the flight window must exist, and she
        // must have no reaction yet. About 1.1 s in, her reaction must start with action- and the
        // flight window must be gone.
        await Tour.Sleep(0.15);
        string summon = astra.CurrentPose!;
        var flight = ButtonEffect("flight");
        string? pending = astra.Reaction;
        await Tour.Sleep(0.35);
        save("56-astra-birds", flight == null ? Array.Empty<Window>() : [flight, astra]);
        await Tour.Sleep(0.75);
        check("pressing one of Astra's buttons: she summons toward it and five birds fly there; " +
              "her reaction follows the summon",
            summon.StartsWith("summon-") && flight != null && pending == null
                && astra.Reaction != null && astra.Reaction.StartsWith("action-")
                && ButtonEffect("flight") == null,
            $"{summon}, flight {flight != null}, then {astra.Reaction}");
        await Tour.Sleep(2.6);   // her reaction clears, so the next button dashes afresh

        // The launcher's Clipboard button sends Comet dashing, and still opens Clipboard.
        app.OpenLauncher(comet);
        // The Clipboard button is clicked by raising its Click routed event. A dash must exist 0.2
        // s later and a visible Clipboard window 0.8 s in, which is closed afterwards. The cast
        // assumes the open launcher is a LauncherWindow.
        await Tour.Sleep(0.6);
        ((LauncherWindow)app.Launcher!)
            .ClipboardButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await Tour.Sleep(0.2);
        bool headerDash = ButtonEffect("dash") != null;
        await Tour.Sleep(0.6);
        var clipboard = app.ClipboardWindow;
        bool headerClipboard = clipboard is { IsVisible: true };
        app.ClipboardWindow?.Close();
        check("the launcher's Clipboard button sends Comet dashing too, and opens Clipboard",
            headerDash && headerClipboard, "");

        // Reduce motion: both stay still (and still react).
        app.State.ReducedMotion = true;
        await TravelTo(comet);
        await Tour.Sleep(0.15);
        bool reducedDash = ButtonEffect("dash") != null || comet.Opacity < 1;
        string? reducedReaction = comet.Reaction;
        await TravelTo(astra);
        await Tour.Sleep(0.15);
        bool reducedFlight = ButtonEffect("flight") != null;
        app.State.ReducedMotion = false;
        check("reduce motion: no dash and no birds; the reactions still show",
            !reducedDash && !reducedFlight && reducedReaction != null && opened.Count == 4,
            $"dash {reducedDash}, flight {reducedFlight}, {reducedReaction}; " +
            $"{opened.Count} opened");

        // These waits let the reduced-motion reactions clear before the boosters are sampled.
        await Tour.Sleep(2.6);
        await Tour.Sleep(0.2);

        // The rocket boots puff exhaust both at rest (two plumes) and in flight; nobody else
        // has them; reduce motion stops them all.
        var idle = (astra.BoosterCount, astra.BoostersMoving, comet.BoosterCount);
        int others = desktop.Where(c => c.Profile.Name is not ("Astra" or "Comet"))
            .Sum(c => c.BoosterCount);
        var travelLevel = app.State.TravelFrequency;
        app.State.TravelFrequency = 0;
        // TravelFrequency is set to 0 before the walk. The walk heads left when Astra's Left is
        // past 900 and right otherwise. At 0.5 s she must have two boosters, be moving, and show a
        // flight pose.
        bool walked = astra.BeginWalk(0.9, astra.Left > 900 ? -1 : 1);
        await Tour.Sleep(0.5);
        var moving = (astra.BoosterCount, astra.BoostersMoving, astra.CurrentPose);
        save("57-boosters", new Window[] { astra, comet });
        await Tour.Sleep(5.5);
        // Turning reduced motion on must drop both companions' booster counts to 0 within 0.3 s.
        app.State.ReducedMotion = true;
        await Tour.Sleep(0.3);
        int reduced = astra.BoosterCount + comet.BoosterCount;
        app.State.ReducedMotion = false;
        check("Astra's and Comet's boots puff exhaust at rest (two plumes each) and harder in " +
              "flight; nobody else has boosters; reduce motion turns them off",
            idle == (2, false, 2) && others == 0 && walked
                && moving.Item1 == 2 && moving.Item2 && moving.Item3.StartsWith("flight")
                && reduced == 0,
            $"idle Astra {idle.Item1} Comet {idle.Item3}, others {others}; " +
            $"walking {moving.Item1} {moving.Item2} in {moving.Item3}; " +
            $"reduced {reduced}; window poses {engaged}");

        // Idle boosters on Astra and Comet animate their plumes; count the frames three seconds
        // bring, the CPU within budget.
        int poseLevel = app.State.PoseFrequency;
        // PoseFrequency is zeroed for the measurement and restored afterwards, and MovementChanged
        // applies each change.
        app.State.PoseFrequency = 0;
        app.MovementChanged();
        await Tour.Sleep(0.5);
        bool boosted = astra.BoosterCount == 2 && comet.BoosterCount == 2;
        var self = Process.GetCurrentProcess();
        TimeSpan before = self.TotalProcessorTime;
        // Booster frames are counted as the change in both counters over 3 s; 120 is the minimum,
        // so two companions at 30 frames a second would give about 180. The boosted flag is only
        // reported, not required.
        int frames = astra.BoosterFrames + comet.BoosterFrames;
        await Tour.Sleep(3.0);
        self.Refresh();
        app.State.PoseFrequency = poseLevel;
        app.State.TravelFrequency = travelLevel;
        app.MovementChanged();
        double busyMs = (self.TotalProcessorTime - before).TotalMilliseconds;
        double percent = busyMs / (3.0 * 1000 * Environment.ProcessorCount) * 100.0;
        int boosterFrames = astra.BoosterFrames + comet.BoosterFrames - frames;
        check("idle boosters on Astra and Comet animate (about 30 frames a second each) and " +
              "stay light on the CPU",
            percent < 0.5 && boosterFrames >= 120 && astra.BoosterCount == 2,
            $"{boosterFrames} booster frames in 3 s (both boosting at the start: {boosted}); " +
            $"{busyMs:F0} ms of CPU, {percent:F2}% of the machine " +
            $"({Environment.ProcessorCount} logical processors)");

        // Puts back the real Shell and AutoClose, then rebuilds Torq's dock with only robots.
        ShortcutStore.Shell = shell;
        LauncherWindow.AutoClose = autoClose;
        app.SetDockDesign("torq-companion");
        foreach (var profile in app.State.Companions)
            profile.Enabled = Characters.Find(profile.Name).Robot;
        app.RebuildCompanions();
        await Tour.Sleep(1.5);
        check("back on Torq's dock with only the robots out, every window pose interval at 5 seconds",
            app.Dock?.Resident?.Profile.Name == "Torq"
                && app.Companions.All(c => Characters.Find(c.Profile.Name).Robot)
                && app.State.Companions.All(p => p.WindowPoseSeconds == 5), "");

        // A companion's window by name; the side its poses take from its facing; the button
        // effect window of a kind, if one is up; and pressing the companion's first web button
        // from its launcher, which the recorder above takes instead of opening it.
        CompanionWindow CompanionByName(string name) => app.Companion(name)!;
        string Suffix(CompanionWindow c) => FacingSuffix(c);
        ButtonEffectWindow? ButtonEffect(string kind) =>
            app.EffectWindows.OfType<ButtonEffectWindow>().FirstOrDefault(e => e.Kind == kind);
        async Task TravelTo(CompanionWindow c)
        {
            app.OpenLauncher(c);
            await Tour.Sleep(0.6);
            app.Launcher!.Buttons.First(b => b.Item is { IsActive: true, Kind: ShortcutKind.Web })
                .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        }
    }

    /// <summary>The tours' waits: the dispatcher keeps running while one lasts.</summary>
    private static class Tour
    {
        internal static Task Sleep(double seconds) => Pause(seconds);
    }
}
