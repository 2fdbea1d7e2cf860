/*
 * Holds the backdrop illustration's geometry in canvas pixels. Point converts native image
 * coordinates, and the fixed boxes and polygons are built from it once, when the type loads. Sway
 * shears the target polygon for a horizontal offset, and InFront hit-tests a canvas point against
 * the drums and the swayed target.
 */
namespace CompanionDock;

public static class JurassicArt
 {
     public const string Key = "dinosaur-battle";
     // Native image coordinates map to canvas pixels multiplied by Scale, from
     // a 107px origin with a 22px offset. y grows down in image space
     // and up on screen, hence the flip.
     const double Scale = 0.3323262839879154;
     /// <summary>
     /// For example, Point(165, 654) gives (58·Scale, 22 + 122·Scale), which is about (19.27, 62.54).
     /// </summary>
     public static (double X, double Y) Point(double x, double y) =>
         ((x - 107) * Scale, 22 + (776 - y) * Scale);
     /// <summary>
     /// Passes the image's bottom edge, y + h, which the flip turns into the box's smallest canvas
     /// y. Music thus starts at about (19.27, 62.54) with a size of about 94.71 × 49.18.
     /// </summary>
     public static Box Rect(double x, double y, double w, double h)
     { var (px, py) = Point(x, y + h); return new(px, py, w * Scale, h * Scale); }
     static (double X, double Y)[] P(params (double X, double Y)[] xy) =>
         [.. xy.Select(p => Point(p.X, p.Y))];
     // The target shears with the sway between native y 640 and 500,
     // clamped to ±7; the drums do not move.
     public static Affine Sway(double offsetX)
     {
         double top = Point(1365, 640).Y, bottom = Point(1365, 500).Y;
         double ox = Math.Clamp(offsetX, -7, 7);
         // The two rows sit about 46.53 canvas units apart (140·Scale), so at the ±7 clamp the shear
         // factor is about 0.15. A zero offset returns Identity directly.
         return ox == 0 ? Affine.Identity
             : new(1, 0, ox / (bottom - top), 1, -top * ox / (bottom - top), 0);
     }
     public static bool InFront(double x, double y, double offsetX)
     {
         var t = Sway(offsetX);
         // Drum vertices are tested as stored, while target vertices go through the same shear
         // first, so the test follows the swayed outline.
         return RevisedDock.Inside(Drums, x, y) || RevisedDock.Inside(
             [.. Target.Select(p => t.Apply(p.X, p.Y))], x, y);
     }
     public static readonly Box Music = Rect(165, 506, 285, 148);
     public static readonly Box Striking = Rect(1300, 440, 122, 200);
     public static readonly Box Clipboard = Rect(1080, 245, 260, 177);
     public static readonly Box Reminder = Rect(205, 230, 230, 177);
     public static readonly Box Artwork = new(0, 22, 440, 181.45015105740183);
     public static readonly Box Picture = new(-35.55891238670695, -60.41691842900302, 510.4531722054381, 340.3021148036254);
     // The foreground drums, measured in native image coordinates.
     public static readonly (double X, double Y)[] Drums =
         P((174, 531), (187, 517), (216, 513), (242, 516), (260, 538),
           (294, 545), (315, 560), (332, 565), (355, 560), (378, 571),
           (405, 575), (431, 586), (438, 609), (431, 638), (405, 647),
           (371, 639), (344, 637), (319, 632), (288, 624), (259, 614),
           (231, 610), (199, 599), (184, 577));
     // The target's outline; Sway shears this polygon.
     public static readonly (double X, double Y)[] Target =
         P((1306, 477), (1317, 455), (1338, 442), (1361, 444), (1385, 458),
           (1401, 482), (1413, 512), (1414, 539), (1401, 562), (1384, 573),
           (1382, 588), (1390, 601), (1389, 613), (1404, 621), (1406, 635),
           (1390, 645), (1344, 645), (1326, 635), (1329, 621), (1345, 614),
           (1340, 597), (1344, 578), (1327, 561), (1311, 539), (1302, 509));
 }
