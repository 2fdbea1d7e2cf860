/*
 * Drives the running app through pointer, keyboard, menu and screen-reader scenarios in a fixed
 * order, reporting each one through the check delegate as a description, a pass condition and a
 * detail string. It first times the pointer hook against a blocked caller thread, then switches to
 * a robot-only dock design so that every later step works on a known set of companions. Several
 * steps replace companion windows, so references such as Astra and Torq are looked up again after
 * each rebuild. Launcher auto-close is switched off for the tour and restored at the end, and
 * named window sets go to save along the way.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Input;

namespace CompanionDock;

internal static partial class SelfTest {
    /// <summary>
    /// Each key press or command is followed by an awaited Pause, so state is read only after the
    /// UI has had time to react.
    /// </summary>
    private static async Task KeyboardTour(App app, Checker check, Action<string, Window[]> save) {
        long before;
        // A value of -1 means no hook event arrived within the 600 ms polling window, which fails
        // the check.
        long seenAfter = -1;
        bool sent = false;
        bool ownThread = false;
        Thread hookThread;
        using (var hook = new MouseHook()) {
            hookThread = hook.Thread;
            // The hook thread must differ from the caller's thread and be a background thread.
            ownThread = hookThread.ManagedThreadId != Environment.CurrentManagedThreadId && hookThread.IsBackground;
            // Baseline event count; any rise after the nudge counts as the hook seeing input.
            before = hook.Events;
            var nudge = Task.Run(() => {
                // The 150 ms delay makes the nudge land while the caller thread is already blocked
                // in the 900 ms sleep below.
                Thread.Sleep(150);
                var clock = Stopwatch.StartNew();
                sent = Native.NudgePointer();
                // Polls about every millisecond; if the count rises at 12 ms, seenAfter becomes 12
                // and the latency part passes, while anything above 50 ms fails it.
                while (clock.ElapsedMilliseconds < 600) {
                    if (hook.Events > before) {
                        seenAfter = clock.ElapsedMilliseconds;
                        return;
                    }
                    Thread.Sleep(1);
                }
            });
            // Blocks the calling thread; a hook that depended on this thread could not report the
            // nudge within the 50 ms limit.
            Thread.Sleep(900);
            // The using block then disposes the hook, after which its thread must no longer be
            // alive.
            await nudge;
        }
        check("the double-click hook runs on its own thread: it sees pointer input within 50 ms while the UI thread is busy for 0.9 s, and stops with the app", ownThread & sent && seenAfter >= 0 && seenAfter <= 50 && !hookThread.IsAlive, $"seen after {seenAfter} ms; own thread {ownThread}; injected {sent}; ended {!hookThread.IsAlive}");

        app.SetDockDesign("torq-companion", false);
        // Enables exactly the companions whose character entry is a robot and disables the rest.
        foreach (var profile in app.State.Companions) profile.Enabled = Characters.Find(profile.Name).Robot;
        app.RebuildCompanions();
        await Pause(1.5);
        bool autoClose = LauncherWindow.AutoClose;
        // Kept off so the launcher stays open while it is inspected; restored on the last line.
        LauncherWindow.AutoClose = false;

        // Tab stops are the visible, non-transparent companion windows, plus the dock when it is
        // shown and not tucked.
        var stops = app.Windows.OfType<CompanionWindow>().Where(w => w.IsVisible && w.Opacity > 0).Cast<Window>().ToList();
        if (app.Dock is { IsVisible: true, IsTucked: false } dock) stops.Add(dock);
        // Sorts by rounded horizontal centre, then vertical centre: centres at x 100.4 and 99.6
        // both round to 100, so the one higher on screen comes first.
        var order = stops.OrderBy(w => Math.Round(w.Left + w.Width / 2)).ThenBy(w => w.Top + w.Height / 2).ToList();
        app.FocusCompanion(null, false);
        await Pause(0.3);
        var first = KeyboardFocusWindow();
        bool ringFirst = first != null && RingShown(first);
        List<string> visited = [];
        // Focus is recorded before each Tab, so visited holds order.Count names and the final Tab
        // should wrap back to order[0].
        for (int i = 0; i < order.Count; i++) {
            visited.Add(StopName(KeyboardFocusWindow()));
            PressKey(System.Windows.Input.Key.Tab);
            await Pause(0.25);
        }
        bool wrapped = KeyboardFocusWindow() == order[0];
        // After the wrap, only the first stop may show a focus ring.
        bool ringMoved = order.Skip(1).All(w => !RingShown(w)) && RingShown(order[0]);
        check("Go to Companions focuses the first stop on screen, with its focus ring; Tab visits each companion and the dock in screen order, Torq on his dock included, and wraps",
            (first == order[0] & ringFirst && visited.SequenceEqual(order.Select(StopName))) & wrapped & ringMoved
            && order.OfType<CompanionWindow>().Any(w => w.Dock != null) && order.Any(w => w is DockWindow),
            $"{string.Join(" → ", visited)}; ring moved {ringMoved}");

        // Moving back from the first stop must reach the last stop, order[^1].
        app.FocusNext(KeyboardFocusWindow(), true);
        await Pause(0.25);
        bool wentBack = KeyboardFocusWindow() == order[^1];
        // For the dock, the synthetic PreviewMouseDown is raised on its Canvas; for a companion,
        // on the window itself.
        UIElement clicked = order[^1] is DockWindow lastDock ? lastDock.Canvas : order[^1];
        clicked.RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice, 0, MouseButton.Left) { RoutedEvent = UIElement.PreviewMouseDownEvent });
        check("Shift+Tab goes back, from the first stop to the last; a click hides the focus ring", wentBack && !RingShown(order[^1]), StopName(KeyboardFocusWindow()));

        var astra = app.Companion("Astra");
        astra.FocusFromKeyboard();
        await Pause(0.3);
        save("68-keyboard-focus", [astra]);
        PressKey(System.Windows.Input.Key.Enter);
        await Pause(0.8);
        var launcher = app.Launcher;
        // Passes only when the launcher belongs to Astra, is not dismissed and holds keyboard
        // focus.
        bool opened = launcher != null && !launcher.Dismissed && launcher.Companion == astra && launcher.IsKeyboardFocusWithin;
        if (launcher != null) save("69-keyboard-shortcuts", [astra, launcher]);
        PressKey(System.Windows.Input.Key.Escape);
        await Pause(0.6);
        // After Esc, the launcher must be gone or dismissed, with focus and a visible ring back on
        // Astra.
        check("Enter opens the focused companion's shortcuts with the first button focused; Esc closes them and hands focus back to the companion",
            opened && app.Launcher is null or { Dismissed: true } && FocusedCompanion() == astra && astra.FocusRingShown,
            $"opened {opened}; focus {FocusedCompanion()?.Profile.Name}");

        astra.FocusFromKeyboard();
        await Pause(0.2);
        PressKey(System.Windows.Input.Key.Apps);
        await Pause(0.5);
        var menu = astra.Menu;
        string[] headers = Headers(menu);
        // The menu must be open while Astra is not walking.
        bool menuOpen = astra.MenuOpen && !astra.IsWalking;
        // MenuItemAt follows a header path, and Headers lists that item's child headers.
        string[] dockHeaders = Headers(MenuItemAt(menu, ["Companion Dock"]));
        string[] colorHeaders = Headers(MenuItemAt(menu, ["Change Color"]));
        // Bastion must be offered but not present; Astra is already present, so its choice must be
        // on and disabled.
        var choices = astra.AddChoices();
        check("the menu key opens the companion's menu, as the Mac's right-click does: Open Shortcuts, Add Companions…, Change Companion Size, Companion Dock (the dock's own menu), Change Color, Settings… and Remove",
            menu.IsOpen & menuOpen
            && ((ReadOnlySpan<string>)headers).SequenceEqual(["Open Shortcuts", "Add Companions…", "Change Companion Size", "Companion Dock", "Party / Team", "Change Color", "Settings…", "Remove Astra", "Quit Companion Dock"])
            && dockHeaders.Contains("Choose Dock…") && dockHeaders.Contains("Add Companions…")
            && ((ReadOnlySpan<string>)colorHeaders).SequenceEqual(["Red", "Orange", "Yellow", "Green", "Pink"])
            && choices.FirstOrDefault(c => c.Name == "Bastion") is { Enabled: true, On: false }
            && choices.FirstOrDefault(c => c.Name == "Astra") is { Enabled: false, On: true },
            string.Join(", ", headers) + " | dock: " + string.Join(", ", dockHeaders));

        // Astra's colour is kept so it can be restored once the recolour has been checked.
        string astraColor = app.State.Companions.First(p => p.Name == "Astra").Color;
        ClickItem(MenuItemAt(menu, ["Change Color", "Green"]));
        menu.IsOpen = false;
        await Pause(1.5);
        // Requires a different, visible Astra window, so a recolour must rebuild the companion
        // rather than repaint it.
        bool green = app.State.Companions.First(p => p.Name == "Astra").Color == "green" && app.Companion("Astra") is { IsVisible: true } recoloured && recoloured != astra;
        app.State.Companions.First(p => p.Name == "Astra").Color = astraColor;
        app.Save();
        // The rebuild replaces Astra's window, which is why it is looked up again below.
        app.RebuildCompanions();
        await Pause(1.2);
        astra = app.Companion("Astra");
        astra.FocusFromKeyboard();
        await Pause(0.2);
        PressKey(System.Windows.Input.Key.Apps);
        await Pause(0.4);
        ClickItem(MenuItemAt(astra.Menu, ["Add Companions…"]));
        astra.Menu.IsOpen = false;
        await Pause(0.8);
        // If the browser did not open, these calls are skipped, Bastion never appears and added
        // stays false.
        app.CompanionBrowser?.Choose("Bastion");
        app.CompanionBrowser?.Close();
        await Pause(1.5);
        var bastion = app.Companion("Bastion");
        // A null Dock means Bastion is out on the desktop rather than seated on a dock.
        bool added = bastion is { IsVisible: true, Dock: null };
        bastion?.FocusFromKeyboard();
        await Pause(0.2);
        PressKey(System.Windows.Input.Key.Apps);
        await Pause(0.4);
        // A missing Remove item leaves removeItem null, which fails the check.
        var removeItem = bastion == null ? null : MenuItemAt(bastion.Menu, ["Remove Bastion"]);
        ClickItem(removeItem);
        if (bastion != null) bastion.Menu.IsOpen = false;
        await Pause(1.5);
        check("Change Color recolours a robot; Add Companion brings one out on the desktop; Remove takes it away",
            green & added && removeItem != null && app.Companion("Bastion") == null && !app.State.Companions.First(p => p.Name == "Bastion").Enabled,
            $"green {green}; Bastion added {added}, removed {app.Companion("Bastion") == null}");

        var torq = app.Companion("Torq");
        torq.FocusFromKeyboard();
        await Pause(0.2);
        PressKey(System.Windows.Input.Key.Apps);
        await Pause(0.4);
        string[] torqHeaders = Headers(torq.Menu);
        ClickItem(MenuItemAt(torq.Menu, ["Add Companions…"]));
        torq.Menu.IsOpen = false;
        await Pause(0.8);
        app.CompanionBrowser?.Choose("Comet");
        app.CompanionBrowser?.Close();
        await Pause(1.2);
        // Seat names are captured before Comet is taken off, so the expected lineup is Torq then
        // Comet.
        string[] seated = app.Dock.Lineup.Select(seat => seat.Item1).ToArray();
        // Undoes the addition; the check then expects Torq alone on the dock.
        app.SetDockMember("Comet", false);
        await Pause(0.8);
        check("a docked companion's menu has no Remove, and its Add Companions… seats the newcomer on the same dock",
            ((ReadOnlySpan<string>)torqHeaders).SequenceEqual(["Open Shortcuts", "Add Companions…", "Change Companion Size", "Start Skirmish", "Companion Dock", "Change Color", "Settings…", "Quit Companion Dock"])
            && ((ReadOnlySpan<string>)seated).SequenceEqual(["Torq", "Comet"])
            && app.Dock.Lineup.Select(seat => seat.Item1).SequenceEqual(["Torq"]),
            string.Join(", ", torqHeaders) + "; seated " + string.Join(", ", seated));

        // Fetched again because earlier rebuilds may have replaced both windows.
        astra = app.Companion("Astra");
        torq = app.Companion("Torq");
        var peer = UIElementAutomationPeer.CreatePeerForElement(astra.FaceElement);
        var torqPeer = UIElementAutomationPeer.CreatePeerForElement(torq.FaceElement);
        // A peer without the Invoke pattern yields null, which fails the check.
        var invoke = peer.GetPattern(PatternInterface.Invoke) as IInvokeProvider;
        // Torq's expected status names the current dock design's gallery title, while Astra's says
        // the desktop.
        bool named = peer.GetAutomationControlType() == AutomationControlType.Button && peer.GetName() == "Astra" && peer.IsKeyboardFocusable()
            && peer.GetHelpText() == "Press Enter or click for its shortcuts. Tab moves to the next companion. The menu key or a right-click opens its menu. Drag it or use the arrow keys to move it (Shift for a single step). Drop files on it to copy or move them to a saved folder."
            && peer.GetItemStatus() == "on the desktop" && torqPeer.GetItemStatus() == "on the " + app.Dock.Design.GalleryTitle;
        invoke?.Invoke();
        await Pause(0.8);
        var shortcuts = app.Launcher;
        // While the shortcuts are open, Astra's item status must add "shortcuts open".
        bool invoked = shortcuts != null && !shortcuts.Dismissed && shortcuts.Companion == astra && peer.GetItemStatus() == "on the desktop, shortcuts open";
        app.CloseLauncher();
        await Pause(0.5);
        check("screen readers find each companion as a button named for it, saying where it is and which keys work; invoking it opens its shortcuts and the status says so",
            (named && invoke != null) & invoked,
            $"{peer.GetName()}: '{peer.GetItemStatus()}'; Torq: '{torqPeer.GetItemStatus()}'; invoked {invoked}");
        LauncherWindow.AutoClose = autoClose;

        // The window holding keyboard focus, whether its focus ring shows, and the name a stop is
        // reported by.
        Window? KeyboardFocusWindow() => FocusedWindow();
        bool RingShown(Window? w) => ShowsFocus(w);
        string StopName(Window? w) => FocusName(w);
        // Follows a path of item headers down the menu; null when a step is missing.
        System.Windows.Controls.MenuItem? MenuItemAt(System.Windows.Controls.ItemsControl menu, string[] path) => FindFocusMenuItem(menu, path);
        // The headers of the menu's (or item's) own items, in order; none for a missing item.
        string[] Headers(System.Windows.Controls.ItemsControl? menu) => menu == null ? [] : MenuHeaders(menu);
    }
}
