/*
 * Estimates a Gaussian kernel density on an evenly spaced grid of nPoints values that spans the
 * data plus three bandwidths on each side. Estimate uses the caller's bandwidth when it is
 * positive. Otherwise it sets the bandwidth to 0.9·min(std, IQR/1.34)·n^-0.2, taking the quartiles
 * from Percentile on the sorted data. It then sums a normal kernel at every grid point, and when
 * normalize is set it scales the densities so the peak is 1.
 */
namespace Dortetro.GraphicPlots.Plotting.Factories;

internal static class PortableGaussianKde
{
    private static readonly double InvSqrt2Pi = 1.0 / Math.Sqrt(2.0 * Math.PI);

    public static List<(double Value, double Density)> Estimate(
        IReadOnlyList<double> data,
        int nPoints = 100,
        double? bandwidth = null,
        bool normalize = true)
    {
        // Fewer than two values yield an empty list, which also keeps the n - 1 divisor of the
        // sample variance non-zero.
        if (data == null || data.Count < 2)
        {
            return [];
        }

        var n = data.Count;
        var sorted = data.OrderBy(x => x).ToArray();

        double h;
        if (bandwidth.HasValue && bandwidth.Value > 0)
        {
            h = bandwidth.Value;
        }
        else
        {
            var mean = sorted.Average();
            var std = Math.Sqrt(sorted.Sum(x => (x - mean) * (x - mean)) / (n - 1));
            var q25 = Percentile(sorted, 0.25);
            var q75 = Percentile(sorted, 0.75);
            var iqrStd = (q75 - q25) / 1.34;
            var effectiveStd = Math.Min(std, iqrStd);
            // Falls back to std when the IQR is zero, as with many equal values, and then to 1.0
            // when all values are identical.
            if (effectiveStd <= 0)
            {
                effectiveStd = std;
            }

            if (effectiveStd <= 0)
            {
                effectiveStd = 1.0;
            }

            // For example, n = 32 gives n^-0.2 = 0.5, so an effective spread of 2 gives h = 0.9.
            h = 0.9 * effectiveStd * Math.Pow(n, -0.2);
            if (h <= 0)
            {
                h = 1.0;
            }
        }

        var xMin = sorted[0];
        var xMax = sorted[n - 1];
        var padding = 3.0 * h;
        var gridMin = xMin - padding;
        var gridMax = xMax + padding;
        var step = (gridMax - gridMin) / (nPoints - 1);

        var result = new List<(double Value, double Density)>(nPoints);
        var maxDensity = 0.0;

        for (var g = 0; g < nPoints; g++)
        {
            var xGrid = gridMin + g * step;
            var density = 0.0;

            for (var d = 0; d < n; d++)
            {
                var u = (xGrid - sorted[d]) / h;
                density += InvSqrt2Pi * Math.Exp(-0.5 * u * u);
            }

            // Dividing by n·h makes the unnormalized curve integrate to about one.
            density /= n * h;
            result.Add((xGrid, density));

            if (density > maxDensity)
            {
                maxDensity = density;
            }
        }

        if (normalize && maxDensity > 0)
        {
            for (var i = 0; i < result.Count; i++)
            {
                result[i] = (result[i].Value, result[i].Density / maxDensity);
            }
        }

        return result;
    }

    private static double Percentile(double[] sorted, double p)
    {
        if (sorted.Length == 0)
        {
            return 0;
        }

        if (sorted.Length == 1)
        {
            return sorted[0];
        }

        // Interpolates linearly between neighbours: with four values and p = 0.25, pos is 0.75, so
        // the result is 0.25·sorted[0] + 0.75·sorted[1].
        var pos = p * (sorted.Length - 1);
        var lower = (int)Math.Floor(pos);
        var upper = Math.Min(lower + 1, sorted.Length - 1);
        var frac = pos - lower;
        return sorted[lower] * (1 - frac) + sorted[upper] * frac;
    }
}
