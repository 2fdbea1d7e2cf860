using System.IO;
using CompanionDock;
using Xunit;

public class ShortcutIconTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("icons").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    private ShortcutStore Open() => new(new ShortcutRepository(folder), () => [new Shortcut { Id = "home", Label = "Home", Kind = ShortcutKind.Web, Destination = "https://example.com/", Note = "" }]);

    [Fact]
    public void IconByTitleAndPictureAreSavedAndAutomaticGivesBackTheShortcutsOwnReference()
    {
        var store = Open();
        var draft = new ShortcutDraft(store.Shortcuts);
        int home = draft.Items.FindIndex(s => s.Id == "home");
        draft.UseIcon(home, LauncherIcons.Choices.First(c => c.Title == "Notion").Reference);
        store.SaveDraft(draft);
        Assert.Equal("notion", LauncherIcons.Reference(Open().Item("home")!));

        byte[] png = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2, 3];
        var picture = ShortcutImageStore.Reference(png);
        draft = new ShortcutDraft(store.Shortcuts);
        draft.SetImage(home, picture, png);
        store.SaveDraft(draft);
        var reopened = Open();
        Assert.Equal(picture, reopened.Item("home")!.Icon);
        Assert.Equal(png, reopened.Images.Read(picture));

        draft = new ShortcutDraft(reopened.Shortcuts);
        draft.UseIcon(home, null);
        reopened.SaveDraft(draft);
        Assert.Equal("home", LauncherIcons.Reference(Open().Item("home")!));
    }

    [Fact]
    public void IconTitlesAreOnePerPresetReferenceNamedByItsOwnEntryThenApplication()
    {
        var choices = LauncherIcons.Choices;
        Assert.Equal(46, choices.Select(c => c.Reference).Distinct().Count());
        Assert.Equal(46, choices.Count);
        Assert.Equal(("Application", "application"), choices[^1]);
        Assert.Contains(("Videos", "videos"), choices);
        Assert.Contains(("Pictures", "images"), choices);
        Assert.Contains(("YouTube", "youtube"), choices);
        Assert.Equal("app", LauncherIcons.Symbol("application"));
    }
}
