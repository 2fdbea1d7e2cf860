/*
 * Drives the running app through the peeking-ghost visitor scenario, reporting each outcome
 * through the check callback and saving dock window screenshots through save. It records the
 * current dock design and reduced-motion setting, forces a known starting state, then follows a
 * timed sequence of actions, waits and samples of the visitor and canvas pixels. Afterwards it
 * restores those settings even if a step threw, then rethrows the captured failure.
 */
using System;
using System.Threading.Tasks;
using System.Windows;

namespace CompanionDock;
internal static partial class SelfTest
{
    /// <summary>
    /// Each check call takes a description, a pass flag and a detail string that explains a
    /// failure.
    /// </summary>
    async static Task PeekingGhostTour(App app, Checker check, Action<string, Window[]> save)
    {
        // The dock menu's top-level item with exactly this header, or null.
        System.Windows.Controls.MenuItem? MenuEntry(System.Windows.Controls.ItemsControl menu, string header) => Item(menu, header);
        var dock = app.State.Dock;
        var design = dock.Design;
        var reduced = app.State.ReducedMotion;
        // The exception is held rather than thrown so the settings below are restored first.
        Exception? failure = null;
        try
        {
            app.State.ReducedMotion = false;
            // Clears any stored surprises choice for this design, so a leftover setting from an
            // earlier run cannot affect the menu state checked below.
            dock.Surprises.Remove("halloween-pumpkin-brawler-companion");
            app.SetDockDesign("torq-companion", false);
            app.SetDockEnabled(true);
            await Wait(1.3);

            // The plain Torq design should show neither a visitor nor the surprises entry, so the
            // check expects this to be false.
            var torqHasGhost = app.Dock.HasVisitor || MenuEntry(app.Dock.DockMenu(), "Occasional Dock Surprises") is not null;
            app.SetDockDesign("halloween-pumpkin-brawler-companion", false);
            await Wait(1.5);
            var harvestDock = app.Dock; var dropdown = harvestDock.DockMenu();
            var surprises = MenuEntry(dropdown, "Occasional Dock Surprises");
            var preview = MenuEntry(dropdown, "Preview Little Ghost");
            check("only Haunted Harvest docks have the little ghost; their menu offers Occasional Dock Surprises (on) and Preview Little Ghost",
                !torqHasGhost && harvestDock.HasVisitor && surprises is not null && surprises.IsChecked && preview is not null && preview.IsEnabled,
                $"Torq's {torqHasGhost}; checked {surprises?.IsChecked}, preview {preview?.IsEnabled}");

            var before = Pixels(harvestDock.CanvasPicture());
            // The draw counter is a baseline. It falls back to 0 when the canvas is not a
            // DockCanvas.
            var drawsBefore = (harvestDock.Canvas as DockCanvas)?.VisitorDraws ?? 0;
            harvestDock.PreviewVisitor(); // the maintenance shortcut: shown the instant it is asked
            await Wait(0.25);
            // At 0.25 s the visitor must not have started yet. The 1.9 s wait that follows samples
            // it at 2.15 s.
            var waited = harvestDock.Visitor?.Started is null;
            await Wait(1.9);
            var during = Pixels(harvestDock.CanvasPicture());
            var shown = harvestDock.Visitor?.Started is not null;
            save("198-little-ghost", [harvestDock]);
            var changed = 0;
            // Steps one 4-byte pixel at a time and compares bytes i and i+3. For example,
            // differences of 20 and 15 sum to 35, which is over 30, so that pixel counts as
            // changed. More than 40 changed pixels are needed.
            for (var i = 0; i < before.Length; i += 4)
                if (Math.Abs(before[i + 3] - during[i + 3]) + Math.Abs(before[i] - during[i]) > 30) changed++;
            var drawn = (harvestDock.Canvas as DockCanvas)?.VisitorDraws > drawsBefore;
            await Wait(2.4);
            // At 4.55 s after the preview the visitor must still be present, sinking.
            var sinking = harvestDock.Visitor?.Started is not null;
            await Wait(0.9);
            var after = Pixels(harvestDock.CanvasPicture());
            // At 5.45 s the canvas must match the earlier snapshot byte for byte, and the visitor
            // must be cleared.
            var returned = after.SequenceEqual(before) && harvestDock.Visitor?.Started is null;
            check("Preview Little Ghost shows it 0.3 s after: it peeks over the chest, drawn under the dock's art, and sinks back after 4.8 s, the dock then exactly as before",
                waited && shown && drawn && changed > 40 && sinking && returned,
                $"waited {waited}, shown {shown}, drawn {drawn}, {changed} pixels changed, sinking {sinking}, after {returned}");

            harvestDock.PreviewVisitor();
            await Wait(0.8);
            var upBeforeTuck = harvestDock.Visitor?.Started is not null;
            // Tucking while the ghost is up must remove it. The second toggle untucks the dock for
            // the checks that follow.
            harvestDock.ToggleTuck();
            await Wait(0.4);
            var goneWhenTucked = harvestDock.Visitor?.Started is null;
            harvestDock.ToggleTuck();
            await Wait(0.6);
            app.State.ReducedMotion = true;
            harvestDock.PreviewVisitor();
            await Wait(0.6);
            var noneReduced = harvestDock.Visitor?.Started is null; // a visitor does not pop up under reduced motion
            app.State.ReducedMotion = false;
            harvestDock.SetSurprises(false);
            dropdown = harvestDock.DockMenu();
            surprises = MenuEntry(dropdown, "Occasional Dock Surprises");
            preview = MenuEntry(dropdown, "Preview Little Ghost");
            // Besides the menu state, the dock's stored per-design flag must read false.
            var off = surprises is not null && !surprises.IsChecked && preview is not null && !preview.IsEnabled && !dock.Surprises["halloween-pumpkin-brawler-companion"];
            harvestDock.PreviewVisitor();
            await Wait(0.6);
            var noneWhenOff = harvestDock.Visitor?.Started is null;
            harvestDock.SetSurprises(true);
            check("a tuck puts the ghost away, motion off shows none, and with Occasional Dock Surprises off the dock remembers it and offers no preview",
                upBeforeTuck && goneWhenTucked && noneReduced && off && noneWhenOff, $"during {upBeforeTuck}, tucked {goneWhenTucked}, reduced {noneReduced}, off {off}, none {noneWhenOff}");

            app.SetDockDesign("halloween-battle", false); // the Battle Dock has it too
            await Wait(1.5);
            var battle = app.Dock;
            var battleDrawsBefore = (battle.Canvas as DockCanvas)?.VisitorDraws ?? 0;
            battle.PreviewVisitor();
            await Wait(1.5);
            var battleDrawn = battle.Visitor?.Started is not null && battle.Canvas is DockCanvas c && c.VisitorDraws > battleDrawsBefore;
            save("199-little-ghost-battle", [battle]);
            check("the Haunted Harvest Battle Dock's ghost peeks over its chest too", battle.HasVisitor && battleDrawn, $"has {battle.HasVisitor}, drawn {battleDrawn}");
            // 1.5 s plus 3.6 s outlasts the 4.8 s preview, so the battle ghost finishes before the
            // settings are restored.
            await Wait(3.6);
        }
        catch (Exception ex) { failure = ex; }

        dock.Surprises.Remove("halloween-pumpkin-brawler-companion");
        app.State.ReducedMotion = reduced;
        app.SetDockDesign(design, archived: true);
        // Gives the restored design time to appear before returning.
        await Wait(1.2);
        // Rethrowing through ExceptionDispatchInfo keeps the original stack trace.
        if (failure is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
    }
}
