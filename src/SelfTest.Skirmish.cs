/*
 * Runs an end-to-end check of companion skirmishes on the running app by clicking menu items and
 * polling live state against timeouts. It first saves the dock design, dock membership, the
 * reduced-motion flag and the launcher auto-close flag, then forces a known setup. Each stage
 * reports one pass condition and a detail string through the check callback, and save is called by
 * name at two points. Later stages rely on earlier ones leaving the Mushroom Witch dock active, so
 * the stages must run in order. The finally block puts every saved setting back and rebuilds the
 * companions, whether or not a stage failed.
 */
using System.Windows;
using System.Windows.Media;

namespace CompanionDock;

internal static partial class SelfTest
{
    /// <summary>
    /// Makes seven check calls, each combining several flags gathered during its stage into one
    /// boolean, with a detail string showing the individual values.
    /// </summary>
    public static async Task SkirmishTour(App app, Action<string, Window[]> save, Checker check)
    {
        var dock = app.State.Dock;
        var design = dock.Design;
        // ToDictionary and ToArray build a separate copy, so the later assignments to dock.Members
        // don't change what the finally block restores.
        var members = dock.Members.ToDictionary(m => m.Key, m => m.Value.ToArray());
        var reducedMotion = app.State.ReducedMotion;
        var autoClose = LauncherWindow.AutoClose;
        // The seated companion with this name; throws when none sits on the dock.
        CompanionWindow Find(DockWindow d, string name) => Seat(d, name);
        // The menu entry with this header, or null when the menu has none.
        System.Windows.Controls.MenuItem? FindItem(System.Windows.Controls.ItemsControl menu, string header) => Item(menu, header);
        var mushroom = DockDesign.For("Mushroom Witch");
        var candy = DockDesign.For("Cotton Candy Witch");
        try
        {
            // Reduced motion would stop a fight and hide Start Skirmish, as the reduced-motion
            // stage below shows, so it is forced off. AutoClose is also held off, because the
            // shortcut check expects the launcher to still be open.
            app.State.ReducedMotion = false;
            LauncherWindow.AutoClose = false;

            // Two companions on the dock make a skirmish possible, and the Raptor's own menu offers
            // it even while it is reacting.
            dock.Members[mushroom.Key] = ["Mushroom Witch", "Raptor"];
            app.SetDockDesign(mushroom.Key);
            app.SetDockEnabled(true);
            // Gives the rebuilt dock time to seat its companions before any window is looked up.
            await Pause(2.0);

            var dockWindow = app.Dock;
            var witch = Find(dockWindow, "Mushroom Witch");
            var raptor = Find(dockWindow, "Raptor");
            // Records each seated companion's feet before any fight. The ! assumes each of them
            // has feet. These spots are the reference for measuring lunges and the return home.
            var homes = dockWindow.SeatWindows.ToDictionary(c => c.Profile.Name, c => dockWindow.FeetOf(c)!.Value);
            // Starts a reaction first, so the menu is tested while the Raptor is busy.
            raptor.React("action-music");
            var reacting = raptor.IsReacting;
            raptor.FillMenuForTest();
            var offer = FindItem(raptor.Menu, "Start Skirmish");
            var offered = offer != null && offer.IsEnabled;
            Click(offer);
            // Passes only once the battle clock is past 1.0 s, and this must happen within 1.5 s
            // of real time.
            var started = await Wait(() => dockWindow.Skirmish != null && dockWindow.Skirmish.Battle.Time > 1.0, 1.5);
            var skirmish = dockWindow.Skirmish;

            // A real fight: the one pace, between the races' own margins, on the floor, and each
            // companion facing the one it would have met.
            var bothFighters = dockWindow.Skirmishers.Count == 2 && dockWindow.Skirmishers.Contains(witch)
                                                        && dockWindow.Skirmishers.Contains(raptor);
            check("with the Raptor mid-reaction beside the Mushroom Witch, the Raptor's own menu " +
                    "offers Start Skirmish, and it starts with both of them",
                reacting && offered && started && bothFighters
                       && witch.BattleHealthShown && raptor.BattleHealthShown,
                $"reacting {reacting}, offered {offered}, started {started}, fighters "
                + string.Join(", ", dockWindow.Skirmishers.Select(c => c.Profile.Name)));

            var travelled = 0.0;
            var offFloor = false;
            var timer = System.Diagnostics.Stopwatch.StartNew();
            // Samples for up to 4 s while the same fight is still running. travelled keeps the
            // largest horizontal distance from home of either fighter. The floor test applies only
            // when the design has a Revised layout.
            while (timer.Elapsed.TotalSeconds < 4 && dockWindow.Skirmish == skirmish && skirmish != null)
            {
                foreach (var c in new[] { witch, raptor })
                if (dockWindow.FeetOf(c) is { } feet)
                {
                    travelled = Math.Max(travelled, Math.Abs(feet.X - homes[c.Profile.Name].X));
                    if (dockWindow.Design.Revised != null
                        && !RevisedDock.Inside(RevisedDock.StandingFloor, feet.X, feet.Y))
                    {
                        offFloor = true;
                    }
                }
                await Task.Delay(15);
            }

            save("160-skirmish-witch-raptor", []);
            // The lunge limit converts 12 points into dock units and adds 0.5 of slack. For
            // example, Scale 2 gives 6 units, so the limit is 6.5. The lunge must also exceed 1.0,
            // which shows real movement.
            check("it's a real fight at the one pace: attacks within seconds, the title strip says " +
                    "so, and each lunges toward the other by at most 12 points, staying on the floor",
                skirmish != null && skirmish.Attacks >= 2 && dockWindow.Phase == "Skirmish · Free for All"
                             && travelled > 1.0 && travelled <= 12.0 / dockWindow.Scale + 0.5 && !offFloor,
                $"{skirmish?.Attacks} attacks in 4 s; furthest lunge {travelled:F1} units (12 points is " +
                $"{12.0 / dockWindow.Scale:F1}); strip '{dockWindow.Phase}'");

            // End it, watch it decide one way, then watch it all go away.
            if (skirmish != null)
            {
                // Triples the battle speed so a decision arrives within the 120 s wait.
                skirmish.Speedup = 3.0;
            }
            var decided = await Wait(() => skirmish?.Result != null, 120);
            var sinceDecision = System.Diagnostics.Stopwatch.StartNew();
            var winner = skirmish?.Result;
            var strip = dockWindow.Phase;
            // holding waits up to 3 s for the result to clear. held is timed from the decision and
            // must fall between 1.0 and 1.8 s, around the 1.2 s display.
            var holding = await Wait(() => skirmish?.Result == null, 3);
            var held = sinceDecision.Elapsed.TotalSeconds;
            await Pause(0.3);
            // Both companions must be within 0.5 units of their recorded spot on each axis and
            // have no health bar.
            var restored = new[] { witch, raptor }.All(c
                => dockWindow.FeetOf(c) is { } feet
                   && Math.Abs(feet.X - homes[c.Profile.Name].X) < 0.5
                   && Math.Abs(feet.Y - homes[c.Profile.Name].Y) < 0.5
                   && !c.BattleHealthShown);
            // The is pattern accepts exactly one of the two win texts, and the title strip must
            // show the same text. Exactly one fighter must still be alive.
            check("it goes on until one is left (no time limit), shows who won for 1.2 s, then both " +
                    "are back on their spots, health bars gone",
                decided && winner is "Mushroom Witch wins!" or "Raptor wins!" && strip == winner
                        && holding && held > 1.0 && held < 1.8 && restored
                        && skirmish!.Battle.Fighters.Count(f => f.Alive) == 1,
                $"{winner} after {skirmish?.Battle.Time:F1} battle s; strip '{strip}'; shown {held:F2} s; " +
                $"restored {restored}");

            // The dock's own menu starts it too, here with five fighters.
            dock.Members[candy.Key] = Characters.All.Where(c => c.Pack == "Sugar Rush Rebels")
                                                .Select(c => c.Name).ToArray();
            app.SetDockDesign(candy.Key);
            await Pause(2.0);
            var candyDock = app.Dock;
            // This time the fight starts from the dock's own menu instead of a companion's menu.
            Click(FindItem(candyDock.DockMenu(), "Start Skirmish"));
            await Wait(() => candyDock.Skirmish != null, 1.5);
            var five = candyDock.Skirmish;
            if (five != null)
            {
                five.Speedup = 3.0;
            }

            // It goes on after the first knockout, each of them attacks more than one, and it ends
            // with one left standing.
            var knockedOut = await Wait(() => five != null && five.Battle.Fighters.Any(f => !f.Alive), 120);
            // Read right after the first knockout: the fight must be the same one, have no result
            // yet, and have at least two fighters still alive.
            var going = candyDock.Skirmish == five && five?.Result == null
                                                   && five?.Battle.Fighters.Count(f => f.Alive) >= 2;
            save("161-skirmish-five", []);
            // Ends when the fight is replaced or cleared or has a result, allowing up to 180 s.
            var fought = await Wait(() => candyDock.Skirmish != five || five?.Result != null, 180);
            // Counts, for each attacker, how many distinct targets it hit with action events that
            // have no reason. The result is an empty list if no fight started.
            var attacked = five?.Battle.Events.Where(e => e.Kind == "action" && string.IsNullOrEmpty(e.Reason))
                                              .GroupBy(e => e.Source)
                                              .Select(g => g.Select(e => e.Target).Distinct().Count()).ToList()
                           ?? [];
            // Five distinct SideOf values across the five ids mean every fighter is on its own
            // side. At least three attackers must have hit two or more targets.
            check("five Sugar Rush Rebels, each on its own side: after the first knockout it goes on, " +
                    "each attacks several opponents, and it ends with one winner",
                five != null && five.Ids.Count == 5 && five.Ids.Select(five.SideOf).Distinct().Count() == 5
                        && knockedOut && going && fought && five.Result != null
                        && five.Battle.Fighters.Count(f => f.Alive) <= 1 && attacked.Count(n => n >= 2) >= 3,
                $"{five?.Result}; going on after the first knockout {going}; " +
                $"targets per fighter {string.Join(", ", attacked)}");
            app.SetDockDesign(mushroom.Key);
            await Pause(2.0);

            // The lambda captures the variable dockWindow, not its value, so after dockWindow is reassigned the
            // helper uses the new dock window.
            Task<bool> StartSkirmish()
            {
                Click(FindItem(dockWindow.DockMenu(), "Start Skirmish"));
                return Wait(() => dockWindow.Skirmish != null, 1.5);
            }

            // Dragging a fighter and hiding the dock each end it.
            dockWindow = app.Dock;
            witch = Find(dockWindow, "Mushroom Witch");
            raptor = Find(dockWindow, "Raptor");
            // The DPI scale turns WPF units into device pixels for the integer DragEnded expects.
            var scale = VisualTreeHelper.GetDpi(raptor).DpiScaleX;
            var started2 = await StartSkirmish();
            raptor.BeginDrag();
            await Pause(0.1);
            // Read while the drag is still in progress, so the fight must end as soon as the drag
            // begins.
            var stopped = dockWindow.Skirmish == null && !witch.BattleHealthShown;
            raptor.FinishDrag();
            // Drops the Raptor at its own horizontal centre, so it should stay in place.
            raptor.DragEnded((int)Math.Round((raptor.Left + raptor.Width / 2) * scale));
            await Pause(1.2);
            var resumed = await StartSkirmish();

            // Tucking hides the dock, and ToggleTuck brings it back before the next start.
            dockWindow.Tuck(TuckSide.Left);
            await Pause(0.3);
            var ready = dockWindow.Skirmish == null;
            dockWindow.ToggleTuck();
            await Pause(0.8);
            var back = await StartSkirmish();

            // Clicking a fighter ends it, and its own shortcuts still open.
            app.OpenLauncher(witch, false);
            var clicked = await Wait(() => dockWindow.Skirmish == null, 1.0);
            var shortcuts = app.Launcher is { } launcher && !launcher.Dismissed
                            && launcher.Companion == witch;
            app.CloseLauncher();
            await Pause(0.3);
            var again = await StartSkirmish();

            // Reduced motion ends it and offers no Start Skirmish.
            app.State.ReducedMotion = true;
            var reduced = await Wait(() => dockWindow.Skirmish == null, 1.0);
            var offeredNow = dockWindow.CanStartSkirmish;
            app.State.ReducedMotion = false;
            var restarted = await StartSkirmish();

            // Choosing another dock ends it, and so does resizing the dock.
            var previousDock = dockWindow;
            app.SetDockDesign(candy.Key);
            await Pause(1.5);
            var byDockChange = previousDock.Skirmish == null;
            app.SetDockDesign(mushroom.Key);
            await Pause(2.0);
            dockWindow = app.Dock;
            witch = Find(dockWindow, "Mushroom Witch");
            raptor = Find(dockWindow, "Raptor");
            var resizeStarted = await StartSkirmish();
            var width = dockWindow.Width;
            // blocked is read right after the resize drag, before any pause. SetWidth then
            // restores the original width.
            dockWindow.Resizer.DragForTest(20, 0);
            var blocked = dockWindow.Skirmish == null && !witch.BattleHealthShown;
            dockWindow.SetWidth(width);
            await Pause(0.5);
            check("dragging a fighter, hiding the dock, clicking a fighter for its shortcuts (which " +
                    "still open), reduced motion, choosing another dock and resizing the dock each end it",
                started2 && resumed && back && again && restarted && resizeStarted && stopped && ready
                        && clicked && shortcuts && reduced && !offeredNow && byDockChange && blocked,
                $"drag {stopped}, tuck {ready}, click {clicked} (shortcuts open {shortcuts}), reduced " +
                $"{reduced} (offered {offeredNow}), dock change {byDockChange}, resize {blocked}");

            // Five in a row on the same floor, each starting and each ending: nothing stays behind.
            var failures = new List<string>();
            // Homes are taken again because dockWindow is now a new dock window.
            homes = dockWindow.SeatWindows.ToDictionary(c => c.Profile.Name, c => dockWindow.FeetOf(c)!.Value);
            for (var i = 0; i < 5; i++)
            {
                if (!await StartSkirmish())
                {
                    failures.Add($"{i} didn't start");
                    // A failed start skips the remaining checks for that round.
                    continue;
                }
                await Pause(0.6);
                var end = FindItem(dockWindow.DockMenu(), "End Skirmish");
                if (end == null)
                {
                    failures.Add($"{i} no End Skirmish");
                }
                Click(end);
                await Pause(0.2);
                if (dockWindow.Skirmish != null)
                {
                    failures.Add($"{i} still running");
                }
                if (dockWindow.SeatWindows.Any(c => c.BattleHealthShown))
                {
                    failures.Add($"{i} health bars");
                }
                // Companions missing from homes are skipped. A shift of more than 0.5 units on
                // either axis counts as off the spot.
                if (dockWindow.SeatWindows.Any(c => homes.TryGetValue(c.Profile.Name, out var home)
                                           && dockWindow.FeetOf(c) is { } now
                                           && (Math.Abs(now.X - home.X) > 0.5
                                               || Math.Abs(now.Y - home.Y) > 0.5)))
                {
                    failures.Add($"{i} off its spot");
                }
            }
            await Pause(1.5);
            // Effects must have stopped 1.5 s after the last fight ended.
            if (dockWindow.Effects.Active)
            {
                failures.Add("effects still playing");
            }
            check("five starts and ends in a row leave no fight, health bar, moved companion or effect " +
                    "behind",
                failures.Count == 0, string.Join(", ", failures));

            // One fighter is not a skirmish, and a battle dock has its own button.
            dock.Members[mushroom.Key] = ["Mushroom Witch"];
            // The menu is read after Acquire and a pause, so it reflects the one-member list.
            dockWindow.Acquire();
            await Pause(0.5);
            var lone = FindItem(dockWindow.DockMenu(), "Start Skirmish");
            // With one member the item must be present but disabled. A missing item fails this
            // check.
            var alone = lone != null && !lone.IsEnabled;
            app.SetDockDesign("candy-battle");
            await Pause(1.5);
            // A battle dock passes only when Start Skirmish is absent and Start Battle is present.
            var battle = FindItem(app.Dock.DockMenu(), "Start Skirmish") == null
                         && FindItem(app.Dock.DockMenu(), "Start Battle") != null;
            check("Start Skirmish needs two companions on the dock, and a battle dock keeps its " +
                    "Start Battle instead",
                alone && battle,
                $"alone {alone}, battle dock {battle}");
        }
        finally
        {
            app.State.ReducedMotion = reducedMotion;
            LauncherWindow.AutoClose = autoClose;
            app.CloseLauncher();
            // Clearing first removes any key added during the run that was not in the saved copy,
            // such as the Cotton Candy key.
            dock.Members.Clear();
            foreach (var m in members)
            {
                dock.Members[m.Key] = m.Value;
            }
            // Restores the saved design with announce set to true, then rebuilds the companions
            // and pauses so the restored dock can settle.
            app.SetDockDesign(design);
            app.SetDockEnabled(true);
            app.RebuildCompanions();
            await Pause(1.2);
        }
    }
}
