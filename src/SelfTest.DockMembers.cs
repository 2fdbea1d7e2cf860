/*
 * Runs a scripted check of the companion dock: it resets the dock to robot companions only, drives
 * the companion browser, the dock's menu toggles, the striking toy and settings, and reads
 * positions, lineups and flags back after each step. Each stage waits a fixed time with Pause so
 * the windows can settle before anything is read. Pass or fail goes to check as a description, a
 * condition and a detail string, and save stores frames under numbered names. The three local
 * helpers read app.Dock at call time, so they follow each SetDockDesign switch. Saved placements
 * are removed at the start and put back near the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace CompanionDock;

/// <summary>Quality checks: each one drives the real windows, then reads the state back and reports a PASS or FAIL,
/// saving frames for looking over afterwards.</summary>
internal static partial class SelfTest
{
    /// <summary>
    /// save takes a frame name and the windows to capture, with an empty array where no window is
    /// named; every check call passes a description, a pass condition and a detail string.
    /// </summary>
    private static async Task DockMembersTour(App app, Action<string, Window[]> save, Checker check)
    {
        var settings = app.State!.Dock;
        var others = settings.Placements.Where(p => p.Key.StartsWith("torq-companion.", StringComparison.Ordinal)).ToList();
        foreach (var (key, _) in others) settings.Placements.Remove(key);
        app.SetDockDesign("torq-companion", false);
        // Only companions whose Characters profile is a robot start enabled, so every step begins
        // from the same lineup.
        foreach (var p in app.State.Companions) p.Enabled = Characters.Find(p.Name)!.Robot;
        app.RebuildCompanions();
        await Pause(1.5);
        var torq = app.Companion("Torq")!;
        var astra0 = app.Companion("Astra")!;
        var nova0 = app.Companion("Nova")!;
        // Torq's starting width, compared within 0.5 after the others arrive to show that nobody
        // shrinks.
        double torqWidth = torq.Width;

        // Add Companions… opens the companion browser: the companions by pack, under headings and alphabetical,
        // three in a row above and two below; typing narrows the choice; a pack narrows it; each card adds one or
        // takes it off again, and the list keeps its place.
        var torqOn = pick(app.Dock!, "Torq");                                  // on Torq's dock
        bool offered = torqOn is { On: true, Enabled: false }
                       && pick(app.Dock!, "Jewel Dragon") is { On: false, Enabled: true };
        var dockMenu = app.Dock!.DockMenu()!;
        // Matched on the exact header with its ellipsis; if no item matches, no click is raised,
        // browser stays null and every browser check fails.
        var companionsItem = dockMenu.Items.OfType<MenuItem>().FirstOrDefault(i => (i.Header as string) == "Add Companions…");
        companionsItem?.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        await Pause(0.8);
        var browser = app.CompanionBrowser;
        var headings = browser?.Headings.ToList() ?? new List<string>();
        var packs = headings.Where(h => h != "Sidekicks").ToList();                     // the dev build's strays come last
        // Packs must number exactly Characters.Crews.Length and be in case-insensitive order; a
        // Sidekicks heading must come last when app.Sidekicks exists, and otherwise there must be
        // no extra heading.
        bool formed = packs.Count == Characters.Crews.Length
                      && packs.SequenceEqual(packs.OrderBy(h => h, StringComparer.CurrentCultureIgnoreCase))
                      && (app.Sidekicks == null ? packs.Count == headings.Count : headings.LastOrDefault() == "Sidekicks");
        List<(double x, double y)> spots = browser?.CardSpots.Take(5).ToList() ?? new List<(double x, double y)>();
        // Five cards, three in a row above and two below, the first column of each level at the same x, the row
        // below indented — checked off the cards' own geometry, so the dev build's stray companions (one more
        // piece to a header) can't fail it.
        bool fivesplit = spots.Count == 5 && spots[0].y == spots[2].y && spots[3].y == spots[4].y && spots[3].y > spots[0].y
                         && Close(spots[3].x - spots[0].x, 374 / 3.0, 0.5) && Close(spots[4].x - spots[3].x, 748 / 3.0, 0.5);
        var searches = new List<string>();
        if (browser != null)
        {
            foreach (var (query, pack) in new[] { ("Raptor", "All Packs"), ("Haunted Harvest", "All Packs"), ("no-such-companion", "All Packs"), ("", "Jurassic Rascals") })
            {
                browser.Query = query; browser.PackFilter = pack;
                await Pause(0.2);
                searches.Add($"{browser.Shown.Count}:{string.Join("/", browser.Shown.Take(2))}");
            }
            // Filters are cleared before scrolling, so the offset is measured on the full list.
            browser.Query = ""; browser.PackFilter = "All Packs";
            await Pause(0.3);
            browser.ScrollTo(600);                                                      // the pack's end
            await Pause(0.2);
        }
        // The offset before the card is toggled; held compares against it.
        double scrolled = browser?.Scrolled ?? 0;
        browser?.Choose("Jewel Dragon");                                                // takes a seat on Torq's dock; stays open
        await Pause(0.6);
        // A card counts as added only when the dock's lineup has it and its card has turned into a
        // Remove button.
        bool added = app.Dock.Lineup.Any(s => s.Name == "Jewel Dragon")
                     && browser?.Buttons.Any(b => AutomationProperties.GetName(b) == "Remove Companion: Jewel Dragon") == true;
        // Requiring more than 100 means a list still at the top cannot pass for one that kept its
        // place.
        bool held = browser != null && Close(browser.Scrolled, scrolled, 1) && scrolled > 100;   // the list kept its place
        browser?.Choose("Jewel Dragon");                                                // remove it again
        await Pause(0.6);
        browser?.Choose("Torq");                                                        // the dock's last companion stays
        await Pause(0.3);
        var afterBrowser = DockResidents();
        // Torq is the only resident, so choosing his card must leave the dock exactly as ["Torq"].
        bool browserKept = ((ReadOnlySpan<string>)afterBrowser).SequenceEqual(["Torq"]);
        save("63-companion-browser", browser == null ? Array.Empty<Window>() : new Window[] { browser });
        browser?.Close();
        await Pause(0.3);
        check("Add Companions… opens the companion browser: packs alphabetical under headings (the development build's Sidekicks last), three over two for a pack of five, search by name or pack, a pack filter, and cards that add and remove where the list was scrolled",
              formed && fivesplit && searches.SequenceEqual(new[] { "1:Raptor", "5:Lantern Ghost/Mushroom Witch", "0:", "5:Ankylosaurus/Brontosaurus" })
              && added && held && browserKept,
              $"headings {string.Join(", ", headings)}; layout {fivesplit}; searches {string.Join(" | ", searches)}; card {added}; scroll {scrolled:F0}→{browser?.Scrolled:F0}; unchanged {browserKept}");

        // Switching companions on in the dock's menu seats them on a personal dock — any companions, from any pack,
        // in rows of up to four across the floor.
        string[] chosen = ["Astra", "Jewel Dragon", "Windup Knight", "Nova"];
        // Toggled one at a time with short gaps, in this order, which is also the expected seating
        // order after Torq.
        foreach (var name in chosen)
        {
            ToggleOnDock(name);
            await Pause(0.3);
        }
        await Pause(1.2);                                                                // the arrivals, then everyone settles
        var dock = app.Dock!;
        // Snapshot reused by the striking-toy check, which locates Torq in it.
        var five = DockResidents();
        string[] guests = dock.Lineup.Where(s => s.Guest).Select(s => s.Name).ToArray();
        save("64-torq-dock-five", Array.Empty<Window>());
        check("Choose Companions seats any companion on a personal dock, from any pack, after its own, in rows of up to four across the floor",
              offered && ((ReadOnlySpan<string>)five).SequenceEqual(["Torq", "Astra", "Jewel Dragon", "Windup Knight", "Nova"]) && SeatsOnFloor(dock),
              string.Join(", ", dock.SeatWindows.Select(at)));
        check("companions out on the desktop move onto the dock; ones switched off there sit as dock-only guests; nobody shrinks",
              ReferenceEquals(astra0.Dock, dock) && ReferenceEquals(nova0.Dock, dock)
              && ((ReadOnlySpan<string>)guests).SequenceEqual(["Jewel Dragon", "Windup Knight"]) && DockGuests() == 2
              && Close(torq.Width, torqWidth, 0.5),
              $"guests {string.Join(", ", guests)}; Torq {torqWidth:F1} → {torq.Width:F1} DIP");

        // They take turns at the striking toy: each activation picks the companion on the job and its own kind of hit.
        var flashes = new List<string>();
        for (int i = 0; i < 3; i++)
        {
            // Each turn waits 0.5 s before reading the flash, then 1.9 s more so the next
            // activation starts fresh, 2.4 s per turn.
            dock.ActivateToy(DockRegion.Bag, 1);
            await Pause(0.5);
            flashes.Add(dock.Effects.LastFlash);
            await Pause(1.9);
        }
        // Wrapping with % 5 takes the three names after Torq in the five-name lineup; with Torq at
        // 0, that is indexes 1, 2 and 3.
        int first = Array.FindIndex(five, IsTorq);
        check("at the striking toy the companions take turns, each with its own basic attack",
              first >= 0 && Enumerable.All(Enumerable.Range(0, 3), i => BasicAttackFlashed(five[(first + 1 + i) % 5])) && flashes.Distinct().Count() == 3, string.Join(", ", flashes));

        // Settings lists none of a personal dock's companions and offers no training with the striking toy;
        // switching Nova off in the dock's menu sends it back to its desktop spot.
        app.ShowSettings(null);
        await Pause(1.0);
        // First throws if ShowSettings opened no SettingsWindow, which ends the run instead of
        // recording a failure.
        var settingsWindow = Enumerable.First(app.Windows.OfType<SettingsWindow>());
        bool listGone = !SelfTest.AllElements(settingsWindow).OfType<CheckBox>().Any(e => (AutomationProperties.GetName(e) ?? "").StartsWith("On this dock: "))   // personal docks hold no switches
                        && !SelfTest.AllElements(settingsWindow).OfType<TextBlock>().Any(t => t.Text == "Companions on this dock");
        bool noTraining = !SelfTest.AllElements(settingsWindow).OfType<Button>().Any(b => b.Content as string == "Train with Striking Toy");
        ToggleOnDock("Nova");
        await Pause(0.8);
        // After Nova leaves, four of the five stay stored for this dock's design.
        check("Settings lists none of the dock's companions and offers no Train with Striking Toy; switching one off in the dock's menu sends it back to the desktop",
              listGone && noTraining && !((ReadOnlySpan<string>)DockResidents()).Contains("Nova") && nova0.Dock == null && nova0.IsVisible && settings.MembersFor(dock!.Design).Length == 4,
              $"list gone {listGone}, training gone {noTraining}; {string.Join(", ", DockResidents())}");

        // Even the dock's own companion can leave: switching Torq off sends him back out to the desktop. Astra and
        // the Windup Knight leave too; Jewel Dragon, the last one, has its switch on but disabled, can't be switched
        // off, and speaks for the app.
        ToggleOnDock("Torq");
        await Pause(0.6);
        bool back = torq.Dock == null && torq.IsVisible && torq.Owner == null;
        ToggleOnDock("Astra");
        await Pause(0.3);
        ToggleOnDock("Windup Knight");
        await Pause(0.8);
        var dragonSwitch = pick(app.Dock!, "Jewel Dragon");
        // SetMember must refuse to remove the last companion and return false.
        bool stuck = !settings.SetMember(app.Dock!.Design, "Jewel Dragon", false);
        check("even the dock's own companion can leave, back to its desktop spot; guests close when they go; the last one stays (its menu item is off) and speaks for the app",
              back && astra0.Dock == null && ((ReadOnlySpan<string>)DockResidents()).SequenceEqual(["Jewel Dragon"]) && DockGuests() == 1
              && dragonSwitch is { On: true, Enabled: false } && stuck && app.Speaker()?.Profile.Name == "Jewel Dragon",
              $"{string.Join(", ", DockResidents())}; Torq back {back}; guests {DockGuests()}; speaker {app.Speaker()?.Profile.Name}");

        // Each dock keeps its own companions: Halo's dock still seats Halo, and after switching back Torq's seats
        // Jewel Dragon again, still a dock-only guest, with Torq out on the desktop.
        app.SetDockDesign("halo-companion", false);
        await Pause(1.2);
        var housemates = DockResidents();
        app.SetDockDesign("torq-companion", false);
        await Pause(1.2);
        var torqResidents = DockResidents();
        check("each dock keeps its own companions: Halo's still seats Halo, and Torq's Jewel Dragon after switching back (still a guest, not switched on for the desktop)",
              ((ReadOnlySpan<string>)housemates).SequenceEqual(["Halo"]) && ((ReadOnlySpan<string>)torqResidents).SequenceEqual(["Jewel Dragon"])
              && torq.Dock == null && !app.State.Companions.First(p => p.Name == "Jewel Dragon").Enabled && DockGuests() == 1,
              $"Halo's {string.Join(", ", housemates)}; Torq's {string.Join(", ", torqResidents)}");

        // Back to Torq alone on his dock, at the spot he was dragged to.
        ToggleOnDock("Torq");
        await Pause(0.3);
        ToggleOnDock("Jewel Dragon");
        await Pause(0.8);
        // Puts back the dragged placements removed at the start, and PlaceResidents applies them
        // to the seated residents.
        foreach (var (key, vector) in others) settings.Placements[key] = vector;
        app.Dock!.PlaceResidents();
        await Pause(0.3);
        check("Torq's dock back to Torq alone, at his dragged spot",
              ((ReadOnlySpan<string>)DockResidents()).SequenceEqual(["Torq"]) && ReferenceEquals(torq.Dock, app.Dock) && DockGuests() == 0
              && others.All(p => PlacementHolds(p)), $"{string.Join(", ", DockResidents())} at {app.Dock!.ResidentFeet?.X:F0}");
        settingsWindow.Close();

        // Astra's arcade dock seats Comet beside her, and the starter dock the Windup Knight; each goes home when
        // switched off again.
        app.SetDockDesign("astra-mini", true);
        await Pause(1.3);
        ToggleOnDock("Comet");
        await Pause(1.2);
        var arcade = app.Dock!;
        var two0 = DockResidents();
        bool mateLoc = SeatsOnFloor(arcade);
        string mateSeats = string.Join(", ", arcade.SeatWindows.Select(at));
        save("66-astra-arcade-two", Array.Empty<Window>());                              // the arcade with Comet
        ToggleOnDock("Comet");
        await Pause(0.8);
        check("Astra's arcade dock seats Comet beside her on its floor; he goes home when he leaves",
              ((ReadOnlySpan<string>)two0).SequenceEqual(["Astra", "Comet"]) && mateLoc
              && ((ReadOnlySpan<string>)DockResidents()).SequenceEqual(["Astra"]) && app.Companion("Comet")!.Dock == null, mateSeats);
        app.SetDockDesign("nika", true);
        await Pause(1.3);
        ToggleOnDock("Windup Knight");
        await Pause(1.2);
        var starter = app.Dock!;
        var pair0 = DockResidents();
        bool pairLoc = SeatsOnFloor(starter);
        string pairSeats = string.Join(", ", starter.SeatWindows.Select(at));
        save("67-starter-two", Array.Empty<Window>());                                   // the starter dock with the Knight
        ToggleOnDock("Windup Knight");
        await Pause(0.8);
        check("the Starter Companion Dock seats Astra and the Windup Knight across its wide floor",
              ((ReadOnlySpan<string>)pair0).SequenceEqual(["Astra", "Windup Knight"]) && pairLoc
              && ((ReadOnlySpan<string>)DockResidents()).SequenceEqual(["Astra"]) && DockGuests() == 0, pairSeats);
        // Ends on the default design, so later runs start from the same dock.
        app.SetDockDesign("torq-companion", false);                                     // leave the app on its default
        await Pause(1.2);
        // Stops here, before the local helpers below.
        return;

        // Toggles through the current dock, app.Dock, so companions out on the desktop can be switched too.
        void ToggleOnDock(string name)                                        // through the dock's menu: one switch at a time
            => app.Dock!.Toggle(name);
        // Returns a fresh array of the current dock's resident names in order, so earlier
        // snapshots stay unchanged by later toggles.
        string[] DockResidents() => app.Dock!.SeatWindows.Select(w => w.Profile.Name).ToArray();
        // Counts the guests on whichever dock is current when it is called.
        int DockGuests() => app.Dock!.Guests.Count;
        // The named companion's card in the dock's Choose Companions list, null when it has none.
        CompanionBrowserWindow.Choice? pick(DockWindow d, string name) => d.CompanionChoices().FirstOrDefault(c => c.Name == name);
        // Inclusive on both sides, as Near.
        bool Close(double a, double b, double tolerance) => Near(a, b, tolerance);
        bool IsTorq(string name) => name == "Torq";
        // Whether the companion's own basic attack is among the striking-toy flashes.
        bool BasicAttackFlashed(string name) => ThreeActionCatalog.Shared.AbilityName(name, 0) is { } basic && flashes.Contains(basic);
        // Every seat stands on the dock's floor (its standing outline, to 0.6 units), at most four
        // to a row.
        bool SeatsOnFloor(DockWindow d)
        {
            var feet = d.SeatFeet();
            return feet.Count == d.SeatWindows.Count
                   && feet.All(f => d.Design.Floored(f.X, f.Y) is var on && Close(on.X, f.X, 0.6) && Close(on.Y, f.Y, 0.6))
                   && feet.GroupBy(f => Math.Round(f.Y)).All(row => row.Count() <= 4);
        }
        // A seat as "Name x,y" in design units on the dock it reports.
        string at(CompanionWindow w) => w.Dock?.FeetOf(w) is { } f ? $"{w.Profile.Name} {f.X:F0},{f.Y:F0}" : $"{w.Profile.Name} off the dock";
        // A saved placement holds when its companion, if seated on the current dock, stands at the
        // saved spot (to 0.6 units).
        bool PlacementHolds(KeyValuePair<string, double[]> p)
        {
            var d = app.Dock!;
            if (d.SeatWindows.FirstOrDefault(w => p.Key == d.Design.Key + "." + w.Profile.Name) is not { } w) return true;
            var spot = d.Design.Feet(p.Value);
            return d.FeetOf(w) is { } f && Close(f.X, spot.X, 0.6) && Close(f.Y, spot.Y, 0.6);
        }
    }
}
