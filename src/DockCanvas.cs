using System.Windows;

namespace CompanionDock;

internal sealed class DockCanvas : FrameworkElement
{
}
