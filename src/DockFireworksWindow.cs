using System.Windows;

namespace CompanionDock;

internal sealed class DockFireworksWindow : Window, ILayered
{
}
