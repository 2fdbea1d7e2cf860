/*
 * Drives the dock through its two layers, in front of other windows and down on the desktop, and
 * reports each result to the caller's check delegate. It first records the user's dock members,
 * design, reduced-motion flag, pointer position and foreground window. It then forces a known
 * start and runs the front-layer cases: taskbar overlap, raising over the taskbar, tucking and a
 * real drag. Next it switches to the desktop layer behind a gray cover window and checks stacking
 * order, focus, drag, tuck, resize, skirmish and ability windows. Last it returns to front, works
 * the settings combo box, and the finally block puts the recorded state back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Forms = System.Windows.Forms;

namespace CompanionDock;

static partial class SelfTest
{
    /// <summary>
    /// check takes a description, a pass flag and a detail string for failures; save takes a label
    /// and a set of dock windows; output is the folder holding settings/settings.json.
    /// </summary>
    private static async Task DockLayer(App app, string output, Checker check, Action<string, Window[]> save)
    {
        DockSettings dockSettings = app.State.Dock;
        // ToArray copies each member list, so replacing the torq-companion entry later cannot
        // alter the baseline that the finally block writes back.
        var baseline = dockSettings.Members.ToDictionary(m => m.Key, m => m.Value.ToArray());
        string baseDesign = dockSettings.Design;
        bool reduced = app.State.ReducedMotion;

        // Everything this pass changes on screen goes back where it was when it's done — the
        // screenshots and logs stay behind either way.
        Native.Point pointer = Native.GetCursorPos(out Native.Point at) ? at : default;
        IntPtr frontBefore = Native.GetForegroundWindow();
        // restoreTo is where focus goes whenever the dock should lose it; if nothing or one of the
        // app's own windows was in front, it falls back to DesktopHost, so focus is never handed
        // back to a dock window.
        IntPtr restoreTo = frontBefore != IntPtr.Zero && !Native.IsOurs(frontBefore) ? frontBefore : Native.DesktopHost();
        string settingsFile = Path.Combine(output, "settings", "settings.json");
        // Declared outside try so finally can close the cover window however far the pass got.
        Window? cover = null;

        IntPtr Win(Window w) => Native.Handle(w);
        // Device-pixel screen bounds in DIPs at the given scale.
        Rect Dips(DpiScale s, System.Drawing.Rectangle r) =>
            new Rect(r.X / s.DpiScaleX, r.Y / s.DpiScaleY, r.Width / s.DpiScaleX, r.Height / s.DpiScaleY);
        string Names(IEnumerable<Window> windows) =>
            string.Join(", ", windows.Select(w => string.IsNullOrEmpty(w.Title) ? w.GetType().Name : w.Title));
        string Describe(Window w) => $"{(string.IsNullOrEmpty(w.Title) ? w.GetType().Name : w.Title)} {Where(w)}{(w.IsVisible ? "" : " hidden")}";
        DockArrowWindow Arrow(DockWindow d, TuckSide side) => d.ArrowFor(side);
        // The dock's shown windows, bottom to top in its own order.
        List<Window> Ours(DockWindow d) => d.Stack().Where(w => w.IsVisible).ToList();
        bool InFront(Window upper, Window lower) => Native.Above(Win(upper), Win(lower));
        // Each shown dock window lies above the one before it in the dock's order.
        bool InOrder(DockWindow d)
        {
            var ours = Ours(d);
            return ours.Zip(ours.Skip(1)).All(p => InFront(p.Second, p.First));
        }
        // Brings the dock out if tucked and back to its usual place, clear of the taskbar.
        void Settle(DockWindow d)
        {
            if (d.IsTucked) d.ToggleTuck();
            d.ResetPosition();
        }
        // A device-pixel point on the dock's platform where a press reaches the dock itself and
        // starts a move (not a toy, the menu, the edge-hide target or the spring); null if none.
        (int X, int Y)? GrabPoint(DockWindow d)
        {
            var offset = d.Offset;
            for (double y = d.Design.UnitHeight - 4; y > 2; y -= 4)
                for (double x = 4; x < DockDesign.Units - 2; x += 4)
                {
                    if (d.Design.HitRegion(x, y, offset, d.ActiveLatch) != DockRegion.Platform
                        || d.Design.IsEdgeHideTarget(x, y, offset, d.ActiveLatch) || d.Design.CanGrabSpring(x, y, offset, d.ActiveLatch)) continue;
                    var p = d.PointToScreen(new Point(x * d.Scale, (d.Design.UnitHeight - y) * d.Scale));
                    (int X, int Y) spot = ((int)Math.Round(p.X), (int)Math.Round(p.Y));
                    if (Native.TopWindowAt(spot.X, spot.Y) == Win(d)) return spot;
                }
            return null;
        }
        // A real pointer drag of the dock's art by dx, dy DIPs: move, press, ten hops, release.
        // Wanted is the asked distance and moved how far the dock went along that direction.
        async Task<(bool Dragged, double Wanted, double Moved, string Detail)> Drag(DockWindow d, double dx, double dy)
        {
            double wanted = Math.Sqrt(dx * dx + dy * dy);
            if (GrabPoint(d) is not { } grip) return (false, wanted, 0, "no spot on the dock's art to grab");
            var scale = VisualTreeHelper.GetDpi(d);
            double left = d.Left, top = d.Top;
            bool sent = Native.PointerTo(grip.X, grip.Y);
            await Wait(0.15);
            sent &= Native.PointerButton(true);
            await Wait(0.15);
            for (int hop = 1; hop <= 10; hop++)
            {
                sent &= Native.PointerTo(grip.X + (int)Math.Round(dx * scale.DpiScaleX * hop / 10), grip.Y + (int)Math.Round(dy * scale.DpiScaleY * hop / 10));
                await Wait(0.04);
            }
            await Wait(0.15);
            sent &= Native.PointerButton(false);
            await Wait(0.5);
            double mx = d.Left - left, my = d.Top - top;
            double moved = wanted == 0 ? Math.Sqrt(mx * mx + my * my) : (mx * dx + my * dy) / wanted;
            return (sent, wanted, moved, $"pressed at {grip.X},{grip.Y} px, input {(sent ? "sent" : "refused")}, dock moved {mx:F0},{my:F0}");
        }

        try
        {
            // Reduced motion off, this design and an enabled dock give every run the same starting
            // point; the user's values come back in finally.
            app.State.ReducedMotion = false;
            app.SetDockDesign("torq-companion", archived: false);
            app.SetDockEnabled(true);
            await Wait(1.2); // first artwork in

            // Later checks need a visible companion that isn't seated on the dock. If there is
            // none, the Astra profile is enabled and the set rebuilt; First throws if no Astra
            // profile exists.
            if (!app.Companions.Any(c => c.Dock == null && c.IsVisible))
            {
                app.State.Companions.First(p => p.Name == "Astra").Enabled = true;
                app.RebuildCompanions();
                await Wait(1.2);
            }
            DockWindow dw = app.Dock!;
            CompanionWindow torq = dw.SeatWindows.First();
            IReadOnlyList<CompanionWindow> all = app.Companions;
            // desktopCompanion is whichever visible undocked companion comes first; First throws if the
            // rebuild still left none.
            CompanionWindow desktopCompanion = all.First(c => c.Dock == null && c.IsVisible);

            var dpi = VisualTreeHelper.GetDpi(dw);
            Forms.Screen monitor = Forms.Screen.FromHandle(Win(dw));
            // Screen bounds come in device pixels and are converted with the dock's DPI, so they
            // can be compared with WPF Left, Top and ActualHeight.
            Rect screen = Dips(dpi, monitor.Bounds), work = Dips(dpi, monitor.WorkingArea);
            IntPtr bar = Native.Taskbars().FirstOrDefault(t => Forms.Screen.FromHandle(t).DeviceName == monitor.DeviceName);
            // True only for a taskbar at the bottom: a 1080-high screen with work area ending at
            // 1032 passes, while a side or top taskbar leaves the bottoms equal, skips the taskbar
            // block and fails the next check with its note.
            bool barBelow = bar != IntPtr.Zero && work.Bottom < screen.Bottom - 1;

            check("a new install's dock layer is in front: the dock, Torq, its toys, effects and arrows and the companion out on the desktop are always-on-top windows, as before",
                app.State.Layer == Layer.Front && Layering.Front && Layering.Hooked && Layering.Windows().All(Native.IsTopmost) && Native.IsTopmost(desktopCompanion),
                $"layer {app.State.Layer}, hooked {Layering.Hooked}; not topmost: {Names(Layering.Windows().Where(w => !Native.IsTopmost(w)))}");
            Settle(dw);
            await Wait(0.2);

            Box art = dw.ArtBox();
            // Shifts the dock by the gap between the art's bottom and 10 DIPs above the screen
            // bottom: art ending at 700 on a 1080 screen moves down 370. The art box is re-read
            // afterwards because the old one is a snapshot.
            dw.MoveBy(0, screen.Bottom - 10 - art.MaxY);
            await Wait(0.4);
            art = dw.ArtBox();
            // Up arrow, down arrow and resizer; each must end within 1 DIP of the screen bottom.
            Window[] row = new Window[] { Arrow(dw, TuckSide.Top), Arrow(dw, TuckSide.Bottom), dw.Resizer };
            check("in front the dock can lie over the taskbar, and its up, down and resize row stays with it on the screen, over the taskbar too",
                barBelow && art.MaxY > work.Bottom + 5 && Near(art.MaxY, screen.Bottom - 10, 1) && row.All(w => w.IsVisible && w.Top + w.ActualHeight <= screen.Bottom + 1),
                !barBelow ? "no taskbar at the bottom of this screen"
                    : $"art bottom {art.MaxY:F0}, taskbar {work.Bottom:F0}–{screen.Bottom:F0}; row {string.Join(", ", row.Select(Describe))}");

            if (barBelow)
            {
                // The taskbar is pushed to the top first so the dock starts covered;
                // RaiseOverTaskbars must then report at least as many raised windows as the dock
                // owns, all above the bar and in order.
                Native.RaiseTopmost(bar);
                bool covered = Native.Above(bar, Win(dw));
                int rose = Layering.RaiseOverTaskbars(false);
                check("when the taskbar rises over the dock (as when it's used), the dock, Torq, its effects and arrows rise back over it whole, in their order",
                    covered && rose >= Ours(dw).Count && Ours(dw).All(w => Native.Above(Win(w), bar)) && InOrder(dw),
                    $"covered at first {covered}; {rose} rose; still under the taskbar: {Names(Ours(dw).Where(w => !Native.Above(Win(w), bar)))}");
                save("170-dock-over-taskbar", Ours(dw).ToArray());
                Settle(dw);
                await Wait(0.3);

                // Same raise again after Settle; this time the taskbar must stay above both the
                // dock and Torq.
                Native.RaiseTopmost(bar);
                Layering.RaiseOverTaskbars(false);
                check("a dock clear of the taskbar doesn't rise when the taskbar does", Native.Above(bar, Win(dw)) && Native.Above(bar, Win(torq)), "");
                Settle(dw);
                await Wait(0.2);

                // The bottom arrow tucks the dock; the raise only runs if a strip appeared. In
                // front, the strip's bottom must meet the screen bottom within 0.7 DIP, not the
                // work area.
                Arrow(dw, TuckSide.Bottom).Invoke();
                await Wait(0.4);
                EdgeHandleWindow? strip = dw.Handle;
                if (strip != null)
                {
                    Native.RaiseTopmost(bar);
                    Layering.RaiseOverTaskbars(false);
                }
                check("hidden at the bottom in front, its strip sits at the screen's very bottom, over the taskbar, and stays in front of it",
                    strip is { IsVisible: true } s && Near(s.Top + s.ActualHeight, screen.Bottom, 0.7) && Native.IsTopmost(s) && Native.Above(Win(s), bar),
                    strip == null ? "no strip" : $"strip {Describe(strip)}, screen bottom {screen.Bottom:F0}");
                // Untucks before the drag case.
                dw.ToggleTuck();
                await Wait(0.4);
                Settle(dw);
                await Wait(0.2);

                double topBefore = dw.Top;
                // The drag asks for the distance that puts the art 10 DIPs above the screen
                // bottom. It passes when moved is within 3 DIPs of wanted and the art ends past
                // the work area; whether our window took focus only goes into the detail.
                var (dragged, wanted, moved, detail) = await Drag(dw, 0, screen.Bottom - 10 - dw.ArtBox().MaxY);
                bool overBar = dw.ArtBox().MaxY > work.Bottom + 1;
                bool clickedFront = Native.IsOurs(Native.GetForegroundWindow());
                check("a real drag of the dock's art down onto the taskbar takes the dock as far as the pointer went, so it lies over the taskbar",
                    (dragged && Near(moved, wanted, 3)) & overBar,
                    $"{detail}; wanted {wanted:F0} DIPs, moved {moved:F0} (top {topBefore:F0} → {dw.Top:F0}); over the taskbar {overBar}; clicked dock in front {clickedFront}");
            }
            Settle(dw);
            await Wait(0.3);

            // A gray tool window 30 DIPs larger than the dock on every side, not activated and
            // kept off the taskbar. It is the "other window" every InFront comparison on the
            // desktop layer is measured against.
            cover = new Window
            {
                Title = "Layer test window",
                WindowStyle = WindowStyle.ToolWindow,
                ShowInTaskbar = false,
                ShowActivated = false,
                Background = Brushes.SlateGray,
                Left = dw.Left - 30,
                Top = dw.Top - 30,
                Width = dw.Width + 60,
                Height = dw.Height + 60,
            };
            cover.Show();
            await Wait(0.3);
            app.SetLayer(Layer.Desktop);
            await Wait(0.5);
            // Focus goes back to the user's window so the dock isn't the active window when its
            // order is read.
            Layering.Foreground(restoreTo);
            await Wait(0.3);

            List<Window> layered = Layering.Windows();
            IntPtr desktopHost = Native.DesktopHost();
            check("Settings › Dock layer › On the desktop is saved, and the dock, Torq, its toys, effects and arrows and the companion on the desktop become ordinary windows",
                app.State.Layer == Layer.Desktop && File.ReadAllText(settingsFile).Contains("\"Layer\": 1") && layered.All(w => !Native.IsTopmost(w)) && layered.Contains(desktopCompanion),
                "still topmost: " + Names(layered.Where(Native.IsTopmost)));
            // With no taskbar found on this monitor, the taskbar part of the condition is skipped.
            check("with another window in front, they all sit behind it (a test window here) and the taskbar, just above the desktop's icons, in the dock's own order",
                layered.All(w => InFront(cover, w) && Native.Above(Win(w), desktopHost)) && (bar == IntPtr.Zero || Native.Above(bar, Win(dw))) && InOrder(dw),
                $"in front of the test window: {Names(layered.Where(w => InFront(w, cover)))}; below the desktop: {Names(layered.Where(w => !Native.Above(Win(w), desktopHost)))}; desktop {Native.ClassName(desktopHost)}");

            // Pushes the dock up and gives it focus, the way the check's description treats a
            // click; InUse must be true now and false once restoreTo has focus again.
            Native.ToTop(dw);
            Layering.Foreground(Win(dw));
            await Wait(0.2);
            check("clicking the dock brings it forward, with Torq, its toys and arrows in their order, while the companion out on the desktop stays behind",
                Layering.InUse && Ours(dw).All(w => InFront(w, cover)) && InOrder(dw) && InFront(cover, desktopCompanion),
                "behind the test window: " + Names(Ours(dw).Where(w => InFront(cover, w))));
            Layering.Foreground(restoreTo);
            await Wait(0.2);
            check("when another window comes in front, the dock goes back behind it, in its order",
                !Layering.InUse && Ours(dw).All(w => InFront(cover, w)) && InOrder(dw),
                "in front: " + Names(Ours(dw).Where(w => InFront(w, cover))));

            (double X, double Y)[] spots =
            {
                (dw.Left, dw.Top),
                (work.Left + 20, work.Bottom - 20 - dw.Height),
                (work.Right - 20 - dw.Width, work.Bottom - 20 - dw.Height),
                (work.Left + 20, work.Top + 60),
                (work.Right - 20 - dw.Width, work.Top + 60),
            };
            foreach (var (x, y) in spots)
            {
                dw.MoveBy(x - dw.Left, y - dw.Top);
                await Wait(0.2);
                Native.ToTop(dw);
                Layering.Foreground(Win(dw));
                await Wait(0.2);
                if (GrabPoint(dw).HasValue) break;
            }
            // forward and oursInFront are read right after the drag, before focus is given away;
            // back then polls for up to 2 until every dock window is behind the cover again.
            var (grabbed, asked, went, dragNote) = await Drag(dw, -60, -40);
            bool forward = Ours(dw).All(w => InFront(w, cover)) && Layering.InUse;
            bool oursInFront = Native.IsOurs(Native.GetForegroundWindow());
            Native.SetForegroundWindow(restoreTo);
            bool back = await Wait(() => Ours(dw).All(w => InFront(cover, w)), 2);
            check("on the desktop a real drag of the dock's art moves it and keeps it forward while it's used; once another window is in front again it goes back behind",
                (grabbed && Near(went, asked, 3)) & forward & oursInFront & back && InOrder(dw),
                $"{dragNote}; wanted {asked:F0} DIPs, moved {went:F0}; forward {forward}, ours in front {oursInFront}, back {back}");
            // Puts the dock back before the tuck case so the strip lands at its usual place.
            dw.ResetPosition();
            await Wait(0.2);

            Layering.Foreground(restoreTo);
            Arrow(dw, TuckSide.Bottom).Invoke();
            await Wait(0.4);
            EdgeHandleWindow? handle = dw.Handle;
            Layering.Foreground(restoreTo);
            await Wait(0.2);
            // On the desktop layer the strip's bottom must meet the work area's bottom, the
            // taskbar's top, rather than the screen bottom as in front.
            check("hidden at the bottom on the desktop layer, the strip sits on the taskbar's top, an ordinary window behind other windows",
                handle is { IsVisible: true } h && Near(h.Top + h.ActualHeight, work.Bottom, 0.7) && !Native.IsTopmost(h) && InFront(cover, h),
                handle == null ? "no strip" : $"strip {Describe(handle)}, work area bottom {work.Bottom:F0}");
            dw.ToggleTuck();
            await Wait(0.4);
            Layering.Foreground(restoreTo);
            await Wait(0.2);
            check("brought back, the dock is where it was, still behind, in its order",
                dw.IsVisible && !dw.IsTucked && Ours(dw).All(w => InFront(cover, w)) && InOrder(dw),
                "in front: " + Names(Ours(dw).Where(w => InFront(w, cover))));

            double width = dw.Width;
            // The preview's order is read while the resize is open, between BeginResize and
            // ResizeDrag; it must sit above the dock but below the resizer and every arrow.
            dw.BeginResize();
            DockResizePreview? preview = app.Windows.OfType<DockResizePreview>().FirstOrDefault();
            bool picture = preview != null && !Native.IsTopmost(preview) && InFront(preview, dw) && InFront(dw.Resizer, preview) && dw.Arrows.All(a => InFront(a, preview));
            dw.ResizeDrag(40);
            dw.EndResize();
            await Wait(0.3);
            // A 40 DIP drag must widen the dock by 40 within 0.6; SetWidth then restores the old
            // width.
            bool resized = Near(dw.Width, width + 40, 0.6);
            dw.SetWidth(width);
            await Wait(0.2);
            Layering.Foreground(restoreTo);
            await Wait(0.2);
            check("on the desktop the resize picture is an ordinary window above the dock and below its arrows, and letting go resizes the dock",
                picture & resized && Ours(dw).All(w => InFront(cover, w)),
                $"picture {picture}, resized {resized}");

            // Seating Comet beside Torq gives the skirmish two fighters; the baseline copy undoes
            // this in finally. The effects window must be above Torq and every seat window.
            dockSettings.Members["torq-companion"] = new[] { "Torq", "Comet" };
            dw.Acquire();
            await Wait(1.2);
            Layering.Foreground(restoreTo);
            await Wait(0.2);
            dw.StartSkirmish();
            bool started = await Wait(() => dw.Skirmish != null, 1.5);
            await Wait(1.5);
            bool behind = dw.Skirmish != null && Ours(dw).All(w => InFront(cover, w)) && InFront(dw.Effects, torq) && dw.SeatWindows.All(c => InFront(dw.Effects, c));
            check("a skirmish on the desktop layer runs with its fighters and effects in the dock's order, behind other windows",
                started & behind,
                $"started {started}; in front: {Names(Ours(dw).Where(w => InFront(w, cover)))}; topmost: {Names(Ours(dw).Where(Native.IsTopmost))}");
            dw.EndSkirmish();
            await Wait(0.5);

            // The DIP centre is scaled to pixels, as the integer ability coordinates use: Left 100
            // and Width 80 at scale 1.5 give x 210, and the target lies 40 to the right.
            var centre = new Point((desktopCompanion.Left + desktopCompanion.Width / 2) * dpi.DpiScaleX, (desktopCompanion.Top + desktopCompanion.Height / 2) * dpi.DpiScaleY);
            bool played = app.PlayAbility(desktopCompanion, (int)centre.X + 40, (int)centre.Y);
            await Wait(0.15);
            AbilityWindow? flight = app.EffectWindows.OfType<AbilityWindow>().FirstOrDefault();
            check("a companion's double-click flight opens in the desktop layer too, behind other windows",
                played && flight != null && !Native.IsTopmost(flight) && InFront(cover, flight),
                $"played {played}, window {flight != null}");
            // Lets the flight finish before the layer changes back.
            await Wait(1.5);

            app.SetLayer(Layer.Front);
            await Wait(0.5);
            // The saved file must now contain the literal text "Layer": 0, and desktopCompanion must be above
            // the cover again.
            check("back in front, the dock, what's on it and the companion on the desktop are always-on-top again, over other windows, and that's saved",
                app.State.Layer == Layer.Front && Layering.Windows().All(Native.IsTopmost) && Ours(dw).All(w => InFront(w, cover)) && InFront(desktopCompanion, cover) && InOrder(dw)
                    && File.ReadAllText(settingsFile).Contains("\"Layer\": 0"),
                "not topmost: " + Names(Layering.Windows().Where(w => !Native.IsTopmost(w))));

            app.ShowSettings(null);
            await Wait(0.8);
            SettingsWindow settings = app.Windows.OfType<SettingsWindow>().First();
            ComboBox chooser = settings.LayerChooserForTest;
            List<ComboBoxItem> items = chooser.Items.OfType<ComboBoxItem>().ToList();
            // Items carry their Layer in Tag; selecting one must change State.Layer and the dock's
            // topmost flag within 0.3. The (Layer) cast throws if an item's tag isn't a Layer.
            bool showedFront = (chooser.SelectedItem as ComboBoxItem)?.Tag is Layer.Front;
            chooser.SelectedItem = items.First(i => (Layer)i.Tag == Layer.Desktop);
            await Wait(0.3);
            bool picked = app.State.Layer == Layer.Desktop && !Native.IsTopmost(dw);
            chooser.SelectedItem = items.First(i => (Layer)i.Tag == Layer.Front);
            await Wait(0.3);
            bool returned = app.State.Layer == Layer.Front && Native.IsTopmost(dw);
            check("Settings › Companion Dock › Dock layer offers In front of windows and On the desktop, shows the current one, and switches it",
                items.Select(i => i.Content as string).SequenceEqual(new[] { "In front of windows", "On the desktop" }) & showedFront & picked & returned
                    && AutomationProperties.GetName(chooser) == "Dock layer",
                $"items {string.Join(", ", items.Select(i => i.Content))}; showed in front {showedFront}, picked {picked}, back {returned}");
            settings.Close();

            // An empty JSON object must come back as Front, so files without the property open in
            // front.
            check("a settings file from before (no layer) opens in front; one saved on the desktop opens there",
                JsonSerializer.Deserialize<Settings>("{}")!.Layer == Layer.Front && JsonSerializer.Deserialize<Settings>("{\"Layer\":1}")!.Layer == Layer.Desktop,
                "");
        }
        finally
        {
            // Restores in order: closes the cover, returns to front, puts the pointer back, and
            // hands focus back only if the user had a foreign window and one of ours now holds it.
            // It then restores reduced motion and ends any skirmish.
            cover?.Close();
            if (app.State.Layer != Layer.Front) app.SetLayer(Layer.Front);
            Native.PointerBack(pointer);
            if (frontBefore != IntPtr.Zero && !Native.IsOurs(frontBefore) && Native.IsOurs(Native.GetForegroundWindow()))
                Native.SetForegroundWindow(frontBefore);
            app.State.ReducedMotion = reduced;
            app.Dock?.EndSkirmish();
            // Clear first drops any key added during the pass before the baseline copies go back;
            // the user's design then comes back with notify on, and the dock is re-acquired and
            // reset.
            dockSettings.Members.Clear();
            foreach (var kv in baseline) dockSettings.Members[kv.Key] = kv.Value;
            app.SetDockDesign(baseDesign, archived: true);
            app.SetDockEnabled(true);
            app.Dock?.Acquire();
            app.Dock?.ResetPosition();
            await Wait(1.2);
        }
    }
}
