/*
 * Keeps a launcher's button positions in launcher-positions.json beside its shortcut catalog.
 * Like ShortcutRepository, it remembers the bytes it read or wrote and refuses to save over a
 * file that changed elsewhere. A damaged file is kept: Error says so and nothing is saved.
 */
using System.IO;
using System.Text.Json;

namespace CompanionDock;

public sealed class LauncherAssignmentStore
{
    private byte[]? expected;

    public LauncherAssignmentStore(string directory, IReadOnlyList<Shortcut> items, LauncherGrid grid)
    {
        File = Path.Combine(directory, "launcher-positions.json");
        try
        {
            expected = System.IO.File.Exists(File) ? System.IO.File.ReadAllBytes(File) : null;
            if (expected is not null)
            {
                Value = JsonSerializer.Deserialize<LauncherAssignments>(expected, ShortcutCatalog.Json)
                    ?? throw new JsonException("empty");
                Value.Validate();
            }
        }
        catch (Exception error) when (error is JsonException or CatalogException or IOException or UnauthorizedAccessException)
        {
            Value = new LauncherAssignments();
            Error = "The button positions could not be read. They were preserved; nothing will be saved over them.";
        }
        Value.Reconcile(items, grid);
    }

    public static LauncherAssignments Read(string directory, IReadOnlyList<Shortcut> items, LauncherGrid grid) =>
        new LauncherAssignmentStore(directory, items, grid).Value;

    public string File { get; }
    public LauncherAssignments Value { get; private set; } = new();
    public string? Error { get; }

    public void EnsureUnchanged()
    {
        var observed = System.IO.File.Exists(File) ? System.IO.File.ReadAllBytes(File) : null;
        if (!(observed ?? []).SequenceEqual(expected ?? []) || (observed is null) != (expected is null))
            throw CatalogException.Conflict();
    }

    public void Save(LauncherAssignments next)
    {
        if (Error is not null) throw CatalogException.Unavailable(Error);
        next.Validate();
        EnsureUnchanged();
        var data = JsonSerializer.SerializeToUtf8Bytes(next, ShortcutCatalog.Json);
        try { AtomicFile.Write(data, File); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        { throw CatalogException.Unavailable("The button positions could not be saved: " + error.Message); }
        expected = data;
        Value = next.Clone();
    }

    /// <summary>Moves a shortcut to a slot; the shortcut that stood there takes its old place.</summary>
    public void Assign(string id, LauncherSlot slot, IReadOnlyList<Shortcut> items, LauncherGrid grid)
    {
        var next = Value.Clone();
        // A large button past the first page that repeats the essentials stands for the first page's.
        slot = next.Holder(slot);
        var from = next.Slots.FirstOrDefault(p => p.Value == id).Key;
        var occupant = next.Slots.GetValueOrDefault(slot.Key);
        if (from is not null) next.Slots.Remove(from);
        if (from is not null && occupant is not null) next.Slots[from] = occupant;
        next.Slots[slot.Key] = id;
        next.Reconcile(items, grid);
        Save(next);
    }

    /// <summary>Empties a large button; its shortcut keeps a place among the small ones.</summary>
    public void Clear(LauncherSlot slot, LauncherGrid grid)
    {
        var next = Value.Clone();
        next.Clear(slot, grid);
        Save(next);
    }
}
