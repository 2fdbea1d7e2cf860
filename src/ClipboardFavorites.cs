/*
 * Keeps clipboard favorites in named lists and stores them as indented camel-case JSON at version
 * 4. Decode reads the raw JSON nodes and accepts versions 1 to 4. It rebuilds older versions into
 * the version 4 shape with their implicit built-in lists, then runs the file's Validate. Validate
 * checks uniqueness and the Others list, validates every list and item, and requires each item's
 * list to exist. Expected failures reach the caller as ClipboardException with a user-facing
 * message, and the source version comes back with the file.
 */
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CompanionDock;

public sealed class ClipboardException(string message) : Exception(message);

/// <summary>
/// IsBuiltIn and the Contains checks in this file compare by record value equality over Id and
/// Name, so a list with id tags but another name is not built in.
/// </summary>
public sealed record ClipboardFavoriteList(string Id, string Name)
{
    public const string OthersId = "others";
    public static readonly ClipboardFavoriteList[] BuiltIns =
    [
        new("tags", "#Tags"), new("links", "Links"), new(OthersId, "Others")
    ];

    [JsonIgnore] public bool IsBuiltIn => BuiltIns.Contains(this);
    /// <summary>
    /// Only the Others list is protected; Tags and Links can be deleted or renamed.
    /// </summary>
    [JsonIgnore] public bool CanDelete => Id != OthersId;
    [JsonIgnore] public bool CanRename => Id != OthersId;
    /// <summary>
    /// " Links " and "links" share the key links, which drives name uniqueness and the
    /// reserved-name check.
    /// </summary>
    public static string KeyOf(string name) => name.Trim().ToLowerInvariant();

    [JsonIgnore] public string NameKey => KeyOf(Name);

    public void Validate()
    {
        // Length counts text elements, so an emoji made of several code points counts once. A
        // blank name is rejected, and so is any casing or spacing of All Favorites.
        if (Id.Length == 0 || NameKey.Length == 0
            || new System.Globalization.StringInfo(Name).LengthInTextElements > 40 || NameKey == "all favorites")
            throw new ClipboardException("Enter a list name of up to 40 characters. All is reserved for the combined view.");
    }
}

public sealed record ClipboardFavorite
{
    public string Id { get; init; } = Guid.NewGuid().ToString().ToUpperInvariant();
    public string Name { get; init; } = "";
    public string Text { get; init; } = "";
    public string ListId { get; init; } = ClipboardFavoriteList.OthersId;

    public void Validate()
    {
        if (Id.Length == 0 || Name.Trim().Length == 0 || new System.Globalization.StringInfo(Name).LengthInTextElements > 100)
            throw new ClipboardException("Enter a name of up to 100 characters.");
        if (Text.Trim().Length == 0 || new System.Globalization.StringInfo(Text).LengthInTextElements > 100_000)
            throw new ClipboardException("Enter the text to save (up to 100,000 characters).");
    }
}

public sealed class ClipboardFavoritesFile
{
    /// <summary>
    /// Camel case yields version, lists, items, id, name, text and listId, the names Decode reads
    /// back.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true
    };
    public int Version { get; set; } = 4;
    /// <summary>
    /// The spread copies BuiltIns, so adding lists never changes the shared array.
    /// </summary>
    public List<ClipboardFavoriteList> Lists { get; set; } = [.. ClipboardFavoriteList.BuiltIns];
    public List<ClipboardFavorite> Items { get; set; } = [];
    public ClipboardFavoritesFile Copy() => new()
    {
        Version = Version, Lists = [.. Lists], Items = [.. Items]
    };

    public void Validate()
    {
        // Name keys must be unique too, and Others must appear with exactly the id others and the
        // name Others.
        if (Version != 4 || Items.Select(i => i.Id).Distinct().Count() != Items.Count
            || Lists.Select(l => l.Id).Distinct().Count() != Lists.Count
            || Lists.Select(l => l.NameKey).Distinct().Count() != Lists.Count || !Lists.Contains(new("others", "Others")))
            throw new ClipboardException("This favorites file is unreadable or from a newer version. It has been preserved.");
        foreach (var list in Lists) list.Validate();
        foreach (var item in Items) item.Validate();
        // An item whose ListId names no list, such as recipes with no recipes list, fails here.
        if (!Items.All(i => Lists.Any(l => l.Id == i.ListId)))
            throw new ClipboardException("A saved favorite refers to a missing list. The file has been preserved.");
    }

    public byte[] Encode() => JsonSerializer.SerializeToUtf8Bytes(this, Json);
    /// <summary>Versions 1-3 decode with their implicit Tags, Links and Others definitions so an older
    /// file is never silently downgraded before the version 4 copy is saved; the returned version lets
    /// the caller make that one copy. Corrupt or newer data is rejected.</summary>
    public static (ClipboardFavoritesFile File, int SourceVersion) Decode(byte[] data)
    {
        try
        {
            // A JSON null root or a non-object root throws an exception that the catch below turns
            // into the unreadable message.
            var root = System.Text.Json.Nodes.JsonNode.Parse(data)?.AsObject() ?? throw new JsonException();
            int version = root["version"]!.GetValue<int>();
            // ClipboardException is outside the catch filter, so this message reaches the caller
            // unchanged.
            if (version is < 1 or > 4)
                throw new ClipboardException("This favorites file is from an unsupported version. It has been preserved.");
            // The new file starts with the three built-ins, which version 1 items rely on through
            // their default ListId of others.
            var file = new ClipboardFavoritesFile();
            if (version == 1)
                foreach (var i in root["items"]!.AsArray())
                    file.Items.Add(new() { Id = i!["id"]!.GetValue<string>(), Name = i["name"]!.GetValue<string>(), Text = i["text"]!.GetValue<string>() });
            else
            {
                file.Lists = root["lists"]!.AsArray().Select(l => new ClipboardFavoriteList(l!["id"]!.GetValue<string>(), l["name"]!.GetValue<string>())).ToList();
                file.Items = root["items"]!.AsArray().Select(i => new ClipboardFavorite
                {
                    Id = i!["id"]!.GetValue<string>(), Name = i["name"]!.GetValue<string>(), Text = i["text"]!.GetValue<string>(),
                    ListId = i["listId"]?.GetValue<string>() ?? i["listID"]?.GetValue<string>() ?? ClipboardFavoriteList.OthersId
                }).ToList();
                if (version == 2 && !ClipboardFavoriteList.BuiltIns.All(file.Lists.Contains))
                    throw new ClipboardException("This older favorites file is incomplete. It has been preserved.");
                // Version 3 may omit built-ins, but any list that reuses a built-in id must keep
                // that list's name: links named My Links fails.
                if (version == 3 && !file.Lists.All(l => !ClipboardFavoriteList.BuiltIns.Any(b => b.Id == l.Id) || ClipboardFavoriteList.BuiltIns.Contains(l)))
                    throw new ClipboardException("This older favorites file contains invalid standard lists. It has been preserved.");
                if (version == 3)
                    file.Lists.AddRange(ClipboardFavoriteList.BuiltIns.Where(b => !file.Lists.Contains(b)).ToList());
            }
            // Version is never read into file, so it stays 4 and older sources pass the version
            // check.
            file.Validate();
            return (file, version);
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or NullReferenceException or FormatException)
        { throw new ClipboardException("This favorites file is unreadable or from a newer version. It has been preserved."); }
    }
}
