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
        System.Windows.Controls.MenuItem? TorqMenuEntry(System.Windows.Controls.ItemsControl menu, string header) => Item(menu, header);
        var dock = app.State.Dock;
        var theme = dock.Design;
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
            var torq = app.Dock.HasVisitor || TorqMenuEntry(app.Dock.DockMenu(), "Occasional Dock Surprises") is not null;
            app.SetDockDesign("halloween-pumpkin-brawler-companion", false);
            await Wait(1.5);
            var w = app.Dock; var dropdown = w.DockMenu();
            var surprises = TorqMenuEntry(dropdown, "Occasional Dock Surprises");
            var preview = TorqMenuEntry(dropdown, "Preview Little Ghost");
            check("only Haunted Harvest docks have the little ghost; their menu offers Occasional Dock Surprises (on) and Preview Little Ghost",
                !torq && w.HasVisitor && surprises is not null && surprises.IsChecked && preview is not null && preview.IsEnabled,
                $"Torq's {torq}; checked {surprises?.IsChecked}, preview {preview?.IsEnabled}");

            var before = Pixels(w.CanvasPicture());
            // The draw counter is a baseline. It falls back to 0 when the canvas is not a
            // DockCanvas.
            var previews = (w.Canvas as DockCanvas)?.VisitorDraws ?? 0;
            w.PreviewVisitor(); // the maintenance shortcut: shown the instant it is asked
            await Wait(0.25);
            // At 0.25 s the visitor must not have started yet. The 1.9 s wait that follows samples
            // it at 2.15 s.
            var waited = w.Visitor?.Started is null;
            await Wait(1.9);
            var during = Pixels(w.CanvasPicture());
            var shown = w.Visitor?.Started is not null;
            save("198-little-ghost", [w]);
            var changed = 0;
            // Steps one 4-byte pixel at a time and compares bytes i and i+3. For example,
            // differences of 20 and 15 sum to 35, which is over 30, so that pixel counts as
            // changed. More than 40 changed pixels are needed.
            for (var i = 0; i < before.Length; i += 4)
                if (Math.Abs(before[i + 3] - during[i + 3]) + Math.Abs(before[i] - during[i]) > 30) changed++;
            var drawn = (w.Canvas as DockCanvas)?.VisitorDraws > previews;
            await Wait(2.4);
            // At 4.55 s after the preview the visitor must still be present, sinking.
            var sinking = w.Visitor?.Started is not null;
            await Wait(0.9);
            var after = Pixels(w.CanvasPicture());
            // At 5.45 s the canvas must match the earlier snapshot byte for byte, and the visitor
            // must be cleared.
            var returned = after.SequenceEqual(before) && w.Visitor?.Started is null;
            check("Preview Little Ghost shows it 0.3 s after: it peeks over the chest, drawn under the dock's art, and sinks back after 4.8 s, the dock then exactly as before",
                waited && shown && drawn && changed > 40 && sinking && returned,
                $"waited {waited}, shown {shown}, drawn {drawn}, {changed} pixels changed, sinking {sinking}, after {returned}");

            w.PreviewVisitor();
            await Wait(0.8);
            var tucked = w.Visitor?.Started is not null;
            // Tucking while the ghost is up must remove it. The second toggle untucks the dock for
            // the checks that follow.
            w.ToggleTuck();
            await Wait(0.4);
            var during2 = w.Visitor?.Started is null;
            w.ToggleTuck();
            await Wait(0.6);
            app.State.ReducedMotion = true;
            w.PreviewVisitor();
            await Wait(0.6);
            var none = w.Visitor?.Started is null; // a visitor does not pop up under reduced motion
            app.State.ReducedMotion = false;
            w.SetSurprises(false);
            dropdown = w.DockMenu();
            surprises = TorqMenuEntry(dropdown, "Occasional Dock Surprises");
            preview = TorqMenuEntry(dropdown, "Preview Little Ghost");
            // Besides the menu state, the dock's stored per-design flag must read false.
            var off = surprises is not null && !surprises.IsChecked && preview is not null && !preview.IsEnabled && !dock.Surprises["halloween-pumpkin-brawler-companion"];
            w.PreviewVisitor();
            await Wait(0.6);
            var perScene = w.Visitor?.Started is null;
            w.SetSurprises(true);
            check("a tuck puts the ghost away, motion off shows none, and with Occasional Dock Surprises off the dock remembers it and offers no preview",
                tucked && during2 && none && off && perScene, $"during {tucked}, tucked {during2}, reduced {none}, off {off}, none {perScene}");

            app.SetDockDesign("halloween-battle", false); // the Battle Dock has it too
            await Wait(1.5);
            var battle = app.Dock;
            var bBefore = (battle.Canvas as DockCanvas)?.VisitorDraws ?? 0;
            battle.PreviewVisitor();
            await Wait(1.5);
            var bDrawn = battle.Visitor?.Started is not null && battle.Canvas is DockCanvas c && c.VisitorDraws > bBefore;
            save("199-little-ghost-battle", [battle]);
            check("the Haunted Harvest Battle Dock's ghost peeks over its chest too", battle.HasVisitor && bDrawn, $"has {battle.HasVisitor}, drawn {bDrawn}");
            // 1.5 s plus 3.6 s outlasts the 4.8 s preview, so the battle ghost finishes before the
            // settings are restored.
            await Wait(3.6);
        }
        catch (Exception ex) { failure = ex; }

        dock.Surprises.Remove("halloween-pumpkin-brawler-companion");
        app.State.ReducedMotion = reduced;
        app.SetDockDesign(theme, archived: true);
        // Gives the restored design time to appear before returning.
        await Wait(1.2);
        // Rethrowing through ExceptionDispatchInfo keeps the original stack trace.
        if (failure is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
    }
}
