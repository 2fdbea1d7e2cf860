/*
 * Converts between a companion's desktop size, a 1–100 slider level and the Small/Medium/Large
 * presets, and computes how far to move a companion so its artwork stays anchored when resized.
 * The size helpers pass values through Desktop(double), so a non-finite value becomes 150 and a
 * finite one is clamped to 80–280.
 */
namespace CompanionDock;

// A companion's character height on the desktop, clamped to a fixed range, with
// Small/Medium/Large presets for the desktop and for a dock bar.
public static class CompanionSize
{
	public const double DesktopMin = 80, DesktopMax = 280, DesktopDefault = 150;

	// Small/Medium/Large per range: 25/50/100 on the desktop, 40/60/100 in a dock bar.
	public static readonly (string Name, int DesktopValue, int DockValue)[] Presets = [("Small", 25, 40), ("Medium", 50, 60), ("Large", 100, 100)];
	/// <summary>
	/// The desktop values in preset order: 25, 50, 100.
	/// </summary>
	public static readonly int[] DesktopPresets = Presets.Select(p => p.DesktopValue).ToArray();

	/// <summary>
	/// Returns a preset index, not a value. The strict comparison keeps the lower index on a tie: a
	/// desktop value of 75 is 25 from both Medium and Large, so Medium (1) is returned.
	/// </summary>
	public static int Nearest(double value, bool onDock)
	{
		var best = 0;
		for (var i = 1; i < Presets.Length; i++)
			if (Math.Abs((onDock ? Presets[i].DockValue : Presets[i].DesktopValue) - value) < Math.Abs((onDock ? Presets[best].DockValue : Presets[best].DesktopValue) - value))
				best = i;
		return best;
	}

	// The desktop size a companion with no settings of its own draws at: the shared companion
	// size, clamped to the desktop's range, or the built-in default for an unreadable value.
	public static double Desktop(double value) => double.IsFinite(value) ? Math.Clamp(value, DesktopMin, DesktopMax) : DesktopDefault;

	// A companion's own size, falling back to the shared one (itself falling back to the
	// built-in default for an unreadable value), always clamped to the range.
	public static double Desktop(double? own, double shared) => own is { } value && double.IsFinite(value) ? Desktop(value) : Desktop(shared);

	// Only a companion given its own size carries it; a non-finite value counts as no own value,
	// anything else is clamped to the range.
	public static double? Own(double? value) => value is { } v && double.IsFinite(v) ? Desktop(v) : null;

	// The desktop slider's 1-100 range maps linearly onto the desktop size range.
	public static double DesktopSize(int level) => DesktopMin + (DesktopMax - DesktopMin) * (Math.Clamp(level, 1, 100) - 1) / 99d;

	/// <summary>
	/// Inverse of DesktopSize, rounding to even at a midpoint: size 180 gives (100 / 200) × 99 + 1
	/// = 50.5, which rounds to 50.
	/// </summary>
	public static int DesktopLevel(double size) => Math.Clamp((int)Math.Round((Desktop(size) - DesktopMin) / (DesktopMax - DesktopMin) * 99d + 1d), 1, 100);

	// Where a resized companion's origin moves so its artwork keeps the old size's bottom-center
	// position on screen.
	public static (double Left, double Top) Anchored(double left, double top, double oldSize, double newSize, Box body)
	{
		var centerX = body.X + body.W / 2;
		var bottom = body.Y + body.H;
		// Keeping left + centerX × size (and top + bottom × size) unchanged across the resize
		// gives this shift. With centerX 0.5 and size going from 150 to 100, Left moves right by
		// 25.
		return (left + centerX * (oldSize - newSize), top + bottom * (oldSize - newSize));
	}
}
