/*
 * Pure functions for the companion's timing and walking. Slider levels map to travel waits and to
 * four pose bands, with a random roll stretching each wait to 75–125 percent. Range and Target
 * choose where a walk may go, and Duration, Ease, WalkFrame and WalkSway turn elapsed time into
 * position, animation frame, bob and lean.
 */
namespace CompanionDock;

// The waits and walks between resting poses, as plain arithmetic so the
// timing rules can be checked without a window.
public static class Pacing
{
	// How long the companion takes to cross its own body length.
	public const double SecondsPerLength = 2.8;

	// The slider's value in seconds: 0 is Off and ten steps run from five
	// minutes apart down to half a second apart.
	public static double TravelWait(int level)
	{
		if (level <= 0)
			return 0;
		var steps = new[]
		{
			300d, 240, 180, 120, 60, 30, 20, 5, 2, 0.5
		};
		// Levels above 10 clamp to the last step: level 3 gives 180 seconds, and level 15 gives
		// 0.5.
		return steps[Math.Min(10, level) - 1];
	}

	// Groups the slider's levels into bands: 0 stays 0, 1 to 3 become 2,
	// 4 to 6 become 5 and anything higher becomes 8.
	public static int PoseLevel(int level)
	{
		if (level <= 0)
			return 0;
		if (level <= 3)
			return 2;
		// Example: level 4 gives 5, and level 9 gives 8.
		return level <= 6 ? 5 : 8;
	}

	// Which band a level falls in: 0 Off, 1 Slow, 2 Normal, 3 Fast.
	public static int PoseChoice(int level) => PoseLevel(level) switch
	{
		0 => 0,
		2 => 1,
		5 => 2,
		_ => 3
	};

	// The representative level of a band.
	public static int PoseLevelOf(int choice) =>
		new[] { 0, 2, 5, 8 }[Math.Clamp(choice, 0, 3)];
	public static readonly string[] PoseChoices = { "Off", "Slow", "Normal", "Fast" };

	// The wait between poses, in seconds, for each band of the slider.
	public static double PoseWait(int level) => PoseLevel(level) switch
	{
		0 => 0,
		2 => 20,
		5 => 10,
		_ => 5
	};

	// One wait: 75 to 125 percent of the length chosen.
	public static double PoseDelay(double seconds, double roll) =>
		seconds <= 0
			? 0
			: seconds * (0.75 + 0.5 * Math.Clamp(roll, 0, 1));

	// How a wait reads above the slider.
	public static string Label(double seconds)
	{
		if (seconds <= 0)
			return "Off";
		if (seconds < 1)
			return "0.5 sec";
		// 120 reads "2 min", while 90 is not a whole minute and reads "90 sec".
		if (seconds >= 60 && seconds % 60 == 0)
			return $"{seconds / 60:0} min";
		return $"{seconds:0} sec";
	}

	// The heading shown for each movement choice.
	public static string MovementTitle(MovementMode mode) => mode switch
	{
		MovementMode.Stationary => "Stationary",
		MovementMode.BesideDock => "Beside the Companion Dock",
		_ => "Entire bottom"
	};

	// The tooltip behind each movement choice.
	public static string MovementHelp(MovementMode mode) => mode switch
	{
		MovementMode.Stationary =>
			"Stay where you are. Resting poses still change.",
		MovementMode.BesideDock =>
			"Stroll along the bottom of the screen without passing " +
			"behind the Companion Dock.",
		_ =>
			"Stroll across the whole bottom of the screen."
	};

	// An amble is usually a single step; a skip covers two.
	public static int Steps(double roll) => roll < 0.7 ? 1 : 2;
	/// <summary>
	/// Pixels kept clear of the screen edges and of each obstacle.
	/// </summary>
	private const double Edge = 4;

	// The span the companion can walk from `left` without its footprint
	// reaching the screen's edges or entering any obstacle.
	public static (double Left, double Right) Range(
		double left, double footLeft, double footRight,
		double screenLeft, double screenRight,
		IEnumerable<(double Left, double Right)> obstacles)
	{
		// Bounds apply to the body's left position, so the foot offsets are subtracted. With
		// screen 0 to 1920, footLeft 10 and footRight 50, the span starts as -6 to 1866.
		var from = screenLeft + Edge - footLeft;
		var to = Math.Max(from, screenRight - Edge - footRight);
		foreach (var (obstacleLeft, obstacleRight) in obstacles)
		{
			var beforeIt = obstacleLeft - Edge - footRight;
			var pastIt = obstacleRight + Edge - footLeft;
			// The 0.01 tolerance keeps a body resting exactly at an edge, give or take rounding,
			// on that side. Example: obstacle 800 to 1000 gives beforeIt 746; at left 500 the span
			// ends at 746.
			if (left <= beforeIt + 0.01)
				to = Math.Min(to, beforeIt);
			else if (left >= pastIt - 0.01)
				from = Math.Max(from, pastIt);
			else
			{
				// Overlapping the obstacle: head for the nearer side that
				// still has room, or stay put if neither has.
				var extendBefore = beforeIt >= from;
				var extendPast = pastIt <= to;
				if (extendBefore &&
					(!extendPast || left - beforeIt <= pastIt - left))
				{
					// Example: left 900 lies between 746 and 994 and is nearer 994, so this branch
					// is skipped and the next one starts the span at 900.
					to = Math.Min(to, left);
				}
				else if (extendPast)
					from = Math.Max(from, left);
				else
					return (left, left);
			}
		}
		// If the bounds cross, the companion can only stay where it is.
		return to >= from ? (from, to) : (left, left);
	}

	// One or two body lengths in the given direction, turning round when
	// that direction has no room left.
	public static double Target(
		double x, double bodyLength,
		(double Left, double Right) range, int steps, int direction)
	{
		var current = Math.Clamp(x, range.Left, range.Right);
		// Any steps value other than 2 counts as one body length, and bodyLength below 1 counts as
		// 1.
		var pace = Math.Max(1, bodyLength) * (steps == 2 ? 2 : 1);
		var dir = direction < 0 ? -1 : 1;
		var target = Math.Clamp(current + dir * pace, range.Left, range.Right);
		// Example: x 746, range (-6, 746), length 120, direction right: the target clamps to 746,
		// which is no move, so the walk turns to 626.
		if (Math.Abs(target - current) > 0.5)
			return target;
		return Math.Clamp(current - dir * pace,
			range.Left, range.Right);
	}

	// Smoothstep over 0 to 1, so a walk starts and ends slowly.
	public static double Ease(double t)
	{
		t = Math.Clamp(t, 0, 1);
		// Example: 0.25 gives 0.15625, and 0.5 gives 0.5.
		return t * t * (3 - 2 * t);
	}

	// One body length takes SecondsPerLength seconds, with a short minimum.
	public static double Duration(double distance, double bodyLength) =>
		Math.Max(0.05, Math.Abs(distance) / Math.Max(1, bodyLength) *
			SecondsPerLength);

	// The walk as a 160 ms flipbook, tied to elapsed time rather than
	// counted ticks, so the legs keep pace with the glide whatever the
	// timer actually does.
	public static int WalkFrame(double elapsed, int frames) =>
		frames <= 0 ? 0 : (int)(elapsed / 0.16) % frames;

	// A bob and a lean over a 0.72 second loop, so the glide reads as
	// walking. The lean depends on the direction of travel.
	public static (double X, double Angle) WalkSway(double elapsed, int direction)
	{
		// s runs from 0 to 4 over a loop, so i picks a segment 0 to 3 and i + 1 stays inside the
		// five-entry tables.
		var s = elapsed % 0.72 / 0.72 * 4;
		var i = (int)s;
		var t = s - i;
		var xs = new[] { 0.0, 2.2, 0.0, 2.2, 0.0 };
		var rest = (direction < 0 ? 1 : -1) * 0.020;
		var rs = new[] { rest, rest + 0.016, rest,
			rest - 0.016, rest };
		// Example: elapsed 0.09 gives s 0.5, so X is 1.1 and, walking right with rest -0.020, the
		// angle is -0.012.
		return (xs[i] + (xs[i + 1] - xs[i]) * t,
			rs[i] + (rs[i + 1] - rs[i]) * t);
	}
}
