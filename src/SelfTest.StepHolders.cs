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
    sealed partial class ud { public App app; public DockWindow dock; public List<string> flashes; public string[] five; public int first; public DockWindow arcade; public DockWindow starter; }
    sealed partial class ud { internal bool geu(DockWindow d) { var seated = d.SeatWindows; return seated.Select((w, i) => (d.FeetOf(w).Value, d.Design.MemberSpot(i, seated.Count, app.State.Dock.Placements.GetValueOrDefault(d.Design.Key + "." + w.Profile.Name)))).All(x => SelfTest.Near(x.Item1.Item1, x.Item2.Item1, .6) && SelfTest.Near(x.Item1.Item2, x.Item2.Item2, .6)); } internal string gev(CompanionWindow w) { return $"{w.Profile.Name} {dock.FeetOf(w).Value.Item1:F0},{dock.FeetOf(w).Value.Item2:F0}"; } internal bool gew(string n) { return SelfTest.FirstAbility(n) == this.flashes[0]; } internal bool gex(int j) { return this.flashes[j] == SelfTest.FirstAbility(five[(first + j) % five.Length]); } internal bool gey(KeyValuePair<string, double[]> p) { return SelfTest.Near(app.Dock.ResidentFeet.Value.Item1, app.Dock.Design.Feet(p.Value).Item1, .6); } internal string gez(CompanionWindow w) { return $"{w.Profile.Name} {arcade.FeetOf(w)?.Item1:F0},{arcade.FeetOf(w)?.Item2:F0}"; } internal string gfa(CompanionWindow w) { return $"{w.Profile.Name} {starter.FeetOf(w)?.Item1:F0},{starter.FeetOf(w)?.Item2:F0}"; } }
    /// <summary>
    /// gfl returns the dock's bounds as one Box while the dock is visible, or an empty array
    /// otherwise. gfm hands those boxes to LauncherPlacement.UtilityOrigin as its last argument.
    /// gfn accepts a window within 1 unit of that origin on both axes. gfo ignores its arguments
    /// and returns gate.Task, so a file drop routed here finishes only when a result is set on
    /// gate.
    /// </summary>
    sealed class uk { public App app; public System.Threading.Tasks.TaskCompletionSource<IReadOnlyList<FileDropResult>> gate; public uk() { } internal Box[] gfl() { var mine = this.app.Dock; return mine is not { IsVisible: true } ? [] : [new Box(mine.Left, mine.Top, mine.ActualWidth, mine.ActualHeight)]; } internal (double, double) gfm(Window w, CompanionWindow c) { return LauncherPlacement.UtilityOrigin(SelfTest.BodyBox(c), (w.Width, w.Height), LauncherWindow.WorkArea(c), this.gfl()); } internal bool gfn(Window w, CompanionWindow c) { var spot = this.gfm(w, c); return double.Abs(w.Left - spot.Item1) < 1 && double.Abs(w.Top - spot.Item2) < 1; } internal System.Threading.Tasks.Task<IReadOnlyList<FileDropResult>> gfo(IReadOnlyList<string> a, string b, FileDropOperation c) { return this.gate.Task; } }
    /// <summary>
    /// gft opens the launcher for the companion and waits .6 through bbm. It then clicks the first
    /// button whose item is an active Web shortcut, and First throws if there is none. gfs returns
    /// null when no effect window has the requested Kind.
    /// </summary>
    sealed class un { public App app; public List<string> opened; public un() { } internal CompanionWindow gfq(string name) { return this.app.Companion(name); } internal void gfr(string t) { opened.Add(t); } internal ButtonEffectWindow gfs(string kind) { return this.app.EffectWindows.OfType<ButtonEffectWindow>().FirstOrDefault(e => e.Kind == kind); } internal async Task<ShortcutButton> gft(CompanionWindow c) { app.OpenLauncher(c); await SelfTest.Delay(.6); var item = app.Launcher.Buttons.First(x => x.Item is { IsActive: true, Kind: ShortcutKind.Web }); item.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent)); return item; } }
    /// <summary>
    /// gfz accepts a name only if it is in neither backdrops nor artGaps. ggd keeps the smallest
    /// Top seen, which on screen is the highest point bastion reached. gge and ggf both write to
    /// moved, so it ends as the largest vertical drift of either companion from its stored
    /// baseline. ggg records copied text and reports success.
    /// </summary>
    sealed class ur { public HashSet<string> backdrops; public HashSet<string> artGaps; public App app; public ShortcutStore store; public List<string> opened; public double lowest; public CompanionWindow bastion; public double moved; public CompanionWindow nova; public double novaTop; public CompanionWindow astra; public double astraTop; public List<string> copied; public CompanionWindow knight; public ur() { } internal bool gfz(string m) { return !this.backdrops.Contains(m) && !this.artGaps.Contains(m); } internal CompanionWindow gga(string name) { return this.app.Companion(name); } internal Shortcut ggb(string id) { return this.store.Item(id); } internal void ggc(string t) { opened.Add(t); } internal void ggd(object sender, EventArgs e) { this.lowest = double.Min(this.lowest, this.bastion.Top); } internal void gge(object sender, EventArgs e) { this.moved = double.Max(this.moved, double.Abs(this.nova.Top - this.novaTop)); } internal void ggf(object sender, EventArgs e) { this.moved = double.Max(this.moved, double.Abs(this.astra.Top - this.astraTop)); } internal bool ggg(string t) { copied.Add(t); return true; } internal bool ggh(CompanionWindow c) { return c.IsVisible && c != this.knight; } internal string ggi(string n) { return n + " " + this.gga(n).CurrentPose; } }
    /// <summary>
    /// ggk builds a path of the form "Characters/" plus the folder, the frame name and ".png", then
    /// resolves it through PackAssets.Resolve; for frame "idle" the path ends in "/idle.png".
    /// </summary>
    sealed class us { public CharacterInfo c; public Func<string, string> ggj; public us() { } internal string ggk(string f) { return PackAssets.Resolve("Characters/" + c.Folder + "/" + f + ".png"); } }
    /// <summary>
    /// ggp starts every pack walking in one direction and samples it 60 times, .04 apart. It
    /// collects distinct frames and clears a pack's mirrored flag if any sample disagrees with
    /// Facing &lt; 0. It saves a screenshot with astra at sample 20. ggq prints results beside
    /// right, for example "X 8/8 frames, ways -1/1". ggs treats bbs's pair as a horizontal range
    /// and tests for overlap with the dock, inset 1 on each side, and with the body's vertical span
    /// scaled by Height. ggx also matches when both values are null.
    /// </summary>
    sealed class uv { public App app; public List<CompanionWindow> packs; public Action<string, Window[]> save; public CompanionWindow astra; public Dictionary<string, (int, bool, int)> right; public double edge; public int way; public DockWindow dock; public Dictionary<string, int> posesBefore; public Dictionary<string, int> timed; public Dictionary<string, (double?, double?)> homes; public SettingsWindow settings; public uv() { } internal CompanionWindow ggo(string name) { return this.app.Companion(name); } internal async Task<Dictionary<string, (int, bool, int)>> ggp(int direction, string shot) { var seen = packs.ToDictionary(c => c.Profile.Name, c => new HashSet<System.Windows.Media.ImageSource>()); var mirrored = packs.ToDictionary(c => c.Profile.Name, c => true); var way = new Dictionary<string, int>(); foreach (var c in packs) { c.BeginWalk(.1, direction); way[c.Profile.Name] = c.Facing; } for (var i = 0; i < 60; i++) { await SelfTest.Delay(.04); foreach (var c in packs.Where(c => c.IsWalking)) { if (c.Shown is { } frame) seen[c.Profile.Name].Add(frame); if (c.WalkMirrored != way[c.Profile.Name] < 0) mirrored[c.Profile.Name] = false; } if (i == 20) save(shot, [.. packs.Concat([astra])]); } await SelfTest.WaitForWalks([.. packs]); return packs.ToDictionary(c => c.Profile.Name, c => (seen[c.Profile.Name].Count, mirrored[c.Profile.Name], way[c.Profile.Name])); } internal string ggq(KeyValuePair<string, (int, bool, int)> kv) { return $"{kv.Key} {kv.Value.Item1}/{(right[kv.Key]).Item1} frames, ways {kv.Value.Item3}/{right[kv.Key].Item3}"; } internal void ggr() { astra.Left = edge - way * SelfTest.BodyWidth(astra) * 1.5; astra.Top = dock.Top + dock.Height - astra.Height; } internal bool ggs(CompanionWindow c) { return SelfTest.BodySpan(c).Item2 > this.dock.Left + 1 && SelfTest.BodySpan(c).Item1 < this.dock.Left + this.dock.Width - 1 && c.Top + c.Body.MaxY * c.Height > this.dock.Top && c.Top + c.Body.Y * c.Height < this.dock.Top + this.dock.Height; } internal bool ggt(CompanionWindow c) { return !ggs(c); } internal bool ggu(CompanionWindow c) { return c.RestingPosesShown > posesBefore[c.Profile.Name]; } internal bool ggv(CompanionWindow c) { return c.RestingPosesShown == posesBefore[c.Profile.Name]; } internal bool ggw(CompanionWindow c) { return c.RestingPosesShown > timed[c.Profile.Name]; } internal bool ggx(CompanionWindow c) { return c.Profile.X == homes[c.Profile.Name].Item1 && c.Profile.Y == homes[c.Profile.Name].Item2; } internal bool ggy(CompanionWindow c) { return c.Profile.X != homes[c.Profile.Name].Item1; } internal T ggz<T>(string name) where T : FrameworkElement { return SelfTest.AllElements(this.settings).OfType<T>().FirstOrDefault(e => AutomationProperties.GetName(e) == name); } }
    /// <summary>
    /// ghc polls every .1 for up to 900 times while a duel runs, collecting effect names, flash
    /// texts, and whether any seated non-robot shows low health. It saves one shot at poll 40. Once
    /// EndAt is set it records the title, event count and fainted poses, repeating only while the
    /// recorded title stays null. A duel still running after the last poll is ended. ghd throws if
    /// the name is absent from lineup.
    /// </summary>
    sealed class va { public Action<string, Window[]> save; public DockWindow dock; public (string, int, bool)[] lineup; public va() { } internal async Task<(HashSet<string>, HashSet<string>, bool, List<string>, string, int)> ghc(DockWindow dock, string shot) { var art = new HashSet<string>(); var labels = new HashSet<string>(); var low = false; var fainted = new List<string>(); var saved = false; string title = null; int events = 0; dock.StartDuel(); for (var i = 0; i < 900 && dock.Dueling; i++) { await SelfTest.Delay(.1); foreach (var e in dock.Effects.Showing()) art.Add(e); foreach (var t in dock.Effects.FlashTexts) labels.Add(t); if (dock.SeatWindows.Any(w => w.LowHealthShowing && Characters.Find(w.Profile.Name) is { Robot: false })) low = true; if (!saved && i == 40) { save(shot, []); saved = true; } if (dock.Duel is { } d && d.EndAt != null && title == null) { title = d.Title; events = d.Battle.Events.Count; fainted = dock.SeatWindows.Where(w => w.Fainted).Select(w => w.Profile.Name + " " + w.CurrentPose).ToList(); save(shot + "-decided", []); } } if (dock.Dueling) dock.EndDuel(); await SelfTest.Delay(1); return (art, labels, low, fainted, title, events); } internal bool ghd(CompanionWindow w) { return dock.FeetOf(w) is { } f&&DockDesign.SideAt (f.Item1)==System.Linq.Enumerable.First<(string,int,bool)>(this.lineup, l => l.Item1 == w.Profile.Name).Item2; } }
    /// <summary>
    /// ghh files a missing asset under heldFrames when its path starts with either listed character
    /// prefix, and under missing otherwise. ghk switches to each design in turn. It waits .8, plays
    /// every toy in HitOrder, activates the Bag and waits .7, then waits a final 5.5 before
    /// returning.
    /// </summary>
    sealed class vf { public HashSet<string> heldFrames; public List<string> missing; public DockWindow knight; public List<DockDesign> designs; public App app; public vf() { } internal void ghh(string relative) { if (!File.Exists(PackAssets.Resolve(relative))) { if (relative.StartsWith("Characters/dino-", StringComparison.Ordinal) || relative.StartsWith("Characters/armored-crab/", StringComparison.Ordinal)) heldFrames.Add(relative); else missing.Add(relative); } } internal bool ghi(DockRegion k) { return this.knight.ToyAge(k) != null; } internal bool ghj(DockRegion k) { return this.knight.ToyAge(k) == null; } internal async Task ghk() { foreach (var design in designs) { app.SetDockDesign(design.Key); await SelfTest.Delay(.8); var d = app.Dock; foreach (var k in RevisedDock.HitOrder) d.PlayToy(k); d.ActivateToy(DockRegion.Bag); await SelfTest.Delay(.7); } await SelfTest.Delay(5.5); } }
    /// <summary>
    /// ghn renders with only this kind's toy given age and diffs the result against a.rest. It
    /// samples every second pixel of an 880 by 732 buffer with 4 bytes per pixel, so both arrays
    /// must be at least that size. A change counts when the first three channels differ by 40 or
    /// more in total, for example 20+15+5. Pixel x=100, y=200 reads offset 704400 and maps to point
    /// (50, 265.2), which is tested against the toy box called with Inset(-45,-45).
    /// </summary>
    struct vh { public RevisedDock r; public byte[] rest; }
    struct vj { public Box toy; }
    sealed class vi { public DockRegion kind; public vi() { } internal (int, int) ghn(double age, ref vh a, ref vj b) { var current = SelfTest.Paint(a.r, k => k == this.kind ? age : null); int outside = 0, inside = 0; for (int y = 0; y < 732; y += 2) for (int x = 0; x < 880; x += 2) { int o = (y * 880 + x) * 4; if (System.Math.Abs(current[o] - a.rest[o]) + System.Math.Abs(current[o + 1] - a.rest[o + 1]) + System.Math.Abs(current[o + 2] - a.rest[o + 2]) >= 40) { if (b.toy.Inset(-45, -45).Contains(x / 2.0, 365.2 - y / 2.0)) inside++; else outside++; } } return (inside, outside); } }
    /// <summary>
    /// gia updates last on every frame but adds a gap only while measuring and when time has
    /// advanced, so a repeated timestamp is skipped. Frames at 100 and 116.7 ms add a 16.7 gap. gid
    /// reports a side's lineup count and its pack, or "mixed" when the packs differ. An empty side
    /// yields "0 mixed".
    /// </summary>
    sealed class vr { public List<double> gaps; public List<double> ticks; public bool measuring; public double? last; public DockWindow dock; public Action<double> ghy; public Func<int, string> ghz; public vr() { } internal void gia(object sender, EventArgs e) { var now = ((System.Windows.Media.RenderingEventArgs)e).RenderingTime.TotalMilliseconds; if (this.measuring && this.last is { } previous && now > previous) gaps.Add(now - previous); this.last = now; } internal void gib(double ms) { if (this.measuring) ticks.Add(ms); } internal void gic(double ms) { if (this.measuring) ticks.Add(ms); } internal string gid(int side) { return $"{dock.Lineup.Count(l => l.Item2 == side)} {(dock.Lineup.Where(l => l.Item2 == side).Select(l => Characters.Find(l.Item1).Pack).Distinct().Count() == 1 ? Characters.Find(dock.Lineup.First(l => l.Item2 == side).Item1).Pack : "mixed")}"; } }
    /// <summary>
    /// gij overwrites any existing PNG of the same name. gin flips y against UnitHeight and scales
    /// both axes. With UnitHeight 100 and Scale 2, point (10,30) becomes (20,140) before conversion
    /// to screen. gio walks the bag in steps of 2 from an inset of 1, with (int)(W/2) columns, so W
    /// must be at least 2. With W=10, i=7 gives (X+5, Y+3). gip wants a point outside the bag
    /// outline whose top window is the raptor. The Visit predicates serve as wait conditions for
    /// interaction or departure.
    /// </summary>
    sealed class vu { public string output; public List<(string, string)> opened; public DockWindow dock; public Box bag; public (double, double)[] bagOutline; public System.IntPtr raptorHandle; public CompanionWindow raptor; public Func<bool> gii; public vu() { } internal void gij(System.Windows.Media.Imaging.BitmapSource image, string name) { using var stream = File.Create(Path.Combine(output, name + ".png")); var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder(); encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(image)); encoder.Save(stream); } internal void gik(string kind, string target) { opened.Add((kind, target)); } internal bool gil(CompanionWindow w) { return dock.FeetOf(w) is { } f&&RevisedDock.Inside(RevisedDock.StandingFloor,f.Item1,f.Item2); } internal string gim(CompanionWindow w) { return $"{w.Profile.Name} {dock.FeetOf(w)}"; } internal System.IntPtr gin(double x, double y) { var point = dock.PointToScreen(new(x * dock.Scale, (dock.Design.UnitHeight - y) * dock.Scale)); return Native.TopWindowAt((int)point.X, (int)point.Y); } internal (double, double) gio(int i) { return (bag.X + 1 + i % (int)(bag.W / 2) * 2, bag.Y + 1 + i / (int)(bag.W / 2) * 2); } internal bool gip((double, double) p) { return !RevisedDock.Inside(this.bagOutline, p.Item1, p.Item2) && gin(p.Item1, p.Item2) == this.raptorHandle; } internal bool giq() { return dock.Visit is { Interacted: true }; } internal bool gir() { return dock.Visit == null; } internal bool gis() { return dock.Visit is { Interacted: true }; } internal bool git() { return dock.Visit == null; } internal bool giu() { return dock.Visit is { Interacted: true }; } internal bool giv() { return dock.Visit == null; } internal bool giw() { return dock.Visit is { Interacted: true }; } internal bool gix() { return dock.Visit == null; } internal bool giy() { return dock.Visit == null; } internal bool giz() { return dock.Visit is { Interacted: true }; } internal bool gja() { return dock.Visit == null; } internal bool gjb() { return dock.Visit is { Interacted: true }; } internal bool gjc() { return dock.Visit == null; } internal bool gjd() { return dock.Visit == null; } internal bool gje() { return dock.Visit == null; } internal bool gjf(string n) { return n == this.raptor.Profile.Name; } }
    sealed partial class wa { public App app; public List<CompanionWindow> packs; public Action<string, Window[]> save; public Dictionary<string, (int, bool, int)> rightWalk; public List<(string, string)> opened; public Action<string, string> gjo; public wa() { } internal CompanionWindow gjp(string n) { return this.app.Companion(n); } }
}
