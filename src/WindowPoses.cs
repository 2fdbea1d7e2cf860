/*
 * Chooses which role a character plays for a window and formats the delay setting. Next is the
 * entry point: it asks Roles for the character's roster and walks it with counters the caller owns
 * and passes by ref, switching to impatient roles once secondsOpen reaches ImpatientAfter.
 * ImpatientRoles lists the same impatient names that Next can return for each kind of character.
 * Seconds and Label normalize and display a delay in whole seconds.
 */
namespace CompanionDock;

/// Picks the pose a character does for a window: a role from that
/// character's own roster, or an impatient one once the window has been open
/// long enough.
public static class WindowPoses
{
    /// <summary>
    /// Returned by Seconds when its input is NaN or infinite.
    /// </summary>
    public const double DefaultSeconds = 5;

    public const double LeanX = -1.5;
    public const double LeanUp = 1.3;
    public const double LeanAngle = 0.018;
    public const double LeanSeconds = 0.16;
    public const double NovaScale = 1.3;

    /// Whole seconds between 0 and 30. A value that isn't finite falls back to
    /// the default.
    public static double Seconds(double value)
        => double.IsFinite(value) ? Math.Clamp(Math.Round(value), 0, 30) : DefaultSeconds;

    /// <summary>
    /// Zero or below reads as Off; otherwise the value prints with no decimals, so 5 shows as 5
    /// sec.
    /// </summary>
    public static string Label(double seconds) => seconds <= 0 ? "Off" : $"{seconds:0} sec";

    /// Keeping a window open this long earns an impatient pose instead of the
    /// usual one.
    public const double ImpatientAfter = 60;

    /// The roles a character that isn't a robot is drawn from.
    public static readonly string[] PackRoles =
    {
        "open-window", "present-window", "read-window", "point-to-window", "wait-by-window",
    };

    /// <summary>
    /// Builds prefix1 through prefix plus count, so ("impatient-", 4) yields impatient-1 to
    /// impatient-4.
    /// </summary>
    private static string[] Numbered(string prefix, int count)
        => Enumerable.Range(1, count).Select(i => prefix + i).ToArray();

    /// The roles this character can be given for a window, in rotation order.
    public static string[] Roles(CharacterInfo c)
    {
        if (!c.Robot) return PackRoles;
        return c.Name switch
        {
            // Astra has no context-pose-*, so its roster is the counted
            // window scenes and the open scenes.
            "Astra" => Numbered("window-scene-", 6).Concat(Numbered("window-open-", 4)).ToArray(),
            // Comet takes the open-window scenes too.
            "Comet" => Numbered("context-pose-", 3)
                .Concat(Numbered("window-scene-", 6)).Concat(Numbered("window-open-", 4)).ToArray(),
            _ => Numbered("context-pose-", 3),
        };
    }

    /// The roles a window gets when it has been open long enough that the robot
    /// should be waiting on it. Empty for a character with nothing distinct to
    /// ask for that long.
    public static string[] ImpatientRoles(CharacterInfo c)
    {
        if (!c.Robot) return new[] { "impatient-by-window" };
        return c.Name is "Astra" or "Comet"
            ? Numbered("impatient-", 4)
            : Array.Empty<string>();
    }

    /// The next context pose in this character's own rotation.
    ///
    /// Round-robin over the character's own roster rather than a uniform roll:
    /// a roll can hand a character the same scene twice running, and for this
    /// the repetition is what reads as a bug. `window`/`impatient` are that
    /// character's own counters.
    public static string Next(
        CharacterInfo c, ref int window, ref int impatient, double secondsOpen)
    {
        // Exactly 60 seconds already counts as impatient.
        bool impatientNow = secondsOpen >= ImpatientAfter;
        string[] main = Roles(c);
        if (!c.Robot)
        {
            // A non-robot's counter advances even when the impatient pose is chosen, so its
            // rotation moves on while the window waits.
            string g = impatientNow ? "impatient-by-window" : main[window % main.Length];
            window++;
            return g;
        }
        switch (c.Name)
        {
            case "Astra" or "Comet":
            {
                if (impatientNow)
                {
                    // The impatient counter holds 0-3 and the returned number is one higher: a
                    // counter of 3 returns impatient-4 and wraps back to 0.
                    string r = $"impatient-{impatient + 1}";
                    impatient = (impatient + 1) % 4;
                    return r;
                }
                // This counter is wrapped to the roster length (10 for Astra, 13 for Comet), so it
                // stays in range however many windows open.
                string m = main[window % main.Length];
                window = (window + 1) % main.Length;   // these wait out the patient roster
                return m;
            }
            default:
                // Other robots ignore secondsOpen and keep cycling their three context poses, and
                // their counter is not wrapped.
                return main[window++ % main.Length];
        }
    }
}
