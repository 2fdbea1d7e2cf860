/*
 * Builds the clipboard favorites window in code. A list picker narrows the rows to one list or
 * shows All Favorites; each row's Tag holds a favorite id, which Selected looks up again in
 * app.Favorites. Copy, a double-click or Enter writes the selected text through
 * app.CopyToClipboard and lets a companion react, so it can be pasted anywhere. New and Edit open
 * ClipboardFavoriteEditorWindow, whose saved callback refreshes and selects the favorite; Delete
 * asks first. Beside the picker, New list and Rename name a list through TextPrompt and Delete asks
 * first; the picker is rebuilt after each. Store errors appear in the status line.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace CompanionDock;

public sealed class ClipboardWindow : Window
{
    private readonly App app;
    private readonly ComboBox filter = new() { Margin = new Thickness(0, 0, 0, 8) };
    private readonly ListBox list = new();
    private readonly TextBlock status = new()
    {
        Foreground = Brushes.DimGray, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0)
    };
    private ClipboardFavoritesStore Store => app.Favorites;

    public ClipboardWindow(App app)
    {
        this.app = app;
        Title = "Companion Dock Clipboard";
        Width = 440; Height = 560; MinWidth = 360; MinHeight = 420;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Topmost = true;
        RememberedSize.Attach(this, app, "favorites");
        var root = new DockPanel { Margin = new Thickness(20) };
        Content = root;
        var header = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);
        header.Children.Add(new TextBlock { Text = "Clipboard Favorites", FontSize = 25, FontWeight = FontWeights.Bold });
        header.Children.Add(new TextBlock { Text = "Copy saved text, then paste it anywhere", Foreground = Brushes.DimGray });
        // The list buttons sit beside the picker; Rename and Delete act on the list shown.
        var picker = new DockPanel();
        DockPanel.SetDock(picker, Dock.Top);
        root.Children.Add(picker);
        var listButtons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(8, 0, 0, 8) };
        DockPanel.SetDock(listButtons, Dock.Right);
        picker.Children.Add(listButtons);
        var newList = ReminderUi.Button("New _list…", "New favorite list", 0);
        var renameList = ReminderUi.Button("_Rename…", "Rename favorite list", 0);
        var deleteList = ReminderUi.Button("Dele_te…", "Delete favorite list", 0);
        deleteList.Margin = new Thickness(0);
        foreach (var button in new[] { newList, renameList, deleteList }) listButtons.Children.Add(button);
        picker.Children.Add(filter);
        filter.SelectionChanged += (_, _) =>
        {
            renameList.IsEnabled = ShownList?.CanRename == true;
            deleteList.IsEnabled = ShownList?.CanDelete == true;
        };
        ShowLists(null);
        // Status and buttons dock to the bottom before the list, so the list fills the rest.
        DockPanel.SetDock(status, Dock.Bottom);
        root.Children.Add(status);
        var row = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
        DockPanel.SetDock(row, Dock.Bottom);
        root.Children.Add(row);
        var copy = ReminderUi.Button("_Copy", "Copy selected favorite");
        var add = ReminderUi.Button("_New…", "New favorite");
        var edit = ReminderUi.Button("_Edit…", "Edit selected favorite");
        var delete = ReminderUi.Button("_Delete…", "Delete selected favorite");
        foreach (var button in new[] { copy, add, edit, delete }) row.Children.Add(button);
        AutomationProperties.SetName(filter, "Favorite list");
        AutomationProperties.SetName(list, "Clipboard favorites");
        AutomationProperties.SetLiveSetting(status, AutomationLiveSetting.Polite);
        root.Children.Add(list);
        filter.SelectionChanged += (_, _) => Refresh();
        copy.Click += (_, _) => CopySelected();
        list.MouseDoubleClick += (_, _) => CopySelected();
        list.KeyDown += (_, e) =>
        {
            if (e.Key != System.Windows.Input.Key.Enter) return;
            CopySelected();
            e.Handled = true;
        };
        add.Click += (_, _) => Edit(null);
        edit.Click += (_, _) => { if (Selected != null) Edit(Selected); };
        delete.Click += (_, _) =>
        {
            var favorite = Selected;
            if (favorite == null) return;
            // Cancel is the default button, so pressing Enter in the dialog does not delete.
            if (MessageBox.Show(this, "This removes the saved text.", $"Delete {favorite.Name}?",
                    MessageBoxButton.OKCancel, MessageBoxImage.Warning, MessageBoxResult.Cancel) != MessageBoxResult.OK) return;
            try { Store.Delete(favorite); Refresh(); }
            catch (ClipboardException ex) { status.Text = ex.Message; }
        };
        newList.Click += (_, _) => NameList(null);
        renameList.Click += (_, _) => { if (ShownList != null) NameList(ShownList); };
        deleteList.Click += (_, _) =>
        {
            if (ShownList is not { } shown) return;
            if (MessageBox.Show(this, "Its favorites move to Others.", $"Delete {shown.Name}?",
                    MessageBoxButton.OKCancel, MessageBoxImage.Warning, MessageBoxResult.Cancel) != MessageBoxResult.OK) return;
            try { Store.DeleteList(shown); ShowLists(null); }
            catch (ClipboardException ex) { status.Text = ex.Message; }
        };
        Refresh();
    }

    /// <summary>The list shown, or null in the combined view.</summary>
    private ClipboardFavoriteList? ShownList => Store.Lists.FirstOrDefault(l => l.Id == (filter.SelectedItem as ComboBoxItem)?.Tag as string);

    /// <summary>Rebuilds the picker, item 0 the combined view and item i + 1 Store.Lists[i], and shows <paramref name="select"/>.</summary>
    private void ShowLists(string? select)
    {
        filter.Items.Clear();
        filter.Items.Add(new ComboBoxItem { Content = "All Favorites" });
        foreach (var favoriteList in Store.Lists) filter.Items.Add(new ComboBoxItem { Content = favoriteList.Name, Tag = favoriteList.Id });
        filter.SelectedIndex = Math.Max(0, Store.Lists.ToList().FindIndex(l => l.Id == select) + 1);
    }

    /// <summary>Names a new list, or renames <paramref name="current"/>; a refused name is reported.</summary>
    private void NameList(ClipboardFavoriteList? current)
    {
        if (TextPrompt.Ask(this, current == null ? "New list" : "Rename list", "List _name", current?.Name ?? "",
                current == null ? "Create" : "Rename", "List name") is not { } name) return;
        var named = new ClipboardFavoriteList(current?.Id ?? Guid.NewGuid().ToString().ToUpperInvariant(), name.Trim());
        try { Store.SaveList(named); ShowLists(named.Id); }
        catch (ClipboardException ex) { status.Text = ex.Message; }
    }

    /// <summary>
    /// Resolved against the store, so a favorite removed since the rows were built gives null.
    /// </summary>
    private ClipboardFavorite? Selected => (list.SelectedItem as ListBoxItem)?.Tag is string id
        ? Store.Items.FirstOrDefault(i => i.Id == id) : null;

    /// <summary>The list a new favorite goes to: the one shown, or Others in the combined view.</summary>
    private string ShownListId => (filter.SelectedItem as ComboBoxItem)?.Tag as string ?? ClipboardFavoriteList.OthersId;

    private void Edit(ClipboardFavorite? favorite) =>
        new ClipboardFavoriteEditorWindow(app, favorite, ShownListId, saved => Refresh(saved.Id)) { Owner = this }.ShowDialog();

    /// <summary>
    /// Puts the selected favorite's text on the clipboard; a refused write is reported, not thrown.
    /// </summary>
    public void CopySelected()
    {
        if (Selected is not { } favorite) return;
        if (!app.CopyToClipboard(favorite.Text))
        {
            status.Text = "The clipboard is busy in another app. Try again.";
            return;
        }
        app.CompanionReaction("copy");
        status.Text = $"Copied {favorite.Name}. Paste it where you need it.";
    }

    /// <summary>
    /// Rebuilds the rows and selects <paramref name="select"/>, or keeps the current selection.
    /// </summary>
    public void Refresh(string? select = null)
    {
        select ??= (list.SelectedItem as ListBoxItem)?.Tag as string;
        string? shown = (filter.SelectedItem as ComboBoxItem)?.Tag as string;
        list.Items.Clear();
        foreach (var favorite in Store.Items.Where(i => shown == null || i.ListId == shown))
        {
            var words = new StackPanel { Margin = new Thickness(4, 6, 4, 6) };
            words.Children.Add(new TextBlock { Text = favorite.Name, FontSize = 16, FontWeight = FontWeights.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis });
            // Only the first line of the text is previewed; the tooltip shows all of it.
            words.Children.Add(new TextBlock { Text = favorite.Text.Split('\n')[0].TrimEnd('\r'), Foreground = Brushes.DimGray,
                TextTrimming = TextTrimming.CharacterEllipsis });
            var item = new ListBoxItem { Content = words, Tag = favorite.Id, ToolTip = favorite.Text };
            AutomationProperties.SetName(item, favorite.Name);
            list.Items.Add(item);
            if (favorite.Id == select) list.SelectedItem = item;
        }
        if (list.SelectedItem == null && list.Items.Count > 0) list.SelectedIndex = 0;
        // A load failure takes priority over the empty-list hint.
        status.Text = Store.Failure ?? (list.Items.Count == 0 ? "No favorites here yet. Add text you paste often." : "");
    }
}
