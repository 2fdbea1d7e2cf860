/*
 * Turns a character name, paint and role into an artwork file path, decodes that art at the size
 * it is shown at, and fits it onto canvases so a character keeps one scale and standing line
 * across poses and frames. Pack characters resolve through pose candidate files and are then
 * reframed or registered. Robots resolve through paint-variant folders, clean battle sheets and
 * packed action sheets. Most fitting rests on VisibleBounds, which caches a box per path and
 * threshold and records the file's aspect that Reframed, Body and BodyBounds read afterwards, so
 * it must run before them. Multi-frame sets (walks, moves, double-clicks, sequences, landing
 * clips) share one box or placement across all their frames, and many of them return null when any
 * file is missing so callers can fall back, while Load throws instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CompanionDock;

/// <summary>
/// All state is static and process-wide: the plain Dictionary fields are filled on first request
/// and keep every entry, while the LruCache fields are built with a byte-size weigher for the
/// pixels they hold.
/// </summary>
public static class Catalog
{
    /// <summary>
    /// Name-to-folder map for every registered character; ToDictionary throws if two characters
    /// share a name, which makes the class fail to initialise. Indexing it with a name that isn't
    /// there, as Image and CharacterPath do for robots, throws KeyNotFoundException.
    /// </summary>
    public static readonly Dictionary<string, string> Folders = Characters.All.ToDictionary(c => c.Name, c => c.Folder);
    public static readonly string[] Colors = Characters.RobotColors;
    /// <summary>
    /// Decoded images keyed by path and decode width, each weighed as width × height × 4 bytes; the
    /// first argument, 64L &lt;&lt; 20, is 67,108,864, about ten 1254 × 1254 decodes at 6,290,064
    /// each.
    /// </summary>
    static readonly LruCache<string, BitmapImage> Cache = new(64L << 20, image =>
        (long)image.PixelWidth * image.PixelHeight * 4);
    /// <summary>
    /// Visible boxes keyed by path, '#' and threshold, filled by VisibleBounds and never cleared.
    /// </summary>
    static readonly Dictionary<string, Box> Bounds = new();
    /// <summary>
    /// Robots whose battle roles have transparent art: the sheet folder under TransparentBattle,
    /// the bare action names that have it, and DefaultPaintOnly, which limits that art to the
    /// robot's default paint (see CleanBattle).
    /// </summary>
    static readonly Dictionary<string, (string Sheet, string[] Actions, bool DefaultPaintOnly)> Clean = new()
    {
        ["Torq"] = ("torq", new[] { "shield-special-1", "shield-special-2", "shield-special-3" }, false),
        ["Nova"] = ("nova", new[] { "cast-stage-1", "cast-stage-2", "cast-stage-3" }, false),
        ["Halo"] = ("halo", new[] { "neutral" }, true)
    };
    /// <summary>
    /// Square canvases rendered by Placed and Reframed, under a 16 &lt;&lt; 20 (16,777,216) figure;
    /// their keys differ ('@' after the path versus '#'), so the two never share an entry. A
    /// 1024-pixel canvas weighs 4,194,304, a quarter of that figure.
    /// </summary>
    static readonly LruCache<string, BitmapSource> Reframes = new(16 << 20, image =>
        (long)image.PixelWidth * image.PixelHeight * 4);
    /// <summary>
    /// Vertical offsets per character folder, then per act; null until Everyday first needs them,
    /// then read once from animation-v3-registration.json, or parsed from null when that file is
    /// absent.
    /// </summary>
    static Dictionary<string, Dictionary<string, double>> everydayOffsets;

    public static string DefaultColor(string name)
    {
        // Pack characters, found and not robots, have a single 'original' paint. Robots, and names
        // Characters.Find doesn't know, fall to the switch: Astra pink, Comet and Halo green, Torq
        // yellow, anything else orange.
        var character = Characters.Find(name);
        return character is { Robot: false } ? "original" : name switch
        {
            "Astra" => "pink",
            "Comet" or "Halo" => "green",
            "Torq" => "yellow",
            _ => "orange"
        };
    }

    static string Variant(Profile profile, string root, string role)
    {
        // 'original' means the default paint, so Torq with 'original' or 'yellow' both read
        // root/role.png, while Torq with 'pink' reads root/Accents/pink/role.png.
        var color = profile.Color == "original" ? DefaultColor(profile.Name) : profile.Color;
        return color == DefaultColor(profile.Name)
            ? Path.Combine(root, role + ".png")
            : Path.Combine(root, "Accents", color, role + ".png");
    }

    public static BitmapSource Image(Profile profile, string role, double displayDip, string folder = null)
    {
        // Pack characters with no explicit folder go through Pose and get the same fitting as
        // their drawn poses; robots, or any call naming a folder, read the paint variant straight
        // from the robot folder, and Load throws FileNotFoundException when that variant is
        // missing.
        var character = Characters.Find(profile.Name);
        if (folder == null && character is { Robot: false })
            return Pose(profile, role, displayDip).Image;
        var path = Variant(profile, PackAssets.RobotFolder(folder ?? Folders[profile.Name]), role);
        return Load(path, displayDip);
    }

    static (string Sheet, bool Left)? CleanBattle(Profile profile, string role)
    {
        // Example: Torq and 'shield-special-2-left' strip to 'shield-special-2', which Torq's
        // actions list, giving TransparentBattle/torq/shield-special-2.png with Left true. Null
        // when the robot has no entry, the action isn't listed, or DefaultPaintOnly is set and the
        // paint is neither 'original' nor the default, so Halo only uses it in green.
        if (!Clean.TryGetValue(profile.Name, out var source)) return null;
        // Replace removes every '-left' and '-right', so both facings share one file and the
        // facing survives only in the Left flag.
        var action = role.Replace("-left", "").Replace("-right", "");
        if (!source.Actions.Contains(action)) return null;
        if (source.DefaultPaintOnly && profile.Color != "original" && profile.Color != DefaultColor(profile.Name)) return null;
        return (PackAssets.Resolve($"TransparentBattle/{source.Sheet}/{action}.png"),
            role.EndsWith("-left", System.StringComparison.Ordinal));
    }

    public static string CharacterPath(Profile profile, string role)
    {
        // Order matters: pack characters use their pose candidates; robots prefer a clean battle
        // sheet, then Astra's summon roles come from astra-summon with the prefix cut
        // ('summon-orb' looks for role 'orb'), and everything else is a paint variant in the
        // robot's own folder. The result may name a file that doesn't exist; HasPose checks that.
        var character = Characters.Find(profile.Name);
        if (character is { Robot: false }) return PackPath(character, role);
        if (CleanBattle(profile, role) is { } clean) return clean.Sheet;
        if (profile.Name == "Astra" && role.StartsWith("summon-", System.StringComparison.Ordinal))
            return Extra(profile, "astra-summon", role["summon-".Length..]);
        return Extra(profile, Folders[profile.Name], role);
    }

    /// <summary>
    /// Any robot image that follows the robot paint rules: a paint is another
    /// file, never a recolour.
    /// </summary>
    public static string Extra(Profile profile, string folder, string role)
    {
        // First choice is the paint variant in the robot folder; without it, the same relative
        // layout is resolved through PackAssets under Characters/, and that path is returned
        // without checking it exists.
        var root = PackAssets.RobotFolder(folder);
        var variant = Variant(profile, root, role);
        if (File.Exists(variant)) return variant;
        var color = profile.Color == "original" ? DefaultColor(profile.Name) : profile.Color;
        return PackAssets.Resolve($"Characters/{folder}/" +
            $"{(color == DefaultColor(profile.Name) ? "" : $"Accents/{color}/")}{role}.png");
    }

    /// <summary>
    /// Load throws FileNotFoundException when neither location Extra tried holds the file.
    /// </summary>
    public static BitmapImage ExtraImage(Profile profile, string folder, string role, double displayDip) =>
        Load(Extra(profile, folder, role), displayDip);

    /// <summary>Independent Astra-bird sheets; never combined with the robot paint set.</summary>
    public static BitmapImage Bird(string color, string role, double displayDip) =>
        Resource($"Characters/astra-birds/{color}-{role}.png", displayDip);

    /// <summary>Packed action sheets: one row per character, one column per action slot.</summary>
    static readonly (string Sheet, string[] Names, double[] Columns, double[] Rows)[] Sheets =
    {
        ("robots", new[] { "Astra", "Comet", "Torq", "Halo", "Nova" },
         new[] { 0d, .29, .615, 1d }, new[] { 0d, .198, .380, .579, .777, 1d }),
        ("guardians", new[] { "Bastion", "Kairo", "Fen", "Flint", "Orin" },
         new[] { 0d, .29, .615, 1d }, new[] { 0d, .213, .398, .596, .789, 1d }),
        ("jewels", new[] { "Jewel Dragon", "Jewel Phoenix", "Jewel Deer", "Jewel Tortoise", "Jewel Serpent" },
         new[] { 0d, .30, .60, 1d }, new[] { 0d, .195, .382, .577, .771, 1d })
    };

    /// <summary>
    /// Cropped action cells keyed by name and slot, kept for the life of the process. A missing
    /// sheet stores nothing, so later calls look again.
    /// </summary>
    static readonly Dictionary<string, BitmapSource> ActionCells = new();

    /// <summary>
    /// Crops one cell from a packed sheet: the row is the character's index in its group, the
    /// column the slot, which must be 0, 1 or 2 since Columns has four edges. Floor and Ceiling
    /// widen the fractions outward, so on a sheet 1000 wide slot 1 runs from about pixel 290 to
    /// 615. The sheet is decoded at full size, so the cell doesn't depend on display size.
    /// </summary>
    public static BitmapSource ActionArt(string name, int slot)
    {
        var sheet = System.Array.FindIndex(Sheets, group => System.Array.IndexOf(group.Names, name) >= 0);
        if (sheet < 0 || slot < 0 || slot > 2) return null;
        var (file, names, columns, rows) = Sheets[sheet];
        var row = System.Array.IndexOf(names, name);
        var key = name + "/" + slot;
        if (ActionCells.TryGetValue(key, out var cached)) return cached;
        // Halo reads its own halo-green sheet rather than the robots sheet, though its row index
        // still comes from the robots list.
        var path = PackAssets.Resolve($"ExtravagantVFX/{(name == "Halo" ? "halo-green" : file)}.png");
        if (!File.Exists(path)) return null;
        var source = new BitmapImage();
        source.BeginInit(); source.UriSource = new System.Uri(path);
        source.CacheOption = BitmapCacheOption.OnLoad;
        source.CreateOptions = BitmapCreateOptions.IgnoreImageCache; source.EndInit();
        var width = source.PixelWidth;
        var height = source.PixelHeight;
        var left = (int)System.Math.Floor(columns[slot] * width);
        var top = (int)System.Math.Floor(rows[row] * height);
        var right = System.Math.Min(width, (int)System.Math.Ceiling(columns[slot + 1] * width));
        var bottom = System.Math.Min(height, (int)System.Math.Ceiling(rows[row + 1] * height));
        var cell = new FormatConvertedBitmap(new CroppedBitmap(source, new System.Windows.Int32Rect(
            left, top, right - left, bottom - top)), PixelFormats.Pbgra32, null, 0);
        // The cell is copied into its own buffer so the cached result is a standalone bitmap
        // rather than a CroppedBitmap view over the whole decoded sheet; Freeze lets it be shared
        // across threads.
        var pixels = new byte[(right - left) * (bottom - top) * 4];
        cell.CopyPixels(pixels, (right - left) * 4, 0);
        var result = BitmapSource.Create(right - left, bottom - top, 96, 96,
            PixelFormats.Pbgra32, null, pixels, (right - left) * 4);
        result.Freeze();
        ActionCells[key] = result;
        return result;
    }

    /// <summary>
    /// All files of a packed move, in order, each with how far its ground line
    /// stands above the resting pose's. In Jewel Guardians every file of a move
    /// shares one bounding box, so the motion between the shapes stays.
    /// </summary>
    public static (BitmapSource Image, double Lift)[] MoveFrames(
        Profile profile, PackMove move, int direction, double displayDip)
    {
        // direction picks the facing's file list, and the same sign picks the neutral pose used
        // below: negative means left.
        string[] paths = move.Files(direction).Select(PackAssets.Resolve).ToArray();
        var character = Characters.Find(profile.Name);
        // Missing files become nulls so HoldMissing can see which hold states lack art and fill
        // them from the neutral pose; when it returns null the list stays as it was, and any file
        // still missing fails the check below.
        if (move.Art == MoveArt.Sided && character is not null && PackMoves.HoldsMissing(character))
        {
            // A hold state with no artwork of its own is filled in from the
            // pose it stands in.
            var filled = PackMove.HoldMissing(paths.Select(path =>
                File.Exists(path) ? path : null).ToArray(), CharacterPath(profile,
                direction < 0 ? "neutral-left" : "neutral-right"));
            if (filled != null) paths = filled;
        }
        // One missing file makes the whole move unavailable rather than playing with a gap.
        if (!paths.All(File.Exists)) return null;
        // In Jewel Guardians every file of a move shares one bounding box:
        // the motion between the shapes is the animation.
        if (move.Art == MoveArt.Jewel)
        {
            // Threshold 16 leaves faint fringes out of the shared box; every frame is reframed
            // into this one union, and lift is 0 because the frames are already placed against
            // each other.
            var union = paths
                .Select(path => VisibleBounds(path, 16))
                .Aggregate((a, b) => a.Union(b));
            return paths.Select(path => (Reframed(path, union, displayDip), 0d)).ToArray();
        }
        // Ground line of the facing's neutral pose at threshold 6; a frame's lift is this minus
        // its own bottom, so with the neutral's feet at 0.90 and a frame ending at 0.80 the lift
        // is 0.10 of the file's height.
        var standing = VisibleBounds(CharacterPath(profile,
            direction < 0 ? "neutral-left" : "neutral-right"), 6).MaxY;
        // Numbered frames find their bottom only from pixels with alpha of at least 128, so soft
        // shadows and glows don't pull the ground line down; other art counts anything from 6.
        byte threshold = move.Art == MoveArt.Numbered ? (byte)128 : (byte)6;
        // Registered characters place each frame against their idle pose and
        // their safe standing height.
        if (character is { Robot: false } &&
            PosePresentation.Profiles.TryGetValue(character.Folder, out var presentation))
        {
            var neutral = direction < 0 ? "neutral-left" : "neutral-right";
            var idlePath = CharacterPath(profile, neutral);
            var idle = VisibleBounds(idlePath, 6);
            var safe = SafeHeight(character, presentation);
            // Ground of the neutral pose as drawn after registration; registered frames measure
            // their lift against this on the canvas, not against the raw file.
            var floor = Body(profile, neutral).MaxY;
            return paths.Select(path =>
            {
                var bounds = VisibleBounds(path, threshold);
                var frame = VisibleBounds(path, 6);
                Box placement;
                // BattlePlacement decides from the frame's bounds, the idle bounds, the safe
                // height and the profile's bottom; when it gives null the frame falls back to a
                // plain decode lifted against the raw standing line.
                if (PosePresentation.BattlePlacement(frame, idle, safe, presentation.Bottom) is { } placed)
                    placement = placed;
                else
                    return ((BitmapSource)Load(path, displayDip), standing - bounds.MaxY);
                // Moved maps the threshold bounds into the placed rectangle, so both sides of the
                // lift are canvas positions.
                return (Registered(path, placement, displayDip), floor - PosePresentation.Moved(bounds, placement).MaxY);
            }).ToArray();
        }
        return paths.Select(path =>
            ((BitmapSource)Load(path, displayDip), standing - VisibleBounds(path, threshold).MaxY)).ToArray();
    }

    /// <summary>The packed battle effect for a move, or null when any of its
    /// files is missing.</summary>
    public static BitmapSource[] PackEffect(CharacterInfo c, int slot, double displayDip, int count = 0, int direction = 1)
    {
        // EffectFiles gives null when the move has no packed effect; count and direction are
        // passed to it unchanged.
        var names = PackMoves.EffectFiles(c, slot, count, direction);
        if (names == null) return null;
        var files = names.Select(PackAssets.Resolve).ToArray();
        // All or nothing: one missing file drops the whole effect.
        if (!files.All(File.Exists)) return null;
        return files.Select(p => Load(p, displayDip)).ToArray();
    }

    public static BitmapSource[] WalkFrames(Profile profile, double displayDip)
    {
        var character = Characters.Find(profile.Name);
        // Only pack characters have walk cycles; robots and unknown names give null, as does an
        // empty list of walk frame names or any missing file.
        if (character is not { Robot: false }) return null;
        var names = RestingPoses.WalkFrames(character);
        if (names.Length == 0) return null;
        var paths = names.Select(name => PackAssets.Resolve(
            $"Characters/{character.Folder}/movement/{name}.png")).ToArray();
        if (!paths.All(File.Exists)) return null;
        // One scale for the whole cycle: the legs cross beneath the body, and
        // fitting each frame on its own height would hold them still.
        if (Characters.Reframed(character))
        {
            // Threshold 32 is what Pose uses for reframed characters too, so walk frames and still
            // poses are measured alike.
            var union = paths.Select(p => VisibleBounds(p, 32)).Aggregate((a, b) => a.Union(b));
            return paths.Select(p => Reframed(p, union, displayDip)).ToArray();
        }
        // Other characters place each frame by its own Registration; frames it doesn't apply to
        // are decoded as they are.
        return paths.Select(path => Registration(character, path) is { } at
            ? Registered(path, at, displayDip)
            : Load(path, displayDip)).ToArray();
    }

    /// <summary>The packed burst for a move, or null when it is not packed art.</summary>
    public static BitmapSource[] FxFrames(GuardianFx fx, double displayDip)
    {
        // Files are looked up under GuardianFX/; with any of them missing the burst isn't packed
        // art and null is returned.
        var paths = fx.Files.Select(f => PackAssets.Resolve("GuardianFX/" + f)).ToArray();
        return paths.All(File.Exists) ? paths.Select(p => Load(p, displayDip)).ToArray() : null;
    }

    /// <summary>
    /// The pack asset for a role: the first candidate that exists, or the last
    /// one tried when none does.
    /// </summary>
    static string PackPath(CharacterInfo c, string role)
    {
        // Stays null when PoseFiles gives no candidates; otherwise the last candidate stands even
        // when missing, so Load names that path in its FileNotFoundException.
        string path = null;
        foreach (var name in Characters.PoseFiles(c, role))
        {
            path = PackAssets.Resolve($"Characters/{c.Folder}/{name}.png");
            if (File.Exists(path)) return path;
        }
        return path;
    }

    /// <summary>
    /// A pack character with no candidates gives a null path, and File.Exists returns false for
    /// null.
    /// </summary>
    public static bool HasPose(Profile profile, string role) =>
        File.Exists(CharacterPath(profile, role));

    public static (BitmapSource Image, bool Left) Pose(Profile profile, string role, double displayDip)
    {
        // Returns the fitted image and whether the caller should flip it to face left. Only the
        // plain-load branch can report Left, for a clean battle sheet asked for a '-left' role,
        // since those sheets serve both facings from one file; SquarePose applies the flip.
        var path = CharacterPath(profile, role);
        // Every pose of a packed set is fitted to the same scale and standing
        // height: placing each one on its own would change size every time the
        // character stands up or goes back.
        var character = Characters.Find(profile.Name);
        if (character is not null && Characters.Reframed(character))
            return (Reframed(path, VisibleBounds(path, 32), displayDip), false);
        if (Characters.Find(profile.Name) is { Robot: false } registered &&
            Registration(registered, path) is { } at)
            return (Registered(path, at, displayDip), false);
        return (Load(path, displayDip), CleanBattle(profile, role) is { Left: true });
    }

    /// <summary>Where the pose's own body sits: the jump's arrow is placed from it.</summary>
    public static Box Body(Profile profile, string role = "neutral-right")
    {
        // Each branch follows the fit Pose gave the same character, so the box lines up with the
        // image on screen: reframed characters use Reframe's second item, registered ones Moved
        // over their placement, the rest the file's box centred in its square.
        var path = CharacterPath(profile, role);
        var character = Characters.Find(profile.Name);
        if (character is not null && Characters.Reframed(character))
        {
            // The same fit the picture itself went through.
            var visible = VisibleBounds(path, 32);
            // Aspects[path] is filled by the VisibleBounds call just above, which is why that call
            // must come first.
            return Characters.Reframe(visible, Aspects[path]).Item2;
        }
        if (Characters.Find(profile.Name) is { Robot: false } registered &&
            Registration(registered, path) is { } at)
        {
            var visible = VisibleBounds(path);
            return PosePresentation.Moved(visible, at);
        }
        return BodyBounds(path);
    }

    /// <summary>The companion's own double-click artwork, or null for the robots
    /// and for anything there is no art for.</summary>
    public static (BitmapSource[] Poses, BitmapSource[] Effects)? DoubleClick(Profile profile, double displayDip)
    {
        var character = Characters.Find(profile.Name);
        if (character is not { Robot: false }) return null;
        // This local function named File hides System.IO.File inside the method, which is why the
        // existence check below spells out System.IO.File.
        string File(string name) => PackAssets.Resolve($"DoubleClick/{character.DoubleClick}/{name}.png");
        var poses = Characters.DoubleClickPoses.Select(File).ToArray();
        var effects = Characters.DoubleClickEffects.Select(File).ToArray();
        // Poses and effects are checked together: any missing file gives null.
        if (!poses.Concat(effects).All(System.IO.File.Exists)) return null;
        // The poses share one box, so none of them changes size between frames.
        var shared = poses.Select(path => VisibleBounds(path, 32)).Aggregate((a, b) => a.Union(b));
        return (poses.Select(path => Reframed(path, shared, displayDip)).ToArray(),
            effects.Select(path => Load(path, displayDip)).ToArray());
    }

    /// <summary>
    /// The companion's own frames for a Go to Bed or Everyday sequence, or null
    /// when it has none and the character's own extra artwork should be used.
    /// </summary>
    public static BitmapSource[] Sequence(Profile profile, string kind, double displayDip)
    {
        // The everyday acts were drawn separately and fitted by hand; a
        // character with artwork under animation-v3 keeps those instead.
        if (CompanionDock.Everyday.ToySequence(kind) is { } act &&
            Everyday(profile, act, displayDip) is { } own)
            return own;
        // Reached when there is no authored everyday act: the character's own sequence files from
        // SequenceFiles.
        var character = Characters.Find(profile.Name);
        if (character is null || Characters.SequenceFiles(character, kind) is not { } names) return null;
        var paths = names.Select(name => PackAssets.Resolve($"Characters/{character.Folder}/{name}.png")).ToArray();
        if (!paths.All(System.IO.File.Exists)) return null;
        // One scale and place for the whole sequence, exactly like the
        // double-click animation: fitting each file alone would make the
        // body size up and down between its frames.
        var placed = Characters.Register(
            paths.Select(path => VisibleBounds(path, 8)).ToArray(),
            VisibleBounds(CharacterPath(profile, "neutral-right")));
        // Register gives null when it can't place the frames against the neutral-right box, and
        // the sequence is then unavailable.
        if (placed == null) return null;
        // Canvas width from display size and the largest monitor scale; a result of zero or less
        // falls back to 1254 here, while CanvasPixels falls back to 1024.
        var pixels = ArtworkScale.DecodeWidth(displayDip, Native.MaxMonitorScale());
        if (pixels <= 0) pixels = 1254;
        return paths.Select((path, i) => Placed(path, placed[i], pixels)).ToArray();
    }

    /// <summary>The companion's own everyday act, or null when its artwork is
    /// missing and the written animation should be used instead.</summary>
    public static BitmapSource[] Everyday(Profile profile, string sequence, double displayDip)
    {
        // Null for unknown names, robots, and acts that Everyday.Counts doesn't list.
        var character = Characters.Find(profile.Name);
        // Every act needs the idle frames as its reference for placing the
        // drawn frames.
        if (character is null || character.Robot ||
            !CompanionDock.Everyday.Counts.TryGetValue(sequence, out var count)) return null;
        // Frame numbers start at 1 with two digits: a count of 4 gives frame-01 to frame-04 under
        // animation-v3/<act>/.
        string[] Names(string s, int n) => Enumerable.Range(1, n)
            .Select(i => PackAssets.Resolve($"Characters/{character.Folder}/animation-v3/{s}/frame-{i:00}.png"))
            .ToArray();
        var paths = Names(sequence, count);
        // Six idle frames must exist too; only the first one's bounds are used for placing, but a
        // missing idle frame still gives null.
        var idle = Names("idle", 6);
        if (!idle.All(File.Exists) || !paths.All(File.Exists)) return null;
        // A per-act vertical tweak from the offsets file, read once.
        if (everydayOffsets == null)
        {
            var path = PackAssets.Resolve("animation-v3-registration.json");
            everydayOffsets = CompanionDock.Everyday.ParseOffsets(
                File.Exists(path) ? File.ReadAllText(path) : null);
        }
        // dy stays null when the folder has no entry or its entry has no value for this act.
        double? dy = everydayOffsets.TryGetValue(character.Folder, out var actOffsets) && actOffsets.TryGetValue(sequence, out var act)
            ? act
            : null;
        // Place fits all frames into one box from the first idle frame's bounds, the frames'
        // bounds and the drawn body; a null answer sends the caller back to the written animation.
        if (CompanionDock.Everyday.Place(
                VisibleBounds(idle[0], 8),
                paths.Select(p => VisibleBounds(p, 8)).ToArray(),
                Body(profile),
                dy) is not { } box) return null;
        // One place on the stage decides where every frame goes.
        var pixels = CanvasPixels(displayDip);
        return paths.Select(p => Placed(p, box, pixels)).ToArray();
    }

    /// <summary>The companion's stepping sequences, or null when its artwork
    /// is missing and the written animation should be used instead.</summary>
    public static (BitmapSource[] Left, BitmapSource[] Right)? AuthoredWalk(Profile profile, double displayDip)
    {
        // Both facings are required; either one missing gives null, so authored and written
        // walking are never mixed.
        if (Everyday(profile, "walk-left", displayDip) is not { } left) return null;
        if (Everyday(profile, "walk-right", displayDip) is not { } right) return null;
        return (left, right);
    }

    /// <summary>
    /// Draws the whole file into a pixels × pixels square at rect, given as fractions of that
    /// square: with pixels 1024 and rect (0.25, 0.1, 0.5, 0.8) the file lands at x 256, y 102.4,
    /// 512 wide and 819.2 tall. The source is decoded at full size so the nearest-neighbour scaling
    /// works from the real pixels.
    /// </summary>
    static BitmapSource Placed(string path, Box rect, int pixels)
    {
        // Key: path, rect X, Y and W to four decimals, and canvas size.
        var key = $"{path}@{rect.X:F4},{rect.Y:F4},{rect.W:F4}#{pixels}";
        if (Reframes.TryGet(key, out var hit)) return hit;
        var image = new BitmapImage();
        image.BeginInit(); image.UriSource = new System.Uri(path);
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.CreateOptions = BitmapCreateOptions.IgnoreImageCache; image.EndInit(); image.Freeze();
        var visual = new DrawingVisual();
        // Nearest-neighbour, like the packed poses: the frames are pixel art.
        RenderOptions.SetBitmapScalingMode(visual, BitmapScalingMode.NearestNeighbor);
        using (var context = visual.RenderOpen())
            context.DrawImage(image, new System.Windows.Rect(
                rect.X * pixels, rect.Y * pixels, rect.W * pixels, rect.H * pixels));
        // 96 dpi makes the canvas's device-independent size equal its pixel size; Freeze makes it
        // shareable before it goes into the cache.
        var bitmap = new RenderTargetBitmap(pixels, pixels, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual); bitmap.Freeze();
        Reframes.Add(key, bitmap);
        return bitmap;
    }

    /// <summary>A file of the companion's landing clip, or null when the
    /// companion has no folder.</summary>
    internal static string LandingPath(Profile profile, string file) =>
        Folders.TryGetValue(profile.Name, out var folder)
            ? PackAssets.Resolve($"Characters/{folder}/landing/{file}")
            : null;

    /// <summary>
    /// A landing clip counts only when frame-01.png to frame-05.png all exist; a profile with no
    /// folder gives null paths and false.
    /// </summary>
    public static bool HasLanding(Profile profile) =>
        Enumerable.Range(1, 5).All(i => LandingPath(profile, $"frame-{i:00}.png") is { } p && File.Exists(p));

    /// <summary>The companion's own clean-up settings for its landing clip, or
    /// null when it has none.</summary>
    internal static LandingProfile LandingSettings(Profile profile)
    {
        var path = LandingPath(profile, "profile.json");
        // profile.json sits beside the frames; without it the landing frames are used uncleaned.
        return path is { } && File.Exists(path) ? LandingProfile.Parse(File.ReadAllText(path)) : null;
    }

    /// <summary>Whether the character has its own left pose: a file of its own,
    /// or a clean source that faces left.</summary>
    static bool LeftIsOwnPose(Profile profile)
    {
        // Different paths for the two neutral roles mean a left file of its own; otherwise only a
        // clean battle sheet for neutral-left, which reports Left, counts.
        if (CharacterPath(profile, "neutral-left") != CharacterPath(profile, "neutral-right"))
            return true;
        return CleanBattle(profile, "neutral-left") is { Left: true };
    }

    /// <summary>
    /// Canvas size in pixels for the display size and the largest monitor scale, 1024 when
    /// DecodeWidth gives zero or less.
    /// </summary>
    internal static int CanvasPixels(double displayDip)
    {
        var pixels = ArtworkScale.DecodeWidth(displayDip, Native.MaxMonitorScale());
        return pixels > 0 ? pixels : 1024;
    }

    /// <summary>The five frames' pixels, cleaned and measured once per source
    /// and settings.</summary>
    static readonly LruCache<string, (byte[] Pixels, int W, int H, Box Bounds)> LandingSources = new(16 << 20, s => s.Pixels.Length);

    internal static (byte[] Pixels, int W, int H, Box Bounds)[] LandingSourcesFor(Profile profile)
    {
        if (!HasLanding(profile)) return null;
        var settings = LandingSettings(profile);
        // 'original' is read as the robot's default paint, as in Variant.
        var color = profile.Color == "original" ? DefaultColor(profile.Name) : profile.Color;
        var robot = Characters.Find(profile.Name) is { Robot: true };
        return Enumerable.Range(1, 5).Select(i =>
        {
            var path = LandingPath(profile, $"frame-{i:00}.png");
            // Key: the path, then, only when settings exist, their string form and, for robots
            // only, the paint; pack characters share one cleaned copy across paints, and frames
            // without settings share one raw copy.
            var key = path + "|" + (settings is not null ? $"{settings}|{(robot ? color : "")}" : "");
            if (LandingSources.TryGet(key, out var hit)) return hit;
            var image = new BitmapImage();
            image.BeginInit(); image.UriSource = new System.Uri(path);
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.CreateOptions = BitmapCreateOptions.IgnoreImageCache; image.EndInit();
            var view = new FormatConvertedBitmap(image, PixelFormats.Pbgra32, null, 0);
            var width = view.PixelWidth;
            var height = view.PixelHeight;
            var pixels = new byte[width * height * 4];
            view.CopyPixels(pixels, width * 4, 0);
            // Cleaning rewrites the buffer in place, given the paint's hue, whether this is Nova,
            // and whether the paint is yellow, green or pink.
            if (settings is not null)
                Landing.Clean(pixels, width, height, settings,
                    Landing.Hue(color), profile.Name == "Nova",
                    color is "yellow" or "green" or "pink");
            // Bounds are measured on the cleaned pixels at alpha 6, so they reflect what cleaning
            // left.
            var source = (pixels, width, height, Landing.VisibleBounds(pixels, width, height, 6));
            LandingSources.Add(key, source);
            return source;
        }).ToArray();
    }

    static readonly LruCache<string, BitmapSource[]> LandingCanvases = new(16 << 20, f => f.Sum(i =>
        (long)i.PixelWidth * i.PixelHeight * 4));

    public static BitmapSource[] LandingFrames(Profile profile, int facing, double displayDip)
    {
        var sources = LandingSourcesFor(profile);
        if (sources == null) return null;
        // There is no left-facing clip, so the right-facing one is turned to
        // face left when the character has its own left pose.
        var mirrored = facing < 0 && LeftIsOwnPose(profile);
        var pixels = CanvasPixels(displayDip);
        // The cache key names the profile and every size it depends on: a
        // size change must redraw, and so must moving to a different color.
        var body = Body(profile);
        var color = profile.Color == "original" ? DefaultColor(profile.Name) : profile.Color;
        // Body is the neutral-right box, and its text form joins the key with name, paint,
        // mirroring and canvas size.
        var key = $"{profile.Name}|{color}|{mirrored}|{pixels}|{body}";
        if (LandingCanvases.TryGet(key, out var canvases)) return canvases;
        // Place turns the body and the five frame boxes into one rectangle per frame; FitEachPose
        // from profile.json is passed on, false when there are no settings.
        var rects = Landing.Place(body, sources.Select(s => s.Bounds).ToArray(),
            LandingSettings(profile)?.FitEachPose == true);
        if (rects == null) return null;
        canvases = sources.Select((s, i) =>
        {
            var bitmap = BitmapSource.Create(s.W, s.H, 96, 96, PixelFormats.Pbgra32, null, s.Pixels, s.W * 4);
            bitmap.Freeze();
            var visual = new DrawingVisual();
            RenderOptions.SetBitmapScalingMode(visual, BitmapScalingMode.NearestNeighbor);
            using (var context = visual.RenderOpen())
            {
                // ScaleTransform(-1, 1, pixels / 2, 0) flips about the canvas's vertical centre
                // line: on a 1024 canvas x 100 lands at 924, so the mirrored frame stays in the
                // same square.
                if (mirrored)
                    context.PushTransform(new ScaleTransform(-1, 1, pixels / 2.0, 0));
                var rect = rects[i];
                context.DrawImage(bitmap, new System.Windows.Rect(
                    rect.X * pixels, rect.Y * pixels, rect.W * pixels, rect.H * pixels));
            }
            var frame = new RenderTargetBitmap(pixels, pixels, 96, 96, PixelFormats.Pbgra32);
            frame.Render(visual); frame.Freeze();
            return (BitmapSource)frame;
        }).ToArray();
        LandingCanvases.Add(key, canvases);
        return canvases;
    }

    /// <summary>A full square drawing of the character's current pose: the fixed
    /// canvas the landing clip sits on while the body is hidden, so it stays on
    /// the character's place with the character's own size.</summary>
    public static BitmapSource SquarePose(Profile profile, string role, double displayDip)
    {
        var (image, left) = Pose(profile, role, displayDip);
        var pixels = CanvasPixels(displayDip);
        // The pose is fitted into the square the same way the pane fits the
        // body: width by height, nothing cropped.
        var aspect = (double)image.PixelWidth / Math.Max(1, image.PixelHeight);
        // Example: an 800 × 400 pose on a 1024 canvas has aspect 2 and is drawn 1024 × 512 at y
        // 256; a 400 × 800 one is 512 × 1024 at x 256. Max(1, …) keeps a zero height from dividing
        // by zero.
        var width = aspect >= 1 ? pixels : pixels * aspect;
        var height = aspect >= 1 ? pixels / aspect : pixels;
        var visual = new DrawingVisual();
        RenderOptions.SetBitmapScalingMode(visual, BitmapScalingMode.NearestNeighbor);
        using (var context = visual.RenderOpen())
        {
            // Left comes from Pose: a clean battle sheet shared by both facings is flipped here.
            if (left)
                context.PushTransform(new ScaleTransform(-1, 1, pixels / 2.0, 0));
            context.DrawImage(image, new System.Windows.Rect(
                (pixels - width) / 2, (pixels - height) / 2, width, height));
        }
        var bitmap = new RenderTargetBitmap(pixels, pixels, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual); bitmap.Freeze();
        return bitmap;
    }

    /// <summary>Two canvases of the same size blended by the eased amount;
    /// canvases of different sizes switch at the halfway point.</summary>
    public static BitmapSource Mix(BitmapSource from, BitmapSource to, double eased)
    {
        // The width × 4 stride assumes a 32-bit format, which every canvas built in this class is
        // (Pbgra32).
        var width = from.PixelWidth;
        var height = from.PixelHeight;
        // Different sizes can't blend pixel for pixel, so below 0.5 the old canvas shows and from
        // 0.5 on the new one.
        if (to.PixelWidth != width || to.PixelHeight != height) return eased < 0.5 ? from : to;
        var a = new byte[width * height * 4];
        var b = new byte[a.Length];
        from.CopyPixels(a, width * 4, 0);
        to.CopyPixels(b, width * 4, 0);
        var result = BitmapSource.Create(width, height, 96, 96, PixelFormats.Pbgra32,
            null, Landing.Mix(a, b, eased), width * 4);
        result.Freeze();
        return result;
    }

    /// <summary>
    /// Threshold 6, the same default as VisibleBounds and the landing bounds.
    /// </summary>
    internal static Box CanvasBounds(BitmapSource canvas) => CanvasBounds(canvas, 6);

    internal static Box CanvasBounds(BitmapSource canvas, byte threshold)
    {
        var width = canvas.PixelWidth;
        var height = canvas.PixelHeight;
        var pixels = new byte[width * height * 4];
        // Converting first gives four bytes per pixel in Pbgra32 order, whatever the canvas's own
        // format.
        new FormatConvertedBitmap(canvas, PixelFormats.Pbgra32, null, 0).CopyPixels(pixels, width * 4, 0);
        return Landing.VisibleBounds(pixels, width, height, threshold);
    }

    static string Relative(CharacterInfo c, string path)
    {
        // Path relative to the character's folder without '.png', or null for files outside that
        // folder or not PNG. Backslashes are normalised and case is ignored, so
        // …\Characters\mushroom-witch\movement\flying-or-other-travel.png gives
        // movement/flying-or-other-travel.
        var marker = $"/Characters/{c.Folder}/";
        var normal = path.Replace('\\', '/');
        var at = normal.IndexOf(marker, System.StringComparison.OrdinalIgnoreCase);
        return at >= 0 && normal.EndsWith(".png", System.StringComparison.OrdinalIgnoreCase)
            ? normal[(at + marker.Length)..^4] : null;
    }

    /// <summary>
    /// Safe heights by character folder, each computed once.
    /// </summary>
    static readonly Dictionary<string, double> SafeHeights = new();

    /// <summary>How tall any of the character's own statics stands, measured once
    /// over the whole static pose set.</summary>
    static double SafeHeight(CharacterInfo c, PosePresentation.Profile profile)
    {
        if (SafeHeights.TryGetValue(c.Folder, out var hit)) return hit;
        var boxes = new System.Collections.Generic.List<Box>();
        // Both static and movement are scanned; each directory comes from a pose.png path under
        // it, which needs no file of that name. Only names Eligible accepts are measured, at
        // threshold 6.
        foreach (var set in new[] { "static", "movement" })
        {
            var directory = System.IO.Path.GetDirectoryName(
                PackAssets.Resolve($"Characters/{c.Folder}/{set}/pose.png"));
            if (directory == null || !System.IO.Directory.Exists(directory)) continue;
            foreach (var file in System.IO.Directory.EnumerateFiles(directory, "*.png"))
                if (PosePresentation.Eligible($"{set}/{System.IO.Path.GetFileNameWithoutExtension(file)}"))
                    boxes.Add(VisibleBounds(file));
        }
        return SafeHeights[c.Folder] = PosePresentation.SafeHeight(profile, boxes);
    }

    /// <summary>Where a pose sits when the character is drawn: its standing
    /// height and where its feet and hands finish. Null for artwork this does
    /// not apply to, which keeps each file's own bounds.</summary>
    internal static Box? Registration(CharacterInfo c, string path)
    {
        // Files outside the character's folder get no registration.
        var role = Relative(c, path);
        if (role is null) return null;
        // Eligible roles of a profiled character are placed by their measured bounds, a Target
        // height from folder, role and safe height, and the profile's bottom.
        if (PosePresentation.Profiles.TryGetValue(c.Folder, out var profile) &&
            PosePresentation.Eligible(role))
            return PosePresentation.Placement(VisibleBounds(path),
                PosePresentation.Target(c.Folder, role, SafeHeight(c, profile)), profile.Bottom);
        // Mushroom Witch's travel pose is registered on the height and ground
        // line of its standing frame.
        if (c.Folder == "mushroom-witch" && role == "movement/flying-or-other-travel")
        {
            var at = VisibleBounds(PackAssets.Resolve($"Characters/{c.Folder}/static/standing-or-base-idle.png"));
            // at.H is the standing frame's height and 1 - at.MaxY its gap below the feet, both as
            // fractions of its file.
            return PosePresentation.Placement(VisibleBounds(path), at.H, 1 - at.MaxY);
        }
        return null;
    }

    /// <summary>
    /// Placed at the display's canvas size.
    /// </summary>
    static BitmapSource Registered(string path, Box rect, double displayDip) =>
        Placed(path, rect, CanvasPixels(displayDip));

    /// <summary>The blink fits of every character, read once.</summary>
    internal static System.Collections.Generic.IReadOnlyDictionary<string, PoseBlinks.Fit> BlinkFits =>
        blinkFits ??= System.IO.File.Exists(PackAssets.Resolve("pose-blink-fits.json"))
            ? PoseBlinks.Parse(System.IO.File.ReadAllText(PackAssets.Resolve("pose-blink-fits.json")))
            : new();
    /// <summary>
    /// Backing field for BlinkFits: null until first read, then the parsed fits, or an empty
    /// dictionary when pose-blink-fits.json is absent.
    /// </summary>
    static System.Collections.Generic.Dictionary<string, PoseBlinks.Fit> blinkFits;

    /// <summary>
    /// Blink frames per body bitmap, then per role; ConditionalWeakTable holds no strong reference
    /// to the body, so an entry goes away with the bitmap it was composed for.
    /// </summary>
    static readonly System.Runtime.CompilerServices.ConditionalWeakTable<BitmapSource,
        System.Collections.Generic.Dictionary<string, BitmapSource[]>> BlinkCache = new();
    /// <summary>
    /// Full-size pixel buffers of blink tile sources by path, weighed by byte length under a 48
    /// &lt;&lt; 20 (50,331,648) figure.
    /// </summary>
    static readonly LruCache<string, (byte[] Pixels, int W, int H)> TileSources =
        new(48 << 20, s => s.Pixels.Length);

    /// <summary>Blink frames for a pack character's pose, composed once per
    /// pose. Null when the pose has no blink source: the caller keeps the
    /// static pose.</summary>
    public static BitmapSource[] BlinkFrames(Profile profile, string role, BitmapSource body)
    {
        var c = Characters.Find(profile.Name);
        if (c is null || c.Robot) return null;
        // One dictionary per body, locked only for the look-up and the store. Composing runs
        // between the two locks, so two callers can compose the same role at once and the later
        // store wins. A null result is stored too, so a pose with no blink source isn't tried
        // again for that body.
        var byRole = BlinkCache.GetOrCreateValue(body);
        lock (byRole)
            if (byRole.TryGetValue(role, out var hit)) return hit;
        var frames = ComposeBlinks(c, role, body);
        lock (byRole)
            byRole[role] = frames;
        return frames;
    }

    static BitmapSource[] ComposeBlinks(CharacterInfo c, string role, BitmapSource body)
    {
        // dino-trex has its own key and eye data; other characters need an entry in BlinkFits,
        // whose key also depends on whether the character is a dinosaur.
        var trex = c.Folder == "dino-trex";
        PoseBlinks.Fit fit = null;
        var key = trex
            ? PoseBlinks.TrexKey(role)
            : BlinkFits.TryGetValue(c.Folder, out fit)
                ? PoseBlinks.Key(fit, role, c.Kind == CharacterKind.Dinosaur)
                : null;
        if (key is null) return null;
        // The source pose is fitted onto the body it blinks on.
        var sourcePath = PackAssets.Resolve($"Characters/{c.Folder}/static/{key}.png");
        if (!File.Exists(sourcePath)) return null;
        // The blink source's visible box at threshold 6, as fractions of its 512-wide decode.
        var source = VisibleBounds(sourcePath);
        if (source.H <= 0) return null;
        var composite = new FormatConvertedBitmap(body, PixelFormats.Pbgra32, null, 0);
        var bodyWidth = composite.PixelWidth;
        var bodyHeight = composite.PixelHeight;
        var bodyPixels = new byte[bodyWidth * bodyHeight * 4];
        composite.CopyPixels(bodyPixels, bodyWidth * 4, 0);
        // The body's visible area as fractions of the body bitmap; an empty body gives height 0
        // and no blinks.
        var area = PixelBounds(bodyPixels, bodyWidth, bodyHeight);
        if (area.H <= 0) return null;
        // Fitted maps the source box onto the body area, giving a scale and an offset in fractions
        // of the body.
        var (scale, dx, dy) = PoseBlinks.Fitted(source, area);
        var frames = new BitmapSource[3];
        for (int i = 0; i < 3; i++)
        {
            var visual = new DrawingVisual();
            RenderOptions.SetBitmapScalingMode(visual, BitmapScalingMode.NearestNeighbor);
            using (var context = visual.RenderOpen())
            {
                // Outer transforms: offset in body pixels, then a scale under which 512 units span
                // the body at scale 1, so on a body 1024 pixels wide one unit of eye data becomes
                // two pixels.
                context.PushTransform(new TranslateTransform(dx * bodyWidth, dy * bodyHeight));
                context.PushTransform(new ScaleTransform(scale * bodyWidth / 512, scale * bodyHeight / 512));
                if (trex)
                {
                    // Each eye is a patch of the blink frame, moved, turned and
                    // scaled into place.
                    var tile = PackAssets.Resolve($"Characters/{c.Folder}/animation-v3/blink/frame-{i + 1:00}.png");
                    if (!File.Exists(tile)) return null;
                    foreach (var eye in PoseBlinks.Trex[key])
                    {
                        // TrexPatch gives a patch centre and half extents for the near or far eye;
                        // the patch is drawn centred on its own origin so the eye's rotation and
                        // scale turn about that centre.
                        var (centerX, centerY, halfWidth, halfHeight) = PoseBlinks.TrexPatch(eye.Far);
                        var patch = Tile(tile, centerX - halfWidth, centerY - halfHeight, halfWidth * 2, halfHeight * 2);
                        if (patch == null) return null;
                        context.PushTransform(new TranslateTransform(eye.X, eye.Y));
                        context.PushTransform(new RotateTransform(eye.Angle));
                        context.PushTransform(new ScaleTransform(eye.Sx, eye.Sy));
                        context.DrawImage(patch, new System.Windows.Rect(-halfWidth, -halfHeight, halfWidth * 2, halfHeight * 2));
                        // Three pops undo this eye's translate, rotate and scale before the next
                        // eye; the two outer transforms are popped after the branch.
                        context.Pop();
                        context.Pop();
                        context.Pop();
                    }
                }
                else
                {
                    // A fit with exactly three tile sources names each frame's file; otherwise
                    // frames come from animation-v3/blink/frame-01 to frame-03.
                    var tileSource = fit?.TileSources is { Length: 3 } sources ? sources[i]
                        : $"animation-v3/blink/frame-{i + 1:00}.png";
                    var tilePath = PackAssets.Resolve($"Characters/{c.Folder}/{tileSource}");
                    if (!File.Exists(tilePath)) return null;
                    // fit is set here, since a non-trex key is only made after BlinkFits held the
                    // folder. Each tile entry is centre x, centre y, half width, half height:
                    // [100.5, 80, 12, 6] cuts x 88 (Math.Round takes 88.5 to even), y 74, 24 × 12.
                    // An entry of another length, or a cut outside the source, becomes null and
                    // aborts the frames.
                    var tiles = (fit is { FrameTiles: { Length: 3 } perFrame } ? perFrame[i] : fit.Tiles)
                        .Select(t => t.Length != 4 ? null :
                            Tile(tilePath, (int)Math.Round(t[0] - t[2]), (int)Math.Round(t[1] - t[3]),
                                (int)(t[2] * 2), (int)(t[3] * 2)))
                        .ToArray();
                    // Each eye row is tile index, x, y, signed half width (negative mirrors the
                    // tile), half height and rotation in degrees; Valid checks the rows against
                    // the tile count before any is drawn.
                    var eyes = PoseBlinks.Eyes(fit, key);
                    if (tiles.Any(t => t == null) || !PoseBlinks.Valid(fit, eyes, tiles.Length))
                        return null;
                    foreach (var eye in eyes)
                    {
                        context.PushTransform(new TranslateTransform(eye[1], eye[2]));
                        context.PushTransform(new RotateTransform(eye[5]));
                        context.PushTransform(new ScaleTransform(eye[3] < 0 ? -1 : 1, 1));
                        context.DrawImage(tiles[(int)eye[0]],
                            new System.Windows.Rect(-Math.Abs(eye[3]), -eye[4],
                                Math.Abs(eye[3]) * 2, eye[4] * 2));
                        context.Pop();
                        context.Pop();
                        context.Pop();
                    }
                }
                context.Pop();
                context.Pop();
            }
            // The eyes render onto a transparent canvas of the body's size and are then merged
            // into a copy of the body pixels, so the body buffer itself is never changed.
            var bitmap = new RenderTargetBitmap(bodyWidth, bodyHeight, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            var pixels = new byte[bodyWidth * bodyHeight * 4];
            bitmap.CopyPixels(pixels, bodyWidth * 4, 0);
            // The dinosaur's eyes are drawn over the body, the others only
            // where the body already is.
            var texture = (byte[])bodyPixels.Clone();
            if (trex) PoseBlinks.Over(texture, pixels);
            else PoseBlinks.Atop(texture, pixels);
            var frame = BitmapSource.Create(bodyWidth, bodyHeight, 96, 96, PixelFormats.Pbgra32,
                null, texture, bodyWidth * 4);
            frame.Freeze(); frames[i] = frame;
        }
        return frames;
    }

    /// <summary>Cached rectangle from a full-size pose.</summary>
    static BitmapSource Tile(string path, int x, int y, int w, int h)
    {
        // The source file is decoded once at full size into TileSources; later calls only copy
        // rows.
        if (!TileSources.TryGet(path, out var src))
        {
            var image = new BitmapImage();
            image.BeginInit(); image.UriSource = new System.Uri(path);
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.CreateOptions = BitmapCreateOptions.IgnoreImageCache; image.EndInit();
            var view = new FormatConvertedBitmap(image, PixelFormats.Pbgra32, null, 0);
            var pixels = new byte[view.PixelWidth * view.PixelHeight * 4];
            view.CopyPixels(pixels, view.PixelWidth * 4, 0);
            src = (pixels, view.PixelWidth, view.PixelHeight);
            TileSources.Add(path, src);
        }
        // A rectangle that is empty or reaches past any edge gives null rather than a clipped
        // tile.
        if (w <= 0 || h <= 0 || x < 0 || y < 0 || x + w > src.W || y + h > src.H) return null;
        var bytes = new byte[w * h * 4];
        for (int row = 0; row < h; row++)
            System.Array.Copy(src.Pixels, ((y + row) * src.W + x) * 4, bytes, row * w * 4, w * 4);
        // Feather works on the copied bytes, never on the cached source.
        PoseBlinks.Feather(bytes, w, h);
        var bitmap = BitmapSource.Create(w, h, 96, 96, PixelFormats.Pbgra32, null, bytes, w * 4);
        bitmap.Freeze(); return bitmap;
    }

    static Box PixelBounds(byte[] pixels, int w, int h, byte threshold = 6)
    {
        // Same scan as VisibleBounds but over a buffer already in memory; nothing above the
        // threshold gives a zero box rather than the whole file. Example: 512 wide with alpha from
        // x 100 to 199 gives X 100/512 and W 100/512.
        int left = w, top = h, right = -1, bottom = -1;
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                if (pixels[(y * w + x) * 4 + 3] >= threshold)
                { if (x < left) left = x; if (x > right) right = x; if (y < top) top = y; if (y > bottom) bottom = y; }

        return right < left ? new Box(0, 0, 0, 0) : new Box((double)left / w, (double)top / h, (double)(right - left + 1) / w, (double)(bottom - top + 1) / h);
    }

    static BitmapSource Reframed(string path, Box visible, double displayDip)
    {
        // Draws the file into a square canvas at the rectangle Reframe derives from the visible
        // box and the file's aspect, so frames fitted with the same box get the same scale and
        // place; zero or less falls back to 1254 pixels, as in Sequence.
        var pixels = ArtworkScale.DecodeWidth(displayDip, Native.MaxMonitorScale());
        if (pixels <= 0) pixels = 1254;
        var key = $"{path}#{visible.X:F4},{visible.Y:F4},{visible.W:F4},{visible.H:F4}@{pixels}";
        if (Reframes.TryGet(key, out var hit)) return hit;
        // Called only so that Aspects holds this file's aspect before it is read.
        VisibleBounds(path, 32);
        var aspect = Aspects[path];
        var rect = Characters.Reframe(visible, aspect).Item1;
        var image = new BitmapImage();
        image.BeginInit(); image.UriSource = new System.Uri(path);
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.CreateOptions = BitmapCreateOptions.IgnoreImageCache; image.EndInit(); image.Freeze();
        var visual = new DrawingVisual();
        // Nearest-neighbour, like the packed poses: the source is pixel art and
        // should keep its blunt corners at the decode size too.
        RenderOptions.SetBitmapScalingMode(visual, BitmapScalingMode.NearestNeighbor);
        using (var context = visual.RenderOpen())
            context.DrawImage(image, new System.Windows.Rect(
                rect.X * pixels, rect.Y * pixels, rect.W * pixels, rect.H * pixels));
        var target = new RenderTargetBitmap(pixels, pixels, 96, 96, PixelFormats.Pbgra32);
        target.Render(visual); target.Freeze();
        Reframes.Add(key, target);
        return target;
    }

    /// <summary>
    /// Loads an image at the pixel size it is shown at, downsampling during
    /// decode. Missing companion folders raise a readable error.
    /// </summary>
    public static BitmapImage Resource(string relative, double displayDip) =>
        Load(PackAssets.Resolve(relative), displayDip);

    /// <summary>An image by its full path, decoded and cached like any other.</summary>
    public static BitmapImage Picture(string path, double displayDip) => Load(path, displayDip);

    /// <summary>Like Resource, but re-reads the file -- for artwork that is
    /// written while the companion runs (the generated combat sheets); a cached
    /// read would keep the frames that were on disk at the first launch.</summary>
    public static BitmapImage Fresh(string relative, double displayDip)
    {
        // OnLoad reads the whole file during EndInit and IgnoreImageCache skips WPF's URI image
        // cache, so a rewritten file is read anew; a DecodePixelWidth of 0 decodes at the file's
        // own width.
        var path = PackAssets.Resolve(relative);
        // Never cached or shared: every caller gets its own decode, which is
        // what the re-read is for. Sharing this decode with the ordinary cache
        // would hand the caller back the image it just replaced.
        var width = ArtworkScale.DecodeWidth(displayDip, Native.MaxMonitorScale());
        var bitmap = new BitmapImage();
        bitmap.BeginInit(); bitmap.UriSource = new System.Uri(path); bitmap.DecodePixelWidth = width;
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.CreateOptions = BitmapCreateOptions.IgnoreImageCache; bitmap.EndInit();
        bitmap.Freeze();
        return bitmap;
    }

    static BitmapImage Load(string path, double displayDip)
    {
        var width = ArtworkScale.DecodeWidth(displayDip, Native.MaxMonitorScale());
        // Path plus decode width, so one file shown at two sizes is cached twice.
        var key = path + "@" + width;
        if (Cache.TryGet(key, out var hit)) return hit;
        // A missing file throws before anything is cached, so every later call checks again.
        if (!File.Exists(path)) throw new FileNotFoundException("Missing companion artwork", path);
        var image = new BitmapImage();
        // Setting only DecodePixelWidth keeps the file's aspect ratio while decoding smaller.
        image.BeginInit(); image.UriSource = new System.Uri(path); image.DecodePixelWidth = width;
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.CreateOptions = BitmapCreateOptions.IgnoreImageCache; image.EndInit();
        image.Freeze(); Cache.Add(key, image); return image;
    }

    /// <summary>
    /// The bounding box of the artwork's own pixels as fractions of its file,
    /// measured once per file and threshold: the pets are fitted by that box
    /// rather than by the file. A file with nothing above the threshold counts
    /// as wholly filled.
    /// </summary>
    public static Box VisibleBounds(string path, byte threshold = 6)
    {
        // One file serves several fittings, at different thresholds: sharing an
        // entry would measure a pose by whichever fitting asked first.
        var key = path + "#" + threshold;
        // Boxes are fractions of a decode 512 wide, with height following the file's aspect.
        if (Bounds.TryGetValue(key, out var hit)) return hit;
        var image = new BitmapImage();
        image.BeginInit(); image.UriSource = new System.Uri(path); image.DecodePixelWidth = 512;
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.CreateOptions = BitmapCreateOptions.IgnoreImageCache; image.EndInit();
        // Bgra32 keeps straight alpha at byte 3 of each pixel, the only byte tested.
        var converted = new FormatConvertedBitmap(image, PixelFormats.Bgra32, null, 0);
        var w = converted.PixelWidth; var h = converted.PixelHeight;
        var pixels = new byte[w * h * 4];
        converted.CopyPixels(pixels, w * 4, 0);
        int left = w, top = h, right = -1, bottom = -1;
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                if (pixels[(y * w + x) * 4 + 3] >= threshold)
                { if (x < left) left = x; if (x > right) right = x; if (y < top) top = y; if (y > bottom) bottom = y; }
        // Example: a 512 × 512 decode with alpha at or above the threshold from x 128 to 383 gives
        // X 0.25 and W 0.5.
        var box = right < left ? new Box(0, 0, 1, 1)
            : new Box((double)left / w, (double)top / h, (double)(right - left + 1) / w, (double)(bottom - top + 1) / h);
        Bounds[key] = box;
        // Stored by path alone; every threshold decodes at the same width, so whichever threshold
        // measures first records the same aspect.
        Aspects[path] = (double)w / h;
        return box;
    }

    /// <summary>Width over height of a pose's file, measured together with
    /// its visible bounds.</summary>
    public static double AspectOf(string path)
    {
        // VisibleBounds fills Aspects as a side effect, caching the threshold-6 bounds on the way.
        VisibleBounds(path);
        return Aspects[path];
    }
    static readonly Dictionary<string, double> Aspects = new();

    /// <summary>
    /// The visible box of a pose as fractions of the square it is drawn in:
    /// the file is centred along its shorter side.
    /// </summary>
    public static Box BodyBounds(string path)
    {
        // A tall file (aspect < 1) is centred across: with aspect 0.5, v.X 0.2 and W 0.6, the box
        // starts at 0.25 + 0.1 = 0.35 and is 0.3 wide. A wide file scales Y and H by 1 / aspect:
        // with aspect 2, v.Y 0.1 and H 0.8, Y is 0.25 + 0.05 = 0.3 and H 0.4. A square file's box
        // is returned unchanged.
        var v = VisibleBounds(path);
        var aspect = Aspects[path];
        if (aspect < 1)
            return new Box((1 - aspect) / 2 + v.X * aspect, v.Y, v.W * aspect, v.H);
        if (aspect > 1)
            return new Box(v.X, (1 - 1 / aspect) / 2 + v.Y / aspect, v.W, v.H / aspect);
        return v;
    }
}
