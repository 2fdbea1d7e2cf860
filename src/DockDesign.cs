/*
 * Defines every dock layout in the gallery and answers layout questions about any one of them. The
 * static Build step creates a fixed run of starter, arcade and battle docks, then personal
 * companion docks, using revised data from the resource folder when it exists and archived
 * definitions otherwise. Each DockDesign works out its toy boxes, hit-testing, standing floor,
 * companion placement and sizing from its kind, style and key. Gallery and crew filters depend on
 * each dock's position in All, so the indices in it carry meaning. Window helpers convert between
 * dock units and screen pixels using the dock's scale.
 */
using System.IO;
using System.Linq;

// Coordinates are in a 440 x 365.2 unit canvas.
namespace CompanionDock {
/// <summary>
/// Every instance property is get-only or computed, so a dock's layout is fixed once Build has
/// constructed it.
/// </summary>
public sealed class DockDesign {
    /// <summary>
    /// For a personal dock, UnitHeight is Units × Aspect = 440 × 0.83 = 365.2, which equals Height.
    /// Height is also the default unitHeight in ResidentOrigin and FeetFromWindow, and the
    /// reference row in StrikerTransform.
    /// </summary>
    public const double Units = 440, Aspect = 0.83, Height = 365.2, TrainingX = 325;
    /// <summary>
    /// Build fills exactly this many fixed docks (indices 0 to 25) before the personal docks, and
    /// CompanionTab splits the gallery at this index. Adding a fixed dock means raising this value
    /// and rechecking the index lists in InCategory.
    /// </summary>
    public const int PersonalStart = 26;
    public static readonly Box ArtworkRect = new(0, 35, Units, 303), LayerRect = new(0, 0, Units, 365), TitleBar = new(14, 0, 410, 35);
    public static readonly Box ArcadeBaseRect = new(-15.5, 7, 471, 369);
    /// <summary>
    /// Cabinet boxes used by ArcadeTop on arcade docks: index 0 is the left cabinet and index 1 the
    /// right.
    /// </summary>
    public static readonly Box[] Cabinets = [new(97, 216, 86, 141), new(245, 221, 78, 133)];
    public static readonly Box BattleArtworkRect = new(0, 22, Units, 159.04), StarterArtworkRect = new(0, 39, Units, 80), SoloArtworkRect = new(0, 39, Units, 180);
    public static readonly string[] Robots = ["Astra", "Comet", "Torq", "Halo", "Nova"];
    /// <summary>
    /// Rank list for FormationOrder. Earlier names are placed first, and any name not listed ranks
    /// after all listed ones.
    /// </summary>
    static readonly string[] FormationPriority = ["Torq", "Bastion", "Jewel Tortoise", "Astra", "Fen", "Kairo", "Jewel Dragon", "Comet", "Flint", "Jewel Phoenix", "Jewel Serpent", "Nova", "Halo", "Orin", "Jewel Deer"];
    /// <summary>
    /// Static fields initialize in textual order, so this must stay above All: Build calls Revise,
    /// which reads this dictionary.
    /// </summary>
    static readonly System.Collections.Generic.IReadOnlyDictionary<string, RevisedDock> RevisedDocks = RevisedDock.Load(Path.Combine(PackAssets.Root, "Resources"), RevisedDock.Listings, RevisedDock.Mechanics);

    /// <summary>
    /// Starts empty and is replaced inside Build with the archived personal docks keyed by Key. It
    /// must stay declared above All; otherwise its empty initializer would run after Build and
    /// overwrite that result.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyDictionary<string, DockDesign> Archived { get; private set; } = new System.Collections.Generic.Dictionary<string, DockDesign>();

/// <summary>
/// Indices 0–25 hold the fixed docks. Later entries are personal docks in the order of Build's
/// companions array, with any missing revised entries dropped. GalleryIndex, InCategory and
/// CompanionTab all depend on these positions.
/// </summary>
public static readonly DockDesign[] All = Build();
/// <summary>
/// Maps keys that may appear in saved settings to current dock keys. SavedKey applies it and leaves
/// unknown keys unchanged. Several old keys can share one target; for example, four of them map to
/// astra-companion.
/// </summary>
static readonly System.Collections.Generic.Dictionary<string, string> Aliases = new() {
    ["mailvoice-pumpkin"] = "halloween-pumpkin-brawler-companion", ["mailvoice-scarecrow"] = "halloween-scarecrow-captain-companion", ["mailvoice-mushroom"] = "halloween-mushroom-witch-companion", ["mailvoice-lantern"] = "halloween-lantern-ghost-companion", ["mailvoice-thorn"] = "halloween-thorn-creature-companion", ["mailvoice-gummy"] = "candy-gummy-brawler-companion", ["mailvoice-peppermint"] = "candy-peppermint-knight-companion", ["mailvoice-cotton"] = "candy-cotton-candy-witch-companion", ["mailvoice-licorice"] = "candy-licorice-rogue-companion", ["mailvoice-lollipop"] = "candy-lollipop-healer-companion", ["mailvoice-robot"] = "astra-companion", ["mailvoice-woodland"] = "astra-companion", ["mailvoice-harbor"] = "astra-companion", ["astra-mini"] = "astra-companion", ["mailvoice-flint"] = "flint-hideaway", ["mailvoice-orin"] = "orin-roost", ["mailvoice-fen"] = "fen-moonwatch", ["mailvoice-kairo"] = "kairo-training", ["mailvoice-bastion"] = "bastion-sanctuary",
};
/// <summary>
/// Category indices match the cases in InCategory: 0 is all docks, 1 is favourites and 2 to 5 are
/// the themed sets. Any other index also lets every dock through.
/// </summary>
public static readonly string[] Categories = ["All Docks", "Favorites", "Battle Pack Docks", "Nature", "Fantasy", "Playful"];
/// <summary>
/// Extra chest hotspots for the ghost-pirates battle dock. HitRegion reports them as Clipboard,
/// Targets includes them, and IsEdgeHideTarget does not exclude them.
/// </summary>
static readonly Box[] GhostChests = [new(30, 50, 65, 40), new(305, 45, 75, 45)];
/// <summary>
/// Per-key cache for Toys, shared by all instances and guarded by locking on the dictionary itself.
/// </summary>
static readonly System.Collections.Generic.Dictionary<string, System.Collections.Generic.IReadOnlyList<(DockRegion Region, Box Bounds)>> toyLists = new();
/// <summary>
/// Polygon outlines of the three front toys on Utility battle docks, one point list per toy,
/// returned by FrontOutlines.
/// </summary>
public static readonly (double X, double Y)[][] FrontToyOutlines = [
    [(104,29),(102,44),(108,62),(110,75),(121,88),(136,93),(151,84),(158,66),(166,49),(168,29)],
    [(185,23),(188,48),(201,58),(194,76),(190,91),(200,111),(220,118),(242,109),(251,92),(246,73),(234,58),(250,47),(254,23)],
    [(270,27),(274,51),(284,64),(289,82),(299,85),(310,71),(316,87),(325,85),(334,70),(342,85),(353,78),(357,48),(357,27)]];
/// <summary>
/// Two outlines shared by Cloud and Mushroom docks; FrontOutlines appends a third outline that
/// depends on the style.
/// </summary>
static readonly (double X, double Y)[][] SceneryOutlines = [
    [(85,27),(85,64),(102,77),(148,77),(164,63),(164,27)],[(183,73),(184,102),(192,126),(211,139),(235,136),(249,117),(244,96),(255,75)]];

public string Key { get; }
public string Title { get; }
public string Companion { get; }
public string Resource { get; }
/// <summary>
/// True for Pack and revised docks. It turns the two personal-dock boards into reminder and
/// clipboard hotspots instead of arcade machines, picks a different Floor, Home and default boxes,
/// and damps the vertical spring offset to 40 %.
/// </summary>
public bool UtilityLayout { get; }
public DockKind Kind { get; }
public RevisedDock Revised { get; }
public TeamStyle Style { get; }
public Scenic Scene { get; }
public ArcadeArt Cabinet { get; }
public bool Arcade => Kind == DockKind.Arcade;
public bool Battle => Kind == DockKind.Battle;
public bool Solo => Kind == DockKind.Solo;
/// <summary>
/// Cloud, Mushroom and Scenic battle docks count as scenery, which changes their design aspect,
/// Floor top, bag point and artwork rect.
/// </summary>
public bool Scenery => Battle && Style is TeamStyle.Scenic or TeamStyle.Cloud or TeamStyle.Mushroom;
/// <summary>
/// Width-to-height ratio of the drawn canvas. Example: a Utility battle dock uses 0.4, so
/// UnitHeight is 440 × 0.4 = 176. The ghost-pirates and candy battle docks use 0.56 (246.4), other
/// scenery docks 0.48 (211.2), solo 0.5 (220), and all remaining docks 0.83 (365.2).
/// </summary>
public double DesignAspect => Battle ? Key switch { "ghost-pirates-battle" or "candy-battle" => 0.56, _ => Scenery ? 0.48 : 0.4 } : Solo ? 0.5 : Aspect;
public double UnitHeight => Units * DesignAspect;
/// <summary>
/// Battle and personal docks default to the full 440 width; solo and arcade docks default to half
/// of it.
/// </summary>
public double DefaultWidth => Battle || Kind == DockKind.Personal ? 440 : 220;
/// <summary>
/// Rectangle where feet may stand: Feet clamps saved positions into it and MemberSpot spreads
/// members over it. Revised docks get a fixed rectangle here, but Feet and StandingOutline use the
/// revised standing polygon for them instead.
/// </summary>
public Box Floor => Revised != null ? new(170, 160, 100, 45) : Battle ? new(24, Scenery ? 79 : 57, 392, 47) : Solo ? new(30, 65, 375, 95) : Arcade ? new(35,110,370,135) : UtilityLayout ? new(163,155,115,50) : new(155,125,145,65);
/// <summary>
/// Default feet position, used whenever nothing is saved or a saved value cannot be used. Battle
/// docks fall through to (220, 150).
/// </summary>
public (double X, double Y) Home => (Arcade ? 220 : Solo ? 210 : 220, Arcade ? 190 : Solo ? 90 : UtilityLayout ? 178 : 150);
public double SoloTrainingX => Solo ? 320 : TrainingX;
public (double X, double Y) MusicPoint => Arcade ? (82, 190) : (Music.MidX, Music.MidY);
/// <summary>
/// Point at the base of machine 0 (left) or 1 (right). Example on an arcade dock: cabinet 0 at (97,
/// 216, 86, 141) gives (97 + 43, 216 + 126.9) = (140, 342.9). Other docks use the centre x of the
/// Arcades box and a point 8 units above its lower edge.
/// </summary>
public (double X, double Y) ArcadeTop(int i) => Arcade ? (Cabinets[i].X + Cabinets[i].W / 2, Cabinets[i].Y + Cabinets[i].H * .9) : (Arcades[i].MidX, Arcades[i].Y + Arcades[i].H - 8);
/// <summary>
/// Screen areas drawn inside the two machines: fixed boxes on arcade docks, otherwise each Arcades
/// box inset by 15 and 24.
/// </summary>
public Box[] ArcadeScreens => Arcade ? [new(111,241,53,62),new(250,239,47,62)] : [Arcades[0].Inset(15,24),Arcades[1].Inset(15,24)];
/// <summary>
/// Examples: Flint with title Ranger’s Hideaway gives "Flint — Ranger’s Hideaway", and Halo with no
/// title gives "Halo Companion Dock". The astra-mini arcade dock has an empty title, so it also
/// falls through to "Astra Companion Dock".
/// </summary>
public string GalleryTitle => Battle || Solo ? Title : Arcade && Title.Length > 0 ? Title : Title.Length > 0 ? Companion + " — " + Title : Companion + " Companion Dock";
/// <summary>
/// Falls back to the Bolt Brigade pack whenever Characters.Find returns null for the companion.
/// </summary>
public string PackName => Characters.Find(Companion)?.Pack ?? "Bolt Brigade";
public Box Music { get; }
public Box Striking { get; }
public Box[] Arcades { get; }
/// <summary>
/// Row that StrikerTransform holds still. The transform uses it as Height − StrikerAnchor, and uses
/// StrikerHead − StrikerAnchor as the lever length.
/// </summary>
public double StrikerAnchor { get; }
public double StrikerHead { get; }
public string PowerAbility { get; }
public string SpecialAbility { get; }
public ToyCast PowerCast { get; }
public ToyCast SpecialCast { get; }
/// <summary>
/// Only the archived Phantom Duelist dock counts; a revised dock for the same companion does not.
/// For this dock BallRect returns the fixed striking box.
/// </summary>
public bool Phantom => Revised == null && Companion == "Phantom Duelist";
/// <summary>
/// Sets every layout box from kind, style and key. Kind and UtilityLayout are assigned first
/// because the personal branch reads Arcade and UtilityLayout. Solo docks get fixed boxes. Revised
/// docks read frames from their data and fall back to default boxes for any region the data lacks,
/// with the clipboard frame filling the second board slot.
/// </summary>
DockDesign(string key,string companion,string resource,double anchor,double head,(string n,ToyCast c)power,(string n,ToyCast c)special,string title = "",bool utilityLayout = false,Box? striking = null,DockKind kind = DockKind.Personal,TeamStyle style = TeamStyle.Utility,Scenic scene = null,ArcadeArt cabinet = null,RevisedDock revised = null){
    Key=key;Revised=revised;Companion=companion;Resource=resource;Title=title;UtilityLayout=utilityLayout;Kind=kind;StrikerAnchor=anchor;StrikerHead=head;Style=style;Scene=scene;Cabinet=cabinet;PowerAbility=power.n;PowerCast=power.c;SpecialAbility=special.n;SpecialCast=special.c;
    // On every battle style Arcades[0] is the reminder board and Arcades[1] the clipboard, and
    // HitRegion and ToyFrame rely on that order. Scenic docks need a non-null scene, which
    // ScenicTeam always passes. Styles with no case of their own, such as Starter, get empty boxes
    // for both boards.
    if(kind == DockKind.Battle) (Music, Striking, Arcades) = style switch {
        TeamStyle.Utility => (new Box(159,116,126,49),new Box(193,36,55,85),new[]{new Box(108,40,56,55),new Box(273,40,85,45)}),
        TeamStyle.Cloud or TeamStyle.Mushroom => (new Box(163,140,115,66),new Box(183,75,73,65),new[]{new Box(style == TeamStyle.Mushroom ? 300 : 274,36,style == TeamStyle.Mushroom ? 77 : 65,54),new Box(85,36,80,42)}),
        TeamStyle.Scenic => (key switch { "ghost-pirates-battle" => new Box(14,90,66,47), "renegades-battle" => new Box(183,160,74,28), "halloween-battle" => new Box(25,22,65,55), "candy-battle" => new Box(30,172,65,70), "dinosaur-battle" => JurassicArt.Music, "anime-battle" => StarfallArt.Frame(DockRegion.Boombox), _ => new Box(163,140,120,70) },
            key switch { "ghost-pirates-battle" => new Box(381,82,52,60), "renegades-battle" => new Box(400,108,40,75), "halloween-battle" => new Box(395,44,40,50), "candy-battle" => new Box(389,170,37,51), "dinosaur-battle" => JurassicArt.Striking, "anime-battle" => StarfallArt.Frame(DockRegion.Bag), _ => new Box(181,76,79,70) },
            new[]{ scene.Reminder, scene.Clipboard }),
        _ => (new Box(175,117,90,57),new Box(183,36,74,84),new[]{new Box(0,0,0,0),new Box(0,0,0,0)})};
    else if(kind == DockKind.Solo) { Music = new Box(292,145,148,220); Striking = new Box(352,36,88,109); Arcades = [new Box(0,0,0,0),new Box(0,0,0,0)]; }
    else if(revised != null) { Music=revised.Frame(DockRegion.Boombox) ?? new Box(35,105,110,120); Striking=revised.Frame(DockRegion.Bag) ?? new Box(340,133,95,125); Arcades=[revised.Frame(DockRegion.ArcadeLeft) ?? new Box(60,225,125,105), revised.Frame(DockRegion.Clipboard) ?? new Box(255,225,125,105)]; }
    else { Music=Arcade ? new Box(35,130,100,100) : UtilityLayout ? new Box(35,105,110,120) : new Box(25,110,110,103); Striking = Arcade ? new Box(315,150,125,150) : striking ?? new Box(340,133,95,125); Arcades=Arcade?[new Box(95,230,85,115),new Box(235,230,80,115)]:UtilityLayout?[new Box(60,225,125,105),new Box(255,225,125,105)]:[new Box(100,190,104,146),new Box(242,187,94,149)]; }
}
/// <summary>
/// Builds a utility-layout personal dock with both abilities on the Pack cast and its own striking
/// box.
/// </summary>
static DockDesign Pack(string key,string companion,string resource,double anchor,double head,string power,string special,Box striking,string title="") => new(key,companion,resource,anchor,head,(power,ToyCast.Pack),(special,ToyCast.Pack),title,utilityLayout:true,striking:striking);
    /// <summary>
    /// Returns null when the resource data has no entry for the metadata key. Anchor and head are
    /// 0, and the title comes from the revised data unless one is passed in.
    /// </summary>
    static DockDesign Revise(string key,string metadata,string companion,(string n,ToyCast c) power,(string n,ToyCast c) special,string title = null) => RevisedDocks.TryGetValue(metadata, out var revised) ? new(key, companion, revised.Resource, 0, 0, power, special,
        title ?? revised.Title, true, null, DockKind.Personal, TeamStyle.Utility, null, null, revised) : null;
    static (string n,ToyCast c) Cast(string name) => new(name, ToyCast.Pack);
/// <summary>
/// Builds a battle dock with no companion; both casts are Strike with empty ability names.
/// </summary>
static DockDesign Team(string key,string resource,double anchor,double head,string title,TeamStyle style,Scenic scene=null)=>new(key,"",resource,anchor,head,("",ToyCast.Strike),("",ToyCast.Strike),title,kind:DockKind.Battle,style:style,scene:scene);
    /// <summary>
    /// Derives key and resource from one name: "crystal" gives key crystal-battle and resource
    /// dock-crystal-battle. The storage word, both boxes and the inset go into the Scenic that the
    /// constructor and UtilityPieces read.
    /// </summary>
    static DockDesign ScenicTeam(string name,string title,double anchor,double head,string storage,Box clipboard,Box reminder,double inset) => Team(name + "-battle", "dock-" + name + "-battle", anchor, head, title, TeamStyle.Scenic, new Scenic(storage, clipboard, reminder, inset));
    static DockDesign[] Build() {
        // Fixed slots. The indices assigned below are read by InCategory, so moving a dock changes
        // its categories.
        var docks = new DockDesign[PersonalStart];
        docks[0] = Team("team","dock-wood-brass",0,0,"Starter Battle Dock",TeamStyle.Starter);
        docks[1] = new("nika","","dock-nika-solo",0,0,("",ToyCast.Strike),("",ToyCast.Strike),"Starter Companion Dock",kind:DockKind.Solo);
        // Battle Pack Docks follow. Launch companions stay in the Companion Crew tab.
        docks[2] = new("astra-mini","Astra","dock-astra-base",0,0,("Bird Missiles",ToyCast.BirdMissiles),("Cat Assist",ToyCast.CatAssist), kind:DockKind.Arcade,cabinet:new ArcadeArt("dock-astra-base","dock-arcade-left","dock-arcade-right","dock-spring-toy"));
        // Slots 1 to 4 are listed in Retired. They stay in All so later indices keep their
        // meaning, but Listed and For skip them.
        docks[3] = new("guardians","Bastion","dock-guardians-base",0,0,("Shield Bash",ToyCast.Pack),("Emerald Aegis",ToyCast.Pack),"Wildwood Wardens Companion Dock",kind:DockKind.Arcade,cabinet:new ArcadeArt("dock-guardians-base","dock-guardians-arcade-left","dock-guardians-arcade-right","dock-guardians-spring"));
        docks[4] = new("jewels","Jewel Dragon","dock-jewels-base",0,0,("Prism Bite",ToyCast.Pack),("Prismatic Breath",ToyCast.Pack),"Prism Prowlers Companion Dock",kind:DockKind.Arcade,cabinet:new ArcadeArt("dock-jewels-base","dock-jewels-arcade-left","dock-jewels-arcade-right","dock-jewels-spring"));
        // Slots 5 to 7 are the Utility battle docks; ToyFrame also names these three keys for its
        // fixed boxes.
        docks[5] = Team("robot-battle","dock-robot-battle",60.5,121.5,"Bolt Brigade Battle Dock",TeamStyle.Utility);
        docks[6] = Team("guardians-battle","dock-guardians-battle",64,108.5,"Wildwood Wardens Battle Dock",TeamStyle.Utility);
        docks[7] = Team("jewels-battle","dock-jewels-battle",59,114.5,"Prism Prowlers Battle Dock",TeamStyle.Utility);
        docks[8] = Team("cloud-battle","dock-cloud-battle",88,137.5,"Cloud Battle Dock",TeamStyle.Cloud);
        docks[9] = Team("mushroom-battle","dock-mushroom-battle",83.5,130.5,"Mushroom Battle Dock",TeamStyle.Mushroom);
        // Slots 10 to 25 are scenic battle docks. The last argument is the Scenic inset: 38 from
        // slot 20 on, 62 for volcanic, and 35 for the rest.
        docks[10] = ScenicTeam("crystal","Crystal Battle Dock",96,146,"chest",new(85,27,70,58),new(303,27,53,62),35);
        docks[11] = ScenicTeam("autumn-grove","Autumn Grove Battle Dock",84.5,136,"door",new(90,27,68,58),new(328,27,53,62),35);
        docks[12] = ScenicTeam("copperworks","Copperworks Battle Dock",88.5,141,"drawer",new(65,27,90,58),new(298,27,53,62),35);
        docks[13] = ScenicTeam("patisserie","Patisserie Battle Dock",75,123,"drawer",new(68,27,100,58),new(299,27,53,62),35);
        docks[14] = ScenicTeam("volcanic","Volcanic Battle Dock",84.5,138,"chest",new(105,27,65,58),new(297,27,53,62),62);
        docks[15] = ScenicTeam("amber","Amber Battle Dock",99,151,"chest",new(72,27,96,58),new(299,27,53,62),35);
        docks[16] = ScenicTeam("clockwork","Clockwork Battle Dock",82,139,"drawer",new(70,27,94,58),new(284,27,53,62),35);
        docks[17] = ScenicTeam("toybox","Toybox Battle Dock",74,129,"drawer",new(80,27,80,58),new(292,27,53,62),35);
        docks[18] = ScenicTeam("shipwreck","Shipwreck Battle Dock",83,137,"chest",new(85,27,65,58),new(291,27,53,62),35);
        docks[19] = ScenicTeam("harbor","Harbor Battle Dock",87,144,"chest",new(77,27,82,58),new(310,27,53,62),35);
        docks[20] = ScenicTeam("renegades","Toy Box Renegades Battle Dock",111,167,"drawer",new(300,36,135,48),new(13,40,58,70),38);
        docks[21] = ScenicTeam("ghost-pirates","Phantom Plunder Battle Dock",72,121,"chest",new(50,195,75,43),new(335,185,67,65),38);
        docks[22] = ScenicTeam("halloween","Haunted Harvest Battle Dock",45.52,90.92,"chest",new(175,135,95,60),new(205,15,35,35),38);
        docks[23] = ScenicTeam("candy","Sugar Rush Rebels Battle Dock",172,219,"chest",new(285,65,65,65),new(100,65,54,60),38);
        // The dinosaur and starfall docks take their boxes from their art classes rather than
        // literal numbers, and their anchor and head are 0.
        docks[24] = ScenicTeam("dinosaur","Jurassic Rascals Battle Dock",0,0,"chest",JurassicArt.Clipboard,JurassicArt.Reminder,38);
        docks[25] = ScenicTeam("anime","Starfall Heroes Battle Dock",0,0,"clipboard",StarfallArt.Frame(DockRegion.Clipboard),StarfallArt.Frame(DockRegion.Reminder),38);
        // Archived personal docks kept as fallbacks. Every key that Latest asks for below appears
        // here, which matters because Latest indexes this dictionary directly.
        var archivedDocks = new[] {
        new DockDesign("halo-companion","Halo","robot-retro-companion",151,260.5, ("Healing Light",ToyCast.Strike),("Life Pulse",ToyCast.Strike)),
        new DockDesign("nova-companion","Nova","robot-cosmic-companion",152.5,259, ("Fireball",ToyCast.NovaCast),("Starfall",ToyCast.NovaCast)),
        new DockDesign("torq-companion","Torq","robot-silver-blue-companion",149.5,260.5, ("Brace",ToyCast.Shield),("Guardian Overdrive",ToyCast.Shield)),
        new DockDesign("comet-companion","Comet","robot-industrial-companion",150.5,252.5, ("Trident Thrust",ToyCast.Strike),("Comet Crash",ToyCast.CometJump)),
        Pack("flint-hideaway","Flint","guardian-flint-companion",215,148.5,"Charged Shot","Arrow Volley",new Box(350,142,42,69), "Ranger’s Hideaway"), Pack("orin-roost","Orin","guardian-orin-companion",174.5,234.5,"Sunlit Renewal","Sunlit Sanctuary",new Box(350,180,57,60), "Astral Roost"), Pack("fen-moonwatch","Fen","guardian-fen-companion",135,225,"Piercing Thrust","Captain’s Rally",new Box(328,145,30,82), "Moonwatch Post"), Pack("kairo-training","Kairo","guardian-kairo-companion",205.5,126,"Pounce and Maul","Predator Rush",new Box(350,122,48,70), "Sunclaw Training Yard"), Pack("bastion-sanctuary","Bastion","guardian-bastion-companion",139,236,"Shield Bash","Emerald Aegis",new Box(342,154,55,77), "Shellguard Sanctuary"),
        Pack("jewel-tortoise-companion","Jewel Tortoise","jewel-tortoise-companion",147,248.5,"Crystal Guard","Citrine Sanctuary",new Box(350,184,62,74)), Pack("jewel-phoenix-companion","Jewel Phoenix","jewel-phoenix-companion",181.5,89.5,"Searing Ember","Solar Flare",new Box(335,86,40,87)), Pack("jewel-dragon-companion","Jewel Dragon","jewel-dragon-companion",152,241,"Prism Bite","Prismatic Breath",new Box(355,175,65,75)), Pack("jewel-serpent-companion","Jewel Serpent","jewel-serpent-companion",221.5,148,"Venom Bite","Opal Constrict",new Box(345,142,62,75)), Pack("jewel-deer-companion","Jewel Deer","jewel-deer-companion",128,213.5,"Verdant Growth","Verdant Bloom",new Box(355,160,66,60)),
        Pack("toybox-knight-companion","Windup Knight","toybox-knight-companion",172,282,"Sunward Guard","Overwind Flourish",new Box(378,155,62,130)), Pack("toybox-rabbit-companion","Stitched Rabbit","toybox-rabbit-companion",174,281,"Patch-up Cheer","Seamstorm",new Box(365,180,72,100)), Pack("toybox-mage-companion","Porcelain Mage","toybox-mage-companion",158,244,"Glaze Guard","Celestial Carousel",new Box(357,160,80,88)), Pack("toybox-jack-companion","Jack Trickster","toybox-jack-companion",159,259,"Encore Cheer","Carousel Twist",new Box(356,165,84,100)), Pack("toybox-engineer-companion","Train Engineer","toybox-engineer-companion",168,256,"Signal Lantern","Express Charge",new Box(355,165,80,85)),
        Pack("ghost-pirates-captain-companion","Ghost Captain","ghost-pirates-captain-companion",141,245,"Ghost Captain Rally","Ghost Broadside",new Box(353,143,87,100)), Pack("ghost-pirates-brute-companion","Reef Brute","ghost-pirates-brute-companion",151,250,"Protective Ward","Reef Bulwark",new Box(350,150,90,110)), Pack("ghost-pirates-trickster-companion","Powder Trickster","ghost-pirates-trickster-companion",155,254,"Smoke Cover","Powderstorm",new Box(368,151,68,110)), Pack("ghost-pirates-witch-companion","Lantern Witch","ghost-pirates-witch-companion",141,248,"Restoration","Ghost Shoal",new Box(357,130,83,120)), Pack("ghost-pirates-duelist-companion","Phantom Duelist","ghost-pirates-duelist-companion",179,292,"Parry Ward","Phantom Flurry",new Box(372,166,66,125))};
        var archived = archivedDocks.ToDictionary(d => d.Key);
        // Publishes the archive even for docks whose revised versions replace them in All.
        Archived = archived;
        // Gives the revised dock for the metadata key when one exists, otherwise the archived dock
        // with the same key. The archived lookup throws if that key is absent.
        DockDesign Latest(string key,string metadata,string companion,(string n,ToyCast c) power,(string n,ToyCast c) special,string title = null) => Revise(key, metadata, companion, power, special, title) ?? archived[key];
        // Looks up revised data under the dock's own key; when there is no entry it yields null
        // and the dock is left out.
        DockDesign Added(string key,string companion,string power,string special) => Revise(key, key, companion, Cast(power), Cast(special));
        // The order here becomes gallery order after slot 25. Some metadata keys differ from dock
        // keys; for example, flint-hideaway reads mailvoice-flint.
        var companions = new[] {
        Latest("halo-companion","halo-companion","Halo",("Healing Light",ToyCast.Strike),("Life Pulse",ToyCast.Strike)), Latest("nova-companion","nova-companion","Nova",("Fireball",ToyCast.NovaCast),("Starfall",ToyCast.NovaCast)), Latest("torq-companion","torq-companion","Torq",("Brace",ToyCast.Shield),("Guardian Overdrive",ToyCast.Shield)), Latest("comet-companion","comet-companion","Comet",("Trident Thrust",ToyCast.Strike),("Comet Crash",ToyCast.CometJump)),
        Latest("flint-hideaway","mailvoice-flint","Flint",Cast("Charged Shot"),Cast("Arrow Volley"),"Ranger’s Hideaway"), Latest("orin-roost","mailvoice-orin","Orin",Cast("Sunlit Renewal"),Cast("Sunlit Sanctuary"),"Astral Roost"), Latest("fen-moonwatch","mailvoice-fen","Fen",Cast("Piercing Thrust"),Cast("Captain’s Rally"),"Moonwatch Post"), Latest("kairo-training","mailvoice-kairo","Kairo",Cast("Pounce and Maul"),Cast("Predator Rush"),"Sunclaw Training Yard"), Latest("bastion-sanctuary","mailvoice-bastion","Bastion",Cast("Shield Bash"),Cast("Emerald Aegis"),"Shellguard Sanctuary"),
        Latest("jewel-tortoise-companion","jewel-tortoise-companion","Jewel Tortoise",Cast("Crystal Guard"),Cast("Citrine Sanctuary")), Latest("jewel-phoenix-companion","jewel-phoenix-companion","Jewel Phoenix",Cast("Searing Ember"),Cast("Solar Flare")), Latest("jewel-dragon-companion","jewel-dragon-companion","Jewel Dragon",Cast("Prism Bite"),Cast("Prismatic Breath")), Latest("jewel-serpent-companion","jewel-serpent-companion","Jewel Serpent",Cast("Venom Bite"),Cast("Opal Constrict")), Latest("jewel-deer-companion","jewel-deer-companion","Jewel Deer",Cast("Verdant Growth"),Cast("Verdant Bloom")),
        Latest("toybox-knight-companion","toybox-knight-companion","Windup Knight",Cast("Sunward Guard"),Cast("Overwind Flourish")), Latest("toybox-rabbit-companion","toybox-rabbit-companion","Stitched Rabbit",Cast("Patch-up Cheer"),Cast("Seamstorm")), Latest("toybox-mage-companion","toybox-mage-companion","Porcelain Mage",Cast("Glaze Guard"),Cast("Celestial Carousel")), Latest("toybox-jack-companion","toybox-jack-companion","Jack Trickster",Cast("Encore Cheer"),Cast("Carousel Twist")), Latest("toybox-engineer-companion","toybox-engineer-companion","Train Engineer",Cast("Signal Lantern"),Cast("Express Charge")),
        Latest("ghost-pirates-captain-companion","ghost-pirates-captain-companion","Ghost Captain",Cast("Ghost Captain Rally"),Cast("Ghost Broadside")), Latest("ghost-pirates-brute-companion","ghost-pirates-brute-companion","Reef Brute",Cast("Protective Ward"),Cast("Reef Bulwark")), Latest("ghost-pirates-trickster-companion","ghost-pirates-trickster-companion","Powder Trickster",Cast("Smoke Cover"),Cast("Powderstorm")), Latest("ghost-pirates-witch-companion","ghost-pirates-witch-companion","Lantern Witch",Cast("Restoration"),Cast("Ghost Shoal")), Latest("ghost-pirates-duelist-companion","ghost-pirates-duelist-companion","Phantom Duelist",Cast("Parry Ward"),Cast("Phantom Flurry")),
        Added("anime-winged_knight-companion","Aegis","Sanctuary","Seraphic Dawn"), Added("anime-archer-companion","Vex","Grove Ward","Moonfall"), Added("anime-music_catgirl-companion","Lyra","Harmony Boost","Neon Encore"), Added("anime-necromancer-companion","Morwen","Soul Aegis","Eclipse Requiem"), Added("anime-peach_fox-companion","Peach","Hearth Wisp","Aurora Bloom"),
        Added("halloween-pumpkin-brawler-companion","Pumpkin Brawler","Vine Shield","Harvest Eruption"), Added("halloween-scarecrow-captain-companion","Scarecrow Captain","Rally Blessing","Harvest Cyclone"), Added("halloween-mushroom-witch-companion","Mushroom Witch","Restorative Spores","Fairy Ring Bloom"), Added("halloween-lantern-ghost-companion","Lantern Ghost","Warm Ward","Will-o-Wisp Burst"), Added("halloween-thorn-creature-companion","Thorn Creature","Moss Ward","Bramble Bloom"),
        Added("candy-gummy-brawler-companion","Ruby Gummy Brawler","Sugar Shield","Gummy Quake"), Added("candy-peppermint-knight-companion","Peppermint Knight","Peppermint Rally","Candy Cyclone"), Added("candy-cotton-candy-witch-companion","Cotton Candy Witch","Sweet Restoration","Cotton Cloudburst"), Added("candy-licorice-rogue-companion","Black Licorice Rogue","Licorice Ward","Shadow Swirl"), Added("candy-lollipop-healer-companion","Lollipop Healer","Sweet Remedy","Lollipop Burst"),
        Revise("astra-companion","astra-companion","Astra",("Bird Missiles",ToyCast.BirdMissiles),("Cat Assist",ToyCast.CatAssist)),
        Added("dinosaur-trex-companion","T-Rex","Helping Reach","Turbo Telescope"), Added("dinosaur-ankylosaurus-companion","Ankylosaurus","Reluctant Guard","Enough Already"), Added("dinosaur-brontosaurus-companion","Brontosaurus","Leaf Shelter","Star Leaf Blessing"), Added("dinosaur-raptor-companion","Raptor","Tailwind Cheer","Feather Whirl"), Added("dinosaur-triceratops-companion","Triceratops","Frill Guard","Comet Charge"),
        Added("culinary-crimes-frying-pan-knight-companion","Frying-Pan Knight","Pan Guard","Sizzling Cyclone"), Added("culinary-crimes-pressure-cooker-warrior-companion","Pressure-Cooker Warrior","Pressure Guard","Pressure Release"), Added("culinary-crimes-chili-pepper-fire-mage-companion","Chili-Pepper Fire Mage","Hearthwarm Ward","Pepperflare Burst"), Added("culinary-crimes-whisk-duelist-companion","Whisk Duelist","Silver Parry","Whisk Whirlwind"), Added("culinary-crimes-dumpling-healer-companion","Dumpling Healer","Steaming Comfort","Dumpling Delight"),
        Added("sea-misfits-armored-crab-companion","Armored Crab","Carapace Guard","Crushing Tide"), Added("sea-misfits-octopus-mage-companion","Octopus Mage","Tidal Ward","Arcane Undertow"), Added("sea-misfits-anglerfish-rogue-companion","Anglerfish Rogue","Lantern Guard","Abyssal Flash"), Added("sea-misfits-seahorse-royal-companion","Seahorse Royal","Royal Guard","Crown Current"), Added("sea-misfits-jellyfish-royal-companion","Jellyfish Royal","Pearl Sanctuary","Crown of Tides")};
        // OfType drops the nulls from Revise and Added, so a revised-only dock appears only when
        // its data loaded.
        return docks.Concat(companions.OfType<DockDesign>()).ToArray();
    }
    /// <summary>
    /// Returns the first listed personal dock for the companion name, or null. Retired docks and
    /// non-personal docks are ignored.
    /// </summary>
    public static DockDesign For(string companion) => System.Array.Find(All, d => !d.Retired && d.Kind == DockKind.Personal && d.Companion == companion);
public bool Retired => Key is "nika" or "astra-mini" or "guardians" or "jewels";
    public static System.Collections.Generic.IEnumerable<DockDesign> Listed => System.Linq.Enumerable.Where(All, d => !d.Retired);
    public static string SavedKey(string key) => Aliases.GetValueOrDefault(key, key);
    /// <summary>
    /// Resolves aliases first, then maps retired keys to their replacements. Examples: nika becomes
    /// astra-companion, and mailvoice-flint becomes flint-hideaway through the alias.
    /// </summary>
    public static string Current(string key) => SavedKey(key) switch { "nika" or "astra-mini" => "astra-companion", "guardians" => "bastion-sanctuary", "jewels" => "jewel-tortoise-companion", var s => s };
    /// <summary>
    /// Never null: torq-companion comes through Latest, which falls back to the archive.
    /// </summary>
    public static DockDesign Default => Find("torq-companion");
    public static DockDesign Find(string key) => System.Array.Find(All, d => d.Key == key);
    /// <summary>
    /// Position in All, found by reference with a linear search on every call.
    /// </summary>
    public int GalleryIndex => System.Array.IndexOf(All, this);
    /// <summary>
    /// Category 2 covers indices 2–7 and 20 onward. Categories 3 to 5 use index lists plus, for
    /// personal docks only, the companion's character kind. Example: volcanic (index 14) is in
    /// category 3 only, while renegades (index 20) is in both 2 and 5.
    /// </summary>
    public bool InCategory(int category, System.Collections.Generic.ICollection<string> favorites){var i=GalleryIndex;var info=Kind==DockKind.Personal ? Characters.Find(Companion):null;return category switch {1=>favorites.Contains(Key),2=>i is>=2 and<=7 or>=20,3=>Key=="dinosaur-battle"||new[]{3,6,9,11,14,15,18,19}.Contains(i)||info?.Kind==CharacterKind.Guardian,4=>new[]{4,7,8,10,21,22,23}.Contains(i)||info?.Kind is CharacterKind.Jewel or CharacterKind.Phantom or CharacterKind.Cloud or CharacterKind.Mushroom,5=>new[]{12,13,16,17,20}.Contains(i)||info?.Kind==CharacterKind.Toybox,_=>true};}
    /// <summary>
    /// Checks only the key prefix, so the halloween-battle and candy-battle docks count as well as
    /// the companion docks.
    /// </summary>
    public bool IsNew => Key.StartsWith("halloween-",System.StringComparison.Ordinal) || Key.StartsWith("candy-",System.StringComparison.Ordinal);
    /// <summary>
    /// A blank or whitespace query matches everything. Otherwise the trimmed query must appear in
    /// GalleryTitle, ignoring case under the current culture.
    /// </summary>
    public bool Matches(string query) => query.Trim().Length == 0 || GalleryTitle.Contains(query.Trim(),System.StringComparison.CurrentCultureIgnoreCase);
    /// <summary>
    /// Personal docks sit at or after PersonalStart in All, so this separates the companion tab
    /// from the dock tab.
    /// </summary>
    public bool CompanionTab => GalleryIndex >= PersonalStart;
    /// <summary>
    /// Index 0 shows all crews, index 1 favourites, and index n ≥ 2 selects Characters.Crews[n −
    /// 2]; InCrew decodes it the same way.
    /// </summary>
    public static string[] CrewFilters => ["All Crews", "Favorites", ..Characters.Crews];
    /// <summary>
    /// Gives false for an index past the last crew, or for a companion whose pack differs or is
    /// unknown.
    /// </summary>
    public bool InCrew(int filter,System.Collections.Generic.ICollection<string> favorites) => filter switch { 0=>true, 1=>favorites.Contains(Key), _=>filter-2<Characters.Crews.Length && Characters.Find(Companion)?.Pack==Characters.Crews[filter-2] };
    /// <summary>
    /// Keeps listed docks for the chosen tab that match the query and filter, then puts favourites
    /// first and otherwise keeps order in All; OrderBy is stable.
    /// </summary>
    public static System.Collections.Generic.List<DockDesign> Gallery(bool companions,int filter,string query,System.Collections.Generic.ICollection<string> favorites)
        => Listed.Where(d=>d.CompanionTab==companions&&d.Matches(query)&&(companions?d.InCrew(filter,favorites):d.InCategory(filter,favorites))).OrderBy(d=>favorites.Contains(d.Key)?0:1).ThenBy(d=>d.GalleryIndex).ToList();
    /// <summary>
    /// Groups docks by crew in Characters.Crews order and drops empty crews. A dock whose companion
    /// has no pack in that list appears in no section.
    /// </summary>
    public static System.Collections.Generic.List<(string Crew,System.Collections.Generic.List<DockDesign> Docks)> Sections(System.Collections.Generic.IReadOnlyList<DockDesign> docks)
        => Characters.Crews.Select(c=>(c,docks.Where(d=>Characters.Find(d.Companion)?.Pack==c).ToList())).Where(s=>s.Item2.Count>0).ToList();
    /// <summary>
    /// Box of the striking toy as moved by the spring offset. Example on an arcade dock with offset
    /// (5, −50): the upward move is capped at −32.5, giving (324, 195, 104, 75.5). Utility docks
    /// shift Striking by only 40 % of the vertical offset.
    /// </summary>
    public Box BallRect((double X, double Y) offset) => Battle || Phantom || Solo ? Striking : Arcade ? new Box(319+offset.X,227.5+System.Math.Max(-32.5,offset.Y),104,75.5) : UtilityLayout ? Striking.Offset(offset.X,offset.Y*.4) : new Box(Striking.X+offset.X,200+offset.Y,Striking.W,58);
    /// <summary>
    /// The displaced ball box widened by a negative inset of 10 on each axis, then unioned with the
    /// latch box while one is held, so a dragged spring stays grabbable.
    /// </summary>
    public Box SpringHitRect((double X, double Y) offset, Box? latch) => latch is Box held ? BallRect(offset).Inset(-10, -10).Union(held) : BallRect(offset).Inset(-10, -10);
    /// <summary>
    /// Scenic battle docks aim at the striking box centre. Other battle docks use (220, 88), or
    /// (220, 115) on scenery docks. Solo docks use (380, 120), and the rest use the centre of the
    /// displaced ball box.
    /// </summary>
    public (double X, double Y) BagPoint((double X, double Y) offset) => Battle ? Style==TeamStyle.Scenic ? (Striking.MidX,Striking.MidY) : (220,Scenery?115:88) : Solo ? (380,120) : BallRect(offset) switch{var b=>(b.MidX,b.MidY)};
    /// <summary>
    /// Revised frames win. Otherwise the boombox target depends on kind, and any region other than
    /// Boombox or ArcadeLeft lands on (274, 275).
    /// </summary>
    public (double X, double Y) ToyTarget(DockRegion region) => Revised?.Frame(region) is Box b ? (b.MidX, b.MidY) : region switch {
        DockRegion.Boombox => Battle ? Style == TeamStyle.Utility ? (220, 145) : (Music.MidX, Music.MidY) : (82, 190),
        DockRegion.ArcadeLeft => (138, 275), _ => (274, 275)};
    /// <summary>
    /// Centre of the reminder or clipboard toy: its frame, else the matching arcade box.
    /// </summary>
    public (double X, double Y) UtilityPoint(DockRegion region) => (ToyFrame(region) ?? Arcades[region == DockRegion.Reminder ? 0 : 1]) is var b ? (b.MidX, b.MidY) : default;
    /// <summary>
    /// Limited to arcade docks and to points with y ≥ 227, the lower part of the spring area.
    /// </summary>
    public bool CanGrabSpring(double x, double y, (double X, double Y) offset, Box? latch = null) => Arcade && y >= 227 && HitRegion(x,y,offset,latch) == DockRegion.Bag;
    /// <summary>
    /// Works out clickable boxes by sampling HitRegion instead of reading boxes directly, so the
    /// result always agrees with hit-testing at zero offset. Results are cached per Key and never
    /// invalidated.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<(DockRegion Region, Box Bounds)> Toys() {
        lock(toyLists)if(toyLists.TryGetValue(Key, out var cached))return cached;
        var areas = new System.Collections.Generic.Dictionary<DockRegion, (double Left, double Top, double Right, double Bottom)>();
        // Samples every 4 units starting at 2, so a 440 × 176 dock takes 110 × 44 = 4840 probes.
        // The bounds of each region grow to cover its samples, and Platform and Menu are skipped.
        for(double x=2;x<Units;x+=4)for(double y=2;y<UnitHeight;y+=4){var r=HitRegion(x,y,(0,0));if(r is not (DockRegion.Platform or DockRegion.Menu))areas[r]=areas.TryGetValue(r,out var a)?(System.Math.Min(a.Left,x),System.Math.Min(a.Top,y),System.Math.Max(a.Right,x),System.Math.Max(a.Bottom,y)):(x,y,x,y);}
        // Pads each bound by 2 on every side to cover half the sample spacing; samples from x 102
        // to 142 give X 100 and W 44. Boxes are sorted by centre x, then by region.
        var clickable = areas.Select(p=>(p.Key,new Box(p.Value.Left-2,p.Value.Top-2,p.Value.Right-p.Value.Left+4,p.Value.Bottom-p.Value.Top+4))).OrderBy(t=>t.Item2.MidX).ThenBy(t=>t.Key).ToList();
        // Two threads may both compute the list, but both produce the same result, so the later
        // write is harmless.
        lock(toyLists)toyLists[Key]=clickable;return clickable;
    }
    /// <summary>
    /// Revised docks label their left board "Game"; every other case uses the shared name table.
    /// </summary>
    public string ToyLabel(DockRegion region) => Revised != null && region == DockRegion.ArcadeLeft ? "Game" : ToyName(region);
    public static string ToyName(DockRegion region) => region switch { DockRegion.Bag=>"Striking toy",DockRegion.Boombox=>"Music",DockRegion.ArcadeLeft=>"Left arcade machine",DockRegion.ArcadeRight=>"Right arcade machine",DockRegion.Reminder=>"Reminders",DockRegion.Clipboard=>"Clipboard favorites",DockRegion.Mailbox=>"Mailbox",DockRegion.Voice=>"AI chat and voice",_=>region.ToString()};
    /// <summary>
    /// Boxes used as toy targets: both boards, the striking toy and music, plus the ghost chests on
    /// the ghost-pirates dock.
    /// </summary>
    public System.Collections.Generic.IEnumerable<Box> Targets => Arcades.Append(Striking).Append(Music).Concat(Key == "ghost-pirates-battle" ? GhostChests : System.Array.Empty<Box>());
    /// <summary>
    /// The order of checks decides which toy wins where boxes overlap. Outside Starfall, any point
    /// with y &lt; 36 is Platform, which covers the title bar strip.
    /// </summary>
    public DockRegion HitRegion(double x,double y,(double X,double Y) offset,Box?latch = null)
    {
        // The starfall dock uses its own art's hit test and a 22-unit top band, and never reaches
        // the checks below.
        if(Starfall){if(y<22)return DockRegion.Platform;return StarfallArt.Hit(x,y)??DockRegion.Platform;}
        if(y>=36 && Battle)
        {
            // Chests come first, then the halloween reminder, so those win over every other toy on
            // their docks.
            if(Key == "ghost-pirates-battle" && GhostChests.Any(b=>b.Contains(x,y)))return DockRegion.Clipboard;
            if(Key == "halloween-battle" && Arcades[0].Contains(x,y))return DockRegion.Reminder;
            // On scenic docks the clipboard is checked before the reminder, so an overlap goes to
            // Clipboard; other battle styles check the reminder first.
            if(Style==TeamStyle.Scenic && Arcades[1].Contains(x,y))return DockRegion.Clipboard;
            if(Arcades[0].Contains(x,y))return DockRegion.Reminder;
            if(Arcades[1].Contains(x,y))return DockRegion.Clipboard;
            if(Striking.Contains(x,y))return DockRegion.Bag;
            return Music.Contains(x,y)?DockRegion.Boombox:DockRegion.Platform;
        }
        // Fixed thresholds that follow the solo boxes: the striking toy spans x > 352 up to y 145,
        // and music sits below it from x 292.
        if(y >= 36 && Solo)
        {
            if(x>352&&y<145)return DockRegion.Bag;if(x>292&&y>=145)return DockRegion.Boombox;
            if(x<120&&y>95)return DockRegion.Menu;return DockRegion.Platform;
        }
        if(y >= 36 && Arcade)
        {
            // The spring box is checked first so that a dragged or latched spring still counts as
            // Bag over the cabinets.
            if(SpringHitRect(offset,latch).Contains(x,y))return DockRegion.Bag;
            if(x>95&&x<180&&y>230&&y<345)return DockRegion.ArcadeLeft;
            if(x>235&&x<315&&y>230&&y<345)return DockRegion.ArcadeRight;
            // A wider striking area that catches points right of x 305 even when the spring has
            // moved away.
            if(x>305&&y>150&&y<300)return DockRegion.Bag;
            return x>35&&x<135&&y>130&&y<230?DockRegion.Boombox:DockRegion.Platform;
        }
        if(y < 36)return DockRegion.Platform;
        // Revised docks rely entirely on their own hit data, and anything it misses is Platform.
        if(Revised != null)return Revised.Hit(x,y)??DockRegion.Platform;
        // The striking toy wins over the boards, and the boards win over music; under
        // UtilityLayout the boards report Reminder and Clipboard.
        if(SpringHitRect(offset,latch).Contains(x,y)||Striking.Contains(x,y))return DockRegion.Bag;
        if(Arcades[0].Contains(x,y))return UtilityLayout?DockRegion.Reminder:DockRegion.ArcadeLeft;
        if(Arcades[1].Contains(x,y))return UtilityLayout?DockRegion.Clipboard:DockRegion.ArcadeRight;if(Music.Contains(x,y))return DockRegion.Boombox;
        return DockRegion.Platform;
    }
    /// <summary>
    /// True only inside the outer 26-unit side strips (x &lt; 26 or x &gt; 414) and away from the
    /// toys excluded below.
    /// </summary>
    public bool IsEdgeHideTarget(double x,double y,(double X,double Y) offset,Box?latch = null)
    {
        // Revised toy hits count only from y 36 down, matching the band HitRegion treats as
        // Platform.
        if(HitRegion(x,y,offset,latch)==DockRegion.Bag || Revised?.Hit(x,y) is not null && y>=36)return false;
        // These two boxes cover the striking toys that sit at the right edge of the ghost-pirates
        // and renegades docks.
        if(Key == "ghost-pirates-battle" && new Box(381,103,52,39).Contains(x,y))return false;
        if(Key == "renegades-battle" && new Box(400,128,40,48).Contains(x,y))return false;
        // HitRegion is evaluated again here, for these three docks only.
        if((Key=="halloween-battle"||Key=="candy-battle"||Key=="dinosaur-battle")&&HitRegion(x,y,offset,latch) is DockRegion.Boombox or DockRegion.ArcadeLeft or DockRegion.ArcadeRight)return false;
        if(Starfall && StarfallArt.Hit(x,y)is not null)return false;return x<26||x>414;
    }
    /// <summary>
    /// Bends the striking toy by the spring offset while holding its anchor row still.
    /// </summary>
    public (double A, double B, double C, double D) StrikerTransform((double X, double Y) offset)
    {
        // The offset is clamped to ±10 horizontally and ±6 vertically; on utility docks the
        // vertical part is first scaled by 0.4.
        double dx=System.Math.Clamp(offset.X,-10,10),dy=System.Math.Clamp(UtilityLayout?offset.Y*.4:offset.Y,-6,6);
        // C equals −A × (Height − StrikerAnchor) and D equals (1 − B) × (Height − StrikerAnchor),
        // so a map x + A·y + C, B·y + D leaves that row unchanged. Example: Halo (151, 260.5) with
        // dx 10 gives length 109.5, A ≈ −0.0913 and C ≈ 19.56.
        var length=StrikerHead-StrikerAnchor;return(-dx/length,1+dy/length,(Height-StrikerAnchor)*dx/length,-(Height-StrikerAnchor)*dy/length);
    }
    /// <summary>
    /// Scenery artwork height is Units × trimmedAspect, so 0.48 gives 211.2; other battle docks use
    /// the fixed BattleArtworkRect.
    /// </summary>
    public Box TeamArtworkRect(double trimmedAspect) => Scenery ? new Box(0, 22, Units, Units * trimmedAspect) : BattleArtworkRect;
    /// <summary>
    /// Returns a saved spot, clamped, when there is one. Otherwise it lays members out in a grid of
    /// up to 4 columns inside Floor, inset 35 horizontally and 20 vertically.
    /// </summary>
    public (double X, double Y) MemberSpot(int index,int count,double[] saved)
    {
        // Example on a Pack dock, Floor (163, 155, 115, 50), with 3 members: one row and x step 45
        // / 2, giving (198, 175), (220.5, 175) and (243, 175). A single member goes to Home.
        if(saved?.Length==2)return Feet(saved);if(count<=1)return Home;var f=Floor;int columns=System.Math.Min(4,count),rows=(int)System.Math.Ceiling(count/(double)columns);return(f.X+35+(index%columns)*(f.W-70)/System.Math.Max(1,columns-1),f.Y+20+(index/columns)*(f.H-40)/System.Math.Max(1,rows-1));
    }
    /// <summary>
    /// Saved values that are not exactly two finite numbers fall back to Home. Revised docks clamp
    /// into the standing polygon, the rest into the Floor rectangle.
    /// </summary>
    public (double X, double Y) Feet(double[] saved) => saved?.Length!=2||!double.IsFinite(saved[0])||!double.IsFinite(saved[1])?Home:Revised!=null?RevisedDock.Clamp(RevisedDock.StandingFloor,saved[0],saved[1]):(System.Math.Clamp(saved[0],Floor.X,Floor.MaxX),System.Math.Clamp(saved[1],Floor.Y,Floor.MaxY));
    /// <summary>
    /// Snaps the drop point to the floor and accepts it only within an ellipse around the snapped
    /// point. At scale 1 the horizontal radius is 96, so a drop 100 units to one side (100 / 96
    /// &gt; 1) returns null. Below the snapped point (smaller Y) the vertical radius grows to
    /// max(160/scale, 90).
    /// </summary>
    public (double X, double Y)? Drop(double feetX,double feetY,double dockScale) { var b=Floored(feetX,feetY);double scale=System.Math.Max(.01,dockScale),horizontal=System.Math.Max(96/scale,54),vertical=feetY<b.Y?System.Math.Max(160/scale,90):horizontal,dx=(feetX-b.X)/horizontal,dy=(feetY-b.Y)/vertical;return System.Math.Sqrt(dx*dx+dy*dy)>1?null:b;}
    /// <summary>
    /// Battle docks clamp into the formation half chosen by x, using the same split at 220 as
    /// SideAt.
    /// </summary>
    public (double X, double Y) Floored(double x, double y) => Battle ? BattleFormation.Clamp(Key, (x, y), x < 220 ? 0 : 1) : RevisedDock.Clamp(StandingOutline, x, y);
    /// <summary>
    /// Non-revised docks use the four corners of Floor as a polygon so both cases go through the
    /// same clamp.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<(double X, double Y)> StandingOutline => Revised == null ? [(Floor.X,Floor.Y),(Floor.MaxX,Floor.Y),(Floor.MaxX,Floor.MaxY),(Floor.X,Floor.MaxY)] : RevisedDock.StandingFloor;
    /// <summary>
    /// Revised docks return only their own frames, which may be null. Case order matters: personal
    /// docks never reach the starfall or battle cases, and any region without a frame gives null.
    /// </summary>
    public Box? ToyFrame(DockRegion region) => Revised != null ? Revised.Frame(region) : (Kind, Battle, Style, region) switch {
        (DockKind.Personal, _, _, DockRegion.Bag) => Striking, (DockKind.Personal, _, _, DockRegion.Boombox) => Music,
        (DockKind.Personal, _, _, DockRegion.ArcadeRight or DockRegion.Clipboard) => Arcades[1],
        (DockKind.Personal, _, _, DockRegion.ArcadeLeft or DockRegion.Reminder) => Arcades[0],
        _ when Starfall => StarfallArt.Outlines.ContainsKey(region) ? StarfallArt.Frame(region) : null,
        _ when Scene != null && Battle => region switch { DockRegion.Bag=>Striking,DockRegion.Boombox=>Music,DockRegion.Reminder=>Arcades[0],DockRegion.Clipboard=>Arcades[1],_=>null },
        _ when Battle && Style==TeamStyle.Mushroom => region switch { DockRegion.Bag => new Box(183,75,73,65), DockRegion.Boombox => new Box(163,140,115,66), DockRegion.Reminder => new Box(300,36,77,54), DockRegion.Clipboard => new Box(85,36,80,42), _ =>null },
        _ when Battle && Style==TeamStyle.Cloud => region switch { DockRegion.Bag => new Box(183,75,73,65), DockRegion.Boombox => new Box(163,140,115,66), DockRegion.Reminder => new Box(274,36,65,54), DockRegion.Clipboard => new Box(85,36,80,42), _ =>null },
        _ when Battle && Key is "robot-battle" or "guardians-battle" or "jewels-battle" => region switch { DockRegion.Bag => new Box(193,36,55,85), DockRegion.Boombox => new Box(159,116,126,49), DockRegion.Reminder => new Box(108,40,56,55), DockRegion.Clipboard => new Box(273,40,85,45), _ => null },
        (DockKind.Arcade, _, _, DockRegion.Boombox) => new Box(35,130,100,100),
        (DockKind.Arcade, _, _, DockRegion.ArcadeLeft) => new Box(95,230,85,115),
        (DockKind.Arcade, _, _, DockRegion.ArcadeRight) => new Box(235,230,80,115),
        (DockKind.Arcade, _, _, DockRegion.Bag) => new Box(305,150,100,150),
        _ => region switch { DockRegion.Bag=>Solo?new Box(352,36,70,109):new Box(183,36,74,84),DockRegion.Boombox=>Solo?new Box(292,145,100,65):new Box(175,117,90,57),_=>null }
    };
    /// <summary>
    /// Battle docks route without a standing outline, and arcade docks pass false as the final
    /// flag.
    /// </summary>
    public (double X, double Y) VisitDestination((double X, double Y) start, Box toy) => ToyRoute.Destination(start, toy, Battle ? null : StandingOutline, !Arcade);
    /// <summary>
    /// The named Bastion, Kairo, Fen and Flint case comes before the Guardian case, so they get
    /// 1.50 instead of 1.25; unknown names get 1.
    /// </summary>
    public static double PackScale(string name) => Characters.Find(name) is CharacterInfo c ? c.Kind switch { CharacterKind.Jewel or CharacterKind.Phantom or CharacterKind.Cloud or CharacterKind.Mushroom or CharacterKind.Plush => 1.10, _ when c.Name is "Bastion" or "Kairo" or "Fen" or "Flint" => 1.50, CharacterKind.Guardian => 1.25, _ => 1 } : 1;
    /// <summary>
    /// Fits the body into 150 units of height (200 for the starter) and 110 of width, then applies
    /// the companion scale, clamped to 0.25–1, and PackScale. Example: scale 1, body 300 × 200
    /// gives min(0.5, 0.55) = 0.5, and Flint then becomes 0.75.
    /// </summary>
    public static double ResidentSize(double dockScale,double companionScale,Box body,string name="",bool starter=false)=>System.Math.Min((starter?200.0:150)*dockScale/System.Math.Max(.01,body.H),110*dockScale/System.Math.Max(.01,body.W))*System.Math.Clamp(companionScale,.25,1)*PackScale(name);
    /// <summary>
    /// The fit limits shrink as the team grows: height/width 110/145 for one member, 90/70 for two,
    /// 75/48 for three or more. Nova and two jewel companions get an extra 1.15.
    /// </summary>
    public static double TeamResidentSize(double dockScale,double companionScale,Box body,int teamCount,string name)=>System.Math.Min((teamCount<=1?110.0:teamCount==2?90:75)*dockScale/System.Math.Max(.01,body.H),(teamCount<=1?145.0:teamCount==2?70:48)*dockScale/System.Math.Max(.01,body.W))*System.Math.Clamp(companionScale,.25,1)*PackScale(name)*((name=="Nova"||name=="Jewel Tortoise"||name=="Jewel Dragon")?1.15:1);
    /// <summary>
    /// A finite saved spot is clamped into the given side's formation; otherwise the formation slot
    /// for index and count is used.
    /// </summary>
    public (double X, double Y) TeamSpot(int side,int index,int count,double[] saved)=> saved?.Length==2&&double.IsFinite(saved[0])&&double.IsFinite(saved[1])?BattleFormation.Clamp(Key,(saved[0],saved[1]),side):BattleFormation.Point(Key,count,index,side);
    static int FormationRank(string name){int i=System.Array.IndexOf(FormationPriority,name);return i<0?99:i;}
    /// <summary>
    /// Stable: names of equal rank keep their input order. Example: Halo, Peach, Torq becomes Torq,
    /// Halo, Peach, because Peach is unlisted and ranks 99.
    /// </summary>
    public static System.Collections.Generic.List<string> FormationOrder(System.Collections.Generic.IEnumerable<string> names)=>names.Select((n,i)=>(n,i)).OrderBy(x=>FormationRank(x.n)).ThenBy(x=>x.i).Select(x=>x.n).ToList();
    /// <summary>
    /// The two sides mirror each other around x 220, each at least 46 units from the centre.
    /// Example: halfWidth 50 gives 162 and 278, and halfWidth 30 gives 174 and 266.
    /// </summary>
    public static double TeamTrainingX(int side,double halfWidth)=>side==0?System.Math.Min(174,212-halfWidth):System.Math.Max(266,228+halfWidth);
    public static int SideAt(double feetX)=>feetX<220?0:1;
    /// <summary>
    /// Places the window so the body's bottom centre lands on the feet; feet Y counts up from the
    /// bottom of unitHeight. Example: dock at (100, 50), scale 2, feet (220, 150), body MidX 40,
    /// MaxY 90, size 1 gives (500, 390.4).
    /// </summary>
    public static (double Left, double Top) ResidentOrigin(double dockLeft,double dockTop,double dockScale,(double X,double Y) feet,double size,Box body,double unitHeight=Height) => (dockLeft+feet.X*dockScale-body.MidX*size,dockTop+(unitHeight-feet.Y)*dockScale-body.MaxY*size);
    /// <summary>
    /// Exact inverse of ResidentOrigin: the example window (500, 390.4) maps back to feet (220,
    /// 150).
    /// </summary>
    public static (double X, double Y) FeetFromWindow(double left,double top,double size,Box body,double dockLeft,double dockTop,double dockScale,double unitHeight=Height)=>((left+body.MidX*size-dockLeft)/dockScale,unitHeight-(top+body.MaxY*size-dockTop)/dockScale);
    /// <summary>
    /// Starter battle docks have no front toys; revised docks have them only when their data lists
    /// foreground kinds.
    /// </summary>
    public bool HasFrontToys => Battle && Style!=TeamStyle.Starter || Revised is {ForegroundKinds.Count:>0};
    /// <summary>
    /// Cloud and Mushroom build a new three-outline array on each call; scenic and other styles
    /// return none.
    /// </summary>
    public (double X, double Y)[][] FrontOutlines => Style switch{TeamStyle.Utility=>FrontToyOutlines,TeamStyle.Cloud=>SceneryOutlines.Append(new (double X, double Y)[]{(274,27),(274,66),(287,86),(310,89),(329,76),(336,52),(329,27)}).ToArray(),TeamStyle.Mushroom=>SceneryOutlines.Append(new (double X, double Y)[]{(300,27),(300,57),(313,83),(340,89),(365,75),(376,48),(369,27)}).ToArray(),_=>[]};
    public bool Starfall => Key=="anime-battle";
    public bool Jurassic => Key=="dinosaur-battle";
    /// <summary>
    /// These docks draw their front toys as the plain board rectangles from FrontToyRects instead
    /// of shapes.
    /// </summary>
    public bool FrontRectangles => Key is "renegades-battle" or "ghost-pirates-battle" or "halloween-battle" or "candy-battle";
    /// <summary>
    /// Halloween draws only its reminder board in front.
    /// </summary>
    public System.Collections.Generic.IEnumerable<Box> FrontToyRects => Key=="halloween-battle"?new[]{Arcades[0]}:Arcades;
    /// <summary>
    /// Only plain scenic docks get front shapes: a lid, two middle pieces and both boards.
    /// Rectangle, starfall and dinosaur docks get an empty list.
    /// </summary>
    public System.Collections.Generic.List<FrontShape> FrontShapes(double bend)
    {
        var list = new System.Collections.Generic.List<FrontShape>();
        if(Style!=TeamStyle.Scenic || FrontRectangles || Starfall || Jurassic)return list;
        // Strips the suffix, so crystal-battle gives crystal, which selects the lid box below.
        string kind=Key[..^"-battle".Length];
        Box lid=kind switch{"clockwork"=>new(203,102,35,34),"toybox"=>new(196,94,49,32),"amber"=>new(196,105,49,30),"patisserie"=>new(197,100,48,35),"crystal"=>new(196,108,49,34),_=>new(201,101,41,40)};
        // The lid moves fully with bend, and the next piece by a quarter of it. Toybox and
        // clockwork lids use 9 and false instead of 0 and true.
        list.Add((kind is "toybox" or "clockwork") ? new FrontShape(lid.Offset(bend,0),9,false) : new FrontShape(lid.Offset(bend,0),0,true));
        list.Add(new FrontShape(new(213+bend*.25,87,17,22),7,false));
        list.Add(new FrontShape(new(197,80,49,13),0,true));
        list.Add(new FrontShape(Scene.Clipboard.Inset(5,5),10,false));
        list.Add(new FrontShape(Scene.Reminder.Inset(12,6),10,false));
        return list;
    }

/// <summary>
/// Animated pieces for a battle dock's reminder and clipboard toys during the first 3 units of age
/// after a click. Clipboard animates the notes; any other region animates the reminder side.
/// </summary>
public System.Collections.Generic.List<ToyPiece> UtilityPieces(DockRegion region, double age)
{
    var list=new System.Collections.Generic.List<ToyPiece>();
    void Piece(Box rect, double dx, double dy, double sy) => list.Add(new(rect, rect, dx, dy, sy));
    // No pieces for non-battle or starter docks, the five named battle docks, or an age outside 0
    // to 3.
    if(!Battle || Style==TeamStyle.Starter || Key is "ghost-pirates-battle" or "halloween-battle" or "candy-battle" or "anime-battle" or "dinosaur-battle" || age<0 || age>=3)return list;
    // pulse rises from 0 to 1 at age 1.5 and back to 0 at 3; wobble is a shake of amplitude 3 that
    // fades as e^(−0.8·age).
    double pulse=System.Math.Sin(System.Math.Min(1,age/3)*System.Math.PI), wobble=System.Math.Sin(age*17)*System.Math.Exp(-age*.8)*3;
    bool notes=region==DockRegion.Clipboard;
    if(Style==TeamStyle.Scenic){
        // A chest opens its bottom 14-unit strip downwards and squashes it by up to 40 %. A door
        // slides sideways and up, and a drawer only up.
        if(notes){var open=Scene.Clipboard.Inset(5,6);
            if(Scene.Storage=="chest")Piece(new(open.X,open.MaxY-14,open.W,14),0,pulse*8,1-pulse*.4);
            else Piece(open,Scene.Storage=="door"?pulse*6:0,-pulse*6,1);
        } else {Piece(Scene.Reminder.Inset(12,8),wobble,0,1);}
        return list;
    }
    if(Style==TeamStyle.Mushroom){
        if(notes)Piece(new Box(94,34,57,31),0,-pulse*9,1);
        else{var board=new Box(307,40,61,40);list.Add(new(board,board,0,0,1));
             // The board stays drawn whole while its two halves split apart and scale in opposite
             // directions by up to 15 %.
             list.Add(new(board,new Box(board.X,board.MidY,board.W,board.H/2),0,-pulse*8,1+pulse*.15));
             list.Add(new(board,new Box(board.X,board.Y,board.W,board.H/2),0,pulse*8,1-pulse*.15));}
        return list;
    }
    if(Style==TeamStyle.Cloud){
        // The notes strip drops 9 units at the peak and squashes to 55 % of its height.
        if(notes)Piece(new Box(87,61,75,15),0,pulse*9,1-pulse*.45);
        else Piece(new Box(295,39,18,24),wobble,0,1);
        return list;
    }
    // Utility battle docks: notes slide down 7 units and the reminder shakes in place.
    if(notes)Piece(new Box(286,60,59,23),0,pulse*7,1); else Piece(new Box(119,62,34,28),wobble,0,1);
    return list;
}
/// <summary>
/// Scales height about the source's bottom edge and then shifts it, so the bottom lands at MaxY +
/// Dy. Example: source (87, 61, 75, 15), ScaleY 0.55, Dy 9 gives Y 76.75 and height 8.25, ending at
/// 85.
/// </summary>
public static Box PieceTarget(ToyPiece p) => new(p.Source.X+p.Dx,p.Source.MaxY*(1-p.ScaleY)+p.Source.Y*p.ScaleY+p.Dy,p.Source.W,p.Source.H*p.ScaleY);
    public static string WebAddress(string raw) { raw=raw.Trim(); if(raw.Length==0||raw.Contains(' '))return null; var value=raw.Contains("://")?raw:"https://"+raw; return System.Uri.TryCreate(value,System.UriKind.Absolute,out var uri)&&(uri.Scheme=="http"||uri.Scheme=="https")&&uri.Host.Length>0&&uri.UserInfo.Length==0?uri.AbsoluteUri:null; }
}
}
