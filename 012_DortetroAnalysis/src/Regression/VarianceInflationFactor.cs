using MathNet.Numerics.LinearAlgebra;
using Dortetro.Preferences;

namespace Dortetro.Analysis.Regression;

/// <summary>
/// Variance Inflation Factor (VIF) zur Beurteilung von Mehrfachkollinearitaet.
/// Misst, um welchen Faktor die Varianz der Schaetzer aufgrund von Praedikatorabhaengigkeiten aufgepumpt ist:
///   VIF(x_j) = 1 / (1 - R²_j)
/// wobei R²_j die Bestimmtheit ist, wenn x_j selbst durch den Rest linear regressiert wird.
/// Faustregel: VIF > 10 gilt als Warnzeichen für problematische Mehrfachkollinearitaet.</summary>
public static class VarianceInflationFactor
{
    /// <summary>Berechnet VIF pro Spalte einer Design-Matrix (ohne Intercept).
    /// Rueckgabe: VIF[j] >= 1; +Infinity bei perfekter Linearkombination der anderen Spalten.
    /// Bei weniger als zwei Spalten ist das Ergebnis leer.</summary>
    public static Result Compute(Matrix<double> predictors, string[] predictorNames = null)
    {
        if (predictors == null) throw new ArgumentNullException(nameof(predictors));
        var n = predictors.RowCount;
        var p = predictors.ColumnCount;
        // With fewer than two predictors there is nothing to regress against, so the result is
        // empty with MaxVif = NaN.
        if (p < 2)
            return new Result([], double.NaN);

        // The auxiliary regression has p parameters (the intercept plus p−1 other columns), so it
        // needs more rows than that.
        if (n <= p)
            throw new ArgumentException($"n ({n}) muss > p ({p}) sein für VIF");

        // Supplied names are used only if their count equals p; otherwise all names fall back to
        // X1..Xp.
        var names = predictorNames is { Length: > 0 } && predictorNames.Length == p
            ? predictorNames
            : MakeDefaultNames(p);

        var entries = new VifEntry[p];
        double max = 0;
        for (int j = 0; j < p; j++)
        {
            // Hilfsregression: x_j ~ Intercept + x_{-j}
            var vif = ComputeVifForVariable(predictors, j);
            var sev = Classify(vif);
            entries[j] = new VifEntry(names[j], vif, sev);
            // Infinite and NaN values are left out, so MaxVif stays 0 when every VIF is infinite.
            if (!double.IsNaN(vif) && !double.IsInfinity(vif) && vif > max) max = vif;
        }
        return new Result(entries, max);
    }

    /// <summary>Standard-Benennung: X1, X2, …</summary>
    private static string[] MakeDefaultNames(int p)
    {
        var names = new string[p];
        for (int i = 0; i < p; i++) names[i] = $"X{i + 1}";
        return names;
    }

    /// <summary>Berechnet VIF für einen einzelnen Praedikator j.
    /// R²_j wird per normaler Least-Squares-Schaetzung x_j ~ Intercept + alle anderen x_k bestimmt.
    /// VIF = 1/(1 - R²_j), bei Singularitaet: +Infinity.</summary>
    private static double ComputeVifForVariable(Matrix<double> predictors, int j)
    {
        var n = predictors.RowCount;
        var p = predictors.ColumnCount;
        var yJ = predictors.Column(j).ToArray();

        // Hilfsmatrix: Intercept + alle Praedikatoren ausser j
        var helper = Matrix<double>.Build.Dense(n, p);
        // Column 0 holds the intercept, which is why the matrix is n×p: one intercept column plus
        // the p−1 remaining predictors.
        for (int i = 0; i < n; i++) helper[i, 0] = 1.0;       // Intercept
        int idx = 1;
        for (int k = 0; k < p; k++)
        {
            if (k == j) continue;
            for (int i = 0; i < n; i++) helper[i, idx] = predictors[i, k];
            idx++;
        }

        // Normalgleichung: beta = (X'X)^-1 X'y
        Matrix<double> inv;
        // If inverting X'X throws, the pseudo-inverse is used instead, so singular designs still
        // produce a fit.
        try { inv = helper.TransposeThisAndMultiply(helper).Inverse(); }
        catch { inv = helper.TransposeThisAndMultiply(helper).PseudoInverse(); }

        var beta = inv * helper.TransposeThisAndMultiply(Vector<double>.Build.Dense(yJ));
        var yhat = (helper * beta).ToArray();

        // R² der Hilfsregression
        double mean = 0;
        for (int i = 0; i < n; i++) mean += yJ[i];
        mean /= n;
        double sstot = 0, sse = 0;
        for (int i = 0; i < n; i++)
        {
            sstot += (yJ[i] - mean) * (yJ[i] - mean);
            sse += (yJ[i] - yhat[i]) * (yJ[i] - yhat[i]);
        }
        // A constant column has no variance to explain and is reported as infinite VIF.
        if (sstot < 1e-12) return double.PositiveInfinity;

        var r2 = 1 - sse / sstot;
        // An R² within 1e-12 of 1 counts as perfect collinearity, which avoids dividing by almost
        // zero.
        if (r2 >= 1 - 1e-12) return double.PositiveInfinity;
        if (r2 < 0) r2 = 0;   // numerisch fehlerhaft, aber sicher

        // Example: R² = 0.9 gives VIF = 1/0.1 = 10.
        return 1.0 / (1 - r2);
    }

    /// <summary>Faustregel: VIF&gt;10 Warnzeichen; hier etablieren wir Severity-Labels für die UI.</summary>
    public static string Classify(double vif)
    {
        if (double.IsNaN(vif)) return "n/a";
        if (double.IsPositiveInfinity(vif)) return Loc.T("Analysis.Regression.VarianceInflationFactor.Singulaer");
        // The bands are [1, 2.5), [2.5, 5), [5, 10), and 10 or more. Labels come from Loc, except
        // for NaN, which is returned as the fixed text "n/a".
        if (vif < 2.5) return Loc.T("Analysis.Regression.VarianceInflationFactor.Unauffaellig");
        if (vif < 5) return Loc.T("Analysis.Regression.VarianceInflationFactor.Moderat");
        if (vif < 10) return Loc.T("Analysis.Regression.VarianceInflationFactor.Auffaellig");
        return Loc.T("Analysis.Regression.VarianceInflationFactor.Stark");
    }

    /// <summary>Entspricht einer Zeile der VIF-Analyse.</summary>
    public sealed record VifEntry(string PredictorName, double Vif, string Severity);

    /// <summary>Ergebnis der VIF-Analyse.
    /// Entries werden in Original-Reihenfolge der Praedikatoren zurueckgegeben.
    /// MaxVif ist das Maximum der endlichen Werte; nützlich für eine schnelle Warnung ob mind. ein Praedikator problematisch ist.</summary>
    public sealed record Result(
        VifEntry[] Entries,          // in Original-Reihenfolge der Praedikatoren
        double MaxVif);              // Maximum aller endlichen VIF-Werte
}
