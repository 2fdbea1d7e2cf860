/*
 * Runs the companion self-check and writes the review sheets as PNG files. CompanionTour makes a
 * series of checks through the check delegate, each with a description, a pass condition and a
 * detail string. It reads the catalog first, then turns on every companion and tests the live
 * windows. It plays one double-click per pack and sends a capture of each to save, then draws the
 * companion sheet. It finishes by turning on only Astra. CompanionSheet, ToySheet and IconSheet
 * share one method: draw into a DrawingVisual, render it to a RenderTargetBitmap, encode that as
 * PNG, and return a pass flag with an out detail.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace CompanionDock;

internal static partial class SelfTest
{
    /// <summary>
    /// A walk through the companion system: every pose resolves, nothing stacks on the dock,
    /// and a double click plays in front of its owner rather than on a button faraway.
    /// </summary>
    private static async Task CompanionTour(App app, string output, Checker check,
        Action<string, Window[]> save)
    {
        // The crew holds only the non-robot characters; the pose and double-click checks below
        // cover just these, while the roster checks count every character.
        var crew = Characters.All.Where(c => !c.Robot).ToList();
        // Passes only when every character has a profile with its name, the profile list holds
        // exactly 55 entries, and the pack names come in exactly this order.
        check("Settings lists all 55 companions: the Bolt Brigade, Wildwood Wardens, " +
              "Prism Prowlers, Toy Box Renegades, Phantom Plunder, Starfall Heroes, " +
              "Sugar Rush Rebels, Haunted Harvest, Jurassic Rascals, Culinary Crimes and " +
              "Sea Misfits crews",
            Characters.All.All(c => app.State.Companions.Any(p => p.Name == c.Name)) &&
            app.State.Companions.Count == 55 &&
            Characters.Packs.SequenceEqual(new[]
            {
                "Bolt Brigade", "Wildwood Wardens", "Prism Prowlers", "Toy Box Renegades",
                "Phantom Plunder", "Starfall Heroes", "Sugar Rush Rebels", "Haunted Harvest",
                "Jurassic Rascals", "Culinary Crimes", "Sea Misfits"
            }), string.Join(", ", app.State.Companions.Select(p => p.Name)));

        // Indexes profiles by name so each crew member's profile is found directly; a repeated
        // name keeps the last profile.
        var profiles = new Dictionary<string, Profile>();
        foreach (var p in app.State.Companions) profiles[p.Name] = p;
        var missing = new List<string>();
        foreach (var c in crew)
        {
            var p = profiles[c.Name];
            foreach (var art in new[] { "neutral-right", "neutral-left", "flight-right",
                "flight-left", "fainted" })
                if (!Catalog.HasPose(p, art)) missing.Add(c.Name + " " + art);
            // DoubleClick is matched as a pair of frames and action images. A result that does not
            // match, or one without exactly 5 frames and 3 action images, counts as missing.
            var d = Catalog.DoubleClick(p, 150);
            if (d is not (var frames, var action) || frames is not { Length: 5 } ||
                action is not { Length: 3 })
                missing.Add(c.Name + " double-click");
        }
        // Needs both an empty missing list and exactly 50 crew members, so a shrunken roster
        // cannot pass just because nothing is missing.
        check("each of the 50 has its standing, drag and sleeping poses and a full " +
              "double-click set",
            missing.Count == 0 && crew.Count == 50,
            string.Join("; ", missing));

        // The kind test groups as one pattern before the &&. Counted are members of these four
        // kinds whose left and right standing paths resolve to their own idle-left and idle-right
        // files.
        var pointed = crew.Count(c => c.Kind is CharacterKind.Toybox or CharacterKind.Ghost
            or CharacterKind.Anime or CharacterKind.Dinosaur &&
            Catalog.CharacterPath(profiles[c.Name], "neutral-left").EndsWith("idle-left.png", StringComparison.Ordinal) &&
            Catalog.CharacterPath(profiles[c.Name], "neutral-right").EndsWith("idle-right.png", StringComparison.Ordinal));
        check("Toy Box Renegades, Ghost Pirates, the Anime crew and the dinosaurs face left " +
              "and right with their own authored poses, never mirrored",
            pointed == 20, $"{pointed} of 20");

        // Jewel Beasts are re-framed as on the Mac: their art fills 90% of the window and
        // stands at 95% down, centred
        var jewelBodies = crew.Where(c => c.Kind == CharacterKind.Jewel)
            .Select(c => Catalog.Body(profiles[c.Name], "neutral-right")).ToList();
        // Body values are fractions of the window, each within 0.01: bottom at 0.95, horizontal
        // centre at 0.5, and the larger of width and height at 0.9. A body 0.9 wide and 0.6 tall
        // passes on its width.
        check("Jewel Beasts are re-framed as on the Mac: filling 90% of the window, " +
              "feet 5% above its bottom",
            jewelBodies.All(b => Math.Abs(b.MaxY - 0.95) < 0.01 &&
                              Math.Abs(Math.Max(b.W, b.H) - 0.9) < 0.01 && Math.Abs(b.MidX - 0.5) < 0.01),
            string.Join(" ", jewelBodies.Select(b => $"{b.W:F2}x{b.H:F2}")));

        // Every profile is enabled before the rebuild so all companions exist at once; the pause
        // gives their windows time to show before visibility is read.
        foreach (var p in app.State.Companions) p.Enabled = true;
        app.RebuildCompanions();
        await Pause(2.5);
        var shown = app.Companions.Where(c => c.IsVisible).ToList();

        // Lists non-robot companions whose live body rectangle fails the bounds in this condition;
        // any entry fails the check below.
        var odd = shown.Where(c => !Characters.Find(c.Profile.Name).Robot &&
            (c.Body.W < 0.15 || c.Body.H < 0.2 ||
             c.Body.MaxY > 1.01)).Select(c => c.Profile.Name).ToList();
        check("all 55 companions show on the desktop together",
            shown.Count == 55 && odd.Count == 0,
            $"{shown.Count} shown; odd bodies: {string.Join(", ", odd)}");

        // GuiObjects reports the process's GDI and USER object counts, read while all companions
        // are showing; each must stay under 2000.
        var (gdi, user) = Native.GuiObjects();
        check("55 companions stay within GDI and USER object limits", gdi < 2000 &&
            user < 2000, $"GDI {gdi}, USER {user}");

        // Faces each non-robot companion with 1 and "flight", expecting the flight-right pose. It
        // then faces it back to neutral, because the check below also needs every shown companion,
        // robots included, in neutral-right.
        var moved = new List<string>();
        foreach (var w in shown.Where(w => !Characters.Find(w.Profile.Name).Robot))
        {
            w.Face(1, "flight");
            if (w.CurrentPose != "flight-right") moved.Add(w.Profile.Name);
            w.Face(1, "neutral");   // stand on our own feet again
        }
        check("dragging shows each one's travel pose, and it stands again after",
            moved.Count == 0 && shown.All(w => w.CurrentPose == "neutral-right"),
            string.Join(", ", moved));

        var area = SystemParameters.WorkArea;
        var played = new List<string>();
        // Ten kinds are tried, and the check below needs all ten to play. First throws if no shown
        // companion has one of these kinds.
        foreach (var kind in new[] { CharacterKind.Guardian, CharacterKind.Jewel,
            CharacterKind.Toybox, CharacterKind.Ghost, CharacterKind.Anime,
            CharacterKind.Candy, CharacterKind.Haunted, CharacterKind.Dinosaur,
            CharacterKind.Culinary, CharacterKind.Sea })
        {
            // Tests the first shown companion of each kind as the owner of the move.
            var owner = shown.First(w => Characters.Find(w.Profile.Name).Kind == kind);
            var dpi = VisualTreeHelper.GetDpi(owner);
            // The work-area centre is in device-independent units; scaling by the owner's DPI
            // gives pixels. With a work area at 0 and 1920 wide at scale 1.5, cx is 960 × 1.5 =
            // 1440.
            int cx = (int)((area.Left + area.Width / 2) * dpi.DpiScaleX);
            int cy = (int)((area.Top + area.Height / 2) * dpi.DpiScaleY);
            var ability = new AbilityWindow(owner, cx, cy);
            ability.Show();
            // Samples mid-move: the ability window must be visible and the owner fully transparent
            // at this moment.
            await Pause(0.45);
            // While the move plays the companion has stepped out of its own window
            bool live = ability.IsVisible && owner.Opacity == 0;
            if (live) played.Add(owner.Profile.Name);
            // The capture is taken while the move is still playing, between the two pauses.
            save("14-double-click-" + kind.ToString().ToLowerInvariant(), [ability]);
            await Pause(0.5);
            // After the second pause, a window still open or an owner not back at opacity 1
            // removes the name again, so a move counts only if it both plays and ends.
            if (ability.IsVisible || owner.Opacity != 1) played.Remove(owner.Profile.Name);
        }
        check("a double-click plays each pack's move at the click: the companion steps out, " +
              "strikes, and comes back",
            played.Count == 10, string.Join(", ", played));

        // One sheet with every new companion: both standing views, the travelling pose, the
        // sleeping pose, and the double-click swing.
        check("every new companion on one sheet for review: standing both ways, " +
              "travelling, sleeping, and its double-click",
            CompanionSheet(app, Path.Combine(output, "14-companion-sheet.png"), out var sheet), sheet);

        // Enables only Astra, so the tour leaves the dock with that single companion.
        foreach (var p in app.State.Companions) p.Enabled = p.Name == "Astra";
        app.RebuildCompanions();
        await Pause(1);
        check("turning them off again leaves only Astra", app.Companions.Count == 1 &&
            app.Companions[0].Profile.Name == "Astra", "");
    }

    /// <summary>Every new companion standing both ways, flying, sleeping, and its swing.</summary>
    private static bool CompanionSheet(App app, string path, out string detail)
    {
        var crew = Characters.All.Where(c => !c.Robot).ToList();
        const int size = 120;
        // Column count sets both the bitmap width and the pass target, so it must match the four
        // poses plus five frames plus two action images.
        int columns = 11;   // right, left, flying, asleep, five click frames, two strike frames
        int frames = 0;
        var visual = new DrawingVisual();
        using (var d = visual.RenderOpen())
        {
            d.DrawRectangle(new SolidColorBrush(Color.FromRgb(236, 236, 240)), null,
                new(0, 0, columns * size, crew.Count * size));
            for (int row = 0; row < crew.Count; row++)
            {
                var info = crew[row];
                var p = app.State.Companions.First(x => x.Name == info.Name);
                var poses = new List<ImageSource>
                {
                    Catalog.Pose(p, "neutral-right", size).Item1,
                    Catalog.Pose(p, "neutral-left", size).Item1,
                    Catalog.Pose(p, "flight-right", size).Item1,
                    Catalog.Pose(p, "fainted", size).Item1,
                };
                // Adds action images 1 and 2 only; action image 0 is left off the sheet. A
                // companion without a double-click set keeps just its four poses, and the row
                // comes up short.
                if (Catalog.DoubleClick(p, size) is (var clickFrames, var actionImages))
                {
                    poses.AddRange(clickFrames);
                    poses.AddRange([actionImages[1], actionImages[2]]);
                }
                // A null pose leaves its cell empty and is not counted, so it fails the total
                // below.
                for (int col = 0; col < poses.Count && col < columns; col++)
                {
                    var pose = poses[col];
                    if (pose is null) continue;
                    // The tile is inset 4 at each side, with 16 on top for the name line and 4
                    // below.
                    var tile = new Rect(col * size + 4, row * size + 16, size - 8, size - 20);
                    // The body rectangle is mapped from window fractions onto the tile, then drawn
                    // before the image so the art lies over it.
                    if (col == 0)   // the resting pose and the body rectangle fixed for it
                    {
                        var b = Catalog.Body(p, "neutral-right");
                        d.DrawRectangle(null, new Pen(Brushes.Tomato, 1),
                            new(tile.X + b.X * tile.Width, tile.Y + b.Y * tile.Height,
                                b.W * tile.Width, b.H * tile.Height));
                    }
                    d.DrawImage(pose, tile);
                    frames++;
                }
                d.DrawText(new FormattedText(info.Name + " · " + info.Pack,
                    System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                    new Typeface("Segoe UI"), 11, Brushes.DimGray, 1), new Point(4, row * size + 2));
            }
        }
        // At 96 DPI pixels equal drawing units, so 50 rows make a 1320 × 6000 image.
        var bmp = new RenderTargetBitmap(columns * size, crew.Count * size, 96, 96, PixelFormats.Pbgra32);
        bmp.Render(visual);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bmp));
        using (var stream = File.Create(path)) encoder.Save(stream);
        detail = $"{frames} images for {crew.Count} companions";
        // Passes only if every cell got an image: 50 companions × 11 columns = 550.
        return frames == crew.Count * columns;
    }

    /// <summary>
    /// One still of every toy accent and toy effect at several progresses, on a dark and on a
    /// light backdrop, so the end of an effect can be judged at a size the screen would show it.
    /// </summary>
    private static bool ToySheet(string path, out string detail)
    {
        var accents = new (string name, DockRegion region)[]
        {
            ("Music", DockRegion.Boombox), ("Game", DockRegion.ArcadeLeft),
            ("Alarm", DockRegion.Reminder), ("Phone", DockRegion.Voice)
        };
        var effects = new (string name, ToyFx fx, double power)[]
        {
            ("Drawer", ToyFx.Drawer, 1), ("Hit", ToyFx.Strike, 1), ("Big hit", ToyFx.Strike, 2.2)
        };
        // The same six fractions are used for every row: accents map them onto 3 seconds, and
        // effects onto each effect's own duration.
        double[] progresses = [0.03, 0.12, 0.25, 0.45, 0.65, 0.85];
        const double cell = 230, scale = 1.15;
        var particles = new List<int>();
        var visual = new DrawingVisual();
        using (var d = visual.RenderOpen())
        {
            // Side 0 draws on the dark backdrop and side 1 on the light one. Each half is six
            // cells wide, offset by left.
            for (int side = 0; side < 2; side++)
            {
                double left = side * progresses.Length * cell;
                d.DrawRectangle(new SolidColorBrush(side == 0 ? Color.FromRgb(24, 24, 28) :
                    Color.FromRgb(236, 236, 240)), null,
                    new(left, 0, progresses.Length * cell, (effects.Length + accents.Length) * cell));
                for (int row = 0; row < accents.Length; row++)
                {
                    for (int col = 0; col < progresses.Length; col++)
                    {
                        var (name, region) = accents[row];
                        double t = progresses[col] * 3;
                        // The anchor sits 70 above the cell bottom and is marked with a small grey
                        // dot. The mapping below flips y, so positive accent y draws upward from
                        // it.
                        var anchor = new Point(left + col * cell + cell / 2, row * cell + cell - 70);
                        d.DrawEllipse(Brushes.Gray, null, anchor, 2, 2);
                        int count = ToyAccentPaint.Draw(d, visual, ToyAccents.Items(region, 0, 0, t, false),
                            (x, y) => new Point(anchor.X + x * scale, anchor.Y - y * scale), scale);
                        // Particle counts are kept only from the dark side, so each frame counts
                        // once: 4 accent and 3 effect rows × 6 columns = 42 entries.
                        if (side == 0) particles.Add(count);
                        d.DrawText(new FormattedText($"{name} {t:F2}s",
                            System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                            new Typeface("Segoe UI"), 11, Brushes.Gray, 1),
                            new Point(left + col * cell + 6, row * cell + 4));
                    }
                }
                for (int row = 0; row < effects.Length; row++)
                {
                    for (int col = 0; col < progresses.Length; col++)
                    {
                        var (name, fx, power) = effects[row];
                        double t = progresses[col] * ToyEffects.Duration(fx);
                        var at = new Point(left + col * cell + cell / 2,
                            (row + accents.Length) * cell + cell - (fx == ToyFx.Strike ? 95 : 60));
                        d.DrawEllipse(Brushes.Gray, null, at, 2, 2);
                        int count = ToyPaint.Draw(d, ToyEffects.Front(fx, t, 7, power, false), at, scale, 0);
                        if (side == 0) particles.Add(count);
                        d.DrawText(new FormattedText($"{name} {t:F2}s",
                            System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                            new Typeface("Segoe UI"), 11, Brushes.Gray, 1),
                            new Point(left + col * cell + 6, (row + accents.Length) * cell + 4));
                    }
                }
            }
        }
        // Twelve cells across and seven rows down give 2760 × 1610 pixels at 96 DPI.
        var bmp = new RenderTargetBitmap((int)(progresses.Length * cell * 2),
            (int)((effects.Length + accents.Length) * cell), 96, 96, PixelFormats.Pbgra32);
        bmp.Render(visual);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bmp));
        using (var stream = File.Create(path)) encoder.Save(stream);
        detail = $"{particles.Sum()} particles over {particles.Count} frames, busiest {particles.Max()}";
        // Passes when every sampled frame drew at least one particle; the detail reports the total
        // and the busiest frame.
        return particles.All(n => n > 0);
    }

    /// <summary>
    /// Every brand icon and fallback symbol of the launcher on one sheet at twice the scale,
    /// with any that fails to draw shown as a red square.
    /// </summary>
    private static bool IconSheet(string path, out string detail)
    {
        // The extension test is ordinal, so it is case-sensitive. A name present as both SVG and
        // PNG collapses to one entry, and names sort in ordinal order.
        var icons = Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "Assets",
            "Resources", "Icons")).Where(f => f.EndsWith(".svg", StringComparison.Ordinal) ||
            f.EndsWith(".png", StringComparison.Ordinal)).Select(Path.GetFileNameWithoutExtension)
            .Distinct().OrderBy(r => r, StringComparer.Ordinal).ToList();
        // Colours are packed as 0xRRGGBB and split by shifting, with the byte cast keeping the low
        // eight bits: 0x3366CC gives 0x33, 0x66 and 0xCC. Names without an entry use the Label
        // colour. The nine symbols follow, their names marked with a leading "◦".
        var samples = icons.Select(r => (name: r, img: LauncherArt.Brand(r,
            LauncherIcons.Colors.TryGetValue(r, out var rgb) ? Color.FromRgb((byte)(rgb >> 16),
            (byte)(rgb >> 8), (byte)rgb) : LauncherArt.Label))).Concat(new (string name, BitmapSource? img)[]
        {
            ("◦globe", LauncherArt.Symbol("globe", LauncherArt.Label)),
            ("◦folder", LauncherArt.Symbol("folder", LauncherArt.Label)),
            ("◦photo", LauncherArt.Symbol("photo", LauncherArt.Label)),
            ("◦app", LauncherArt.Symbol("app", LauncherArt.Label)),
            ("◦circle", LauncherArt.Symbol("circle", LauncherArt.Label)),
            ("◦sparkles", LauncherArt.Symbol("sparkles", LauncherArt.Label)),
            ("◦computer", LauncherArt.Symbol("computer", LauncherArt.Label)),
            ("◦letter-m", LauncherArt.Symbol("letter-m", LauncherArt.Label)),
            ("◦plus", LauncherArt.Symbol("plus", LauncherArt.Label)),
        }).ToList();
        // Rows round up: 70 samples at 10 per row give (70 + 9) / 10 = 7 rows of 84-unit cells.
        int perRow = 10, rows = (samples.Count + perRow - 1) / perRow, size = 84;
        var visual = new DrawingVisual();
        using (var d = visual.RenderOpen())
        {
            d.DrawRectangle(new SolidColorBrush(LauncherWindow.Card), null,
                new(0, 0, perRow * size, rows * size));
            var plain = new Typeface("Segoe UI");
            for (int i = 0; i < samples.Count; i++)
            {
                var (name, img) = samples[i];
                double x = (i % perRow) * size, y = (i / perRow) * size;
                // The 40-unit image is centred in the 84-unit cell (22 + 40 + 22). A null image
                // becomes a red square, so a failure stays visible on the sheet.
                if (img is not null)
                    d.DrawImage(img, new Rect(x + 22, y + 8, 40, 40));
                else
                    d.DrawRectangle(Brushes.Red, null, new Rect(x + 22, y + 8, 40, 40));
                d.DrawText(new FormattedText(name, System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                    plain, 10, Brushes.White, 1) { MaxTextWidth = size - 4, TextAlignment = TextAlignment.Center,
                    MaxLineCount = 2, Trimming = TextTrimming.CharacterEllipsis }, new Point(x + 2, y + 52));
            }
        }
        // Twice the pixel size at 192 DPI renders the same layout at double resolution.
        var bmp = new RenderTargetBitmap(perRow * size * 2, rows * size * 2, 192, 192, PixelFormats.Pbgra32);
        bmp.Render(visual);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bmp));
        using (var stream = File.Create(path)) encoder.Save(stream);
        // Missing names cover symbols as well as brand icons, though the detail always reports 9
        // symbols.
        var missing = samples.Where(c => c.img is null).Select(c => c.name).ToList();
        detail = $"{icons.Count} brand icons, 9 symbols" + (missing.Count > 0 ?
            "; missing " + string.Join(", ", missing) : "");
        // Passes only with no null images and exactly 61 icon names found on disk.
        return missing.Count == 0 && icons.Count == 61;
    }
}
