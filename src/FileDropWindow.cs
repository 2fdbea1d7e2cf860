/*
 * Runs the confirmation for files dropped on a companion. Present merges each drop into Sources
 * and lists the companion's active folder shortcuts. Copy or Move calls Begin, which rechecks the
 * chosen shortcut, runs the transfer through Execute off the UI thread, and then shows the summary
 * and per-file details. IsBusy and IsFinished are the shared state that gates every button, any
 * further transfer, and closing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CompanionDock;

public sealed class FileDropWindow : Window
 {
     readonly App app;
     readonly TextBlock summary, folderPath, status;
     readonly TextBox files;
     readonly ComboBox folderList;
     readonly Button edit, cancel, copy, move;
     /// <summary>
     /// Kept in step with folderList's items, so combo index i is folders[i]; the disabled
     /// placeholder shown when this list is empty has no entry here.
     /// </summary>
     List<Shortcut> folders = [];
     public CompanionWindow? Companion { get; private set; }

     /// <summary>
     /// Falls back to the app-wide store only while no companion has been presented yet.
     /// </summary>
     ShortcutStore Store => Companion is null ? app.Shortcuts
         : app.ShortcutsFor(Companion);
     public IReadOnlyList<string> Sources { get; private set; } = [];
     public bool IsBusy { get; private set; }
     public bool IsFinished { get; private set; }
     public IReadOnlyList<FileDropResult> Results { get; private set; } = [];
     internal string StatusText => status.Text;
     internal string FilesText => files.Text;
     internal string Summary => summary.Text;
     internal IReadOnlyList<string> FolderNames =>
         [.. folders.Select(f => f.Label)];
     // Seam for tests — the real file transfer runs here.
     internal Func<IReadOnlyList<string>, string, FileDropOperation,
         Task<IReadOnlyList<FileDropResult>>> Execute { get; set; } =
         (sources, folder, operation) => Task.Run(() =>
             FileDropTransfer.Run(sources, folder, operation));

     public FileDropWindow(App app)
     {
         this.app = app;
         Title = Edition.Name;
         var icon = App.Icon("Dock"); if (icon is not null) Icon = icon;
         WindowStyle = WindowStyle.None; AllowsTransparency = true;
         Background = Brushes.Transparent; ShowInTaskbar = false;
         Topmost = true; SizeToContent = SizeToContent.WidthAndHeight;
         Width = 380;
         Content = new Border { Style = (Style)Application.Current.FindResource("Panel"), Child = new StackPanel { Children =
         {
             (summary = new() { Style = (Style)Application.Current.FindResource("Title"),
                 TextWrapping = TextWrapping.Wrap }),
             Label("File names"),
             (files = new TextBox { IsReadOnly = true, MaxHeight = 120,
                 VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                 BorderThickness = new(0), Padding = new(0),
                 Background = Brushes.Transparent, Foreground = Brushes.White,
                 TextWrapping = TextWrapping.Wrap }),
             (folderList = new ComboBox { Margin = new(0, 10, 0, 4) }),
             (folderPath = new() { Style = (Style)Application.Current.FindResource("Caption"),
                 TextWrapping = TextWrapping.Wrap }),
             (status = new() { Style = (Style)Application.Current.FindResource("Caption"),
                 Margin = new(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap }),
             actions(edit = App.Button("Edit Shortcuts"), cancel = App.Button("Cancel"),
                 out copy, out move) }} };
         // Edit and Cancel do nothing during a transfer; Edit closes this window and opens the
         // shortcut editor for the same companion.
         edit.Click += (_, _) => { if (!IsBusy) { var companion = Companion; Close(); app.ShowShortcutEditor(companion); } };
         cancel.Click += (_, _) => { if (!IsBusy) Close(); };
         copy.Click += (_, _) => Begin(FileDropOperation.Copy);
         move.Click += (_, _) => Begin(FileDropOperation.Move);
         folderList.SelectionChanged += (_, _) => ShowFolder();

         static Label Label(string text) => new() { Content = text,
             Style = (Style)Application.Current.FindResource("Control"),
             Margin = new(0, 10, 0, 0) };
         // Builds Copy and Move here and hands them out through out parameters, so the readonly
         // fields are still assigned inside the constructor.
         StackPanel actions(Button first, Button second, out Button third,
             out Button fourth)
         {
             third = App.Button("Copy", primary: true);
             fourth = App.Button("Move", secondary: true);
             return new() { Orientation = Orientation.Horizontal,
                 HorizontalAlignment = HorizontalAlignment.Right,
                 Margin = new(0, 14, 0, 0), Children = { first, second, third, fourth } };
         }
     }

     /// <summary>
     /// Returns false and changes nothing while a transfer runs or when UniqueSources leaves no
     /// paths; otherwise it shows or refreshes the window and returns true.
     /// </summary>
     public bool Present(CompanionWindow companion, IEnumerable<string> paths)
     {
         if (IsBusy) return false;
         var incoming = FileDropTransfer.UniqueSources(paths);
         if (incoming.Count == 0) return false;
         // A fresh drop stands alone; a drop onto an open, unfinished
         // confirmation adds to it, deduplicated.
         Sources = FileDropTransfer.UniqueSources(
             (IsVisible && !IsFinished ? Sources : []).Concat(incoming));
         Companion = companion;
         // Clearing the finished state lets a finished window take a new drop and enable Copy and
         // Move again.
         IsFinished = false; Results = [];
         status.Text = "Choose a folder, then click Copy or Move.";
         summary.Text = FileDropTransfer.Question(Sources.Count);
         files.Text = FileDropTransfer.Listing(Sources);
         // A refreshed list keeps the folder the user had chosen.
         string? previous = (folderList.SelectedItem as ComboBoxItem)?.Tag as string;
         folders = Store.Active.Where(s => s.Kind == ShortcutKind.Folder && s.Destination.Length > 0).ToList();
         folderList.Items.Clear();
         foreach (var folder in folders)
             folderList.Items.Add(new ComboBoxItem { Content = folder.Label, Tag = folder.Id });
         if (folders.Count == 0) { folderList.Items.Add(new ComboBoxItem {
             Content = "No active saved folders", IsEnabled = false });
             status.Text = "Add or activate a folder in Edit Shortcuts, then drop your files again."; }
         // FindIndex gives -1 for a missing or null previous id, so Max picks the first item; with
         // no folders that item is the placeholder, which SelectedFolder maps to null.
         folderList.SelectedIndex = Math.Max(0, folders.FindIndex(f => f.Id == previous));
         cancel.Content = "Cancel";
         UpdateControls(); ShowFolder();
         // Placement happens only on the first show, so a window that is already open stays where
         // it is.
         if (!IsVisible)
         {
             /* position the confirmation beside its companion */
             app.PlaceBeside(this, companion);
             Show();
         }
         Activate(); folderList.Focus();
         return true;
     }

     /// <summary>
     /// Null both for no selection and for the placeholder, whose index lies past the end of
     /// folders.
     /// </summary>
     Shortcut? SelectedFolder {
         get => folderList.SelectedIndex < 0 || folderList.SelectedIndex >= folders.Count
             ? null : folders[folderList.SelectedIndex]; }
     internal bool Choose(string label)
     {
         int index = folders.FindIndex(f => f.Label == label);
         if (index < 0) return false;
         folderList.SelectedIndex = index;
         return true;
     }
     void ShowFolder()
     {
         var folder = SelectedFolder;
         if (folder is null) { folderPath.Text = ""; return; }
         // Resolve can throw CatalogException; its message is then shown in the path's place.
         try { folderPath.Text = Store.Resolve(folder); }
         catch (CatalogException e) { folderPath.Text = e.Message; }
     }
     void UpdateControls()
     {
         bool editable = !IsBusy && !IsFinished;
         folderList.IsEnabled = editable && folders.Count > 0;
         // Copy and Move need a folder and a window that is neither busy nor finished, while Edit
         // and Cancel stay usable after finishing.
         copy.IsEnabled = move.IsEnabled = editable && folders.Count > 0;
         edit.IsEnabled = cancel.IsEnabled = !IsBusy;
     }
     internal Task Copy() => Begin(FileDropOperation.Copy);
     internal Task Move() => Begin(FileDropOperation.Move);

     async Task Begin(FileDropOperation operation)
     {
         // Silently ignores the click while busy, after finishing, with no sources, or with the
         // placeholder selected.
         if (IsBusy || IsFinished || Sources.Count == 0 || SelectedFolder is not { } shortcut) return;

         string folder;
         try
         {
             // React to changes made while the window was open instead
             // of using a stale resolved destination.
             var current = Store.Item(shortcut.Id);
             // Compares against the snapshot taken in Present, so a deleted, retyped, deactivated
             // or redirected shortcut aborts the transfer.
             if (current is null || current.Kind != ShortcutKind.Folder || !current.IsActive || current.Destination != shortcut.Destination)
                 throw CatalogException.Invalid("That saved folder changed. Close this window and drop the files again.");
             folder = Store.Resolve(current);
         }
         catch (CatalogException e) { status.Text = e.Message; return; }
         // IsBusy is set before awaiting, so further clicks and closing are refused during the
         // transfer.
         IsBusy = true; UpdateControls(); status.Text = operation == FileDropOperation.Copy ? "Copying…" : "Moving…";
         // Awaited from the UI thread, so the lines after it resume there and may touch the
         // controls.
         IReadOnlyList<FileDropResult> results;
         try { results = await Execute(Sources, folder, operation); }
         catch (Exception e) { IsBusy = false; UpdateControls(); status.Text = e.Message; return; }
         IsBusy = false; IsFinished = true; Results = results; UpdateControls();
         cancel.Content = "Done";
         status.Text = FileDropTransfer.Summary(operation, results);
         files.Text = FileDropTransfer.Details(operation, results);
     }
     protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
     {
         // Refuses to close mid-transfer, so the results still land in a visible window.
         if (IsBusy) e.Cancel = true;
         base.OnClosing(e);
     }
 }
