/*
 * Tests how ClipboardFavoritesStore manages favorite lists: saving a list under an existing id
 * renames it, names already taken or blank are refused, and deleting a list moves its favorites to
 * Others while Others itself can't be deleted.
 */
using System.IO;
using CompanionDock;
using Xunit;

public class ClipboardListTests
{
    private static string Folder() => Directory.CreateTempSubdirectory("clip-").FullName;

    [Fact]
    public void ListIsAddedRenamedAndBadNamesRefused()
    {
        var store = new ClipboardFavoritesStore(Folder());
        store.SaveList(new("R", "Recipes"));
        store.SaveList(new("R", "Meals"));
        Assert.Equal(new ClipboardFavoriteList("R", "Meals"), store.Lists[^1]);
        // The padded " links " still counts as a name that is taken, and a blank name is refused
        // outright.
        Assert.Contains("already exists", Assert.Throws<ClipboardException>(() => store.SaveList(new("X", " links "))).Message);
        Assert.Throws<ClipboardException>(() => store.SaveList(new("X", " ")));
        Assert.Equal(4, store.Lists.Count);
    }

    [Fact]
    public void DeletedListsFavoritesMoveToOthersAndOthersStays()
    {
        string folder = Folder();
        var store = new ClipboardFavoritesStore(folder);
        store.Save(new ClipboardFavorite { Name = "Site", Text = "example.com", ListId = "links" });
        store.DeleteList(store.Lists.Single(l => l.Id == "links"));
        Assert.Contains("Others", Assert.Throws<ClipboardException>(() => store.DeleteList(store.Lists.Single(l => l.Id == ClipboardFavoriteList.OthersId))).Message);
        // A store loaded fresh from the folder shows that both the removed list and the moved
        // favorite were written out.
        var reloaded = new ClipboardFavoritesStore(folder);
        Assert.DoesNotContain(reloaded.Lists, l => l.Id == "links");
        Assert.Equal(ClipboardFavoriteList.OthersId, Assert.Single(reloaded.Items).ListId);
    }
}
