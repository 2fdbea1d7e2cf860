/*
 * Keeps named shortcut setups as JSON files with fresh GUID names in one folder and lists them by
 * reading only each file's name, flag and date, cached in a static dictionary keyed by path.
 * Saving validates the name, writes a temporary file, then hands it to AtomicFile.Replace.
 * SwitchTo exports the current setup first and passes a save of it as an automatic backup to
 * RestoreSetup. Prepare rebuilds an imported catalog: ForWindows moves invalid destinations into
 * notes, stock shortcuts the import lacks come back inactive, and orphaned bookmarks are dropped.
 * MacSummary words the result of a Mac import as a few sentences.
 */
using System.IO;

namespace CompanionDock;

/// <summary>Named shortcut setups kept as one JSON file each in the catalog's SavedSetups folder.
/// Browsing reads only each file's header and caches it by size and time. Named setups are sorted by
/// name, case-insensitively in the current culture; automatic backups follow, newest first.</summary>
public static class ShortcutSetupLibrary
{
    public static string Folder(string catalogDirectory) =>
        Path.Combine(catalogDirectory, "SavedSetups");

    public const int ListedBackups = 10;

    public const int NameLength = 100;
    /// <summary>
    /// 192 MiB, that is 201,326,592 bytes; larger files are never opened while listing, so they get
    /// no header and are left out.
    /// </summary>
    public const long MaximumRecordBytes = 192 * 1024 * 1024;

    /// <summary>
    /// Besides the Automatic flag, a name starting with either prefix also makes Saved treat the
    /// entry as a backup.
    /// </summary>
    public const string BeforeSwitch = "Before switch · ";
    public const string BeforeRestore = "Before restore · ";
    public const string MacPathNote = "Choose its Windows location in Edit Shortcuts. The setup had: ";
    /// <summary>
    /// MacSummary also uses this as the plural of "Mac shortcut", so changing it changes that
    /// sentence.
    /// </summary>
    public const string MacSetupName = "Mac shortcuts";

    static readonly System.Text.Json.JsonSerializerOptions Json =
        new(ShortcutCatalog.Json);

    /// <summary>
    /// Shared by every call to Saved; a null Header records a file that was too large or held
    /// invalid JSON, so it is not read again until its size or time changes.
    /// </summary>
    static readonly Dictionary<string, (long Bytes, DateTime Changed, Header? Header)> headers =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Partial view of a saved record, enough to list it without keeping the setup itself.
    /// </summary>
    sealed class Header
    {
        public string? Name { get; set; }
        public bool? Automatic { get; set; }
        public DateTimeOffset? SavedAt { get; set; }
    }

    public static ShortcutSetup? Copied { get; set; }

    public static List<ShortcutSetupEntry> Presets(IReadOnlyList<Shortcut> starter)
    {
        // Every preset gets its own copies of the starter shortcuts, all active, so editing one
        // preset's catalog never touches another's.
        var items = starter.Select(s => s with { IsActive = true }).ToList();
        return StarterRoles.All.Select(role =>
            new ShortcutSetupEntry(role.Title, null, false, DateTimeOffset.MinValue,
                new ShortcutSetup
                {
                    Catalog = new ShortcutCatalog
                    {
                        Shortcuts = items.Select(s => s with { }).ToList()
                    },
                    Positions = StarterRoles.Positions(role, items)
                })).ToList();
    }

    /// <summary>
    /// Short date, then long time, both in the current culture, after the prefix.
    /// </summary>
    public static string BackupName(DateTime now, string prefix = BeforeSwitch) =>
        prefix + now.ToString("d", System.Globalization.CultureInfo.CurrentCulture) + " " +
        now.ToString("T", System.Globalization.CultureInfo.CurrentCulture);

    public static string Save(string catalogDirectory, ShortcutSetup setup, string name,
        bool automatic = false, DateTimeOffset? now = null)
    {
        // False is stored as null rather than false.
        var record = new ShortcutSetupRecord
        {
            Name = CleanName(name), Setup = setup, Automatic = automatic ? true : (bool?)null,
            SavedAt = now ?? DateTimeOffset.Now
        };
        var folder = Folder(catalogDirectory);
        // A fresh GUID per save, so saving the same name twice leaves two files; names are not
        // unique keys.
        var destination = Path.Combine(folder, Guid.NewGuid().ToString().ToUpperInvariant() + ".json");
        try
        {
            Directory.CreateDirectory(folder);
            // The temporary name ends in ".tmp-" plus hex, not ".json", so Saved's "*.json" search
            // does not list it.
            var temporary = destination + ".tmp-" + Guid.NewGuid().ToString("N");
            File.WriteAllBytes(temporary, System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(record, Json));
            AtomicFile.Replace(temporary, destination);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only I/O and access errors are turned into CatalogException.Unavailable; other
            // exceptions pass through.
            throw CatalogException.Unavailable("The shortcut setup could not be saved: " + ex.Message);
        }
        return destination;
    }

    /// <summary>
    /// A built-in setup as it is, a saved one read from its file; a file holding JSON null throws
    /// JsonException like a damaged one.
    /// </summary>
    public static ShortcutSetup Load(ShortcutSetupEntry entry) =>
        entry.Preset ?? System.Text.Json.JsonSerializer.Deserialize<ShortcutSetupRecord>(File.ReadAllBytes(entry.Path), ShortcutCatalog.Json)?.Setup
        ?? throw new System.Text.Json.JsonException("empty");

    public static List<ShortcutSetupEntry> Saved(string catalogDirectory)
    {
        var folder = Folder(catalogDirectory); var found = new List<ShortcutSetupEntry>();
        string[] paths;
        // A missing folder lists nothing; an unreadable one also returns an empty list instead of
        // throwing.
        try { paths = Directory.Exists(folder) ? Directory.GetFiles(folder, "*.json") : Array.Empty<string>(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return found; }
        foreach (var path in paths)
        {
            try
            {
                var info = new FileInfo(path);
                // A file is read again whenever its size or timestamp changed; otherwise its
                // cached header, including one that couldn't be parsed, is reused.
                if (!headers.TryGetValue(path, out var hit) || hit.Bytes != info.Length ||
                    hit.Changed != info.LastWriteTimeUtc)
                {
                    Header? header = null;
                    if (info.Length <= MaximumRecordBytes)
                        try
                        {
                            using var input = File.OpenRead(path);
                            // Only JSON errors are swallowed here, caching a null header; I/O
                            // errors reach the outer catch, skip the file and leave the cache
                            // unchanged.
                            header = System.Text.Json.JsonSerializer.Deserialize<Header>(input, Json);
                        }
                        catch (System.Text.Json.JsonException) { }
                    hit = (info.Length, info.LastWriteTimeUtc, header);
                    headers[path] = hit;
                }
                var cached = hit.Header;
                // Records without a usable name are skipped, not listed under a placeholder.
                if (cached?.Name is not { } named || string.IsNullOrWhiteSpace(named)) continue;
                var automatic = cached.Automatic == true || named.StartsWith(ShortcutSetupLibrary.BeforeSwitch, StringComparison.Ordinal) ||
                                named.StartsWith(BeforeRestore, StringComparison.Ordinal);
                // A valid kit made before dates were recorded (or from another tool) still
                // lists dated by the file itself instead of pretending the current time.
                found.Add(new ShortcutSetupEntry(named, path, automatic,
                    cached.SavedAt ?? new DateTimeOffset(info.LastWriteTimeUtc), null));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        // Named setups come first, then backups newest first; the ordinal path tie-break keeps
        // equal names or dates in a stable order.
        return found.Where(e => !e.Automatic).OrderBy(e => e.Name, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(e => e.Path, StringComparer.Ordinal)
            .Concat(found.Where(e => e.Automatic).OrderByDescending(e => e.Saved).ThenBy(e => e.Path, StringComparer.Ordinal))
            .ToList();
    }

    public static ShortcutCatalog Prepare(ShortcutCatalog current, ShortcutCatalog setup)
    {
        // Null shortcut rows are carried over as null and skipped by the id checks below.
        var result = new ShortcutCatalog
        {
            Shortcuts = setup.Shortcuts.Select(s => s is null ? s : ForWindows(s)).ToList(),
            Bookmarks = new Dictionary<string, string>(setup.Bookmarks)
        };

        // Stock shortcuts the kit lacks are still kept: they are added inactive, and their
        // bookmark stays with them.
        var ids = result.Shortcuts.Where(s => s is not null).Select(s => s.Id).ToHashSet();
        // For example, if the current catalog has a stock shortcut the import lacks, it is
        // appended with IsActive false and keeps its bookmark.
        foreach (var stock in current.Shortcuts.Where(s => s.IsStock && !ids.Contains(s.Id)))
        {
            result.Shortcuts.Add(stock with { IsActive = false });
            if (current.Bookmarks.TryGetValue(stock.Id, out var path)) result.Bookmarks[stock.Id] = path;
        }

        // ...and no bookmark outlives the shortcut it belongs to.
        var present = result.Shortcuts.Where(s => s is not null).Select(s => s.Id).ToHashSet();
        // ToList takes a snapshot of the keys, because removing from the dictionary while
        // enumerating it would throw.
        foreach (var orphan in result.Bookmarks.Keys.Where(k => !present.Contains(k)).ToList())
            result.Bookmarks.Remove(orphan);

        return result;
    }

    public static string CleanName(string name)
    {
        var clean = name.Trim();
        // Length counts text elements, so a combined emoji counts as one; char.IsControl rejects
        // line breaks and tabs, keeping the name on one line.
        if (clean.Length == 0 || new System.Globalization.StringInfo(clean).LengthInTextElements > ShortcutSetupLibrary.NameLength
            || clean.Any(char.IsControl))
            throw CatalogException.Invalid($"Enter a setup name of up to {ShortcutSetupLibrary.NameLength} characters on one line.");
        return clean;
    }

    /// <summary>
    /// Rows with the default Kind or an empty destination are only copied.
    /// </summary>
    public static Shortcut ForWindows(Shortcut item)
    {
        // A path that isn't valid here never drops silently: keep the row and say in its note
        // where it pointed, rather than guessing a Windows location.
        if (item.Kind != default && item.Destination.Length > 0 &&
            !ShortcutCatalog.ValidPath(item.Destination))
        {
            // The old destination moves into the note. The note is bounded on its own, because
            // this sentence may push it past the catalog's limit.
            var note = (item.Note.Trim().Length > 0 ? item.Note.TrimEnd() + "\n" : "") +
                MacPathNote + new string(item.Destination.Where(c => c != char.MinValue).ToArray());
            var text = new System.Globalization.StringInfo(note);
            // The note is cut at 4096 text elements, never inside a surrogate pair or combined
            // character.
            return item with { Destination = "", Note = text.LengthInTextElements > 4096 ? text.SubstringByTextElements(0, 4096) : note };
        }
        return item with { };
    }

    public static string SaveCurrent(
        ShortcutStore store, LauncherAssignmentStore positions, string name)
    {
        // The name is checked before exporting, so an invalid name throws without doing any export
        // work.
        var clean = CleanName(name);
        var setup = store.ExportSetup(positions);
        // The cleaned name is also stamped into the exported positions.
        setup.Positions.SetupName = clean;
        return Save(store.Directory, setup, clean);
    }

    public static string MacSummary(MacImport read)
    {
        // For example, Shortcuts 1 gives "Imported 1 Mac shortcut"; Shortcuts 3 gives "Imported 3
        // Mac shortcuts".
        string Count(int n, string one, string many) => n == 1 ? "1 " + one : $"{n} {many}";
        var lines = new List<string>
            {
                "Imported " + Count(read.Shortcuts, "Mac shortcut", MacSetupName) +
                (read.Pictures > 0 ? " with " + Count(read.Pictures, "button picture", "button pictures") : "") +
                (read.Positions ? " and the Mac's button positions" : "") + "."
            };
        if (read.MacPaths > 0)
            lines.Add($"{Count(read.MacPaths, "folder or app needs its", "folders or apps need their")} Windows location; {(read.MacPaths == 1 ? "its note says" : "their notes say")} where {(read.MacPaths == 1 ? "it was" : "they were")} on the Mac.");
        if (read.MissingPictures > 0)
            lines.Add(Count(read.MissingPictures, "button picture wasn't", "button pictures weren't") + " beside the file, so " +
                (read.MissingPictures == 1 ? "that button shows its" : "those buttons show their") + " usual icon.");
        // Always ends the summary, whatever was imported.
        lines.Add("Your previous setup is under Setups… › Backups.");
        return string.Join(" ", lines);
    }

    public static void SwitchTo(ShortcutSetup setup, ShortcutStore store,
        LauncherAssignmentStore positions, DateTime now, string prefix = BeforeSwitch)
    {
        // Taken before RestoreSetup runs, so it holds the setup being replaced.
        var backup = store.ExportSetup(positions);
        // Saving is passed as a callback, so the backup file is written only when RestoreSetup
        // calls it, marked automatic and named with the prefix and time.
        store.RestoreSetup(setup, positions, () => Save(store.Directory, backup, BackupName(now, prefix), true));
    }
}
