/*
 * Holds one silhouette piece as an immutable record: outline points, pivot, optional values.
 */
using Shapes = System.Windows.Shapes;

namespace CompanionDock;

public sealed record MechPiece(IReadOnlyList<(double X, double Y)> Points, Box? Oval, (double X, double Y) Pivot,
    Box? Patch, double? ClearAbove, double? EdgePadding = null);
