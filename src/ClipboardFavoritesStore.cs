/*
 * Keeps the clipboard favorites file, clipboard-favorites.json, in the data folder. Loading a
 * missing file starts with the built-in lists; an older version is kept beside it under its
 * version number and the version 4 copy is saved once. A damaged or newer file is left untouched:
 * its message is kept in Failure and every later Save or Delete throws it, so nothing overwrites
 * the preserved file. Save and Delete, and SaveList and DeleteList for the lists, change a copy,
 * validate it and write it through AtomicFile before it becomes current, so a failed write leaves
 * the store as it was.
 */
using System.IO;

namespace CompanionDock;

public sealed class ClipboardFavoritesStore
{
    private readonly string path;
    private ClipboardFavoritesFile file = new();

    public ClipboardFavoritesStore(string folder)
    {
        path = Path.Combine(folder, "clipboard-favorites.json");
        if (!File.Exists(path)) return;
        try
        {
            byte[] data = File.ReadAllBytes(path);
            (var loaded, int version) = ClipboardFavoritesFile.Decode(data);
            if (version < 4)
            {
                AtomicFile.Write(data, Path.Combine(folder, $"clipboard-favorites.v{version}.json"));
                AtomicFile.Write(loaded.Encode(), path);
            }
            file = loaded;
        }
        catch (ClipboardException error) { Failure = error.Message; }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        { Failure = "The favorites file could not be read: " + error.Message; }
    }

    /// <summary>The load error that keeps the file read-only, or null.</summary>
    public string? Failure { get; }
    public IReadOnlyList<ClipboardFavoriteList> Lists => file.Lists;
    public IReadOnlyList<ClipboardFavorite> Items => file.Items;

    /// <summary>
    /// Replaces the item with <paramref name="original"/>'s Id, or adds the favorite when there is
    /// no original.
    /// </summary>
    public void Save(ClipboardFavorite favorite, ClipboardFavorite? original = null) => Commit(next =>
    {
        int at = original == null ? -1 : next.Items.FindIndex(i => i.Id == original.Id);
        if (at < 0) next.Items.Add(favorite); else next.Items[at] = favorite;
    });

    public void Delete(ClipboardFavorite favorite) => Commit(next => next.Items.RemoveAll(i => i.Id == favorite.Id));

    /// <summary>
    /// Renames the list with <paramref name="favoriteList"/>'s Id, or adds it when there is none;
    /// a name whose key another list holds is refused.
    /// </summary>
    public void SaveList(ClipboardFavoriteList favoriteList) => Commit(next =>
    {
        favoriteList.Validate();
        if (next.Lists.Any(l => l.Id != favoriteList.Id && l.NameKey == favoriteList.NameKey))
            throw new ClipboardException($"A list named {favoriteList.Name.Trim()} already exists.");
        int at = next.Lists.FindIndex(l => l.Id == favoriteList.Id);
        if (at >= 0 && !next.Lists[at].CanRename) throw new ClipboardException("The Others list cannot be renamed.");
        if (at < 0) next.Lists.Add(favoriteList); else next.Lists[at] = favoriteList;
    });

    /// <summary>Removes a list and moves its favorites to Others; Others itself is refused.</summary>
    public void DeleteList(ClipboardFavoriteList favoriteList) => Commit(next =>
    {
        if (!favoriteList.CanDelete) throw new ClipboardException("The Others list cannot be deleted.");
        next.Lists.RemoveAll(l => l.Id == favoriteList.Id);
        next.Items = next.Items.Select(i => i.ListId == favoriteList.Id ? i with { ListId = ClipboardFavoriteList.OthersId } : i).ToList();
    });

    private void Commit(Action<ClipboardFavoritesFile> change)
    {
        if (Failure != null) throw new ClipboardException(Failure);
        var next = file.Copy();
        change(next);
        next.Validate();
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            AtomicFile.Write(next.Encode(), path);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        { throw new ClipboardException("Favorites could not be saved: " + error.Message); }
        file = next;
    }
}
