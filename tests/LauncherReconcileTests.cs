using System.IO;
using CompanionDock;
using Xunit;

public class LauncherReconcileTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("launcher").FullName;
    private static readonly LauncherGrid Grid = new(2, 1, 1);
    private static readonly List<Shortcut> Items =
        [.. Enumerable.Range(0, 12).Select(i => new Shortcut { Id = "s" + i, Label = "S" + i, Kind = ShortcutKind.Web, Destination = "https://example.com/", Note = "" })];

    public void Dispose() => Directory.Delete(folder, true);

    [Fact]
    public void AShortcutAddedAfterThePositionsWereSavedGetsASlot()
    {
        var first = new LauncherAssignmentStore(folder, Items, Grid);
        first.Save(first.Value);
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
        store.Assign("s9", essentials with { Page = 1 }, Items, Grid);
        Assert.Equal("s9", store.Value.IdAt(essentials with { Page = 1 }, Items));
        Assert.Equal("s9", store.Value.IdAt(essentials, Items));
        Assert.Equal("s0", store.Value.Slots[from]);
    }
}
