/*
 * Runs the companion app through one scripted dock tour and records a pass or fail for each phase.
 * It puts Torq's dock design in place with a fixed seat list and drags Astra off it. It then
 * switches to Halo's design and back, and turns the dock off and on. Last, it resets the settings
 * to the robot-only starting state. Each phase waits a fixed time, then reads window and profile
 * state and hands a label, a condition and a detail string to `check`. The dock settings are
 * changed in place through `dockSettings`, so later phases see earlier edits.
 */
using System.IO.Compression;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using FormsClipboard = System.Windows.Forms.Clipboard;
using Button = System.Windows.Controls.Button;
using Color = System.Windows.Media.Color;
using Colors = System.Windows.Media.Colors;
using ColorConverter = System.Windows.Media.ColorConverter;
using FontFamily = System.Windows.Media.FontFamily;
using TextBox = System.Windows.Controls.TextBox;

namespace CompanionDock;

internal static partial class SelfTest
{
    /// <summary>The dock design is switched back and forth and the dock is switched off and on
    /// again: the seats have to follow, and a companion dragged off the dock has to stay exactly
    /// where the person put her.</summary>
    private static async Task DockSwitchTour(App app, Checker check, Action<string, Window[]> save)
    {
        DockSettings dockSettings = app.State.Dock;
        DockDesign torqDesign = DockDesign.Find("torq-companion");
        DockDesign haloDesign = DockDesign.Find("halo-companion");
        app.SetDockDesign(torqDesign.Key, false);
        // Only companions whose character is flagged `Robot` start enabled, which gives a known
        // baseline; the same reset is repeated at the end.
        foreach (Profile p in app.State.Companions) { p.Enabled = Characters.Find(p.Name).Robot; }
        // Clearing both designs' members and every placement means the seats come only from the
        // four names added next, so the exact lists checked below can hold.
        dockSettings.Members.Remove(torqDesign.Key); dockSettings.Members.Remove(haloDesign.Key); dockSettings.Placements.Clear();
        // Torq isn't listed here, yet the first check expects him seated as the design's own
        // companion.
        foreach (string name in new[] { "Comet", "Halo", "Astra", "Jewel Dragon" }) { dockSettings.SetMember(torqDesign, name, true); }
        app.RebuildCompanions();
        // The fixed waits let windows settle before their state is read; shorter ones can make
        // checks read positions from before the change.
        await Wait(1.5);
        DockWindow dock = app.Dock!;
        CompanionWindow astra = app.Companion("Astra")!, nova = app.Companion("Nova")!;
        CompanionWindow comet = app.Companion("Comet")!, torq = app.Companion("Torq")!, halo = app.Companion("Halo")!;
        // The Jewel Dragon is taken from the dock's seat windows rather than `app.Companion`,
        // because the checks treat it as a dock-only guest.
        CompanionWindow dragon = dock.SeatWindows.First(w => w.Profile.Name == "Jewel Dragon");

        // Reads the profile's `Enabled` flag, so a companion counts as off even if some window for
        // it still exists.
        bool IsEnabled(string name) => app.State.Companions.Any(p => p.Name == name && p.Enabled);

        astra.BeginDrag();
        // Astra is centred over the dock and lifted 2.5 of her heights above it, but never above
        // 10 units below the work area's top.
        astra.Left = dock.Left + dock.Width / 2 - astra.Width / 2;
        astra.Top = Math.Max(SystemParameters.WorkArea.Top + 10, dock.Top - astra.Height * 2.5);
        astra.FinishDrag();
        // `DragEnded` gets the drop centre in device pixels: a centre at 400 units with a 1.5 DPI
        // scale gives 600.
        astra.DragEnded((int)Math.Round((astra.Left + astra.Width / 2) * VisualTreeHelper.GetDpi(astra).DpiScaleX));
        await Wait(2);
        // Seats outside the dock's bounds are dropped, and the names are sorted so the comparison
        // ignores seat order.
        var seatsBefore = dock.SeatWindows.Where(w => !dock.OutsideOf(w)).Select(w => w.Profile.Name).OrderBy(n => n).ToList();
        bool astraOff = dock.OutsideOf(astra);
        // Astra's feet are recorded now and compared after the switch within 1.5 units.
        var astraFeet = BodyBase(astra);
        // Nova's left, top and width must match exactly after the switch, with no tolerance.
        var novaAt = (nova.Left, nova.Top, nova.Width);             // was already out on the desktop
        check("set-up: Torq, Comet, Halo and the Jewel Dragon (a dock-only guest) on Torq's dock, Astra dragged off it onto the desktop, Nova out on the desktop",
            seatsBefore.SequenceEqual(["Comet", "Halo", "Jewel Dragon", "Torq"]) && dock.IsGuest(dragon) && astraOff && nova.Dock == null && nova.IsVisible,
            $"{string.Join(", ", seatsBefore)}; Astra off {astraOff}");

        app.SetDockDesign(haloDesign.Key, false);
        await Wait(1.5);
        DockWindow haloDock = app.Dock!;
        var onDesktop = app.Companions.Where(c => c.Dock == null && c.IsVisible).Select(c => c.Profile.Name).OrderBy(n => n).ToList();
        save("140-dock-switched", []);
        check("choosing Halo's dock: Torq, Comet and the Jewel Dragon leave with Torq's dock instead of dropping onto the desktop; Torq and Comet are switched off there",
            !torq.IsVisible && !comet.IsVisible && !dragon.IsVisible && app.Companion("Torq") == null && app.Companion("Comet") == null
            && !IsEnabled("Torq") && !IsEnabled("Comet") && !IsEnabled("Jewel Dragon")
            && app.Windows.OfType<CompanionWindow>().All(w => w.Profile.Name is not ("Torq" or "Comet" or "Jewel Dragon") || !w.IsVisible),
            "desktop now: " + string.Join(", ", onDesktop));
        // Astra's width must be within 0.5 of her desktop size, not a dock seat size.
        check("Halo, the new dock's own companion, moves onto it; Astra, dragged off before, stays where she stood, at her desktop size; Nova, out on the desktop, doesn't move; nobody new lands on the desktop",
            haloDock.Resident == halo && halo.Dock == haloDock && IsEnabled("Halo")
            && astra.IsVisible && astra.Dock == null
            && Near(BodyBase(astra).Item1, astraFeet.Item1, 1.5) && Near(BodyBase(astra).Item2, astraFeet.Item2, 1.5)
            && Near(astra.Width, app.DesktopSize(astra.Profile), 0.5) && IsEnabled("Astra")
            && (nova.Left, nova.Top, nova.Width) == novaAt
            && onDesktop.SequenceEqual(["Astra", "Nova"]),
            $"Astra feet {astraFeet} → {BodyBase(astra)}, width {astra.Width:F0}; desktop {string.Join(", ", onDesktop)}");

        app.SetDockDesign(torqDesign.Key, false);
        await Wait(1.5);
        dock = app.Dock!;
        // Keeps each lineup entry's name and guest flag, sorted by name for a fixed comparison
        // order.
        var lineup = dock.Lineup.Select(l => (l.Item1, l.Item3)).OrderBy(l => l.Item1).ToList();
        check("choosing Torq's dock again seats him again (switched back on as its own companion), with Comet and the Jewel Dragon as dock-only guests and Halo and Astra moving across",
            lineup.SequenceEqual([("Astra", false), ("Comet", true), ("Halo", false), ("Jewel Dragon", true), ("Torq", false)])
            && IsEnabled("Torq") && !IsEnabled("Comet")
            && app.Companions.All(c => c.Dock == null || c.Dock == dock),
            string.Join(", ", lineup.Select(b => b.Item1 + (b.Item2 ? " (guest)" : ""))));

        app.SetDockEnabled(false);
        await Wait(0.5);
        var slots = app.Companions.Where(c => c.IsVisible && c.Dock == null).Select(c => c.Profile.Name).OrderBy(n => n).ToList();
        // The count of 4 visible companion windows across the app also proves no guest window
        // stays open.
        check("turning the dock off still sends the desktop companions on it back to the desktop (Torq, Halo, Astra), and closes the guests",
            slots.SequenceEqual(["Astra", "Halo", "Nova", "Torq"]) &&
            app.Windows.OfType<CompanionWindow>().Count(w => w.IsVisible) == 4, string.Join(", ", slots));

        app.SetDockEnabled(true);
        await Wait(1.2);
        // Repeats the setup reset after re-enabling the dock, so the next test starts from the
        // same state.
        dockSettings.Members.Remove(torqDesign.Key); dockSettings.Members.Remove(haloDesign.Key); dockSettings.Placements.Clear();
        app.SetDockDesign(torqDesign.Key, false);
        foreach (Profile p in app.State.Companions) { p.Enabled = Characters.Find(p.Name).Robot; }
        app.RebuildCompanions();
        await Wait(1.5);
        // With only robots enabled, five companions are expected, and Torq, the resident, is the
        // only seat window.
        check("back on Torq's dock with only the robots out",
            app.Dock?.Resident?.Profile.Name == "Torq" && app.Dock.SeatWindows.Count == 1 && app.Companions.Count == 5, "");
    }
}
