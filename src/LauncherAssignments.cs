using System.Text.Json.Serialization;

namespace CompanionDock;

/// <summary>
/// Which shortcut stands on which launcher slot (Slots maps a slot Key to a shortcut id), and
/// the setup they came from. With RepeatEssentials the wide slots of the first page show on
/// every page.
/// </summary>
public sealed class LauncherAssignments
{
    public string? SetupName { get; set; }
    public List<string> CuratedIDs { get; set; } = [];
    public bool RepeatEssentials { get; set; }
    public int Columns { get; set; } = 2;
    public int Rows { get; set; } = 2;
    public Dictionary<string, string> Slots { get; set; } = [];

    public LauncherAssignments Clone() => new()
    {
        SetupName = SetupName, CuratedIDs = [.. CuratedIDs], RepeatEssentials = RepeatEssentials,
        Columns = Columns, Rows = Rows, Slots = new(Slots)
    };

    public void Validate()
    {
        if (Columns < 1 || Rows < 0 || CuratedIDs.Any(id => !ShortcutCatalog.ValidID(id))
            || Slots.Any(p => LauncherSlot.Parse(p.Key) is null || !ShortcutCatalog.ValidID(p.Value))
            || Slots.Values.Distinct().Count() != Slots.Count)
            throw CatalogException.Invalid("The button positions are damaged. They weren't saved.");
    }

    /// <summary>
    /// Drops slots outside the grid or holding a shortcut that isn't active, then places every
    /// active shortcut without a slot in the first free one, curated ones first.
    /// </summary>
    public void Reconcile(IReadOnlyList<Shortcut> items, LauncherGrid grid)
    {
        var active = items.Where(i => i.IsActive).Select(i => i.Id).ToList();
        var fits = LauncherSlot.Visible(0, grid).Select(s => (s.Wide, s.Row, s.Column)).ToHashSet();
        var placed = new HashSet<string>();
        foreach (var (key, id) in Slots.OrderBy(p => p.Key, StringComparer.Ordinal).ToList())
            if (LauncherSlot.Parse(key) is not { } slot || !fits.Contains((slot.Wide, slot.Row, slot.Column))
                || !active.Contains(id) || !placed.Add(id) || Repeated(slot))
                Slots.Remove(key);
        Columns = grid.Columns; Rows = grid.Rows;
        var waiting = new Queue<string>(CuratedIDs.Where(active.Contains).Concat(active).Distinct().Where(id => !placed.Contains(id)));
        for (var page = 0; waiting.Count > 0; page++)
            foreach (var slot in LauncherSlot.Visible(page, grid))
                if (waiting.Count > 0 && !Repeated(slot) && !Slots.ContainsKey(slot.Key))
                    Slots[slot.Key] = waiting.Dequeue();
    }

    /// <summary>Empties a wide slot; its shortcut moves to the first free compact slot.</summary>
    public void Clear(LauncherSlot slot, LauncherGrid grid)
    {
        if (grid.Rows < 1 || !Slots.Remove(Holder(slot).Key, out var id)) return;
        for (var page = 0; ; page++)
            foreach (var free in LauncherSlot.Visible(page, grid))
                if (!free.Wide && !Slots.ContainsKey(free.Key)) { Slots[free.Key] = id; return; }
    }

    /// <summary>A wide slot past the first page that shows the first page's essentials.</summary>
    private bool Repeated(LauncherSlot slot) => RepeatEssentials && slot.Wide && slot.Page > 0;

    /// <summary>The slot that holds what this one shows: the first page's for a repeated wide slot.</summary>
    public LauncherSlot Holder(LauncherSlot slot) => Repeated(slot) ? slot with { Page = 0 } : slot;

    /// <summary>The slots of a page that hold a shortcut.</summary>
    public IEnumerable<LauncherSlot> Visible(int page, LauncherGrid grid) =>
        LauncherSlot.Visible(page, grid).Where(s => Slots.ContainsKey(Holder(s).Key));

    /// <summary>The active shortcut id on a slot, or null.</summary>
    public string? IdAt(LauncherSlot slot, IReadOnlyList<Shortcut> items) =>
        Slots.GetValueOrDefault(Holder(slot).Key) is { } id
        && items.Any(i => i.Id == id && i.IsActive) ? id : null;

    public int PageCount(IReadOnlyList<Shortcut> items) =>
        1 + Slots.Where(p => items.Any(i => i.Id == p.Value && i.IsActive))
            .Select(p => LauncherSlot.Parse(p.Key)?.Page ?? 0).DefaultIfEmpty(0).Max();
}
