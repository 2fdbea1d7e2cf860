/*
 * Runs a borderless, transparent dock window that hosts companion windows as seats and drives all
 * of their activity from dispatcher timers. Settings decide who sits where: Acquire turns them
 * into seats, Fit sizes each one and Place positions it from the dock's Left, Top and Scale, so
 * every move or resize of the dock re-places the seats. A 30 fps frame timer runs only while
 * something is moving, and each frame runs either the duel, the skirmish, or the toy, training and
 * visit ticks; one-second timers start idle visits and walks. Pointer handlers turn presses into
 * toy clicks, dock drags, spring pulls or edge tucks, and tucking hides the dock behind an edge
 * handle while its helper windows follow. Battles, skirmishes, training and visits are kept apart:
 * each start path cancels or refuses the others first.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Forms = System.Windows.Forms;

namespace CompanionDock;

// Small companions living on a desktop dock with clickable toys, training, walks, team battles and skirmishes.
public sealed class DockWindow : Window, ILayered
{
    /// <summary>
    /// Owning application; dock settings are read through DockSettings (app.State.Dock), and changes made here
    /// are persisted with app.Save().
    /// </summary>
    readonly App app;
    /// <summary>
    /// Drawing surface for the dock art; it is the window's content and also the keyboard-focus
    /// target for toy navigation.
    /// </summary>
    readonly DockCanvas canvas;
    /// <summary>
    /// Separate overlay window for bursts, casts, flashes, arrows and shields; it is moved with
    /// Follow whenever the dock moves or resizes.
    /// </summary>
    readonly DockEffectsWindow effects;
    /// <summary>
    /// Created only for arcade designs, so it is null elsewhere and every use goes through a
    /// null-conditional call.
    /// </summary>
    readonly DockSpringWindow? springToy;
    /// <summary>
    /// Created only when the design has front toys; rendered again after anything that changes toy
    /// state.
    /// </summary>
    readonly DockFrontToysWindow? frontToys;
    /// <summary>
    /// Striking-toy physics, built with !design.Arcade; its Offset, HitAt and Moving feed drawing,
    /// hit testing and the frame timer's busy check.
    /// </summary>
    readonly StrikingSpring spring;
    /// <summary>
    /// Every time value in this class is seconds from this stopwatch (read through Now), so
    /// deadlines such as nextIdle or latchUntil only compare with Now, not with wall time.
    /// </summary>
    readonly Stopwatch clock = Stopwatch.StartNew();
    /// <summary>
    /// Queue of pending toy strikes: false for a single click or bag attack, true for a
    /// double-click cast; TickToys hands them out one at a time to rotating residents.
    /// </summary>
    readonly ToyGestures gestures = new();
    /// <summary>
    /// Due times of the follow-up ball hits after a Cat Assist at the toy; they are added in rising
    /// order (Now+1 to Now+8) and consumed from the front.
    /// </summary>
    readonly List<double> catHits = [];
    /// <summary>
    /// While a caster is hidden for a comet or streamed move, TickToys keeps the gesture queue even
    /// if no seat counts as available, because the hidden window's zero opacity makes it briefly
    /// unavailable.
    /// </summary>
    double castHiddenUntil;
    /// <summary>
    /// Current residents in lineup order; the order decides home spots, whose turn comes next for
    /// visits and training, and which seat is Resident.
    /// </summary>
    readonly List<Seat> seats = [];
    /// <summary>
    /// Seats the user is dragging right now; automatic placement, battles and visits leave these
    /// alone so they don't fight the drag.
    /// </summary>
    readonly HashSet<Seat> carried = [];
    (double X, double Y)? grab;
    /// <summary>
    /// Non-null while a team battle runs; many entry points return early when it is set.
    /// </summary>
    DockDuel? duel;
    DockFireworksWindow? fireworks;
    /// <summary>
    /// Non-null while a free-for-all skirmish runs on a non-battle dock.
    /// </summary>
    DockSkirmish? skirmish;
    /// <summary>
    /// The single walk in progress, either a toy visit or a plain wander; only one actor walks at a
    /// time.
    /// </summary>
    ToyVisit? visit;
    /// <summary>
    /// Name of the last actor picked for a visit or wander; the next search starts just after it so
    /// residents take turns.
    /// </summary>
    string? lastVisitor;
    /// <summary>
    /// Toy used by the previous idle visit, excluded from the next random pick so the same toy is
    /// not chosen twice in a row.
    /// </summary>
    DockRegion? lastIdleToy;
    /// <summary>
    /// Roster captured when the skirmish starts; EndSkirmish restores exactly these seats.
    /// </summary>
    List<Seat> skirmishers = [];
    /// <summary>
    /// Per attacker id, the target id and battle time of its latest action; TickSkirmish turns it
    /// into a short lean toward the target.
    /// </summary>
    readonly Dictionary<string, (string Target, double Time)> lunges = new();
    /// <summary>
    /// Spring hit rectangle captured when the bag is pressed; ActiveLatch passes it to hit testing
    /// until latchUntil, one double-click time plus 0.1 s later.
    /// </summary>
    Box? latch;
    double latchUntil;
    /// <summary>
    /// Time after which the idle timer may start an automatic visit; many actions push it 20 s or
    /// more into the future.
    /// </summary>
    double nextIdle;
    /// <summary>
    /// Start time of the current training session, or -1 when nobody is training.
    /// </summary>
    internal double TrainingStart { get; private set; } = -1;
    /// <summary>
    /// End times of the left (0) and right (1) arcade effects.
    /// </summary>
    internal readonly double[] ArcadeUntil = [0, 0];
    /// <summary>
    /// Last use time of the reminder (0) and clipboard (1) toys; starting at -100 makes their age
    /// far past the 3 s animation window.
    /// </summary>
    internal readonly double[] UtilityAt = [-100, -100];
    /// <summary>
    /// Recent toy plays used by toy artwork; pruned to the last 5 s and capped at 12 entries.
    /// </summary>
    readonly List<(DockRegion Kind, double At)> toyPlays = [];
    /// <summary>
    /// Strength of the latest bag bounce; only updated on starfall designs.
    /// </summary>
    internal double StrikeStrength { get; private set; } = 1;
    /// <summary>
    /// lastBeat is the last training beat already struck, trainingIndex where the next training
    /// search starts, and toyFocus the keyboard-focused toy index or -1.
    /// </summary>
    int lastBeat = -1, trainingIndex, toyFocus = -1;
    /// <summary>
    /// Time of the previous frame, or -1 when the frame timer has just stopped, so the first frame
    /// after a restart advances by zero.
    /// </summary>
    double lastTick = -1;
    /// <summary>
    /// Seat currently training; only meaningful while TrainingStart is non-negative.
    /// </summary>
    Seat? trainee;
    /// <summary>
    /// Set once the trainee has turned to walk home, so the turn is made only once per session.
    /// </summary>
    bool turnedHome;
    /// <summary>
    /// Edge handle shown while the dock is tucked; null otherwise.
    /// </summary>
    EdgeHandleWindow? handle;
    /// <summary>
    /// Position to return to when untucked; being non-null is what IsTucked tests.
    /// </summary>
    Point? tuckedOrigin;
    /// <summary>
    /// Edge the dock is tucked against; LayerChanged reuses it to tuck again on the same side.
    /// </summary>
    TuckSide? tuckedSide;
    /// <summary>
    /// One arrow window per tuck side, placed around the artwork by PlaceArrows.
    /// </summary>
    readonly DockArrowWindow[] arrows;
    readonly DockResizeWindow resizer;
    /// <summary>
    /// Count of basic (slot 0) pack attacks per character name, passed on as the move occurrence.
    /// </summary>
    readonly Dictionary<string, int> attackCounts = [];
    /// <summary>
    /// True when the bottom strip is collapsed to its handle and the seats in it are hidden.
    /// </summary>
    bool bottomCollapsed;
    /// <summary>
    /// Checks once a second whether a random walk is due.
    /// </summary>
    readonly DispatcherTimer wander = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// The first walk comes 8 to 16 s after construction.
    /// </summary>
    double nextWalk = 8 + Random.Shared.NextDouble() * 8;
    /// <summary>
    /// Show and tuck buttons that exist only while the dock is tucked into the bottom strip.
    /// </summary>
    StripButtonWindow? stripShow, stripTuck;
    /// <summary>
    /// Drives the peek visitor four times a second on designs that have one.
    /// </summary>
    readonly DispatcherTimer visitorClock = new() { Interval = TimeSpan.FromSeconds(.25) };
    /// <summary>
    /// Runs the landing dip at about 60 frames a second.
    /// </summary>
    readonly DispatcherTimer rebound = new() { Interval = TimeSpan.FromSeconds(1 / 60.0) };
    /// <summary>
    /// Peek visitor state; created only when HasVisitor is true at construction.
    /// </summary>
    DockPeekVisitor? visitor;
    /// <summary>
    /// Windows hidden during a resize preview, with the opacity each one had, so EndResize can
    /// restore them.
    /// </summary>
    readonly List<(Window Window, double Opacity)> veiled = [];
    /// <summary>
    /// Time the landing dip starts, which may be slightly in the future because of the delay.
    /// </summary>
    double reboundStart;
    /// <summary>
    /// Dock position before the dip; CancelRebound puts the window back here.
    /// </summary>
    Point? reboundRest;
    /// <summary>
    /// Pointer state: press is the screen point of the button-down in DIPs, pending the toy waiting
    /// for a click, pendingEdge a press on the tuck target, and moving a platform press that will
    /// become a dock drag.
    /// </summary>
    Point press; DockRegion? pending; int pendingCount; bool pendingEdge, moving;
    /// <summary>
    /// During a resize, startWidth is the width at the start of the drag and previewWidth the width
    /// shown in the preview.
    /// </summary>
    DockResizePreview? preview; double startWidth, previewWidth;
    /// <summary>
    /// Delays a single toy click by the double-click time so that a second click can replace it.
    /// </summary>
    DispatcherTimer? pendingClick;
    /// <summary>
    /// The cloud battle windmill keeps spinning until this time.
    /// </summary>
    double windmillUntil;
    /// <summary>
    /// toyActor is the last resident that took a queued toy gesture; catActor is the resident whose
    /// cat delivers the follow-up hits.
    /// </summary>
    Seat? toyActor, catActor;
    /// <summary>
    /// Receives the milliseconds each frame took, when set.
    /// </summary>
    internal Action<double>? TickCost;
    /// <summary>
    /// When set, receives the shortcut kind and target instead of a process being started.
    /// </summary>
    internal Action<string, string>? ShortcutOpened;
    /// <summary>
    /// Static, so measured artwork bounds are shared by every dock instance with the same design
    /// key.
    /// </summary>
    static readonly Dictionary<string, (double, double, double, double)> artFractions = new();

    /// <summary>
    /// Builds a non-activating, transparent, taskbar-less window, sizes it from settings, creates
    /// the helper windows and wires the timers; seats are created later, on Loaded.
    /// </summary>
    public DockWindow(App app, DockDesign design)
    {
        this.app = app;
        Design = design;
        Title = design.GalleryTitle;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        // Stays above other windows only on the front layer; on the desktop layer Reorder chains
        // it below normal windows instead.
        Topmost = Layering.Front;
        ShowInTaskbar = false;
        ResizeMode = ResizeMode.NoResize;
        ShowActivated = false;
        Layering.Track(this);
        // Width stays between 180 and 1400 DIPs and height follows the design aspect; for example
        // width 440 with aspect 0.5 gives height 220 and Scale 1.
        Width = Math.Clamp(DockSettings.WidthFor(design), 180, 1400);
        Height = Width * design.DesignAspect;
        canvas = new(this);
        Content = canvas;
        AutomationProperties.SetName(this, design.GalleryTitle);
        canvas.Focusable = true; canvas.FocusVisualStyle = null;
        canvas.PreviewKeyDown += (_, e) => OnKey(e);
        canvas.LostKeyboardFocus += (_, _) => canvas.InvalidateVisual();
        // Any mouse press on the canvas clears keyboard toy focus so the focus ring disappears.
        canvas.PreviewMouseDown += (_, _) => { toyFocus = -1; canvas.InvalidateVisual(); };
        effects = new(this);
        spring = new(!design.Arcade);
        arrows = TuckArrows.Sides.Select(side => new DockArrowWindow(this, side)).ToArray();
        resizer = new(this);
        if (design.Arcade) springToy = new(this);
        if (design.HasFrontToys) frontToys = new(this);
        frame.Tick += (_, _) => Tick();
        // Automatic play starts only when nobody is training and nextIdle has passed;
        // BeginIdleVisit reschedules nextIdle whether or not a visit starts.
        idle.Tick += (_, _) => { if (TrainingStart < 0 && Now > nextIdle) BeginIdleVisit(); };
        wander.Tick += (_, _) => TickWander();
        Loaded += (_, _) => wander.Start();
        Closed += (_, _) => wander.Stop();
        // Position restore, helper windows and seats wait for Loaded, because Acquire and
        // PlaceArrows return early until the window is loaded.
        Loaded += (_, _) =>
        {
            RestorePosition(); springToy?.Open(); frontToys?.Open(); effects.Open();
            // The foreach body is only the arrow owner assignment; resizer.Owner and PlaceArrows
            // run once after the loop.
            foreach (var arrow in arrows) arrow.Owner = this; resizer.Owner = this; PlaceArrows();
            Acquire(); UpdateIdle(); app.Sidekicks?.SyncDock();
        };
        SizeChanged += (_, _) => app.Sidekicks?.Follow(this);
        IsVisibleChanged += (_, _) => app.Sidekicks?.SyncDock();
        // Every helper window and seat is moved along with the dock; a cloud battle dock also
        // spins its windmill for 0.15 s after each move.
        LocationChanged += (_, _) =>
        {
            PlaceResidents(); app.Sidekicks?.Follow(this); springToy?.Follow(); frontToys?.Follow();
            effects.Follow(); fireworks?.Follow(); PlaceArrows();
            if (Design.Style == TeamStyle.Cloud && Design.Battle)
            { windmillUntil = Math.Max(windmillUntil, Now + .15); Animate(); }
        };
        rebound.Tick += (_, _) => TickRebound();
        // The visitor timer is wired only for designs that have a visitor, so on other designs
        // visitor stays null.
        if (HasVisitor)
        {
            visitor = new(Now, null);
            visitorClock.Tick += (_, _) => TickVisitor();
            Loaded += (_, _) => visitorClock.Start();
        }
        // Stops every timer and closes the helper windows this dock owns; seat windows are handled
        // through Release, not here.
        Closed += (_, _) => { rebound.Stop(); visitorClock.Stop(); frame.Stop(); idle.Stop(); pendingClick?.Stop(); springToy?.Close(); frontToys?.Close(); effects.Close(); fireworks?.Close(); handle?.Close(); CloseStrip(); foreach (var arrow in arrows) arrow.Close(); resizer.Close(); preview?.Close(); };
    }

    public DockDesign Design { get; }
    /// <summary>
    /// Seconds since the dock was created; the single clock for all timing here.
    /// </summary>
    internal double Now => clock.Elapsed.TotalSeconds;
    internal double MusicUntil { get; private set; }
    DockSettings DockSettings => app.State.Dock;
    /// <summary>
    /// The design is laid out 440 units wide, so Width 660 gives Scale 1.5 and every design unit is
    /// 1.5 DIPs.
    /// </summary>
    public double Scale => Width / DockDesign.Units;
    /// <summary>
    /// Motion is reduced when the user setting asks for it or when Windows turns off client-area
    /// animation.
    /// </summary>
    internal bool Reduced => app.State.ReducedMotion || !SystemParameters.ClientAreaAnimation;
    /// <summary>
    /// The latch counts only until latchUntil; after that hit testing gets null.
    /// </summary>
    internal Box? ActiveLatch => Now < latchUntil ? latch : null;
    /// <summary>
    /// System double-click time, converted from milliseconds to seconds.
    /// </summary>
    static double DoubleClickSeconds => Forms.SystemInformation.DoubleClickTime / 1000.0;
    /// <summary>
    /// A seat can act only if it stands on the dock, the dock is not tucked, and its window is
    /// visible with non-zero opacity; a caster hidden at opacity 0 counts as unavailable.
    /// </summary>
    bool Available(Seat s) => !s.Outside && tuckedOrigin == null && s.Window.IsVisible && s.Window.Opacity > 0;
    public bool IsTucked => tuckedOrigin != null;
    /// <summary>
    /// Frame timer at 30 fps, started on demand by Animate and stopped by Tick when nothing is
    /// moving.
    /// </summary>
    readonly DispatcherTimer frame = new() { Interval = TimeSpan.FromSeconds(1.0 / 30) };
    readonly DispatcherTimer idle = new() { Interval = TimeSpan.FromSeconds(1) };

    // The striking toy's reach is bounded by the current screen's edges.
    internal (double X, double Y) Offset => Design.Battle ? spring.BattleSway(Now, Reduced) :
        spring.Offset(Now, Reduced, (ScreenDip(false).Left - Left) / Scale - 319, (ScreenDip(false).Right - Left) / Scale - 423);

    /// <summary>
    /// Converts the device-pixel bounds of the screen holding this window into DIPs with this
    /// window's DPI; for example 1920 px at 150% scale gives 1280 DIPs.
    /// </summary>
    Rect ScreenDip(bool workArea)
    {
        var dpi = VisualTreeHelper.GetDpi(this);
        var screen = Forms.Screen.FromHandle(new WindowInteropHelper(this).Handle);
        var area = workArea ? screen.WorkingArea : screen.Bounds;
        return new(area.Left / dpi.DpiScaleX, area.Top / dpi.DpiScaleY, area.Width / dpi.DpiScaleX, area.Height / dpi.DpiScaleY);
    }

    void RestorePosition()
    {
        // The stored position is checked against currently-attached screens; if the monitor arrangement changed
        // enough to make it unreachable, recover by restoring the default taskbar-adjacent location.
        if (DockSettings.Left is { } l && DockSettings.Top is { } t && l + Width > SystemParameters.VirtualScreenLeft - 0 && l < SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth && t + Height > SystemParameters.VirtualScreenTop && t < SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight)
        { Left = l; Top = t; return; }
        // Reached when no position is stored or the saved rectangle does not overlap the virtual
        // screen at all; even a small overlap keeps the saved spot.
        ResetPosition();
    }

    /// <summary>
    /// Centers the dock horizontally in the primary work area, 20 DIPs above its bottom, and stores
    /// that as the new position.
    /// </summary>
    public void ResetPosition()
    {
        var dip = SystemParameters.WorkArea;
        Left = dip.Left + (dip.Width - Width) / 2; Top = dip.Bottom - 20 - Height; SavePosition();
    }
    /// <summary>
    /// Width is remembered per design, and also as the shared width for non-battle designs, so a
    /// battle dock's size does not change other designs.
    /// </summary>
    void SavePosition() { DockSettings.Left = Left; DockSettings.Top = Top; DockSettings.Widths[Design.Key] = Width; if (!Design.Battle) DockSettings.Width = Width; app.Save(); }
    /// <summary>
    /// Untucks first so RestorePosition works on the real dock, then recalls every seat, including
    /// ones dragged onto the desktop.
    /// </summary>
    public void BringBack() { if (IsTucked) ToggleTuck(); RestorePosition(); foreach (var seat in seats.ToList()) Recall(seat.Window); }
    /// <summary>
    /// Revised designs follow their per-design toy-play switch and wait 35 to 75 s; the others
    /// follow AutoTrain and wait 20 s.
    /// </summary>
    public void UpdateIdle() { idle.IsEnabled = Design.Revised is not null ? DockSettings.ToyPlayFor(Design) : DockSettings.AutoTrain; nextIdle = Now + (Design.Revised is null ? 20 : RandomIdle()); }
    /// <summary>
    /// Uniform between 35 and 75 seconds.
    /// </summary>
    static double RandomIdle() => 35 + Random.Shared.NextDouble() * 40;

    // Installed residents, in settings order. Empty is valid: the dock remains visible but has nobody on it.
    public void Acquire()
    {
        // Before Loaded there is nothing to place seats against; the Loaded handler calls Acquire
        // again.
        if (!IsLoaded) return;
        // A lineup change invalidates the skirmish roster and any trainee, so both are stopped
        // first.
        EndSkirmish();
        CancelTraining();
        // Battle designs list both teams in formation order as (side, name); other designs put all
        // members on side 0; names not available in the collection are dropped.
        var wanted = (Design.Battle
            ? Enumerable.Range(0, 2).SelectMany(side => DockDesign.FormationOrder(DockSettings.Teams[side]).Select(name => (side, name))).ToList()
            : DockSettings.MembersFor(Design).Select(name => (side: 0, name)).ToList())
            .Where(w => app.Collection.Available(w.name)).ToList();
        // A companion listed on both teams keeps its copy on the side opposite the original seat.
        if (Design.Battle) foreach (var name in DockSettings.Teams[0].Intersect(DockSettings.Teams[1])) if (seats.Where(s => s.Name == name).ToList() is [var original] && DockSettings.CopySide(name) != 1 - original.Side) { DockSettings.CopySides[name] = 1 - original.Side; app.Save(); }

        // Reuse pass: each wanted entry takes an existing seat with the same side and name,
        // otherwise one with the same name whose current (side, name) is no longer wanted, so a
        // companion moved between teams keeps its window.
        var old = new List<Seat>(seats);
        var next = new Seat[wanted.Count];
        for (var i = 0; i < wanted.Count; i++)
        {
            var (side, name) = wanted[i];
            var seat = old.FirstOrDefault(s => s.Side == side && s.Name == name)
                       ?? old.FirstOrDefault(s => s.Name == name && !wanted.Contains((s.Side, s.Name)));
            // Removing the seat from old stops it from being claimed twice and leaves in old only
            // the seats that have to go.
            if (seat is not null) { old.Remove(seat); seat.Side = side; next[i] = seat; }
        }
        // A seat being removed ends a running duel; if nobody leaves but new seats must still be
        // created, the duel's Reopen is called instead.
        if (old.Count > 0) EndDuel(); else if (next.Any(s => s is null)) duel?.Reopen();
        // Departing seats go back to their desktop size and position; guests are closed.
        foreach (var removed in old.ToList()) ReleaseSeat(removed, true);
        // Fill pass: entries not matched by a reused seat get the desktop companion window or a
        // new dock guest.
        for (var i = 0; i < wanted.Count; i++)
        {
            if (next[i] is not null) continue;
            var (side, name) = wanted[i];
            // The desktop companion joins unless it is the copy or already seated; otherwise a dock guest is created.
            if (app.Companion(name) is { } original && (!Design.Battle || !DockSettings.IsCopy(name, side)) && !next.Any(s => s?.Window == original))
                next[i] = new() { Window = original, Name = name, Side = side };
            else next[i] = NewGuest(side, name);
        }
        // Every slot has been filled by now; OfType also drops any null.
        seats.Clear(); seats.AddRange(next.OfType<Seat>());
        foreach (var seat in seats)
        {
            // Each seat is bound to this dock and owned by it so it moves and closes with the
            // dock, and any running action is stopped before it is re-faced.
            var companion = seat.Window; companion.Dock = this; companion.Owner = this; companion.StopAction();
            companion.Face(Toward(seat), "neutral");
            // The dock-specific size must be applied before placement.
            Fit(seat);
            Place(seat);
        }
        Restack();
    }
    /// <summary>
    /// Requires a stored profile with this name, since First throws when there is none; the guest
    /// window is shown straight away and closed when its seat is released.
    /// </summary>
    Seat NewGuest(int side, string name)
    {
        var profile = app.State.Companions.First(p => p.Name == name);
        var window = new CompanionWindow(app, profile, 0) { Dock = this, Title = $"Companion Dock — {name} (dock guest)" };
        window.Show();
        return new() { Window = window, Name = name, Side = side, Guest = true };
    }

    /// <summary>
    /// Detaches a seat from the dock; guests are closed, and other companions return to their
    /// desktop size only when restore is true.
    /// </summary>
    void ReleaseSeat(Seat s, bool restore)
    {
        if (trainee == s) CancelTraining();
        carried.Remove(s);
        var companion = s.Window;
        companion.ClipTo(null);
        companion.HideBattleHealth(); companion.StopAction(); companion.Dock = null; companion.Owner = null;
        if (s.Guest) { companion.Close(); return; }
        if (!restore) return;
        // Desktop size comes from the companion's profile, not from the dock size it had.
        var size = app.DesktopSize(companion.Profile);
        companion.Visibility = Visibility.Visible; companion.Opacity = 1;
        if (s.Outside)
        {
            // A companion dragged onto the desktop keeps its position when it returns to its desktop size.
            var (left, top) = CompanionSize.Anchored(companion.Left, companion.Top, companion.Width, size, companion.Body);
            companion.SetSize(size); companion.Face(1, "neutral"); companion.Left = left; companion.Top = top;
            companion.CommitPosition(); return;
        }
        companion.SetSize(size); companion.Face(1, "neutral");
        // A saved desktop position wins; without one the companion picks its default spot.
        if (companion.Profile.X is { } x && companion.Profile.Y is { } y) { companion.Left = x; companion.Top = y; }
        else companion.ResetPosition();
    }

    // Called when dock gets hidden or replaced.
    public void Release(bool restore, ISet<string>? leaving = null) { EndDuel(); EndSkirmish(); CancelTraining(); foreach (var s in seats.ToList()) ReleaseSeat(s, restore && (leaving is null || !leaving.Contains(s.Name) || s.Outside)); seats.Clear(); }
    /// <summary>
    /// Names of the non-guest companions standing on the dock; a companion on both teams is listed
    /// once.
    /// </summary>
    internal IReadOnlyList<string> Standing => [.. seats.Where(s => !s.Guest && !s.Outside).Select(s => s.Name).Distinct()];
    // The left team faces right toward the right team.
    int Toward(Seat s) => s.Side == 0 ? 1 : -1;
    /// <summary>
    /// For design key k, a seat named N on side 1 is stored as "k.1.N" on battle docks and as "k.N"
    /// elsewhere, so a companion on both teams keeps two placements.
    /// </summary>
    string PlacementKey(Seat s) => Design.Battle ? $"{Design.Key}.{s.Side}.{s.Name}" : $"{Design.Key}.{s.Name}";
    (double X, double Y) Home(Seat s) { var saved = DockSettings.Placements.TryGetValue(PlacementKey(s), out var p) ? p : null;
        if (!Design.Battle) { var side = seats.Where(x => x.Side == s.Side).ToList(); return Design.MemberSpot(Math.Max(0, side.IndexOf(s)), side.Count, saved); }
        var members = seats.Where(x => x.Side == s.Side).ToList(); return Design.TeamSpot(s.Side, members.IndexOf(s), members.Count, saved); }
    /// <summary>
    /// True for the second instance of a companion that is on both battle teams.
    /// </summary>
    bool IsCopy(Seat s) => Design.Battle && DockSettings.IsCopy(s.Name, s.Side);
    /// <summary>
    /// Per-companion size choice, kept separately for the copy.
    /// </summary>
    double ScaleOf(Seat s) => DockSettings.SizeFor(s.Name, IsCopy(s));
    /// <summary>
    /// Battle sizes also depend on how many seats share the side, so Fit is repeated for the whole
    /// team when its roster changes.
    /// </summary>
    void Fit(Seat s) => s.Window.SetSize(SizeAt(s, ScaleOf(s)));
    double SizeAt(Seat s, double scale) => Design.Battle
            ? DockDesign.TeamResidentSize(Scale, scale, s.Window.Body, seats.Count(x => x.Side == s.Side), s.Name)
            : DockDesign.ResidentSize(Scale, scale, s.Window.Body, s.Name, Design.Solo);
    /// <summary>
    /// For the self-test: the visible body height Fit's formula gives this seated companion at the
    /// given On Dock Size; 0 when it has no seat here.
    /// </summary>
    internal double OnDockSize(CompanionWindow w, double scale) => SeatOf(w) is { } s ? SizeAt(s, scale) * w.Body.H : 0;
    /// <summary>
    /// For the self-test: whether a seat of that name stands on this dock rather than out on the
    /// desktop; dock-only guests count only when guests is true.
    /// </summary>
    internal bool IsHome(string name, bool guests) => seats.Any(s => s.Name == name && !s.Outside && (guests || !s.Guest));
    /// <summary>
    /// Ignored during a duel or when SetSize does not accept the value; otherwise only the matching
    /// seat is re-fitted, after stopping any visit or training it was doing.
    /// </summary>
    public void SetCompanionScale(string name, bool copy, double value)
    {
        if (duel != null || !DockSettings.SetSize(name, copy, value)) return;
        EndSkirmish();
        app.Save();
        var s = seats.FirstOrDefault(s => s.Name == name && IsCopy(s) == copy);
        if (s is null || s.Outside || carried.Contains(s)) return;
        if (visit?.Actor == s) CancelVisit(true);
        if (trainee == s) CancelTraining();
        Fit(s); Place(s); Restack();
    }
    /// <summary>
    /// Returns the settings entry for this seat, or the companion's own name as its label when
    /// settings have no entry, which shows up as a default tuple with a null Name.
    /// </summary>
    internal (string Name, bool Copy, string Label)? SizeChoiceOf(CompanionWindow w)
    {
        if (SeatOf(w) is not { } s) return null;
        var copy = IsCopy(s);
        var choice = DockSettings.SizeChoices(Design).FirstOrDefault(c => c.Name == s.Name && c.Copy == copy);
        return choice.Name is null ? (s.Name, copy, s.Name) : choice;
    }
    /// <summary>
    /// Seats dragged onto the desktop are left where they are; in the bottom strip they are placed
    /// only while it is expanded; otherwise they go to their home X on the floor.
    /// </summary>
    void Place(Seat s)
    {
        if (s.Outside) return;
        if (StripHolds) { if (handle is { Collapsed: false }) PlaceInStrip(s, handle.Bounds); return; }
        PlaceAt(s, Home(s).X);
    }
    /// <summary>
    /// The trainee during training and the visiting actor are skipped, because their ticks decide
    /// where they stand.
    /// </summary>
    internal void PlaceResidents() { foreach (var s in seats) if (s != trainee || TrainingStart < 0) if (s != visit?.Actor) Place(s); }
    /// <summary>
    /// Places the window so the companion's feet land on the given design point.
    /// </summary>
    void PlaceFeet(Seat s, (double X, double Y) feet)
    {
        var (left, top) = DockDesign.ResidentOrigin(Left, Top, Scale, feet, s.Window.Width, s.Window.Body, Design.UnitHeight);
        s.Window.Left = left; s.Window.Top = top;
    }
    /// <summary>
    /// Keeps the home height and takes only the given X, so training can slide a companion sideways
    /// along its row.
    /// </summary>
    void PlaceAt(Seat s, double x)
    {
        var (left, top) = DockDesign.ResidentOrigin(Left, Top, Scale, (x, Home(s).Y), s.Window.Width, s.Window.Body, Design.UnitHeight);
        s.Window.Left = left; s.Window.Top = top;
    }
    (double X, double Y) Feet(Seat s) => DockDesign.FeetFromWindow(s.Window.Left, s.Window.Top, s.Window.Width, s.Window.Body, Left, Top, Scale, Design.UnitHeight);
    /// <summary>
    /// Body height in DIPs, at least 40; for example a body fraction of 0.5 in a 60-DIP window
    /// gives 30, which is raised to 40.
    /// </summary>
    static double Body(Seat s) => Math.Max(40, s.Window.Body.H * s.Window.Height);
    /// <summary>
    /// Center of the window in screen DIPs, used as the origin and target of battle and toy
    /// effects.
    /// </summary>
    static Point Center(Seat s) => new(s.Window.Left + s.Window.Width / 2, s.Window.Top + s.Window.Height / 2);
    /// <summary>
    /// Fixes the window Z-order after seats or helpers change; the layer decides between chaining
    /// below windows and raising topmost.
    /// </summary>
    void Restack()
    {
        if (StripHolds)
        {
            // On the desktop layer the whole panel is chained below normal windows; on the front layer
            // the handle, then the companions, then the strip buttons are raised in that order.
            if (!Layering.Front) { Reorder(); return; }
            if (handle is not null && handle.IsVisible) Native.RaiseTopmost(handle);
            foreach (var s in seats.Where(s => !s.Outside && s.Window.IsVisible).OrderByDescending(Depth)) Native.RaiseTopmost(s.Window);
            foreach (var b in new[] { stripShow, stripTuck }) if (b is not null && b.IsVisible) Native.RaiseTopmost(b);
            return;
        }
        // A hidden dock leaves the order alone.
        if (!IsVisible) return;
        // On the desktop layer every managed surface is chained below application windows.
        if (!Layering.Front) { Reorder(); return; }
        // HWND Z-order is global, so raise managed companions independently of dock children.
        foreach (var s in seats.Where(s => !s.Outside && s.Window.IsVisible).OrderByDescending(s => Feet(s).Y)) Native.RaiseTopmost(s.Window);
        // Sidekick panels are raised after the companions, then the front toys and effects, so the
        // later ones end up above.
        foreach (var panel in app.Sidekicks?.DockedOn(this) ?? []) Native.RaiseTopmost(panel);
        if (frontToys is { IsVisible: true }) Native.RaiseTopmost(frontToys);
        if (effects.IsVisible) Native.RaiseTopmost(effects);
    }
    /// <summary>
    /// Feet of every seat on the dock, in design units.
    /// </summary>
    internal IReadOnlyList<(double X, double Y)> SeatFeet() => seats.Where(s => !s.Outside).Select(Feet).ToList();
    internal void RestackNow() => Restack();
    // Overlap depth of a seat: feet on the floor, or home height in the strip.
    double Depth(Seat s) => StripHolds ? Home(s).Y : Feet(s).Y;
    /// <summary>
    /// Full bottom-to-top order of this dock's windows: handle, dock, spring toy, seats on the dock
    /// by descending Depth, seats on the desktop, sidekicks, and then the overlays and controls;
    /// windows without a native handle yet are dropped.
    /// </summary>
    internal List<Window> Stack()
    {
        var stack = new List<Window>();
        if (handle is not null) stack.Add(handle);
        stack.Add(this);
        if (springToy is not null) stack.Add(springToy);
        stack.AddRange(seats.Where(s => !s.Outside).OrderByDescending(Depth).Select(s => s.Window));
        stack.AddRange(seats.Where(s => s.Outside).Select(s => s.Window));
        stack.AddRange(app.Sidekicks?.DockedOn(this) ?? []);
        if (frontToys is not null) stack.Add(frontToys);
        stack.Add(effects);
        if (fireworks is not null) stack.Add(fireworks);
        if (preview is not null) stack.Add(preview);
        if (stripShow is not null) stack.Add(stripShow);
        if (stripTuck is not null) stack.Add(stripTuck);
        stack.AddRange(arrows);
        stack.Add(resizer);
        return stack.Where(w => Native.Handle(w) != IntPtr.Zero).ToList();
    }
    /// <summary>
    /// Only used on the desktop layer; with at least two windows that have handles, the first one
    /// anchors the chain and the rest are passed to Native.Chain in order.
    /// </summary>
    internal void Reorder()
    {
        if (Layering.Front) return;
        var stack = Stack();
        if (stack.Count > 1) Native.Chain(stack.Skip(1).ToList(), Native.Handle(stack[0]));
    }
    /// <summary>
    /// On the desktop layer, a press on a helper window brings the dock forward via Layering.Using
    /// and activates the dock if it is not active.
    /// </summary>
    internal void Used()
    { if (Layering.Front || !IsVisible) return; Layering.Using(); if (!IsActive) Activate(); }
    /// <summary>
    /// A tucked dock is untucked and tucked again on the same side, so its handle and strip are
    /// rebuilt for the new layer.
    /// </summary>
    internal void LayerChanged()
    {
        if (tuckedSide is { } side) { ToggleTuck(); Tuck(side); }
        PlaceArrows(); Restack();
    }

    /// <summary>
    /// Usable area for the current layer, from the full screen bounds and the work area of this
    /// dock's screen.
    /// </summary>
    Box Reach() => Layers.Reach(Layering.Current, ToBox(ScreenDip(false)), ToBox(ScreenDip(true)));

    Seat? SeatOf(CompanionWindow w) => seats.FirstOrDefault(s => s.Window == w);
    Seat? SeatById(string id) => seats.FirstOrDefault(s => s.Id == id);
    /// <summary>
    /// A resident picked up by the user stops whatever automatic activity involves it and is marked
    /// as carried.
    /// </summary>
    public void BeginResidentDrag(CompanionWindow r)
    { if (SeatOf(r) is not { } s) return; CancelRebound(); EndSkirmish(); if (s == trainee) CancelTraining(); if (s == visit?.Actor) CancelVisit(false); carried.Add(s); }
    /// <summary>
    /// On drop, Design.Drop returns a home spot when the feet are over the dock; in that case the
    /// spot is saved and the seat rejoins, otherwise it counts as outside on the desktop.
    /// </summary>
    public void EndResidentDrag(CompanionWindow r)
    {
        if (SeatOf(r) is not { } s) return; carried.Remove(s);
        var f = Feet(s); if (Design.Drop(f.X, f.Y, Scale) is { } home)
        {
            // On battle docks, dropping a companion past the middle onto the other team's side
            // moves it to that team.
            if (Design.Battle && DockDesign.SideAt(f.X) is { } side && side != s.Side) MoveToSide(s, side);
            DockSettings.Placements[PlacementKey(s)] = new[] { home.X, home.Y }; s.Outside = false; app.Save();
            // Battle docks run Acquire again because team lists or copy sides may have changed and
            // every team size depends on its count.
            if (Design.Battle) Acquire(); else { Fit(s); Place(s); r.Face(Toward(s), "neutral"); }
        }
        else s.Outside = true;
        // Automatic play is held off for 20 s after the user places a companion.
        nextIdle = Now + 20; Restack();
        if (!s.Outside) ReactToLanding();
    }
    /// <summary>
    /// If the same companion already sits on the target side, the two seats swap sides and the copy
    /// side flips; otherwise the name moves from one team list to the other.
    /// </summary>
    void MoveToSide(Seat s, int side)
    {
        var from = s.Side;
        if (seats.FirstOrDefault(o => o != s && o.Side == side && o.Name == s.Name) is { } twin)
        { twin.Side = from; DockSettings.CopySides[s.Name] = 1 - DockSettings.CopySide(s.Name); }
        else { DockSettings.Teams[from] = DockSettings.Teams[from].Where(n => n != s.Name).ToArray(); DockSettings.Teams[side] = DockSettings.Teams[side].Append(s.Name).ToArray(); }
        s.Side = side; app.TeamsChanged();
    }
    public void Recall(CompanionWindow r)
    {
        if (SeatOf(r) is not { } s) return;
        // Worked out before Outside is reset: only a companion coming back from the desktop,
        // outside a duel and with motion and desktop effects on, gets the effect.
        var withBeam = s.Outside && duel is null && !Reduced && app.State.DesktopEffects;
        s.Outside = false; CancelTraining(); if (IsTucked) ToggleTuck();
        Fit(s); Place(s); r.Face(Toward(s), "neutral"); Restack();
        // The recall effect plays at the companion's dock spot, not where it was dropped on the desktop.
        if (withBeam)
        {
            var p = Center(s);
            var dpi = VisualTreeHelper.GetDpi(r);
            // Counts recall effects that were started.
            RecallFlights++;
            // The ability call takes device pixels, so the center in DIPs is scaled by DPI; a
            // center at X 100 DIPs at 150% becomes 150.
            app.PlayAbility(r, (int)Math.Round(p.X * dpi.DpiScaleX), (int)Math.Round(p.Y * dpi.DpiScaleY));
        }
    }
    internal int RecallFlights { get; private set; }

    // Keyboard equivalents of dragging a resident.
    internal void Nudge(CompanionWindow r, double dx, double dy)
    {
        // Keyboard moves are refused for companions on the desktop, during a duel and while
        // tucked.
        if (SeatOf(r) is not { } s || s.Outside || duel != null || IsTucked) return;
        // Screen DIPs become design units by dividing by Scale, and dy is subtracted because
        // design Y grows upward; with Scale 2, pressing down by 10 DIPs lowers the feet by 5
        // units.
        var f = Feet(s); DockSettings.Placements[PlacementKey(s)] = new[] { f.X + dx / Scale, f.Y - dy / Scale };
        // After Place the stored placement is rewritten from the companion's actual feet, so the
        // saved value matches where it really ended up.
        Place(s); DockSettings.Placements[PlacementKey(s)] = new[] { Feet(s).X, Feet(s).Y }; app.Save(); Restack();
    }
    internal int ToyFocus => toyFocus;
    internal IReadOnlyList<(DockRegion Kind, Box Rect)> Toys => Design.Toys();
    /// <summary>
    /// The focus ring shows only while a toy is selected and the canvas holds keyboard focus.
    /// </summary>
    internal bool ShowsToyFocus => toyFocus >= 0 && canvas.IsKeyboardFocused;
    internal UIElement Canvas => canvas;
    /// <summary>
    /// Keyboard entry point; selects the first toy when none is selected, or leaves the selection
    /// at -1 when the design has no toys.
    /// </summary>
    internal void FocusFromKeyboard()
    {
        if (!IsVisible || IsTucked) return;
        // Make the native window active first, then focus the surface it owns.
        Activate(); canvas.Focus(); Keyboard.Focus(canvas); if (canvas.IsKeyboardFocused && toyFocus < 0) toyFocus = Toys.Count > 0 ? 0 : -1; canvas.InvalidateVisual();
    }
    /// <summary>
    /// Modified arrow keys move or resize the dock; plain arrows move toy focus; Enter or Space
    /// uses the focused toy; Tab moves on to the next window; Alt+F10 or the menu key opens a menu.
    /// </summary>
    void OnKey(KeyEventArgs e)
    {
        // Alt combinations arrive as Key.System, so the real key comes from SystemKey.
        var Toys = this.Toys; var key = e.Key == Key.System ? e.SystemKey : e.Key; var alt = Keyboard.Modifiers.HasFlag(ModifierKeys.Alt);
        // DockStep decides from the arrows and the Ctrl and Alt modifiers whether this is a move
        // or a resize step; a non-zero dw means resize.
        if (CompanionKeys.DockStep(key == Key.Left, key == Key.Right, key == Key.Up, key == Key.Down, Keyboard.Modifiers.HasFlag(ModifierKeys.Control), alt) is (var dx, var dy, var dw))
        { e.Handled = true; if (dw != 0) ResizeBy(dw); else MoveBy(dx, dy); return; }
        switch (key)
        {
            case Key.Left or Key.Right or Key.Up or Key.Down:
                e.Handled = true;
                // Up and Left step backward, Down and Right forward, with wrapping handled by
                // NextToy.
                toyFocus = CompanionKeys.NextToy(toyFocus, Toys.Count, key is Key.Left or Key.Up);
                canvas.InvalidateVisual(); break;
            // Enter or Space act only when the focused index points at an existing toy.
            case Key.Enter or Key.Space when toyFocus is >= 0 and var n && n < Toys.Count:
                e.Handled = true; ClickToy(Toys[n].Kind); break;
            case Key.Tab:
                e.Handled = true; app.FocusNext(this, alt); break;
            // Alt+F10 falls through to the menu key case, so both open the toy menu.
            case Key.F10 when alt:
            case Key.Apps:
                e.Handled = true; ShowToyMenu(); break;
        }
    }
    /// <summary>
    /// Opens the menu for the focused toy (or the dock menu when none) below that toy, or near the
    /// top middle of the dock.
    /// </summary>
    internal ContextMenu ShowToyMenu()
    {
        var kind = toyFocus >= 0 && toyFocus < Toys.Count ? Toys[toyFocus].Kind : DockRegion.Menu; var menu = kind switch
        {
            DockRegion.Bag => StrikingMenu(), DockRegion.Boombox => MusicMenu(), DockRegion.ArcadeLeft => ArcadeMenu(0), DockRegion.ArcadeRight => ArcadeMenu(1), _ => DockMenu(),
        };
        var point = kind == DockRegion.Menu ? new Point(Width / 2, 8) : ToyRect(toyFocus).BottomLeft;
        menu.PlacementTarget = canvas; menu.Placement = PlacementMode.Relative;
        menu.HorizontalOffset = point.X; menu.VerticalOffset = point.Y; menu.IsOpen = true; return menu;
    }
    /// <summary>
    /// Converts a design box, whose Y grows upward, to canvas DIPs; with UnitHeight 200, a box top
    /// of 180 and Scale 2, the box top lands 40 DIPs below the canvas top.
    /// </summary>
    internal Rect ToyRect(int index) => index < 0 || index >= Toys.Count ? Rect.Empty :
        new(Toys[index].Rect.X * Scale, (Design.UnitHeight - Toys[index].Rect.MaxY) * Scale, Toys[index].Rect.W * Scale, Toys[index].Rect.H * Scale);
    internal void UseToy(DockRegion region) => ClickToy(region);
    /// <summary>
    /// Refused while tucked or during a duel; at least 40 DIPs of the dock stay on the virtual
    /// screen sideways, and the top stays between the virtual top and 40 DIPs above the virtual
    /// bottom.
    /// </summary>
    internal void MoveBy(double dx, double dy)
    {
        if (IsTucked || duel != null) return; CancelRebound();
        var minX = SystemParameters.VirtualScreenLeft; var minY = SystemParameters.VirtualScreenTop;
        // With the virtual screen starting at 0 and Width 440, Left can go as low as -400.
        Left = Math.Clamp(Left + dx, minX + 40 - Width, minX + SystemParameters.VirtualScreenWidth - 40);
        Top = Math.Clamp(Top + dy, minY, minY + SystemParameters.VirtualScreenHeight - 40); SavePosition();
    }
    /// <summary>
    /// Resizing is refused while tucked or in a duel; SetWidth does the clamping.
    /// </summary>
    internal void ResizeBy(double dw) { if (!IsTucked && duel is null) { SetWidth(Width + dw); SavePosition(); } }
    /// <summary>
    /// Team lists are normalised by DockSettings.Team, then the seats are rebuilt.
    /// </summary>
    internal void SetTeam(int side, IEnumerable<string> names) { DockSettings.Teams[side] = DockSettings.Team(names); app.TeamsChanged(); Acquire(); }
    /// <summary>
    /// Fills one team with every available character of a pack; nothing happens if the pack has
    /// none.
    /// </summary>
    internal void UseEntirePack(int side, string pack)
    {
        var names = Characters.All.Where(c => c.Pack == pack && app.Collection.Available(c)).Select(c => c.Name).ToList();
        if (names.Count == 0) return;
        // Clear only the replaced side's placements so its new roster starts in a default formation.
        foreach (var old in DockSettings.Placements.Keys.Where(k => k.StartsWith($"{Design.Key}.{side}.", StringComparison.Ordinal)).ToList()) DockSettings.Placements.Remove(old);
        SetTeam(side, names);
    }
    internal bool Dueling => duel is not null;
    internal DockDuel? Duel => duel;
    internal DockFireworksWindow? Fireworks => fireworks;
    /// <summary>
    /// Seats that can fight: on the dock and visible.
    /// </summary>
    List<Seat> Fighters => seats.Where(s => !s.Outside && s.Window.IsVisible).ToList();
    /// <summary>
    /// Roster entries give each fighter's id, name, side and center in screen DIPs.
    /// </summary>
    List<(string Id, string Name, int Side, double X, double Y)> Roster(List<Seat> fighters) => fighters.Select(s => (s.Id, s.Name, s.Side, Center(s).X, Center(s).Y)).ToList();
    /// <summary>
    /// During a skirmish a fighter's side comes from the skirmish when it has one (0 or more);
    /// otherwise the seat's own side is used.
    /// </summary>
    int BattleSide(Seat s) => skirmish?.SideOf(s.Id) is { } side && side >= 0 ? side : s.Side;
    /// <summary>
    /// A battle needs at least one standing, visible, not-carried companion on each side and a dock
    /// that is not tucked.
    /// </summary>
    public bool CanStartBattle => Design.Battle && duel is null && !IsTucked && Enumerable.Range(0, 2).All(side => seats.Any(s => s.Side == side && !s.Outside && s.Window.IsVisible && !carried.Contains(s)));
    /// <summary>
    /// Clears all toy and training state, snaps every fighter to full opacity at its home spot,
    /// then creates the battle with the current roster.
    /// </summary>
    public void StartDuel()
    {
        if (!CanStartBattle) return;
        CancelRebound(); gestures.Reset(); catHits.Clear(); CancelTraining(); fireworks?.Stop(); effects.Clear();
        var fighters = Fighters;
        foreach (var s in fighters) { s.Window.StopAction(); s.Window.Opacity = 1; Fit(s); Place(s); }
        CancelVisit(true);
        duel = new(ThreeActionCatalog.Shared, Roster(fighters), OnBattleEvent) { Speedup = DockSettings.BattleSpeed };
        // The windmill spins for the first 5 s of a battle.
        windmillUntil = Now + 5; SyncHealth(fighters); Animate(); canvas.InvalidateVisual(); PlaceArrows(); app.BattleChanged();
    }
    /// <summary>
    /// Removes health bars and restores opacity on every seat, and holds off automatic play for 20
    /// s.
    /// </summary>
    public void EndDuel()
    {
        if (duel is null) return;
        duel = null; effects.Clear();
        foreach (var s in seats) { s.Window.HideBattleHealth(); s.Window.Opacity = 1; }
        nextIdle = Now + 20; canvas.InvalidateVisual(); frontToys?.Render(); PlaceArrows(); app.BattleChanged();
    }
    /// <summary>
    /// Each frame passes the live roster and whether anyone is being dragged; Invalid ends the
    /// duel, Paused only re-places fighters, Decided plays fireworks for the winning side, and Over
    /// ends the duel.
    /// </summary>
    void TickDuel()
    {
        if (duel is null) return;
        var fighters = Fighters;
        var roster = Roster(fighters);
        var step = duel.Tick(Now, roster, fighters.Any(carried.Contains)).Item1;
        if (step == DockDuel.Step.Invalid) { EndDuel(); return; }
        // Fighters the user is dragging are skipped so the drag is not undone.
        foreach (var s in fighters.Where(s => !carried.Contains(s))) { Fit(s); Place(s); }
        if (step == DockDuel.Step.Paused) return;
        SyncHealth(fighters);
        if (step == DockDuel.Step.Decided && duel.Battle.Winner is { } side)
        { fireworks ??= new(this); fireworks.Play(side); }
        if (step == DockDuel.Step.Over) EndDuel();
    }
    internal ThreeActionBattle? ActiveBattle => duel?.Battle ?? skirmish?.Battle;
    /// <summary>
    /// For the self-test: whether any seat is showing its low-health reaction now.
    /// </summary>
    internal bool BattleInLowHealth() => seats.Any(s => s.Window.LowHealthShowing);
    /// <summary>
    /// For the self-test: each fainted seat as its name and the pose it shows, e.g. "Kairo fainted-left".
    /// </summary>
    internal IReadOnlyList<string> BattleFainted() => seats.Where(s => s.Window.Fainted).Select(s => s.Window.Profile.Name + " " + s.Window.CurrentPose).ToList();
    /// <summary>
    /// For the self-test: the battle's result title once it is decided ("Left Team wins!"), or a
    /// skirmish's shown result; null while fighting or with no battle.
    /// </summary>
    internal string? BattleOutcome() => duel is { EndAt: not null } match ? match.Title : skirmish?.Result;
    /// <summary>
    /// For the self-test: events recorded so far by the active battle, 0 with none.
    /// </summary>
    internal int BattleEventCount() => ActiveBattle?.Events.Count ?? 0;
    /// <summary>
    /// Draws a health bar on every fighter in the active battle and collects shields for the
    /// effects window.
    /// </summary>
    void SyncHealth(List<Seat> fighters)
    {
        if (ActiveBattle is not { } battle) return;
        var shields = new List<(Point Center, double Semicircle, double FeetTop, int Shield)>();
        foreach (var s in fighters)
        {
            // Every visible fighter gets an explicit bar, including one at full health.
            if (battle.Fighters.FirstOrDefault(f => f.Id == s.Id) is { } fighter)
            {
                s.Window.ShowBattleHealth(fighter.Hp, fighter.Maximum);
                // Shields are rounded half away from zero, so 2.5 shows as 3 and 0.4 shows
                // nothing.
                var shield = (int)Math.Round(fighter.Shield, MidpointRounding.AwayFromZero);
                // The shield semicircle radius is half the body height, anchored at the window
                // top.
                if (shield > 0) shields.Add((Center(s), Body(s) * .5, s.Window.Top, shield));
            }
        }
        effects.SetShields(shields);
    }
    /// <summary>
    /// Turns battle events into effects; the rate of 1.9 shortens every effect duration and delay.
    /// </summary>
    void OnBattleEvent(ThreeActionBattle.Event e)
    {
        if (ActiveBattle is null) return; const double rate = 1.9;
        // Only skirmishes record lunges; duels do not lean.
        if (skirmish is not null && e.Kind == "action") lunges[e.Source] = (e.Target, e.Time);
        // Cat Assist sends the caster's cat toward the struck companion.
        if (e.Kind == "damage" && e.Ability == "Cat Assist" && e.Amount > 0 && !Reduced
            && SeatById(e.Source) is { } cast && SeatById(e.Target) is { } struck)
        {
            // The cat image is 60% of the caster's body height and faces left when the struck
            // companion is to the left.
            var from = Center(cast); var to = Center(struck); var size = Body(cast) * .6;
            effects.Cast(Catalog.ExtraImage(cast.Window.Profile, "astra-cat", to.X < from.X ? "attack-left-1" : "attack-1", size), CastArtMode.Cat, from, to, size, Now, .75 / rate);
        }
        if (e.Kind == "action" && SeatById(e.Source) is { } actor)
        {
            var point = Center(actor); effects.Flash(point.X, point.Y, Body(actor) * .18, e.Ability, System.Windows.Media.Colors.Cyan, .7 / rate);
            // Self-targeting abilities aim at the caster, Crystal Guard aims at the weakest living
            // ally (or the caster), and others aim at the event target when it is seated.
            var target = CastArtwork.TargetsCaster(e.Ability) ? actor : e.Ability == "Crystal Guard" ? WeakestAlly(actor) ?? actor : SeatById(e.Target) ?? actor;
            if (!Reduced) PlayAction(actor, target, e.Ability, rate);
        }
        else if (e.Kind == "damage" && e.Amount > 0 && SeatById(e.Target) is { } hit)
        { var point = Center(hit); effects.Flash(point.X, point.Y, Body(hit) * .15, $"−{(int)Math.Round(e.Amount, MidpointRounding.AwayFromZero)}", DockPaint.Orange, .7 / rate); }
        else if (e.Kind == "heal" && e.Amount > 0 && SeatById(e.Target) is { } helped) { var point = Center(helped); effects.Flash(point.X, point.Y, Body(helped) * .18, $"+{(int)Math.Round(e.Amount, MidpointRounding.AwayFromZero)}", DockPaint.Green, .7 / rate); }
    }
    /// <summary>
    /// Picks the living same-side seat with the lowest health fraction; Max(1, Maximum) avoids
    /// division by zero, and 30/100 (0.3) wins over 50/120 (about 0.42).
    /// </summary>
    Seat? WeakestAlly(Seat actor) => seats.Where(s => BattleSide(s) == BattleSide(actor) && ActiveBattle.Fighters.FirstOrDefault(f => f.Id == s.Id) is { Alive: true }).OrderBy(s => ActiveBattle.Fighters.FirstOrDefault(f => f.Id == s.Id) is { } f ? f.Hp / Math.Max(1, f.Maximum) : 1).FirstOrDefault();
    /// <summary>
    /// Non-robot pack characters use their own cast; others get the shared action art and then the
    /// robot move.
    /// </summary>
    void PlayAction(Seat actor, Seat target, string ability, double rate)
    {
        var from = Center(actor); var to = Center(target); var size = Body(actor);
        // A negative slot means the ability is not in the catalog; pack companions clamp it to 0
        // and the shared path then skips artwork.
        int slot = ThreeActionCatalog.Shared.SlotOf(actor.Name, ability);
        // Pack companions play their own cast animations; the others use the shared action artwork.
        if (Characters.Find(actor.Name) is { Robot: false })
        {
            var living = seats.Where(s => ActiveBattle.Fighters.FirstOrDefault(f => f.Id == s.Id) is { Alive: true }).ToList();
            var friendlies = living.Where(s => BattleSide(s) == BattleSide(actor)).Select(Center).ToList();
            // The struck target is always first in the opponent list, followed by the other living
            // opponents.
            var opponents = new List<Point> { to }; opponents.AddRange(living.Where(s => BattleSide(s) != BattleSide(actor) && s != target).Select(Center));
            PlayPack(actor, ability, Math.Max(0, slot), from, to, target, friendlies, opponents, rate);
            return;
        }
        if (slot >= 0 && Catalog.ActionArt(actor.Name, slot) is { } image)
        {
            var aliveSeats = seats.Where(s => ActiveBattle.Fighters.FirstOrDefault(f => f.Id == s.Id) is { Alive: true }).ToList();
            var allyCenters = aliveSeats.Where(s => BattleSide(s) == BattleSide(actor)).Select(Center).ToList();
            var enemyCenters = new List<Point> { to };
            enemyCenters.AddRange(aliveSeats.Where(s => BattleSide(s) != BattleSide(actor) && s != target).Select(Center));
            // Each expanded step is delayed by its seconds divided by rate, shifted sideways by
            // when times body size, and capped at 420 DIPs.
            foreach (var (mode, relative, seconds, max, duration, priority, when) in CastArtwork.Expand(CastArtwork.For(ability, slot), from, to, allyCenters, enemyCenters))
                effects.Cast(image, mode, from, new(relative.X + when * size, relative.Y), Math.Min(size * max, 420), Now + seconds / rate, duration / rate, priority);
        }
        // Runs after the artwork so the body animation and summons play together with it.
        RobotMove(actor, ability, from, to, rate);
    }
    // A pack companion's own cast: its effect artwork, then its move frames, arrows and jewel impacts.
    void PlayPack(Seat actor, string ability, int slot, Point from, Point to, Seat? targetSeat, IReadOnlyList<Point> allies, IReadOnlyList<Point> enemies, double rate)
    {
        // toward is -1 when the target is left of the caster and 1 otherwise.
        var window = actor.Window; var size = Body(actor); int toward = to.X < from.X ? -1 : 1;
        // Without character info only a plain strike plays.
        if (Characters.Find(actor.Name) is not { } info) { window.PlayDockStrike(toward); return; }
        // Only basic attacks count occurrences; the third basic attack gets occurrence 2 and the
        // counter becomes 3.
        int occurrence = slot == 0 ? attackCounts.GetValueOrDefault(info.Name) : 0;
        if (slot == 0) attackCounts[info.Name] = occurrence + 1;
        // For the character kinds listed here, pack effect frames are cast with the pack layout
        // and the whole frame set is passed along; fx[1] is the image shown.
        if (info.Kind is CharacterKind.Toybox or CharacterKind.Ghost or CharacterKind.Haunted or CharacterKind.Dinosaur or CharacterKind.Culinary or CharacterKind.Sea)
        {
            if (Catalog.PackEffect(info, slot, size * 1.5, occurrence, toward) is { } fx)
                foreach (var (mode, relative, seconds, max, rest, priority, _) in CastArtwork.Expand(CastArtwork.ForPack(info.Kind, ability, slot), from, to, allies, enemies))
                    effects.Cast(fx[1], mode, from, relative, Math.Min(size * max, 420), Now + seconds / rate, rest / rate, priority, fx);
        }
        else
        {
            // Two other kinds use frame 1 of the pack effect, and the remaining kinds use the
            // shared action art.
            var art = info.Kind is CharacterKind.Anime or CharacterKind.Candy ? Catalog.PackEffect(info, slot, size * 1.5, occurrence, toward)?[1] : Catalog.ActionArt(info.Name, slot);
            if (art is not null)
                foreach (var (mode, relative, seconds, max, rest, priority, when) in CastArtwork.Expand(CastArtwork.For(ability, slot), from, to, allies, enemies))
                    effects.Cast(art, mode, from, new(relative.X + when * size, relative.Y), Math.Min(size * max, 420), Now + seconds / rate, rest / rate, priority);
        }
        // Without a matching move or frames for it, the companion just strikes.
        if (PackMoves.For(info, ability, slot, occurrence) is not { } move
            || Catalog.MoveFrames(window.Profile, move, toward, window.Width) is not { } frames) { window.PlayDockStrike(toward); return; }
        // A streamed attack travels as a comet while the companion is hidden for its duration.
        if (move.Motion is string motion)
        {
            // Streamed moves last MotionSeconds divided by rate.
            var duration = move.MotionSeconds / rate;
            window.Opacity = 0;
            // The extra 0.1 s keeps TickToys from resetting the queue right at the moment opacity
            // comes back.
            castHiddenUntil = Now + duration + .1;
            effects.Motion(frames[1].Item1, motion, from, to, size * 1.25, Now, duration);
            // One-shot timer that brings the window back after the motion ends.
            var restore = new DispatcherTimer { Interval = TimeSpan.FromSeconds(duration) };
            restore.Tick += (_, _) => { restore.Stop(); window.Opacity = 1; };
            restore.Start();
        }
        else window.PlayMove(toward, move.End / rate, t => frames[move.FrameAt(t * rate)]);
        // Several arrows go to up to three enemies, one arrow to the target alone; each target is
        // staggered by 0.08 s and each arrow by 0.12 s, both divided by rate.
        if (move.Arrows > 0)
        {
            // Arrow speed is 45% of body height, kept between 20 and 42.
            var multiple = move.Arrows > 1; var speed = Math.Clamp(size * .45, 20, 42);
            var targets = multiple ? enemies.Take(3).ToList() : [to];
            for (var i = 0; i < targets.Count; i++) for (var n = 0; n < move.Arrows; n++) effects.Arrow(from, targets[i], Now + (i * .08 + n * .12) / rate, multiple ? size * .6 : 25, speed, rate);
        }
        if (move.Art == MoveArt.Jewel && GuardianFxCatalog.Find(GuardianFxCatalog.JewelEffect(move)) is { } extra)
        {
            // Impact size follows the struck companion's body when there is one, otherwise the
            // caster's.
            var max = extra.Size(targetSeat is null ? size : Body(targetSeat));
            var impact = to;
            // Foot-anchored effects center on the struck companion's feet.
            if (targetSeat is not null && extra.AtFeet) { var w = targetSeat.Window; impact = new(w.Left + w.Body.MidX * w.Width, w.Top + w.Body.MaxY * w.Height); }
            // The impact waits for the move's windup, scaled by rate.
            if (Catalog.FxFrames(extra, max) is { } fx) effects.Impact(fx, extra, impact, max, Now + move.Windup / rate, rate);
        }
    }
    /// <summary>
    /// Hides the companion and flies three jump frames from start to target, showing the window
    /// again after 1.1/rate s.
    /// </summary>
    void CometJump(Seat seat, Point from, Point to, double rate = 1)
    {
        var window = seat.Window; var size = Body(seat) * 1.5;
        var images = new[] { 1, 2, 3 }.Select(i => Catalog.Pose(window.Profile, $"jump-{i}-right", size).Item1).ToArray();
        window.Opacity = 0; castHiddenUntil = Now + 1.1 / rate + .1;
        effects.Jump(images, from, to, size, Now, rate);
        var restore = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.1 / rate) }; restore.Tick += (_, _) => { restore.Stop(); window.Opacity = 1; }; restore.Start();
    }

    internal DockSkirmish? Skirmish => skirmish;
    internal IReadOnlyList<CompanionWindow> Skirmishers => skirmishers.Select(s => s.Window).ToList();
    /// <summary>
    /// Skirmish candidates must be available, not carried, not fainted, dock-ready and known to the
    /// battle catalog.
    /// </summary>
    List<Seat> SkirmishCandidates => seats.Where(s => Available(s) && !carried.Contains(s) && !s.Window.Fainted && s.Window.DockReady && ThreeActionCatalog.Shared.Contains(s.Name)).ToList();
    /// <summary>
    /// Needs at least two candidates, a visible untucked dock, no battle or skirmish already
    /// running, and motion not reduced.
    /// </summary>
    public bool CanStartSkirmish => !Design.Battle && duel is null && skirmish is null && !IsTucked && IsVisible && !Reduced && SkirmishCandidates.Count >= 2;
    // Waits briefly for any open companion menu to close before starting.
    internal void RequestSkirmish()
    {
        // Checks every 30 ms and starts once no companion menu is open, or after 1 s regardless.
        var asked = Now;
        var wait = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(30) };
        wait.Tick += (_, _) =>
        {
            if (seats.Any(s => s.Window.MenuOpen) && Now - asked < 1) return;
            wait.Stop(); StartSkirmish();
        };
        wait.Start();
    }
    /// <summary>
    /// Visits and training are cancelled before the check, so a refused start still stops them;
    /// returns whether the skirmish started.
    /// </summary>
    public bool StartSkirmish()
    {
        CancelVisit(true); CancelTraining(); gestures.Reset(); catHits.Clear();
        if (!CanStartSkirmish) return false;
        // Random order through random sort keys.
        var roster = SkirmishCandidates.OrderBy(_ => Random.Shared.Next()).ToList();
        foreach (var s in roster) { s.Window.StopAction(); s.Window.Opacity = 1; Fit(s); Place(s); }
        effects.Clear(); lunges.Clear(); skirmishers = roster;
        // Battle positions are window centers taken after each fighter is snapped home.
        skirmish = new(ThreeActionCatalog.Shared, roster.Select(s => (s.Id, s.Name, Center(s).X, Center(s).Y)).ToList(), OnBattleEvent, null);
        SyncHealth(roster); Animate(); canvas.InvalidateVisual(); app.BattleChanged();
        return true;
    }
    // Takes the companions off the floor and restores them to their dock spots.
    public void EndSkirmish()
    {
        if (skirmish is null) return;
        // The roster is taken before the fields are cleared, so restoring works from a stable
        // list.
        skirmish = null; var roster = skirmishers; skirmishers = []; lunges.Clear(); effects.Clear();
        foreach (var s in roster)
        {
            s.Window.HideBattleHealth(); s.Window.Opacity = 1;
            // Settings or a lineup change may have discarded this companion while the match ran.
            if (seats.Contains(s) && !s.Outside && !carried.Contains(s))
            { s.Window.StopAction(); Fit(s); Place(s); s.Window.Face(Toward(s), "neutral"); }
        }
        nextIdle = Now + 20; canvas.InvalidateVisual(); app.BattleChanged();
    }
    // Attackers lean briefly toward their target after each action.
    void TickSkirmish()
    {
        // Ends the skirmish if the dock becomes unable to host it or any fighter leaves, is
        // dragged or hidden; dock readiness is required only until a result is known.
        if (skirmish is not { } match) return;
        var battle = match.Battle;
        var roster = skirmishers;
        var decided = match.ResultAt is not null;
        if (IsTucked || !IsVisible || Reduced || roster.Count < 2 || roster.Any(s => !seats.Contains(s) || s.Outside || carried.Contains(s) || !s.Window.IsVisible || (!decided && !s.Window.DockReady))) { EndSkirmish(); return; }
        // Over ends the match; any other step re-syncs health and positions.
        var result = match.Tick(Now); if (result == DockSkirmish.Step.Over) { EndSkirmish(); return; }
        SyncHealth(roster);
        foreach (var s in roster)
        {
            var home = Home(s); var feet = home;
            // A living fighter with a recorded lunge toward another roster member leans toward
            // that member.
            if (result == DockSkirmish.Step.Fighting && battle.Fighters.FirstOrDefault(f => f.Id == s.Id) is { Alive: true } f0
                && lunges.TryGetValue(s.Id, out var t) && roster.FirstOrDefault(a => a.Id == t.Target) is { } victim && victim != s)
            {
                // Elapsed is measured on the battle clock since the action.
                var elapsed = battle.Time - t.Time;
                if (elapsed is >= 0 and < .65)
                {
                    // A sine bump of 12 DIPs converted to design units peaks at 0.325 s; with
                    // Scale 2 the peak is 6 units.
                    var lean = home.X + (Home(victim).X >= home.X ? 1 : -1) * 12 / Scale * Math.Sin(elapsed / .65 * Math.PI);
                    // On revised docks the lean is dropped if it would leave the standing floor.
                    if (Design.Revised is null || RevisedDock.Inside(RevisedDock.StandingFloor, lean, home.Y)) feet = (lean, home.Y);
                }
            }
            PlaceFeet(s, feet);
        }
    }

    /// <summary>
    /// First seat's window, or null on an empty dock.
    /// </summary>
    internal CompanionWindow? Resident => seats.FirstOrDefault()?.Window;
    internal IReadOnlyList<CompanionWindow> SeatWindows => seats.Select(s => s.Window).ToList();
    internal (string Name, int Side, bool Guest)[] Lineup => seats.Select(s => (s.Name, s.Side, s.Guest)).ToArray();
    internal (double X, double Y)? FeetOf(CompanionWindow w) => SeatOf(w) is { } s ? Feet(s) : null;
    internal int? SideOf(CompanionWindow w) => SeatOf(w)?.Side;
    internal bool IsGuest(CompanionWindow w) => SeatOf(w)?.Guest == true;
    /// <summary>
    /// For the self-test: the top-level window a click at dock point x, y (design units, y up)
    /// would land on.
    /// </summary>
    internal IntPtr HitWindow(double x, double y)
    {
        var p = PointToScreen(new Point(x * Scale, (Design.UnitHeight - y) * Scale));
        return Native.TopWindowAt((int)p.X, (int)p.Y);
    }
    /// <summary>
    /// For the self-test: the dock-only guests' windows, in seat order.
    /// </summary>
    internal IReadOnlyList<CompanionWindow> Guests => seats.Where(s => s.Guest).Select(s => s.Window).ToList();
    internal EdgeHandleWindow? Handle => handle;
    internal IReadOnlyList<DockArrowWindow> Arrows => arrows;
    internal DockResizeWindow Resizer => resizer;
    /// <summary>
    /// For the self-test: the arrow that tucks the dock toward the given side.
    /// </summary>
    internal DockArrowWindow ArrowFor(TuckSide side) => arrows.First(a => a.Side == side);
    /// <summary>
    /// For the self-test: the region a press at test spot 1 to 9 would hit, the spots lying evenly
    /// across the middle of the title band under the art (design units, y up).
    /// </summary>
    internal DockRegion FindRegionForTest(int spot) =>
        Design.HitRegion(DockDesign.TitleBar.X + DockDesign.TitleBar.W * spot / 10,
            DockDesign.TitleBar.Y + DockDesign.TitleBar.H / 2, Offset, ActiveLatch);
    internal TuckSide? TuckedSide => tuckedSide;
    internal DockEffectsWindow Effects => effects;
    internal DockSpringWindow? SpringToy => springToy;
    internal DockFrontToysWindow? FrontToys => frontToys;
    internal bool SpringMoving => spring.Moving(Now, Reduced);
    internal int CatHitsLeft => catHits.Count;
    internal bool ResidentOutside => seats.FirstOrDefault()?.Outside == true;
    internal bool OutsideOf(CompanionWindow w) => SeatOf(w)?.Outside == true;
    /// <summary>
    /// Feet of the first seat, or null when there are no seats.
    /// </summary>
    internal (double X, double Y)? ResidentFeet => seats.Count == 0 ? null : Feet(seats[0]);
    internal Seat? Trainee => TrainingStart < 0 ? null : trainee;
    /// <summary>
    /// Battle title, skirmish status, or the training stage, whose age boundaries at 1 and 3.4 s
    /// match TickTraining.
    /// </summary>
    internal string Phase => duel is { } match ? match.Title : skirmish is { } fight ? fight.Status : TrainingStart < 0 ? "" :
        Now - TrainingStart is var age && age < 1 ? "Heading to the bag" : age < 3.4 ? "Training!" : "Heading home";

    /// <summary>
    /// The coordinates are not used; this is the same as a double-click on the bag.
    /// </summary>
    internal void StrikingDoubleClickAt(int x, int y) => StrikingDoubleClick();
    internal IReadOnlyList<bool> ToyQueue => gestures.Queue;
    /// <summary>
    /// Music effects run for 5 s; only non-revised docks burst at the boombox.
    /// </summary>
    internal void ShowMusicEffects()
    {
        MusicUntil = Now + 5;
        if (Design.Revised is null) AnimateToy(DockRegion.Boombox);
        Animate();
    }

    // Revised dock toys animate in their authored frame locations.
    internal void AnimateToy(DockRegion kind, double strength = 1)
    {
        // Nothing happens when the design has no point for that toy.
        if (ToyPoint(kind) is { } p) effects.Burst(p.X, p.Y, Now, strength, kind);
    }
    (double X, double Y)? ToyPoint(DockRegion kind)
    {
        // Revised docks use the center of the authored frame; other docks use fixed design points,
        // and arcade points exist only on arcade or phoenix designs.
        if (Design.Revised is { } revised) return revised.Frame(kind) is { } frame ? (frame.MidX, frame.MidY) : null;
        return kind switch
        {
            DockRegion.Boombox => Design.MusicPoint,
            DockRegion.ArcadeLeft or DockRegion.ArcadeRight => Design.Arcade || Design.Kind == DockKind.Personal ? Design.ArcadeTop(kind == DockRegion.ArcadeLeft ? 0 : 1) : null,
            DockRegion.Reminder or DockRegion.Clipboard => Design.UtilityPoint(kind),
            DockRegion.Bag => Design.BagPoint(Offset),
            _ => null,
        };
    }
    /// <summary>
    /// Device pixels per design unit; Scale 1.5 at 125% gives 1.875.
    /// </summary>
    internal double PixelsPerUnit => Scale * VisualTreeHelper.GetDpi(this).DpiScaleX;
    internal double WindmillAngle { get; private set; }
    /// <summary>
    /// Music progress counts up from 0 to 5 s, or -1 when off; the spring hit age is reported only
    /// during the first 1.1 s after a hit.
    /// </summary>
    internal MechanismPaint.Clock Mechanisms => new(MusicUntil > Now ? 5 - (MusicUntil - Now) : -1, Now - UtilityAt[0], Now - UtilityAt[1], Now - spring.HitAt is var age && age >= 0 && age < 1.1 ? age : -1);
    internal int BattleMechanismParts { get; set; }
    /// <summary>
    /// Battle docks use the value set from outside; others ask the canvas.
    /// </summary>
    internal int MechanismParts => Design.Battle ? BattleMechanismParts : canvas.MechanismParts;
    /// <summary>
    /// Forces a layout and render so the snapshot reflects the current state.
    /// </summary>
    internal BitmapSource CanvasPicture() { canvas.InvalidateVisual(); canvas.UpdateLayout(); return canvas.Snapshot(); }
    internal double SpringHitAt => spring.HitAt;
    /// <summary>
    /// Drag motion state while the dock is dragged or just released; null while tucked.
    /// </summary>
    internal ToyDragMotion? ToyDrag => IsTucked ? null : ToyDragMotion.At(dragStarted, dragReleased, Now);
    double? dragStarted, dragReleased;
    /// <summary>
    /// Clearing the release time restarts the drag motion from the press.
    /// </summary>
    internal void BeginToyDrag() { dragStarted = Now; dragReleased = null; Animate(); }
    internal void EndToyDrag() { dragReleased = Now; Animate(); }
    /// <summary>
    /// Arcade effects run for 5 s; only non-revised docks burst at the machine.
    /// </summary>
    internal void ShowArcadeEffects(int i)
    {
        ArcadeUntil[i] = Now + 5;
        if (Design.Revised is null) AnimateToy(i == 0 ? DockRegion.ArcadeLeft : DockRegion.ArcadeRight);
        Animate();
    }

    /// <summary>
    /// Starts the frame timer if it is stopped; Tick stops it again once nothing moves.
    /// </summary>
    void Animate() { if (!frame.IsEnabled) frame.Start(); }
    /// <summary>
    /// Static switches shared by every dock for turning walking and landing dips on or off.
    /// </summary>
    internal static bool Wandering = true;
    internal static bool Rebounding = true;
    /// <summary>
    /// Kicks the spring, bursts at the ball after the delay, and on revised or starfall docks also
    /// records the play for the toy art.
    /// </summary>
    void Bounce(double delay, double strength)
    {
        var ball = Design.BagPoint(Offset);
        spring.Bounce(Now, delay, strength); effects.Burst(ball.X, ball.Y, Now + delay, strength, DockRegion.Bag);
        // Revised and starfall docks also record the play for their toy artwork.
        if (Design.Revised is not null || Design.Starfall)
        {
            if (Design.Starfall) StrikeStrength = strength;
            // Plays older than 5 s are pruned and the oldest is dropped at 12 entries, keeping the
            // list short.
            toyPlays.RemoveAll(p => Now - p.At > 5); if (toyPlays.Count >= 12) toyPlays.RemoveAt(0);
            toyPlays.Add((DockRegion.Bag, Now + delay)); canvas.InvalidateVisual(); frontToys?.Render();
        }
        Animate();
    }
    /// <summary>
    /// Searches newest first and returns the age of the latest play of this toy still inside its
    /// art duration, skipping plays scheduled in the future; -1 when there is none.
    /// </summary>
    internal double StarfallAge(DockRegion kind)
    {
        var now = Now;
        foreach (var play in toyPlays.AsEnumerable().Reverse())
        {
            if (play.Kind != kind || now < play.At) continue;
            var age = now - play.At;
            if (age < StarfallArt.Duration(kind)) return age;
        }
        return -1;
    }

    // Bag gets a ball toss. The music and arcade toys get a strike or, from Astra, a flight cast.
    internal bool AttackToy(DockRegion region)
    {
        // A bag attack just queues a single gesture for TickToys and is refused during a duel.
        if (region == DockRegion.Bag) { EndSkirmish(); if (duel is not null) return false; CancelVisit(true); gestures.Add(false); Animate(); return true; }
        // Only the music and arcade toys can be attacked besides the bag.
        if (region is not (DockRegion.ArcadeLeft or DockRegion.ArcadeRight or DockRegion.Boombox)) return false;
        var target = Design.ToyTarget(region);
        // Astra is preferred when available; otherwise the first available seat acts.
        var actor = seats.FirstOrDefault(s => Available(s) && s.Name == "Astra") is { } astra
            ? astra : seats.FirstOrDefault(Available);
        if (actor is null) return false;
        CancelTraining();
        var window = actor.Window;
        if (window.Profile.Name == "Astra")
        {
            var from = new Point(window.Left + window.Body.MidX * window.Width, window.Top + window.Body.MidY * window.Height);
            // The toy target is converted from design units with Y growing upward to screen DIPs.
            var to = new Point(Left + target.X * Scale, Top + (Design.UnitHeight - target.Y) * Scale);
            // The summon takes a screen offset with Y flipped so that up is positive.
            window.PlaySummon(to.X - from.X, from.Y - to.Y);
            // The flight size is 42% of body height, kept between 38 and 100.
            if (!Reduced) { effects.Flight(from, to, Math.Clamp(Body(actor) * .42, 38, 100), Now); Animate(); }
        }
        else window.PlayDockStrike(target.X >= Feet(actor).X ? 1 : -1);
        return true;
    }
    /// <summary>
    /// Ball position in screen DIPs, following the spring's current offset.
    /// </summary>
    Point BallOnScreen()
    { var ball = Design.BagPoint(Offset); return new(Left + ball.X * Scale, Top + (Design.UnitHeight - ball.Y) * Scale); }
    /// <summary>
    /// Runs queued toy gestures and pending cat hits; does nothing during a duel.
    /// </summary>
    void TickToys()
    {
        if (duel != null) return;
        var seats = this.seats.Where(Available).ToList(); var ball = BallOnScreen();
        // With nobody available and no caster hidden, the queue and cat hits are dropped so they
        // do not fire later.
        if (seats.Count == 0) { if (this.seats.Count > 0 && Now >= castHiddenUntil) { gestures.Reset(); catHits.Clear(); } return; }
        // The next cat hit fires once due, but only while the cat's owner is still available.
        if (catHits.Count > 0 && Now >= catHits[0] && catActor is { } cat && seats.Contains(cat))
        {
            catHits.RemoveAt(0);
            var center = Center(cat); var size = Body(cat) * .6;
            if (!Reduced) effects.Cast(Catalog.ExtraImage(cat.Window.Profile, "astra-cat", ball.X < center.X ? "attack-left-1" : "attack-1", size), CastArtMode.Cat, center, ball, size, Now, .75);
            // Cat hits bounce harder (2.2) after a short 0.35 s delay.
            Bounce(.35, 2.2);
        }
        // Queued toy gestures rotate through the available residents.
        var next = seats[(toyActor != null && seats.IndexOf(toyActor) is var played && played >= 0 ? played + 1 : 0) % seats.Count];
        // The next actor is the available seat after the last toy actor, wrapping around; with
        // three available and the last at index 2, index 0 goes next; a reacting companion makes
        // the queue wait rather than being skipped.
        if (next.Window.IsReacting || gestures.Next(Now) is not { } casting) return;
        // A cast uses slot 2 and a single click slot 0.
        toyActor = next; CancelTraining(); var slot = casting ? 2 : 0;
        PlayAtToy(next, slot, ThreeActionCatalog.Shared.Contains(next.Name) ? ThreeActionCatalog.Shared.AbilityName(next.Name, slot) : null);
    }
    /// <summary>
    /// Returns false when no available seat has that name.
    /// </summary>
    internal bool PlayAtToy(string name, int slot)
    {
        if (seats.FirstOrDefault(s => s.Name == name && Available(s)) is not { } seat) return false;
        PlayAtToy(seat, slot, ThreeActionCatalog.Shared.AbilityName(name, slot));
        return true;
    }
    // Signature defensive casts glow on their caster; targeted ones streak to the ball.
    void PlayAtToy(Seat seat, int slot, string? ability)
    {
        // Flashes the ability name, plays the matching animation toward the ball, then bounces the
        // ball after 0.65 s, harder for slot 2.
        var ball = BallOnScreen(); var window = seat.Window; var from = Center(seat); var size = Body(seat); int toward = ball.X < from.X ? -1 : 1;
        if (ability is not null) effects.Flash(from.X, from.Y, size * .18, ability, null, .7);
        if (!Reduced)
        {
            // Abilities that target the caster at a toy are centered on the caster; the rest
            // travel to the ball.
            var origin = ability is not null && CastArtwork.TargetsCasterAtToy(ability) ? from : ball;
            if (ability is null) window.PlayDockStrike(toward);
            else if (Characters.Find(seat.Name) is { Robot: false })
                PlayPack(seat, ability, slot, from, origin, null, [from, ball], [ball], 1);
            else
            {
                // Companions without a pack effect strike toward the toy with their action artwork.
                var image = Catalog.ActionArt(seat.Name, slot);
                if (image is not null) foreach (var (mode, relative, seconds, max, duration, priority, when) in CastArtwork.Expand(CastArtwork.For(ability, slot), from, origin, [from, ball], [ball]))
                    effects.Cast(image, mode, from, new(relative.X + when * size, relative.Y), Math.Min(size * max, 420), Now + seconds, duration, priority);
                RobotMove(seat, ability, from, ball, 1);
            }
        }
        // Cat Assist replaces any earlier cat hits with eight hits one second apart.
        if (ability == "Cat Assist") { catActor = seat; catHits.Clear(); for (int i = 1; i <= 8; i++) catHits.Add(Now + i); }
        Bounce(.65, slot == 2 ? 2.2 : 1);
    }
    /// <summary>
    /// Body animations for named abilities; any other ability is a plain strike.
    /// </summary>
    void RobotMove(Seat actor, string ability, Point from, Point to, double rate)
    {
        var window = actor.Window; int toward = to.X < from.X ? -1 : 1; double size = Body(actor);
        switch (ability)
        {
            case "Bird Missiles": window.PlaySummon(toward, 1); effects.Birds(from, to, size * .4, Now, rate); break;
            case "Cat Assist": window.PlaySummon(toward, 0); break;
            case "Comet Crash": CometJump(actor, from, to, rate); break;
            case "Brace": case "Guardian Overdrive": window.PlayShield(window.Facing, rate); break;
            case "Fireball": case "Starfall": window.PlayNovaCast(); break;
            default: window.PlayDockStrike(toward); break;
        }
    }

    /// <summary>
    /// A double-click cast ends any skirmish, is ignored during a duel, and queues a cast gesture.
    /// </summary>
    void StrikingDoubleClick()
    {
        EndSkirmish();
        if (duel != null) return;
        CancelVisit(true); gestures.Add(true); Animate();
    }
    void BounceToy(double strength) => Bounce(0, strength);

    /// <summary>
    /// Only one session at a time, and never during a battle or skirmish.
    /// </summary>
    public void Train()
    {
        if (TrainingStart >= 0 || duel != null || skirmish != null) return;
        // When the bag has an authored frame, training is a visit to the bag, and it only starts
        // if no visit is running.
        if (Design.ToyFrame(DockRegion.Bag) is not null)
        {
            if (visit is null) VisitToy(DockRegion.Bag, () => BounceToy(1.7));
            nextIdle = Now + 20; return;
        }
        // Starts from trainingIndex so successive sessions rotate through the residents, skipping
        // any that cannot act.
        for (var i = 0; i < seats.Count; i++)
        {
            var s = seats[(trainingIndex + i) % seats.Count];
            if (!Available(s) || s.Window.IsReacting || !s.Window.DockReady) continue;
            trainee = s; trainingIndex = (seats.IndexOf(s) + 1) % seats.Count;
            Fit(s); Place(s);
            // Clearing lastBeat makes the first beat strike immediately.
            TrainingStart = Now; lastBeat = -1; turnedHome = false;
            if (!Reduced) s.Window.Face(Toward(s), "flight");
            Animate(); return;
        }
    }

    internal ToyVisit? Visit => visit;
    internal int VisitsStarted { get; private set; }
    // The next free resident after the last visitor walks to the toy, plays with it and walks home.
    internal bool VisitToy(DockRegion kind, Action activate, bool idle = false)
    {
        // Refused without a frame for the toy, when tucked, hidden, or during a battle or
        // skirmish.
        if (Design.ToyFrame(kind) is not { } toy || IsTucked || duel != null || skirmish != null || !IsVisible) return false;
        // Starts after the last visitor; with residents A, B, C and last visitor B the search
        // starts at C; an unknown name gives index -1 and starts at A.
        var start = lastVisitor is null ? 0 : (seats.FindIndex(s => s.Name == lastVisitor) + 1) % Math.Max(1, seats.Count);
        var actor = Enumerable.Range(0, seats.Count).Select(i => seats[(start + i) % seats.Count])
            .FirstOrDefault(s => Available(s) && !carried.Contains(s) && !s.Window.Fainted && s.Window.DockReady);
        if (actor is null) return false;
        // The running visit is cancelled; its actor is put back home only when someone else now
        // takes over.
        CancelVisit(visit is not null && visit.Actor != actor);
        CancelTraining();
        lastVisitor = actor.Name;
        Fit(actor); actor.Window.StopAction();
        var feet = Feet(actor); var home = Home(actor);
        // Plans approach, interaction and return from the current feet to the toy destination and
        // back home.
        var route = ToyRoute.Plan(feet, Design.VisitDestination(feet, toy), home, kind == DockRegion.Bag, Reduced);
        visit = new() { Actor = actor, Kind = kind, Toy = toy, Route = route, Started = Now, Activate = activate, Idle = idle };
        VisitsStarted++;
        // Walking starts at once only when the route has walking time.
        if (route.WalkSeconds > 0) actor.Window.DockWalk(toy.MidX >= feet.X ? 1 : -1, 0);
        // Revised docks wait 45 s before the next idle play, others 20 s.
        nextIdle = Now + (Design.Revised is not null ? 45 : 20);
        Animate();
        return true;
    }
    /// <summary>
    /// Rescheduled first so a refused attempt waits a full random interval; refused when walks are
    /// off, something else is running or the left button is held.
    /// </summary>
    internal bool BeginIdleVisit()
    {
        nextIdle = Now + RandomIdle();
        if (!DockSettings.WalksOn(Design) || visit != null || TrainingStart >= 0 || duel != null || skirmish != null || Mouse.LeftButton == MouseButtonState.Pressed) return false;
        // Candidate toys follow the revised hit order, minus the previous idle toy and toys
        // without a frame.
        var toys = RevisedDock.HitOrder.Where(k => k != lastIdleToy && Design.ToyFrame(k) is not null).ToArray();
        if (toys.Length == 0) return false;
        var kind = toys[Random.Shared.Next(toys.Length)];
        if (!VisitToy(kind, () => ShowToy(kind), true)) return false;
        lastIdleToy = kind;
        return true;
    }
    internal int WalksStarted { get; private set; }
    internal void WalkSoon() => nextWalk = Now;
    /// <summary>
    /// Due every 8 to 16 s; any busy state or user interaction skips this turn but still schedules
    /// the next one.
    /// </summary>
    void TickWander()
    {
        if (Now < nextWalk) return;
        nextWalk = Now + 8 + Random.Shared.NextDouble() * 8;
        if (!Wandering || Design.Battle || !DockSettings.WalksOn(Design) || Reduced || !IsVisible || IsTucked || preview is not null || duel != null || skirmish != null || visit != null || TrainingStart >= 0
            || Mouse.LeftButton == MouseButtonState.Pressed || seats.Any(s => s.Window.IsMouseOver || s.Window.IsReacting)) return;
        Wander();
    }
    /// <summary>
    /// Picks the next free, idle resident in turn and walks it a short way along the standing
    /// outline and back.
    /// </summary>
    internal bool Wander()
    {
        if (Design.Battle || IsTucked || duel != null || skirmish != null || visit != null || !IsVisible) return false;
        var start = lastVisitor is null ? 0 : (seats.FindIndex(s => s.Name == lastVisitor) + 1) % Math.Max(1, seats.Count);
        var actor = Enumerable.Range(0, seats.Count).Select(i => seats[(start + i) % seats.Count])
            .FirstOrDefault(s => Available(s) && !carried.Contains(s) && !s.Window.Fainted && s.Window.DockReady && !s.Window.IsReacting);
        if (actor is null) return false;
        lastVisitor = actor.Name;
        Fit(actor); actor.Window.StopAction();
        var feet = Feet(actor);
        var way = Random.Shared.Next(2) == 0 ? -1 : 1;
        // Steps 24 to 42 units left or right and up to 7 units up or down, clamped to the standing
        // outline.
        var (x, y) = RevisedDock.Clamp(Design.StandingOutline, feet.X + way * (24 + Random.Shared.NextDouble() * 18), feet.Y - 7 + Random.Shared.NextDouble() * 14);
        var route = ToyRoute.Plan(feet, (x, y), Home(actor), true, Reduced);
        // A zero-size box at the destination stands in for the toy, and Activate does nothing.
        visit = new() { Actor = actor, Kind = DockRegion.Platform, Toy = new Box(x, y, 0, 0), Route = route, Started = Now, Activate = () => { }, Idle = true, Wander = true };
        WalksStarted++;
        if (route.WalkSeconds > 0) actor.Window.DockWalk(x >= feet.X ? 1 : -1, 0);
        Animate();
        return true;
    }
    /// <summary>
    /// Turning walks off also stops an automatic visit already under way.
    /// </summary>
    internal void SetWalking(bool on)
    {
        DockSettings.IdleMovement[Design.Key] = on; app.Save();
        if (!on && visit is { Idle: true }) CancelVisit(true);
        nextWalk = Now + 8 + Random.Shared.NextDouble() * 8;
    }
    /// <summary>
    /// Stops the walk; with restore, a seat still on the dock and not carried faces its team again
    /// and returns home.
    /// </summary>
    void CancelVisit(bool restore)
    {
        if (visit is not { } current) return;
        visit = null;
        var actor = current.Actor;
        actor.Window.StopDockWalk();
        if (restore && seats.Contains(actor) && !actor.Outside && !carried.Contains(actor)) { actor.Window.Face(Toward(actor), "neutral"); Place(actor); }
        // Revised docks wait a random 35 to 75 s afterward, others 20 s.
        nextIdle = Now + (Design.Revised is not null ? RandomIdle() : 20);
    }
    /// <summary>
    /// Moves the visiting actor along its route, triggers the toy interaction once on arrival, and
    /// ends the visit when the route finishes.
    /// </summary>
    void TickVisit()
    {
        if (visit is not { } current) return;
        var actor = current.Actor;
        // Leaving the dock, fainting, being dragged or a duel abort without moving the actor back.
        if (IsTucked || duel != null || !seats.Contains(actor) || actor.Outside || carried.Contains(actor) || !actor.Window.IsVisible || actor.Window.Fainted) { CancelVisit(false); return; }
        // && binds tighter than ||, so automatic visits stop when walks are off, and wanders also
        // stop on reduced motion, a held button, hover or loss of dock readiness.
        if (current.Idle && !DockSettings.WalksOn(Design) || current.Wander && (Reduced || Mouse.LeftButton == MouseButtonState.Pressed || actor.Window.IsMouseOver || !actor.Window.DockReady)) { CancelVisit(true); return; }
        // On the first frame at or after the walk time, Started is shifted back so the sample
        // lands exactly at the end of the approach.
        var arrived = !current.Interacted && Now - current.Started >= current.Route.WalkSeconds;
        if (arrived) current.Started = Now - current.Route.WalkSeconds;
        var (phase, feet) = current.Route.Sample(Now - current.Started);
        if (arrived) { phase = ToyRoute.Phase.Interacting; feet = current.Route.Target; }
        if (phase is ToyRoute.Phase.Walking or ToyRoute.Phase.Returning)
        {
            var from = phase == ToyRoute.Phase.Walking ? current.Route.Start : current.Route.Target;
            var goal = phase == ToyRoute.Phase.Walking ? (current.Toy.MidX, current.Toy.MidY) : current.Route.Home;
            if (phase == ToyRoute.Phase.Returning && current.Phase != ToyRoute.Phase.Returning) actor.Window.StopAction();
            // The walk direction compares the goal with where this leg started, and the travel
            // distance drives the walk animation.
            actor.Window.DockWalk(goal.Item1 >= from.Item1 ? 1 : -1, ToyRoute.Travel(from, feet));
        }
        PlaceFeet(actor, feet);
        // A wander only stops at its spot and then lets the route bring it home.
        if (phase == ToyRoute.Phase.Interacting && !current.Interacted && current.Wander)
        {
            current.Interacted = true; actor.Window.StopDockWalk(); PlaceFeet(actor, feet); current.Phase = phase; return;
        }
        if (phase == ToyRoute.Phase.Interacting && !current.Interacted)
        {
            current.Interacted = true; actor.Window.StopDockWalk();
            var facing = current.Toy.MidX >= feet.Item1 ? 1 : -1;
            // When the pack has its own toy animation it plays it, and at the boombox the others
            // dance along.
            if (actor.Window.PlayPackToy(current.Kind)) { if (current.Kind == DockRegion.Boombox) GroupDance(actor); }
            else if (current.Kind == DockRegion.Bag) actor.Window.PlayDockStrike(facing);
            else if (current.Kind == DockRegion.Boombox) GroupDance();
            else
            {
                actor.Window.Face(facing, "neutral");
                // A reminder toy whose box center is above Y 225 takes the left arcade's reaction
                // role.
                actor.Window.React(ToyRoute.Role(current.Kind == DockRegion.Reminder && current.Toy.MidY > 225 ? DockRegion.ArcadeLeft : current.Kind));
            }
            // The toy's action runs after the reaction starts, so links open while the companion
            // is at the toy.
            PlaceFeet(actor, feet); current.Phase = phase; current.Activate();
            return;
        }
        current.Phase = phase;
        if (phase == ToyRoute.Phase.Finished) CancelVisit(true);
    }
    internal int GroupDancesStarted { get; private set; }
    /// <summary>
    /// Every other resident able to act dances; the playing companion is excluded.
    /// </summary>
    void GroupDance(Seat? playing = null)
    {
        GroupDancesStarted++;
        foreach (var s in seats) if (s != playing && Available(s) && !carried.Contains(s) && !s.Window.Fainted && s.Window.DockReady) s.Window.PlayGroupDance();
    }
    /// <summary>
    /// Records a play for toy art and bursts at toys that support accents.
    /// </summary>
    internal void PlayToy(DockRegion kind)
    {
        toyPlays.RemoveAll(p => Now - p.At > 5); if (toyPlays.Count >= 12) toyPlays.RemoveAt(0);
        toyPlays.Add((kind, Now));
        if (ToyAccents.Supports(kind)) AnimateToy(kind);
        Animate(); canvas.InvalidateVisual(); frontToys?.Render();
    }
    /// <summary>
    /// Age of the newest play of this toy within 2.7 s, or null.
    /// </summary>
    internal double? ToyAge(DockRegion kind)
    {
        var now = Now;
        foreach (var play in toyPlays.AsEnumerable().Reverse())
            if (play.Kind == kind && now >= play.At && now - play.At < RevisedDock.PlaySeconds) return now - play.At;
        return null;
    }
    internal int ToyPlays => toyPlays.Count;

    /// <summary>
    /// Battle trainees stand at a side-specific spot offset by half their body width; solo docks
    /// use a fixed spot.
    /// </summary>
    double TrainingSpot(Seat s) => Design.Battle ? DockDesign.TeamTrainingX(s.Side, s.Window.Body.W * s.Window.Width / 2 / Scale) : Design.SoloTrainingX;
    /// <summary>
    /// Returns the trainee to home facing its team and holds off automatic play for 20 s.
    /// </summary>
    void CancelTraining()
    {
        if (TrainingStart < 0) return;
        TrainingStart = -1; lastBeat = -1; nextIdle = Now + 20;
        if (trainee is { } s && seats.Contains(s)) { s.Window.Face(Toward(s), "neutral"); Place(s); }
        trainee = null;
    }
    // Walk to the bag, strike on each beat, then walk home.
    void TickTraining()
    {
        // Timeline: walk to the bag in the first second, strike on beats until 3.4 s, walk home
        // until 4.4 s, then finish.
        if (TrainingStart < 0) return;
        if (trainee is not { } s || !seats.Contains(s) || !Available(s)) { CancelTraining(); return; }
        var age = Now - TrainingStart; var home = Home(s).X; var spot = TrainingSpot(s);
        // With home 100 and spot 200, at 0.5 s the trainee stands at 150.
        if (age < 1) { PlaceAt(s, home + (spot - home) * age); return; }
        if (age < 3.4)
        {
            PlaceAt(s, spot);
            // Beats are 0.8 s apart from 1 s on, so beats 0, 1 and 2 fire before 3.4 s: three
            // strikes.
            var beat = (int)((age - 1) / .8);
            if (beat != lastBeat) { lastBeat = beat; Bounce(.18, 1); s.Window.PlayDockStrike(Toward(s)); }
            return;
        }
        if (age < 4.4)
        {
            // The turn waits until any running reaction has finished.
            if (!turnedHome && !s.Window.IsReacting) { turnedHome = true; if (!Reduced) s.Window.Face(-Toward(s), "flight"); }
            // Walking home takes one second, so at 3.9 s the trainee is halfway back.
            PlaceAt(s, spot + (home - spot) * Math.Min(1, age - 3.4));
            return;
        }
        CancelTraining();
    }

    /// <summary>
    /// Advances the active mode, renders every surface, and stops the frame timer when nothing
    /// needs another frame.
    /// </summary>
    void Tick()
    {
        var started = Stopwatch.GetTimestamp();
        if (duel != null) TickDuel();
        else if (skirmish != null) TickSkirmish();
        else { TickToys(); TickTraining(); TickVisit(); }
        var time = Now;
        // The frame step is capped at 0.1 s so a stalled frame does not jump the windmill.
        var step = lastTick < 0 ? 0 : Math.Min(.1, Math.Max(0, time - lastTick));
        lastTick = time;
        // The windmill turns 1.5π radians per second while music plays or after a move.
        if (Design.Style == TeamStyle.Cloud && Design.Battle && !Reduced && (MusicUntil > time || time < windmillUntil)) WindmillAngle += step * Math.PI * 1.5;
        canvas.InvalidateVisual(); springToy?.Render(); frontToys?.Render(); effects.Render(); fireworks?.Render();
        // The frame timer stops once nothing on the dock is still moving.
        var now = Now;
        // Anything still animating, scheduled or running keeps the timer alive.
        var busy = visit is not null || ToyDrag is not null || toyPlays.Any(p => now - p.At < RevisedDock.PlaySeconds) || spring.Moving(now, Reduced) || MusicUntil > now
            || ArcadeUntil[0] > now || ArcadeUntil[1] > now || now - UtilityAt[0] < 3 || now - UtilityAt[1] < 3 || now < windmillUntil
            || Design.Phantom && now - spring.HitAt < ToyMechanics.PhantomSeconds
            || TrainingStart >= 0 || effects.Active || gestures.Queue.Count > 0 || catHits.Count > 0 || duel is not null || skirmish is not null
            || fireworks is { Playing: true } || visitor?.Started is not null;
        if (!busy)
        {
            // Resetting lastTick makes the next start begin with a zero step.
            frame.Stop(); lastTick = -1;
            canvas.InvalidateVisual(); springToy?.Render(); frontToys?.Render();
        }
        TickCost?.Invoke(Stopwatch.GetElapsedTime(started).TotalMilliseconds);
    }

    (double X, double Y) DockPoint(Window source, MouseEventArgs e)
    {
        // Maps a pointer on any source window into dock design units with Y growing upward.
        var p = PointFromScreen(source.PointToScreen(e.GetPosition(source)));
        return (p.X / Scale, Design.UnitHeight - p.Y / Scale);
    }
    /// <summary>
    /// Screen position in DIPs of the source window's DPI, used for drag thresholds.
    /// </summary>
    static Point ScreenPoint(Window source, MouseEventArgs e)
    {
        var p = source.PointToScreen(e.GetPosition(source)); var dpi = VisualTreeHelper.GetDpi(source);
        return new(p.X / dpi.DpiScaleX, p.Y / dpi.DpiScaleY);
    }
    /// <summary>
    /// Presses on the dock are marked handled so they do not bubble further.
    /// </summary>
    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e) { base.OnMouseLeftButtonDown(e); e.Handled = true; PointerDown(this, e); }
    protected override void OnMouseMove(MouseEventArgs e) { base.OnMouseMove(e); PointerMove(this, e); }
    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e) { base.OnMouseLeftButtonUp(e); PointerUp(this); }
    protected override void OnMouseRightButtonUp(MouseButtonEventArgs e) { base.OnMouseRightButtonUp(e); e.Handled = true; PointerMenu(this, e); }

    /// <summary>
    /// Shared press handler for the dock and its helper windows; classifies the press and sets up
    /// pending click, move, edge tuck or spring grab.
    /// </summary>
    internal void PointerDown(Window source, MouseButtonEventArgs e)
    {
        // Capture makes later moves and the release arrive at the source even outside it.
        void Begin() { press = ScreenPoint(source, e); source.CaptureMouse(); }
        if (source != this) Used();
        CancelRebound();
        moving = pendingEdge = false; pending = null; grab = null;
        var point = DockPoint(source, e); var offset = Offset;
        var region = Design.HitRegion(point.X, point.Y, offset, ActiveLatch);
        // Any press other than on the menu ends a skirmish.
        if (region != DockRegion.Menu) EndSkirmish();
        // A press on the bag of a non-battle dock latches the spring's hit box through the
        // double-click window.
        if (region == DockRegion.Bag && !Design.Battle) { latch = Design.SpringHitRect(offset, ActiveLatch); latchUntil = Now + DoubleClickSeconds + .1; }
        // The edge-hide target toggles tucking on release unless the pointer moves 4 DIPs first.
        if (Design.IsEdgeHideTarget(point.X, point.Y, offset, ActiveLatch)) { pendingEdge = true; Begin(); return; }
        if (e.ClickCount >= 2)
        {
            CancelPendingClick();
            if (Design.Battle && region == DockRegion.Bag) { ActivateToy(region, e.ClickCount); return; }
            // Third and fifth clicks start a new single click instead of counting as a
            // double-click.
            if (e.ClickCount % 2 != 0) { pending = region; pendingCount = 1; Begin(); return; }
            if (region == DockRegion.Bag) { StrikingDoubleClick(); return; }
            var screen = source.PointToScreen(e.GetPosition(source));
            // A double-click anywhere else is handed to the app with screen pixel coordinates.
            app.TriggerFromDock((int)screen.X, (int)screen.Y);
            return;
        }
        switch (region)
        {
            case DockRegion.Menu: Popup(DockMenu()); return;
            case DockRegion.Platform: moving = true; break;
            default: pending = region; pendingCount = e.ClickCount; break;
        }
        // A press on the spring may become a pull once it moves 4 units.
        if (Design.CanGrabSpring(point.X, point.Y, offset, ActiveLatch)) grab = point;
        Begin();
    }
    /// <summary>
    /// Turns a captured drag into a spring pull or a dock move once the pointer travels 4 units or
    /// DIPs.
    /// </summary>
    internal void PointerMove(Window source, MouseEventArgs e)
    {
        if (!source.IsMouseCaptured || e.LeftButton != MouseButtonState.Pressed) return;
        if (grab is { } start)
        {
            var point = DockPoint(source, e); double dx = point.X - start.X, dy = point.Y - start.Y;
            if (spring.Dragging || Math.Sqrt(dx * dx + dy * dy) >= 4) DragSpring(dx, dy);
            return;
        }
        var moved = ScreenPoint(source, e) - press;
        if (pendingEdge) { if (moved.Length < 4) return; pendingEdge = false; moving = true; }
        if (pending is not null) { if (moved.Length < 4) return; pending = null; CancelPendingClick(); moving = true; }
        if (!moving) return;
        // Capture is released because DragMove runs its own loop until the button is let go; it
        // throws when the button is no longer down, which is ignored.
        moving = false; source.ReleaseMouseCapture();
        double left = Left, top = Top;
        StartDockMove();
        BeginToyDrag();
        try { DragMove(); } catch (InvalidOperationException) { }
        EndToyDrag();
        SavePosition();
        // A move of more than half a DIP either tucks into the bottom strip or plays landings.
        if ((Math.Abs(Left - left) > .5 || Math.Abs(Top - top) > .5) && !TuckFromDrop()) FinishDockMove();
    }
    /// <summary>
    /// Stops landings still in progress so they do not play against the moving dock.
    /// </summary>
    internal void StartDockMove()
    {
        CancelRebound(); EndSkirmish();
        foreach (var s in seats) if (!s.Outside && !carried.Contains(s) && s.Window.LandingStage > 0) s.Window.StopAction();
    }
    /// <summary>
    /// Lists collection characters plus sidekicks; toggling is disabled on battle docks, during a
    /// battle or skirmish, and for removing the last member.
    /// </summary>
    internal IReadOnlyList<CompanionBrowserWindow.Choice> CompanionChoices()
    {
        var members = DockSettings.MembersFor(Design);
        return app.Collection.ByCrew.SelectMany(pack => pack).Select(c =>
        {
            var name = c.Name; var on = members.Contains(name);
            return new CompanionBrowserWindow.Choice(name, c.Pack, on, !Design.Battle && duel == null && skirmish == null && (!on || members.Length != 1), () => app.SetDockMember(name, !on), null, false);
        }).Concat(app.Sidekicks?.Choices() ?? []).ToList();
    }
    /// <summary>
    /// For the self-test: flips one companion's switch as its choice does; a disabled switch (the
    /// last companion, a battle dock, a running fight) does nothing.
    /// </summary>
    internal void Toggle(string name)
    {
        if (CompanionChoices().FirstOrDefault(c => c.Name == name) is { Enabled: true } choice) choice.Choose();
    }

    internal DockPeekVisitor? Visitor => visitor;
    /// <summary>
    /// Only the named halloween design or a phoenix dock whose companion is of the haunted kind.
    /// </summary>
    internal bool HasVisitor => Design.Key == "halloween-battle" || Design.Kind == DockKind.Personal && Characters.Find(Design.Companion)?.Kind == CharacterKind.Haunted;
    /// <summary>
    /// The visitor only appears while the dock is idle, visible and untucked, with no move, resize,
    /// music, drag or dip under way.
    /// </summary>
    internal bool VisitorAllowed => HasVisitor && DockSettings.SurprisesFor(Design) && IsVisible && !IsTucked && duel == null && skirmish == null && !moving && preview is null
        && TrainingStart < 0 && MusicUntil <= Now && ToyDrag is null && ReboundOffset == 0 && !Reduced;
    internal (Box, double)? VisitorPlace
    {
        get
        {
            if (visitor?.Started is not { } started || Reduced) return null;
            // Battle docks anchor on the clipboard frame, revised docks on their clipboard frame,
            // others on the right arcade.
            Box? toyBox = Design.Battle ? Design.ToyFrame(DockRegion.Clipboard) : Design.Revised?.Frame(DockRegion.Clipboard) ?? Design.Arcades[1];
            return toyBox is { } toy ? DockPeekVisitor.Place(toy, Design.UnitHeight, Now - started) : null;
        }
    }
    /// <summary>
    /// Advances the visitor, keeps frames running while it shows, and repaints once when it leaves.
    /// </summary>
    void TickVisitor()
    {
        if (visitor is null) return;
        var wasShowing = visitor.Started is not null;
        visitor.Advance(Now, VisitorAllowed, false);
        if (visitor.Started is not null) { Animate(); return; }
        if (wasShowing) canvas.InvalidateVisual();
    }
    internal void SetSurprises(bool on) { DockSettings.Surprises[Design.Key] = on; app.Save(); visitor?.Cancel(Now); canvas.InvalidateVisual(); }
    /// <summary>
    /// Shows the visitor after 0.3 s unless another visitor event changed the generation in the
    /// meantime.
    /// </summary>
    internal void PreviewVisitor()
    {
        if (visitor is null) return;
        var generation = visitor.Generation;
        var wait = new DispatcherTimer { Interval = TimeSpan.FromSeconds(.3) };
        wait.Tick += (_, _) =>
        {
            wait.Stop();
            if (visitor.Generation != generation) return;
            visitor.Advance(Now, VisitorAllowed, true);
            if (visitor.Started is not null) Animate();
        };
        wait.Start();
    }

    internal double ReboundOffset { get; private set; }
    internal int Rebounds { get; private set; }
    /// <summary>
    /// Surface kind chosen by design key, and for phoenix docks also by the companion's kind.
    /// </summary>
    internal DockRebound.Surface Surface => DockRebound.For(Design.Key, Design.Kind == DockKind.Personal ? Characters.Find(Design.Companion)?.Kind : null);
    bool ReboundAllowed => Rebounding && !Design.Retired && IsVisible && !IsTucked && duel == null && skirmish == null && !Reduced;
    // The dock dips briefly after something lands on it.
    internal void ReactToLanding(double delay = DockRebound.ContactDelay)
    {
        CancelRebound();
        if (!ReboundAllowed) return;
        // The dip starts after the delay from the current resting position.
        reboundRest = new Point(Left, Top); reboundStart = Now + delay; Rebounds++; rebound.Start();
    }
    /// <summary>
    /// Offsets Top by the dip curve until the surface's duration ends.
    /// </summary>
    void TickRebound()
    {
        var surface = Surface; var age = Now - reboundStart;
        if (!ReboundAllowed || age >= DockRebound.Duration(surface)) { CancelRebound(); return; }
        if (reboundRest is not { } rest) return;
        ReboundOffset = DockRebound.Dip(age, DockRebound.Amplitude(Width), surface);
        Top = rest.Y + ReboundOffset;
    }
    /// <summary>
    /// Restores the resting position only when the window has actually moved from it.
    /// </summary>
    internal void CancelRebound()
    {
        rebound.Stop();
        if (reboundRest is { } rest && (Math.Abs(Top - rest.Y) > 1e-9 || Math.Abs(Left - rest.X) > 1e-9)) { Left = rest.X; Top = rest.Y; }
        reboundRest = null; ReboundOffset = 0;
    }
    /// <summary>
    /// Plays landings on the seats still on the dock, dips the dock if any remain, and returns how
    /// many landed.
    /// </summary>
    internal int FinishDockMove()
    {
        if (duel != null || IsTucked) return 0;
        CancelVisit(true); CancelTraining();
        nextIdle = Math.Max(nextIdle, Now + 20);
        var landed = 0;
        foreach (var s in seats) if (!s.Outside && !carried.Contains(s) && s.Window.PlayLanding()) landed++;
        if (seats.Any(s => !s.Outside && !carried.Contains(s))) ReactToLanding();
        return landed;
    }
    /// <summary>
    /// Completes the gesture: toggles tucking, releases the spring, or acts on a pending single
    /// click.
    /// </summary>
    internal void PointerUp(Window source)
    {
        source.ReleaseMouseCapture(); grab = null;
        if (pendingEdge) { pendingEdge = false; ToggleTuck(); return; }
        if (spring.Dragging) { ReleaseSpring(); return; }
        var region = pending; var count = pendingCount;
        pending = null; moving = false;
        // Drags and multi-click counts end here without a toy action.
        if (region is not { } clicked || count != 1) return;
        CancelPendingClick();
        // Utility and mail toys act at once because they have no double-click meaning.
        if (clicked is DockRegion.Reminder or DockRegion.Clipboard or DockRegion.Mailbox or DockRegion.Voice) { ClickToy(clicked); return; }
        // Other toys wait out the double-click time so a second click can replace the single one.
        pendingClick = new() { Interval = TimeSpan.FromSeconds(DoubleClickSeconds) };
        // A single pending click fires only if no second press cancels it first.
        pendingClick.Tick += (_, _) => { CancelPendingClick(); ClickToy(clicked); };
        pendingClick.Start();
    }
    void CancelPendingClick() { pendingClick?.Stop(); pendingClick = null; }
    /// <summary>
    /// The bag acts directly; other toys prefer a visit and fall back to immediate use when no
    /// visit can start.
    /// </summary>
    internal void ClickToy(DockRegion region)
    {
        if (region == DockRegion.Bag) { ActivateToy(region); return; }
        if (!VisitToy(region, () => UseVisitedToy(region))) ActivateToy(region);
    }
    /// <summary>
    /// Runs when the visiting companion reaches the toy; revised docks use their own mapping.
    /// </summary>
    internal void UseVisitedToy(DockRegion region)
    {
        if (Design.Revised is not null) { UseRevisedToy(region); return; }
        if (Design.Starfall && region != DockRegion.Bag) PlayToy(region);
        switch (region)
        {
            case DockRegion.Bag: BounceToy(1); break;
            case DockRegion.Mailbox or DockRegion.Voice: OpenMailVoice(region == DockRegion.Voice); break;
            case DockRegion.Reminder or DockRegion.Clipboard: OpenUtility(region); break;
            case DockRegion.Boombox:
                ShowMusicEffects();
                OpenLink(DockSettings.Music, "music", "boombox", () => { MusicUntil = Now + 5; Animate(); });
                break;
            case DockRegion.ArcadeLeft or DockRegion.ArcadeRight:
                var i = region == DockRegion.ArcadeLeft ? 0 : 1;
                ShowArcadeEffects(i);
                OpenLink(DockSettings.Arcades[i], "arcade", "arcade machine", () => { ArcadeUntil[i] = Now + 5; Animate(); });
                break;
        }
    }
    /// <summary>
    /// Animation only, with no link opened; used by idle visits.
    /// </summary>
    internal void ShowToy(DockRegion region)
    {
        if (region == DockRegion.Bag) { BounceToy(1); return; }
        if (Design.Revised is not null) { PlayToy(region); return; }
        if (Design.Starfall) PlayToy(region);
        switch (region)
        {
            case DockRegion.Reminder or DockRegion.Clipboard: PlayUtility(region); break;
            case DockRegion.Boombox: ShowMusicEffects(); break;
            case DockRegion.ArcadeLeft: ShowArcadeEffects(0); break;
            case DockRegion.ArcadeRight: ShowArcadeEffects(1); break;
        }
    }
    /// <summary>
    /// Revised docks open links only for the left arcade.
    /// </summary>
    internal void UseRevisedToy(DockRegion region)
    {
        PlayToy(region);
        switch (region)
        {
            case DockRegion.Mailbox or DockRegion.Voice: OpenMailVoice(region == DockRegion.Voice); break;
            case DockRegion.Reminder: app.ShowReminderList(null); break;
            case DockRegion.Clipboard: app.ShowClipboard(null); break;
            case DockRegion.Boombox:
                ShowMusicEffects();
                OpenLink(DockSettings.Music, "music", "music toy", () => { MusicUntil = Now + 5; Animate(); });
                break;
            case DockRegion.ArcadeLeft:
                ShowArcadeEffects(0);
                OpenLink(DockSettings.Arcades[0], "arcade", "game", () => { ArcadeUntil[0] = Now + 5; Animate(); });
                break;
        }
    }
    /// <summary>
    /// Direct toy use without a walk; revised docks route everything except the bag to
    /// UseRevisedToy.
    /// </summary>
    internal void ActivateToy(DockRegion region, int count = 1)
    {
        if (Design.Revised is not null && region != DockRegion.Bag) { UseRevisedToy(region); return; }
        // The revised bag records a play and trains when no attack was possible.
        if (Design.Revised is not null) { PlayToy(region); if (!AttackToy(region)) Train(); return; }
        if (Design.Starfall && region != DockRegion.Bag) PlayToy(region);
        if (region is DockRegion.Mailbox or DockRegion.Voice) { OpenMailVoice(region == DockRegion.Voice); return; }
        if (region is DockRegion.Reminder or DockRegion.Clipboard) { OpenUtility(region); return; }
        // A bag double-click queues a cast.
        if (region == DockRegion.Bag && count >= 2) { StrikingDoubleClick(); return; }
        var attacked = AttackToy(region);
        if (region == DockRegion.Bag) { if (!attacked) Train(); }
        else if (region == DockRegion.Boombox)
        {
            ShowMusicEffects();
            OpenLink(DockSettings.Music, "music", "boombox", () => { MusicUntil = Now + 5; Animate(); });
        }
        else if (region is DockRegion.ArcadeLeft or DockRegion.ArcadeRight)
        {
            var i = region == DockRegion.ArcadeLeft ? 0 : 1;
            ShowArcadeEffects(i);
            OpenLink(DockSettings.Arcades[i], "arcade", "arcade machine", () => { ArcadeUntil[i] = Now + 5; Animate(); });
        }
    }
    /// <summary>
    /// Plays the toy animation, then opens the matching app window.
    /// </summary>
    void OpenUtility(DockRegion region)
    {
        PlayUtility(region);
        if (region == DockRegion.Reminder) app.ShowReminderList(null); else app.ShowClipboard(null);
    }
    /// <summary>
    /// Restarts the toy's 3 s mechanism animation.
    /// </summary>
    internal void PlayUtility(DockRegion region)
    {
        var i = region == DockRegion.Reminder ? 0 : 1;
        UtilityAt[i] = Now;
        var (x, y) = Design.UtilityPoint(region);
        effects.Burst(x, y, Now, 1, region);
        Animate();
    }
    /// <summary>
    /// Dragging the spring drops the latch and any pending click.
    /// </summary>
    internal void DragSpring(double dx, double dy)
    {
        latch = null; latchUntil = 0;
        spring.Drag(dx, dy); pending = null; CancelPendingClick(); springToy?.Render(); Animate();
    }
    /// <summary>
    /// Bursts at the ball and lets the spring fly back.
    /// </summary>
    internal void ReleaseSpring()
    {
        var ball = Design.BagPoint(Offset);
        effects.Burst(ball.X, ball.Y, Now, 1.5, DockRegion.Bag);
        spring.Release(Now); pending = null; moving = false; Animate();
    }
    /// <summary>
    /// Opens the menu matching the toy under the pointer, or the dock menu.
    /// </summary>
    internal void PointerMenu(Window source, MouseButtonEventArgs e)
    {
        var point = DockPoint(source, e);
        Popup(Design.HitRegion(point.X, point.Y, Offset, ActiveLatch) switch
        {
            DockRegion.Mailbox => MailVoiceMenu(false),
            DockRegion.Voice => MailVoiceMenu(true),
            DockRegion.Bag => StrikingMenu(),
            DockRegion.Boombox => MusicMenu(),
            DockRegion.ArcadeLeft => ArcadeMenu(0),
            DockRegion.ArcadeRight => ArcadeMenu(1),
            _ => DockMenu(),
        });
    }

    internal bool Previewing => preview is not null;
    // Resizing shows a scaled preview and veils the live windows until the drag ends.
    internal void BeginResize()
    {
        // Activity is stopped and the widths are reset even when no preview opens, so ResizeDrag
        // then resizes the live dock.
        CancelRebound(); EndSkirmish(); CancelVisit(true);
        startWidth = previewWidth = Width;
        if (!IsVisible || IsTucked || preview is not null) return;
        Used();
        var shown = new List<Window> { this };
        // Seats are ordered by their bottom edge for the preview.
        shown.AddRange(seats.Where(s => !s.Outside && s.Window.IsVisible).OrderBy(s => s.Window.Top + s.Window.Height).Select(s => s.Window));
        if (frontToys is { IsVisible: true }) shown.Add(frontToys);
        // The preview gets the scale factor for the maximum width of 1400 DIPs.
        preview = DockResizePreview.Open(this, shown, new Point(Left, Top + Height), 1400 / Width, ScreenDip(false));
        var hidden = shown.Append(effects).ToList();
        if (springToy is { IsVisible: true }) hidden.Add(springToy);
        // Distinct avoids saving a window's opacity twice.
        foreach (var window in hidden.Distinct()) { veiled.Add((window, window.Opacity)); window.Opacity = 0; }
        // On the front layer the arrows and resizer stay above the preview.
        if (Layering.Front) { foreach (var arrow in arrows) Native.RaiseTopmost(arrow); Native.RaiseTopmost(resizer); return; }
        Reorder();
    }
    /// <summary>
    /// Without a preview the dock resizes live; with one only the preview factor changes.
    /// </summary>
    internal void ResizeDrag(double delta)
    {
        if (preview is null) { SetWidth(startWidth + delta); return; }
        // Same 180 to 1400 bounds as SetWidth.
        previewWidth = Math.Clamp(startWidth + delta, 180, 1400);
        preview.Factor = previewWidth / startWidth;
        PlaceArrows();
    }
    /// <summary>
    /// Applies the previewed width, restores saved opacities and closes the preview; the position
    /// is always saved.
    /// </summary>
    internal void EndResize()
    {
        if (preview is { } shown)
        {
            preview = null; SetWidth(previewWidth);
            foreach (var (window, opacity) in veiled) window.Opacity = opacity;
            veiled.Clear(); shown.Close();
        }
        SavePosition();
    }
    /// <summary>
    /// Keeps the bottom edge fixed: Top 500 and Height 220 give bottom 720; width 660 at aspect 0.5
    /// gives Height 330 and Top 390.
    /// </summary>
    public void SetWidth(double requested)
    {
        CancelRebound(); EndSkirmish(); CancelVisit(true);
        var bottom = Top + Height;
        Width = Math.Clamp(requested, 180, 1400); Height = Width * Design.DesignAspect; Top = bottom - Height;
        DockSettings.Widths[Design.Key] = Width; if (!Design.Battle) DockSettings.Width = Width;
        foreach (var s in seats) if (!s.Outside) { Fit(s); Place(s); }
        springToy?.Follow(); springToy?.Render(); frontToys?.Follow(); frontToys?.Render(); effects.Follow(); fireworks?.Follow();
        PlaceArrows(); canvas.InvalidateVisual();
    }

    void Popup(ContextMenu menu) { menu.PlacementTarget = this; menu.Placement = PlacementMode.MousePoint; menu.IsOpen = true; }
    /// <summary>
    /// Adds an item; a non-null isChecked makes it checkable, and a tooltip still shows on disabled
    /// items.
    /// </summary>
    static MenuItem Add(ItemsControl menu, string header, Action? click, bool enabled = true, bool? isChecked = null, string? tip = null)
    {
        var item = new MenuItem { Header = header, IsEnabled = enabled };
        if (isChecked is { } check) { item.IsCheckable = true; item.IsChecked = check; }
        if (tip is not null) { item.ToolTip = tip; ToolTipService.SetShowOnDisabled(item, true); }
        if (click is not null) item.Click += (_, _) => click();
        menu.Items.Add(item);
        return item;
    }
    /// <summary>
    /// Main dock menu; battle and non-battle docks differ in movement, team and fight items.
    /// </summary>
    internal ContextMenu DockMenu()
    {
        var menu = new ContextMenu();
        // Shown checked; choosing it disables the dock.
        Add(menu, "Enable Companion Dock", () => app.SetDockEnabled(false), isChecked: true);
        menu.Items.Add(new Separator());
        Add(menu, "Choose Dock…", app.ShowDockGallery, duel == null);
        if (HasVisitor)
        {
            var on = DockSettings.SurprisesFor(Design);
            Add(menu, "Occasional Dock Surprises", () => SetSurprises(!on), isChecked: on);
            Add(menu, "Preview Little Ghost", PreviewVisitor, on && duel == null && !IsTucked);
        }
        var sizes = Add(menu, "Change Companion Size", null, seats.Count > 0);
        // One size item per distinct companion and copy.
        foreach (var choice in seats.Select(s => SizeChoiceOf(s.Window)).OfType<(string Name, bool Copy, string Label)>().Distinct())
        {
            var item = app.DockSizeMenu(choice, null); item.Header = choice.Label; sizes.Items.Add(item);
        }
        if (!Design.Battle)
        {
            const string tip = "Controls automatic walks and toy visits on this dock. Toys you click still work.";
            var movement = Add(menu, "Companion Movement", null);
            var walks = DockSettings.WalksOn(Design);
            Add(movement, "Walk occasionally", () => SetWalking(true), isChecked: walks, tip: tip);
            Add(movement, "Don't move", () => SetWalking(false), isChecked: !walks, tip: tip);
            Add(menu, "Add Companions…", () => app.ShowCompanionBrowser(CompanionChoices));
        }
        if (Design.Battle)
            for (var side = 0; side < 2; side++)
            {
                // Local copy so each lambda keeps its own side.
                var slot = side;
                var team = Add(menu, side == 0 ? "Left Team" : "Right Team", null);
                foreach (var pack in app.Collection.ByCrew)
                {
                    if (team.Items.Count > 0) team.Items.Add(new Separator());
                    var packName = pack.Key;
                    Add(team, packName, null, false);
                    Add(team, "Use Entire Pack — Replace This Team", () => UseEntirePack(slot, packName), duel == null);
                    foreach (var character in pack)
                    {
                        var member = character.Name; var on = DockSettings.Teams[slot].Contains(member);
                        Add(team, member, () => app.SetTeamMember(slot, member, !on), duel == null, on);
                    }
                }
            }
        if (Design.Battle) AddBattleItem(menu); else AddSkirmishItem(menu);
        var hide = Add(menu, "Hide Dock", null);
        foreach (var tuckSide in TuckArrows.Sides) Add(hide, TuckArrows.MenuTitle(tuckSide), () => Tuck(tuckSide), duel == null);
        menu.Items.Add(new Separator());
        // Always disabled.
        Add(menu, "Start War — Coming later", null, false, tip: "Dock versus dock battles are not available yet.");
        Add(menu, "Dock Settings…", () => app.ShowSettings(Resident));
        menu.Items.Add(new Separator());
        Add(menu, "Quit Companion Dock", app.Quit);
        return menu;
    }
    internal void AddSkirmishItem(ItemsControl menu)
    {
        if (skirmish != null) { Add(menu, "End Skirmish", EndSkirmish); return; }
        Add(menu, "Start Skirmish", RequestSkirmish, CanStartSkirmish);
    }
    void AddBattleItem(ItemsControl menu)
    {
        if (duel != null) { Add(menu, "End Battle", EndDuel); return; }
        Add(menu, "Start Battle", StartDuel, CanStartBattle);
    }
    ContextMenu StrikingMenu()
    {
        var menu = new ContextMenu();
        if (Design.Battle) AddBattleItem(menu);
        else
        {
            Add(menu, "Train with Striking Toy", Train, seats.Any(Available));
            if (Design.Revised is not null)
                Add(menu, "Occasional toy interactions", () => { DockSettings.SetToyPlay(Design, !DockSettings.ToyPlayFor(Design)); app.Save(); UpdateIdle(); }, isChecked: DockSettings.ToyPlayFor(Design));
            else
                Add(menu, "Automatic Striking Toy training", () => { DockSettings.AutoTrain = !DockSettings.AutoTrain; app.Save(); UpdateIdle(); }, isChecked: DockSettings.AutoTrain);
        }
        menu.Items.Add(new Separator());
        Add(menu, "Dock Settings…", () => app.ShowSettings(Resident));
        return menu;
    }
    public ContextMenu MusicMenu()
    {
        var menu = new ContextMenu();
        if (DockSettings.Music is { } music)
        {
            Add(menu, $"Open {music.Name}", () => OpenLink(DockSettings.Music, "music", "boombox", () => { MusicUntil = Now + 5; Animate(); }));
            menu.Items.Add(new Separator());
        }
        Add(menu, "Set music app…", () => { if (ChooseApp("Choose your music app") is { } link) { DockSettings.Music = link; app.Save(); } });
        Add(menu, "Set music website…", () =>
        {
            if (ChooseWebsite("Music website", "Enter the address of your music site, such as music.youtube.com or open.spotify.com.", DockSettings.Music) is { } link) { DockSettings.Music = link; app.Save(); }
        });
        // Toggles the record player effects for 5 s.
        Add(menu, "Record player effects", () => { MusicUntil = MusicUntil > Now ? 0 : Now + 5; Animate(); canvas.InvalidateVisual(); }, isChecked: MusicUntil > Now);
        if (DockSettings.Music is not null) Add(menu, "Remove music shortcut", () => { DockSettings.Music = null; app.Save(); });
        return menu;
    }
    ContextMenu ArcadeMenu(int i)
    {
        var menu = new ContextMenu();
        if (DockSettings.Arcades[i] is { } arcade)
        {
            Add(menu, $"Open {arcade.Name}", () => OpenLink(DockSettings.Arcades[i], "arcade", "arcade machine", () => { ArcadeUntil[i] = Now + 5; Animate(); }));
            menu.Items.Add(new Separator());
        }
        Add(menu, "Set arcade app…", () => { if (ChooseApp("Choose an app or game") is { } link) { DockSettings.Arcades[i] = link; app.Save(); } });
        Add(menu, "Set arcade website…", () =>
        {
            if (ChooseWebsite("Arcade website", "Enter the address of your arcade site, such as your favorite game or any other website.", DockSettings.Arcades[i]) is { } link) { DockSettings.Arcades[i] = link; app.Save(); }
        });
        if (DockSettings.Arcades[i] is not null) Add(menu, "Remove arcade shortcut", () => { DockSettings.Arcades[i] = null; app.Save(); });
        return menu;
    }
    internal ContextMenu MailVoiceMenu(bool voice)
    {
        var menu = new ContextMenu();
        Add(menu, voice ? "Open AI chat / voice" : "Open email", () => { PlayToy(voice ? DockRegion.Voice : DockRegion.Mailbox); OpenMailVoice(voice); });
        menu.Items.Add(new Separator());
        foreach (var (name, url) in voice ? MailVoice.Chats : MailVoice.Mail)
            Add(menu, $"Use {name}", () => SetMailVoice(voice, new DockLink { Target = url, Name = name }));
        menu.Items.Add(new Separator());
        Add(menu, "Choose app…", () => { if (ChooseApp(voice ? "Choose your AI chat / voice app" : "Choose your email app") is { } link) SetMailVoice(voice, link); });
        Add(menu, "Choose website…", () =>
        {
            var current = MailVoiceLink(voice)?.Target;
            var address = LinkPrompt.Ask(this, voice ? "AI chat / voice website" : "Email inbox website", "Enter the page you want this toy to open.",
                current?.StartsWith("http", StringComparison.OrdinalIgnoreCase) == true ? current : "");
            if (address is not null) SetMailVoice(voice, new DockLink { Target = address, Name = new Uri(address).Host });
        });
        Add(menu, "Restore default", () => SetMailVoice(voice, null));
        if (voice)
        {
            menu.Items.Add(new Separator());
            Add(menu, "Start voice using your AI app’s voice button", null, false);
        }
        return menu;
    }
    DockLink? MailVoiceLink(bool voice) => voice ? DockSettings.Voice : DockSettings.Mail;
    void SetMailVoice(bool voice, DockLink? link) { if (voice) DockSettings.Voice = link; else DockSettings.Mail = link; app.Save(); }
    /// <summary>
    /// Without a stored link, voice opens a default chat website and mail the bare mailto: scheme.
    /// </summary>
    internal void OpenMailVoice(bool voice)
    {
        var target = MailVoiceLink(voice)?.Target ?? (voice ? "https://chatgpt.com/" : "mailto:");
        try
        {
            var web = target.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? DockDesign.WebAddress(target) : null;
            // Targets that are not web addresses or mailto: must exist as files.
            if (web is null && !target.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase) && !File.Exists(target)) throw new FileNotFoundException();
            if (ShortcutOpened is not null) ShortcutOpened(voice ? "voice" : "mail", web ?? target);
            else Process.Start(new ProcessStartInfo(web ?? target) { UseShellExecute = true });
        }
        catch (Exception)
        {
            // Any failure asks the user to pick the shortcut again.
            MessageBox.Show(this, $"Right-click the {(voice ? "phone" : "mailbox")} to choose an app or website.", $"Choose your {(voice ? "AI chat" : "email")} shortcut again", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
    /// <summary>
    /// Starts in the common Start menu programs folder; the link name is the file name without
    /// extension.
    /// </summary>
    DockLink? ChooseApp(string title)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = title,
            Filter = "Apps and shortcuts (*.exe;*.lnk)|*.exe;*.lnk",
            InitialDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu), "Programs"),
        };
        if (dialog.ShowDialog(this) != true) return null;
        return new DockLink { Target = dialog.FileName, Name = Path.GetFileNameWithoutExtension(dialog.FileName) };
    }
    DockLink? ChooseWebsite(string title, string message, DockLink? current)
    {
        // Pre-fills only existing web addresses; the name is the address host.
        var address = LinkPrompt.Ask(this, title, message, current?.Target.StartsWith("http", StringComparison.OrdinalIgnoreCase) == true ? current.Target : "");
        return address is null ? null : new DockLink { Target = address, Name = new Uri(address).Host };
    }
    /// <summary>
    /// Asks for a shortcut when none is set; otherwise opens it and runs opened only when opening
    /// succeeds.
    /// </summary>
    void OpenLink(DockLink? link, string kind, string toy, Action opened)
    {
        if (link is null)
        {
            var what = kind == "arcade" ? "an arcade" : "a music";
            MessageBox.Show(this, $"Right-click the {toy} to choose {what} app or website.", $"Choose {what} shortcut", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        try
        {
            var web = DockDesign.WebAddress(link.Target);
            // A target that is not a web address WebAddress accepts must exist as a file.
            if ((!link.Target.StartsWith("http", StringComparison.OrdinalIgnoreCase) || web is null) && !File.Exists(link.Target)) throw new FileNotFoundException();
            if (ShortcutOpened is not null) ShortcutOpened(kind, web ?? link.Target);
            else Process.Start(new ProcessStartInfo(web ?? link.Target) { UseShellExecute = true });
            opened();
        }
        catch (Exception)
        {
            MessageBox.Show(this, $"Choose the app or website again from the {toy} menu.", $"Couldn’t open the {kind} shortcut", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Untucks back to the saved origin and shows everything again, or tucks toward the nearer side
    /// edge.
    /// </summary>
    public void ToggleTuck()
    {
        CancelRebound();
        if (tuckedOrigin is { } origin)
        {
            tuckedOrigin = null; tuckedSide = null; bottomCollapsed = false;
            CloseStrip(); handle?.Close(); handle = null;
            Left = origin.X; Top = origin.Y; Show();
            springToy?.Follow(); springToy?.Show();
            foreach (var s in seats) if (!s.Outside) { s.Window.ClipTo(null); s.Window.Show(); Place(s); }
            frontToys?.Follow(); frontToys?.Show(); effects.Follow(); effects.Show();
            PlaceArrows(); Restack();
            return;
        }
        var screen = ScreenDip(false);
        // Picks left when the dock's center is in the left half of its screen.
        Tuck(Left + Width / 2 < screen.Left + screen.Width / 2 ? TuckSide.Left : TuckSide.Right);
    }
    // Hides the dock behind a handle on the given screen edge; the bottom edge keeps a strip of the dock visible.
    public void Tuck(TuckSide side)
    {
        // Stops every activity, snapshots the dock, hides it and its helpers, and shows the
        // handle.
        if (IsTucked || duel != null || !IsVisible) return;
        CancelRebound(); EndSkirmish(); CancelTraining(); CancelVisit(false); toyPlays.Clear(); fireworks?.Stop();
        var screen = ToBox(ScreenDip(false)); var reach = Reach(); var art = new Box(Left, Top, Width, Height);
        // The origin is pulled back on screen horizontally.
        tuckedOrigin = new Point(Math.Max(screen.X, Math.Min(Left, screen.MaxX - Width)), Top);
        tuckedSide = side; bottomCollapsed = false;
        BitmapSource picture = canvas.Snapshot();
        var sideways = side is TuckSide.Left or TuckSide.Right;
        if (sideways)
        {
            var bar = DockDesign.TitleBar.H * Scale;
            // Rows above the title bar: 200 DIPs at 125% gives 250 rows; the small epsilon keeps
            // floor from losing a row to rounding.
            var rows = Math.Clamp((int)Math.Floor((canvas.ActualHeight - bar) * VisualTreeHelper.GetDpi(this).DpiScaleY + 1e-6), 1, picture.PixelHeight);
            var cropped = new CroppedBitmap(picture, new Int32Rect(0, 0, picture.PixelWidth, rows)); cropped.Freeze();
            picture = cropped;
            art = art with { H = Math.Max(1, Height - bar) };
        }
        // Seats stay visible only for the bottom strip.
        if (side != TuckSide.Bottom) foreach (var s in seats) if (!s.Outside) s.Window.Hide();
        effects.Clear(); effects.Hide(); frontToys?.Hide(); springToy?.Hide(); Hide();
        PlaceArrows();
        handle = new EdgeHandleWindow(this, app);
        // Sideways handles get a lip from the picture; bottom strips use 24.
        var lip = sideways ? EdgeHandleWindow.SideLip(picture, side, Width) : 24;
        handle.Present(picture, side, TuckArrows.Handle(side, art, screen, reach, lip, null), VisualTreeHelper.GetDpi(this));
        if (side == TuckSide.Bottom) { stripShow = new(this, true); stripTuck = new(this, false); LayoutStrip(); }
    }
    internal void SlideTucked(double dx, double dy)
    {
        if (tuckedOrigin is not { } origin || tuckedSide is not { } side || handle is null) return;
        if (side == TuckSide.Bottom) { AdjustTucked(dx, dy); return; }
        var from = handle.Bounds;
        var to = TuckArrows.Slide(side, from, dx, dy, ToBox(ScreenDip(false)), Reach());
        handle.Left = to.X; handle.Top = to.Y;
        // The origin moves with the handle.
        tuckedOrigin = new Point(origin.X + to.X - from.X, origin.Y + to.Y - from.Y);
    }
    bool StripHolds => tuckedSide == TuckSide.Bottom && handle is not null;
    internal bool BottomCollapsed => StripHolds && bottomCollapsed;
    internal StripButtonWindow? StripShow => stripShow;
    internal StripButtonWindow? StripTuck => stripTuck;
    internal void AdjustTucked(double dx, double dy)
    {
        if (tuckedOrigin is not { } origin || !StripHolds || handle is null) return;
        var from = handle.Bounds; var reach = Reach();
        var (to, collapsed) = TuckArrows.AdjustBottom(from, bottomCollapsed, dx, dy, TuckArrows.MaxExposure(Height, reach), ToBox(ScreenDip(false)), reach);
        bottomCollapsed = collapsed;
        handle.Expose(to, collapsed);
        // Only sideways movement changes the return position.
        tuckedOrigin = new Point(origin.X + to.X - from.X, origin.Y);
        LayoutStrip();
    }
    /// <summary>
    /// Drags the strip down by its height minus 36, collapsing it.
    /// </summary>
    internal void CollapseBottom() { if (StripHolds && handle is not null && !bottomCollapsed) AdjustTucked(0, handle.Height - 36); }
    /// <summary>
    /// Strip clicks open the clipboard or mail, and are ignored while collapsed.
    /// </summary>
    internal void StripClicked(double fraction)
    {
        if (!StripHolds || bottomCollapsed) return;
        switch (TuckArrows.StripClick(fraction, Toys.Any(t => t.Kind == DockRegion.Mailbox)))
        {
            case DockRegion.Clipboard: app.ShowClipboard(null); break;
            case DockRegion.Mailbox: OpenMailVoice(false); break;
        }
    }
    /// <summary>
    /// Shows or hides the seats in the strip and places the buttons.
    /// </summary>
    void LayoutStrip()
    {
        if (!StripHolds || handle is null) return;
        var strip = handle.Bounds;
        foreach (var s in seats)
        {
            if (s.Outside) continue;
            if (bottomCollapsed) { s.Window.ClipTo(null); if (s.Window.IsVisible) s.Window.Hide(); }
            else { if (!s.Window.IsVisible) s.Window.Show(); PlaceInStrip(s, strip); }
        }
        stripShow?.Place(TuckArrows.StripButton(true, strip, bottomCollapsed));
        if (stripTuck is not null) { if (bottomCollapsed) stripTuck.Hide(); else stripTuck.Place(TuckArrows.StripButton(false, strip, false)); }
        Restack();
    }
    void PlaceInStrip(Seat s, Box strip)
    {
        var window = s.Window;
        var (left, _) = DockDesign.ResidentOrigin(strip.X, 0, Scale, Home(s), window.Width, window.Body, Design.UnitHeight);
        // Tops of the clipboard and mailbox toys in DIPs set the head line.
        var tops = Toys.Where(t => t.Kind is DockRegion.Clipboard or DockRegion.Mailbox).Select(t => (Design.UnitHeight - t.Rect.MaxY) * Scale).ToList();
        var head = strip.Y + TuckArrows.HeadLine(tops, Height, handle?.ArtTop ?? 0);
        // Places the head at the strip's head line.
        window.Left = left; window.Top = head - window.Body.Y * window.Height;
        // Clipped to the strip so the seat does not show outside it.
        window.ClipTo(strip);
    }
    void CloseStrip() { stripShow?.Close(); stripTuck?.Close(); stripShow = stripTuck = null; }
    // A dock dropped partly below the screen's bottom edge tucks into the bottom strip.
    internal bool TuckFromDrop()
    {
        // Tucks when the art reaches below the usable bottom by no more than the allowed exposure.
        if (duel != null || IsTucked || !IsVisible) return false;
        var art = ArtBox(); var reach = Reach();
        if (art.MaxY <= reach.MaxY + .5 || reach.MaxY - art.Y > TuckArrows.MaxExposure(Height, reach)) return false;
        var work = ScreenDip(true);
        Tuck(TuckSide.Bottom);
        if (tuckedOrigin is not { } origin) return false;
        // The return position sits 20 DIPs above the work-area bottom.
        var rest = new Point(origin.X, work.Bottom - 20 - Height);
        tuckedOrigin = rest; Left = rest.X; Top = rest.Y;
        DockSettings.Left = rest.X; DockSettings.Top = rest.Y; app.Save();
        foreach (var s in seats) if (!s.Outside && !carried.Contains(s)) s.Window.PlayLanding();
        return true;
    }
    /// <summary>
    /// Rect to Box conversion.
    /// </summary>
    static Box ToBox(Rect r) => new(r.X, r.Y, r.Width, r.Height);
    internal Box ArtBox() => ArtBox(new Box(Left, Top, Width, Height));
    // The opaque artwork bounds are measured once per design and kept as fractions of the dock.
    Box ArtBox(Box dock)
    {
        // Measured once and cached; falls back to the dock minus the title bar when the canvas has
        // no size or no solid bounds.
        if (!artFractions.TryGetValue(Design.Key, out var f))
        {
            if (canvas.ActualWidth < 1 || canvas.ActualHeight < 1 || EdgeHandleWindow.SolidBounds(canvas.Snapshot()) is not { } solid)
                return new(dock.X, dock.Y, dock.W, dock.H - DockDesign.TitleBar.H * dock.W / DockDesign.Units);
            artFractions[Design.Key] = f = solid;
        }
        // Fractions 0.1, 0.2, 0.9, 1 on a 440-wide dock give X + 44 and width 352.
        return new(dock.X + f.Item1 * dock.W, dock.Y + f.Item2 * dock.H, (f.Item3 - f.Item1) * dock.W, (f.Item4 - f.Item2) * dock.H);
    }
    /// <summary>
    /// Shows arrows and resizer around the artwork only when visible, untucked and not in a duel.
    /// </summary>
    void PlaceArrows()
    {
        if (!IsLoaded) return;
        var shown = IsVisible && !IsTucked && duel == null;
        // During a preview the bottom-anchored preview size is used.
        var (w, h) = preview is not null ? (previewWidth, previewWidth * Design.DesignAspect) : (Width, Height);
        var reach = shown ? Reach() : default;
        var art = shown ? ArtBox(new Box(Left, Top + Height - h, w, h)) : default;
        foreach (var arrow in arrows)
        {
            if (!shown) { if (arrow.IsVisible) arrow.Hide(); }
            else { arrow.Place(TuckArrows.Place(arrow.Side, art, reach)); if (!arrow.IsVisible) arrow.Show(); }
        }
        if (!shown) { if (resizer.IsVisible) resizer.Hide(); }
        else { resizer.Place(TuckArrows.PlaceResize(art, reach)); if (!resizer.IsVisible) resizer.Show(); }
    }

    /// <summary>
    /// State of one walk: who walks, where, the route, timing and interaction progress.
    /// </summary>
    internal sealed class ToyVisit
    {
        public Seat Actor;
        public DockRegion Kind;
        public Box Toy;
        public ToyRoute Route;
        public double Started;
        public Action Activate;
        /// <summary>
        /// Phase seen on the previous frame, used to detect the start of the return.
        /// </summary>
        public ToyRoute.Phase Phase;
        /// <summary>
        /// Set once the toy interaction has happened.
        /// </summary>
        public bool Interacted;
        /// <summary>
        /// Marks automatic visits, which stop when walks are turned off.
        /// </summary>
        public bool Idle;
        /// <summary>
        /// Marks plain walks, which never activate a toy.
        /// </summary>
        public bool Wander;
    }
}
