/*
 * Holds the window-free rules of the layering: reading a saved layer, the title and help text for
 * each layer, which screen area a position must stay within, and whether the Windows shell owns
 * the foreground. Layering calls HoldFront before raising its windows over the taskbars. It passes
 * the foreground window's class, a lazy process-name lookup and whether the pointer is on a
 * taskbar.
 */
namespace CompanionDock;

/// <summary>Where the dock and your companions sit in the Windows layering, and what they do while
/// another window is the one you are using.</summary>
public static class Layers
{
    /// <summary>What a saved value means today; an unknown one is the default.</summary>
    public static Layer Read(Layer saved) =>
        Enum.IsDefined(typeof(Layer), saved) ? saved : Layer.Front;

    /// <summary>
    /// Every layer other than Front reads as the desktop layer in both title and help, so a value
    /// Read would reject still gets desktop text.
    /// </summary>
    public static string Title(Layer layer) => layer switch
    {
        Layer.Front => "In front of windows",
        _ => "On the desktop",
    };

    public static string Help(Layer layer) => layer switch
    {
        Layer.Front => "The dock and your companions stay in front of other windows and the taskbar. The dock can lie over the taskbar, and hidden at the bottom its strip sits over it too.",
        _ => "The dock and your companions sit behind other windows and the taskbar, like desktop icons. Clicking one brings it forward until you click another window. Shortcut windows, menus and Settings still open in front.",
    };

    /// <summary>How far a chosen position must stay on its own screen: the whole screen when the
    /// helpers are on top, the working area when they are behind the windows where a covered edge
    /// is out of reach.</summary>
    public static Box Reach(Layer layer, Box screen, Box work) =>
        layer == Layer.Front ? screen : work;

    /// <summary>Whether the shell is the one using the screen right now: its taskbars, its menus,
    /// the clock flyout, the start flyout, search and the notification overflow, known by window
    /// class or by the process that hosts them.</summary>
    public static bool ShellInUse(string windowClass, string process)
    {
        // The string overload wraps the process in a lambda so both overloads share one check.
        return ShellInUse(windowClass, () => process);
    }

    /// <summary>As above, asking for the process only when the window class does not already say.</summary>
    public static bool ShellInUse(string windowClass, Func<string> process) =>
        shellClasses.Contains(windowClass, StringComparer.Ordinal)
        || shellProcesses.Contains(process(), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Window classes compare ordinally, so case must match exactly. The list covers the primary
    /// and secondary taskbars, the overflow and XAML shell hosts, taskbar thumbnails, task view and
    /// the standard menu class #32768.
    /// </summary>
    static readonly string[] shellClasses =
    {
        "Shell_TrayWnd", "Shell_SecondaryTrayWnd", "NotifyIconOverflowWindow",
        "TopLevelWindowForOverflowXamlIsland", "Xaml_WindowedPopupClass",
        "XamlExplorerHostIslandWindow", "TaskListThumbnailWnd", "MultitaskingViewFrame",
        "ForegroundStaging", "Windows.UI.Core.CoreWindow", "#32768",
    };

    /// <summary>
    /// Process names compare ignoring case but must match whole, so the entries carry no path or
    /// extension; because of the short-circuit in ShellInUse, this list is consulted only when the
    /// class did not match.
    /// </summary>
    static readonly string[] shellProcesses =
    {
        "StartMenuExperienceHost", "SearchHost", "SearchApp",
        "ShellExperienceHost", "ShellHost", "TextInputHost",
    };

    /// <summary>Whether raising the helpers over the taskbars should wait: true while the pointer
    /// is on a taskbar or while the shell has the foreground.</summary>
    public static bool HoldFront(string foregroundClass, Func<string> foregroundProcess, bool pointerOnTaskbar) =>
        pointerOnTaskbar || ShellInUse(foregroundClass, foregroundProcess);
}
