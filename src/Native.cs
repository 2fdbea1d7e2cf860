/*
 * Wraps Win32 calls from user32, kernel32, shell32, shcore and ole32 in small static helpers that
 * a WPF app calls with Window objects or raw handles. The helpers reorder windows, set extended
 * styles for click-through or non-activating overlays, and look up the desktop host, taskbars,
 * class and process names, monitor scaling and the Downloads folder. They also send synthetic
 * pointer input. The only shared state is the cached desktop host handle. Window overloads turn a
 * Window into its handle through WindowInteropHelper, which yields a zero handle until the
 * window's native window exists.
 */
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Interop;

namespace CompanionDock;

internal static class Native
{
    // Cached handle of the top-level window that holds the desktop icon
    // view, so it is not searched for on every call.
    private static IntPtr desktop;

    [DllImport("user32.dll")]
    internal static extern IntPtr SendMessage(
        IntPtr h, int message, IntPtr w, IntPtr l);

    /// <summary>
    /// Returns how many events were inserted; each helper here sends one event and treats any
    /// result other than 1 as failure.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint count, Input[] inputs, int size);

    [DllImport("user32.dll")]
    private static extern bool SetCursorPos(int x, int y);

    [DllImport("user32.dll")]
    internal static extern IntPtr WindowFromPoint(Point p);

    // The window above or below another one.
    [DllImport("user32.dll")]
    private static extern IntPtr GetWindow(
        IntPtr h, uint command);

    /// <summary>
    /// Returns the thread id; every helper here uses only the process id written to the out
    /// parameter.
    /// </summary>
    [DllImport("user32.dll")]
    internal static extern uint GetWindowThreadProcessId(
        IntPtr h, out uint process);

    // Resolves a child window back to the top-level window it
    // belongs to.
    [DllImport("user32.dll")]
    internal static extern IntPtr GetAncestor(
        IntPtr h, uint flags);

    /// <summary>
    /// Paired with SetStyle: the helpers read the extended style, OR bits into it and write it
    /// back.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern IntPtr GetStyle(
        IntPtr h, int n);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static extern IntPtr SetStyle(
        IntPtr h, int n, IntPtr value);

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(
        IntPtr h, IntPtr after, int x, int y,
        int cx, int cy, uint flags);

    // DPI that a window currently renders at, or zero if given
    // an invalid handle.
    [DllImport("user32.dll")]
    internal static extern uint GetDpiForWindow(IntPtr h);

    // Enumerates the monitors the virtual desktop is made of. The
    // callback indicates whether enumeration should continue.
    [DllImport("user32.dll")]
    private static extern bool EnumDisplayMonitors(
        IntPtr dc, IntPtr clip, MonitorProc proc, IntPtr data);

    // DPI of a given monitor rather than the system one.
    // Zero on success.
    [DllImport("shcore.dll")]
    private static extern int GetDpiForMonitor(
        IntPtr monitor, int type, out uint x, out uint y);

    // Location of a known folder, e.g. the real Downloads folder,
    // which can have been moved elsewhere by the user.
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHGetKnownFolderPath(
        ref Guid id, uint flags, IntPtr token, out IntPtr path);

    /// <summary>
    /// Frees the string buffer that SHGetKnownFolderPath allocates, once Downloads has copied it.
    /// </summary>
    [DllImport("ole32.dll")]
    private static extern void CoTaskMemFree(IntPtr p);

    [DllImport("user32.dll")]
    internal static extern bool GetCursorPos(out Point p);

    // How many USER and GDI handles this process has open.
    [DllImport("user32.dll")]
    private static extern uint GetGuiResources(
        IntPtr process, uint flags);

    // Finds a child window by class name; a zero parent searches the
    // top-level windows.
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr FindWindowEx(
        IntPtr parent, IntPtr after, string className,
        string? title);

    // Every top-level window. The callback only has to live as long
    // as this call.
    [DllImport("user32.dll")]
    private static extern bool EnumWindows(
        EnumProc proc, IntPtr data);

    /// <summary>
    /// Fallback for DesktopHost when no window holding the icon view is found.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern IntPtr GetShellWindow();

    [DllImport("user32.dll")]
    private static extern bool IsWindow(IntPtr h);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(IntPtr h);

    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(
        IntPtr h, out Area r);

    [DllImport("user32.dll")]
    internal static extern IntPtr GetForegroundWindow();

    [DllImport("user32.dll")]
    internal static extern bool SetForegroundWindow(IntPtr h);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(
        IntPtr h, StringBuilder name, int size);

    [DllImport("kernel32.dll")]
    private static extern IntPtr OpenProcess(
        uint access, bool inherit, uint id);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr h);

    /// <summary>
    /// size goes in as the buffer capacity and comes back as the number of characters written.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern bool QueryFullProcessImageName(
        IntPtr process, uint flags,
        StringBuilder name, ref int size);

    // Observes focus changes without polling. Out-of-context
    // events don't need us in any process, and the only one we
    // want is EVENT_SYSTEM_FOREGROUND.
    [DllImport("user32.dll")]
    private static extern IntPtr SetWinEventHook(
        uint min, uint max, IntPtr module,
        WinEventProc proc, uint process, uint thread, uint flags);

    [DllImport("user32.dll")]
    private static extern bool UnhookWinEvent(IntPtr hook);

    // One of the metrics Windows computes for the current display
    // configuration.
    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);

    // Synthetic one-pixel motion, to tell Windows the cursor just landed
    // on us. The cursor is put back where it was afterwards.
    internal static bool NudgePointer()
    {
        // Without a position to restore, no input is sent and false is returned.
        if (!GetCursorPos(out var p))
            return false;
        // Without MouseEvent.Absolute, Dx is a relative move of one unit to the right.
        var inputs = new[] { new Input
        {
            Type = 0,
            Mouse = new MouseInput { Dx = 1, Flags = MouseEvent.Move }
        }};
        var sent = SendInput(1,
            inputs, Marshal.SizeOf<Input>()) == 1;
        // The cursor is put back whether or not SendInput succeeded; the result reports only
        // whether the move was inserted.
        SetCursorPos(p.X, p.Y);
        return sent;
    }

    // True when the upper window is strictly above the lower one.
    internal static bool Above(Window upper, Window lower)
    {
        // Walks from lower with repeated GetWindow calls until it meets upper's handle or the
        // chain ends; passing the same window twice gives false because the walk starts one step
        // past lower.
        var target = new WindowInteropHelper(upper).Handle;
        var h = GetWindow(
            new WindowInteropHelper(lower).Handle, 3);
        while (h != IntPtr.Zero)
        {
            if (h == target)
                return true;
            h = GetWindow(h, 3);
        }
        return false;
    }

    // The top-level window under a screen point, if any.
    internal static IntPtr TopWindowAt(int x, int y)
    {
        var p = new Point { X = x, Y = y };
        return GetAncestor(WindowFromPoint(p), 2);
    }

    // Returns the highest screen ppi any attached monitor uses,
	// normalized to a factor of 1.0 at 96 ppi. Falls back to 1.0
	// if nothing could be measured.
	internal static double MaxMonitorScale()
	{
		// Starting at 96 keeps the result at 1.0 or more even when no monitor reports; monitors at
		// 96 and 144 give 144 / 96 = 1.5.
		var max = 96u;
		EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero,
			(m, _, _, _) =>
			{
				// Only the horizontal value is compared, and a monitor whose query returns
				// non-zero is left out.
				if (GetDpiForMonitor(m, 0, out var x,
					out _) == 0)
				{
					max = Math.Max(max, x);
				}
				// Returning true lets enumeration go on through all the monitors.
				return true;
			}, IntPtr.Zero);
		return max / 96d;
	}

	// The real Downloads folder, which has its own known folder id
	// and shell path, unlike arbitrary documents folders on disk.
	internal static string Downloads()
	{
		var id = new Guid(
			"374DE290-123F-4565-9164-39C4925E467B");
		// Flags 0 and a zero token ask for the current user's folder; any non-zero result is
		// treated as failure.
		if (SHGetKnownFolderPath(ref id, 0, IntPtr.Zero,
			out var p) != 0)
		{
			// Fall back to the usual location.
			return Path.Combine(Environment.GetFolderPath(
				Environment.SpecialFolder.UserProfile),
				"Downloads");
		}
		try
		{
			// The managed string is built before the finally block frees the buffer, so the
			// returned path does not depend on p.
			return Marshal.PtrToStringUni(p)!;
		}
		finally
		{
			CoTaskMemFree(p);
		}
	}

	// Whether the window at a screen point belongs to this process,
    // e.g. a menu or a modal child window of the companion window.
    internal static bool IsOurWindowAt(int x, int y)
    {
        var p = new Point { X = x, Y = y };
        // Only the process id is compared; the thread id that is returned is discarded.
        GetWindowThreadProcessId(WindowFromPoint(p), out var id);
        return id == Environment.ProcessId;
    }

    // Makes the window ignore the mouse, so clicks pass through
    // to whichever window is below it.
    internal static void ClickThrough(Window w)
    {
        var h = new WindowInteropHelper(w).Handle;
        const int Style = -20;
        // ORing into the current extended style keeps bits already set, such as TopMost, and a
        // second call changes nothing.
        SetStyle(h, Style, new IntPtr(
            GetStyle(h, Style).ToInt64() |
            WSEx.Transparent | WSEx.ToolWindow |
            WSEx.NoActivate));
    }

    /// <summary>
    /// Two GetGuiResources queries on the current process handle, returned as the named tuple; a
    /// failed query reads as 0.
    /// </summary>
    internal static (int Gdi, int User) GuiObjects()
    {
        var p = Process.GetCurrentProcess().Handle;
        return ((int)GetGuiResources(p, 0),
            (int)GetGuiResources(p, 1));
    }

    /// <summary>
    /// For the self-test: only a run given an output folder asks for captures, saved there as
    /// name.png.
    /// </summary>
    internal static void SaveCaptureIfAsked(Window? w, string name)
    {
        if (App.SelfTestFolder is { } folder) SelfTest.SaveWindow(w, Path.Combine(folder, name + ".png"));
    }

    // Keeps the window from stealing activation when clicked,
    // without making it ignore the mouse.
    internal static void NoActivate(Window w)
    {
        var h = new WindowInteropHelper(w).Handle;
        const int Style = -20;
        // Same bits as ClickThrough minus Transparent, so clicks still hit the window but don't
        // activate it.
        SetStyle(h, Style, new IntPtr(GetStyle(h, Style).ToInt64() |
            WSEx.ToolWindow | WSEx.NoActivate));
    }

    // Puts the window back at the top of its topmost band,
    // above whatever else has been raised since it was created.
    internal static void RaiseTopmost(Window w)
    {
        // NoSize and NoMove mean only the Z order changes, using the same insert-after value Place
        // and Overlay use.
        SetWindowPos(
            new WindowInteropHelper(w).Handle, (IntPtr)(-1), 0, 0,
            0, 0, Swp.NoSize | Swp.NoMove | Swp.NoActivate);
    }

    // Moves a window so that it draws directly behind another.
    internal static void Behind(Window w, Window above)
    {
        // With `above` as the insert-after window, w goes directly after it in the Z order; size
        // and position are untouched.
        SetWindowPos(
            new WindowInteropHelper(w).Handle,
            new WindowInteropHelper(above).Handle, 0, 0, 0, 0,
            Swp.NoSize | Swp.NoMove | Swp.NoActivate);
    }

    // Moves and resizes the window in screen pixels, keeping it topmost
    // and raising it unless told not to.
    internal static void Place(Window w, int x, int y,
        int cx, int cy, bool raise = true)
    {
        var h = new WindowInteropHelper(w).Handle;
        // NoZOrder makes SetWindowPos ignore the insert-after argument, so with raise false the
        // window is only moved and sized.
        var order = raise ? 0u : Swp.NoZOrder;
        // The first call only moves; the second sets position and size together. All values are
        // screen pixels, not WPF units.
        SetWindowPos(h, (IntPtr)(-1), x, y, 0, 0,
            Swp.NoSize | Swp.NoActivate | order);
        SetWindowPos(h, (IntPtr)(-1), x, y, cx, cy,
            Swp.NoActivate | order);
    }

    // Makes the window click-through and places it so that the anchor
    // point of its logical size lands on a screen point, scaled by the
    // DPI the window renders at.
    internal static void Overlay(Window w, int x, int y,
        double anchorX = 0.5, double anchorY = 0.5, bool raise = true)
    {
        var h = new WindowInteropHelper(w).Handle;
        var order = raise ? 0u : Swp.NoZOrder;
        // Applied on every call; repeating it leaves the style unchanged.
        ClickThrough(w);
        // Moving first puts the window where it will sit, so the GetDpiForWindow call that follows
        // can report the scale at that spot.
        SetWindowPos(h, (IntPtr)(-1), x, y, 0, 0,
            Swp.NoSize | Swp.NoActivate | order);
        // Example: Width 100 at 144 dpi gives scale 1.5, so the window is 150 px wide, and with
        // anchorX 0.5 its left edge lands at x - 75.
        var scale = GetDpiForWindow(h) / 96.0;
        // Offsets are truncated while sizes round up, so a fractional pixel is added to the size
        // rather than lost.
        SetWindowPos(h, (IntPtr)(-1),
            x - (int)(w.Width * scale * anchorX),
            y - (int)(w.Height * scale * anchorY),
            (int)Math.Ceiling(w.Width * scale),
            (int)Math.Ceiling(w.Height * scale),
            Swp.NoActivate | order);
    }

    internal static IntPtr Handle(Window w) =>
        new WindowInteropHelper(w).Handle;

    /// <summary>
    /// Reads the extended style at the same index that ClickThrough and NoActivate write, and tests
    /// the TopMost bit.
    /// </summary>
    internal static bool IsTopmost(IntPtr h) =>
        (GetStyle(h, -20).ToInt64() & WSEx.TopMost) != 0;

    internal static bool IsTopmost(Window w) =>
        IsTopmost(Handle(w));

    // True when the upper window is strictly above the lower one.
    internal static bool Above(IntPtr upper, IntPtr lower)
    {
        // Same walk as the Window overload, on raw handles.
        var h = GetWindow(lower, 3);
        while (h != IntPtr.Zero)
        {
            if (h == upper)
                return true;
            h = GetWindow(h, 3);
        }
        return false;
    }

    // Places `h` immediately above `below`, inside its own topmost or
    // ordinary band, leaving everything else alone.
    internal static void PlaceAbove(IntPtr h, IntPtr below)
    {
        // direct is the window one step from below in the direction Above walks; if that is
        // already h, or h is below itself, nothing moves.
        var direct = GetWindow(below, 3);
        if (direct == h || h == below)
            return;
        // SetWindowPos puts h after its insert-after window, so passing direct drops h between
        // direct and below. When there is no such window, or it is topmost, zero is passed
        // instead, the value ToTop uses to bring a window to the top of its own band.
        // NoOwnerZOrder keeps h's owner from being reordered along with it.
        SetWindowPos(h,
            direct == IntPtr.Zero || IsTopmost(direct)
                ? IntPtr.Zero : direct, 0, 0, 0, 0,
            Swp.NoMove | Swp.NoSize | Swp.NoActivate |
            Swp.NoOwnerZOrder);
    }

    internal static void PlaceAbove(Window w, IntPtr below) =>
        PlaceAbove(Handle(w), below);

    // Strings `windows` (back to front) above `anchor`, each new one
    // directly above the last. An anchor of zero puts the first one at
    // the bottom of the Z order. Windows without a handle are skipped.
    internal static void Chain(
        IReadOnlyList<Window> backToFront, IntPtr anchor)
    {
        var below = anchor;
        foreach (var w in backToFront)
        {
            var h = Handle(w);
            if (h == IntPtr.Zero)
                continue;
            // Only the first window placed can take this branch, and only when anchor is zero;
            // after that, below holds a real handle.
            if (below == IntPtr.Zero)
            {
                SetWindowPos(h, (IntPtr)1, 0, 0, 0, 0,
                    Swp.NoMove | Swp.NoSize | Swp.NoActivate |
                    Swp.NoOwnerZOrder);
            }
            else
                PlaceAbove(h, below);
            // Skipped windows don't advance below, so with [a, b without a handle, c] above an
            // anchor, a goes above the anchor and c directly above a.
            below = h;
        }
    }

    // The top-level window that holds the desktop icon view: Progman,
    // or a WorkerW while a wallpaper slideshow runs.
    internal static IntPtr DesktopHost()
    {
        // The cache is reused only while it is still a window that still has the icon view child.
        // A cached shell-window fallback without that child fails this test, so the search runs
        // again.
        if (desktop != IntPtr.Zero &&
            IsWindow(desktop) &&
            FindWindowEx(desktop, IntPtr.Zero,
                "SHELLDLL_DefView", null) != IntPtr.Zero)
        {
            return desktop;
        }

        var found = IntPtr.Zero;
        // Returning false ends EnumWindows at the first top-level window with an icon view child.
        EnumWindows((h, _) =>
        {
            if (FindWindowEx(h, IntPtr.Zero,
                "SHELLDLL_DefView", null) != IntPtr.Zero)
            {
                found = h;
                return false;
            }
            return true;
        }, IntPtr.Zero);
        // No icon view found; fall back to the shell window.
        desktop = found != IntPtr.Zero ? found : GetShellWindow();
        return desktop;
    }

    // Bounding rectangle of a window, in screen coordinates.
    internal static Area Bounds(IntPtr h)
    {
        GetWindowRect(h, out var r);
        return r;
    }

    internal static bool Overlaps(Area a, Area b)
    {
        // The comparisons are strict, so rectangles that only share an edge, such as Right 100
        // against Left 100, don't overlap.
        return a.Left < b.Right && b.Left < a.Right &&
            a.Top < b.Bottom && b.Top < a.Bottom;
    }

    // Handles of every visible taskbar, primary and one per
    // additional monitor.
    internal static List<IntPtr> Taskbars()
    {
        var bars = new List<IntPtr>();
        var primary = FindWindowEx(
            IntPtr.Zero, IntPtr.Zero, "Shell_TrayWnd", null);
        // When the primary bar is present and visible it is added first, so it is at index 0.
        if (primary != IntPtr.Zero && IsWindowVisible(primary))
            bars.Add(primary);
        // Each pass searches again, starting after the previous match, so each top-level window of
        // the secondary class is visited once.
        for (var h = FindWindowEx(IntPtr.Zero, IntPtr.Zero,
            "Shell_SecondaryTrayWnd", null);
            h != IntPtr.Zero;
            h = FindWindowEx(IntPtr.Zero, h,
                "Shell_SecondaryTrayWnd", null))
        {
            if (IsWindowVisible(h))
                bars.Add(h);
        }
        return bars;
    }

    // Whether the pointer is over any of the windows, inclusive at the
    // upper-left and exclusive at the lower-right so that no single pixel
    // belongs to both that do not quite meet.
    internal static bool PointerOn(IEnumerable<IntPtr> windows)
    {
        if (!GetCursorPos(out var p))
            return false;
        foreach (var h in windows)
        {
            var b = Bounds(h);
            // Example: for a bar spanning Left 0 to Right 1920, a pointer at X 1920 is not on it.
            if (p.X >= b.Left && p.X < b.Right &&
                p.Y >= b.Top && p.Y < b.Bottom)
            {
                return true;
            }
        }
        return false;
    }

    // The Win32 class name of a window, e.g. "Chrome_WidgetWin_1".
    internal static string ClassName(IntPtr h)
    {
        var sb = new StringBuilder(256);
        // Gives an empty string both for a zero handle and when GetClassName copies nothing.
        return h != IntPtr.Zero &&
            GetClassName(h, sb, sb.Capacity) > 0
            ? sb.ToString() : "";
    }

    // Whether the window belongs to this process, including its own
    // menus and dialogs, which are separate top-level windows.
    internal static bool IsOurs(IntPtr h)
    {
        // A zero handle is rejected before any lookup.
        if (h == IntPtr.Zero)
            return false;
        GetWindowThreadProcessId(h, out var id);
        return id == Environment.ProcessId;
    }

    // Image file name without directory or extension, or empty if
    // the process cannot be opened (elevated, or just gone).
    internal static string ProcessName(IntPtr h)
    {
        if (h == IntPtr.Zero)
            return "";
        GetWindowThreadProcessId(h, out var id);
        const uint Query = 0x1000;
        // Opened with only the Query right and without handle inheritance; a zero handle means the
        // process could not be opened.
        var p = OpenProcess(Query, false, id);
        if (p == IntPtr.Zero)
            return "";
        try
        {
            var sb = new StringBuilder(512);
            var size = sb.Capacity;
            // A full path such as C:\Apps\tool.exe becomes tool.
            return QueryFullProcessImageName(p, 0, sb, ref size)
                ? Path.GetFileNameWithoutExtension(sb.ToString())
                : "";
        }
        finally
        {
            // Runs on every path after a successful open, including when the query fails.
            CloseHandle(p);
        }
    }

    // Begins reporting foreground changes. The returned hook must be
    // kept; stop with StopListening.
    internal static IntPtr ListenForeground(WinEventProc proc)
    {
        const uint Foreground = 3;
        const uint OutOfContext = 0;
        // Using Foreground as both the lowest and highest event limits the hook to that one event;
        // zero process and thread ids take events from all of them. The delegate is marshalled to
        // a native pointer here, so the caller must keep it referenced until StopListening.
        return SetWinEventHook(Foreground, Foreground, IntPtr.Zero,
            proc, 0, 0, OutOfContext);
    }

    internal static void StopListening(IntPtr hook) =>
        UnhookWinEvent(hook);

    internal static void RaiseTopmost(IntPtr h)
    {
        SetWindowPos(h, (IntPtr)(-1), 0, 0, 0, 0,
            Swp.NoSize | Swp.NoMove | Swp.NoActivate);
    }

    // Brings the window to the top of its own band, topmost or not.
    internal static void ToTop(Window w)
    {
        // A zero insert-after with NoSize and NoMove changes only the Z order, and NoActivate
        // leaves focus where it is.
        SetWindowPos(Handle(w), IntPtr.Zero, 0, 0, 0, 0,
            Swp.NoSize | Swp.NoMove | Swp.NoActivate);
    }

    // A synthetic absolute mouse move to a virtual-desktop screen point, by
    // the same coordinate mapping the real mouse driver uses.
    internal static bool PointerTo(int x, int y)
    {
        var left = GetSystemMetrics(SystemMetric.VirtualScreenLeft);
        var top = GetSystemMetrics(SystemMetric.VirtualScreenTop);
        // Max(2, ...) keeps span - 1 at least 1, so a zero metric can't cause a division by zero.
        var span = Math.Max(2,
            GetSystemMetrics(SystemMetric.VirtualScreenWidth));
        var extent = Math.Max(2,
            GetSystemMetrics(SystemMetric.VirtualScreenHeight));
        // Maps the virtual desktop onto 0..65535: with Left 0 and Width 1920, x 0 gives 0 and x
        // 1919 gives 65535. Subtracting a negative Left shifts a monitor left of the primary so it
        // starts at 0. VirtualDesk makes the range span all monitors rather than just the primary.
        var m = new MouseInput
        {
            Dx = (int)Math.Round((x - left) * 65535.0 / (span - 1)),
            Dy = (int)Math.Round((y - top) * 65535.0 / (extent - 1)),
            Flags = MouseEvent.Move | MouseEvent.Absolute |
                MouseEvent.VirtualDesk
        };
        return SendInput(1, new[] { new Input { Type = 0, Mouse = m } },
            Marshal.SizeOf<Input>()) == 1;
    }

    // A primary button press or release at the current position.
    internal static bool PointerButton(bool down)
    {
        // Without the Move or Absolute flag, Dx and Dy stay zero and the button acts wherever the
        // pointer is; callers send the press and the release as separate calls.
        var m = new MouseInput
        {
            Flags = down ? MouseEvent.Down : MouseEvent.Up
        };
        return SendInput(1, new[] { new Input { Type = 0, Mouse = m } },
            Marshal.SizeOf<Input>()) == 1;
    }

    // Puts the pointer back without sending an input event.
    internal static void PointerBack(Point p) => SetCursorPos(p.X, p.Y);

    /// <summary>
    /// Extended-style bits ORed in by ClickThrough and NoActivate and tested by IsTopmost.
    /// </summary>
    private static class WSEx
    {
        public const long TopMost = 0x8;
        public const long Transparent = 0x20;
        public const long ToolWindow = 0x80;
        public const long NoActivate = 0x08000000;
    }

    /// <summary>
    /// Flags combined in the SetWindowPos calls; NoSize plus NoMove changes only the Z order.
    /// </summary>
    private static class Swp
    {
        public const uint NoSize = 0x1;
        public const uint NoMove = 0x2;
        public const uint NoZOrder = 0x4;
        public const uint NoActivate = 0x10;
        public const uint NoOwnerZOrder = 0x200;
    }

    /// <summary>
    /// GetSystemMetrics indices read by PointerTo to find the virtual desktop's origin and size.
    /// </summary>
    private static class SystemMetric
    {
        public const int VirtualScreenLeft = 76;
        public const int VirtualScreenTop = 77;
        public const int VirtualScreenWidth = 78;
        public const int VirtualScreenHeight = 79;
    }

    /// <summary>
    /// Bits for MouseInput.Flags; PointerTo combines three of them, and PointerButton uses Down or
    /// Up alone.
    /// </summary>
    private static class MouseEvent
    {
        public const uint Move = 0x1;
        public const uint Down = 0x2;
        public const uint Up = 0x4;
        public const uint VirtualDesk = 0x4000;
        public const uint Absolute = 0x8000;
    }

    private struct Input
    {
        public uint Type;
        public MouseInput Mouse;
    }

    /// <summary>
    /// Fields follow the native mouse input record: deltas, wheel data, flags, timestamp, extra
    /// info. A zero Time lets the system stamp the event.
    /// </summary>
    private struct MouseInput
    {
        public int Dx;
        public int Dy;
        public uint Data;
        public uint Flags;
        public uint Time;
        public nuint Extra;
    }

    /// <summary>
    /// Two 32-bit ints in x, y order, the native point layout that GetCursorPos and WindowFromPoint
    /// use; MouseHook embeds it in its own structs.
    /// </summary>
    internal struct Point
    {
        public int X;
        public int Y;
    }

    /// <summary>
    /// Left, Top, Right and Bottom in the order GetWindowRect writes them; PointerOn treats Right
    /// and Bottom as exclusive.
    /// </summary>
    internal struct Area
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    /// <summary>
    /// Returning true continues the enumeration and false stops it, as DesktopHost relies on.
    /// </summary>
    private delegate bool EnumProc(IntPtr h, IntPtr data);
    /// <summary>
    /// Only the monitor handle is used, in MaxMonitorScale.
    /// </summary>
    private delegate bool MonitorProc(IntPtr monitor, IntPtr dc, IntPtr rect, IntPtr data);
    internal delegate void WinEventProc(
        IntPtr hook, uint e, IntPtr window,
        int objectId, int childId, uint thread, uint time);
}
