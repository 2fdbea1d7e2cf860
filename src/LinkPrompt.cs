/*
 * Asks for a web address with the same prompt as TextPrompt. The typed text goes through
 * DockDesign.WebAddress, so "example.com" comes back as "https://example.com/". Cancel gives null;
 * text that is not a web address also gives null after telling the user so.
 */
using System.Windows;

namespace CompanionDock;

/// <summary>A single-line prompt that returns only http or https addresses.</summary>
internal static class LinkPrompt
{
    /// <summary>Returns the typed web address, or null if cancelled or not a web address.</summary>
    public static string? Ask(Window owner, string title, string label, string current)
    {
        if (TextPrompt.Ask(owner, title, label, current, "OK", "Website") is not { } text) return null;
        if (DockDesign.WebAddress(text) is { } address) return address;
        MessageBox.Show(owner, "Enter a web address such as example.com.", "That isn’t a web address", MessageBoxButton.OK, MessageBoxImage.Warning);
        return null;
    }
}
