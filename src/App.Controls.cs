/*
 * The shared look of the app's plain panels (FileDropWindow): the application styles Panel, Title,
 * Caption and Control, registered once at start, the button factory and the window icon.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CompanionDock;

public sealed partial class App
{
    /// <summary>A dark rounded panel with white text, matching the panels' transparent windows.</summary>
    internal void AddStyles()
    {
        var panel = new Style(typeof(Border));
        panel.Setters.Add(new Setter(Border.BackgroundProperty, new SolidColorBrush(Color.FromRgb(34, 30, 46))));
        panel.Setters.Add(new Setter(Border.CornerRadiusProperty, new CornerRadius(12)));
        panel.Setters.Add(new Setter(Border.PaddingProperty, new Thickness(18)));
        Resources["Panel"] = panel;
        Resources["Title"] = Text(17, FontWeights.SemiBold, Brushes.White);
        Resources["Caption"] = Text(12, FontWeights.Normal, new SolidColorBrush(Color.FromRgb(190, 186, 204)));
        var control = new Style(typeof(Label));
        control.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.White));
        control.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(0)));
        Resources["Control"] = control;

        static Style Text(double size, FontWeight weight, Brush brush)
        {
            var style = new Style(typeof(TextBlock));
            style.Setters.Add(new Setter(TextBlock.FontSizeProperty, size));
            style.Setters.Add(new Setter(TextBlock.FontWeightProperty, weight));
            style.Setters.Add(new Setter(TextBlock.ForegroundProperty, brush));
            return style;
        }
    }

    /// <summary>A primary button is filled with the accent, a secondary one outlined; others are plain.</summary>
    internal static Button Button(string text, bool primary = false, bool secondary = false) => new()
    {
        Content = text,
        MinWidth = 76,
        Padding = new Thickness(12, 5, 12, 5),
        Margin = new Thickness(6, 0, 0, 0),
        Background = primary ? new SolidColorBrush(Color.FromRgb(255, 204, 0)) : secondary ? Brushes.Transparent : SystemColors.ControlBrush,
        BorderBrush = new SolidColorBrush(Color.FromRgb(255, 204, 0)),
        Foreground = primary ? Brushes.Black : secondary ? Brushes.White : SystemColors.ControlTextBrush,
    };

    /// <summary>The app icon embedded under the given name (CompanionDock.&lt;name&gt;.ico), or null when it is not
    /// shipped.</summary>
    internal static ImageSource? Icon(string name)
    {
        using Stream? stream = typeof(App).Assembly.GetManifestResourceStream($"CompanionDock.{name}.ico")
            ?? typeof(App).Assembly.GetManifestResourceStream("CompanionDock.app.ico");
        return stream == null ? null : BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
    }
}
