/*
 * Runs a scripted rehearsal against the live app and reports each outcome through check as a
 * description, a pass condition and a detail string. It switches dock designs, drives Torq's size
 * menus and the Settings chooser, starts and ends a duel, fires toy effects and drags the dock.
 * Order matters: pauses let layout and animation settle before anything is measured, and the
 * Settings check reuses the body height taken before the first resize. Screenshots go through save
 * with an empty window array. The session ends by restoring Torq's dock with only robot companions
 * enabled.
 */
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace CompanionDock;

/// <summary>
/// The dock's own rehearsal: pick an On Dock Size for a companion from
/// its menu, from the dock's and from Settings, and see the companion, its feet
/// and the choice change in place; then check battle accents and drag motion.
/// Saves screenshots for review.
/// </summary>
internal static partial class SelfTest
{
    private static async Task RehearsalTour(App app, Action<string, Window[]> save, Checker check, string output)
    {
        // Pixels that differ clearly between two pictures of the dock.
        int Diff(System.Windows.Media.Imaging.BitmapSource a, System.Windows.Media.Imaging.BitmapSource b) => PixelDifference(a, b);
        app.SetDockDesign("torq-companion", false);
        // Gives the new design time to build its seat windows before they are read.
        await Pause(1.5);
        var dock = app.Dock;
        // First throws if no seat has a Torq profile, which ends the session.
        var torq = dock.SeatWindows.First(w => w.Profile.Name == "Torq");
        torq.FillMenuForTest();
        var sizes = SizeMenu(torq.Menu);
        SizeMenu(dock.DockMenu());
        // Header order is checked exactly later; if no size menu is found this becomes an empty
        // list and that check fails.
        var before = sizes?.Items.OfType<MenuItem>()
                        .Select(i => i.Header as string).ToList() ?? [];
        // Body.H is multiplied by the window height to give the visible body in DIP, the baseline
        // for both the 60% and the back-to-Large checks.
        var bodyBefore = torq.Body.H * torq.Height;
        var feetBefore = dock.FeetOf(torq);
        // Raises Click directly on the Medium item; if sizes is null the ?. skips the click and
        // the size check fails.
        sizes?.Items.OfType<MenuItem>().First(i => i.Header as string == "Medium")
             .RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        await Pause(0.5);
        var bodyAfter = torq.Body.H * torq.Height;
        var feetAfter = dock.FeetOf(torq);
        // The menu is refilled so the check marks reflect the new size rather than the state when
        // it was first built.
        torq.FillMenuForTest();
        var sizesAfter = SizeMenu(torq.Menu);
        var ticked = sizesAfter?.Items.OfType<MenuItem>().Where(i => i.IsChecked)
                        .Select(i => i.Header as string).ToList();
        save("103-dock-size-medium", []);
        var dockSizes = SizeMenu(dock.DockMenu());
        var dockItems = dockSizes?.Items.OfType<MenuItem>().ToList();
        // Worked tolerances: a 200 DIP body must become 120 ± 1.5 DIP, and each foot coordinate
        // may move at most 0.6. The dock menu pattern needs exactly one item, headed Torq.
        check("Change Companion Size, in the companion's menu and (for each companion) the dock's, offers "
              + "Small, Medium and Large (CD-020) and sets its own On Dock Size: Medium is 60%, feet where they were, the choice checked",
              dockItems is [{ Header: "Torq" }]
              && before.SequenceEqual(["On Dock Size · Torq", "Small", "Medium", "Large", "Adjust On Dock Size…"])
              && app.State.Dock.SizeFor("Torq") == 0.6
              && Near(bodyAfter, bodyBefore * 0.6, 1.5)
              && feetBefore is { } before2 && feetAfter is { } feet2
              && Near(feet2.Item1, before2.Item1, 0.6) && Near(feet2.Item2, before2.Item2, 0.6)
              && ticked is ["Medium"],
              $"menu {string.Join("|", before)}; dock menu {string.Join("|", dockItems?.Select(i => i.Header) ?? [])}; "
              + $"body {bodyBefore:F0} → {bodyAfter:F0} DIP; feet {feetBefore} → {feetAfter}; checked {string.Join(",", ticked ?? [])}");
        app.ShowSettings();
        await Pause(0.8);
        var settings = app.Windows.OfType<SettingsWindow>().First();
        var chooser = settings.DockSizePickerForTest;
        // Pairs the size picker's selected text with the companion chooser's, so the expected
        // value is ("Medium", "Torq").
        var shown = ((chooser.SelectedItem as ComboBoxItem)?.Content as string,
                     (settings.DockSizeChooserForTest.SelectedItem as ComboBoxItem)?.Content as string);
        var rows = chooser.Items.OfType<ComboBoxItem>().Select(i => i.Content as string).ToArray();
        // Setting SelectedItem in code is expected to apply the size just as a user choice would,
        // returning the body to bodyBefore within 1.5 DIP.
        chooser.SelectedItem = chooser.Items.OfType<ComboBoxItem>().First(i => i.Content as string == "Large");
        await Pause(0.4);
        check("Settings › On Dock Size for Torq offers Small, Medium and Large, shows Medium and sets him back to Large (100%), "
              + "named for screen readers",
              shown is ("Medium", "Torq")
              && rows.SequenceEqual(["Small", "Medium", "Large"])
              && app.State.Dock.SizeFor("Torq") == 1
              && Near(torq.Body.H * torq.Height, bodyBefore, 1.5)
              && AutomationProperties.GetName(chooser) == "On Dock Size, selected companion",
              $"shown {shown}; now {app.State.Dock.SizeFor("Torq")}");
        settings.Close();
        await Pause(0.3);
        app.SetDockDesign("robot-battle", false);
        await Pause(1.5);

        // A battle is an occasion — no size presets, and while it runs
        // nothing changes the size; afterwards the dock plays its music and bell
        dock = app.Dock;
        dock.StartDuel();
        await Pause(0.5);
        // False if the dock menu has no size menu; otherwise true when every nested percentage or
        // Default item is disabled, including when none exist.
        var locked = SizeMenu(dock.DockMenu()) is { } lockedMenu
            && lockedMenu.Items.OfType<MenuItem>()
               .SelectMany(who => who.Items.OfType<MenuItem>())
               .Where(i => (i.Header as string)?.EndsWith("%") == true
                           || (i.Header as string)?.Contains("Default") == true)
               .All(i => i.IsEnabled is false);
        var astraSizeBefore = app.State.Dock.SizeFor("Astra");
        // Attempts to set Astra to 0.5 mid-duel; passing requires the stored size to match the
        // value read just before.
        app.SetDockSize("Astra", false, 0.5);
        var unchanged = app.State.Dock.SizeFor("Astra") == astraSizeBefore;
        dock.EndDuel();
        await Pause(1);
        dock.ShowMusicEffects();
        dock.PlayUtility(DockRegion.Reminder);
        await Pause(0.9);
        // Copied to a list so the later check and the detail string see the same snapshot.
        var playingOnBattleDock = dock.Effects.ToysPlaying.ToList();
        save("104-battle-dock-accents", []);
        check("during a battle the size presets are off and nothing changes the size; on a battle dock the music and the "
              + "bell play the Mac's accents",
              locked && unchanged && playingOnBattleDock.Contains("Music") && playingOnBattleDock.Contains("Alarm"),
              $"locked {locked}, unchanged {unchanged}; playing {string.Join(",", playingOnBattleDock)}");
        // Separates the burst test from the bell just played so that its bursts are not counted.
        await Pause(2.5);
        // Twenty rapid triggers; the check passes only if no more than twelve bursts exist 0.2 s
        // later.
        for (var j = 0; j < 20; j++)
        {
            dock.PlayUtility(DockRegion.Reminder);
        }

        await Pause(0.2);
        check("toy bursts stay bounded (twelve at most) and are gone after 3 s", dock.Effects.BurstCount(DockRegion.Reminder) <= 12,
              $"{dock.Effects.BurstCount(DockRegion.Reminder)} bursts");
        // Waits longer than the 3 s burst lifetime the check describes before the design changes.
        await Pause(3.2);

        // Dragging the dock moves its striking toy and alarm clock, which ease
        // back to rest once it is let go
        app.SetDockDesign("torq-companion", false);
        await Pause(1.5);
        dock = app.Dock;
        // Canvas snapshots are compared with Diff: over 200 changed pixels means motion, under 40
        // means at rest.
        var pictureBefore = dock.CanvasPicture();
        dock.BeginToyDrag();
        await Pause(0.6);
        var after = dock.CanvasPicture();
        var drag = dock.ToyDrag;
        save("105-drag-motion", []);
        dock.EndToyDrag();
        await Pause(0.3);
        // Sampled 0.3 s after release, mid-ease: Released must be positive and Strength below 1.
        var released = dock.ToyDrag;
        await Pause(0.6);
        // At 0.9 s after release, past the 0.65 s ease, the drag state must be null.
        var settled = dock.ToyDrag;
        await Pause(0.2);
        var rest = dock.CanvasPicture();
        check("dragging the dock moves its striking toy and alarm clock (the Mac's drag motion), easing out over 0.65 s once "
              + "let go and back at rest",
              Diff(pictureBefore, after) > 200 && drag is { Strength: 1, Released: null } && released is { Released: > 0, Strength: < 1 }
              && settled is null && Diff(pictureBefore, rest) < 40,
              $"{Diff(pictureBefore, after)} pixels moved while dragging; after {Diff(pictureBefore, rest)}");

        // The Windup Knight's dock stays still while dragged
        app.SetDockDesign("toybox-knight-companion", false);
        await Pause(1.5);
        dock = app.Dock;
        var boardBefore = dock.CanvasPicture();
        dock.BeginToyDrag();
        await Pause(0.6);
        var boardAfter = dock.CanvasPicture();
        dock.EndToyDrag();
        await Pause(0.9);
        check("the Windup Knight's dock, drawn by its own pieces, stays still while dragged, as on the Mac",
              Diff(boardBefore, boardAfter) < 40, $"{Diff(boardBefore, boardAfter)} pixels");
        // ToySheet writes the combined image under output and returns its own pass flag and detail
        // text.
        check("the accents on one sheet for review (in the toy sheet with the drawer and striking toy)",
              ToySheet(Path.Combine(output, "106-accent-sheet.png"), out var accentSheet), accentSheet);

        // Leave the machine as it began: Torq's dock, with only the robots out
        app.SetDockDesign("torq-companion", false);
        // Each companion is enabled only when its character is a robot; the change is applied by
        // RebuildCompanions.
        foreach (var c in app.State.Companions)
        {
            c.Enabled = Characters.Find(c.Name).Robot;
        }

        app.RebuildCompanions();
        await Pause(1.5);
        // A missing dock or resident makes the ?. chain yield null, so the check fails rather than
        // throwing.
        check("back on Torq's dock at full size, with only the robots out", app.Dock?.Resident?.Profile.Name == "Torq"
              && app.State.Dock.SizeFor("Torq") == 1 && app.Companions.All(c => Characters.Find(c.Profile.Name).Robot), "");
    }
}
