/*
 * The --self-test entry. Runs every tour built into this program, or only the one named, records
 * each check the tours report, saves the pictures they ask for as PNG files in the output folder,
 * writes results.json there and quits with exit code 1 when any check failed.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CompanionDock;

internal static partial class SelfTest
{
    public static async Task Run(App app, string output, string? only)
    {
        Directory.CreateDirectory(output);
        var results = new List<object>();
        int failed = 0;
        Checker check = (name, ok, detail) =>
        {
            results.Add(new { name, ok, detail });
            if (!ok) failed++;
        };
        // A second and later window of one picture get -1, -2 ... after the name.
        Action<string, Window[]> save = (name, windows) =>
        {
            for (int i = 0; i < windows.Length; i++)
                SaveWindow(windows[i], Path.Combine(output, name + (i > 0 ? "-" + i : "") + ".png"));
        };
        var tours = new (string Name, Func<Task> Tour)[]
        {
            ("companion", () => CompanionTour(app, output, check, save)),
            ("dinosaur", () => DinosaurTour(app, output, check, save)),
            ("crew", () => CrewTour(app, output, check, save)),
            ("visit", () => VisitTour(app, output, check, save)),
            ("settings", () => SettingsTour(app, output, check)),
            ("compact-launcher", () => CompactLauncherTour(app, output, check, save)),
            ("pose-size", () => PoseSizeTour(app, output, check)),
            ("jurassic", () => JurassicTour(app, check, save)),
            ("toy-repair", () => { ToyRepairTour(output, check); return Task.CompletedTask; }),
            ("starfall", () => StarfallTour(app, check, save)),
            ("candy-foreground", () => CandyForegroundTour(app, check, save)),
            ("rebound", () => ReboundTour(app, check)),
            ("blink", () => BlinkTour(app, output, check, save)),
            ("dock-switch", () => DockSwitchTour(app, check, save)),
            ("sizes", () => SizesTour(app, check, save)),
            ("keyboard", () => KeyboardTour(app, check, save)),
            ("profiles", () => ProfilesTour(app, output, check, save)),
            ("file-drop", () => FileDropTour(app, output, check, save)),
            ("cat", () => CatTour(app, output, check, save)),
            ("launcher-effects", () => LauncherEffectsTour(app, output, check, save)),
            ("pack-battle", () => PackBattleTour(app, output, check, save)),
            ("team-dock", () => TeamDockTour(app, output, check, save)),
            ("companion-sizes", () => CompanionSizesTour(app, output, check, save)),
            ("group-dance", () => GroupDanceTestAsync(app, output, save, check)),
            ("dock-layer", () => DockLayer(app, output, check, save)),
            ("mac-import", () => MacImportTour(output, app, save, check)),
            ("dock-members", () => DockMembersTour(app, save, check)),
            ("party-movement", () => PartyMovement(app, check, save)),
            ("coverage", () => CoverageTour(app, check, save)),
            ("companions-and-dock", () => CompanionsAndDockTour(app, check, save)),
            ("sea-and-culinary", () => SeaAndCulinaryCompanions(app, save, check, output)),
            ("sidekicks", () => SidekicksTour(app, save, check)),
            ("rehearsal", () => RehearsalTour(app, save, check, output)),
            ("skirmish", () => SkirmishTour(app, save, check)),
            ("peeking-ghost", () => PeekingGhostTour(app, check, save)),
            ("dock-controls", () => DockControlsTour(app, check, save, output)),
            ("strolls", () => StrollsAsync(app, save, check, output)),
            ("polish", () => PolishTour(app, output, check)),
            ("first-run", () => FirstRunTour(app, check, save)),
            ("icons", () => IconsTour(app, output, check, save)),
            ("quit", () => QuitTour(app, check, output)),
        };
        foreach (var (name, tour) in tours)
        {
            if (only != null && only != name) continue;
            // A tour that throws fails as a whole, and the next tour still runs.
            try { await tour(); }
            catch (Exception e) { check(name, false, e.ToString()); }
        }
        if (only != null && !tours.Any(t => t.Name == only)) check(only, false, "no such tour");
        File.WriteAllText(Path.Combine(output, "results.json"),
            JsonSerializer.Serialize(results, new JsonSerializerOptions { WriteIndented = true }));
        app.Shutdown(failed > 0 ? 1 : 0);
    }

    /// <summary>
    /// Draws the window from its content at its own DPI and saves it as a PNG at path; a missing,
    /// empty or zero-sized window saves nothing.
    /// </summary>
    internal static void SaveWindow(Window? w, string path)
    {
        if (w is not { Content: Visual content } || w.ActualWidth < 1 || w.ActualHeight < 1) return;
        var dpi = VisualTreeHelper.GetDpi(w);
        var picture = new RenderTargetBitmap((int)Math.Ceiling(w.ActualWidth * dpi.DpiScaleX),
            (int)Math.Ceiling(w.ActualHeight * dpi.DpiScaleY), dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
        picture.Render(content);
        SavePicture(path, new PngBitmapEncoder(), picture);
    }

    /// <summary>
    /// Walks the companions the given way at once and samples each while it walks, for at most
    /// ticks samples 0.05 s apart: the frames it shows, whether it is mirrored as its art's facing
    /// asks for that way, and the way it went. The screenshot is taken about half a second in.
    /// </summary>
    internal static async Task<Dictionary<string, (int Frames, bool Mirrored, int Way)>> SampleWalks(
        IReadOnlyList<CompanionWindow> walkers, int direction, int ticks, string shot, Action<string, Window[]> save)
    {
        var frames = walkers.ToDictionary(c => c.Profile.Name, _ => new HashSet<ImageSource>());
        var mirrored = walkers.ToDictionary(c => c.Profile.Name, _ => true);
        foreach (var c in walkers) c.BeginWalk(1, direction);
        for (var t = 0; t < ticks && walkers.Any(c => c.IsWalking); t++)
        {
            await Wait(0.05);
            foreach (var c in walkers.Where(c => c.IsWalking))
            {
                if (c.Shown != null) frames[c.Profile.Name].Add(c.Shown);
                if (c.WalkMirrored != (FacesLeft(c) ? direction > 0 : direction < 0)) mirrored[c.Profile.Name] = false;
            }
            if (t == 10) save(shot, walkers.Cast<Window>().ToArray());
        }
        return walkers.ToDictionary(c => c.Profile.Name,
            c => (frames[c.Profile.Name].Count, mirrored[c.Profile.Name], Math.Sign(c.LastWalk.To - c.LastWalk.From)));
    }
}
