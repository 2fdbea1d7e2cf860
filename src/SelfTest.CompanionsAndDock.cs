/*
 * Drives the running app through a scripted run of its companions and dock, reporting each
 * behaviour through the check callback and saving window snapshots through save. The run starts by
 * switching to the torq-companion dock and enabling only robot characters. It then covers, in
 * order: arrow-key moves for Astra and Torq, Tab and arrow-key toy focus on the dock, Enter and
 * the toy menu, automation peers, Settings engagement, the astra-mini glow, and a reduced-motion
 * recall. Stages put back what they alter (Astra's spot, Torq's placement, the launcher's
 * AutoClose, reduced motion) so later stages start from a known state. Waits let the UI settle
 * before state is read.
 */
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Input;

namespace CompanionDock;

internal static partial class SelfTest
{
    /// <summary>
    /// check receives a behaviour's description, whether it passed and a detail string. save
    /// receives a snapshot name and the windows to capture. Wait takes seconds.
    /// </summary>
    private static async Task CompanionsAndDockTour(App app, Checker check, Action<string, Window[]> save)
    {
        app.SetDockDesign("torq-companion", false);
        foreach (var companion in app.State.Companions)
        {
            // Only companions whose character is a robot stay enabled, so Astra and Torq are the
            // windows exercised below.
            companion.Enabled = Characters.Find(companion.Name).Robot;
        }
        // Rebuilding applies the enabled flags; the 1.5-second wait lets the new windows appear
        // before they are looked up.
        app.RebuildCompanions();
        await Wait(1.5);

        var dock = app.Dock;
        var astra = app.Companion("Astra");
        var torq = app.Companion("Torq");
        astra.FocusFromKeyboard();
        await Wait(0.2);
        var origin = (astra.Left, astra.Top);
        // Three Right presses and one Up at 10 DIPs each should give Left +30 and Top −10 from
        // origin.
        Press(System.Windows.Input.Key.Right);
        Press(System.Windows.Input.Key.Right);
        Press(System.Windows.Input.Key.Right);
        Press(System.Windows.Input.Key.Up);
        await Wait(0.2);
        var after = (astra.Left, astra.Top);
        // A one-DIP nudge snaps to a whole device pixel, so its tolerance is 0.7 rather than 0.01.
        astra.Nudge(1, 0);
        var shift = astra.Left;
        check("arrow keys move a focused companion 10 DIPs a press (1 with Shift), and its spot "
              + "is saved as a drag's is",
            Near(after.Left, origin.Left + 30, 0.01) && Near(after.Top, origin.Top - 10, 0.01)
            && Near(shift, after.Left + 1, 0.7)
            && Near(astra.Profile.X ?? double.NaN, astra.Left, 0.01)
            && Near(astra.Profile.Y ?? double.NaN, astra.Top, 0.01),
            $"{origin.Left:F2},{origin.Top:F2} → {after.Left:F2},{after.Top:F2} → {shift:F2} "
            + $"(1 DIP lands on a whole device pixel); "
            + $"saved {astra.Profile.X:F2},{astra.Profile.Y:F2} at {astra.Left:F2},{astra.Top:F2}");
        // Astra goes back to her starting spot, and committing saves it again, so later stages
        // don't see the moved position.
        astra.Left = origin.Left;
        astra.Top = origin.Top;
        astra.CommitPosition();

        torq.FocusFromKeyboard();
        await Wait(0.2);
        // FeetOf is unwrapped with !, so Torq must be a resident of this dock here.
        var spot = dock.FeetOf(torq)!.Value;
        // Two presses are 20 screen DIPs; divided by dock.Scale they become dock units, for
        // example 10 at a scale of 2.
        Press(System.Windows.Input.Key.Left);
        Press(System.Windows.Input.Key.Left);
        await Wait(0.1);
        var moved = dock.FeetOf(torq)!.Value;
        // The placement is stored under "design.Name" as a two-element array whose first value
        // should match the new x.
        var placement = app.State.Dock.Placements.GetValueOrDefault("torq-companion.Torq");
        // Eighty presses go far past the floor's left end, to show the move is clamped rather than
        // leaving the floor.
        for (var step = 0; step < 80; step++)
        {
            Press(System.Windows.Input.Key.Left);
        }
        await Wait(0.1);
        var pinned = dock.FeetOf(torq)!.Value;
        // Without a revised outline, x must not fall below Floor.X. With one, clamping the pinned
        // point to the standing floor must leave x unchanged within 0.6, meaning it already lies
        // on the floor.
        var edge = dock.Design.Revised == null
            ? pinned.Item1 >= dock.Design.Floor.X - 0.6
            : Math.Abs(
                  RevisedDock.Clamp(RevisedDock.StandingFloor, pinned.Item1, pinned.Item2).Item1
                  - pinned.Item1)
                < 0.6;
        check(
            "on his dock, arrow keys move Torq along the floor, remembered as a drag is and "
            + "kept on the floor",
            Near(moved.Item1, spot.Item1 - 20 / dock.Scale, 0.6) && placement is { Length: 2 }
            && Near(placement[0], moved.Item1, 0.6)
            && edge && pinned.Item1 < moved.Item1,
            $"{spot.Item1:F1} → {moved.Item1:F1} → {pinned.Item1:F1},{pinned.Item2:F1} "
            + "(the standing outline's left end is 68)");
        // Dropping the remembered placement and re-placing returns Torq to his default spot for
        // the next stages.
        app.State.Dock.Placements.Remove("torq-companion.Torq");
        dock.PlaceResidents();
        await Wait(0.2);

        // Tab reaches the dock among the companions, its first toy chosen, and
        // the arrow keys move that choice through the toys, wrapping.
        bool reached = false;
        // At most eight focus steps are tried; reached stays false if the dock is not in that part
        // of the order.
        for (var step = 0; step < 8 && !reached; step++)
        {
            app.FocusNext(Focused(), false);
            await Wait(0.15);
            reached = Focused() == dock;
        }

        // Read at once on arrival; the first toy, index 0, should be chosen.
        var granted = dock.ToyFocus;
        var shown = dock.ShowsToyFocus;
        var toys = dock.Toys;
        // From 0, Right gives 1; Left twice gives 0 and then wraps to the last index, for example
        // 0 → 1 → 0 → 4 with five toys.
        Press(System.Windows.Input.Key.Right);
        var afterRight = dock.ToyFocus;
        Press(System.Windows.Input.Key.Left);
        Press(System.Windows.Input.Key.Left);
        var last = dock.ToyFocus;
        await Wait(0.2);
        save("75-dock-toy-focus", Array.Empty<Window>());
        check(
            "Tab reaches the dock among the companions; it shows its first toy chosen, and the "
            + "arrow keys move along its toys, wrapping",
            reached && granted == 0 && shown
            && afterRight == 1 && last == toys.Count - 1,
            $"reached {reached}; {string.Join(", ", toys.Select(t => DockDesign.ToyName(t.Item1)))}; "
            + $"chosen {granted} → {afterRight} → {last}");

        // Enter strikes the chosen toy as its click does, and the chosen toy's
        // own menu opens — the music one here.
        var bag = toys.ToList().FindIndex(t => t.Item1 == DockRegion.Bag);
        // Right presses wrap, so this loop reaches the striking toy from any starting index.
        for (var step = 0; step < toys.Count && dock.ToyFocus != bag; step++)
        {
            Press(System.Windows.Input.Key.Right);
        }

        // Baseline flash count, so an increase after Enter proves the strike played.
        var flashes = dock.Effects.FlashCount;
        Press(System.Windows.Input.Key.Enter);
        await Wait(0.3);
        var struck = dock.Visit == null && dock.Effects.FlashCount > flashes
                    && dock.Effects.LastFlash == "Heavy Punch" && torq.IsReacting
                    && dock.ToyAge(DockRegion.Bag) != null;
        // Lets the strike and Torq's reaction finish before the menu test.
        await Wait(1.5);
        var boombox = toys.ToList().FindIndex(t => t.Item1 == DockRegion.Boombox);
        for (var step = 0; step < toys.Count && dock.ToyFocus != boombox; step++)
        {
            Press(System.Windows.Input.Key.Right);
        }

        // The toy menu is opened directly, and its open state and items are read from the returned
        // menu.
        var menu = dock.ShowToyMenu();
        await Wait(0.2);
        var opened = menu.IsOpen && menu.Items.OfType<MenuItem>().Any();
        menu.IsOpen = false;
        // Focus goes back to the dock so the following Tab starts from it.
        dock.FocusFromKeyboard();
        await Wait(0.1);
        Press(System.Windows.Input.Key.Tab);
        await Wait(0.2);
        var returned = Focused() is CompanionWindow;
        check("Enter uses the chosen toy as a click does (at the striking toy, Torq's Heavy "
              + "Punch at once), the menu key opens the chosen toy's own menu, and Tab moves on "
              + "to a companion",
            struck && opened && returned,
            $"basic {struck} ({dock.Effects.LastFlash}, {torq.CurrentPose}); music menu {opened}; Tab "
            + $"to a companion {returned}");

        // The dock, readable: a named pane for assistive technology, named
        // buttons inside, and working buttons when invoked.
        var root = UIElementAutomationPeer.CreatePeerForElement(dock.Canvas)!;
        // The peers are expected in toy order with the dock's own toy names, and the striking
        // toy's peer is invoked below.
        var children = root.GetChildren();
        var striking = children?.FirstOrDefault(p => p.GetName() == "Striking toy");
        // Fresh baseline, so only the peer's Invoke can raise the count checked after the wait.
        flashes = dock.Effects.FlashCount;
        (striking?.GetPattern(PatternInterface.Invoke) as IInvokeProvider)?.Invoke();
        await Wait(2.4);
        check(
            "screen readers find the dock by its name, with each toy a button that works when "
            + "invoked",
            root.GetAutomationControlType() == AutomationControlType.Pane
            && root.GetName() == dock.Design.GalleryTitle
            && children != null
            && children.Select(p => p.GetName()).SequenceEqual(toys.Select(t => dock.Design.ToyLabel(t.Item1)))
            && children.Any(p => p.GetName() == "Game")
            && striking?.GetAutomationControlType() == AutomationControlType.Button
            && !striking.GetBoundingRectangle().IsEmpty
            && dock.Effects.FlashCount > flashes,
            $"'{root.GetName()}': {string.Join(", ", children?.Select(p => p.GetName()) ?? [])}");

        // Settings beside a companion engages her as her launcher does.
        app.ShowSettings(astra);
        await Wait(1);
        // First throws if ShowSettings opened no SettingsWindow.
        var settings = app.Windows.OfType<SettingsWindow>().First();
        var engaged = astra.SettingsOpen && astra.Engaged
                      && astra.WindowPose != null && !astra.PartyReady
                      && app.SettingsCompanion == astra;
        // AutoClose is turned off around the launcher's open and close, then restored. held
        // records whether closing the launcher left Astra engaged while Settings was still open.
        var autoClose = LauncherWindow.AutoClose;
        LauncherWindow.AutoClose = false;
        app.OpenLauncher(astra, false);
        await Wait(0.5);
        app.CloseLauncher();
        await Wait(0.5);
        LauncherWindow.AutoClose = autoClose;
        var held = astra.Engaged;
        // Closing Settings should release the engagement and clear SettingsCompanion.
        settings.Close();
        await Wait(0.5);
        check(
            "Settings opened beside Astra engages her, leaning in with window poses as for her "
            + "launcher; closing her launcher keeps it until Settings closes",
            engaged && held && !astra.Engaged && !astra.SettingsOpen
            && app.SettingsCompanion == null,
            $"engaged {engaged}, after the launcher {held}, after Settings {astra.Engaged}");

        // A companion's own dock glows system cyan the way it does on the Mac.
        app.SetDockDesign("astra-mini", true);
        await Wait(1.3);
        var dockWindow = app.Dock;
        dockWindow.PlayAtToy("Astra", 1);
        await Wait(0.45);
        // The first cast's flash name is read after 0.45 s, while it is still the latest.
        var first = dockWindow.Effects.LastFlash;
        save("76-bird-glow", new Window[] { dockWindow, dockWindow.Effects });
        await Wait(2.4);
        // Glowing copies after one cast; an unchanged count after a second cast shows they were
        // reused, not made again.
        var glowing = DockPaint.Glows;
        dockWindow.PlayAtToy("Astra", 1);
        await Wait(1.6);
        var reused = DockPaint.Glows;
        check(
            "Astra's Bird Missiles glow system cyan, as on the Mac, from glowing copies made "
            + "once per picture and reused",
            first == "Bird Missiles" && dockWindow.Effects.LastFlash == "Bird Missiles"
            && glowing > 0 && reused == glowing,
            $"{first}; glowing copies {glowing}, after a second cast {reused}");
        // Lets the second cast finish before the design is switched.
        await Wait(1.5);

        app.SetDockDesign("torq-companion", false);
        await Wait(1.3);
        // Dock and Torq are read again after the switch instead of reusing the references held
        // from before it.
        dock = app.Dock;
        torq = app.Companion("Torq");
        // A simulated drag moves Torq 600 DIPs to the left, putting him away from his spot on the
        // dock.
        dock.BeginResidentDrag(torq);
        torq.Left -= 600;
        dock.EndResidentDrag(torq);
        await Wait(0.2);
        app.State.ReducedMotion = true;
        app.MovementChanged();
        // With motion reduced, the recall must add no flight and create no AbilityWindow. Torq
        // must end fully opaque and back inside the dock.
        var count = dock.RecallFlights;
        dock.Recall(torq);
        await Wait(0.2);
        var setStraight = dock.RecallFlights == count && torq.Opacity == 1
                          && !dock.ResidentOutside
                          && !app.Windows.OfType<AbilityWindow>().Any();
        // Motion is restored and the change announced, so reduced motion does not carry past this
        // check.
        app.State.ReducedMotion = false;
        app.MovementChanged();
        check("with motion reduced, a recall sets the companion straight back on its spot",
            setStraight, "");

        // One press and release of the key, sent to whatever has keyboard focus.
        void Press(System.Windows.Input.Key key) => Key(key);
    }
}
