using System.Windows;

namespace CompanionDock;

internal sealed class ToyGestures
{
}
