/*
 * Restores and records the size of a user-resizable window under a key in app.State.WindowSizes.
 * Attach applies the remembered size right away for a manually sized window, or on Loaded for one
 * sized to content, and then hooks the window's message procedure. The hook notes the size when a
 * move or resize loop starts and, when it ends, hands a changed normal-state size to Remember,
 * which stores it and calls app.Save. Attach has to run before SourceInitialized and Loaded fire,
 * or the restore and the hook are never installed.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace CompanionDock;

/// <summary>Makes a user-resizable window come back at the size it was last left at, instead of
/// the one hard-coded into its markup. One mechanism for every window that lets someone
/// drag its edges, so they cannot drift apart.
/// <br/>
/// Nothing here ever acts on SizeChanged, which fires for every pixel of a drag. The new size
/// is remembered exactly once, on WM_EXITSIZEMOVE, when the drag the user actually let go of
/// ends. The recorded size is handed back clamped to the window's own minimum and to the
/// work area.</summary>
internal static class RememberedSize
{
    /// <summary>
    /// The Win32 WM_ENTERSIZEMOVE and WM_EXITSIZEMOVE messages, which bracket a user's drag of a
    /// window's edge or title bar.
    /// </summary>
    private const int EnterSizeMove = 0x0231;
    private const int ExitSizeMove = 0x0232;

    /// <param name="key">Which saved size belongs to this window, e.g. "agents".</param>
    public static void Attach(Window w, App app, string key)
    {
        (double Width, double Height) usable = (SystemParameters.WorkArea.Width, SystemParameters.WorkArea.Height);

        (double Width, double Height)? Remembered() => WindowSizing.Read(app.State.WindowSizes.GetValueOrDefault(key));

        // A window sized by hand gets its size straight away; one sized to its content only
        // knows its size once loaded, so its restore waits for that.
        if (w.SizeToContent == SizeToContent.Manual)
        {
            (double Width, double Height) fit = WindowSizing.Fit(
                Remembered(), (w.Width, w.Height), (w.MinWidth, w.MinHeight), usable);
            // The markup size is the fallback passed to Fit when nothing is remembered.
            w.Width = fit.Width;
            w.Height = fit.Height;
        }
        else w.Loaded += (_, _) =>
        {
            // With no remembered size, the window stays sized to its content.
            if (Remembered() is not (double width, double height)) return;
            (double Width, double Height) fit = WindowSizing.Fit(
                (width, height), (w.ActualWidth, w.ActualHeight), (w.MinWidth, w.MinHeight), usable);
            // The window is switched to manual sizing before the size is set, so content sizing
            // stops governing it.
            w.SizeToContent = SizeToContent.Manual;
            w.Width = fit.Width;
            w.Height = fit.Height;
        };

        (double Width, double Height)? start = null;
        // The ??= builds the delegate only once, even if SourceInitialized runs more than once.
        HwndSourceHook? hook = null;
        w.SourceInitialized += (_, _) => HwndSource.FromHwnd(new WindowInteropHelper(w).Handle)
            ?.AddHook(hook ??= (nint _, int message, nint _, nint _, ref bool _) =>
            {
                // A plain move also raises these messages; the size comparison below keeps moves
                // from being saved.
                if (message == EnterSizeMove)
                    start = (w.ActualWidth, w.ActualHeight);
                else if (message == ExitSizeMove && start is (double w0, double h0))
                {
                    // Cleared first, so a later exit without a matching enter records nothing.
                    start = null;
                    // A drag that ended while maximised is not the size wanted for next time -
                    // remember only a size the user asked for.
                    if (w.WindowState == WindowState.Normal
                        && (Math.Abs(w.ActualWidth - w0) > 0.5 || Math.Abs(w.ActualHeight - h0) > 0.5))
                        Remember(app, key, w.ActualWidth, w.ActualHeight);
                }
                // Returning zero without setting handled lets WPF process the message as usual.
                return nint.Zero;
            });
    }

    /// <summary>Record a size under its key and persist it.
    /// <br/>
    /// WindowSizes is one dictionary shared by every window, so all windows write the one
    /// <c>app.State</c> and none overwrites another's recorded size.</summary>
    internal static void Remember(App app, string key, double width, double height)
    {
        // Stored as a rounded two-element array, for example 812.36 by 600.04 becomes [812.4,
        // 600.0].
        app.State.WindowSizes[key] = [Math.Round(width, 1), Math.Round(height, 1)];
        app.Save();
    }
}
