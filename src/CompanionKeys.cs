/*
 * Pure helpers with no UI: arrow-key steps and Tab order for the dock and companions, the spoken
 * status and party text, the landing animation's timing, pose placement and pixel cleaning, and
 * the launcher grid's geometry. Nothing keeps state between calls apart from readonly tables. The
 * pieces connect through their data. A profile from LandingProfile.Parse drives Clean on
 * premultiplied BGRA buffers. VisibleBounds turns those pixels into the normalised Box that Place
 * and Placed work with. FrameIndex, BlendProgress and Mix pick and blend frames as time passes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace CompanionDock;

/// Pure keyboard navigation shared by the dock and the figures.
public static class CompanionKeys
{
	public const string Help = "Press Enter or click for its shortcuts. Tab moves to the next companion. The menu key or a right-click opens its menu. Drag it or use the arrow keys to move it (Shift for a single step). Drop files on it to copy or move them to a saved folder.";
	public const string DockHelp = "The left and right arrow keys choose a toy; Enter or Space uses it; the menu key opens its menu. Ctrl with the arrow keys moves the dock; Ctrl+Shift+Right or Up makes it wider, Left or Down narrower. Hide Dock in its menu, like the arrows beside it, hides it at the left, right or bottom edge. Tab moves to the companions.";

	/// <summary>
	/// Without Ctrl, or with no arrow held, there is no dock action (null). Ctrl+Shift resizes by
	/// 20 (Right/Up widen, Left/Down narrow), so Ctrl+Shift+Right gives (0, 0, 20). Ctrl alone
	/// moves by 10, so Ctrl+Left gives (-10, 0, 0). Opposite keys cancel to zero.
	/// </summary>
	public static (double X, double Y, double Scale)? DockStep(bool left, bool right, bool up, bool down, bool ctrl, bool shift)
		=> ctrl && (left || right || up || down)
			? shift ? (0, 0, (right || up ? 20 : 0) - (left || down ? 20 : 0)) : ((right ? 10 : 0) - (left ? 10 : 0), (down ? 10 : 0) - (up ? 10 : 0), 0)
			: null;

	/// Arrow movement; a fine step is one pixel.
	public static (double X, double Y) Step(bool left, bool right, bool up, bool down, bool fine)
	{
		var v = fine ? 1 : 10;
		// Opposite keys cancel. Right+Down gives (10, 10), or (1, 1) when fine.
		return ((right ? v : 0) - (left ? v : 0), (down ? v : 0) - (up ? v : 0));
	}

	/// <summary>
	/// Adding count-1 rather than subtracting 1 keeps the modulo non-negative. With count 3,
	/// backwards from 0 gives (0+2)%3 = 2, and forwards from 2 gives 0. With no selection (negative
	/// current), it starts at the first toy, or at the last when going backwards. An empty dock
	/// gives -1.
	/// </summary>
	public static int NextToy(int current, int count, bool backwards)
		=> count <= 0
			? -1
			: current < 0
				? backwards ? count - 1 : 0
				: (current + (backwards ? count - 1 : 1)) % count;

	/// <summary>
	/// The location always comes first, and the other parts follow in a fixed order joined by
	/// commas. For example: "on the dock, right team, fainted, strolling".
	/// </summary>
	public static string Status(string? dock, int? side, bool guest, bool fainted, string? health, bool walking, bool shortcutsOpen, bool receivingFiles, string? party = null)
	{
		// A side of 0 reads as the left team; any other value reads as the right team.
		var parts = new List<string> { dock is null ? "on the desktop" : $"on the {dock}{(side is { } ? $", {(side == 0 ? "left" : "right")} team" : "")}" };
		if (guest)
			parts.Add("dock-only guest");
		if (!string.IsNullOrEmpty(party))
			parts.Add(party);
		if (fainted)
			parts.Add("fainted");
		if (!string.IsNullOrEmpty(health))
			parts.Add(health);
		if (walking)
			parts.Add("strolling");
		if (shortcutsOpen)
			parts.Add("shortcuts open");
		if (receivingFiles)
			parts.Add("receiving files");
		return string.Join(", ", parts);
	}

	/// The next figure in Tab order: left to right, top to bottom.
	public static int Next(IReadOnlyList<(double X, double Y)> centers, int current, bool backwards)
	{
		if (centers.Count == 0)
			return -1;
		// X is rounded, so figures whose X values round to the same whole number are ordered by Y
		// instead. The result is column by column, left to right.
		var order = Enumerable.Range(0, centers.Count).OrderBy(i => Math.Round(centers[i].X)).ThenBy(i => centers[i].Y).ToList();
		var at = order.IndexOf(current);
		// A current index that is not in the list starts at the first figure in order, or the last
		// when going backwards. Otherwise it wraps around, as in NextToy.
		return at < 0 ? order[backwards ? order.Count - 1 : 0] : order[(at + (backwards ? order.Count - 1 : 1)) % order.Count];
	}

	/// <summary>
	/// Team 2 is the right team and any other number is the left. A party of fewer than two members
	/// gets no role, so (2, "Ava", "Ava", 3) reads "Team Right, leading".
	/// </summary>
	public static string Party(int team, string leader, string name, int members)
		=> (team == 2 ? "Team Right" : "Team Left") + (members < 2 ? "" : leader == name ? ", leading" : $", following {leader}");

	/// <summary>
	/// "red" becomes "Red", and an empty string is returned as it is.
	/// </summary>
	public static string ColorTitle(string color)
		=> color.Length == 0 ? color : char.ToUpperInvariant(color[0]) + color[1..];
}

/// Landing details for a pet's sprite.
public sealed record LandingProfile(double AlphaFloor, double? SourceHue, bool FitEachPose, bool DiscardDetachedEdgeFragments)
{
	/// Null for missing or unreadable details.
	public static LandingProfile? Parse(string? json)
	{
		if (string.IsNullOrWhiteSpace(json))
			return null;
		try
		{
			using var doc = JsonDocument.Parse(json);
			var root = doc.RootElement;
			// Only the literal true counts, so a string "true" or a missing property reads as
			// false.
			bool Flag(string name) => root.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.True;
			// The object check comes first, which short-circuits before TryGetProperty can run on
			// a non-object root. alphaFloor is the only required value and must be a JSON number.
			if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("alphaFloor", out var alpha) || alpha.ValueKind != JsonValueKind.Number)
				return null;
			double? hue = root.TryGetProperty("sourceHue", out var sourceHue) && sourceHue.ValueKind == JsonValueKind.Number
				? sourceHue.GetDouble()
				: null;
			return new(alpha.GetDouble(), hue, Flag("fitEachPose"), Flag("discardDetachedEdgeFragments"));
		}
		catch (JsonException)
		{
			return null;
		}
	}
}

/// Landing animation of the companions: frame timing, placement of the
/// poses and cleaning of their pixels.
public static class Landing
{
	/// Seconds each landing frame lasts.
	public static readonly double[] Durations = [.18, .12, .26, .22, .9];
	/// <summary>
	/// 1.68 seconds in all.
	/// </summary>
	public static double Duration => Durations.Sum();
	public static bool HoldsSettledFrame(string companion) => companion == "Ghost Captain";
	/// <summary>
	/// For the companion that holds its settled frame, no blend ever starts.
	/// </summary>
	public static double BlendProgress(double elapsed, string companion)
		=> HoldsSettledFrame(companion) ? 0 : BlendProgress(elapsed);

	/// The landing frame shown at <paramref name="elapsed"/>, or null once done.
	public static int? FrameIndex(double elapsed)
		=> FrameIndex(elapsed, Durations);

	public static double BlendProgress(double elapsed) => BlendProgress(elapsed, Duration);

	/// Frame <paramref name="durations"/> each last, in order.
	public static int? FrameIndex(double elapsed, IReadOnlyList<double> durations)
	{
		if (elapsed < 0)
			return null;
		var start = 0.0;
		for (var i = 0; i < durations.Count; i++)
		{
			// start is the running end time of frame i. At elapsed 0.2, frame 0 ends at 0.18 and
			// frame 1 at 0.30, so the result is 1. At 1.68 or later, it is null.
			start += durations[i];
			if (elapsed < start)
				return i;
		}
		return null;
	}

	/// Last <see cref="Blend"/> seconds of a <paramref name="duration"/>-long landing.
	public static double BlendProgress(double elapsed, double duration)
	{
		// Smoothstep over the last Blend seconds. With duration 1.68 the ramp runs from 1.5 to
		// 1.68, so elapsed 1.59 gives p = 0.5 and an eased value of 0.5. Before 1.5 the value is
		// 0, and after 1.68 it is 1.
		var p = Math.Clamp((elapsed - (duration - Blend)) / Blend, 0.0, 1.0);
		return p * p * (3 - 2 * p);
	}

	/// Where a pet's colour sits on the HSV hue wheel, for retinting it.
	public static double Hue(string color) => color switch
	{
		"red" => 0,
		"orange" => 0.075,
		"yellow" => 0.14,
		"green" => 0.33,
		_ => 0.9, // the default
	};

	/// <summary>
	/// Needs exactly five frames with positive sizes, where frame 4 is the settled pose. Each
	/// returned Box carries an offset in X and Y and the scale in W and H, so a pose coordinate c
	/// lands at X + c·W, which is the form Placed applies.
	/// </summary>
	public static Box[]? Place(Box idle, IReadOnlyList<Box> frames, bool fitEachPose)
	{
		if (frames.Count != 5)
			return null;
		var settled = frames[4];
		if (settled.H <= 0 || frames.Any(b => b is { H: <= 0 } or { W: <= 0 }))
			return null;
		// The scale at which the settled pose matches the idle pose's height.
		var reference = idle.H / settled.H;

		double ClampedScale(Box b)
		{
			// The height cap keeps a top margin of 0.015 above idle.MaxY. With fitEachPose, the
			// width cap of 0.97 leaves 0.015 on each side.
			var scale = Math.Min(reference, (idle.MaxY - 0.015) / b.H);
			if (fitEachPose)
				// Each pose also fits the width on its own.
				return Math.Min(scale, 0.97 / b.W);
			// Keep every pose inside the margins around the idle centre,
			// measured from the settled pose's centre.
			if (b.MaxX > settled.MidX)
				scale = Math.Min(scale, (0.985 - idle.MidX) / (b.MaxX - settled.MidX));
			if (b.X < settled.MidX)
				scale = Math.Min(scale, (idle.MidX - 0.015) / (settled.MidX - b.X));
			return scale;
		}
		// Without fitEachPose, every pose shares the smallest of these scales, so no pose outgrows
		// the others.
		var common = frames.Min(ClampedScale);
		return [.. frames.Select((b, i) =>
		{
			// Only the first pose (i == 0) is lifted, so its bottom sits above the settled pose's.
			var scale = fitEachPose ? ClampedScale(b) : common;
			// Only the first pose is lifted, by how far its bottom sits
			// above the settled pose's.
			var settledLift = i == 0 ? Math.Max(0, (settled.MaxY - b.MaxY) * scale) : 0;
			// The Max keeps the pose's top at least 0.015 from the top, even if that pushes its
			// bottom lower.
			var maxY = Math.Max(idle.MaxY - settledLift,
				0.015 + b.H * scale);
			// This offset puts the settled pose's centre on the idle centre.
			var midX = idle.MidX - settled.MidX * scale;
			// The width cap above guarantees both side margins can hold at once.
			var x = fitEachPose
				// Keep the pose inside the side margins.
				? Math.Min(0.985 - b.MaxX * scale, Math.Max(0.015 - b.X * scale, midX))
				: midX;
			// y + b.MaxY·scale equals maxY, so the pose's MaxY lands on maxY.
			return new Box(x, maxY - b.MaxY * scale, scale, scale);
		})];
	}

	/// A normalised box mapped into <paramref name="rect"/>.
	public static Box Placed(Box visible, Box rect)
		=> new(rect.X + visible.X * rect.W, rect.Y + visible.Y * rect.H, visible.W * rect.W, visible.H * rect.H);

	public const double Blend = 0.18;
	/// <summary>
	/// Four-way adjacency, so diagonal pixels do not join a fragment.
	/// </summary>
	static readonly (int X, int Y)[] Neighbours = [(-1, 0), (1, 0), (0, -1), (0, 1)];

	/// <summary>
	/// HSV to RGB with each value in 0 to 1. int(h·6) picks the sixth of the wheel. Callers wrap h
	/// into [0, 1), and h = 1 would fall into the last branch.
	/// </summary>
	static (double R, double G, double B) Rgb(double h, double s, double v)
	{
		var chroma = v * s;
		var x = chroma * (1 - Math.Abs(h * 6 % 2 - 1));
		var m = v - chroma;
		return (int)(h * 6) switch
		{
			0 => (chroma + m, x + m, m),
			1 => (x + m, chroma + m, m),
			2 => (m, chroma + m, x + m),
			3 => (m, x + m, chroma + m),
			4 => (x + m, m, chroma + m),
			_ => (chroma + m, m, x + m),
		};
	}

	/// <summary>
	/// Clamps to the byte range and rounds halves up, so 127.5 becomes 128.
	/// </summary>
	static byte Byte(double v) => (byte)Math.Round(Math.Clamp(v, 0, 255), MidpointRounding.AwayFromZero);

	/// Cleans one pose in place on its premultiplied BGRA bytes: clears alpha
	/// at or below the profile's floor, stretches the rest to full alpha,
	/// turns pixels near the profile's source hue to <paramref name="target"/>
	/// and, if the profile asks, discards small fragments at the edge.
	public static void Clean(byte[] bgra, int width, int height, LandingProfile profile, double target = 0, bool nova = false, bool blueCloak = false)
	{
		// Only saturated pixels close to the source hue are recoloured,
		// keeping their saturation and value.
		var floor = Math.Min(96, Math.Max(0, profile.AlphaFloor));
		// The floor is limited to 0 through 96. A trailing partial pixel is skipped.
		for (var i = 0; i + 3 < bgra.Length; i += 4)
		{
			double a = bgra[i + 3];
			if (a <= floor)
			{
				bgra[i] = bgra[i + 1] = bgra[i + 2] = bgra[i + 3] = 0;
				continue;
			}
			// Stretches alpha above the floor. With a floor of 40, alpha 254 becomes 255 and 147
			// becomes 127.5; values past 255 are capped.
			var alpha = Math.Min(255.0, (a - floor) * 255 / (254 - floor));
			// Un-premultiplies by the original alpha, capped at 1. The result is premultiplied
			// again by the new alpha at the end.
			double red = Math.Min(1, bgra[i + 2] / a),
				green = Math.Min(1, bgra[i + 1] / a),
				blue = Math.Min(1, bgra[i] / a);
			if (profile.SourceHue is { } source)
			{
				var max = Math.Max(red, Math.Max(green, blue));
				var chroma = max - Math.Min(red, Math.Min(green, blue));
				var saturation = max > 0 ? chroma / max : 0;
				if (chroma > 0 && saturation > .22)
				{
					// Standard RGB-to-HSV hue, as a fraction of the wheel in [0, 1) once wrapped.
					var hue = (max == red ? (green - blue) / chroma : max == green ? 2 + (blue - red) / chroma : 4 + (red - green) / chroma) / 6;
					if (hue < 0)
						hue += 1;
					// Distance around the wheel, so 0.95 and 0.02 are 0.07 apart.
					if (Math.Min(Math.Abs(hue - source), 1 - Math.Abs(hue - source)) < (nova ? .16 : .1))
					{
						// For Nova, hues below .84 are the cloak; a blue
						// cloak blends its brighter parts toward the target
						// colour.
						var whiten = 0.0;
						if (nova)
						{
							var cloak = hue < .84;
							if (blueCloak && cloak)
							{
								// Smoothstep on brightness: max 0.6 or below gives no whitening,
								// and 0.88 or above gives full whitening.
								var f = Math.Min(1, Math.Max(0, (max - 0.6) / 0.28));
								whiten = f * f * (3 - 2 * f);
							}
							// Offsets from the cloak's centre (.75) or the other part's centre
							// (.9) are squeezed by 0.18 around the new centre. With a blue cloak,
							// hue 0.80 becomes .64 + .05·.18 = .649.
							hue = blueCloak && cloak ? .64 + (hue - .75) * Blend : target + (hue - (cloak ? .75 : .9)) * Blend;
							hue = (hue + 1) % 1;
						}
						else
							hue = (hue + target - source + 1) % 1;
						var (tr, tg, tb) = Rgb(hue, saturation, max);
						// The final colour mixes the shifted colour toward the pure target hue by
						// whiten, which stays 0 unless the cloak is blue.
						var (ur, ug, ub) = Rgb(target, saturation, max);
						red = tr * (1 - whiten) + ur * whiten;
						green = tg * (1 - whiten) + ug * whiten;
						blue = tb * (1 - whiten) + ub * whiten;
					}
				}
			}
			bgra[i] = Byte(blue * alpha);
			bgra[i + 1] = Byte(green * alpha);
			bgra[i + 2] = Byte(red * alpha);
			bgra[i + 3] = Byte(alpha);
		}
		if (!profile.DiscardDetachedEdgeFragments)
			return;
		// Discard only small fragments that touch the page edge.
		var pixels = width * height;
		// Flood fill over pixels with alpha 6 or more. The buffer must hold at least width·height
		// pixels.
		var assigned = new bool[pixels];
		var components = new List<(List<int> Pixels, bool TouchesEdge)>();
		for (var start = 0; start < pixels; start++)
		{
			if (assigned[start])
				continue;
			assigned[start] = true;
			// Each pixel is a start at most once, and a fill never claims a pixel below 6. So
			// every faint pixel is zeroed here.
			if (bgra[start * 4 + 3] < 6)
			{
				bgra[start * 4] = bgra[start * 4 + 1] = bgra[start * 4 + 2] = bgra[start * 4 + 3] = 0;
				continue;
			}
			var found = new List<int> { start };
			var edge = false;
			for (var i = 0; i < found.Count; i++)
			{
				var pixel = found[i];
				var x = pixel % width;
				var y = pixel / width;
				// A component touches the edge if any of its pixels lies on the border.
				edge |= x == 0 || y == 0 || x == width - 1 || y == height - 1;
				foreach (var (dx, dy) in Neighbours)
				{
					var nx = x + dx;
					var ny = y + dy;
					if (nx < 0 || nx >= width || ny < 0 || ny >= height)
						continue;
					var neighbour = ny * width + nx;
					if (assigned[neighbour] || bgra[neighbour * 4 + 3] < 6)
						continue;
					assigned[neighbour] = true;
					found.Add(neighbour);
				}
			}
			components.Add((found, edge));
		}
		var largest = components.Count == 0 ? 0 : components.Max(i => i.Pixels.Count);
		foreach (var (found, edge) in components)
		{
			// Inner fragments always stay. An edge fragment is cleared when it is smaller than a
			// twentieth of the largest component: with 1000 pixels, that means under 50. Integer
			// division sets the limit at 1 when the largest has fewer than 40 pixels, so nothing
			// is cleared.
			if (!edge || found.Count >= Math.Max(1, largest / 20))
				continue;
			foreach (var index in found)
				bgra[index * 4] = bgra[index * 4 + 1] = bgra[index * 4 + 2] = bgra[index * 4 + 3] = 0;
		}
	}

	/// Bounds of the pixels with alpha at least <paramref name="threshold"/>,
	/// as normalised left/top/width/height; all zero if there are none.
	public static Box VisibleBounds(byte[] bgra, int width, int height, byte threshold = 6)
	{
		var x0 = width;
		var y0 = height;
		var x1 = -1;
		var y1 = -1;
		for (var y = 0; y < height; y++)
		{
			for (var x = 0; x < width; x++)
			{
				if (bgra[(y * width + x) * 4 + 3] < threshold)
					continue;
				x0 = Math.Min(x0, x);
				x1 = Math.Max(x1, x);
				y0 = Math.Min(y0, y);
				y1 = Math.Max(y1, y);
			}
		}
		// Normalised by image size. Visible columns 10 to 29 of 100 give an X of 0.1 and a width
		// of 0.2.
		return x1 >= x0
			? new((double)x0 / width, (double)y0 / height, (double)(x1 - x0 + 1) / width, (double)(y1 - y0 + 1) / height)
			: new(0, 0, 0, 0);
	}

	/// Pixel-by-pixel blend of two same-sized frames at <paramref name="eased"/>.
	public static byte[] Mix(byte[] from, byte[] to, double eased)
	{
		var p = Math.Clamp(eased, 0, 1);
		// Uses the shorter length. At eased 0.25, bytes 200 and 100 blend to 175.
		var result = new byte[Math.Min(from.Length, to.Length)];
		for (var i = 0; i < result.Length; i++)
			result[i] = Byte(from[i] * (1 - p) + to[i] * p);
		return result;
	}
}

/// The launcher's grid: rows of compact cells, two to each column, then two
/// rows of wide cells.
public readonly record struct LauncherGrid(int Columns, int Rows, double Scale)
{
	public (double Width, double Height) Cell => (Math.Floor(110 * Scale), Math.Floor(78 * Scale));
	public (double Width, double Height) Gap => (Math.Floor(8 * Scale), Math.Floor(10 * Scale));
	/// <summary>
	/// One column is a wide cell: two compact cells and their gap, 228 wide at scale 1.
	/// </summary>
	public (double Width, double Height) WideCell => (2 * Cell.Width + Gap.Width, Math.Floor(50 * Scale));
	public double Margin => Math.Floor(18 * Scale);
	public double Header => Math.Floor(64 * Scale);
	public double Footer => Math.Floor(52 * Scale);
	/// <summary>
	/// Each column holds two compact cells per row, and the wide cells fill two rows below them.
	/// </summary>
	public int CompactCapacity => 2 * Columns * Rows;
	public int Capacity => CompactCapacity + 2 * Columns;
	/// <summary>
	/// At scale 1 the standard grid is 500 by 402. The width is 36 + 2·228 + 8. The height is 64 +
	/// 52 + 100 + 10 + 2·88.
	/// </summary>
	public (double Width, double Height) Size => (
		2 * Margin + Columns * WideCell.Width + (Columns - 1) * Gap.Width,
		Header + Footer + 2 * WideCell.Height + Gap.Height + Rows * (Cell.Height + Gap.Height));

	public static LauncherGrid Standard(double scale) => new(2, 2, scale);

	/// The size of the smallest grid.
	public static (double Width, double Height) Minimum(double scale) => new LauncherGrid(1, 1, scale).Size;

	/// As many columns and compact rows as fit <paramref name="area"/>, at least one each.
	public static LauncherGrid Fitting((double Width, double Height) area, double scale)
	{
		// With zero rows only the fixed height remains: header, footer and both wide rows, 226 at
		// scale 1. The column count does not affect it.
		var fixedHeight = new LauncherGrid(2, 0, scale).Size.Height;
		var standard = Standard(scale);
		// Adding one gap to the width gives n columns when the width holds n cells and n-1 gaps.
		// An area 500 wide gives 472 / 236 = 2.
		var columns = Math.Max(1, (int)Math.Floor((area.Width - 2 * standard.Margin + standard.Gap.Width) / (standard.WideCell.Width + standard.Gap.Width)));
		var rows = Math.Max(1, (int)Math.Floor((area.Height - fixedHeight) / (standard.Cell.Height + standard.Gap.Height)));
		return new(columns, rows, scale);
	}

	public bool IsWide(int index) => index >= CompactCapacity;
	public (double X, double Y, double Width, double Height) Frame(int index)
	{
		// Compact cells fill rows 2·Columns wide. In the standard grid at scale 1, index 5 sits at
		// (136, 152).
		if (!IsWide(index))
			return (Margin + index % (Columns * 2) * (Cell.Width + Gap.Width), Header + index / (Columns * 2) * (Cell.Height + Gap.Height), Cell.Width, Cell.Height);
		// Wide cells start below the compact rows. With CompactCapacity 8, index 8 sits at (18,
		// 240) and index 9 at (254, 240).
		var wide = index - CompactCapacity;
		return (Margin + wide % Columns * (WideCell.Width + Gap.Width), Header + Rows * (Cell.Height + Gap.Height) + wide / Columns * (WideCell.Height + Gap.Height), WideCell.Width, WideCell.Height);
	}
}
