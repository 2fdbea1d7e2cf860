using System.Windows;

namespace CompanionDock;

public readonly record struct LauncherSlot(int Page, bool Wide, int Row, int Column);
