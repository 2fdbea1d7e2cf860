/*
 * Builds a borderless, transparent, topmost reminder window that stays unfocused when shown: a
 * rounded dark panel with title, read-only message, an optional shortcut button, a snooze list, a
 * done button and a status line, with a triangular tail beneath it. The owner calls Display to
 * fill the panel or switch it to preview, then PlaceAbove to centre it over the companion, since
 * placement measures the filled content. Button clicks go only to the OnAction, OnDone and
 * OnSnooze callbacks. The width is read from the app's saved sizes at construction and written
 * back by FinishWidth after the right-edge grip is dragged.
 */
using System.Text.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using Clipboard = System.Windows.Clipboard;
using Frame = System.Windows.Controls.Frame;
using MessageBox = System.Windows.MessageBox;
using Orientation = System.Windows.Controls.Orientation;
using Shapes = System.Windows.Shapes;
using UserControl = System.Windows.Controls.UserControl;

namespace CompanionDock;

public sealed class ReminderBubbleWindow : Window
{
    readonly TextBlock title, status;
    readonly TextBox message;
    readonly Button open, done;
    readonly ComboBox snooze;
    readonly Shapes.Polygon tail;
    /// <summary>
    /// Owner-set callbacks; while one is null its button click does nothing.
    /// </summary>
    public Action? OnDone, OnAction;
    /// <summary>
    /// Receives the chosen snooze length in seconds: 300, 900 or 3600.
    /// </summary>
    public Action<double>? OnSnooze;
    public bool IsPreview { get; private set; }
    const double MinimumWidth = 390;
    const string SizeKey = "reminderBubble";

    /// <summary>
    /// Clamps to 390 up to the work-area width minus 16. On a 1920-wide area the cap is 1904, and
    /// on an area narrower than 406 Math.Max keeps the cap at 390. UpdateLayout runs first so the
    /// stored ActualWidth and ActualHeight reflect the new width and the re-wrapped height.
    /// </summary>
    internal void FinishWidth(double width)
    {
        Width = Math.Clamp(width, MinimumWidth, Math.Max(MinimumWidth, SystemParameters.WorkArea.Width - 16));
        UpdateLayout();
        if (Application.Current is App app) RememberedSize.Remember(app, SizeKey, ActualWidth, ActualHeight);
    }

    public ReminderBubbleWindow()
    {
        title = new() { FontSize = 15, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap, Margin = new(0, 0, 0, 8) };
        message = new() { IsReadOnly = true, TextWrapping = TextWrapping.Wrap, FontSize = 17, Foreground = Brushes.White, Background = Brushes.Transparent, BorderThickness = new(0), MaxHeight = 200, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // Starts with an empty label; Display sets the text.
        open = ReminderUi.Button("", "Open saved shortcut", 96);
        done = ReminderUi.Button("_Done", "Done", 96);
        snooze = new() { MinWidth = 150, Margin = new(0, 0, 8, 0) };
        status = new() { FontSize = 11, Foreground = new SolidColorBrush(Color.FromRgb(255, 176, 64)), TextWrapping = TextWrapping.Wrap, Margin = new(0, 6, 0, 0) };
        // WPF requires WindowStyle.None when AllowsTransparency is true.
        Title = "Companion Dock Reminder"; WindowStyle = WindowStyle.None; AllowsTransparency = true; Background = Brushes.Transparent;
        // NoResize disables frame resizing, so the grip below is the only way to change width;
        // height follows content.
        Topmost = true; ShowInTaskbar = false; ShowActivated = false; ResizeMode = ResizeMode.NoResize; Width = MinimumWidth; SizeToContent = SizeToContent.Height;
        // Only the width of the fitted size is used; the height stays content-driven.
        if (Application.Current is App app && WindowSizing.Read(app.State.WindowSizes.GetValueOrDefault(SizeKey)) is { } saved)
            Width = WindowSizing.Fit(saved, (MinimumWidth, 0), (MinimumWidth, 0), (SystemParameters.WorkArea.Width, SystemParameters.WorkArea.Height)).Item1;
        var border = new Border { Background = new SolidColorBrush(Color.FromArgb(242, 6, 11, 31)), CornerRadius = new(14), BorderBrush = new SolidColorBrush(Color.FromRgb(70, 190, 255)), BorderThickness = new(1.5), Padding = new(18, 16, 18, 12) };
        // Triangle 34 wide and 14 tall, filled like the panel. The -1 top margin pulls it onto the
        // border's lower edge.
        tail = new Shapes.Polygon { Points = [new(0, 0), new(17, 14), new(34, 0)], Fill = new SolidColorBrush(Color.FromArgb(242, 6, 11, 31)), Margin = new(45, -1, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
        var content = new StackPanel();
        content.Children.Add(border);
        content.Children.Add(tail);
        // A 10-unit strip on the right edge, painted at alpha 1 so it is nearly invisible but
        // still takes mouse input. The 14 bottom margin keeps it off the tail row.
        var grip = new Border {
            Width = 10,
            Background = new SolidColorBrush(Color.FromArgb(1, 0, 0, 0)),
            Cursor = Cursors.SizeWE,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 0, 0, 14)
        };
        // Shared by the three grip handlers. fromRight keeps the pointer's offset from the edge:
        // pressing at X 385 on a 390 width gives 5, and moving to X 495 makes the width 500.
        double fromRight = 0, startWidth = 0;
        // Capture keeps MouseMove arriving after the pointer leaves the strip.
        grip.MouseLeftButtonDown += (_, e) => { fromRight = ActualWidth - e.GetPosition(this).X; startWidth = ActualWidth; grip.CaptureMouse(); e.Handled = true; };
        grip.MouseMove += (_, e) => { if (grip.IsMouseCaptured) Width = Math.Clamp(e.GetPosition(this).X + fromRight, MinimumWidth, Math.Max(MinimumWidth, SystemParameters.WorkArea.Width - 16)); };
        grip.MouseLeftButtonUp += (_, e) => {
            if (!grip.IsMouseCaptured) return;
            grip.ReleaseMouseCapture(); e.Handled = true;
            // A click with no real drag changes the width by at most 0.5, so nothing is saved.
            if (Math.Abs(ActualWidth - startWidth) <= 0.5) return;
            FinishWidth(ActualWidth);
        };
        var root = new Grid();
        root.Children.Add(content);
        root.Children.Add(grip);
        Content = root;
        var stack = new StackPanel(); border.Child = stack;
        stack.Children.Add(title);
        AutomationProperties.SetName(message, "Reminder message");
        stack.Children.Add(message);
        open.Margin = new(0, 10, 0, 0); open.HorizontalAlignment = HorizontalAlignment.Stretch;
        stack.Children.Add(open);
        var buttonRow = new DockPanel { Margin = new(0, 10, 0, 0) };
        // The zero-second first entry serves as the prompt, not a choice.
        foreach (var (label, seconds) in new[] { ("Snooze…", 0.0), ("5 minutes", 300.0), ("15 minutes", 900.0), ("1 hour", 3600.0) })
            snooze.Items.Add(new ComboBoxItem { Content = label, Tag = seconds });
        snooze.SelectedIndex = 0;
        AutomationProperties.SetName(snooze, "Snooze reminder");
        DockPanel.SetDock(snooze, Dock.Left); buttonRow.Children.Add(snooze);
        done.Margin = new(0);
        buttonRow.Children.Add(done);
        stack.Children.Add(buttonRow); stack.Children.Add(status);
        open.Click += (_, _) => OnAction?.Invoke();
        done.Click += (_, _) => OnDone?.Invoke();
        snooze.SelectionChanged += (_, _) => {
            if (snooze.SelectedItem is ComboBoxItem item && item.Tag is double seconds && seconds > 0) {
                // Resetting first lets the same length be picked again. The nested
                // SelectionChanged sees a zero Tag and does nothing.
                snooze.SelectedIndex = 0;
                OnSnooze?.Invoke(seconds);
            }
        };
    }
    /// <summary>
    /// Also resets the snooze list and scrolls the message to the top on every call.
    /// </summary>
    public void Display(Reminder r, bool preview)
    {
        IsPreview = preview;
        title.Text = (preview ? "Preview · " : "") + r.Name;
        message.Text = r.Message;
        message.ScrollToHome();
        open.Content = "Open " + (r.ActionLabel ?? "saved shortcut");
        // Without an ActionId the button is hidden, whatever the label.
        open.Visibility = r.ActionId == null ? Visibility.Collapsed : Visibility.Visible;
        open.IsEnabled = !preview;
        snooze.Visibility = preview ? Visibility.Collapsed : Visibility.Visible;
        snooze.SelectedIndex = 0;
        done.Content = preview ? "Close _Preview" : "_Done";
        AutomationProperties.SetName(done, preview ? "Close preview" : "Done");
        status.Text = preview ? "Nothing saved or scheduled." : "";
    }
    public void ShowStatus(string text) => status.Text = text;
    /// <summary>
    /// Returns without announcing when no automation peer is created. The text reads like
    /// "Reminder: Name. Message".
    /// </summary>
    public void Announce(Reminder r)
    {
        if (UIElementAutomationPeer.CreatePeerForElement(this) is { } peer)
            peer.RaiseNotificationEvent(AutomationNotificationKind.Other, AutomationNotificationProcessing.ImportantMostRecent,
                "Reminder: " + r.Name + ". " + r.Message, "CompanionDockReminder");
    }
    public void PlaceAbove(Rect companion, Rect work)
    {
        // Forces layout so ActualHeight covers the current content; Width is used when nothing has
        // rendered yet.
        UpdateLayout();
        var w = ActualWidth > 0 ? ActualWidth : Width; var h = ActualHeight;
        // Centres over the companion inside the work area with an 8 margin; a window wider than
        // the area pins to the left margin.
        Left = Math.Clamp(companion.Left + companion.Width / 2 - w / 2, work.Left + 8, Math.Max(work.Left + 8, work.Right - 8 - w));
        Top = Math.Clamp(companion.Top - 10 - h, work.Top + 8, Math.Max(work.Top + 8, work.Bottom - 8 - h));
        // Points the tail at the companion's centre, minus half the tail's width, held between 14
        // and w-48. A centre at 1100 with Left 900 gives 183.
        tail.Margin = new(Math.Clamp(companion.Left + companion.Width / 2 - Left - 17, 14, Math.Max(14, w - 48)), -1, 0, 0);
    }
}
