/*
 * Drives the live App through every sidekick behaviour in one long async pass. It records the
 * sidekick state, swaps the sidekick window's open and choose hooks for counting stubs, then walks
 * stage by stage through art counts, dock placement, tucking, design switches, desktop moves,
 * carrying, clicks, menus, the companion browser, hiding and a restart. Each stage changes
 * something, waits with awaitSettled so the UI catches up, reads window and saved state, and hands
 * check a named result with a detail string. The email, files and web windows made early are
 * reused by later stages, so the stages must run in this order. The finally block puts the
 * recorded state back even when a stage throws.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace CompanionDock;

internal static partial class SelfTest
{
    /// <summary>The sidekick tests. Every sidekick must have its art. The Email, Files and web sidekicks are then
    /// tested on the dock, while it is tucked and with another design, and on the desktop. They are also carried,
    /// clicked, used from their menus and from the companion browser, hidden, and restored after a restart.</summary>
    static async Task SidekicksTour(App app, Action<string, Window[]> save, Checker check)
    {
        // The state is read only after this point, so the early return leaves nothing to restore.
        var host = app.Sidekicks;
        // Without a host the run reports one failed check and stops before the try, so the finally
        // never runs.
        if (host is null) { check("the development build has the Desktop Sidekicks", false, "no host"); return; }

        // The run keeps whatever the Desktop Sidekicks had: its design, its motion preference and any
        // sidekick already out. Whatever it had is put back at the end.
        var dockSettings = app.State.Dock;
        var design = dockSettings.Design;
        var reduced = app.State.ReducedMotion;
        // A new dictionary is needed here because the live one is cleared at the start of the try
        // and refilled from this copy in the finally.
        var saved = app.State.Sidekicks.ToDictionary(kv => kv.Key, kv => kv.Value);
        var introduced = app.State.SidekicksIntroduced;

        // Every shortcut a sidekick opens is counted rather than opened, and the one it asks for can be
        // chosen.
        var opened = new List<string>();
        string? choose = null;
        int asked = 0;
        // Addresses land in opened in click order, so later checks read the newest one with
        // LastOrDefault.
        SidekickWindow.OpenHook = address => { opened.Add(address); return true; };
        // asked counts every request. While choose is still null the stub hands null back, and the
        // first web click below expects nothing to open.
        SidekickWindow.ChooseHook = () => { asked++; return choose!; };

        try
        {
            // Motion must be on because later checks compare ActiveMotion against names such as
            // drag-kick, gesture, blink and glance.
            app.State.ReducedMotion = false;
            // The run starts with no windows and no saved sidekicks, so every Window lookup later
            // finds only what this run showed.
            host.CloseAll();
            app.State.Sidekicks.Clear();
            app.State.SidekicksIntroduced = true;    // no first dialog putting one straight away

            // For each sidekick, the poses, click frames, dance frames, emotions and closed-eye
            // pictures are counted under the folder each one names.
            var made = DesktopSidekicks.All.Select(k => (k.Id,
                Poses: pictureCount(k.Id, "normal"), ClickFrames: pictureCount(k.Id, "click/" + k.Click),
                DanceFrames: pictureCount(k.Id, "dance/" + k.Dance), Emotions: pictureCount(k.Id, "emotion"),
                ClosedEyes: pictureCount(k.Id, "face"))).ToList();
            // ClosedEyes must be 1 exactly where FaceMotion is true and 0 elsewhere. The detail names
            // sidekicks whose first four counts are off, for example "email 5/3/6/10/1" for a
            // missing click frame.
            check("all sixteen sidekicks have their art: five poses, a four-frame click, a six-frame dance "
                + "and ten emotions each, and the Email and Files sidekicks a closed-eye picture",
                made.Count is 16 && made.All(a => a.Poses is 5 && a.ClickFrames is 4 && a.DanceFrames is 6 && a.Emotions is 10
                    && a.ClosedEyes == (DesktopSidekicks.FaceMotion(a.Id) ? 1 : 0)),
                String.Join("; ", made.Where(a => a.Poses is not 5 || a.ClickFrames is not 4 || a.DanceFrames is not 6 || a.Emotions is not 10)
                    .Select(a => $"{a.Id} {a.Poses}/{a.ClickFrames}/{a.DanceFrames}/{a.Emotions}/{a.ClosedEyes}")));

            // This run gets its own dock.
            app.SetDockDesign("torq-companion", false);
            app.SetDockEnabled(true);
            // The longer wait gives the new dock time to finish appearing before any sidekick is
            // placed on it.
            await awaitSettled(1.5);

            // The first two stand on the dock.
            var dock = app.Dock;
            // Both sidekicks are shown with onDock false, yet the check below expects them on the
            // dock's floor because a dock is out.
            host.Show("email", restoring: false);
            host.Show("files", restoring: false);
            await awaitSettled(0.5);
            // The null-forgiving operator assumes Show made the window. A null would fail at first
            // use, and the finally still restores state.
            var email = host.Window("email")!;
            var files = host.Window("files")!;
            // The companions' feet are read once here. The dock is moved back before clear uses
            // them, so they still match.
            var feet = dock.SeatFeet();
            var detail = $"email {email.DockPoint}, files {files.DockPoint}, companions {string.Join(" ", feet)}";

            // parted needs both dock points and more than 65 units between them.
            bool parted = (email.DockPoint is { } ea && files.DockPoint is { } fa) && distanceBetween(ea, fa) > 65;
            save("230-sidekicks-on-dock", [.. new Window[] { dock, email, files }, .. dock.SeatWindows]);
            // The sidekick must shift by the same 30 the dock moved, within 0.6. For example, Left
            // 500 before must read between 529.4 and 530.6 after 0.2 seconds.
            double before = email.Left;
            dock.MoveBy(30, 0);                        // it follows the dock by hand, smoothly
            await awaitSettled(0.2);
            bool smooth = Math.Abs(email.Left - before - 30) < 0.6;
            // Moving the dock back keeps the feet and later positions consistent with what was
            // measured.
            dock.MoveBy(-30, 0);
            await awaitSettled(0.2);

            // On the dock's floor, clear of its companions and no wider than the dock allows.
            bool clear(SidekickWindow f)
            {
                // The sidekick must be visible, standing on this same dock object and have a dock
                // point.
                if (!f.IsVisible || f.DockedOn != dock || f.DockPoint is not { } at) return false;
                // The sidekick must be at least 40 units from every companion's foot.
                foreach (var foot in feet)
                    if (distanceBetween(at, foot) < 40) return false;
                // The width cap scales with the dock. At scale 1.2 the limit is 120, and 0.5 is
                // added for rounding.
                return f.Width <= 100 * dock.Scale + 0.5;
            }
            // The saved entry must also name the design the email sidekick stands on.
            check("added with a dock out, the Email and Files sidekicks stand on its floor clear of its "
                + "companion and of each other, at most 100 units wide, and go with the dock as it moves",
                clear(email) && clear(files) && parted && smooth
                    && app.State.Sidekicks["email"].DockDesign == "torq-companion",
                detail + $"; followed {smooth}");

            // Tucked, a sidekick goes with the dock; out again, it's back.
            dock.Tuck(TuckSide.Left);
            await awaitSettled(0.6);
            // Hidden means not visible and also marked Suspended, not merely off screen.
            bool hidden = !email.IsVisible && email.Suspended;
            dock.ToggleTuck();
            await awaitSettled(0.6);
            // app.Dock is read fresh rather than using the local dock variable.
            bool back = email.IsVisible && email.DockedOn == app.Dock;

            // Its design given to another dock, the sidekick waits hidden; the dock back, it returns on
            // its spot.
            app.SetDockDesign("robot-battle", false);
            // A design switch gets a 1.5 second wait, the same as enabling the dock.
            await awaitSettled(1.5);
            bool hiddenAway = !email.IsVisible && !files.IsVisible;
            // The web sidekick is shown while the battle design is out, so it belongs to that
            // dock.
            host.Show("web", restoring: false);
            await awaitSettled(0.4);
            var web = host.Window("web")!;
            bool stands = web.DockedOn == app.Dock && web.IsVisible;
            app.Dock.StartDuel();
            await awaitSettled(0.4);
            // web is checked while the dock is dueling.
            bool watches = !web.IsVisible;              // hidden while the dock fights
            app.Dock.EndDuel();
            await awaitSettled(0.6);
            bool watching = web.IsVisible && web.DockedOn == app.Dock;           // back, on its spot
            app.SetDockDesign("torq-companion", false);
            await awaitSettled(1.5);
            // dock is re-read so that later DockedOn comparisons use whatever dock this switch
            // left out.
            dock = app.Dock;
            // After the switch back, the web sidekick must now be the hidden one, since its dock
            // is away.
            bool returned = email.IsVisible && email.DockedOn == dock && !web.IsVisible;
            check("a tucked dock takes its sidekicks with it; another dock chosen, they wait hidden and "
                + "that dock gets its own (hidden in its battle); their dock back, they're back on their spots",
                hidden && back && hiddenAway && stands && watches && watching && returned,
                $"tucked {hidden}, back {back}, away {hiddenAway}, web on the battle dock {stands}, in battle "
                + $"hidden {watches}, after {watching}, returned {returned}");

            // Moved to the desktop, a sidekick keeps its own size and stands on no dock; another dock
            // chosen, it stays.
            email.MoveToDesktop();
            await awaitSettled(0.3);
            // The desktop width must be 130, within 0.5, and the saved placement must read
            // desktop.
            bool onDesktop = email.DockedOn is null && email.IsVisible
                && app.State.Sidekicks["email"].Placement == "desktop" && Math.Abs(email.Width - 130) < 0.5;
            app.SetDockDesign("robot-battle", false);
            await awaitSettled(1.5);
            // With another design out, the desktop sidekick must still be showing.
            bool stays = email.IsVisible;
            app.SetDockDesign("torq-companion", false);
            await awaitSettled(1.5);
            dock = app.Dock;
            // Dropped onto a dock's floor, a sidekick stands there and works; dropped off it, it stays on
            // the desktop at its own size, as Move to Desktop made it.
            email.BeginDrag();
            // The target is 300 across on the floor. On a battle design the height is 120,
            // otherwise the floor's middle.
            var spot = dock.Design.Floored(300, dock.Design.Battle ? 120 : dock.Design.Floor.MidY);
            // The floor point, 8 units right of the spot, is turned into the window origin from
            // the dock's position and scale and the sidekick's width, body and unit height.
            var put = DockDesign.ResidentOrigin(dock.Left, dock.Top, dock.Scale,
                (spot.Item1 + 8, spot.Item2), email.Width, email.Body, dock.Design.UnitHeight);
            email.Left = put.Item1;
            email.Top = put.Item2;
            email.FinishDrag();
            await awaitSettled(0.3);
            // The drop counts if the sidekick lands on this dock within 30 units of the aimed
            // point and its placement becomes auto.
            bool dropped = email.DockedOn == dock
                && email.DockPoint is { } d && distanceBetween(d, (spot.Item1 + 8, spot.Item2)) < 30
                && app.State.Sidekicks["email"].Placement == "auto";
            email.BeginDrag();
            // 400 left of and 300 above the dock is off its floor, so the sidekick should stay on
            // the desktop.
            email.Left = dock.Left - 400;
            email.Top = dock.Top - 300;
            email.FinishDrag();
            await awaitSettled(0.3);
            bool desktop = email.DockedOn is null && app.State.Sidekicks["email"].Placement == "desktop";
            check("Move to Desktop keeps a sidekick on the desktop at its own size, whatever dock is out; "
                + "dropped on a dock's floor it stands there, dropped elsewhere it stays on the desktop",
                onDesktop && stays && dropped && desktop,
                $"desktop {onDesktop}, stays {stays}, dropped {dropped} ({email.DockPoint}), off {desktop}");

            // Carried, a sidekick kicks its legs below the hip; let go, it settles to standing.
            email.HoldForTest(true);
            email.BeginDrag();
            // The kick motion must start at once on BeginDrag, and its frame must change within
            // 0.3 seconds.
            bool kicks = email.ActiveMotion == "drag-kick";
            int kickFrame = email.KickFrame;
            await awaitSettled(0.3);
            bool moves = email.KickFrame != kickFrame;
            // The cast assumes the shown picture is a BitmapSource. The pixel comparison also
            // assumes it has the same size as the normal frame.
            var shown = (BitmapSource)email.Shown!;
            var standingFrame = email.Frames("normal")[0];
            var shownPixels = pixelsOf(shown);
            var standingPixels = pixelsOf(standingFrame);
            int w = shown.PixelWidth;
            // The hip row is the sidekick's Hip fraction times the picture height. For example,
            // Hip 0.55 on 200 rows gives row 110.
            int hip = (int)(DesktopSidekicks.Find("email").Hip * shown.PixelHeight);
            int above = 0, below = 0;
            for (int y = 0; y < shown.PixelHeight; y++)
                for (int x = 0; x < w; x++)
                {
                    // Each pixel takes four bytes, and only the fourth byte is compared, with
                    // differences of 8 or less ignored.
                    int i = (y * w + x) * 4;
                    if (Math.Abs(shownPixels[i + 3] - standingPixels[i + 3]) <= 8) continue;
                    // The two rows just above the hip count as below, so small edge changes there
                    // don't fail the "nothing above the hip" rule.
                    if (y < hip - 2) above++; else below++;
                }
            save("231-sidekick-drag-kick", [email]);
            email.HoldForTest(false);
            email.FinishDrag();
            // settling is read straight after letting go, and stood is read 0.4 seconds later,
            // once the settle should have ended.
            bool settling = email.ActiveMotion == "drag-settle";
            await awaitSettled(0.4);
            bool stood = email.ActiveMotion == "none";
            // With reduced motion on, the same carry must leave ActiveMotion at none. The
            // preference is turned back off right after.
            app.State.ReducedMotion = true;
            email.HoldForTest(true);
            email.BeginDrag();
            bool still = email.ActiveMotion == "none";      // reduced motion leaves a carried sidekick still
            email.HoldForTest(false);
            email.FinishDrag();
            app.State.ReducedMotion = false;
            check("carried, a sidekick's legs kick round 24 frames (the body above the hip as drawn), and let "
                + "go they settle back; with reduced motion they don't",
                kicks && moves && above is 0 && below > 50 && settling && stood && still,
                $"kicking {kicks}, frames moved {moves}, changed pixels above the hip {above}, below {below}, "
                + $"settling {settling}, settled {stood}, reduced {still}");

            // A send pose, with a shortcut: the Email sidekick opens the mail app.
            await awaitSettled(0.3);
            email.Press();
            // A press must record mailto: and start the Email sidekick's own click reaction at the
            // same moment.
            bool sends = opened.LastOrDefault() == "mailto:" && email.ActiveMotion == "click/01-flap-peek";

            // The Files sidekick opens the Downloads folder.
            files.Press();
            string? folder = opened.LastOrDefault();
            // Only the folder name's end is compared, ignoring case, so any full Downloads path
            // passes.
            bool opensDownloads = folder is not null && folder.EndsWith("Downloads", StringComparison.OrdinalIgnoreCase);

            // The web sidekick, moved to the desktop, has none: a click asks, and what was chosen opens
            // next time.
            web.MoveToDesktop();
            // opens is the baseline count that the web clicks are measured against.
            int opens = opened.Count;

            choose = null;
            web.Press();
            // asked must be exactly 1, because the Email and Files presses had shortcuts and never
            // asked.
            bool offered = asked is 1 && opened.Count == opens;
            choose = "https://example.com/";
            web.Press();
            // The second press asks again and stores the choice, but nothing opens on that click.
            bool chosen = asked is 2 && opened.Count == opens;
            web.Press();                                  // with one chosen it opens, without asking
            bool opensNow = opened.LastOrDefault() == "https://example.com/";
            check("a click opens a sidekick's shortcut with its click reaction: the Email sidekick the mail "
                + "app, Files the Downloads folder; one with none asks, and opens what was chosen next time",
                sends && opensDownloads && offered && chosen && opensNow,
                $"opened {String.Join(", ", opened)}; asked {asked}");

            // Another shortcut type: Gmail, chosen from the menu, which then opens it when the sidekick is
            // clicked.
            email.FillMenuForTest();
            // The headers are read before Use Gmail is clicked, so the list shows the menu as
            // first filled.
            var menu = headersOf(email.Menu);
            // First throws if no item has this header, which ends the run through the finally.
            email.Menu.Items.OfType<MenuItem>().First(i => i.Header as string == "Use Gmail")
                .RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
            email.Press();
            bool gmails = opened.LastOrDefault() == "https://mail.google.com/mail/";
            // A size taken from the menu takes effect; on a dock a width is held to 100 units at the
            // dock's scale.
            email.ChangeSize(230);
            bool bigEmail = Math.Abs(email.Width - 230) < 0.5;
            email.ChangeSize(90);
            bool smallEmail = Math.Abs(email.Width - 90) < 0.5;
            email.ChangeSize(130);
            files.ChangeSize(230);
            // The Files sidekick is on the dock, so its width is the smaller of 230 and 100 times
            // the scale. At scale 1.5 that is 150.
            bool fitFiles = Math.Abs(files.Width - Math.Min(230, 100 * app.Dock.Scale)) < 0.5;
            // Both sidekicks are set back to 130 for the restart comparison later.
            files.ChangeSize(130);
            // Move to Dock is expected because the Email sidekick was last dropped on the desktop.
            check("a sidekick's menu: the Email sidekick's Use Gmail and Use Default Mail App, Change Shortcut, Move to Dock or Desktop, "
                + "Small, Medium and Large, Play a Dance, Animations and Hide; Use Gmail opens Gmail; sizes change (on a dock at most 100 units wide)",
                menu.SequenceEqual(["Use Gmail", "Use Default Mail App", "Change Shortcut…", "Move to Dock",
                    "Small", "Medium", "Large", "Play a Dance", "Animations", "Hide Sidekick"])
                    && gmails && bigEmail && smallEmail && fitFiles,
                $"{String.Join(", ", menu)}; gmail {gmails}, sizes {bigEmail}/{smallEmail}/{fitFiles}");

            // Live, the web sidekick plays its gesture, and the Email sidekick blinks and glances with its
            // own eyes.
            await awaitSettled(0.4);
            web.PerformGesture();
            bool wiggles = web.ActiveMotion == "gesture";
            await awaitSettled(1.2);
            var standing = pixelsOf(email.Frames("normal")[0]);
            email.Blink();
            // A blink counts only if the shown picture's pixels differ from the standing frame's.
            // A glance is tested the same way below.
            bool blinks = email.ActiveMotion == "blink" && email.Shown is BitmapSource blinked
                && !pixelsOf(blinked).SequenceEqual(standing);
            await awaitSettled(0.3);
            email.Glance(true);
            bool glances = email.ActiveMotion == "glance" && email.Shown is BitmapSource gazing
                && !pixelsOf(gazing).SequenceEqual(standing);
            await awaitSettled(0.3);
            save("232-sidekick-glance", [email]);
            await awaitSettled(0.6);
            // The menu is emptied before refilling so the click below goes to a freshly built
            // Animations item.
            email.Menu.Items.Clear();
            email.FillMenuForTest();
            email.Menu.Items.OfType<MenuItem>().First(i => i.Header as string == "Animations")
                .RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
            email.PerformGesture();                     // with Animations off it keeps still between times
            // The gesture call must leave the motion at none, and the saved Animations flag must
            // be off.
            bool keepsStill = email.ActiveMotion == "none" && !app.State.Sidekicks["email"].Animations;
            email.FillMenuForTest();
            email.Menu.Items.OfType<MenuItem>().First(i => i.Header as string == "Animations")     // and back on for what follows
                .RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
            check("between times a sidekick plays its authored gesture, and the Email sidekick blinks and "
                + "glances with its own eyes; with Animations off it keeps still",
                wiggles && blinks && glances && keepsStill,
                $"gesture {wiggles}, blink {blinks}, glance {glances}, still {keepsStill}");

            // Add Companions… from a companion on the dock lists the sidekicks too.
            var own = app.Dock.SeatWindows.First();
            app.ShowCompanionBrowser(own.AddChoices);
            await awaitSettled(1.2);
            var browser = app.CompanionBrowser!;
            var headings = browser.Headings.ToList();
            // Cards count as sidekicks when their shown name ends in " Sidekick".
            var sidekicks = browser.Shown.Where(n => n.EndsWith(" Sidekick", StringComparison.Ordinal)).ToList();
            // Button names come from their automation names, which combine the action and the
            // card.
            var buttons = browser.Buttons.Select(x => AutomationProperties.GetName(x)).Where(n => n.Contains("Sidekick")).ToList();

            // And filtering the packs to them lists only sidekicks.
            browser.PackFilter = "Sidekicks";
            await awaitSettled(0.6);
            save("233-browser-sidekicks", [browser]);
            // The filter goes back to All Packs before the Art card is chosen.
            browser.PackFilter = "All Packs";
            await awaitSettled(0.4);

            browser.Choose("Art Sidekick");             // one that is off: added
            await awaitSettled(0.4);
            // The pattern needs the window to exist and be visible. After the second choice it
            // must exist and be hidden.
            bool came = host.IsOn("art") && host.Window("art") is { IsVisible: true };

            browser.Choose("Art Sidekick");             // and one that is on: removed
            await awaitSettled(0.3);
            bool gone = !host.IsOn("art") && host.Window("art") is { IsVisible: false };

            browser.Close();
            // The button list was taken before Art was added, so Art still reads Add and Email
            // reads Remove.
            check("Add Companions… lists the sixteen sidekicks last, with Add Sidekick or Remove Sidekick by whether each is out; a card adds one and removes it again",
                headings.LastOrDefault() == "Sidekicks" && sidekicks.Count is 16
                    && buttons.Contains("Remove Sidekick: Email Sidekick") && buttons.Contains("Add Sidekick: Art Sidekick") && came && gone,
                $"{string.Join(", ", headings)}; {sidekicks.Count} sidekicks; added {came}, removed {gone}");

            // Hidden, a sidekick keeps its dock but is not shown; shown again and after a restart, each
            // is back where it stood.
            files.Menu.Items.Clear();
            files.FillMenuForTest();
            files.Menu.Items.OfType<MenuItem>().First(i => i.Header as string == "Hide Sidekick")
                .RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
            // Hiding drops the sidekick from the host but keeps its saved dock design.
            bool putAway = !files.IsVisible && !host.IsOn("files")
                && app.State.Sidekicks["files"].DockDesign != null;
            host.Show("files", restoring: true);
            await awaitSettled(0.3);
            // The email position and files dock point are recorded so the restart can be compared
            // against them.
            var emailSpot = (email.Left, email.Top);
            var filesPoint = files.DockPoint;
            // Closing every window and calling Start rebuilds the sidekicks from saved state
            // alone, as a restart would.
            host.CloseAll();
            host.Start();
            await awaitSettled(0.8);
            var emailAfter = host.Window("email");
            var filesAfter = host.Window("files");
            var webAfter = host.Window("web");
            // Email must come back within 0.6 of its spot, Files on the same dock point exactly,
            // and web still on the desktop where it was moved earlier.
            bool kept = emailAfter is { IsVisible: true } && Math.Abs(emailAfter.Left - emailSpot.Left) < 0.6 && Math.Abs(emailAfter.Top - emailSpot.Top) < 0.6
                && filesAfter is { IsVisible: true } && filesAfter.DockedOn == app.Dock && filesAfter.DockPoint == filesPoint
                && webAfter is { IsVisible: true } && webAfter.DockedOn is null;
            // The tray's Desktop Sidekicks entries are read as text, and the first must be the AI
            // Brain one.
            var tray = host.TrayMenu().DropDownItems.OfType<System.Windows.Forms.ToolStripItem>().Select(i => i.Text!).ToList();
            check("Hide Sidekick puts one away keeping its dock and shortcut; a restart brings each back where it was, on the desktop or on its dock; the tray's Desktop Sidekicks shows any of the sixteen",
                putAway && kept && tray.Count is 16 && tray[0] == "Show AI Brain Sidekick" && tray.Contains("Show Email Sidekick"),
                $"hidden {putAway}, restored {kept}; tray {tray.Count}");
        }
        finally
        {
            // The sidekicks put back as they were: the hooks let out, the run's sidekicks away and those
            // that were out restored, the design and the motion preference.
            SidekickWindow.OpenHook = null;
            // Both hooks are cleared first so nothing later opens into this run's counting lists.
            SidekickWindow.ChooseHook = null;
            // The run's windows are closed before the saved entries are put back.
            host.CloseAll();
            app.State.Sidekicks.Clear();
            foreach (var kv in saved)
                app.State.Sidekicks[kv.Key] = kv.Value;
            app.State.SidekicksIntroduced = introduced;
            app.State.ReducedMotion = reduced;
            host.Start();
            // The recorded design comes back last, with a wait so the next test starts from a
            // settled dock.
            app.SetDockDesign(design, false);
            await awaitSettled(1.2);
        }

        // A plain pause that gives the windows the given seconds to settle.
        static Task awaitSettled(double seconds) => Wait(seconds);
        // The PNG pictures in a sidekick's sub-folder; a missing folder counts 0.
        static int pictureCount(string id, string sub) => FrameCount(id, sub);
        static double distanceBetween((double X, double Y) a, (double X, double Y) b) => Distance(a, b);
        static byte[] pixelsOf(BitmapSource b) => Pixels(b);
        static List<string> headersOf(ContextMenu m) => Headers(m);
    }
}
