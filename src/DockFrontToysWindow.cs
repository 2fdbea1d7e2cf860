using System.Windows;

namespace CompanionDock;

internal sealed class DockFrontToysWindow : Window, ILayered
{
}
