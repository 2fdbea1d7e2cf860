/*
 * Opens the real clipboard, reminder list, reminder editor, reminder bubble and companion
 * launchers, resizes them, closes and reopens them, and passes each result to the check callback
 * with a detail string; save captures windows at a few points. Between steps it reads the app's
 * window size table and the companion profiles to see what each window stored. Each show, resize
 * or close is followed by an awaited pause before anything is measured. The order matters: stored
 * sizes are cleared before the first measurement and after the last, entries written on purpose
 * are removed, the launcher auto-close flag is restored, and the dock is re-enabled at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace CompanionDock;

internal static partial class SelfTest
{
    /// <summary>
    /// Checks that windows remember the size they are resized to, each under its own name, and
    /// that every companion's launcher keeps a size of its own.
    /// </summary>
    private static async Task SizesTour(App app, Checker check, Action<string, Window[]> save)
    {
        // Resizes and/or moves a window the way a user's drag of its edge or title bar does.
        void Place(Window w, double? width, double? height, double moveBy) => ResizeLive(w, width, height, moveBy);

        Dictionary<string, double[]> sizes = app.State.WindowSizes;
        // Clearing first means a size left by an earlier run cannot make the clipboard's first
        // open look like its standard 440x560.
        sizes.Clear();
        // The work area is read once and used later as the bound for an oversized stored size.
        Rect usable = SystemParameters.WorkArea;

        // Clipboard opens at its standard size, and the size it is resized to is stored under
        // "favorites".
        app.ShowClipboard(null);
        await Pause(0.6);
        var clip = app.ClipboardWindow!;
        // This is captured before any resize, so it can only be the standard size.
        var first = (clip.ActualWidth, clip.ActualHeight);
        Place(clip, 520, 640, 0);
        await Pause(0.2);
        // The entry is read before the window closes, so the check shows that the resize stored
        // it, not the close.
        double[]? stored = sizes.GetValueOrDefault("favorites");
        clip.Close();
        await Pause(0.3);

        // ...and it comes back at the size it was resized to.
        app.ShowClipboard(null);
        await Pause(0.6);
        clip = app.ClipboardWindow!;
        save("71-clipboard-remembered", [clip]);
        // Stored values are compared exactly because they are the requested numbers, while
        // rendered sizes are only compared approximately.
        check(
            "Clipboard opens at its standard size, remembers the size you resize it to, and opens at that size next time",
            first.Item1.Near(440) && first.Item2.Near(560)
            && stored is { Length: 2 } && stored[0] == 520 && stored[1] == 640
            && clip.ActualWidth.Near(520) && clip.ActualHeight.Near(640),
            $"first {first.Item1:F0}x{first.Item2:F0}; stored {string.Join("x", stored ?? [])}; then {clip.ActualWidth:F0}x{clip.ActualHeight:F0}");
        clip.Close();
        await Pause(0.2);

        // Moving or maximizing Reminders stores no size; resizing it does.
        app.ShowReminderList(null);
        await Pause(0.6);
        var list = app.Windows.OfType<ReminderListWindow>().First();
        // A call with no width or height and only an offset stands for moving the window, so no
        // "reminders" entry should appear.
        Place(list, null, null, 30);
        bool afterMove = sizes.ContainsKey("reminders");
        list.WindowState = WindowState.Maximized;
        await Pause(0.3);
        // The same call while the window is maximized must also store nothing.
        Place(list, null, null, 0);
        bool afterMax = sizes.ContainsKey("reminders");
        // The window is restored to normal first, so the 430x520 resize that follows is an
        // ordinary one.
        list.WindowState = WindowState.Normal;
        await Pause(0.2);
        Place(list, 430, 520, 0);
        double[]? kept = sizes.GetValueOrDefault("reminders");
        list.Close();
        await Pause(0.2);
        check(
            "moving Reminders, or maximizing it, remembers nothing; resizing it does",
            !afterMove && !afterMax && kept is { Length: 2 } && kept[0] == 430 && kept[1] == 520,
            $"after move {afterMove}, maximized {afterMax}, resized {string.Join("x", kept ?? [])}");

        // A stored size no screen could show is bounded to it.
        sizes["favorites"] = [9000, 9000];
        app.ShowClipboard(null);
        await Pause(0.6);
        clip = app.ClipboardWindow!;
        var big = (clip.ActualWidth, clip.ActualHeight);
        clip.Close();
        await Pause(0.2);

        // ...and one with no usable width is discarded, not opened at the size it names.
        sizes["favorites"] = [double.NaN, 500];
        app.ShowClipboard(null);
        await Pause(0.6);
        clip = app.ClipboardWindow!;
        var damaged = (clip.ActualWidth, clip.ActualHeight);
        clip.Close();
        await Pause(0.2);
        check(
            "a remembered size bigger than the screen opens 16 short of its usable area; a damaged one gives the standard size",
            big.Item1.Near(usable.Width - 16, 0.6) && big.Item2.Near(usable.Height - 16, 0.6)
            && damaged.Item1.Near(440) && damaged.Item2.Near(560),
            $"{big.Item1:F0}x{big.Item2:F0} on {usable.Width:F0}x{usable.Height:F0}; damaged {damaged.Item1:F0}x{damaged.Item2:F0}");
        // The Favorites size above was written on purpose, so it is removed again.
        sizes.Remove("favorites");

        // The reminder editor can be resized, and reopens at the size it was left at.
        app.ShowReminderEditor(null);
        await Pause(0.8);
        var editor = app.Windows.OfType<ReminderEditorWindow>().First();
        var natural = (editor.ActualWidth, editor.ActualHeight);
        bool resizable = editor.ResizeMode == ResizeMode.CanResize;
        // The target is 120 shorter than the natural height but never below 400. A natural height
        // of 700 gives 580, and one of 480 gives 400.
        double shorter = Math.Max(400, natural.Item2 - 120);
        Place(editor, 700, shorter, 0);
        double[]? editorSize = sizes.GetValueOrDefault("reminderEditor");
        // A preview bubble, opened over the editor, is widened next.
        app.PreviewReminder(new Reminder
        {
            Name = "Wide bubble",
            Message = "A wider bubble keeps its width next time. Nothing here is saved.",
            Time = ReminderTime.From(app.ReminderNow(), app.Reminders.Zone),
        }, editor);
        await Pause(0.4);
        // Only a visible bubble is taken, so a bubble window that exists but is not shown is
        // skipped.
        var bubble = app.Windows.OfType<ReminderBubbleWindow>().First(b => b.IsVisible);
        double narrow = bubble.ActualWidth;
        // The bubble is widened the way its right-edge grip does it.
        bubble.FinishWidth(520);
        await Pause(0.3);
        save("72-bubble-wide", [bubble]);
        double wide = bubble.ActualWidth;
        double[]? bubbleSize = sizes.GetValueOrDefault("reminderBubble");
        editor.Close();
        await Pause(0.4);
        // ...and a bubble opened afterwards starts at that width.
        var fresh = new ReminderBubbleWindow();
        double freshWidth = fresh.Width;
        fresh.Close();
        // ...and the editor reopens at the size it was left at.
        app.ShowReminderEditor(null);
        await Pause(0.8);
        editor = app.Windows.OfType<ReminderEditorWindow>().First();
        var reopened = (editor.ActualWidth, editor.ActualHeight);
        editor.Close();
        await Pause(0.3);
        check(
            "the reminder editor can be resized: sized to its form until then, it reopens at your size",
            resizable && editorSize is { Length: 2 }
            && editorSize[0].Near(700) && editorSize[1].Near(shorter)
            && reopened.Item1.Near(700) && reopened.Item2.Near(shorter),
            $"natural {natural.Item1:F0}x{natural.Item2:F0}; stored {string.Join("x", editorSize ?? [])}; reopened {reopened.Item1:F0}x{reopened.Item2:F0}");
        check(
            "the reminder bubble starts 390 wide, can be widened from its right edge, and a new bubble keeps the width",
            narrow.Near(390) && wide.Near(520) && bubbleSize is { Length: 2 } && bubbleSize[0].Near(520)
            && freshWidth.Near(520),
            $"{narrow:F0} → {wide:F0}; next bubble {freshWidth:F0}");

        // Each profile is enabled exactly when its character is marked Robot, and then the
        // companions are rebuilt with the dock off. The lookups of Astra, Comet and Nova below use
        // the null-forgiving operator, so all three must exist after this rebuild.
        foreach (Profile p in app.State.Companions) p.Enabled = Characters.Find(p.Name).Robot;
        app.SetDockEnabled(false);
        app.RebuildCompanions();
        await Pause(1);

        // Every companion's launcher size is read from its own profile, which holds the size it
        // was last resized to. A result left there by a previous run would make every size below
        // pass without the launcher doing anything, so clear it first.
        foreach (Profile p in app.State.Companions) { p.LauncherWidth = null; p.LauncherHeight = null; }
        // The static flag is saved and put back near the end, so the tour leaves it as it found
        // it.
        bool autoClose = LauncherWindow.AutoClose;
        LauncherWindow.AutoClose = false;
        var astra = app.Companion("Astra")!;
        var comet = app.Companion("Comet")!;
        var nova = app.Companion("Nova")!;

        // Astra's launcher is resized, and the resize is finished the way a drag finishes it.
        app.OpenLauncher(astra, false);
        await Pause(0.6);
        var launcher = app.Launcher!;
        var standard = (launcher.ActualWidth, launcher.ActualHeight);
        // These bounds are taken before the size changes and handed to FinishResize as the drag's
        // starting rectangle.
        Rect start = new(launcher.Left, launcher.Top, launcher.ActualWidth, launcher.ActualHeight);
        // Growing the width by 266 gives the check room for its "more than 100 wider" test.
        launcher.Width += 266; launcher.Height += 108;
        await Pause(0.3);
        launcher.FinishResize(start, false, false);
        await Pause(0.3);
        var astraSize = (launcher.ActualWidth, launcher.ActualHeight);
        app.CloseLauncher();
        await Pause(0.4);

        // A companion never resized opens at the standard size, whatever size another
        // companion was resized to.
        app.OpenLauncher(comet, false);
        await Pause(0.6);
        // The launcher is read again after each open rather than kept from before.
        var cometSize = (app.Launcher!.ActualWidth, app.Launcher!.ActualHeight);
        app.CloseLauncher();
        await Pause(0.4);

        // ...and the resized companion keeps its own size.
        app.OpenLauncher(astra, false);
        await Pause(0.6);
        var astraAgain = (app.Launcher!.ActualWidth, app.Launcher!.ActualHeight);
        app.CloseLauncher();
        await Pause(0.4);

        // A profile without its own size opens at the shared one.
        app.State.LauncherWidth = astra.Profile.LauncherWidth;
        app.State.LauncherHeight = astra.Profile.LauncherHeight;
        app.OpenLauncher(nova, false);
        await Pause(0.6);
        var novaShared = (app.Launcher!.ActualWidth, app.Launcher!.ActualHeight);
        app.CloseLauncher();
        await Pause(0.4);
        // The last two conditions also require that opening Comet and Nova wrote no size into
        // their profiles.
        check(
            "each companion's launcher keeps its own size: Astra's resized one doesn't change Comet's, and the size launchers shared before still opens one never resized",
            astraSize.Item1 > standard.Item1 + 100 && cometSize.Item1.Near(standard.Item1) && cometSize.Item2.Near(standard.Item2)
            && astraAgain.Item1.Near(astraSize.Item1) && novaShared.Item1.Near(astraSize.Item1)
            && comet.Profile.LauncherWidth == null && nova.Profile.LauncherWidth == null,
            $"standard {standard.Item1:F0}x{standard.Item2:F0}; Astra {astraSize.Item1:F0}x{astraSize.Item2:F0}, again {astraAgain.Item1:F0}; Comet {cometSize.Item1:F0}x{cometSize.Item2:F0}; Nova from the shared size {novaShared.Item1:F0}");

        // Changing the launcher scale must clear every size a companion remembered.
        double scale = app.State.LauncherScale;
        // The scale is changed to a different value and then back, so it ends where it started but
        // changes twice: 1.0 goes to 1.2 and back, and any other value goes to 1.0 and back.
        app.SetLauncherScale(scale == 1.0 ? 1.2 : 1.0);
        app.SetLauncherScale(scale);
        check(
            "a new launcher size in Settings starts every companion's launcher again from the standard grid",
            astra.Profile.LauncherWidth == null && app.State.LauncherWidth == null,
            "");
        LauncherWindow.AutoClose = autoClose;
        // Every stored size and every launcher size written during the tour is cleared, so none
        // carries into later use of the app.
        sizes.Clear();
        foreach (Profile p in app.State.Companions) { p.LauncherWidth = null; p.LauncherHeight = null; }

        // The dock turned off before the launcher steps is turned on again, followed by a
        // one-second pause.
        app.SetDockEnabled(true);
        await Pause(1);
    }
}

/// <summary>Rendered window sizes are compared within half a unit unless a tolerance is given.</summary>
internal static class SizesTourNear
{
    internal static bool Near(this double a, double b, double tolerance = 0.5) => Math.Abs(a - b) <= tolerance;
}
