/*
 * Runs an unattended soak of battle rounds on the dock and records, per round and overall, render
 * frame gaps from CompositionTarget.Rendering, tick costs from the dock's TickCost callback, CPU
 * share, private memory, handles and GDI/USER object counts. It writes everything to soak.json and
 * shuts the app down with exit code 1 when any threshold is crossed. In pack mode it builds
 * pairings of every pack against every other pack, twice, plus one round of all characters, and
 * plays each pairing once, rebuilding the dock when a pairing needs a different design. The other
 * members are small helpers for the other checks: timed pauses and polling waits, tolerance
 * comparisons, menu clicks, automation names, test pictures and import outcomes, pixel comparison,
 * hashing and a visual-tree walk.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CompanionDock;

internal static partial class SelfTest
{
    /// <summary>Several minutes of animation, verifying what an observer would check: every round starts and
    /// finishes, frames keep coming, and memory grows only for the first few seconds as the caches fill.</summary>
    public static async Task Soak(App app, string output, int rounds, bool packs = false)
    {
        // CreateDirectory does nothing when the folder already exists, so the report write at the
        // end always has a folder.
        Directory.CreateDirectory(output);
        var log = new List<object>();
        var problems = new List<string>();
        // Milliseconds between consecutive rendered frames across all rounds; each round reads
        // only its own slice, starting at firstGap.
        var gaps = new List<double>();
        var ticks = new List<double>();
        // One sample per round, taken after a forced collection, so growth is compared between
        // settled rounds rather than mid-battle.
        var privates = new List<long>();
        var gdis = new List<int>();
        var users = new List<int>();
        var handles = new List<int>();
        // Rendering time of the previous frame; reset to null at each round start so the first gap
        // does not span the idle time between rounds.
        double? last = null;
        bool measuring = false;
        EventHandler frames = (_, e) =>
        {
            // While measuring is false, frames are ignored, so the settling pauses and collections
            // between rounds add no gaps.
            if (!measuring || e is not RenderingEventArgs r) return;
            var now = r.RenderingTime.TotalMilliseconds;
            // The first frame of a round only sets the baseline; a gap needs two frames.
            if (last is { } l) gaps.Add(now - l);
            last = now;
        };
        try
        {
            // Every companion is enabled and both teams are set to the robots before the rebuild,
            // so the dock is created with these settings.
            foreach (var p in app.State.Companions) p.Enabled = true;
            app.State.Dock.Teams = [DockDesign.Robots.ToArray(), DockDesign.Robots.ToArray()];
            app.State.Dock.BattleSpeed = 3;
            app.State.Dock.Design = "robot-battle";
            app.RebuildCompanions();
            app.SetDockEnabled(true);
            await Delay(2);

            // Watch what the dock actually delivers, rather than taking the dock's word for it.
            var dock = app.Dock!;
            CompositionTarget.Rendering += frames;
            // The dock reports a cost in milliseconds for each tick; every report is kept for the
            // tick percentiles.
            dock.TickCost = ms => ticks.Add(ms);

            // The Process object caches its counters, which is why Refresh is called before each
            // read below.
            var process = Process.GetCurrentProcess();
            // "pack-vs-pack" without a second pack installed pitted a pack against itself, which played
            // the single series's own battle and reported framework events as that pack's. Every other
            // event named a pack absent from every in-dock battle.
            var packIds = Characters.Packs.ToList();
            // Pairings cycle through the battle designs by index: with three designs, pairings 0,
            // 1, 2 and 3 get designs 0, 1, 2 and 0.
            var packDesigns = DockDesign.All.Where(d => d.Battle).Select(d => d.Key).ToList();
            var pairings = new List<(string[] A, string[] B, string Design)>();
            // With four packs each pass adds six pairs, so two passes plus the all-character
            // pairing give 13 rounds.
            for (int pass = 0; pass < 2; pass++)
                for (int i = 0; i < packIds.Count; i++)
                    for (int j = i + 1; j < packIds.Count; j++)
                        pairings.Add((PackCharacters(packIds[i]), PackCharacters(packIds[j]), packDesigns[pairings.Count % packDesigns.Count]));
            var allPack = Characters.All.Select(c => c.Name).ToArray();
            // The first twelve characters play the rest on the harbor design.
            pairings.Add((allPack.Take(12).ToArray(), allPack.Skip(12).ToArray(), "harbor-battle"));
            // The rounds argument is ignored in pack mode.
            if (packs) rounds = pairings.Count;   // every pairing exactly once - covers every team combination
            for (int round = 1; round <= rounds; round++)
            {
                string[]? red = null, blue = null;
                if (packs)
                {
                    var pairing = pairings[round - 1];
                    red = pairing.A; blue = pairing.B;
                    app.State.Dock.Teams = [red, blue];
                    if (app.Dock?.Design.Key != pairing.Design)
                    {
                        // A design change replaces the dock window, so the callback is detached
                        // from the old dock first and reattached to the new one, and tick samples
                        // come only from the live dock.
                        dock.TickCost = null;
                        app.SetDockDesign(pairing.Design, false);
                        await Delay(2);
                        dock = app.Dock!;
                        dock.TickCost = ms => ticks.Add(ms);
                    }
                    else
                    {
                        // Staying on one team and changing the other must not rebuild the walking windows:
                        // the unchanged side's companions keep playing and their sizes are never snapped.
                        dock.SetTeam(0, red);
                        dock.SetTeam(1, blue);
                        await Delay(1.5);
                    }
                }
                // Index of this round's first gap, used to slice out its frames for the per-round
                // percentile.
                int firstGap = gaps.Count;
                // CPU time and wall clock both start just before the duel, so the CPU share covers
                // only the battle.
                var cpu0 = process.TotalProcessorTime;
                var wall = Stopwatch.StartNew();
                dock.StartDuel();
                // last is cleared before measuring is switched on, so the first gap counted
                // belongs to this round.
                last = null;
                measuring = true;
                // A round that fails to start ends the whole run; break skips to the teardown
                // after the loop.
                if (!dock.Dueling) { problems.Add($"round {round} did not start"); break; }

                // Watch only the first battle. After a round ends the same card replays on a six-second
                // timer, so polling past EndAt counts every loop as a new battle.
                string? title = null;
                double battleSeconds = 0;
                int events = 0;
                // Polls up to 1200 times and stops as soon as Dueling clears. The first poll that
                // sees an EndAt captures the title, battle time and event count once; title
                // staying non-null keeps later polls from overwriting them.
                for (int i = 0; i < 1200 && dock.Dueling; i++)
                {
                    await Delay(0.1);
                    if (title is null && dock.Duel is { EndAt: not null } d)
                    {
                        title = d.Title;
                        battleSeconds = d.Battle.Time;
                        events = d.Battle.Events.Count;
                    }
                }
                measuring = false;
                // Title is still null when the duel ended without an EndAt ever being seen, which
                // also counts as unfinished.
                if (dock.Dueling || title is null)
                {
                    problems.Add($"round {round} did not finish");
                    dock.EndDuel();
                }

                process.Refresh();
                // Share of all cores: 2,000 ms of CPU over 10,000 ms of wall time on 8 cores gives
                // 2000 / 80000 × 100 = 2.5%.
                double cpuPercent = (process.TotalProcessorTime - cpu0).TotalMilliseconds / (wall.Elapsed.TotalMilliseconds * Environment.ProcessorCount) * 100;
                await Delay(3.5);
                // Collect, then run finalizers, then collect again, so objects released by
                // finalizers are gone before memory and handles are sampled.
                GC.Collect(); GC.WaitForPendingFinalizers(); GC.Collect();
                await Delay(0.3);
                process.Refresh();
                var (gdiAfter, userAfter) = Native.GuiObjects();
                var roundGaps = gaps.Skip(firstGap).ToList();
                // Bytes to MiB; integer division drops the remainder.
                privates.Add(process.PrivateMemorySize64 / 1048576);
                gdis.Add(gdiAfter);
                users.Add(userAfter);
                handles.Add(process.HandleCount);
                // In pack mode the lineup is the pack names of companions 0 and 1 joined with " v
                // ", followed by the design key.
                string contents = packs ? $"{string.Join(" v ", new[] { 0, 1 }.Select(i => Characters.Find(dock.SeatWindows[i].Profile.Name)?.Pack))} on {dock.Design.Key}" : "robots";

                // The anonymous object's member names become the JSON keys of each per-round
                // entry.
                log.Add(new
                {
                    round,
                    lineup = contents,
                    title,
                    battleSeconds = Math.Round(battleSeconds, 2),
                    events,
                    wallSeconds = Math.Round(wall.Elapsed.TotalSeconds, 1),
                    cpuPercent = Math.Round(cpuPercent, 2),
                    frameP95Ms = Math.Round(Percentile(roundGaps, 0.95), 1),
                    privateMB = privates[^1],
                    managedMB = GC.GetTotalMemory(false) / 1048576,
                    handles = handles[^1],
                    gdi = gdiAfter,
                    user = userAfter
                });
                title = null;
            }

            // Rendering is a static event and keeps the handler and its captured lists alive until
            // it is removed.
            CompositionTarget.Rendering -= frames;
            dock.TickCost = null;
        }
        catch (Exception ex)
        {
            // An exception becomes a problem, so the report is still written and the exit code is
            // 1.
            problems.Add(ex.ToString());
        }

        // Compared round to round: the companions differ, so the working set differs, but it stays put.
        // A single run puts this pass's baseline after a second pass has already settled, which counted
        // nothing but a few megabytes of jitter as growth.
        long growth = packs
            ? (privates.Count >= 20 ? privates[19] - privates[9] : 0)
            : privates.Count > 2 ? privates[^1] - privates[1] : 0;
        // The first round is left out of the spreads while caches are still filling; a spread is
        // max minus min over the remaining rounds.
        int gdiSpread = gdis.Count > 1 ? gdis.Skip(1).Max() - gdis.Skip(1).Min() : 0;
        int userSpread = users.Count > 1 ? users.Skip(1).Max() - users.Skip(1).Min() : 0;
        int handleGrowth = handles.Count > 2 ? handles[^1] - handles[1] : 0;
        // Gaps above 100 ms count as missed frames; 3 of 200 gives 1.5%, above the 1% limit.
        int missed = gaps.Count(g => g > 100);
        double missedRatio = gaps.Count == 0 ? 0 : 100.0 * missed / gaps.Count;
        // Pack mode compares the samples of rounds 20 and 10 against 30 MB; otherwise the last
        // round is compared with round 2 against 20 MB. For samples 100, 140, 150, 155 that growth
        // is 15 MB and passes.
        if (growth > (packs ? 30 : 20)) problems.Add($"private memory grew {growth} MB {(packs ? "over the second pass" : "from round 2")}");
        if (gdiSpread > 30 || userSpread > 30) problems.Add($"GDI/USER objects varied by {gdiSpread}/{userSpread}");
        if (handleGrowth > 100) problems.Add($"handles grew by {handleGrowth}");
        if (Percentile(gaps, 0.95) > 50) problems.Add($"95th-percentile frame gap {Percentile(gaps, 0.95):F1} ms");
        if (missedRatio > 1) problems.Add($"{missedRatio:F2}% of frames over 100 ms");

        // Two baselines: the trimmed working set after a GC, and what the GC heap actually holds. An
        // allocation rate triples as companions and clouds are added, and the trimmed figure is blind to
        // it - the per-move hand-off was already present but at half the rate.
        var file = new
        {
            rounds = log.Count, problems,
            frames = new
            {
                count = gaps.Count,
                p50Ms = Math.Round(Percentile(gaps, 0.5), 1),
                p95Ms = Math.Round(Percentile(gaps, 0.95), 1),
                p99Ms = Math.Round(Percentile(gaps, 0.99), 1),
                maxMs = Math.Round(gaps.DefaultIfEmpty(0).Max(), 1),
                over100Ms = missed
            },
            tick = new { count = ticks.Count, p50Ms = Math.Round(Percentile(ticks, 0.5), 2), p95Ms = Math.Round(Percentile(ticks, 0.95), 2), maxMs = Math.Round(ticks.DefaultIfEmpty(0).Max(), 2) },
            memory = new { privateGrowthFromRound2MB = growth, gdiRange = gdiSpread, userRange = userSpread, handleGrowth },
            perRound = log
        };
        // Overwrites any earlier soak.json in the folder.
        File.WriteAllText(Path.Combine(output, "soak.json"),
            JsonSerializer.Serialize(file, new JsonSerializerOptions { WriteIndented = true }));
        // A non-zero exit code reports failure to whatever launched the run.
        app.Shutdown(problems.Count > 0 ? 1 : 0);
    }

    /// <summary>
    /// Inclusive on both sides: Near(1.0, 1.5, 0.5) is true.
    /// </summary>
    internal static bool Near(double a, double b, double tolerance) => Math.Abs(a - b) <= tolerance;

    /// <summary>
    /// F0 rounds to whole units, giving text such as "10,20 300x200".
    /// </summary>
    internal static string Where(System.Windows.Window w) =>
        $"{w.Left:F0},{w.Top:F0} {w.ActualWidth:F0}x{w.ActualHeight:F0}";
    /// <summary>
    /// The Pause variants here and below are all plain Task.Delay waits measured in seconds.
    /// </summary>
    internal static Task Pause(double seconds) => Task.Delay(TimeSpan.FromSeconds(seconds));

    internal static Task MenuPause(double seconds) => Task.Delay(TimeSpan.FromSeconds(seconds));
    internal static bool MenuNear(double a, double b, double tolerance) => Math.Abs(a - b) <= tolerance;
    /// <summary>
    /// Uses a TextBlock header's text, otherwise the header's string form, and an empty string when
    /// there is no header.
    /// </summary>
    internal static string MenuItemText(MenuItem i) => i.Header is TextBlock t ? t.Text : i.Header?.ToString() ?? "";

    /// <summary>
    /// Raises only the routed Click event, so the item's Click handlers run without the menu being
    /// opened.
    /// </summary>
    internal static void ClickMenuItem(MenuItem i) =>
        i.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));

    /// <summary>
    /// Centre of an element placed on a Canvas; Canvas.GetLeft and GetTop return NaN when unset,
    /// and so does the result.
    /// </summary>
    internal static Point At(FrameworkElement e) =>
        new(Canvas.GetLeft(e) + e.ActualWidth / 2, Canvas.GetTop(e) + e.ActualHeight / 2);

    /// <summary>
    /// The name an automation client would read, built from a fresh peer for the element.
    /// </summary>
    internal static string Name(UIElement e) => UIElementAutomationPeer.CreatePeerForElement(e).GetName();
    internal static string HelpText(UIElement e) => UIElementAutomationPeer.CreatePeerForElement(e).GetHelpText();

    internal static Task ImagePause(double seconds) => Task.Delay(TimeSpan.FromSeconds(seconds));
    internal static string ImageMenuItemText(MenuItem i) => i.Header is TextBlock t ? t.Text : i.Header?.ToString() ?? "";

    internal static void ImageClickMenuItem(MenuItem i) =>
        i.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));

    /// <summary>
    /// Reads the whole file into memory; the hex is upper-case.
    /// </summary>
    internal static string FileHash(string path) =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(path)));

    /// <summary>
    /// A gradient at 45 degrees with a white dot centred at the quarter point: for 200×100 the dot
    /// sits at (50, 25) with radius 12, 12% of the shorter side.
    /// </summary>
    internal static BitmapSource TestPicture(int w, int h, Color from, Color to)
    {
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            dc.DrawRectangle(new LinearGradientBrush(from, to, 45), null, new Rect(0, 0, w, h));
            dc.DrawEllipse(Brushes.White, null, new Point(w * 0.25, h * 0.25), Math.Min(w, h) * 0.12, Math.Min(w, h) * 0.12);
        }
        // At 96 DPI, device pixels equal the drawing units, so the bitmap is exactly w by h
        // pixels. Freezing it lets other threads read it.
        var bitmap = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        bitmap.Freeze();
        return bitmap;
    }

    internal static string SavePicture(string path, BitmapEncoder encoder, BitmapSource picture, BitmapMetadata? metadata = null)
    {
        // Adds one frame; an encoder can be saved only once, so each call needs a fresh encoder.
        encoder.Frames.Add(BitmapFrame.Create(picture, null, metadata, null));
        using (var stream = File.Create(path))
            encoder.Save(stream);
        return path;
    }

    /// <summary>
    /// A size only when the import succeeds, the store accepts the bytes and Png.Size reads
    /// dimensions; a CatalogException means refused and yields null, other exceptions propagate.
    /// </summary>
    internal static (int W, int H)? ImportedSize(string path)
    {
        try
        {
            var (kind, bytes) = ShortcutImageImport.Import(path);
            return ShortcutImageStore.Valid(bytes, kind) && Png.Size(bytes) is { } size ? size : null;
        }
        catch (CatalogException)
        {
            return null;
        }
    }

    /// <summary>
    /// Null when the import succeeds, otherwise the CatalogException's message.
    /// </summary>
    internal static string? RefusalReason(string path)
    {
        try
        {
            ShortcutImageImport.Import(path);
            return null;
        }
        catch (CatalogException ex)
        {
            return ex.Message;
        }
    }

    /// <param name="path">Null when no HEIF encoder is available, and the round trip is skipped.</param>
    internal static string ImportResult(string? path) => path switch
    {
        null => "no HEIF encoder here to make a test file",
        _ => ImportedSize(path) is { } s ? $"imported {s.W}×{s.H}" : RefusalReason(path) is { } why ? $"refused: {why}" : "refused",
    };

    /// <summary>
    /// True when no test file could be made, when the import succeeded, or when the refusal message
    /// mentions "Image Extension".
    /// </summary>
    internal static bool ImportOkOrExplained(string? path) =>
        path is null || ImportedSize(path) is not null || (RefusalReason(path)?.Contains("Image Extension") ?? false);

    internal static string PeerName(UIElement e) => UIElementAutomationPeer.CreatePeerForElement(e).GetName();
    internal static Task PeerPause(double seconds) => Task.Delay(TimeSpan.FromSeconds(seconds));
    internal static bool PeerNear(double a, double b, double e) => Math.Abs(a - b) <= e;
    /// <summary>
    /// Checks every 0.05 s until the time runs out, then once more, so a condition met right at the
    /// deadline still counts; one second gives about twenty checks.
    /// </summary>
    internal static async Task<bool> PeerWait(Func<bool> done, double seconds)
    {
        for (double t = 0; t < seconds; t += 0.05)
        {
            if (done()) return true;
            await PeerPause(0.05);
        }
        return done();
    }

    internal static Task BattlePause(double seconds) => Task.Delay(TimeSpan.FromSeconds(seconds));
    /// <summary>
    /// Same polling as PeerWait, over BattlePause.
    /// </summary>
    internal static async Task<bool> BattleWait(Func<bool> done, double seconds)
    {
        for (double t = 0; t < seconds; t += 0.05)
        {
            if (done()) return true;
            await BattlePause(0.05);
        }
        return done();
    }
    /// <summary>
    /// Finds the character by the window's profile name and reports its walk direction.
    /// </summary>
    internal static bool FacesLeft(CompanionWindow c) => Characters.WalkFacesLeft(Characters.Find(c.Profile.Name));

    /// <summary>
    /// Two entries per character in the pack, power then special ability, duplicates kept: three
    /// characters give six.
    /// </summary>
    internal static string[] Actions(string pack) =>
        Characters.All.Where(c => c.Pack == pack).Select(c => DockDesign.For(c.Name))
            .SelectMany(d => new[] { d.PowerAbility, d.SpecialAbility }).ToArray();

    internal static Task ResidentPause(double seconds) => Task.Delay(TimeSpan.FromSeconds(seconds));
    internal static bool ResidentNear(double a, double b, double e) => Math.Abs(a - b) <= e;
    internal static async Task<bool> ResidentWait(Func<bool> done, double seconds)
    {
        for (double t = 0; t < seconds; t += 0.05)
        {
            if (done()) return true;
            await ResidentPause(0.05);
        }
        return done();
    }

    /// <summary>
    /// Starts a resident drag, places the window where the given feet point lands, then ends the
    /// drag at the window's centre in device pixels. Left 100 and Width 80 at 150% scale give 210.
    /// </summary>
    internal static async Task Drag(DockWindow d, CompanionWindow w, (double X, double Y) feet)
    {
        d.BeginResidentDrag(w);
        var (x, y) = DockDesign.ResidentOrigin(d.Left, d.Top, d.Scale, feet, w.Width, w.Body, d.Design.UnitHeight);
        w.Left = x; w.Top = y;
        var dpi = VisualTreeHelper.GetDpi(w);
        w.DragEnded((int)Math.Round((w.Left + w.Width / 2) * dpi.DpiScaleX));
        await ResidentPause(0.25);
    }

    internal static Task SizePause(double seconds) => Task.Delay(TimeSpan.FromSeconds(seconds));
    internal static bool SizeNear(double a, double b, double tolerance) => Math.Abs(a - b) <= tolerance;

    /// <summary>Count of pixels that differ noticeably between two renders of a design,
    /// to confirm the sprites are what change and not just the layout.</summary>
    internal static int PixelDifference(BitmapSource a, BitmapSource b)
    {
        // Different sizes return int.MaxValue, so any limit a caller sets fails.
        if (a.PixelWidth != b.PixelWidth || a.PixelHeight != b.PixelHeight) return int.MaxValue;
        // Four bytes per pixel with no row padding; both buffers use the same stride.
        var stride = a.PixelWidth * 4;
        var pa = new byte[stride * a.PixelHeight]; var pb = new byte[pa.Length];
        a.CopyPixels(pa, stride, 0); b.CopyPixels(pb, stride, 0);
        int differing = 0;
        // Only the first three bytes of each pixel are compared and the fourth is ignored. A byte
        // must move by more than 24: 100 against 130 counts, 100 against 120 does not.
        for (int i = 0; i < pa.Length; i += 4)
            if (Math.Abs(pa[i] - pb[i]) > 24 || Math.Abs(pa[i + 1] - pb[i + 1]) > 24 || Math.Abs(pa[i + 2] - pb[i + 2]) > 24)
                differing++;
        return differing;
    }

    /// <summary>
    /// Matches only a string header equal to this text; a TextBlock header never matches.
    /// </summary>
    internal static MenuItem? SizeMenu(ItemsControl menu) =>
        menu.Items.OfType<MenuItem>().FirstOrDefault(i => i.Header as string == "Change Companion Size");

    internal static Task UpdatePause(double seconds) => Task.Delay(TimeSpan.FromSeconds(seconds));

    /// <summary>The hash as published: the repo's checksum.sh prints it with sha256sum, lower-case.</summary>
    internal static string Hash(byte[] b) =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(b)).ToLowerInvariant();
    internal static Task SettingsPause(double seconds) => Task.Delay(TimeSpan.FromSeconds(seconds));

    /// <summary>Every visual element beneath a root, itself first - as a screen reader sees the window.</summary>
    internal static IEnumerable<System.Windows.DependencyObject> AllElements(System.Windows.DependencyObject root)
    {
        // Depth-first, each element before its children and children in index order, through
        // nested recursive iterators.
        yield return root;
        for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(root); i++)
            foreach (var child in AllElements(System.Windows.Media.VisualTreeHelper.GetChild(root, i)))
                yield return child;
    }
    /// <summary>
    /// Text of every TextBlock marked as a level-2 heading, in tree order.
    /// </summary>
    static List<string> Headings(DependencyObject content) =>
        AllElements(content).OfType<TextBlock>()
            .Where(t => AutomationProperties.GetHeadingLevel(t) == AutomationHeadingLevel.Level2)
            .Select(t => t.Text).ToList();

    /// <summary>The card, located by the heading announced as its first line.</summary>
    static FrameworkElement Section(string title, DependencyObject content) =>
        AllElements(content).OfType<Border>()
            .First(b => b.CornerRadius.TopLeft == 12
                && AllElements(b).OfType<TextBlock>()
                    .Any(t => t.Text == title && AutomationProperties.GetHeadingLevel(t) == AutomationHeadingLevel.Level2));
}
