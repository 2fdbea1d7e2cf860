/*
 * Nested helper objects for SelfTest carry the state that one check needs and expose it as
 * predicates, describers and async watchers for the polling helpers. Their public fields start
 * unset, and the caller must fill them before any member reads them. Each watcher snapshots
 * counters, starts an action such as a toy click or a walk, samples poses or images at a fixed
 * interval and saves a screenshot on one fixed sample. It then waits for the action to end and
 * returns the counter deltas. Most placement checks compare values exactly, and the others use a
 * stated tolerance through Close or Near.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CompanionDock;

static partial class SelfTest
{
    /// <summary>
    /// Holds the shortcut label and removed shortcut under test; buttons are matched by label text
    /// or by shortcut Id.
    /// </summary>
    private sealed class ShortcutChecks
    {
        public string assigned;
        public Shortcut gone;
        public List<Button> controls;
        internal bool IsOtherLabel(ShortcutButton b)
        {
            return b.Label != assigned;
        }

        /// <summary>
        /// A button with no Item yields a null Id, so it counts as "other" whenever gone.Id is not
        /// null.
        /// </summary>
        internal bool IsOtherItem(ShortcutButton b)
        {
            return b.Item?.Id != gone.Id;
        }

        internal bool IsGone(Shortcut s)
        {
            return s.Id == gone.Id;
        }

        internal bool HasControl(string n)
        {
            return controls.Any(c => Name(c) == n);
        }
    }

    /// <summary>
    /// Shared state for the landing checks; seatedAt, desk and spots are snapshots taken before an
    /// action and compared with the live windows afterwards.
    /// </summary>
    private sealed class LandingChecks
    {
        public App app;
        public Stopwatch started;
        public CompanionWindow halo;
        public Dictionary<CompanionWindow, (double, double, double)> seatedAt;
        public CompanionWindow torq;
        public CompanionWindow witch;
        public CompanionWindow ghost;
        public Stopwatch putDown;
        public int lastStage;
        public List<string> trace;
        public double? settledAt;
        public DockWindow arena;
        public List<CompanionWindow> walkers;
        public Dictionary<CompanionWindow, int> desk;
        public Dictionary<CompanionWindow, (double, double, double)> spots;
        public DockWindow harvest;
        internal Profile ProfileOf(string name)
        {
            return app.State.Companions.First(p => p.Name == name);
        }

        internal bool HasLanding(CharacterInfo c)
        {
            return Catalog.HasLanding(ProfileOf(c.Name));
        }

        /// <summary>
        /// Both waits measure from the started stopwatch, so the caller must start it before
        /// polling.
        /// </summary>
        internal bool PastShortWait()
        {
            return started.Elapsed.TotalSeconds >= 0.4;
        }

        internal bool PastLongWait()
        {
            return started.Elapsed.TotalSeconds >= 1.6;
        }

        internal bool HaloSettled()
        {
            return halo.LandingStage == 0 && !halo.IsReacting;
        }

        /// <summary>
        /// Compares left, top and width exactly with the snapshot, so any sub-pixel drift fails; a
        /// window missing from seatedAt throws KeyNotFoundException.
        /// </summary>
        internal bool StillSeated(CompanionWindow w)
        {
            var (l, t, wd) = Geometry(w);
            var (al, at, aw) = seatedAt[w];
            return l == al && t == at && wd == aw;
        }

        internal bool PairSettled()
        {
            return torq.LandingStage == 0 && witch.LandingStage == 0;
        }

        /// <summary>
        /// Appends each stage change to trace as "stage@seconds" and then waits a fixed span past
        /// the first time stage 5 is seen. For example, with a Duration of 1.5 it returns true from
        /// 0.54 + 0.04 = 0.58 s after that moment.
        /// </summary>
        internal bool GhostSettled()
        {
            var now = ghost.LandingStage;
            var at = putDown.Elapsed.TotalSeconds;
            if (now != lastStage)
            {
                trace.Add($"{now}@{at:F2}");
                lastStage = now;
            }

            // ??= keeps the first stage-5 time, so later readings of stage 5 do not push the
            // deadline back.
            if (now == 5) settledAt ??= at;
            return settledAt is { } s
                && at >= s
                + (Landing.Duration
                - 0.18
                - 0.78)
                + .04;
        }

        internal bool GhostIdle()
        {
            return ghost.LandingStage == 0 && !ghost.IsReacting;
        }

        internal bool ArenaSettled()
        {
            return arena.SeatWindows.All(w => w.LandingStage == 0);
        }

        internal CompanionWindow CompanionNamed(string n)
        {
            return app.Companion(n);
        }

        internal bool WalkersSettled()
        {
            return walkers.All(w => w.LandingStage == 0 && !w.IsReacting);
        }

        /// <summary>
        /// Fails only when the window has landed exactly once since the desk snapshot, is back on
        /// its recorded spot and still shows its LandingRest pose; every other landing count or
        /// position passes.
        /// </summary>
        internal bool LandedCleanly(CompanionWindow w)
        {
            if (w.Landings == desk[w] + 1)
            {
                var (l, t, wd) = Geometry(w);
                var (al, at, aw) = spots[w];
                if (l == al && t == at && wd == aw)
                    return w.CurrentPose != w.LandingRest;
            }

            return true;
        }

        /// <summary>
        /// The landing count is relative to the desk snapshot, so it matches the count that
        /// LandedCleanly tests.
        /// </summary>
        internal string Describe(CompanionWindow w)
        {
            return $"{w.Profile.Name} ({w.Landings - desk[w]} landings, pose {w.CurrentPose}/{w.LandingRest})";
        }

        internal bool HarvestSettled()
        {
            return harvest.SeatWindows.All(w => w.LandingStage == 0);
        }
    }

    private sealed class SizeChecks
    {
        public Settings loaded;
        public DockWindow dock;
        public DockWindow arena;
        public double sharedSize;
        internal bool DockSizeDefault(CharacterInfo c)
        {
            // Both SizeFor overloads must give exactly .6, including the one called with true.
            return loaded.Dock.SizeFor(c.Name) == .6 && loaded.Dock.SizeFor(c.Name, true) == .6;
        }

        internal bool DesktopSizeDefault(Profile p)
        {
            // Passes only when the profile has no size of its own and the desktop size worked out
            // from the loaded global size is exactly 190.
            return p.Size == null && CompanionSize.Desktop(p.Size, loaded.Size) == 190;
        }

        internal double ResidentHeight(CompanionWindow w, double scale)
        {
            // The factor that ResidentSize returns is multiplied by the body's height fraction,
            // which gives the visible body height rather than the window height.
            return DockDesign.ResidentSize(dock.Scale, scale, w.Body, w.Profile.Name) * w.Body.H;
        }

        internal bool StayedPut((string, (double, double, double)) o)
        {
            // First throws if no seat window carries the recorded name, so every name in the tuple
            // must be seated in arena.
            var (l, t, wd) = Geometry(arena.SeatWindows.First(w => w.Profile.Name == o.Item1));
            var (al, at, aw) = o.Item2;
            return l == al && t == at && wd == aw;
        }

        internal bool OnRightSide(CompanionWindow w)
        {
            return arena.SideOf(w) == 1;
        }

        internal bool SharesSize(CompanionWindow c)
        {
            // Allows half a unit of difference from the shared width.
            return Near(c.Width, sharedSize, .5);
        }
    }

    private sealed class HeaderMatch
    {
        public string header;
        internal bool HasHeader(MenuItem i)
        {
            // Headers that are not strings become null through "as", so they never match a
            // non-null header.
            return i.Header as string == header;
        }
    }

    private sealed class DanceChecks
    {
        public List<(string, string)> opened;
        public List<CompanionWindow> dancers;
        public DockWindow dock;
        public Action<string, Window[]> save;
        public Dictionary<string, List<string>> still;
        public HashSet<string> newCrews;
        internal void RecordOpened(string k, string t)
        {
            opened.Add((k, t));
        }

        /// <summary>
        /// Returns the poses seen, whether Astra and Comet stayed in step, new group dances started
        /// on the dock, new group dances summed over the dancers, and how many samples had them one
        /// step apart. It takes 26 samples at 0.1 s, about 2.6 s, after the boombox visit becomes
        /// interactive.
        /// </summary>
        internal async Task<(Dictionary<string, List<string>>, bool, int, int, int)> WatchDance(string shot)
        {
            var before = dancers.Sum(w => w.GroupDances);
            var groups = dock.GroupDancesStarted;
            dock.ClickToy(DockRegion.Boombox);
            await SelfTest.Until(() => dock.Visit is { Interacted: true }, 4);
            var seen = dancers.ToDictionary(w => w.Profile.Name, _ => new List<string>());
            var inStep = true;
            var ahead = 0;
            var wasAhead = false;
            for (var i = 0; i < 26; i++)
            {
                foreach (var w in dancers)
                {
                    var p = w.CurrentPose;
                    // Consecutive duplicates only, so a move that returns to
                    // an earlier pose still counts as a new move.
                    if (seen[w.Profile.Name].LastOrDefault() != p) seen[w.Profile.Name].Add(p);
                }

                var astra = dancers.FirstOrDefault(w => w.Profile.Name == "Astra");
                var comet = dancers.FirstOrDefault(w => w.Profile.Name == "Comet");
                // The lead is the gap between the two dancers' music-pose numbers (MusicRank); it
                // stays 0 if either dancer is absent or either pose has a negative number.
                var lead = astra != null && comet != null && SelfTest.MusicRank(astra.CurrentPose) >= 0
                    && SelfTest.MusicRank(comet.CurrentPose) >= 0
                        ? Math.Abs(SelfTest.MusicRank(astra.CurrentPose) - SelfTest.MusicRank(comet.CurrentPose))
                        : 0;
                // A gap of 2 or more fails at once, and a gap of 1 fails only on two samples in a
                // row. For example, gaps 0,1,0,1 stay in step with ahead = 2, while gaps 1,1 do
                // not.
                if (lead > 1 || lead == 1 && wasAhead) inStep = false;
                wasAhead = lead == 1;
                if (wasAhead) ahead++;
                // The screenshot is taken on the ninth sample with no extra windows.
                if (i == 8) save(shot, Array.Empty<Window>());
                await SelfTest.Delay(0.1);
            }

            await SelfTest.Until(() => dock.Visit == null, 6);
            return (seen, inStep, dock.GroupDancesStarted - groups,
                dancers.Sum(w => w.GroupDances) - before, ahead);
        }

        internal bool SeenOnce(string n)
        {
            return SelfTest.Unique(still, n) == 1;
        }

        /// <summary>
        /// The crew name is the text before the last space, so m must contain a space or the range
        /// throws ArgumentOutOfRangeException.
        /// </summary>
        internal bool IsOldCrew(string m)
        {
            return !newCrews.Contains(m[..m.LastIndexOf(' ')]);
        }

        internal bool IsNewCrew(string m)
        {
            return newCrews.Contains(m[..m.LastIndexOf(' ')]);
        }
    }

    private sealed class PoseChecks
    {
        public Profile profile;
        /// <summary>
        /// A pose counts only if both its "-right" and "-left" variants exist.
        /// </summary>
        internal bool HasBothSides(string x)
        {
            return Catalog.HasPose(profile, $"{x}-right")
                && Catalog.HasPose(profile, $"{x}-left");
        }

        internal ImageSource RightPose(string x)
        {
            return Catalog.Pose(profile, $"{x}-right", 100).Image;
        }
    }

    private sealed class VisitChecks
    {
        public App app;
        public List<CompanionWindow> packs;
        public Action<string, Window[]> save;
        public Dictionary<string, (int, bool, int)> rightWalk;
        public List<(string, string)> opened;
        public List<CompanionWindow> dancers;
        public DockWindow stage;
        public string firstVisitor;
        public string secondVisitor;
        public List<CharacterInfo> sea;
        internal CompanionWindow CompanionNamed(string n)
        {
            return app.Companion(n);
        }

        /// <summary>
        /// Walks each companion in the given direction and returns, per name, the number of
        /// distinct frames shown, whether the mirroring matched the facing on every sample, and the
        /// facing read just after the walk began.
        /// </summary>
        internal async Task<Dictionary<string, (int, bool, int)>> WatchWalk(int direction, string shot)
        {
            var seen = packs.ToDictionary(c => c.Profile.Name, _ => new HashSet<ImageSource>());
            var mirror = packs.ToDictionary(c => c.Profile.Name, _ => true);
            var way = new Dictionary<string, int>();
            foreach (var c in packs)
            {
                // Facing is read right after BeginWalk, so it records the direction the walk
                // actually took.
                c.BeginWalk(roll: .1, direction: direction);
                way[c.Profile.Name] = c.Facing;
            }

            for (var i = 0; i < 60; i++)
            {
                await SelfTest.Pause(.04);
                foreach (var c in packs.Where(c => c.IsWalking))
                {
                    if (c.Shown is { } p) seen[c.Profile.Name].Add(p);
                    // The < binds tighter than !=, so this compares WalkMirrored with "facing is
                    // left"; one mismatch marks that companion false for the rest of the watch.
                    if (c.WalkMirrored != way[c.Profile.Name] < 0) mirror[c.Profile.Name] = false;
                }

                // The screenshot includes the companion windows because they sit outside the dock.
                if (i == 20) save(shot, packs.Cast<Window>().ToArray());
            }

            // Let the walk end before changing ways again.
            for (var i = 0; i < 200 && packs.Any(c => c.IsWalking); i++) await SelfTest.Pause(.05);
            // The settling loop above waits at most 200 × 0.05 = 10 s, and the results are
            // returned even if a walk is still running.
            return packs.ToDictionary(c => c.Profile.Name, c => (seen[c.Profile.Name].Count, mirror[c.Profile.Name], way[c.Profile.Name]));
        }

        internal string DescribeWalk(KeyValuePair<string, (int, bool, int)> kv)
        {
            // Prints the left-walk numbers against the right-walk ones, so rightWalk must already
            // hold every key.
            return $"{kv.Key} {kv.Value.Item1}/{rightWalk[kv.Key].Item1} frames, mirror {kv.Value.Item2}/{rightWalk[kv.Key].Item2}";
        }

        /// <summary>
        /// Switches the dock design, lets it settle for 1.5 s, then triggers the given region; a
        /// Puck runs Train instead of a toy click.
        /// </summary>
        internal async Task<(CompanionWindow, int, int, int, int)> WatchVisit(string key, DockRegion kind, string shot)
        {
            app.SetDockDesign(key);
            await SelfTest.Pause(1.5);
            // The dock and its resident are read after the switch and pause, and counters are
            // taken from that resident; a missing resident counts as 0.
            var dock = app.Dock;
            dock.ShortcutOpened = (k, t) => opened.Add((k, t));
            var who = dock.Resident;
            var mailBefore = opened.Count(o => o.Item1 == "mail");
            var sequences = who?.SequencesPlayed ?? 0;
            var strikes = who?.DockStrikes ?? 0;
            if (kind == DockRegion.Puck) dock.Train();
            else dock.ClickToy(kind);
            await SelfTest.Wait(() => dock.Visit is { Interacted: true }, 5);
            var images = new HashSet<ImageSource>();
            for (var i = 0; i < 50; i++)
            {
                if (who?.Shown is { } p) images.Add(p);
                if (i == 6) save(shot, Array.Empty<Window>());
                await SelfTest.Pause(.05);
            }

            await SelfTest.Wait(() => dock.Visit == null, 7);
            // The hook is removed so later tests do not keep adding to opened through this dock.
            dock.ShortcutOpened = null;
            // Returns the resident and its deltas in sequences, dock strikes, distinct images and
            // "mail" shortcut openings during the visit.
            return (who, (who?.SequencesPlayed ?? 0) - sequences, (who?.DockStrikes ?? 0) - strikes,
                images.Count, opened.Count(o => o.Item1 == "mail") - mailBefore);
        }

        internal void RecordOpened(string k, string t)
        {
            opened.Add((k, t));
        }

        internal async Task<(Dictionary<string, int>, Dictionary<string, int>, int, string, int)> WatchStage(string shot)
        {
            var sequences = dancers.Sum(w => w.SequencesPlayed);
            var grouped = dancers.Sum(w => w.GroupDances);
            stage.ClickToy(DockRegion.Boombox);
            // Besides interaction, at least two new group dances must have started before sampling
            // begins.
            await SelfTest.Wait(() => stage.Visit is { Interacted: true }
                && dancers.Sum(w => w.GroupDances) - grouped >= 2, 5);
            // Empty if the visit has already ended by the time it is read.
            var visitor = stage.Visit?.Actor.Window.Profile.Name ?? "";
            var pictures = dancers.ToDictionary(w => w.Profile.Name, _ => new HashSet<ImageSource>());
            var swaying = dancers.ToDictionary(w => w.Profile.Name, _ => 0);
            for (var i = 0; i < 20; i++)
            {
                await SelfTest.Pause(.1);
                foreach (var w in dancers)
                {
                    if (w.Shown is { } p) pictures[w.Profile.Name].Add(p);
                    // A sample counts as swaying only while the dancer is reacting and its
                    // transform is a TransformGroup.
                    if (w.IsReacting && w.ShownTransform is TransformGroup) swaying[w.Profile.Name]++;
                }

                if (i == 6) save(shot, Array.Empty<Window>());
            }

            await SelfTest.Wait(() => stage.Visit == null, 6);
            return (pictures.ToDictionary(kv => kv.Key, kv => kv.Value.Count), swaying,
                dancers.Sum(w => w.SequencesPlayed) - sequences, visitor,
                dancers.Sum(w => w.GroupDances) - grouped);
        }

        internal bool NotFirstVisitor(KeyValuePair<string, int> kv)
        {
            return kv.Key != firstVisitor;
        }

        internal bool NotSecondVisitor(KeyValuePair<string, int> kv)
        {
            return kv.Key != secondVisitor;
        }
    }

    private sealed class SeaMatch
    {
        public int row;
        public VisitChecks visit;
        internal bool IsSameCharacter(Profile p)
        {
            // row indexes visit.sea directly, so it must be within that list's range.
            return p.Name == visit.sea[row].Name;
        }
    }

    private sealed class ArrowChecks
    {
        public DockWindow dock;
        internal DockArrowWindow ArrowOn(TuckSide side)
        {
            return dock.Arrows.First(a => a.Side == side);
        }

        internal DockRegion RegionAt(int i)
        {
            // Samples the hit region along the row 10 units down, 44 units per step; step 3 tests
            // x = 132.
            return dock.Design.HitRegion(i * 44, 10, (0, 0));
        }

        internal double GapBelow((DockRegion, Box) t)
        {
            // Gives the gap under a toy's box in screen units, for example (100 − 90) × 2 = 20
            // with UnitHeight 100, MaxY 90 and Scale 2.
            return (dock.Design.UnitHeight - t.Item2.MaxY) * dock.Scale;
        }
    }

    private sealed class LabelChecks
    {
        public DockWindow dock;
        internal string LabelOf((DockRegion, Box) t)
        {
            return dock.Design.ToyLabel(t.Item1);
        }
    }

    private sealed class LauncherChecks
    {
        public LauncherWindow launcher;
        public List<string> errors;
        public string asked;
        internal List<string> Labels()
        {
            return launcher.Buttons.Select(b => b.Label).ToList();
        }

        internal MenuItem LastMenuItem()
        {
            // Reads the menu of the first button; OfType skips any entries that are not MenuItems.
            return launcher.MenuFor(launcher.Buttons[0]).Items.OfType<MenuItem>().Last();
        }

        internal void RecordError(string title, string message)
        {
            errors.Add($"{title}: {message}");
        }

        /// <summary>
        /// Records the message and answers yes each time, so a confirmation prompt proceeds without
        /// user input.
        /// </summary>
        internal bool Confirm(string a, string m)
        {
            asked = m;
            return true;
        }
    }

    private sealed class PartyChecks
    {
        public PartyWalk party;
        public CompanionWindow torq;
        public List<CompanionWindow> left;
        public Dictionary<string, (double?, double?)> homes;
        /// <summary>
        /// g[0] is the lead and the rest follow in order; an empty list throws, and a single member
        /// passes.
        /// </summary>
        internal bool FollowsLead(List<CompanionWindow> g)
        {
            var lead = g[0];
            // Feet line of the lead: its top plus the body's bottom fraction of its height.
            var bottom = lead.Top + lead.Body.MaxY * lead.Height;
            for (var k = 1; k < g.Count; k++)
            {
                var follower = g[k];
                var ahead = g[k - 1];
                var (open, far) = follower.WorkArea();
                // Each follower's expected left is worked out from the previous member's centre
                // and the lead's facing. It is then clamped so that its body stays inside its own
                // team's half of the work area.
                var wanted = Parties.Clamp(
                    Parties.FollowerLeft(ahead.Left + ahead.Width / 2, ahead.Width, follower.Width, lead.Facing),
                    follower.Body.X * follower.Width, follower.Body.MaxX * follower.Width,
                    Parties.Half(open, far, party.TeamOf(follower)));
                // Both the left position and the feet line must be within 2.5 units.
                if (!Near(follower.Left, wanted, 2.5)) return false;
                if (!Near(follower.Top + follower.Body.MaxY * follower.Height, bottom, 2.5)) return false;
            }

            return true;
        }

        internal bool ReachesWall()
        {
            var (open, far) = torq.WorkArea();
            var (_, right) = Parties.Half(open, far, 1);
            // Adds one stride of 0.82 × the larger width for each follower after the first. For
            // example, with Left 100, Torq 150 wide and two followers 200 wide, the line reaches
            // 100 + 2 × 164 = 428, which is then compared with the right half's edge less the last
            // member's body extent.
            return torq.Left + left.Skip(1).Sum(c => Math.Max(c.Width, torq.Width) * Parties.Spacing)
                > right - left[^1].Body.MaxX * left[^1].Width;
        }

        internal bool IsStride(double g)
        {
            // Checks a gap against one stride within 3 units, for example 164 for a width of 200.
            return Near(g, torq.Width * Parties.Spacing, 3);
        }

        internal bool HasHome(Profile p)
        {
            return homes.ContainsKey(p.Name);
        }

        internal bool AtHome(Profile p)
        {
            // Exact comparison of nullable coordinates; a home recorded as null matches only a
            // null position.
            return p.X == homes[p.Name].Item1 && p.Y == homes[p.Name].Item2;
        }
    }

    private sealed class DockChecks
    {
        public App app;
        public DockWindow dock;
        public List<string> flashes;
        public string[] five;
        public int first;
        public DockWindow arcade;
        public DockWindow starter;
        internal void Pick(string name)
        {
            // Does nothing when there is no choice by that name or the choice is disabled.
            var choice = ChoiceNamed(app.Dock, name);
            if (choice is { Enabled: true }) choice.Choose();
        }

        internal string[] LineupNames()
        {
            return app.Dock.Lineup.Select(s => s.Name).ToArray();
        }

        internal int GuestCount()
        {
            // Counts companion windows whose title ends with the "(dock guest)" suffix, matched
            // ordinally.
            return app.Windows.OfType<CompanionWindow>().Count(w => w.Title.EndsWith("(dock guest)", StringComparison.Ordinal));
        }
    }
}
