/*
 * Tests ShortcutStore over a repository in a temporary folder, whose factory supplies a single
 * "home" web shortcut. Edits go through a ShortcutDraft copied from the store's shortcuts and are
 * written by SaveDraft. A reopened store reads back what was saved. A draft taken before another
 * save is refused as a conflict. Icons can be a preset reference, a stored picture, or automatic.
 * Decoding a catalog with a null label fails.
 */
using System.IO;
using CompanionDock;
using Xunit;

public class ShortcutEditorTests : IDisposable
{
    /// <summary>
    /// A new folder for each test instance, which Dispose deletes with its contents.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory("editor").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>
    /// Every call opens a new store on the same folder, which is how the tests check what was
    /// persisted.
    /// </summary>
    private ShortcutStore Open() => new(new ShortcutRepository(folder), () => [new Shortcut { Id = "home", Label = "Home", Kind = ShortcutKind.Web, Destination = "https://example.com/", Note = "" }]);

    [Fact]
    public void SavedEditsSurviveReopeningAndAStaleDraftIsRefused()
    {
        var store = Open();
        // Taken before the next save, so saving it later must be refused.
        var stale = new ShortcutDraft(store.Shortcuts);
        var draft = new ShortcutDraft(store.Shortcuts);
        // Add returns a nullable index; this test expects it to succeed.
        var index = draft.Add(ShortcutKind.Web)!.Value;
        draft.Items[index].Label = "News";
        draft.SetDestination(index, "https://news.example.com/");
        store.SaveDraft(draft);

        Assert.Contains(Open().Shortcuts, s => s.Label == "News" && s.Destination == "https://news.example.com/");
        stale.Items[0].Label = "Changed";
        var refused = Assert.Throws<CatalogException>(() => store.SaveDraft(stale));
        Assert.Equal(CatalogProblem.Conflict, refused.Problem);
        Assert.DoesNotContain(Open().Shortcuts, s => s.Label == "Changed");

        // Held before the destination changes; Resolve gives the current saved destination, not
        // the one held.
        var held = store.Item("home")!;
        draft = new ShortcutDraft(store.Shortcuts);
        draft.SetDestination(draft.Items.FindIndex(s => s.Id == "home"), "https://moved.example.com/");
        store.SaveDraft(draft);
        Assert.Equal("https://moved.example.com/", store.Resolve(held));
    }

    [Fact]
    public void ACatalogWithANullLabelIsAnInvalidCatalog()
    {
        var json = """{"schemaVersion": 2, "bookmarks": {}, "shortcuts": [{"id": "a", "label": null, "kind": "web", "destination": "", "note": ""}]}""";
        Assert.Throws<CatalogException>(() => ShortcutCatalog.Decode(System.Text.Encoding.UTF8.GetBytes(json)));
    }

    [Fact]
    public void IconByTitleAndPictureAreSavedAndAutomaticGivesBackTheShortcutsOwnReference()
    {
        var store = Open();
        var draft = new ShortcutDraft(store.Shortcuts);
        int home = draft.Items.FindIndex(s => s.Id == "home");
        // Picks the preset titled Notion, whose stored reference reads back as "notion".
        draft.UseIcon(home, LauncherIcons.Choices.First(c => c.Title == "Notion").Reference);
        store.SaveDraft(draft);
        Assert.Equal("notion", LauncherIcons.Reference(Open().Item("home")!));

        // Begins with the eight-byte PNG signature, followed by three arbitrary bytes.
        byte[] png = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2, 3];
        // The reference is computed from the bytes; after reopening it is the shortcut's Icon, and
        // Images returns the same bytes for it.
        var picture = ShortcutImageStore.Reference(png);
        draft = new ShortcutDraft(store.Shortcuts);
        draft.SetImage(home, picture, png);
        store.SaveDraft(draft);
        var reopened = Open();
        Assert.Equal(picture, reopened.Item("home")!.Icon);
        Assert.Equal(png, reopened.Images.Read(picture));

        draft = new ShortcutDraft(reopened.Shortcuts);
        // A null icon means automatic, so the reference falls back to "home" again.
        draft.UseIcon(home, null);
        reopened.SaveDraft(draft);
        Assert.Equal("home", LauncherIcons.Reference(Open().Item("home")!));
    }

    [Fact]
    public void IconTitlesAreOnePerPresetReferenceNamedByItsOwnEntryThenApplication()
    {
        var choices = LauncherIcons.Choices;
        // Forty-six choices with 46 distinct references, so no reference has two titles.
        Assert.Equal(46, choices.Select(c => c.Reference).Distinct().Count());
        Assert.Equal(46, choices.Count);
        Assert.Equal(("Application", "application"), choices[^1]);
        Assert.Contains(("Videos", "videos"), choices);
        Assert.Contains(("Pictures", "images"), choices);
        Assert.Contains(("YouTube", "youtube"), choices);
        Assert.Equal("app", LauncherIcons.Symbol("application"));
    }
}
