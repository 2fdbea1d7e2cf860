/*
 * Declares the callback used to report one self-check: name, pass flag, optional detail.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace CompanionDock;

static partial class SelfTest
{
    internal delegate void Checker(string name, bool ok, string detail = "");
}
