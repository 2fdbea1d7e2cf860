/*
 * Loads, checks, edits and pages a catalog of shortcuts. Decode reads only schemaVersion first,
 * then deserializes the whole catalog, raises version 1 to the current number and runs Validate.
 * Encode runs the same Validate before writing, so reading and writing enforce one set of limits.
 * ShortcutDraft edits separate copies of a shortcut list, keeps an undo stack of deletions and
 * compares its items with an untouched copy to report changes. ShortcutNotes decides which notes
 * edits may replace, and ShortcutPages splits only active shortcuts into pages.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CompanionDock;

/// <summary>
/// Record value equality compares every stored property, and ShortcutDraft relies on it for
/// HasChanges; `with { }` gives an independent copy whose setters do not touch the source.
/// </summary>
public sealed record Shortcut
{
    /// <summary>
    /// A missing JsonRequired property makes deserialization throw JsonException; Icon, Group and
    /// IsActive are optional, and IsActive defaults to true when absent.
    /// </summary>
    [JsonRequired] public string Id { get; set; } = "";
    [JsonRequired] public string Label { get; set; } = "";
    [JsonRequired] public ShortcutKind Kind { get; set; }
    [JsonRequired] public string Destination { get; set; } = "";
    [JsonRequired] public string Note { get; set; } = "";
    public string? Icon { get; set; }
    public string? Group { get; set; }
    public bool IsActive { get; set; } = true;
    /// <summary>
    /// Computed from Id and not serialized; Delete refuses stock shortcuts, so they can only be
    /// hidden.
    /// </summary>
    [JsonIgnore] public bool IsStock => ShortcutPresets.StockIDs.Contains(Id);
}

/// <summary>
/// Problem lets callers tell version, validation, conflict and availability failures apart without
/// parsing the message.
/// </summary>
public sealed class CatalogException : System.Exception
{
    public CatalogProblem Problem { get; }
    public CatalogException(CatalogProblem problem, string message) : base(message) { Problem = problem; }
    public static CatalogException Version(int version) => new(CatalogProblem.Version, $"Shortcut catalog version {version} is not supported. It was preserved unchanged; use the app version that created it.");
    public static CatalogException Invalid(string message) => new(CatalogProblem.Invalid, message);
    public static CatalogException Conflict() => new(CatalogProblem.Conflict, "The shortcut catalog changed elsewhere. Reopen Companion Dock before editing it. Nothing was overwritten.");
    public static CatalogException Unavailable(string message) => new(CatalogProblem.Unavailable, message);
}

public sealed class ShortcutCatalog
{
    public const int CurrentVersion = 2;
    /// <summary>
    /// Bounds both the number of shortcuts and the UTF-8 byte length of an ID.
    /// </summary>
    public const int Capacity = 128;
    /// <summary>
    /// Camel case makes the root property "schemaVersion", the name Decode reads by hand; enums are
    /// written as camel-case strings and null Icon or Group is omitted.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) }
    };

    [JsonRequired] public int SchemaVersion { get; set; } = CurrentVersion;
    [JsonRequired] public List<Shortcut> Shortcuts { get; set; } = [];
    [JsonRequired] public Dictionary<string, string> Bookmarks { get; set; } = [];

    /// <summary>
    /// Counts text elements, so a letter with combining marks counts as one character toward the
    /// 100 and 4096 limits.
    /// </summary>
    private static int Characters(string value) => new StringInfo(value).LengthInTextElements;

    /// <summary>
    /// Covers Unicode line and paragraph separators as well as CR and LF, so a label cannot span
    /// lines.
    /// </summary>
    private static bool IsNewline(char c) => c switch
    {
        '\r' or '\n' or '\v' or '\f' or '\u0085' or '\u2028' or '\u2029' => true,
        _ => false
    };

    /// <summary>
    /// Returns the parsed URL only if the trimmed text has no inner whitespace, is absolute, uses
    /// http or https, has a host and carries no user info; otherwise it returns null.
    /// </summary>
    public static System.Uri? WebUrl(string value)
    {
        value = value.Trim();
        if (value.Length == 0 || value.Any(char.IsWhiteSpace) || !System.Uri.TryCreate(value, System.UriKind.Absolute, out var url)) return null;
        return (url.Scheme == "http" || url.Scheme == "https") && url.Host.Length > 0 && url.UserInfo.Length == 0 ? url : null;
    }

    /// <summary>
    /// Every allowed character is ASCII, so the byte limit equals a 128-character limit; a
    /// lowercase GUID from Add (36 characters) passes.
    /// </summary>
    public static bool ValidID(string value) =>
        value.Length > 0 && Encoding.UTF8.GetByteCount(value) <= Capacity &&
        value.All(c => c is (>= 'a' and <= 'z') or (>= 'A' and <= 'Z') or (>= '0' and <= '9') or '-' or '_');

    public static bool ValidPath(string value) => Path.IsPathFullyQualified(value);

    /// <summary>
    /// Throws on the first problem found, checking in this order: version, count, each shortcut's
    /// ID, fields and destination, then bookmarks.
    /// </summary>
    public void Validate()
    {
        if (SchemaVersion != CurrentVersion) throw CatalogException.Version(SchemaVersion);
        if (Shortcuts.Count > Capacity) throw CatalogException.Invalid("Too many shortcuts (maximum 128).");
        var ids = new HashSet<string>();
        foreach (var shortcut in Shortcuts)
        {
            // A JSON null inside the array arrives as a null element and is caught here;
            // HashSet.Add returns false on a repeat, and the default comparer is case-sensitive.
            if (shortcut is null || shortcut.Id is null || !ValidID(shortcut.Id) || !ids.Add(shortcut.Id))
                throw CatalogException.Invalid("Shortcut IDs must be unique letters, numbers, dashes or underscores.");
            if (shortcut.Label is null || shortcut.Note is null || shortcut.Destination is null ||
                shortcut.Label.Trim().Length == 0 || Characters(shortcut.Label) > 100 || shortcut.Label.Any(IsNewline) ||
                Characters(shortcut.Note) > 4096 || Encoding.UTF8.GetByteCount(shortcut.Destination) > 16384 || shortcut.Destination.Contains('\0') ||
                (shortcut.Group is not null && (shortcut.Group.Length == 0 || Characters(shortcut.Group) > 100)) ||
                (shortcut.Icon is not null && !ValidID(shortcut.Icon)))
                throw CatalogException.Invalid("A shortcut has an invalid label, destination or icon reference.");
            // An empty destination is allowed, as on a shortcut that Add has just created.
            if (shortcut.Destination.Length > 0)
            {
                // Web shortcuts need WebUrl to succeed; every other kind needs a fully qualified
                // path.
                if (shortcut.Kind == ShortcutKind.Web)
                {
                    if (WebUrl(shortcut.Destination) is null)
                        throw CatalogException.Invalid($"{shortcut.Label} needs a complete HTTP(S) URL without embedded login credentials.");
                }
                else if (!ValidPath(shortcut.Destination))
                    throw CatalogException.Invalid($"{shortcut.Label} needs an absolute file path.");
            }
        }
        // Value length counts UTF-16 code units, not bytes.
        if (!Bookmarks.All(b => ValidID(b.Key) && b.Value is not null && b.Value.Length <= 1_400_000))
            throw CatalogException.Invalid("Invalid folder or application bookmark.");
    }

    public static ShortcutCatalog Decode(byte[] data)
    {
        int version;
        try
        {
            using var document = JsonDocument.Parse(data);
            // A missing property raises KeyNotFoundException, a non-object root or non-number
            // value raises InvalidOperationException, and a number outside Int32 raises
            // FormatException; all are reported as unreadable.
            version = document.RootElement.GetProperty("schemaVersion").GetInt32();
        }
        catch (System.Exception e) when (e is JsonException or System.Collections.Generic.KeyNotFoundException or System.InvalidOperationException or System.FormatException)
        {
            throw CatalogException.Invalid("The shortcut catalog is unreadable.");
        }
        // Checking the version before the full deserialize makes a newer file report Version
        // rather than an Invalid error from a changed shape.
        if (version != 1 && version != CurrentVersion) throw CatalogException.Version(version);
        ShortcutCatalog? catalog;
        try { catalog = JsonSerializer.Deserialize<ShortcutCatalog>(data, Json); }
        catch (JsonException) { throw CatalogException.Invalid("The shortcut catalog is unreadable."); }
        // An explicit JSON null passes JsonRequired but leaves a null collection, and a literal
        // null document gives a null catalog.
        if (catalog is null || catalog.Shortcuts is null || catalog.Bookmarks is null)
            throw CatalogException.Invalid("The shortcut catalog is unreadable.");
        // Without raising version 1 here, Validate would reject it as unsupported.
        catalog.SchemaVersion = CurrentVersion;
        catalog.Validate();
        return catalog;
    }

    /// <summary>
    /// Throws CatalogException instead of serializing a catalog that Decode would later reject.
    /// </summary>
    public byte[] Encode()
    {
        Validate();
        return JsonSerializer.SerializeToUtf8Bytes(this, Json);
    }

    /// <summary>
    /// Shortcuts are copied individually and the bookmark dictionary is new, so edits to the copy
    /// leave this catalog alone.
    /// </summary>
    public ShortcutCatalog Copy() => new()
    {
        SchemaVersion = SchemaVersion,
        Shortcuts = Shortcuts.Select(s => s with { }).ToList(),
        Bookmarks = new(Bookmarks)
    };
}

public static class ShortcutNotes
{
    public const string NotConfigured = "Not configured — choose a destination";
    public const string Configured = "Your configured destination";
    public static string Selected(ShortcutKind kind) => "Your selected " + (kind == ShortcutKind.Folder ? "folder" : "application");

    /// <summary>
    /// Built on first use from the fixed texts plus the preset notes, compared ordinally.
    /// </summary>
    private static readonly System.Lazy<HashSet<string>> Automatic = new(() => new HashSet<string>(
        new HashSet<string>(System.StringComparer.Ordinal) { NotConfigured, "Not configured — choose a destination in Settings", Configured, Selected(ShortcutKind.Folder), Selected(ShortcutKind.Application) }
            .Concat(ShortcutPresets.AutomaticNotes), System.StringComparer.Ordinal));
    /// <summary>
    /// A blank note, or one matching a known automatic text after trimming, may be overwritten by
    /// SetDestination and SelectFile; any other note is the user's and stays.
    /// </summary>
    public static bool IsAutomatic(string note) => string.IsNullOrWhiteSpace(note) || Automatic.Value.Contains(note.Trim());
}

public sealed class ShortcutDraft
{
    /// <summary>
    /// Original and Items are copied separately from the source, so edits change neither the
    /// caller's objects nor the baseline.
    /// </summary>
    public IReadOnlyList<Shortcut> Original { get; }
    public List<Shortcut> Items { get; }
    /// <summary>
    /// SelectedFiles maps a shortcut Id to the path chosen in this draft; SelectedImages maps an
    /// icon reference to image bytes.
    /// </summary>
    public Dictionary<string, string> SelectedFiles { get; } = [];
    public Dictionary<string, byte[]> SelectedImages { get; } = [];
    /// <summary>
    /// A stack of deleted items with their former index and any selected file, so undo can restore
    /// all three.
    /// </summary>
    private readonly List<(Shortcut item, int index, string? file)> removed = [];

    public ShortcutDraft(IEnumerable<Shortcut> items)
    {
        Original = items.Select(i => i with { }).ToList();
        Items = items.Select(i => i with { }).ToList();
    }

    /// <summary>
    /// Reordering, activation and field edits all break SequenceEqual; a stored image counts only
    /// while some item still references it.
    /// </summary>
    public bool HasChanges => !Items.SequenceEqual(Original) || SelectedFiles.Count > 0 ||
        SelectedImages.Keys.Any(r => Items.Any(i => i.Icon == r));
    /// <summary>
    /// Undo also needs room below Capacity, since restoring adds an item.
    /// </summary>
    public bool CanUndoRemoval => removed.Count > 0 && Items.Count < ShortcutCatalog.Capacity;

    private bool Valid(int index) => index >= 0 && index < Items.Count;

    /// <summary>
    /// Returns the new item's index, or null when the list is already full.
    /// </summary>
    public int? Add(ShortcutKind kind)
    {
        if (Items.Count >= ShortcutCatalog.Capacity) return null;
        Items.Add(new() { Id = System.Guid.NewGuid().ToString().ToLowerInvariant(),
            Label = kind == ShortcutKind.Folder ? "New Folder" : kind == ShortcutKind.Web ? "New Website" : "New App",
            Kind = kind, Destination = "", Note = ShortcutNotes.NotConfigured });
        return Items.Count - 1;
    }

    /// <summary>
    /// Remove only hides an item; Delete takes it out of the list.
    /// </summary>
    public void Remove(int index) { if (Valid(index)) Items[index].IsActive = false; }
    public void Activate(int index) { if (Valid(index)) Items[index].IsActive = true; }

    public void Delete(int index)
    {
        // Stock items are left in place; out-of-range indexes are ignored.
        if (!Valid(index) || Items[index].IsStock) return;
        var item = Items[index];
        Items.RemoveAt(index);
        SelectedFiles.Remove(item.Id, out var file);
        removed.Add((item, index, file));
    }

    public int? UndoRemoval()
    {
        if (!CanUndoRemoval) return null;
        // Undo is last-in, first-out.
        var (item, index, file) = removed[^1];
        removed.RemoveAt(removed.Count - 1);
        // The old index is clamped: an item deleted at index 5 from a list now holding 3 items is
        // reinserted at index 3, the end.
        var i = System.Math.Min(index, Items.Count);
        Items.Insert(i, item);
        if (file is not null) SelectedFiles[item.Id] = file;
        return i;
    }

    /// <summary>
    /// Moves only among items sharing the item's active state. With flags active, hidden, active,
    /// active, Move(0, 1) builds pool 0, 2, 3 and swaps index 0 with 2, leaving the hidden item at
    /// 1; it returns null when the step leaves the pool.
    /// </summary>
    public int? Move(int index, int delta)
    {
        if (!Valid(index)) return null;
        var pool = System.Linq.Enumerable.Range(0, Items.Count)
            .Where(i => Items[i].IsActive == Items[index].IsActive).ToList();
        var position = pool.IndexOf(index);
        if (position + delta < 0 || position + delta >= pool.Count) return null;
        var destination = pool[position + delta];
        (Items[index], Items[destination]) = (Items[destination], Items[index]);
        return destination;
    }

    /// <summary>
    /// The destination is a position among active items only. The active items are swapped in a
    /// separate list and written back into the same slots, so hidden items keep their indexes; it
    /// returns false for an unknown id or out-of-range destination.
    /// </summary>
    public bool SwapActive(string id, int destination)
    {
        var pool = System.Linq.Enumerable.Range(0, Items.Count).Where(i => Items[i].IsActive).ToList();
        var shortcuts = pool.Select(i => Items[i]).ToList();
        var index = shortcuts.FindIndex(s => s.Id == id);
        if (index < 0 || destination < 0 || destination >= shortcuts.Count) return false;
        if (index == destination) return true;
        (shortcuts[index], shortcuts[destination]) = (shortcuts[destination], shortcuts[index]);
        for (var i = 0; i < pool.Count; i++) Items[pool[i]] = shortcuts[i];
        return true;
    }

    public void SetDestination(int index, string value)
    {
        // Only web shortcuts take a typed destination; other kinds go through SelectFile.
        if (!Valid(index) || Items[index].Kind != ShortcutKind.Web) return;
        value = value.Trim();
        // An unchanged value returns early, so the note is not rewritten.
        if (Items[index].Destination == value) return;
        Items[index].Destination = value;
        if (ShortcutNotes.IsAutomatic(Items[index].Note))
            Items[index].Note = value.Length == 0 ? ShortcutNotes.NotConfigured : ShortcutNotes.Configured;
    }

    public void SelectFile(int index, string path)
    {
        // The path is stored without checks here; Validate checks it when the catalog is encoded.
        if (!Valid(index) || Items[index].Kind == ShortcutKind.Web) return;
        Items[index].Destination = path;
        SelectedFiles[Items[index].Id] = path;
        if (ShortcutNotes.IsAutomatic(Items[index].Note)) Items[index].Note = ShortcutNotes.Selected(Items[index].Kind);
    }

    public void SetNote(int index, string note) { if (Valid(index)) Items[index].Note = note; }

    public void SetImage(int index, string reference, byte[] data)
    {
        if (!Valid(index)) return;
        // The check runs before any state changes, so if it throws the draft is left as it was.
        ShortcutImageStore.Validate(data, reference);
        SelectedImages[reference] = data;
        Items[index].Icon = reference;
    }

    /// <summary>
    /// The stored image bytes stay in SelectedImages, but HasChanges ignores them once no item
    /// references them.
    /// </summary>
    public void UseDefaultImage(int index) { if (Valid(index)) Items[index].Icon = null; }

    public void UseIcon(int index, string? icon)
    {
        // An invalid reference is ignored and leaves the icon unchanged; null clears it.
        if (!Valid(index) || icon is not null && !ShortcutCatalog.ValidID(icon)) return;
        Items[index].Icon = icon;
    }
}

public static class ShortcutPages
{
    public const int Capacity = 12;
    public static int Count(IEnumerable<Shortcut> items, int capacity = Capacity)
    {
        capacity = System.Math.Max(1, capacity);
        return System.Math.Max(1, (System.Linq.Enumerable.Count(items, s => s.IsActive) + capacity - 1) / capacity);
    }
    public static List<Shortcut> Items(IReadOnlyList<Shortcut> items, int page, int capacity = Capacity)
    {
        capacity = System.Math.Max(1, capacity);
        // Clamping turns an out-of-range page into the nearest valid one: page 5 of 3 becomes page
        // 2, which returns active items 24 onward.
        page = System.Math.Clamp(page, 0, Count(items, capacity) - 1);
        return items.Where(s => s.IsActive).Skip(page * capacity).Take(capacity).ToList();
    }
}
