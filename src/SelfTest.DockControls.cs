/*
 * Runs an end-to-end check of the dock as one async sequence. It picks a design, centres the dock
 * in its screen's working area, then acts on it through moves, resize drags, arrow invokes,
 * simulated pointer clicks and drags, and tuck toggles, waiting briefly after each before passing
 * a description, a boolean and a detail string to check. Each step starts from where the previous
 * one left the dock, so the order matters: positions taken before a tuck are compared after it
 * returns, and later steps undo earlier moves with MoveBy, SetWidth or ResetPosition. Screenshots
 * go out through save, and a PNG glyph sheet is written to the output folder.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CompanionDock;

static partial class SelfTest
{
    // Centre the dock on its screen, then walk its arrows, its resize control and its tucks
    // at each edge, checking every step and saving pictures along the way.
    public static async Task DockControlsTour(App app, Checker check, Action<string, Window[]> save, string output)
    {
        // The design name chosen here is also the key for the saved width read after the resize
        // drag. The pause lets the dock settle before any geometry is read.
        app.SetDockDesign("torq-companion", false);
        await Wait(1.2);
        var dock = app.Dock;
        // First throws if the dock has no seat windows, so at least one must exist before the test
        // starts.
        var seat = dock.SeatWindows.First();
        // Screen reports device pixels and WPF positions are in DIPs, so every screen rectangle is
        // divided by this scale. At 150% a 1920-pixel-wide working area becomes 1280 DIPs.
        var dpi = VisualTreeHelper.GetDpi(dock);
        var screen = System.Windows.Forms.Screen.FromHandle(new System.Windows.Interop.WindowInteropHelper(dock).Handle);
        // The working area leaves out the taskbar and is the reference for centring, the
        // launcher's bounds and the restored height after a drop-tuck.
        var workArea = new Rect(screen.WorkingArea.Left / dpi.DpiScaleX, screen.WorkingArea.Top / dpi.DpiScaleY,
            screen.WorkingArea.Width / dpi.DpiScaleX, screen.WorkingArea.Height / dpi.DpiScaleY);
        // Full screen bounds, taskbar included: the lips at the top, the sides and the bottom are
        // measured against the screen's own edges.
        var full = new Rect(screen.Bounds.Left / dpi.DpiScaleX, screen.Bounds.Top / dpi.DpiScaleY,
            screen.Bounds.Width / dpi.DpiScaleX, screen.Bounds.Height / dpi.DpiScaleY);
        // Inclusive comparison within a tolerance, the same as Near.
        bool Eq(double a, double b, double tolerance) => Near(a, b, tolerance);
        // A window's WPF bounds in DIPs and its real bounds on the screen in device pixels, for
        // the detail strings.
        string Real(Window w)
        {
            var r = Native.Bounds(Native.Handle(w));
            return $"{Where(w)} (real {r.Left},{r.Top} {r.Right - r.Left}x{r.Bottom - r.Top} px)";
        }
        // The share of a lip picture's pixels that are art (alpha above 128), or 0 with no
        // picture.
        double ArtShare(BitmapSource? picture) => Lit(picture);
        // MoveBy takes a delta, so the target position minus the current one is passed. With a
        // working area from 0 to 1280, a dock width of 400 and a left of 100, the target left is
        // 440 and the delta is 340.
        dock.MoveBy(workArea.Left + (workArea.Width - dock.Width) / 2 - dock.Left,
            workArea.Top + (workArea.Height - dock.Height) / 2 - dock.Top);
        await Wait(0.3);
        // Shorthand so the per-side loop further down can fetch an arrow from a TuckSide value.
        DockArrowWindow arrow(TuckSide side) => dock.ArrowFor(side);
        var left = arrow(TuckSide.Left);
        var right = arrow(TuckSide.Right);
        var bottom = arrow(TuckSide.Bottom);
        var top = arrow(TuckSide.Top);
        // The title band's height in DIPs, scaled with the dock. The art must end at least this
        // far above the window's bottom.
        double inset = DockDesign.TitleBar.H * dock.Scale;
        var resize = dock.Resizer;
        // The measured art sits inside the window, clear of its empty margins and of the
        // title's band under it.
        Box artBox = dock.ArtBox();
        // Half-DIP slack absorbs rounding. The last clause needs a gap of more than 1 DIP on the
        // left, the right or under the art, so a box that just copies the window fails.
        check("the dock's visible art is measured inside its window, short of its empty margins " +
              "and the band under it",
            artBox.X >= dock.Left - .5 && artBox.MaxX <= dock.Left + dock.Width + .5 &&
            artBox.Y >= dock.Top - .5 && artBox.MaxY <= dock.Top + dock.Height - inset + .5 &&
            artBox.W > dock.Width * 0.6 && artBox.H > dock.Height * 0.5 &&
            (artBox.X > dock.Left + 1 || artBox.MaxX < dock.Left + dock.Width - 1 ||
             artBox.MaxY < dock.Top + dock.Height - inset - 1),
            $"dock {Real(dock)}; art {artBox.X:F0},{artBox.Y:F0} {artBox.W:F0}x{artBox.H:F0}");
        // The side arrows sit off the art's ends a little below the middle; the up and down
        // arrows and the resize control in a row just under the art, centred on it.
        check("four little arrows sit by the dock's art, off its left and right ends a little " +
              "below the middle, and the up and down arrows and the resize control in a row " +
              "just under it, not on it",
            dock.Arrows.All(a => a.IsVisible) && dock.Arrows.Count == 4 && resize.IsVisible &&
            Eq(left.Left + left.ActualWidth, artBox.X - 3, .6) &&
            Eq(right.Left, artBox.MaxX + 3, .6) &&
            Eq(left.Top + left.ActualHeight / 2, artBox.Y + artBox.H * .6, .6) &&
            Eq(top.Top, artBox.MaxY + 3, .6) && Eq(bottom.Top, top.Top, .6) && Eq(resize.Top, top.Top, .6) &&
            Eq(bottom.Left, top.Left + top.ActualWidth + 4, .6) &&
            Eq(resize.Left, bottom.Left + bottom.ActualWidth + 4, .6) &&
            Eq((top.Left + resize.Left + resize.ActualWidth) / 2, artBox.MidX, .6),
            $"art {artBox.X:F0},{artBox.Y:F0} {artBox.W:F0}x{artBox.H:F0}; left {Real(left)}, " +
            $"right {Real(right)}, up {Real(top)}, down {Real(bottom)}, resize {Real(resize)}");
        // An arbitrary shift. The arrows must keep their offsets from the new art box, not from
        // the old spot.
        dock.MoveBy(-37, 21);
        await Wait(0.2);
        Box movedArt = dock.ArtBox();
        check("they follow the dock as it moves",
            Eq(left.Left + left.ActualWidth, movedArt.X - 3, .6) &&
            Eq(bottom.Top, movedArt.MaxY + 3, .6) && Eq(resize.Left, bottom.Left + bottom.ActualWidth + 4, .6),
            $"dock {Real(dock)}; left {Real(left)}, bottom {Real(bottom)}, resize {Real(resize)}");
        // Width, left edge and bottom edge are recorded so the drag can be checked against a fixed
        // bottom-left corner.
        double w0 = dock.Width, left0 = dock.Left, bottom0 = dock.Top + dock.Height;
        // The check expects the width to grow by the sum of both offsets: 30 + 20 = 50 DIPs. Left
        // and bottom stay put, so the top moves up.
        resize.DragForTest(30, 20);
        await Wait(0.3);
        double w1 = dock.Width, left1 = dock.Left, bottom1 = dock.Top + dock.Height;
        // Read back under the design's name. A missing entry yields 0, which fails the comparison
        // with the new width.
        double w2 = app.State.Dock.Widths.GetValueOrDefault("torq-companion");
        check("dragging the resize control right and down grows the dock about its bottom-left corner, " +
              "saves the width, and the row follows",
            Eq(w1, w0 + 50, .6) && Eq(left1, left0, .6) && Eq(bottom1, bottom0, .6) && Eq(w2, w1, .6) &&
            !resize.Dragging && Eq(resize.Left, bottom.Left + bottom.ActualWidth + 4, .6) &&
            Eq(top.Top, dock.ArtBox().MaxY + 3, .6),
            $"before {(w0, left0, bottom0)}, after {(w1, left1, bottom1)}, saved {w2:F1}; resize {Real(resize)}, up {Real(top)}");
        // Restores the width before the preview test so the two resize checks start from the same
        // size.
        dock.SetWidth(w0);
        await Wait(0.2);
        // While the control is held only a picture of the dock scales; letting go resizes
        // the dock once.
        dock.BeginResize();
        // Taken right after BeginResize and before any drag step: in preview mode the real dock
        // and the seat are hidden by opacity zero.
        bool scaled = dock.Previewing && dock.Opacity == 0 && seat.Opacity == 0;
        double held = dock.Width;
        var steps = Stopwatch.StartNew();
        // Each call passes the total offset from the start, not an increment: 4, 8, … 120. The
        // final width is therefore expected to be held + 120.
        for (int grow = 1; grow <= 30; grow++) dock.ResizeDrag(grow * 4);
        // Average cost of one preview step in milliseconds. The check allows under 10.
        double perStep = steps.Elapsed.TotalMilliseconds / 30;
        // The real window's width must not change while only the preview scales.
        bool realKept = Eq(dock.Width, held, .01);
        // The resize is applied once, here, from the last preview offset.
        dock.EndResize();
        await Wait(0.3);
        check("while the resize control is held only a picture of the dock scales, each step " +
              "costing the app little; letting go resizes the dock and Torq once and shows them again",
            scaled && realKept && perStep < 10 &&
            !dock.Previewing && Eq(dock.Width, held + 120, .6) &&
            dock.Opacity == 1 && seat.Opacity == 1 && app.Windows.OfType<DockResizePreview>().All(w => !w.IsVisible),
            $"held {scaled}, real width kept {realKept}, {perStep:F1} ms a step; after: width {dock.Width:F0} " +
            $"(was {held:F0}), opacity {dock.Opacity}/{seat.Opacity}, previewing {dock.Previewing}");
        // Back to the width from before the preview so later positions do not depend on the 120
        // DIPs of growth.
        dock.SetWidth(held);
        await Wait(0.2);
        // Probes test spots 1 to 9. Every one must report plain Platform, with no other region
        // under the art.
        var regions = Enumerable.Range(1, 9).Select(s => dock.FindRegionForTest(s)).ToList();
        // The null-conditional leaves the name null when no peer is made, and null fails the name
        // comparison.
        var resizeName = UIElementAutomationPeer.CreatePeerForElement((UIElement)resize.Content)?.GetName();
        check("under the art is plain dock now (no Dock ▾ or corner resize spot), " +
              "and screen readers find the resize control by name",
            regions.All(r => r == DockRegion.Platform) && resizeName == "Resize dock" &&
            Equals(resize.ToolTip, "Drag to make the dock bigger or smaller"),
            $"regions {string.Join(",", regions.Distinct())}; name {resizeName}");
        // Peers follow the order of dock.Arrows. The check compares their names in that order with
        // TuckArrows.Sides mapped through TuckArrows.Name.
        var peers = dock.Arrows.Select(a => UIElementAutomationPeer.CreatePeerForElement((UIElement)a.Content)).ToList();
        check("screen readers find each arrow as a button with its name, which Invoke clicks",
            peers.All(p => p.GetAutomationControlType() == AutomationControlType.Button && p.GetPattern(PatternInterface.Invoke) != null) &&
            peers.Select(p => p.GetName()).SequenceEqual(TuckArrows.Sides.Select(TuckArrows.Name)),
            string.Join("; ", peers.Select(p => p.GetName())));
        // Looks up the submenu by its header text. A missing item leaves null, which the check
        // tests first.
        var dockMenu = dock.DockMenu().Items.OfType<MenuItem>()
            .FirstOrDefault(i => i.Header as string == "Hide Dock");
        check("the dock's menu offers the same under Hide Dock",
            dockMenu != null && dockMenu.Items.OfType<MenuItem>().Select(i => i.Header as string)
                .SequenceEqual(new[] { "At Left Edge", "At Right Edge", "At Top Edge", "At Bottom Edge" }) &&
            dockMenu.Items.OfType<MenuItem>().All(i => i.IsEnabled), "");
        // Saves the dock, the four arrows, the resize control and the seat together as one
        // screenshot.
        save("83-hide-arrows", [dock, left, right, top, bottom, resize, seat]);
        // At the top edge the dock leaves a thin lip of its art as wide as itself.
        var beforeTopTuck = (dock.Left, dock.Top);
        // The position from just before the tuck is what the lip's left edge and the restored dock
        // are compared against.
        top.Invoke();
        await Wait(0.4);
        // The lip window shown while tucked, or null when none was made.
        var tucked = dock.Handle;
        // The value is reported as the lip's share of art pixels and must exceed 0.3.
        double topLip = ArtShare(tucked?.Picture);
        check("the up arrow hides the dock, Torq and the arrows at the top of the screen, leaving a thin " +
              "lip of the art's bottom edge as wide as the dock, and no arrow",
            dock.IsTucked && dock.TuckedSide == TuckSide.Top && !dock.IsVisible && !seat.IsVisible &&
            dock.Arrows.All(a => !a.IsVisible) && !resize.IsVisible && tucked != null && tucked.IsVisible &&
            dock.StripShow == null && Eq(tucked.Top, full.Top, .7) && Eq(tucked.Left, beforeTopTuck.Left, .7) &&
            Eq(tucked.ActualWidth, dock.Width, .7) && Eq(tucked.ActualHeight, 24, .7) && topLip > 0.3,
            tucked == null ? "no lip" : $"lip {Real(tucked)}, screen top {full.Top:F0}, work area top {workArea.Top:F0}; {topLip:P0} of it is art");
        // An empty array is saved when there is no lip, so the save call still runs.
        save("84a-hidden-at-top", tucked == null ? [] : [tucked]);
        // Falls back to 0 without a lip; the slide check then fails through its own null test.
        double tuckedLeft = tucked?.Left ?? 0;
        // Offsets of 90 across and 40 down. Only the 90 may take effect, because the lip must stay
        // on the screen's top edge.
        dock.SlideTucked(90, 40);
        await Wait(0.1);
        // The lip goes where the pointer takes it, along its edge only, and a click brings
        // the dock back below it.
        bool slid = tucked != null && Eq(tucked.Left, tuckedLeft + 90, .7) && Eq(tucked.Top, full.Top, .7);
        // A click on the lip should restore the dock under it, 90 DIPs right of where it was
        // hidden.
        tucked?.Invoke(.5);
        await Wait(0.4);
        check("dragging the top lip slides it along the top only, and clicking it brings the dock back " +
              "below it with Torq and the arrows",
            slid && dock.IsVisible && !dock.IsTucked && seat.IsVisible && tucked != null && !tucked.IsVisible &&
            Eq(dock.Left, beforeTopTuck.Left + 90, .7) && Eq(dock.Top, beforeTopTuck.Top, .7) &&
            dock.Arrows.All(a => a.IsVisible) && dock.SeatWindows.Count(w => w.IsVisible) == 1,
            $"slid {slid}; dock {Real(dock)}, was {beforeTopTuck.Left:F0},{beforeTopTuck.Top:F0}");
        // Undoes the lip's 90-DIP slide so the bottom tests start from the original spot.
        dock.MoveBy(-90, 0);
        await Wait(0.2);
        // At the bottom edge the dock tucks partly, its top showing as a strip with Torq in it.
        var screenBox = new Box(full.X, full.Y, full.Width, full.Height);
        // The check requires this to equal Math.Max(100, 0.46 × height). A 300-DIP dock gives 138,
        // while a 200-DIP dock gives 92, which is raised to 100.
        double maxExposure = TuckArrows.MaxExposure(dock.Height, screenBox);
        // The dock's spot before the bottom tuck. Later restores add the strip's total slide to
        // it.
        var beforeBottomTuck = (dock.Left, dock.Top);
        bottom.Invoke();
        await Wait(0.5);
        var strip = dock.Handle;
        double lip = ArtShare(strip?.Picture);
        check("the bottom arrow tucks the dock partly: the dock, its toys and arrows hide, leaving " +
              "its top at the screen's very bottom, over the taskbar, straight below where it was " +
              "and as wide",
            dock.IsTucked && dock.TuckedSide == TuckSide.Bottom && !dock.BottomCollapsed &&
            !dock.IsVisible && dock.Arrows.All(a => !a.IsVisible) && !resize.IsVisible &&
            strip != null && strip.IsVisible && Eq(strip.Top + strip.ActualHeight, screenBox.MaxY, .7) &&
            Eq(strip.Left, beforeBottomTuck.Left, .7) && Eq(strip.ActualWidth, dock.Width, .7),
            strip == null ? "no strip" : $"strip {Real(strip)}, screen bottom {screenBox.MaxY:F0}, work area bottom {workArea.Bottom:F0}");
        // DPI is read again here. Expected picture sizes scale by it: 138 DIPs at a Y scale of 1.5
        // round to 207 pixel rows.
        var dpiNow = VisualTreeHelper.GetDpi(dock);
        double dpiScaleY = dpiNow.DpiScaleY;
        check("it opens as far as a fresh tuck goes (46% of the dock's height, at least 100 DIPs), " +
              "showing the dock's top at its own size, not shrunk",
            strip != null && Eq(strip.ActualHeight, maxExposure, .7) && maxExposure >= 100 &&
            Eq(maxExposure, Math.Max(100, dock.Height * 0.46), .01) &&
            strip.Picture is { } picture && Eq(picture.PixelHeight, Math.Round(maxExposure * dpiScaleY), 1) &&
            Eq(picture.PixelWidth, Math.Round(dock.Width * dpiNow.DpiScaleX), 2) && lip > 0.3,
            strip == null ? "" : $"strip {strip.ActualHeight:F1} DIPs (most {maxExposure:F1}); " +
                                 $"picture {strip.Picture?.PixelWidth}x{strip.Picture?.PixelHeight} px; {lip:P0} art");
        // Tops of the clipboard and mailbox toys, as offsets from the dock's top. At least one is
        // required for the head line.
        var toyTops = dock.Toys.Where(t => t.Kind is DockRegion.Clipboard or DockRegion.Mailbox)
            .Select(t => (dock.Design.UnitHeight - t.Rect.MaxY) * dock.Scale).ToList();
        // HeadLine gives an offset from the strip's art top; adding the strip's Top turns it into
        // a screen Y. It is 0 without a strip.
        double headLineY = strip == null ? 0 : strip.Top + TuckArrows.HeadLine(toyTops, dock.Height, strip.ArtTop);
        // Body.Y is a fraction of the seat's height, so it is scaled and then offset by the seat's
        // Top.
        double stripSeatY = seat.Top + seat.Body.Y * seat.Height; // his head, in screen terms
        check("Torq stays in it, shown and still animated, where he stands across the dock, his head " +
              "level with the mailbox and chest tops, drawn only within the strip",
            strip != null && seat.IsVisible && seat.InStrip && seat.StripClip is { } sp && Eq(sp.Y, strip.Top, .7) &&
            Eq(sp.H, strip.ActualHeight, .7) && Eq(stripSeatY, headLineY, .7) &&
            toyTops.Count > 0 && stripSeatY > strip.Top && stripSeatY < strip.Top + strip.ActualHeight &&
            seat.VisibleBody.MaxY <= strip.Top + strip.ActualHeight + .7 &&
            Eq(sp.X, strip.Left, .7) && Eq(sp.W, strip.ActualWidth, .7),
            $"Torq {Real(seat)}, head {stripSeatY:F1} (line {headLineY:F1}), {toyTops.Count} toy tops; visible body {seat.VisibleBody.Y:F0}–{seat.VisibleBody.MaxY:F0}");
        // The strip's own up and down arrows. StripShow must be null outside a bottom tuck, as the
        // top-edge check required.
        var up = dock.StripShow;
        var stripDown = dock.StripTuck;
        check("the strip's up and down arrows sit side by side in its middle, just above its bottom, " +
              "over Torq",
            strip != null && up != null && up.IsVisible && stripDown != null && stripDown.IsVisible &&
            Eq(up.Top + up.ActualHeight, strip.Top + strip.ActualHeight - 2, .7) &&
            Eq(stripDown.Top, up.Top, .7) &&
            Eq((up.Left + stripDown.Left + stripDown.ActualWidth) / 2, strip.Left + strip.ActualWidth / 2, .7) &&
            up.Left < stripDown.Left && Native.Above(up, seat) && Native.Above(stripDown, seat) &&
            Native.Above(seat, strip),
            up == null ? "no arrows" : $"up {Real(up)}, down {Real(stripDown)}; strip {Real(strip)}");
        // Saves only when a strip exists; otherwise an empty array.
        save("84-partly-tucked", strip == null ? [] : [strip, seat, up!, stripDown!]);
        // Torq is clickable and draggable where he shows: a real click opens his shortcuts,
        // and a real drag of him moves the tucked dock.
        double dpiScaleX = dpiNow.DpiScaleX;
        // The current pointer spot is kept so PointerBack can return it after the real drag. If it
        // cannot be read, a default point is used.
        Native.Point pointerBefore = Native.GetCursorPos(out var cursor) ? cursor : new Native.Point();
        var seen = seat.VisibleBody;
        (int x, int y) pressAt = ((int)Math.Round((seen.X + seen.W / 2) * dpiScaleX),
            (int)Math.Round((seen.Y + seen.H * .4) * dpiScaleY));
        // Confirms the seat is the topmost window under the press point, so the synthetic click
        // really lands on it. The point is in device pixels: centred across the visible body and
        // 40% down it.
        bool topWindow = Native.TopWindowAt(pressAt.x, pressAt.y) == Native.Handle(seat);
        // Move, pause, press, pause, release. The pauses give the app time to see hover and press
        // as separate events.
        Native.PointerTo(pressAt.x, pressAt.y);
        await Wait(0.15);
        Native.PointerButton(true);
        await Wait(0.08);
        Native.PointerButton(false);
        await Wait(0.6);
        var opened = app.Launcher;
        // The working area as a Box, the bounds the launcher must stay in.
        var workBox = new Box(workArea.X, workArea.Y, workArea.Width, workArea.Height);
        // The launcher must be open, belong to this seat and lie inside the working area, where 12
        // DIPs of each side may overhang and 1 DIP of slack is allowed.
        bool onSeat = opened is { Dismissed: false } l && l.Companion == seat &&
                      l.Left + 12 >= workBox.X - 1 && l.Top + 12 >= workBox.Y - 1 &&
                      l.Left + l.ActualWidth - 12 <= workBox.MaxX + 1 && l.Top + l.ActualHeight - 12 <= workBox.MaxY + 1;
        check("a real click on what shows of Torq opens his shortcuts, on the screen beside him, and " +
              "the dock stays partly tucked",
            topWindow && onSeat && dock.IsTucked && !dock.BottomCollapsed,
            $"pointer on Torq {topWindow}; launcher {(opened == null ? "none" : Real(opened))}, work area " +
            $"{workArea.Left:F0},{workArea.Top:F0} {workArea.Width:F0}x{workArea.Height:F0}");
        // Closed here so the drag check can require that no launcher is open.
        app.CloseLauncher();
        await Wait(0.3);
        // The strip's bounds before the drag. Without a strip this is a default Box and the check
        // fails on its null test.
        var stripBefore = strip?.Bounds ?? default;
        Native.PointerTo(pressAt.x, pressAt.y);
        await Wait(0.15);
        Native.PointerButton(true);
        await Wait(0.15);
        // Ten hops that reach 60 DIPs right and 30 DIPs down, converted to pixels. At a scale of
        // 1.5, hop 4 sits 36 pixels right and 18 down.
        for (int hop = 1; hop <= 10; hop++)
        {
            Native.PointerTo(pressAt.x + (int)Math.Round(60 * dpiScaleX * hop / 10), pressAt.y + (int)Math.Round(30 * dpiScaleY * hop / 10));
            await Wait(0.04);
        }
        await Wait(0.15);
        Native.PointerButton(false);
        await Wait(0.5);
        // Puts the pointer back where it was before the click test.
        Native.PointerBack(pointerBefore);
        // Expected: X up by 60 and height down by 30, with the bottom edge unchanged. Dragging
        // down against the screen's bottom shows less of the dock.
        var stripAfter = strip?.Bounds ?? default;
        check("a real drag of Torq moves the tucked dock instead: across along the bottom, and down " +
              "shows less of it; Torq stays in it and no shortcuts open",
            strip != null && Eq(stripAfter.X, stripBefore.X + 60, 1.5) && Eq(stripAfter.H, stripBefore.H - 30, 1.5) &&
            Eq(stripAfter.MaxY, stripBefore.MaxY, .7) &&
            seat.InStrip && dock.SeatWindows.Contains(seat) && app.Launcher == null &&
            dock.IsTucked && !dock.BottomCollapsed,
            $"strip {stripBefore.X:F0},{stripBefore.Y:F0} {stripBefore.W:F0}x{stripBefore.H:F0} → " +
            $"{stripAfter.X:F0},{stripAfter.Y:F0} {stripAfter.W:F0}x{stripAfter.H:F0}; launcher {app.Launcher != null}");
        // Pulled up past its widest exposure it stops there; the strip's down arrow then
        // tucks it completely, leaving only the up arrow.
        dock.AdjustTucked(0, -500);
        await Wait(0.1);
        // The strip's centre, recorded before the collapse. The lone up arrow must be centred
        // there afterwards.
        double stripMiddleX = strip == null ? 0 : strip.Left + strip.ActualWidth / 2;
        check("pulled up as far as it goes, it stops at the most a fresh tuck shows and never pops open",
            dock.IsTucked && strip != null && Eq(strip.ActualHeight, maxExposure, .7) && !dock.IsVisible,
            strip == null ? "" : Real(strip));
        // Collapses the strip fully. The check then expects a 36-DIP strip with no picture and no
        // seat in it.
        stripDown?.Invoke();
        await Wait(0.3);
        check("the strip's down arrow tucks the dock completely: nothing of it or Torq shows, and only " +
              "the up arrow stays, in the middle of where the strip was, at the bottom",
            dock.BottomCollapsed && strip != null && strip.Picture == null && Eq(strip.ActualHeight, 36, .7) &&
            !seat.IsVisible && !seat.InStrip && stripDown != null && !stripDown.IsVisible &&
            up != null && up.IsVisible && Eq(up.Left + up.ActualWidth / 2, stripMiddleX, .7) &&
            Eq(up.Top + up.ActualHeight, screenBox.MaxY - 2, .7),
            up == null ? "" : $"up arrow {Real(up)}; strip {Real(strip)}; Torq visible {seat.IsVisible}");
        // Only the up arrow is saved, because nothing else shows once fully tucked.
        save("84b-fully-tucked", up == null ? [] : [up]);
        // Dragged while fully tucked, the strip stays as far tucked as it was.
        dock.AdjustTucked(80, 0);
        await Wait(0.1);
        // After the 80-DIP drag, the up arrow's centre must move from stripMiddleX by exactly 80 while
        // the strip stays collapsed.
        bool draggedThin = dock.BottomCollapsed && up != null && Eq(up.Left + up.ActualWidth / 2, stripMiddleX + 80, .7);
        // Pulling up 50 from the collapsed 36-DIP strip should give a height of 36 + 50 = 86, with
        // the seat back in the strip.
        dock.AdjustTucked(0, -50);
        await Wait(0.2);
        check("fully tucked, dragging it across keeps it so; pulling it up shows it again, with Torq, " +
              "within the same limit",
            draggedThin && !dock.BottomCollapsed && strip != null && Eq(strip.ActualHeight, 86, .7) &&
            seat.IsVisible && seat.InStrip && (stripDown != null && stripDown.IsVisible),
            $"stayed fully tucked {draggedThin}; strip {(strip == null ? "" : Real(strip))}");
        // The up arrow brings it back whole, slid along with the strip by what it was moved,
        // the arrows and all, Torq unclipped where he stood.
        double slidX = (strip == null ? 0 : strip.Left) - beforeBottomTuck.Left;
        // The dock must come back at beforeBottomTuck shifted by slidX, which sums every horizontal
        // strip move since the bottom tuck: the drag of the seat plus the 80-DIP drag.
        up?.Invoke();
        await Wait(0.4);
        check("the strip's up arrow brings the dock back whole, slid along with the strip, with Torq on " +
              "his spot unclipped and the arrows",
            dock.IsVisible && !dock.IsTucked && seat.IsVisible && !seat.InStrip && dock.StripShow == null &&
            strip != null && !strip.IsVisible && Eq(dock.Left, beforeBottomTuck.Left + slidX, .7) &&
            Eq(dock.Top, beforeBottomTuck.Top, .7) && dock.Arrows.All(a => a.IsVisible) &&
            Eq(left.Left + left.ActualWidth, dock.ArtBox().X - 3, .6),
            $"dock {Real(dock)}, was {beforeBottomTuck.Left:F0},{beforeBottomTuck.Top:F0}, slid {slidX:F0}");
        // A fresh bottom tuck after a shallow one opens as far as it goes again.
        dock.MoveBy(-slidX, 0);
        // Tucks fully open, lowers it 70 DIPs to a shallow depth, restores it, then tucks again.
        // The new strip must open to maxExposure again, not to the shallow depth.
        await Wait(0.2);
        bottom.Invoke();
        await Wait(0.3);
        dock.AdjustTucked(0, 70);
        dock.ToggleTuck();
        await Wait(0.3);
        bottom.Invoke();
        await Wait(0.3);
        var widerStrip = dock.Handle;
        check("a fresh bottom tuck after a shallow one opens as far as it goes again, not at the " +
              "shallower depth",
            widerStrip != null && Eq(widerStrip.ActualHeight, maxExposure, .7) && !dock.BottomCollapsed,
            widerStrip == null ? "" : Real(widerStrip));
        // Untucks so the drop test can position the dock by hand.
        dock.ToggleTuck();
        await Wait(0.3);
        // The art box at this spot, used to turn a wanted art top into a MoveBy delta.
        var atBottom = dock.ArtBox();
        // Places the art's top 0.7 × maxExposure above the screen's bottom. With maxExposure at
        // 138 that is 96.6 DIPs, less than a fresh tuck shows, so a drop there should tuck.
        dock.MoveBy(0, screenBox.MaxY - maxExposure * 0.7 - atBottom.Y);
        await Wait(0.2);
        // Returns whether dropping here caused a tuck. The check needs true and a strip at full
        // exposure.
        bool tuckedFromDrop = dock.TuckFromDrop();
        await Wait(0.3);
        var dropStrip = dock.Handle;
        check("a dock put down partly below the screen's bottom tucks there partly, as far as a " +
              "fresh tuck goes, with Torq in it",
            tuckedFromDrop && dock.IsTucked && dock.TuckedSide == TuckSide.Bottom && dropStrip != null &&
            Eq(dropStrip.ActualHeight, maxExposure, .7) && seat.InStrip,
            dropStrip == null ? "no strip" : Real(dropStrip));
        // Coming out of a drop-tuck, the dock is expected 20 DIPs above the working area's bottom,
        // not at its drop spot.
        dock.ToggleTuck();
        await Wait(0.4);
        check("brought back, it stands just above the taskbar, 20 DIPs up as at first run",
            dock.IsVisible && !dock.IsTucked && Eq(dock.Top + dock.Height, workArea.Bottom - 20, .7) && !seat.InStrip,
            $"dock {Real(dock)}, work area bottom {workArea.Bottom:F0}");
        // But one dropped lower shows more than any tuck, and so stays where it was put.
        var afterRelease = dock.ArtBox();
        // Art top 1.5 × maxExposure above the bottom, 207 DIPs for a 138 maximum. That shows more
        // than any tuck, so TuckFromDrop must return false and leave the dock visible.
        dock.MoveBy(0, screenBox.MaxY - maxExposure * 1.5 - afterRelease.Y);
        await Wait(0.2);
        check("one put down showing more than that stays where it was put",
            !dock.TuckFromDrop() && !dock.IsTucked && dock.IsVisible, Real(dock));
        // Restores a normal position before the side-edge loop.
        dock.ResetPosition();
        await Wait(0.2);
        // At each side edge the dock leaves a thin lip of its art alone, and comes back
        // where it was.
        foreach (var side in new[] { TuckSide.Left, TuckSide.Right })
        {
            // The spot before this side's tuck. The lip's bottom and the restored dock are
            // compared against it.
            var beforeSideTuck = (dock.Left, dock.Top);
            arrow(side).Invoke();
            await Wait(0.4);
            var handle = dock.Handle;
            double sideLip = 0;
            var lipPicture = handle?.Picture;
            if (lipPicture != null)
            {
                // Four bytes a pixel and a stride of width × 4. Converting to Pbgra32 puts alpha
                // in every fourth byte, starting at index 3.
                var pixels = new byte[lipPicture.PixelWidth * lipPicture.PixelHeight * 4];
                new FormatConvertedBitmap(lipPicture, System.Windows.Media.PixelFormats.Pbgra32, null, 0).CopyPixels(pixels, lipPicture.PixelWidth * 4, 0);
                int art = 0;
                // Pixels with alpha above 128 count as art.
                for (int a = 3; a < pixels.Length; a += 4) if (pixels[a] > 128) art++;
                // The share of art pixels: 1000 opaque pixels in a 24 × 300 lip give about 0.139,
                // which passes the 0.1 floor.
                sideLip = (double)art / (lipPicture.PixelWidth * lipPicture.PixelHeight);
            }
            check($"the {(side == TuckSide.Left ? "left" : "right")} arrow hides the dock at that edge, " +
                  "leaving the Mac's thin lip of its art (24 DIPs, or 36 where the edge is mostly empty) " +
                  "hugging it",
                dock.IsTucked && dock.TuckedSide == side && handle != null && handle.IsVisible &&
                (side == TuckSide.Left ? Eq(handle.Left, full.Left, .7) : Eq(handle.Left + handle.ActualWidth, full.Right, .7)) &&
                (Eq(handle.ActualWidth, 24, .7) || Eq(handle.ActualWidth, 36, .7)) && sideLip > 0.1,
                handle == null ? "no strip" : $"strip {Real(handle)}, screen {full.Left:F0}-{full.Right:F0}; {sideLip:P0} of the lip is art");
            // At a side the lip is the art, and only the art, ending where the art ends.
            double exposure = dock.Height - DockDesign.TitleBar.H * dock.Scale;
            // DPI is read again for this side so the row count matches the lip picture's pixels.
            var sideDpi = VisualTreeHelper.GetDpi(dock);
            double rowsPerDip = sideDpi.DpiScaleY;
            // The 1e-6 keeps an exact product such as 200 × 1.25 = 250 from dropping to 249
            // through floating-point error.
            int artRows = (int)Math.Floor(exposure * rowsPerDip + 1e-6);
            // Used only in the detail text, to show how many of the window's rows the art takes.
            int windowRows = (int)Math.Ceiling(dock.Height * rowsPerDip);
            // The picture must have exactly the art's rows, the lip must be at least 220 DIPs
            // tall, and its bottom must line up with the art's end at the old spot.
            bool artOnly = handle != null && handle is { Picture: { } sk } h && sk.PixelHeight == artRows &&
                         Eq(h.ActualHeight, Math.Max(220, exposure), .7) &&
                         Eq(h.Top + h.ActualHeight, beforeSideTuck.Top + exposure, .7);
            check($"at the {(side == TuckSide.Left ? "left" : "right")} the title strip below the dock " +
                  "doesn't show: the lip is the art alone, ending where it ends",
                handle != null && artOnly, handle == null ? "no strip"
                    : $"lip {Real(handle)}, {handle.Picture?.PixelHeight} rows (art {artRows} of {windowRows}); " +
                      $"art ends at {beforeSideTuck.Top + exposure:F1}");
            // Only the right-side lip is saved as a screenshot.
            if (side == TuckSide.Right) save("85-hidden-at-right", handle == null ? [] : [handle]);
            // Restores this side's tuck so the next side starts from a visible dock.
            dock.ToggleTuck();
            await Wait(0.4);
            check("and it comes back where it was", dock.IsVisible && !dock.IsTucked &&
                Eq(dock.Left, beforeSideTuck.Left, .7) && Eq(dock.Top, beforeSideTuck.Top, .7) &&
                dock.Arrows.All(a => a.IsVisible) && dock.Resizer.IsVisible, "");
        }
        // Toggling the tuck near a side edge hides the dock at that edge.
        dock.MoveBy(workArea.Left + 40 - dock.Left, 0);
        // The dock sits 40 DIPs from the working area's left edge, so the plain toggle should pick
        // the left side.
        await Wait(0.2);
        dock.ToggleTuck();
        await Wait(0.3);
        // The side is recorded while tucked, because untucking at the next step changes
        // TuckedSide.
        var stayed = dock.TuckedSide;
        dock.ToggleTuck();
        await Wait(0.3);
        check("a click on the dock's end still hides it at the nearer side edge",
            stayed is TuckSide.Left && !dock.IsTucked, $"{stayed}");
        // The arrow glyphs at four times their size: two columns per side, light and dark,
        // and a row for each dim and lit state.
        const double cell = 192;
        var sheet = new System.Windows.Media.DrawingVisual();
        // Two columns a side, a light backdrop and a dark one, in TuckArrows.Sides order.
        int columns = TuckArrows.Sides.Length * 2;
        // One row for each combination of dim and lit, four rows in all.
        var backdrops = new[] { (dim: false, lit: false), (dim: false, lit: true), (dim: true, lit: false), (dim: true, lit: true) };
        using (var paint = sheet.RenderOpen())
        {
            // Even columns get a light fill and odd columns a dark one. Each fill runs the full
            // height of the sheet.
            for (int backdrop = 0; backdrop < columns; backdrop++)
                paint.DrawRectangle(new System.Windows.Media.SolidColorBrush(
                        backdrop % 2 == 0 ? System.Windows.Media.Color.FromRgb(0xF2, 0xF2, 0xF2) : System.Windows.Media.Color.FromRgb(0x20, 0x20, 0x20)), null,
                    new Rect(backdrop * cell, 0, cell, cell * backdrops.Length));
            for (int row = 0; row < backdrops.Length; row++)
                for (int column = 0; column < columns; column++)
                {
                    // Integer division maps columns 0 and 1 to the first side, 2 and 3 to the
                    // second, and so on.
                    var side = TuckArrows.Sides[column / 2];
                    // Top and bottom glyphs are laid out 44 wide by 16 tall; left and right ones
                    // are 16 by 44.
                    var glyph = side is TuckSide.Top or TuckSide.Bottom ? new Size(44, 16) : new Size(16, 44);
                    // The translation is pushed before the scale, so the offset is in sheet units.
                    // A 44-DIP glyph at ×4 is 176 wide and sits (192 − 176) / 2 = 8 in; a 16-DIP
                    // one is 64 wide and sits 64 in.
                    paint.PushTransform(new System.Windows.Media.TranslateTransform(column * cell + (cell - glyph.Width * 4) / 2,
                        row * cell + (cell - glyph.Height * 4) / 2));
                    paint.PushTransform(new System.Windows.Media.ScaleTransform(4, 4));
                    DockArrowWindow.Paint(paint, side, glyph, backdrops[row].dim, backdrops[row].lit, false);
                    // Pops the scale, then the translation, so the next cell starts untransformed.
                    paint.Pop(); paint.Pop();
                }
        }
        // Sized from the cell count at 96 DPI, so one DIP is one pixel. Four sides give 8 × 192 by
        // 4 × 192, or 1536 × 768.
        var sheetBitmap = new RenderTargetBitmap((int)(cell * columns), (int)(cell * backdrops.Length), 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        sheetBitmap.Render(sheet);
        // File.Create overwrites any existing sheet of the same name in the output folder.
        using (var sheetFile = File.Create(Path.Combine(output, "86-arrow-glyphs.png")))
        {
            var sheetPng = new PngBitmapEncoder();
            sheetPng.Frames.Add(BitmapFrame.Create(sheetBitmap));
            sheetPng.Save(sheetFile);
        }
        // Leaves the dock at its reset position for whatever runs after this test.
        dock.ResetPosition();
        await Wait(0.3);
    }
}
