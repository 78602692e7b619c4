/*
 * Maps normalized progress in 0..1 to eased progress in 0..1. Linear returns its input. Bezier
 * builds a cubic curve from two control points: it solves x(u) = t by Newton's method and returns
 * y at that u.
 */
namespace RalriNor.Win.Controls;

/// <summary>缓动曲线：把 0..1 归一化进度映射为 0..1。</summary>
internal static class Easing
{
    /// <summary>恒速线性。</summary>
    public static Func<double, double> Linear => (double t) => t;

    /// <summary>三次贝塞尔 · P0=(0,0) · P3=(1,1) · 两中点 C1=(<paramref name="x1"/>,<paramref name="y1"/>) C2=(<paramref name="x2"/>,<paramref name="y2"/>) 。</summary>
    public static Func<double, double> Bezier(double x1, double y1, double x2, double y2)
    {
        return delegate(double t)
        {
            // Inputs outside 0..1 snap to the endpoints, so the curve never extrapolates.
            if (t <= 0.0)
            {
                return 0.0;
            }
            if (t >= 1.0)
            {
                return 1.0;
            }
            double u = t; // 以 t 为初值做牛顿迭代，求 x(u) = t 的参数 u
            for (int i = 0; i < 8; i++)
            {
                double err = Cube(u, x1, x2) - t;
                double slope = Slope(u, x1, x2);
                // The loop stops once x is within 1e-5 of t, or when a near-zero slope would make
                // the step blow up, and it runs at most 8 iterations. With x1 = 1/3 and x2 = 2/3,
                // x(u) equals u, so the first error is already 0 and u stays t.
                if (Math.Abs(err) < 1E-05 || Math.Abs(slope) < 1E-09)
                {
                    break;
                }
                u -= err / slope;
            }

            // u is clamped because a Newton step can overshoot past 0 or 1.
            return Cube(Math.Clamp(u, 0.0, 1.0), y1, y2);
        };
    }

    // 三次贝塞尔的一个分量（P0=0，P3=1）
    private static double Cube(double u, double p1, double p2) => 3.0 * (1 - u) * (1 - u) * u * p1 + 3.0 * (1 - u) * u * u * p2 + u * u * u;

// 其导数 —— 牛顿迭代的斜率项
    private static double Slope(double u, double p1, double p2) => 3.0 * (1 - u) * (1 - u) * p1 + 6.0 * (1 - u) * u * (p2 - p1) + 3.0 * u * u * (1 - p2);
}
