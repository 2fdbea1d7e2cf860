/*
 * Builds the clipboard favorites window in code. A list picker narrows the rows to one list or
 * shows All Favorites; each row's Tag holds a favorite id, which Selected looks up again in
 * app.Favorites. Copy, a double-click or Enter writes the selected text through
 * app.CopyToClipboard and lets a companion react, so it can be pasted anywhere. New and Edit open
 * ClipboardFavoriteEditorWindow, whose saved callback refreshes and selects the favorite; Delete
 * asks first. Store errors appear in the status line.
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
        // Item 0 is the combined view; item i + 1 is Store.Lists[i].
        filter.Items.Add(new ComboBoxItem { Content = "All Favorites" });
        foreach (var favoriteList in Store.Lists) filter.Items.Add(new ComboBoxItem { Content = favoriteList.Name, Tag = favoriteList.Id });
        filter.SelectedIndex = 0;
        DockPanel.SetDock(filter, Dock.Top);
        root.Children.Add(filter);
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
        Refresh();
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
