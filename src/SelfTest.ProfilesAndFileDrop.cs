/*
 * Two self-test tours drive the running App through its real windows, with awaited Step or Pause
 * calls between actions. Each result goes to the check delegate as a name, a pass flag and a
 * detail string, and screenshots go through save. ProfilesTour proves that each companion has its
 * own shortcut store, that the shared catalog folder is never written, and that a first-run copy
 * of this PC's shortcut folder is complete. FileDropTour builds a scratch folder tree under output
 * and drives Move or Copy Files against it. Both tours change shared app state: enabled
 * companions, the dock design, and static hooks on the window classes. Each puts back the parts it
 * changed before returning.
 */
using System.IO;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using Cursors = System.Windows.Input.Cursors;
using Brushes = System.Windows.Media.Brushes;
using Clipboard = System.Windows.Clipboard;
using DataFormats = System.Windows.DataFormats;
using DataObject = System.Windows.DataObject;
using DragDropEffects = System.Windows.DragDropEffects;
using MenuItem = System.Windows.Controls.MenuItem;
using Point = System.Windows.Point;
using Rectangle = System.Windows.Shapes.Rectangle;
using Size = System.Windows.Size;

namespace CompanionDock;

internal static partial class SelfTest
{
    /// <summary>
    /// The first check expects exactly one profile copied from the shared catalog, Astra's, so this
    /// tour depends on what earlier tours left behind. Its detail string says as much, since
    /// Astra's active count no longer matches a fresh copy.
    /// </summary>
    static async Task ProfilesTour(App app, string output, Checker check, Action<string, Window[]> save)
    {
        // Shortcuts belong to each companion: a new install copies the shared catalog for Astra.
        var shared = app.SharedShortcuts;
        // The snapshot is taken before any edit, so each later SameFiles comparison covers
        // Bastion's edit and his restore.
        var sharedFiles = Snapshot(shared.Directory);
        var astraStore = app.ShortcutsFor("Astra");
        check("each companion keeps its own shortcuts: the new install's Astra starts with a copy of the shared catalog, in Companions\\Astra",
            app.State.ShortcutProfiles == 1 && app.State.ShortcutsFromShared.Contains("Astra")
            && string.Equals(astraStore.Directory, App.ProfileFolder("Astra"), StringComparison.OrdinalIgnoreCase)
            && File.Exists(Path.Combine(astraStore.Directory, "shortcuts.json"))
            && Enumerable.All(shared.Shortcuts, i => { var a = astraStore.Item(i.Id); return a != null && a.Kind == i.Kind; }),
            $"{astraStore.Active.Count()} active in {astraStore.Directory} (earlier tours have edited hers since)");

        // The robot companions and Bastion are turned on.
        app.SetDockDesign("torq-companion", false);
        // A companion is enabled if it is a robot or is named Bastion. Bastion's store is
        // therefore first created here, after the first run, and the following check expects it
        // not to come from the shared catalog.
        foreach (var profile in app.State.Companions) profile.Enabled = Characters.Find(profile.Name).Robot || profile.Name == "Bastion";
        app.RebuildCompanions();
        await Step(1.5);
        var bastion = app.Companion("Bastion");

        // A companion turned on later starts from its own role; its large buttons show it.
        var autoClose = LauncherWindow.AutoClose;
        // The current AutoClose value is kept and switched off while the tour drives the launcher.
        // The kept value goes back once the editor is closed.
        LauncherWindow.AutoClose = false;
        app.OpenLauncher(bastion);
        await Step(0.7);
        // The launcher is assumed to exist after the pause; the null-forgiving operator throws
        // later if OpenLauncher did not set it.
        var bastionLauncher = app.Launcher!;
        var wide = bastionLauncher.Buttons.Where(b => b.Wide).Select(b => b.Label).ToList();
        save("62-bastion-workspace", [bastion, bastionLauncher]);
        // The setups menu offers the way back to the shared catalog.
        var launcherMenu = bastionLauncher.SetupsMenuNames();
        app.CloseLauncher();
        await Step(0.3);
        // Only the first four wide labels are compared, and in order. The full list is reported so
        // a reordering is visible in the detail.
        check("a companion turned on later starts from its Mac role: Bastion's launcher has the Workspace essentials on its large buttons",
            wide.Take(4).SequenceEqual(["Gmail", "Google Drive", "Google Calendar", "Google Docs"]) && app.ShortcutsFor(bastion).Directory.EndsWith("Bastion") && !app.State.ShortcutsFromShared.Contains("Bastion"),
            string.Join(", ", wide));

        // His setups offer the way back to the shared catalog, and his edits stay his own.
        check("his launcher's setups offer the way back: your shortcuts from before", launcherMenu.Contains("Your shortcuts from before"), string.Join(", ", launcherMenu));
        var bastionStore = app.ShortcutsFor(bastion);
        // The edit goes through a draft over the current list and is saved as a whole. Add returns
        // a nullable index, and .Value throws if nothing was added.
        var draft = new ShortcutDraft(bastionStore.Shortcuts);
        var added = draft.Add(ShortcutKind.Web)!.Value;
        draft.Items[added] = draft.Items[added] with { Label = "Bastion only", Destination = "https://example.com/", IsActive = true };
        bastionStore.SaveDraft(draft);
        // One check covers both directions: the new label is in Bastion's store, it is absent from
        // Astra's, and the shared folder's files are unchanged.
        check("each companion's edits stay its own, and the shared catalog isn't touched",
            bastionStore.Shortcuts.Any(i => i.Label == "Bastion only") && !astraStore.Shortcuts.Any(i => i.Label == "Bastion only") && SameFiles(sharedFiles, Snapshot(shared.Directory)), "");

        // Edit Shortcuts opens for Bastion, and its picker switches companions.
        app.ShowShortcutEditor(bastion);
        await Step(0.8);
        var editor = app.Windows.OfType<ShortcutEditorWindow>().First();
        var forBastion = editor.CompanionName == "Bastion";
        // ShowCompanion must both report success and actually change CompanionName. The editor is
        // switched back to Bastion afterwards, so the Restore entry acts on his store.
        bool switched = editor.ShowCompanion("Astra") && editor.CompanionName == "Astra";
        editor.ShowCompanion("Bastion");
        save("63-editor-picker", [editor]);

        // The confirmation hook is replaced by one that always agrees, so the restore runs without
        // a dialog. The original delegate is put back once the click has been handled.
        Func<string, string, bool> confirm = ShortcutEditorWindow.Confirm; ShortcutEditorWindow.Confirm = (_, _) => true;
        // The entry is found by its automation name. If it is missing, no click is raised and the
        // check fails on item != null.
        var item = editor.SetupsMenu().Items.OfType<MenuItem>().FirstOrDefault(i => AutomationProperties.GetName(i) == "Restore your shortcuts from before");
        item?.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        await Step(0.3);
        ShortcutEditorWindow.Confirm = confirm;
        editor.Close();
        await Step(0.3);
        // A restore passes only if Bastion's shortcut ids match the shared catalog's ids in the
        // same order and his added shortcut is gone.
        check("Edit Shortcuts opens for the companion it came from and switches with its picker; Restore your shortcuts from before puts the shared catalog back for Bastion",
            forBastion && switched && item != null && bastionStore.Shortcuts.Select(i => i.Id).SequenceEqual(shared.Shortcuts.Select(i => i.Id)) && !bastionStore.Shortcuts.Any(i => i.Label == "Bastion only") && SameFiles(sharedFiles, Snapshot(shared.Directory)), $"for Bastion {forBastion}, switched {switched}, entry {item != null}");

        LauncherWindow.AutoClose = autoClose;

        // The first-run copy, run against a copy of THIS PC's real Shortcuts folder: the companion's own
        // folder must hold every shortcut, picture, button position and saved setup, and the real files
        // stay untouched. Skipped on a PC with nothing there yet, and everything it makes is removed.
        var currentDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CompanionDock");
        // The copy test runs only when this PC has a shortcuts.json; otherwise a passing check
        // records that it was skipped.
        if (File.Exists(Path.Combine(currentDir, "shortcuts.json")))
        {
            // Taken before anything is copied, so the final comparison shows the real folder was
            // only read.
            var realFiles = Snapshot(currentDir);
            var realCopy = Path.Combine(output, "real-copy");
            // A copy left by an earlier run is removed first. File.Copy without overwrite throws
            // when the target already exists.
            if (Directory.Exists(realCopy)) Directory.Delete(realCopy, recursive: true);
            var realCopyShared = Path.Combine(realCopy, "shared");
            Directory.CreateDirectory(realCopyShared);
            // Only these two files are copied, and each one only if present.
            foreach (var file in new[] { "shortcuts.json", "launcher-positions.json" })
                if (File.Exists(Path.Combine(currentDir, file))) File.Copy(Path.Combine(currentDir, file), Path.Combine(realCopyShared, file));
            // Each folder is copied flat: its top-level files only, not subfolders.
            foreach (var folder in new[] { "ShortcutImages", "SavedSetups" })
            {
                if (!Directory.Exists(Path.Combine(currentDir, folder))) continue;
                Directory.CreateDirectory(Path.Combine(realCopyShared, folder));
                foreach (var file in Directory.GetFiles(Path.Combine(currentDir, folder))) File.Copy(file, Path.Combine(realCopyShared, folder, Path.GetFileName(file)));
            }
            // Both stores are built over the scratch copy, so the copy under test reads and writes
            // nothing in the real folder.
            var realShared = new ShortcutStore(new ShortcutRepository(realCopyShared), app.StarterShortcuts);
            var companionDir = Path.Combine(realCopy, "Companions", "Windup Knight");
            // The companion store is seeded from a function that returns `with { }` copies of the
            // shared records. Changes to the companion's records then cannot reach realShared's.
            var companionStore = new ShortcutStore(new ShortcutRepository(companionDir), () => realShared.Shortcuts.Select(s => s with { }).ToList());
            var grid = LauncherGrid.Standard(app.State.LauncherScale);
            var positions = new LauncherAssignmentStore(companionDir, companionStore.Shortcuts, grid);
            string? copyError = null;
            // Catalog and IO failures are caught so their message appears in the check's detail.
            // Any other exception ends the tour.
            try { App.CopyShared(realShared, companionStore, positions, grid); }
            catch (Exception ex) when (ex is CatalogException or IOException) { copyError = ex.Message; }
            // Each visible button on every page must hold the same id as in this PC's Shortcuts folder.
            var sharedLayout = LauncherAssignmentStore.Read(realCopyShared, realShared.Shortcuts, grid);
            // The range always includes page 0, even when PageCount returns 0. For example, a
            // PageCount of 3 compares every visible slot on pages 0, 1 and 2.
            bool matched = Enumerable.Range(0, Math.Max(1, sharedLayout.PageCount(realShared.Shortcuts)))
                .SelectMany(page => LauncherSlot.Visible(page, grid))
                .All(slot => sharedLayout.IdAt(slot, realShared.Shortcuts) == positions.Value.IdAt(slot, companionStore.Shortcuts));
            // Only string icons that produce a digest count as pictures, and duplicates collapse.
            // Every one must be present in the companion's images.
            var realImages = realShared.Shortcuts.Select(i => i.Icon).OfType<string>().Where(r => ShortcutImageStore.Digest(r) != null).Distinct().ToList();
            int realSetups = ShortcutSetupLibrary.Saved(realCopyShared).Count, copySetups = ShortcutSetupLibrary.Saved(companionDir).Count;
            check("the first-run copy, made from a read-only copy of this PC's real shortcuts: every shortcut, edit, picture, button position and saved setup comes along, and the real files are untouched",
                copyError == null && companionStore.Shortcuts.SequenceEqual(realShared.Shortcuts) && realImages.All(companionStore.Images.Contains)
                && matched && copySetups == realSetups && SameFiles(realFiles, Snapshot(currentDir)),
                $"{realShared.Shortcuts.Count} shortcuts ({realShared.Active.Count()} active), {realImages.Count} pictures, {realSetups} saved setups; same shortcuts {companionStore.Shortcuts.SequenceEqual(realShared.Shortcuts)} ({companionStore.Shortcuts.Count}), pictures {realImages.All(companionStore.Images.Contains)}, positions match {matched}, real files unchanged {SameFiles(realFiles, Snapshot(currentDir))}"
                + (companionStore.Shortcuts.Zip(realShared.Shortcuts).FirstOrDefault(z => z.First != z.Second) is ({ } a, { } b) ? $"; first difference {a.Id}: {a.Label}/{a.IsActive}/{a.Destination} vs {b.Label}/{b.IsActive}/{b.Destination}" : "")
                    + (copyError != null ? "; " + copyError : ""));
            // This delete runs only when the check completes. A copy left by an exception is
            // removed by the delete at the start of the next run.
            Directory.Delete(realCopy, recursive: true);
        }
        else check("the first-run copy from this PC's real shortcuts (none here, so not run)", true, "no shortcuts.json in " + currentDir);

        // Bastion is turned off again and only the robots stay enabled.
        foreach (var profile in app.State.Companions) profile.Enabled = Characters.Find(profile.Name).Robot;
        app.RebuildCompanions();
        await Step(1);

        // The saved shortcut files of a folder, by path, with their bytes.
        Dictionary<string, byte[]> Snapshot(string directory) => ReadSettingsFiles(directory);
        Task Step(double seconds) => Pause(seconds);
    }

    /// <summary>Files dragged to a companion: the drop surface and the travel pose appear, Move or Copy Files
    /// opens beside the companion and holds it in place, a colliding name is kept beside the old file, Move
    /// refuses a folder inside itself, and new drops wait while files are moving; the other windows open
    /// beside the companion too.</summary>
    static async Task FileDropTour(App app, string output, Checker check, Action<string, Window[]> save)
    {
        // A synthetic world: two folders, three things to drop (one a folder, one with a name that
        // collides in the target), then a second drop and a copy that's held open to show the queue.
        string scratch = Path.Combine(output, "file-drop"), from = Path.Combine(scratch, "from"), to = Path.Combine(scratch, "to");
        // Starting from an empty scratch tree makes the name collisions below predictable.
        if (Directory.Exists(scratch)) Directory.Delete(scratch, recursive: true);
        Directory.CreateDirectory(Path.Combine(from, "Album"));
        Directory.CreateDirectory(to);
        string report = Path.Combine(from, "report.txt"), notes = Path.Combine(from, "notes.md"), album = Path.Combine(from, "Album");
        File.WriteAllText(report, "new"); File.WriteAllText(notes, "notes"); File.WriteAllText(Path.Combine(album, "one.jpg"), "1");
        // The two report.txt files have different contents, "new" and "old", so the checks can
        // tell which one ended up where.
        File.WriteAllText(Path.Combine(to, "report.txt"), "old");
        var store = app.ShortcutsFor("Astra");
        var draft = new ShortcutDraft(store.Shortcuts);
        // A folder shortcut to the target lets the window offer it by label. The shortcut is
        // removed again at the end of the tour.
        var added = draft.Add(ShortcutKind.Folder)!.Value;
        draft.Items[added] = draft.Items[added] with { Label = "Drop Test", Destination = to, IsActive = true, Note = "Self-test drop folder" };
        store.SaveDraft(draft);
        app.SetDockDesign("torq-companion", false);
        foreach (var profile in app.State.Companions) profile.Enabled = Characters.Find(profile.Name).Robot;
        app.RebuildCompanions();
        await Pause(1.5);
        var astra = app.Companion("Astra");

        // The surface and the travel pose arrive together with the drag, and go together when it leaves.
        astra.SetFileDragHover(true);
        astra.ShowDropSurface();
        await Pause(0.4);
        var surface = astra.DropSurface;
        string receivingPose = astra.CurrentPose;
        // Screen bounds come in device pixels; the Around math works in the companion's DIPs.
        var screenBounds = System.Windows.Forms.Screen.FromHandle(new WindowInteropHelper(astra).Handle).Bounds;
        var dpi = VisualTreeHelper.GetDpi(astra);
        // The expected rectangle comes from Around, using the companion's rectangle and its
        // screen, both in DIPs. The check compares Left, Width and Height within one DIP; Top is
        // reported but not compared.
        var expected = DropSurfaceWindow.Around(
            new Rect(astra.Left, astra.Top, astra.Width, astra.Height),
            new Rect(screenBounds.Left / dpi.DpiScaleX, screenBounds.Top / dpi.DpiScaleY,
                     screenBounds.Width / dpi.DpiScaleX, screenBounds.Height / dpi.DpiScaleY));
        save("60-drop-surface", surface == null ? [astra] : [astra, surface]);
        // BeginWalk returns false while the companion is held, and the check requires it to be
        // held while receiving.
        bool heldInPlace = !astra.BeginWalk(0.1);
        check("files dragged over a companion: a cyan outline, its travel pose, and a larger \"Drop files here\" area 48 around it",
            astra.ReceivingFiles && receivingPose.StartsWith("flight-") && surface is { IsVisible: true }
            && Math.Abs(surface.Left - expected.Left) < 1 && Math.Abs(surface.Width - expected.Width) < 1 && Math.Abs(surface.Height - expected.Height) < 1
            && surface.Width > astra.Width && heldInPlace,
            $"{receivingPose}; surface {(surface == null ? "none" : $"{surface.Left:F0},{surface.Top:F0} {surface.Width:F0}x{surface.Height:F0}")}");
        // Only the surface is closed here. The next check expects that alone to clear
        // ReceivingFiles and end the travel pose.
        surface?.Close();
        await Pause(0.3);
        check("when the drag leaves, the outline and the area go and the companion rests",
            !astra.ReceivingFiles && astra.DropSurface == null && !astra.CurrentPose.StartsWith("flight-"), astra.CurrentPose);

        // report.txt is in both drops, so the merged list should hold report, notes and Album:
        // three items.
        app.FilesDropped(astra, [report, notes]);
        app.FilesDropped(astra, [album, report]); // report.txt again: it is listed once
        await Pause(0.6);
        var window = app.FileDrop!;
        check("dropping files opens Move or Copy Files beside the companion; a second drop joins the first (each item once); your saved folders are offered",
            window.IsVisible && window.Sources.Count == 3 && window.Summary == "Where should these 3 items go?"
            && window.FolderNames.Contains("Drop Test") && Beside(window, astra) && !astra.BeginWalk(0.1),
            window.Summary + "; folders " + string.Join(", ", window.FolderNames) + $"; at {window.Left:F0},{window.Top:F0} (expected {ExpectedOrigin(window, astra).Item1:F0},{ExpectedOrigin(window, astra).Item2:F0}; {window.Width:F0}x{window.Height:F0}); held {!astra.BeginWalk(0.1)}");

        window.Choose("Drop Test");
        // Copy is awaited to the end. report.txt collides in the target, so the expected copy is
        // "report 2.txt" and the old file keeps "old".
        await window.Copy();
        await Pause(0.3);
        save("61-move-or-copy", [window]);
        check("Copy: everything lands in the folder, the one with a matching name as \"report 2.txt\", nothing replaced, the originals kept",
            window.IsFinished && window.StatusText == "Copied 3 items."
            && File.ReadAllText(Path.Combine(to, "report 2.txt")) == "new" && File.ReadAllText(Path.Combine(to, "report.txt")) == "old"
            && File.Exists(Path.Combine(to, "Album", "one.jpg")) && File.Exists(report) && File.Exists(notes)
            && window.FilesText.Contains("report.txt — Copied"), window.StatusText);
        window.Close();
        await Pause(0.3);

        // Move: the file already in the folder is refused, and a folder can't go inside itself.
        app.FilesDropped(astra, [notes, Path.Combine(to, "report.txt"), to]);
        await Pause(0.5);
        window = app.FileDrop!;
        window.Choose("Drop Test");
        await window.Move();
        await Pause(0.3);
        check("Move: the item leaves its old place; one already in the folder and the folder itself are refused, and nothing else stops",
            window.StatusText == "Moved 1 of 3. Check the details above; failed items were not retried."
            && !File.Exists(notes) && File.Exists(Path.Combine(to, "notes.md"))
            && window.FilesText.Contains("already in the selected folder") && window.FilesText.Contains("cannot be placed inside itself"), window.StatusText);
        window.Close();
        await Pause(0.3);

        // While files are moving the window stays open and new drops wait.
        var gate = new TaskCompletionSource<IReadOnlyList<FileDropResult>>();
        app.FilesDropped(astra, [report]);
        await Pause(0.4);
        window = app.FileDrop!;
        window.Choose("Drop Test");
        window.Execute = (_, _, _) => gate.Task;
        var pending = window.Copy();
        await Pause(0.2);
        window.Close(); // cannot come down while it is moving
        await Pause(0.2);
        // Captured while the copy is still pending: the window must still be shown and busy, and
        // the app must refuse new files.
        bool stayed = window.IsVisible && window.IsBusy && !app.CanTakeFiles;
        // The result is made up; no file named "report 3.txt" is written, because Execute was
        // replaced.
        gate.SetResult([new FileDropResult(report, Path.Combine(to, "report 3.txt"), null, null)]);
        await pending;
        // The second close comes after the copy finished, and the check then expects app.FileDrop
        // to be null.
        window.Close(); // now that it has finished
        await Pause(0.3);
        check("while files are moving the window stays open and new drops wait", stayed && app.FileDrop == null && app.CanTakeFiles, "stayed " + stayed);

        // Each window is closed once its position is checked, before the next one opens. The check
        // needs all four names in the list.
        var placed = new List<string>();
        app.ShowClipboard(astra);
        await Pause(0.5);
        if (app.ClipboardWindow is { } clipboard) { if (Beside(clipboard, astra)) placed.Add("Clipboard"); clipboard.Close(); }
        app.ShowReminderList(astra);
        await Pause(0.5);
        if (app.Windows.OfType<ReminderListWindow>().FirstOrDefault() is { } reminders) { if (Beside(reminders, astra)) placed.Add("Reminders"); reminders.Close(); }
        app.ShowShortcutEditor(astra);
        await Pause(0.8);
        if (app.Windows.OfType<ShortcutEditorWindow>().FirstOrDefault() is { } editor) { if (Beside(editor, astra)) placed.Add("Edit Shortcuts"); editor.Close(); }
        app.ShowSettings(astra);
        await Pause(0.8);
        if (app.Windows.OfType<SettingsWindow>().FirstOrDefault() is { } settings) { if (Beside(settings, astra)) placed.Add("Settings"); settings.Close(); }
        await Pause(0.3);
        check("Clipboard, Reminders, Edit Shortcuts and Settings open beside the companion they came from, inside its screen", placed.Count == 4, string.Join(", ", placed));

        // Put this PC's Astra back as she was: the drop-only folder leaves her list.
        draft = new ShortcutDraft(store.Shortcuts);
        // The folder is found by its label. FindIndex returns -1 when it is absent, and then
        // nothing is removed or saved.
        int dropFolder = draft.Items.FindIndex(i => i.Label == "Drop Test");
        if (dropFolder >= 0) { draft.Remove(dropFolder); store.SaveDraft(draft); }

        // Where the app places a window beside the companion: the origin worked out from the
        // companion's body, its screen and the dock in the way, as when the window was opened.
        (double, double) ExpectedOrigin(Window window, CompanionWindow near)
        {
            Box[] obstructions = app.Dock is { IsVisible: true } dock && !dock.SeatWindows.Contains(near)
                ? [new(dock.Left, dock.Top, dock.ActualWidth, dock.ActualHeight)]
                : [];
            return LauncherPlacement.UtilityOrigin(BodyBox(near), (window.Width, window.Height), LauncherWindow.WorkArea(near), obstructions);
        }

        // The window stands at that origin, within a DIP, and wholly inside the companion's screen.
        bool Beside(Window window, CompanionWindow near)
        {
            var (left, top) = ExpectedOrigin(window, near);
            var area = LauncherWindow.WorkArea(near);
            return Math.Abs(window.Left - left) < 1 && Math.Abs(window.Top - top) < 1
                && window.Left >= area.X - 1 && window.Top >= area.Y - 1
                && window.Left + window.Width <= area.MaxX + 1 && window.Top + window.Height <= area.MaxY + 1;
        }
    }
}
