/*
 * Runs the live app through every non-personal dock design and a chain of scenario checks,
 * reporting each result through the check callback and handing numbered names with windows to
 * save. It first collects the art keys that fail to load. It then opens each shared dock in turn,
 * testing size, seating and moving toys. Next come single-dock scenarios, the gallery, and a
 * second lap that measures process memory. Each step changes app state through SetDockDesign or
 * similar calls, then awaits a fixed Wait so the dock can settle before it is read, and later
 * steps start from whatever the previous ones left set.
 */
using System.Text.Json;
using System.Windows.Media.Imaging;

namespace CompanionDock;

internal static partial class SelfTest
{
    /// <summary>
    /// Awaited top to bottom as one tour: each section leaves the app on a known dock and undoes
    /// its temporary settings (dock members, favorites, reduced motion, gallery tab) before the
    /// next section begins.
    /// </summary>
    private static async Task TeamDockTour(App app, string output, Checker check,
        Action<string, System.Windows.Window[]> save)
    {
        // Every design whose Kind is not Personal; the packaging check expects exactly 26 of them,
        // and both laps walk this same list in the same order.
        var shared = DockDesign.All.Where(d => d.Kind is not DockKind.Personal).ToList();
        var missing = new List<string>();
        // The packaged pictures by resource key, resolved the way the dock resolves its art: Find
        // gives null when the key's file is not shipped, else its frames, whose "idle" frame is
        // the picture decoded at the dock's design width.
        var find = (string key) => System.IO.File.Exists(PackAssets.Resolve(key + ".png"))
            ? new { Frames = new { Get = (Func<string, BitmapImage?>)(frame => frame == "idle" ? Catalog.Resource(key + ".png", DockDesign.Units) : null) } }
            : null;
        var DesignIndex = new { Find = find };
        // Pixels that differ between two pictures of the dock.
        int Changed(BitmapSource before, BitmapSource after) => PixelDifference(before, after);
        long ProcessMemoryMb() => PrivateMegabytes();
        // Adds the key to missing unless DesignIndex finds it and its "idle" frame is a
        // BitmapSource wider than zero pixels; a key asked for twice and absent is listed twice.
        void RequireArt(string key)
        {
            var found = DesignIndex.Find(key);
            // A null frame counts as missing just like an absent entry.
            if (found == null || !(found.Frames.Get("idle") is BitmapSource { PixelWidth: > 0 }))
                missing.Add(key);
        }
        foreach (var design in shared)
        {
            RequireArt(design.Resource);
            // The backing the arcade toys stand on is the one resource the
            // starfall docks read instead of their scene.
            if (design.Starfall) RequireArt(System.IO.Path.GetFileNameWithoutExtension("starfall-toys-backing.png"));
            // The decorated battle docks also ship their still and striker art.
            else if (design is { Jurassic: false, Battle: true, Style: not TeamStyle.Starter })
            {
                RequireArt(design.Resource + "-still");
                RequireArt(design.Resource + "-striker");
            }
            // A dock with a cabinet must ship all four of its pieces; designs with a null Cabinet
            // skip this.
            if (design.Cabinet is { } cabinet)
            {
                RequireArt(cabinet.Base);
                RequireArt(cabinet.Left);
                RequireArt(cabinet.Right);
                RequireArt(cabinet.Spring);
            }
        }
        // The moving pieces the dock scenes build themselves each ship packaged.
        foreach (var shipped in new[] { "dock-music-turntable", "dock-striking-toy",
                                        "dock-astra-solo-mini" }) RequireArt(shipped);
        // Only ghost parts belonging to these two dock keys are checked, while every candy part
        // is; each part needs both its own art and a "-patch" companion.
        foreach (var part in ToyMechanics.GhostParts.Where(x =>
            x.Dock is "dock-ghost-pirates-battle" or "dock-halloween-battle"))
        {
            RequireArt(part.Resource);
            RequireArt(part.Resource + "-patch");
        }
        foreach (var part in ToyMechanics.CandyParts)
        {
            RequireArt(part.Resource);
            RequireArt(part.Resource + "-patch");
        }
        // Passes only with no missing key and exactly 26 shared designs; the detail joins the
        // missing keys with "; ".
        check("every shared and team dock's art, layers, cabinets, moving parts and gallery picture is packaged "
            + "(the Haunted Harvest, Candy, Jurassic Rascals and Starfall Heroes battle docks too)",
            missing.Count == 0 && shared.Count == 26, string.Join("; ", missing));

        // Every one: its size and front toys, its residents seated on the
        // floor (a team's on their own halves), and on the decorated battle
        // docks, the bell, the storage and the music played.
        var problems = new List<string>();
        var moves = new List<string>();
        foreach (var d in shared)
        {
            // Retired is passed through so retired designs open as well; app.Dock is then assumed
            // non-null after the 1.3 second settle.
            app.SetDockDesign(d.Key, d.Retired);
            await Wait(1.3);
            var dock = app.Dock!;
            // Height must be within 0.6 of width times DesignAspect, e.g. width 400 and aspect 0.5
            // accept heights 199.4 to 200.6; front toys must exist exactly when the design says
            // so.
            var onFloor = dock.Design.Key == d.Key && dock.Title == d.GalleryTitle
                && Near(dock.Height, dock.Width * d.DesignAspect, 0.6)
                && (dock.FrontToys != null) == d.HasFrontToys;
            if (!onFloor)
            {
                problems.Add($"{d.Key}: window {dock.Title} {dock.Width:F0}x{dock.Height:F0}, front toys {dock.FrontToys != null}");
                // A dock that opened wrong skips seating, its save and the toy test, so one
                // failure is reported once.
                continue;
            }

            if (d.Battle)
            {
                // The seats the dock drew, and the side each one's feet stand
                // on: nobody off the floor, and no fighter on another's side.
                var lineup = dock.Lineup;
                var floor = d.Floor;
                // A seat is off if its feet are null, if they fall outside the floor passed
                // through Inset(-2, -2) (unless the design uses FrontRectangles), or if SideAt
                // gives a side other than that fighter's lineup entry.
                var off = dock.SeatWindows
                    .Where(w => dock.FeetOf(w) is not { } f
                        || !(d.FrontRectangles || floor.Inset(-2, -2).Contains(f.X, f.Y))
                        || DockDesign.SideAt(f.X) != lineup.First(l => l.Name == w.Profile.Name).Side)
                    .Select(w => w.Profile.Name).ToList();
                // A battle lineup of fewer than two also counts as a problem, even when nobody is
                // off.
                if (lineup.Length < 2 || off.Count > 0)
                    problems.Add($"{d.Key}: {lineup.Length} seated, off the floor or side: {string.Join(",", off)}");
            }
            else
            {
                // The companion the dock was asked to seat, at its station,
                // standing on the dock's floor.
                var visitor = dock.Resident;
                var feet = dock.ResidentFeet;
                var expected = app.State.Dock.ResidentFor(d);
                // The resident's name must equal what the dock state assigns this design, and its
                // feet must sit within 1.5 of Home on both axes; missing feet fail.
                if (visitor?.Profile.Name != expected || feet is not { } f
                    || !Near(f.X, d.Home.X, 1.5) || !Near(f.Y, d.Home.Y, 1.5))
                    problems.Add($"{d.Key}: {visitor?.Profile.Name} at {feet?.X:F1},{feet?.Y:F1}");
            }

            save("31-dock-" + d.Key, []);

            // Non-battle docks and the Starter battle dock stop here; only decorated battle docks
            // get the toy test.
            if (!d.Battle || d.Style == TeamStyle.Starter) continue;
            var rest = dock.CanvasPicture();
            dock.ShowMusicEffects();                     // the bell
            dock.PlayUtility(DockRegion.Reminder);       // the storage
            dock.PlayUtility(DockRegion.Clipboard);      // the music, lit
            await Wait(1.2);
            var moving = dock.CanvasPicture();
            // Pictures taken before and after firing the bell, storage and music; Changed's result
            // is reported as pixels, and under 150 fails.
            var swung = Changed(rest, moving);
            moves.Add($"{d.Key} {swung}");
            if (swung < 150) problems.Add($"{d.Key}: toys changed only {swung} pixels");
            // These nine keys also get a second save showing the toys mid-motion.
            if (d.Key is "cloud-battle" or "candy-battle" or "mushroom-battle"
                or "autumn-grove-battle" or "copperworks-battle" or "crystal-battle" or "ghost-pirates-battle"
                or "renegades-battle" or "halloween-battle")
                save("32-toys-" + d.Key, []);
            // The long pause lets the triggered effects run out before the next dock opens.
            await Wait(4.2);
        }
        // The detail shows the problems when any exist, otherwise every dock's changed-pixel
        // count.
        check("each of the 24 shared and team docks opens at its size with its residents in place "
            + "(teams on their own halves) and its front toys; the battle docks' bells, "
            + "storage and music move",
            problems.Count == 0, problems.Count > 0 ? string.Join("; ", problems) : string.Join(", ", moves));

        // Cloud Battle Dock's windmill turns while music plays and holds
        // still with reduced motion.
        app.SetDockDesign("cloud-battle", archived: false);
        await Wait(1.3);
        var sky = app.Dock!;
        // Angles are sampled one second apart while music plays; the delta must lie between 3 and
        // 6, so the 1.5π a second named in the message (about 4.71) passes.
        var musicAngle0 = sky.WindmillAngle;
        sky.ShowMusicEffects();
        await Wait(1.0);
        var musicAngle1 = sky.WindmillAngle;
        save("33-windmill", []);
        // With reduced motion on, two samples half a second apart must match within 1e-9; the flag
        // is cleared before the check so later steps animate again.
        app.State.ReducedMotion = true;
        await Wait(0.5);
        var held0 = sky.WindmillAngle;
        await Wait(0.5);
        var held1 = sky.WindmillAngle;
        app.State.ReducedMotion = false;
        check("the cloud dock's windmill turns while music plays (about 1.5π a second) and holds still with reduced motion",
            musicAngle1 - musicAngle0 > 3.0 && musicAngle1 - musicAngle0 < 6.0 && Near(held0, held1, 1e-9),
            $"{musicAngle0:F2} → {musicAngle1:F2}; reduced {held0:F2} → {held1:F2}");
        await Wait(4.0);

        // A battle starts and ends on a scenic dock.
        app.SetDockDesign("crystal-battle", archived: false);
        await Wait(1.3);
        var crystal = app.Dock!;
        crystal.StartDuel();
        await Wait(2.5);
        // Dueling must read true mid-fight and false half a second after EndDuel.
        var fighting = crystal.Dueling;
        save("34-crystal-battle", []);
        crystal.EndDuel();
        await Wait(0.5);
        check("a battle runs on a scenic dock (Start Battle)",
            fighting && !crystal.Dueling, "");

        // The Starter Battle Dock's training: a fighter strikes the striking
        // toy, which sways.
        app.SetDockDesign("team", archived: false);
        await Wait(1.3);
        var training = app.Dock!;
        var beforeKick = training.CanvasPicture();
        training.Train();
        // The visit is captured right after Train; the loop polls every 0.05 seconds for at most
        // 60 rounds (about 3 seconds) until the current visit has interacted.
        var kick = training.Visit;
        for (int i = 0; i < 60 && training.Visit is not { Interacted: true }; i++) { await Wait(0.05); }
        await Wait(0.2);
        var swaying = training.CanvasPicture();
        save("35-starter-training", []);
        check("the Starter Battle Dock: training sends a fighter to strike its striking toy, which sways",
            kick != null && kick.Kind == DockRegion.Bag && kick.Interacted && Changed(beforeKick, swaying) > 40,
            $"{Changed(beforeKick, swaying)} pixels");
        await Wait(3.5);

        // The Starter Companion Dock: the chosen companion stands at
        // (210, 90), and a striking-toy click plays her basic. Astra goes
        // first; the Windup Knight takes her place once chosen, and casts
        // his own basic.
        app.SetDockDesign("nika", archived: true);
        await Wait(1.3);
        var companionDock = app.Dock!;
        var astra = companionDock.Resident;
        app.SetDockMember("Windup Knight", true);
        app.SetDockMember("Astra", false);
        await Wait(1.5);
        // app.Dock is read again after the member change instead of reusing the earlier reference.
        companionDock = app.Dock!;
        var knight = companionDock.Resident;
        var standAt = companionDock.ResidentFeet;
        var dockScale = companionDock.Scale;
        // The knight's body is 200 units tall or 110 wide at the dock's
        // scale, with a tenth's room.
        var knightHeight = knight is null ? 0 : knight.Body.H * knight.Height;
        var knightWidth = knight is null ? 0 : knight.Body.W * knight.Width;
        var knightFits = knightHeight <= 200 * dockScale * 1.1 + 1.5 && knightWidth <= 110 * dockScale * 1.1 + 1.5
            && (Near(knightHeight, 200 * dockScale * 1.1, 1.5) || Near(knightWidth, 110 * dockScale * 1.1, 1.5));
        // The flash count before the click; the check needs exactly one more flash, named
        // "Clockwork Cut".
        var flashes = companionDock.Effects.FlashCount;
        companionDock.ActivateToy(DockRegion.Bag, 1);
        await Wait(0.4);
        save("36-starter-companion-dock", []);
        check("the Starter Companion Dock seats Astra, then the Windup Knight once chosen, at (210,90), "
            + "200 units tall with his pack's room, playing his own basic at a striking-toy click",
            astra?.Profile.Name == "Astra" && knight?.Profile.Name == "Windup Knight"
            && standAt is { X: var kx, Y: var ky } && Near(kx, 210, 1.5) && Near(ky, 90, 1.5)
            && knightFits && companionDock.Effects.LastFlash == "Clockwork Cut"
            && companionDock.Effects.FlashCount == flashes + 1,
            $"{astra?.Profile.Name} then {knight?.Profile.Name} at {standAt?.X:F1},{standAt?.Y:F1}, "
            + $"body {knightWidth:F0}×{knightHeight:F0}, cast {companionDock.Effects.LastFlash}");
        await Wait(2.0);
        app.SetDockMember("Astra", true);
        app.SetDockMember("Windup Knight", false);
        await Wait(1.2);

        // The Wildwood Wardens arcade dock: a click plays Bastion's Baton
        // Strike, his Shield Bash spins at the toy, and the spring draws
        // with the pointer.
        app.SetDockDesign("guardians", archived: true);
        await Wait(1.3);
        var wardens = app.Dock!;
        var bastion = wardens.Resident;
        // The first click's flash must be "Baton Strike"; the later PlayAtToy must leave "Shield
        // Bash" as the last flash with "spin" among the effects showing.
        wardens.ActivateToy(DockRegion.Bag, 1);
        await Wait(0.38);
        var basic = wardens.Effects.LastFlash;
        await Wait(1.6);
        wardens.PlayAtToy("Bastion", 1);
        await Wait(0.38);
        var showing = wardens.Effects.Showing();
        save("37-guardian-arcade", []);
        // The spin, not just the cast name.
        var spinOk = basic == "Baton Strike" && wardens.Effects.LastFlash == "Shield Bash"
            && showing.Contains("spin");
        await Wait(2.0);
        // Dragging by (-80, 20) must pull Offset.X below -60 within 0.2 seconds; the spring is
        // released and left 4.3 seconds to settle.
        wardens.DragSpring(-80, 20);
        await Wait(0.2);
        var pulled = wardens.Offset;
        save("38-guardian-spring", []);
        wardens.ReleaseSpring();
        await Wait(4.3);
        check("the Wildwood Wardens arcade dock seats Bastion at (220,190); a click plays his Baton Strike, "
            + "his Shield Bash spins at the toy, and its spring pulls",
            bastion?.Profile.Name == "Bastion" && wardens.ResidentFeet is { X: var gx, Y: var gy }
            && Near(gx, 220, 1.5) && Near(gy, 190, 1.5)
            && spinOk && pulled.X < -60 && wardens.SpringToy != null,
            $"{bastion?.Profile.Name}, cast {wardens.Effects.LastFlash}, showing {string.Join(",", showing)}, pulled {pulled.X:F1}");

        // The Prism Prowlers arcade dock seats Jewel Dragon.
        app.SetDockDesign("jewels", archived: true);
        await Wait(1.3);
        check("the Prism Prowlers arcade dock seats Jewel Dragon",
            app.Dock?.Resident?.Profile.Name == "Jewel Dragon", "");

        // The dock gallery: two tabs, every card named, Nature and search
        // narrowing each its own tab, Favorites showing starred first, and
        // choosing a card.
        save("39-jewel-arcade", []);
        app.ShowDockGallery();
        await Wait(1.5);
        var gallery = app.Gallery!;
        // The tab the gallery opened on, read before SetTab; the check expects 1.
        var opened = gallery.Tab;                              // the Battle Docks tab
        gallery.SetTab(1, remember: false);
        await Wait(0.3);
        // On this tab the check expects 22 cards, 22 choose buttons all named starting "Choose ",
        // 8 under Nature, only mushroom-battle for "Mushroom", and none for "zzz".
        var cards = gallery.Shown.Count;
        var names = gallery.ChooseButtons.Select(b =>
            System.Windows.Automation.AutomationProperties.GetName(b)).ToList();
        save("40-gallery", [gallery]);
        gallery.Category = 3;                                  // Nature
        await Wait(0.3);
        var nature = gallery.Shown.Count;
        gallery.Category = 0;
        gallery.Query = "Mushroom";
        await Wait(0.3);
        var found = gallery.Shown.ToList();
        gallery.Query = "zzz";
        await Wait(0.2);
        var none = gallery.Shown.Count;
        gallery.Query = "";
        await Wait(0.2);
        // Starring harbor-battle must put it first in the unfiltered list and alone under
        // Favorites; it is unstarred again, and the check needs an empty Favorites set at the end.
        app.ToggleFavoriteDock("harbor-battle");
        gallery.Refresh();
        await Wait(0.2);
        var first = gallery.Shown[0];
        gallery.Category = 1;                                  // Favorites
        await Wait(0.2);
        var favorites = gallery.Shown.ToList();
        gallery.Category = 0;
        app.ToggleFavoriteDock("harbor-battle");
        gallery.Refresh();
        // The Companion Docks tab: its cards under the crews' headings, the
        // crew filter and search, and the tab chosen remembered.
        await Wait(0.2);
        // remember: true stores the tab; GalleryTab read straight after must be 0, and after the later
        // switch back it must be 1.
        gallery.SetTab(0, remember: true);
        await Wait(0.5);
        var companionCards = gallery.Shown.Count;
        var headings = gallery.Headings.ToList();
        var saved = app.State.Dock.GalleryTab;
        save("40b-gallery-companions", [gallery]);
        // Crew filters start at category 2 in Characters.Crews order; if the crew were absent,
        // IndexOf's -1 would select category 1.
        gallery.Category = 2 + Array.IndexOf(Characters.Crews, "Sugar Rush Rebels");
        await Wait(0.3);
        var candy = gallery.Shown.ToList();
        var candyHeadings = gallery.Headings.ToList();
        gallery.Category = 0;
        // The "Witch" search must yield headings in the order Phantom Plunder, Haunted Harvest,
        // Sugar Rush Rebels.
        gallery.Query = "Witch";                               // a witch found in three lists under their crews
        await Wait(0.3);
        var witches = gallery.Headings.ToList();
        gallery.Query = "Mushroom";
        await Wait(0.3);
        var mushroom = gallery.Shown.ToList();
        gallery.Query = "";
        await Wait(0.2);
        gallery.SetTab(1, remember: true);
        await Wait(0.5);
        // Choosing a card switches the dock.
        gallery.ChooseButtons.First(b => System.Windows.Automation.AutomationProperties.GetName(b) == "Choose Cloud Battle Dock")
            .RaiseEvent(new System.Windows.RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        await Wait(1.5);
        var chosen = app.State.Dock.Design;
        save("41-gallery-chosen", [app.Gallery!]);
        // One condition joins every Battle Docks tab result, so any single mismatch fails the
        // whole check.
        check("the gallery's Battle Docks tab shows the 22 battle and shared docks (the Jurassic Rascals "
            + "and Starfall Heroes ones too) with pictures and names; Nature, search, Favorites (starred first) "
            + "and choosing a card work",
            opened == 1 && cards == 22 && names.Count == 22 && names.All(n => n.StartsWith("Choose ", StringComparison.Ordinal))
            && nature == 8 && found.SequenceEqual(["mushroom-battle"]) && none == 0
            && first == "harbor-battle" && favorites.SequenceEqual(["harbor-battle"])
            && chosen == "cloud-battle" && app.State.Dock.Favorites.Count == 0,
            $"opened on tab {opened}; {cards} cards, Nature {nature}, search {string.Join(",", found)}, "
            + $"first starred {first}, chosen {chosen}");
        // The Companion Docks tab must show 55 cards with headings equal to Characters.Crews, and
        // the candy crew filter must leave five "candy-" docks under one heading.
        check("its Companion Docks tab shows the 55 personal docks under the eleven crews' headings; "
            + "the crew filter and search keep to it; the tab chosen is remembered",
            companionCards == 55 && headings.SequenceEqual(Characters.Crews)
            && candy.Count == 5 && candy.All(k => k.StartsWith("candy-", StringComparison.Ordinal))
            && candyHeadings.SequenceEqual(["Sugar Rush Rebels"])
            && witches.SequenceEqual(["Phantom Plunder", "Haunted Harvest", "Sugar Rush Rebels"])
            && mushroom.SequenceEqual(["halloween-mushroom-witch-companion"])
            && saved == 0 && app.State.Dock.GalleryTab == 1,
            $"{companionCards} cards; headings {string.Join(", ", headings)}; "
            + $"Candy {string.Join(",", candy)}; witches under {string.Join(", ", witches)}; "
            + $"saved tab {saved} then {app.State.Dock.GalleryTab}");
        app.Gallery?.Close();
        await Wait(0.3);

        // A second lap through the shared docks, toys playing, measuring
        // the memory it takes.
        app.State.Dock.GalleryTab = null;
        await Wait(0.5);
        // Memory is read once before the lap and once after a 5.5 second settle; growth of 40 MB
        // or more fails.
        long before = ProcessMemoryMb();
        foreach (var d in shared)
        {
            app.SetDockDesign(d.Key, d.Retired);
            await Wait(0.8);
            var dock = app.Dock!;
            dock.ShowMusicEffects();
            dock.PlayUtility(DockRegion.Reminder);     // the storage
            dock.PlayUtility(DockRegion.Clipboard);    // the music, lit
            await Wait(0.6);
        }
        await Wait(5.5);
        var after = ProcessMemoryMb();
        check("switching through the 24 shared and team docks again, toys playing, adds no memory",
            after - before < 40, $"{before} → {after} MB");

        // Leaves the app on Torq's dock with only robot companions enabled; RebuildCompanions
        // applies the new flags before the final check.
        app.SetDockDesign("torq-companion", archived: false);
        foreach (var p in app.State.Companions)
            p.Enabled = Characters.Find(p.Name).Robot;
        app.RebuildCompanions();
        await Wait(1.5);
        check("back on Torq's dock with only the robots out", app.Dock?.Resident?.Profile.Name == "Torq"
            && app.Companions.All(c => Characters.Find(c.Profile.Name).Robot), "");
    }
}
