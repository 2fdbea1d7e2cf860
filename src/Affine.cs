/*
 * Immutable 2D affine matrix using row vectors: Apply computes [x y 1] times the matrix, and each
 * chaining call returns a new value whose added step runs before the existing ones.
 */
using System;
using System.Windows;

namespace CompanionDock;

public readonly record struct Affine(double M11, double M12, double M21, double M22, double Dx, double Dy)
{
    public static readonly Affine Identity = new(1, 0, 0, 1, 0, 0);

    public (double X, double Y) Apply(double x, double y)
        => (x * M11 + y * M21 + Dx, x * M12 + y * M22 + Dy);

    /// <summary>
    /// Returns op times this, so op acts first; e.g. Identity.Translate(5, 0).Scale(2, 1) maps (1,
    /// 0) to (2, 0), then (7, 0).
    /// </summary>
    private Affine Before(Affine op) => new(
        op.M11 * M11 + op.M12 * M21,
        op.M11 * M12 + op.M12 * M22,
        op.M21 * M11 + op.M22 * M21,
        op.M21 * M12 + op.M22 * M22,
        op.Dx * M11 + op.Dy * M21 + Dx,
        op.Dx * M12 + op.Dy * M22 + Dy
    );

    public Affine Translate(double x, double y) => Before(new(1, 0, 0, 1, x, y));
    public Affine Scale(double x, double y) => Before(new(x, 0, 0, y, 0, 0));
    public Affine Rotate(double radians)
    {
        var (sin, cos) = (Math.Sin(radians), Math.Cos(radians));
        // Maps (1, 0) to (cos, sin), turning from +X toward +Y.
        return Before(new(cos, sin, -sin, cos, 0, 0));
    }

    public Affine RotateDegrees(double degrees) => Rotate(degrees * Math.PI / 180.0);
}
