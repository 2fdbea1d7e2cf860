using System.Windows;

namespace CompanionDock;

public sealed class ReminderStore
{
}
