/*
 * Splits a model's residual sum of squares into pure error, from runs repeated at the same coded
 * setting, and lack of fit, then tests lack of fit with an F ratio. Runs are grouped by a text key
 * built from their rounded coded values, and each group's squared deviations from its own mean add
 * to pure error. Degrees of freedom follow from run, group and parameter counts, and degenerate
 * cases return NaN statistics.
 */
using System.Text;
using MathNet.Numerics.Distributions;

namespace ObtaRen.Core.Analysis;

public static class LackOfFitTest
{
    public static LackOfFitResult Compute(
        IReadOnlyList<double[]> codedRows,
        IReadOnlyList<double> response,
        double sseModel,
        int pParameters)
    {
        ArgumentNullException.ThrowIfNull(codedRows);
        ArgumentNullException.ThrowIfNull(response);

        var n = codedRows.Count;
        if (response.Count != n)
        {
            throw new ArgumentException("Response length does not match run count.");
        }

        // Each list holds the indices of the runs that share one setting.
        var bySetting = new Dictionary<string, List<int>>(StringComparer.Ordinal);
        for (var i = 0; i < n; i++)
        {
            var key = SettingKey(codedRows[i]);
            if (!bySetting.TryGetValue(key, out var list))
            {
                list = new List<int>();
                bySetting[key] = list;
            }

            list.Add(i);
        }

        var groupCount = bySetting.Count;
        double sep = 0;
        foreach (var g in bySetting.Values)
        {
            // Single runs add no pure error but still count as groups.
            if (g.Count < 2)
            {
                continue;
            }

            double mean = 0;
            foreach (var i in g)
            {
                mean += response[i];
            }

            mean /= g.Count;
            foreach (var i in g)
            {
                var d = response[i] - mean;
                sep += d * d;
            }
        }

        // Example: 10 runs at 7 settings give dfPE 3, and with 4 parameters dfLof = 10 - 4 - 3 =
        // 3.
        var dfPE = n - groupCount;
        var dfLof = n - pParameters - dfPE;
        var sseLof = sseModel - sep;

        if (dfPE < 1)
        {
            // Without any repeated setting, pure error cannot be estimated, so the last flag is
            // false.
            return new LackOfFitResult(0.0, 0, sseLof, dfLof, double.NaN, double.NaN, groupCount, false);
        }

        if (dfLof < 1 || sseLof <= 0)
        {
            return new LackOfFitResult(sep, dfPE, Math.Max(0, sseLof), Math.Max(0, dfLof), double.NaN, double.NaN, groupCount, true);
        }

        if (sep <= 0)
        {
            return new LackOfFitResult(0.0, dfPE, sseLof, dfLof, double.NaN, double.NaN, groupCount, true);
        }

        var f = (sseLof / dfLof) / (sep / dfPE);
        // Upper-tail probability of F with dfLof and dfPE degrees of freedom.
        var p = 1.0 - new FisherSnedecor(dfLof, dfPE).CumulativeDistribution(f);
        return new LackOfFitResult(sep, dfPE, sseLof, dfLof, f, p, groupCount, true);
    }

    private static string SettingKey(double[] coded)
    {
        var sb = new StringBuilder();
        foreach (var v in coded)
        {
            // Rounding to 9 decimals lets values that differ only by tiny floating error share a
            // key.
            sb.Append(Math.Round(v, 9).ToString("R", System.Globalization.CultureInfo.InvariantCulture));
            sb.Append('|');
        }

        return sb.ToString();
    }
}
