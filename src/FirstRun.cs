/*
 * A caller checks IsNewInstall with the existence of each store and, only when it holds, calls
 * SeedDock on the dock settings to fill them from a member pack. LauncherSize is independent of
 * both.
 */
namespace CompanionDock;

public static class FirstRun
    {
        /* The packaged dock opens populated. Taken only for a folder
           that has never written a single store: an existing dock is
           never overwritten. */
        public const string StarterDock = "team";
        // The starter members the new dock's teams are built from.
        public static readonly string[] StarterPack =
            ["Astra", "Comet", "Torq", "Halo", "Nova"];
        // True only for a folder with NONE of the three stores: a
        // fourth store must join this list, or it could be overwritten.
        public static bool IsNewInstall(bool settingsExist, bool shortcutsExist,
            bool profilesExist) =>
            !settingsExist && !shortcutsExist && !profilesExist;
        // The dock is switched on with the starter design and two
        // teams built from the pack.
        public static void SeedDock(DockSettings dock, string[]? pack = null)
        {
            // A null pack falls back to StarterPack. Both teams are built from the same pack, and
            // any earlier Teams value is replaced.
            pack ??= StarterPack;
            dock.Enabled = true;
            dock.Design = StarterDock;
            dock.Teams = [DockSettings.Team(pack), DockSettings.Team(pack)];
        }

        /* The collapsed launcher's size, from a 2×1 grid at scale 1. */
        public static (double Width, double Height) LauncherSize =>
            new LauncherGrid(2, 1, 1).Size;
    }
