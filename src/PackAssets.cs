/*
 * Maps a slash-separated asset path to the pack that owns it and to a file location. Owner decides
 * the pack from the first one or two segments. Resolve validates the path, then sends pack-less
 * paths to Assets/Resources. It sends pack paths to Assets/Packs/<pack>/Resources, or, once
 * InstalledPack is set, to the folder that callback returns or to Assets/Unavailable/<pack>.
 * DownloadablePack describes a published pack and its download pieces.
 */
using System.IO;

namespace CompanionDock;

/// <summary>
/// All state is static, so setting InstalledPack changes the result of every later Resolve and
/// RobotFolder call.
/// </summary>
public static class PackAssets
{
    public static string Root => Path.Combine(AppContext.BaseDirectory, "Assets");
    /// <summary>
    /// These lists hold second-segment folder names; Contains on a string array matches exactly and
    /// case-sensitively.
    /// </summary>
    static readonly string[] Toybox = ["windup_knight", "stitched_rabbit", "porcelain_mage", "jack_trickster", "train_engineer"];
    static readonly string[] Ghosts =
        ["ghost_captain", "reef_brute", "powder_trickster", "lantern_witch", "phantom_duelist"];
    static readonly string[] Guardians = ["bastion", "kairo", "fen", "flint", "orin"];
    /// <summary>
    /// Consulted only for DoubleClick paths that no themed list claimed.
    /// </summary>
    static readonly string[] JewelDoubleClick = ["dragon", "phoenix", "deer", "tortoise", "serpent"];
    static readonly string[] Dinosaurs =
        ["dino-trex", "dino-ankylosaurus", "dino-brontosaurus", "dino-raptor", "dino-triceratops"];
    static readonly string[] Anime =
        ["winged_knight", "archer", "music_catgirl", "necromancer", "peach_fox"];
    static readonly string[] Haunted =
        ["pumpkin-brawler", "scarecrow-captain", "mushroom-witch", "lantern-ghost", "thorn-creature"];
    static readonly string[] Candy =
        ["gummy-brawler", "peppermint-knight", "cotton-candy-witch", "licorice-rogue", "lollipop-healer"];
    static readonly string[] Culinary =
        ["frying-pan-knight", "pressure-cooker-warrior", "chili-pepper-fire-mage",
         "whisk-duelist", "dumpling-healer"];
    static readonly string[] Sea =
        ["armored-crab", "octopus-mage", "anglerfish-rogue", "seahorse-royal", "jellyfish-royal"];

    // The pack that owns an asset path, or null for always-shipped infrastructure.
    public static string? Owner(string relative)
    {
        // For example, "Characters/fen/idle.png" gives folder "Characters" and name "fen".
        var part = relative.Split('/');
        // An empty string or a leading slash leaves an empty first segment, which counts as
        // infrastructure.
        if (part[0].Length == 0) return null;
        string folder = part[0], name = part.Length > 1 ? part[1] : "";
        // Themed collections are tested first, so a name in one of their lists beats the jewel,
        // guardian and robot rules below.
        if ((folder == "Characters" || folder == "DoubleClick") && part.Length > 1
            && Toybox.Contains(name)) return "toybox-renegades";
        if ((folder == "Characters" || folder == "DoubleClick") && part.Length > 1
            && Ghosts.Contains(name)) return "ghost-pirates";
        if ((folder == "Characters" || folder == "DoubleClick") && part.Length > 1
            && Anime.Contains(name)) return "anime-battle";
        if ((folder == "Characters" || folder == "DoubleClick") && part.Length > 1
            && Haunted.Contains(name)) return "haunted-harvest";
        if ((folder == "Characters" || folder == "DoubleClick") && part.Length > 1
            && Candy.Contains(name)) return "sugar-rush";
        if ((folder == "Characters" || folder == "DoubleClick") && part.Length > 1
            && Dinosaurs.Contains(name)) return "dinosaur-battle";
        if ((folder == "Characters" || folder == "DoubleClick") && part.Length > 1
            && Culinary.Contains(name)) return "culinary-crimes";
        if ((folder == "Characters" || folder == "DoubleClick") && part.Length > 1
            && Sea.Contains(name)) return "sea-misfits";
        // Everything under JewelBattle belongs to jewels, whatever follows.
        if (folder == "JewelBattle") return "jewels";
        // A second segment starting with "jeweled_" means jewels; any other, including none at
        // all, means guardians.
        if (folder == "GuardianFX")
            return part.Length > 1 && part[1].StartsWith("jeweled_", StringComparison.Ordinal)
                ? "jewels" : "guardians";
        // Any unclaimed DoubleClick name that is not in the jewel list falls to guardians.
        if (folder == "DoubleClick" && part.Length > 1)
            return JewelDoubleClick.Contains(name) ? "jewels" : "guardians";
        // Any Characters name that none of the rules here claims is treated as a robot.
        if (folder == "Characters" && part.Length > 1)
        {
            if (name.StartsWith("jewel-", StringComparison.Ordinal)) return "jewels";
            if (Guardians.Contains(name)) return "guardians";
            if (name is "nika" or "nika-chipmunk") return "unreleased";
            return "robots";
        }
        // Other top folders, and a bare "Characters" or "DoubleClick", are infrastructure.
        return null;
    }

    /// <summary>
    /// Rejects empty paths, a leading slash, backslashes, and empty, "." or ".." segments, so
    /// "a//b" and "a/../b" both fail.
    /// </summary>
    public static bool ValidRelative(string path) =>
        path.Length > 0 && !path.StartsWith('/') && !path.Contains('\\')
        && path.Split('/').All(p => p.Length > 0 && p != "." && p != "..");

    // Maps a pack id to its install folder, or null when that pack is not installed.
    // When unset, pack assets resolve under Assets/Packs.
    public static Func<string, string?>? InstalledPack { get; set; }

    public static string Resolve(string relative)
    {
        if (!ValidRelative(relative)) throw new ArgumentException("Invalid asset path", nameof(relative));
        string? pack = Owner(relative);
        // Always-shipped infrastructure is read straight from Assets/Resources.
        return pack is null
            ? Path.Combine(Root, "Resources", relative.Replace('/', Path.DirectorySeparatorChar))
            : Resolve(relative, pack);
    }

    public static string Resolve(string relative, string pack)
    {
        // The check repeats because this overload is public and is reached directly, as
        // RobotFolder does, without passing through the other overload.
        if (!ValidRelative(relative)) throw new ArgumentException("Invalid asset path", nameof(relative));
        // Slashes become the platform separator before joining.
        string tail = relative.Replace('/', Path.DirectorySeparatorChar);
        // Only this layout adds a Resources folder; an installed pack folder is joined with the
        // tail directly.
        if (InstalledPack is null)
            return Path.Combine(Root, "Packs", pack, "Resources", tail);
        // An uninstalled pack still yields a path, under Assets/Unavailable, never null.
        string? installed = InstalledPack(pack);
        return installed is not null ? Path.Combine(installed, tail)
            : Path.Combine(Root, "Unavailable", pack, tail);
    }

    // Folder of a robot's sheets, taken from the robots pack when installed packs are tracked.
    public static string RobotFolder(string folder) => InstalledPack is null
        ? Path.Combine(Root, "Packs", "robots", "Resources", "Characters", folder)
        : Path.GetDirectoryName(Resolve("Characters/" + folder + "/neutral-right.png", "robots"))!;
}

/// <summary>
/// One downloadable piece with its URL, byte count and SHA-256. When Parts is null or empty, Pieces
/// wraps the pack's own Url, Bytes and Sha256 into one such piece, so callers can treat every pack
/// as a list of pieces.
/// </summary>
public sealed record PackDownloadPart(string Url, long Bytes, string Sha256);

// A downloadable pack: the exact bytes and SHA-256 published for it.
public sealed record DownloadablePack(
    string Id,
    int Version,
    string Url,
    string Sha256,
    long Bytes,
    long InstalledBytes,
    int FileCount,
    PackDownloadPart[]? Parts
)
{
    // Multi-piece packs list their parts; single-file packs are one piece.
    public PackDownloadPart[] Pieces => Parts is { Length: > 0 }
        ? Parts : [new PackDownloadPart(Url, Bytes, Sha256)];
}
