/*
 * Keeps user settings as indented JSON in a per-user local app-data folder, with one Settings
 * object holding global options plus a Profile per companion. Load reads the file if it is
 * present, then repairs values: it clamps ranges, nulls bad sizes and positions, and drops unknown
 * or duplicate companion names while adding missing ones from Catalog.Folders. Save writes a
 * temporary file first and then swaps it into place. UseFolder changes where both methods look, so
 * it must run before them.
 */
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;

namespace CompanionDock;

/// <summary>
/// Per-companion choices. Load resets invalid fields and adds a default, disabled Profile for each
/// known name missing from the file.
/// </summary>
public sealed class Profile
{
    public string Name { get; set; } = "Halo";
    public bool Enabled { get; set; }
    public double? X { get; set; }
    public double? Y { get; set; }
    public double? LauncherWidth { get; set; }
    public double? LauncherHeight { get; set; }
    public double? LauncherExpandedWidth { get; set; }
    public double? LauncherExpandedHeight { get; set; }
    public double? Size { get; set; }
    public string Color { get; set; } = "original";
    public double WindowPoseSeconds { get; set; } = 5;
}

public sealed class LegacyShortcut
{
    public string Label { get; set; } = "";
    public string Target { get; set; } = "";
}

public sealed class Settings
{
    public bool Welcomed { get; set; }
    public bool ReducedMotion { get; set; }
    public double? LauncherWidth { get; set; }
    public double? LauncherHeight { get; set; }
    public Layer Layer { get; set; }

    /// <summary>
    /// Mutable so UseFolder can redirect storage; FileName and DataFolder read it on each access.
    /// </summary>
    static string Folder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "CompanionDock");
    static string FileName => Path.Combine(Folder, "settings.json");
    public static string DataFolder => Folder;
    public static void UseFolder(string folder) => Folder = folder;
    /// <summary>
    /// Not stored in the file; set only by Load on a successful read.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool FreshInstall { get; private set; }

    public static Settings Load()
    {
        try
        {
            // Computed before anything is read, from whether the settings file, shortcuts.json and
            // the Companions folder exist.
            bool freshInstall = FirstRun.IsNewInstall(
                File.Exists(FileName),
                File.Exists(Path.Combine(Folder, "shortcuts.json")),
                Directory.Exists(Path.Combine(Folder, "Companions")));
            var settings = File.Exists(FileName)
                ? System.Text.Json.JsonSerializer.Deserialize<Settings>(File.ReadAllText(FileName)) ?? new Settings()
                : new Settings();
            settings.FreshInstall = freshInstall;
            // Must precede Dock.Normalize below, which would otherwise be called on null when the
            // file omits Dock or sets it to null.
            settings.Dock ??= new DockSettings();
            // NaN or infinity falls back to 150; otherwise 300 becomes 280 and 50 becomes 80.
            settings.Size = double.IsFinite(settings.Size)
                ? Math.Clamp(settings.Size, 80, 280)
                : 150;
            // Snaps to one of the four allowed scales within 0.001, else 1, so 0.85 stays and 0.9
            // becomes 1.
            settings.LauncherScale = new[] { 0.8, 0.85, 1, 1.2 }
                .FirstOrDefault(v => Math.Abs(v - settings.LauncherScale) < 0.001, 1);
            // The pair is kept or dropped together. Null, zero, negative and NaN all fail is not >
            // 0, so width 900 with height 0 clears both.
            if (settings.LauncherWidth is not > 0 || settings.LauncherWidth > 10000
                || settings.LauncherHeight is not > 0 || settings.LauncherHeight > 10000)
            {
                settings.LauncherWidth = null;
                settings.LauncherHeight = null;
            }
            settings.Companions ??= new List<Profile>();
            settings.Dock.Normalize();
            // A null list becomes empty; null or unknown names are removed and duplicates collapse
            // to one.
            settings.ShortcutsFromShared = (settings.ShortcutsFromShared ?? new())
                .Where(n => n is not null && Catalog.Folders.ContainsKey(n)).Distinct().ToList();
            if (!Enum.IsDefined(settings.Movement)) settings.Movement = MovementMode.BesideDock;
            settings.Layer = Layers.Read(settings.Layer);
            settings.PartyTeams = Parties.Normalize(
                settings.PartyTeams, Catalog.Folders.ContainsKey);
            settings.WindowSizes = WindowSizing.Normalize(settings.WindowSizes);
            settings.TravelFrequency = Math.Clamp(settings.TravelFrequency, 0, 10);
            settings.PoseFrequency = Pacing.PoseLevel(Math.Clamp(settings.PoseFrequency, 0, 10));
            // Drops nulls and unknown names, then keeps the first profile per name, so two Comet
            // entries leave only the earlier one.
            settings.Companions = settings.Companions.Where(p => p != null && p.Name != null
                && Catalog.Folders.ContainsKey(p.Name)).GroupBy(p => p.Name)
                .Select(g => g.First()).ToList();
            // Gives every catalog name a profile; added ones use Profile defaults, so they start
            // disabled.
            foreach (string name in Catalog.Folders.Keys)
                if (!settings.Companions.Any(p => p.Name == name))
                    settings.Companions.Add(new Profile { Name = name });
            foreach (var p in settings.Companions)
            {
                p.WindowPoseSeconds = WindowPoses.Seconds(p.WindowPoseSeconds);
                p.Size = CompanionSize.Own(p.Size);
                if (WindowSizing.Read(p.LauncherWidth, p.LauncherHeight) is null)
                    (p.LauncherWidth, p.LauncherHeight) = (null, null);
                if (WindowSizing.Read(p.LauncherExpandedWidth, p.LauncherExpandedHeight) is null)
                    (p.LauncherExpandedWidth, p.LauncherExpandedHeight) = (null, null);
                if (!Catalog.Colors.Contains(p.Color)) p.Color = "original";
                // Non-finite positions become null, the same as a companion with no saved
                // position.
                if (p.X is not null && !double.IsFinite(p.X.Value)) p.X = null;
                if (p.Y is not null && !double.IsFinite(p.Y.Value)) p.Y = null;
            }
            return settings;
        }
        catch (System.Text.Json.JsonException)
        {
            // Keeps a copy of the unparsable file under a unique name before defaults are
            // returned; a failed copy is ignored.
            try { File.Copy(FileName, Path.Combine(Folder, $"settings.unreadable.{Guid.NewGuid()}.json")); }
            catch (IOException) { }
        }
        catch (IOException) { }
        return new Settings();
    }

    /// <summary>
    /// Returns null on success or the error message for IO or access failures; any other exception
    /// propagates.
    /// </summary>
    public string? Save()
    {
        try
        {
            Directory.CreateDirectory(Folder);
            // Writing to settings.json.tmp first leaves the current file intact if serialization
            // or the write fails.
            string temp = FileName + ".tmp";
            File.WriteAllText(temp, System.Text.Json.JsonSerializer.Serialize(
                this, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
            AtomicFile.Replace(temp, FileName, true);
            return null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return e.Message; }
    }

    public DockSettings Dock { get; set; } = new();
    public bool DesktopEffects { get; set; } = true;
    public double Size { get; set; } = 150;
    public double LauncherScale { get; set; } = 1;
    public MovementMode Movement { get; set; } = MovementMode.BesideDock;
    public int TravelFrequency { get; set; } = 5;
    public int PoseFrequency { get; set; } = 5;
    public bool KeepSidekicksOut { get; set; } = true;
    public bool SidekicksIntroduced { get; set; }
    public bool PartyMovement { get; set; } = true;
    public Dictionary<string, int> PartyTeams { get; set; } = new();
    public Dictionary<string, SidekickSettings> Sidekicks { get; set; } = new();
    public Dictionary<string, double[]> WindowSizes { get; set; } = new();
    public List<string> ShortcutsFromShared { get; set; } = new();
    public int ShortcutProfiles { get; set; }
    /// <summary>
    /// Read when present in a file, but left out of the output while null.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(
        Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public List<LegacyShortcut>? Shortcuts { get; set; }
    public List<Profile> Companions { get; set; } =
    [
        new() { Name = "Astra", Enabled = true },
        new() { Name = "Comet" },
        new() { Name = "Torq" },
        new() { Name = "Nova" },
        new() { Name = "Halo" }
    ];
}
