/*
 * Builds the reminders window in code, along with small formatting and button helpers. The window
 * reads reminders and occurrences from app.Reminders. It rebuilds its rows when Store.Changed
 * fires and again when activated, after a reload. Each row's Tag holds a reminder id, which
 * Selected looks up again in the current store data. Pause, Resume and Delete call the store and
 * then app.CheckReminders, so the active notice is re-evaluated at once. New and Edit hand off to
 * app.ShowReminderEditor. Store errors appear in the status line.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using WpfButton = System.Windows.Controls.Button;
using WpfOrientation = System.Windows.Controls.Orientation;

namespace CompanionDock;

/// Controls and labels shared by the reminder window, editor and notification.
internal static class ReminderUi
{
    public static readonly Brush Warning = new SolidColorBrush(System.Windows.Media.Color.FromRgb(176, 82, 0));
    /// <summary>
    /// Pairs of a stored id and its display name.
    /// </summary>
    public static readonly (string Id, string Name)[] Animations =
    {
        ("dance", "Dance 01"), ("dj", "DJ Mode")
    };

    /// <summary>
    /// The name becomes the UI Automation name, so screen readers announce the purpose instead of
    /// the access-key text such as "_New…".
    /// </summary>
    public static WpfButton Button(string text, string name, double minWidth = 96)
    {
        var button = new WpfButton
        {
            Content = text, Padding = new Thickness(12, 5, 12, 5),
            Margin = new Thickness(0, 0, 8, 0), MinWidth = minWidth
        };
        AutomationProperties.SetName(button, name);
        return button;
    }

    /// <summary>
    /// The instant is converted into the given zone before formatting, so the clock time shown
    /// belongs to that zone; the default "g" gives short date plus short time in the current
    /// culture.
    /// </summary>
    public static string Format(DateTimeOffset instant, TimeZoneInfo zone, string pattern = "g") =>
        TimeZoneInfo.ConvertTime(instant, zone).ToString(pattern, System.Globalization.CultureInfo.CurrentCulture);

    /// Standard time unless that exact instant is in daylight time.
    public static string ZoneName(DateTimeOffset instant, TimeZoneInfo zone) =>
        zone.IsDaylightSavingTime(instant) ? zone.DaylightName : zone.StandardName;

    /// <summary>
    /// Any rule other than Daily or Weekly is shown as "Once".
    /// </summary>
    public static string RepeatTitle(ReminderRepeat rule) => rule switch
    {
        ReminderRepeat.Daily => "Daily",
        ReminderRepeat.Weekly => "Weekly",
        _ => "Once"
    };

    /// <summary>
    /// Days are 1-based indexes into AbbreviatedDayNames, which starts with Sunday, so values must
    /// lie in 1 to 7; for example {2, 1} sorts to "Sun Mon" in an English culture.
    /// </summary>
    public static string Days(IEnumerable<int> days) =>
        string.Join(" ", days.OrderBy(d => d).Select(d =>
            System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.AbbreviatedDayNames[d - 1]));
}

/// The reminders screen: full window with New, Edit, Pause, Resume and Delete.
public sealed class ReminderListWindow : Window
{
    private readonly App app;
    private readonly ListBox list = new() { MinHeight = 220 };
    /// <summary>
    /// Kept as a field because UpdatePause relabels and enables it.
    /// </summary>
    private readonly WpfButton pause = ReminderUi.Button("_Pause", "Pause or resume selected reminder");
    private readonly TextBlock status = new()
    {
        Foreground = Brushes.DimGray, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0)
    };
    private ReminderStore Store => app.Reminders;

    public ReminderListWindow(App app)
    {
        this.app = app;
        Title = "Companion Dock Reminders";
        Width = 480; Height = 600; MinWidth = 400; MinHeight = 480;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Topmost = true;
        RememberedSize.Attach(this, app, "reminders");
        var root = new DockPanel { Margin = new Thickness(20) };
        Content = root;
        var header = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);
        header.Children.Add(new TextBlock { Text = "Reminders", FontSize = 25, FontWeight = FontWeights.Bold });
        header.Children.Add(new TextBlock { Text = "Stay on track with your companion", Foreground = Brushes.DimGray });
        // The status line and button row are docked to the bottom before the list is added, so the
        // list, added last, fills the remaining space.
        DockPanel.SetDock(status, Dock.Bottom);
        root.Children.Add(status);
        var row = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
        DockPanel.SetDock(row, Dock.Bottom);
        root.Children.Add(row);
        var add = ReminderUi.Button("_New…", "New reminder");
        var edit = ReminderUi.Button("_Edit…", "Edit selected reminder");
        var delete = ReminderUi.Button("_Delete…", "Delete selected reminder");
        foreach (var button in new[] { add, edit, pause, delete }) row.Children.Add(button);
        AutomationProperties.SetName(list, "Saved reminders");
        root.Children.Add(list);
        add.Click += (_, _) => app.ShowReminderEditor(null);
        // Edit, double-click and Enter all open the editor, and only when a reminder is selected.
        edit.Click += (_, _) => { if (Selected != null) app.ShowReminderEditor(Selected); };
        list.MouseDoubleClick += (_, _) => { if (Selected != null) app.ShowReminderEditor(Selected); };
        list.KeyDown += (_, e) =>
        {
            if (e.Key == System.Windows.Input.Key.Enter && Selected != null)
            {
                app.ShowReminderEditor(Selected);
                e.Handled = true;
            }
        };
        list.SelectionChanged += (_, _) => UpdatePause();
        pause.Click += (_, _) =>
        {
            var reminder = Selected;
            if (reminder == null) return;
            // Toggles from the reminder's current Paused value, then asks the app to re-check so a
            // notice is dropped or shown without waiting for the timer.
            try { Store.Pause(reminder.Id, !reminder.Paused); app.CheckReminders(); }
            catch (ReminderException ex) { status.Text = ex.Message; }
        };
        delete.Click += (_, _) =>
        {
            var reminder = Selected;
            if (reminder == null) return;
            // Cancel is the default button, so pressing Enter in the dialog does not delete.
            if (MessageBox.Show(this, "This removes the reminder and its pending occurrences.",
                    $"Delete {reminder.Name}?", MessageBoxButton.OKCancel, MessageBoxImage.Warning,
                    MessageBoxResult.Cancel) != MessageBoxResult.OK) return;
            try { Store.Delete(reminder.Id); app.CheckReminders(); }
            catch (ReminderException ex) { status.Text = ex.Message; }
        };
        Store.Changed += Refresh;
        // Unsubscribing on Closed stops the store from refreshing a window that has been closed.
        Closed += (_, _) => Store.Changed -= Refresh;
        Activated += (_, _) =>
        {
            // Reload errors are ignored here; Refresh still runs with whatever data the store now
            // holds.
            try { Store.Reload(); } catch (ReminderException) { }
            Refresh();
        };
        Refresh();
    }

    /// <summary>
    /// Resolved against current store data, so a reminder removed since the rows were built gives
    /// null.
    /// </summary>
    private Reminder? Selected => (list.SelectedItem as ListBoxItem)?.Tag is string id
        ? Store.File.Reminders.FirstOrDefault(r => r.Id == id) : null;

    private void UpdatePause()
    {
        var selected = Selected;
        pause.Content = selected?.Paused == true ? "_Resume" : "_Pause";
        pause.IsEnabled = selected != null;
    }

    public void Refresh()
    {
        // The selected id is saved before the rows are cleared, so the same reminder can be
        // selected again after the rebuild.
        var keep = (list.SelectedItem as ListBoxItem)?.Tag as string;
        list.Items.Clear();
        var zone = Store.Zone;
        foreach (var r in Store.File.Reminders)
        {
            // Only completions with the reminder's current ScheduleId count, so an edited Once
            // reminder is not shown as completed because of an older schedule.
            var anyDone = Store.File.Occurrences.Any(o =>
                o.Reminder.Id == r.Id && o.Reminder.ScheduleId == r.ScheduleId && o.CompletedAt.HasValue);
            var current = Store.File.Occurrences
                .Where(o => o.Reminder.Id == r.Id && !o.CompletedAt.HasValue)
                .FirstOrDefault();
            var finished = r.RepeatRule == ReminderRepeat.Once && anyDone;
            // Precedence is Paused, Snoozed, Waiting for Done, Completed, then repeat and time. A
            // paused reminder with a snoozed occurrence shows "Paused". If Time.Instant yields
            // null, the text ends with "Once · ".
            var state = r.Paused ? "Paused"
                : current?.SnoozedUntil is { } wake ? $"Snoozed until {ReminderUi.Format(wake, zone)}"
                : current != null ? "Waiting for Done"
                : finished ? "Completed"
                : $"{ReminderUi.RepeatTitle(r.RepeatRule)} · {(r.Time.Instant(zone) is { } at ? ReminderUi.Format(at, zone) : "")}";
            // Added after every state, so a paused weekly reminder reads like "Paused · Mon Wed".
            if (r.RepeatRule == ReminderRepeat.Weekly) state += $" · {ReminderUi.Days(r.Weekdays)}";
            var icon = r.Paused ? "⏸" : finished ? "✓" : "⏰";
            var row = new DockPanel { Margin = new Thickness(4, 6, 4, 6) };
            var mark = new TextBlock
            {
                Text = icon, FontSize = 22, Width = 34, VerticalAlignment = VerticalAlignment.Center,
                Foreground = r.Paused ? Brushes.Gray : finished ? Brushes.SeaGreen : Brushes.DarkGoldenrod
            };
            DockPanel.SetDock(mark, Dock.Left);
            row.Children.Add(mark);
            var words = new StackPanel();
            words.Children.Add(new TextBlock { Text = r.Name, FontSize = 16, FontWeight = FontWeights.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis });
            words.Children.Add(new TextBlock { Text = state, Foreground = Brushes.DimGray,
                TextTrimming = TextTrimming.CharacterEllipsis });
            row.Children.Add(words);
            var item = new ListBoxItem { Content = row, Tag = r.Id, ToolTip = r.Message };
            AutomationProperties.SetName(item, $"{r.Name}, {state}");
            AutomationProperties.SetHelpText(item, r.Message);
            list.Items.Add(item);
            if (r.Id == keep) list.SelectedItem = item;
        }
        // Falls back to the first row when the previous selection is gone.
        if (list.SelectedItem == null && list.Items.Count > 0) list.SelectedIndex = 0;
        // A store failure message takes priority over the empty-list hint and the time-zone note.
        status.Text = Store.Failure
            ?? (list.Items.Count == 0 ? "No reminders yet. Add one with your own message."
                : $"Local time: {TimeZoneInfo.Local.DisplayName}. Companion Dock checks reminders while open.");
        // Called again because clearing and reselecting rows can leave the pause label stale.
        UpdatePause();
    }
}
