/*
 * Performs the copy or move behind a file drop, independent of any UI, and produces the text the
 * drop sheet shows. Run first normalises and deduplicates the paths with UniqueSources, then
 * handles each one on its own. For each path it checks the destination folder, the source,
 * self-nesting, same-folder moves and cross-drive folder moves, then picks a free name with
 * Destination before copying or moving. Folder copies recurse through CopyFolder, which skips
 * linked subfolders and counts them. Question, Summary, Details and Listing turn counts and
 * results into plain-language messages.
 */
using System.IO;

namespace CompanionDock;

/// <summary>User decision from the destination sheet opened by a file drop.</summary>
public enum FileDropOperation { Copy, Move }

/// <summary>Result of one dropped source; Error is null on success.</summary>
public sealed record FileDropResult(string Source, string? Destination, string? Error, string? Note = null)
{
    public bool Succeeded => Error is null;
}

/// <summary>WPF-free file operation core used by the drop sheet.</summary>
public static class FileDropTransfer
{
    /// <summary>
    /// Case-insensitive comparison governs deduplication, the same-folder check and the drive-root
    /// comparison.
    /// </summary>
    private static readonly StringComparer Paths = StringComparer.OrdinalIgnoreCase;

    public static IReadOnlyList<string> UniqueSources(IEnumerable<string> paths)
    {
        var seen = new HashSet<string>(Paths);
        var unique = new List<string>();
        foreach (var raw in paths)
        {
            if (string.IsNullOrWhiteSpace(raw))
                continue;
            string path;
            // Full paths without a trailing separator make two spellings of one folder count once;
            // the first occurrence keeps its place in the order.
            try { path = Path.TrimEndingDirectorySeparator(Path.GetFullPath(raw)); }
            catch (Exception error) when (error is ArgumentException or NotSupportedException or PathTooLongException)
            {
                continue; // malformed input identifies no item on this drag
            }
            if (seen.Add(path))
                unique.Add(path);
        }
        return unique;
    }

    public static (string Base, string Extension) Split(string name)
    {
        // Only a dot that is neither first nor last splits the name: "report.txt" gives (report,
        // txt), while ".gitignore" and "notes." keep the whole name with no extension.
        int dot = name.LastIndexOf('.');
        return dot > 0 && dot < name.Length - 1
            ? (name[..dot], name[(dot + 1)..])
            : (name, "");
    }

    private static bool Exists(string path) => File.Exists(path) || Directory.Exists(path);

    /// <summary>
    /// Returns the plain name in the folder when it is free; otherwise it tries numbered names from
    /// 2 to 10000, such as "report 2.txt" and then "report 3.txt", treating both files and folders
    /// as taken.
    /// </summary>
    public static string Destination(string source, string folder)
    {
        // Trimming first keeps a folder path that ends in a separator from yielding an empty name.
        var display = Path.GetFileName(Path.TrimEndingDirectorySeparator(source));
        var first = Path.Combine(folder, display);
        if (!Exists(first)) return first;
        var (baseName, extension) = Split(display);
        for (int n = 2; n <= 10000; n++)
        {
            var numbered = extension.Length == 0 ? $"{baseName} {n}" : $"{baseName} {n}.{extension}";
            var candidate = Path.Combine(folder, numbered);
            if (!Exists(candidate)) return candidate;
        }
        throw new IOException("Too many files already use this name. Rename the source and try again.");
    }

    private static bool Same(string a, string b) => Paths.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(a)),
        Path.TrimEndingDirectorySeparator(Path.GetFullPath(b)));

    private static bool Inside(string path, string folder)
    {
        // The appended separator keeps a sibling such as data2 from matching data as a prefix; a
        // path equal to the folder itself is not counted as inside, which is why the caller also
        // uses Same.
        var parent = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder)) + Path.DirectorySeparatorChar;
        return Path.GetFullPath(path).StartsWith(parent, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Processes every unique source best-effort; one ACL/race failure cannot retroactively undo others.</summary>
    public static IReadOnlyList<FileDropResult> Run(IEnumerable<string> sources, string folder, FileDropOperation operation)
    {
        // Each source is handled independently, so one failure leaves other items untouched, and
        // ToList runs every operation at once rather than lazily.
        return UniqueSources(sources).Select(source =>
        {
            string? destination = null;
            try
            {
                if (!Directory.Exists(folder))
                    throw new IOException("The saved destination folder is missing or unavailable.");
                bool folderItem = Directory.Exists(source);
                if (!folderItem && !File.Exists(source))
                    throw new IOException("This item is no longer there.");
                // Copying or moving a folder into itself or into any of its own subfolders is
                // refused before anything changes on disk.
                if (folderItem && (Same(folder, source) || Inside(folder, source)))
                    throw new IOException("A folder cannot be placed inside itself. Choose a different destination.");
                if (operation == FileDropOperation.Move)
                {
                    // A move into the item's current parent would only rename it, so it is
                    // reported as an error instead.
                    var parent = Path.GetDirectoryName(source);
                    if (parent is not null && Same(parent, folder))
                        throw new IOException("This item is already in the selected folder. Nothing was moved.");
                }
                // Directory.Move cannot cross volumes, so folder moves between different path
                // roots are refused up front; file moves are not affected by this check.
                if (operation == FileDropOperation.Move && folderItem && !Paths.Equals(
                    Path.GetPathRoot(Path.GetFullPath(source)),
                    Path.GetPathRoot(Path.GetFullPath(folder))))
                    throw new IOException("Windows can't move a folder to another drive in one step. Use Copy, then remove the original yourself.");

                // Assigned before the operation so that a failure partway through can still report
                // where partial output may be.
                destination = Destination(source, folder);   // decided immediately before use
                string? note = null;
                if (operation == FileDropOperation.Copy)
                {
                    if (folderItem)
                    {
                        // linked subfolders are skipped and counted rather than followed
                        int skipped = CopyFolder(source, destination);
                        if (skipped > 0)
                            note = skipped == 1
                                ? "1 linked folder inside was not copied."
                                : $"{skipped} linked folders inside were not copied.";
                    }
                    else
                    {
                        File.Copy(source, destination, overwrite: false);   // source must remain intact
                    }
                }
                else if (folderItem)
                    Directory.Move(source, destination);
                else
                    File.Move(source, destination, overwrite: false);
                // Note stays null unless linked folders were skipped.
                return new FileDropResult(source, destination, null, note);
            }
            // Copy/Move take a racing collision as an exception rather than overwriting it
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            {
                // The exception message becomes the user-facing error; destination is still null
                // if the failure came before a name was chosen.
                return new FileDropResult(source, destination, error.Message);
            }
        }).ToList();
    }

    /// <summary>Copies a folder recursively without following linked subfolders (reparse points);
    /// returns how many were left out.</summary>
    private static int CopyFolder(string source, string destination)
    {
        // Files are copied before subfolders are visited; with overwrite off, any clash throws,
        // and Run records the item as failed while the files already copied stay in place.
        Directory.CreateDirectory(destination);
        int skipped = 0;
        foreach (var file in Directory.EnumerateFiles(source))
            File.Copy(file, Path.Combine(destination, Path.GetFileName(file)), overwrite: false);
        foreach (var subdirectory in Directory.EnumerateDirectories(source))
        {
            // A subfolder carrying the reparse-point attribute is counted instead of entered, and
            // counts from deeper levels add up: two skipped at the top plus one nested gives 3.
            if (new DirectoryInfo(subdirectory).Attributes.HasFlag(FileAttributes.ReparsePoint))
            {
                skipped++;
                continue;
            }
            skipped += CopyFolder(subdirectory, Path.Combine(destination, Path.GetFileName(subdirectory)));
        }
        return skipped;
    }

    public static string Question(int count) => count == 1
        ? "Where should this item go?"
        : $"Where should these {count} items go?";

    public static string Summary(FileDropOperation operation, IReadOnlyList<FileDropResult> results)
    {
        string verb = operation == FileDropOperation.Copy ? "Copied" : "Moved";
        int ok = results.Count(r => r.Succeeded);
        // Full success reads like "Copied 1 item." or "Moved 3 items."; otherwise 2 successes out
        // of 3 gives "Copied 2 of 3. …". An empty list counts as full success with 0 items.
        return ok == results.Count
            ? $"{verb} {ok} item{(ok == 1 ? "" : "s")}."
            : $"{verb} {ok} of {results.Count}. Check the details above; failed items were not retried.";
    }

    public static string Details(FileDropOperation operation, IReadOnlyList<FileDropResult> results)
    {
        string verb = operation == FileDropOperation.Copy ? "Copied" : "Moved";
        // Each result becomes one block separated by blank lines. A success shows the name, verb,
        // destination and any note; a failure shows the name, error and full source, plus the
        // destination to check when one was chosen.
        return string.Join("\n\n", results.Select(r => r.Error is null
            ? $"{Path.GetFileName(r.Source)} — {verb}\n{r.Destination}{(r.Note is null ? "" : "\n" + r.Note)}"
            : $"{Path.GetFileName(r.Source)} — Not completed\n{r.Error}\nSource: {r.Source}"
              + (r.Destination is null ? "" : "\nCheck destination: " + r.Destination)));
    }

    public static string Listing(IEnumerable<string> sources) =>
        string.Join("\n\n", sources.Select(s => Path.GetFileName(s) + "\n" + Path.GetDirectoryName(s)));
}
