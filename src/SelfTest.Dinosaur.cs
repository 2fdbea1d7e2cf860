/*
 * Exercises the dinosaur companions and the T-Rex's dock end to end, recording each outcome
 * through the check callback and saving screenshots through the save callback. It first inspects
 * the frames and effect overlays of every dinosaur move in both facings. It then runs a
 * dinosaurs-against-robots duel and drives one live DockWindow with a series of toy clicks, drags,
 * menus and tucks. Most steps depend on the one before: each waits for the previous visit to end,
 * and the seat positions, shortcut records and settings it relies on are set up earlier. Shared
 * settings such as battle speed, launcher auto-close, links and dock members are changed along the
 * way and put back before the method returns.
 */
using System.IO;
using System.Linq;
using BitmapSource = System.Windows.Media.Imaging.BitmapSource;
using ContextMenu = System.Windows.Controls.ContextMenu;
using DrawingVisual = System.Windows.Media.DrawingVisual;
using Rect = System.Windows.Rect;
using SystemParameters = System.Windows.SystemParameters;
using Window = System.Windows.Window;

namespace CompanionDock;

internal static partial class SelfTest
{
    /// <summary>
    /// Every dinosaur's basic three attacks, power and special play both ways with their own
    /// effect frames, and the Brontosaurus's four missing phases hold a neighbouring pose.
    /// Then the Jurassic Rascals take on the Bolt Brigade in the battle dock, and the T-Rex's
    /// dock is driven with the Raptor on its floor: its outlines, clicks, visits, menus,
    /// routes and toy motions. The dock is left as the Torq's, with the robots enabled.
    /// </summary>
    private static async Task DinosaurTour(App app, string output, Checker check,
        Action<string, Window[]> save)
    {
        // Only characters of the dinosaur kind are toured; robots are left for the battle and the
        // final reset.
        List<CharacterInfo> dinosaurs =
            Characters.All.Where(c => c.Kind == CharacterKind.Dinosaur).ToList();
        // Keyed by name, so two companions with the same name make ToDictionary throw, and a
        // dinosaur with no profile makes the lookup below throw.
        Dictionary<string, Profile> profiles = app.State.Companions.ToDictionary(p => p.Name);
        var gaps = new List<string>();
        var held = new List<string>();
        foreach (CharacterInfo c in dinosaurs)
        {
            Profile profile = profiles[c.Name];
            DockDesign design = DockDesign.For(c.Name);
            // Five moves per dinosaur: three basic attacks (indices 0–2), then the power and
            // special abilities; PackMoves.For may yield null, which the loop below records as a
            // gap.
            PackMove[] moves = [
                PackMoves.Basic(c, 0), PackMoves.Basic(c, 1), PackMoves.Basic(c, 2),
                PackMoves.For(c, design.PowerAbility, 1),
                PackMoves.For(c, design.SpecialAbility, 2)];
            // Each move is tried facing 1 and -1, so a dinosaur gives ten frame checks here and
            // six effect checks below.
            foreach (PackMove move in moves)
            foreach (int facing in new[] { 1, -1 })
            {
                (BitmapSource, double)[] frames = move == null ? null
                    : Catalog.MoveFrames(profile, move, facing, 320);
                // A move passes only with exactly three frames; a null move is labelled through
                // move?.Move so the gap text can still be built.
                if (frames == null || frames.Length != 3)
                    gaps.Add($"{c.Name} {move?.Move} {facing}");
                else
                    held.AddRange(move.Files(facing)
                        .Where(f => !File.Exists(PackAssets.Resolve(f)))
                        .Select(f =>
                            $"{c.Name} {f.Split('/')[^2]}/{f.Split('/')[^1]}"));
            }

            // Every effect index 0–2 is requested in both facings with the same 150 and 0
            // arguments; anything other than three overlay frames is a gap.
            for (int which = 0; which < 3; which++)
            foreach (int facing in new[] { 1, -1 })
            {
                BitmapSource[] overlay =
                    Catalog.PackEffect(c, which, 150, 0, facing);
                if (overlay == null || overlay.Length != 3)
                    gaps.Add($"{c.Name} effect {which} {facing}");
            }
        }
        // The check needs no gaps and exactly four held files, all labelled Brontosaurus; a fifth
        // missing file, even another Brontosaurus one, fails it.
        check(
            "every dinosaur's three attacks, power and special play both ways with their " +
            "own effect frames; the Brontosaurus's four missing phases hold a neighbouring " +
            "pose",
            gaps.Count == 0 && held.Count == 4
            && held.All(h => h.StartsWith("Brontosaurus ", StringComparison.Ordinal)),
            "gaps: " + string.Join("; ", gaps) + "; held: " + string.Join(", ", held));

        // The user's battle speed is saved here and written back once the duel check is done.
        double savedSpeed = app.State.Dock.BattleSpeed;
        app.State.Dock.BattleSpeed = 3;
        app.SetDockDesign("robot-battle", false);
        await Wait(1.5);
        DockWindow arena = app.Dock;
        // Side 0 takes the dinosaur pack and side 1 the robot pack; the lineup check below expects
        // five dinosaur entries from this.
        arena.UseEntirePack(0, "Jurassic Rascals");
        arena.UseEntirePack(1, "Bolt Brigade");
        await Wait(2);
        var art = new HashSet<string>();
        var labels = new HashSet<string>();
        string title = null;
        int events = 0;
        arena.StartDuel();
        // At most 900 polls of 0.1 s each, ending early when the duel stops, so a duel that never
        // finishes is cut off after roughly a minute and a half.
        for (int frame = 0; frame < 900 && arena.Dueling; frame++)
        {
            await Wait(0.1);
            foreach (string background in arena.Effects.Showing())
                art.Add(background);
            foreach (string text in arena.Effects.FlashTexts)
                labels.Add(text);
            // The screenshot is taken on the 31st poll, about three seconds into the duel.
            if (frame == 30) save("87-dinosaurs-v-robots", []);
            // The title and event count are taken from the first poll that sees an end time; the
            // title == null guard keeps later polls from overwriting them.
            if (arena.Duel is { EndAt: not null } finished && title == null)
            {
                title = finished.Title;
                events = finished.Battle.Events.Count;
            }
        }
        // A duel still running after the poll budget is stopped, so it doesn't keep playing into
        // the dock tests.
        if (arena.Dueling) arena.EndDuel();
        string[] dinoWords = ["Piston Poke", "Helping Reach", "Turbo Telescope", "Grudge Sweep",
            "Reluctant Guard", "Enough Already", "Cushion Tail Sweep", "Leaf Shelter",
            "Star Leaf Blessing", "Talon Flick", "Tailwind Cheer", "Feather Whirl",
            "Horn Jab", "Frill Guard", "Comet Charge"];
        // Passing needs a finished duel with more than 50 events, five dinosaurs in the lineup, at
        // least one dinosaur ability among the flashed labels, and "still" among the backgrounds
        // shown.
        check(
            "the Jurassic Rascals against the Bolt Brigade (Use Entire Pack) runs to a " +
            "finish with the dinosaurs' own abilities and effect frames",
            title != null && events > 50
            && arena.Lineup.Count(l => Characters.Find(l.Item1).Kind == CharacterKind.Dinosaur) == 5
            && labels.Overlaps(dinoWords) && art.Contains("still"),
            $"{title}, {events} events; art {string.Join(",", art)}; dinosaur labels " +
            $"{string.Join(",", labels.Intersect(dinoWords))}");
        app.State.Dock.BattleSpeed = savedSpeed;
        // Back to a one-against-one team setup before the dock design is switched.
        app.State.Dock.Teams = [["Astra"], ["Comet"]];
        await Wait(3);

        // The T-Rex's revised dock, with the Raptor added to its floor.
        app.SetDockDesign("dinosaur-trex-companion", false);
        await Wait(1.5);
        app.SetDockMember("Raptor", true);
        await Wait(1.5);
        DockWindow dock = app.Dock;
        RevisedDock revised = dock.Design.Revised;

        // A toy that opens something reports the shortcut, so each can be checked.
        var opened = new List<(string, string)>();
        // Every shortcut a toy opens is appended as (name, target); the checks below compare this
        // list, so its order and count matter.
        dock.ShortcutOpened = (name, target) => opened.Add((name, target));

        // The dock is centred horizontally near the top of the work area.
        Rect workArea = SystemParameters.WorkArea;
        // MoveBy takes offsets, so each argument is the target minus the current position; with a
        // work area starting at 0 and 1920 wide and a dock 600 wide at Left 100, the horizontal
        // offset is (1920 − 600) / 2 − 100 = 560.
        dock.MoveBy(workArea.Left + (workArea.Width - dock.Width) / 2 - dock.Left,
                    workArea.Top + 60 - dock.Top);
        await Wait(0.5);
        CompanionWindow trex =
            dock.SeatWindows.First(w => w.Profile.Name == "T-Rex");
        CompanionWindow raptor =
            dock.SeatWindows.First(w => w.Profile.Name == "Raptor");
        // The front-toy strip has to be visible and, per Native.Above, above both seats, and each
        // seat window below the dock window itself.
        check(
            "the T-Rex's dock opens as \"T-Rex — Mailbox & Voice\" with the T-Rex and the " +
            "Raptor on its floor and its front row above them",
            dock.Title == "T-Rex — Mailbox & Voice"
            && dock.FrontToys is { } strip && strip.IsVisible
            && Native.Above(strip, trex) && Native.Above(strip, raptor)
            && dock.SeatWindows.All(w => Native.Above(dock, w)),
            dock.Title + "; seats " + string.Join(", ",
                dock.SeatWindows.Select(w => $"{w.Profile.Name} {dock.FeetOf(w)}")));
        save("88-trex-dock", []);

        nint HitWindow(double x, double y) => dock.HitWindow(x, y);

        // Writes a PNG into the output folder; File.Create replaces any earlier file of the same
        // name.
        void SaveImage(BitmapSource image, string name)
        {
            var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
            encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(image));
            using FileStream file = File.Create(Path.Combine(output, name + ".png"));
            encoder.Save(file);
        }

        // Hit tests below are compared with this handle to tell whether a point lands on the
        // front-toy strip.
        nint stripHandle = new System.Windows.Interop.WindowInteropHelper(dock.FrontToys).Handle;
        var hitGaps = new List<string>();
        foreach (DockRegion front in revised.ForegroundKinds)
        {
            (double, double)[] outline = revised.Outline(front);
            // The average of the outline's vertices stands in for the toy's middle point.
            var (px, py) = (outline.Average(p => p.Item1), outline.Average(p => p.Item2));
            // Box points are taken two units in from each corner of the toy's frame, and the first
            // one outside the outline is used; First throws if all four fall inside.
            Box box = revised.Frame(front).Value;
            (double, double) outside = new (double, double)[]
                { (box.X + 2, box.Y + 2), (box.MaxX - 2, box.Y + 2),
                  (box.X + 2, box.MaxY - 2), (box.MaxX - 2, box.MaxY - 2) }
                .First(p => !RevisedDock.Inside(outline, p.Item1, p.Item2));
            // The middle must hit the strip and the clear corner must not, so the strip catches
            // clicks only within the toy's shape.
            if (HitWindow(px, py) != stripHandle) hitGaps.Add(front + " middle");
            if (HitWindow(outside.Item1, outside.Item2) == stripHandle)
                hitGaps.Add(front + " corner");
        }
        check("the game, alarm clock and striking toy are clicked in front of companions " +
                "only inside their outlines; their rectangles' clear corners click through",
            hitGaps.Count == 0, string.Join(", ", hitGaps));

        // A companion standing behind the toy is picked up by its exposed body.
        Box bag = revised.Frame(DockRegion.Bag).Value;
        // The Raptor is dragged to a floor point near the bag's left edge (8 units in) at its
        // mid-height, clamped onto the standing floor, then converted into a window origin for its
        // feet.
        dock.BeginResidentDrag(raptor);
        var (fx, fy) = RevisedDock.Clamp(RevisedDock.StandingFloor,
            bag.X + 8, bag.MidY);
        var (rx, ry) = DockDesign.ResidentOrigin(dock.Left, dock.Top, dock.Scale,
            (fx, fy), raptor.Width, raptor.Body, dock.Design.UnitHeight);
        raptor.Left = rx;
        raptor.Top = ry;
        dock.EndResidentDrag(raptor);
        await Wait(0.4);
        nint raptorHandle = new System.Windows.Interop.WindowInteropHelper(raptor).Handle;
        (double, double)[] bagOutline = revised.Outline(DockRegion.Bag);
        // A grid every two units over the bag's frame, offset by one; for a frame 40 by 30 that is
        // 20 × 15 = 300 points, and index 21 gives column 1, row 1, or (X + 3, Y + 3). Points
        // count when they lie in the bag's outline and the hit test lands on the Raptor's window.
        List<(double, double)> exposed =
            Enumerable.Range(0, (int)(bag.W / 2) * (int)(bag.H / 2))
                .Select(i => (bag.X + 1 + (i % (int)(bag.W / 2)) * 2,
                             bag.Y + 1 + (i / (int)(bag.W / 2)) * 2))
                .ToList()
                .Where(p => RevisedDock.Inside(bagOutline, p.Item1, p.Item2)
                            && HitWindow(p.Item1, p.Item2) == raptorHandle)
                .ToList();
        check("a companion standing behind the striking toy can still be picked up by its " +
                "exposed body, beside the toy's outline",
            exposed.Count > 0 && dock.FeetOf(raptor) is (var ex, var ey)
                && RevisedDock.Inside(RevisedDock.StandingFloor, ex, ey),
            $"{exposed.Count} exposed points");
        save("89-raptor-behind-the-striking-toy", []);
        dock.BeginResidentDrag(raptor);
        (double, double) raptorHome = dock.Design.MemberSpot(1, 2, null);
        var (hx, hy) = DockDesign.ResidentOrigin(dock.Left, dock.Top, dock.Scale,
            raptorHome, raptor.Width, raptor.Body, dock.Design.UnitHeight);
        raptor.Left = hx;
        raptor.Top = hy;
        dock.EndResidentDrag(raptor);
        await Wait(0.3);

        // Dock visits: a toy walks its companion out and opens something once it gets
        // there, and a click while it's on its way hands the turn on.
        app.State.Dock.Arcades[0] = new DockLink { Target = "https://example.com/game", Name = "Game" };
        app.State.Dock.Music = new DockLink { Target = "https://example.com/music", Name = "Music" };
        CompanionWindow first = dock.SeatWindows.First();
        // Baseline for the single extra sequence expected from the mailbox reaction.
        int played = first.SequencesPlayed;

        // The mailbox: its companion walks there, plays its mailbox reaction, and the
        // mailbox opens mail once it gets there.
        dock.ClickToy(DockRegion.Mailbox);
        var mail = dock.Visit;
        // Read right after the click: the visit must already be walking, be carried by the first
        // seat, and have opened nothing.
        bool walking = mail is { Kind: DockRegion.Mailbox, Phase: ToyRoute.Phase.Walking,
                                 Actor.Window: var w0 } && w0 == first && opened.Count == 0;
        // The waits below don't decide the result; the checks that follow read the dock state
        // directly.
        await Wait(() => dock.Visit?.Phase == ToyRoute.Phase.Interacting, 3);
        var mailUsing = dock.Visit;
        (double, double)? onMail = dock.FeetOf(first);
        save("90-trex-at-the-mailbox", []);
        // On arrival the feet must be within 1 unit of the route's target, exactly one sequence
        // played, and exactly one shortcut recorded, the mail one.
        check("a click on the mailbox sends the first companion walking there; on arrival it " +
                "plays its everyday v3 mailbox reaction (CD-006) and the mailbox opens " +
                "email once",
            walking && mailUsing is { Kind: DockRegion.Mailbox } && onMail.HasValue
            && Near(onMail.Value.Item1, mailUsing.Route.Target.Item1, 1)
            && Near(onMail.Value.Item2, mailUsing.Route.Target.Item2, 1)
            && first.SequencesPlayed == played + 1 && opened.SequenceEqual([("mail", "mailto:")])
            && dock.ToyAge(DockRegion.Mailbox) is not null,
            $"walking {walking}; feet {onMail}; {first.SequencesPlayed - played} sequences, " +
            $"pose {first.Reaction}; opened {string.Join(",", opened)}");
        await Wait(() => dock.Visit == null, 6);
        // Home is judged on x alone, within 1.5 of the first member spot, and the shortcut count
        // must still be one.
        check("it walks home afterwards, and the mailbox opens nothing more",
            dock.Visit == null && dock.FeetOf(first) is var home && home.HasValue
            && Near(home.Value.Item1, dock.Design.MemberSpot(0, 2, null).Item1, 1.5) && opened.Count == 1,
            $"home {dock.FeetOf(first)}");

        // The next click goes to the Raptor, and a click while it's on its way hands the
        // turn to the T-Rex and sends the Raptor back to its spot.
        dock.ClickToy(DockRegion.Voice);
        CompanionWindow second = dock.Visit?.Actor.Window;
        await Wait(0.3);
        dock.ClickToy(DockRegion.Reminder);
        CompanionWindow third = dock.Visit?.Actor.Window;
        bool raptorSentBack = dock.FeetOf(raptor) is var rf && rf.HasValue
            && Near(rf.Value.Item1, raptorHome.Item1, 1.5);
        check("the companions take turns: the next click goes to the Raptor, and a click " +
                "while it walks hands the turn on, the Raptor going straight back to its spot",
            second == raptor && third == trex && raptorSentBack && opened.Count == 1,
            $"second {second?.Profile.Name}, third {third?.Profile.Name}; Raptor at " +
            $"{dock.FeetOf(raptor)}");
        await Wait(() => dock.Visit?.Phase == ToyRoute.Phase.Interacting, 3);
        await Wait(0.2);
        // Only a visible reminders window counts; it is closed below so the idle-visit check
        // doesn't see it as newly opened.
        var reminders = app.Windows.OfType<ReminderListWindow>().FirstOrDefault(w => w.IsVisible);
        check("the alarm clock opens Reminders when the T-Rex gets there (it plays its " +
                "everyday v3 reminders reaction there)",
            reminders is not null && trex.IsReacting && trex.Reaction == null,
            $"reminders {reminders is not null}, reacting {trex.IsReacting}, reaction "
            + $"{trex.Reaction}");
        reminders?.Close();
        await Wait(() => dock.Visit == null, 6);
        // A bag click plays at once: after 0.3 s there is no visit, the flash count has gone up,
        // and the last flash is the basic ability 0 of one of the two dinosaurs.
        int flashes = dock.Effects.FlashCount;
        dock.ClickToy(DockRegion.Bag);
        await Wait(0.3);
        var dinoMoves = new[] { trex, raptor }
            .Select(w => ThreeActionCatalog.Shared.AbilityName(w.Profile.Name, 0)).ToList();
        bool struck = dock.Visit == null
            && dock.Effects.FlashCount > flashes
            && dinoMoves.Contains(dock.Effects.LastFlash) && dock.ToyAge(DockRegion.Bag) is not null;
        await Wait(1.5);
        // Dance counts of both dinosaurs are summed so the speakers may pick either one.
        int dances = trex.Dances + raptor.Dances;
        dock.ClickToy(DockRegion.Boombox);
        await Wait(() => dock.Visit?.Phase == ToyRoute.Phase.Interacting, 3);
        bool danced = trex.Dances + raptor.Dances > dances;
        await Wait(() => dock.Visit == null, 7);
        dock.ClickToy(DockRegion.ArcadeLeft);
        await Wait(() => dock.Visit?.Phase == ToyRoute.Phase.Interacting, 3);
        // Waits until at least two shortcuts have been recorded overall before waiting for the
        // game visit to finish.
        await Wait(() => opened.Count >= 2, 6);
        await Wait(() => dock.Visit == null, 7);
        check("a striking-toy click plays a companion's basic attack at once, the speakers " +
                "get a dance; the game and music open their shortcuts on arrival",
            struck && danced
            && opened.Contains(("arcade", "https://example.com/game"))
            && opened.Contains(("music", "https://example.com/music")),
            $"struck {struck}, danced {danced}; opened {string.Join(", ", opened)}");

        // The phone's menu: choosing "Use Claude" is remembered and the phone opens it;
        // the mailbox's own menu lists the email choices.
        ContextMenu voiceList = dock.MailVoiceMenu(true);
        List<string> items = voiceList.Items.OfType<System.Windows.Controls.MenuItem>()
            .Select(i => i.Header as string).ToList();
        // Raising Click on the item imitates choosing it; the check expects the choice to be
        // stored in the dock's voice link and used by the next phone visit.
        voiceList.Items.OfType<System.Windows.Controls.MenuItem>()
            .First(i => i.Header as string == "Use Claude")
            .RaiseEvent(new System.Windows.RoutedEventArgs(System.Windows.Controls.MenuItem.ClickEvent));
        dock.ClickToy(DockRegion.Voice);
        await Wait(() => dock.Visit?.Phase == ToyRoute.Phase.Interacting, 3);
        await Wait(() => dock.Visit == null, 6);
        List<string> mailItems = dock.MailVoiceMenu(false).Items.OfType<System.Windows.Controls.MenuItem>()
            .Select(i => i.Header as string).ToList();
        check("the phone's menu offers its AI chats, an app or website and the default, and " +
                "says voice starts in the AI app; Use Claude is remembered and opened",
            items.SequenceEqual(["Open AI chat / voice", "Use ChatGPT", "Use Claude", "Use Gemini",
                "Use Copilot", "Choose app…", "Choose website…", "Restore default",
                "Start voice using your AI app’s voice button"])
            && mailItems.SequenceEqual(["Open email", "Use Gmail", "Use Outlook", "Use Yahoo Mail",
                "Choose app…", "Choose website…", "Restore default"])
            && app.State.Dock.Voice?.Target == "https://claude.ai/" && opened.Last() == ("voice", "https://claude.ai/"),
            $"opened {opened.Last()}");
        // The stored voice choice is cleared so it doesn't outlast the tour.
        app.State.Dock.Voice = null;

        // Now and then a companion visits a toy only to play: no window opens, and the
        // shortcuts still only open from a click.
        int before = opened.Count;
        bool idle = dock.BeginIdleVisit() && dock.Visit is { Idle: true };
        await Wait(() => dock.Visit?.Phase == ToyRoute.Phase.Interacting, 3);
        DockRegion? idleKind = dock.Visit?.Kind;
        await Wait(() => dock.Visit == null, 6);
        await Wait(0.3);
        check("now and then a companion visits a toy only to play: nothing opens",
            idle && opened.Count == before
            && !app.Windows.OfType<ReminderListWindow>().Any(w => w.IsVisible)
            && !app.Windows.OfType<ClipboardWindow>().Any(w => w.IsVisible),
            $"visited {idleKind}");

        // Hiding the dock ends a visit cleanly: nothing opens later, and the companion
        // is back on its floor.
        dock.ClickToy(DockRegion.Clipboard);
        await Wait(0.2);
        CompanionWindow walker = dock.Visit?.Actor.Window;
        dock.Tuck(TuckSide.Bottom);
        await Wait(1.6);
        bool cancelled = dock.Visit == null;
        dock.ToggleTuck();
        await Wait(0.5);
        check("hiding the dock mid-visit cancels it cleanly: nothing opens later, and the " +
                "companion is back in its spot",
            cancelled && !app.Windows.OfType<ClipboardWindow>().Any(w => w.IsVisible) && walker is not null
            && dock.FeetOf(walker) is var back && back.HasValue
            && RevisedDock.Inside(RevisedDock.StandingFloor, back.Value.Item1, back.Value.Item2),
            "");

        // A companion whose shortcuts are open is never sent to a toy or into the dance:
        // those visits find someone free instead, and its shortcuts stay open.
        bool autoCloseVisit = LauncherWindow.AutoClose;
        LauncherWindow.AutoClose = false;
        app.OpenLauncher(trex, false);
        await Wait(0.4);
        var visitors = new List<string>();
        int trexDances = trex.Dances;
        int raptorMusic = raptor.SequencesPlayed;
        // Two speaker visits without taking a turn, then one idle visit, give three visitors; all
        // three must be the Raptor, with the T-Rex's dances unchanged and its shortcuts still
        // open.
        for (int i = 0; i < 2; i++)
        {
            if (dock.VisitToy(DockRegion.Boombox, () => { })
                && dock.Visit is { } visit)
                visitors.Add(visit.Actor.Window.Profile.Name);
            await Wait(() => dock.Visit == null, 7);
        }
        if (dock.BeginIdleVisit() && dock.Visit is { } idleVisit)
            visitors.Add(idleVisit.Actor.Window.Profile.Name);
        await Wait(() => dock.Visit == null, 7);
        bool shortcutsKept = trex.ShortcutsOpen;
        app.CloseLauncher();
        await Wait(0.3);
        LauncherWindow.AutoClose = autoCloseVisit;
        check("a companion whose shortcuts are open isn't sent to a toy or into the dance, " +
                "and its shortcuts stay open (the Raptor takes the music in its everyday v3 " +
                "reaction)",
            visitors.Count == 3 && visitors.All(v => v == "Raptor")
            && raptor.SequencesPlayed - raptorMusic >= 2 && trex.Dances == trexDances
            && shortcutsKept,
            $"visitors {string.Join(", ", visitors)}; T-Rex dances {trex.Dances - trexDances}, " +
            $"Raptor sequences {raptor.SequencesPlayed - raptorMusic}; open {shortcutsKept}");

        // Every dinosaur's revised dock: each toy has a frame, a keyboard stop and a route
        // from three spots on its floor.
        var problems = new List<string>();
        int routes = 0;
        // Covers every design with a revised layout whose companion is a dinosaur, not only the
        // T-Rex's.
        foreach (DockDesign design in DockDesign.All.Where(d => d.Revised != null
            && Characters.Find(d.Companion)?.Kind == CharacterKind.Dinosaur))
        {
            RevisedDock rv = design.Revised;
            foreach (DockRegion kind in RevisedDock.HitOrder)
            {
                // A kind with no frame is recorded and skipped, since its routes can't be planned.
                if (rv.Frame(kind) is not Box area) { problems.Add($"{design.Key} {kind}"); continue; }
                if (!design.Toys().Any(t => t.Item1 == kind))
                    problems.Add($"{design.Key} keyboard {kind}");
                // Routes are planned from three floor spots out to the toy and back to the same
                // spot; the bag route is flagged as touching high.
                foreach ((double, double) spot in new[] { design.Home, design.MemberSpot(0, 3, null),
                    design.MemberSpot(2, 3, null) })
                {
                    var (gx, gy) = ToyRoute.Destination(spot, area, RevisedDock.StandingFloor, false);
                    ToyRoute leg = ToyRoute.Plan(spot, (gx, gy), spot,
                        striking: kind == DockRegion.Bag, reduced: false);
                    routes++;
                    // A route fails if its destination is off the standing floor or the round trip
                    // takes more than 6.31 s.
                    if (!RevisedDock.Inside(RevisedDock.StandingFloor, gx, gy) || leg.Seconds > 6.31)
                        problems.Add($"{design.Key} {kind} from {spot}");
                }
            }
        }
        // Poster of every dinosaur revised dock drawn at twice size: one row per design, left
        // column with no toy moving, right column with all toys at 0.9.
        var motion = new DrawingVisual();
        var dinosaurDocks = DockDesign.All.Where(d => d.Revised != null
            && Characters.Find(d.Companion)?.Kind == CharacterKind.Dinosaur).ToList();
        using (var painter = motion.RenderOpen())
        {
            painter.DrawRectangle(new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(40, 40, 46)), null,
                new Rect(0, 0, 880 * 2, 732.0 * dinosaurDocks.Count));
            for (int r = 0; r < dinosaurDocks.Count; r++)
            for (int c = 0; c < 2; c++)
            {
                // The same value is returned for every toy kind, so a column is either fully at
                // rest or fully in motion.
                double? progress = c == 0 ? null : 0.9;
                painter.PushTransform(
                    new System.Windows.Media.TranslateTransform(880 * c, 732.0 * r));
                painter.PushTransform(new System.Windows.Media.ScaleTransform(2, 2));
                RevisedPaint.Back(painter, motion, dinosaurDocks[r].Revised, _ => progress, false, 880);
                RevisedPaint.Front(painter, motion, dinosaurDocks[r].Revised, _ => progress, false, 880);
                painter.Pop();
                painter.Pop();
            }
        }
        var poster = new System.Windows.Media.Imaging.RenderTargetBitmap(
            880 * 2, 732 * dinosaurDocks.Count, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        poster.Render(motion);
        SaveImage(poster, "91-dinosaur-docks");

        // Each toy's motion, painted on its own, changes pixels mostly near that toy.
        var fullFrame = new System.Windows.Media.Imaging.RenderTargetBitmap(
            880, 732, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        var fullMotion = new DrawingVisual();
        using (var painter = fullMotion.RenderOpen())
        {
            painter.PushTransform(new System.Windows.Media.ScaleTransform(2, 2));
            RevisedPaint.Back(painter, fullMotion, revised, _ => null, false, 880);
            RevisedPaint.Front(painter, fullMotion, revised, _ => null, false, 880);
        }
        fullFrame.Render(fullMotion);
        // Pbgra32 uses four bytes per pixel, so a row is 880 × 4 bytes.
        var restPixels = new byte[880 * 732 * 4];
        fullFrame.CopyPixels(restPixels, 880 * 4, 0);
        var measures = new List<string>();
        // Each toy kind in turn is painted moving at 0.9 while all others stay at rest.
        foreach (DockRegion kind in RevisedDock.HitOrder)
        {
            var moving = new DrawingVisual();
            using (var painter = moving.RenderOpen())
            {
                painter.PushTransform(new System.Windows.Media.ScaleTransform(2, 2));
                RevisedPaint.Back(painter, moving, revised, k => k == kind ? 0.9 : null, false, 880);
                RevisedPaint.Front(painter, moving, revised, k => k == kind ? 0.9 : null, false, 880);
            }
            var image = new System.Windows.Media.Imaging.RenderTargetBitmap(
                880, 732, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            image.Render(moving);
            var bytes = new byte[880 * 732 * 4];
            image.CopyPixels(bytes, 880 * 4, 0);
            Box band = revised.Frame(kind).Value;
            int near = 0, far = 0;
            // Every other pixel in both directions is compared; byte differences across the first
            // three channels summing under 40 count as unchanged.
            for (int y = 0; y < 732; y += 2)
            for (int x = 0; x < 880; x += 2)
            {
                int i = (y * 880 + x) * 4;
                if (Math.Abs(bytes[i] - restPixels[i]) + Math.Abs(bytes[i + 1] - restPixels[i + 1])
                    + Math.Abs(bytes[i + 2] - restPixels[i + 2]) < 40) continue;
                // Changes inside the toy's frame passed through Inset(-45, -45) count as near, all
                // others as far.
                var accepted = band.Inset(-45, -45);
                // Halving undoes the 2× scale and the y axis is flipped; pixel (200, 100) maps to
                // (100, 265.2).
                double worldX = x / 2.0, worldY = DockDesign.Height - y / 2.0;
                if (accepted.Contains(worldX, worldY)) near++; else far++;
            }
            measures.Add($"{kind} {near}/{far}");
            // A toy fails with fewer than 30 near changes, or with more far than a quarter of near
            // (integer division), so 100 near allows up to 25 far.
            if (near < 30 || far > near / 4) problems.Add($"{kind} motion {near} near, {far} elsewhere");
        }
        // 105 routes means five dinosaur designs, seven kinds and three spots each; any other
        // count fails even with no recorded problems.
        check("every dinosaur dock's seven toys are reachable by click, keyboard and a visit " +
                "from each spot on its floor; each toy's motion stays at that toy",
            problems.Count == 0 && routes == 5 * 7 * 3,
            $"{routes} routes; motion {string.Join(", ", measures)}; problems: "
            + string.Join("; ", problems));

        // Reset: the shortcut callback, the Raptor, the game and music links and the dock design
        // are undone, and only robot companions are left enabled before rebuilding.
        dock.ShortcutOpened = null;
        app.SetDockMember("Raptor", false);
        app.State.Dock.Arcades[0] = null;
        app.State.Dock.Music = null;
        app.SetDockDesign("torq-companion", false);
        foreach (Profile p in app.State.Companions) p.Enabled = Characters.Find(p.Name).Robot;
        app.RebuildCompanions();
        await Wait(1.5);
    }
}
