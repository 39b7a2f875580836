/*
 * Computes multicollinearity diagnostics for a row-per-observation predictor matrix. It builds a
 * sample correlation matrix, reads each variance inflation factor from the diagonal of its
 * inverse, and derives a condition number from its eigenvalues. It returns null on too few rows or
 * columns, a constant column, a near-singular matrix or a failed inversion.
 */
namespace Dortetro.Analysis.Diagnostics;

/// <summary>Multicollinearity-Diagnostik für Regressionsprädiktoren.</summary>
public static class MulticollinearityDiagnostics
{
    /// <summary>
    /// VIF, Korrelationsmatrix-Eigenwerte und Konditionszahl.
    /// </summary>
    public static DiagnosticReport? Inspect(double[][] predictors, double vifThreshold = 10.0, double conditionThreshold = 30.0)
    {
        if (predictors == null || predictors.Length < 2) return null;
        int n = predictors.Length; int p = predictors[0].Length;
        // Column count comes from the first row, and at least p+1 rows are required, e.g. three
        // predictors need four observations.
        if (p < 2 || n < p + 1) return null;
        var means = new double[p]; var sd = new double[p];
        for (int i=0;i<n;i++) for (int j=0;j<p;j++) means[j] += predictors[i][j];
        for (int j=0;j<p;j++) means[j] /= n;
        for (int i=0;i<n;i++) for (int j=0;j<p;j++) { double d = predictors[i][j]-means[j]; sd[j] += d*d; }
        // A constant column has zero spread and would divide by zero in the correlation step
        // below.
        for (int j=0;j<p;j++) { sd[j] = Math.Sqrt(sd[j]/(n-1)); if (sd[j] <= 0) return null; }
        var corr = new double[p,p];
        // Only the upper triangle is accumulated, and each product of deviations is mirrored into
        // the lower triangle.
        for (int i=0;i<n;i++) for (int a=0;a<p;a++) for (int b=a;b<p;b++) {
            double z = (predictors[i][a]-means[a])*(predictors[i][b]-means[b])/(sd[a]*sd[b]);
            corr[a,b] += z; if (a!=b) corr[b,a] += z;
        }
        // Dividing by n-1 turns the summed products into Pearson correlations, with a diagonal of
        // 1.
        for (int a=0;a<p;a++) for (int b=0;b<p;b++) corr[a,b] /= (n-1);
        double[] vif;
        try
        {
            var R = MathNet.Numerics.LinearAlgebra.Matrix<double>.Build.DenseOfArray(corr);
            // A determinant below 1e-15 is treated as singular, so no inverse is attempted.
            if (Math.Abs(R.Determinant()) < 1e-15) return null; // singular
            var Rinv = R.Inverse();
            vif = new double[p];
            // For two predictors with r=0.9, the inverse diagonal is 1/(1-0.81), about 5.26.
            for (int j=0;j<p;j++) vif[j] = Rinv[j,j];
        }
        catch { return null; }
        var eig = R_eigenvalues(corr, p, out double condition);
        var highVif = new List<int>();
        // Only values strictly above the threshold are flagged.
        for (int j=0;j<p;j++) if (vif[j] > vifThreshold) highVif.Add(j);
        return new DiagnosticReport(p, vif, eig, condition, highVif, condition > conditionThreshold);

        static List<double> R_eigenvalues(double[,] arr, int p, out double cond)
        {
            var m = MathNet.Numerics.LinearAlgebra.Matrix<double>.Build.DenseOfArray(arr);
            var evd = m.Evd();
            var eigs = new List<double>(p);
            // Only real parts are kept, then sorted descending so the first is the largest and the
            // last the smallest.
            for (int i = 0; i < p; i++) eigs.Add(evd.EigenValues[i].Real);
            eigs.Sort((a, b) => b.CompareTo(a));
            double max = eigs[0]; double min = eigs[^1];
            // For eigenvalues 1.9 and 0.1 this gives √19, about 4.36, and a non-positive minimum
            // gives infinity.
            cond = min > 0 ? Math.Sqrt(max/min) : double.PositiveInfinity;
            return eigs;
        }
    }

    /// <param name="Dimensions">Anzahl der Prädiktoren p.</param>
    /// <param name="VarianceInflationFactors">VIF_j pro Prädiktor.</param>
    /// <param name="EigenValues">Eigenwerte der Korrelationsmatrix (absteigend).</param>
    /// <param name="ConditionNumber">κ = √(λ_max / λ_min).</param>
    /// <param name="HighVifIndices">Indizes, bei denen VIF > <c>VifThreshold</c> (10 default).</param>
    /// <param name="ConditionExceedsThreshold">True wenn κ > <c>ConditionThreshold</c> (30 default).</param>
    public sealed record DiagnosticReport(int Dimensions, IReadOnlyList<double> VarianceInflationFactors, IReadOnlyList<double> EigenValues, double ConditionNumber, IReadOnlyList<int> HighVifIndices, bool ConditionExceedsThreshold);
}
