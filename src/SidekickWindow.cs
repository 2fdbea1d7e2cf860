/*
 * Shows one companion's artwork in a borderless, transparent, square window, animates it from
 * three timers, and moves it between the desktop and a dock window. The companion's settings are
 * fetched from the host on every access and written through the app after changes. A left press
 * becomes either a drag or a click. A drag runs DragMove with a looping kick animation, and
 * FinishDrag then lands the companion on the dock floor or on the desktop. A click opens the
 * configured destination. An idle timer re-arms itself at random intervals to trigger gestures,
 * glances and blinks, while the motion timer plays one frame sequence at a time. SyncDock seats
 * the companion at a stored or computed dock point, or suspends (hides) it while the dock cannot
 * host it.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace CompanionDock;

internal sealed class SidekickWindow : Window, ILayered
{
    private readonly App app;
    private readonly SidekickHost host;
    internal readonly DesktopSidekicks.Kind Kind;
    private readonly Image image = new();
    private readonly DispatcherTimer motion = new();
    private readonly DispatcherTimer idle = new();
    private readonly DispatcherTimer kick = new();
    private readonly Random random;
    private readonly ContextMenu menu = new();
    /// <summary>
    /// Decoded frame arrays keyed by folder plus decode width, such as "normal@384". A folder with
    /// no frames is cached as an empty array too. ChangeSize clears the cache.
    /// </summary>
    private readonly Dictionary<string, BitmapSource[]> frames = [];
    private BitmapSource[]? playing;
    private BitmapSource[]? kicks;
    private int frameIndex;
    private DateTime nextGesture;
    private DateTime lastHover;
    private Point press;
    /// <summary>
    /// held is true from a left press until release or the end of a drag; while it is set,
    /// CanAnimate is false and SyncDock does nothing. dockSuspended marks a window hidden because
    /// the dock cannot host it, as opposed to hidden by the user.
    /// </summary>
    private bool held, dragging, dockSuspended;
    /// <summary>
    /// Design key that DockPoint was computed for; when the dock's key differs, SyncDock discards
    /// DockPoint and recomputes it.
    /// </summary>
    private string? dockDesign;
    private SidekickSettings Saved => host.SettingsFor(Kind.Id);
    internal DockWindow? DockedOn { get; private set; }
    internal (double X, double Y)? DockPoint { get; private set; }
    internal string ActiveMotion { get; private set; }="none";
    internal bool Playing => motion.IsEnabled || kick.IsEnabled;
    internal int KickFrame { get; private set; }
    internal bool MenuOpen { get; private set; }
    internal bool Suspended => dockSuspended;
    /// <summary>
    /// These static hooks apply to every companion window: when set, they replace launching a
    /// process and asking the user for a destination.
    /// </summary>
    internal static System.Func<string,bool>? OpenHook;
    internal static System.Func<string?>? ChooseHook;
    internal ImageSource? Shown => image.Source;
    internal double Size => DesktopSidekicks.Size(Saved.Size);
    internal void HoldForTest(bool on) => held = on;

    public SidekickWindow(App app, SidekickHost host, DesktopSidekicks.Kind kind)
    {
        this.app = app; this.host = host; Kind = kind;
        // Mixing the kind id with the tick count gives companions created at the same moment
        // different idle timing.
        random = new Random(HashCode.Combine(kind.Id, Environment.TickCount));
        Title = kind.Title; WindowStyle = WindowStyle.None; AllowsTransparency = true;
        Background = Brushes.Transparent; Topmost = Layering.Front;
        ShowInTaskbar = false; ShowActivated = false; ResizeMode = ResizeMode.NoResize;
        Layering.Track(this); AutomationProperties.SetName(this, kind.Title);
        Content = new Border { Background = Brushes.Transparent, Child = image };
        Height = Width = Size; ShowRest();
        // Before the window has a handle, WorkArea falls back to the primary work area.
        var area = WorkArea();
        (double x, double y) point = Saved.X is { } sx && Saved.Y is { } sy ? (sx, sy)
                                    : DesktopSidekicks.DesktopSpot(DesktopSidekicks.PlacementIndex(kind.Id),
                                                                   Size, area);
        // Saved coordinates are used only when both X and Y exist; otherwise a default spot is
        // chosen from the kind's placement index. Either way the result is clamped on screen.
        Left = point.x; Top = point.y; Clamp();

        motion.Tick += (_, _) => StepMotion();
        idle.Tick += (_, _) => Fidget();
        kick.Tick += (_, _) => StepKick();
        Closed += (_, _) => { motion.Stop(); idle.Stop(); kick.Stop(); };
        MouseEnter += (_, _) => HoverAttention();
        // Stop returns to the rest frame, and capturing the mouse keeps move and release events
        // arriving once the pointer leaves the window.
        MouseLeftButtonDown += (_, e) => { held = true; press = ScreenAt(e); Stop(); CaptureMouse(); };
        MouseMove += (_, e) => { var p = ScreenAt(e);
            // A drag starts only after the pointer passes the Dragged threshold; the dragging flag
            // prevents a second Drag from starting while DragMove is running.
            if (held && !dragging && e.LeftButton == MouseButtonState.Pressed &&
                DesktopSidekicks.Dragged(p.X - press.X, p.Y - press.Y)) Drag(); };
        // After a drag, Drag's finally has already cleared held, so this handler returns early;
        // only a press without a drag counts as a click.
        MouseLeftButtonUp += (_, _) => { if (!held) return; held = false; ReleaseMouseCapture();
            if (dragging) return; SavePosition(); Press(); };
        KeyDown += (_, e) => { if (e.Key is Key.Enter or Key.Space) { Press(); e.Handled = true; } };
        ContextMenu = menu;
        ContextMenuOpening += (_, _) => FillMenu();
        // An open menu makes CanAnimate false, and closing it restarts the idle schedule.
        menu.Opened += (_, _) => { MenuOpen = true; Stop(); };
        menu.Closed += (_, _) => { MenuOpen = false; ScheduleIdle(); };
        UpdateTooltip();
    }

    private void ShowRest() => image.Source = Normal(0);
    private bool Reduced => app.State.ReducedMotion || !SystemParameters.ClientAreaAnimation;
    private bool CanAnimate => Saved.Animations && !Reduced && IsVisible
        && !dockSuspended && !held && !MenuOpen;
    /// <summary>
    /// PointToScreen yields device pixels, and dividing by the DPI scale converts them to window
    /// units; at 150% scaling, 1500 px becomes 1000.
    /// </summary>
    private Point ScreenAt(MouseEventArgs e)
    {
        var point = PointToScreen(e.GetPosition(this));
        var scale = VisualTreeHelper.GetDpi(this);
        return new Point(point.X / scale.DpiScaleX, point.Y / scale.DpiScaleY);
    }

    /// <summary>
    /// Working area of the monitor holding this window, converted from device pixels using this
    /// window's DPI.
    /// </summary>
    private (double Left, double Top, double Right, double Bottom) WorkArea()
    {
        var handle = new WindowInteropHelper(this).Handle;
        if (handle == IntPtr.Zero)
        {
            var fallback = SystemParameters.WorkArea;
            return (fallback.Left, fallback.Top, fallback.Right, fallback.Bottom);
        }
        System.Drawing.Rectangle bounds = System.Windows.Forms.Screen.FromHandle(handle).WorkingArea;
        var scale = VisualTreeHelper.GetDpi(this);
        return (bounds.Left / scale.DpiScaleX, bounds.Top / scale.DpiScaleY,
                bounds.Right / scale.DpiScaleX, bounds.Bottom / scale.DpiScaleY);
    }

    internal BitmapSource[] Frames(string folder)
    {
        // Decode width comes from the window width and the highest monitor scale; a non-positive
        // result falls back to 512.
        int pixels = ArtworkScale.DecodeWidth(Width, Native.MaxMonitorScale());
        if (pixels <= 0) pixels = 512;
        string cacheKey = folder + "@" + pixels;
        if (frames.TryGetValue(cacheKey, out var cached)) return cached;
        string root = SidekickHost.Folder(Kind.Id, folder);
        BitmapSource[] loaded = Directory.Exists(root)
            ? [.. Directory.EnumerateFiles(root, "*.png")
                .OrderBy(f => Path.GetFileName(f), StringComparer.Ordinal)
                .Select(f => SidekickArt.Load(f, pixels))]
            : [];
        frames[cacheKey] = loaded;
        return loaded;
    }

    /// <summary>
    /// Returns frame i or, if there are fewer frames, the first one. With no frames the result is
    /// null, which callers test with "is not { } body".
    /// </summary>
    private BitmapSource Normal(int i)
    {
        var all = Frames("normal");
        return all.Length > i ? all[i] : all.FirstOrDefault()!;
    }

    // Pixel bounds of the character on the transparent canvas.
    internal Box Body
    {
        get
        {
            // Without a picture, a box covering the central 80% is used.
            var picture = SidekickHost.Picture(Kind.Id);
            return picture == null ? new Box(.1, .1, .8, .8)
                                   : Catalog.VisibleBounds(picture, 6);
        }
    }

    private void SetSize(double size)
    {
        // Changes under half a unit are ignored. The rest frame is reset only when nothing is
        // playing, so a running animation is not replaced.
        if (Math.Abs(Width - size) < .5) return;
        Width = Height = size;
        if (!Playing) ShowRest();
    }

    internal void ShowSidekick()
    {
        // Visibility is saved before SyncDock, so SyncDock can seat and show the window on the
        // dock.
        Saved.Visible = true;
        app.Save();
        SyncDock(app.Dock);
        // A dock-suspended companion stays hidden here; SyncDock shows it again once the dock can
        // host it.
        if (!IsVisible && !dockSuspended) { Clamp(); Show(); }
        ScheduleIdle();
    }

    internal void HideSidekick()
    {
        Detach();
        Stop();
        idle.Stop();
        Hide();
        // Saved.Visible becomes false next, so later SyncDock calls return early and cannot show the
        // window again.
        dockSuspended = false;
        Saved.Visible = false;
        app.Save();
    }

    internal void ChooseCurrentPlacement()
    {
        if (app.Dock is not null && app.State.Dock.Enabled) MoveToDock();
        else MoveToDesktop();
    }

    /// <summary>
    /// The current Left and Top, once clamped, become the desktop position, and the size returns to
    /// the desktop size.
    /// </summary>
    internal void MoveToDesktop()
    {
        ClearAssignment();
        Saved.Placement = "desktop";
        Detach();
        dockSuspended = false;
        SetSize(Size);
        Clamp();
        if (Saved.Visible) Show();
        SavePosition();
        ScheduleIdle();
    }

    /// <summary>
    /// Clearing the saved point and the design key makes SyncDock compute a fresh spot on the
    /// current dock.
    /// </summary>
    internal void MoveToDock()
    {
        Saved.Placement = "auto";
        ClearAssignment();
        DockPoint = null;
        dockDesign = null;
        app.Save();
        SyncDock(app.Dock);
    }

    private void ClearAssignment()
    {
        Saved.DockDesign = null;
        Saved.DockX = Saved.DockY = null;
    }

    private void Detach()
    {
        DockedOn = null;
        DockPoint = null;
        dockDesign = null;
    }

    private void Suspend()
    {
        Stop();
        idle.Stop();
        Detach();
        dockSuspended = true;
        if (IsVisible) Hide();
    }

    /// <summary>
    /// Only companions assigned to a design, seated on the dock, or already suspended are hidden
    /// when the dock cannot host them. An "auto" companion sitting on the desktop stays where it
    /// is.
    /// </summary>
    private bool Belongs => Saved.DockDesign != null || DockedOn != null || dockSuspended;

    internal void SyncDock(DockWindow? dock)
    {
        // Skipped while the companion is held, hidden by the user, or pinned to the desktop.
        if (held || !Saved.Visible || Saved.Placement == "desktop") return;
        if (dock is null || !dock.IsLoaded) { if (Belongs) Suspend(); return; }
        string key = dock.Design.Key;
        // A companion assigned to a different dock design is always suspended.
        if (Saved.DockDesign != null && Saved.DockDesign != key) { Suspend(); return; }
        if (dock.IsTucked || dock.Dueling || dock.Skirmish != null || !dock.IsVisible)
        { if (Belongs) Suspend(); return; }
        // When the design changes, a saved point for this design is restored, snapped to its
        // floor.
        if (dockDesign != key)
        {
            DockPoint = null;
            dockDesign = key;
            if (Saved.DockDesign == key && Saved.DockX is { } sx && Saved.DockY is { } sy)
                DockPoint = dock.Design.Floored(sx, sy);
        }
        // With no saved point, DockSpot picks one on the floor line (a fixed 125 on battle
        // designs), taking the feet seat and other companions' spots into account.
        DockPoint ??= DesktopSidekicks.DockSpot(Kind.Id == "email",
            dock.Design.Battle ? 125 : dock.Design.Floor.MidY,
            p => dock.Design.Floored(p.X, p.Y), dock.SeatFeet(), host.Spots(dock, this));
        if (DockPoint is not { } point) { if (Belongs) Suspend(); return; }
        // Settings are written only when the assignment actually changed, not on every sync.
        if (Saved.DockDesign != key || Saved.DockX != point.X || Saved.DockY != point.Y)
        { Saved.DockDesign = key; Saved.DockX = point.X; Saved.DockY = point.Y; app.Save(); }
        DockedOn = dock;
        Follow();
        // A window that was suspended or hidden reappears and restarts its idle schedule.
        if (dockSuspended || !IsVisible) { dockSuspended = false; Show(); ScheduleIdle(); }
        dock.RestackNow();
    }

    /// <summary>
    /// Resizes to the docked size for the dock's scale, then places the window so the artwork's
    /// feet stand on DockPoint relative to the dock's position.
    /// </summary>
    internal void Follow()
    {
        if (DockedOn is not { } dock || DockPoint is not { } point) return;
        SetSize(DesktopSidekicks.DockedSize(Size, dock.Scale));
        (double left, double top) =
            DockDesign.ResidentOrigin(dock.Left, dock.Top, dock.Scale, point,
                                      Width, Body, dock.Design.UnitHeight);
        Left = left; Top = top;
    }

    /// <summary>
    /// Keeps the window inside the work area. With an area from 0 to 1920 and Width 200, Left 1800
    /// becomes 1720. If the window is wider than the area, the right-edge limit wins because Min is
    /// applied last.
    /// </summary>
    private void Clamp()
    {
        var area = WorkArea();
        Left = Math.Min(Math.Max(Left, area.Left), area.Right - Width);
        Top = Math.Min(Math.Max(Top, area.Top), area.Bottom - Height);
    }

    internal void SavePosition()
    {
        // While docked, the position is derived from the dock, so no desktop coordinates are
        // saved.
        if (DockedOn != null) return;
        Clamp(); Saved.X = Left; Saved.Y = Top; app.Save();
    }

    private void Drag()
    {
        dragging = true; ReleaseMouseCapture(); BeginDrag();
        // DragMove blocks until the button is released and throws InvalidOperationException if the
        // left button is no longer down. The finally block always clears held and runs FinishDrag.
        try { DragMove(); } catch (InvalidOperationException) { }
        finally { held = false; FinishDrag(); dragging = false; }
    }

    internal void BeginDrag()
    {
        // Detaching stops Follow from snapping the window back to the dock during the drag.
        Stop(); Detach(); dockSuspended = false;
        if (Layering.Front) Native.RaiseTopmost(this);
        StartKick();
    }

    private void StartKick()
    {
        if (!Saved.Animations || Reduced || !IsVisible ||
            Normal(0) is not { } body) return;
        kicks = SidekickArt.KickFrames(Kind, body);
        KickFrame = 0; ActiveMotion = "drag-kick";
        image.Source = kicks[0]; kick.Interval = TimeSpan.FromSeconds(DesktopSidekicks.KickFrame); kick.Start();
    }

    /// <summary>
    /// Loops the kick frames; with 4 frames, index 3 wraps to 0. The loop ends and the rest frame
    /// returns once the button is released or animation is no longer allowed.
    /// </summary>
    private void StepKick()
    {
        if (kicks == null || !held || !Saved.Animations || !IsVisible || Reduced)
        { kick.Stop(); Stop(); return; }
        KickFrame = (KickFrame + 1) % kicks.Length;
        image.Source = kicks[KickFrame];
    }

    internal void FinishDrag()
    {
        // The kick state and phase are read before Stop, because Stop resets ActiveMotion to
        // "none".
        bool kicking = ActiveMotion == "drag-kick";
        double phase = DesktopSidekicks.Phase(KickFrame);
        Stop();
        var dock = app.Dock;
        if (dock?.IsVisible == true && !dock.IsTucked && !dock.Dueling && dock.Skirmish == null)
        {
            var art = Body;
            // The feet position is computed from the window's rectangle and the artwork bounds in
            // dock units, then snapped to the floor.
            var feet = DockDesign.FeetFromWindow(Left, Top, Width, art,
                dock.Left, dock.Top, dock.Scale, dock.Design.UnitHeight);
            var point = dock.Design.Floored(feet.X, feet.Y);
            if (DesktopSidekicks.OnFloor(feet, point))
            {
                Saved.Placement = "auto";
                ClearAssignment();
                // Setting dockDesign to the current key keeps SyncDock from discarding this point,
                // and SyncDock then saves it as the assignment.
                DockPoint = point;
                dockDesign = dock.Design.Key;
                SyncDock(dock);
                dock.ReactToLanding(0);
                if (kicking) Settle(phase);
                else ScheduleIdle();
                return;
            }
        }
        // A drop anywhere other than the dock floor, or while the dock cannot host the companion,
        // leaves the companion on the desktop where it was dropped.
        MoveToDesktop();
        if (kicking) Settle(phase);
    }

    private void Settle(double phase)
    {
        if (Normal(0) is not { } body) return;
        // Settle frames continue from the kick phase captured before the drag ended, played at
        // 0.045 s per frame.
        RunMotion(DesktopSidekicks.Settle.Select(s =>
            SidekickArt.KickFrame(Kind, body, phase, s)).ToArray(), DesktopSidekicks.SettleFrame,
            "drag-settle");
        ScheduleIdle();
    }

    internal void Stop()
    {
        motion.Stop(); kick.Stop(); playing = null; ActiveMotion = "none";
        image.Source = Normal(0);
    }

    /// <summary>
    /// Does nothing when animation is not allowed or there are no frames. The first frame is shown
    /// immediately and the motion timer advances the rest.
    /// </summary>
    private void RunMotion(BitmapSource[] images, double interval, string name)
    {
        if (!CanAnimate || images.Length == 0) return;
        Stop(); ActiveMotion = name; playing = images; frameIndex = 0;
        image.Source = images[0]; motion.Interval = TimeSpan.FromSeconds(interval); motion.Start();
    }

    private void StepMotion()
    {
        if (playing == null || !CanAnimate) { Stop(); return; }
        // After the last frame the rest frame returns. A two-frame blink at 0.075 s shows frame 0
        // at start, frame 1 at 75 ms, and the rest frame at 150 ms.
        if (++frameIndex >= playing.Length) { Stop(); return; }
        image.Source = playing[frameIndex];
    }

    internal void Play(string folder) => RunMotion(Frames(folder), DesktopSidekicks.ClickFrame, folder);

    /// <summary>
    /// Acts as a one-shot timer: Fidget stops it on each tick and calls this again with a new
    /// random wait.
    /// </summary>
    internal void ScheduleIdle()
    {
        idle.Stop();
        if (!Saved.Animations || !IsVisible || dockSuspended) return;
        idle.Interval = TimeSpan.FromSeconds(DesktopSidekicks.IdleWait(random.NextDouble()));
        idle.Start();
    }

    private void Fidget()
    {
        idle.Stop();
        if (CanAnimate && !Playing)
        {
            // nextGesture starts at its default value, so the first idle tick that can animate
            // performs a gesture.
            if (DateTime.UtcNow >= nextGesture)
            {
                PerformGesture();
                nextGesture = DateTime.UtcNow.AddSeconds(
                    DesktopSidekicks.GestureGap(random.NextDouble()));
            }
            else if (DesktopSidekicks.FaceMotion(Kind.Id))
            {
                // Between gestures, companions with a face glance one time in three, in a random
                // direction, and blink otherwise.
                if (random.Next(3) == 0) Glance(random.Next(2) == 0);
                else Blink();
            }
        }
        ScheduleIdle();
    }

    internal void PerformGesture()
    {
        if (!DesktopSidekicks.FaceMotion(Kind.Id))
        {
            RunMotion(Frames("click/" + Kind.Click), DesktopSidekicks.GestureFrame, "gesture");
            return;
        }
        if (random.Next(2) == 0)
        {
            RunMotion(Frames(DesktopSidekicks.Peek(Kind.Id)), DesktopSidekicks.GestureFrame, "peek");
            return;
        }
        var normal = Frames("normal");
        // The greeting indexes into the normal frames and runs only when exactly five exist.
        if (normal.Length != 5) return;
        RunMotion(DesktopSidekicks.Greeting(Kind.Id).Select(i => normal[i]).ToArray(), DesktopSidekicks.GreetingFrame, "greeting");
    }

    internal void Blink()
    {
        if (!DesktopSidekicks.FaceMotion(Kind.Id) || Normal(0) is not { } body
            || Frames("face").FirstOrDefault() is not { } lids) return;
        var blink = SidekickArt.Blink(Kind.Id, body, lids);
        // The same closed-lid frame is used twice, so the lids stay shut for two ticks.
        RunMotion([blink, blink], DesktopSidekicks.BlinkFrame, "blink");
    }

    internal void Glance(bool right)
    {
        if (DesktopSidekicks.FaceMotion(Kind.Id) is false ||
            Normal(0) is not { } body) return;
        RunMotion(DesktopSidekicks.Glance.Select(a =>
            SidekickArt.Gaze(Kind.Id, body, a * (right ? 1 : -1))).ToArray(), DesktopSidekicks.GlanceFrame, "glance");
    }

    private void HoverAttention()
    {
        // Reacts at most once every 5 seconds and never interrupts a running animation.
        if (Playing || (DateTime.UtcNow - lastHover).TotalSeconds <= DesktopSidekicks.HoverCooldown || !CanAnimate) return;
        lastHover = DateTime.UtcNow;
        if (DesktopSidekicks.FaceMotion(Kind.Id))
        {
            var pointer = System.Windows.Forms.Cursor.Position;
            var scale = VisualTreeHelper.GetDpi(this);
            // The cursor position is in device pixels, so it is scaled before being compared with
            // the window's centre to choose the glance direction.
            Glance(pointer.X / scale.DpiScaleX > Left + Width / 2);
        }
        else PerformGesture();
    }

    /// <summary>
    /// Resolution order: the saved destination; for "files", the Downloads folder under the user
    /// profile; otherwise the default link, but only if its scheme is registered.
    /// </summary>
    internal string? Destination()
    {
        if (!string.IsNullOrEmpty(Saved.Destination)) return Saved.Destination;
        if (Kind.Id == "files") return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        string? link = DesktopSidekicks.DefaultLink(Kind.Id);
        return link != null && Registered(link) ? link : null;
    }

    private static bool Registered(string link)
    {
        // A link such as "scheme:" is trimmed to "scheme", and the scheme counts as registered
        // when its key under the classes root has a "URL Protocol" value.
        string root = link.TrimEnd(':');
        using var key = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(root);
        return key?.GetValue("URL Protocol") != null;
    }

    internal int Clicks { get; private set; }
    internal void Press()
    {
        Clicks++;
        // With nothing to open, the shortcut editor appears instead of the click animation.
        if (Destination() is not { } target) { EditShortcut(); return; }
        Play("click/" + Kind.Click);
        if (!Open(target) && MessageBox.Show(this,
            "Choose a new destination for the " + Kind.Title + ".",
            "Couldn’t open this shortcut", MessageBoxButton.OKCancel,
            MessageBoxImage.Warning) == MessageBoxResult.OK) EditShortcut();
    }

    private static bool Open(string target)
    {
        if (OpenHook != null) return OpenHook(target);
        try
        {
            // A rooted path that does not exist fails without a launch attempt. Anything else goes
            // to the shell, and any exception counts as a failure.
            if (Path.IsPathRooted(target) && !File.Exists(target) && !Directory.Exists(target)) return false;
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = true })?.Dispose();
            return true;
        }
        catch (Exception) { return false; }
    }

    private void SetDestination(string? target)
    {
        Saved.Destination = target;
        app.Save();
        UpdateTooltip();
    }

    private void UpdateTooltip()
    {
        string? target = Destination();
        string label = target == null ? "your shortcut"
            : target.StartsWith("http", StringComparison.OrdinalIgnoreCase) && Uri.TryCreate(target, UriKind.Absolute, out var u) ? u.Host
            : Path.IsPathRooted(target) ? Path.GetFileName(target.TrimEnd('\\')) : target.TrimEnd(':');
        ToolTip = Kind.Title + ": click to open " + label + ". Right-click to change it.";
    }

    internal void EditShortcut()
    {
        // MenuOpen keeps animations off while the dialogs are shown; the finally block clears it
        // and restarts the idle schedule.
        MenuOpen = true; Stop();
        try
        {
            // A null choice from the hook leaves the destination unchanged.
            if (ChooseHook != null) { if (ChooseHook() is { } choice) SetDestination(choice); return; }
            int kind = ShortcutChoice.Ask(this, Kind.Title);
            // Ask's result selects the editor: 1 for a file, 2 for a folder, 3 for a website; any
            // other value changes nothing.
            if (kind == 1)
            {
                var dialog = new Microsoft.Win32.OpenFileDialog { Title = "Choose an app or file for the " + Kind.Title,
                    Filter = "All files (*.*)|*.*",
                    InitialDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu), "Programs") };
                if (dialog.ShowDialog(this) == true) SetDestination(dialog.FileName);
            }
            else if (kind == 2)
            {
                var dialog = new Microsoft.Win32.OpenFolderDialog { Title = "Choose a folder for the " + Kind.Title };
                if (dialog.ShowDialog(this) == true) SetDestination(dialog.FolderName);
            }
            else if (kind == 3)
            {
                // The website prompt is prefilled only when the current destination is a web
                // address.
                string current = Saved.Destination?.StartsWith("http", StringComparison.OrdinalIgnoreCase) == true ? Saved.Destination! : "";
                if (LinkPrompt.Ask(this, "Website for the " + Kind.Title,
                        "Enter the page you want this sidekick to open.", current) is { } website)
                    SetDestination(website);
            }
        }
        finally { MenuOpen = false; ScheduleIdle(); }
    }

    internal void FillMenuForTest() => FillMenu();
    internal ContextMenu Menu => menu;
    /// <summary>
    /// The menu is rebuilt each time it opens, so check marks and the dock or desktop item reflect
    /// the current state.
    /// </summary>
    private void FillMenu()
    {
        menu.Items.Clear();
        if (Kind.Id == "email")
        {
            Item("Use Gmail", () => SetDestination("https://mail.google.com/mail/"),
                Destination()?.StartsWith("https://mail.google.com", StringComparison.OrdinalIgnoreCase) ?? false);
            // Clearing the destination makes Destination fall back to the default link.
            Item("Use Default Mail App", () => SetDestination(null));
            menu.Items.Add(new Separator());
        }
        Item("Change Shortcut…", EditShortcut);
        if (DockedOn != null) Item("Move to Desktop", MoveToDesktop);
        else Item("Move to Dock", MoveToDock);
        menu.Items.Add(new Separator());
        foreach (var size in DesktopSidekicks.Sizes)
        {
            double value = size.Pixels;
            // A size is checked when it is within 1 unit of the current size.
            Item(size.Name, () => ChangeSize(value), Math.Abs(Size - value) < 1);
        }
        menu.Items.Add(new Separator());
        Item("Play a Dance", () => Play("dance/" + Kind.Dance));
        Item("Animations", () => { Saved.Animations = !Saved.Animations; app.Save(); Stop(); ScheduleIdle(); },
            Saved.Animations);
        menu.Items.Add(new Separator());
        Item("Hide Sidekick", () => host.Remove(Kind.Id));
    }

    internal void ChangeSize(double size)
    {
        // The stored size is clamped to the range 70 to 240. Both frame caches are dropped so art
        // is rebuilt at the new size.
        Saved.Size = Math.Clamp(size, DesktopSidekicks.MinSize, DesktopSidekicks.MaxSize);
        app.Save();
        frames.Clear();
        kicks = null;
        if (DockedOn != null) Follow();
        else
        {
            // The bottom edge stays fixed on the desktop: with Top 500 and Height 100 the bottom
            // is 600, and a new Height of 150 gives Top 450.
            double bottom = Top + Height;
            SetSize(Size);
            Top = bottom - Height;
            SavePosition();
        }
        ShowRest();
    }

    private MenuItem Item(string header, Action click, bool? isChecked = null)
    {
        var i = new MenuItem { Header = header };
        // Items become checkable only when a check state is passed in.
        if (isChecked != null) { i.IsCheckable = true; i.IsChecked = isChecked.Value; }
        i.Click += (_, _) => click(); menu.Items.Add(i); return i;
    }
}
