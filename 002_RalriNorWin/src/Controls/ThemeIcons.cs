/*
 * Builds the geometry for a 20px theme icon in four poses (sun, moon, and each of them with an "A"
 * badge) and animates the change between any two poses. Make creates a single PathIcon, keeps it
 * in shared static state and registers Draw as the change handler of the progress value P. MoveTo
 * records the from and to poses, resets P to 0 and starts Motion.Run. Draw maps progress 0..1 onto
 * 0..1000 ms and asks Edge for that frame, or Static for the resting pose. Each frame is a fresh
 * ShapeBuilder whose polygons, laid out on the 24px master, are added or subtracted under the
 * nonzero rule and then scaled into the box.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;

namespace RalriNor.Win.Controls;

/// <summary>
/// Animated theme-toggle icon: sun, moon and their automatic-mode variants,
/// drawn as polygon geometry on a 24px master scaled into a 20px box.
/// </summary>
public static class ThemeIcons
{
    /// <summary>
    /// K is Box / D24, so 24 master units fill the 20px box; Frame uses D24 to outline that full
    /// square.
    /// </summary>
    const double D24 = 24.0, Box = 20.0;
    // 24px master scaled down to the 20px box.
    const double K = 0.8333333333333334;

    /// <summary>
    /// Only one icon is tracked: a second Make replaces _host and re-points P.OnChange, so earlier
    /// icons stop updating.
    /// </summary>
    static PathIcon? _host;
    static ThemeVis _from, _to;
    static bool _playing;

    // Line steps per arc.
    const int ArcSteps = 48;

    /// <summary>
    /// Mode 1 forces Light and 2 forces Dark; any other value is the automatic mode, which shows
    /// the badged variant of whatever the system theme is.
    /// </summary>
    public static ThemeVis VisOf(int mode, bool systemDark) => mode switch
    {
        1 => ThemeVis.Light,
        2 => ThemeVis.Dark,
        _ => systemDark ? ThemeVis.DarkA : ThemeVis.LightA,
    };

    /// <summary>A 20px PathIcon drawn from the 24px master.</summary>
    public static PathIcon Make(ThemeVis initial)
    {
        var host = new PathIcon { Width = Box, Height = Box };
        // Make also resets the shared poses, so calling it mid-animation restarts from a static
        // initial pose.
        _host = host;
        _from = _to = initial;
        P.OnChange = Draw;
        Draw();
        return host;
    }

    public static void MoveTo(ThemeVis next)
    {
        if (_host is null) return;
        // Asking for the pose already targeted redraws it and starts no animation.
        if (next == _to) { Draw(); return; }
        // _from takes the previous target, not the frame on screen, so a change made mid-animation
        // starts from that target's full pose.
        _from = _to; _to = next; _playing = true;
        var ct = P.Begin();
        P.Set(0);                                     // re-click restarts from the first frame
        Motion.Run(P, 1, 1000, ct);
    }

    /// <summary>Jumps to the given state without animation.</summary>
    public static void Settle(ThemeVis v)
    {
        // Both ends become v and progress is set to 1, so the next Draw renders Static(v).
        _from = _to = v; _playing = false; P.Set(1);
    }

    static void Draw()
    {
        if (_host is null) return;
        double progress = P.Value;
        // _playing is only cleared by Settle, so the progress < 1 test is what switches back to
        // the static pose once the animation completes.
        _host.Data = _playing && progress < 1 && _from != _to
            ? Edge(_from, _to, progress * 1000)
            : Static(_to);
    }

    /// <summary>One frame of the transition from one state to another.</summary>
    public static Geometry FrameOf(ThemeVis from, ThemeVis to, double ms)
        => from == to || ms >= 1000 ? Static(to) : Edge(from, to, ms);

    // ---------------------------------------------------------------- statics
    static Geometry Static(ThemeVis v)
    {
        // Light is the disk of radius 6.5 with eight rays; the badged variants add the A to the
        // pose.
        var b = new ShapeBuilder();
        switch (v)
        {
            case ThemeVis.Light:
                Rays(b, 1); b.Circle(12, 12, 6.5);
                break;
            // In the light variant the shifted A outline is cut out of the sun disk (winding back
            // to 0) and its hole is added back, so the letter reads as a gap in the disk with a
            // filled counter.
            case ThemeVis.LightA:
                Rays(b, 1); b.Circle(12, 12, 6.5);
                b.Sub(AOutL); b.Add(AHoleL);
                break;
            case ThemeVis.Dark:
                Moon(b, 9, 16.5, 7.5, 5.4);
                break;
            // AOut lies wholly inside the moon's notch, where the winding is 0, so adding it draws
            // the letter in the notch and subtracting AHole opens its counter.
            case ThemeVis.DarkA:
                Moon(b, 9, 16.5, 7.5, 5.4);
                b.Add(AOut); b.Sub(AHole);
                break;
        }
        return b.Build();
    }

    // ---------------------------------------------------------------- edges
    // One frame of the directed pair; ms runs from 0 to 1000.
    static Geometry Edge(ThemeVis from, ThemeVis to, double ms)
    {
        var b = new ShapeBuilder();
        // Covers all twelve ordered pairs of the four poses; each case must end at 1000 ms on
        // exactly the shape Static draws for the target.
        switch (from, to)
        {
            // Rays shrink one after another at 28.571 ms spacing. The moon starts at radius 9 *
            // 0.7222 = 6.5 with its notch at (25.5, -1.5), about 19.1 from the centre, which is
            // past 6.5 + 5.4, so frame 0 is the plain sun disk. The notch then slides in while the
            // disk grows to 9.
            case (ThemeVis.Light, ThemeVis.Dark):
                for (int i = 0; i < 8; i++)
                    Rays(b, i, 1 - Ph(ms, i * 28.571, 300, EaseStd));
                double f = Ph(ms, 500, 500, EaseOutCubic);
                Moon(b, 9 * (0.7222 + 0.2778 * f), 16.5 + 9 * (1 - f), 7.5 - 9 * (1 - f), 5.4);
                break;
            // The three Write strokes draw the A into the notch at delays 0, 340 and 680 ms, each
            // clipped to its own PenBlocks quads.
            case (ThemeVis.Dark, ThemeVis.DarkA):
                Moon(b, 9, 16.5, 7.5, 5.4);
                for (int i = 0; i < 3; i++)
                    Pen(b, Write[i], Ph(ms, WriteDelay[i], WriteDur[i], EaseOutCubic),
                        PenBlocks[i], light: false, tipShift: false, erase: false);
                break;
            // In the first 500 ms the notch slides out to (25.5, -1.5). The disk then shrinks from
            // 9 to 6.5 and scales the badge with it about 12,12. Rays grow in from ray 7 at 500 ms
            // to ray 0 at 700 ms, each over 200 ms.
            case (ThemeVis.DarkA, ThemeVis.Light):
                double inOut = Ph(ms, 0, 500, EaseInOut);
                double settle = Ph(ms, 500, 500, EaseOutCubic);
                double sc = 1 - 0.2778 * settle;
                Moon(b, 9 * sc, 16.5 + 9 * inOut, 7.5 - 9 * inOut, 5.4);
                b.Add(Shift(AOut, 0, 0, settle > 0 ? sc : 1));
                b.Sub(Shift(AHole, 0, 0, settle > 0 ? sc : 1));
                for (int i = 0; i < 8; i++)
                    Rays(b, i, Ph(ms, 700 - i * 28.571, 200, EaseStd));
                break;
            // Same moon-to-sun motion as Dark to Light, with Carve cutting the A into the disk
            // between 500 and 1000 ms.
            case (ThemeVis.Dark, ThemeVis.LightA):
                double inOutL = Ph(ms, 0, 500, EaseInOut);
                double settleL = Ph(ms, 500, 500, EaseOutCubic);
                double lsc = 1 - 0.2778 * settleL;
                Moon(b, 9 * lsc, 16.5 + 9 * inOutL, 7.5 - 9 * inOutL, 5.4);
                Carve(b, ms);
                for (int i = 0; i < 8; i++)
                    Rays(b, i, Ph(ms, 700 - i * 28.571, 200, EaseStd));
                break;
            // Starts from the LightA pose and adds fill back over the carved letter with the Erase
            // strokes: the crossbar first, then the right leg, then the left.
            case (ThemeVis.LightA, ThemeVis.Light):
                Rays(b, 1); b.Circle(12, 12, 6.5);
                b.Sub(AOutL); b.Add(AHoleL);
                for (int i = 0; i < 3; i++)
                {
                    var ease = i == 0 ? EaseCross : EaseOutCubic;
                    Pen(b, Erase[i], Ph(ms, EraseDelay[i], EraseDur[i], ease),
                        EraseBlocks[i], light: true, tipShift: false, erase: false);
                }
                break;
            // The badge in the notch shrinks with the disk while Carve cuts the new A into the
            // sun, so both letters are briefly visible.
            case (ThemeVis.DarkA, ThemeVis.LightA):
                double inOutA = Ph(ms, 0, 500, EaseInOut);
                double settleA = Ph(ms, 500, 500, EaseOutCubic);
                double asc = 1 - 0.2778 * settleA;
                Moon(b, 9 * asc, 16.5 + 9 * inOutA, 7.5 - 9 * inOutA, 5.4);
                b.Add(Shift(AOut, 0, 0, settleA > 0 ? asc : 1));
                b.Sub(Shift(AHole, 0, 0, settleA > 0 ? asc : 1));
                Carve(b, ms);
                for (int i = 0; i < 8; i++)
                    Rays(b, i, Ph(ms, 700 - i * 28.571, 200, EaseStd));
                break;
            // The disk grows from 6.5 to 9 and the rays retract during 0..500 ms, while Uncarve
            // fills the carved letter over the same span. The notch slides in during 500..1000 ms.
            case (ThemeVis.LightA, ThemeVis.DarkA):
                double slide = Ph(ms, 500, 500, EaseInOut);
                double grow = Ph(ms, 0, 500, EaseOutCubic);
                double scale = 1 - 0.2778 * (1 - grow);
                Moon(b, 9 * scale, 16.5 + 9 * (1 - slide), 7.5 - 9 * (1 - slide), 5.4);
                // The badge appears as soon as the notch starts to slide, not gradually.
                if (ms >= 500) { b.Add(AOut); b.Sub(AHole); }
                Uncarve(b, ms);
                for (int i = 0; i < 8; i++)
                    Rays(b, i, 1 - Ph(ms, 100 + i * 28.571, 200, EaseRayIn));
                break;
            // Write strokes are moved onto the sun by tipShift and subtracted, so the A is cut out
            // of the disk in writing order.
            case (ThemeVis.Light, ThemeVis.LightA):
                Rays(b, 1); b.Circle(12, 12, 6.5);
                for (int i = 0; i < 3; i++)
                    Pen(b, Write[i], Ph(ms, WriteDelay[i], WriteDur[i], EaseOutCubic),
                        PenBlocks[i], light: true, tipShift: true, erase: true);
                break;
            // Removes the written A in reverse stroke order (crossbar, right leg, left leg) by
            // subtracting the same pen shapes. The delays and durations here equal EraseDelay and
            // EraseDur.
            case (ThemeVis.DarkA, ThemeVis.Dark):
                Moon(b, 9, 16.5, 7.5, 5.4);
                b.Add(AOut); b.Sub(AHole);
                // order picks the Write stroke and block row, while delay and dur are indexed by
                // step, so the crossbar (stroke 2) goes first at 0 ms.
                int[] order = [2, 1, 0];
                double[] delay = [0, 360, 700];
                double[] dur = [320, 300, 300];
                for (int i = 0; i < 3; i++)
                {
                    var ease = i == 0 ? EaseCross : EaseOutCubic;
                    int w = order[i];
                    Pen(b, Write[w], Ph(ms, delay[i], dur[i], ease),
                        PenBlocks[w], light: false, tipShift: false, erase: true);
                }
                break;
            // Same grow-then-slide motion as LightA to DarkA, but with no carved letter to fill
            // back.
            case (ThemeVis.Light, ThemeVis.DarkA):
                double slideB = Ph(ms, 500, 500, EaseInOut);
                double growB = Ph(ms, 0, 500, EaseOutCubic);
                double scaleB = 1 - 0.2778 * (1 - growB);
                Moon(b, 9 * scaleB, 16.5 + 9 * (1 - slideB), 7.5 - 9 * (1 - slideB), 5.4);
                if (ms >= 500) { b.Add(AOut); b.Sub(AHole); }
                for (int i = 0; i < 8; i++)
                    Rays(b, i, 1 - Ph(ms, 100 + i * 28.571, 200, EaseRayIn));
                break;
            case (ThemeVis.LightA, ThemeVis.Dark):
                double slideC = Ph(ms, 500, 500, EaseInOut);
                double growC = Ph(ms, 0, 500, EaseOutCubic);
                double scaleC = 1 - 0.2778 * (1 - growC);
                Moon(b, 9 * scaleC, 16.5 + 9 * (1 - slideC), 7.5 - 9 * (1 - slideC), 5.4);
                Uncarve(b, ms);
                for (int i = 0; i < 8; i++)
                    Rays(b, i, 1 - Ph(ms, 100 + i * 28.571, 200, EaseRayIn));
                break;
            // Pure sun-moon swap: the notch leaves in 0..500 ms, then the disk shrinks to 6.5 and
            // the rays grow in.
            case (ThemeVis.Dark, ThemeVis.Light):
                double inOutD = Ph(ms, 0, 500, EaseInOut);
                Moon(b, 9 * (1 - 0.2778 * Ph(ms, 500, 500, EaseOutCubic)), 16.5 + 9 * inOutD, 7.5 - 9 * inOutD, 5.4);
                for (int i = 0; i < 8; i++)
                    Rays(b, i, Ph(ms, 700 - i * 28.571, 200, EaseStd));
                break;
            // Reached when from equals to, or for any pose outside the four handled here.
            default:
                return Static(to);
        }
        return b.Build();
    }

    // ------------------------------------------------------------- compounds
    static void Carve(ShapeBuilder b, double ms)
    {
        // Carve runs from 500 to 1000 ms (860 + 140), so it starts once the notch has left the
        // disk. The strokes are in the sun's coordinates and are subtracted from the disk.
        for (int i = 0; i < 3; i++)
            Pen(b, CarveStrokes[i], Ph(ms, CarveDelay[i], CarveDur[i], EaseOutCubic),
                PenBlocks[i], light: true, tipShift: false, erase: true);
    }

    // Ease-in = inverse of the carve ease.
    static void Uncarve(ShapeBuilder b, double ms)
    {
        for (int i = 0; i < 3; i++)
        {
            // Progress runs from 1 down to 0, shrinking each carved stroke back to its start
            // point. Filling is done by the same subtract call on a shorter shape, which leaves
            // less of the disk cut away.
            double p = 1 - Ph(ms, UncarveDelay[i], UncarveDur[i], EaseInCubic);
            Pen(b, CarveStrokes[i], p, PenBlocks[i], light: true, tipShift: false, erase: true);
        }
    }

    static void Rays(ShapeBuilder b, double s)
    {
        for (int i = 0; i < 8; i++) Rays(b, i, s);
    }

    static void Rays(ShapeBuilder b, int i, double s)
    {
        // Skipping near-zero scales avoids degenerate capsules when a ray is fully retracted.
        if (s <= 0.01) return;
        // Deg holds radians at 45° steps. With s = 1 a ray runs from radius 8.5 to 10 and is 2
        // wide; s scales its distance and width together, so rays shrink toward the centre.
        double c = Math.Cos(Deg[i]), h = Math.Sin(Deg[i]);
        b.Add(Capsule(new Point(12 + 8.5 * s * c, 12 + 8.5 * s * h),
            new Point(12 + 10.0 * s * c, 12 + 10.0 * s * h), 2.0 * s));
    }

    /// <summary>Moon = disk centred at 12,12 minus a notch disk; a partial
    /// overlap is drawn as one crescent polygon.</summary>
    static void Moon(ShapeBuilder b, double diskR, double ncx, double ncy, double nr)
    {
        // Either radius near zero means nothing, or only a plain disk, would be visible; it
        // returns without drawing.
        if (diskR <= 0.02 || nr <= 0.02) return;
        double d = Math.Sqrt((ncx - 12) * (ncx - 12) + (ncy - 12) * (ncy - 12));
        // Disjoint circles give the whole disk. A disk inside the notch is hidden. A notch wholly
        // inside the disk is a disk with a circular hole.
        if (d >= diskR + nr) { b.Circle(12, 12, diskR); return; }
        if (d <= nr - diskR) return;
        if (d + nr <= diskR) { b.Circle(12, 12, diskR); b.Sub(Circle(ncx, ncy, nr, 40)); return; }
        // Only partial overlap reaches here, so the centres differ and the circles meet at two
        // points. For the Dark pose d = √(4.5² + 4.5²) ≈ 6.36, between 14.4 and 11.76 − 9, so this
        // branch runs.
        b.Add(Crescent(12, 12, diskR, ncx, ncy, nr));
    }

    /// <summary>Disk minus notch as an explicit polygon: walk the disk arc outside
    /// the notch, then the notch arc the other way round.</summary>
    static List<Point> Crescent(double cx, double cy, double r, double nx, double ny, double nr)
    {
        double dx = nx - cx, dy = ny - cy, d = Math.Sqrt(dx * dx + dy * dy);
        double ex = dx / d, ey = dy / d;
        // a is the distance from the disk centre along e to the chord through both intersection
        // points, and h is half that chord; p and q are the intersections on either side.
        double a = (d * d + r * r - nr * nr) / (2 * d);
        double h = Math.Sqrt(Math.Max(0, r * r - a * a));
        double mx = cx + a * ex, my = cy + a * ey;
        var p = new Point(mx - h * ey, my + h * ex);
        var q = new Point(mx + h * ey, my - h * ex);
        // mid is the direction pointing away from the notch. The visible disk arc and the notch
        // arc that bounds the bite both face that way, so each arc is walked through it.
        double mid = Math.Atan2(-ey, -ex);

        var pts = new List<Point>();
        // Disk arc from p to q, then notch arc from q back to p, form one closed outline. The
        // repeated point q is dropped by AppendArc.
        AppendArc(pts, cx, cy, r, Math.Atan2(p.Y - cy, p.X - cx), Math.Atan2(q.Y - cy, q.X - cx), mid);
        AppendArc(pts, nx, ny, nr, Math.Atan2(q.Y - ny, q.X - nx), Math.Atan2(p.Y - ny, p.X - nx), mid);
        return pts;
    }

    static void AppendArc(List<Point> pts, double cx, double cy, double r, double from, double to, double mustContain)
    {
        // ccw is the counter-clockwise sweep from from to to in [0, 2π). If mustContain is not
        // within it, the complementary clockwise sweep ccw − 2π is used instead.
        double ccw = Norm(to - from);
        double arc = Norm(mustContain - from) <= ccw ? ccw : ccw - 2 * Math.PI;
        for (int i = 0; i <= ArcSteps; i++)
        {
            double a = from + arc * i / ArcSteps;
            var pt = new Point(cx + r * Math.Cos(a), cy + r * Math.Sin(a));
            // Each arc adds ArcSteps + 1 points, minus any point equal (within 1e-9) to the last
            // one already stored.
            if (pts.Count > 0 && Math.Abs(pts[^1].X - pt.X) < 1e-9 && Math.Abs(pts[^1].Y - pt.Y) < 1e-9) continue;
            pts.Add(pt);
        }
    }

    /// <summary>
    /// Wraps any angle into [0, 2π); C# % keeps the sign of the dividend, hence the correction for
    /// negatives.
    /// </summary>
    static double Norm(double a) { a %= 2 * Math.PI; return a < 0 ? a + 2 * Math.PI : a; }

    /// <summary>phase(ms,delay,dur) = ease((ms-delay)/dur), clamped to [0,1].</summary>
    static double Ph(double ms, double delay, double dur, Func<double, double> ease)
        => ease(Math.Clamp((ms - delay) / dur, 0, 1));

    static List<Point> Of(params double[] xy)
    {
        var p = new List<Point>();
        // Reads the numbers as x,y pairs; an odd trailing value is ignored.
        for (int i = 0; i + 1 < xy.Length; i += 2) p.Add(new Point(xy[i], xy[i + 1]));
        return p;
    }

    /// <summary>Moves the points by dx,dy and scales them about 12,12.</summary>
    static List<Point>? Shift(List<Point>? pts, double dx, double dy, double scale)
    {
        if (pts == null) return null;
        // The unchanged case returns the same list instance, so callers must not modify what Shift
        // returns.
        if (scale == 1 && dx == 0 && dy == 0) return pts;
        return [.. pts.Select(p => new Point(12 + (p.X + dx - 12) * scale, 12 + (p.Y + dy - 12) * scale))];
    }

    /// <summary>The stroke drawn up to fraction p of its length, with round
    /// (capsule) or square (bar) ends.</summary>
    static List<Point>? Tip(Stroke s, double p)
    {
        if (p <= 0) return null;
        var a = new Point(s.X1, s.Y1);
        // The end point is interpolated along the full stroke, so p = 0.5 draws the first half
        // from X1,Y1.
        var b = new Point(s.X1 + (s.X2 - s.X1) * p, s.Y1 + (s.Y2 - s.Y1) * p);
        return s.Round ? Capsule(a, b, s.W) : Bar(a, b, s.W);
    }

    /// <summary>Pen = for each quad, the intersection of the quad with the
    /// tip; fill = erase ? subtract : add.</summary>
    static void Pen(ShapeBuilder b, Stroke stroke, double p, int[] blocks, bool light, bool tipShift, bool erase)
    {
        if (p <= 0) return;
        var tip = Tip(stroke, p);
        if (tip == null) return;
        // tipShift moves a stroke written at the moon badge position by (−4.5, +4.5), onto the
        // sun's centre. This is the same offset that turns AOut into AOutL.
        if (tipShift) tip = Shift(tip, -4.5, 4.5, 1);
        if (tip is null) return;
        foreach (int q in blocks)
        {
            // light moves the clip quads by the same offset, so pen and quads both land on the
            // sun. Clipping keeps each stroke inside the letter outline even though its capsule is
            // wider.
            var quad = light ? Shift(AQuads[q], -4.5, 4.5, 1) : AQuads[q];
            if (quad is null) continue;
            var c = ClipTo(tip, quad);
            if (erase) b.Sub(c); else b.Add(c);
        }
    }

    /// <summary>Round-ended capsule: two 8-segment semicircle ends (18 points),
    /// reduced to their convex hull.</summary>
    static List<Point> Capsule(Point a, Point b, double w)
    {
        double dx = b.X - a.X, dy = b.Y - a.Y;
        // The length floor avoids dividing by zero when the tip has barely started and a equals b.
        double l = Math.Max(Math.Sqrt(dx * dx + dy * dy), 1e-6);
        double ux = dx / l, uy = dy / l;
        double pxn = -uy, pyn = ux, hw = w / 2;
        var pts = new List<Point>();
        // Nine points trace the half circle behind a (from −90° to +90° around −u), and nine more
        // trace the half circle ahead of b, giving 18 points. The hull joins them with straight
        // sides.
        for (int i = 0; i <= 8; i++)
        {
            double t = -Math.PI / 2 + Math.PI * i / 8;
            pts.Add(new Point(a.X + hw * (-ux * Math.Cos(t) + pxn * Math.Sin(t)),
                              a.Y + hw * (-uy * Math.Cos(t) + pyn * Math.Sin(t))));
        }
        for (int i = 0; i <= 8; i++)
        {
            double t = Math.PI / 2 - Math.PI * i / 8;
            pts.Add(new Point(b.X + hw * (ux * Math.Cos(t) + pxn * Math.Sin(t)),
                              b.Y + hw * (uy * Math.Cos(t) + pyn * Math.Sin(t))));
        }
        return Hull(pts);
    }

    /// <summary>
    /// A rectangle of width w with flat ends exactly at a and b, used for the crossbar strokes.
    /// </summary>
    static List<Point> Bar(Point a, Point b, double w)
    {
        double dx = b.X - a.X, dy = b.Y - a.Y;
        double l = Math.Max(Math.Sqrt(dx * dx + dy * dy), 1e-6);
        double px = -dy / l * w / 2, py = dx / l * w / 2;
        return [new Point(a.X + px, a.Y + py), new Point(b.X + px, b.Y + py),
                new Point(b.X - px, b.Y - py), new Point(a.X - px, a.Y - py)];
    }

    static List<Point> Circle(double cx, double cy, double r, int steps = 40)
    {
        var pts = new List<Point>();
        for (int i = 0; i < steps; i++)
        {
            double a = 2 * Math.PI * i / steps;
            pts.Add(new Point(cx + r * Math.Cos(a), cy + r * Math.Sin(a)));
        }
        return pts;
    }

    /// <summary>Monotone-chain convex hull; colinear points are dropped.</summary>
    static List<Point> Hull(List<Point> pts)
    {
        // Points are sorted by x then y. The lower and upper chains are built in opposite passes,
        // keeping only strict turns of one sign, so collinear and interior points are removed.
        var p = pts.OrderBy(q => q.X).ThenBy(q => q.Y).ToList();
        var lo = new List<Point>();
        foreach (var q in p)
        {
            while (lo.Count >= 2 && Turn(lo[^2], lo[^1], q) <= 0) lo.RemoveAt(lo.Count - 1);
            lo.Add(q);
        }
        var hi = new List<Point>();
        foreach (var q in p.AsEnumerable().Reverse())
        {
            while (hi.Count >= 2 && Turn(hi[^2], hi[^1], q) <= 0) hi.RemoveAt(hi.Count - 1);
            hi.Add(q);
        }
        // The last point of each chain is the first point of the other, so it is dropped before
        // the two chains are joined.
        lo.RemoveAt(lo.Count - 1); hi.RemoveAt(hi.Count - 1);
        lo.AddRange(hi);
        return lo;
    }

    static double Turn(Point o, Point a, Point b) => (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);

    /// <summary>Sutherland–Hodgman intersection of two convex polygons, either
    /// winding. Returns null when fewer than three points remain.</summary>
    static List<Point>? ClipTo(List<Point>? subject, List<Point> clip)
    {
        if (subject == null || subject.Count < 3) return null;
        // The clip polygon is reversed when its area is negative, so every clip edge is walked in
        // one winding for Inside's half-plane test.
        var ccw = SvgPath.Area(clip) >= 0 ? clip : [.. clip.AsEnumerable().Reverse()];
        var output = subject;
        int m = ccw.Count;
        // Each clip edge keeps the subject points on its inner side and inserts a crossing point
        // wherever an edge of the subject leaves or enters. An empty result stops the loop early.
        for (int i = 0; i < m && output.Count > 0; i++)
        {
            var a = ccw[i];
            var e = ccw[(i + 1) % m];
            var input = output;
            output = [];
            for (int j = 0; j < input.Count; j++)
            {
                var cur = input[j];
                var nxt = input[(j + 1) % input.Count];
                bool curIn = Inside(a, e, cur);
                bool nxtIn = Inside(a, e, nxt);
                if (curIn) output.Add(cur);
                if (curIn != nxtIn) output.Add(Line(a, e, cur, nxt));
            }
        }
        // A tip that misses a quad leaves under three points and gives null, which Push ignores.
        return output.Count >= 3 ? output : null;
    }

    /// <summary>
    /// True when p is on the left of a→b or on it, by the sign of the cross product.
    /// </summary>
    static bool Inside(Point a, Point b, Point p) => (b.X - a.X) * (p.Y - a.Y) - (b.Y - a.Y) * (p.X - a.X) >= 0;

    static Point Line(Point a, Point b, Point p, Point q)
    {
        double rx = b.X - a.X, ry = b.Y - a.Y, sx = q.X - p.X, sy = q.Y - p.Y;
        double den = rx * sy - sx * ry;
        if (Math.Abs(den) < 1e-12) return p;
        // t places the crossing along p→q. Clamping keeps rounding from putting it past the
        // segment, and parallel lines fall back to p.
        double t = ((p.X - a.X) * ry - (p.Y - a.Y) * rx) / den;
        t = Math.Clamp(t, 0, 1);
        return new Point(p.X + t * sx, p.Y + t * sy);
    }

    static readonly double[] Deg = Enumerable.Range(0, 8).Select(i => i * 45 * Math.PI / 180).ToArray();
    /// <summary>
    /// Progress runs from 0 to 1 and Draw reads it as ms / 1000.
    /// </summary>
    static readonly Anim P = new(1);

    // -------------------------------------------------------------- shapes
    // The "A" badge outline and its hole, on the 24px master.
    static readonly List<Point> AOut = Of(16.0, 4.6, 17.0, 4.6, 18.95, 10.4, 17.65, 10.4, 17.18, 9.0, 15.82, 9.0, 15.35, 10.4, 14.05, 10.4);
    static readonly List<Point> AHole = Of(16.12, 8.1, 16.88, 8.1, 16.50, 6.98);
    /// <summary>
    /// The badge moved by (−4.5, +4.5) sits about x 9.55..14.45 and y 9.1..14.9, which centres it
    /// on the sun.
    /// </summary>
    static readonly List<Point> AOutL = Shift(AOut, -4.5, 4.5, 1);
    static readonly List<Point> AHoleL = Shift(AHole, -4.5, 4.5, 1);
    /// <summary>
    /// Pieces of the A outline, indexed by PenBlocks and EraseBlocks. Each pen stroke is clipped to
    /// its own pieces so strokes meeting at the apex don't spill over the outline.
    /// </summary>
    static readonly List<Point>[] AQuads =
    [
        Of(16.0, 4.6, 16.65, 4.6, 16.5, 6.98),
        Of(16.35, 4.6, 17.0, 4.6, 16.5, 6.98),
        Of(16.0, 4.6, 16.5, 6.98, 15.82, 9.0),
        Of(16.0, 4.6, 15.82, 9.0, 15.35, 10.4, 14.05, 10.4),
        Of(17.0, 4.6, 17.18, 9.0, 16.5, 6.98),
        Of(17.0, 4.6, 17.18, 9.0, 17.65, 10.4, 18.95, 10.4),
        Of(15.82, 9.0, 16.12, 8.1, 16.88, 8.1, 17.18, 9.0),
    ];
    /// <summary>
    /// Each row lists the quads one pen stroke may fill, in the same order as the Write and CarveStrokes
    /// strokes.
    /// </summary>
    static readonly int[][] PenBlocks = [[0, 2, 3], [1, 4, 5], [6]];
    /// <summary>
    /// Row i serves Erase[i], which runs crossbar, right leg, left leg, so these are PenBlocks'
    /// rows in reverse.
    /// </summary>
    static readonly int[][] EraseBlocks = [[6], [1, 4, 5], [0, 2, 3]];
    // Strokes: start, end, width, round ends.
    static readonly Stroke[] Write =
        [new(16.6, 4.6, 14.6, 10.5, 1.6, true), new(16.4, 4.6, 18.4, 10.5, 1.6, true),
         new(15.82, 8.55, 17.18, 8.55, 1.6, false)];
    /// <summary>
    /// Write finishes at 680 + 320 = 1000 ms, the end of the animation.
    /// </summary>
    static readonly double[] WriteDelay = [0, 340, 680];
    static readonly double[] WriteDur = [300, 300, 320];
    static readonly Stroke[] Erase =
        [new(12.68, 13.05, 11.32, 13.05, 1.5, false), new(13.9, 15.35, 12.25, 9.05, 2.4, true),
         new(10.1, 15.35, 11.75, 9.05, 2.4, true)];
    static readonly double[] EraseDelay = [0, 360, 700];
    static readonly double[] EraseDur = [320, 300, 300];
    static readonly Stroke[] CarveStrokes =
        [new(11.75, 8.9, 10.1, 15.35, 2.4, true), new(12.25, 8.9, 13.9, 15.35, 2.4, true),
         new(11.0, 13.05, 13.0, 13.05, 1.5, false)];
    /// <summary>
    /// Carve spans 500..1000 ms and Uncarve spans 0..500 ms, with three stroke timings each.
    /// </summary>
    static readonly double[] CarveDelay = [500, 680, 860];
    static readonly double[] CarveDur = [160, 160, 140];
    static readonly double[] UncarveDelay = [0, 160, 340];
    static readonly double[] UncarveDur = [140, 160, 160];

    static readonly Func<double, double> EaseStd = Easing.Bezier(0.4, 0, 0.2, 1);
    static readonly Func<double, double> EaseOutCubic = Easing.Bezier(0.215, 0.61, 0.355, 1);
    static readonly Func<double, double> EaseInOut = Easing.Bezier(0.645, 0.045, 0.355, 1);
    static readonly Func<double, double> EaseCross = Easing.Bezier(0.65, 0, 0.35, 1);
    static readonly Func<double, double> EaseInCubic = Easing.Bezier(0.55, 0.055, 0.675, 0.19);
    static readonly Func<double, double> EaseRayIn = Easing.Bezier(0.8, 0, 0.6, 1);

    /// <summary>
    /// X1,Y1 to X2,Y2 in master units, with W the full width; Round chooses Capsule over Bar in
    /// Tip.
    /// </summary>
    readonly record struct Stroke(double X1, double Y1, double X2, double Y2, double W, bool Round);

    /// <summary>Nonzero geometry group: added polygons are wound one way,
    /// subtracted ones the other.</summary>
    sealed class ShapeBuilder
    {
        /// <summary>
        /// Under the nonzero rule, an added polygon (+1) overlapped by a subtracted one (−1) winds
        /// to 0 and is left empty. This is how notches, holes and erasing are made.
        /// </summary>
        readonly GeometryGroup _g = new() { FillRule = FillRule.Nonzero };

        /// <summary>
        /// Every group starts with an unfilled square outline of the whole box, so the geometry's
        /// extent does not vary with the shapes drawn in a frame.
        /// </summary>
        public ShapeBuilder() => _g.Children.Add(Frame());

        public void Add(List<Point>? poly) => Push(poly, true);
        public void Sub(List<Point>? poly) => Push(poly, false);
        public void Circle(double cx, double cy, double r) => Add(ThemeIcons.Circle(cx, cy, r));

        void Push(List<Point>? poly, bool positive)
        {
            if (poly == null || poly.Count < 3) return;
            double a = SvgPath.Area(poly);
            // The sign of SvgPath.Area decides the winding: added polygons are stored with
            // non-negative area and subtracted ones reversed to negative. Polygons with fewer than
            // three points are ignored.
            bool ccw = positive ? a >= 0 : a < 0;
            _g.Children.Add(Fig(ccw ? poly : [.. poly.AsEnumerable().Reverse()]));
        }

        public Geometry Build() => _g;

        static PathGeometry Fig(List<Point> pts)
        {
            // Points are scaled by K here, so all shape code works in 24px master units.
            var f = new PathFigure { StartPoint = Sc(pts[0]), IsClosed = true, IsFilled = true };
            for (int i = 1; i < pts.Count; i++) f.Segments.Add(new LineSegment { Point = Sc(pts[i]) });
            var g = new PathGeometry();
            g.Figures.Add(f);
            return g;
        }

        static Point Sc(Point p) => new(p.X * K, p.Y * K);

        static Geometry Frame()
        {
            // The start point is left unscaled since (0, 0) maps to itself.
            var f = new PathFigure { StartPoint = new Point(0, 0), IsClosed = true, IsFilled = false };
            f.Segments.Add(new LineSegment { Point = Sc(new Point(D24, 0)) });
            f.Segments.Add(new LineSegment { Point = Sc(new Point(D24, D24)) });
            f.Segments.Add(new LineSegment { Point = Sc(new Point(0, D24)) });
            var g = new PathGeometry();
            g.Figures.Add(f);
            return g;
        }
    }
}
