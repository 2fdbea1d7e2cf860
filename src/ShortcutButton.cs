/*
 * Draws a launcher button's face on a canvas: a bordered gradient card, an icon, a label and a
 * translucent press overlay, stacked in that order so the overlay sits on top. The constructor
 * fills the icon, label, tooltip and accessibility text from a shortcut. With no shortcut it shows
 * an empty or "Add shortcut…" placeholder. Paint recolours the card when hover, focus or press
 * changes. LayoutFace rescales every child from the actual size whenever it changes, against a
 * wide or a small reference size.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Canvas = System.Windows.Controls.Canvas;
using ControlTemplate = System.Windows.Controls.ControlTemplate;
using Image = System.Windows.Controls.Image;
using Panel = System.Windows.Controls.Panel;

namespace CompanionDock;

/// <summary>One launcher button, holding a shortcut or standing empty.</summary>
public sealed class ShortcutButton : Button
{
    readonly Border card = new() { CornerRadius = new CornerRadius(12), BorderThickness = new Thickness(2), Margin = new Thickness(1) };
    /// <summary>
    /// The press overlay stays collapsed until IsPressed; white at alpha 31 of 255 lightens the
    /// card by about twelve percent.
    /// </summary>
    readonly Border press = new()
    {
        CornerRadius = new CornerRadius(12),
        Margin = new Thickness(1),
        Background = new SolidColorBrush(Color.FromArgb(31, 255, 255, 255)),
        Visibility = Visibility.Collapsed,
    };
    readonly Image icon = new() { Stretch = Stretch.Uniform };
    readonly TextBlock label = new() { Foreground = Brushes.White, FontWeight = FontWeights.Medium, TextTrimming = TextTrimming.CharacterEllipsis };
    readonly Canvas face = new();

    /// <summary>The template strips the framework button look so the card itself can round the corners.</summary>
    static readonly ControlTemplate Bare = new(typeof(Button)) { VisualTree = new FrameworkElementFactory(typeof(ContentPresenter)) };

    public Shortcut? Item { get; }
    public LauncherSlot Slot { get; }
    public bool Wide { get; }

    public ImageSource Icon => icon.Source;
    public string Label => label.Text;

    /// <summary>
    /// images is handed to LauncherArt.For only when a shortcut is shown; an empty button draws the
    /// plus symbol in the secondary colour instead.
    /// </summary>
    public ShortcutButton(Shortcut? item, LauncherSlot slot, bool wide, ShortcutImageStore? images = null)
    {
        Item = item;
        Slot = slot;
        Wide = wide;
        Template = Bare;
        FocusVisualStyle = null;
        Cursor = Cursors.Arrow;
        RenderOptions.SetBitmapScalingMode(icon, BitmapScalingMode.HighQuality);
        // Children are added in paint order, so the press overlay, added last, covers the icon and
        // label while the button is held down.
        face.Children.Add(card);
        face.Children.Add(icon);
        face.Children.Add(label);
        face.Children.Add(press);
        Content = face;

        if (item is not null)
        {
            label.Text = item.Label;
            icon.Source = LauncherArt.For(item, images);
            // The drag hint follows slot.Wide, while the empty branch below words its text from
            // the wide parameter.
            var note = item.Note + (slot.Wide
                ? ". Drag to swap. Right-click to choose or clear this large button."
                : ". Drag to swap. Hold over Next or Previous to move between pages.");
            // The tooltip puts the destination on a second line, or "Not configured" when the
            // destination is an empty string.
            ToolTip = note + "\n" + (item.Destination.Length == 0 ? "Not configured" : item.Destination);
            AutomationProperties.SetName(this, item.Label);
            AutomationProperties.SetHelpText(this, note);
        }
        else
        {
            label.Text = wide ? "Add shortcut…" : "Empty";
            icon.Source = LauncherArt.Symbol("plus", LauncherArt.Secondary);
            var note = wide
                ? "Choose a shortcut or drag one here. This large button stays assigned when you resize."
                : "New active shortcuts fill small buttons.";
            ToolTip = note;
            AutomationProperties.SetName(this, label.Text);
            AutomationProperties.SetHelpText(this, note);
        }

        label.TextAlignment = wide ? TextAlignment.Left : TextAlignment.Center;
        // Paint runs once here so the card has colours before any mouse or focus change; layout
        // waits for SizeChanged because the actual size is still zero.
        Paint();
        SizeChanged += (_, _) => LayoutFace();
    }

    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        // Only hover, press and keyboard focus change the look; each change rebuilds both brushes
        // from the current theme colours.
        if (e.Property == IsMouseOverProperty || e.Property == IsPressedProperty || e.Property == IsKeyboardFocusedProperty)
            Paint();
    }

    /// <summary>
    /// Keyboard focus counts as hover, so tabbing to a button highlights it the same way the
    /// pointer does.
    /// </summary>
    public bool Hovered => IsMouseOver || IsKeyboardFocused;

    void Paint()
    {
        var surface = LauncherWindow.Card;
        // The top colour blends in the accent at 0.18 when hovered and 0.06 otherwise, fading to
        // the plain card colour; an angle of 90 runs the gradient from top to bottom.
        var top = LauncherWindow.Blend(surface, LauncherWindow.Accent, Hovered ? 0.18 : 0.06);
        card.Background = new LinearGradientBrush(top, surface, 90);
        card.BorderBrush = new SolidColorBrush(Hovered ? LauncherWindow.Alpha(LauncherWindow.Highlight, 0.9) : LauncherWindow.Alpha(LauncherWindow.Accent, 0.6));
        press.Visibility = IsPressed ? Visibility.Visible : Visibility.Collapsed;
    }

    void LayoutFace()
    {
        var width = ActualWidth;
        var height = ActualHeight;
        // Skips the pass until the button has a real size, so no child gets a size computed from
        // zero.
        if (width <= 0 || height <= 0) return;
        foreach (var inset in new Border[] { card, press })
        {
            // Card and overlay fill the button less their 1-pixel margin on each side.
            inset.Width = Math.Max(0, width - 2);
            inset.Height = Math.Max(0, height - 2);
        }

        // The scale fits the reference design, 224 by 50 when wide and 110 by 78 when small, by
        // the tighter axis. A small button 55 wide and 78 high gives min(0.5, 1) = 0.5, so the
        // font is 6.5 and the icon 15.5 square.
        var scale = Math.Min(width / (Wide ? 224.0 : 110), height / (Wide ? 50.0 : 78));
        label.FontSize = Math.Max(1, 13 * scale);
        if (Wide)
        {
            // Wide layout: icon at the left and label to its right, both centred vertically; the
            // label ends 10 scaled units short of the right edge.
            Put(icon, 14 * scale, (height - 28 * scale) / 2, 28 * scale, 28 * scale);
            Put(label, 52 * scale, (height - 20 * scale) / 2 - 1, width - 62 * scale, 20 * scale + 2);
        }
        else
        {
            // Small layout: the 78-unit design block is centred vertically, the icon centred
            // horizontally 12 units down and the label 49 units down, spanning the width less 3
            // pixels each side.
            var top = (height - 78 * scale) / 2;
            Put(icon, (width - 31 * scale) / 2, top + 12 * scale, 31 * scale, 31 * scale);
            Put(label, 3, top + 49 * scale - 1, width - 6, 19 * scale + 2);
        }
    }

    /// <summary>
    /// Places a child on the canvas and clamps its size at zero, since a very small button can make
    /// the computed widths negative.
    /// </summary>
    static void Put(FrameworkElement held, double x, double y, double width, double height)
    {
        Canvas.SetLeft(held, x);
        Canvas.SetTop(held, y);
        held.Width = Math.Max(0, width);
        held.Height = Math.Max(0, height);
    }
}
