/*
 * Keeps the shortcut catalog in memory, writes edits and restored setups through the repository
 * and the image store, and resolves shortcuts to a target that the shell can launch. The
 * constructor loads the catalog and sets Writable only if loading succeeds. It then adds any
 * missing presets. Every write path ends in Commit, which checks that stock shortcuts are kept,
 * saves through the repository, swaps the in-memory catalog and raises Changed. SaveDraft rejects
 * a draft built from an older catalog. RestoreSetup commits the catalog and the button positions
 * as a pair and puts the old catalog back if the positions can't be saved.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;

namespace CompanionDock;

/// <summary>Commits and resolves shortcut changes; opening uses the last successfully committed catalog.</summary>
public sealed class ShortcutStore
{
    private readonly ShortcutRepository repository;
    /// <summary>
    /// Starts empty, so if loading fails, Shortcuts and Active are empty and Writable stays false.
    /// </summary>
    private ShortcutCatalog catalog = new();

    public ShortcutStore(ShortcutRepository repository, Func<List<Shortcut>> seed, byte[]? legacyData = null)
    {
        this.repository = repository;
        Images = new ShortcutImageStore(repository.Directory);
        try
        {
            // The factory wraps the seed list in a new catalog; the repository decides whether to
            // call it.
            var loaded = repository.Load(() => new ShortcutCatalog { Shortcuts = seed() }, legacyData);
            catalog = loaded.Catalog;
            // Set only after Load returns, so after a failed load every commit path throws
            // Unavailable with the load Notice.
            Writable = true;
            Notice = loaded.Notice;
            // Add any preset that isn't here yet.
            var withPresets = ShortcutPresets.AddingMissing(catalog.Shortcuts);
            // The compare is element by element, so the catalog is written here only when presets
            // were actually added.
            if (!withPresets.SequenceEqual(catalog.Shortcuts))
            {
                var next = catalog.Copy();
                next.Shortcuts = withPresets;
                Commit(next);
            }
        }
        catch (Exception exception) when (exception is CatalogException or IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        { Notice = "Shortcuts are unavailable: " + exception.Message; }
    }

    public string Directory => repository.Directory;
    public ShortcutImageStore Images { get; }
    public string? Notice { get; private set; }
    public bool Writable { get; private set; }
    public IReadOnlyList<Shortcut> Shortcuts => catalog.Shortcuts;
    public IEnumerable<Shortcut> Active => catalog.Shortcuts.Where(s => s.IsActive);
    public event Action? Changed;

    public Shortcut? Item(string id) => catalog.Shortcuts.FirstOrDefault(s => s.Id == id);

    public void SaveDraft(ShortcutDraft draft)
    {
        // The draft must have been built from exactly the current committed list; a draft made
        // before another save or restore is refused as a conflict.
        if (!catalog.Shortcuts.SequenceEqual(draft.Original))
            throw CatalogException.Conflict();
        if (!Writable)
            throw CatalogException.Unavailable(Notice ?? "The shortcut catalog is read-only.");
        // A draft with no changes returns without writing and without raising Changed.
        if (!draft.HasChanges)
            return;
        var next = catalog.Copy();
        var keeping = draft.Items.Select(i => i.Id).ToHashSet();
        // A shortcut keeps its bookmark only if the draft keeps its id with the same Kind and
        // Destination; a deleted or retargeted shortcut loses it, e.g. a folder moved from one
        // path to another.
        foreach (var old in catalog.Shortcuts)
        {
            if (keeping.Contains(old.Id))
            {
                // First cannot fail here, because keeping was built from these same draft ids.
                var updated = draft.Items.First(i => i.Id == old.Id);
                if (updated.Kind == old.Kind && updated.Destination == old.Destination)
                    continue;
            }
            next.Bookmarks.Remove(old.Id);
        }
        // Each item is copied with an empty with expression, so the committed catalog does not
        // share instances with the draft.
        next.Shortcuts = draft.Items.Select(i => i with { }).ToList();
        next.Validate();
        // Every selected file must belong to a non-web shortcut whose destination is that exact
        // path, and it must still exist on disk.
        foreach (var (id, path) in draft.SelectedFiles)
        {
            var item = next.Shortcuts.FirstOrDefault(s => s.Id == id);
            if (item is null || item.Kind == ShortcutKind.Web || item.Destination != path)
                throw CatalogException.Invalid("A selected file no longer matches its shortcut.");
            ValidateFile(path, item.Kind);
        }
        var references = next.Shortcuts.Select(s => s.Icon).OfType<string>().ToHashSet();
        // Selected images that no shortcut icon references are dropped, not saved.
        var images = draft.SelectedImages.Where(p => references.Contains(p.Key)).ToDictionary(p => p.Key, p => p.Value);
        foreach (var (reference, data) in images.Select(p => (p.Key, p.Value)))
            ShortcutImageStore.Validate(data, reference);
        // A picture stays displayable: still in the selected files, already committed, or legacy.
        foreach (var item in next.Shortcuts)
        {
            var reference = item.Icon;
            // Only a picture pack reference we serve - a legacy emoji must not fall into this check.
            if (reference is null || ShortcutImageStore.Digest(reference) is null || images.ContainsKey(reference))
                continue;
            // A served picture that is not in this save passes only if the committed item already
            // had that icon or the image store holds it.
            if (Item(item.Id)?.Icon != reference && !Images.Contains(reference))
                throw CatalogException.Invalid("The custom image for " + item.Label + " is missing. Choose it again before saving.");
        }
        Commit(next, images);
    }

    /// <summary>
    /// prepare runs inside the repository save callback after the images are persisted; notify
    /// false lets RestoreSetup raise Changed itself once the positions are settled.
    /// </summary>
    private void Commit(ShortcutCatalog next, IReadOnlyDictionary<string, byte[]>? images = null,
        Action? prepare = null, bool notify = true)
    {
        // Checked again here because the constructor calls Commit directly.
        if (!Writable)
            throw CatalogException.Unavailable(Notice ?? "The shortcut catalog is read-only.");
        var remaining = next.Shortcuts.Select(s => s.Id).ToHashSet();
        // Any stock shortcut in the current catalog whose id is missing from next blocks the
        // write; changing its position or activity is allowed.
        if (!catalog.Shortcuts.Where(s => s.IsStock).All(s => remaining.Contains(s.Id)))
            throw CatalogException.Invalid("Stock shortcuts are permanent. Move them to Not Active instead of deleting them.");
        // Image persistence and prepare are handed to Save as a callback, so the repository
        // controls when they run relative to writing the catalog.
        repository.Save(next, () =>
        {
            if (images is not null)
                Images.Persist(images);
            prepare?.Invoke();
        });
        // The swap happens only after Save returns, so a failed write leaves the last committed
        // catalog in use for Resolve and Open.
        catalog = next;
        if (notify) Changed?.Invoke();
    }

    public ShortcutSetup ExportSetup(LauncherAssignmentStore positions) => ExportSetup(positions.Value);

    public ShortcutSetup ExportSetup(LauncherAssignments positions)
    {
        var images = new Dictionary<string, byte[]>();
        // Only distinct icons that parse as served picture references are read; an image the store
        // returns as null is simply left out of the setup.
        foreach (var reference in catalog.Shortcuts.Select(s => s.Icon).OfType<string>().Distinct()
            .Where(r => ShortcutImageStore.Digest(r) is not null))
        {
            var data = Images.Read(reference);
            if (data is not null)
                images[reference] = data;
        }
        // The catalog is copied and the positions cloned, so the exported setup shares no mutable
        // state with the store.
        return new ShortcutSetup { Catalog = catalog.Copy(), Images = images, Positions = positions.Clone() };
    }

    public void RestoreSetup(ShortcutSetup setup, LauncherAssignmentStore positions, Action? beforeCommit = null)
    {
        if (!Writable)
            throw CatalogException.Unavailable(Notice ?? "The shortcut catalog is read-only.");
        if (positions.Error is not null)
            throw CatalogException.Unavailable(positions.Error);
        // The 128 cap applies to Prepare's result, not to the setup's own list.
        var replacement = ShortcutSetupLibrary.Prepare(catalog, setup.Catalog);
        if (replacement.Shortcuts.Count > ShortcutCatalog.Capacity)
            throw CatalogException.Invalid($"With the permanent shortcuts added back, this setup needs room for {replacement.Shortcuts.Count} shortcuts, but a catalog holds {ShortcutCatalog.Capacity}. It wasn't restored.");
        replacement.Validate();
        // The positions are cloned before validation, so the caller's setup is never altered.
        var arrangement = setup.Positions.Clone();
        arrangement.Validate();
        // Every image in the setup is validated, even ones no shortcut references; only the
        // referenced ones are kept afterwards.
        foreach (var (reference, data) in setup.Images)
            ShortcutImageStore.Validate(data, reference);
        var references = replacement.Shortcuts.Select(s => s.Icon).OfType<string>().ToHashSet();
        var images = setup.Images.Where(p => references.Contains(p.Key))
            .ToDictionary(p => p.Key, p => p.Value);
        // Every check finishes before any write, so a missing image leaves both the shortcuts and
        // the positions untouched.
        foreach (var item in replacement.Shortcuts)
        {
            var reference = item.Icon;
            // Only a picture pack reference we serve - a legacy emoji must not fall into this check.
            if (reference is not null && ShortcutImageStore.Digest(reference) is not null
                && !images.ContainsKey(reference) && !Images.Contains(reference))
                throw CatalogException.Invalid("This setup's custom image for " + item.Label + " is missing, so it wasn't restored. Your shortcuts are unchanged.");
        }
        // Both stores are checked before the first write; positions.EnsureUnchanged is also passed
        // to Commit as prepare, so it runs again inside the repository save.
        positions.EnsureUnchanged();
        repository.EnsureUnchanged();
        // The same images are persisted here and again through Commit's callback.
        Images.Persist(images);
        beforeCommit?.Invoke();
        var previousCatalog = catalog;
        // Changed is held back until the positions outcome is known, so listeners see the pair
        // once.
        Commit(replacement, images, positions.EnsureUnchanged, notify: false);
        try
        { positions.Save(arrangement); }
        catch (CatalogException)
        {
            // Restore the complete pair rather than letting shortcuts proceed without their arrangement.
            try
            {
                // Rollback covers only a CatalogException from the positions save; after a
                // successful rollback the original exception is rethrown.
                repository.Save(previousCatalog);
                catalog = previousCatalog;
            }
            catch (CatalogException restore)
            {
                // The in-memory catalog is still the replacement here, so listeners are told
                // before the combined error is thrown.
                Changed?.Invoke();
                throw CatalogException.Unavailable(
                    "The button positions could not be saved, and the previous shortcuts could not be put back: "
                    + restore.Message);
            }
            throw;
        }
        Changed?.Invoke();
    }

    public static void ValidateFile(string path, ShortcutKind kind)
    {
        // A Folder destination must be an existing directory; every other kind must be an existing
        // file; either way the path must pass ValidPath first.
        bool valid = ShortcutCatalog.ValidPath(path) && (kind == ShortcutKind.Folder ? System.IO.Directory.Exists(path) : File.Exists(path));
        if (!valid)
            throw CatalogException.Invalid("This destination is missing. Choose its current location in Settings.");
    }

    public string Resolve(Shortcut item)
    {
        // Whether a shortcut is active, and its Kind, Destination and Label, all come from the
        // committed item with the same id.
        if (Item(item.Id) is not { IsActive: true } committed)
            throw CatalogException.Invalid("This shortcut is not active. Activate it in Edit Shortcuts first.");
        item = committed;
        if (item.Kind == ShortcutKind.Web)
        {
            // WebUrl yields null for an unusable destination; a valid one is returned in its
            // absolute form.
            return ShortcutCatalog.WebUrl(item.Destination)?.AbsoluteUri
                ?? throw CatalogException.Invalid(item.Label + " needs a valid website URL. Open Settings to configure it.");
        }
        // An empty destination gets its own message before the existence check runs.
        if (item.Destination.Length == 0)
            throw CatalogException.Invalid("Choose your " + item.Label + " destination in Settings first.");
        ValidateFile(item.Destination, item.Kind);
        return item.Destination;
    }

    public void Open(Shortcut item)
    {
        string target = Resolve(item);
        try { Shell(target); }
        catch (Exception exception) when (exception is Win32Exception or InvalidOperationException)
        {
            // Only the fallback for kinds other than Web and Folder includes the system's
            // exception message.
            var detail = item.Kind switch
            {
                ShortcutKind.Web => "Your browser could not open " + item.Label + ". Check your default browser or change the URL in Settings.",
                ShortcutKind.Folder => "File Explorer could not open " + item.Label + ". Reselect the folder in Settings.",
                _ => "Windows could not open " + item.Label + ": " + exception.Message
            };
            throw CatalogException.Invalid(detail);
        }
    }

    /// <summary>
    /// The delegate can be replaced. The default launches through the shell and disposes the
    /// returned Process, which may be null.
    /// </summary>
    public static Action<string> Shell { get; set; } = target => Process.Start(new ProcessStartInfo(target) { UseShellExecute = true })?.Dispose();
}
