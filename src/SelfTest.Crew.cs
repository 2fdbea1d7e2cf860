/*
 * Runs one long self-check pass on a live app: it walks four new characters across the screen,
 * sends each new crew's dock companion to the mailbox, checks toy geometry on the revised docks,
 * checks that retired docks are refused, and runs two battle docks through toy animations and a
 * full duel. Each stage reports one pass/fail result through the `check` callback, with a detail
 * string. Some stages also save screenshots through `save`. The stages share the app's state and
 * must run in this order: each one changes the dock design, the enabled companions, the movement
 * mode or the battle speed that the next stage relies on. The final stage restores Torq's dock,
 * the robot-only crew and the saved battle speed, then checks that GDI and USER object counts stay
 * low.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Resources;
using System.Windows.Shapes;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Text.Json;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.IO.Compression;
using System.Windows.Interop;
using Microsoft.Win32;
using System.Windows.Threading;
using System.Media;
using MessageBox = System.Windows.MessageBox;
using Application = System.Windows.Application;
using WinForms = System.Windows.Forms;
using Point = System.Windows.Point;
using Path = System.IO.Path;

namespace CompanionDock
{
    internal static partial class SelfTest
    {
        // The new-crew walk: four new crews' companions walking the floor left and right, then each new
        // dock's companion walking over to the mailbox, facing the way it goes, and opening email there.
        private static async Task CrewTour(App app, string output, Checker check,
            Action<string, Window[]> save)
        {
            app.SetDockDesign("torq-companion", false);
            string[] walkers = { "Aegis", "Ruby Gummy Brawler", "Pumpkin Brawler", "Lantern Ghost" };
            // Enables every robot plus the four walkers and disables all other companions, so the
            // rebuild below shows only those.
            foreach (Profile h in app.State.Companions)
                h.Enabled = (Characters.Find(h.Name).Robot || walkers.Contains(h.Name));
            app.RebuildCompanions();
            await Wait(2.0);
            // These windows are built here for the walk test, one per walker in array order, and
            // are kept apart from the app's own companion list.
            List<CompanionWindow> packs = walkers.Select(n => new CompanionWindow(app, new Profile { Name = Characters.Find(n).Name })).ToList();
            DockWindow torqDock = app.Dock;
            // The working area is in device pixels, so it is divided by the DPI scale to get WPF
            // units for placing the windows.
            System.Drawing.Rectangle work = WinForms.Screen.FromHandle(new WindowInteropHelper(torqDock).Handle).WorkingArea;
            double dpi = VisualTreeHelper.GetDpi(torqDock).DpiScaleX;
            double step = packs.Max(c => c.Width) * 1.4;
            // Centres the row of walkers: with a 0–1920 working area, scale 1.0 and every width
            // 100, step is 140 and start is 960 − 210 − 50 = 700, giving lefts of 700, 840, 980
            // and 1120.
            double start = (work.Left + work.Right) / 2 / dpi - step * (packs.Count - 1) / 2.0
                - packs[0].Width / 2;
            for (int i = 0; i < packs.Count; i++)
            {
                packs[i].Left = start + i * step;
                // Setting Top to the working area's bottom minus the window height rests each
                // walker's window on the bottom edge.
                packs[i].Top = work.Bottom / dpi - packs[i].Height;
            }
            // The walks use the whole bottom edge; the beside-dock mode is restored right after,
            // before the dock visits.
            app.State.Movement = MovementMode.EntireBottom;
            var leftWalk = await WalkPattern(-1, "92-new-crews-walking-left");
            var rightWalk = await WalkPattern(1, "93-new-crews-walking-right");
            app.State.Movement = MovementMode.BesideDock;
            // Passes when every walker in both directions has at least 6 frames (1 for the Lantern
            // Ghost) and is mirrored, and the Way values across both walks take exactly two
            // distinct values; the detail lists only the left walk.
            check("the Anime, Candy and Haunted Harvest crews walk in their own cycles (the Lantern Ghost floats in one frame); the Anime crew's left-facing walk is mirrored only to walk right",
                leftWalk.Concat(rightWalk).All(kv => kv.Value.Frames >= (kv.Key == "Lantern Ghost" ? 1 : 6) && kv.Value.Mirrored)
                && leftWalk.Values.Concat(rightWalk.Values).Select(v => v.Way).Distinct().Count() == 2,
                string.Join("; ", leftWalk.Select(kv => $"{kv.Key} {kv.Value.Frames}j mirrored {kv.Value.Mirrored}")));
            // Each new crew's dock: its companion walks over to the mailbox, the way it faces is read
            // while it walks, and email opens once it reaches it.
            var opened = new List<(string, string)>();
            // visits gathers one line per failing dock; walked holds the per-dock summary that is
            // reported when nothing fails.
            var visits = new List<string>();
            var walked = new List<string>();
            foreach (string key in new[] { "anime-music_catgirl-companion", "candy-cotton-candy-witch-companion",
                "halloween-lantern-ghost-companion" })
            {
                var d = DockDesign.Find(key);
                app.SetDockDesign(key, false);
                await Wait(1.5);
                DockWindow dock = app.Dock;
                // Records each shortcut the dock opens; it is reset to null after this dock so
                // later stages record nothing.
                dock.ShortcutOpened = (a, b) => opened.Add((a, b));
                CompanionWindow who = dock.Resident;
                int before = opened.Count;
                dock.ClickToy(DockRegion.Mailbox);
                DockWindow.ToyVisit v = dock.Visit;
                // Direction of travel: +1 when the mailbox's middle is at or right of the route's
                // start x (start 300, MidX 420 gives +1), −1 when it is left, and 0 when no visit
                // began.
                int way = v == null ? 0 : v.Toy.MidX >= v.Route.Start.Item1 ? +1 : -1;
                int samples = 0;
                bool facing = true;
                // Polls every 0.05 s for at most 60 rounds (about 3 s), stopping once the visit
                // ends or the companion has interacted.
                for (int t = 0; t < 60 && dock.Visit != null && !dock.Visit.Interacted; t++)
                {
                    await Wait(0.05);
                    if (who != null && who.IsDockWalking)
                    {
                        samples++;
                        // The expected mirroring depends on ArtFacesLeft(who): when it is true, the
                        // companion should be mirrored while walking right, otherwise while
                        // walking left. A way of 0 expects no mirroring in either case.
                        if (who.DockWalkMirrored != (ArtFacesLeft(who) ? way > 0 : way < 0)) facing = false;
                    }
                    if (t == 10) save($"94-visit-{key}", Array.Empty<Window>());
                }
                // Only the shortcuts opened during this visit count, and they must be exactly one
                // ("mail", "mailto:") pair.
                bool mailed = opened.Skip(before).SequenceEqual(new[] { ("mail", "mailto:") });
                await Until(() => dock.Visit == null, 6);
                // When way is 0 this entry still reads "left".
                walked.Add($"{d.Companion} {samples} frames walking {(way > 0 ? "right" : "left")}");
                // A dock fails if its resident or title does not match the design, the mail did
                // not open as expected, the facing was wrong, no walking frame was sampled, or the
                // visit never ended.
                if (who?.Profile.Name != d.Companion || dock.Title != d.GalleryTitle || !mailed
                    || !facing || samples <= 0 || dock.Visit != null)
                    visits.Add($"{key}: {who?.Profile.Name}, {dock.Title}, mailed {mailed}, facing {facing}, {samples} samples");
                dock.ShortcutOpened = null;
            }
            check("on a dock of each new crew its companion walks over facing the way it goes, and the mailbox opens email once it arrives",
                visits.Count == 0, visits.Count > 0 ? string.Join("; ", visits) : string.Join(", ", walked));
            // Every revised dock's toys found by click, keyboard and a companion's visit from each spot on
            // its floor. The geometry checked without launching anything.
            var problems = new List<string>();
            int routes = 0;
            var revised = DockDesign.All.Where(d => d.Revised != null && !d.Retired).ToList();
            foreach (DockDesign d in revised)
            {
                RevisedDock r = d.Revised;
                foreach (DockRegion kind in RevisedDock.HitOrder)
                {
                    // Uses default when the frame is missing only so b has a value; that case is
                    // reported and skipped on the next line.
                    Box b = r.Frame(kind) ?? default;
                    if (r.Frame(kind) == null) { problems.Add(d.Key + " " + kind); continue; }
                    if (!d.Toys().Any(rx => rx.Region == kind)) problems.Add(d.Key + " keyboard " + kind);
                    // A click at the toy's centre must land where the revised layout's hit test
                    // says it does, and a null hit means the platform.
                    if (d.HitRegion(b.MidX, b.MidY, (0, 0)) != (r.Hit(b.MidX, b.MidY) ?? DockRegion.Platform))
                        problems.Add(d.Key + " click " + kind);
                    // Each toy is tried from three standing spots: the dock's home and member
                    // spots 0 and 2 of 3.
                    foreach ((double, double) home in new[] { d.Home, d.MemberSpot(0, 3, null), d.MemberSpot(2, 3, null) })
                    {
                        var f = ToyRoute.Destination(home, b, RevisedDock.StandingFloor);
                        var route = ToyRoute.Plan(home, f, home, kind == DockRegion.Bag, false);
                        routes++;
                        // A route fails if its destination falls outside the standing floor or the
                        // trip takes longer than the 6.31 limit.
                        if (!RevisedDock.Inside(RevisedDock.StandingFloor, f.Item1, f.Item2) || route.Seconds > 6.3100000000000005)
                            problems.Add($"{d.Key} {kind} from {home}");
                    }
                }
            }
            // 1155 routes is 55 docks × 7 toys × 3 starting spots, so the count also confirms that
            // no dock or toy was skipped.
            check("every one of the 55 revised docks' seven toys is reachable by click, keyboard and a visit from each spot on its floor",
                revised.Count == 55 && problems.Count == 0 && routes == 1155,
                $"{routes} routes; problems: {string.Join("; ", problems.Take(20))}");
            // Restore Torq's dock for the main tour, and check that the Starter Companion, Astra arcade,
            // Wildwood Wardens and Prism Prowlers docks are retired: choosing one leaves the dock as it is
            // and no list offers them.
            app.SetDockDesign("torq-companion", false);
            await Wait(1.3);
            // Each retired key is applied in turn; the check below expects the design to still be
            // Torq's afterwards.
            foreach (string retired in new[] { "nika", "astra-mini", "guardians", "jewels" })
                app.SetDockDesign(retired, false);
            await Wait(0.5);
            check("the Starter Companion, Astra arcade, Wildwood Wardens and Prism Prowlers Companion docks are retired: choosing one leaves the dock as it is, and no list offers them",
                app.State.Dock.Design == "torq-companion" && app.Dock?.Design.Key == "torq-companion"
                && DockDesign.Listed.Count() == 77
                && DockDesign.Gallery(true, 0, "", []).Concat(DockDesign.Gallery(false, 0, "", [])).All(d => !d.Retired),
                app.State.Dock.Design);
            // The battle speed is saved here and restored once both battle docks are done.
            double speed = app.State.Dock.BattleSpeed;
            app.State.Dock.BattleSpeed = 3;
            // The Haunted Harvest and Sugar Rush battle docks: their toys move, and both sides of a duel
            // cast their own powers and specials.
            foreach (var (key, left, right) in new[] { ("halloween-battle", "Haunted Harvest", "Starfall Heroes"),
                ("candy-battle", "Sugar Rush Rebels", "Jurassic Rascals") })
            {
                app.SetDockDesign(key, false);
                await Wait(1.5);
                DockWindow arena = app.Dock;
                // Counts the moving parts before any toy plays; the check needs zero here, at
                // least three while the toys play, and zero again after 5.2 s more.
                int initialParts = arena.MechanismParts;
                arena.ShowMusicEffects();
                arena.PlayUtility(DockRegion.Reminder);
                arena.PlayUtility(DockRegion.Clipboard);
                await Wait(0.9);
                int played = arena.MechanismParts;
                save($"95-toys-{key}", Array.Empty<Window>());
                await Wait(5.2);
                int rested = arena.MechanismParts;
                check($"the {arena.Design.GalleryTitle}'s own parts move while its music, bell and chest play, and are still afterwards",
                    initialParts == 0 && played >= 3 && rested == 0 && arena.FrontToys is DockFrontToysWindow front && front.IsVisible,
                    $"{initialParts} → {played} → {rested} parts");
                // Side 0 gets the left crew and side 1 the right crew, which the lineup counts
                // below rely on.
                arena.UseEntirePack(0, left);
                arena.UseEntirePack(1, right);
                await Wait(2.0);
                var labels = new HashSet<string>();
                string title = null;
                int before = 0;
                arena.StartDuel();
                // Polls every 0.1 s for at most 900 rounds, about 90 s, gathering every flash text
                // shown during the duel.
                for (int t = 0; t < 900 && arena.Dueling; t++)
                {
                    await Wait(0.1);
                    foreach (string f in arena.Effects.FlashTexts) labels.Add(f);
                    if (t == 30) save($"96-battle-{key}", Array.Empty<Window>());
                    // The title and event count are taken once, at the first poll where an end
                    // time is set; more than 50 events must have happened by then.
                    if (arena.Duel is DockDuel duel && duel.EndAt != null && title == null)
                    { title = duel.Title; before = duel.Battle.Events.Count; }
                }
                // A duel that is still running when the polling stops is ended so that the next
                // dock starts clean.
                if (arena.Dueling) arena.EndDuel();
                check($"{left} against {right} on the {arena.Design.GalleryTitle} runs to a finish, both crews casting their own powers and specials",
                    title != null && before > 50 && arena.Lineup.Count(l => Characters.Find(l.Name).Pack == left) == 5
                    && arena.Lineup.Count(l => Characters.Find(l.Name).Pack == right) == 5
                    && labels.Overlaps(AbilityNames(left)) && labels.Overlaps(AbilityNames(right)),
                    $"{title}, {before} events; {left} {string.Join(",", labels.Intersect(AbilityNames(left)))}; {right} {string.Join(",", labels.Intersect(AbilityNames(right)))}");
                await Wait(3.0);
                // Clears the title so the next dock's duel is read fresh.
                title = null;
            }
            app.State.Dock.BattleSpeed = speed;
            // Sets the teams to Astra against Comet before returning to Torq's dock with only the
            // robots enabled.
            app.State.Dock.Teams = new[] { new[] { "Astra" }, new[] { "Comet" } };
            app.SetDockDesign("torq-companion", false);
            foreach (Profile h in app.State.Companions) h.Enabled = Characters.Find(h.Name).Robot;
            app.RebuildCompanions();
            await Wait(1.5);
            // Both the GDI and the USER object counts must stay under 1500 after the whole pass.
            var (gdi, user) = Native.GuiObjects();
            check("back on Torq's dock with only the robots out; GDI and USER objects stay low",
                app.Dock?.Resident?.Profile.Name == "Torq" && app.Companions.All(c => Characters.Find(c.Profile.Name).Robot)
                && gdi < 1500 && user < 1500, $"GDI {gdi}, USER {user}");

            // Walks every new walker the given way at once and samples each while it walks: the
            // frames it shows, whether it is mirrored as its art's facing asks for that
            // way, and the way it went; the screenshot is taken about half a second in.
            async Task<Dictionary<string, (int Frames, bool Mirrored, int Way)>> WalkPattern(int direction, string shot)
            {
                foreach (CompanionWindow c in packs) c.Show();
                return await SampleWalks(packs, direction, 120, shot, save);
            }

            // Whether the companion's walking art faces left, so that it is mirrored to walk right.
            bool ArtFacesLeft(CompanionWindow c) => FacesLeft(c);

            // The names of the powers and specials the crew's members cast, as their flashes show them.
            HashSet<string> AbilityNames(string pack) => Characters.All.Where(c => c.Pack == pack)
                .SelectMany(c => new[] { ThreeActionCatalog.Shared.AbilityName(c.Name, 1), ThreeActionCatalog.Shared.AbilityName(c.Name, 2) })
                .OfType<string>().ToHashSet();
        }
    }
}
