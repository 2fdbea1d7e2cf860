/*
 * Holds the dock's saved choices as settable properties with defaults, plus lookups that fall back
 * to those defaults when nothing is saved for a companion or design. Size, play, movement and
 * surprise lookups read dictionaries keyed by character name or design key. The member and team
 * helpers decide who stands on each deck: battle designs use the two Teams, and other designs use
 * Members or the resident. Normalize repairs loaded data by clamping numbers, dropping unknown
 * names, non-finite values and half-filled links, and re-keying through DockDesign.SavedKey, where
 * the last duplicate wins. It also runs two one-time migrations guarded by flags, and should run
 * before the helpers, which index Teams[0] and Teams[1] directly.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CompanionDock;

/// <summary>A saved link: its target and display name.</summary>
public sealed class DockLink
{
    /// <summary>
    /// Normalize drops any link whose Target or Name is null or whitespace, so a link survives a
    /// load only with both filled.
    /// </summary>
    public string Target { get; set; } = "";
    public string Name { get; set; } = "";
}

public sealed class DockSettings
{
    public bool Enabled { get; set; }
    /// <summary>
    /// Migration flag: once Normalize has turned saved 220 widths into 440, it becomes true so that
    /// conversion never runs again.
    /// </summary>
    public bool LargeSpawnV1 { get; set; }
    /// <summary>
    /// Migration flag for the one-time upward shift of a saved Candy position in Normalize.
    /// </summary>
    public bool CandyCanvasV1 { get; set; }
    /// <summary>
    /// Saved screen position; null when unset, and Normalize nulls non-finite values.
    /// </summary>
    public double? Left { get; set; }
    public double? Top { get; set; }
    public string Design { get; set; } = "torq-companion";
    public double Width { get; set; } = 440;
    /// <summary>
    /// Fallback scale for companions with no saved size; Normalize keeps it in 0.25–1 and resets
    /// non-finite values to 1.
    /// </summary>
    public double CompanionScale { get; set; } = 1;

    /// <summary>
    /// Takes the third component of each CompanionSize preset, in preset order.
    /// </summary>
    public static readonly int[] SizePresets = CompanionSize.Presets
        .Select(p => p.Item3).ToArray();
    /// <summary>
    /// Scales keyed by character name; CopySizes holds the separate scale for a companion's copy on
    /// a battle deck.
    /// </summary>
    public Dictionary<string, double> Sizes { get; set; } = new();
    public Dictionary<string, double> CopySizes { get; set; } = new();
    /// <summary>Which side of a battle deck a companion's copy appears on: 0 left, 1 right
    /// (the default).</summary>
    public Dictionary<string, int> CopySides { get; set; } = new();

    /// <summary>A companion's saved size, or the shared companion scale when none is saved.</summary>
    public double SizeFor(string name, bool copy = false) =>
        (copy ? CopySizes : Sizes).TryGetValue(name, out double saved) ? saved : CompanionScale;

    /// <summary>
    /// Returns false without saving for NaN, infinities or names Characters.Find does not know;
    /// otherwise it clamps, so 1.6 saves as 1 and 0.1 as 0.25.
    /// </summary>
    public bool SetSize(string name, bool copy, double value)
    {
        if (!double.IsFinite(value) || Characters.Find(name) == null)
            return false;
        (copy ? CopySizes : Sizes)[name] = Math.Clamp(value, 0.25, 1);
        return true;
    }

    /// <summary>
    /// A companion with no saved side stands on side 1, the right.
    /// </summary>
    public int CopySide(string name) =>
        CopySides.TryGetValue(name, out int side) ? side : 1;

    /// <summary>Whether the companion stands on both teams and this side holds its copy.</summary>
    public bool IsCopy(string name, int side) =>
        Teams[0].Contains(name) && Teams[1].Contains(name) && side == CopySide(name);

    /// <summary>Companions whose size can be set for this design, with their labels.</summary>
    public (string Name, bool Copy, string Label)[] SizeChoices(DockDesign design) =>
        !design.Battle
            ? MembersFor(design).Select(n => (n, false, n)).ToArray()
            : Enumerable.Range(0, 2).SelectMany(side => Teams[side].Select(n =>
                (n, IsCopy(n, side), Teams[1 - side].Contains(n)
                    ? n + (side == 0 ? " · Left" : " · Right") : n)))
                .ToArray();

    /// <summary>
    /// Positions keyed by placement key; Normalize keeps only pairs of finite numbers and anchors
    /// the part of the key before the first dot.
    /// </summary>
    public Dictionary<string, double[]> Placements { get; set; } = new();
    /// <summary>Saved creatures for the dock's two Arcade menus; null means empty.</summary>
    public DockLink[] Arcades { get; set; } = new DockLink[2];
    /// <summary>
    /// Also serves as the play switch for Toybox companions, through ToyPlayFor and SetToyPlay.
    /// </summary>
    public bool AutoTrain { get; set; }
    public bool HoverReveal { get; set; }
    /// <summary>Saved Music link; null when nothing is saved.</summary>
    public DockLink? Music { get; set; }
    /// <summary>Saved Mail link; null when nothing is saved.</summary>
    public DockLink? Mail { get; set; }
    /// <summary>Saved Voice link; null when nothing is saved.</summary>
    public DockLink? Voice { get; set; }
    /// <summary>Whether each dock companion's Music plays. Keyed by ToyPlayKey; absent means on
    /// (the default).</summary>
    public Dictionary<string, bool> ToyPlay { get; set; } = new();

    /// <summary>The companion's play key: its kind name when it is a known character, else the
    /// design's own key. Lowercase.</summary>
    public static string ToyPlayKey(DockDesign d) =>
        Characters.Find(d.Companion)?.Kind.ToString().ToLowerInvariant() ?? d.Key;

    /// <summary>Companion play is on unless it was saved off; only revised designs play.</summary>
    public bool ToyPlayFor(DockDesign d)
    {
        // Designs without a Revised value never play, whatever is saved.
        if (d.Revised == null) return false;
        // Toybox companions read the single AutoTrain flag instead of the ToyPlay dictionary.
        if (Characters.Find(d.Companion)?.Kind == CharacterKind.Toybox)
            return AutoTrain;
        return ToyPlay.GetValueOrDefault(ToyPlayKey(d), true);
    }

    /// <summary>Turn a companion's play on or off.</summary>
    public void SetToyPlay(DockDesign d, bool on)
    {
        // Mirrors ToyPlayFor: Toybox writes go to AutoTrain and never reach ToyPlay.
        if (Characters.Find(d.Companion)?.Kind == CharacterKind.Toybox)
        {
            AutoTrain = on;
            return;
        }
        // Stored even when on is true, so an explicit choice is kept rather than left to the
        // default.
        ToyPlay[ToyPlayKey(d)] = on;
    }

    /// <summary>Whether a companion design moves by itself; saved per design, on by default.</summary>
    public Dictionary<string, bool> IdleMovement { get; set; } = new();

    public bool WalksOn(DockDesign d) => IdleMovement.GetValueOrDefault(d.Key, true);

    /// <summary>Whether this companion can deliver surprises, per design. Missing data enables
    /// that delivery.</summary>
    public Dictionary<string, bool>? Surprises { get; set; } = new();

    /// <summary>
    /// A null dictionary and a missing key both mean enabled; Normalize replaces null with an empty
    /// dictionary.
    /// </summary>
    public bool SurprisesFor(DockDesign d)
    {
        if (Surprises is not { } saved)
            return true;
        return saved.GetValueOrDefault(d.Key, true);
    }

    /// <summary>The surface tab you last spent time on (0 or 1), or null if none was saved.</summary>
    public int? GalleryTab { get; set; }
    /// <summary>
    /// Normalize passes this value through DockDuel.NormalizeSpeed.
    /// </summary>
    public double BattleSpeed { get; set; } = 1;
    /// <summary>The companion that resides in solo designs.</summary>
    public string SoloCompanion { get; set; } = "Astra";
    /// <summary>Pinned designs, saved as design keys.</summary>
    public List<string> Favorites { get; set; } = new();
    /// <summary>Which companions share each design's deck: design key -> companion names, dock
    /// order. Missing or empty means the design's own resident.</summary>
    public Dictionary<string, string[]> Members { get; set; } = new();
    /// <summary>The battle's two decks: the companions on each team, first side on the left.</summary>
    public string[][] Teams { get; set; } = { new[] { "Astra" }, new[] { "Comet" } };
    /// <summary>Companions on a non-battle deck: per design, defaulting to the resident.</summary>
    public string[] MembersFor(DockDesign design) =>
        !design.Battle && Members.TryGetValue(design.Key, out string[]? m) && m.Length > 0
            ? m : new[] { ResidentFor(design) };
    /// <summary>Add or remove one member of a non-battle deck; the last member cannot be
    /// removed. Saved order follows the dock.</summary>
    public bool SetMember(DockDesign design, string name, bool on)
    {
        // Battle decks take their members from Teams, so they refuse changes here; unknown names
        // are refused too.
        if (design.Battle || Characters.Find(name) == null)
            return false;
        // Starts from the effective list, so a design with nothing saved begins with its resident.
        var list = MembersFor(design).ToList();
        // Adding someone already present, or removing someone absent, changes nothing and returns
        // false.
        if (on == list.Contains(name))
            return false;
        if (on)
            list.Add(name);
        else if (list.Count > 1)
            list.Remove(name);
        else
            return false;
        // A list holding only the resident equals the default, so its entry is deleted. For
        // example, with resident Astra, adding Comet saves [Astra, Comet], and removing Comet
        // again deletes the key.
        if (list.Count == 1 && list[0] == ResidentFor(design))
            Members.Remove(design.Key);
        else
            Members[design.Key] = list.ToArray();
        return true;
    }
    /// <summary>
    /// Per-design widths; WidthFor falls back to DefaultWidth for battle designs and to the shared
    /// Width otherwise.
    /// </summary>
    public Dictionary<string, double> Widths { get; set; } = new();
    /// <summary>Who resides in this design: the solo companion in solo designs, else the
    /// design's own companion.</summary>
    public string ResidentFor(DockDesign design) => design.Solo ? SoloCompanion : design.Companion;

    /// <summary>Companions residing in this design: both teams for a battle design.</summary>
    public string[] Residents(DockDesign design) =>
        design.Battle ? Teams.SelectMany(t => t).Distinct().ToArray() : MembersFor(design);
    /// <summary>Standing companions who no longer reside anywhere in the next design.</summary>
    public string[] Leaving(IEnumerable<string> standing, DockDesign next)
    {
        // For a battle design, the residents are both teams with duplicates removed.
        string[] stay = Residents(next);
        return standing.Distinct().Where(n => !stay.Contains(n)).ToArray();
    }

    /// <summary>A cleaned-up team: known names, once each, in deck order.</summary>
    public static string[] Team(IEnumerable<string> names) =>
        (names ?? Array.Empty<string>()).Where(n => n != null && Characters.Find(n) != null)
            .Distinct().ToArray();
    public double WidthFor(DockDesign design) =>
        Widths.TryGetValue(design.Key, out double saved)
            ? saved : design.Battle ? design.DefaultWidth : Width;

    /// <summary>
    /// Design and Widths are settled first, because the migrations below look up Design and call
    /// WidthFor.
    /// </summary>
    public void Normalize()
    {
        // The saved key is first mapped through DockDesign.Current; a missing or retired design
        // then falls back to the default design.
        Design = DockDesign.Current(Design ?? "");
        DockDesign? chosen = DockDesign.Find(Design);
        if (chosen == null || chosen.Retired)
            Design = DockDesign.Default.Key;
        // Non-finite widths reset to 440; others are clamped to 180–1400.
        Width = double.IsFinite(Width) ? Math.Clamp(Width, 180, 1400) : 440;
        BattleSpeed = DockDuel.NormalizeSpeed(BattleSpeed);
        static string anchored(string key) => DockDesign.SavedKey(key);
        static bool known(string key) => DockDesign.Find(key) != null;
        // Keys are anchored through SavedKey; when two saved keys anchor to the same design, the
        // last one wins, clamped to 180–1400.
        Widths = (Widths ?? new Dictionary<string, double>())
            .Where(w => DockDesign.Find(anchored(w.Key)) != null && double.IsFinite(w.Value))
            .GroupBy(w => anchored(w.Key)).ToDictionary(g => g.Key, g => Math.Clamp(g.Last().Value, 180, 1400));
        // Anything but exactly two teams resets to Astra against Comet; Team then filters each
        // side, which can leave it empty.
        Teams = Teams is { Length: 2 } ? Teams : new[] { new[] { "Astra" }, new[] { "Comet" } };
        Teams = Teams.Select(Team).ToArray();
        CompanionScale = double.IsFinite(CompanionScale) ? Math.Clamp(CompanionScale, 0.25, 1) : 1;
        Sizes = NormalizeSizes(Sizes);
        CopySizes = NormalizeSizes(CopySizes);
        // Only sides 0 and 1 for known characters survive.
        CopySides = (CopySides ?? new Dictionary<string, int>())
            .Where(s => s.Key != null && Characters.Find(s.Key) != null && s.Value is 0 or 1)
            .ToDictionary(s => s.Key, s => s.Value);
        // A null or unknown solo companion resets to Astra.
        if (Characters.Find(SoloCompanion ?? "") == null)
            SoloCompanion = "Astra";
        // Keys are anchored, limited to known designs and deduplicated, keeping the first
        // occurrence in order.
        Favorites = (Favorites ?? new List<string>()).Where(k => k != null)
            .Select(anchored).Where(known).Distinct().ToList();
        // Lists for battle or unknown designs are dropped. Each remaining list is cleaned by Team,
        // and lists left empty are dropped so MembersFor falls back to the resident. Duplicates
        // after anchoring keep the last list.
        Members = (Members ?? new Dictionary<string, string[]>())
            .Where(m => m.Value != null)
            .Select(m => (Key: anchored(m.Key), Team: Team(m.Value)))
            .Where(m => known(m.Key) && DockDesign.Find(m.Key) is { Battle: false } && m.Team.Length > 0)
            .GroupBy(m => m.Key).ToDictionary(g => g.Key, g => g.Last().Team);
        // Any tab other than 0 or 1 is forgotten.
        if (GalleryTab is not (0 or 1))
            GalleryTab = null;
        // Surprises keys are checked against known designs but not anchored.
        Surprises = (Surprises ?? new Dictionary<string, bool>())
            .Where(s => s.Key != null && known(s.Key))
            .ToDictionary(s => s.Key, s => s.Value);

        // Once only: saved widths of 220 become the current 440 default. Later explicit
        // sizes are respected.
        if (!LargeSpawnV1)
        {
            // The keys are copied first because entries are reassigned inside the loop.
            foreach (string stored in Widths.Keys.ToList())
            {
                DockDesign? d = DockDesign.Find(stored);
                // Only designs of the default Kind with exactly 220 change: 220 becomes 440, while
                // 230 stays 230.
                if (d != null && d.Kind == default && Widths[stored] == 220)
                    Widths[stored] = 440;
            }
            // The shared Width is migrated only when the chosen design is of the default Kind.
            if (DockDesign.Find(Design) is { } resident && resident.Kind == default && Width == 220)
                Width = 440;
            LargeSpawnV1 = true;
        }

        // Once only: a saved Candy position moves up by 8% of its width.
        if (!CandyCanvasV1)
        {
            // Applies only to candy-battle with a finite Top. For example, a width of 400 lowers
            // Top by 400 × 0.08 = 32, which moves the position up.
            if (Design == "candy-battle" && Top is double candyTop && double.IsFinite(candyTop)
                && DockDesign.Find(Design) is { } placed)
                Top = candyTop - WidthFor(placed) * (1.08 - 1);
            // Set even when no shift applied, so later loads never attempt the shift.
            CandyCanvasV1 = true;
        }

        // Non-finite saved positions are dropped.
        if (Left is double && !double.IsFinite(Left!.Value)) Left = null;
        if (Top is double && !double.IsFinite(Top!.Value)) Top = null;
        // Keyed by anchored deck, so each deck keeps its own placement.
        Placements = (Placements ?? new Dictionary<string, double[]>())
            .Where(p => p.Key != null && p.Value is { Length: 2 }
                && double.IsFinite(p.Value[0]) && double.IsFinite(p.Value[1]))
            .GroupBy(p => PlacementKey(p.Key)).ToDictionary(g => g.Key, g => g.Last().Value);
        // Anything but a two-slot array resets to two empty slots; the loop below clears
        // half-filled slots.
        Arcades = Arcades is { Length: 2 } ? Arcades : new DockLink[2];
        // Music, Mail, Voice and each Arcade slot are dropped when their Target or Name is null or
        // whitespace.
        if (Music is { } music && (string.IsNullOrWhiteSpace(music.Target) || string.IsNullOrWhiteSpace(music.Name)))
            Music = null;
        for (int i = 0; i < 2; i++)
            if (Arcades[i] is { } arcade
                && (string.IsNullOrWhiteSpace(arcade.Target) || string.IsNullOrWhiteSpace(arcade.Name)))
                Arcades[i] = null;
        if (Mail is { } mail && (string.IsNullOrWhiteSpace(mail.Target)
            || string.IsNullOrWhiteSpace(mail.Name)))
            Mail = null;
        if (Voice is { } voice && (string.IsNullOrWhiteSpace(voice.Target)
            || string.IsNullOrWhiteSpace(voice.Name)))
            Voice = null;
        // Only null is replaced; ToyPlay keys are not checked.
        ToyPlay = ToyPlay ?? new Dictionary<string, bool>();
    }

    /// <summary>
    /// Shared by Sizes and CopySizes: null or unknown names and non-finite values are dropped, and
    /// the rest are clamped to 0.25–1.
    /// </summary>
    static Dictionary<string, double> NormalizeSizes(Dictionary<string, double>? saved) =>
        (saved ?? new Dictionary<string, double>())
            .Where(s => s.Key != null && Characters.Find(s.Key) != null && double.IsFinite(s.Value))
            .ToDictionary(s => s.Key, s => Math.Clamp(s.Value, 0.25, 1));

    /// <summary>
    /// Anchors only the text before the first dot and keeps the suffix, so x.1 becomes SavedKey(x)
    /// followed by .1; a key without a dot is kept as is.
    /// </summary>
    static string PlacementKey(string key) => key.IndexOf('.') is >= 0 and int dot
        ? DockDesign.SavedKey(key[..dot]) + key[dot..] : key;
}
