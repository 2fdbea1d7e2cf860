/*
 * Maps figure shapes drawn in backing-image pixels into dock coordinates, finds which figure lies
 * under a point, and builds the touch animation transform for a figure. P runs every outline and
 * piece polygon through Point when the static tables load, Bounds turns a polygon into a box, and
 * the static Hit tests outlines in the fixed Order. Motion turns a figure's age into a decaying
 * oscillation and an Affine pivoted on its piece's box. Canvas re-expresses that transform with y
 * flipped about a height, and the age-aware Hit tests moving pieces before falling back to static
 * outlines.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CompanionDock
{
 public static class StarfallArt
 {
  public const string Key="anime-battle";public const string Plate="torronix-backing.png";
  const double Scale=0.26634382566585957;
  public static readonly Box Artwork=new Box(0,22,440,179.24939467312348),Picture=new Box(-2.929782082324455,-17.685230024213077,445.3268765133172,250.62953995157386);
  /// <summary>
  /// The dock's own canvas in design units: 440 wide at the scenic battle docks' 0.48 aspect.
  /// </summary>
  public static readonly System.Windows.Size Slot=new System.Windows.Size(DockDesign.Units,DockDesign.Units*0.48);
  /// <summary>
  /// Shifts x left by 11 and flips y about 792 before scaling by Scale, so a larger source y gives a
  /// smaller dock y; for example (11,792) maps to (0,22), the corner of the Artwork box.
  /// </summary>
  public static (double X,double Y) Point(double x,double y)=>((x-11)*Scale,22+(792-y)*Scale);
  static (double,double)[] P(params (double,double)[] xy)=>xy.Select(p=>Point(p.Item1,p.Item2)).ToArray();
  /// <summary>
  /// Builds an axis-aligned box from the smallest and largest coordinates; an empty list makes
  /// LINQ's Min throw.
  /// </summary>
  public static Box Bounds(IReadOnlyList<(double X,double Y)> points)
   {var minX=points.Min(p=>p.X);var minY=points.Min(p=>p.Y);return new Box(minX,minY,points.Max(p=>p.X)-minX,points.Max(p=>p.Y)-minY);}
  /// <summary>
  /// Sets hit-test priority: neighbouring outlines share edges, such as Reminder and Mailbox at
  /// source x 1169, so where outlines touch, the earlier entry wins.
  /// </summary>
  public static readonly DockRegion[] Order={DockRegion.ArcadeLeft,DockRegion.Boombox,DockRegion.Voice,DockRegion.Bag,DockRegion.Reminder,DockRegion.Mailbox,DockRegion.Clipboard};
  public static readonly IReadOnlyDictionary<DockRegion,(double X,double Y)[]> Outlines=new Dictionary<DockRegion,(double,double)[]>{
   {DockRegion.ArcadeLeft,P((148,567),(183,544),(193,480),(205,459),(211,441),(248,427),(280,443),(290,464),(317,477),(317,534),(299,567),(323,587),(310,645),(230,702),(167,650))},
   {DockRegion.Boombox,P((334,584),(352,552),(347,521),(366,494),(393,482),(405,467),(445,470),(465,499),(504,485),(537,500),(544,547),(554,578),(543,628),(470,747),(370,701),(334,639))},
   {DockRegion.Voice,P((537,585),(545,533),(578,525),(605,493),(616,488),(627,516),(641,511),(655,490),(668,491),(663,524),(689,541),(716,533),(731,558),(721,591),(733,623),(713,688),(625,755),(548,694))},
   {DockRegion.Bag,P((739,601),(775,580),(792,562),(784,534),(780,504),(792,478),(818,465),(849,465),(875,481),(897,512),(895,546),(876,564),(879,581),(914,580),(939,602),(935,669),(846,773),(757,697))},
   {DockRegion.Reminder,P((956,600),(993,574),(1011,561),(1012,542),(1007,526),(1009,509),(1024,495),(1043,493),(1053,500),(1080,491),(1104,486),(1115,490),(1110,501),(1124,501),(1135,518),(1141,540),(1126,566),(1132,581),(1161,600),(1169,653),(1093,747),(980,699))},
   {DockRegion.Mailbox,P((1169,595),(1201,575),(1197,536),(1205,510),(1222,491),(1248,483),(1280,488),(1285,452),(1305,449),(1322,454),(1316,475),(1292,479),(1291,489),(1308,504),(1312,559),(1311,577),(1337,594),(1337,649),(1273,730),(1181,687))},
   {DockRegion.Clipboard,P((1337,561),(1354,538),(1353,501),(1370,472),(1402,451),(1426,437),(1441,444),(1455,435),(1467,449),(1472,478),(1487,491),(1495,546),(1485,562),(1502,579),(1492,640),(1425,698),(1352,650))}
  };
  /// <summary>
  /// Holds tighter shapes of the figure artwork; Motion takes its pivot and height from their box,
  /// and the age-aware Hit moves them.
  /// </summary>
  public static readonly IReadOnlyDictionary<DockRegion,(double X,double Y)[]> Pieces=new Dictionary<DockRegion,(double,double)[]>{
   {DockRegion.ArcadeLeft,P((170,565),(189,542),(191,482),(206,463),(209,443),(244,427),(270,434),(286,455),(290,468),(312,478),(312,535),(292,563),(272,578),(205,579))},
   {DockRegion.Boombox,P((345,563),(345,524),(355,507),(371,503),(369,487),(382,474),(402,481),(405,464),(451,465),(459,489),(464,501),(492,502),(498,480),(516,476),(524,487),(522,503),(538,511),(543,565),(532,592),(490,610),(385,604),(348,584))},
   {DockRegion.Voice,P((541,579),(543,536),(553,526),(577,531),(600,522),(609,511),(611,493),(617,486),(626,492),(632,513),(645,511),(653,490),(663,487),(669,492),(663,515),(675,530),(691,540),(711,532),(724,541),(728,570),(719,599),(695,616),(643,629),(586,619),(558,602))},
   {DockRegion.Bag,P((788,599),(793,582),(808,576),(808,563),(793,552),(784,532),(780,510),(786,487),(800,473),(820,464),(848,464),(875,478),(892,498),(903,521),(898,547),(884,562),(862,570),(865,583),(885,591),(884,604),(850,615),(811,610))},
   {DockRegion.Reminder,P((1007,588),(1014,567),(1008,550),(1007,531),(1004,519),(1007,505),(1015,496),(1020,488),(1027,488),(1031,495),(1046,497),(1054,505),(1052,500),(1053,491),(1077,490),(1077,501),(1093,493),(1100,480),(1107,479),(1111,489),(1128,497),(1135,512),(1138,531),(1132,540),(1129,569),(1138,585),(1128,601),(1102,615),(1032,616))},
   {DockRegion.Mailbox,P((1194,586),(1197,533),(1204,508),(1223,491),(1247,481),(1279,485),(1286,449),(1294,447),(1323,452),(1316,476),(1295,480),(1294,490),(1308,505),(1314,539),(1313,588),(1286,604),(1225,606))},
   {DockRegion.Clipboard,P((1350,549),(1351,505),(1357,480),(1375,464),(1406,450),(1416,438),(1428,436),(1440,445),(1454,434),(1466,443),(1474,462),(1470,479),(1486,490),(1496,530),(1496,553),(1481,570),(1430,582),(1380,577))}
  };
  public static Box Frame(DockRegion kind)=>Bounds(Outlines[kind]);
  /// <summary>
  /// A toy's name as the dock names it, for reports.
  /// </summary>
  public static string Label(this DockRegion kind)=>DockDesign.ToyName(kind);
  /// <summary>
  /// The cast to nullable lets FirstOrDefault return null when no outline contains the point,
  /// rather than the enum's default member.
  /// </summary>
  public static DockRegion? Hit(double x,double y)=>Order.Cast<DockRegion?>().FirstOrDefault(k=>RevisedDock.Inside(Outlines[k.Value],x,y));
  /// <summary>
  /// Gives the animation length in the same units as age: 5 for Boombox, 2.2 for ArcadeLeft and 1.6
  /// for every other kind.
  /// </summary>
  public static double Duration(DockRegion kind)=>kind==DockRegion.Boombox?5:kind==DockRegion.ArcadeLeft?2.2:1.6;
  public static bool Moving(DockRegion kind,double age,bool reduced)=>!reduced&&age>=0&&age<Duration(kind);
  public static Affine Motion(DockRegion kind,double age,double strength,bool reduced)
  {
   // Reduced motion, a negative age or an age at or past Duration all yield Identity, as does a
   // kind with no piece.
   if(!Moving(kind,age,reduced)||!Pieces.ContainsKey(kind))return Affine.Identity;
   var piece=Bounds(Pieces[kind]);
   // The envelope is a quarter-sine rise over the first 0.12 of age, times a squared fall to zero
   // at Duration; for Bag at age 0.06, sin(π/4)≈0.707 times (1-0.06/1.6)²≈0.926 gives
   // envelope≈0.655.
   double envelope=Math.Sin(Math.Min(1,age/0.12)*Math.PI/2)*Math.Pow(Math.Max(0,1-age/Duration(kind)),2);
   // Oscillates at rate 36 for Reminder, 23 for ArcadeLeft and 13 otherwise, scaled by the
   // envelope so it starts and ends at zero.
   double swing=Math.Sin(age*(kind==DockRegion.Reminder?36:kind==DockRegion.ArcadeLeft?23:13))*envelope;
   // Strength is clamped to 0.3..1.5 and is used only for ArcadeLeft; a strength of 2 gives force=1.5,
   // so shear reaches at most 10.5.
   double force=Math.Min(1.5,Math.Max(0.3,strength));
   if(kind==DockRegion.ArcadeLeft){double shear=swing*7*force;return new Affine(1,0,shear/piece.H,1,-piece.Y*shear/piece.H,0);}
   // Every other kind is moved to the pivot (piece.MidX, piece.Y), transformed, and moved back at
   // the return, so its motion centres on the midpoint of the piece box's minimum-y edge.
   var transform=Affine.Identity.Translate(piece.MidX,piece.Y);
   // Clipboard's stretch follows envelope and so fades without reversing, Voice's Abs(swing) shift
   // only goes one way, Boombox scales both axes with swing, and Bag takes the default arm.
   transform=kind switch
   {
    DockRegion.Reminder=>transform.RotateDegrees(swing*5),
    DockRegion.Mailbox=>transform.RotateDegrees(swing*3.5),
    DockRegion.Clipboard=>transform.RotateDegrees(swing*3).Scale(1,1+envelope*0.035),
    DockRegion.Voice=>transform.Translate(0,Math.Abs(swing)*2).RotateDegrees(swing*3),
    DockRegion.Boombox=>transform.Scale(1+swing*0.025,1+swing*0.035),
    _=>transform.RotateDegrees(swing*2).Scale(1,1+envelope*0.025)
   };
   return transform.Translate(-piece.MidX,-piece.Y);
  }
  public static (double M11,double M12,double M21,double M22,double OffsetX,double OffsetY) Canvas(Affine t,double height)
  {
   // Flips y to height-y before applying t and flips the result back.
   Func<double,double,(double X,double Y)> flipped=(x,y)=>{var p=t.Apply(x,height-y);return (p.Item1,height-p.Item2);};
   // Mapping the origin and the two unit points gives the linear part as differences from the
   // origin and the translation as the origin's image.
   var origin=flipped(0,0);var unitX=flipped(1,0);var unitY=flipped(0,1);
   return (unitX.X-origin.X,unitX.Y-origin.Y,unitY.X-origin.X,unitY.Y-origin.Y,origin.X,origin.Y);
  }
  public static DockRegion? Hit(double x,double y,Func<DockRegion,double> age,double strength,bool reduced)
  {
   // Moving pieces are tried first, so a moving figure wins over any static outline, even one
   // earlier in Order.
   foreach(var kind in Order)
   {
    var t=Motion(kind,age(kind),strength,reduced);
    // Identity marks a figure that is not moving or has no piece, which also keeps the Pieces
    // lookup below from missing.
    if(t==Affine.Identity)continue;
    if(RevisedDock.Inside(Pieces[kind].Select(p=>t.Apply(p.X,p.Y)).ToArray(),x,y))return kind;
   }
   // When no moving piece contains the point, the static outlines decide.
   return Hit(x,y);
  }
 }
}
