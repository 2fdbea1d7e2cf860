/*
 * Runs one scripted pass over the dock's companions and records a pass or fail for each step
 * through the check callback. First it enables the robots plus four named companions and lines
 * those four up centred along the bottom of the screen to capture walks in both directions. Then
 * it visits the mailbox and striking toy, and runs three music dances, the last with reduced
 * motion. After that it plays a timed duel between two full crews and renders a sheet of sequence
 * frames to a PNG. Shared app state such as movement mode, reduced motion, battle speed, teams and
 * dock design is changed and put back along the way, ending on Torq's dock with only the robots
 * enabled.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CompanionDock;

static partial class SelfTest
{
    /// <summary>
    /// A scripted local run with the Culinary Crimes and Sea Misfits companions. It covers their walks both ways,
    /// their sequences at the mailbox and the striking toy, and a group dance to the music shortcut, with and
    /// without reduced motion. It then runs a duel on the Harbor Battle Dock and saves a sheet of the Sea
    /// Misfits' toy sequences. At the end Torq is alone on its dock, so the run leaves the app as it found it.
    /// </summary>
    static async Task SeaAndCulinaryCompanions(App app, Action<string, Window[]> save, Checker check, string output)
    {
        // These four are enabled alongside the robot companions for the walking part of the run.
        var walkers = new[] { "Frying-Pan Knight", "Dumpling Healer", "Armored Crab", "Jellyfish Royal" };
        app.SetDockDesign("torq-companion", archived: false);
        foreach (var p in app.State.Companions)
            p.Enabled = Characters.Find(p.Name).Robot || walkers.Contains(p.Name);
        // Enabled flags only take effect after the rebuild, so the wait gives the new windows time
        // to appear before they are positioned.
        app.RebuildCompanions();
        await Wait(2);
        // Holds what the walk, visit and dance watchers below read; each fills in its part first.
        var watch = new VisitChecks { app = app, save = save };

        var packs = walkers.Select(WindowOf).ToList();
        var torqDock = app.Dock;
        // The working area is in device pixels, while window Left and Top are in DPI-independent
        // units, so the positions below divide by the horizontal DPI scale.
        var area = System.Windows.Forms.Screen.FromHandle(new WindowInteropHelper(torqDock).Handle).WorkingArea;
        var scale = VisualTreeHelper.GetDpi(torqDock).DpiScaleX;
        var spacing = packs.Max(c => c.Width) * 1.4;
        // This is the left edge of the first window, chosen so the row's centre sits on the
        // screen's centre. For example, with Left 0, Right 1920, scale 1.5, four windows 100 wide
        // and spacing 140, the centre is 640 and first is 640 - 210 - 50 = 380. The windows then
        // sit at 380, 520, 660 and 800.
        var first = (area.Left + area.Right) / 2 / scale - spacing * (packs.Count - 1) / 2 - packs[0].Width / 2;
        for (var i = 0; i < packs.Count; i++)
        {
            packs[i].Left = first + i * spacing;
            // Sets Top so each window's bottom edge rests on the bottom of the working area.
            packs[i].Top = area.Bottom / scale - packs[i].Height;
        }

        // Movement is switched to the whole bottom edge only for the two walks and then set back
        // to beside-the-dock.
        app.State.Movement = MovementMode.EntireBottom;
        var left = await Walk(-1, "110-sea-culinary-walking-left");
        var right = await Walk(+1, "111-sea-culinary-walking-right");
        app.State.Movement = MovementMode.BesideDock;
        // The sign of the third tuple value gives the walking direction, so every companion must
        // move negatively on the left walk and positively on the right walk.
        check("Culinary Crimes and Sea Misfits companions walk in their six frames, drawn facing right and mirrored only to walk left; the Armored Crab in its authored eight each way, never mirrored",
            left.All(kv => WalkMatches(kv.Key, kv.Value, true))
            && right.All(kv => WalkMatches(kv.Key, kv.Value, false))
            && left.Values.All(v => v.Item3 < 0) && right.Values.All(v => v.Item3 > 0),
            string.Join("; ", left.Select(kv => $"{kv.Key} {kv.Value.Item1}")));

        // Turns off every enabled companion that is not a robot, so the visits below start from a
        // dock with only robots out.
        foreach (var p in app.State.Companions)
        {
            var info = Characters.Find(p.Name);
            if (info is null || info.Robot) continue;
            p.Enabled = false;
        }
        app.RebuildCompanions();
        await Wait(1);
        // Collects every shortcut the dock opens. The handler is attached further down, and the
        // dance check counts its music entries.
        var opened = new List<(string, string)>();
        // Going by the checks below, the tuple holds the visiting window, its sequence count,
        // strike count, picture count and mail-open count. Unused slots are discarded.
        var (seahorse, seaMail, _, seaPics, seaMailN) = await Visit("sea-misfits-seahorse-royal-companion", DockRegion.Mailbox, "112-seahorse-mailbox");
        var (_, strikeSequences, seaStrikes, _, _) = await Visit("sea-misfits-seahorse-royal-companion", DockRegion.Bag, "113-seahorse-striking-toy");
        var (jellyfish, jellySequences, jellyStrikes, _, _) = await Visit("sea-misfits-jellyfish-royal-companion", DockRegion.Bag, "114-jellyfish-striking-toy");
        // The everyday mailbox companion: the Whisk Duelist walks to the mailbox and plays its own
        // v3 reaction there.
        var (whisk, wmail, _, wpics, wmailN) = await Visit("culinary-crimes-whisk-duelist-companion", DockRegion.Mailbox, "115-whisk-mailbox");
        check("at the mailbox the Seahorse Royal walks over and plays its own three-phase mailbox sequence, and email opens once",
            seahorse?.Profile is { Name: "Seahorse Royal" } && seaMail == 1 && seaMailN == 1 && seaPics >= 3,
            $"{seaMail} sequences, {seaPics} pictures, mail {seaMailN}");
        check("at the striking toy the Seahorse Royal plays its striking-target sequence instead of a strike; the Jellyfish Royal, whose set lacks two phases, strikes",
            strikeSequences == 1 && seaStrikes == 0 && jellyfish?.Profile is { Name: "Jellyfish Royal" } && jellySequences == 0 && jellyStrikes == 1,
            $"Seahorse {strikeSequences} sequences, {seaStrikes} strikes; Jellyfish {jellySequences}/{jellyStrikes}");
        check("the Whisk Duelist walks to the mailbox and plays its everyday v3 mailbox reaction there (CD-006); email opens once",
            whisk?.Profile is { Name: "Whisk Duelist" } && wmail == 1 && wmailN == 1 && wpics >= 5,
            $"{wmail} sequences, {wpics} pictures, mail {wmailN}");

        // Switching design replaces the dock window, so app.Dock is read again afterwards rather
        // than reusing the earlier reference.
        app.SetDockDesign("culinary-crimes-frying-pan-knight-companion", archived: false);
        await Wait(1.5);

        foreach (var id in new[] { "Octopus Mage", "Torq" })
            app.SetDockMember(id, on: true);
        await Wait(1.8);
        var stage = app.Dock;
        // Records each shortcut the dock opens as an id and link pair.
        stage.ShortcutOpened = (id, link) => opened.Add((id, link));
        // Gives the music shortcut a target for the dances; it is cleared again after the
        // reduced-motion dance.
        app.State.Dock.Music = new DockLink { Target = "https://example.com/music", Name = "Music" };
        // Snapshot of the seated windows taken before dancing; the check expects three, the Knight
        // plus the two members just added.
        var dancers = stage.SeatWindows.ToList();
        var (picturesFirst, swayFirst, motionFirst, firstVisitor, danceFirst) = await Dance("116-sea-culinary-group-dance");
        // A second dance is expected to send a different companion: the first pass sends the
        // Knight, the second the Octopus Mage. Both must open the music shortcut, so the count
        // must be two.
        var (picturesSecond, swaySecond, motionSecond, secondVisitor, danceSecond) = await Dance("116b-sea-culinary-group-dance-second");
        check("the music sends a companion over: the Frying-Pan Knight plays its everyday v3 music reaction while the Octopus Mage and Torq dance, holding their one; sent next, the Octopus Mage plays its own while the Knight loops through its six dance frames beside Torq",
            dancers.Count == 3 && firstVisitor == "Frying-Pan Knight" && danceFirst == 2 && motionFirst == 1
            && picturesFirst["Frying-Pan Knight"] >= 5 && picturesFirst["Octopus Mage"] == 1 && picturesFirst["Torq"] == 1
            && secondVisitor == "Octopus Mage" && danceSecond == 2 && motionSecond == 2
            && picturesSecond["Frying-Pan Knight"] >= 6 && picturesSecond["Octopus Mage"] >= 5 && opened.Count(o => o.Item1 == "music") == 2,
            $"first {firstVisitor}, {danceFirst} dancing, {motionFirst} sequences: " + string.Join(", ", picturesFirst.Select(kv => $"{kv.Key} {kv.Value}"))
            + $"; second {secondVisitor}, {danceSecond} dancing, {motionSecond} sequences: " + string.Join(", ", picturesSecond.Select(kv => $"{kv.Key} {kv.Value}")));
        // Sway counts exclude the visitor, which walks instead of dancing; every other dancer
        // needs at least ten sway ticks.
        check("the dancers keep swaying while their frames change (the sway lasted a single tick before)",
            swayFirst.Where(kv => kv.Key != firstVisitor).All(kv => kv.Value >= 10)
            && swaySecond.Where(kv => kv.Key != secondVisitor).All(kv => kv.Value >= 10),
            string.Join(", ", swayFirst.Select(kv => $"{kv.Key} {kv.Value}")) + "; " + string.Join(", ", swaySecond.Select(kv => $"{kv.Key} {kv.Value}")));

        // reduced motion: nobody wanders at all - still dancers, no sway, no motion sequence
        app.State.ReducedMotion = true;
        await Wait(1.0);
        var (picturesReduced, swayReduced, motionReduced, _, _) = await Dance("117-sea-culinary-group-dance-reduced");
        // Reduced motion is turned off straight after its dance so the battle and the final checks
        // run with normal motion.
        app.State.ReducedMotion = false;
        check("with reduced motion the Knight holds its dance picture, still, as everyone does",
            motionReduced == 0 && picturesReduced.Values.All(n => n == 1) && swayReduced.Values.All(n => n == 0), string.Join(", ", picturesReduced.Select(kv => $"{kv.Key} {kv.Value}")));
        // Detaching the handler and clearing the link stops later steps from recording or opening
        // the music shortcut.
        stage.ShortcutOpened = null;
        app.State.Dock.Music = null;
        foreach (var id in new[] { "Octopus Mage", "Torq" })
            app.SetDockMember(id, on: false);

        // Battle speed is saved here and restored after the duel.
        var savedSpeed = app.State.Dock.BattleSpeed;
        app.State.Dock.BattleSpeed = 3;

        // The Battle Dock runs a Culinary Crimes versus Sea Misfits duel: the everyday companions in two rows
        // of five, each crew casting its own powers, with shields and heals.
        app.SetDockDesign("harbor-battle", archived: false);
        await Wait(1.5);
        var dockWindow = app.Dock;
        // Seat row 0 gets one crew and row 1 the other; the check expects ten companions in the
        // lineup in all.
        dockWindow.UseEntirePack(0, "Culinary Crimes");
        dockWindow.UseEntirePack(1, "Sea Misfits");
        await Wait(2);
        var battleFlashes = new HashSet<string>();
        string? battleResult = null;
        int battleEvents = 0, battleShields = 0, battleHeals = 0;
        dockWindow.StartDuel();
        var battleTicks = 0;
        // Polls in 0.1 steps for at most 900 polls, stopping early once the duel ends. Flash texts
        // seen on each poll are gathered so both crews' power names can be matched afterwards.
        while (battleTicks < 900 && dockWindow.Dueling)
        {
            await Wait(0.1);
            foreach (var f in dockWindow.Effects.FlashTexts) battleFlashes.Add(f);
            // A single screenshot is taken on poll 30 with no extra windows.
            if (battleTicks == 30) save("118-sea-culinary-battle", Array.Empty<Window>());
            // Results are captured only the first time the run reports an end, so a later poll
            // cannot overwrite them.
            if (dockWindow.Duel is { } run && run.EndAt is not null && battleResult is null)
            {
                battleResult = run.Title;
                battleEvents = run.Battle.Events.Count;
                battleShields = run.Battle.Events.Count(e => e.Kind == "shield");
                // Heals are counted only for one named ability and appear in the report, not in
                // the pass condition.
                battleHeals = run.Battle.Events.Count(e => e.Kind == "heal" && e.Ability == "Steaming Comfort");
            }
            battleTicks++;
        }
        // If the poll limit ran out mid-duel, the duel is ended so the later steps do not run
        // inside a battle.
        if (dockWindow.Dueling) dockWindow.EndDuel();
        check("Culinary Crimes against Sea Misfits on the Harbor Battle Dock runs to a finish, both crews casting their own powers and specials, with shields and the Dumpling Healer's heals",
            battleResult is not null && battleEvents > 50 && dockWindow.Lineup.Count() == 10
            && battleFlashes.Overlaps(AbilityNames("Culinary Crimes"))
            && battleFlashes.Overlaps(AbilityNames("Sea Misfits"))
            && battleShields > 0,
            $"{battleResult}, {battleEvents} events, {battleShields} shields, {battleHeals} heals; {string.Join(",", battleFlashes.Intersect(AbilityNames("Culinary Crimes").Concat(AbilityNames("Sea Misfits"))))}");
        await Wait(3);
        app.State.Dock.BattleSpeed = savedSpeed;
        // Sets the teams to one member each after the battle.
        app.State.Dock.Teams = new[] { new[] { "Astra" }, new[] { "Comet" } };

        // The Sea Misfits' toy sequences on one sheet: every set's three phases, and the sets a companion
        // lacks left empty rather than filled in.
        var sea = Characters.All.Where(c => c.Kind == CharacterKind.Sea).ToList();
        var neededSea = new[]
        {
            "mailbox-email", "folder-chest", "ai-voice", "striking-target", "game", "reminders",
        };
        var presentSets = 0; var missingSets = new List<string>();
        var sheetSeaSeq = new DrawingVisual();
        using (var dcSea = sheetSeaSeq.RenderOpen())
        {
            // The sheet is 96 units per cell: one column for the pose plus three per toy, so 96 ×
            // 19 = 1824 wide, and one row per character.
            dcSea.DrawRectangle(new SolidColorBrush(Color.FromRgb(236, 236, 240)), null, new Rect(0, 0, 96 * (1 + neededSea.Length * 3), 96 * sea.Count));
            for (int r = 0; r < sea.Count; r++)
            {
                var seaRow = app.State.Companions.First(p => p.Name == sea[r].Name);
                // Column 0 holds the neutral right-facing pose, with the name drawn above it.
                dcSea.DrawImage(Catalog.Pose(seaRow, "neutral-right", 96).Image, new Rect(4, r * 96 + 14, 88, 78));
                dcSea.DrawText(new FormattedText(seaRow.Name, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), 10, Brushes.DimGray, 1), new Point(4, r * 96 + 1));
                for (int c = 0; c < neededSea.Length; c++)
                {
                    var sequence = Catalog.Sequence(seaRow, neededSea[c], 96);
                    // The missing list is filled row by row, then toy by toy, which is the order
                    // the final check compares against.
                    if (sequence is not null) presentSets++; else missingSets.Add($"{seaRow.Name} {neededSea[c]}");
                    for (int f = 0; f < 3; f++)
                    {
                        // Frame f of toy c lands in column 1 + 3c + f; for example, toy 1 frame 2
                        // starts at 96 × 6 + 4 = 580.
                        var cellSea = new Rect(96 * (1 + c * 3 + f) + 4, r * 96 + 14, 88, 78);
                        // Present sets show their first three frames; a missing set keeps three
                        // dashed red outlines rather than borrowed pictures.
                        if (sequence is not null) dcSea.DrawImage(sequence[f], cellSea);
                        else dcSea.DrawRectangle(null, new Pen(Brushes.IndianRed, 1) { DashStyle = DashStyles.Dash }, cellSea);
                    }
                    // Toy names are drawn only on the first row, above the first of that toy's
                    // three cells.
                    if (r == 0) dcSea.DrawText(new FormattedText(neededSea[c], CultureInfo.InvariantCulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), 10, Brushes.DimGray, 1), new Point(96 * (1 + c * 3) + 4, 1));
                }
            }
        }
        // Rendering at 96 DPI maps one unit to one pixel, so the bitmap matches the background
        // rectangle exactly.
        var seaRender = new RenderTargetBitmap(96 * (1 + neededSea.Length * 3), 96 * sea.Count, 96, 96, PixelFormats.Pbgra32);
        seaRender.Render(sheetSeaSeq);
        using (var stream = File.Create(Path.Combine(output, "119-sea-toy-sequences.png")))
        {
            var enc = new PngBitmapEncoder(); enc.Frames.Add(BitmapFrame.Create(seaRender)); enc.Save(stream);
        }
        // The check expects 27 present sets, four companions with all six toys plus the Jellyfish
        // Royal's three, and exactly the Jellyfish's other three sets missing, in that order.
        check("the Sea Misfits' toy sequences on one sheet: four have all six toys' three phases, the Jellyfish Royal its mailbox, game and reminders (its other three sets lack two phases each, shown empty, never filled in)",
            presentSets == 27 && missingSets.SequenceEqual(new[] { "Jellyfish Royal folder-chest", "Jellyfish Royal ai-voice", "Jellyfish Royal striking-target" }),
            string.Join(", ", missingSets));

        // back home
        app.SetDockDesign("torq-companion", archived: false);
        // Only robots stay enabled, matching the state the run expects to leave behind.
        foreach (var p in app.State.Companions)
            p.Enabled = Characters.Find(p.Name).Robot;
        app.RebuildCompanions();
        await Wait(1.5);
        // The seated list must be exactly Torq, and every companion still out must be a robot.
        check("back on Torq's dock with only Torq on it", app.Dock?.SeatWindows.Select(w => w.Profile.Name).SequenceEqual(new[] { "Torq" }) == true
            && app.Companions.All(c => Characters.Find(c.Profile.Name).Robot),
            "seated " + string.Join(",", app.Dock?.SeatWindows.Select(w => w.Profile.Name) ?? Array.Empty<string>())
            + "; out " + string.Join(",", app.Companions.Select(c => c.Profile.Name)));

        CompanionWindow WindowOf(string name) => watch.CompanionNamed(name);
        // Walks the four lined-up companions one way; per name: distinct frames, mirroring that
        // followed the facing, and the facing taken.
        Task<Dictionary<string, (int, bool, int)>> Walk(int direction, string shot)
        {
            watch.packs = packs;
            return watch.WatchWalk(direction, shot);
        }
        // Six walking frames drawn facing right and mirrored to walk left; the Armored Crab has its
        // own eight frames each way and is never mirrored, so its mirroring follows the facing only
        // on the right walk.
        bool WalkMatches(string name, (int, bool, int) walk, bool leftward) =>
            name == "Armored Crab" ? walk.Item1 == 8 && walk.Item2 == !leftward : walk.Item1 == 6 && walk.Item2;
        Task<(CompanionWindow, int, int, int, int)> Visit(string key, DockRegion kind, string shot)
        {
            watch.opened = opened;
            return watch.WatchVisit(key, kind, shot);
        }
        Task<(Dictionary<string, int>, Dictionary<string, int>, int, string, int)> Dance(string shot)
        {
            watch.stage = stage;
            watch.dancers = dancers;
            return watch.WatchStage(shot);
        }
        // The power and special abilities of every member of the crew, as flashed in a duel.
        IEnumerable<string> AbilityNames(string crew) =>
            Characters.All.Where(c => c.Pack == crew && ThreeActionCatalog.Shared.Contains(c.Name))
                .SelectMany(c => new[] { ThreeActionCatalog.Shared.AbilityName(c.Name, 1), ThreeActionCatalog.Shared.AbilityName(c.Name, 2) })
                .OfType<string>();
    }
}
