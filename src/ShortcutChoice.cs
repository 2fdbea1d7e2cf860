/*
 * ShortcutChoice, the sidekick's shortcut picker, is a modal dialog. Its Ask method returns 1 for
 * app or file, 2 for folder, 3 for website, or 0 for Cancel, Escape or closing the window.
 */
using System.Windows;
using System.Windows.Controls;
using WpfButton = System.Windows.Controls.Button;

namespace CompanionDock;

internal sealed class ShortcutChoice : Window
{
    /// <summary>
    /// Stays 0 unless a choice button is clicked, so closing the window from its title bar reads
    /// the same as Cancel.
    /// </summary>
    int result;
    ShortcutChoice(Window owner, string title)
    {
        Owner = owner; Title = title + " shortcut";
        Width = 420; SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false; Topmost = true; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var panel = new StackPanel { Margin = new Thickness(20) };
        panel.Children.Add(new TextBlock { Text = "Choose what opens when you click this sidekick.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,0,0,14) });
        var buttons = new WrapPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        // IsCancel on the Cancel button makes Escape click it, which also stores 0.
        Button("App or File…", 1); Button("Folder…", 2); Button("Website…", 3); Button("Cancel", 0, true);
        panel.Children.Add(buttons); Content = panel;
        void Button(string text, int value, bool cancel = false)
        {
            var button = new WpfButton { Content = text, MinWidth = 84, Margin = new Thickness(6,0,0,0), Padding = new Thickness(10,3,10,3), IsCancel = cancel };
            button.Click += (_, _) => { result = value; Close(); }; buttons.Children.Add(button);
        }
    }
    /// <summary>
    /// Blocks until the dialog closes, then returns the stored choice.
    /// </summary>
    public static int Ask(Window owner, string title)
    { var dialog = new ShortcutChoice(owner, title); dialog.ShowDialog(); return dialog.result; }
}
