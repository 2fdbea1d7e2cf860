/*
 * Runs one companion on screen. It handles posing, blinking, breathing and sleeping at rest, timed
 * actions and landings, walking, following and dock walks, hops, drags, battle health, booster
 * glows, file drops, the context menu and a keyboard and screen-reader face. Most motion pairs a
 * DispatcherTimer with a Stopwatch: each tick reads the elapsed seconds and swaps the single
 * Image's Source or RenderTransform. That Image, the pose string and Facing are shared by all of
 * these paths. So CancelWink, StopWalking, StopFollowing and StopAction are called before a new
 * activity takes over, and the blink and rest ticks stand down when the bitmap on show is not the
 * one they put up. Resting and Held gather the conditions for blinks, breaths, strolls and pose
 * changes, and UpdateMovement re-arms the stroll and pose timers when those conditions change.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace CompanionDock;

/// <summary>
/// Profile carries the saved position and look; CommitPosition writes Left and Top back into it and
/// asks the app to save.
/// </summary>
public sealed class CompanionWindow : Window, ILayered
{
    public Profile Profile { get; }
    private readonly App app;
    /// <summary>
    /// Place in the row of companions, used by ResetPosition so that companions reset side by side
    /// instead of on top of each other.
    /// </summary>
    private readonly int index;
    private Point down;
    private bool dragged;
    /// <summary>
    /// True between BeginDrag and FinishDrag; blinks, hops, the carry, low-health beats and many
    /// start methods check it and hold off while the window is being carried.
    /// </summary>
    private bool dragging;
    private double dragLeft;
    private bool launcherWasOpen;
    private readonly Image image;
    /// <summary>
    /// The frame, move, sequence and landing actions share this timer; TickAction compares
    /// actionClock with actionLength, and IsReacting is simply whether the timer runs.
    /// </summary>
    private readonly DispatcherTimer action;
    private readonly Stopwatch actionClock = new();
    /// <summary>
    /// actionFrame names a pose for an elapsed time, while actionImage returns a bitmap plus a
    /// vertical drop given as a fraction of Height; when actionImage is set, TickAction uses it and
    /// ignores actionFrame.
    /// </summary>
    private Func<double, string>? actionFrame;
    private Func<double, double>? actionOpacity;
    private double actionLength;
    private Func<double, (BitmapSource Image, double Drop)>? actionImage;
    /// <summary>
    /// Invoked after StopAction once the action reaches its length, so the callback may start a
    /// further action without it being cleared again.
    /// </summary>
    private Action? actionThen;
    /// <summary>
    /// When set, TickAction leaves image.RenderTransform alone because a sequence or the dance
    /// motion owns it.
    /// </summary>
    private bool keepMotion;
    private string pose = "neutral-right";
    /// <summary>
    /// Running count handed to PackMoves.Basic; it advances on each strike attempt, including
    /// attempts that find no frames.
    /// </summary>
    private int strikes;
    private DockWindow? dock;
    /// <summary>
    /// Element that ClipTo clips to the dock strip.
    /// </summary>
    private readonly Grid clipHost;
    private Point stripLast;

    private readonly DispatcherTimer blinkTimer;
    /// <summary>
    /// Survives ArmBlink, which fills it only when empty, so a pose change does not push the next
    /// blink later; BlinkTick, BlinkIn and WakeEveryday set new times.
    /// </summary>
    private DateTime? nextBlink;
    private BitmapSource[]? blinkFrames;
    /// <summary>
    /// The open-eye bitmap the blink returns to at the end of its stages.
    /// </summary>
    private ImageSource? blinkBody;

    private readonly HealthBar health;
    private readonly TextBlock symbols;
    private readonly DispatcherTimer lowHealth;
    private readonly Stopwatch lowHealthClock = new();
    private Func<double, (BitmapSource Image, double Drop)>? landing;
    private IReadOnlyList<double>? landingTimes;
    /// <summary>
    /// Set while Astra's summon plays, so React queues a reaction through actionThen instead of
    /// cutting the summon short.
    /// </summary>
    private bool summoning;
    private readonly DispatcherTimer hop;
    private readonly Stopwatch hopClock = new();
    private double hopBase;
    /// <summary>
    /// The Top that HopTick last wrote; if Top differs from it, something else moved the window.
    /// </summary>
    private double hopTop;

    /// <summary>
    /// Per-role counters that RobotPose uses to pick among a robot's reaction poses.
    /// </summary>
    private readonly Dictionary<string, int> reactionCounters = [];
    private readonly DispatcherTimer windowPoseTimer;
    private readonly Stopwatch engagedClock = new();
    private int windowIndex;
    private int impatientIndex;
    /// <summary>
    /// Extra seconds added to engagedClock by AgeEngagement; cleared when engagement starts.
    /// </summary>
    private double engagedOffset;
    /// <summary>
    /// The three lean transforms are animated by ApplyLean.
    /// </summary>
    private readonly TranslateTransform leanMove = new();
    private readonly RotateTransform leanTurn = new();
    private readonly ScaleTransform leanScale = new(1, 1);
    private ButtonEffectWindow? dash;

    private readonly BoosterLayer boosters;
    private readonly DispatcherTimer boosterTick;
    private readonly Stopwatch boosterClock = new();
    /// <summary>
    /// Text made of key, away, moving and width; a change restarts boosterClock so the pulse begins
    /// afresh, and an empty value means the boosters are hidden.
    /// </summary>
    private string boosterSignature = "";
    private static readonly Color Exhaust = Color.FromRgb(163, 97, 255);
    private static readonly Color PulseColor = Color.FromRgb(217, 184, 255);
    /// <summary>
    /// Plume fill runs from transparent at the bottom through purple to white at the top; the
    /// moving plume uses alpha 242 instead of 166 at the purple stop, so it reads brighter while
    /// travelling.
    /// </summary>
    private static readonly Brush IdlePlume = Frozen(new LinearGradientBrush(new GradientStopCollection
    {
        new GradientStop(Color.FromArgb(0, 163, 97, 255), 0),
        new GradientStop(Color.FromArgb(166, 163, 97, 255), .65),
        new GradientStop(Colors.White, 1),
    }, new Point(.5, 1), new Point(.5, 0)));
    private static readonly Brush MovingPlume = Frozen(new LinearGradientBrush(new GradientStopCollection
    {
        new GradientStop(Color.FromArgb(0, 163, 97, 255), 0),
        new GradientStop(Color.FromArgb(242, 163, 97, 255), .65),
        new GradientStop(Colors.White, 1),
    }, new Point(.5, 1), new Point(.5, 0)));
    private static readonly Brush Core = Frozen(new SolidColorBrush(Color.FromArgb(242, 217, 184, 255)));
    /// <summary>
    /// Static, so glow brushes are built once per color name and shared by every companion window.
    /// </summary>
    private static readonly Dictionary<string, Brush> Glows = [];

    private readonly CompanionFace face;
    private readonly ContextMenu menu = new();
    private bool menuOpen;
    /// <summary>
    /// The status text last raised to automation clients; AnnounceStatus compares against it to
    /// avoid repeating an unchanged status.
    /// </summary>
    private string? announced;
    private readonly Border focusRing;
    private bool settingsOpen;
    /// <summary>
    /// Drawn while ReceivingFiles is true; not hit-testable, so it never takes the drop away from
    /// the window beneath it.
    /// </summary>
    private readonly Border dropOutline = new()
    {
        BorderBrush = new SolidColorBrush(Color.FromRgb(255, 213, 74)),
        BorderThickness = new Thickness(3),
        Visibility = Visibility.Collapsed,
        IsHitTestVisible = false,
    };
    private DropSurfaceWindow? dropSurface;
    private AstraCatWindow? cat;
    /// <summary>
    /// Overlay that holds the previous picture and fades it out over the new one after a
    /// resting-pose change or when falling asleep.
    /// </summary>
    private readonly Image fadeImage;
    /// <summary>
    /// strollWait starts a walk, restWait advances the resting pose, and walkTick drives WalkStep
    /// while walking.
    /// </summary>
    private readonly DispatcherTimer strollWait;
    private readonly DispatcherTimer restWait;
    private readonly DispatcherTimer walkTick;
    private readonly Stopwatch walkClock = new();
    private readonly Random random = new();
    private double walkFrom;
    private double walkTo;
    private double walkSeconds;
    /// <summary>
    /// The pose-wait length last scheduled; UpdateMovement restarts restWait only when the wait is
    /// off or this value changed.
    /// </summary>
    private double restLength;
    private int walkDirection;
    /// <summary>
    /// Position in RestingPoses.For for this character; AdvancePose steps forward from it.
    /// </summary>
    private int restIndex;
    private BitmapSource[]? walkFrames;
    private bool walkMirrored;
    /// <summary>
    /// Resting role without side suffix; Rest and RestTarget fall back to neutral when this role is
    /// not drawn in the current facing.
    /// </summary>
    private string restRole = "neutral";
    private bool walkAuthored;
    private bool partyHeld;
    private int followDirection;
    private readonly Stopwatch followClock = new();
    private int dockWalkDirection;

    public const double DanceSeconds = 2.4;
    /// <summary>
    /// How long the quick peace pose holds before winkReturn fires.
    /// </summary>
    internal const double WinkSeconds = 0.55;
    /// <summary>
    /// Shorter crossfade used when the peace pose is entering or being left.
    /// </summary>
    internal const double WinkBlend = 0.12;
    private readonly DispatcherTimer winkReturn;
    /// <summary>
    /// The drag-release frames while carried; PlayLanding reuses them only when exactly six were
    /// loaded.
    /// </summary>
    private BitmapSource[]? carry;
    private readonly DispatcherTimer carryTimer;
    private readonly Stopwatch carryClock = new();
    /// <summary>
    /// Left and Top at the start of the drag, measured against the drop to judge how far the
    /// companion was carried.
    /// </summary>
    private (double X, double Y) dragStart;
    private readonly DispatcherTimer restTick;
    private readonly Stopwatch breathClock = new();
    private readonly Stopwatch sleepClock = new();
    /// <summary>
    /// Vertical scale used for the resting breath; TickRest moves its centre to the body's feet.
    /// </summary>
    private readonly ScaleTransform breath;
    /// <summary>
    /// Start of the current unbroken rest; after 90 seconds a character that sleeps falls asleep.
    /// </summary>
    private DateTime? restedSince;
    private BitmapSource[]? sleepFrames;
    /// <summary>
    /// The sleep frame last put up, so TickRest and EndRest can tell whether something else has
    /// replaced it.
    /// </summary>
    private ImageSource? sleepShown;
    private int sleepFrame;

    /// <summary>
    /// Builds the borderless, transparent window at the profile's size and spot (or its default
    /// spot, given its place in the row), layers the body, health and focus ring, and wires every
    /// timer, the mouse, keys, menu and file drops to the handlers above.
    /// </summary>
    public CompanionWindow(App app, Profile profile, int index = 0)
    {
        this.app = app;
        Profile = profile;
        this.index = index;
        Title = $"Companion Dock — {profile.Name}";
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = Layering.Front;
        ShowInTaskbar = false;
        ShowActivated = false;
        ResizeMode = ResizeMode.NoResize;
        AllowDrop = true;
        Layering.Track(this);
        Width = Height = app.DesktopSize(profile);
        image = new Image { Stretch = Stretch.Uniform };
        fadeImage = new Image { Stretch = Stretch.Uniform, IsHitTestVisible = false };
        boosters = new BoosterLayer { Owner = this, IsHitTestVisible = false };
        health = new HealthBar { Visibility = Visibility.Collapsed, VerticalAlignment = VerticalAlignment.Top };
        symbols = new TextBlock { Visibility = Visibility.Collapsed, IsHitTestVisible = false,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top };
        focusRing = new Border { BorderBrush = new SolidColorBrush(Color.FromRgb(255, 204, 0)),
            BorderThickness = new Thickness(2), CornerRadius = new CornerRadius(8),
            Visibility = Visibility.Collapsed, IsHitTestVisible = false };
        // Breath and lean act on the body layer, so they compose with the image's own transforms.
        breath = new ScaleTransform(1, 1);
        var body = new Grid { RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = new TransformGroup { Children = { breath, leanScale, leanTurn, leanMove } } };
        body.Children.Add(boosters);
        body.Children.Add(image);
        body.Children.Add(fadeImage);
        face = new CompanionFace(this) { Background = Brushes.Transparent, ContextMenu = menu };
        face.Children.Add(body);
        face.Children.Add(symbols);
        face.Children.Add(health);
        face.Children.Add(dropOutline);
        face.Children.Add(focusRing);
        clipHost = new Grid();
        clipHost.Children.Add(face);
        Content = clipHost;

        DispatcherTimer Timer(double seconds, Action tick)
        {
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(seconds) };
            timer.Tick += (_, _) => tick();
            return timer;
        }
        action = Timer(1 / 60.0, TickAction);
        blinkTimer = Timer(1, BlinkTick);
        lowHealth = Timer(1 / 30.0, TickLowHealth);
        hop = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1 / 60.0) };
        hop.Tick += HopTick;
        // Each wait is drawn afresh, and none follows under reduced motion or once disengaged.
        windowPoseTimer = Timer(1, () => { AdvanceWindowPose(); ScheduleWindowPose(); });
        boosterTick = Timer(1 / 30.0, TickBoosters);
        // A stroll refused by a passing hold (a hidden or faded body, say) is tried again a wait later.
        strollWait = Timer(1, () => { if (BeginWalk()) strollWait.Stop(); });
        restWait = Timer(1, () => { AdvancePose(); restWait.Interval = TimeSpan.FromSeconds(Pacing.PoseDelay(restLength, random.NextDouble())); });
        walkTick = Timer(1 / 60.0, WalkStep);
        winkReturn = Timer(WinkSeconds, EndWink);
        carryTimer = Timer(1 / 30.0, TickCarry);
        restTick = Timer(1 / 30.0, TickRest);

        if (profile.X is { } x && profile.Y is { } y) { Left = x; Top = y; }
        else ResetPosition();

        // A press records where it began and whether the launcher was open, because losing focus to
        // the press may already have closed it; a move past the drag distance carries the
        // companion (or, drawn through the tucked dock's strip, moves the strip step by step as the
        // strip's own drag does), and a release without a drag toggles the shortcuts.
        MouseLeftButtonDown += (_, e) => { down = stripLast = ScreenAt(e); dragged = false; launcherWasOpen = ShortcutsOpen; };
        MouseMove += (_, e) =>
        {
            if (e.LeftButton != MouseButtonState.Pressed || dragging || dock?.Dueling == true) return;
            var at = ScreenAt(e);
            if (!dragged && Math.Abs(at.X - down.X) < SystemParameters.MinimumHorizontalDragDistance
                && Math.Abs(at.Y - down.Y) < SystemParameters.MinimumVerticalDragDistance) return;
            if (!dragged) { dragged = true; if (!InStrip) { Drag(); return; } CaptureMouse(); }
            if (InStrip) { dock?.AdjustTucked(at.X - stripLast.X, at.Y - stripLast.Y); stripLast = at; }
        };
        MouseLeftButtonUp += (_, _) =>
        {
            if (IsMouseCaptured) ReleaseMouseCapture();
            if (dragged) return;
            if (launcherWasOpen) app.CloseLauncher(); else app.OpenLauncher(this);
        };
        MouseEnter += (_, _) => UpdateMovement();
        MouseLeave += (_, _) => UpdateMovement();
        face.ContextMenuOpening += (_, _) => FillMenu();
        menu.Opened += (_, _) => { menuOpen = true; UpdateMovement(); };
        menu.Closed += (_, _) => { menuOpen = false; UpdateMovement(); };
        face.KeyDown += (_, e) => OnKey(e);
        face.GotKeyboardFocus += (_, _) => focusRing.Visibility = Visibility.Visible;
        face.LostKeyboardFocus += (_, _) => focusRing.Visibility = Visibility.Collapsed;
        // A click hides the ring, as on the dock; focus itself stays on the face.
        PreviewMouseDown += (_, _) => focusRing.Visibility = Visibility.Collapsed;
        DragEnter += (_, e) => FileDrag(e);
        DragOver += (_, e) => FileDrag(e);
        DragLeave += (_, e) => { if (!Within(this, e) && dropSurface == null) SetFileDragHover(false); };
        Drop += (_, e) =>
        {
            e.Handled = true;
            SetFileDragHover(false);
            if (DroppedFiles(e) is { } files) app.FilesDropped(this, files);
        };
        Loaded += (_, _) =>
        {
            Rest(Facing);
            UpdateMovement();
            boosterTick.Start();
            UpdateSidekick();
            AnnounceStatus();
        };
        Closed += (_, _) =>
        {
            foreach (var timer in new[] { action, blinkTimer, lowHealth, hop, windowPoseTimer, boosterTick,
                strollWait, restWait, walkTick, winkReturn, carryTimer, restTick })
                timer.Stop();
            cat?.Close();
            dropSurface?.Close();
        };
    }

    /// <summary>
    /// Setting the dock leaves any party first, then re-checks the idle timers (a docked companion
    /// holds still), announces the new status and refreshes the party.
    /// </summary>
    public DockWindow? Dock
    {
        get => dock;
        set
        {
            dock = value;
            if (value != null) LeaveParty();
            UpdateMovement();
            AnnounceStatus();
            app.Party.Refresh();
        }
    }
    /// <summary>
    /// For the self-test: where this companion's feet stand on its dock, in the dock's design
    /// units; zero when it has no seat there.
    /// </summary>
    internal (double PositionX, double PositionY) Seat => dock?.FeetOf(this) is { } feet ? (feet.X, feet.Y) : default;
    /// <summary>
    /// Always -1 (left) or 1 (right); poses take their side suffix from it.
    /// </summary>
    public int Facing { get; private set; } = 1;
    public string CurrentPose => pose;
    public bool IsReacting => action.IsEnabled;
    /// <summary>
    /// Measured from the neutral-right pose as fractions of the window, which is why callers
    /// multiply X and W by Width and Y and H by Height.
    /// </summary>
    public Box Body => Catalog.Body(Profile, "neutral-right");

    /// <summary>The screen rectangle this companion is drawn through while its dock strip is docked. Setting it also
    /// clips the hit box, so a click inside the transparent part of the strip reaches the window behind it.</summary>
    internal Box? StripClip { get; private set; }
    internal bool InStrip => StripClip != null;
    /// <summary>
    /// The strip is converted to window-local coordinates from Left and Top at the time of the
    /// call, and negative sizes are clamped to zero; passing null removes the clip.
    /// </summary>
    internal void ClipTo(Box? strip)
    {
        StripClip = strip;
        clipHost.Clip = strip is { } s ? new RectangleGeometry(new Rect(s.X - Left, s.Y - Top,
            Math.Max(0, s.W), Math.Max(0, s.H))) : null;
    }

    /// <summary>The body's screen box, trimmed to the strip it is drawn through.</summary>
    internal Box VisibleBody
    {
        get
        {
            // Example: body X .2 and W .6 with Left 100 and Width 200 gives a screen box from 140
            // to 260 in x.
            var body = Body;
            var box = new Box(Left + body.X * Width, Top + body.Y * Height, body.W * Width, body.H * Height);
            if (StripClip is not { } strip) return box;
            var left = Math.Max(box.X, strip.X);
            var top = Math.Max(box.Y, strip.Y);
            var right = Math.Min(box.MaxX, strip.MaxX);
            var bottom = Math.Min(box.MaxY, strip.MaxY);
            // A body wholly outside the strip gets its untrimmed box back instead of an empty one.
            return right > left && bottom > top ? new Box(left, top, right - left, bottom - top) : box;
        }
    }
    private Point ScreenAt(MouseEventArgs e)
    {
        var position = PointToScreen(e.GetPosition(this));
        var scale = VisualTreeHelper.GetDpi(this);
        return new Point(position.X / scale.DpiScaleX, position.Y / scale.DpiScaleY);
    }

    /// <summary>
    /// DragMove returns only once the button is released, so FinishDrag runs after the drop even
    /// when DragMove throws, and the cursor's X at that moment is passed on to DragEnded.
    /// </summary>
    private void Drag()
    {
        BeginDrag();
        try { DragMove(); }
        finally { FinishDrag(); }
        DragEnded(System.Windows.Forms.Cursor.Position.X);
    }

    /// <summary>
    /// Everything that could write to the picture or move the window is stopped first, because the
    /// carry frames and the drag now own both.
    /// </summary>
    internal void BeginDrag()
    {
        CancelWink();
        StopWalking();
        StopFollowing();
        StopAction();
        // A blink caught mid-stage puts the open-eye bitmap back before its timer stops; otherwise
        // a companion without carry frames would be held with its eyes shut.
        if (BlinkStage > 0) { image.Source = blinkBody; BlinkStage = 0; }
        blinkTimer.Stop();
        app.CloseLauncher();
        Dock?.BeginResidentDrag(this);
        // dragging is set before StartCarry and ApplyLean; TickCarry and ApplyLean both read it,
        // and the lean is dropped while carried.
        dragging = true;
        dragLeft = Left;
        dragStart = (Left, Top);
        StartCarry();
        ApplyLean();
    }

    internal void FinishDrag()
    {
        dragging = false;
        ApplyLean();
    }

    /// <summary>Releases the carry, settles the companion where it was let go and plays its landing.</summary>
    internal void DragEnded(int pointerX)
    {
        // The carry frames are taken before the field is cleared so that the landing can lead in
        // with them.
        var held = carry;
        carry = null;
        carryTimer.Stop();
        // Everyday.Substantial weighs the moved distance against the height; a carry that is not
        // substantial settles with the soft release.
        var carried = Everyday.Substantial(Left - dragStart.X, Top - dragStart.Y, Height);
        // On the desktop the companion rests in its resting role or window pose, while in a dock
        // it just faces its side, because the dock places it.
        if (Dock == null) Rest(Facing); else Face(Facing);
        if (Dock != null) Dock.EndResidentDrag(this);
        else
        {
            // The position is saved before the party reassignment, which receives the pointer X
            // and the pixel bounds of the screen under the pointer.
            CommitPosition();
            var screen = System.Windows.Forms.Screen.FromPoint(new System.Drawing.Point(pointerX,
                System.Windows.Forms.Cursor.Position.Y)).Bounds;
            app.Party.AssignAfterDrop(this, pointerX, screen.Left, screen.Right);
        }
        PlayLanding(held, carried);
    }

    public void CommitPosition()
    {
        // A window with no overlap with the virtual desktop is put back at its default spot before
        // the position is stored.
        if (!IntersectsDesktop()) ResetPosition();
        Profile.X = Left;
        Profile.Y = Top;
        app.Save();
    }

    /// <summary>
    /// Strict comparisons, so a window that only touches the desktop edge counts as off it.
    /// </summary>
    private bool IntersectsDesktop()
    {
        return Left + Width > SystemParameters.VirtualScreenLeft &&
               Left < SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth &&
               Top + Height > SystemParameters.VirtualScreenTop &&
               Top < SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight;
    }

    /// <summary>
    /// Docked companions go back to their dock; otherwise companions line up from the work area's
    /// right edge. Example: right 1920, Width 150, index 2 gives Left = 1920 - 3 * 158 = 1446,
    /// never left of the work area. The position is stored in Profile but not saved here.
    /// </summary>
    public void ResetPosition()
    {
        if (Dock != null) { Dock.Recall(this); return; }
        var area = SystemParameters.WorkArea;
        Left = Math.Max(area.Left, area.Right - (index + 1) * (Width + 8));
        Top = area.Bottom - Height;
        Profile.X = Left;
        Profile.Y = Top;
    }

    /// <summary>
    /// Differences under half a unit are ignored; the current pose is drawn again because
    /// Catalog.Pose renders at the window's width.
    /// </summary>
    public void SetSize(double size)
    {
        if (Math.Abs(Width - size) < 0.5) return;
        Width = Height = size;
        ShowPose(pose);
    }

    /// <summary>
    /// Docked companions are sized by the dock. Anchored is worked out before SetSize, while Width
    /// still holds the old size, so the body stays put on screen; the new spot is then committed
    /// and the idle timers are re-armed.
    /// </summary>
    internal void ResizeOnDesktop(double size)
    {
        if (dock != null || Math.Abs(Width - size) < 0.5) return;
        StopWalking();
        StopFollowing();
        StopAction();
        var (x, y) = CompanionSize.Anchored(Left, Top, Width, size, Body);
        SetSize(size);
        Left = x;
        Top = y;
        CommitPosition();
        UpdateMovement();
    }

    /// <summary>
    /// A role the character lacks is ignored and the previous pose stays. A mirrored pose is
    /// flipped about its centre, and the blink is re-armed for the new bitmap.
    /// </summary>
    public void ShowPose(string role)
    {
        if (!Catalog.HasPose(Profile, role)) return;
        var (bitmap, mirrored) = Catalog.Pose(Profile, role, Width);
        pose = role;
        image.Source = bitmap;
        image.RenderTransformOrigin = new Point(0.5, 0.5);
        image.RenderTransform = mirrored ? new ScaleTransform(-1, 1) : Transform.Identity;
        ArmBlink();
    }

    internal int BlinkStage { get; private set; }
    internal int Blinks { get; private set; }
    internal DateTime? NextBlink => nextBlink;
    internal BitmapSource[]? BlinkFramesShown => blinkFrames;

    /// <summary>
    /// Blinks and breathing need every one of these; a dock duel counts as busy.
    /// </summary>
    private bool Resting => !IsReacting && !IsWalking && !IsDockWalking && !dragging && !Engaged && !Reduced && !Fainted && IsVisible && Opacity > 0 && dock?.Dueling != true;

    /// <summary>
    /// Each call clears the blink state. It arms again only when resting, awake and the pose has
    /// blink frames from the catalog; the breath timer starts with it.
    /// </summary>
    private void ArmBlink()
    {
        blinkTimer.Stop();
        BlinkStage = 0;
        blinkFrames = null;
        blinkBody = null;
        if (!Resting || Asleep || image.Source is not BitmapSource source
            || Catalog.BlinkFrames(Profile, pose, source) is not { } frames) return;
        blinkFrames = frames;
        blinkBody = source;
        var now = DateTime.UtcNow;
        nextBlink ??= now.AddSeconds(PoseBlinks.FirstWait(random));
        // A blink already overdue fires after 10 ms instead of receiving a zero or negative
        // interval.
        blinkTimer.Interval = TimeSpan.FromMilliseconds(Math.Max(10, (nextBlink.Value - now).TotalMilliseconds));
        blinkTimer.Start();
        // Starts breathing unless it already is.
        if (!restTick.IsEnabled) { breathClock.Restart(); restTick.Start(); }
    }

    /// <summary>
    /// Stages 0 to 3 show the three blink frames for .08, .18 and .1 seconds, so the eyes stay shut
    /// about .36 s, then the open body returns and a fresh wait begins.
    /// </summary>
    private void BlinkTick()
    {
        blinkTimer.Stop();
        if (blinkFrames == null) { BlinkStage = 0; return; }
        // Someone else put a bitmap on show while the eyes were shut. Stand down rather than
        // fight them for it.
        var held = BlinkStage == 0 ? blinkBody! : blinkFrames[BlinkStage - 1];
        if (!ReferenceEquals(image.Source, held)) { BlinkStage = 0; return; }
        // Busy again: the open eyes are restored and the blink stops without rescheduling; the
        // next ArmBlink picks it up.
        if (!Resting)
        {
            if (BlinkStage > 0) image.Source = blinkBody;
            BlinkStage = 0;
            return;
        }
        // While the quick peace pose shows, the blink waits.
        if (BlinkStage == 0 && QuickPose) { blinkTimer.Interval = TimeSpan.FromSeconds(.15); blinkTimer.Start(); return; }
        if (BlinkStage < 3)
        {
            image.Source = blinkFrames[BlinkStage];
            BlinkStage++;
            // Counted once per blink, when the first closing frame goes up.
            if (BlinkStage == 1) Blinks++;
            blinkTimer.Interval = TimeSpan.FromSeconds(
                BlinkStage == 1 ? .08 : BlinkStage == 2 ? .18 : .1);
            blinkTimer.Start();
        }
        else
        {
            image.Source = blinkBody;
            BlinkStage = 0;
            nextBlink = DateTime.UtcNow.AddSeconds(PoseBlinks.NextWait(random));
            blinkTimer.Interval = nextBlink.Value - DateTime.UtcNow;
            blinkTimer.Start();
        }
    }

    /// <summary>Schedules the next blink at an exact moment, for a want or a test that needs one decided rather
    /// than waited for. Re-arms if the window is showing; otherwise the blink is staged for when it is.</summary>
    internal void BlinkIn(double seconds)
    {
        nextBlink = DateTime.UtcNow.AddSeconds(seconds);
        ArmBlink();
    }

    /// <summary>
    /// A fainted companion shows its fainted pose whatever role is asked. During a reaction only
    /// Facing changes, and the action keeps the picture.
    /// </summary>
    public void Face(int direction, string role = "neutral")
    {
        Facing = direction < 0 ? -1 : 1;
        if (!IsReacting) ShowPose((Fainted ? "fainted" : role) + (Facing < 0 ? "-left" : "-right"));
    }

    public bool Fainted { get; private set; }
    internal HealthBar Health => health;

    /// <summary>
    /// Fainting follows the health as displayed, not the raw hp. Low health applies only to Halo or
    /// characters with a LowHealthReaction profile. Its fraction uses shown over the whole-number
    /// maximum (at least 1), e.g. 12 shown of 100 gives .12.
    /// </summary>
    public void ShowBattleHealth(double hp, double maximum)
    {
        health.Set(hp, maximum);
        health.Visibility = Visibility.Visible;
        int shown = DockDuel.DisplayedHealth(hp);
        var faint = shown == 0;
        SetLowHealth((Profile.Name == "Halo" || LowHealthReaction.For(Profile.Name) != null)
            && LowHealthReaction.Active(!faint, true, (double)shown / Math.Max(1, (int)maximum)));
        // Only a change into or out of fainting stops the action and re-faces, which switches to
        // or from the fainted pose.
        if (faint == Fainted) return;
        Fainted = faint;
        if (faint) StopAction();
        Face(Facing);
    }

    internal bool BattleHealthShown => health.Visibility == Visibility.Visible;

    /// <summary>
    /// Hiding the bar also ends any low-health beat and lifts a faint.
    /// </summary>
    public void HideBattleHealth()
    {
        health.Visibility = Visibility.Collapsed;
        SetLowHealth(false);
        if (!Fainted) return;
        Fainted = false;
        Face(Facing);
    }

    public bool LowHealth => lowHealth.IsEnabled;
    public bool LowHealthShowing { get; private set; }

    /// <summary>
    /// Repeated calls with the same state do nothing. Turning on beats once at once; turning off
    /// restores the pose through StepAside.
    /// </summary>
    private void SetLowHealth(bool on)
    {
        if (on == lowHealth.IsEnabled) return;
        if (on)
        {
            lowHealthClock.Restart();
            lowHealth.Start();
            TickLowHealth();  // first beat now, not a tick late
            return;
        }
        lowHealth.Stop();
        StepAside();
    }

    /// <summary>
    /// Reduced motion keeps the low-health pose still. While dragged, reacting, faded, or between
    /// beats for non-Halo characters, the normal pose is restored instead.
    /// </summary>
    private void TickLowHealth()
    {
        var animate = !app.State.ReducedMotion && SystemParameters.ClientAreaAnimation;
        double t = lowHealthClock.Elapsed.TotalSeconds;
        bool halo = Profile.Name == "Halo";
        var profile = LowHealthReaction.For(Profile.Name);
        if (dragging || IsReacting || Opacity <= 0.01 || (!halo && (profile == null || !LowHealthReaction.Beat(t, animate))))
        {
            StepAside();
            return;
        }
        image.RenderTransformOrigin = new(0.5, 0.5);
        // Halo paces left and right in her low-hp poses at 84 percent size. The local pose name
        // shadows the field, so the stored pose is untouched and StepAside can bring it back.
        if (halo)
        {
            var (offset, left) = LowHealthReaction.HaloPace(t, Width, animate);
            var pose = left ? "low-hp-left" : "low-hp-right";
            if (!Catalog.HasPose(Profile, pose)) { StepAside(); return; }
            image.Source = Catalog.Pose(Profile, pose, Width).Image;
            image.RenderTransform = new TransformGroup { Children =
            {
                new ScaleTransform(0.84, 0.84),
                new TranslateTransform(offset, 0)
            } };
            LowHealthShowing = true;
            return;
        }
        // The profile's motion gives x, y and a turn in radians, converted to degrees and with y
        // drawn upward; the pose falls back to neutral in the same facing.
        double phase = animate ? t * 5 : 0;
        var (x, y, turn) = LowHealthReaction.Offset(profile!.Value.Motion, phase, Width);
        var body = profile.Value.Pose + (Facing < 0 ? "-left" : "-right");
        image.Source = Catalog.Pose(Profile, Catalog.HasPose(Profile, body) ? body
            : "neutral" + (Facing < 0 ? "-left" : "-right"), Width).Image;
        image.RenderTransform = new TransformGroup { Children =
        {
            new RotateTransform(animate ? -turn * 180 / Math.PI : 0),
            new TranslateTransform(animate ? x : 0, animate ? -y : 0)
        } };
        symbols.Text = profile.Value.Symbols;
        // Marks scale with the window at 10 percent of its width, held between 12 and 22; e.g.
        // width 150 gives 15, width 300 gives 22.
        symbols.FontSize = Math.Max(12, Math.Min(22, Width * 0.1));
        // Each mark breathes up and back; standing in place leaves them set.
        symbols.Opacity = animate ? 0.65 + 0.35 * Math.Abs(Math.Sin(phase)) : 1;
        // The marks' top margin shrinks as the body rises, so they stay above it.
        symbols.Margin = new(0, Math.Max(0, 18 - (animate ? Math.Abs(y) : 0)), 0, 0);
        symbols.Visibility = Visibility.Visible;
        LowHealthShowing = true;
    }

    /// <summary>
    /// Only acts when a low-health picture is showing; while an action runs it leaves the picture
    /// to the action.
    /// </summary>
    private void StepAside()
    {
        if (!LowHealthShowing) return;
        LowHealthShowing = false;
        symbols.Visibility = Visibility.Collapsed;
        if (!IsReacting) ShowPose(pose);
    }

    /// <summary>
    /// Refused while fainted. actionImage is cleared so TickAction takes the pose path, and the
    /// first frame is shown at once instead of a tick late.
    /// </summary>
    private bool PlayFrames(int direction, double length, Func<double, string> role,
        Func<double, double>? opacity = null, bool sided = true, Action? then = null)
    {
        if (Fainted) return false;
        CancelWink();
        StopWalking();
        Facing = direction < 0 ? -1 : 1;
        actionLength = length;
        string side = Facing < 0 ? "-left" : "-right";
        actionImage = null;
        actionThen = then;
        keepMotion = false;
        // A role the character does not have falls back to its neutral pose.
        actionFrame = t => {
            // When sided, the facing's suffix is added to the role; callers whose roles already
            // name a side pass sided false.
            string name = sided ? role(t) + side : role(t);
            return Catalog.HasPose(Profile, name) ? name : "neutral" + side; };
        actionOpacity = opacity;
        actionClock.Restart();
        action.Start();
        TickAction();
        return true;
    }

    /// <summary>
    /// Same set-up as PlayFrames, but with bitmaps and drops; it always starts unless fainted.
    /// </summary>
    public bool PlayMove(int direction, double length, Func<double, (BitmapSource Image, double Drop)> frame)
    {
        if (Fainted) return false;
        CancelWink();
        StopWalking();
        Facing = direction < 0 ? -1 : 1;
        actionLength = length;
        actionFrame = null;
        actionImage = frame;
        actionThen = null;
        keepMotion = false;
        actionOpacity = null;
        actionClock.Restart();
        action.Start();
        TickAction();
        return true;
    }

    internal int SequencesPlayed { get; private set; }

    /// <summary>
    /// Refused while fainted, reduced, dragged, dueling or without frames. Looping frames change
    /// every .16 s and wrap; otherwise they spread over the length, e.g. 12 frames over 2.4 s show
    /// frame 6 at 1.2 s.
    /// </summary>
    private bool PlaySequence(string kind, double length, bool loop)
    {
        if (Fainted || Reduced || dragging || dock?.Dueling == true
            || Catalog.Sequence(Profile, kind, Width) is not { } frames) return false;
        CancelWink();
        StopWalking();
        actionLength = length;
        actionFrame = null;
        actionThen = null;
        actionOpacity = null;
        actionImage = t => (frames[loop ? (int)(t / 0.16) % frames.Length : Math.Min(frames.Length - 1, (int)(t / length * frames.Length))], 0);
        image.RenderTransformOrigin = new Point(0.5, 0.5);
        image.RenderTransform = Transform.Identity;
        // The frames carry their own motion.
        keepMotion = true;
        SequencesPlayed++;
        actionClock.Restart();
        action.Start();
        TickAction();
        return true;
    }

    internal int Landings { get; private set; }

    /// <summary>
    /// One-based index of the landing frame on show, or 0 when no landing is playing.
    /// </summary>
    internal int LandingStage
    {
        get
        {
            return landing != null && action.IsEnabled && ReferenceEquals(actionImage, landing)
                && Landing.FrameIndex(actionClock.Elapsed.TotalSeconds, landingTimes) is { } index ? index + 1 : 0;
        }
    }

    /// <summary>The pose a landing settles into.</summary>
    internal string LandingRest => RestTarget();

    /// <summary>How many landings were played as a soft release of the carry.</summary>
    internal int SoftReleases { get; private set; }
    /// <summary>
    /// Told apart from a full landing by its timing list being the very soft-release list.
    /// </summary>
    internal bool SoftReleasing => landing != null && action.IsEnabled && ReferenceEquals(actionImage, landing)
        && ReferenceEquals(landingTimes, Everyday.SoftRelease);

    /// <summary>Plays the landing on its own, which is how it is reached when there is no carry to release.</summary>
    public bool PlayLanding() => PlayLanding(null, true);

    private bool PlayLanding(BitmapSource[]? release, bool substantial)
    {
        // A short carry, or a character without landing frames, settles softly from the carry's last frames;
        // otherwise the landing plays, led in by the carry frame when there was one.
        if (Fainted || Reduced || dragging || ReceivingFiles || !IsVisible || Opacity <= 0 || dock?.Dueling == true) return false;
        var frames = Catalog.LandingFrames(Profile, Facing, Width);
        var times = Landing.Durations;
        // With six release frames, a short carry or missing landing frames uses release frames 3
        // to 5 on the soft timing.
        if (release is { Length: 6 } && (!substantial || frames == null))
        {
            frames = release[3..];
            times = Everyday.SoftRelease;
        }
        else if (frames == null) return false;
        else if (release is { Length: 6 }) frames = [release[3], .. frames[1..]];
        CancelWink();
        StopWalking();
        StopAction();
        // Resting target, size and last frame are taken once, so the blend keeps the facing and
        // size of the moment the landing began.
        var rest = RestTarget();
        var size = Width;
        BitmapSource? resting = null;
        var total = times.Sum();
        var last = frames[^1];
        // Toward the end the last frame is blended into the resting pose in eighths, each mix made once.
        var mixes = new Dictionary<int, BitmapSource>();
        landing = t =>
        {
            double mix = Landing.HoldsSettledFrame(Profile.Name) ? 0
                : Landing.BlendProgress(t, total);
            if (mix <= 0 || !Catalog.HasPose(Profile, rest))
                return (frames[Landing.FrameIndex(t, times) ?? frames.Length - 1], 0);
            resting ??= Catalog.SquarePose(Profile, rest, size);
            // The mix is rounded to eighths and each one is built once, e.g. progress .4 gives
            // eighth 3 and a 3/8 mix of the last frame and the rest pose.
            int eighth = (int)Math.Round(mix * 8);
            return (mixes.TryGetValue(eighth, out var mixed) ? mixed
                : mixes[eighth] = Catalog.Mix(last, resting, eighth / 8d), 0);
        };
        landingTimes = times;
        actionLength = total;
        actionFrame = null;
        actionThen = null;
        actionOpacity = null;
        actionImage = landing;
        keepMotion = false;
        Landings++;
        if (ReferenceEquals(times, Everyday.SoftRelease)) SoftReleases++;
        actionClock.Restart();
        action.Start();
        TickAction();
        return true;
    }

    /// <summary>
    /// Docked companions settle on neutral; engaged ones on their window pose when it is drawn;
    /// otherwise the resting role, falling back to neutral in the same facing.
    /// </summary>
    private string RestTarget()
    {
        var side = Facing < 0 ? "-left" : "-right";
        if (dock != null) return "neutral" + side;
        // The window pose when engaged, otherwise the resting pose, falling back to neutral.
        if (Engaged && WindowPose != null && Catalog.HasPose(Profile, WindowPose + side)) return WindowPose + side;
        return (Catalog.HasPose(Profile, restRole + side) ? restRole : "neutral") + side;
    }

    /// <summary>
    /// The voice region plays its sequence for .9 s, the others for DanceSeconds, without looping.
    /// </summary>
    internal bool PlayPackToy(DockRegion kind) => RevisedDock.SequenceName(kind) is { } name
        ? PlaySequence(name, kind == DockRegion.Voice ? .9 : DanceSeconds, false) : false;

    /// <summary>
    /// Astra only. The summon role comes from how steep the aim is: with dx 100, up 300 gives
    /// "summon-up-right-vertical", up 60 gives "summon-up-right", up 20 gives "summon-right". The
    /// role already names its side, so it is played unsided.
    /// </summary>
    public bool PlaySummon(double dx, double up)
    {
        if (Profile.Name != "Astra") return false;
        var side = dx < 0 ? "left" : "right";
        var role = "summon-" + (up > Math.Abs(dx) * 2 ? "up-" + side + "-vertical"
            : up > Math.Abs(dx) * .45 ? "up-" + side : side);
        if (!PlayFrames(dx < 0 ? -1 : 1, .95, _ => role, sided: false)) return false;
        summoning = true;
        return true;
    }

    public bool PlayShield(int direction, double speed = 1)
    {
        // Speed is floored at .1; the three stages take a third of 1.2/rate each, e.g. rate 2
        // plays for .6 s with stage 2 from .15 s.
        double rate = Math.Max(.1, speed);
        return Catalog.HasPose(Profile, "shield-special-1-right") && PlayFrames(direction, 1.2 / rate, t =>
            "shield-special-" + (t * rate < .3 ? 1 : t * rate < .6 ? 2 : 3));
    }

    internal int DockStrikes => strikes;
    /// <summary>
    /// Pack characters take the next basic move from the strike counter. Astra summons sideways,
    /// Torq plays three attack frames, and the rest step through three roles about .22 s apart,
    /// holding the third.
    /// </summary>
    public bool PlayDockStrike(int direction)
    {
        if (Characters.Find(Profile.Name) is { Robot: false } info)
        {
            var move = PackMoves.Basic(info, strikes++);
            if (move != null && Catalog.MoveFrames(Profile, move, direction, Width) is { } frames)
                return PlayMove(direction, move.End, t => frames[move.FrameAt(t)]);
            return false;
        }
        if (Profile.Name == "Astra") return PlaySummon(direction < 0 ? -100 : 100, 0);
        if (Profile.Name == "Torq") return PlayFrames(direction, .62, t => "attack-" + (t < .18 ? 1 : t < .38 ? 2 : 3));
        var roles = Profile.Name == "Nova" ? new[] { "cast-stage-1", "cast-stage-2", "cast-stage-3" }
            : Profile.Name == "Halo" ? new[] { "holy-charge", "holy-cast", "holy-recover" }
            : Profile.Name == "Comet" ? new[] { "neutral", "trident-thrust", "neutral" }
            : new[] { "action-click-1", "action-click-3", "action-click-5" };
        return PlayFrames(direction, .65, t => roles[Math.Min(2, (int)(t / .22))]);
    }

    /// <summary>
    /// Nova only; stages change at 38 and 72 percent of 1.4 s, and opacity follows CastOpacity on
    /// progress from 0 to 1.
    /// </summary>
    public bool PlayNovaCast() => Profile.Name != "Nova" ? false : PlayFrames(Facing, 1.4,
        t => "cast-stage-" + (t < 0.38 * 1.4 ? 1 : t < 0.72 * 1.4 ? 2 : 3), p => CastOpacity(p / 1.4));

    internal bool Hopping => hop.IsEnabled;

    /// <summary>A small double hop, starting from the spot it stood on so a reaction does not
    /// displace the companion; walking and drags still own the move.</summary>
    public void Hop()
    {
        // A hop already running is left alone. The tick handler is removed before it is added so
        // repeated hops never subscribe twice.
        if (hop.IsEnabled) return;
        hopBase = hopTop = Top;
        hopClock.Restart();
        hop.Tick -= HopTick;
        hop.Tick += HopTick;
        hop.Start();
    }

    private void HopTick(object? sender, EventArgs e)
    {
        // Something else moved the window while this was easing, so the next hop rises from
        // where it is now rather than pulling it back to where it started.
        if (Math.Abs(Top - hopTop) > .5) hopBase = Top;
        // Progress over .55 s is smoothed with smoothstep and spread across four segments of the
        // height list. E.g. progress .25 smooths to .156, which is 1.875 up in segment 0; progress
        // .5 lands back on the base.
        double progress = hopClock.Elapsed.TotalSeconds / .55;
        // Finishing sets the window back on its base, but not during a drag, which owns the
        // position.
        if (progress >= 1 || dragging) { hop.Stop(); if (!dragging) Top = hopBase; return; }
        double eased = progress * progress * (3 - 2 * progress);
        // Two bounces, the first higher, each returning to the base.
        double[] heights = [0, 3, 0, 1, 0];
        double scaled = eased * 4;
        int segment = Math.Min(3, (int)scaled);
        Top = hopTop = hopBase - (heights[segment] + (heights[segment + 1] - heights[segment]) * (scaled - segment));
    }

    internal string? Reaction { get; private set; }
    internal int Reactions { get; private set; }

    public bool React(string role)
    {
        // Refused while fainted, dragged, dueling or for an unknown character. During Astra's
        // summon the reaction is queued to run after it, and it reports success.
        if (Fainted || dragging || dock?.Dueling == true || Characters.Find(Profile.Name) is not { } info) return false;
        if (summoning && action.IsEnabled) { actionThen = () => React(role); return true; }
        // A dance reaction plays the dance sequence where the character has one.
        if ((role == "action-music" || role == "dance") && PlaySequence("dance", DanceSeconds, true))
        {
            Reaction = role;
            Reactions++;
            return true;
        }
        // Robots pick a concrete pose through RobotPose and try up to eight more picks to find one
        // drawn for the current facing; pack characters use the role as it is.
        string pose = info.Robot ? CompanionDock.Reactions.RobotPose(Profile.Name, role, reactionCounters) : role;
        // No pose drawn for this reaction in this facing, so another one is taken.
        for (int attempts = 0; info.Robot && attempts < 8
             && !Catalog.HasPose(Profile, pose + (Facing < 0 ? "-left" : "-right"));
             attempts++) pose = CompanionDock.Reactions.RobotPose(Profile.Name, role, reactionCounters);
        void Play()
        {
            // A pose already ending in a side is played unsided; a successful play also hops
            // unless motion is reduced.
            if (!PlayFrames(Facing, 2.5, _ => pose, null, !pose.EndsWith("-left", StringComparison.Ordinal)
                && !pose.EndsWith("-right", StringComparison.Ordinal))) return;
            Reaction = pose;
            Reactions++;
            if (!Reduced) Hop();
        }
        if (info.Robot && CompanionDock.Reactions.PressesButton(Profile.Name, pose))
        {
            // The button is pressed first; the reaction follows once the key is down.
            if (!PlayFrames(Facing, .95, t => "action-click-" + (Reduced ? 5
                : CompanionDock.Reactions.PressFrame(t) + 1), then: Play)) return false;
            Reaction = "action-click";
            return true;
        }
        Play();
        // Play records Reaction only after its PlayFrames starts, so this comparison reports
        // whether the reaction began.
        return Reaction == pose;
    }

    public bool ReactToShortcut(Shortcut item)
    {
        if (Characters.Find(Profile.Name) is not { } info) return false;
        // URL shortcuts use the absolute form of the web address when ShortcutCatalog can make
        // one, and the raw destination otherwise.
        var destination = item.Kind == ShortcutKind.Web ? ShortcutCatalog.WebUrl(item.Destination)?.AbsoluteUri
            ?? item.Destination : item.Destination;
        // A robot's own row of reactions, with the one-liners coming off the recognised services; a pack
        // character keeps to its reaction set, which names one role per action kind.
        var role = info.Robot ? CompanionDock.Reactions.ServiceRole(item.Label, destination) ?? "action-app"
            : CompanionDock.Reactions.PackRole(LauncherIcons.Reference(item), name => File.Exists(PackAssets.Resolve(
                "Characters/" + info.Folder + "/shortcuts/" + name + ".png")), item.Label, destination);
        return React(role);
    }

    public bool Engaged { get; private set; }
    internal string? WindowPose { get; private set; }
    internal double EngagedSeconds => engagedClock.Elapsed.TotalSeconds + engagedOffset;
    internal void AgeEngagement(double seconds) => engagedOffset += seconds;
    internal double LeanAngle => leanTurn.Angle;
    internal double LeanScale => leanScale.ScaleX;
    private double WindowPoseSeconds => WindowPoses.Seconds(Profile.WindowPoseSeconds);

    /// <summary>
    /// Only a change acts. Engaging drops a showing peace pose and starts the window-pose rotation.
    /// Disengaging stops it and settles the companion when it is free, and pack characters then
    /// react to the window closing.
    /// </summary>
    public void SetEngaged(bool value)
    {
        if (Engaged == value) return;
        Engaged = value;
        AnnounceStatus();
        if (value)
        {
            // A peace sign already up is set down before it leans in.
            CancelWink();
            engagedOffset = 0;
            engagedClock.Restart();
            AdvanceWindowPose();
            ScheduleWindowPose();
        }
        else
        {
            windowPoseTimer.Stop();
            WindowPose = null;
            if (!IsReacting && !dragging && !IsWalking)
            {
                if (Dock == null) Rest(Facing); else Face(Facing);
                if (Characters.Find(Profile.Name) is { Robot: false }) React("window-closes");
            }
            UpdateMovement();
        }
        ApplyLean();
    }

    public void WindowPoseTimingChanged()
    {
        if (!Engaged) return;
        // A zero or negative pose time turns window poses off; otherwise a missing window pose is
        // chosen now.
        if (WindowPoseSeconds <= 0) { WindowPose = null; if (!IsReacting && !dragging) Rest(Facing); }
        else if (WindowPose == null) AdvanceWindowPose();
        ScheduleWindowPose();
        ApplyLean();
    }

    private void ScheduleWindowPose()
    {
        windowPoseTimer.Stop();
        // Nothing is scheduled when disengaged, when poses are off or under reduced motion; the
        // delay is drawn at random around the pose time by Pacing.PoseDelay.
        if (!Engaged || WindowPoseSeconds <= 0 || Reduced) return;
        windowPoseTimer.Interval = TimeSpan.FromSeconds(Pacing.PoseDelay(WindowPoseSeconds, random.NextDouble()));
        windowPoseTimer.Start();
    }

    internal void AdvanceWindowPose()
    {
        // The pose is picked from the engaged time, so long engagements can move on to impatient
        // poses through impatientIndex.
        if (!Engaged || IsWalking || WindowPoseSeconds <= 0 || Characters.Find(Profile.Name) is not { } info) return;
        WindowPose = WindowPoses.Next(info, ref windowIndex, ref impatientIndex, EngagedSeconds);
        // A pose change during one of the windows' reactions waits for it to finish.
        if (!IsReacting && !dragging) Face(Facing, WindowPose);
        ApplyLean();
    }

    /// <summary>A lean motion makes sense only while engaged: toward the window while a reaction plays, back when gone.</summary>
    private void ApplyLean()
    {
        bool lean = Engaged && !dragging && !Reduced;
        // Leans a little forward while engaged.
        var eased = new TimeSpan(Reduced ? 0 : 160 * TimeSpan.TicksPerMillisecond);
        void To(Animatable target, DependencyProperty property, double value) =>
            target.BeginAnimation(property, new DoubleAnimation(value, eased));
        To(leanMove, TranslateTransform.XProperty, lean ? -1.5 : 0);
        To(leanMove, TranslateTransform.YProperty, lean ? -1.3 : 0);
        To(leanTurn, RotateTransform.AngleProperty, lean ? -0.018 * 180 / Math.PI : 0);
        bool rub = Profile.Name == "Nova" && Engaged && !dragging && !IsReacting
            && WindowPose != null && pose == WindowPose + (Facing < 0 ? "-left" : "-right");
        To(leanScale, ScaleTransform.ScaleXProperty, rub ? 1.3 : 1);
        To(leanScale, ScaleTransform.ScaleYProperty, rub ? 1.3 : 1);
    }

    internal bool Dashing => dash != null;

    /// <summary>
    /// Comet only, one dash at a time. The companion is hidden while its sprite flies to the
    /// target's centre in an effect window covering both rectangles, grown by the sprite's size;
    /// closing that window shows the companion again.
    /// </summary>
    public bool Dash(Rect target)
    {
        if (Profile.Name != "Comet" || Reduced || !IsVisible || dash != null || Fainted) return false;
        bool left = target.X + target.Width / 2 < Left + Width / 2;
        var (dw, dh) = ButtonEffects.DashSize(Height);
        var picture = Catalog.Picture(Catalog.Extra(Profile, "comet-click", left ? "left" : "right"), dh);
        var from = (Left + Width / 2, Top + Height / 2);
        var to = (target.X + target.Width / 2, target.Y + target.Height / 2);
        var bounds = Rect.Union(new Rect(Left, Top, Width, Height), target);
        bounds.Inflate(dw, dh);
        dash = new ButtonEffectWindow("dash", bounds, .55, (dc, t) =>
        {
            var (x, y) = ButtonEffects.DashCenter(from, to, t);
            DockPaint.Sprite(dc, picture, new Point(x - bounds.Left, y - bounds.Top), dw, dh, 0,
                ButtonEffects.DashScale(t), ButtonEffects.DashOpacity(t));
        });
        dash.Closed += (_, _) => { dash = null; Opacity = 1; };
        app.TrackEffect(dash);
        Opacity = 0;
        dash.Show();
        return true;
    }

    /// <summary>
    /// Astra only. Screen Y grows downward, so from.Y - to.Y is positive when the target is above
    /// and picks an upward summon. The flight plays even if the summon was refused.
    /// </summary>
    public bool SendBirds(Rect target)
    {
        if (Profile.Name != "Astra" || Reduced || !IsVisible || Fainted) return false;
        var from = new Point(Left + Width / 2, Top + Height / 2);
        var to = new Point(target.X + target.Width / 2, target.Y + target.Height / 2);
        // She lifts off as the flock sets out.
        PlaySummon(to.X - from.X, from.Y - to.Y);
        double size = ButtonEffects.BirdSize(Height);
        var bounds = new Rect(from, to);
        bounds.Inflate(size * 1.3, size * 1.3);
        // The effect area is extended 95 units upward so the flock has room to arc above the
        // straight line.
        bounds = new Rect(bounds.X, bounds.Y - 95, bounds.Width, bounds.Height + 95);
        var effect = new ButtonEffectWindow("flight", bounds, 1.2, (dc, t) =>
            DockPaint.Flight(dc, new Point(from.X - bounds.Left, from.Y - bounds.Top),
                new Point(to.X - bounds.Left, to.Y - bounds.Top), size, t));
        app.TrackEffect(effect);
        effect.Show();
        return true;
    }

    internal int BoosterCount { get; private set; }
    internal bool BoostersMoving { get; private set; }

    /// <summary>
    /// Decides whether boosters show and invalidates the layer so DrawBoosters runs in the same
    /// render pass as the body; it keeps working one more time after they hide, so the last drawing
    /// clears.
    /// </summary>
    private void TickBoosters()
    {
        var (key, away) = Boosters.Key(pose);
        // Walking and dragging are both movement.
        bool moving = IsWalking || dragging;
        bool shown = IsVisible && Opacity > 0 && !Reduced && image.Source != null
            && Boosters.Anchors(Profile.Name, key, away).Count > 0;
        var signature = shown ? $"{key}/{away}/{moving}/{Width}" : "";
        if (signature != boosterSignature) { boosterSignature = signature; boosterClock.Restart(); }
        if (!shown && BoosterCount == 0) return;
        // They ride the companion's own transform, so a walk path and a walk step lean the
        // glow the same way the figure does.
        boosters.RenderTransformOrigin = image.RenderTransformOrigin;
        boosters.RenderTransform = image.RenderTransform;
        boosters.InvalidateVisual();
    }

    private static Brush Frozen(Brush b) { b.Freeze(); return b; }
    private static Brush Plume(bool moving) => moving ? MovingPlume : IdlePlume;
    /// <summary>
    /// Colors outside the four named ones get the pink-red default; each brush fades from alpha 230
    /// at the centre to transparent.
    /// </summary>
    private Brush Glow()
    {
        // "original" means whatever the character shipped with, so the per-color glow for a
        // recolored look is still picked by name rather than falling through to pink.
        var color = Profile.Color == "original" ? Catalog.DefaultColor(Profile.Name) : Profile.Color;
        if (Glows.TryGetValue(color, out var cached)) return cached;
        var glow = color switch
        {
            "green" => Color.FromRgb(52, 199, 89),
            "orange" => Color.FromRgb(255, 149, 0),
            "yellow" => Color.FromRgb(255, 204, 0),
            "red" => Color.FromRgb(255, 59, 48),
            _ => Color.FromRgb(255, 45, 85),
        };
        return Glows[color] = Frozen(new RadialGradientBrush(
            Color.FromArgb(230, glow.R, glow.G, glow.B), Color.FromArgb(0, glow.R, glow.G, glow.B)));
    }

    internal int BoosterFrames { get; private set; }

    /// <summary>Draws the booster look for whatever the companion is doing. It is called as part
    /// of this window's drawing, so the booster moves and fades in step with the body rather than
    /// sliding along afterwards.</summary>
    internal void DrawBoosters(DrawingContext dc, double width, double height)
    {
        BoosterCount = 0;
        BoosterFrames++;
        // An empty signature means TickBoosters found nothing to show.
        if (boosterSignature.Length == 0 || image.Source is not BitmapSource look) return;
        var (key, away) = Boosters.Key(pose);
        var anchors = Boosters.Anchors(Profile.Name, key, away);
        if (anchors.Count == 0) return;
        bool moving = IsWalking || dragging;
        BoostersMoving = moving;
        double time = boosterClock.Elapsed.TotalSeconds;
        // Anchors are measured against the picture as it is fitted into the window.
        double aspect = look.Width / Math.Max(1e-6, look.Height);
        double fittedWidth = Math.Min(width, height * aspect), fittedHeight = fittedWidth / aspect;
        double x0 = (width - fittedWidth) / 2, y0 = (height - fittedHeight) / 2;
        var (plumeWidth, plumeHeight) = Boosters.Size(Profile.Name, moving, fittedWidth, fittedHeight);
        double turn = -Boosters.Angle(Profile.Name, key, away) * 180 / Math.PI;
        var pulse = new Pen(new SolidColorBrush(PulseColor), Math.Max(1, fittedWidth * .006));
        pulse.Freeze();
        var brightGlow = Glow();
        for (int i = 0; i < anchors.Count; i++)
        {
            var (fx, fy) = anchors[i];
            double x = x0 + fx * fittedWidth, y = y0 + fy * fittedHeight;
            // Three pushes here (translate, turn, pulse opacity) are matched by the three pops
            // after the rings; the stretch push is popped right after the plume.
            dc.PushTransform(new TranslateTransform(x, y));
            dc.PushTransform(new RotateTransform(turn));
            dc.PushOpacity(Boosters.Pulse(time, i, moving));
            // The plume is taller than wide and stretches with the beat.
            var plume = new Rect(-plumeWidth / 2, -plumeWidth * .22, plumeWidth, plumeHeight + plumeWidth * .22);
            dc.PushTransform(new ScaleTransform(1, Boosters.Stretch(time, moving), 0, plume.Y + plume.Height / 2));
            dc.DrawRoundedRectangle(Plume(moving), null, plume, plumeWidth / 2, plumeWidth / 2);
            dc.Pop();
            dc.DrawEllipse(brightGlow, null, new Point(0, 0),
                plumeWidth * 1.4, plumeWidth * 1.1);
            dc.DrawRoundedRectangle(Core, null, new Rect(-plumeWidth / 2, -plumeWidth * .18,
                plumeWidth, plumeWidth * .36), plumeWidth * .18, plumeWidth * .18);
            int rings = Boosters.Rings(moving);
            for (int r = 0; r < rings; r++)
                if (Boosters.Ring(time, r, i, moving) is (var ahead, var size, var fade) && fade > 0)
                {
                    dc.PushTransform(new TranslateTransform(0, ahead * plumeHeight * 1.1));
                    dc.PushTransform(new ScaleTransform(size, size));
                    dc.PushOpacity(fade);
                    dc.DrawEllipse(null, pulse, new Point(0, 0), plumeWidth * .48, plumeWidth * .14);
                    dc.Pop(); dc.Pop(); dc.Pop();
                }
            dc.Pop();
            dc.Pop();
            dc.Pop();
            BoosterCount++;
        }
    }

    internal bool FocusRingShown => focusRing.Visibility == Visibility.Visible;
    internal bool MenuOpen => menuOpen;
    internal UIElement FaceElement => face;
    internal ContextMenu Menu => menu;
    internal bool ShortcutsOpen => app.Launcher is { Dismissed: false } l && l.Companion == this;

    /// <summary>Everything a screen reader is told about this companion: its dock and side, whether
    /// it has fainted, its health, whether it is walking, has its shortcuts open or is taking files,
    /// and its party. A change here is what <see cref="AnnounceStatus"/> turns into an announcement.</summary>
    internal string Status => CompanionKeys.Status(Dock?.Design.GalleryTitle,
        Dock?.Design.Battle == true ? Dock.SideOf(this) : null, Dock?.IsGuest(this) == true, Fainted,
        health.Visibility == Visibility.Visible ? health.Caption : null,
        IsWalking || IsFollowing, ShortcutsOpen, ReceivingFiles, PartyStatus);

    /// <summary>What of this companion's party a screen reader is told. Nothing while docked or
    /// when parties are off.</summary>
    private string? PartyStatus
    {
        // The team leader is the team's first member; the count and this companion's name go to
        // CompanionKeys.Party for the wording.
        get
        {
            if (Dock != null || !app.Party.On) return null;
            var team = app.Party.Team(app.Party.TeamOf(this));
            return CompanionKeys.Party(app.Party.TeamOf(this), team.FirstOrDefault()?.Profile.Name,
                Profile.Name, team.Count);
        }
    }

    /// <summary>Activates the window and gives the companion keyboard focus, showing the focus ring.</summary>
    internal void FocusFromKeyboard()
    {
        // Hidden companions cannot take focus. The ring shows only if keyboard focus actually
        // landed on the face.
        if (!IsVisible) return;
        Activate();
        face.Focus();
        Keyboard.Focus(face);
        focusRing.Visibility = face.IsKeyboardFocused ? Visibility.Visible : Visibility.Collapsed;
    }

    internal void Nudge(double dx, double dy)
    {
        // A docked companion is moved by its dock instead.
        if (Dock is { } d) { d.Nudge(this, dx, dy); return; }
        StopWalking();
        StopFollowing();
        // The body's own box pulls back onto the desktop, not the whole sprite window, so a shape with
        // transparent padding cannot get stuck off the edge with its visible part still out of reach.
        var body = Body;
        var x0 = SystemParameters.VirtualScreenLeft;
        var y0 = SystemParameters.VirtualScreenTop;
        // Clamped so the body box stays inside the virtual screen; e.g. body X .2 with Width 200
        // lets Left go down to 40 left of the screen edge.
        Left = Math.Clamp(Left + dx, x0 - body.X * Width, x0 + SystemParameters.VirtualScreenWidth - body.MaxX * Width);
        Top = Math.Clamp(Top + dy, y0 - body.Y * Height, y0 + SystemParameters.VirtualScreenHeight - body.MaxY * Height);
        CommitPosition();
        // The keyboard caller has no drop, so the move goes through the same assignment a drop's does,
        // with the body's centre in device pixels.
        var bounds = System.Windows.Forms.Screen.FromHandle(new WindowInteropHelper(this).Handle).Bounds;
        var dpi = VisualTreeHelper.GetDpi(this);
        app.Party.AssignAfterDrop(this, (Left + body.MidX * Width) * dpi.DpiScaleX,
            bounds.Left, bounds.Right);
        UpdateMovement();
    }

    internal bool SettingsOpen => settingsOpen;

    /// <summary>
    /// Open settings or open shortcuts keep the companion engaged; the idle timers are re-checked
    /// either way.
    /// </summary>
    internal void SetSettingsOpen(bool open)
    {
        if (settingsOpen == open) return;
        settingsOpen = open;
        SetEngaged(open || ShortcutsOpen);
        UpdateMovement();
    }

    internal void ToggleLauncher(bool keyboard)
    {
        if (ShortcutsOpen) app.CloseLauncher();
        else app.OpenLauncher(this, keyboard);
    }

    /// <summary>
    /// Arrows move (Shift for a single step), Enter or Space toggle shortcuts, Escape closes them
    /// only while open, and Tab moves focus to the next companion, or the previous one with Shift;
    /// other keys are left unhandled.
    /// </summary>
    private void OnKey(KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Left or Key.Right or Key.Up or Key.Down:
                e.Handled = true;
                var (dx, dy) = CompanionKeys.Step(e.Key == Key.Left, e.Key == Key.Right, e.Key == Key.Up, e.Key == Key.Down,
            (Keyboard.Modifiers & ModifierKeys.Shift) != 0);
                Nudge(dx, dy);
                break;
            case Key.Enter or Key.Space:
                e.Handled = true;
                ToggleLauncher(true);
                break;
            case Key.Escape when ShortcutsOpen:
                e.Handled = true;
                app.CloseLauncher();
                break;
            case Key.Tab:
                e.Handled = true;
                app.FocusCompanion(this, (Keyboard.Modifiers & ModifierKeys.Shift) != 0);
                break;
        }
    }

    /// <summary>
    /// Raises ItemStatus only when the text changed, with an empty old value the first time.
    /// </summary>
    private void AnnounceStatus()
    {
        string now = Status;
        if (now == announced) return;
        string? before = announced;
        announced = now;
        if (UIElementAutomationPeer.FromElement(face) is { } peer)
            peer.RaisePropertyChangedEvent(AutomationElementIdentifiers.ItemStatusProperty,
                before ?? "", now);
    }

    internal void FillMenuForTest() => FillMenu();

    /// <summary>Everything "Add Companions…" offers for this companion: every available character,
    /// marked as added where this one stands — on the desktop, in its dock, or on its side of a
    /// battle — and addable only when not added and not dueling, followed by the sidekick choices.</summary>
    internal IReadOnlyList<CompanionBrowserWindow.Choice> AddChoices()
    {
        // In a battle dock, "added" means being on this companion's side; in another dock, being a
        // member of that dock design; on the desktop, the profile being enabled. A choice can be
        // added only when not added and no duel is on.
        int side = Dock?.SideOf(this) ?? 0;
        bool dueling = Dock?.Dueling == true;
        return [.. app.Collection.AvailableCharacters.Select(c =>
            {
                string name = c.Name;
                bool enabled = Dock is { } d ? d.Design.Battle ? app.State.Dock.Teams[side].Contains(name)
                    : app.State.Dock.MembersFor(d.Design).Contains(name)
                    : app.State.Companions.First(p => p.Name == name).Enabled;
                return new CompanionBrowserWindow.Choice(name, c.Pack, enabled, !enabled && !dueling,
                    () => app.AddCompanion(this, name), null, false);
            }),
            .. (app.Sidekicks?.Choices() ?? [])];
    }

    /// <summary>
    /// The menu is rebuilt on each call, so headers and check marks reflect the current state.
    /// </summary>
    private void FillMenu()
    {
        menu.Items.Clear();
        AddMenuItem(menu, ShortcutsOpen ? "Close Shortcuts" : "Open Shortcuts", () => ToggleLauncher(true))
            .InputGestureText = "Enter";
        AddMenuItem(menu, "Add Companions…", () => app.ShowCompanionBrowser(AddChoices));
        menu.Items.Add(Dock?.SizeChoiceOf(this) is { } sizeChoice
            ? app.DockSizeMenu(sizeChoice, this) : app.DesktopSizeMenu(this));
        if (Dock is { Design.Battle: false } d) d.AddSkirmishItem(menu);
        var dockMenu = AddMenuItem(menu, "Companion Dock", null);
        // One shared dock menu for all companions, so Dock handlers work whichever companion
        // opened it.
        if (app.Dock is { } shared)
        {
            var source = shared.DockMenu();
            // A WPF item can have only one parent, so the shared dock menu's items are listed,
            // taken off their menu and then added under this submenu.
            var items = source.Items.Cast<object>().ToList();
            source.Items.Clear();
            foreach (var item in items)
                dockMenu.Items.Add(item);
        }
        else
            AddMenuItem(dockMenu, "Enable Companion Dock", () => app.SetDockEnabled(true), true, false);
        // Party and team choices exist only on the desktop; the check marks show the current team
        // and movement setting.
        if (Dock == null)
        {
            var partyMenu = AddMenuItem(menu, "Party / Team", null);
            int team = app.Party.TeamOf(this);
            AddMenuItem(partyMenu, "Team Left", () => app.SetPartyTeam(Profile.Name, 1), true, team == 1);
            AddMenuItem(partyMenu, "Team Right", () => app.SetPartyTeam(Profile.Name, 2), true, team == 2);
            partyMenu.Items.Add(new Separator());
            AddMenuItem(partyMenu, "Party Movement", () => app.SetPartyMovement(!app.State.PartyMovement),
                true, app.State.PartyMovement);
        }
        // Only robots offer colors; "original" is checked under its default color name.
        if (Characters.Find(Profile.Name) is { Robot: true })
        {
            var colorMenu = AddMenuItem(menu, "Change Color", null);
            var current = Profile.Color == "original" ? Catalog.DefaultColor(Profile.Name) : Profile.Color;
            foreach (string c in Catalog.Colors)
            {
                string value = c;
                AddMenuItem(colorMenu, CompanionKeys.ColorTitle(value), () => app.SetCompanionColor(Profile.Name, value), true, value == current);
            }
        }
        menu.Items.Add(new Separator());
        AddMenuItem(menu, "Settings…", () => app.ShowSettings(this));
        // Removal is offered only on the desktop.
        if (Dock == null) AddMenuItem(menu, "Remove " + Profile.Name, () => app.RemoveCompanion(Profile.Name));
        menu.Items.Add(new Separator());
        AddMenuItem(menu, "Quit Companion Dock", app.Quit);
    }

    public bool ReceivingFiles { get; private set; }
    internal DropSurfaceWindow? DropSurface => dropSurface;

    // Whether the drag point lies inside the window.
    internal static bool Within(Window w, DragEventArgs e)
    {
        var point = e.GetPosition(w);
        // Half-open bounds: a point on the right or bottom edge counts as outside.
        return point.X >= 0 && point.Y >= 0 && point.X < w.ActualWidth && point.Y < w.ActualHeight;
    }

    /// <summary>
    /// Null when the drag carries no file list or an empty one.
    /// </summary>
    internal static string[]? DroppedFiles(DragEventArgs e) =>
        e.Data.GetDataPresent(DataFormats.FileDrop) && e.Data.GetData(DataFormats.FileDrop) is string[] files
            && files.Length > 0 ? files : null;

    private void FileDrag(DragEventArgs e)
    {
        // Files are accepted as links only when the app can take them and no duel is on; accepting
        // also opens the drop surface.
        bool accept = DroppedFiles(e) != null && app.CanTakeFiles && dock?.Dueling != true;
        e.Effects = accept ? DragDropEffects.Link : DragDropEffects.None;
        e.Handled = true;
        SetFileDragHover(accept);
        if (accept) ShowDropSurface();
    }

    internal void ShowDropSurface()
    {
        // At most one surface at a time; it forgets itself when closed. The monitor's pixel bounds
        // are divided by the DPI scale to match Left and Top.
        if (dropSurface != null) return;
        var screen = System.Windows.Forms.Screen.FromHandle(new WindowInteropHelper(this).Handle).Bounds;
        var dpi = VisualTreeHelper.GetDpi(this);
        var area = DropSurfaceWindow.Around(new Rect(Left, Top, Width, Height),
            new Rect(screen.Left / dpi.DpiScaleX, screen.Top / dpi.DpiScaleY, screen.Width / dpi.DpiScaleX, screen.Height / dpi.DpiScaleY));
        dropSurface = new DropSurfaceWindow(this, area, files => app.FilesDropped(this, files));
        dropSurface.Closed += (_, _) => dropSurface = null;
        dropSurface.Show();
    }

    public void SetFileDragHover(bool active)
    {
        // Only a change acts. Hovering files stops walks and actions, closes the launcher and
        // shows the flight pose; leaving settles the companion again and re-arms its timers.
        if (active == ReceivingFiles) return;
        ReceivingFiles = active;
        dropOutline.Visibility = active ? Visibility.Visible : Visibility.Collapsed;
        if (active)
        {
            StopWalking();
            StopAction();
            app.CloseLauncher();
            Face(Facing, "flight");
        }
        else
        {
            if (Dock == null) Rest(Facing); else Face(Facing);
            UpdateMovement();
        }
    }

    internal AstraCatWindow? Cat => cat;

    /// <summary>
    /// Keeps a resident cat only for Astra while sidekicks are kept out and the window has loaded.
    /// </summary>
    public void UpdateSidekick()
    {
        bool wanted = Profile.Name == "Astra" && app.State.KeepSidekicksOut && IsLoaded;
        if (wanted && cat == null) { cat = new(app, this, true); cat.Show(); }
        else if (!wanted && cat != null) { cat.Close(); cat = null; }
    }

    public bool CatPounce(Point at)
    {
        if (Profile.Name != "Astra") return false;
        // Without a resident cat a visitor is made for the pounce and closed again if it declines.
        if (cat != null) return cat.Pounce(at);
        var visitor = new AstraCatWindow(app, this, false);
        app.TrackEffect(visitor);
        if (visitor.Pounce(at)) return true;
        visitor.Close();
        return false;
    }

    private void Rest(int direction)
    {
        // While engaged with a window pose, resting means showing that pose.
        if (Engaged && WindowPose != null) { Face(direction, WindowPose); return; }
        string side = direction < 0 ? "-left" : "-right";
        Face(direction, Catalog.HasPose(Profile, restRole + side) ? restRole : "neutral");
    }

    public bool IsWalking { get; private set; }
    public int CompletedWalks { get; private set; }
    public int RestingPosesShown { get; private set; }
    internal (double From, double To) LastWalk { get; private set; }
    internal string RestRole => restRole;
    internal ImageSource? Shown => image.Source;
    internal Transform ShownTransform => image.RenderTransform;
    internal bool WalkMirrored => IsWalking && walkMirrored;
    internal bool DockWalkMirrored => IsDockWalking && walkMirrored;
    internal bool Waiting => strollWait.IsEnabled || restWait.IsEnabled;
    internal double RestWaitSeconds => restWait.IsEnabled ? restWait.Interval.TotalSeconds : 0;

    /// <summary>Every condition a stroll is waiting on, in the order they are checked, or empty when none is in the
    /// way.</summary>
    internal string HoldReason => string.Join(",", new[]
    {
        (Dock != null, "docked"), (dragging, "dragging"), (IsMouseOver, "pointer"), (IsReacting, "reacting"),
        (Fainted, "fainted"), (LowHealthShowing, "low health"), (!IsVisible, "hidden"), (Opacity < 1, "faded"),
        (Reduced, "reduced"), (app.Launcher is { Dismissed: false } l && l.Companion == this, "launcher"), (IsWalking, "walking"),
        (partyHeld, "party"), (IsFollowing, "following"), (!restWait.IsEnabled, "no pose wait")
    }.Where(x => x.Item1).Select(x => x.Item2));
    /// <summary>
    /// Reduced motion comes from the app's setting or from Windows turning client-area animation
    /// off.
    /// </summary>
    private bool Reduced => app.State.ReducedMotion || !SystemParameters.ClientAreaAnimation;

    public void UpdateMovement()
    {
        // Stop the idle-movement timers whenever no new travel should be scheduled, so a
        // companion that is docked or reduced holds still completely; a pose wait already
        // running at the same length is left to run.
        strollWait.Stop();
        // Docked or reduced companions also lose their pose wait and any walk in progress.
        if (Dock != null || Reduced) { restWait.Stop(); StopWalking(); return; }
        double travelSeconds = Pacing.TravelWait(app.State.TravelFrequency);
        double poseSeconds = Pacing.PoseWait(app.State.PoseFrequency);
        // The stroll wait restarts from its full length on each call, and only when not already
        // walking.
        if (travelSeconds > 0 && app.State.Movement != MovementMode.Stationary && !IsWalking)
        { strollWait.Interval = TimeSpan.FromSeconds(travelSeconds); strollWait.Start(); }
        if (poseSeconds <= 0) { restWait.Stop(); restLength = 0; }
        else if (!IsWalking && (!restWait.IsEnabled || restLength != poseSeconds))
        {
            restLength = poseSeconds;
            restWait.Interval = TimeSpan.FromSeconds(Pacing.PoseDelay(poseSeconds, random.NextDouble()));
            restWait.Start();
        }
    }

    /// <summary>
    /// Any one of these blocks a stroll or a resting-pose change.
    /// </summary>
    private bool Held => Dock is not null || dragging || IsMouseOver || IsReacting || Fainted || LowHealthShowing || !IsVisible
        || Opacity < 1 || Reduced || (app.Launcher is { Dismissed: false } l && l.Companion == this)
        || ReceivingFiles || app.FileDrop is { IsVisible: true } f && f.Companion == this
        || menuOpen || partyHeld || IsFollowing || settingsOpen;

    /// <summary>
    /// Horizontal work area of the monitor holding the window, converted from pixels to window
    /// units.
    /// </summary>
    internal (double Left, double Right) WorkArea()
    {
        var screen = System.Windows.Forms.Screen.FromHandle(new WindowInteropHelper(this).Handle).WorkingArea;
        var dpi = VisualTreeHelper.GetDpi(this);
        return (screen.Left / dpi.DpiScaleX, screen.Right / dpi.DpiScaleX);
    }

    /// <summary>
    /// roll and direction may be fixed by the caller; otherwise both are random. The party can
    /// narrow the area, and the dock's span is blocked when the body overlaps it vertically.
    /// </summary>
    internal bool BeginWalk(double? roll = null, int? direction = null)
    {
        if (IsWalking || Held || app.State.Movement == MovementMode.Stationary) return false;
        var body = Body;
        double bodyLeft = body.X * Width, bodyRight = body.MaxX * Width, bodyWidth = Math.Max(1, body.W * Width);
        var blocks = new List<(double Start, double End)>();
        // Beside the dock, the dock's span is kept clear when the body overlaps it vertically.
        if (app.State.Movement == MovementMode.BesideDock && app.Dock is { IsVisible: true } dock
            && !dock.IsTucked && Top + body.MaxY * Height > dock.Top && Top + body.Y * Height < dock.Top + dock.Height)
            blocks.Add((dock.Left, dock.Left + dock.Width));
        var (startLimit, endLimit) = app.Party.Area(this, WorkArea());
        var range = Pacing.Range(Left, bodyLeft, bodyRight, startLimit, endLimit, blocks);
        // Half a unit of room or less means no walk, and the same holds for a target within half a
        // unit.
        if (range.Right - range.Left <= .5) return false;
        var target = Pacing.Target(Left, bodyWidth, range, Pacing.Steps(roll ?? random.NextDouble()), direction ?? (random.NextDouble() < .5 ? -1 : 1));
        if (Math.Abs(target - Left) <= .5) return false;
        walkFrom = Left;
        walkTo = target;
        walkSeconds = Pacing.Duration(target - Left, bodyWidth);
        walkDirection = target < Left ? -1 : 1;
        // The walk look is set before the flag, and the first step is taken at once so the
        // companion does not stand still for a tick.
        PrepareWalkLook(walkDirection);
        CancelWink();
        restWait.Stop();
        IsWalking = true;
        LastWalk = (walkFrom, walkTo);
        walkClock.Restart();
        walkTick.Start();
        WalkStep();
        return true;
    }

    private void WalkStep()
    {
        if (!IsWalking) { walkTick.Stop(); return; }
        double elapsed = walkClock.Elapsed.TotalSeconds;
        double progress = Math.Min(1, elapsed / walkSeconds);
        // Pacing.Ease shapes the progress; once it reaches 1, EndWalk places the window exactly on
        // the target.
        Left = walkFrom + (walkTo - walkFrom) * Pacing.Ease(progress);
        ApplyWalkLook(elapsed, walkDirection);
        if (progress >= 1) EndWalk(true);
    }

    internal bool WalkAuthored => walkAuthored && (IsWalking || IsDockWalking || IsFollowing);
    /// <summary>
    /// Three looks: a drawn walk cycle for this side, played as is; a pack walk cycle, mirrored for
    /// the direction its art does not face; or, for robots, the side's flight pose (or rest pose)
    /// with its own mirroring.
    /// </summary>
    private void PrepareWalkLook(int direction)
    {
        Facing = direction;
        var info = Characters.Find(Profile.Name);
        walkAuthored = false;
        // A walk cycle its own character drew is played just as drawn, both ways, with no tilt layered over it.
        if (info is { Robot: false } && Catalog.AuthoredWalk(Profile, Width) is (var left, var right))
        {
            walkFrames = direction < 0 ? left : right;
            walkMirrored = false;
            walkAuthored = true;
            return;
        }
        walkFrames = info is { Robot: false } ? Catalog.WalkFrames(Profile, Width) : null;
        // A pack character walks in the direction its art faces, so only the opposite direction needs the body
        // mirrored.
        walkMirrored = walkFrames != null && direction < 0 != Characters.WalkFacesLeft(info);
        if (walkFrames == null)
        {
            // Roster companions show their flight pose for the direction rather than
            // mirroring the one pose.
            var flight = direction < 0 ? "flight-left" : "flight-right";
            if (Catalog.HasPose(Profile, flight)) ShowPose(flight);
            else Rest(direction);
            walkMirrored = Catalog.Pose(Profile, pose, Width).Left;
        }
    }

    private void ApplyWalkLook(double t, int direction)
    {
        // Drawn walks carry their own stride, so any previous transform is cleared.
        if (walkAuthored && walkFrames is { Length: > 0 } frames)
        {
            // The art itself tilts and strides, so no displacement is layered over it.
            image.Source = frames[Everyday.WalkFrame(t, frames.Length)];
            image.RenderTransform = Transform.Identity;
            return;
        }
        // Other walks cycle frames when they have them and always add sway: mirror, turn converted
        // from radians, and lift drawn upward.
        if (walkFrames is { Length: > 0 } cycling)
            image.Source = cycling[Pacing.WalkFrame(t, cycling.Length)];
        var (lift, turn) = Pacing.WalkSway(t, direction);
        image.RenderTransformOrigin = new Point(.5, .5);
        image.RenderTransform = new TransformGroup { Children =
        {
            new ScaleTransform(walkMirrored ? -1 : 1, 1),
            new RotateTransform(-turn * 180 / Math.PI),
            new TranslateTransform(0, -lift)
        } };
    }

    public bool IsFollowing { get; private set; }

    internal bool PartyHeld => partyHeld;

    /// <summary>Whether a leader may take this companion along right now: shown, free, and not showing
    /// something else, by the same escape hatches the wander timers use.</summary>
    internal bool PartyReady => IsLoaded && IsVisible && Dock == null && !Reduced && !dragging && !menuOpen
        && !ShortcutsOpen && !settingsOpen && !ReceivingFiles
        && (app.FileDrop is not { IsVisible: true } fronted || fronted.Companion != this) && !Fainted && Opacity > 0;

    /// <summary>Whether a dock may move this companion now.</summary>
    internal bool DockReady => !dragging && !menuOpen && !ShortcutsOpen && !settingsOpen && !ReceivingFiles
        && (app.FileDrop is not { IsVisible: true } fronted || fronted.Companion != this);

    internal void SetPartyHold(bool value)
    {
        if (partyHeld == value) return;
        partyHeld = value;
        // Standing still while the party is kept together; the next step after it lifts
        // picks up from the re-measured gaps.
        if (value) { StopWalking(); strollWait.Stop(); }
        else UpdateMovement();
        AnnounceStatus();
    }

    internal void FollowTo((double Left, double Top) target, double seconds)
    {
        // A null step from Parties.Step means the target is reached: the window snaps there and
        // following ends.
        var step = Parties.Step((Left, Top), target, seconds);
        if (step is not (var left, var top))
        {
            Left = target.Left;
            Top = target.Top;
            StopFollowing();
            return;
        }
        // A nearly vertical step keeps the current heading, so the look does not flip on small
        // sideways jitter.
        int direction = Math.Abs(target.Left - Left) < .5 ? IsFollowing ? followDirection : Facing
            : target.Left < Left ? -1 : 1;
        // Changes to the look only when the heading does, so a cycle still playing is not
        // restarted on every tick.
        if (!IsFollowing || direction != followDirection)
        {
            PrepareWalkLook(direction);
            followDirection = direction;
            IsFollowing = true;
            followClock.Restart();
        }
        Left = left;
        Top = top;
        ApplyWalkLook(followClock.Elapsed.TotalSeconds, direction);
    }

    /// <summary>
    /// Clears the follow look and, on the desktop when no action owns the picture, rests facing the
    /// last heading.
    /// </summary>
    internal void StopFollowing()
    {
        if (!IsFollowing) return;
        IsFollowing = false;
        walkFrames = null;
        image.RenderTransform = Transform.Identity;
        if (Dock == null && !IsReacting) Rest(followDirection);
    }

    internal void LeaveParty() { StopFollowing(); SetPartyHold(false); }

    internal bool IsDockWalking { get; private set; }

    internal void DockWalk(int direction, double distance)
    {
        // The look is prepared on the first step and whenever the heading changes, which also
        // stops any action.
        if (!IsDockWalking || direction != dockWalkDirection) { StopAction(); PrepareWalkLook(direction); dockWalkDirection = direction; IsDockWalking = true; }
        // One full cycle every 56 units travelled, e.g. 8 frames at distance 70 shows frame 10 % 8
        // = 2.
        if (walkFrames is { Length: > 0 } cycling)
            image.Source = cycling[(int)(Math.Max(0, distance) / 56 * cycling.Length) % cycling.Length];
        image.RenderTransformOrigin = new Point(.5, .5);
        image.RenderTransform = new ScaleTransform(walkMirrored ? -1 : 1, 1);
    }

    internal void StopDockWalk()
    {
        if (!IsDockWalking) return;
        IsDockWalking = false;
        walkFrames = null;
        image.RenderTransform = Transform.Identity;
        if (!IsReacting) Face(dockWalkDirection);
    }

    internal int Dances { get; private set; }

    /// <summary>
    /// The dance is counted even if React declined; the extra motion is skipped under reduced
    /// motion or while dragged.
    /// </summary>
    internal void PlayDockDance()
    {
        React("action-music");
        Dances++;
        if (Reduced || dragging) return;
        DanceMotion();
    }

    internal IReadOnlyList<string> DanceRoles
    {
        get
        {
            // Only dance poses the character actually has in both facings.
            if (Characters.Find(Profile.Name) is not { Robot: true }) return ["action-music"];
            // Non-robots dance on the plain music role; robots use each numbered dance pose drawn
            // in both facings.
            var dances = new[] { "action-music", "action-music-1", "action-music-2", "action-music-3", "action-music-4" }
                .Where(r => Catalog.HasPose(Profile, r + "-right") && Catalog.HasPose(Profile, r + "-left")).ToArray();
            return dances.Length > 0 ? dances : ["action-music"];
        }
    }

    internal int GroupDances { get; private set; }

    /// <summary>A dance with the dock: the dance sequence where the character has one, otherwise
    /// stepped through every dance pose it has, with the dancing motion.</summary>
    internal bool PlayGroupDance()
    {
        if (Fainted || dragging || dock?.Dueling == true) return false;
        if (PlaySequence("dance", DanceSeconds, loop: true))
        { Reaction = "action-music"; Dances++; GroupDances++; DanceMotion(); return true; }
        var roles = DanceRoles;
        // Dance roles are spread evenly over DanceSeconds, e.g. three roles at 1.0 s gives index
        // 1; reduced motion holds the first.
        if (!PlayFrames(Facing, DanceSeconds, t =>
                Reduced ? roles[0] : roles[Math.Min(roles.Count - 1, (int)(t / DanceSeconds * roles.Count))],
                sided: true)) return false;
        Reaction = "action-music";
        Dances++;
        GroupDances++;
        if (!Reduced) DanceMotion();
        return true;
    }

    private void DanceMotion()
    {
        // Keeps the action from resetting the transform while the dance sways and bounces it.
        keepMotion = true;
        var slide = new TranslateTransform();
        var sway = new RotateTransform();
        // The sway pivots at the bottom centre, so the body rocks from its feet.
        image.RenderTransformOrigin = new Point(.5, 1);
        image.RenderTransform = new TransformGroup { Children = { sway, slide } };
        var ease = new SineEase { EasingMode = EasingMode.EaseInOut };
        DoubleAnimationUsingKeyFrames Keys(double[] values, double scale)
        {
            // FillBehavior.Stop returns each value to zero when the dance ends.
            var animation = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromSeconds(DanceSeconds), FillBehavior = FillBehavior.Stop };
            for (int i = 0; i < values.Length; i++)
                animation.KeyFrames.Add(new EasingDoubleKeyFrame(values[i] * scale,
                    KeyTime.FromPercent(i / (double)(values.Length - 1)), ease));
            return animation;
        }
        // Offsets scale with height from a 150-unit base, so a 300-high companion moves up to 10
        // units; the sway reaches about four degrees each way.
        double scale = Height / 150;
        slide.BeginAnimation(TranslateTransform.XProperty, Keys([0, -5, 0, 5, 0, -5, 0, 5, 0], scale));
        slide.BeginAnimation(TranslateTransform.YProperty, Keys([0, -5, 0, -8, 0, -5, 0, -8, 0], scale));
        sway.BeginAnimation(RotateTransform.AngleProperty, Keys([0, .07, 0, -.07, 0, .07, 0, -.07, 0], 180 / Math.PI));
    }

    /// <summary>
    /// A completed walk lands exactly on its target and is counted; either way the companion rests
    /// facing the way it walked and the idle timers are re-armed.
    /// </summary>
    private void EndWalk(bool completed)
    {
        walkTick.Stop();
        IsWalking = false;
        walkFrames = null;
        image.RenderTransform = Transform.Identity;
        if (completed) { Left = walkTo; CompletedWalks++; }
        Rest(walkDirection);
        UpdateMovement();
    }

    public void StopWalking() { if (IsWalking) EndWalk(false); }

    internal void AdvancePose()
    {
        // Skipped while walking, held, mid-blink or asleep.
        if (IsWalking || Held || Characters.Find(Profile.Name) is not { } info) return;
        if (BlinkStage > 0 || Asleep) return;
        string[] roles = RestingPoses.For(info);
        string side = Facing < 0 ? "-left" : "-right";
        // The next resting role after the current one that the character has in this facing.
        string? found = null;
        // Looks forward from the next index for a role different from the current one and drawn in
        // this facing, e.g. with neutral, peace, wave at index 0 and no peace drawn, wave at index
        // 2 is chosen.
        for (int offset = 0; offset < roles.Length && found == null; offset++)
            if (roles[(restIndex + offset + 1) % roles.Length] is { } candidate && candidate != restRole
                && Catalog.HasPose(Profile, candidate + side))
            { found = candidate; restIndex = (restIndex + offset + 1) % roles.Length; }
        if (found == null) return;
        bool prior = QuickPose;
        // Only pack characters hold the brief peace sign.
        QuickPose = info is { Robot: false } && found == "peace";
        // The old pose fades out over the new one.
        winkReturn.Stop(); fadeImage.Source = image.Source;
        fadeImage.RenderTransformOrigin = image.RenderTransformOrigin; fadeImage.RenderTransform = image.RenderTransform;
        restRole = found;
        ShowPose(found + side);
        RestingPosesShown++;
        fadeImage.BeginAnimation(OpacityProperty, new DoubleAnimation(1, 0, TimeSpan.FromSeconds(QuickPose || prior
            ? WinkBlend : WinkSeconds)) { EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut } });
        // The peace pose arms winkReturn to leave it after WinkSeconds.
        if (QuickPose) { winkReturn.Interval = TimeSpan.FromSeconds(WinkSeconds); winkReturn.Start(); }
    }

    internal void NextRestIs(string role)
    {
        if (Characters.Find(Profile.Name) is not { } info) return;
        // Wherever the rotation already stands: the next AdvancePose steps on from it, so a test can see that pose
        // rather than having to open and close a window or step the rotation a known number of times.
        var roles = RestingPoses.For(info);
        int index = Array.IndexOf(roles, role);
        if (index < 0) return;
        // Sets the rotation one before the role, so the next AdvancePose lands on it.
        restIndex = (index - 1 + roles.Length) % roles.Length;
        restRole = roles[restIndex];
    }

    /// <summary>Whether the brief peace pose is showing.</summary>
    internal bool QuickPose { get; private set; }

    private void EndWink()
    {
        winkReturn.Stop();
        if (!QuickPose) return;
        // A blink in progress is let finish; check again in a tenth of a second.
        if (BlinkStage > 0) { winkReturn.Interval = TimeSpan.FromSeconds(.1); winkReturn.Start(); return; }
        AdvancePose();
        // AdvancePose found nothing else to show or was held, so the peace flag is cleared here;
        // otherwise the pose wait starts over from now.
        if (QuickPose) { QuickPose = false; if (restRole == "peace") restRole = "neutral"; }
        else if (restLength > 0 && !IsWalking)
        {
            // The pose wait starts over from here.
            restWait.Stop();
            restWait.Interval = TimeSpan.FromSeconds(Pacing.PoseDelay(restLength, random.NextDouble()));
            restWait.Start();
        }
    }

    private void CancelWink()
    {
        // Also ends breathing and sleep and resets the rested time, so whatever starts next begins
        // from an awake, still body.
        EndRest(reset: true);
        if (!QuickPose) return;
        // A drag, or a leaving, interrupted one that was still showing: drop it outright rather
        // than letting the dissolve run underneath whatever comes next.
        winkReturn.Stop();
        QuickPose = false;
        if (restRole == "peace") restRole = "neutral";
    }

    internal bool Carried => carry != null;

    internal int CarryFrame { get; private set; }

    private void StartCarry()
    {
        carry = null;
        carryTimer.Stop();
        // Reduced motion or a character without drag-release frames is carried in its current
        // pose.
        if (Reduced || Catalog.Everyday(Profile, "drag-release", Width) is not { } frames) return;
        carry = frames;
        CarryFrame = 0;
        image.RenderTransform = Transform.Identity; // the frames hold their own lean
        image.Source = frames[0];
        carryClock.Restart();
        carryTimer.Start();
    }

    private void TickCarry()
    {
        if (carry == null || !dragging) { carryTimer.Stop(); return; }
        // TickCarry stops after frame index 2, which holds for the rest of the drag.
        int index = Everyday.PickupIndex(carryClock.Elapsed.TotalSeconds);
        if (index != CarryFrame) { CarryFrame = index; image.Source = carry[index]; }
        if (index == 2) carryTimer.Stop();
    }

    internal bool Asleep => sleepFrames != null;
    internal int SleepFrame => sleepFrame;
    internal int Naps { get; private set; }
    internal double BreathScale => breath.ScaleY;
    internal double BreathCentre => breath.CenterY + Height / 2;
    internal bool Breathing => restTick.IsEnabled && !Asleep;

    /// <summary>Tests only: back-date the seated moment, so a drowse and its little breath can be inspected now.</summary>
    internal void RestedFor(double seconds)
    {
        restedSince = DateTime.UtcNow.AddSeconds(-seconds);
        TickRest();
    }

    /// <summary>Breathing while at rest, and falling asleep after a long enough rest for a character that sleeps.</summary>
    private void TickRest()
    {
        var shown = image.Source;
        bool held = Asleep ? ReferenceEquals(shown, sleepShown)
            : blinkFrames != null && (ReferenceEquals(shown, blinkBody) || Array.IndexOf(blinkFrames, shown) >= 0);
        if (!Resting || !held) { EndRest(reset: !Resting); return; }
        var now = DateTime.UtcNow;
        restedSince ??= now;
        if (Asleep)
        {
            int index = Everyday.SleepIndex(sleepClock.Elapsed.TotalSeconds);
            if (index != sleepFrame) image.Source = sleepShown = sleepFrames![sleepFrame = index];
            return;
        }
        // A character that sleeps falls asleep after 90 seconds of unbroken rest, but not
        // mid-blink or during the peace pose.
        if (BlinkStage == 0 && !QuickPose && Characters.Find(Profile.Name) is { } info && Everyday.Sleeps(info.Folder)
            && (now - restedSince.Value).TotalSeconds >= Everyday.SleepAfter && Catalog.Everyday(Profile, "sleep", Width) is { } frames)
        { FallAsleep(frames); return; }
        // A slow breath, anchored at the body's feet.
        breath.CenterY = Body.MaxY * Height - Height / 2;
        // The breath stretches the height by at most about .6 percent of Everyday.Breath's value.
        breath.ScaleY = 1 + Everyday.BreathRise * Everyday.Breath(breathClock.Elapsed.TotalSeconds);
    }

    private void FallAsleep(BitmapSource[] frames)
    {
        // The blink stops for the sleep, breath goes back to 1, and the awake picture fades out
        // over the first sleep frame.
        blinkTimer.Stop();
        BlinkStage = 0;
        breath.ScaleY = 1;
        fadeImage.Source = image.Source;
        fadeImage.RenderTransformOrigin = image.RenderTransformOrigin;
        fadeImage.RenderTransform = image.RenderTransform;
        sleepFrames = frames;
        sleepFrame = 0;
        image.RenderTransform = Transform.Identity;
        image.Source = sleepShown = frames[0];
        sleepClock.Restart();
        Naps++;
        fadeImage.BeginAnimation(OpacityProperty, new DoubleAnimation(1, 0, TimeSpan.FromSeconds(Everyday.SleepFade)));
    }

    internal void WakeEveryday()
    {
        // Any wake restarts the rested time; a sleeper also gets a fresh blink wait, and its pose
        // returns only if a sleep frame was still showing.
        restedSince = DateTime.UtcNow;
        if (!Asleep) return;
        bool showing = ReferenceEquals(image.Source, sleepShown);
        sleepFrames = null;
        sleepShown = null;
        nextBlink = DateTime.UtcNow.AddSeconds(PoseBlinks.NextWait(random));
        if (showing) ShowPose(pose);
    }

    /// <summary>
    /// Stops the breath timer; reset also forgets when the rest began. A sleeper wakes, and its
    /// pose comes back only if its sleep frame was still on show.
    /// </summary>
    private void EndRest(bool reset)
    {
        restTick.Stop();
        breath.ScaleY = 1;
        if (reset) restedSince = null;
        if (!Asleep) return;
        bool showing = ReferenceEquals(image.Source, sleepShown);
        sleepFrames = null;
        sleepShown = null;
        if (showing) ShowPose(pose);
    }

    public void StopAction()
    {
        // Only a running action is stopped; all action state is cleared and opacity restored, then
        // the companion rests on the desktop, or just faces its side when docked or fainted.
        if (!action.IsEnabled) return;
        action.Stop();
        landing = null;
        actionFrame = null;
        actionImage = null;
        actionOpacity = null;
        actionThen = null;
        summoning = false;
        keepMotion = false;
        image.Opacity = 1;
        Reaction = null;
        if (Dock == null && !Fainted)
        {
            Rest(Facing);
            UpdateMovement();
        }
        else Face(Facing);
        ApplyLean();
    }

    private void TickAction()
    {
        double elapsed = actionClock.Elapsed.TotalSeconds;
        // An action past its length, or one with neither frames nor images, ends here; the
        // callback runs after StopAction so it can start another action.
        if (elapsed >= actionLength || actionFrame == null && actionImage == null)
        {
            var then = actionThen;
            StopAction();
            then?.Invoke();
            return;
        }
        if (actionImage != null)
        {
            var (bitmap, drop) = actionImage(elapsed);
            image.Source = bitmap;
            // Each frame's drop moves the picture unless the motion keeps its own transform.
            if (!keepMotion) image.RenderTransform = new TranslateTransform(0, drop * Height);
        }
        else if (keepMotion)
        {
            // The transform belongs to the motion, so only the picture changes.
            string next = actionFrame(elapsed);
            // Only a drawn pose that differs from the current one replaces the picture; the
            // transform is left to the motion.
            if (next != pose && Catalog.HasPose(Profile, next)) image.Source = Catalog.Pose(Profile, pose = next, Width).Image;
        }
        else ShowPose(actionFrame(elapsed));
        if (actionOpacity != null) image.Opacity = actionOpacity(elapsed);
    }

    /// <summary>
    /// Linear between timeline points, e.g. p .2 gives .85 + .15 * .2 / .38 ≈ .929 and p .85 gives
    /// .97; past 1 it stays 1.
    /// </summary>
    internal static double CastOpacity(double p)
    {
        (double At, double Value)[] timeline = [(0, .85), (.38, 1), (.7, .94), (1, 1)];
        for (int i = 1; i < timeline.Length; i++)
            if (p <= timeline[i].At) return timeline[i - 1].Value + (timeline[i].Value - timeline[i - 1].Value) * (p - timeline[i - 1].At) / (timeline[i].At - timeline[i - 1].At);
        return 1;
    }

    /// <summary>
    /// A checked value turns the item checkable; a null click leaves it as a submenu holder.
    /// </summary>
    internal static MenuItem AddMenuItem(ItemsControl parent, string header, Action? click, bool enabled = true, bool? isChecked = null)
    {
        var item = new MenuItem { Header = header, IsEnabled = enabled };
        if (isChecked.HasValue) { item.IsCheckable = true; item.IsChecked = isChecked.Value; }
        if (click != null) item.Click += (_, _) => click();
        parent.Items.Add(item);
        return item;
    }

    /// <summary>
    /// A layer that draws the boosters through its owner during its own render.
    /// </summary>
    private sealed class BoosterLayer : FrameworkElement
    {
        public CompanionWindow? Owner;
        protected override void OnRender(DrawingContext dc) =>
            Owner?.DrawBoosters(dc, ActualWidth, ActualHeight);
    }

    // The focusable element that stands for the companion to the keyboard and screen readers.
    private sealed class CompanionFace : Grid
    {
        internal readonly CompanionWindow Owner;
        public CompanionFace(CompanionWindow owner)
        {
            Owner = owner;
            Focusable = true;
            FocusVisualStyle = null;
        }
        protected override AutomationPeer OnCreateAutomationPeer() => new Peer(this);
    }

    /// <summary>
    /// Exposes the companion to automation as a button named after its profile, with its status
    /// text as item status and the health bar as its only child while shown.
    /// </summary>
    private sealed class Peer(CompanionFace element) : FrameworkElementAutomationPeer(element), IInvokeProvider
    {
        protected override string GetClassNameCore() => "Companion";
        protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Button;
        protected override string GetNameCore() => element.Owner.Profile.Name;
        protected override string GetHelpTextCore() =>
            "Press Enter or click for its shortcuts. Tab moves to the next companion. The menu key or a " +
            "right-click opens its menu. Drag it or use the arrow keys to move it (Shift for a single step). " +
            "Drop files on it to copy or move them to a saved folder.";
        protected override string GetItemStatusCore() => element.Owner.Status;
        protected override bool IsContentElementCore() => true;
        protected override bool IsControlElementCore() => true;
        protected override List<AutomationPeer>? GetChildrenCore() =>
            element.Owner.health.Visibility == Visibility.Visible
                && UIElementAutomationPeer.CreatePeerForElement(element.Owner.health) is { } healthPeer
                ? [healthPeer] : null;
        public override object? GetPattern(PatternInterface pattern) =>
            pattern == PatternInterface.Invoke ? this : base.GetPattern(pattern);
        /// <summary>
        /// Refuses when disabled; the toggle is posted to the dispatcher, so Invoke returns before
        /// the launcher opens.
        /// </summary>
        void IInvokeProvider.Invoke()
        {
            if (!IsEnabled()) throw new ElementNotEnabledException();
            // The same toggle the keyboard reaches, so the launcher opens rather than this going unanswered.
            element.Owner.Dispatcher.BeginInvoke(new Action(() => element.Owner.ToggleLauncher(keyboard: true)));
        }
    }
}
