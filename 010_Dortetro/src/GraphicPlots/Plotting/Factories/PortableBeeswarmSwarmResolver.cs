/*
 * Spreads points sideways into a beeswarm. Each point keeps its Y, and its X is chosen afresh
 * starting at centerX, so incoming X values are ignored. ResolveSwarm places points in ascending Y
 * order and records each placement in parallel arrays, which therefore stay sorted by Y.
 * HasCollisionBand checks a candidate only against the trailing run of placed points whose Y lies
 * within collisionDist. A colliding point is shifted outward in half-collisionDist steps, trying
 * the right side before the left, within maxHalfWidth of the centre. The returned list has the
 * same length and order as the input.
 */
namespace Dortetro.GraphicPlots.Plotting.Factories;

internal static class PortableBeeswarmSwarmResolver
{
    public static List<(double X, double Y)> ResolveSwarm(
        List<(double X, double Y)> pixelPoints,
        double centerX,
        double markerRadius,
        double collisionDist,
        double maxHalfWidth)
    {
        if (pixelPoints == null || pixelPoints.Count == 0)
        {
            return [];
        }

        // Index keeps each point's input position so results can be written back in the caller's
        // order despite the Y sort.
        var sorted = pixelPoints
            .Select((pt, idx) => (pt.X, pt.Y, Index: idx))
            .OrderBy(p => p.Y)
            .ToList();

        var result = new (double X, double Y)[pixelPoints.Count];

        var placedX = new double[pixelPoints.Count];
        var placedY = new double[pixelPoints.Count];
        var placedCount = 0;
        var collisionDistSq = collisionDist * collisionDist;

        foreach (var item in sorted)
        {
            var y = item.Y;
            var originalIndex = item.Index;
            var x = centerX;

            var windowStart = placedCount;
            // Because placedY is ascending, walking back from the newest point and stopping at the
            // first one more than collisionDist away in Y finds every earlier point that could be
            // in range, since older ones differ even more in Y.
            for (var j = placedCount - 1; j >= 0; j--)
            {
                if (Math.Abs(placedY[j] - y) > collisionDist)
                {
                    break;
                }

                windowStart = j;
            }

            if (!HasCollisionBand(placedX, placedY, windowStart, placedCount, x, y, collisionDistSq))
            {
                result[originalIndex] = (x, y);
                placedX[placedCount] = x;
                placedY[placedCount] = y;
                placedCount++;
                continue;
            }

            var placed = false;
            var stepPixels = collisionDist * 0.5;
            // With collisionDist 10 and maxHalfWidth 25, stepPixels is 5 and maxSteps is 6, so
            // offsets 5 to 25 are tried and offset 30 fails the width check on both sides.
            var maxSteps = (int)Math.Ceiling(maxHalfWidth / stepPixels) + 1;

            for (var step = 1; step <= maxSteps; step++)
            {
                var offset = step * stepPixels;
                var rightX = centerX + offset;
                if (rightX <= centerX + maxHalfWidth
                    && !HasCollisionBand(placedX, placedY, windowStart, placedCount, rightX, y, collisionDistSq))
                {
                    x = rightX;
                    placed = true;
                    break;
                }

                var leftX = centerX - offset;
                if (leftX >= centerX - maxHalfWidth
                    && !HasCollisionBand(placedX, placedY, windowStart, placedCount, leftX, y, collisionDistSq))
                {
                    x = leftX;
                    placed = true;
                    break;
                }
            }

            // If no slot fits within the width, the point falls back to the centre and may overlap
            // others.
            if (!placed)
            {
                x = centerX;
            }

            result[originalIndex] = (x, y);

            placedX[placedCount] = x;
            placedY[placedCount] = y;
            placedCount++;
        }

        return result.ToList();
    }

    private static bool HasCollisionBand(
        double[] placedX,
        double[] placedY,
        int windowStart,
        int windowEnd,
        double candidateX,
        double candidateY,
        double collisionDistSq)
    {
        for (var i = windowStart; i < windowEnd; i++)
        {
            var dx = placedX[i] - candidateX;
            var dy = placedY[i] - candidateY;
            // Squared distances avoid a square root, and two points exactly collisionDist apart do
            // not count as colliding.
            if (dx * dx + dy * dy < collisionDistSq)
            {
                return true;
            }
        }

        return false;
    }
}
