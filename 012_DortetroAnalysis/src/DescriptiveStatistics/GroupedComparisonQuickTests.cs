using MathNet.Numerics.Distributions;

namespace Dortetro.Analysis.DescriptiveStatistics;

/// <summary>
/// Schnelle Vortests eines Faktor×metrische-Variable-Ranges (statisches Core, ohne UI).
/// Je Gruppe Shapiro–Wilk (n 3–5000, sonst <c>NaN</c>) sowie ein orientierender
/// Omnibus: One-Way-ANOVA (Varianzhomogenität) bei k&gt;2, Welch-t bei genau zwei
/// Gruppen.
/// </summary>
public static class GroupedComparisonQuickTests
{
    public sealed record GroupNormality(string Group, int N, double ShapiroP);
    public sealed record OverallTest(string Name, double Statistic, double PValue, string DfText);
    public sealed record Result(
        IReadOnlyList<GroupNormality> PerGroup,
        OverallTest? Overall);

    /// <summary>
    /// <paramref name="groupNames"/> = benutzerdefinierte Reihenfolge
    /// (alle Namen, unabhängig davon welche Gruppen Daten haben — Reihenfolge wird
    /// für die Niveau-Indizes im Omnibus verwendet).
    /// <paramref name="perGroup"/> = Name → Werte der metrisch-Variable.
    /// Gruppen ohne Werte fehlen; Shapiro setzt erst ab n&ge;3 ein.
    /// Test ist orientierend.
    /// </summary>
    public static Result Compute(
        IReadOnlyList<string> groupNames,
        IReadOnlyDictionary<string, IReadOnlyList<double>> perGroup)
    {
        // A null list or map throws; empty inputs give an empty PerGroup and a null Overall.
        ArgumentNullException.ThrowIfNull(groupNames);
        ArgumentNullException.ThrowIfNull(perGroup);

        var normals = new List<GroupNormality>(groupNames.Count);
        var existing = new List<(string Name, double[] Values)>(groupNames.Count);

        foreach (var name in groupNames)
        {
            // Groups that are missing, null or empty are left out of both PerGroup and the
            // omnibus. Output order follows groupNames, and keys not listed there are ignored.
            if (!perGroup.TryGetValue(name, out var rawValues) || rawValues is null || rawValues.Count == 0)
            {
                continue;
            }
            // The values are copied into an array so that every later step works on the same fixed
            // length.
            var values = new double[rawValues.Count];
            for (int i = 0; i < rawValues.Count; i++) values[i] = rawValues[i];
            existing.Add((name, values));

            normals.Add(new GroupNormality(name, values.Length, ShapiroP(values)));
        }

        var overall = Overall(existing);
        return new Result(normals, overall);
    }

    private static double ShapiroP(double[] values)
    {
        // Outside 3–5000 the result is NaN. A failing computation also gives NaN rather than
        // throwing.
        if (values.Length < 3 || values.Length > 5000) return double.NaN;
        try
        {
            var output = Analysis.NormalDistributionTests.ShapiroWilkComputation.Compute(values);
            return output.PValue;
        }
        catch { return double.NaN; }
    }

    /// <summary>
    /// Orientierender Omnibus: One-Way-ANOVA bei k &gt; 2, Welch-t bei k = 2. Bei &lt; 2 Gruppen
    /// mit n ≥ 2 ist der Test nicht definiert → null. Null auch bei degeneriertem (z. B. konstanter) Score.
    /// </summary>
    private static OverallTest? Overall(IReadOnlyList<(string Name, double[] Values)> groups)
    {
        int verwert = 0;
        foreach (var (_, g) in groups)
        {
            if (g.Length >= 2) verwert++;
        }
        // At least two groups need n ≥ 2. Groups with n = 1 still count towards groups.Count and
        // still enter the ANOVA sums.
        if (verwert < 2) return null;
        if (groups.Count != 2) return OneWayAnova(groups);

        // With exactly two groups, this point is reached only when both have n ≥ 2.
        return WelchT(groups[0].Values, groups[1].Values);
    }

    /// One-Way-ANOVA (orientierend): gleiche Varianzen der Residuen je Gruppenmittel.
    private static OverallTest? OneWayAnova(IReadOnlyList<(string Name, double[] Values)> groups)
    {
        int gewertet = 0, nGesamt = 0;
        double summeGesamt = 0;
        foreach (var (_, g) in groups)
        {
            if (g.Length == 0) continue;
            gewertet++;
            nGesamt += g.Length;
            foreach (double x in g) summeGesamt += x;
        }
        if (gewertet < 2 || nGesamt <= gewertet) return null;
        double gesamt = summeGesamt / nGesamt;

        double ssBetween = 0, ssWithin = 0;
        foreach (var (_, g) in groups)
        {
            int n = g.Length;
            if (n == 0) continue;
            double m = 0;
            foreach (double x in g) m += x;
            m /= n;
            // Example: n=4, group mean 5, grand mean 3 gives 4·(5−3)² = 16.
            ssBetween += n * (m - gesamt) * (m - gesamt);
            foreach (double x in g) ssWithin += (x - m) * (x - m);
        }

        int df1 = gewertet - 1;
        int df2 = nGesamt - gewertet;
        // ssWithin is 0 when every group is constant. F would then be infinite or undefined, so
        // null is returned.
        if (df1 <= 0 || df2 <= 0 || ssWithin <= 0) return null;

        double msBetween = ssBetween / df1;
        double msWithin = ssWithin / df2;
        double f = msBetween / msWithin;
        // This is the upper tail, because only large F speaks against equal means.
        double p = 1.0 - FisherSnedecor.CDF(df1, df2, f);
        // Clamp01 removes small rounding excursions below 0 or above 1.
        return new OverallTest("One-Way-ANOVA", f, Clamp01(p), $"df={df1}, {df2}");
    }

    /// Welch-t, zweiseitig, Freiheitsgrade nach Welch-Satterthwaite.
    /// Beide Gruppen benötigen n ≥ 2, sonst null.
    private static OverallTest? WelchT(double[] a, double[] b)
    {
        var paA = a.Length;
        var paB = b.Length;
        if (paA < 2 || paB < 2) return null;

        // Stichprobenvarianzen je Gruppe (Nenner n-1)
        var (nA, mittelA, varA) = MeanVar(a);
        var (nB, mittelB, varB) = MeanVar(b);
        // Squared standard errors. Example: var 4 with n 4 gives 1, and var 9 with n 9 gives 1, so
        // seQuadrat = 2.
        double sumA = varA / nA;
        double sumB = varB / nB;
        double seQuadrat = sumA + sumB;
        if (seQuadrat <= 0) return null;

        double t = (mittelA - mittelB) / Math.Sqrt(seQuadrat);
        double zaehler = seQuadrat * seQuadrat;
        // Each term is (s²/n)²/(n−1). With the example above: 1/3 + 1/8 ≈ 0.458, so df ≈ 4/0.458 ≈
        // 8.7, which is usually not an integer.
        double nenner = sumA * (sumA / (nA - 1)) + sumB * (sumB / (nB - 1));
        if (nenner <= 0) return null;

        double df = zaehler / nenner;
        // This is a two-sided p from a standard t with location 0 and scale 1, evaluated at |t|.
        double p = 2.0 * (1.0 - StudentT.CDF(0, 1, df, Math.Abs(t)));
        return new OverallTest(
            "Welch-t",
            t,
            Clamp01(p),
            $"df={df:0.#}");
    }

    private static (int N, double Mean, double Var) MeanVar(double[] x)
    {
        int n = x.Length;
        double s = 0;
        foreach (double v in x) s += v;
        double mean = s / n;
        double ss = 0;
        foreach (double v in x) ss += (v - mean) * (v - mean);
        // The n > 1 guard avoids dividing by zero. WelchT only calls this with n ≥ 2.
        double v0 = n > 1 ? ss / (n - 1) : 0;
        return (n, mean, v0);
    }

    /// <summary>
    /// NaN passes through unchanged.
    /// </summary>
    private static double Clamp01(double p) => double.IsNaN(p) ? double.NaN : Math.Min(1.0, Math.Max(0.0, p));
}
