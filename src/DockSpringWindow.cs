using System.Windows;

namespace CompanionDock;

internal sealed class DockSpringWindow : Window, ILayered
{
}
