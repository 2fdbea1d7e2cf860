/*
 * Exposes the dock canvas to UI Automation as one pane whose children are one button peer per toy.
 * Child peers are built from dock.Toys and kept until the design key changes. Each toy peer reads
 * the dock live for its name, screen bounds and chosen state. Invoking a toy peer hands the
 * request to the dock's dispatcher.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;

namespace CompanionDock;

/// <summary>Exposes the dock and its toys to UI Automation clients; each toy can be invoked.</summary>
internal sealed class DockPeer(DockCanvas canvas, DockWindow dock) : FrameworkElementAutomationPeer(canvas)
{
    readonly DockWindow dock = dock;
    List<DockToyPeer>? toys;
    string? design;

    protected override string GetClassNameCore() => "CompanionDock";
    protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Pane;
    protected override string GetNameCore() => dock.Design.GalleryTitle;
    protected override string GetHelpTextCore() => "The left and right arrow keys choose a toy; Enter or Space uses it; the menu key opens its menu. Ctrl with the arrow keys moves the dock; Ctrl+Shift+Right or Up makes it wider, Left or Down narrower. Hide Dock in its menu, like the arrows beside it, hides it at the left, right or bottom edge. Tab moves to the companions.";
    protected override bool IsKeyboardFocusableCore() => true;
    protected override bool IsControlElementCore() => true;
    protected override bool IsContentElementCore() => true;

    /// <summary>
    /// The toy peers are rebuilt only when the design key differs from the one they were built for,
    /// so clients see the same peer objects between calls; the returned list is a fresh copy each
    /// time.
    /// </summary>
    protected override List<AutomationPeer> GetChildrenCore()
    {
        if (toys is null || design != dock.Design.Key)
        {
            design = dock.Design.Key;
            toys = [.. dock.Toys.Select((t, i) => new DockToyPeer(dock, i, t.Kind))];
        }
        return [.. toys.Cast<AutomationPeer>()];
    }
}

/// <summary>
/// A toy is identified by its position in dock.Toys, used for bounds and focus, and by its region,
/// used for its name, automation id and the action it triggers.
/// </summary>
internal sealed class DockToyPeer(DockWindow dock, int index, DockRegion region) : AutomationPeer, IInvokeProvider
{
    readonly DockWindow dock = dock;
    readonly int index = index;
    readonly DockRegion region = region;

    protected override string GetAcceleratorKeyCore() => "";
    protected override string GetAccessKeyCore() => "";
    protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Button;
    protected override string GetAutomationIdCore() => $"DockToy.{region}";

    /// <summary>
    /// PointToScreen throws for a visual that is not connected to a PresentationSource, so an
    /// unconnected canvas or an empty toy rectangle reports Rect.Empty.
    /// </summary>
    protected override Rect GetBoundingRectangleCore()
    {
        var r = dock.ToyRect(index);
        return r.IsEmpty || PresentationSource.FromVisual(dock.Canvas) is null
            ? Rect.Empty
            : new(dock.Canvas.PointToScreen(r.TopLeft), dock.Canvas.PointToScreen(r.BottomRight));
    }

    protected override List<AutomationPeer>? GetChildrenCore() => null;
    protected override string GetClassNameCore() => "DockToy";
    /// <summary>
    /// The click point is the center of the screen bounds, or NaN on both axes when there are none.
    /// </summary>
    protected override Point GetClickablePointCore() { var r = GetBoundingRectangleCore(); return r.IsEmpty ? new(double.NaN, double.NaN) : new(r.X + r.Width / 2, r.Y + r.Height / 2); }
    protected override string GetHelpTextCore() => "";
    /// <summary>
    /// Only the toy whose index matches the dock's ToyFocus reports chosen; all the others report
    /// an empty status.
    /// </summary>
    protected override string GetItemStatusCore() => dock.ToyFocus == index ? "chosen" : "";
    protected override string GetItemTypeCore() => "";
    protected override AutomationPeer? GetLabeledByCore() => null;
    protected override string GetLocalizedControlTypeCore() => "button";
    protected override string GetNameCore() => dock.Design.ToyLabel(region);
    protected override AutomationOrientation GetOrientationCore() => AutomationOrientation.None;
    /// <summary>
    /// Invoke is the only pattern offered, and the peer serves it itself.
    /// </summary>
    public override object? GetPattern(PatternInterface pattern) => pattern == PatternInterface.Invoke ? this : null;
    protected override bool HasKeyboardFocusCore() => false;
    protected override bool IsContentElementCore() => true;
    protected override bool IsControlElementCore() => true;
    protected override bool IsEnabledCore() => true;
    /// <summary>
    /// Keyboard focus stays on the dock canvas, which is why SetFocusCore does nothing.
    /// </summary>
    protected override bool IsKeyboardFocusableCore() => false;
    /// <summary>
    /// Offscreen follows only whether the dock window is visible, not where the toy sits.
    /// </summary>
    protected override bool IsOffscreenCore() => !dock.IsVisible;
    protected override bool IsPasswordCore() => false;
    protected override bool IsRequiredForFormCore() => false;
    protected override void SetFocusCore()
    {
    }

    /// <summary>
    /// The request is queued on the dock's dispatcher, and Invoke returns without waiting for
    /// UseToy to run.
    /// </summary>
    void IInvokeProvider.Invoke() => dock.Dispatcher.BeginInvoke(() => dock.UseToy(region));
}
