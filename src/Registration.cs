/*
 * Holds the fixed crew table and the static lookup and layout functions the companion draws on:
 * each character's record, pack and colour choices, the ordered candidate image files for a pose
 * role, the frame files of toy, dance and attack sequences, and the timing of the 0.76-second
 * double-click. Callers find a character by name, take the candidate file paths in the order
 * given, and use Register or Reframe to turn frame bounding boxes into placements whose window
 * spans 0 to 1. All state is static and set once when the types initialize, and the pack order
 * shown in lists comes from the Crews array, not from the order of the table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace CompanionDock;

/// <summary>The crew: who each character is, which pack they belong to, and where their
/// pose, sequence and double-click art is found.</summary>
public static class Characters
{
    /// <summary>How long the double-click animation runs, in seconds.</summary>
    public const double DoubleClickSeconds = 0.76;

    /// <summary>Every crew member, in crew order.</summary>
    public static readonly IReadOnlyList<CharacterInfo> All = new CharacterInfo[]
    {
        R("Astra", "alien-bot-1", "Pink"), R("Comet", "alien-bot-2", "Green"), R("Torq", "alien-bot-3", "Yellow"),
        R("Nova", "nova", "Orange"), R("Halo", "halo", "Green"),
        P("Bastion", "bastion", CharacterKind.Guardian, "Wildwood Wardens", "bastion", "Emerald"),
        P("Fen", "fen", CharacterKind.Guardian, "Wildwood Wardens", "fen", "Sapphire"),
        P("Flint", "flint", CharacterKind.Guardian, "Wildwood Wardens", "flint", "Forest"),
        P("Kairo", "kairo", CharacterKind.Guardian, "Wildwood Wardens", "kairo", "Gold"),
        P("Orin", "orin", CharacterKind.Guardian, "Wildwood Wardens", "orin", "Amber"),
        P("Jewel Dragon", "jewel-dragon", CharacterKind.Jewel, "Prism Prowlers", "dragon", "Jewel"),
        P("Jewel Phoenix", "jewel-phoenix", CharacterKind.Jewel, "Prism Prowlers", "phoenix", "Jewel"),
        P("Jewel Deer", "jewel-deer", CharacterKind.Jewel, "Prism Prowlers", "deer", "Jewel"),
        P("Jewel Tortoise", "jewel-tortoise", CharacterKind.Jewel, "Prism Prowlers", "tortoise", "Jewel"),
        P("Jewel Serpent", "jewel-winged-serpent", CharacterKind.Jewel, "Prism Prowlers", "serpent", "Jewel"),
        P("Windup Knight", "windup_knight", CharacterKind.Toybox, "Toy Box Renegades", "windup_knight", "Original"),
        P("Stitched Rabbit", "stitched_rabbit", CharacterKind.Toybox, "Toy Box Renegades", "stitched_rabbit", "Original"),
        P("Porcelain Mage", "porcelain_mage", CharacterKind.Toybox, "Toy Box Renegades", "porcelain_mage", "Original"),
        P("Jack Trickster", "jack_trickster", CharacterKind.Toybox, "Toy Box Renegades", "jack_trickster", "Original"),
        P("Train Engineer", "train_engineer", CharacterKind.Toybox, "Toy Box Renegades", "train_engineer", "Original"),
        P("Ghost Captain", "ghost_captain", CharacterKind.Ghost, "Phantom Plunder", "ghost_captain", "Original"),
        P("Reef Brute", "reef_brute", CharacterKind.Ghost, "Phantom Plunder", "reef_brute", "Original"),
        P("Powder Trickster", "powder_trickster", CharacterKind.Ghost, "Phantom Plunder", "powder_trickster", "Original"),
        P("Lantern Witch", "lantern_witch", CharacterKind.Ghost, "Phantom Plunder", "lantern_witch", "Original"),
        P("Phantom Duelist", "phantom_duelist", CharacterKind.Ghost, "Phantom Plunder", "phantom_duelist", "Original"),
        P("Aegis", "winged_knight", CharacterKind.Anime, "Starfall Heroes", "winged_knight", "Original"),
        P("Vex", "archer", CharacterKind.Anime, "Starfall Heroes", "archer", "Original"),
        P("Lyra", "music_catgirl", CharacterKind.Anime, "Starfall Heroes", "music_catgirl", "Original"),
        P("Morwen", "necromancer", CharacterKind.Anime, "Starfall Heroes", "necromancer", "Original"),
        P("Peach", "peach_fox", CharacterKind.Anime, "Starfall Heroes", "peach_fox", "Original"),
        P("Ruby Gummy Brawler", "gummy-brawler", CharacterKind.Candy, "Sugar Rush Rebels", "gummy-brawler", "Original"),
        P("Peppermint Knight", "peppermint-knight", CharacterKind.Candy, "Sugar Rush Rebels", "peppermint-knight", "Original"),
        P("Cotton Candy Witch", "cotton-candy-witch", CharacterKind.Candy, "Sugar Rush Rebels", "cotton-candy-witch", "Original"),
        P("Black Licorice Rogue", "licorice-rogue", CharacterKind.Candy, "Sugar Rush Rebels", "licorice-rogue", "Original"),
        P("Lollipop Healer", "lollipop-healer", CharacterKind.Candy, "Sugar Rush Rebels", "lollipop-healer", "Original"),
        P("Pumpkin Brawler", "pumpkin-brawler", CharacterKind.Haunted, "Haunted Harvest", "pumpkin-brawler", "Original"),
        P("Scarecrow Captain", "scarecrow-captain", CharacterKind.Haunted, "Haunted Harvest", "scarecrow-captain", "Original"),
        P("Mushroom Witch", "mushroom-witch", CharacterKind.Haunted, "Haunted Harvest", "mushroom-witch", "Original"),
        P("Lantern Ghost", "lantern-ghost", CharacterKind.Haunted, "Haunted Harvest", "lantern-ghost", "Original"),
        P("Thorn Creature", "thorn-creature", CharacterKind.Haunted, "Haunted Harvest", "thorn-creature", "Original"),
        P("T-Rex", "dino-trex", CharacterKind.Dinosaur, "Jurassic Rascals", "dino-trex", "Original"),
        P("Ankylosaurus", "dino-ankylosaurus", CharacterKind.Dinosaur, "Jurassic Rascals", "dino-ankylosaurus", "Original"),
        P("Brontosaurus", "dino-brontosaurus", CharacterKind.Dinosaur, "Jurassic Rascals", "dino-brontosaurus", "Original"),
        P("Raptor", "dino-raptor", CharacterKind.Dinosaur, "Jurassic Rascals", "dino-raptor", "Original"),
        P("Triceratops", "dino-triceratops", CharacterKind.Dinosaur, "Jurassic Rascals", "dino-triceratops", "Original"),
        P("Frying-Pan Knight", "frying-pan-knight", CharacterKind.Culinary, "Culinary Crimes", "frying-pan-knight", "Original"),
        P("Pressure-Cooker Warrior", "pressure-cooker-warrior", CharacterKind.Culinary, "Culinary Crimes", "pressure-cooker-warrior", "Original"),
        P("Chili-Pepper Fire Mage", "chili-pepper-fire-mage", CharacterKind.Culinary, "Culinary Crimes", "chili-pepper-fire-mage", "Original"),
        P("Whisk Duelist", "whisk-duelist", CharacterKind.Culinary, "Culinary Crimes", "whisk-duelist", "Original"),
        P("Dumpling Healer", "dumpling-healer", CharacterKind.Culinary, "Culinary Crimes", "dumpling-healer", "Original"),
        P("Armored Crab", "armored-crab", CharacterKind.Sea, "Sea Misfits", "armored-crab", "Original"),
        P("Octopus Mage", "octopus-mage", CharacterKind.Sea, "Sea Misfits", "octopus-mage", "Original"),
        P("Anglerfish Rogue", "anglerfish-rogue", CharacterKind.Sea, "Sea Misfits", "anglerfish-rogue", "Original"),
        P("Seahorse Royal", "seahorse-royal", CharacterKind.Sea, "Sea Misfits", "seahorse-royal", "Original"),
        P("Jellyfish Royal", "jellyfish-royal", CharacterKind.Sea, "Sea Misfits", "jellyfish-royal", "Original"),
    };
    /// <summary>
    /// Robots all share the Robot kind and the Bolt Brigade pack, and get an empty double-click
    /// folder. The colour word passed as title is stored as the record's OriginalTitle.
    /// </summary>
    private static CharacterInfo R(string name, string folder, string title) =>
        new(name, folder, CharacterKind.Robot, "Bolt Brigade", string.Empty, title);
    /// <summary>
    /// Passes every field straight through. The double-click folder often equals the character
    /// folder, but the jewel beasts use a short one such as "dragon" for "jewel-dragon".
    /// </summary>
    private static CharacterInfo P(string name, string folder, CharacterKind kind, string pack, string doubleClick, string title) =>
        new(name, folder, kind, pack, doubleClick, title);
    /// <summary>
    /// Must stay below All, because static initializers run in text order; placed above it, All
    /// would still be null here. ToDictionary throws on a repeated name, so every Name in All has
    /// to be unique or the whole class fails to initialize.
    /// </summary>
    private static readonly Dictionary<string, CharacterInfo> byName = All.ToDictionary(c => c.Name);
    /// <summary>The eleven packs, in the order they are listed.</summary>
    public static readonly string[] Crews =
    {
        "Bolt Brigade", "Wildwood Wardens", "Prism Prowlers", "Toy Box Renegades", "Phantom Plunder",
        "Starfall Heroes", "Haunted Harvest", "Sugar Rush Rebels", "Jurassic Rascals",
        "Culinary Crimes", "Sea Misfits",
    };
    /// <summary>The colours a robot can wear.</summary>
    public static readonly string[] RobotColors = ["red", "orange", "yellow", "green", "pink"];
    /// <summary>The one colour a canon character keeps (it wears a title instead).</summary>
    public static readonly string[] Original = ["original"];
    /// <summary>The character a name belongs to.</summary>
    public static CharacterInfo Find(string name) => byName.GetValueOrDefault(name);
    /// <summary>Every pack name, in the order its first member appears.</summary>
    public static IEnumerable<string> Packs => All.Select(c => c.Pack).Distinct();
    /// <summary>The crew grouped into packs, in the order the packs are listed.</summary>
    public static IEnumerable<IGrouping<string, CharacterInfo>> ByCrew =>
        All.GroupBy(c => c.Pack).OrderBy(g => System.Array.IndexOf(Crews, g.Key));

    /// <summary>Whether a character's walking art faces left: only the anime crew's does;
    /// every other kind faces right.</summary>
    public static bool WalkFacesLeft(CharacterInfo c) => c.Kind == CharacterKind.Anime;

    /// <summary>Pose roles whose files are named differently, role to file name.</summary>
    static readonly Dictionary<string, string> Aliases = new()
    {
        ["fainted"] = "sleeping",
        ["neutral"] = "standing-or-base-idle", ["flight-rest"] = "standing-or-base-idle",
        ["wave"] = "wave-or-greeting", ["listening"] = "acknowledge", ["peace"] = "wink-and-peace-sign",
        ["folded"] = "relaxed", ["pockets"] = "relaxed", ["cheer"] = "happy",
        ["action-click"] = "acknowledge",
        ["action-app"] = "open-window", ["action-browser"] = "open-window", ["action-email"] = "open-window",
        ["action-music"] = "dance", ["flight"] = "flying-or-other-travel",
    };
    /// <summary>The image files for a pose role within a character's folder, most specific
    /// first. Some kinds try a sided <c>static/idle-left</c> or <c>static/idle-right</c> for
    /// their standing roles, and the jewel beasts <c>static/idle-left</c> for their left-side
    /// idle roles; the side is then dropped and the role's alias, shortcut and plain files follow.</summary>
    public static IEnumerable<string> PoseFiles(CharacterInfo c, string role)
    {
        // Only decides which sided static idle file to try first. The rest of the lookup drops the
        // side.
        bool left = role.EndsWith("-left", StringComparison.Ordinal);
        // The `is` pattern with `or` binds tighter than `&&`, so this holds only when the kind is
        // one of these four and the role is one of these four sided standing roles. For a Dinosaur
        // asking "neutral-left" it yields "static/idle-left".
        bool staticSpoke = c.Kind is CharacterKind.Guardian or CharacterKind.Anime
                                     or CharacterKind.Haunted or CharacterKind.Dinosaur
                           && role is "neutral-left" or "neutral-right" or "flight-rest-left" or "flight-rest-right";
        // A sided standing role of one of those kinds tries its sided idle art before anything
        // else, so the facing is kept when that file exists.
        if (staticSpoke)
            yield return "static/idle-" + (left ? "left" : "right");
        // Jewel beasts have a sided file only for the left side, and they accept two more role
        // names for it. Their right-side roles go straight to the unsided candidates.
        if (c.Kind is CharacterKind.Jewel && role is "neutral-left" or "flight-rest-left" or "idle-left" or "standing-or-base-idle-left")
            yield return "static/idle-left";
        // From here on the side is gone and the role is looked up by its base name, so "wave-left"
        // and "wave-right" end up with the same files.
        string key = role;
        // "-left" is checked before "-right", so a role ending "-right-left" loses both suffixes.
        // A role with neither suffix passes through unchanged.
        foreach (var side in new[] { "-left", "-right" })
            if (key.EndsWith(side, StringComparison.Ordinal)) key = key[..^side.Length];
        // Aliasing happens before the action check. That is why "action-click", "action-app",
        // "action-music" and the other aliased actions never reach the shortcuts folder. For
        // example, "action-music" becomes "dance" and yields "static/dance" and "movement/dance".
        key = Aliases.GetValueOrDefault(key, key);
        // Only action roles without an alias get here, such as "action-notes", which yields
        // "shortcuts/notes" ahead of its static and movement files.
        if (key.StartsWith("action-", StringComparison.Ordinal))
        {
            // The slice from 7 drops the seven characters of "action-". Two short names are
            // widened to the longer file names used in the shortcuts folder, and any other name is
            // used as it is.
            string action = key[7..]; string shortcut = action switch { "meta" => "meta-business-suite", "obs" => "obs-studio", _ => action };
            yield return "shortcuts/" + shortcut;
        }
        // Still-pose art is tried before movement art of the same name. For "wave-right" the list
        // is "static/wave-or-greeting", "movement/wave-or-greeting", then the standing pose.
        yield return "static/" + key;
        // The caller is expected to take the first candidate that exists. For a standing role the
        // same path can appear twice, because the alias already names the standing pose.
        yield return "movement/" + key;
        // Last resort: the standing pose.
        yield return "static/standing-or-base-idle";
    }

    /// <summary>The five poses of the double-click, in order.</summary>
    public static readonly string[] DoubleClickPoses =
    {
        "character_01_arrival", "character_02_windup", "character_03_action_release",
        "character_04_followthrough", "character_05_recovery",
    };
    /// <summary>The three phases of the double-click's effect.</summary>
    public static readonly string[] DoubleClickEffects = { "fx_01_appear", "fx_02_peak", "fx_03_fade" };

    /// <summary>The frame files of a toy or dance sequence, for the kinds that have them;
    /// <c>null</c> for every other kind and for music.</summary>
    public static string[] SequenceFiles(CharacterInfo c, string kind) => c.Kind switch
    {
        CharacterKind.Toybox or CharacterKind.Ghost when kind != "music" && kind != "dance"
            => new[] { "preparation", "interaction", "recovery" }.Select(p => $"toys/{kind}-{p}").ToArray(),
        CharacterKind.Toybox or CharacterKind.Ghost when kind == "dance"
            => Enumerable.Range(1, 6).Select(i => $"dance/frame-{i:00}").ToArray(),
        _ => null,
    };

    /// <summary>One coordinate system for a whole sequence: enough scale to bring the median
    /// frame height up to the rest pose's size, and no more than will keep every step inside
    /// the strip. Each frame's own bounding box differs by a few pixels, and stretching them
    /// independently would make the sequence jitter. <c>null</c> when there is no usable layout.</summary>
    public static Box[] Register(IReadOnlyList<Box> frames, Box rest)
    {
        // With no frames there is no median to measure, so there is no layout.
        if (frames.Count == 0) return null;
        // The median is the element at Count/2 after sorting, so an even count takes the upper
        // middle. Heights 0.5, 0.6, 0.7 and 0.8 give 0.7. One stray tall or short frame therefore
        // does not set the scale.
        double typical = frames.Select(b => b.H).OrderBy(h => h).ElementAt(frames.Count / 2);
        // A zero median height would make the division below meaningless, so that case also has no
        // layout.
        if (typical <= 0) return null;
        // One factor serves all frames. It grows the median height to rest.H, but every frame's
        // scaled width must stay at most 0.96, and its scaled height at most rest.MaxY minus
        // 0.015. The 0.001 floor keeps an empty frame from dividing by zero. Example: with rest.H
        // 0.6, rest.MaxY 0.95 and a median of 0.5, the first bound is 1.2; a frame 0.9 wide caps
        // it at about 1.067.
        double factor = Math.Min(rest.H / typical,
                                 frames.Min(b => Math.Min(0.96 / Math.Max(0.001, b.W), (rest.MaxY - 0.015) / Math.Max(0.001, b.H))));
        // Each frame is anchored, not stretched: its centre x lands on the rest pose's centre x
        // and its bottom on the rest pose's bottom, and both scale slots carry the shared factor.
        // With factor 1.067, rest MidX 0.5 and MaxY 0.95, a frame with MidX 0.5 and MaxY 0.8 gets
        // an offset of about (-0.033, 0.097).
        return frames.Select(b => new Box(rest.MidX - b.MidX * factor, rest.MaxY - b.MaxY * factor,
                                          factor, factor)).ToArray();
    }

    /// <summary>Whether a toy's pieces are cropped and reframed into their own window (see
    /// <see cref="Reframe"/>): only the jewel beasts'.</summary>
    public static bool Reframed(CharacterInfo c) => c.Kind == CharacterKind.Jewel;

    /// <summary>Which of the five double-click poses shows at time <paramref name="t"/>, in
    /// seconds into the run of <see cref="DoubleClickSeconds"/>: <c>0</c> arrival, <c>1</c>
    /// wind-up, <c>2</c> the act, <c>3</c> follow-through, <c>4</c> recovery.</summary>
    public static int PoseIndex(double t) => t < 0.12 ? 0 : t < 0.30 ? 1 : t < 0.42 ? 2 : t < 0.58 ? 3 : 4;
    /// <summary>Which effect frame is showing, or none outside 0.30 to 0.70 seconds.</summary>
    public static int? EffectIndex(double t) => t is >= 0.30 and < 0.70 ? t < 0.38 ? 0 : t < 0.50 ? 1 : 2 : null;
    /// <summary>The fades: in over the first 0.05 seconds, out over the last 0.06.</summary>
    public static double PoseOpacity(double t) =>
        Math.Min(1, t / 0.05) * Math.Clamp((DoubleClickSeconds - t) / 0.06, 0, 1);

    /// <summary>Reframe a sub-rectangle of an image into its own square window, uniform scale.
    /// Some pieces - a beast's head, a star's effect - are smaller than the image, so scaling
    /// the image whole (what <see cref="Register"/> does for whole-sprite sequences) would
    /// leave them small; cropping first brings the piece itself to the strip's size. Returns
    /// the image's placement and the piece's own box within the window.</summary>
    public static (Box Size, Box Place) Reframe(Box visible, double aspect)
    {
        // The piece's width is multiplied by aspect so both sides are in the same units before
        // they are compared.
        double w = visible.W * aspect, h = visible.H;
        // The longer side of the piece fills 0.90 of the window.
        double factor = 0.90 / Math.Max(w, h);
        // The piece box is centred horizontally and sits with its bottom at 0.95. Example: visible
        // (0.2, 0.1, 0.4, 0.3) with aspect 1.5 gives w 0.6, h 0.3 and factor 1.5, so the box is
        // (0.05, 0.5, 0.9, 0.45).
        var size = new Box((1 - w * factor) / 2, 0.95 - h * factor, w * factor, h * factor);
        // The image is shifted so the piece's corner lands on the box's corner. In the example
        // that gives (0.05 - 0.45, 0.5 - 0.15, 2.25, 1.5), which is (-0.4, 0.35, 2.25, 1.5). The
        // first tuple item is this image placement and the second is the piece box, whatever the
        // element names say.
        return (new Box(size.X - visible.X * aspect * factor, size.Y - visible.Y * factor,
                        aspect * factor, factor), size);
    }
}

/// <summary>One character's colour units, pack and double-click poses; a property of the
/// character, nothing a renderer invents. Canon characters keep their own title instead of
/// colour, which is why <see cref="Colors"/> falls back on the original alone.</summary>
public sealed record CharacterInfo(string Name, string Folder, CharacterKind Kind,
    string Pack, string DoubleClick, string OriginalTitle)
{
    /// <summary>
    /// Only the Robot kind counts, so every other kind takes the single original colour.
    /// </summary>
    public bool Robot => Kind == CharacterKind.Robot;
    /// <summary>
    /// Robots offer the five colour units; every other kind gets the one-item "original" list. Both
    /// are the shared static arrays, not copies.
    /// </summary>
    public IReadOnlyList<string> Colors => Robot ? Characters.RobotColors : Characters.Original;
}
/// <summary>One attack: its folder, name and three beats, and its own flight.</summary>
public sealed record PackMove(MoveArt Art, string Folder, string Move,
    double Windup, double Recovery, double End, string Motion = null,
    double MotionSeconds = 0, int Arrows = 0)
{
    /// <summary>The three phases a move is shot in: anticipation, action and recovery.</summary>
    public static readonly string[] Phases = { "anticipation", "action", "recovery" };

    /// <summary>The phase frames toward the motion's own way, in phase order.</summary>
    public IEnumerable<string> Files(int direction)
    {
        // Any negative direction means left; zero or any positive value means right.
        string side = direction < 0 ? "left" : "right";
        // Yields exactly three paths, in the order of Phases, with the folder layout chosen by the
        // art style. Example: Guardian art, folder "fen", move "slash" and direction 1 gives
        // "Characters/fen/battle/fen_slash_right_anticipation.png" first.
        foreach (string phase in Phases)
            yield return Art switch
            {
                MoveArt.Guardian => $"Characters/{Folder}/battle/{Folder}_{Move}_{side}_{phase}.png",
                MoveArt.Jewel => $"JewelBattle/characters/{Folder}/{Move}/{side}/{phase}.png",
                _ => $"Characters/{Folder}/battle/{Move}/{side}-{phase}.png",
            };
    }

    /// <summary>Which phase frame shows at a point in normalized time: anticipation, then
    /// action, then recovery.</summary>
    public int FrameAt(double t) => t < Windup ? 0 : t < Recovery ? 1 : 2;

    /// <summary>Fill every phase the pack shipped without, so the three stay complete: a missing
    /// anticipation shows the first phase that exists, a missing action the phase before it
    /// (or the first one), and a missing recovery the standing pose. <c>null</c> when no phase
    /// exists at all.</summary>
    public static string[] HoldMissing(IReadOnlyList<string> phases, string standing)
    {
        // The first non-null entry fills missing slots at the start.
        string first = phases.FirstOrDefault(p => p != null);
        // An empty list or an all-null list has nothing to show, so there is no result.
        if (first == null) return null;
        // Slot 2 falls back to the standing pose. Any other later slot takes the original entry
        // before it, or else the first found, and slot 0 takes the first found. Because the
        // lookback reads the unfilled input, [null, null, "c"] gives ["c", "c", "c"], and [null,
        // "b", null] with standing "s" gives ["b", "b", "s"].
        return phases.Select((p, i) => p ?? (i == 2 ? standing : i > 0 ? phases[i - 1] ?? first : first)).ToArray();
    }
}
