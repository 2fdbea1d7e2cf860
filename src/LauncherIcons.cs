/*
 * Names the picture of a launcher shortcut: its reference is the icon it names, or else its own
 * id. A reference picks the built-in symbol that stands for it when no bundled art exists, and an
 * optional 0xRRGGBB tint. No brand colours or full-colour art ship with this build, so Colors and
 * FullColor start empty and every reference uses the default label tint. Choices lists the icons
 * the shortcut editor offers, made from the preset shortcuts.
 */
namespace CompanionDock;

public static class LauncherIcons
{
    /// <summary>Brand tints packed as 0xRRGGBB, keyed by reference.</summary>
    public static readonly IReadOnlyDictionary<string, int> Colors = new Dictionary<string, int>(StringComparer.Ordinal);

    /// <summary>References whose SVG art keeps its own colours instead of being tinted.</summary>
    public static readonly IReadOnlySet<string> FullColor = new HashSet<string>(StringComparer.Ordinal);

    /// <summary>The shortcut's chosen icon, or its id when it has none.</summary>
    public static string Reference(Shortcut item) => item.Icon ?? item.Id;

    /// <summary>
    /// The icons a shortcut can be given, as title and reference: one for each distinct reference
    /// of the Creator and Additions entries and the Starter folders and apps, titled with the label
    /// of the entry whose id it is (videos is Videos, images is Pictures), then Application.
    /// </summary>
    public static readonly IReadOnlyList<(string Title, string Reference)> Choices = Presets();

    private static List<(string Title, string Reference)> Presets()
    {
        var entries = ShortcutPresets.Creator("").Concat(ShortcutPresets.Additions)
            .Concat(ShortcutPresets.Starter(new KnownFolders("", "", "", "", "", "", "", ""), _ => true).Where(s => s.Kind != ShortcutKind.Web)).ToList();
        return [.. entries.Select(Reference).Distinct().Select(r => (entries.First(s => s.Id == r).Label, r)), ("Application", "application")];
    }

    public static int? Tint(Shortcut item) => Colors.TryGetValue(Reference(item), out int rgb) ? rgb : null;

    /// <summary>The starter folders and apps get the folder, photo and app symbols, as does the
    /// application icon; any other reference falls back to the globe.</summary>
    public static string Symbol(string reference) => reference switch
    {
        "images" => "photo",
        "documents" or "desktop" or "videos" or "music-folder" or "downloads" => "folder",
        "calculator" or "notepad" or "system-settings" or "application" => "app",
        _ => "globe",
    };
}
