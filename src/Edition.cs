/*
 * Edition fixes the build-wide edition flag and reads the license public key from assembly
 * metadata. Collection answers, per shell, which characters, packs and docks may be used. A
 * developer Collection says yes to every check. A customer Collection requires a pack to be
 * outside ComingSoon, licensed by its LicenseStore at Licensing.Now, and installed according to
 * PackDownloads, with install results cached until Refresh. Dock availability, the starting dock
 * and the starter crew are all derived from these per-character checks.
 */
using System.IO;
using System.Linq;
using System.Reflection;

namespace CompanionDock;

/// <summary>
/// Which edition this build is, and the key its license files are checked with.
/// </summary>
public static class Edition
{
    public static readonly bool Customer = true;

    public static string Name => Customer ? "Companion Dock" : "Companion Dock (Developer)";

    /// <summary>The 32-byte license public key read from the assembly metadata,
    /// or null when it is missing or malformed.</summary>
    public static byte[]? LicenseKey
    {
        get
        {
            string? key = typeof(Edition).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
                .FirstOrDefault(a => a.Key == "CompanionLicensePublicKey")?.Value;
            // Decoding into a 32-byte buffer fails when the data is longer, and n != 32 rejects
            // shorter data, so only exactly 32 decoded bytes pass. For example, a 44-character
            // string ending in one "=" decodes to 32 bytes. The second decode then returns a fresh
            // array.
            if (key is null || !Convert.TryFromBase64String(key, new byte[32], out int n) || n != 32)
                return null;
            return Convert.FromBase64String(key);
        }
    }
}

/// <summary>
/// What a shell may show and use: in the developer's shell everything is open;
/// in a customer's shell a character or dock needs a released, licensed and
/// installed pack.
/// </summary>
public sealed class Collection
{
    public bool Customer { get; }
    public LicenseStore? Licenses { get; }
    public string PacksRoot { get; }
    private readonly Func<string, DownloadablePack?> find;
    /// <summary>
    /// Maps a pack id to whether it is installed. It is filled lazily by Installed and emptied by
    /// Refresh.
    /// </summary>
    private readonly Dictionary<string, bool> installed = [];

    private Collection(bool customer, LicenseStore? licenses, string packsRoot,
        Func<string, DownloadablePack?>? find)
    {
        Customer = customer;
        Licenses = licenses;
        PacksRoot = packsRoot;
        // Without an injected finder, pack lookups go to PackDownloads.Find.
        this.find = find ?? PackDownloads.Find;
    }

    /// <summary>The developer's own shell: nothing is held back.</summary>
    public static Collection Development() => new(false, null, "", null);

    /// <summary>A customer's shell: only what their license opens and what they
    /// have installed.</summary>
    public static Collection ForCustomer(string dataFolder, byte[] key,
        Func<string, DownloadablePack?>? find = null) =>
        new(true, new LicenseStore(dataFolder, key), Path.Combine(dataFolder, "Packs"), find);

    public DownloadablePack? Download(string packId) => find(packId);

    /// <summary>Whether a pack is installed; always true outside a customer's
    /// shell. Results are cached until <see cref="Refresh"/>.</summary>
    public bool Installed(string packId)
    {
        if (!Customer)
            return true;
        // Each pack is checked once. An id for which find returns null is cached as not installed.
        if (!installed.TryGetValue(packId, out bool yes))
            installed[packId] = yes = find(packId) is { } p && PackDownloads.Installed(p, PacksRoot);
        return yes;
    }

    /// <summary>An installed customer pack's resources folder, or null.</summary>
    public string? PackFolder(string packId) =>
        (Customer && Installed(packId) && find(packId) is { } p) ? PackDownloads.Resources(p, PacksRoot) : null;

    /// <summary>
    /// Only ForCustomer sets Customer, and it always creates a LicenseStore with it, so Licenses is
    /// non-null whenever this dereference is reached.
    /// </summary>
    public bool Owns(CharacterInfo c) => !Customer || Licenses!.Owns(c, Licensing.Now);

    public bool OwnsPack(string packId) => !Customer || Licenses!.OwnsPack(packId, Licensing.Now);

    public bool Released(string packId) => !Customer || !ComingSoon.Contains(packId);

    /// <summary>
    /// Release and install are both checked on the pack the character belongs to, while ownership
    /// is checked on the character itself.
    /// </summary>
    public bool Available(CharacterInfo c) =>
        !Customer || (Released(Licensing.PackId(c)) && Owns(c) && Installed(Licensing.PackId(c)));

    public bool Available(string name) =>
        !Customer || (Characters.Find(name) is { } c && Available(c));

    /// <summary>Packs not yet released; never available in a customer's shell.</summary>
    public static readonly IReadOnlySet<string> ComingSoon = new HashSet<string> { "culinary-crimes", "sea-misfits" };

    /// <summary>Docks kept out of a customer's Collection.</summary>
    public static readonly IReadOnlySet<string> Shelved = new HashSet<string>
    {
        "cloud-battle",
        "mushroom-battle",
        "crystal-battle",
        "autumn-grove-battle",
        "copperworks-battle",
        "patisserie-battle",
        "volcanic-battle",
        "amber-battle",
        "clockwork-battle",
        "toybox-battle",
        "shipwreck-battle",
        "harbor-battle",
    };

    /// <summary>Every character this shell may use.</summary>
    public IEnumerable<CharacterInfo> AvailableCharacters =>
        Characters.All.Where(Available);

    /// <summary>The available characters grouped by crew, in crew order.</summary>
    public IEnumerable<IGrouping<string, CharacterInfo>> ByCrew =>
        AvailableCharacters.GroupBy(c => c.Pack)
            .OrderBy(g => Array.IndexOf(Characters.Crews, g.Key));

    /// <summary>Whether a dock is listed at all: a customer's shell leaves shelved
    /// docks out.</summary>
    public bool DockListed(DockDesign d) =>
        !Customer || !Shelved.Contains(d.Key);

    /// <summary>
    /// "team" and "nika" are always available. Any other dock must first be listed. A companion
    /// dock follows its companion's availability. A mapped battle dock needs at least one available
    /// member of its owning pack; for example, "candy-battle" needs any available "sugar-rush"
    /// character. An unmapped dock needs any available character at all.
    /// </summary>
    public bool DockAvailable(DockDesign d) =>
        !Customer || d.Key is "team" or "nika" ||
        (DockListed(d) && (d.Kind == DockKind.Personal
            ? Available(d.Companion!)
            : (d.Key switch
            {
                "astra-mini" or "robot-battle" => "robots",
                "guardians" or "guardians-battle" => "guardians",
                "jewels" or "jewels-battle" => "jewels",
                "renegades-battle" => "toybox-renegades",
                "ghost-pirates-battle" => "ghost-pirates",
                "halloween-battle" => "haunted-harvest",
                "candy-battle" => "sugar-rush",
                "dinosaur-battle" => "dinosaur-battle",
                "anime-battle" => "anime-battle",
                _ => null,
            } is { } owner
                ? Licensing.Members(owner).Any(Available)
                : AvailableCharacters.Any())));

    /// <summary>The dock to start on: "team" in place of a dock that is not
    /// available, otherwise the given one.</summary>
    public string StartingDock(string key) =>
        DockDesign.Find(key) is { } d && !DockAvailable(d) ? "team" : key;

    /// <summary>The names of the first crew the license opens whole, or null when
    /// it opens none.</summary>
    public string[]? StarterPack
    {
        get
        {
            // Walks Licensing.Packs in order and keeps the member list of the first pack whose
            // every member is available.
            List<CharacterInfo>? crew = Licensing.Packs
                .Select(p => Licensing.Members(p.Id).ToList())
                .FirstOrDefault(m => m.All(Available));
            // For the robots crew, FirstRun.StarterPack is returned in place of the member names.
            return crew is null ? null
                : Licensing.PackId(crew[0]) == "robots" ? FirstRun.StarterPack
                : crew.Select(c => c.Name).ToArray();
        }
    }

    /// <summary>Forget cached install state and reload the licenses.</summary>
    public void Refresh()
    {
        // After the cache is cleared, the next Installed call for each pack checks the pack folder
        // again.
        installed.Clear();
        Licenses?.Reload();
    }

    /// <summary>Point the sound stack at installed pack folders in a customer's
    /// shell, and clear it otherwise.</summary>
    public void Apply() =>
        PackAssets.InstalledPack = Customer ? PackFolder : null;
}
