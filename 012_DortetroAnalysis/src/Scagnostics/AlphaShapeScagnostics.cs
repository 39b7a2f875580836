/*
 * Derives two shape scores for a 2-D point set from its alpha shape. Convex is the alpha-shape
 * area divided by the convex-hull area. Skinny is one minus a compactness built from the
 * alpha-shape area and perimeter. A null alpha-shape report makes Compute return null, and each
 * score stays null when its denominator is zero.
 */
using System;
using System.Collections.Generic;
using Dortetro.Analysis.Scagnostics.Geometry;

namespace Dortetro.Analysis.Scagnostics;

public static class AlphaShapeScagnostics
{
    public static Result? Compute(IReadOnlyList<Point2D> points, double? alpha = null) {
        var report = AlphaShape.Compute(points, alpha);
        if (report == null) return null;

        var hull = ConvexHull.Compute(points);
        // Fewer than three hull vertices enclose no area, so the hull area is forced to 0 and
        // convex is left null.
        double hullArea = hull.Count >= 3 ? ConvexHull.PolygonArea(hull) : 0;

        double? convex = hullArea > 0 ? report.Area / hullArea : null;

        double? skinny = null;
        if (report.Perimeter > 0 && report.Area > 0) {
            // Compactness is sqrt(4π·area)/perimeter, which is 1 for a circle. A unit square gives
            // sqrt(4π)/4 ≈ 0.886, so skinny ≈ 0.114. The clamps keep the value in [0, 1].
            double compactness = Math.Sqrt(4.0 * Math.PI * report.Area) / report.Perimeter;
            if (compactness > 1.0) compactness = 1.0;
            if (compactness < 0.0) compactness = 0.0;
            skinny = 1.0 - compactness;
        }

        return new Result(convex, skinny, report.Alpha, report.InteriorTriangles.Count, report.BoundaryEdges.Count, report.Area, report.Perimeter);
    }

    public sealed record Result(
        double? Convex, double? Skinny,
        double EffectiveAlpha,
        int InteriorTriangleCount, int BoundaryEdgeCount,
        double AlphaHullArea, double AlphaHullPerimeter);
}
