using System.Windows;

namespace CompanionDock;

internal sealed class DockResizeWindow : Window, ILayered
{
}
