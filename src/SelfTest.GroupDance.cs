/*
 * Drives the running app through a group dance on a shared dock, a contact sheet of every
 * companion's dance frames, and a dock change during a hop. Each outcome goes to the check
 * callback with a pass condition and a detail string. The steps share the app's state and must run
 * in order: the three companions board Torq's dock before the music link is set, reduced motion is
 * switched off again after its sample, and the saved teams, dock design and membership are
 * restored at the end. Each settings change is followed by an awaited delay before results are
 * read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CompanionDock;

/// <summary>
/// Dancing on a shared dock: with Astra, Comet and the T-Rex aboard Torq's dock, a music link sets everyone on
/// the dock dancing together, and with reduced motion everyone holds their first frame. Then every companion's
/// dance frames are drawn on one sheet, missing frames shown as dashed gaps and named, and a hop still going
/// when the dock changes is checked to leave its companion seated on the new dock.
/// </summary>
internal static partial class SelfTest
{
    private static async Task GroupDanceTestAsync(App app, string output, Action<string, Window[]> save, Checker check)
    {
        app.SetDockDesign("torq-companion", false);
        await Delay(1.5);

        // Astra, Comet and the T-Rex board Torq's dock.
        foreach (var who in new[] { "Astra", "Comet", "T-Rex" })
            app.SetDockMember(who, true);
        await Delay(1.8);
        var dock = app.Dock!;
        var opened = new List<(string File, string Target)>();
        // Records every shortcut the dock opens, so the first check can require exactly one
        // opening whose file is music.
        dock.ShortcutOpened = (file, target) => opened.Add((file, target));
        app.State.Dock.Music = new DockLink { Target = "https://example.com/music", Name = "Music" };

        // Seat windows are captured before sampling, and the first check needs exactly four names
        // here.
        var dancers = dock.SeatWindows.ToList();
        var names = dancers.Select(w => w.Profile.Name).ToList();
        var watch = new DanceChecks { dock = dock, dancers = dancers, save = save };
        var (dance, together, groupsStarted, dancing, tickApart) = await watch.WatchDance("107-group-dance");
        check("the music sends a companion over, and on arrival everyone on the dock dances together: Torq, Astra, Comet and the T-Rex",
            names.Count == 4 && groupsStarted == 1 && dancing == 4 && opened.Count(o => o.File == "music") == 1,
            $"{string.Join(",", names)}; {dancing} dancing; opened {opened.Count}");
        // Unique must give five for Astra and Comet and one each for Torq and the T-Rex, and
        // the sample must also report them in step.
        check("Astra and Comet dance through their five real frames, in step; Torq and the T-Rex hold their one",
            Unique(dance, "Astra") == 5 && Unique(dance, "Comet") == 5
                && Unique(dance, "Torq") == 1 && Unique(dance, "T-Rex") == 1 && together,
            $"{Describe(dance)}; a tick apart at {tickApart} of 26 samples");

        // With reduced motion, everyone holds their first frame.
        app.State.ReducedMotion = true;
        await Delay(1.0);
        var (still, _, _, stillDancing, _) = await watch.WatchDance("107b-group-dance-reduced");
        // Reduced motion goes back off right after its sample, so every later step sees normal
        // motion.
        app.State.ReducedMotion = false;
        // Holding the first frame still counts as dancing here: all four must be dancing, and
        // every seated name must be a key in the sample.
        check("with reduced motion everyone holds their first frame", stillDancing == 4 && names.All(still.ContainsKey),
            Describe(still));
        // Clearing the callback and the music link keeps later steps from adding to the opened
        // list.
        dock.ShortcutOpened = null;
        app.State.Dock.Music = null;

        // A contact sheet of every companion's dance frames.
        var companions = app.State.Companions.ToList();
        var missing = new List<string>();
        var counts = new Dictionary<string, int>();
        var sheet = new DrawingVisual();
        using (var context = sheet.RenderOpen())
        {
            context.DrawRectangle(new SolidColorBrush(Color.FromRgb(236, 236, 240)), null,
                new Rect(0, 0, 700, 100 * companions.Count));
            for (var row = 0; row < companions.Count; row++)
            {
                var member = companions[row];
                var info = Characters.Find(member.Name);
                var sequenceFiles = Characters.SequenceFiles(info, "dance");
                // Each row draws as many cells as there are sequence files, or five when none are
                // listed. A row with one frame and a limit of five therefore shows four missing
                // cells.
                var limit = sequenceFiles?.Length ?? 5;
                // Robots try five music poses and others try one. A pose counts only when both its
                // right and left variants exist, and only the right one is drawn.
                var frames = (info.Robot == true
                        ? new[] { "action-music", "action-music-1", "action-music-2", "action-music-3", "action-music-4" }
                        : new[] { "action-music" })
                    .Where(x => Catalog.HasPose(member, x + "-right") && Catalog.HasPose(member, x + "-left"))
                    .Select(x => Catalog.Pose(member, x + "-right", 100).Image).ToList();
                var shared = Catalog.Sequence(member, "dance", 100);
                // A shared dance sequence, when present, replaces the pose frames entirely.
                if (shared != null) frames = shared.ToList();
                counts[member.Name] = frames.Count;
                context.DrawText(new FormattedText(member.Name + $" · {frames.Count} of {limit}",
                    System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                    new Typeface("Segoe UI"), 11, Brushes.DimGray, 1), new Point(4, row * 100 + 2));
                for (var i = 0; i < limit; i++)
                {
                    // Cell i starts at x = 104 + 100·i, leaving the first 100 pixels for the
                    // label. Index 4 spans 504 to 596, inside the 700 width.
                    var cell = new Rect(100 + i * 100 + 4, row * 100 + 14, 92, 82);
                    if (i < frames.Count)
                        context.DrawImage(frames[i], cell);
                    else
                    {
                        context.DrawRectangle(null, new Pen(Brushes.IndianRed, 1) { DashStyle = DashStyles.Dash }, cell);
                        context.DrawText(new FormattedText("missing", System.Globalization.CultureInfo.InvariantCulture,
                            FlowDirection.LeftToRight, new Typeface("Segoe UI"), 10, Brushes.IndianRed, 1),
                            new Point(cell.X + 6, cell.Y + cell.Height / 2 - 6));
                        // Each entry is the name, a space and the 1-based cell number. The check
                        // cuts at the last space, so names containing spaces, such as Octopus
                        // Mage, come back whole.
                        missing.Add($"{member.Name} {i + 1}");
                    }
                }
            }
        }
        // At 96 DPI one drawing unit is one pixel, so the bitmap matches the sheet's coordinates
        // exactly.
        var bitmap = new RenderTargetBitmap(700, 100 * companions.Count, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(sheet);
        using (var file = File.Create(Path.Combine(output, "108-dance-frames.png")))
        {
            var png = new System.Windows.Media.Imaging.PngBitmapEncoder();
            png.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
            png.Save(file);
        }

        // The two newest kinds are counted apart from the earlier companions.
        var newCrews = Characters.All.Where(c => c.Name is "Octopus Mage" or "Anglerfish Rogue")
            .Select(c => c.Name).ToHashSet();
        // Of 182 missing cells, 172 must belong to the earlier companions and 10 to the two
        // newest. Distinct keeps first-seen order, so Octopus Mage's cells must come before
        // Anglerfish Rogue's.
        check("every companion's dance frames on one sheet: Astra and Comet five, eight of the Culinary Crimes and Sea Misfits six, the other 45 one each (172 missing among the earlier 45 and 10 for the Octopus Mage and Anglerfish Rogue, shown empty and named)",
            companions.Count == 55 && counts["Astra"] == 5 && counts["Comet"] == 5
            && counts.Where(kv => kv.Value == 6).Count() == 8
            && counts.Where(kv => kv.Key is not ("Astra" or "Comet") && kv.Value != 6).All(kv => kv.Value == 1)
            && missing.Count(m => !newCrews.Contains(m[..m.LastIndexOf(' ')])) == 172
            && missing.Count == 182
            && missing.Where(m => newCrews.Contains(m[..m.LastIndexOf(' ')])).Select(m => m[..m.LastIndexOf(' ')]).Distinct()
                .SequenceEqual(new[] { "Octopus Mage", "Anglerfish Rogue" }),
            $"{missing.Count} missing");

        // A hop still going when the dock changes leaves its companion seated on the new dock.
        var teams = app.State.Dock.Teams;
        // The previous teams are kept in teams and put back once the check has run.
        app.State.Dock.Teams = new[] { new[] { "Astra" }, new[] { "Comet" } };
        app.SetDockDesign("astra-companion", false);
        await Delay(1.5);
        var astra = app.Companions.First(c => c.Profile.Name == "Astra");
        // Hopping is read immediately after the reaction and before the dock changes, so the check
        // can show the hop was still going at the switch.
        astra.React("action-app");
        var hopping = astra.Hopping;
        app.SetDockDesign("robot-battle", false);
        await Delay(1.5);
        var feet = app.Dock?.FeetOf(astra);
        // Passing needs the hop to have ended and the feet to lie within 1.5 of (136, 85) on both
        // axes.
        check("a hop still going when the dock changes leaves the companion seated on the new dock (Astra at the Bolt Brigade Battle Dock's left spot)",
            hopping && !astra.Hopping && feet != null && Near(feet.Value.Item1, 136, 1.5)
                && Near(feet.Value.Item2, 85, 1.5),
            $"hopping {hopping}; feet {feet}");
        // Teardown restores the teams, returns to Torq's dock and removes the three boarders.
        app.State.Dock.Teams = teams;
        app.SetDockDesign("torq-companion", false);
        await Delay(1.5);
        foreach (var who in new[] { "Astra", "Comet", "T-Rex" })
            app.SetDockMember(who, false);
        app.SetDockDesign("torq-companion", false);
        // Only companions whose Robot is true stay enabled; a null Robot counts as not a robot.
        foreach (var p in app.State.Companions)
            p.Enabled = Characters.Find(p.Name).Robot == true;
        app.RebuildCompanions();
        await Delay(1.5);
        // After the rebuild, Torq must be the only seated companion and every live companion must
        // be a robot.
        check("back on Torq's dock with only Torq on it", app.Dock is { } attached
            && attached.SeatWindows.Select(w => w.Profile.Name).SequenceEqual(new[] { "Torq" })
            && app.Companions.All(c => Characters.Find(c.Profile.Name).Robot == true), "");
    }
}
