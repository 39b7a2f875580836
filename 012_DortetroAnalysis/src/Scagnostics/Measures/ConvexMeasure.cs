/*
 * Returns the alpha-shape area divided by the convex-hull area. It returns null when the alpha
 * shape fails, when the hull has fewer than three vertices, or when the hull area is not positive.
 */
using System.Collections.Generic;
using Dortetro.Analysis.Scagnostics.Geometry;

namespace Dortetro.Analysis.Scagnostics.Measures;

public static class ConvexMeasure
{
    public static double? Compute(IReadOnlyList<Point2D> points, double? alpha = null) {
        var report = AlphaShape.Compute(points, alpha);
        if (report == null) return null;
        
        var convexHull = ConvexHull.Compute(points);
        if (convexHull.Count < 3) return null;
        
        double convexArea = ConvexHull.PolygonArea(convexHull);
        if (convexArea <= 0) return null;
        
        return report.Area / convexArea;
    }
}
