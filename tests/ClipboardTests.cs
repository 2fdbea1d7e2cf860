/*
 * Tests that ClipboardFavoritesStore writes clipboard-favorites.json in its folder, keeps edits
 * across a reload, and refuses to write when a save is invalid or the file is damaged. It also
 * checks that an older file version is decoded, kept under a versioned name and rewritten as
 * version 4.
 */
using System.IO;
using CompanionDock;
using Xunit;

public class ClipboardTests
{
    private static string Folder() => Directory.CreateTempSubdirectory("clip-").FullName;

    [Fact]
    public void AddEditRemoveSurviveReload()
    {
        string folder = Folder();
        var store = new ClipboardFavoritesStore(folder);
        var added = new ClipboardFavorite { Name = "Sign-off", Text = "Regards" };
        store.Save(added);
        var edited = added with { Text = "Best", ListId = "links" };
        // Passing the previous value lets the store replace it, so the reload below holds only the
        // edited favorite, not both.
        store.Save(edited, added);
        var reloaded = new ClipboardFavoritesStore(folder);
        Assert.Equal([edited], reloaded.Items);
        reloaded.Delete(edited);
        Assert.Empty(new ClipboardFavoritesStore(folder).Items);
    }

    [Fact]
    public void RejectedSaveChangesNothing()
    {
        string folder = Folder();
        var store = new ClipboardFavoritesStore(folder);
        // A list id the store doesn't have makes the save fail before anything is kept or the file
        // is created.
        Assert.Throws<ClipboardException>(() => store.Save(new ClipboardFavorite { Name = "Lost", Text = "x", ListId = "recipes" }));
        Assert.Empty(store.Items);
        Assert.False(File.Exists(Path.Combine(folder, "clipboard-favorites.json")));
    }

    [Fact]
    public void DamagedFileIsPreservedAndNeverOverwritten()
    {
        string folder = Folder(), path = Path.Combine(folder, "clipboard-favorites.json");
        // Truncated JSON: loading records a Failure instead of throwing, and the later save must
        // leave these exact bytes on disk.
        File.WriteAllText(path, "{\"version\": 4, \"lists\": [");
        var store = new ClipboardFavoritesStore(folder);
        Assert.NotNull(store.Failure);
        Assert.Throws<ClipboardException>(() => store.Save(new ClipboardFavorite { Name = "New", Text = "x" }));
        Assert.Equal("{\"version\": 4, \"lists\": [", File.ReadAllText(path));
    }

    [Fact]
    public void OlderVersionIsKeptAndUpgradedOnce()
    {
        string folder = Folder(), path = Path.Combine(folder, "clipboard-favorites.json");
        string v1 = "{\"version\": 1, \"items\": [{\"id\": \"A\", \"name\": \"Hi\", \"text\": \"Hello\"}]}";
        File.WriteAllText(path, v1);
        var store = new ClipboardFavoritesStore(folder);
        // Version 1 favorites have no list, so they land in Others, and the untouched original is
        // kept beside the upgraded file.
        Assert.Equal(ClipboardFavoriteList.OthersId, Assert.Single(store.Items).ListId);
        Assert.Equal(v1, File.ReadAllText(Path.Combine(folder, "clipboard-favorites.v1.json")));
        Assert.Equal(4, ClipboardFavoritesFile.Decode(File.ReadAllBytes(path)).SourceVersion);
    }

    [Fact]
    public void VersionThreeWithoutTheStandardListsGainsThem()
    {
        var json = "{\"version\": 3, \"lists\": [{\"id\": \"recipes\", \"name\": \"Recipes\"}], \"items\": [{\"id\": \"A\", \"name\": \"Hi\", \"text\": \"Hello\"}]}";
        var (file, version) = ClipboardFavoritesFile.Decode(System.Text.Encoding.UTF8.GetBytes(json));
        Assert.Equal(3, version);
        Assert.Contains(file.Lists, l => l.Id == ClipboardFavoriteList.OthersId);
    }
}
