/*
 * Small state-holding classes nested in SelfTest each pair shared fields (the App, the dock,
 * companion windows, result lists and screenshot callbacks) with the predicates, label formatters,
 * event handlers and async drivers that self-test steps pass around. A step fills the public
 * fields first, then hands the instance's methods to waits, filters or events. Several drivers
 * poll on a fixed interval, save screenshots at set iterations, and return raw tallies for the
 * caller to judge. Their results depend on the fields being set before use, and handlers such as
 * frame timers only record while their flags are set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Input;

namespace CompanionDock;

static partial class SelfTest
{
    sealed partial class DockSeatStep { public App app; public DockWindow dock; public List<string> flashes; public string[] five; public int first; public DockWindow arcade; public DockWindow starter; }
    sealed partial class DockSeatStep { internal bool SeatsStandAtMemberSpots(DockWindow d) { var seated = d.SeatWindows; return seated.Select((w, i) => (d.FeetOf(w).Value, d.Design.MemberSpot(i, seated.Count, app.State.Dock.Placements.GetValueOrDefault(d.Design.Key + "." + w.Profile.Name)))).All(x => SelfTest.Near(x.Item1.Item1, x.Item2.Item1, .6) && SelfTest.Near(x.Item1.Item2, x.Item2.Item2, .6)); } internal string DescribeFeet(CompanionWindow w) { return $"{w.Profile.Name} {dock.FeetOf(w).Value.Item1:F0},{dock.FeetOf(w).Value.Item2:F0}"; } internal bool FlashedFirst(string n) { return SelfTest.FirstAbility(n) == this.flashes[0]; } internal bool FlashMatchesTurn(int j) { return this.flashes[j] == SelfTest.FirstAbility(five[(first + j) % five.Length]); } internal bool ResidentStandsAtPlacement(KeyValuePair<string, double[]> p) { return SelfTest.Near(app.Dock.ResidentFeet.Value.Item1, app.Dock.Design.Feet(p.Value).Item1, .6); } internal string DescribeArcadeFeet(CompanionWindow w) { return $"{w.Profile.Name} {arcade.FeetOf(w)?.Item1:F0},{arcade.FeetOf(w)?.Item2:F0}"; } internal string DescribeStarterFeet(CompanionWindow w) { return $"{w.Profile.Name} {starter.FeetOf(w)?.Item1:F0},{starter.FeetOf(w)?.Item2:F0}"; } }
    /// <summary>
    /// DockObstructions returns the dock's bounds as one Box while the dock is visible, or an empty array
    /// otherwise. ExpectedOrigin hands those boxes to LauncherPlacement.UtilityOrigin as its last argument.
    /// StandsAtExpectedOrigin accepts a window within 1 unit of that origin on both axes. WaitForGate ignores its arguments
    /// and returns gate.Task, so a file drop routed here finishes only when a result is set on
    /// gate.
    /// </summary>
    sealed class FileDropStep { public App app; public System.Threading.Tasks.TaskCompletionSource<IReadOnlyList<FileDropResult>> gate; public FileDropStep() { } internal Box[] DockObstructions() { var mine = this.app.Dock; return mine is not { IsVisible: true } ? [] : [new Box(mine.Left, mine.Top, mine.ActualWidth, mine.ActualHeight)]; } internal (double, double) ExpectedOrigin(Window w, CompanionWindow c) { return LauncherPlacement.UtilityOrigin(SelfTest.BodyBox(c), (w.Width, w.Height), LauncherWindow.WorkArea(c), this.DockObstructions()); } internal bool StandsAtExpectedOrigin(Window w, CompanionWindow c) { var spot = this.ExpectedOrigin(w, c); return double.Abs(w.Left - spot.Item1) < 1 && double.Abs(w.Top - spot.Item2) < 1; } internal System.Threading.Tasks.Task<IReadOnlyList<FileDropResult>> WaitForGate(IReadOnlyList<string> a, string b, FileDropOperation c) { return this.gate.Task; } }
    /// <summary>
    /// PressFirstWebButton opens the launcher for the companion and waits .6 through SelfTest.Delay. It then clicks the first
    /// button whose item is an active Web shortcut, and First throws if there is none. FindButtonEffect returns
    /// null when no effect window has the requested Kind.
    /// </summary>
    sealed class LauncherEffectStep { public App app; public List<string> opened; public LauncherEffectStep() { } internal CompanionWindow CompanionNamed(string name) { return this.app.Companion(name); } internal void RecordOpened(string t) { opened.Add(t); } internal ButtonEffectWindow FindButtonEffect(string kind) { return this.app.EffectWindows.OfType<ButtonEffectWindow>().FirstOrDefault(e => e.Kind == kind); } internal async Task<ShortcutButton> PressFirstWebButton(CompanionWindow c) { app.OpenLauncher(c); await SelfTest.Delay(.6); var item = app.Launcher.Buttons.First(x => x.Item is { IsActive: true, Kind: ShortcutKind.Web }); item.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent)); return item; } }
    /// <summary>
    /// IsUnforgiven accepts a name only if it is in neither backdrops nor artGaps. TrackHighestHop keeps the smallest
    /// Top seen, which on screen is the highest point bastion reached. TrackNovaDrift and TrackAstraDrift both write to
    /// moved, so it ends as the largest vertical drift of either companion from its stored
    /// baseline. RecordCopy records copied text and reports success.
    /// </summary>
    sealed class CoverageStep { public HashSet<string> backdrops; public HashSet<string> artGaps; public App app; public ShortcutStore store; public List<string> opened; public double lowest; public CompanionWindow bastion; public double moved; public CompanionWindow nova; public double novaTop; public CompanionWindow astra; public double astraTop; public List<string> copied; public CompanionWindow knight; public CoverageStep() { } internal bool IsUnforgiven(string m) { return !this.backdrops.Contains(m) && !this.artGaps.Contains(m); } internal CompanionWindow CompanionNamed(string name) { return this.app.Companion(name); } internal Shortcut FindShortcut(string id) { return this.store.Item(id); } internal void RecordOpened(string t) { opened.Add(t); } internal void TrackHighestHop(object sender, EventArgs e) { this.lowest = double.Min(this.lowest, this.bastion.Top); } internal void TrackNovaDrift(object sender, EventArgs e) { this.moved = double.Max(this.moved, double.Abs(this.nova.Top - this.novaTop)); } internal void TrackAstraDrift(object sender, EventArgs e) { this.moved = double.Max(this.moved, double.Abs(this.astra.Top - this.astraTop)); } internal bool RecordCopy(string t) { copied.Add(t); return true; } internal bool IsShownAndNotKnight(CompanionWindow c) { return c.IsVisible && c != this.knight; } internal string DescribePose(string n) { return n + " " + this.CompanionNamed(n).CurrentPose; } }
    /// <summary>
    /// ResolveFrame builds a path of the form "Characters/" plus the folder, the frame name and ".png", then
    /// resolves it through PackAssets.Resolve; for frame "idle" the path ends in "/idle.png".
    /// </summary>
    sealed class CharacterFrameStep { public CharacterInfo character; public Func<string, string> framePath; public CharacterFrameStep() { } internal string ResolveFrame(string f) { return PackAssets.Resolve("Characters/" + character.Folder + "/" + f + ".png"); } }
    /// <summary>
    /// WatchWalk starts every pack walking in one direction and samples it 60 times, .04 apart. It
    /// collects distinct frames and clears a pack's mirrored flag if any sample disagrees with
    /// Facing &lt; 0. It saves a screenshot with astra at sample 20. DescribeWalk prints results beside
    /// right, for example "X 8/8 frames, ways -1/1". OverlapsDock treats SelfTest.BodySpan's pair as a horizontal range
    /// and tests for overlap with the dock, inset 1 on each side, and with the body's vertical span
    /// scaled by Height. IsAtHome also matches when both values are null.
    /// </summary>
    sealed class StrollStep { public App app; public List<CompanionWindow> packs; public Action<string, Window[]> save; public CompanionWindow astra; public Dictionary<string, (int, bool, int)> right; public double edge; public int way; public DockWindow dock; public Dictionary<string, int> posesBefore; public Dictionary<string, int> timed; public Dictionary<string, (double?, double?)> homes; public SettingsWindow settings; public StrollStep() { } internal CompanionWindow CompanionNamed(string name) { return this.app.Companion(name); } internal async Task<Dictionary<string, (int, bool, int)>> WatchWalk(int direction, string shot) { var seen = packs.ToDictionary(c => c.Profile.Name, c => new HashSet<System.Windows.Media.ImageSource>()); var mirrored = packs.ToDictionary(c => c.Profile.Name, c => true); var way = new Dictionary<string, int>(); foreach (var c in packs) { c.BeginWalk(.1, direction); way[c.Profile.Name] = c.Facing; } for (var i = 0; i < 60; i++) { await SelfTest.Delay(.04); foreach (var c in packs.Where(c => c.IsWalking)) { if (c.Shown is { } frame) seen[c.Profile.Name].Add(frame); if (c.WalkMirrored != way[c.Profile.Name] < 0) mirrored[c.Profile.Name] = false; } if (i == 20) save(shot, [.. packs.Concat([astra])]); } await SelfTest.WaitForWalks([.. packs]); return packs.ToDictionary(c => c.Profile.Name, c => (seen[c.Profile.Name].Count, mirrored[c.Profile.Name], way[c.Profile.Name])); } internal string DescribeWalk(KeyValuePair<string, (int, bool, int)> kv) { return $"{kv.Key} {kv.Value.Item1}/{(right[kv.Key]).Item1} frames, ways {kv.Value.Item3}/{right[kv.Key].Item3}"; } internal void PlaceAstraBeforeEdge() { astra.Left = edge - way * SelfTest.BodyWidth(astra) * 1.5; astra.Top = dock.Top + dock.Height - astra.Height; } internal bool OverlapsDock(CompanionWindow c) { return SelfTest.BodySpan(c).Item2 > this.dock.Left + 1 && SelfTest.BodySpan(c).Item1 < this.dock.Left + this.dock.Width - 1 && c.Top + c.Body.MaxY * c.Height > this.dock.Top && c.Top + c.Body.Y * c.Height < this.dock.Top + this.dock.Height; } internal bool ClearsDock(CompanionWindow c) { return !OverlapsDock(c); } internal bool PosedSinceStart(CompanionWindow c) { return c.RestingPosesShown > posesBefore[c.Profile.Name]; } internal bool NotPosedSinceStart(CompanionWindow c) { return c.RestingPosesShown == posesBefore[c.Profile.Name]; } internal bool PosedSinceTimed(CompanionWindow c) { return c.RestingPosesShown > timed[c.Profile.Name]; } internal bool IsAtHome(CompanionWindow c) { return c.Profile.X == homes[c.Profile.Name].Item1 && c.Profile.Y == homes[c.Profile.Name].Item2; } internal bool MovedFromHomeX(CompanionWindow c) { return c.Profile.X != homes[c.Profile.Name].Item1; } internal T FindSettingsElement<T>(string name) where T : FrameworkElement { return SelfTest.AllElements(this.settings).OfType<T>().FirstOrDefault(e => AutomationProperties.GetName(e) == name); } }
    /// <summary>
    /// WatchDuel polls every .1 for up to 900 times while a duel runs, collecting effect names, flash
    /// texts, and whether any seated non-robot shows low health. It saves one shot at poll 40. Once
    /// EndAt is set it records the title, event count and fainted poses, repeating only while the
    /// recorded title stays null. A duel still running after the last poll is ended. StandsOnLineupSide throws if
    /// the name is absent from lineup.
    /// </summary>
    sealed class DuelStep { public Action<string, Window[]> save; public DockWindow dock; public (string, int, bool)[] lineup; public DuelStep() { } internal async Task<(HashSet<string>, HashSet<string>, bool, List<string>, string, int)> WatchDuel(DockWindow dock, string shot) { var art = new HashSet<string>(); var labels = new HashSet<string>(); var low = false; var fainted = new List<string>(); var saved = false; string title = null; int events = 0; dock.StartDuel(); for (var i = 0; i < 900 && dock.Dueling; i++) { await SelfTest.Delay(.1); foreach (var e in dock.Effects.Showing()) art.Add(e); foreach (var t in dock.Effects.FlashTexts) labels.Add(t); if (dock.SeatWindows.Any(w => w.LowHealthShowing && Characters.Find(w.Profile.Name) is { Robot: false })) low = true; if (!saved && i == 40) { save(shot, []); saved = true; } if (dock.Duel is { } d && d.EndAt != null && title == null) { title = d.Title; events = d.Battle.Events.Count; fainted = dock.SeatWindows.Where(w => w.Fainted).Select(w => w.Profile.Name + " " + w.CurrentPose).ToList(); save(shot + "-decided", []); } } if (dock.Dueling) dock.EndDuel(); await SelfTest.Delay(1); return (art, labels, low, fainted, title, events); } internal bool StandsOnLineupSide(CompanionWindow w) { return dock.FeetOf(w) is { } f&&DockDesign.SideAt (f.Item1)==System.Linq.Enumerable.First<(string,int,bool)>(this.lineup, l => l.Item1 == w.Profile.Name).Item2; } }
    /// <summary>
    /// FileMissingAsset files a missing asset under heldFrames when its path starts with either listed character
    /// prefix, and under missing otherwise. PlayToysInEveryDesign switches to each design in turn. It waits .8, plays
    /// every toy in HitOrder, activates the Bag and waits .7, then waits a final 5.5 before
    /// returning.
    /// </summary>
    sealed class ToyAssetStep { public HashSet<string> heldFrames; public List<string> missing; public DockWindow knight; public List<DockDesign> designs; public App app; public ToyAssetStep() { } internal void FileMissingAsset(string relative) { if (!File.Exists(PackAssets.Resolve(relative))) { if (relative.StartsWith("Characters/dino-", StringComparison.Ordinal) || relative.StartsWith("Characters/armored-crab/", StringComparison.Ordinal)) heldFrames.Add(relative); else missing.Add(relative); } } internal bool IsToyActive(DockRegion k) { return this.knight.ToyAge(k) != null; } internal bool IsToyIdle(DockRegion k) { return this.knight.ToyAge(k) == null; } internal async Task PlayToysInEveryDesign() { foreach (var design in designs) { app.SetDockDesign(design.Key); await SelfTest.Delay(.8); var d = app.Dock; foreach (var k in RevisedDock.HitOrder) d.PlayToy(k); d.ActivateToy(DockRegion.Bag); await SelfTest.Delay(.7); } await SelfTest.Delay(5.5); } }
    /// <summary>
    /// CountChanges renders with only this kind's toy given age and diffs the result against baseline.rest. It
    /// samples every second pixel of an 880 by 732 buffer with 4 bytes per pixel, so both arrays
    /// must be at least that size. A change counts when the first three channels differ by 40 or
    /// more in total, for example 20+15+5. Pixel x=100, y=200 reads offset 704400 and maps to point
    /// (50, 265.2), which is tested against the toy box called with Inset(-45,-45).
    /// </summary>
    struct ToyDiffBaseline { public RevisedDock dock; public byte[] rest; }
    struct ToyDiffArea { public Box toy; }
    sealed class ToyDiffStep { public DockRegion kind; public ToyDiffStep() { } internal (int, int) CountChanges(double age, ref ToyDiffBaseline baseline, ref ToyDiffArea area) { var current = SelfTest.Paint(baseline.dock, k => k == this.kind ? age : null); int outside = 0, inside = 0; for (int y = 0; y < 732; y += 2) for (int x = 0; x < 880; x += 2) { int o = (y * 880 + x) * 4; if (System.Math.Abs(current[o] - baseline.rest[o]) + System.Math.Abs(current[o + 1] - baseline.rest[o + 1]) + System.Math.Abs(current[o + 2] - baseline.rest[o + 2]) >= 40) { if (area.toy.Inset(-45, -45).Contains(x / 2.0, 365.2 - y / 2.0)) inside++; else outside++; } } return (inside, outside); } }
    /// <summary>
    /// RecordFrameGap updates last on every frame but adds a gap only while measuring and when time has
    /// advanced, so a repeated timestamp is skipped. Frames at 100 and 116.7 ms add a 16.7 gap. DescribeSide
    /// reports a side's lineup count and its pack, or "mixed" when the packs differ. An empty side
    /// yields "0 mixed".
    /// </summary>
    sealed class SoakStep { public List<double> gaps; public List<double> ticks; public bool measuring; public double? last; public DockWindow dock; public Action<double> tickCost; public Func<int, string> describeSide; public SoakStep() { } internal void RecordFrameGap(object sender, EventArgs e) { var now = ((System.Windows.Media.RenderingEventArgs)e).RenderingTime.TotalMilliseconds; if (this.measuring && this.last is { } previous && now > previous) gaps.Add(now - previous); this.last = now; } internal void RecordTickCost(double ms) { if (this.measuring) ticks.Add(ms); } internal void RecordRebuiltTickCost(double ms) { if (this.measuring) ticks.Add(ms); } internal string DescribeSide(int side) { return $"{dock.Lineup.Count(l => l.Item2 == side)} {(dock.Lineup.Where(l => l.Item2 == side).Select(l => Characters.Find(l.Item1).Pack).Distinct().Count() == 1 ? Characters.Find(dock.Lineup.First(l => l.Item2 == side).Item1).Pack : "mixed")}"; } }
    /// <summary>
    /// SavePng overwrites any existing PNG of the same name. HitWindow flips y against UnitHeight and scales
    /// both axes. With UnitHeight 100 and Scale 2, point (10,30) becomes (20,140) before conversion
    /// to screen. SampleBagPoint walks the bag in steps of 2 from an inset of 1, with (int)(W/2) columns, so W
    /// must be at least 2. With W=10, i=7 gives (X+5, Y+3). IsRaptorOutsideBag wants a point outside the bag
    /// outline whose top window is the raptor. The Visit predicates serve as wait conditions for
    /// interaction or departure.
    /// </summary>
    sealed class RaptorVisitStep { public string output; public List<(string, string)> opened; public DockWindow dock; public Box bag; public (double, double)[] bagOutline; public System.IntPtr raptorHandle; public CompanionWindow raptor; public Func<bool> waitCondition; public RaptorVisitStep() { } internal void SavePng(System.Windows.Media.Imaging.BitmapSource image, string name) { using var stream = File.Create(Path.Combine(output, name + ".png")); var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder(); encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(image)); encoder.Save(stream); } internal void RecordOpened(string kind, string target) { opened.Add((kind, target)); } internal bool StandsOnFloor(CompanionWindow w) { return dock.FeetOf(w) is { } f&&RevisedDock.Inside(RevisedDock.StandingFloor,f.Item1,f.Item2); } internal string DescribeFeet(CompanionWindow w) { return $"{w.Profile.Name} {dock.FeetOf(w)}"; } internal System.IntPtr HitWindow(double x, double y) { var point = dock.PointToScreen(new(x * dock.Scale, (dock.Design.UnitHeight - y) * dock.Scale)); return Native.TopWindowAt((int)point.X, (int)point.Y); } internal (double, double) SampleBagPoint(int i) { return (bag.X + 1 + i % (int)(bag.W / 2) * 2, bag.Y + 1 + i / (int)(bag.W / 2) * 2); } internal bool IsRaptorOutsideBag((double, double) p) { return !RevisedDock.Inside(this.bagOutline, p.Item1, p.Item2) && HitWindow(p.Item1, p.Item2) == this.raptorHandle; } internal bool VisitInteracted1() { return dock.Visit is { Interacted: true }; } internal bool VisitEnded1() { return dock.Visit == null; } internal bool VisitInteracted2() { return dock.Visit is { Interacted: true }; } internal bool VisitEnded2() { return dock.Visit == null; } internal bool VisitInteracted3() { return dock.Visit is { Interacted: true }; } internal bool VisitEnded3() { return dock.Visit == null; } internal bool VisitInteracted4() { return dock.Visit is { Interacted: true }; } internal bool VisitEnded4() { return dock.Visit == null; } internal bool VisitEnded5() { return dock.Visit == null; } internal bool VisitInteracted5() { return dock.Visit is { Interacted: true }; } internal bool VisitEnded6() { return dock.Visit == null; } internal bool VisitInteracted6() { return dock.Visit is { Interacted: true }; } internal bool VisitEnded7() { return dock.Visit == null; } internal bool VisitEnded8() { return dock.Visit == null; } internal bool VisitEnded9() { return dock.Visit == null; } internal bool IsRaptor(string n) { return n == this.raptor.Profile.Name; } }
    sealed partial class PackVisitStep { public App app; public List<CompanionWindow> packs; public Action<string, Window[]> save; public Dictionary<string, (int, bool, int)> rightWalk; public List<(string, string)> opened; public Action<string, string> recordOpened; public PackVisitStep() { } internal CompanionWindow CompanionNamed(string n) { return this.app.Companion(n); } }
}
