/*
 * Builds the shortcut-setup items into any ItemsControl, in this order: save, the optional copy,
 * paste and Mac import items, then built-in presets, the older shared setup, named saves and a
 * Backups submenu. Each item only calls the delegate it was given; the saving, copying and
 * switching happen in the caller. canSave gates save and copy, canSwitch gates every item that
 * replaces the current setup, and editor switches the wording to "Restore" phrasing.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace CompanionDock;

/// <summary>The shortcut-setup menu that hangs off both the dock's context menu and the launcher's.</summary>
internal static class SetupMenu
{
    /// <summary>
    /// copy decides whether the copy and paste pair appears at all; paste only decides whether that
    /// item is enabled, and falls back to a do-nothing action when null.
    /// </summary>
    public static void Fill(ItemsControl menu, App app, ShortcutStore store, bool canSwitch, bool canSave, Action save, Action<ShortcutSetupEntry> choose, bool editor, Action? copy = null, Action? paste = null, Action? importMac = null)
    {
        // A TextBlock header keeps underscores in setup names as typed instead of turning them
        // into access keys; the same text and help also go to screen readers.
        MenuItem Item(string text, string help, bool enabled, Action click)
        {
            var menuItem = new MenuItem { Header = new TextBlock { Text = text }, IsEnabled = enabled, ToolTip = help };
            AutomationProperties.SetName(menuItem, text);
            AutomationProperties.SetHelpText(menuItem, help);
            menuItem.Click += (_, _) => click();
            return menuItem;
        }

        menu.Items.Add(Item(editor ? "Save setup as…" : "Save current setup as…",
            "Save your shortcuts, their custom images and the button positions under a name." +
                (editor ? " Current edits are saved first." : ""), canSave, save));
        if (copy is not null)
        {
            menu.Items.Add(Item("Copy setup", "Keep a copy of your shortcuts, images and button positions while Companion Dock is open. Current edits are saved first.", canSave, copy));
            menu.Items.Add(Item("Paste copied setup", paste is not null ? "Replace your shortcuts and positions with the copied setup. The current one is kept under Backups." : "Copy a setup first.", canSwitch && paste is not null, paste ?? (() => { })));
        }
        if (importMac is not null)
            menu.Items.Add(Item("Import Mac shortcuts…", "Replace these shortcuts with the ones in a Mac shortcuts.json. The Mac's folder and app paths go into each shortcut's note to repair; a ShortcutImages folder and launcher-positions.json beside the file bring its button pictures and positions. The current setup is kept under Backups.", canSwitch, importMac));
        menu.Items.Add(new Separator());

        // Presets are rebuilt from the app's starter shortcuts each time the menu is filled, so
        // every one carries the current starter set.
        foreach (var preset in ShortcutSetupLibrary.Presets(app.StarterShortcuts()))
            menu.Items.Add(Item(preset.Name + (editor ? " — built-in" : ""),
                "Built-in " + preset.Name + " layout: its four essentials on the large buttons of every page. Your current setup is kept under Backups.",
                canSwitch, () => choose(preset)));

        // Setups from before each companion had its own shortcuts.
        if (app.HasSharedShortcuts && !string.Equals(store.Directory, app.SharedShortcuts.Directory, StringComparison.OrdinalIgnoreCase))
            menu.Items.Add(Item(editor ? "Restore your shortcuts from before" : "Your shortcuts from before",
                "The shortcuts every companion shared before each had its own. Your current setup is kept under Backups.",
                canSwitch, () => choose(new("your shortcuts from before", null, false, DateTimeOffset.MinValue, app.SharedSetup()))));

        // Saved entries split on Automatic: named saves are all listed, while automatic ones
        // become Backups, capped at the first ten in the order Saved returns them.
        var saved = ShortcutSetupLibrary.Saved(store.Directory);
        var names = saved.Where(e => !e.Automatic).ToList();
        var backups = saved.Where(e => e.Automatic).Take(10).ToList();
        // After the fixed separator above the presets, each later group adds its own separator
        // only when it has entries.
        if (names.Count > 0)
            menu.Items.Add(new Separator());
        foreach (var entry in names)
            menu.Items.Add(Item((editor ? "Restore " : "") + entry.Name, $"Saved {entry.Saved.LocalDateTime:g}. Your current setup is kept under Backups.", canSwitch, () => choose(entry)));
        if (backups.Count > 0)
        {
            menu.Items.Add(new Separator());
            // Backups is a submenu with a plain string header; its items share one help text
            // because every backup is taken automatically.
            var sub = new MenuItem { Header = "Backups" };
            AutomationProperties.SetName(sub, "Backups");
            foreach (var entry in backups)
                sub.Items.Add(Item((editor ? "Restore " : "") + entry.Name, "Taken automatically before a switch or restore.", canSwitch, () => choose(entry)));
            menu.Items.Add(sub);
        }
    }

    /// <summary>The one name prompt both menus share, so saving a setup reads the same everywhere.</summary>
    public static string? AskName(Window owner) =>
        TextPrompt.Ask(owner, "Save shortcut setup", "Save which shortcuts are active, their custom images and the button positions. Switch back to it any time from Shortcut setups.", "", "Save", "Setup name");
}
