/*
 * Holds one particle's drawing values as an immutable value compared member by member.
 */
namespace CompanionDock;

/// <summary>
/// Callers may omit the last four values, which default to zero except Squash, which defaults to
/// one.
/// </summary>
public readonly record struct ToyParticle(
    ToyShape Shape,
    double X,
    double Y,
    double Size,
    double Alpha,
    int Color,
    double Angle = 0d,
    double Length = 0d,
    int Variant = 0,
    double Squash = 1d);
