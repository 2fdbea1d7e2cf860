/*
 * Edit Shortcuts: one companion's shortcut catalog at a time. The window works on a ShortcutDraft
 * built from the companion's ShortcutStore; the list on the left shows every shortcut (hidden ones
 * marked Not Active) and the fields on the right edit the selected one. Nothing is written until
 * Save, which hands the draft to the store; a refused save leaves the edits in place and shows why
 * in the status line. Switching companion or closing with unsaved edits asks through Confirm first.
 */
using System.ComponentModel;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using WpfButton = System.Windows.Controls.Button;
using WpfCheckBox = System.Windows.Controls.CheckBox;
using WpfComboBox = System.Windows.Controls.ComboBox;
using WpfListBox = System.Windows.Controls.ListBox;
using WpfOrientation = System.Windows.Controls.Orientation;
using WpfTextBox = System.Windows.Controls.TextBox;

namespace CompanionDock;

/// <summary>
/// Holds one draft at a time and swaps it for a fresh ShortcutDraft after Load, Reload, Commit,
/// Restore and ImportMac. The loading flag is raised whenever code, not the user, fills the list,
/// the companion picker or the fields, so that their change handlers don't write back into the
/// draft or switch companion.
/// </summary>
public sealed class ShortcutEditorWindow : Window
{
    /// <summary>
    /// Asks a yes/no question (title, text). Replaceable; the default shows an OK/Cancel message box
    /// and only OK counts as yes.
    /// </summary>
    public static Func<string, string, bool> Confirm { get; set; } = (title, text) =>
        MessageBox.Show(text, title, MessageBoxButton.OKCancel, MessageBoxImage.Question, MessageBoxResult.Cancel) == MessageBoxResult.OK;

    private readonly App app;
    private readonly WpfComboBox companions = new() { MinWidth = 180, Margin = new Thickness(0, 0, 0, 10) };
    private readonly WpfListBox list = new() { MinWidth = 200 };
    private readonly WpfTextBox label = Field("Shortcut name");
    private readonly WpfTextBox destination = Field("Website address");
    private readonly WpfButton choose = ReminderUi.Button("C_hoose…", "Choose the folder or app");
    private readonly Label address = new() { Content = "Add_ress", Padding = new Thickness(0, 10, 0, 3) };
    private readonly TextBlock location = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 4) };
    private readonly WpfTextBox note = Field("Note");
    private readonly WpfComboBox icons = new() { MinWidth = 180, VerticalAlignment = VerticalAlignment.Center };
    private readonly System.Windows.Controls.Image preview = new() { Width = 48, Height = 48, Margin = new Thickness(0, 0, 8, 0) };
    private readonly WpfButton picture = ReminderUi.Button("Pic_ture…", "Choose a picture");
    private readonly WpfCheckBox active = new() { Content = "_Active (shown in the launcher)", Margin = new Thickness(0, 10, 0, 0) };
    private readonly WpfButton delete = ReminderUi.Button("_Delete", "Delete shortcut");
    private readonly WpfButton undo = ReminderUi.Button("_Undo Delete", "Undo delete");
    private readonly WpfButton up = ReminderUi.Button("_Move Up", "Move shortcut up");
    private readonly WpfButton down = ReminderUi.Button("Mo_ve Down", "Move shortcut down");
    private readonly WpfButton setups = ReminderUi.Button("S_etups…", "Shortcut setups");
    private readonly WpfButton save = App.Button("_Save", primary: true);
    private readonly StackPanel fields = new() { Margin = new Thickness(16, 0, 0, 0) };
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Foreground = ReminderUi.Warning, Margin = new Thickness(0, 10, 0, 0) };
    /// <summary>
    /// Set by Load, which the constructor calls last, so both are assigned before any handler can
    /// reach them.
    /// </summary>
    private ShortcutStore store = default!;
    private ShortcutDraft draft = default!;
    /// <summary>
    /// While true, list, picker and field handlers return at once; every block that sets it clears
    /// it again before it ends.
    /// </summary>
    private bool loading;

    /// <summary>The companion whose shortcuts are being edited.</summary>
    public string CompanionName { get; private set; } = "";

    /// <summary>
    /// Builds the whole layout, wires every handler, and only then calls Load for the starting
    /// companion.
    /// </summary>
    public ShortcutEditorWindow(App app, string target)
    {
        this.app = app;
        Width = 720; Height = 520; MinWidth = 560; MinHeight = 400;
        Icon = App.Icon("app");
        AutomationProperties.SetName(companions, "Companion");
        AutomationProperties.SetName(list, "Shortcuts");
        AutomationProperties.SetName(active, "Active");
        AutomationProperties.SetName(icons, "Shortcut icon");
        AutomationProperties.SetName(preview, "Icon preview");

        DockPanel root = new() { Margin = new Thickness(18) };
        Content = root;
        var top = new StackPanel { Orientation = WpfOrientation.Horizontal };
        top.Children.Add(new Label { Content = "_Companion:", Target = companions, Padding = new Thickness(0, 3, 8, 0) });
        top.Children.Add(companions);
        DockPanel.SetDock(top, Dock.Top);
        root.Children.Add(top);

        var adding = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
        // Each tuple is the button text with its access key, the automation name, and the kind of
        // shortcut that Add creates.
        foreach (var (text, name, kind) in new[] { ("Add _Website", "Add a website", ShortcutKind.Web), ("Add _Folder", "Add a folder", ShortcutKind.Folder), ("Add A_pp", "Add an app", ShortcutKind.Application) })
        {
            var add = ReminderUi.Button(text, name);
            add.Click += (_, _) => Add(kind);
            adding.Children.Add(add);
        }
        // The delete, undo, move and setups buttons share the wrap panel after the three Add
        // buttons, in this order.
        foreach (var button in new[] { delete, undo, up, down, setups }) adding.Children.Add(button);
        DockPanel.SetDock(adding, Dock.Top);
        var bottom = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
        var close = App.Button("Close");
        close.IsCancel = true;
        // The editor is shown modeless, where IsCancel alone closes nothing.
        close.Click += (_, _) => Close();
        var buttons = new StackPanel { Orientation = WpfOrientation.Horizontal, VerticalAlignment = VerticalAlignment.Bottom };
        buttons.Children.Add(save);
        buttons.Children.Add(close);
        DockPanel.SetDock(buttons, Dock.Right);
        bottom.Children.Add(buttons);
        // Added last, so the status line fills the width left of the Save and Close buttons.
        bottom.Children.Add(status);
        DockPanel.SetDock(bottom, Dock.Bottom);
        // Root order matters: top and bottom dock first, then the add row docks under the top, and
        // the middle grid, added last, fills the remaining space.
        root.Children.Add(bottom);
        root.Children.Add(adding);

        fields.Children.Add(new Label { Content = "_Name", Target = label, Padding = new Thickness(0, 0, 0, 3) });
        fields.Children.Add(label);
        // The address label is a field because ShowSelected hides it together with the address box
        // for folder and app shortcuts.
        address.Target = destination;
        fields.Children.Add(address);
        fields.Children.Add(destination);
        fields.Children.Add(location);
        choose.HorizontalAlignment = HorizontalAlignment.Left;
        fields.Children.Add(choose);
        fields.Children.Add(new Label { Content = "N_ote", Target = note, Padding = new Thickness(0, 10, 0, 3) });
        fields.Children.Add(note);
        fields.Children.Add(new Label { Content = "_Icon", Target = icons, Padding = new Thickness(0, 10, 0, 3) });
        var look = new StackPanel { Orientation = WpfOrientation.Horizontal };
        look.Children.Add(preview);
        look.Children.Add(icons);
        picture.VerticalAlignment = VerticalAlignment.Center;
        look.Children.Add(picture);
        fields.Children.Add(look);
        fields.Children.Add(active);
        var middle = new Grid { Margin = new Thickness(0, 10, 0, 0) };
        // Star widths split the grid 2:3, so the list gets two fifths of the width and the fields
        // three fifths.
        middle.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
        middle.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) });
        var scroll = new ScrollViewer { Content = fields, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Grid.SetColumn(scroll, 1);
        // The list has no column set, so it sits in column 0.
        middle.Children.Add(list);
        middle.Children.Add(scroll);
        root.Children.Add(middle);

        // Field handlers write straight into the draft; loading is set while a shortcut is shown.
        list.SelectionChanged += (_, _) => { if (!loading) ShowSelected(); };
        companions.SelectionChanged += (_, _) =>
        {
            // Ignored while loading or when the chosen item has no string tag.
            if (loading || (companions.SelectedItem as ComboBoxItem)?.Tag is not string name) return;
            // A refused switch puts the picker back on the companion still being edited.
            if (!ShowCompanion(name)) Pick(CompanionName);
        };
        // Writes the new name into the draft and updates that one list row, so the caption follows
        // as the user types.
        label.TextChanged += (_, _) => Edit(i => { draft.Items[i].Label = label.Text; Retitle(i); });
        // After setting the destination, the note box is reloaded from the draft under the loading
        // flag, so its own TextChanged handler doesn't write it back.
        destination.TextChanged += (_, _) => Edit(i => { draft.SetDestination(i, destination.Text); ShowNote(i); });
        note.TextChanged += (_, _) => Edit(i => draft.SetNote(i, note.Text));
        active.Click += (_, _) => Edit(i =>
        {
            // Unchecking calls Remove, and the caption then shows Not Active.
            if (active.IsChecked == true) draft.Activate(i); else draft.Remove(i);
            Retitle(i);
        });
        // Going through Edit means the dialogs open only with a shortcut selected, and the buttons
        // are refreshed afterwards.
        choose.Click += (_, _) => Edit(Choose);
        icons.SelectionChanged += (_, _) => Edit(i =>
        {
            // A null Tag is the Automatic entry, so choosing it hands UseIcon a null reference.
            if (icons.SelectedItem is not ComboBoxItem choice) return;
            draft.UseIcon(i, (string?)choice.Tag);
            Redraw(i);
            Say("Icon chosen. Save to apply.");
        });
        picture.Click += (_, _) =>
        {
            var dialog = new Microsoft.Win32.OpenFileDialog { Title = "Choose a picture", Filter = "Pictures|*.png;*.jpg;*.jpeg;*.gif;*.bmp;*.tif;*.tiff;*.ico;*.heic;*.avif|All files|*.*" };
            // A picture is applied through SelectImage, which works on the selected shortcut
            // through Edit.
            if (dialog.ShowDialog(this) == true) SelectImage(dialog.FileName);
        };
        delete.Click += (_, _) => Edit(i =>
        {
            // The item is captured before Delete so the status line can still name it.
            var item = draft.Items[i];
            if (!Confirm("Delete " + item.Label + "?", "This removes the shortcut when you save. To keep it but hide it from the launcher, turn off Active instead.")) return;
            draft.Delete(i);
            // Keeps the same position where possible: deleting index 2 of three selects index 1,
            // and deleting the only shortcut gives -1, so nothing is selected.
            Fill(Math.Min(i, draft.Items.Count - 1));
            Say(item.Label + " deleted. Save to apply.");
        });
        // Not routed through Edit, so undo works even with no selection; only a returned index
        // triggers the refill.
        undo.Click += (_, _) => { if (draft.UndoRemoval() is int back) { Fill(back); Say("Delete undone."); } };
        // When Move returns no index, the list is left as it is.
        up.Click += (_, _) => Edit(i => { if (draft.Move(i, -1) is int moved) Fill(moved); });
        down.Click += (_, _) => Edit(i => { if (draft.Move(i, 1) is int moved) Fill(moved); });
        save.Click += (_, _) => Commit();
        // The menu is rebuilt on each click, so its entries follow the store's current writability
        // and the positions' current state.
        setups.Click += (_, _) =>
        {
            var menu = SetupsMenu();
            menu.PlacementTarget = setups;
            menu.IsOpen = true;
        };

        Load(target);
    }

    /// <summary>
    /// Turns the editor to another companion's shortcuts. Unsaved edits are dropped only once
    /// Confirm agrees; returns false when the switch was refused.
    /// </summary>
    public bool ShowCompanion(string name)
    {
        // Picking the companion already shown reloads nothing.
        if (name == CompanionName) return true;
        if (draft.HasChanges
            && !Confirm("Discard your changes?", $"{CompanionName}'s shortcuts have unsaved changes. Switch to {name} without saving them?"))
            return false;
        Load(name);
        return true;
    }

    private void Load(string name)
    {
        // CompanionName is empty only on the first call, when no store is subscribed yet.
        if (CompanionName.Length > 0) store.Changed -= Reload;
        CompanionName = name;
        store = app.ShortcutsFor(name);
        store.Changed += Reload;
        Title = "Edit Shortcuts · " + name;
        // Clearing and refilling the picker raises SelectionChanged, which loading turns into a
        // no-op.
        loading = true;
        companions.Items.Clear();
        // && binds tighter than ||, so enabled and available companions are listed, and the one
        // being opened always is, so Pick can find it.
        foreach (var profile in app.State.Companions.Where(p => p.Enabled && app.Collection.Available(p.Name) || p.Name == name))
            companions.Items.Add(new ComboBoxItem { Content = profile.Name, Tag = profile.Name });
        loading = false;
        Pick(name);
        // The draft starts from the store's current shortcuts; Fill then selects the first one, or
        // nothing when there are none.
        draft = new ShortcutDraft(store.Shortcuts);
        Fill(draft.Items.Count > 0 ? 0 : -1);
        // Shows the store's notice when it has one; otherwise a read-only store gets a default
        // message and a writable one clears the status line.
        Say(store.Writable ? store.Notice ?? "" : store.Notice ?? "These shortcuts can't be changed right now.");
    }

    /// <summary>A save made elsewhere (the launcher) starts a fresh draft when nothing here is unsaved.</summary>
    private void Reload()
    {
        if (draft.HasChanges) return;
        // The selected shortcut is found again by id: an id no longer present gives -1, which
        // becomes 0, and an empty draft ends with no selection because Fill refuses index 0.
        var id = Selected is int i ? draft.Items[i].Id : null;
        draft = new ShortcutDraft(store.Shortcuts);
        Fill(id is null ? 0 : Math.Max(0, draft.Items.FindIndex(s => s.Id == id)));
    }

    /// <summary>
    /// Sets loading so the picker's handler doesn't treat this as a user switch; with no item
    /// tagged with the name, the picker ends with nothing selected.
    /// </summary>
    private void Pick(string name)
    {
        loading = true;
        companions.SelectedItem = companions.Items.OfType<ComboBoxItem>().FirstOrDefault(i => (string)i.Tag == name);
        loading = false;
    }

    /// <summary>The status line's text.</summary>
    internal string Status => status.Text;

    /// <summary>
    /// Read from the draft, which tracks whether anything differs from what was loaded.
    /// </summary>
    internal bool HasUnsavedChanges => draft.HasChanges;

    /// <summary>Selects the shortcut with this id, when the draft holds it.</summary>
    internal void Select(string id)
    {
        // Setting SelectedIndex fires SelectionChanged, which shows the shortcut's fields; an
        // unknown id changes nothing.
        int index = draft.Items.FindIndex(s => s.Id == id);
        if (index >= 0) list.SelectedIndex = index;
    }

    /// <summary>
    /// Null for -1 and for any index outside the draft, so callers never index past its items.
    /// </summary>
    private int? Selected => list.SelectedIndex >= 0 && list.SelectedIndex < draft.Items.Count ? list.SelectedIndex : null;

    /// <summary>
    /// Skips changes raised while loading or with nothing selected, and refreshes the button states
    /// after each applied change.
    /// </summary>
    private void Edit(Action<int> change)
    {
        if (loading || Selected is not int index) return;
        change(index);
        Buttons();
    }

    /// <summary>Rebuilds the list from the draft and selects the given index.</summary>
    private void Fill(int select)
    {
        loading = true;
        list.Items.Clear();
        foreach (var item in draft.Items) list.Items.Add(new ListBoxItem { Content = Caption(item) });
        list.SelectedIndex = select < draft.Items.Count ? select : -1;
        loading = false;
        ShowSelected();
        (list.SelectedItem as ListBoxItem)?.BringIntoView();
    }

    private static string Caption(Shortcut item) => item.IsActive ? item.Label : item.Label + " (Not Active)";

    /// <summary>
    /// Updates one row in place, keeping the selection and the list's focus.
    /// </summary>
    private void Retitle(int index) { if (list.Items[index] is ListBoxItem row) row.Content = Caption(draft.Items[index]); }

    private void ShowSelected()
    {
        // Filling the text boxes and the check box would otherwise reach the draft through their
        // handlers.
        loading = true;
        var item = Selected is int i ? draft.Items[i] : null;
        fields.IsEnabled = item != null;
        label.Text = item?.Label ?? "";
        // True when nothing is selected too, so an empty selection shows the disabled address box
        // rather than the Choose button.
        bool web = item is null or { Kind: ShortcutKind.Web };
        destination.Text = web ? item?.Destination ?? "" : "";
        destination.Visibility = web ? Visibility.Visible : Visibility.Collapsed;
        address.Visibility = web ? Visibility.Visible : Visibility.Collapsed;
        location.Visibility = choose.Visibility = web ? Visibility.Collapsed : Visibility.Visible;
        // For a folder shortcut with an empty destination this reads "No folder chosen yet."; a
        // non-empty destination is shown as it is.
        location.Text = item is null || web ? "" : item.Destination.Length > 0 ? item.Destination : "No " + (item.Kind == ShortcutKind.Folder ? "folder" : "app") + " chosen yet.";
        note.Text = item?.Note ?? "";
        active.IsChecked = item?.IsActive == true;
        icons.Items.Clear();
        if (item != null)
        {
            // Automatic comes first with a null reference, followed by the preset icons in their
            // own order.
            var choices = LauncherIcons.Choices.Select(c => (c.Title, (string?)c.Reference)).Prepend(("Automatic", null)).ToList();
            // Custom Image is offered only when the shortcut's icon reference yields a digest.
            if (item.Icon is { } icon && ShortcutImageStore.Digest(icon) is not null) choices.Add(("Custom Image", icon));
            foreach (var (title, reference) in choices)
            {
                var choice = new ComboBoxItem { Content = title, Tag = reference };
                AutomationProperties.SetName(choice, title);
                icons.Items.Add(choice);
            }
            // A null icon matches Automatic; a reference matching no entry leaves the list
            // unselected, and SelectedIconTitle is then empty.
            icons.SelectedItem = icons.Items.OfType<ComboBoxItem>().FirstOrDefault(c => (string?)c.Tag == item.Icon);
            Redraw(list.SelectedIndex);
        }
        else preview.Source = null;
        loading = false;
        Buttons();
    }

    /// <summary>Draws the shortcut's art as the launcher will, with the pictures chosen in this draft.</summary>
    private void Redraw(int index) => preview.Source = LauncherArt.For(draft.Items[index], store.Images, draft.SelectedImages);

    /// <summary>The icon list: Automatic, the preset icons, and Custom Image when the shortcut holds a picture.</summary>
    internal WpfComboBox IconList => icons;

    /// <summary>
    /// A snapshot of the list's titles in display order.
    /// </summary>
    internal IReadOnlyList<string> IconTitles => icons.Items.OfType<ComboBoxItem>().Select(c => (string)c.Content).ToList();

    /// <summary>The title of the icon chosen for the selected shortcut; empty when none in the list is.</summary>
    internal string SelectedIconTitle => (icons.SelectedItem as ComboBoxItem)?.Content as string ?? "";

    /// <summary>The selected shortcut's art as the launcher will draw it.</summary>
    internal ImageSource? Preview => preview.Source;

    /// <summary>Chooses the icon with this title for the selected shortcut, as picking it in the list does.</summary>
    internal void ChooseIcon(string title) =>
        icons.SelectedItem = icons.Items.OfType<ComboBoxItem>().FirstOrDefault(c => (string)c.Content == title);

    /// <summary>Gives the selected shortcut the picture in this file; a file that can't be read leaves it as it was.</summary>
    internal void SelectImage(string path) => Edit(i =>
    {
        try
        {
            // Only CatalogException is caught here; the draft is changed only when the import
            // succeeds.
            var (reference, bytes) = ShortcutImageImport.Import(path);
            draft.SetImage(i, reference, bytes);
        }
        catch (CatalogException error) { Say(error.Message); return; }
        // ShowSelected rebuilds the icon list, so the Custom Image entry appears for the new
        // picture.
        ShowSelected();
        Say("Picture chosen. Save to apply.");
    });

    private void ShowNote(int index)
    {
        loading = true;
        note.Text = draft.Items[index].Note;
        loading = false;
    }

    /// <summary>
    /// Recomputed after each change to the draft or the selection.
    /// </summary>
    private void Buttons()
    {
        var item = Selected is int i ? draft.Items[i] : null;
        // Stock shortcuts can't be deleted, only made inactive.
        delete.IsEnabled = item is { IsStock: false };
        undo.IsEnabled = draft.CanUndoRemoval;
        // Enabled for any selection, including the first and last rows; the draft's Move decides
        // whether anything moves.
        up.IsEnabled = down.IsEnabled = item != null;
        // Save needs both a writable store and unsaved changes.
        save.IsEnabled = store.Writable && draft.HasChanges;
    }

    private void Add(ShortcutKind kind)
    {
        // The draft returns no index when the companion is full.
        if (draft.Add(kind) is not int index) { Say("This companion already has the most shortcuts it can hold (128)."); return; }
        Fill(index);
        // Focusing the name with its text selected lets typing replace the new shortcut's label at
        // once.
        label.Focus();
        label.SelectAll();
    }

    private void Choose(int index)
    {
        var item = draft.Items[index];
        // The app dialog starts in the parent folder of the current destination, while the folder
        // dialog starts at the destination itself.
        string? start = item.Destination.Length > 0 ? System.IO.Path.GetDirectoryName(item.Destination) : null;
        string? path = null;
        if (item.Kind == ShortcutKind.Folder)
        {
            var dialog = new Microsoft.Win32.OpenFolderDialog { Title = "Choose the folder for " + item.Label };
            if (item.Destination.Length > 0) dialog.InitialDirectory = item.Destination;
            if (dialog.ShowDialog(this) == true) path = dialog.FolderName;
        }
        else
        {
            // DereferenceLinks is off, so choosing a .lnk file returns the shortcut file's own
            // path rather than its target.
            var dialog = new Microsoft.Win32.OpenFileDialog { Title = "Choose the app for " + item.Label, Filter = "Apps (*.exe;*.lnk)|*.exe;*.lnk|All files|*.*", DereferenceLinks = false };
            if (start != null) dialog.InitialDirectory = start;
            if (dialog.ShowDialog(this) == true) path = dialog.FileName;
        }
        // Cancelling either dialog leaves the draft untouched.
        if (path == null) return;
        draft.SelectFile(index, path);
        ShowSelected();
    }

    /// <summary>Writes the draft through the store; returns false, with the reason shown, when it was refused.</summary>
    internal bool Commit()
    {
        // The selected id is remembered so the same shortcut stays selected in the rebuilt list.
        var id = Selected is int i ? draft.Items[i].Id : null;
        try { store.SaveDraft(draft); }
        catch (CatalogException error) { Say(error.Message); return false; }
        // After a successful save the draft is rebuilt from what the store now holds, which also
        // clears HasChanges.
        draft = new ShortcutDraft(store.Shortcuts);
        Fill(id is null ? 0 : Math.Max(0, draft.Items.FindIndex(s => s.Id == id)));
        Say("Saved.");
        return true;
    }

    private void Say(string text) => status.Text = text;

    /// <summary>
    /// The Setups… menu: saves the companion's setup under a name, or replaces it with a built-in,
    /// saved or backed-up one, the one replaced kept under Backups.
    /// </summary>
    internal ContextMenu SetupsMenu()
    {
        var menu = new ContextMenu();
        var positions = app.PositionsFor(CompanionName);
        // Passes two flags: the first needs a writable store and positions read without error, the
        // second only a writable store.
        SetupMenu.Fill(menu, app, store, store.Writable && positions.Error is null, store.Writable, SaveSetup, Restore, editor: true, importMac: ChooseMac);
        return menu;
    }

    /// <summary>Current edits are saved first; a refused save names no setup.</summary>
    private void SaveSetup()
    {
        // Unsaved edits are committed first so the named setup holds them.
        if (draft.HasChanges && !Commit()) return;
        try
        {
            // AskName gives null when the user cancels, and nothing is saved then.
            if (SetupMenu.AskName(this) is { } name) { ShortcutSetupLibrary.SaveCurrent(store, app.PositionsFor(CompanionName), name); Say("Saved the setup " + name + "."); }
        }
        catch (CatalogException error) { Say(error.Message); }
    }

    /// <summary>Replaces the shortcuts and button positions with the setup once Confirm agrees; unsaved edits are dropped.</summary>
    private void Restore(ShortcutSetupEntry entry)
    {
        // The warning mentions dropped changes only when there are some.
        if (!Confirm("Restore " + entry.Name + "?", $"This replaces {CompanionName}'s shortcuts and button positions" + (draft.HasChanges ? " and drops your unsaved changes" : "") + ". The current setup is kept under Backups."))
            return;
        try
        {
            // The current time and BeforeRestore are handed to SwitchTo along with the loaded
            // setup, the store and the positions.
            ShortcutSetupLibrary.SwitchTo(ShortcutSetupLibrary.Load(entry), store, app.PositionsFor(CompanionName), DateTime.Now, ShortcutSetupLibrary.BeforeRestore);
        }
        catch (Exception error) when (error is CatalogException or IOException or UnauthorizedAccessException or JsonException)
        { Say(error is JsonException ? "This setup could not be read." : error.Message); return; }
        // The draft is rebuilt from the store, which drops any edits made before the restore.
        draft = new ShortcutDraft(store.Shortcuts);
        Fill(draft.Items.Count > 0 ? 0 : -1);
        Say("Restored " + entry.Name + ".");
    }

    private void ChooseMac()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Title = "Import Mac shortcuts", Filter = "Mac shortcuts (shortcuts.json)|shortcuts.json|JSON files (*.json)|*.json" };
        if (dialog.ShowDialog(this) == true) ImportMac(dialog.FileName);
    }

    /// <summary>
    /// Replaces the shortcuts with a Mac shortcuts.json once Confirm agrees, the one replaced kept
    /// under Backups; the status line says what came across and what needs attention.
    /// </summary>
    internal void ImportMac(string path)
    {
        if (!Confirm("Import Mac shortcuts?", $"This replaces {CompanionName}'s shortcuts and button positions with the Mac's" + (draft.HasChanges ? " and drops your unsaved changes" : "") + ". The current setup is kept under Backups."))
            return;
        // Assigned inside the try; the summary below is reached only when both the read and the
        // switch succeeded.
        MacImport read;
        try
        {
            read = ReadMac(path);
            // Unlike Restore, no BeforeRestore argument is passed here.
            ShortcutSetupLibrary.SwitchTo(read.Setup, store, app.PositionsFor(CompanionName), DateTime.Now);
        }
        catch (Exception error) when (error is CatalogException or IOException or UnauthorizedAccessException or JsonException)
        { Say(error is JsonException ? "This file could not be read as Mac shortcuts." : error.Message); return; }
        draft = new ShortcutDraft(store.Shortcuts);
        Fill(draft.Items.Count > 0 ? 0 : -1);
        Say(ShortcutSetupLibrary.MacSummary(read));
    }

    /// <summary>
    /// Reads a Mac shortcuts.json: its folder and app paths go into the notes, and the ShortcutImages
    /// folder and launcher-positions.json beside it bring the button pictures and positions. A
    /// picture that isn't there leaves its button on the usual icon.
    /// </summary>
    private MacImport ReadMac(string path)
    {
        // The folder holding shortcuts.json is where the pictures and launcher-positions.json are
        // looked for.
        string folder = Path.GetDirectoryName(Path.GetFullPath(path)) ?? "";
        var catalog = JsonSerializer.Deserialize<ShortcutCatalog>(File.ReadAllBytes(path), ShortcutCatalog.Json);
        // Missing lists are thrown as JsonException so the caller shows its could-not-be-read
        // message.
        if (catalog is null || catalog.Shortcuts is null || catalog.Bookmarks is null) throw new JsonException("empty");
        // Version 1 and the current version are accepted; the catalog is then stamped with the
        // current one.
        if (catalog.SchemaVersion != 1 && catalog.SchemaVersion != ShortcutCatalog.CurrentVersion) throw CatalogException.Version(catalog.SchemaVersion);
        catalog.SchemaVersion = ShortcutCatalog.CurrentVersion;
        var windows = catalog.Shortcuts.Select(ShortcutSetupLibrary.ForWindows).ToList();
        // Counts shortcuts whose destination ForWindows rewrote, comparing by index with the
        // original list.
        int macPaths = windows.Where((item, i) => item.Destination != catalog.Shortcuts[i].Destination).Count();
        catalog.Shortcuts = windows;
        var pictures = new ShortcutImageStore(folder);
        var images = new Dictionary<string, byte[]>();
        int missing = 0;
        // Each distinct picture reference is read once; a reference already found is skipped.
        foreach (var item in windows.Where(s => s.Icon is { } reference && ShortcutImageStore.Digest(reference) is not null))
        {
            if (images.ContainsKey(item.Icon!)) continue;
            if (pictures.Read(item.Icon!) is { } data) images[item.Icon!] = data;
            else { missing++; item.Icon = null; }
        }
        bool positions = File.Exists(Path.Combine(folder, "launcher-positions.json"));
        // Positions are read only when the file exists; otherwise the setup gets a fresh
        // arrangement with two columns.
        var arrangement = positions ? LauncherAssignmentStore.Read(folder, windows, LauncherGrid.Standard(app.State.LauncherScale)) : new LauncherAssignments { Columns = 2 };
        arrangement.SetupName = ShortcutSetupLibrary.MacSetupName;
        return new MacImport(new ShortcutSetup { Catalog = catalog, Images = images, Positions = arrangement }, windows.Count, images.Count, missing, macPaths, positions);
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // Refusing Confirm cancels the close, so unsaved edits stay open in the window.
        if (draft.HasChanges && !Confirm("Discard your changes?", $"{CompanionName}'s shortcuts have unsaved changes. Close without saving them?"))
            e.Cancel = true;
        base.OnClosing(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        // Unsubscribing keeps the store from calling Reload on a closed window.
        store.Changed -= Reload;
        base.OnClosed(e);
    }

    private static WpfTextBox Field(string name)
    {
        var box = new WpfTextBox { Padding = new Thickness(4, 3, 4, 3) };
        // The automation name gives screen readers a name for the box.
        AutomationProperties.SetName(box, name);
        return box;
    }
}
