/*
 * Writes a Mac shortcuts export to disk, made of a generated PNG button picture and a
 * shortcuts.json, and seeds the launcher positions. It then drives the shortcut editor to import
 * that export, captures the editor and the launcher, and checks the imported list, the status text
 * and the launcher layout. Finally it restores the earlier shortcuts from Setups › Backups. Each
 * UI step is followed by an awaited Pump, the Confirm hook and the AutoClose flag are swapped and
 * later put back, and the export folder is deleted at the end.
 */
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CompanionDock;

internal static partial class SelfTest
{
    public static async Task MacImportTour(string output, App app, Action<string, Window[]> save, Checker check)
    {
        var folder = Path.Combine(output, "Mac Companion Dock");
        // Removes any folder left from an earlier run, so the import sees only the files written
        // here.
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
        Directory.CreateDirectory(Path.Combine(folder, "ShortcutImages"));
        // Draws a 64×64 picture with a 56×56 rounded square inset 4 pixels on each side, which
        // gives the import real PNG bytes to carry.
        var picture = new RenderTargetBitmap(64, 64, 96, 96, PixelFormats.Pbgra32);
        var drawing = new DrawingVisual();
        using (var context = drawing.RenderOpen()) context.DrawRoundedRectangle(Brushes.MediumPurple, null, new Rect(4, 4, 56, 56), 12, 12);
        picture.Render(drawing);
        byte[] pictureBytes;
        using (var buffer = new MemoryStream()) { var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(picture)); encoder.Save(buffer); pictureBytes = buffer.ToArray(); }
        var pictureKey = ShortcutImageStore.Reference(pictureBytes);
        // The picture is stored under the Digest of its reference key plus ".png", and the same
        // key is written below as the studio shortcut's icon.
        File.WriteAllBytes(Path.Combine(folder, "ShortcutImages", ShortcutImageStore.Digest(pictureKey) + ".png"), pictureBytes);
        var macShortcuts = Path.Combine(folder, "shortcuts.json");
        // Holds four shortcuts. The "documents" entry is a folder with a Mac path, which the later
        // check expects to be flagged as needing a Windows location.
        File.WriteAllText(macShortcuts, "{\"schemaVersion\":2,\"shortcuts\":[{\"id\":\"youtube\",\"label\":\"YouTube\",\"kind\":\"web\",\"destination\":\"https://www.youtube.com/\",\"note\":\"Watch later\",\"isActive\":true},{\"id\":\"documents\",\"label\":\"Documents\",\"kind\":\"folder\",\"destination\":\"/Users/alex/Documents\",\"note\":\"\",\"isActive\":true},{\"id\":\"studio\",\"label\":\"My Studio\",\"kind\":\"web\",\"destination\":\"https://example.com/\",\"note\":\"\",\"icon\":\"" + pictureKey + "\",\"isActive\":true},{\"id\":\"notion-site\",\"label\":\"Notion\",\"kind\":\"web\",\"destination\":\"https://www.notion.so/\",\"note\":\"\",\"isActive\":true}],\"bookmarks\":{}}");
        // Places YouTube on the first wide slot of page 0. Its other slots are removed first so
        // that it occupies only one slot, which the launcher check later expects to show.
        var grid = LauncherGrid.Standard(1);
        var seedShortcuts = new List<Shortcut> { new() { Id = "youtube", Label = "YouTube", Kind = ShortcutKind.Web, Destination = "https://www.youtube.com/", Note = "" } };
        var positionStore = new LauncherAssignmentStore(folder, seedShortcuts, grid);
        var draft = positionStore.Value.Clone();
        var wide = LauncherSlot.Visible(0, grid).First(s => s.Wide);
        foreach (var key in draft.Slots.Where(p => p.Value == "youtube").Select(p => p.Key).ToList()) draft.Slots.Remove(key);
        draft.Slots[wide.Key] = "youtube";
        positionStore.Save(draft);
        var companion = app.Speaker();
        var list = app.ShortcutsFor(companion);
        // Snapshot of the shortcut ids before the import, compared again after the backup is
        // restored.
        var before = list.Shortcuts.Select(s => s.Id).ToList();

        app.ShowShortcutEditor(null);
        await Pump(0.8);
        var editor = app.Windows.OfType<ShortcutEditorWindow>().First();
        var setups = editor.SetupsMenu().Items.OfType<MenuItem>();
        // Looked up by automation name. If the item is missing, the result is null and the check
        // fails.
        var importMac = setups.FirstOrDefault(i => AutomationProperties.GetName(i) == "Import Mac shortcuts…");
        // Confirm now accepts every prompt, and the previous handler stays saved until the backup
        // step is done.
        var previous = ShortcutEditorWindow.Confirm;
        ShortcutEditorWindow.Confirm = (_, _) => true;
        editor.ImportMac(macShortcuts);
        await Pump(0.4);
        // Read after the import. The check expects an empty Destination, with the Mac path kept in
        // Note.
        var replaced = list.Item("documents");
        editor.Select("documents");
        await Pump(0.3);
        save("79-mac-import", new[] { editor });
        var status = editor.Status;
        // The status must begin with the exact ordinal prefix, so any wording change in the
        // message fails this check.
        check("Edit Shortcuts › Setups… offers Import Mac shortcuts…, and importing a Mac shortcuts.json replaces the companion's shortcuts with the Mac's, its picture and positions included, and says what needs attention",
              importMac is { IsEnabled: true }
              && list.Shortcuts.Select(s => s.Id).Take(4).SequenceEqual(new[] { "youtube", "documents", "studio", "notion-site" })
              && replaced is not null && replaced.Destination == "" && replaced.Note.Contains("/Users/alex/Documents")
              && list.Images.Contains(pictureKey)
              && status.StartsWith("Imported 4 Mac shortcuts with 1 button picture and the Mac's button positions. 1 folder or app needs its Windows location", StringComparison.Ordinal),
              $"'{status}'");
        editor.Close();
        await Pump(0.3);

        // AutoClose is turned off so the launcher stays open for the capture, and it is restored
        // once the launcher is closed.
        var autoClose = LauncherWindow.AutoClose;
        LauncherWindow.AutoClose = false;
        app.OpenLauncher(companion, false);
        await Pump(0.8);
        var launcher = app.Launcher!;
        var firstWide = launcher.Buttons.Where(b => b.Wide).Select(b => b.Label).FirstOrDefault();
        var studio = launcher.Buttons.FirstOrDefault(b => b.Item?.Id == "studio");
        save("80-mac-import-launcher", new Window[] { companion, launcher });
        check("its launcher is titled Mac shortcuts, with YouTube on its first large button as on the Mac and My Studio showing its picture",
              launcher.Heading == companion.Profile.Name + " · Mac shortcuts" && firstWide == "YouTube" && studio is not null && LauncherArt.Describe(studio.Item!, list.Images) == "custom",
              $"'{launcher.Heading}'; first large button {firstWide}; My Studio {(studio == null ? "missing" : LauncherArt.Describe(studio.Item!, list.Images))}");

        // Whatever import happens, the companion can step back to what it had.
        app.CloseLauncher();
        await Pump(0.3);
        LauncherWindow.AutoClose = autoClose;

        app.ShowShortcutEditor(null);
        await Pump(0.8);
        editor = app.Windows.OfType<ShortcutEditorWindow>().First();
        // Takes the first entry under the Backups submenu. If the menu or the entry is absent,
        // backup is null, nothing is clicked, and the check fails.
        var backup = editor.SetupsMenu().Items.OfType<MenuItem>().FirstOrDefault(i => i.Header as string == "Backups")?.Items.OfType<MenuItem>().FirstOrDefault();
        // Raising ClickEvent triggers the menu item's click handlers as a user click would.
        backup?.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        await Pump(0.4);
        ShortcutEditorWindow.Confirm = previous;
        editor.Close();
        await Pump(0.3);
        check("the companion's previous shortcuts come back from Setups… › Backups",
              backup is not null && list.Shortcuts.Select(s => s.Id).SequenceEqual(before),
              $"{list.Shortcuts.Count} shortcuts, same as before {list.Shortcuts.Select(s => s.Id).SequenceEqual(before)}");

        // Removes the export folder once all checks have run.
        Directory.Delete(folder, true);

        Task Pump(double seconds) => Pause(seconds);
    }
}
