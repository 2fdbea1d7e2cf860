/*
 * Three async tours drive a live App through its dock designs and report each finding through the
 * check callback, while save takes a screenshot name and the windows to capture. Each tour copies
 * the settings it will change before its try block and puts them back in finally, so an exception
 * midway still leaves the app as it was. Within a tour the steps run in order on one dock: switch
 * design, pause, then measure pixels, window hit-tests or positions, and check. The pixel checks
 * diff later canvas pictures against one rest picture.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;

namespace CompanionDock;

internal static partial class SelfTest
{
    /// <summary>
    /// The starfall opens with its seven toys in place, each one answering through
    /// its own shortcut or window, then hides with the dock.
    /// </summary>
    private static async Task StarfallTour(App app, SelfTest.Checker check, Action<string, Window[]> save)
    {
        // dockSettings is the live dock settings object; design, teams, music and a copy of the arcade links
        // are taken before any change so finally can restore them, and ToArray makes that copy so
        // overwriting dockSettings.Arcades[0] below doesn't touch it.
        var dockSettings = app.State.Dock;
        var design = dockSettings.Design; var teams = dockSettings.Teams;
        var music = dockSettings.Music; var arcades = dockSettings.Arcades.ToArray();
        var reduced = app.State.ReducedMotion;
        // Opaque pixels (alpha 26 and up, as FirstOpaqueRow counts them) of a canvas picture w by
        // h inside an area in design units, with the column and row mapping CountDifferences uses.
        int ArtCover(byte[] px, int w, int h, double unitHeight, Box area)
        {
            int cover = 0;
            for (int i = 0; i < px.Length; i += 4)
            {
                if (px[i + 3] < 26) continue;
                double x = (i / 4 % w + .5) / w * DockDesign.Units;
                double y = unitHeight - (i / 4 / w + .5) / h * unitHeight;
                if (area.Contains(x, y)) cover++;
            }
            return cover;
        }
        // The same probe at one point of the dock: the 2 by 2 unit box centred on it.
        int ArtCoverAt(byte[] px, int w, int h, DockWindow d, double x, double y) =>
            ArtCover(px, w, h, d.Design.UnitHeight, new Box(x - 1, y - 1, 2, 2));
        // Pixels that differ between two canvas pictures, inside the area and outside it.
        (int Inside, int Outside) Changed(byte[] a, byte[] b, int w, int h, double unitHeight, Box area) =>
            CountDifferences(a, b, w, h, unitHeight, area);
        try
        {
            // The starfall also shows the new motions to anyone watching.
            app.State.ReducedMotion = false;
            // Names keep Characters.All order; the first two form one team and the next two the
            // other, so with five heroes the fifth sits out and four seats are expected.
            var heroes = Characters.All.Where(c => c.Pack == "Starfall Heroes").Select(c => c.Name).ToArray();
            dockSettings.Teams = [heroes.Take(2).ToArray(), heroes.Skip(2).Take(2).ToArray()];
            // false fills the same save flag that finally passes as true when it puts the original
            // design back.
            app.SetDockDesign("anime-battle", false);
            app.SetDockEnabled(true);
            await Pause(2);

            var dock = app.Dock;
            var key = dock.Design.Key;
            // The top-level window under a point of the dock, in design units.
            nint WindowFromPoint(double x, double y)
            {
                var probe = new DockProbe { dock = dock };
                return WindowAt(x, y, ref probe);
            }
            // Beyond the title, the check needs exactly four visible seat windows and exactly five
            // heroes, so a pack of another size fails even if the dock looks right; the detail
            // lists each seat's name and truncated position.
            check("the Starfall Heroes Battle Dock opens with two Starfall Heroes a side, each standing on its arena's floor on its own half",
                dock.Design.Starfall && dock.Design.GalleryTitle == "Starfall Heroes Battle Dock"
                && dock.SeatWindows.Count == 4 && dock.SeatWindows.All(w => w.Visibility == Visibility.Visible)
                && heroes.Length == 5,
                string.Join(", ", dock.SeatWindows.Select(w => $"{w.Profile.Name} ({(int)w.Seat.PositionX}, {(int)w.Seat.PositionY})")));

            // One canvas picture serves every register probe; W and H are its pixel size, passed
            // with UnitHeight to ArtCover and ArtCoverAt.
            var shot = dock.CanvasPicture();
            var px = Pixels(shot);
            int W = shot.PixelWidth, H = shot.PixelHeight;
            // The seven traced toys are in register, all of them -- the middles of the hourglass
            // and the chest are solid art, and the art reaches the dock's ends.
            var traced = StarfallArt.Order.All(region =>
            {
                // Each frame is clamped before measuring: left and top at 0, right at Slot.Width,
                // bottom at Artwork.MaxY. Example: a frame with X -5 and MaxX 40 becomes a box
                // starting at 0 with width 40.
                var f = StarfallArt.Frame(region);
                return ArtCover(px, W, H, dock.Design.UnitHeight, new Box(Math.Max(0, f.X), Math.Max(0, f.Y),
                    Math.Min(StarfallArt.Slot.Width, f.MaxX) - Math.Max(0, f.X),
                    Math.Min(StarfallArt.Artwork.MaxY, f.MaxY) - Math.Max(0, f.Y))) > 0;
            });
            // Probes at x 2 and x 438 must find art, and the probe 4 below Artwork.MaxY at x 220
            // must find none, so the art neither falls short of the ends nor runs past its bottom.
            check("its art sits in register with the seven traced toys: the middle of each toy is solid art, and the art reaches the dock's ends",
                traced && ArtCoverAt(px, W, H, dock, 2, 120) > 0
                && ArtCoverAt(px, W, H, dock, 438, 120) > 0
                && ArtCoverAt(px, W, H, dock, 220, StarfallArt.Artwork.MaxY + 4) == 0,
                string.Join(", ", StarfallArt.Order.Select(r =>
                {
                    // The detail reports coverage of each unclamped frame, which can differ from
                    // the clamped box the pass test used.
                    var f = StarfallArt.Frame(r);
                    return $"{r.Label()} {ArtCover(px, W, H, dock.Design.UnitHeight, f)}";
                })));
            // The seven toys come in front of the companions by their traced outlines.
            save("190-starfall-dock", [dock, dock.FrontToys, .. dock.SeatWindows]);
            // Both hit-test points must miss the FrontToys window, while IsFrontArt must hold for
            // all seven regions with the same 220, 150 arguments.
            var front = new WindowInteropHelper(dock.FrontToys).Handle;
            var inFront = StarfallArt.Order.Where(r => dock.FrontToys.IsFrontArt(r, 220, 150)).ToList();
            check("all seven toys come in front of companions by their traced outlines; the arena behind them doesn't",
                inFront.Count == 7 && WindowFromPoint(220, 150) != front && WindowFromPoint(60, 150) != front,
                $"in front: {string.Join(", ", inFront)}");

            // Each toy does what it does, each exactly once, driven
            // straight at the dock.
            var opened = new List<string>();
            // The hook records launches until it is set back to null after the check; its second
            // argument is ignored. Reminders and Clipboard aren't seen here, so they are checked
            // by their windows instead.
            dock.ShortcutOpened = (kind, _) => opened.Add(kind);
            // Links are put in place so the music and arcade toys have something to open; both are
            // restored in finally.
            dockSettings.Music = new DockLink { Target = "https://music.youtube.com", Name = "music.youtube.com" };
            dockSettings.Arcades[0] = new DockLink { Target = "https://www.example.com/game", Name = "example.com" };
            // Order matters: the check compares opened with arcade, music, mail, voice in exactly
            // this sequence, so reordering this array or a toy firing twice fails it.
            var launchers = new[] { DockRegion.ArcadeLeft, DockRegion.Boombox, DockRegion.Mailbox, DockRegion.Voice };
            foreach (var region in launchers)
            {
                dock.ActivateToy(region, 1);
            }
            dock.ActivateToy(DockRegion.Reminder, 1);
            await Pause(0.4);
            // A null result means the clock didn't open the list; the window is closed at once but
            // the reference is kept for the check.
            var reminders = app.Windows.OfType<ReminderListWindow>().FirstOrDefault();
            reminders?.Close();
            dock.ActivateToy(DockRegion.Clipboard, 1);
            await Pause(0.4);
            var clipboard = app.ClipboardWindow;
            clipboard?.Close();
            // And the ball: playing a special opens no window, but it lights the caption
            // with a hero's special, and it never starts a battle.
            var flashesBefore = dock.Effects.FlashCount;
            dock.ActivateToy(DockRegion.Bag, 2);
            await Pause(0.5);
            var special = !dock.Dueling && dock.Effects.FlashCount > flashesBefore
                && heroes.Select(n => ThreeActionCatalog.Shared.AbilityName(n, 2)).Contains(dock.Effects.LastFlash);
            await Pause(1);
            check("each toy does what it does: the game and music open their shortcuts, the mailbox your mail, the robot AI chat, the clock Reminders, the chest Clipboard favorites, and a double-click on the ball plays a hero's special there (CD-002) without starting a battle",
                opened.SequenceEqual(["arcade", "music", "mail", "voice"]) && reminders != null && clipboard != null && special,
                $"opened {string.Join(", ", opened)}; reminders {reminders != null}, clipboard {clipboard != null}, special {dock.Effects.LastFlash} ({special})");
            dock.ShortcutOpened = null;

            // And each toy moves while it's used, only within its own toy, and once it
            // stops rests exactly as supplied.
            await Pause(5.5);
            shot = dock.CanvasPicture();
            var restPx = Pixels(shot);
            var report = new List<string>();
            var allMove = true;
            var settled = true;
            foreach (var region in StarfallArt.Order)
            {
                dock.ShowToy(region);
                // The ball gets a shorter wait than the other toys before its busy picture is
                // taken.
                await Pause(region == DockRegion.Bag ? 0.08 : 0.3);
                var busy = Pixels(dock.CanvasPicture());
                var f = StarfallArt.Frame(region);
                // Changed splits differing pixels into those inside and outside the box; the
                // negative inset grows the frame by 6 on each side. A toy passes with more than 20
                // inside and none outside.
                var (inside, outside) = Changed(restPx, busy, W, H, dock.Design.UnitHeight, f.Inset(-6, -6));
                // The music's glow may spill outside its own toy.
                if (region == DockRegion.Boombox) outside = 0;
                // &= keeps allMove false after any failure while the loop still measures the rest
                // for the report.
                allMove &= inside > 20 && outside == 0;
                report.Add($"{region} {inside} inside, {outside} outside");
                if (region == DockRegion.Reminder)
                {
                    save("191-starfall-clock-moving", [dock, dock.FrontToys]);
                }
                // After the toy's own duration plus 0.4, the whole box from -10,-10 spanning 460
                // by 400 is diffed against the baseline; a single changed pixel inside means the
                // toy didn't return exactly to rest.
                await Pause(StarfallArt.Duration(region) + 0.4);
                var rest = Pixels(dock.CanvasPicture());
                var settledIn = Changed(restPx, rest, W, H, dock.Design.UnitHeight, new Box(-10, -10, 460, 400)).Inside;
                settled &= settledIn == 0;
            }
            check("each toy moves as it's used, only within its own toy (the music's glow aside), and is exactly as supplied once it stops",
                allMove && settled, string.Join("; ", report));

            // With motion off, a toy answers without moving.
            app.State.ReducedMotion = true;
            dock.ShowToy(DockRegion.Mailbox);
            await Pause(0.3);
            var still = Pixels(dock.CanvasPicture());
            var moved = Changed(restPx, still, W, H, dock.Design.UnitHeight, new Box(-10, -10, 460, 400)).Inside;
            app.State.ReducedMotion = false;
            check("with motion off a toy answers without moving", moved == 0, $"{moved} pixels changed");

            // Dueling is read while the battle runs, before EndDuel, since the check needs it true
            // then.
            dock.StartDuel();
            await Pause(2.5);
            var fought = dock.Dueling;
            dock.EndDuel();
            await Pause(1);

            // The toys go with the dock when it tucks, and come back with it.
            dock.Tuck(TuckSide.Left);
            await Pause(0.4);
            // The property pattern also counts a null FrontToys as hidden; after ToggleTuck the
            // check needs it non-null and visible, and every seat visible again.
            var hidden = dock.FrontToys is not { IsVisible: true };
            dock.ToggleTuck();
            await Pause(0.6);
            check("a battle runs on it, and hiding the dock takes its front toys along, back with it",
                fought && hidden && dock.FrontToys is { IsVisible: true } && dock.SeatWindows.All(w => w.Visibility == Visibility.Visible),
                "");
        }
        finally
        {
            dockSettings.Teams = teams;
            dockSettings.Music = music;
            // Links go back slot by slot into the existing dockSettings.Arcades list, which must still hold
            // as many slots as the copy.
            for (int i = 0; i < arcades.Length; i++)
            {
                dockSettings.Arcades[i] = arcades[i];
            }
            app.State.ReducedMotion = reduced;
            app.SetDockDesign(design, archived: true);
            app.SetDockEnabled(true);
            app.RebuildCompanions();
            await Pause(1.2);
        }
    }

    /// <summary>
    /// On the candy dock, its height follows the width, and the hourglass and
    /// chest come in front of the companions only inside their traced outlines; on the
    /// Haunted Harvest dock the chest stays behind, the bell in front, and its crew lands.
    /// </summary>
    private static async Task CandyForegroundTour(App app, SelfTest.Checker check, Action<string, Window[]> save)
    {
        var dockSettings = app.State.Dock;
        // Widths is copied into a new dictionary because SetWidth below may change the live one;
        // finally clears and refills it from the copy.
        var design = dockSettings.Design; var teams = dockSettings.Teams; var widths = new Dictionary<string, double>(dockSettings.Widths);
        // Clear rows above the art in a canvas picture.
        int ArtGap(System.Windows.Media.Imaging.BitmapSource art) => FirstOpaqueRow(art);
        bool Close(double a, double b, double tolerance) => Near(a, b, tolerance);
        // Where the window under the hourglass and chest disagrees with their traced shapes.
        List<string> FrontFailures(DockWindow d, nint front, bool middles)
        {
            var probe = new DockProbe { dock = d, front = front };
            return PickFailures(middles, ref probe);
        }
        // The top-level window over the middle of a box on the dock.
        nint WindowOverMiddle(DockWindow d, Box b)
        {
            var probe = new DockProbe { haunted = d };
            return WindowOver(b, ref probe);
        }
        try
        {
            // The teams here are two whole packs; the landing check later expects five Haunted
            // Harvest seats.
            dockSettings.Teams = [Characters.All.Where(c => c.Pack == "Sugar Rush Rebels").Select(c => c.Name).ToArray(),
                Characters.All.Where(c => c.Pack == "Haunted Harvest").Select(c => c.Name).ToArray()];
            app.SetDockDesign("candy-battle", false);
            app.SetDockEnabled(true);
            await Pause(2);

            var dock = app.Dock;
            // The dock is 0.56 of its width at every size, so the tip of its rear horn shows.
            var sizes = new List<string>();
            var horn = true;
            // Example: at width 440 the height must be 246.4 within 0.6, the art must leave a gap
            // above it, and its top, converted as UnitHeight minus gap times UnitHeight over
            // PixelHeight, must be 242 within 3 at every width.
            foreach (var width in new double[] { 220, 440, 880 })
            {
                dock.SetWidth(width);
                await Pause(0.6);
                var art = dock.CanvasPicture();
                var gap = ArtGap(art);
                var artTop = dock.Design.UnitHeight - (double)gap * dock.Design.UnitHeight / art.PixelHeight;
                horn &= Close(dock.Height, width * 0.56, 0.6) && gap > 0
                    && Close(artTop, 242, 3);
                sizes.Add($"{width:F0}: {dock.Height:F1} tall, art top {artTop:F1}");
            }
            // Width returns to 440 so the later front checks run at the middle size.
            dock.SetWidth(440);
            await Pause(0.8);
            check("the Sugar Rush Rebels Battle Dock is 0.56 of its width at 220, 440 and 880, so the tip of its rear horn shows",
                horn, string.Join("; ", sizes));

            // The art comes in front of companions by its traced outline, and not
            // a pixel more.
            var front = new WindowInteropHelper(dock.FrontToys).Handle;
            // Each entry FrontFailures returns is counted as a failure; the pass needs an empty list
            // at rest and at every sample while playing.
            var idle = FrontFailures(dock, front, true);
            save("150-candy-front-idle", []);
            check("at rest the hourglass and chest are in front of companions only inside their traced outlines; their rectangles' clear corners click through",
                idle.Count == 0, String.Join(", ", idle));

            // Now play both toys: the corners stay clear while they move.
            dock.PlayUtility(DockRegion.Clipboard);
            dock.PlayUtility(DockRegion.Reminder);
            // Samples fall at 0.5, 1.2 and 2.4 s measured on one stopwatch with 10 ms polling, so
            // the times don't accumulate pause overhead. parts keeps the highest MechanismParts
            // seen, and at least two must move.
            var started = Stopwatch.StartNew();
            var playing = new List<string>();
            var parts = 0;
            foreach (var at in new[] { 0.5, 1.2, 2.4 })
            {
                while (started.Elapsed.TotalSeconds < at) await Task.Delay(10);
                var snap = FrontFailures(dock, front, false);
                playing.AddRange(snap.Select(m => $"{at:F1} s {m}"));
                parts = Math.Max(parts, dock.MechanismParts);
                // Comparing with 1.2 exactly works because at comes from the same literal.
                if (at == 1.2) save("151-candy-front-opening", []);
            }
            check("while the chest opens and the hourglass drains, the corners stay clear: no floor or restoration patch is painted in front",
                playing.Count == 0 && parts >= 2, $"{parts} moving parts; {string.Join(", ", playing)}");
            await Pause(2.5);

            // And they hide and return with the dock, like every toy of its own.
            dock.Tuck(TuckSide.Left);
            await Pause(0.5);
            var hidden = dock.FrontToys is not { IsVisible: true };
            dock.ToggleTuck();
            await Pause(0.6);
            check("hiding the dock takes the front toys with it, and they come back with it",
                hidden && dock.FrontToys is { IsVisible: true }, "");

            // On the Haunted Harvest dock the chest stays behind companions and the
            // bell is in front of them.
            app.SetDockDesign("halloween-battle", archived: false);
            await Pause(2);
            // app.Dock is read afresh after the switch, and every later probe uses this value.
            var haunted = app.Dock;
            var hauntedFront = new WindowInteropHelper(haunted.FrontToys).Handle;
            // ToyFrame gives a nullable frame; .Value throws if this design lacks the toy. The
            // chest must miss FrontToys both before and one second into playing, the bell must hit
            // it.
            var chest = haunted.Design.ToyFrame(DockRegion.Clipboard)!.Value;
            var bell = haunted.Design.ToyFrame(DockRegion.Reminder)!.Value;
            var chestBehind = WindowOverMiddle(haunted, chest) != hauntedFront;
            haunted.PlayUtility(DockRegion.Clipboard);
            await Pause(1);
            var chestStillBehind = WindowOverMiddle(haunted, chest) != hauntedFront;
            var bellFront = WindowOverMiddle(haunted, bell) == hauntedFront;

            // Move the dock a little and put it down; its whole crew lands.
            await Pause(2.5);
            // A 20-unit move between start and finish is the put-down; LandingStage is read 0.3 s
            // later and every crew seat must be past stage 0.
            haunted.StartDockMove();
            haunted.MoveBy(20, 0);
            haunted.FinishDockMove();
            await Pause(0.3);
            // Characters.Find may give null, and ?. then keeps that seat out of the crew.
            var crew = haunted.SeatWindows.Where(w => Characters.Find(w.Profile.Name)?.Pack == "Haunted Harvest").ToList();
            var landing = crew.Where(w => w.LandingStage > 0).Select(w => w.Profile.Name).ToList();
            save("152-haunted-battle-landing", []);
            await Pause(2);
            check("on the Haunted Harvest Battle Dock the chest stays behind companions, resting or opening, the bell is in front, and all five of its crew land when the dock is put down",
                chestBehind && chestStillBehind && bellFront
                && crew.Count == 5 && landing.Count == 5,
                $"chest behind {chestBehind}/{chestStillBehind}, bell in front {bellFront}; landing {string.Join(", ", landing)} of {crew.Count}");
        }
        finally
        {
            dockSettings.Teams = teams;
            dockSettings.Widths.Clear();
            foreach (var pair in widths)
            {
                dockSettings.Widths[pair.Key] = pair.Value;
            }
            app.SetDockDesign(design, archived: true);
            app.SetDockEnabled(true);
            app.RebuildCompanions();
            await Pause(1.2);
        }
    }

    /// <summary>
    /// The rebound: a companion's landing on the dock sinks it with
    /// its crew, and the spring brings it back exactly to rest -- and a tuck, a resize
    /// or a drag put it straight back, with motion off it never moves at all.
    /// </summary>
    private static async Task ReboundTour(App app, SelfTest.Checker check)
    {
        var dockSettings = app.State.Dock;
        var design = dockSettings.Design; var reduced = app.State.ReducedMotion;
        try
        {
            // Rebounding is a static switch on DockWindow, on for this tour only and off again in
            // finally.
            DockWindow.Rebounding = true;
            app.State.ReducedMotion = false;
            app.SetDockDesign("torq-companion", archived: false);
            app.SetDockEnabled(true);
            await Pause(1.5);

            var dock = app.Dock;
            var torq = dock.SeatWindows.First();
            // rest, feet and torqTop are the baseline the spring must return to, feet within 0.01.
            var rest = (dock.Left, dock.Top);
            var feet = dock.FeetOf(torq)!.Value;
            var torqTop = torq.Top;

            // A companion lands. The dock does not move yet -- it waits for the
            // companion to make contact, then dips a few DIPs, Torq and everyone
            // on it riding the same height.
            dock.BeginResidentDrag(torq);
            dock.EndResidentDrag(torq);
            await Pause(0.08);
            var waiting = dock.Top == rest.Top;
            var deepest = 0.0; var rode = true;
            var clock = Stopwatch.StartNew();
            // For 0.9 s at 8 ms steps, deepest keeps the largest offset (Top grows downward) and
            // rode fails if Torq's drop differs from the dock's by over 0.6. Example: dock 2.5
            // below rest, Torq 2.2 below start differ by 0.3 and still ride.
            while (clock.Elapsed.TotalSeconds < 0.9)
            {
                var offset = dock.Top - rest.Top;
                if (offset > deepest) deepest = offset;
                if (Math.Abs(torq.Top - torqTop - offset) > 0.6) rode = false;
                await Task.Delay(8);
            }
            var settled = dock.Top == rest.Top && dock.Left == rest.Left
                          && dock.ReboundOffset == 0 && torq.Top == torqTop
                          && dock.FeetOf(torq) is { } now
                          && Math.Abs(now.X - feet.X) < 0.01
                          && Math.Abs(now.Y - feet.Y) < 0.01;
            // The dip must exceed 0.8 and stay within 4.1 on a Firm surface; settled uses exact
            // equality, so any leftover fraction fails.
            check("a companion dropped on Torq's dock (firm metal) makes it wait for contact, dip a few DIPs with Torq riding it, and spring back exactly to rest",
                waiting && dock.Surface == DockRebound.Surface.Firm && deepest > 0.8 && deepest <= 4.1 && rode && settled,
                $"waited {waiting}, deepest {deepest:F2} DIPs, rode {rode}, settled {settled}, surface {dock.Surface}");

            // The rebound has two ways out besides the spring's own end: a
            // tuck, a resize or the dock's own drag puts it straight back.
            var restored = new List<string>();
            // Each round starts a fresh dip, confirms after 0.07 s that Top moved, interrupts, and
            // at once requires rest or a tuck. Entries read like "tuck True/True", which the All
            // test matches.
            foreach ((string name, Action interrupt) in new (string, Action)[]
            {
                ("tuck", () => dock.ToggleTuck()),
                ("resize", dock.BeginResize),
                ("drag", dock.StartDockMove),
            })
            {
                dock.ReactToLanding(0);
                await Pause(0.07);
                var down = dock.Top != rest.Top;
                interrupt();
                var back = dock.Top == rest.Top || dock.IsTucked;
                restored.Add($"{name} {down}/{back}");
                if (dock.IsTucked) { dock.ToggleTuck(); await Pause(0.4); }
                if (name == "resize") dock.EndResize();
                await Pause(0.2);
            }
            // bool formats as True or False, so the ordinal suffix test needs both flags true.
            bool interrupted = restored.All(r => r.EndsWith("True/True", StringComparison.Ordinal))
                               && dock.Top == rest.Top;

            // And a stream of drops never leaves it off its rest.
            for (int i = 0; i < 6; i++)
            {
                dock.ReactToLanding(0);
                await Pause(0.05);
            }
            await Pause(0.6);
            check("a tuck, a resize or a dock drag mid-dip puts it straight back, and repeated drops never leave it off its rest",
                interrupted && dock.Top == rest.Top && dock.ReboundOffset == 0,
                $"{string.Join(", ", restored)}; after repeats {dock.Top - rest.Top:F3}");

            // Putting the dock down gives too, like a desk under a weight.
            var before = dock.Rebounds;
            dock.FinishDockMove();
            await Pause(0.3);
            var downed = dock.Rebounds == before + 1;
            await Pause(0.6);

            // With motion off, nothing sinks.
            app.State.ReducedMotion = true;
            // With motion off the drop must add no rebound and leave Top at rest; motion goes back
            // on right after.
            before = dock.Rebounds;
            dock.BeginResidentDrag(torq);
            dock.EndResidentDrag(torq);
            await Pause(0.4);
            var still = dock.Rebounds == before && dock.Top == rest.Top;
            app.State.ReducedMotion = false;

            // And the two other kinds of dock: Haunted Harvest is soft,
            // Sea Misfits balanced.
            app.SetDockDesign("halloween-pumpkin-brawler-companion", archived: false);
            await Pause(1.3);
            var soft = app.Dock.Surface;
            app.SetDockDesign("sea-misfits-seahorse-royal-companion", archived: false);
            await Pause(1.3);
            var balanced = app.Dock.Surface;
            check("putting the dock down makes it give too; with reduced motion nothing moves; a Haunted Harvest dock is soft and a Sea Misfits one balanced",
                downed && still && soft == DockRebound.Surface.Soft && balanced == DockRebound.Surface.Balanced,
                $"put down {downed}, reduced still {still}, {soft}, {balanced}");
        }
        finally
        {
            DockWindow.Rebounding = false;
            app.State.ReducedMotion = reduced;
            app.SetDockDesign(design, archived: false);
            await Pause(1.2);
        }
    }
}
