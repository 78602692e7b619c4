using Windows.Foundation;

namespace RalriNor.Win.Controls;

/// <summary>
/// 3×3 投影矩阵（齐次坐标）：x' = (M11·x + M12·y + M13) / w，y' = (M21·x + M22·y + M23) / w，
/// w = M31·x + M32·y + M33。仿射变换即末行为 0, 0, 1。
/// </summary>
public readonly struct Mat
{
    public readonly double M11, M12, M13, M21, M22, M23, M31, M32, M33;

    public Mat(double m11, double m12, double m13,
               double m21, double m22, double m23,
               double m31, double m32, double m33)
    {
        M11 = m11; M12 = m12; M13 = m13;
        M21 = m21; M22 = m22; M23 = m23;
        M31 = m31; M32 = m32; M33 = m33;
    }

    public Point Apply(Point p)
    {
        double w = M31 * p.X + M32 * p.Y + M33;
        // A point on the vanishing line has no image; the division is skipped instead of
        // producing infinities.
        if (Math.Abs(w) < 1e-12) w = 1;
        return new Point((M11 * p.X + M12 * p.Y + M13) / w, (M21 * p.X + M22 * p.Y + M23) / w);
    }
}
