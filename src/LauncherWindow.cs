/*
 * Builds a companion's launcher in code: a borderless card beside the companion with its name and
 * setup in the header, emblem buttons for shrink or expand, Clipboard, Reminders, Settings and ×,
 * one page of shortcut buttons laid out by the LauncherGrid, and a footer to page, switch setups
 * and edit. Positions come from the companion's LauncherAssignmentStore, kept in the standard grid;
 * a smaller or larger launcher shows compact cells by their own place and flows the wide ones in
 * order, so resizing never moves an assignment. A button opens its shortcut through the
 * ShortcutStore, lets the companion react and closes the launcher. The window is 12 units larger
 * than the card on every side for its shadow and resize edges.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Border = System.Windows.Controls.Border;
using Button = System.Windows.Controls.Button;
using Canvas = System.Windows.Controls.Canvas;
using ContextMenu = System.Windows.Controls.ContextMenu;
using ControlTemplate = System.Windows.Controls.ControlTemplate;
using Cursors = System.Windows.Input.Cursors;
using DragDropEffects = System.Windows.DragDropEffects;
using ItemCollection = System.Windows.Controls.ItemCollection;
using MenuItem = System.Windows.Controls.MenuItem;
using MessageBox = System.Windows.MessageBox;
using TextBlock = System.Windows.Controls.TextBlock;

namespace CompanionDock;

public sealed class LauncherWindow : Window
{
    /// <summary>Room around the card for its shadow; the resize edges lie in it.</summary>
    private const double Edge = 12;

    /// <summary>
    /// When on, the launcher closes as soon as it loses activation. Self tests turn it off so it
    /// stays open while they look at it. Opening a shortcut closes it either way.
    /// </summary>
    public static bool AutoClose { get; set; } = true;

    public static Color Card { get; } = Color.FromRgb(0x23, 0x28, 0x38);
    public static Color Accent { get; } = Color.FromRgb(0x7B, 0x8C, 0xFF);
    public static Color Highlight { get; } = Color.FromRgb(0xFF, 0xD3, 0x6E);

    /// <summary>Each channel moves the share <paramref name="amount"/> from one colour to the other.</summary>
    public static Color Blend(Color from, Color to, double amount)
    {
        byte Mix(byte a, byte b) => (byte)Math.Round(a + (b - a) * Math.Clamp(amount, 0, 1));
        return Color.FromArgb(Mix(from.A, to.A), Mix(from.R, to.R), Mix(from.G, to.G), Mix(from.B, to.B));
    }

    public static Color Alpha(Color color, double opacity) => Color.FromArgb((byte)Math.Round(255 * Math.Clamp(opacity, 0, 1)), color.R, color.G, color.B);

    /// <summary>The working area of the companion's monitor, from pixels to window units.</summary>
    public static Box WorkArea(CompanionWindow companion)
    {
        var area = System.Windows.Forms.Screen.FromHandle(new WindowInteropHelper(companion).Handle).WorkingArea;
        var dpi = VisualTreeHelper.GetDpi(companion);
        return new Box(area.X / dpi.DpiScaleX, area.Y / dpi.DpiScaleY, area.Width / dpi.DpiScaleX, area.Height / dpi.DpiScaleY);
    }

    private readonly App app;
    private readonly ShortcutStore store;
    private readonly LauncherAssignmentStore positions;
    private readonly Canvas surface = new();
    private readonly Border card = new()
    {
        Background = new SolidColorBrush(Blend(Card, Colors.Black, 0.25)), CornerRadius = new CornerRadius(18),
        BorderBrush = new SolidColorBrush(Alpha(Accent, 0.5)), BorderThickness = new Thickness(1),
        Effect = new DropShadowEffect { BlurRadius = 12, ShadowDepth = 2, Opacity = 0.5 }
    };
    private readonly TextBlock title = new() { Foreground = Brushes.White, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
    private readonly TextBlock pageText = new() { Foreground = Brushes.White, TextAlignment = TextAlignment.Center };
    private readonly Button previous, next, setups, edit, reminders, settings;
    private int page;
    /// <summary>Set while a message or prompt is up, so losing activation to it doesn't close the launcher.</summary>
    private bool asking;
    private Point? pressAt;

    public CompanionWindow Companion { get; }
    public LauncherGrid Grid { get; private set; }
    public bool Dismissed { get; private set; }
    /// <summary>Run after Escape closes the launcher; a keyboard opening hands focus back this way.</summary>
    public Action? AfterEscape { get; set; }
    /// <summary>The buttons of the page shown, in grid order: compact cells row by row, then wide ones.</summary>
    public List<ShortcutButton> Buttons { get; } = [];
    public Button CompactButton { get; }
    public Button ClipboardButton { get; }
    public Button CloseButton { get; }
    public IReadOnlyList<Button> HeaderButtons { get; }

    public string Heading => Companion.Profile.Name + (positions.Value.SetupName is { Length: > 0 } setup ? " · " + setup : "");
    /// <summary>A one-column launcher is too narrow for the name, so only its emblems show.</summary>
    public bool TitleShown => Grid.Columns > 1;
    private bool Compact => Grid.Columns == 1 && Grid.Rows == 1;
    private LauncherGrid StoredGrid => new(positions.Value.Columns, positions.Value.Rows, Grid.Scale);

    public LauncherWindow(App app, CompanionWindow companion)
    {
        this.app = app;
        Companion = companion;
        store = app.ShortcutsFor(companion);
        var scale = app.State.LauncherScale;
        positions = app.PositionsFor(companion.Profile.Name, LauncherGrid.Standard(scale));
        // The companion's own size first, then the size launchers shared before, then the standard grid.
        var profile = companion.Profile;
        var size = profile is { LauncherWidth: { } width, LauncherHeight: { } height } ? (width, height)
            : app.State is { LauncherWidth: { } sharedWidth, LauncherHeight: { } sharedHeight } ? (sharedWidth, sharedHeight)
            : LauncherGrid.Standard(scale).Size;
        Grid = LauncherGrid.Fitting(size, scale);
        WindowStyle = WindowStyle.None; AllowsTransparency = true; Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize; ShowInTaskbar = false; Topmost = true;
        Width = Grid.Size.Width + 2 * Edge; Height = Grid.Size.Height + 2 * Edge;
        Content = surface;
        surface.Children.Add(card);
        surface.Children.Add(title);
        surface.Children.Add(pageText);
        KeyboardNavigation.SetTabNavigation(surface, KeyboardNavigationMode.Cycle);

        CompactButton = Emblem("", "", ToggleCompact);
        ClipboardButton = Emblem(Art("clipboard"), "Clipboard", () => { app.ButtonEffect(Companion, OnScreen(ClipboardButton!)); app.ShowClipboard(Companion); });
        reminders = Emblem(Art("bell"), "Reminders", () => app.ShowReminderList(Companion));
        settings = Emblem(Art("gear"), "Settings", () => app.ShowSettings(Companion));
        CloseButton = Emblem("×", "Close shortcuts", Dismiss);
        HeaderButtons = [CompactButton, ClipboardButton, reminders, settings, CloseButton];
        previous = Emblem("‹", "Previous page", () => ChangePage(page - 1));
        next = Emblem("›", "Next page", () => ChangePage(page + 1));
        // Holding a dragged shortcut over a page button turns the page.
        previous.AllowDrop = next.AllowDrop = true;
        previous.DragEnter += (_, _) => ChangePage(page - 1);
        next.DragEnter += (_, _) => ChangePage(page + 1);
        setups = Emblem("Setups…", "Shortcut setups", () =>
        {
            var menu = SetupsMenu();
            menu.PlacementTarget = setups;
            menu.IsOpen = true;
        });
        edit = Emblem("Edit…", "Edit shortcuts", () => app.ShowShortcutEditor(Companion));
        foreach (var (left, top, horizontal) in new[] { (true, false, true), (false, false, true), (false, true, false), (false, false, false) })
            surface.Children.Add(ResizeEdge(left, top, horizontal));

        PreviewKeyDown += (_, e) =>
        {
            if (e.Key != Key.Escape) return;
            e.Handled = true;
            Dismiss();
            AfterEscape?.Invoke();
        };
        Deactivated += (_, _) => { if (AutoClose && !asking && !Dismissed) Dismiss(); };
        store.Changed += Build;
        Closed += (_, _) => { Dismissed = true; store.Changed -= Build; };
        Build();
    }

    /// <summary>Pages count until the last one holding an active shortcut, as this grid shows them.</summary>
    public int PageCount
    {
        get
        {
            var items = store.Shortcuts;
            int columns = Math.Max(1, positions.Value.Columns);
            // A wide slot's running number over the stored layout gives its page in this grid.
            var wide = positions.Value.Slots.Where(p => items.Any(i => i.Id == p.Value && i.IsActive))
                .Select(p => LauncherSlot.Parse(p.Key)).OfType<LauncherSlot>().Where(s => s.Wide)
                .Select(s => (s.Page * 2 * columns + s.Row * columns + s.Column) / (2 * Grid.Columns));
            return Math.Max(positions.Value.PageCount(items), 1 + wide.DefaultIfEmpty(0).Max());
        }
    }

    public void ChangePage(int target)
    {
        var chosen = Math.Clamp(target, 0, PageCount - 1);
        if (chosen == page) return;
        page = chosen;
        Build();
    }

    /// <summary>Places the launcher beside its companion, clear of the dock.</summary>
    public void Reveal() => app.PlaceBeside(this, Companion);

    public void FocusFirst()
    {
        if (Buttons.FirstOrDefault() is { } first) Keyboard.Focus(first);
    }

    public void Dismiss()
    {
        if (Dismissed) return;
        Dismissed = true;
        Close();
    }

    /// <summary>
    /// Ends an edge drag: the grid becomes the one fitting the new size, the window snaps to it and
    /// the companion remembers it. A dragged left or top edge keeps the opposite edge where it was.
    /// </summary>
    public void FinishResize(Rect start, bool left, bool top)
    {
        Resize(LauncherGrid.Fitting((Width - 2 * Edge, Height - 2 * Edge), Grid.Scale));
        if (left) Left = start.Right - Width;
        if (top) Top = start.Bottom - Height;
    }

    /// <summary>What a button's right-click offers: open it, put another shortcut on it, clear a large one, edit them all.</summary>
    public ContextMenu MenuFor(ShortcutButton button)
    {
        var menu = new ContextMenu();
        MenuItem Item(string text, Action click)
        {
            var item = new MenuItem { Header = new TextBlock { Text = text } };
            AutomationProperties.SetName(item, text);
            item.Click += (_, _) => click();
            return item;
        }
        if (button.Item is { } shown) menu.Items.Add(Item("Open " + shown.Label, () => Press(button)));
        var choose = new MenuItem { Header = "Choose shortcut" };
        AutomationProperties.SetName(choose, "Choose shortcut");
        foreach (var item in store.Active.Where(i => i.Id != button.Item?.Id))
            choose.Items.Add(Item(item.Label, () => Assign(item.Id, button.Slot)));
        choose.IsEnabled = choose.Items.Count > 0 && positions.Error is null;
        menu.Items.Add(choose);
        if (button.Slot.Wide && button.Item is not null) menu.Items.Add(Item("Clear", () => Clear(button.Slot)));
        menu.Items.Add(Item("Edit Shortcuts…", () => app.ShowShortcutEditor(Companion)));
        return menu;
    }

    /// <summary>The names the Setups menu lists, in order, without its separators.</summary>
    public List<string> SetupsMenuNames() => Names(SetupsMenu().Items);

    private static List<string> Names(ItemCollection items) => items.OfType<MenuItem>()
        .SelectMany(i => new[] { AutomationProperties.GetName(i) }.Concat(Names(i.Items))).ToList();

    private ContextMenu SetupsMenu()
    {
        var menu = new ContextMenu();
        SetupMenu.Fill(menu, app, store, store.Writable && positions.Error is null, store.Writable, SaveSetup, Switch, editor: false);
        return menu;
    }

    private void SaveSetup()
    {
        asking = true;
        try
        {
            if (SetupMenu.AskName(this) is { } name) ShortcutSetupLibrary.SaveCurrent(store, positions, name);
        }
        catch (CatalogException error) { Complain("Save setup", error.Message); }
        finally { asking = false; }
    }

    /// <summary>Switches to a built-in or saved setup; the one replaced is kept under Backups.</summary>
    private void Switch(ShortcutSetupEntry entry)
    {
        try
        {
            ShortcutSetupLibrary.SwitchTo(ShortcutSetupLibrary.Load(entry), store, positions, DateTime.Now);
        }
        catch (Exception error) when (error is CatalogException or IOException or UnauthorizedAccessException or JsonException)
        { Complain(entry.Name, error is JsonException ? "This setup could not be read." : error.Message); }
        page = 0;
        Build();
    }

    private void ToggleCompact()
    {
        // Shrinking remembers the size to come back to; expanding returns to it, or to the standard grid.
        var profile = Companion.Profile;
        if (!Compact) (profile.LauncherExpandedWidth, profile.LauncherExpandedHeight) = Grid.Size;
        var target = !Compact ? LauncherGrid.Minimum(Grid.Scale)
            : profile is { LauncherExpandedWidth: { } width, LauncherExpandedHeight: { } height } ? (width, height)
            : LauncherGrid.Standard(Grid.Scale).Size;
        Resize(LauncherGrid.Fitting(target, Grid.Scale));
    }

    private void Resize(LauncherGrid grid)
    {
        Grid = grid;
        Width = grid.Size.Width + 2 * Edge;
        Height = grid.Size.Height + 2 * Edge;
        (Companion.Profile.LauncherWidth, Companion.Profile.LauncherHeight) = grid.Size;
        app.Save();
        page = Math.Min(page, PageCount - 1);
        Build();
    }

    /// <summary>
    /// The stored place a shown slot stands for. Compact cells keep their page, row and column; wide
    /// cells are numbered through the pages and mapped to the same number in the stored layout.
    /// </summary>
    private LauncherSlot Stored(LauncherSlot shown)
    {
        if (!shown.Wide) return shown;
        int columns = Math.Max(1, positions.Value.Columns);
        int number = shown.Page * 2 * Grid.Columns + shown.Row * Grid.Columns + shown.Column;
        return new LauncherSlot(number / (2 * columns), true, number % (2 * columns) / columns, number % columns);
    }

    /// <summary>Lays out the card, header and footer for the grid, and makes the buttons of the page.</summary>
    private void Build()
    {
        foreach (var old in Buttons) surface.Children.Remove(old);
        Buttons.Clear();
        // Shortcuts added or switched on since the positions were read get a free slot.
        positions.Value.Reconcile(store.Shortcuts, StoredGrid);
        page = Math.Clamp(page, 0, PageCount - 1);
        var scale = Grid.Scale;
        var (width, height) = Grid.Size;
        Put(card, Edge, Edge, width, height);
        Title = title.Text = Heading;
        title.FontSize = 17 * scale;
        title.Visibility = TitleShown ? Visibility.Visible : Visibility.Collapsed;
        CompactButton.Content = Art(Compact ? "expand" : "shrink");
        CompactButton.ToolTip = Compact ? "Expand shortcut menu" : "Shrink shortcut menu";
        AutomationProperties.SetName(CompactButton, (string)CompactButton.ToolTip);
        // The emblems line up from the right edge of the header, the × last.
        double emblem = Math.Floor(32 * scale), x = Edge + width - Grid.Margin;
        foreach (var button in HeaderButtons.Reverse())
        {
            x -= emblem;
            Put(button, x, Edge + (Grid.Header - emblem) / 2, emblem, emblem);
            button.FontSize = 15 * scale;
            x -= 4 * scale;
        }
        Put(title, Edge + Grid.Margin, Edge + (Grid.Header - 24 * scale) / 2, Math.Max(0, x - Edge - Grid.Margin), 24 * scale);

        var items = store.Shortcuts;
        int index = 0;
        foreach (var shown in LauncherSlot.Visible(page, Grid))
        {
            var slot = Stored(shown);
            var item = positions.Value.IdAt(slot, items) is { } id ? store.Item(id) : null;
            var button = new ShortcutButton(item, slot, shown.Wide, store.Images);
            var (left, top, cellWidth, cellHeight) = Grid.Frame(index++);
            Put(button, Edge + left, Edge + top, cellWidth, cellHeight);
            button.Click += (_, _) => Press(button);
            button.ContextMenuOpening += (_, _) => button.ContextMenu = MenuFor(button);
            button.ContextMenu = new ContextMenu();
            Draggable(button);
            surface.Children.Add(button);
            Buttons.Add(button);
        }

        // Footer: paging on the left, setups and editing on the right.
        double row = Edge + height - Grid.Footer + (Grid.Footer - emblem) / 2, step = emblem + 4 * scale;
        Put(previous, Edge + Grid.Margin, row, emblem, emblem);
        Put(pageText, Edge + Grid.Margin + step, row + (emblem - 16 * scale) / 2, 40 * scale, 18 * scale);
        Put(next, Edge + Grid.Margin + step + 40 * scale + 4 * scale, row, emblem, emblem);
        Put(edit, Edge + width - Grid.Margin - 48 * scale, row, 48 * scale, emblem);
        Put(setups, Edge + width - Grid.Margin - 48 * scale - 4 * scale - 64 * scale, row, 64 * scale, emblem);
        foreach (var button in new[] { previous, next, edit, setups }) button.FontSize = 12 * scale;
        pageText.FontSize = 12 * scale;
        pageText.Text = $"{page + 1} / {PageCount}";
        previous.IsEnabled = page > 0;
        next.IsEnabled = page < PageCount - 1;
    }

    /// <summary>Opens a button's shortcut; an empty button opens the editor instead.</summary>
    private void Press(ShortcutButton button)
    {
        if (button.Item is not { } item) { app.ShowShortcutEditor(Companion); return; }
        try { store.Open(item); }
        catch (CatalogException error) { Complain(item.Label, error.Message); return; }
        app.ButtonEffect(Companion, OnScreen(button));
        Companion.ReactToShortcut(item);
        Dismiss();
    }

    private void Assign(string id, LauncherSlot slot)
    {
        try { positions.Assign(id, slot, store.Shortcuts, StoredGrid); }
        catch (CatalogException error) { Complain("Button positions", error.Message); }
        Build();
    }

    private void Clear(LauncherSlot slot)
    {
        try { positions.Clear(slot, StoredGrid); }
        catch (CatalogException error) { Complain("Button positions", error.Message); }
        Build();
    }

    /// <summary>Dragging a shortcut onto another button swaps the two.</summary>
    private void Draggable(ShortcutButton button)
    {
        button.AllowDrop = true;
        button.PreviewMouseLeftButtonDown += (_, e) => pressAt = e.GetPosition(this);
        button.PreviewMouseMove += (_, e) =>
        {
            if (pressAt is not { } from || e.LeftButton != MouseButtonState.Pressed || button.Item is not { } item
                || (e.GetPosition(this) - from).Length < 6) return;
            pressAt = null;
            DragDrop.DoDragDrop(button, item.Id, DragDropEffects.Move);
        };
        button.Drop += (_, e) =>
        {
            if (e.Data.GetData(typeof(string)) is string id && id != button.Item?.Id && positions.Error is null) Assign(id, button.Slot);
        };
    }

    private void Complain(string title, string message)
    {
        asking = true;
        try { MessageBox.Show(this, message, title, MessageBoxButton.OK, MessageBoxImage.Warning); }
        finally { asking = false; }
    }

    /// <summary>Where an element of the launcher is on the screen, for the companion's button effects.</summary>
    private Rect OnScreen(FrameworkElement element)
    {
        var at = element.TranslatePoint(new Point(), surface);
        return new Rect(Left + at.X, Top + at.Y, element.ActualWidth, element.ActualHeight);
    }

    /// <summary>The metal mark LauncherArt draws for a header emblem.</summary>
    private System.Windows.Controls.Image Art(string symbol) => new() { Source = LauncherArt.Emblem(symbol, LauncherArt.Label), Margin = new Thickness(6 * Grid.Scale) };

    private Button Emblem(object content, string name, Action click)
    {
        var button = new Button
        {
            Content = content, Foreground = Brushes.White, Background = new SolidColorBrush(Alpha(Accent, 0.18)),
            BorderThickness = new Thickness(0), Padding = new Thickness(0), Cursor = Cursors.Hand, ToolTip = name
        };
        AutomationProperties.SetName(button, name);
        button.Click += (_, _) => click();
        surface.Children.Add(button);
        return button;
    }

    /// <summary>
    /// A transparent strip along one side of the card. Dragging it resizes the window; letting go
    /// snaps the window to the grid that fits, through FinishResize.
    /// </summary>
    private Thumb ResizeEdge(bool left, bool top, bool horizontal)
    {
        var look = new FrameworkElementFactory(typeof(Border));
        look.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        var edge = new Thumb { Template = new ControlTemplate(typeof(Thumb)) { VisualTree = look }, Cursor = horizontal ? Cursors.SizeWE : Cursors.SizeNS };
        var start = Rect.Empty;
        var least = LauncherGrid.Minimum(Grid.Scale);
        edge.DragStarted += (_, _) => start = new Rect(Left, Top, ActualWidth, ActualHeight);
        edge.DragDelta += (_, e) =>
        {
            if (horizontal)
            {
                var width = Math.Max(least.Width + 2 * Edge, Width + (left ? -e.HorizontalChange : e.HorizontalChange));
                if (left) Left += Width - width;
                Width = width;
            }
            else
            {
                var height = Math.Max(least.Height + 2 * Edge, Height + (top ? -e.VerticalChange : e.VerticalChange));
                if (top) Top += Height - height;
                Height = height;
            }
        };
        edge.DragCompleted += (_, _) => FinishResize(start, left, top);
        SizeChanged += (_, _) =>
        {
            if (horizontal) Put(edge, left ? 0 : ActualWidth - Edge, Edge, Edge, Math.Max(0, ActualHeight - 2 * Edge));
            else Put(edge, Edge, top ? 0 : ActualHeight - Edge, Math.Max(0, ActualWidth - 2 * Edge), Edge);
        };
        return edge;
    }

    private static void Put(FrameworkElement element, double x, double y, double width, double height)
    {
        Canvas.SetLeft(element, x);
        Canvas.SetTop(element, y);
        element.Width = Math.Max(0, width);
        element.Height = Math.Max(0, height);
    }
}
