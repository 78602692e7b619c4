using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;

namespace RalriNor.Win.Controls;

/// <summary>Minimal SVG path-data parser (M/L/H/V/C/S/Q/T/Z, absolute and
/// relative) producing WinUI geometry. Curves are flattened (16 steps per
/// segment) to points, which can be folded through a projection
/// <see cref="Mat"/> and rendered as a single geometry with no per-subpath
/// recentring.</summary>
public static class SvgPath
{
    const string CommandChars = "MmLlHhVvCcSsQqTtZz";
    const int CurveSteps = 16; // invisible at sub-logo loader scale

    /// <summary>Parse path data into flattened polyline figures (each a
    /// contour in the path's own user space).</summary>
    public static List<List<Point>> Polyline(string d)
    {
        // insert split-space around command letters, then tokenise
        string spaced = Regex.Replace(d, @"([MmLlHhVvCcSsQqTtZz])", " $1 ");
        // Only a minus directly after a digit is split; exponents such as "1e-3" would also be
        // split here.
        spaced = Regex.Replace(spaced, @"(?<=\d)(?=-)", " "); // "5-3" → "5 -3"
        var toks = spaced.Split(new[] { ' ', ',', '\t', '\r', '\n', '\f' }, StringSplitOptions.RemoveEmptyEntries);

        var figures = new List<List<Point>>();
        List<Point>? fig = null;
        int i = 0; char c = ' ';
        float x = 0, y = 0, cx2 = 0, cy2 = 0; // last control point
        float Next() => float.Parse(toks[i++], CultureInfo.InvariantCulture);

        void MoveTo(float px, float py)
        { fig = new List<Point> { new(px, py) }; figures.Add(fig); x = px; y = py; }
        void LineTo(float px, float py) { fig!.Add(new(px, py)); x = px; y = py; }

        while (i < toks.Length)
        {
            // A token that is not a single command letter repeats the previous command, so "L 1 2
            // 3 4" draws two segments.
            if (toks[i].Length == 1 && CommandChars.Contains(toks[i][0])) c = toks[i++][0];
            bool rel = char.IsLower(c);
            switch (char.ToUpperInvariant(c))
            {
                case 'M':
                    { float px = Next(), py = Next(); MoveTo(rel ? x + px : px, rel ? y + py : py);
                      // After a move, further coordinate pairs without a command letter are
                      // treated as line-tos, keeping the relative or absolute case.
                      cx2 = x; cy2 = y; c = rel ? 'l' : 'L'; break; }
                case 'L':
                    { float px = Next(), py = Next(); LineTo(rel ? x + px : px, rel ? y + py : py);
                      cx2 = x; cy2 = y; break; }
                case 'H':
                    { float px = Next(); LineTo(rel ? x + px : px, y); cx2 = x; cy2 = y; break; }
                case 'V':
                    { float py = Next(); LineTo(x, rel ? y + py : py); cx2 = x; cy2 = y; break; }
                case 'Q':
                    { float qx = Next(), qy = Next();
                      // Relative endpoints are read before the control point is shifted; moving
                      // the shift earlier would add x and y to the control point after they had
                      // been replaced by the endpoint.
                      float ex = rel ? x + Next() : Next(), ey = rel ? y + Next() : Next();
                      if (rel) { qx += x; qy += y; }
                      Quad(fig!, x, y, qx, qy, ex, ey);
                      cx2 = qx; cy2 = qy; x = ex; y = ey; break; }
                case 'T':
                    { float ex = rel ? x + Next() : Next(), ey = rel ? y + Next() : Next();
                      // T reflects the previous control point through the current point, e.g.
                      // cx2=2 at x=5 gives qx=8; after a non-curve command cx2 equals x, so the
                      // reflection collapses to the current point.
                      float qx = 2 * x - cx2, qy = 2 * y - cy2;
                      Quad(fig!, x, y, qx, qy, ex, ey);
                      cx2 = qx; cy2 = qy; x = ex; y = ey; break; }
                case 'C':
                    { float c1x = Next(), c1y = Next(), c2x = Next(), c2y = Next();
                      float ex = rel ? x + Next() : Next(), ey = rel ? y + Next() : Next();
                      if (rel) { c1x += x; c1y += y; c2x += x; c2y += y; }
                      Cubic(fig!, x, y, c1x, c1y, c2x, c2y, ex, ey);
                      cx2 = c2x; cy2 = c2y; x = ex; y = ey; break; }
                case 'S':
                    { float c2x = Next(), c2y = Next(), ex = rel ? x + Next() : Next(), ey = rel ? y + Next() : Next();
                      if (rel) { c2x += x; c2y += y; }
                      // The first control point of S is the reflection of the last second control
                      // point, as with T; relative offsets are applied only to the explicit c2 and
                      // endpoint.
                      float c1x = 2 * x - cx2, c1y = 2 * y - cy2;
                      Cubic(fig!, x, y, c1x, c1y, c2x, c2y, ex, ey);
                      cx2 = c2x; cy2 = c2y; x = ex; y = ey; break; }
                // Z adds no point because every figure is rendered with IsClosed set, which closes
                // it back to its start point; the current point returns to that start.
                case 'Z':
                    { if (fig != null) { x = (float)fig[0].X; y = (float)fig[0].Y; }
                      cx2 = x; cy2 = y; break; }
                default: break;
            }
        }
        return figures; // no per-subpath recentring
    }

    static void Quad(List<Point> fig, float x0, float y0, float qx, float qy, float x1, float y1)
    {
        for (int s = 1; s <= CurveSteps; s++)
        {
            // Steps start at 1 because t = 0 is the current point, already the last point in the
            // figure.
            float t = s / (float)CurveSteps, u = 1 - t;
            fig.Add(new Point(u * u * x0 + 2 * u * t * qx + t * t * x1,
                              u * u * y0 + 2 * u * t * qy + t * t * y1));
        }
    }

    static void Cubic(List<Point> fig, float x0, float y0,
                      float c1x, float c1y, float c2x, float c2y, float x1, float y1)
    {
        for (int s = 1; s <= CurveSteps; s++)
        {
            float t = s / (float)CurveSteps, u = 1 - t;
            fig.Add(new Point(u * u * u * x0 + 3 * u * u * t * c1x + 3 * u * t * t * c2x + t * t * t * x1,
                              u * u * u * y0 + 3 * u * u * t * c1y + 3 * u * t * t * c2y + t * t * t * y1));
        }
    }

    /// <summary>Fold every figure through <paramref name="m"/>, returning
    /// mapped polygons.</summary>
    public static List<List<Point>> Map(this List<List<Point>> figures, Mat m)
        => figures.Select(f => f.Select(m.Apply).ToList()).ToList();

    /// <summary>Without <paramref name="evenOdd"/>, each figure becomes its
    /// own filled path (grouped); with it, all figures are joined into one
    /// contour, subpaths winding like the first one being reversed so they
    /// cut holes.</summary>
    public static Geometry ToGeometry(this List<List<Point>> figures, bool evenOdd = false)
    {
        if (!evenOdd)
        {
            // Figures of one or two points cannot enclose area and are dropped; if none remain, an
            // empty group is returned.
            var parts = figures.Where(f => f.Count > 2).Select(Filled).ToList();
            return parts.Count == 1 ? parts[0] : Group(parts);
        }
        // Everything is emitted as one figure so that oppositely wound subpaths subtract from the
        // first one under nonzero filling; an empty list throws here.
        var pts = new List<Point>(figures[0]);
        double winding0 = Area(figures[0]);
        foreach (var f in figures.Skip(1))
        {
            // A zero-area figure has sign 0, so it only counts as the same winding when the first
            // figure is also zero-area.
            bool same = Math.Sign(Area(f)) == Math.Sign(winding0);
            var q = same ? f.AsEnumerable().Reverse().ToList() : f;
            pts.AddRange(q); // subpath continues in opposite winding → hole
        }
        return Filled(pts);
    }

    // Each figure with more than two points becomes a filled path, turned
    // to a non-negative signed area first; several figures are grouped.
    public static Geometry ToSolid(this List<List<Point>> figures)
    {
        var parts = figures
            .Where(f => f.Count > 2)
            .Select(f => Filled(Area(f) >= 0 ? f : f.AsEnumerable().Reverse().ToList()))
            .ToList();
        return parts.Count == 1 ? parts[0] : Group(parts);
    }

    /// <summary>
    /// Shoelace sum without the usual halving: twice the signed area, e.g. the square
    /// (0,0),(1,0),(1,1),(0,1) gives 2. Only its sign is used here.
    /// </summary>
    public static double Area(List<Point> pts)
    {
        double a = 0;
        for (int i = 0; i < pts.Count; i++)
        {
            var p = pts[i]; var q = pts[(i + 1) % pts.Count];
            a += p.X * q.Y - q.X * p.Y;
        }
        return a;
    }

    public static GeometryGroup Group(IEnumerable<Geometry> parts,
        FillRule rule = FillRule.Nonzero)
    {
        var g = new GeometryGroup { FillRule = rule };
        foreach (var p in parts) g.Children.Add(p);
        return g;
    }

    static PathGeometry Filled(List<Point> pts)
    {
        // The first point is the start point and every later point becomes a straight segment; an
        // empty list throws.
        var f = new PathFigure { StartPoint = pts[0], IsClosed = true, IsFilled = true };
        foreach (var p in pts.Skip(1)) f.Segments.Add(new LineSegment { Point = p });
        var g = new PathGeometry(); g.Figures.Add(f); return g;
    }

    /// <summary>An unfilled closed square outline of side
    /// <paramref name="size"/>, starting at the origin.</summary>
    public static Geometry Frame(double size)
    {
        var f = new PathFigure { StartPoint = new Point(0, 0), IsClosed = true, IsFilled = false };
        f.Segments.Add(new LineSegment { Point = new Point(size, 0) });
        f.Segments.Add(new LineSegment { Point = new Point(size, size) });
        f.Segments.Add(new LineSegment { Point = new Point(0, size) });
        var g = new PathGeometry(); g.Figures.Add(f); return g;
    }
}
