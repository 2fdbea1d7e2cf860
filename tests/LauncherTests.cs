/*
 * Tests ShortcutImageStore's digest-named pictures and LauncherAssignmentStore's slot positions:
 * assignment swaps, reloads, refusal to overwrite changed or damaged files, and how Reconcile
 * drops inactive shortcuts, places new ones and repeats large buttons across pages. Each test gets
 * its own temporary folder, deleted in Dispose.
 */
using System.IO;
using CompanionDock;
using Xunit;

public class LauncherTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("launcher").FullName;
    private static readonly LauncherGrid Grid = new(2, 1, 1);
    private static readonly List<Shortcut> Items =
        [.. Enumerable.Range(0, 12).Select(i => new Shortcut { Id = "s" + i, Label = "S" + i, Kind = ShortcutKind.Web, Destination = "https://example.com/", Note = "" })];

    public void Dispose() => Directory.Delete(folder, true);

    [Fact]
    public void ImageStoreKeepsAPictureUnderItsDigestAndRefusesOtherBytes()
    {
        // The PNG signature followed by three bytes is enough, since the store checks only the
        // signature and the digest.
        byte[] png = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2, 3];
        var reference = ShortcutImageStore.Reference(png);
        Assert.True(ShortcutCatalog.ValidID(reference));
        var store = new ShortcutImageStore(folder);
        store.Persist(new Dictionary<string, byte[]> { [reference] = png });
        Assert.Equal(png, new ShortcutImageStore(folder).Read(reference));
        Assert.Null(ShortcutImageStore.Digest("emoji"));
        // An extra byte changes the digest, and bytes without the signature fail even under their
        // own reference.
        Assert.Throws<CatalogException>(() => ShortcutImageStore.Validate([.. png, 4], reference));
        Assert.Throws<CatalogException>(() => ShortcutImageStore.Validate([1, 2, 3], ShortcutImageStore.Reference([1, 2, 3])));
        // Read validates the file again, so a replaced file no longer counts as stored.
        File.WriteAllBytes(Path.Combine(folder, "ShortcutImages", ShortcutImageStore.Digest(reference) + ".png"), [9]);
        Assert.False(store.Contains(reference));
    }

    [Fact]
    public void AssignedPositionsSurviveAReload()
    {
        // A new store gives every one of the twelve shortcuts a slot.
        var store = new LauncherAssignmentStore(folder, Items, Grid);
        Assert.Equal(Items.Count, store.Value.Slots.Count);
        var target = new LauncherSlot(1, false, 0, 3);
        var before = store.Value.IdAt(target, Items);
        var from = store.Value.Slots.First(p => p.Value == "s0").Key;
        store.Assign("s0", target, Items, Grid);
        var reloaded = new LauncherAssignmentStore(folder, Items, Grid);
        Assert.Null(reloaded.Error);
        Assert.Equal("s0", reloaded.Value.IdAt(target, Items));
        // Assigning swaps: the shortcut that held the target now sits where s0 was.
        Assert.Equal(before, reloaded.Value.Slots[from]);
        Assert.Equal(2, reloaded.Value.PageCount(Items));
    }

    [Fact]
    public void PositionsChangedElsewhereOrDamagedAreNotOverwritten()
    {
        var store = new LauncherAssignmentStore(folder, Items, Grid);
        store.Save(store.Value);
        // Changing the file behind the store's back makes its next save a Conflict; a store loaded
        // from the damaged file has an Error and refuses to save, leaving the bytes as they were.
        File.WriteAllText(store.File, "{");
        Assert.Equal(CatalogProblem.Conflict, Assert.Throws<CatalogException>(() => store.Save(store.Value)).Problem);
        var damaged = new LauncherAssignmentStore(folder, Items, Grid);
        Assert.NotNull(damaged.Error);
        Assert.Throws<CatalogException>(() => damaged.Save(damaged.Value));
        Assert.Equal("{", File.ReadAllText(store.File));
    }

    [Fact]
    public void ReconcileDropsInactiveShortcutsAndRepeatsEssentialsOnLaterPages()
    {
        var items = Items.Select((s, i) => i == 1 ? s with { IsActive = false } : s).ToList();
        var positions = new LauncherAssignments { RepeatEssentials = true, CuratedIDs = ["s5"] };
        positions.Slots[new LauncherSlot(0, true, 0, 0).Key] = "s1";
        // s1 is inactive, so Reconcile removes it from the large slot, and s5, listed in
        // CuratedIDs, ends up in page 0's first small slot.
        positions.Reconcile(items, Grid);
        Assert.DoesNotContain("s1", positions.Slots.Values);
        Assert.Equal("s5", positions.IdAt(new LauncherSlot(0, false, 0, 0), items));
        // With RepeatEssentials, page 1's large slot shows page 0's shortcut, yet the slots hold
        // just 11 entries, one per active shortcut.
        Assert.Equal(positions.IdAt(new LauncherSlot(0, true, 1, 1), items), positions.IdAt(new LauncherSlot(1, true, 1, 1), items));
        Assert.Equal(11, positions.Slots.Count);
    }

    [Fact]
    public void AShortcutAddedAfterThePositionsWereSavedGetsASlot()
    {
        var first = new LauncherAssignmentStore(folder, Items, Grid);
        first.Save(first.Value);
        // A copy of the saved positions, to check that Reconcile keeps each of them.
        var saved = new Dictionary<string, string>(first.Value.Slots);
        List<Shortcut> items = [.. Items, Items[0] with { Id = "added", Label = "Added" }];
        // What the launcher does before building its buttons.
        first.Value.Reconcile(items, Grid);
        Assert.Contains("added", first.Value.Slots.Values);
        Assert.All(saved, p => Assert.Equal(p.Value, first.Value.Slots[p.Key]));
    }

    [Fact]
    public void AClearedLargeButtonLeavesItsShortcutAmongTheSmallOnes()
    {
        var store = new LauncherAssignmentStore(folder, Items, Grid);
        var large = new LauncherSlot(0, true, 0, 0);
        var id = store.Value.IdAt(large, Items)!;
        // Clearing a large slot keeps the shortcut by placing it in a small slot, and the change
        // is saved.
        store.Clear(large, Grid);
        var reloaded = new LauncherAssignmentStore(folder, Items, Grid);
        Assert.Null(reloaded.Value.IdAt(large, Items));
        var place = LauncherSlot.Parse(reloaded.Value.Slots.Single(p => p.Value == id).Key)!.Value;
        Assert.False(place.Wide);
        Assert.Equal(id, reloaded.Value.IdAt(place, Items));
    }

    [Fact]
    public void ChoosingAShortcutForARepeatedLargeButtonPutsItOnTheFirstPagesOne()
    {
        var store = new LauncherAssignmentStore(folder, Items, Grid);
        var essentials = new LauncherSlot(0, true, 0, 0);
        var layout = store.Value.Clone();
        layout.RepeatEssentials = true;
        layout.Slots.Remove(layout.Slots.Single(p => p.Value == "s0").Key);
        layout.Slots[essentials.Key] = "s0";
        layout.Reconcile(Items, Grid);
        store.Save(layout);
        var from = store.Value.Slots.Single(p => p.Value == "s9").Key;
        // Page 1's large slot repeats page 0's, so choosing s9 there writes page 0's slot, and s0
        // takes s9's old place.
        store.Assign("s9", essentials with { Page = 1 }, Items, Grid);
        Assert.Equal("s9", store.Value.IdAt(essentials with { Page = 1 }, Items));
        Assert.Equal("s9", store.Value.IdAt(essentials, Items));
        Assert.Equal("s0", store.Value.Slots[from]);
    }
}
