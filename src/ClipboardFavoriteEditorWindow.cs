/*
 * Builds the dialog for creating or editing a clipboard favorite, with a name, a choice of list
 * and multi-line text. On Save it builds a new ClipboardFavorite from the fields and validates it.
 * It then passes that favorite, together with the original item, to app.Favorites.Save and reports
 * it to the saved callback before closing. Any ClipboardException raised along the way is shown in
 * the status line instead, and the window stays open with its edits.
 */
namespace CompanionDock;

using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

public sealed class ClipboardFavoriteEditorWindow : Window
{
    private readonly TextBox name = new()
    {
        MaxLength = 100,
        Padding = new Thickness(4, 3, 4, 3)
    };

    private readonly ComboBox list = new()
    {
        Margin = new Thickness(0, 0, 0, 4)
    };

    private readonly TextBox text = new()
    {
        AcceptsReturn = true,
        TextWrapping = TextWrapping.Wrap,
        MaxLength = 100000,
        MinHeight = 200,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        FontSize = 15,
        Padding = new Thickness(4, 3, 4, 3)
    };

    private readonly TextBlock status = new()
    {
        Foreground = ReminderUi.Warning,
        TextWrapping = TextWrapping.Wrap,
        FontWeight = FontWeights.SemiBold,
        Margin = new Thickness(0, 8, 0, 0)
    };

    public ClipboardFavoriteEditorWindow(App app, ClipboardFavorite? item, string defaultListId,
        Action<ClipboardFavorite> saved)
    {
        // An edit keeps the existing Id. A new favorite gets one upper-case GUID, generated once
        // per window, so repeated Save clicks after a failed attempt all use the same Id.
        string draftId = item?.Id ?? Guid.NewGuid().ToString().ToUpperInvariant();
        // The lists are copied once so that combo item i and lists[i] always refer to the same
        // list, which the FindIndex below relies on.
        List<ClipboardFavoriteList> lists = app.Favorites.Lists.ToList();

        Title = item == null ? "New Clipboard Favorite" : "Edit Clipboard Favorite";
        Width = 560;
        Height = 540;
        MinWidth = 480;
        MinHeight = 440;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Topmost = true;
        RememberedSize.Attach(this, app, "favoriteEditor");

        DockPanel panel = new() { Margin = new Thickness(22) };
        Content = panel;

        StackPanel top = new();
        DockPanel.SetDock(top, Dock.Top);
        panel.Children.Add(top);
        top.Children.Add(new Label { Content = "_Name", Target = name, Padding = new Thickness(0, 0, 0, 3) });
        top.Children.Add(name);
        top.Children.Add(new Label
        {
            Content = "_List",
            Target = list,
            Padding = new Thickness(0, 10, 0, 3)
        });
        top.Children.Add(list);
        top.Children.Add(new Label
        {
            Content = "_Text to copy",
            Target = text,
            Padding = new Thickness(0, 10, 0, 3)
        });

        foreach (ClipboardFavoriteList favoriteList in lists)
        {
            list.Items.Add(new ComboBoxItem
            {
                Content = favoriteList.Name,
                Tag = favoriteList.Id
            });
        }

        // Preselects the edited item's own list, or defaultListId for a new favorite. FindIndex
        // returns -1 when no list has that Id, and Math.Max turns it into 0, so the first list is
        // chosen instead.
        list.SelectedIndex = Math.Max(0, lists.FindIndex(l => l.Id == (item?.ListId ?? defaultListId)));
        AutomationProperties.SetName(name, "Favorite name");
        AutomationProperties.SetName(list, "Favorite list");
        AutomationProperties.SetName(text, "Favorite text");
        // Assertive makes screen readers announce a validation message as soon as the status text
        // changes.
        AutomationProperties.SetLiveSetting(status, AutomationLiveSetting.Assertive);

        StackPanel buttons = new()
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 12, 0, 0)
        };
        System.Windows.Controls.Button cancel = ReminderUi.Button("Cancel", "Cancel", 96);
        cancel.IsCancel = true;
        System.Windows.Controls.Button save = ReminderUi.Button("_Save", "Save favorite", 96);
        save.Margin = new Thickness(0);
        buttons.Children.Add(cancel);
        buttons.Children.Add(save);
        // DockPanel docks children in the order they are added. The buttons go to the very bottom,
        // status sits just above them, and text, added last, fills the remaining space.
        DockPanel.SetDock(buttons, Dock.Bottom);
        panel.Children.Add(buttons);
        DockPanel.SetDock(status, Dock.Bottom);
        panel.Children.Add(status);
        panel.Children.Add(text);
        name.Text = item?.Name ?? "";
        text.Text = item?.Text ?? "";

        save.Click += (_, _) =>
        {
            try
            {
                // This fails when nothing is selected or when the selected entry's Tag is not a
                // string, so a favorite is never built without a list Id.
                if (list.SelectedItem is not ComboBoxItem { Tag: string listId })
                    throw new ClipboardException("Choose a list for this favorite.");

                ClipboardFavorite favorite = new()
                {
                    Id = draftId,
                    Name = name.Text,
                    Text = text.Text,
                    ListId = listId
                };
                favorite.Validate();
                // The original item is null for a new favorite, and the new favorite is passed
                // next to it.
                app.Favorites.Save(favorite, item);
                // The callback and Close run only when validation and saving both returned without
                // throwing.
                saved(favorite);
                Close();
            }
            catch (ClipboardException error)
            {
                status.Text = error.Message;
            }
        };
        // Focus goes to the name field once the window is shown.
        Loaded += (_, _) => name.Focus();
    }
}
