/*
 * Drives the running app through scripted checks and reports each one through check with a pass
 * condition and a detail string. VisitTour changes the dock's teams, music, design and placements,
 * waits on the dock's visits, and takes screenshots through save. It then resets those settings
 * and returns to Torq's dock, so any later step starts from there. SettingsTour resizes the
 * Settings window through four layouts and screenshots each with Snap. It then inspects the
 * controls' focus styles and automation peers before closing the window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Microsoft.Win32;

namespace CompanionDock;

internal static partial class SelfTest
{
    /// <summary>
    /// Checks that a click on each toy of a battle dock sends the fighters to it in
    /// turn, and that the music opens once they arrive, without starting a battle.
    /// Then checks that every battle dock's toys take visits. Last, it checks where
    /// dropped companions land on Torq's dock and on a battle dock.
    /// </summary>
    private static async Task VisitTour(App app, string output, Checker check, Action<string, Window[]> save)
    {
        // These are the eight toy regions tried on every battle dock, but a design only gets
        // visits for those it has a frame for (ToyFrame not null), so the count differs per
        // design.
        // Polls until done holds or the seconds pass; false when it never held.
        Task<bool> Eventually(Func<bool> done, double seconds) => Wait(done, seconds);
        // Positions in dock units agree within one unit.
        bool Near(double a, double b) => SelfTest.Near(a, b, 1);
        // Brings the dock out and to the middle of the work area, so companions stand at their
        // full height above it and drops land near the screen's centre.
        void StandTall(DockWindow d)
        {
            if (d.IsTucked) d.ToggleTuck();
            var work = SystemParameters.WorkArea;
            d.MoveBy(work.Left + (work.Width - d.Width) / 2 - d.Left, work.Top + (work.Height - d.Height) / 2 - d.Top);
        }
        // Picks the companion up, lets it go with its feet at the dock point, and waits for it to
        // land.
        async Task DropOn(DockWindow d, CompanionWindow w, (double X, double Y) feet)
        {
            d.BeginResidentDrag(w);
            var (left, top) = DockDesign.ResidentOrigin(d.Left, d.Top, d.Scale, feet, w.Width, w.Body, d.Design.UnitHeight);
            w.Left = left;
            w.Top = top;
            d.EndResidentDrag(w);
            await Pause(0.4);
        }
        var kinds = new[] {DockRegion.Bag, DockRegion.Boombox, DockRegion.Reminder, DockRegion.Clipboard, DockRegion.Mailbox, DockRegion.Voice, DockRegion.ArcadeLeft, DockRegion.ArcadeRight};
        // Two teams of one each, so visits alternate across teams and the visitors are expected as
        // Astra then Comet.
        app.State.Dock.Teams = [["Astra"], ["Comet"]];
        app.SetDockDesign("robot-battle", false);
        await Pause(1.5);
        var dock = app.Dock!;
        var opened = new List<(string What, string Url)>();
        // How far the visitor has come on its way to the toy: 1 once the dock has moved the visit
        // past its walk, otherwise the share of the walk time gone, held under 1 until then.
        double Progress(DockWindow.ToyVisit v) => v.Phase != ToyRoute.Phase.Walking ? 1
            : Math.Min(0.999, v.Route.WalkSeconds <= 0 ? 1 : (dock.Now - v.Started) / v.Route.WalkSeconds);
        // Every shortcut the dock opens is recorded, so the check can count the two "music" opens.
        dock.ShortcutOpened = (what, url) => opened.Add((what, url));
        app.State.Dock.Music = new() {Target = "https://example.com/music", Name = "Music"};

        var actors = new List<string>();
        var arrived = new List<DockRegion>();
        var struck = 0;
        // Two visits and two strikes interleaved; a pass needs actors [Astra, Comet], arrived
        // [Boombox, Boombox], struck 2 and two music opens.
        foreach (var kind in new[] {DockRegion.Boombox, DockRegion.Bag, DockRegion.Boombox, DockRegion.Bag})
        {
            // A strike counts only if FlashCount rose past this snapshot while no visit was
            // started.
            var flashesBefore = dock.Effects.FlashCount;
            dock.ClickToy(kind);
            var visit = dock.Visit;
            if (kind == DockRegion.Bag)
            {
                // A basic, not a visit: the fighter steps up without leaving.
                await Pause(0.3);
                if (visit is null && dock.Effects.FlashCount > flashesBefore) struck++;
                await Pause(1.2);
                continue;
            }
            // The visitor is read at once after the click, before any wait, so a visit that ends
            // quickly is still recorded.
            if (visit is not null) actors.Add(visit.Actor.Window.Profile.Name);
            // The screenshot is taken on the second visit, the one when actors first reaches two.
            if (actors.Count == 2) save("97-battle-dock-visit", []);
            // Progress above 0.999 is taken as arrival; Interacted then tells whether the toy
            // acted.
            await Eventually(() => dock.Visit is not null && Progress(dock.Visit) > 0.999, 3);
            var arrival = dock.Visit;
            if (arrival is not null && arrival.Interacted) arrived.Add(arrival.Kind);
            // The next click must start a fresh visit, so the loop waits for this one to clear
            // first.
            await Eventually(() => dock.Visit is null, 6);
        }
        check("on a battle dock a click sends the fighters to its toys in turn, across both teams, and the music opens on arrival; a click on the striking toy plays a fighter's basic there at once; no battle starts",
            actors.SequenceEqual(["Astra", "Comet"]) && arrived.SequenceEqual([DockRegion.Boombox, DockRegion.Boombox]) && struck == 2
            && opened.Count(o => o.What == "music") == 2 && !dock.Dueling,
            $"visitors {string.Join(",", actors)}; arrived {string.Join(",", arrived)}; struck {struck}; opened {opened.Count}; dueling {dock.Dueling}");

        // The bell opens Reminders only once the visitor gets there.
        const DockRegion Bell = DockRegion.Reminder;
        dock.ClickToy(Bell);
        // Read straight after the click: the visit must be for the bell, still Walking, and no
        // Reminders window may be visible yet.
        var walkingToBell = dock.Visit is {} bell && bell.Kind == Bell && bell.Phase == ToyRoute.Phase.Walking
                            && !app.Windows.OfType<ReminderListWindow>().Any(w => w.IsVisible);
        await Eventually(() => app.Windows.OfType<ReminderListWindow>().FirstOrDefault(w => w.IsVisible) is not null, 4);
        var bellOpened = app.Windows.OfType<ReminderListWindow>().FirstOrDefault(w => w.IsVisible);
        // The window is closed so later steps do not find it still visible.
        bellOpened?.Close();
        await Eventually(() => dock.Visit is null, 6);
        check("its bell opens Reminders once the visitor gets there, not before", walkingToBell && bellOpened is not null);

        // A double-click on the striking toy plays a fighter's special there.
        var flashes = dock.Effects.FlashCount;
        dock.ActivateToy(DockRegion.Bag, 2);     // a double-click counts twice
        await Pause(0.4);
        // Ability slot 2 for each fighter; whichever fighter played, LastFlash must match one of
        // these names.
        var specials = new[] {"Astra", "Comet"}.Select(n => ThreeActionCatalog.Shared.AbilityName(n, 2)).ToList();
        check("a double-click on the striking toy plays a fighter's special there, and no battle starts",
            !dock.Dueling && dock.Effects.FlashCount > flashes && specials.Contains(dock.Effects.LastFlash), "label " + dock.Effects.LastFlash);

        // Close down before the battles below.
        await Pause(2.0);
        // The handler and music are detached so the battle docks below add nothing to opened and
        // open no music.
        dock.ShortcutOpened = null;
        app.State.Dock.Music = null;

        // Visits on every toy of every battle dock, and idle play on each of them.
        var refused = new List<string>();
        var visited = 0;
        List<string> idle = [];
        // Only designs marked Battle are toured.
        foreach (var design in DockDesign.Listed.Where(d => d.Battle))
        {
            app.SetDockDesign(design.Key, false);
            await Pause(1.1);
            var battleDock = app.Dock!;
            foreach (var kind in kinds.Where(k => design.ToyFrame(k) is not null))
            {
                var fired = 0;
                // A visit counts as refused if VisitToy returns false or the current visit is not
                // for the requested toy; toys are started back to back with no wait between.
                if (!battleDock.VisitToy(kind, () => fired++, false) || battleDock.Visit?.Kind != kind) refused.Add($"{design.Key} {kind}");
                else visited++;
            }
            // All toy visits must clear before idle play is asked for.
            await Eventually(() => battleDock.Visit is null, 7);
            // Idle play passes only if it starts and leaves a visit flagged Idle.
            if (!battleDock.BeginIdleVisit() || battleDock.Visit is not {Idle: true}) idle.Add(design.Key);
            // Screenshots are taken for only these three designs.
            if (design.Key is "candy-battle" or "halloween-battle" or "cloud-battle") save("98-idle-visit-" + design.Key, []);
            await Eventually(() => battleDock.Visit is null, 7);
        }
        // The total across all battle designs must be exactly 89, with no refusals and no design
        // lacking an idle visit.
        check("every battle dock's toys take visits (89 in all, the Jurassic Rascals dock's four and the Starfall Heroes dock's seven too), and idle play visits one on every battle dock",
            refused.Count == 0 && visited == 89 && idle.Count == 0,
            $"{visited} visits; refused {string.Join(", ", refused)}; no idle visit on {string.Join(", ", idle)}");
        app.SetDockDesign("torq-companion", false);
        await Pause(1.3);
        var torqDock = app.Dock!;
        // First throws if Torq has no seat window on this dock.
        var torq = torqDock.SeatWindows.First(w => w.Profile.Name == "Torq");
        var area = SystemParameters.WorkArea;
        // The visit is started so that the size change below lands mid-visit.
        torqDock.VisitToy(DockRegion.Boombox, () => {}, false);
        await Pause(0.3);
        var walkingBefore = torqDock.Visit is not null;
        // The visit must end and Torq must stand at home, near (220, 178).
        torqDock.SetCompanionScale("Torq", false, 0.5);
        await Pause(0.3);
        var homeAfter = torqDock.FeetOf(torq);
        torqDock.SetCompanionScale("Torq", false, 1);
        await Pause(0.3);
        check("changing the companion size mid-visit ends the visit, the walker back at home",
            walkingBefore && torqDock.Visit is null && homeAfter is {X: var hx, Y: var hy} && Near(hx, 220) && Near(hy, 178),
            $"home {homeAfter}");

        // A near miss sideways or in front lands on the floor beside Torq; one
        // farther away leaves the dock.
        List<string> sticky = [];
        // Widths 220, 440 and 880 at full size, plus 440 at 25% size.
        foreach (var (width, scale) in new[] {(220d, 1d), (440d, 1d), (880d, 1d), (440d, 0.25)})
        {
            torqDock.SetWidth(width);
            torqDock.SetCompanionScale("Torq", false, scale);
            StandTall(torqDock);
            await Pause(0.4);
            var s = torqDock.Scale;
            // Reach is in dock units, 96 / Scale but never under 54; at Scale 1 the near drop is
            // at x = 68 − 76.8 = −8.8 and the far one at 68 − 120 = −52.
            var reach = Math.Max(96 / s, 54);
            await DropOn(torqDock, torq, (68 - reach * 0.8, 180));
            var near = torqDock.OutsideOf(torq) ? null : torqDock.FeetOf(torq);
            await DropOn(torqDock, torq, (68 - reach * 1.25, 180));
            var far = torqDock.OutsideOf(torq);
            // Recalled after each drop that may have left the dock, so the next drop starts from
            // inside it.
            torqDock.Recall(torq);
            await Pause(0.3);
            // The front drop sits above the floor: at Scale 1, y = 94 − 160 × 0.8 = −34.
            await DropOn(torqDock, torq, (220, 94 - Math.Max(160 / s, 90) * 0.8));
            var front = torqDock.OutsideOf(torq) ? null : torqDock.FeetOf(torq);
            torqDock.Recall(torq);
            await Pause(0.3);
            // The case passes only if the near and front drops both land inside StandingFloor and
            // the far drop leaves the dock.
            if (near is {X: var kx, Y: var ky} && RevisedDock.Inside(RevisedDock.StandingFloor, kx, ky) && far
                && front is {X: var fx, Y: var fy} && RevisedDock.Inside(RevisedDock.StandingFloor, fx, fy)) continue;
            sticky.Add($"{width} wide at {scale:P0}: near {near}, far left {far}, front {front}");
        }
        // Width and size go back to 220 and full size before the result is reported.
        torqDock.SetWidth(220);
        torqDock.SetCompanionScale("Torq", false, 1);
        await Pause(0.3);
        check("sticky drops at 220, 440 and 880 wide and at 25% size: a near miss sideways or in front lands on the floor; farther away it leaves the dock", !sticky.Any(), string.Join("; ", sticky));
        torqDock.SetWidth(440);
        StandTall(torqDock);
        await Pause(0.4);

        // A drop behind the clock stays there, after a visit and after the dock
        // hides and reopens.
        var behindClock = (220d, 100d);
        // Dropped at (220, 100); the spot must survive a visit and two ToggleTuck calls.
        await DropOn(torqDock, torq, behindClock);
        var placed = torqDock.FeetOf(torq);
        torqDock.VisitToy(DockRegion.Boombox, () => {}, false);
        await Eventually(() => torqDock.Visit is null, 7);
        await Pause(0.2);
        var afterVisit = torqDock.FeetOf(torq);
        // The first toggle hides the dock and the second reopens it.
        torqDock.ToggleTuck();
        await Pause(0.5);
        torqDock.ToggleTuck();
        await Pause(0.5);
        var reopened = torqDock.FeetOf(torq);
        save("99-behind-the-clock", []);
        check("dropped behind the clock on a dock at the screen's centre, Torq stays exactly there, and is back there after a visit and after the dock hides and reopens",
              placed is {X: var px, Y: var py} && Near(px, behindClock.Item1) && Near(py, behindClock.Item2)
              && afterVisit is {X: var ax, Y: var ay} && Near(ax, behindClock.Item1) && Near(ay, behindClock.Item2)
              && reopened is {X: var rx, Y: var ry} && Near(rx, behindClock.Item1) && Near(ry, behindClock.Item2),
              $"dropped {placed}; after a visit {afterVisit}; reopened {reopened}");
        // The saved placement is cleared and the residents re-placed, so the behind-the-clock spot
        // does not carry into the battle checks.
        app.State.Dock.Placements.Clear();
        torqDock.PlaceResidents();

        // The same on a battle dock.
        app.SetDockDesign("robot-battle", false);
        await Pause(1.5);
        var middle = app.Dock!;
        StandTall(middle);
        await Pause(0.4);
        var astra = middle.SeatWindows.First(w => w.Profile.Name == "Astra");

        // Drops either side of the dock's middle land on that side's floor where they
        // were let go, with no jump, and change the fighter's side.
        List<string> jumps = [];
        // The drop's x position: two spots either side of 220.
        foreach (var dropX in new[] {200d, 215, 225, 240}) {
            var spot = (dropX, 100d);
            await DropOn(middle, astra, spot);
            // Astra's seat window is looked up again after each drop rather than reused.
            astra = middle.SeatWindows.First(w => Equals(w.Profile.Name, "Astra"));
            var at = middle.FeetOf(astra);
            // The expected spot is clamped into slot 0 below x 220 and slot 1 from 220 up; for
            // example 215 gives slot 0 and 225 gives slot 1.
            var expected = BattleFormation.Clamp("robot-battle", spot, dropX < 220 ? 0 : 1);
            var side = middle.Lineup.First(l => Equals(l.Name, "Astra")).Side;
            if (!(at is {X: var lx, Y: var ly} && Near(lx, expected.Item1) && Near(ly, expected.Item2)
                  && side == (dropX < 220 ? 0 : 1)))
                jumps.Add($"at {dropX}: {at} (expected {expected}), side {side}");

            // The drop lands near the screen's centre, in device pixels.
            var dpi = VisualTreeHelper.GetDpi(middle).DpiScaleX;
            // Dock units are turned into device pixels as (Left + X × Scale) × dpi; Left 500, X
            // 215, Scale 1 and dpi 1.5 give 1072.5.
            var x = (middle.Left + (at?.X ?? 0) * middle.Scale) * dpi;
            // A tolerance of 60 dock units either side of the work area's centre, in device pixels
            // too.
            if (Math.Abs(x - (area.Left + area.Width / 2) * dpi) > 60 * middle.Scale * dpi) jumps.Add($"at {dropX}: {x:F0} px, far from the screen's centre");
        }
        save("100-screen-centre-drop", []);

        middle.VisitToy(DockRegion.Boombox, () => {}, false);
        await Eventually(() => middle.Visit is null, 7);
        var before = middle.FeetOf(astra);
        // The dock is disabled and re-enabled, so app.Dock and Astra's window are read afresh
        // afterwards.
        app.SetDockEnabled(false);
        await Pause(0.5);
        app.SetDockEnabled(true);
        await Pause(1.5);
        middle = app.Dock!;
        astra = middle.SeatWindows.First(w => w.Profile.Name == "Astra");
        var reopenedSpot = middle.FeetOf(astra);
        // Only the spot before disabling and after reopening are compared, together with the jumps
        // gathered above.
        check("on a battle dock at the screen's centre, drops either side of its middle land on that side's floor where they were let go, changing team, with no jump; the spot survives a visit and the dock reopening",
              jumps.Count == 0 && before is {X: var bx, Y: var by} && reopenedSpot is {X: var ox, Y: var oy} && Near(bx, ox) && Near(by, oy),
              $"{string.Join("; ", jumps)}; before {before}, reopened {reopenedSpot}");

        // Placements and teams go back to their starting values before Torq's dock is restored.
        app.State.Dock.Placements.Clear();
        app.State.Dock.Teams = [["Astra"], ["Comet"]];
        app.SetDockDesign("torq-companion", false);
        await Pause(1.5);
        check("back on Torq's dock", app.Dock?.Resident?.Profile.Name == "Torq");
    }

    /// <summary>
    /// Lays out Settings at 100%, 150% and 200% scaling and in a narrow window. It
    /// checks the cards' order, the columns and the pairing, that nothing is cut off
    /// and that Quit can be reached. Then it checks keyboard focus on every control,
    /// and that the card icons are hidden from screen readers.
    /// </summary>
    private static async Task SettingsTour(App app, string output, Checker check)
    {
        app.ShowSettings();
        await Settle(1);
        var settings = app.Windows.OfType<SettingsWindow>().First();
        // These casts assume Settings holds a ScrollViewer whose content is a FrameworkElement;
        // anything else throws InvalidCastException.
        var scroller = (ScrollViewer) settings.Content!;
        var content = (FrameworkElement) scroller.Content!;
        // The settings window's scroller, content and the output folder, shared with the
        // measuring and capture helpers.
        var shared = new SettingsView { scroller = scroller, content = content, settings = settings, output = output };
        Task Settle(double seconds) => Pause(seconds);
        List<string> Cut() => Clips(ref shared);
        FrameworkElement Card(string title) => Section(title, content);
        void Snap(string name, FrameworkElement visual, Rect area, double scale) => SaveFrame(name, visual, area, scale, ref shared);
        IEnumerable<DependencyObject> Controls(DependencyObject root) => AllElements(root);
        string[] expected = ["Character & Size", "Window & Startup", "Motion & Placement", "Reminders & Clipboard", "Activity", "Companion Dock"];

        List<string> results = [];
        var allOk = true;
        // Each case gives a label, the window size, the Snap scale and whether two columns are
        // expected; height shrinks as scaling grows (800, 656, 484).
        foreach (var (label, width, height, scale, two) in new (string, double, double, double, bool)[] {("100", 900, 800, 1, true), ("150", 900, 656, 1.5, true), ("200", 900, 484, 2, true), ("narrow", 460, 700, 1.5, false)})
        {
            settings.Width = width; settings.Height = height;
            scroller.ScrollToTop();
            await Settle(0.5);
            // The layout is forced so Grid rows, ActualHeight and ScrollableHeight reflect the new
            // size before they are read.
            settings.UpdateLayout();

            var headings = Headings(content);
            var cut = Cut();
            // With two columns the cards pair up by row; with one, Window & Startup must fall into
            // column 0.
            var paired = two ? Grid.GetRow(Card("Character & Size")) == Grid.GetRow(Card("Window & Startup"))
                               && Grid.GetRow(Card("Motion & Placement")) == Grid.GetRow(Card("Reminders & Clipboard"))
                             : Grid.GetColumn(Card("Window & Startup")) == 0;
            // There must be vertical scroll range and no visible horizontal scroll bar.
            var scrolls = scroller.ScrollableHeight > 0 && scroller.ComputedHorizontalScrollBarVisibility != Visibility.Visible;

            scroller.ScrollToBottom();
            await Settle(0.3);
            settings.UpdateLayout();
            var button = settings.QuitButtonForTest;
            // Quit's bottom edge, mapped into the scroller, must lie within the viewport, with one
            // unit of slack.
            var quitShown = button.TranslatePoint(new(0, button.ActualHeight), scroller).Y <= scroller.ViewportHeight + 1;
            scroller.ScrollToTop();
            await Settle(0.3);

            var ok = headings.SequenceEqual(expected) && settings.WideForTest == two && paired && cut.Count == 0
                     && scrolls && quitShown;
            // Every case runs even after a failure, so results describes all four.
            allOk &= ok;
            results.Add($"{label}: {(ok ? "ok" : "FAIL")} {(two ? "two" : "one")} column(s) {settings.WideForTest}, paired {paired}, scrolls {scrolls} ({scroller.ScrollableHeight:F0}), Quit reachable {quitShown}, clipped [{string.Join("; ", cut)}], headings {string.Join("/", headings)}");
            Snap("140-settings-" + label + "-top", (FrameworkElement) settings.Content!, new(0, 0, scroller.ActualWidth, scroller.ActualHeight), scale);
            Snap("141-settings-" + label + "-whole", content, VisualTreeHelper.GetDescendantBounds(content), scale);
        }
        check("Settings is in the Mac's cards (Character & Size, Window & Startup, Motion & Placement, Reminders & Clipboard, Activity, Companions, Companion Dock): two columns at the window sizes of 100%, 150% and 200% scaling and one when narrow, nothing cut off, scrolling to the last control", allOk, string.Join(" | ", results));

        // Focusable buttons (any ButtonBase), combo boxes and sliders anywhere under the content.
        var controls = Controls(content).OfType<Control>().Where(c => c.Focusable && c is ButtonBase or ComboBox or Slider).ToList();
        // Controls with no focus visual are named by their automation name, else by type name,
        // without duplicates.
        var missing = controls.Where(c => c.FocusVisualStyle is null).Select(c => AutomationProperties.GetName(c) is { Length: > 0 } name ? name : c.GetType().Name).Distinct().ToList();
        var automationChildren = new WindowAutomationPeer(settings).GetChildren()?.Count ?? 0;
        // TextBlocks whose runtime type is named Glyph; one is expected per card, six in all.
        var icons = Controls(content).OfType<TextBlock>().Where(t => t.GetType().Name == "Glyph").ToList();
        // A null peer means the icon is not exposed to UI Automation, so screen readers skip it.
        var hidden = icons.Count == expected.Length && icons.All(t => UIElementAutomationPeer.CreatePeerForElement(t) is null);
        // More than 50 such controls must be found, all with a focus style, and the window's peer
        // must have children.
        check("every button, list and slider in Settings shows keyboard focus, and the card icons are hidden from screen readers",
              controls.Count > 50 && missing.Count == 0 && hidden && automationChildren > 0,
              $"{controls.Count} controls; without a focus style: {string.Join(", ", missing.Take(6))}; icons hidden {hidden}");

        settings.Close();
        await Settle(0.3);
    }
}
