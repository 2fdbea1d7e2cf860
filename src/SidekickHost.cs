/*
 * Keeps one SidekickWindow per sidekick id, created on its first Show and reused afterwards, and
 * keeps each sidekick's visible flag in app.State.Sidekicks. SettingsFor creates a missing
 * settings entry on demand. Start first switches on two starter ids once and saves, then restores
 * every sidekick saved as visible. Dock moves, the window menu and the tray menu all act through
 * this class, and it passes dock changes to the live windows.
 */
using System.IO;
using System.Windows;

namespace CompanionDock;

/// <summary>
/// Owns the desktop sidekicks. A sidekick is present when its pack folder holds a "normal" picture.
/// </summary>
internal sealed class SidekickHost
{
    private readonly App app;
    private readonly Dictionary<string, SidekickWindow> residents = new();

    public SidekickHost(App app) => this.app = app;

    internal SidekickSettings SettingsFor(string id)
        => app.State.Sidekicks.TryGetValue(id, out var settings) ? settings : app.State.Sidekicks[id] = new();

    internal IReadOnlyDictionary<string, SidekickWindow> Residents => residents;
    internal SidekickWindow? Window(string id) => residents.GetValueOrDefault(id);

    internal static string Folder(string id, string sub = "") => Path.Combine(PackAssets.Root, "Sidekicks", id, sub);
    /// <summary>
    /// A sidekick counts as installed only if its "normal" folder exists.
    /// </summary>
    internal static bool Here(string id) => Directory.Exists(Folder(id, "normal"));

    /// <summary>The first normal picture in the pack, for the menus - or null when it is absent.</summary>
    internal static string? Picture(string id)
        => Here(id) ? Directory.EnumerateFiles(Folder(id, "normal"), "*.png").OrderBy(f => Path.GetFileName(f), StringComparer.Ordinal).FirstOrDefault() : null;

    public void Start()
    {
        // The first sidekicks are introduced once.
        if (!app.State.SidekicksIntroduced)
        {
            foreach (var id in new[] { "email", "files" })
                SettingsFor(id).Visible = true;
            // The flag is saved together with the two visible flags, so the introduction happens
            // only once.
            app.State.SidekicksIntroduced = true;
            app.Save();
        }
        foreach (var kind in DesktopSidekicks.All)
            if (SettingsFor(kind.Id).Visible)
                Show(kind.Id, restoring: true);
    }

    public bool IsOn(string id) => SettingsFor(id).Visible;

    public void Show(string id, bool restoring = false)
    {
        var kind = DesktopSidekicks.Find(id);
        // An unknown id or a missing pack is ignored without an error.
        if (kind is null || !Here(id)) return;
        if (!residents.TryGetValue(id, out var sidekick))
        {
            sidekick = new SidekickWindow(app, this, kind);
            residents[id] = sidekick;
        }
        if (!restoring) // a click is the permission to roam; saved settings put it back as it was
            sidekick.ChooseCurrentPlacement();
        sidekick.ShowSidekick();
    }

    public void Remove(string id)
    {
        // When a window exists, hiding goes through it, and this method does not save; otherwise
        // only the saved flag is turned off.
        if (residents.TryGetValue(id, out var sidekick)) { sidekick.HideSidekick(); return; }
        SettingsFor(id).Visible = false; // never followed to the desktop, but turned off
        app.Save();
    }

    public void Toggle(string id)
    {
        // The choice rests on the saved Visible flag, not on whether a window exists.
        if (IsOn(id)) Remove(id);
        else Show(id);
    }

    /// <summary>Every sidekick syncs with the dock again.</summary>
    public void SyncDock()
    {
        foreach (var sidekick in residents.Values) sidekick.SyncDock(app.Dock);
    }

    /// <summary>The dock moved - the sidekicks docked on it follow.</summary>
    public void Follow(DockWindow dock)
    {
        foreach (var sidekick in residents.Values)
            if (sidekick.DockedOn == dock) sidekick.Follow();
    }

    public IEnumerable<SidekickWindow> DockedOn(DockWindow dock)
        => residents.Values.Where(w => w.DockedOn == dock && w.IsVisible);

    /// <summary>The desktop spots the others have chosen, for avoiding.</summary>
    internal IReadOnlyList<(double Left, double Top)> Spots(DockWindow dock, SidekickWindow except)
        => residents.Values.Where(w => w != except && w.IsVisible && w.DockedOn == null && w.DockPoint is not null)
            .Select(w => w.DockPoint!.Value).ToList();

    // ---------------------------------------------------------------- the menus ---

    /// <summary>
    /// The window menu's rows - always visible, so a hidden sidekick can be brought back and
    /// can never become unreachable.
    /// </summary>
    public IReadOnlyList<CompanionBrowserWindow.Choice> Choices() =>
        DesktopSidekicks.All.Where(k => Here(k.Id)).Select(k =>
            new CompanionBrowserWindow.Choice(k.Title, "Sidekicks", IsOn(k.Id), true,
                () => Toggle(k.Id), Picture(k.Id), Sidekick: true)).ToList();

    public System.Windows.Forms.ToolStripMenuItem TrayMenu()
    {
        var menu = new System.Windows.Forms.ToolStripMenuItem("Desktop Sidekicks");
        // Only installed sidekicks are listed, sorted by title without regard to case; each row
        // only shows, never hides.
        foreach (var kind in DesktopSidekicks.All.Where(k => Here(k.Id))
            .OrderBy(k => k.Title, StringComparer.CurrentCultureIgnoreCase))
        {
            // Copied to a local so each click handler keeps its own id.
            var id = kind.Id;
            menu.DropDownItems.Add("Show " + kind.Title, null, (_, _) => Show(id));
        }
        return menu;
    }

    /// <summary>Closes every sidekick and forgets them.</summary>
    public void CloseAll()
    {
        // The loop closes a snapshot of the windows, and the map is then cleared, so a later Show
        // creates a new window.
        foreach (var sidekick in residents.Values.ToList()) sidekick.Close();
        residents.Clear();
    }
}
