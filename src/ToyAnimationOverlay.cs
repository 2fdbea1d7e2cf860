/*
 * Immutable record structs whose generated equality compares every positional member.
 */
namespace CompanionDock;

public readonly record struct ToyPiece(Box Hole, Box Source, double Dx, double Dy, double ScaleY);

/// <summary>
/// Nothing here ties Oval to Radius.
/// </summary>
public readonly record struct FrontShape(Box Rect, double Radius, bool Oval);
