/*
 * Shows a borderless, transparent, always-on-top window over a rectangle around the companion that
 * invites file drops. Around computes that rectangle. The constructor wires the drag events so
 * that every DragEnter and DragOver re-checks the payload, updates the highlight and restarts a
 * ten-second idle timer. Finish closes the window when the drag leaves, a drop lands or the timer
 * runs out. Hover state is mirrored to the owning CompanionWindow through SetFileDragHover, and
 * dropped paths go to the callback supplied by the caller.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using DragDrop = System.Windows.DragDrop;
using DragDropEffects = System.Windows.DragDropEffects;
using DragEventArgs = System.Windows.DragEventArgs;
using Point = System.Windows.Point;
using Size = System.Windows.Size;

namespace CompanionDock;

/// <summary>A small invitation around the companion that accepts dropped files.</summary>
internal sealed class DropSurfaceWindow : Window
{
    /// <summary>
    /// Margin, in device-independent units, that Around adds on every side of the companion's
    /// rectangle.
    /// </summary>
    public const double Reach = 48;

    /// <summary>
    /// Freezing makes each brush read-only, so the static instances can be shared by every window
    /// of this type.
    /// </summary>
    private static Brush Frozen(Brush b) { b.Freeze(); return b; }

    private static readonly Brush Fill =
        Frozen(new SolidColorBrush(Color.FromArgb(18, 0, 200, 230)));

    private static readonly Brush HoverFill =
        Frozen(new SolidColorBrush(Color.FromArgb(46, 0, 200, 230)));

    private static readonly Brush Edge =
        Frozen(new SolidColorBrush(Color.FromArgb(166, 0, 255, 255)));

    private static readonly Brush HoverEdge =
        Frozen(new SolidColorBrush(Color.FromRgb(0, 255, 255)));

    private readonly CompanionWindow owner;
    private readonly Action<string[]> drop;
    private readonly System.Windows.Controls.Border frame = new()
    {
        CornerRadius = new CornerRadius(18),
        Margin = new Thickness(2)
    };
    /// <summary>
    /// Closes the surface after ten seconds without drag activity; Update restarts it on every
    /// DragEnter and DragOver.
    /// </summary>
    private readonly DispatcherTimer idle = new() { Interval = TimeSpan.FromSeconds(10) };
    public bool Hovering { get; private set; }

    public DropSurfaceWindow(CompanionWindow owner, Rect area, Action<string[]> drop)
    {
        this.owner = owner;
        this.drop = drop;
        Title = "Companion Dock File Drop Area";
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        ShowInTaskbar = false;
        ShowActivated = false;
        ResizeMode = ResizeMode.NoResize;
        AllowDrop = true;
        Left = area.Left;
        Top = area.Top;
        Width = area.Width;
        Height = area.Height;

        var label = new System.Windows.Controls.Border
        {
            Background = Frozen(new SolidColorBrush(Color.FromArgb(245, 10, 41, 61))),
            CornerRadius = new CornerRadius(7),
            Padding = new Thickness(8, 3, 8, 4),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Top,
            Margin = new Thickness(0, 9, 0, 0),
            Child = new System.Windows.Controls.TextBlock
            {
                Text = "Drop files here",
                Foreground = Brushes.White,
                FontSize = 14,
                FontWeight = FontWeights.SemiBold
            }
        };
        Content = new System.Windows.Controls.Grid { Children = { frame, label } };
        AutomationProperties.SetName(this, "Drop files here");
        // Sets the resting look without telling the owner, since no drag has been recognised yet.
        SetHover(false, false);
        SourceInitialized += (_, _) =>
        {
            Native.NoActivate(this);
            Native.RaiseTopmost(this);
        };
        DragEnter += (_, e) => Update(e);
        DragOver += (_, e) => Update(e);
        DragLeave += (_, e) =>
        {
            // The window closes only when CompanionWindow.Within reports the drag is no longer
            // inside it; leave events raised while still inside are ignored.
            if (!CompanionWindow.Within(this, e))
                Finish();
        };
        Drop += (_, e) =>
        {
            // Paths are read before Finish closes the window; the callback runs afterwards and
            // only for a non-null result.
            var sources = CompanionWindow.DroppedFiles(e);
            e.Handled = true;
            Finish();
            if (sources is not null)
                drop(sources);
        };
        idle.Tick += (_, _) => Finish();
        Loaded += (_, _) => idle.Start();
        // Covers closes that bypass Finish, so the owner never stays in the hover state.
        Closed += (_, _) =>
        {
            idle.Stop();
            owner.SetFileDragHover(false);
        };
    }

    /// <summary>
    /// Grows the companion rectangle by Reach on each side, then clips it to the screen; a 100×100
    /// companion at (200, 200) that is fully on screen becomes 196×196 at (152, 152).
    /// </summary>
    public static Rect Around(Rect companion, Rect screen)
    {
        var rect = companion;
        rect.Inflate(Reach, Reach);
        rect.Intersect(screen);
        return rect;
    }

    private void Update(DragEventArgs e)
    {
        var sources = CompanionWindow.DroppedFiles(e);
        // Only a non-empty file list is accepted; anything else reports no allowed effect and
        // shows the resting look.
        bool valid = sources is { Length: > 0 };
        e.Effects = valid ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
        SetHover(valid);
        // Stop followed by Start resets the ten-second countdown.
        idle.Stop();
        idle.Start();
    }

    /// <summary>
    /// Hover swaps to the brighter brushes and thickens the border from 2 to 3.
    /// </summary>
    private void SetHover(bool value, bool tellOwner = true)
    {
        Hovering = value;
        frame.Background = value ? HoverFill : Fill;
        frame.BorderBrush = value ? HoverEdge : Edge;
        frame.BorderThickness = new Thickness(value ? 3 : 2);
        if (tellOwner)
            owner.SetFileDragHover(value);
    }

    private void Finish()
    {
        // Drop, DragLeave and the idle timer can all reach this method; the IsLoaded check keeps
        // it from closing a window that isn't loaded.
        if (!IsLoaded) return;
        idle.Stop();
        owner.SetFileDragHover(false);
        Close();
    }
}
