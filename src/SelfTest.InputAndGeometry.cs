/*
 * Static helpers that a self-test uses to drive and inspect the running UI. Some push simulated
 * input into WPF: key presses, menu clicks and resize drags. Others walk logical trees and menus,
 * or read companion geometry such as body boxes, team halves and facing. Further helpers snapshot
 * settings files for byte comparison, render the dock off-screen and count differing pixels,
 * report private memory after a forced collection, and compute percentiles. The many Wait methods
 * are plain Task.Delay wrappers, and PackHost is an HttpMessageHandler that answers requests
 * itself and counts them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Drawing.Drawing2D;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Runtime.Versioning;
using Microsoft.Win32;
using UiaPeer = System.Windows.Automation.Peers.AutomationPeer;
using UiaProperty = System.Windows.Automation.AutomationProperty;

namespace CompanionDock
{
    internal static partial class SelfTest
    {
        /// <summary>
        /// Win32 messages that mark the start and end of a modal size/move loop, so handlers
        /// watching for a user drag run around the programmatic change.
        /// </summary>
        private const int WM_ENTERSIZEMOVE = 0x0231;
        private const int WM_EXITSIZEMOVE = 0x0232;

        // Resizes and moves the window the way a user drag would, wrapped in the size/move messages.
        internal static void ResizeLive(Window w, double? width, double? height, double moveBy = 0)
        {
            var handle = new WindowInteropHelper(w).Handle;
            // SendMessage is synchronous, so the window has handled the start message before any
            // size changes below.
            Native.SendMessage(handle, WM_ENTERSIZEMOVE, IntPtr.Zero, IntPtr.Zero);
            // Explicit sizes need content sizing switched off; a pure move leaves the current
            // SizeToContent mode alone.
            if (width.HasValue || height.HasValue)
                w.SizeToContent = SizeToContent.Manual;
            if (width is double newWidth)
                w.Width = newWidth;
            if (height is double newHeight)
                w.Height = newHeight;
            w.Left += moveBy;
            // Forces layout now, so the exit message is handled against the new size rather than a
            // pending one.
            w.UpdateLayout();
            Native.SendMessage(handle, WM_EXITSIZEMOVE, IntPtr.Zero, IntPtr.Zero);
        }

        internal static Task SizeWait(double seconds) => Task.Delay(TimeSpan.FromSeconds(seconds));

        internal static void PressKey(Key key)
        {
            // Input needs a PresentationSource; with no active source the press is skipped without
            // any signal.
            var source = Keyboard.PrimaryDevice.ActiveSource;
            if (source == null)
                return;
            // Down then up, each raised as a preview event through InputManager, so it passes
            // through normal input processing; the timestamp comes from TickCount.
            foreach (var routed in new[] { Keyboard.PreviewKeyDownEvent, Keyboard.PreviewKeyUpEvent })
                InputManager.Current.ProcessInput(
                    new KeyEventArgs(Keyboard.PrimaryDevice, source, Environment.TickCount, key) { RoutedEvent = routed });
        }

        internal static MenuItem? FindMenuItem(ItemsControl menu, params string[] path)
        {
            ItemsControl current = menu;
            foreach (var step in path)
            {
                // Headers match only as exact strings, so items with non-string headers never
                // match; the first of several equal headers wins, and non-MenuItem entries are
                // ignored.
                var next = current.Items.OfType<MenuItem>().FirstOrDefault(i => i.Header as string == step);
                if (next == null)
                    return null;
                current = next;
            }
            // With an empty path the result is the menu itself if it is a MenuItem, otherwise
            // null.
            return current as MenuItem;
        }

        // True when the companion's body lies inside its team's half of the work area.
        internal static bool InsideHalf(CompanionWindow c, int team)
        {
            // Body holds fractions of the window size: with Left 100, Width 200 and Body.X 0.25,
            // the body's left edge is at 150.
            var (areaLeft, areaRight) = c.WorkArea();
            var (halfLeft, halfRight) = Parties.Half(areaLeft, areaRight, team);
            var body = c.Body;
            // Allows the body to overhang each half's edge by up to 0.6 units and still count as
            // inside.
            return c.Left + body.X * c.Width >= halfLeft - 0.6 && c.Left + body.MaxX * c.Width <= halfRight + 0.6;
        }

        /// <summary>
        /// Produces text such as "Name 120, Other 480", with Left rounded to whole units.
        /// </summary>
        internal static string DescribeLefts(IEnumerable<CompanionWindow> group) =>
            string.Join(", ", group.Select(c => $"{c.Profile.Name} {c.Left:F0}"));

        internal static IEnumerable<DependencyObject> LogicalTree(DependencyObject root)
        {
            // Depth-first pre-order: the root comes first, then each child's whole subtree;
            // logical children that are not DependencyObjects, such as strings, are skipped and
            // the walk is lazy.
            yield return root;
            foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
                foreach (var descendant in LogicalTree(child))
                    yield return descendant;
        }

        internal static Task MenuWait(double seconds) => Task.Delay(TimeSpan.FromSeconds(seconds));

        /// <summary>
        /// Null when nothing has keyboard focus or the focused element is not inside a window.
        /// </summary>
        internal static Window? FocusedWindow() =>
            Keyboard.FocusedElement is DependencyObject focused ? Window.GetWindow(focused) : null;

        internal static CompanionWindow? FocusedCompanion() => FocusedWindow() as CompanionWindow;

        /// <summary>
        /// Any other window, and null, reports "none".
        /// </summary>
        internal static string FocusName(Window? w) => w switch
        {
            CompanionWindow c => c.Profile.Name,
            DockWindow => "the dock",
            _ => "none",
        };

        internal static void PressFocusKey(Key key)
        {
            var source = Keyboard.PrimaryDevice.ActiveSource;
            if (source == null)
                return;
            foreach (var routed in new[] { Keyboard.PreviewKeyDownEvent, Keyboard.PreviewKeyUpEvent })
                InputManager.Current.ProcessInput(
                    new KeyEventArgs(Keyboard.PrimaryDevice, source, Environment.TickCount, key) { RoutedEvent = routed });
        }

        /// <summary>
        /// Each window type exposes focus visibility through its own property; any other window
        /// counts as not showing focus.
        /// </summary>
        internal static bool ShowsFocus(Window? w) =>
            w is CompanionWindow { FocusRingShown: true } || w is DockWindow { ShowsToyFocus: true };

        /// <summary>
        /// Items whose Header is not a string appear as null entries.
        /// </summary>
        internal static string[] MenuHeaders(ItemsControl menu) =>
            menu.Items.OfType<MenuItem>().Select(i => i.Header as string).ToArray()!;

        internal static MenuItem? FindFocusMenuItem(ItemsControl menu, params string[] path)
        {
            ItemsControl current = menu;
            foreach (var step in path)
            {
                var next = current.Items.OfType<MenuItem>().FirstOrDefault(i => i.Header as string == step);
                if (next == null)
                    return null;
                current = next;
            }
            return current as MenuItem;
        }

        /// <summary>
        /// Raises Click directly, without opening the menu; a null item does nothing, so a failed
        /// lookup can be passed straight in.
        /// </summary>
        internal static void ClickItem(MenuItem? item) => item?.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));

        internal static Task FocusWait(double seconds) => Task.Delay(TimeSpan.FromSeconds(seconds));

        internal static bool FocusNear(double a, double b, double e) => Math.Abs(a - b) <= e;

        /// <summary>
        /// Null when no choice has exactly that name.
        /// </summary>
        internal static CompanionBrowserWindow.Choice? ChoiceNamed(DockWindow d, string name) =>
            d.CompanionChoices().FirstOrDefault(c => c.Name == name);

        internal static string FirstAbility(string name) => ThreeActionCatalog.Shared.AbilityName(name, 0);

        internal static IEnumerable<DependencyObject> BrowserTree(DependencyObject root)
        {
            yield return root;
            foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
                foreach (var descendant in BrowserTree(child))
                    yield return descendant;
        }

        internal static Task BrowserWait(double seconds) => Task.Delay(TimeSpan.FromSeconds(seconds));

        // Every saved settings file under the folder, keyed by path, with its bytes.
        internal static Dictionary<string, byte[]> ReadSettingsFiles(string dir) =>
            new[] { "shortcuts.json", "shortcuts.previous.json", "shortcuts.migration.json", "launcher-positions.json" }
                .Select(n => Path.Combine(dir, n))
                .Where(File.Exists)
                .Concat(new[] { "ShortcutImages", "SavedSetups" }
                    .Select(n => Path.Combine(dir, n))
                    .Where(Directory.Exists)
                    .SelectMany(d => Directory.GetFiles(d)))
                .ToDictionary(f => f, File.ReadAllBytes);

        /// <summary>
        /// Equal when both hold the same paths with byte-identical contents; the count check plus
        /// one-way lookup rules out extra keys in b. Keys are full paths, so both snapshots must
        /// use the same folder string.
        /// </summary>
        internal static bool SameFiles(Dictionary<string, byte[]> a, Dictionary<string, byte[]> b) =>
            a.Count == b.Count && a.All(p => b.TryGetValue(p.Key, out var other) && other.AsSpan().SequenceEqual(p.Value));

        internal static Task RestoreWait(double seconds) => Task.Delay(TimeSpan.FromSeconds(seconds));

        /// <summary>
        /// Scales the fractional Body rectangle to window units: with Top 50, Height 300 and Body.Y
        /// 0.5, the top edge is at 200.
        /// </summary>
        internal static Box BodyBox(CompanionWindow c) =>
            new Box(c.Left + c.Body.X * c.Width, c.Top + c.Body.Y * c.Height, c.Body.W * c.Width, c.Body.H * c.Height);

        internal static Task BodyWait(double seconds) => Task.Delay(TimeSpan.FromSeconds(seconds));

        // Horizontal distance between the two centres, in units of 30% of the reference width.
        private static double CatOffset(Window? cat, Window astra) =>
            cat != null
                ? (cat.Left + cat.Width / 2 - (astra.Left + astra.Width / 2)) / (astra.Width * 0.3)
                : double.NaN;

        internal static Task CatWait(double seconds) => Task.Delay(TimeSpan.FromSeconds(seconds));

        /// <summary>
        /// A Facing of zero counts as right.
        /// </summary>
        internal static string FacingSuffix(CompanionWindow c) => c.Facing >= 0 ? "-right" : "-left";

        internal static Task FacingWait(double seconds) => Task.Delay(TimeSpan.FromSeconds(seconds));

        internal static string WalkFacingSuffix(CompanionWindow c) => c.Facing >= 0 ? "-right" : "-left";

        internal static Task WalkWait(double seconds) => Task.Delay(TimeSpan.FromSeconds(seconds));

        internal static bool WalkNear(double a, double b, double tolerance) => Math.Abs(a - b) <= tolerance;

        internal static (double, double) BodySpan(CompanionWindow c) =>
            (c.Left + c.Body.X * c.Width, c.Left + c.Body.MaxX * c.Width);

        /// <summary>
        /// Never below 1, so a zero-width body gives 1 rather than 0.
        /// </summary>
        internal static double BodyWidth(CompanionWindow c) => Math.Max(1, c.Body.W * c.Width);

        // Waits up to ten seconds for every given companion to stop walking.
        internal static async Task WaitForWalks(params CompanionWindow[] companions)
        {
            // 200 polls of 50 ms make the ten-second cap; it ends early once none is walking,
            // returns at once for an empty list, and ends silently on timeout.
            for (int i = 0; i < 200 && companions.Any(c => c.IsWalking); i++)
                await WalkWait(0.05);
        }

        internal static IEnumerable<DependencyObject> PanelTree(DependencyObject root)
        {
            yield return root;
            foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
                foreach (var descendant in PanelTree(child))
                    yield return descendant;
        }

        internal static Task PanelWait(double seconds) => Task.Delay(TimeSpan.FromSeconds(seconds));

        internal static Task PixelWait(double seconds) => Task.Delay(TimeSpan.FromSeconds(seconds));

        internal static bool PixelNear(double a, double b, double tolerance) => Math.Abs(a - b) <= tolerance;

        // Number of pixels whose channels differ by more than 24; int.MaxValue when the sizes differ.
        internal static int CountDifferentPixels(BitmapSource a, BitmapSource b)
        {
            // Checking sizes first guarantees both buffers below have the same length.
            if (a.PixelWidth != b.PixelWidth || a.PixelHeight != b.PixelHeight)
                return int.MaxValue;
            // Four bytes per pixel and no row padding, which holds for 32-bit formats such as
            // Pbgra32.
            int stride = a.PixelWidth * 4;
            var first = new byte[stride * a.PixelHeight];
            var second = new byte[first.Length];
            a.CopyPixels(first, stride, 0);
            b.CopyPixels(second, stride, 0);
            int different = 0;
            // One step per pixel, which counts once however many channels differ: a blue
            // difference of 25 counts, but 24 in every channel does not.
            for (int i = 0; i < first.Length; i += 4)
            {
                if (Math.Abs(first[i] - second[i]) > 24 || Math.Abs(first[i + 1] - second[i + 1]) > 24
                    || Math.Abs(first[i + 2] - second[i + 2]) > 24 || Math.Abs(first[i + 3] - second[i + 3]) > 24)
                    different++;
            }
            return different;
        }

        private static void NoteMissingArt(string resource, ICollection<string> missing)
        {
            // The name is recorded without the .png extension.
            if (!File.Exists(PackAssets.Resolve(resource + ".png")))
                missing.Add(resource);
        }

        internal static long PrivateMegabytes()
        {
            // Collect, run finalizers, then collect again, so objects released by finalizers are
            // also reclaimed before measuring.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
            var process = Process.GetCurrentProcess();
            // Refresh drops cached process values so the reading is current.
            process.Refresh();
            // Integer division truncates: 157,286,399 bytes gives 149.
            return process.PrivateMemorySize64 / (1024 * 1024);
        }

        internal static Task ArtWait(double seconds) => Task.Delay(TimeSpan.FromSeconds(seconds));

        internal static bool ArtNear(double a, double b, double tolerance) => Math.Abs(a - b) <= tolerance;

        // Paints the dock at double scale into an 880x732 bitmap and returns its raw pixels.
        internal static byte[] RenderDock(RevisedDock dock, Func<DockRegion, double?> age)
        {
            var visual = new DrawingVisual();
            using (var dc = visual.RenderOpen())
            {
                // Everything drawn is doubled, so content at logical (440, 366) lands at the
                // bitmap's bottom-right corner.
                dc.PushTransform(new ScaleTransform(2, 2));
                // The back layer is drawn first, so the front layer paints over it.
                RevisedPaint.Back(dc, visual, dock, age, false, 880, null);
                RevisedPaint.Front(dc, visual, dock, age, false, 880, null);
            }
            // At 96 DPI one device-independent unit is one bitmap pixel, and Pbgra32 gives the
            // four bytes per pixel the buffer below assumes.
            var bitmap = new RenderTargetBitmap(880, 732, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            var pixels = new byte[880 * 4 * 732];
            // Stride is 880 × 4 = 3520 bytes per row, 2,576,640 bytes in all.
            bitmap.CopyPixels(pixels, 880 * 4, 0);
            return pixels;
        }

        /// <summary>
        /// Uses the same collect-then-measure steps as PrivateMegabytes.
        /// </summary>
        internal static long MemoryMegabytes()
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
            var process = Process.GetCurrentProcess();
            process.Refresh();
            return process.PrivateMemorySize64 / (1024 * 1024);
        }

        internal static Task MemoryWait(double seconds) => Task.Delay(TimeSpan.FromSeconds(seconds));

        internal static Task TimingWait(double seconds) => Task.Delay(TimeSpan.FromSeconds(seconds));

        internal static double Percentile(List<double> values, double p)
        {
            if (values.Count == 0)
                return 0;
            // Sorts a copy, so the caller's list keeps its order.
            var sorted = values.OrderBy(v => v).ToList();
            // Nearest-rank with p as a fraction: for 10 values, p 0.95 gives ceil(9.5) − 1 = 9,
            // the largest, and p 0.5 gives index 4; the clamp keeps p 0 or above 1 in range.
            return sorted[Math.Clamp((int)Math.Ceiling(p * sorted.Count) - 1, 0, sorted.Count - 1)];
        }

        /// <summary>
        /// Names in Characters.All order whose Pack equals pack exactly; empty when none match.
        /// </summary>
        internal static string[] PackCharacters(string pack) =>
            Characters.All.Where(c => c.Pack == pack).Select(c => c.Name).ToArray();

        /// <summary>
        /// Bounding box of points added one at a time.
        /// </summary>
        private readonly record struct Spread(double MinX, double MinY, double MaxX, double MaxY)
        {
            // Union starting point: the reversed extremes make the first update take the values.
            public static readonly Spread None = new(double.MaxValue, double.MaxValue,
                                                     double.MinValue, double.MinValue);
            /// <summary>
            /// Returns a new value, since the struct is immutable; the result must be kept.
            /// </summary>
            public Spread Union(double x, double y) =>
                new(Math.Min(MinX, x), Math.Min(MinY, y), Math.Max(MaxX, x), Math.Max(MaxY, y));
            /// <summary>
            /// MinX exceeds MaxX only while no point has been added to None, so an empty spread
            /// prints "(none)"; otherwise coordinates are rounded to whole numbers.
            /// </summary>
            public override string ToString() =>
                MinX > MaxX ? "(none)"
                            : $"(x {MinX:0}–{MaxX:0}, y {MinY:0}–{MaxY:0})";
        }

        // A local update server for the self-test: answers the update host with the archive;
        // anything else gets a 404.
        private sealed class PackHost(byte[] archive) : HttpMessageHandler
        {
            /// <summary>
            /// Counts every request, including ones answered with 404.
            /// </summary>
            public int Asked;
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel)
            {
                Asked++;
                // Only the host is compared, so any path or query on it gets the archive; a
                // request with no URI gets 404.
                if (request.RequestUri?.Host != "updates.vendor.example")
                    return Task.FromResult(new HttpResponseMessage(System.Net.HttpStatusCode.NotFound));
                var response = new HttpResponseMessage(System.Net.HttpStatusCode.OK);
                // The same byte array is served for every matching request.
                response.Content = new ByteArrayContent(archive);
                return Task.FromResult(response);
            }
        }
    }
}
