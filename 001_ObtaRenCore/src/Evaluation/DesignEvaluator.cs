using System.Numerics;
using ObtaRen.Core.Analysis;
using ObtaRen.Core.Design;
using ObtaRen.Core.Factors;
using ObtaRen.Core.Localization;
using ObtaRen.Core.Models;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Factorization;

namespace ObtaRen.Core.Evaluation;

/// <summary>
/// Evaluates a candidate design against its model, using the standard
/// diagnostics: D- and A-efficiency from the information matrix,
/// the variance-inflation factors, and the fraction-of-design-space
/// (<see cref="DesignDiagnostics"/>). Pure: no engine or model state involved.
/// </summary>
public static class DesignEvaluator
{
    /// <summary>
    /// Evaluates <paramref name="design"/> for the term set described by
    /// <paramref name="model"/>. <paramref name="options"/> sets the FDS
    /// sampling resolution; both structural metrics are exact regardless.
    /// </summary>
    /// <exception cref="ArgumentException">The design and model factor counts differ.</exception>
    public static DesignDiagnostics Evaluate(DesignMatrix design, ModelSpec model,
        DesignEvaluationOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(design);
        ArgumentNullException.ThrowIfNull(model);
        options ??= new DesignEvaluationOptions();
        // An unset options object falls back to the defaults, so callers may pass null and still
        // get FDS sampling.
        if (design.FactorCount != model.FactorCount)
            throw new ArgumentException("Design and model factor counts differ.");

        int n = design.RunCount;
        var encoder = new ModelMatrixEncoder(model, design.Factors);
        int p = encoder.ParameterCount;
        var warnings = new List<string>();

        // Design matrix of expanded run rows.
        var x = Matrix<double>.Build.Dense(n, p);
        // One buffer is reused for every run; each row's values are copied into x right after
        // Expand returns.
        var factorRow = new double[design.FactorCount];
        for (int i = 0; i < n; i++)
        {
            for (int j = 0; j < design.FactorCount; j++) factorRow[j] = design.Coded[i, j];
            var row = encoder.Expand(factorRow);
            for (int k = 0; k < p; k++) x[i, k] = row[k];
        }
        // X'X is the information matrix; every efficiency, condition and FDS figure below derives
        // from it.
        var xtx = x.TransposeThisAndMultiply(x);

        // D-efficiency: 100 · det(X'X)^(1/p) / N.
        double dEfficiency = 0, aEfficiency = 0, maximumSphere = 0, conditionNumber = double.PositiveInfinity;
        Matrix<double>? mInverse = null;
        bool singular = false;
        // Cholesky fails on a singular or indefinite X'X, which is how a deficient design is
        // detected; D and A then stay 0.
        try
        {
            var chol = xtx.Cholesky();
            double logDet = chol.DeterminantLn;
            mInverse = chol.Solve(Matrix<double>.Build.DenseIdentity(p));
            // Working in the log of the determinant avoids overflow for large p. Example: det 64
            // with p = 3 and N = 8 gives 100·4/8 = 50.
            dEfficiency = 100.0 * Math.Exp(logDet / p) / n;
            double trace = 0;
            for (int k = 0; k < p; k++) trace += mInverse[k, k];
            // A-efficiency is 100·p / (N·trace((X'X)⁻¹)); a zero trace would divide by zero, so it
            // reports 0.
            aEfficiency = trace > 0 ? 100.0 * p / (n * trace) : 0;
        }
        catch (Exception)
        {
            singular = true;
            warnings.Add(CoreMessages.Localized("Evaluate.SingularInformationMatrix"));
        }

        // Condition number of X'X: a numeric stability indicator.
        try
        {
            // Only the real parts are read, because a symmetric X'X has real eigenvalues.
            var eig = xtx.Evd(Symmetricity.Unknown).EigenValues;
            double lmax = 0, lmin = double.PositiveInfinity;
            for (int k = 0; k < eig.Count; k++)
            {
                double ev = eig[k].Real;
                if (ev > lmax) lmax = ev;
                if (ev < lmin) lmin = ev;
            }
            // The ratio is square-rooted, so this is the condition number of X rather than of X'X.
            // A zero or negative smallest eigenvalue means rank deficiency and gives infinity.
            conditionNumber = lmin > 0 ? Math.Sqrt(lmax / lmin) : double.PositiveInfinity;
        }
        catch (Exception)
        {
            conditionNumber = double.PositiveInfinity;
        }

        // Fraction of design space.
        var fdsCurve = new FdsCurve(Array.Empty<double>(), Array.Empty<double>());
        // Prediction variance needs the inverse, so a singular design keeps the empty FDS curve
        // and a maximum of 0.
        if (mInverse is not null)
        {
            (maximumSphere, fdsCurve) = RegionMetrics(
                design.Factors, encoder, mInverse, n, p, options);
        }

        // VIF + correlation of the non-intercept terms.
        (var vif, var corr, var names) = VifAndCorrelation(x, encoder,
            design.Factors, singular, warnings);

        return new DesignDiagnostics(n, p, dEfficiency, aEfficiency, maximumSphere,
            conditionNumber, vif, corr, names, fdsCurve, warnings);
    }

    /// <summary>
    /// Efficiency from the maximum sampled prediction variance (a quadratic form
    /// in the information-matrix inverse) and the full FDS curve from Monte Carlo
    /// sampling of the design region.
    /// </summary>
    private static (double max, FdsCurve curve) RegionMetrics(
        IReadOnlyList<Factor> factors, ModelMatrixEncoder encoder,
        Matrix<double> mInv, int n, int p, DesignEvaluationOptions options)
    {
        // A fixed seed makes the sampled FDS curve and maximum efficiency repeatable between
        // calls.
        var rng = new Random(options.Seed);
        // At least one sample is taken, so the curve never has zero points even when RegionSamples
        // is 0 or negative.
        int samples = Math.Max(1, options.RegionSamples);
        var spheres = new double[samples];
        var factorRow = new double[factors.Count];
        double maxSphere = 0;

        // Convert mInv to a jagged double[][] once for a faster inner loop.
        var m = new double[p][];
        for (int i = 0; i < p; i++)
        {
            m[i] = new double[p];
            for (int j = 0; j < p; j++) m[i][j] = mInv[i, j];
        }

        for (int s = 0; s < samples; s++)
        {
            for (int j = 0; j < factors.Count; j++) factorRow[j] = SampleCoded(factors[j], rng);
            var expanded = encoder.Expand(factorRow);
            double quad = 0;
            for (int i = 0; i < p; i++)
            {
                var row = m[i];
                double t = 0;
                for (int j = 0; j < p; j++) t += row[j] * expanded[j];
                // quad = xᵀ·M⁻¹·x, the unscaled prediction variance at the sampled point.
                quad += expanded[i] * t;
            }
            if (quad > maxSphere) maxSphere = quad;
            // Scaling by N makes the curve comparable across designs with different run counts.
            spheres[s] = n * quad;
        }

        Array.Sort(spheres);
        var probabilities = new double[samples];
        // Empirical CDF: after sorting, point i sits at fraction (i+1)/samples, so the last point
        // is 1.
        for (int i = 0; i < samples; i++) probabilities[i] = (i + 1.0) / samples;

        // This is the same form as A-efficiency but uses the worst sampled variance. Example: p =
        // 3, N = 10, max 0.5 gives 60.
        double maximum = maxSphere > 0 ? 100.0 * p / (n * maxSphere) : 0;
        return (maximum, new FdsCurve(probabilities, spheres));
    }

    /// <summary>
    /// Sample within the design region for one factor (coded units): uniform for
    /// continuous factors, otherwise one of the candidate levels.
    /// </summary>
    private static double SampleCoded(Factor factor, Random rng)
    {
        // Continuous factors are sampled uniformly on the coded range [-1, 1).
        if (factor.Type == FactorType.Continuous) return -1 + 2 * rng.NextDouble();
        var levels = factor.CandidateCodedLevels(0);
        return levels[rng.Next(levels.Count)];
    }

    /// <summary>
    /// Variance-inflation factors (1 / (1 - R²_j)) for the non-intercept
    /// expanded terms, together with the corresponding correlation block.
    /// </summary>
    private static (IReadOnlyDictionary<string, double> vif, double[,] corr,
        IReadOnlyList<string> names) VifAndCorrelation(Matrix<double> x,
        ModelMatrixEncoder encoder, IReadOnlyList<Factor> factors, bool singular,
        List<string> warnings)
    {
        var names = factors.Select(f => f.Name).ToArray();
        // The intercept column is constant, so it is dropped from the VIF and correlation work.
        int interceptOffset = encoder.Model.HasIntercept ? 1 : 0;
        var labels = encoder.Labels(names);
        var termLabels = labels.Skip(interceptOffset).ToArray();
        int k = termLabels.Length;
        int n = x.RowCount;

        var columns = new double[k][];
        for (int j = 0; j < k; j++)
        {
            columns[j] = new double[n];
            for (int i = 0; i < n; i++) columns[j][i] = x[i, interceptOffset + j];
        }

        var corr = new double[k, k];
        var mean = new double[k];
        var norm = new double[k];
        for (int j = 0; j < k; j++)
        {
            double s = 0;
            for (int i = 0; i < n; i++) s += columns[j][i];
            mean[j] = s / n;
            double v = 0;
            for (int i = 0; i < n; i++) { var d = columns[j][i] - mean[j]; v += d * d; }
            norm[j] = Math.Sqrt(v);
        }
        for (int a = 0; a < k; a++)
            for (int b = a; b < k; b++)
            {
                double s = 0;
                for (int i = 0; i < n; i++)
                    s += (columns[a][i] - mean[a]) * (columns[b][i] - mean[b]);
                double denom = norm[a] * norm[b];
                // The diagonal is forced to 1, and a zero-variance partner gives correlation 0
                // instead of NaN.
                double c = a == b ? 1.0 : (denom > 0 ? s / denom : 0.0);
                corr[a, b] = c;
                corr[b, a] = c;
            }

        // Columns with no variance at all (e.g. the single-level indicator of a
        // two-level categorical factor) cannot enter the correlation matrix; they
        // are reported as infinite VIF up front.
        var vif = new Dictionary<string, double>(StringComparer.Ordinal);
        var active = new List<int>(k);
        for (int j = 0; j < k; j++)
        {
            // The 1e-12 threshold treats round-off as no variance.
            if (norm[j] <= 1e-12) vif[termLabels[j]] = double.PositiveInfinity;
            else active.Add(j);
        }

        if (active.Count == 1)
        {
            // A single active term has nothing to be collinear with, so its VIF is exactly 1.
            vif[termLabels[active[0]]] = 1.0;
        }
        else if (active.Count > 1)
        {
            var corrActive = Matrix<double>.Build.Dense(active.Count, active.Count);
            for (int a = 0; a < active.Count; a++)
                for (int b = 0; b < active.Count; b++)
                    corrActive[a, b] = corr[active[a], active[b]];

            // VIF_j is the j-th diagonal element of the inverse correlation
            // matrix. That is only positive-definite without collinearity, so a
            // factor block of a saturated design can have a singular or
            // indefinite correlation sub-matrix. The inverse diagonal uses a
            // pivot tolerance; a genuinely deficient pivot yields infinity
            // rather than a negative or NaN inflation factor.
            var diag = InverseDiagonal(corrActive);
            for (int a = 0; a < active.Count; a++)
            {
                double v = diag[a];
                // Values at or above 1e12 count as infinite. Values below 1 come only from
                // round-off and are clamped, since a VIF is at least 1.
                vif[termLabels[active[a]]] = double.IsFinite(v) && v < 1e12
                    ? Math.Max(1.0, v)
                    : double.PositiveInfinity;
            }
        }

        // When X'X is singular the VIFs are still reported, with this warning attached.
        if (singular) warnings.Add(CoreMessages.Localized("Evaluate.VifNotEstimable"));
        return (vif, corr, termLabels);
    }

    /// <summary>
    /// Diagonal of r⁻¹ for a symmetric positive-semidefinite matrix. Tries a
    /// Cholesky solve first (the VIFs are the diagonal of the inverse), then an
    /// eigendecomposition pseudo-inverse with a pivot tolerance that zeroes
    /// directions a deficient design leaves unestimated. Diagonal entries that
    /// load on a deficient direction come back infinite, matching the
    /// structural guard above; it never returns a negative number.
    /// </summary>
    private static double[] InverseDiagonal(Matrix<double> r)
    {
        int k = r.RowCount;
        var result = new double[k];
        try
        {
            var inv = r.Cholesky().Solve(Matrix<double>.Build.DenseIdentity(k));
            for (int i = 0; i < k; i++) result[i] = inv[i, i];
            return result;
        }
        catch (Exception)
        {
            // Not positive-definite: fall through to the spectral pseudo-inverse.
        }

        try
        {
            var evd = r.Evd(Symmetricity.Symmetric);
            var values = evd.EigenValues;
            var vectors = evd.EigenVectors;

            double lmax = 0;
            for (int i = 0; i < k; i++) lmax = Math.Max(lmax, values[i].Real);
            // The tolerance is relative to the largest eigenvalue and scales with k, with an
            // absolute floor of 1e-12.
            var tol = Math.Max(1e-12, k * 1e-12 * lmax);

            for (int column = 0; column < k; column++)
            {
                double sum = 0;
                bool unestimable = false;
                for (int i = 0; i < k; i++)
                {
                    var lambda = values[i].Real;
                    var vector = vectors[column, i];
                    if (lambda <= tol)
                    {
                        // A column with a meaningful loading on a near-zero eigenvalue has an
                        // unbounded inverse diagonal, so it is marked infinite.
                        if (vector * vector > 1e-12) { unestimable = true; break; }
                        continue;
                    }
                    sum += vector * vector / lambda;
                }
                result[column] = unestimable ? double.PositiveInfinity : sum;
            }
            return result;
        }
        catch (Exception)
        {
            // If the eigendecomposition also fails, every term is reported as inestimable.
            for (int i = 0; i < k; i++) result[i] = double.PositiveInfinity;
            return result;
        }
    }
}
