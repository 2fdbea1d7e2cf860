/*
 * Draws a rounded health bar whose fill is proportional to displayed hit points over the maximum,
 * with an outlined caption centred on it, and mirrors the same values into UI Automation as a name
 * and an item status. Set stores the values and requests a redraw only when the caption text
 * changes; OnRender then reads the stored fields.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Media;

namespace CompanionDock;

internal sealed class HealthBar : FrameworkElement {
    private static readonly Brush Track = DockPaint.Brush(Colors.Black, 0.85);
    private static readonly Brush Fill = DockPaint.Brush(Color.FromRgb(38,199,89), 1);
    private static readonly Pen Outline = new(Brushes.Black, 1.2) { LineJoin = PenLineJoin.Round };

    private double hp;
    /// <summary>
    /// Starts at 1, and Set clamps it to at least 1, so the fill division in OnRender never divides
    /// by zero.
    /// </summary>
    private double maximum = 1;
    public string Caption { get; private set; } = "";

    public HealthBar() {
        // Ignores mouse and keyboard and starts collapsed; nothing in this class makes it visible.
        IsHitTestVisible = false;
        Focusable = false;
        Height = 16;
        Visibility = Visibility.Collapsed;
        VerticalAlignment = VerticalAlignment.Top;
        HorizontalAlignment = HorizontalAlignment.Center;
        Margin = new Thickness(0, 2, 0, 0);
        AutomationProperties.SetName(this, "Health");
    }

    public void Set(double hp, double maximum) {
        this.hp = hp;
        this.maximum = Math.Max(1, maximum);
        int displayed = DockDuel.DisplayedHealth(hp);
        string caption = DockDuel.HealthCaption(hp, maximum);
        // An unchanged caption skips both the status update and the redraw.
        if (caption == Caption) return;
        Caption = caption;
        AutomationProperties.SetItemStatus(this, $"{displayed} of {(int)maximum} hit points, " +
            $"{(displayed > 0 ? 1 : 0)} lives remaining");
        InvalidateVisual();
    }

    protected override AutomationPeer OnCreateAutomationPeer() => new FrameworkElementAutomationPeer(this);

    protected override void OnRender(DrawingContext dc) {
        if (ActualWidth < 4) return;
        var rect = new Rect(1, 1, ActualWidth - 2, ActualHeight - 2);
        dc.DrawRoundedRectangle(Track, null, rect, 5, 5);
        int displayed = DockDuel.DisplayedHealth(hp);
        if (displayed > 0) {
            // Fill width is the inner track width times displayed over maximum: at width 100 the
            // inner track is 94, so 30 of 60 gives 47.
            var fill = new Rect(rect.X + 2, rect.Y + 2, Math.Max(0, (rect.Width - 4) * displayed / maximum), rect.Height - 4);
            dc.DrawRoundedRectangle(Fill, null, fill, 3, 3);
        }
        var text = DockPaint.Format(this, Caption, 10, bold: true, brush: Brushes.White);
        var point = new Point((ActualWidth - text.Width) / 2, (ActualHeight - text.Height) / 2);
        var geometry = text.BuildGeometry(point);
        // The outline stroke goes down first and the white fill over it, so only the outer half of
        // the stroke shows as a halo.
        dc.DrawGeometry(null, Outline, geometry);
        dc.DrawGeometry(Brushes.White, null, geometry);
    }
}
