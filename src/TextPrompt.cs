/*
 * Shows a modal dialog, centered on its owner, with one labelled text box that is pre-filled and
 * fully selected, and returns its text through Ask. Only the confirm button stores the text and
 * sets DialogResult to true. Cancel, Escape or closing the window leaves ShowDialog non-true, so
 * Ask returns null. Because IsDefault is set, Enter triggers the confirm button.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace CompanionDock;

/// <summary>A small single-line text prompt with a labelled, named field.</summary>
internal sealed class TextPrompt : Window
{
    private readonly TextBox box = new()
    {
        Padding = new Thickness(4, 3, 4, 3),
        Margin = new Thickness(0, 0, 0, 12)
    };

    private string? result;

    private TextPrompt(Window owner, string title, string label, string current, string confirm, string fieldName)
    {
        Owner = owner;
        Title = title;
        Width = 380;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Topmost = true;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        StackPanel panel = new() { Margin = new Thickness(20) };
        Content = panel;
        panel.Children.Add(new Label { Content = label, Target = box, Padding = new Thickness(0, 0, 0, 4) });
        box.Text = current;
        AutomationProperties.SetName(box, fieldName);
        panel.Children.Add(box);

        StackPanel buttons = new()
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        System.Windows.Controls.Button ok = ReminderUi.Button(confirm, confirm, 80);
        ok.IsDefault = true;
        System.Windows.Controls.Button cancel = ReminderUi.Button("Cancel", "Cancel", 80);
        cancel.IsCancel = true;
        cancel.Margin = new Thickness(0);
        buttons.Children.Add(ok);
        buttons.Children.Add(cancel);
        panel.Children.Add(buttons);

        ok.Click += (_, _) =>
        {
            // The text is stored before DialogResult is set, because setting it closes the dialog
            // and lets ShowDialog return. An empty field yields "" rather than null, so callers
            // can tell an empty answer from a cancel.
            result = box.Text;
            DialogResult = true;
        };
        Loaded += (_, _) =>
        {
            box.Focus();
            // Selecting all the text means typing replaces the current value rather than appending
            // to it.
            box.SelectAll();
        };
    }

    /// <summary>Returns the typed text, or null if the prompt was cancelled.</summary>
    public static string? Ask(Window owner, string title, string label, string current, string confirm,
        string fieldName)
    {
        TextPrompt prompt = new(owner, title, label, current, confirm, fieldName);
        // ShowDialog returns a nullable bool, and only true hands back the stored text.
        return prompt.ShowDialog() == true ? prompt.result : null;
    }
}
