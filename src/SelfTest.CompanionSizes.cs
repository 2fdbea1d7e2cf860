/*
 * Drives the running app through one scripted pass over companion sizing, judging each step with
 * the supplied check callback and saving named snapshots through save. It first loads a
 * hand-written old-format settings file from a side folder. It then resets the live state to a
 * known layout and works through menus, the Settings window, a toy visit, two copies of one
 * companion, a side swap, a dock reopen and a battle. Every step relies on the sizes the earlier
 * steps leave in the shared app state, so the steps must run in this order. The run ends by
 * putting back default sizes, teams and the desktop size it found.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace CompanionDock;

/// <summary>Checks that need the running app (--self-test).</summary>
internal static partial class SelfTest
{
    /// <summary>
    /// Runs every sizing check in sequence on the UI thread, awaiting short pauses so windows can
    /// settle before they are measured; output is only used as the parent of the side folder for
    /// the old settings file.
    /// </summary>
    /// <summary>Visible body height of a companion, the size the dock's formulas give.</summary>
    static double BodyHeight(CompanionWindow c) => FormHeight(c);
    /// <summary>Left, top and width, compared exactly to tell whether a window moved or resized.</summary>
    static (double X, double Y, double W) Placement(CompanionWindow c) => Geometry(c);

    public static async Task CompanionSizesTour(App app, string output, Checker check, Action<string, Window[]> save)
    {
        // An older settings.json held one On Dock Size for the whole dock and one desktop size;
        // loading it keeps both and gives nobody a size of their own.
        var dock = app.State.Dock;
        // Captured before anything is touched so the final reset can put the user's desktop size
        // back instead of leaving the 190 used here.
        double sharedSize = app.State.Size;
        var design     = DockDesign.Find("torq-companion");
        var oldFolder = Path.Combine(output, "milestone-i-settings");
        Directory.CreateDirectory(oldFolder);
        // The anonymous object has only the old fields: one dock-wide CompanionScale of 0.6, one
        // desktop Size of 190 and Astra on both teams, with no per-companion or per-copy sizes, so
        // the load must fill those in itself.
        File.WriteAllText(Path.Combine(oldFolder, "settings.json"), JsonSerializer.Serialize(
            new { Welcomed = true, Size = 190.0,
                  Dock = new { Enabled = true, Design = "torq-companion", CompanionScale = 0.6,
                               Teams = new[] { new[] { "Astra" }, new[] { "Comet", "Astra" } } },
                  Companions = new[] { new { Name = "Torq", Enabled = true }, new { Name = "Halo", Enabled = true } } }));
        // The current data folder is stashed so it can be restored straight after the one Load
        // call; between the two UseFolder calls Load reads the side folder's settings.json.
        var dataFolder = Settings.DataFolder;
        Settings.UseFolder(oldFolder);
        var loaded = Settings.Load();
        Settings.UseFolder(dataFolder);
        // Every character is expected to report copy side 1 because nothing in the old file names
        // a side, and the own-size dictionaries and every profile Size must stay empty or null.
        check("a settings file saved with one On Dock Size (60%) and one desktop size (190) loads with every companion, and a second copy, at 60% on a dock and 190 off it; nobody has a size of their own yet",
              loaded.Dock.CompanionScale == 0.6 && loaded.Dock.Sizes.Count == 0 && loaded.Dock.CopySizes.Count == 0 && Characters.All.All(ch => loaded.Dock.CopySide(ch.Name) == 1) && loaded.Companions.All(s => s.Size == null),
              $"dock-wide {loaded.Dock.CompanionScale}, desktop {loaded.Size}, own sizes {loaded.Dock.Sizes.Count}");
        // Start from a known layout: no own sizes, no copies, Torq's dock at the old 60% with
        // Comet on it, and the robots at the old 190 on the desktop.
        dock.Sizes.Clear();
        dock.CopySizes.Clear();
        dock.CopySides.Clear();
        dock.Placements.Clear();
        // Dropping the design's member list and then adding only Comet leaves Torq's dock with
        // Torq plus exactly one added companion.
        dock.Members.Remove(design.Key);
        dock.CompanionScale = 0.6;
        app.State.Size = 190;
        app.SetDockDesign(design.Key);
        foreach (var profile in app.State.Companions)
        {
            // Only robots stay enabled, so the desktop holds exactly the three robots that are not
            // on the dock, which the check below counts.
            profile.Enabled = Characters.Find(profile.Name).Robot;
            profile.Size = null;
        }
        dock.SetMember(design, "Comet", true);
        app.RebuildCompanions();
        // Let every follower arrive before measuring, so nothing is caught mid-step.
        await Wait(1.5);
        var dockWindow = app.Dock!;
        // The expected dock width of a companion at a given scale comes from the dock window
        // itself, so the check compares against the dock's own formula rather than a hard-coded
        // number.
        double OldSize(CompanionWindow c, double scale) => dockWindow.OnDockSize(c, scale);
        var torq = app.Companion("Torq")!;
        var comet = app.Companion("Comet")!;
        var halo = app.Companion("Halo")!;
        var nova = app.Companion("Nova")!;
        // Captured once here; later checks re-measure these same windows.
        var desk = app.Companions.Where(c => c.Dock == null).ToList();
        // Both dock companions carry over their old dock-wide 60%, and both robots on the desktop
        // carry over the old 190: a second companion on the dock resizes nothing else.
        save("120-sizes-carried-over", []);
        check("on the dock Torq and Comet stand at exactly the old dock-wide 60%, and the robots on the desktop at the old 190: nothing jumps",
              torq.Dock == dockWindow && comet.Dock == dockWindow && Near(BodyHeight(torq), OldSize(torq, 0.6), 0.5)
                  && Near(BodyHeight(comet), OldSize(comet, 0.6), 0.5) && desk.Count == 3
                  && desk.All(c => Near(c.Width, 190, 0.5)),
              $"Torq {BodyHeight(torq):F1} (old {OldSize(torq, 0.6):F1}), Comet {BodyHeight(comet):F1} (old {OldSize(comet, 0.6):F1}); desktop {string.Join(", ", desk.Select(c => $"{c.Profile.Name} {c.Width:F0}"))}");
        // Choosing Small on Torq's own menu takes only Torq down, his feet where they were;
        // Comet keeps his size and spot, and the saved dock-wide value stays where it was.
        var torqMenu = Open(torq);
        var cometBefore = Placement(comet);
        var feetBefore = dockWindow.FeetOf(torq);
        double torqBefore = BodyHeight(torq);
        MenuItem? small = torqMenu?.Items.OfType<MenuItem>().FirstOrDefault(i => i.Header as string == "Small");
        ClickItem(small);
        await Wait(0.5);
        double torqAfter = BodyHeight(torq);
        save("121-torq-small-comet-medium", []);
        // Presets map to Small 0.4, Medium 0.6 and Large 1, so a Torq 150 DIP wide at 60% should
        // end near 150 × 40 / 60 = 100 DIP, within 1 DIP.
        check("Torq's own menu, Change Companion Size › On Dock Size · Torq › Small (40%): only Torq shrinks, feet where they were; Comet doesn't move or change size; the old saved value stays",
              SubHeaders(torqMenu) is ["On Dock Size · Torq", "Small", "Medium", "Large", "Adjust On Dock Size…"] && Ticked(torqMenu) is ["Medium"]
                  && Near(torqAfter, torqBefore * 40 / 60, 1) && AtSpot(feetBefore, dockWindow.FeetOf(torq), 0.6)
                  && Placement(comet) == cometBefore && dock.SizeFor("Torq") == 0.4 && dock.SizeFor("Comet") == 0.6
                  && dock.CompanionScale == 0.6,
              $"Torq {torqBefore:F1} → {torqAfter:F1} DIP, feet {feetBefore} → {dockWindow.FeetOf(torq)}; Comet {cometBefore} → {Placement(comet)}");
        // Each menu checks its own companion's size, and the dock's menu lists each companion
        // with its own presets.
        var dockEntries = Item(dockWindow.DockMenu(), "Change Companion Size")?.Items.OfType<MenuItem>().ToList() ?? [];
        check("each menu checks its own companion's size, and the dock's menu has each companion with its own presets",
              Ticked(Open(torq)) is ["Small"] && Ticked(Open(comet)) is ["Medium"]
                  && dockEntries.Select(i => i.Header as string).SequenceEqual(["Torq", "Comet"])
                  && SubHeaders(dockEntries[0]).First() == "On Dock Size · Torq"
                  && Ticked(dockEntries[0]) is ["Small"] && Ticked(dockEntries[1]) is ["Medium"],
              string.Join("; ", dockEntries.Select(i => $"{i.Header}: {string.Join(",", Ticked(i))}")));
        // Visit the boombox so one companion is out of his pod: resizing the other leaves the
        // visit alone, resizing the visitor ends the visit.
        dockWindow.VisitToy(DockRegion.Boombox, () => { });
        await Wait(0.3);
        var visitor = dockWindow.Visit?.Actor.Window;
        var other = visitor == torq ? comet : torq;
        // The new scale always differs from the current one: Torq at 0.4 goes to 0.5, and Comet at
        // 0.6 goes to 0.75, so the resize really happens.
        app.SetDockSize(other.Profile.Name, false, dock.SizeFor(other.Profile.Name) == 0.4 ? 0.5 : 0.75);
        await Wait(0.2);
        bool still = dockWindow.Visit?.Actor.Window == visitor;
        app.SetDockSize(other.Profile.Name, false, other == torq ? 0.4 : 0.6);  // back so the next lines test one thing
        // The visitor also gets a scale different from his current one, 0.5 for Torq or 0.7 for
        // Comet, so ending the visit is caused by a real change.
        app.SetDockSize(visitor?.Profile.Name ?? "", false, visitor == torq ? 0.5 : 0.7);
        await Wait(0.3);
        // A visit counts as ended only when the dock has no visit and the visitor is a member of
        // this dock window again.
        bool ended = dockWindow.Visit == null && visitor != null && visitor.Dock == dockWindow;
        // Restores the visitor's earlier size so the two saved sizes still read 0.4 and 0.6 for
        // the check and for later steps.
        app.SetDockSize(visitor?.Profile.Name ?? "", false, visitor == torq ? 0.4 : 0.6);  // and back
        await Wait(0.3);
        check("resizing the other companion leaves a visit going; resizing the visitor ends its visit, home at the new size (setCompanionScale)",
              visitor != null && still && ended && dock.SizeFor("Torq") == 0.4 && dock.SizeFor("Comet") == 0.6,
              $"visitor {visitor?.Profile.Name}; still visiting {still}; home {ended}");
        // Settings, per companion where it opens: from Comet, the dock's second companion, the
        // window is about Comet — his own size, own open poses, his own on-dock checkbox — not
        // Torq; from Halo while it's open, it switches over to Halo; and it shows one window.
        app.ShowSettings(comet);
        await Wait(0.8);
        var settings = app.Windows.OfType<SettingsWindow>().First();
        string deskFrom = settings.DesktopSizeForTest!, posesFrom = settings.WindowPosesForTest!;
        (string Who, bool On)? dockSizeFrom = settings.DockSizeForTest;
        bool fromComet = comet.SettingsOpen && !torq.SettingsOpen;
        app.ShowSettings(halo);
        await Wait(0.5);
        string deskTo = settings.DesktopSizeForTest!, posesTo = settings.WindowPosesForTest!;
        // Opening Settings for Halo while the window is open must move the settings marker from
        // Comet to Halo and make Halo the app's settings companion, without a second window.
        bool toHalo = halo.SettingsOpen && !comet.SettingsOpen && app.SettingsCompanion == halo;
        bool one = app.Windows.OfType<SettingsWindow>().Count() == 1;
        settings.Close();
        await Wait(0.5);
        check("Settings… from Comet, the dock's second companion, opens on Comet (off-dock size, open poses, On Dock Size), not on Torq; from Halo while it's open, it changes over to Halo",
              deskFrom == "Comet" && posesFrom == "Comet" && dockSizeFrom is ("Comet", false) && fromComet
                  && deskTo == "Halo" && posesTo == "Halo" && toHalo && one && !halo.SettingsOpen,
              $"from Comet: {deskFrom}, {posesFrom}, {dockSizeFrom}; from Halo: {deskTo}, {posesTo}; engaged Comet {fromComet}, Halo {toHalo}");
        // Adjust On Dock Size… on a second companion's menu opens Settings on that companion, the
        // picker showing his own size; Large (100%) is his alone — Torq keeps his own size.
        ClickItem(Item(Open(comet), "Adjust On Dock Size…"));
        await Wait(0.8);
        var dockSettings = app.Windows.OfType<SettingsWindow>().First();
        ComboBox dockSizes = dockSettings.DockSizeChooserForTest!, dockPicker = dockSettings.DockSizePickerForTest!;
        string[] listed = dockSizes.Items.OfType<ComboBoxItem>().Select(i => i.Content as string).ToArray()!;
        (string who, string size) beforeSizing = (Picked(dockSizes), Picked(dockPicker));
        dockPicker.BringIntoView();
        await Wait(0.3);
        save("125-settings-on-dock-size", [dockSettings]);
        double cometBeforeDockChange = BodyHeight(comet);
        Pick(dockPicker, "Large");
        await Wait(0.4);
        // Comet goes from Medium to Large, so his width should grow by 100 / 60; at 90 DIP he
        // should end near 150 DIP, while Torq stays at the width measured after Small.
        check("Adjust On Dock Size… from Comet's menu opens Settings on Comet, the dock's companions listed; it shows his Medium, and Large (100%) changes only him",
              beforeSizing.who == "Comet" && listed.SequenceEqual(["Torq", "Comet"]) && beforeSizing.size == "Medium"
                  && dock.SizeFor("Comet") == 1 && dock.SizeFor("Torq") == 0.4
                  && Near(BodyHeight(comet), cometBeforeDockChange * 100 / 60, 1) && Near(BodyHeight(torq), torqAfter, 0.5)
                  && AutomationProperties.GetName(dockPicker) == "On Dock Size, selected companion"
                  && AutomationProperties.GetName(dockSizes) == "Companion to resize on the dock",
              $"shown {beforeSizing}; listed {string.Join(", ", listed)}; Comet {dock.SizeFor("Comet")}, Torq {dock.SizeFor("Torq")}");
        // Switching who to resize shows that companion's own size.
        dockSizes.SelectedItem = dockSizes.Items.OfType<ComboBoxItem>().First(i => i.Content as string == "Torq");
        await Wait(0.2);
        check("choosing Torq there shows his own Small", Picked(dockPicker) == "Small" && dock.SizeFor("Torq") == 0.4, Picked(dockPicker) ?? "");
        // A size between the three (75%) shows as the nearest choice, and showing it changes nothing.
        dock.Sizes["Torq"] = 0.75;
        dockSettings.RefreshDock();
        string nearest = Picked(dockPicker);
        // Showing the nearest preset must not round the stored value; it has to read 0.75 before
        // the reset on the next line.
        bool kept = dock.SizeFor("Torq") == 0.75;
        app.SetDockSize("Torq", false, 0.4);  // and back for the checks below
        await Wait(0.3);
        check("a size saved before the three (75%) shows as the nearest choice and isn't changed by showing it",
              nearest == "Medium" && kept, $"{nearest}, kept {kept}");
        dockSettings.Close();
        await Wait(0.3);
        // A desktop companion's own menu sizes only that companion, about his feet; the old
        // shared desktop size isn't written.
        var novaBefore = Placement(nova);
        // Halo's desktop feet position is the anchor the resize must keep, compared within 1 DIP
        // after Large and again after Small.
        var haloFeet = BodyBase(halo);
        var haloMenu = Open(halo);
        ClickItem(haloMenu?.Items.OfType<MenuItem>().FirstOrDefault(i => i.Header as string == "Large"));
        await Wait(0.5);
        var haloProfile = app.State.Companions.First(p => p.Name == "Halo");
        save("122-halo-desktop-large", []);
        // Halo is not on the dock, so the check expects his dock size to read as the dock-wide
        // 0.6, and the old shared desktop size to stay at 190 while only his profile gets
        // DesktopSize(100).
        check("a desktop companion's menu has its own Off-dock Size, Small, Medium and Large (CD-020): Halo at Large grows about his feet; Nova and the docked companions stay as they were, and the old shared size isn't written",
              SubHeaders(haloMenu) is ["Off-dock Size · this companion", "Small", "Medium", "Large", "Adjust Size…"] && Ticked(haloMenu) is []
                  && Near(halo.Width, CompanionSize.DesktopSize(100), 0.5) && AtSpot(haloFeet, BodyBase(halo), 1)
                  && Placement(nova) == novaBefore && Near(BodyHeight(torq), torqAfter, 0.5)
                  && haloProfile.Size == CompanionSize.DesktopSize(100) && app.State.Size == 190 && dock.SizeFor("Halo") == 0.6
                  && Ticked(Open(halo)) is ["Large"],
              $"Halo {halo.Width:F1} DIP, feet {haloFeet} → {BodyBase(halo)}; Nova {novaBefore} → {Placement(nova)}");
        // Adjust Size… opens Settings on that companion's off-dock size.
        ClickItem(Item(Open(halo), "Adjust Size…"));
        await Wait(0.8);
        dockSettings = app.Windows.OfType<SettingsWindow>().First();
        // The desktop chooser and picker are the off-dock counterparts of the dock ones above; the
        // chooser should open preselected on Halo.
        ComboBox deskSizes = dockSettings.DesktopSizeChooserForTest!, deskPicker = dockSettings.DesktopSizePickerForTest!;
        deskPicker.BringIntoView();
        await Wait(0.3);
        save("126-settings-off-dock-size", [dockSettings]);
        (string who, string size) shownDesk = (Picked(deskSizes), Picked(deskPicker));
        Pick(deskPicker, "Small");
        await Wait(0.4);
        // Small maps to DesktopSize(25), and both Halo's feet and Nova's placement must stay as
        // they were after the change.
        check("Adjust Size… opens Settings on Halo at Large; Small there resizes only him, feet where they were",
              shownDesk.who == "Halo" && shownDesk.size == "Large" && Near(halo.Width, CompanionSize.DesktopSize(25), 0.5)
                  && AtSpot(haloFeet, BodyBase(halo), 1) && Placement(nova) == novaBefore
                  && AutomationProperties.GetName(deskPicker) == "Off-dock size, this companion",
              $"shown {shownDesk}; Halo {halo.Width:F1}");
        // Choosing Medium for Comet while he is on the dock leaves him as he is there.
        deskSizes.SelectedItem = deskSizes.Items.OfType<ComboBoxItem>().First(i => i.Content as string == "Comet");
        await Wait(0.2);
        string cometShown = Picked(deskPicker);
        double cometOnDock = BodyHeight(comet);
        // The dropdown is opened around the pick so the choice goes through the open list, then
        // closed before measuring.
        deskPicker.IsDropDownOpen = true;
        await Wait(0.2);
        Pick(deskPicker, "Medium");
        deskPicker.IsDropDownOpen = false;
        await Wait(0.4);
        // Comet is still docked here, so his off-dock pick must leave his dock width unchanged.
        bool cometStays = Near(BodyHeight(comet), cometOnDock, 0.5);
        dockSettings.Close();
        await Wait(0.3);
        // Taking Comet off the dock is what shows the off-dock pick: he should come out at
        // DesktopSize(50), while his dock size stays at the 1 he got from Large.
        app.SetDockMember("Comet", false);
        await Wait(0.8);
        check("Comet's old size shows as Medium; choosing Medium while he is on the dock leaves him as he is there, and leaving the dock he comes out at his own Medium",
              cometShown == "Medium" && cometStays && comet.Dock == null && comet.IsVisible && Near(comet.Width, CompanionSize.DesktopSize(50), 0.5) && Near(nova.Width, 190, 0.5) && dock.SizeFor("Comet") == 1,
              $"shown {cometShown}; Comet {comet.Width:F1} DIP on the desktop");
        // Two teams: Astra on both, so her own window takes the left seat and a second copy
        // joins on the right. The two are separate copies, each with its own size.
        dock.Teams = [["Astra", "Torq"], ["Comet", "Astra"]];
        app.SetDockDesign("robot-battle");
        await Wait(1.5);
        var arena = app.Dock!;
        // Compares a seat's current placement against a captured one, found by name in the arena's
        // seat windows.
        bool SameSeatAfter((string Name, (double, double, double) Now) seat) =>
            Placement(arena.SeatWindows.First(w => w.Profile.Name == seat.Name)) == seat.Now;
        var astra = app.Companion("Astra")!;
        // SeatWindow's last argument is the side: 0 for left and 1 for right, as the menu headers in
        // the check confirm.
        var astraLeft = SeatWindow(arena, "Astra", 0)!;
        var astraRight = SeatWindow(arena, "Astra", 1)!;
        var leftBefore = BodyHeight(astraLeft);
        var rightBefore = BodyHeight(astraRight);
        var rightMenu = Open(astraRight);
        var leftMenu = Open(astraLeft);
        check("Astra on both teams: her own window on the left as herself, a dock-only guest on the right as her second copy, both at the old 60% to begin with",
              astraLeft == astra && !arena.IsGuest(astraLeft) && arena.IsGuest(astraRight)
                  && Near(leftBefore, rightBefore, 0.5) && SubHeaders(leftMenu).First() == "On Dock Size · Astra · Left"
                  && SubHeaders(rightMenu).First() == "On Dock Size · Astra · Right"
                  && Ticked(rightMenu) is ["Medium"],
              $"left {leftBefore:F1}, right {rightBefore:F1} DIP");
        // The other seats keep their sizes and spots.
        var restBefore = arena.SeatWindows.Where(w => w.Profile.Name != "Astra")
            .Select(w => (w.Profile.Name, Now: Placement(w))).ToList();
        // The right copy's menu is searched for Small by header; both copies start at Medium, 0.6.
        ClickItem(rightMenu != null ? rightMenu.Items.OfType<MenuItem>().FirstOrDefault(i => i.Header as string == "Small") : null);
        await Wait(0.5);
        save("123-two-astras", []);
        // The copy's size lives apart from Astra's own: SizeFor with true should read 0.4, with
        // false still 0.6, and every other seat must match its captured placement.
        check("the right Astra's menu at Small (40%): only that copy shrinks; the left Astra, Torq and Comet keep their sizes and spots",
              Near(BodyHeight(astraRight), rightBefore * 40 / 60, 1) && Near(BodyHeight(astraLeft), leftBefore, 0.5)
                  && dock.SizeFor("Astra", true) == 0.4 && dock.SizeFor("Astra", false) == 0.6
                  && restBefore.All(SameSeatAfter),
              $"right {rightBefore:F1} → {BodyHeight(astraRight):F1}, left {BodyHeight(astraLeft):F1} DIP");
        // Swap sides (drop one where the other is): each keeps its own size.
        double leftSize = BodyHeight(astraLeft), rightSize = BodyHeight(astraRight);
        // Simulates a drag by hand: start it, move the window to where the design's team spot
        // would put it, then end it at that position.
        arena.BeginResidentDrag(astraLeft);
        var spot = arena.Design!.TeamSpot(1, 0, 1, null);
        var (lx, ly) = DockDesign.ResidentOrigin(arena.Left, arena.Top, arena.Scale, spot,
            astraLeft.Width, astraLeft.Body, arena.Design!.UnitHeight);
        astraLeft.Left = lx; astraLeft.Top = ly;
        // DragEnded gets the window's horizontal centre in device pixels; a window at Left 800 and
        // 120 wide on a 1.5 DPI scale passes round((800 + 60) × 1.5) = 1290.
        astraLeft.DragEnded((int)Math.Round((astraLeft.Left + astraLeft.Width / 2) * VisualTreeHelper.GetDpi(astraLeft).DpiScaleX));
        await Wait(0.6);
        // After the drop her window should be on side 1 and the copy on side 0, and the saved copy
        // side and the copy's menu header must both follow the swap.
        check("dropped on the right half, Astra trades sides with her copy and each keeps its size: she is still 60%, the copy (now on the left) still 40%",
              arena.SideOf(astraLeft) == 1 && arena.SideOf(astraRight) == 0
                  && Near(BodyHeight(astraLeft), leftSize, 0.5) && Near(BodyHeight(astraRight), rightSize, 0.5)
                  && dock.CopySide("Astra") == 0 && SubHeaders(Open(astraRight)).First() == "On Dock Size · Astra · Left",
              $"sides {arena.SideOf(astraLeft)}/{arena.SideOf(astraRight)}; {BodyHeight(astraLeft):F1} and {BodyHeight(astraRight):F1} DIP");
        // Close the dock and open it again: sides and sizes are kept.
        app.SetDockEnabled(false);
        await Wait(0.5);
        app.SetDockEnabled(true);
        await Wait(1.5);
        // The dock is read again after reopening, so the checks look at whatever window app.Dock
        // now holds.
        arena = app.Dock!;
        var left2 = SeatWindow(arena, "Astra", 0)!;
        var right2 = SeatWindow(arena, "Astra", 1)!;
        save("124-two-astras-reopened", []);
        // Widths are compared crosswise: the guest now on the left should keep the copy's earlier
        // width, and Astra on the right her own.
        check("after the dock closes and reopens, the small copy is still on the left (a guest) and Astra herself on the right, each at its own size",
              arena.IsGuest(left2) && right2 == astra && Near(BodyHeight(left2), rightSize, 0.5) && Near(BodyHeight(right2), leftSize, 0.5),
              $"left {BodyHeight(left2):F1} guest {arena.IsGuest(left2)}, right {BodyHeight(right2):F1}");
        // A battle freezes every size choice: the presets grey out and Settings' picker is
        // disabled, so nothing changes a size.
        arena.StartDuel();
        await Wait(0.5);
        var teamMenus = new[] { Open(left2)!, Open(right2)! };
        // Gathers the two seat menus plus each companion entry in the dock menu's size submenu,
        // flattens them one level, and keeps only the preset items by header.
        var sizes = teamMenus
            .Concat(Item(arena.DockMenu(), "Change Companion Size")?.Items.OfType<MenuItem>() ?? Enumerable.Empty<MenuItem>())
            .SelectMany(i => new[] { i }.Concat(i.Items.OfType<MenuItem>()))
            .Where(i => i.Header as string is "Small" or "Medium" or "Large").ToList();
        double rightBeforeDuel = BodyHeight(right2);
        // During the duel this request must be refused, so Astra's own size should still read 0.6
        // and the right seat's width stay the same.
        app.SetDockSize("Astra", false, 1);  // would make her big — refused while the duel is on
        await Wait(0.3);
        // Settings opened with no companion still has to show the dock picker disabled while the
        // battle runs.
        app.ShowSettings(null);
        await Wait(0.8);
        var openSettings = app.Windows.OfType<SettingsWindow>().First();
        bool pickerLocked = !openSettings.DockSizePickerForTest!.IsEnabled;
        openSettings.Close();
        check("during a battle every size choice is off, Settings' picker too, and nothing changes a size",
              arena.Dueling && sizes.Count >= 12 && sizes.All(i => !i.IsEnabled) && pickerLocked && dock.SizeFor("Astra") == 0.6
                  && Near(BodyHeight(right2), rightBeforeDuel, 0.5),
              $"{sizes.Count} presets, {sizes.Count(i => i.IsEnabled)} on; picker locked {pickerLocked}; Astra {dock.SizeFor("Astra")}");
        // The duel is ended before the team change so the change is not refused like the size
        // request.
        arena.EndDuel();
        await Wait(0.8);
        // Back to one team: one Astra, herself.
        app.SetTeamMember(0, "Astra", false);
        await Wait(0.8);
        var astras = arena.SeatWindows.Where(w => w.Profile.Name == "Astra").ToList();
        // The expected width uses the same team-size formula the arena uses, fed Astra's own 0.6
        // and the count of other home seats, and scaled by her body height.
        check("back on one team, there is one Astra, herself, at her own 60%",
              astras.Count == 1 && astras[0] == astra && Near(BodyHeight(astra), DockDesign.TeamResidentSize(
                  arena.Scale, 0.6, astra.Body, arena.SeatWindows.Count(w => w.Profile.Name != "Astra" && arena.IsHome(w.Profile.Name, true)), "Astra") * astra.Body.H, 0.5),
              $"{astras.Count} Astra(s), {BodyHeight(astra):F1} DIP");
        // Back to the default sizes for whatever the rest of the app does afterwards.
        dock.Sizes.Clear();
        dock.CopySizes.Clear();
        dock.CopySides.Clear();
        dock.CompanionScale = 1;
        // Puts back the desktop size captured at the start rather than leaving 190.
        app.State.Size = sharedSize;
        dock.Placements.Clear();
        dock.Members.Remove(design.Key);
        app.SetDockDesign(design.Key);
        foreach (var profile in app.State.Companions) { profile.Size = null; profile.Enabled = Characters.Find(profile.Name).Robot; }
        // The default teams are restored before the rebuild so the arena layout resets as well.
        dock.Teams = [["Astra"], ["Comet"]];
        app.RebuildCompanions();
        await Wait(1.5);
        // Torq should be the only seat, at the default dock size worked out by the design's
        // formula at scale 1, and every desktop companion at the restored shared size.
        check("back on Torq's dock, everyone at the default sizes",
              app.Dock?.Resident?.Profile.Name == "Torq" && app.Dock!.SeatWindows.Count == 1 && Near(BodyHeight(app.Dock.Resident), DockDesign.ResidentSize(app.Dock.Scale, 1, app.Dock.Resident.Body, "Torq", false) * app.Dock.Resident.Body.H, 0.5)
                  && app.Companions.Where(c => c.Dock == null).All(c => Near(c.Width, sharedSize, 0.5)),
              "");
    }
}
