using System.IO;
using CompanionDock;
using Xunit;

public class ShortcutEditorTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("editor").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    private ShortcutStore Open() => new(new ShortcutRepository(folder), () => [new Shortcut { Id = "home", Label = "Home", Kind = ShortcutKind.Web, Destination = "https://example.com/", Note = "" }]);

    [Fact]
    public void SavedEditsSurviveReopeningAndAStaleDraftIsRefused()
    {
        var store = Open();
        var stale = new ShortcutDraft(store.Shortcuts);
        var draft = new ShortcutDraft(store.Shortcuts);
        var index = draft.Add(ShortcutKind.Web)!.Value;
        draft.Items[index].Label = "News";
        draft.SetDestination(index, "https://news.example.com/");
        store.SaveDraft(draft);

        Assert.Contains(Open().Shortcuts, s => s.Label == "News" && s.Destination == "https://news.example.com/");
        stale.Items[0].Label = "Changed";
        var refused = Assert.Throws<CatalogException>(() => store.SaveDraft(stale));
        Assert.Equal(CatalogProblem.Conflict, refused.Problem);
        Assert.DoesNotContain(Open().Shortcuts, s => s.Label == "Changed");
    }
}
