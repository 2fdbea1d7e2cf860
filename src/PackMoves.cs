/*
 * Chooses the recorded battle move and effect images for a character by kind, folder or name,
 * ability and rotation slot. For serves an ability in a slot, Basic serves a basic move by
 * rotation count, and EffectFiles builds three effect image paths; each returns null when no
 * recorded asset fits. Most kinds read a five-name row of Moves, where indices 0 to 2 are the
 * basic rotation, 3 is the kit move and 4 is the support move. Jewel beasts use their own name
 * tables, and guardians map ability names in code.
 */
namespace CompanionDock;

/// <summary>The recorded moves of each character: a repeating 3-card rotation for basics, the kit move
/// and the support move, all looked up by the character's folder name; a character without assets
/// gets none.</summary>
public static class PackMoves
{
    /// <summary>
    /// Gates the Moves lookup in Basic and EffectFiles: Knight, Archer and every sided kind pass,
    /// while the eight kinds For handles by folder do not.
    /// </summary>
    private static bool UsesMoves(CharacterInfo c) =>
        c.Kind is CharacterKind.Knight or CharacterKind.Archer || Sided(c);

    /// <summary>
    /// The three times are cumulative from the cast: a basic or kit move gives 0.18, 0.32 and 0.54
    /// seconds, and a support move gives 0.24, 0.38 and 0.60. Motion, seconds and arrows pass
    /// through unchanged.
    /// </summary>
    internal static PackMove Framed(MoveArt art, string folder, string move, bool assist,
        string? motion = null, double seconds = 0, int arrows = 0)
    {
        // The support move spends longer on the cast than the other moves.
        double cast = assist ? .24 : .18;
        return new PackMove(art, folder, move,
            cast, cast + .14, cast + .36, motion, seconds, arrows);
    }

    /// <summary>Sided characters have mirrored art per direction.</summary>
    public static bool Sided(CharacterInfo c) => c.Kind is CharacterKind.Winged or
            CharacterKind.Catgirl or CharacterKind.Robed or CharacterKind.Fox or CharacterKind.Pixel;

    /// <summary>
    /// True for three of the five sided kinds: Robed, Fox and Pixel.
    /// </summary>
    public static bool HoldsMissing(CharacterInfo c) =>
        c.Kind is CharacterKind.Robed or CharacterKind.Fox or CharacterKind.Pixel;

    /// <summary>
    /// Every sided folder below shares this one array instance, in the index order the lookups
    /// expect: three attacks, then special_01 as the kit move and assist_01 as the support move.
    /// </summary>
    private static readonly string[] SidedMoves =
        ["attack_01", "attack_02", "attack_03", "special_01", "assist_01"];

    /// <summary>The move names of each character folder: three basics, the kit move and the
    /// support move.</summary>
    private static readonly Dictionary<string, string[]> Moves = new()
    {
        // Toyboxes.
        ["windup_knight"] = ["clockwork-cut", "sunshield-bop", "brass-boot-bonk", "overwind-flourish", "sunward-guard"],
        ["stitched_rabbit"] = ["cotton-cross", "bunny-uppercut", "heel-hop", "seamstorm", "patchup-cheer"],
        ["porcelain_mage"] = ["star-tap", "ribbon-loop", "porcelain-chime", "celestial-carousel", "glaze-guard"],
        ["jack_trickster"] = ["spring-sock", "cymbal-clap", "confetti-pop", "carousel-twist", "encore-cheer"],
        ["train_engineer"] = ["wrench-tap", "piston-kick", "steam-whistle", "express-charge", "signal-lantern"],
        // Anime.
        ["ghost_captain"] = ["cutlass-sweep", "spectral-thrust", "tide-slash", "ghost-broadside", "captains-rally"],
        ["reef_brute"] = ["claw-smash", "anchor-sweep", "anchor-slam", "reef-bulwark", "protective-ward"],
        ["powder_trickster"] = ["right-hand-pistol-shot", "split-dual-shot", "powder-lob", "powderstorm", "smoke-cover"],
        ["lantern_witch"] = ["spirit-fish-strike", "lantern-pulse", "tide-snare", "ghost-shoal", "restoration"],
        ["phantom_duelist"] = ["phantom-thrust", "spectral-riposte", "crescent-slash", "phantom-flurry", "parry-ward"],
        // Sided characters share the five recorded moves.
        ["winged_knight"] = SidedMoves, ["archer"] = SidedMoves,
        ["music_catgirl"] = SidedMoves, ["necromancer"] = SidedMoves,
        ["peach_fox"] = SidedMoves,
        // Candy Land.
        ["gummy-brawler"] = SidedMoves, ["peppermint-knight"] = SidedMoves,
        ["cotton-candy-witch"] = SidedMoves, ["licorice-rogue"] = SidedMoves,
        ["lollipop-healer"] = SidedMoves,
        // Haunted.
        ["pumpkin-brawler"] = SidedMoves, ["scarecrow-captain"] = SidedMoves,
        ["mushroom-witch"] = SidedMoves, ["lantern-ghost"] = SidedMoves,
        ["thorn-creature"] = SidedMoves,
        // Dinosaur.
        ["dino-trex"] = SidedMoves, ["dino-ankylosaurus"] = SidedMoves,
        ["dino-brontosaurus"] = SidedMoves, ["dino-raptor"] = SidedMoves,
        ["dino-triceratops"] = SidedMoves,
        // Kitchen.
        ["frying-pan-knight"] = SidedMoves, ["pressure-cooker-warrior"] = SidedMoves,
        ["chili-pepper-fire-mage"] = SidedMoves, ["whisk-duelist"] = SidedMoves,
        ["dumpling-healer"] = SidedMoves,
        // Sea.
        ["armored-crab"] = SidedMoves, ["octopus-mage"] = SidedMoves,
        ["anglerfish-rogue"] = SidedMoves, ["seahorse-royal"] = SidedMoves,
        ["jellyfish-royal"] = SidedMoves,
    };

    /// <summary>Jewel beasts map their name onto the recorded beast's folder.</summary>
    private static readonly Dictionary<string, string> Beasts = new()
    {
        ["Jewel Dragon"] = "jeweled_dragon", ["Jewel Phoenix"] = "jeweled_phoenix", ["Jewel Deer"] = "jeweled_deer",
        ["Jewel Tortoise"] = "jeweled_tortoise", ["Jewel Serpent"] = "jeweled_winged_serpent",
    };

    /// <summary>
    /// For and Basic index this directly once Beasts has the name, so its keys must match those of
    /// Beasts or the lookup throws.
    /// </summary>
    private static readonly Dictionary<string, string> JewelBasic = new()
    {
        ["Jewel Dragon"] = "crystal_claw", ["Jewel Phoenix"] = "ember_peck", ["Jewel Deer"] = "antler_jab",
        ["Jewel Tortoise"] = "shell_bash", ["Jewel Serpent"] = "opal_fang",
    };

    /// <summary>
    /// Maps a jewel ability to a move name for any beast; an ability not listed here makes For fall
    /// back to the beast's basic move.
    /// </summary>
    private static readonly Dictionary<string, string> JewelKits = new()
    {
        ["Prism Bite"] = "prism_bite", ["Prismatic Breath"] = "prismatic_roar",
        ["Searing Ember"] = "ruby_talon", ["Solar Flare"] = "solar_flare",
        ["Verdant Growth"] = "grove_blessing", ["Verdant Bloom"] = "verdant_bloom",
        ["Crystal Guard"] = "steadfast_guard", ["Citrine Sanctuary"] = "citrine_bastion",
        ["Venom Bite"] = "opal_fang", ["Opal Constrict"] = "hypnotic_coil",
    };

    /// <summary>The three phase lengths, in seconds, of a jewel move.</summary>
    public static readonly double[] JewelPhases = [.16, .12, .20];

    /// <summary>The recorded move for an ability in the given rotation slot, or null when the
    /// character has none.</summary>
    public static PackMove? For(CharacterInfo c, string ability, int slot, int count = 0)
    {
        switch (c.Kind)
        {
            case CharacterKind.Toybox or CharacterKind.Ghost or CharacterKind.Anime
                or CharacterKind.Candy or CharacterKind.Haunted or CharacterKind.Dinosaur
                or CharacterKind.Culinary or CharacterKind.Sea:
            {
                // A folder missing from Moves yields no move rather than an exception.
                if (!Moves.TryGetValue(c.Folder, out var set)) return null;
                // Slot 2 plays the kit move, slot 1 the support move, any other slot a basic by count.
                int index = slot == 2 ? 3 : slot == 1 ? 4 : (count % 3 + 3) % 3;
                // The double modulo keeps the basic index in 0 to 2 even for a negative count:
                // count -1 gives (-1 + 3) % 3 = 2, and count 4 gives 1. Only slot 1 gets the
                // longer support cast.
                return Framed(Art(c), c.Folder, set[index], slot == 1);
            }

            // A jewel name not in Beasts skips this case and reaches the null at the end; slot and
            // count play no part for jewel beasts.
            case CharacterKind.Jewel when Beasts.TryGetValue(c.Name, out var beast):
                if (!JewelKits.TryGetValue(ability, out var kit))
                    kit = JewelBasic[c.Name];
                // The times are cumulative phase sums: 0.16, 0.28 and 0.48 seconds.
                double[] phases = JewelPhases;
                return new PackMove(MoveArt.Jewel, beast, kit,
                    phases[0], phases[0] + phases[1], phases[0] + phases[1] + phases[2]);

            // Guardians fire their authored moves: the character's own special, volley, shot or
            // thrust for its ability, the support move for the assist.
            case CharacterKind.Guardian:
            {
                // Exact names are tested before the substring rule, so Sunlit Sanctuary plays
                // special_01 and not the assist, even though it contains Sunlit. Shield Bash and
                // Pounce and Maul always use the bastion and kairo folders, whatever the
                // character's own folder.
                return ability switch
                {
                    "Shield Bash" => Framed(MoveArt.Guardian, "bastion", "attack_02", false, "spin", 1.35),
                    "Pounce and Maul" => Framed(MoveArt.Guardian, "kairo", "attack_02", false, "pounce", 1.4),
                    "Predator Rush" or "Sunlit Sanctuary" =>
                        Framed(MoveArt.Guardian, c.Folder, "special_01", false),
                    "Arrow Volley" =>
                        Framed(MoveArt.Guardian, c.Folder, "special_01", false, arrows: 3),
                    "Charged Shot" => Framed(MoveArt.Guardian, c.Folder, "attack_02", false),
                    "Arcane Arrow" => Framed(MoveArt.Guardian, c.Folder, "attack_01", false, arrows: 1),
                    "Piercing Thrust" => Framed(MoveArt.Guardian, c.Folder, "attack_01", false),
                    _ when ability.Contains("Sunlit") || ability.Contains("Aegis") || ability.Contains("Rally") =>
                        Framed(MoveArt.Guardian, c.Folder, "assist_01", true),
                    _ => Framed(MoveArt.Guardian, c.Folder, "attack_02", false),
                };
            }
        }
        // Reached by every kind without a case above, including Knight, Archer and the sided
        // kinds, and by jewel names missing from Beasts.
        return null;
    }

    /// <summary>The character's basic move for the given rotation count.</summary>
    public static PackMove? Basic(CharacterInfo c, int count)
    {
        switch (c.Kind)
        {
            case CharacterKind.Guardian:
                // Guardians always open with attack_01 in their own folder, whatever the count.
                return Framed(MoveArt.Guardian, c.Folder, "attack_01", false);
            case CharacterKind.Jewel when Beasts.TryGetValue(c.Name, out var beast):
                // Sum gives 0.48, so the timings match For's jewel case.
                return new PackMove(MoveArt.Jewel, beast, JewelBasic[c.Name],
                    JewelPhases[0], JewelPhases[0] + JewelPhases[1], JewelPhases.Sum());
        }
        // Count 5 picks index 2, and a negative count wraps the same way, so -2 gives 1.
        if (UsesMoves(c) && Moves.TryGetValue(c.Folder, out var set))
            return PackMoves.Framed(PackMoves.Art(c), c.Folder, set[(count % 3 + 3) % 3], false);
        return null;
    }

    /// <summary>
    /// Only sided kinds get mirrored art; Knight, Archer and every other kind get Toybox art.
    /// </summary>
    private static MoveArt Art(CharacterInfo c) =>
        Sided(c) ? MoveArt.Sided : MoveArt.Toybox;

    /// <summary>The appear, peak and fade effect files of the move, facing the direction for sided
    /// characters.</summary>
    public static string[]? EffectFiles(CharacterInfo c, int slot, int count = 0, int direction = 1)
    {
        // Guardians and jewel beasts fail this gate and get no effect files.
        if (!UsesMoves(c) || !Moves.TryGetValue(c.Folder, out var set)) return null;
        // Slot 1 takes the support move and slot 0 a basic by count. Unlike For, every other slot,
        // not only slot 2, takes the kit move.
        string move = set[slot == 1 ? 4 : slot == 0 ? (count % 3 + 3) % 3 : 3];
        // A negative direction faces left, and zero or a positive direction faces right; non-sided
        // characters get no side prefix.
        string side = Sided(c) ? direction < 0 ? "left-" : "right-" : "";
        // For a sided character in folder peach_fox, slot 1 and direction -1, this gives
        // Characters/peach_fox/battle/assist_01/fx-left-appear.png, then the matching peak and
        // fade paths.
        return new[] { "appear", "peak", "fade" }.Select(f => $"Characters/{c.Folder}/battle/{move}/fx-{side}{f}.png").ToArray();
    }

}
