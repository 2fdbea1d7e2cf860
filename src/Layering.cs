/*
 * Keeps the dock, free companions and other ILayered windows either topmost or chained down onto
 * the desktop host, according to Current. Start reads the saved layer, hooks foreground changes
 * and runs a one-second timer. Each foreground event sets InUse from whether the new foreground
 * window is ours, then raises the helpers over the taskbars (front), reorders the dock (in use) or
 * sends everything back. Track makes windows join this order as they are created and shown, and
 * Set flips Topmost on all of them. All state is static; Set, Foreground, SendBack and the taskbar
 * raise do nothing until Start has run.
 */
using System.IO;
using System.Windows;
using System.Windows.Threading;

namespace CompanionDock;

/// <summary>Turns the desktop-level switch into a live state: the helpers are either kept topmost
/// over other windows and the taskbars, or chained down to the desktop.</summary>
internal static class Layering
{
    static App? app;
    static IntPtr hook = IntPtr.Zero;
    /// <summary>
    /// Holding the delegate in a field keeps it reachable for as long as the native hook may call
    /// it.
    /// </summary>
    static Native.WinEventProc? listener;
    static DispatcherTimer? timer;
    /// <summary>
    /// settling stops SettleSoon from queuing a second pass while one is still pending.
    /// </summary>
    static bool settling;

    internal static Layer Current { get; private set; } = Layer.Front;
    internal static bool Front => Current == Layer.Front;
    internal static bool InUse { get; private set; }
    internal static bool Hooked => hook != IntPtr.Zero;

    internal static void Start(App owner)
    {
        app = owner;
        Current = Layers.Read(owner.State.Layer);
        // InUse starts from the window already in the foreground rather than waiting for the first
        // event.
        InUse = Native.IsOurs(Native.GetForegroundWindow());
        // An IOException in a foreground pass or a timer tick is swallowed, so one failed pass
        // leaves the hook and timer running.
        listener = (_, _, window, _, _, _, _) => { try { Foreground(window); } catch (IOException) { } };
        hook = Native.ListenForeground(listener);
        timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        timer.Tick += (_, _) => { try { Keep(); } catch (IOException) { } };
        timer.Start();
    }

    internal static void Stop()
    {
        // Stop can run more than once: the hook handle is cleared after unhooking, and a second
        // call skips it.
        timer?.Stop();
        if (hook != IntPtr.Zero)
        {
            Native.StopListening(hook);
            hook = IntPtr.Zero;
        }
    }

    /// <summary>Keeps a window in the layering as it is created and whenever it is shown.</summary>
    internal static void Track(Window w)
    {
        // A window created while the layer is the desktop and none of ours is in use is placed
        // just above the desktop host before it first shows.
        w.SourceInitialized += (_, _) => { if (!Front && !InUse) Native.PlaceAbove(w, Native.DesktopHost()); };
        // Each show on the desktop layer only schedules a settle, so several windows appearing
        // together share one ordering pass.
        w.IsVisibleChanged += (_, _) => { if (w.IsVisible && !Front) SettleSoon(); };
    }

    /// <summary>Raises a window onto the topmost band when the dock is in front of everything.
    /// Harmless when it already is.</summary>
    internal static void Raise(Window w)
    {
        if (Front) Native.RaiseTopmost(w);
    }

    /// <summary>A companion window is taking the activation, so it comes forward until you click elsewhere.</summary>
    internal static void Using() => InUse = true;

    /// <summary>Switches between the two live states and re-settles the helpers.</summary>
    internal static void Set(Layer layer)
    {
        // Setting the layer it already has does nothing, and before Start nothing changes at all.
        if (app is null || layer == Current) return;
        Current = layer;
        var all = Windows();
        // Unowned windows are switched before owned ones; OrderBy is stable, so within each group
        // the list order holds.
        foreach (var w in all.OrderBy(w => w.Owner is null ? 0 : 1))
            w.Topmost = Front;
        if (Front)
        {
            foreach (var w in all)
                Native.RaiseTopmost(w);
        }
        else
        {
            SendBack();
        }
    }

    /// <summary>Every helper window that is really created: the dock, each companion's cat and
    /// bubble, and any other window we keep in the layering.</summary>
    internal static List<Window> Windows()
    {
        var all = new List<Window>();
        if (app is null) return all;
        // Companions attached to a dock are left to the dock's own stack; each free companion adds
        // its cat, if any, and itself.
        if (app.Dock is { } dock) all.AddRange(dock.Stack());
        foreach (var companion in app.Companions.Where(c => c.Dock is null))
        {
            if (companion.Cat is { } cat) all.Add(cat);
            all.Add(companion);
        }
        // Any other open window marked ILayered joins as well, without duplicates.
        foreach (var declared in app.Windows.OfType<Window>().Where(w => w is ILayered))
            if (!all.Contains(declared)) all.Add(declared);
        // Windows whose native handle does not exist yet are dropped, so every caller gets only
        // windows it can reorder.
        return all.Distinct().Where(w => Native.Handle(w) != IntPtr.Zero).ToList();
    }

    /// <summary>Follows the Windows foreground and lets the dock rise above the desktop while it is
    /// inside.</summary>
    internal static void Foreground(IntPtr window)
    {
        if (app is null) return;
        // InUse follows every foreground change, including a switch to another program, which
        // clears it and sends the helpers back.
        InUse = Native.IsOurs(window);
        if (Front)
        {
            KeepFront();
            return;
        }
        if (InUse) app.Dock?.Reorder();
        else SendBack();
    }

    /// <summary>When the dock is in front, keep it and your companions over the taskbar even when the
    /// taskbar is the last thing you clicked; otherwise keep them on the desktop while none of our
    /// windows is in use.</summary>
    static void Keep()
    {
        if (Front)
            KeepFront();
        else if (!InUse)
            SendBack();
    }

    /// <summary>Once the helpers exist, orders them against whatever just happened.</summary>
    static void SettleSoon()
    {
        // Repeated calls before the queued pass runs collapse into one; the flag clears as the
        // pass starts, at the dispatcher's highest priority.
        if (settling) return;
        settling = true;
        Application.Current?.Dispatcher.BeginInvoke(DispatcherPriority.Send, () =>
        {
            settling = false;
            if (Front) return;
            if (InUse) app?.Dock?.Reorder();
            else SendBack();
        });
    }

    /// <summary>Drops every helper under the desktop, in their proper order.</summary>
    internal static void SendBack()
    {
        if (app is null || Front) return;
        // Chain orders the whole list against the desktop host in the order Windows returns it.
        Native.Chain(Windows(), Native.DesktopHost());
    }

    /// <summary>Keeps the helpers over the Windows taskbars and the shell surfaces, the way a
    /// running dock does. Returns how many windows were raised.</summary>
    internal static int KeepFront() => RaiseOverTaskbars(true);

    /// <param name="hold">Only hold while you really are exchanging with Windows, which is what the
    /// timer and reactivation do. Moving a helper with the pointer is as good as a click, so a move
    /// passes none: by then the pointer has left the taskbar.</param>
    internal static int RaiseOverTaskbars(bool hold = false)
    {
        // Returns 0 without raising anything on the desktop layer, before Start, or when no
        // taskbar is found.
        if (app is null || !Front) return 0;
        var bars = Native.Taskbars();
        if (bars.Count == 0) return 0;
        // A window counts as covered when it is visible, has a handle, overlaps a taskbar's bounds
        // and that taskbar sits above it.
        bool UnderTaskbar(Window w)
        {
            var handle = Native.Handle(w);
            if (handle == IntPtr.Zero || !w.IsVisible) return false;
            var area = Native.Bounds(handle);
            return bars.Any(b => Native.Overlaps(area, Native.Bounds(b)) && Native.Above(b, handle));
        }
        // The dock's visible windows move as a group: if any one is covered, all of them are
        // raised together.
        var stack = app.Dock?.Stack().Where(w => w.IsVisible).ToList() ?? new List<Window>();
        // Only windows that a taskbar now covers need raising.
        var members = stack.Any(UnderTaskbar) ? stack : new List<Window>();
        members.AddRange(app.Companions.Where(c => c.Dock is null && UnderTaskbar(c)));
        if (members.Count == 0) return 0;
        // The hold check comes after the count, so the foreground class and process are queried
        // only when something needs raising.
        if (hold)
        {
            var focus = Native.GetForegroundWindow();
            if (Layers.HoldFront(Native.ClassName(focus), () => Native.ProcessName(focus), Native.PointerOn(bars))) return 0;
        }
        // The result counts raised windows; it is 0 when the hold applies or nothing is covered.
        foreach (var w in members) Native.RaiseTopmost(w);
        return members.Count;
    }
}

/// <summary>Marks a window that Layering keeps in its order with the dock and companions.</summary>
public interface ILayered { }
