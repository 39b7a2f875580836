using MathNet.Numerics.Distributions;
using MathNet.Numerics.LinearAlgebra;

namespace Dortetro.Analysis.PCA;

/// <summary>
/// Principal component analysis of <see cref="PCAParameter.Data"/> (one row per observation, one
/// column per variable): eigen-decomposition of the correlation (standardized) or covariance matrix,
/// retention by the chosen criterion, loadings, scores, communalities, KMO/Bartlett and an optional
/// varimax or promax rotation.
/// </summary>
public class PCAManager
{
    public PCAResult PerformPCA(PCAParameter parameter, CancellationToken cancellationToken = default)
    {
        if (parameter.Data == null || parameter.Data.Length == 0)
            throw new AnalysisValidationException("No data was given.");

        // Listwise deletion of rows with a missing value.
        var keep = Enumerable.Range(0, parameter.Data.Length)
            .Where(i => parameter.Data[i] != null && parameter.Data[i].All(double.IsFinite)).ToArray();
        // The width p is read from the first kept row.
        int p = parameter.Data[keep.Length > 0 ? keep[0] : 0].Length;
        int n = keep.Length;
        if (p < 2)
            throw new AnalysisValidationException("PCA needs at least two variables.");
        if (n <= p)
            throw new AnalysisValidationException("PCA needs more complete observations than variables.");

        var x = Matrix<double>.Build.Dense(n, p, (i, j) => parameter.Data[keep[i]][j]);
        var means = Enumerable.Range(0, p).Select(j => x.Column(j).Average()).ToArray();
        // Sample SDs with divisor n − 1.
        var sds = Enumerable.Range(0, p).Select(j => Math.Sqrt(x.Column(j).Select(v => (v - means[j]) * (v - means[j])).Sum() / (n - 1))).ToArray();
        if (sds.Any(s => s <= 0))
            throw new AnalysisValidationException("A variable has zero variance.");

        // Centered (and, for correlation PCA, scaled) data; its cross-product / (n-1) is the analysed matrix.
        var z = Matrix<double>.Build.Dense(n, p, (i, j) => (x[i, j] - means[j]) / (parameter.Standardize ? sds[j] : 1.0));
        // s is the correlation matrix when Standardize is set, otherwise the covariance matrix. r
        // is always the correlation matrix.
        var s = z.TransposeThisAndMultiply(z) / (n - 1);
        var r = Matrix<double>.Build.Dense(p, p, (i, j) => s[i, j] / (parameter.Standardize ? 1.0 : sds[i] * sds[j]));

        var evd = s.Evd(Symmetricity.Symmetric);
        var order = Enumerable.Range(0, p).OrderByDescending(i => evd.EigenValues[i].Real).ToArray();
        // Small negative eigenvalues are floored at 0 so the square roots below stay real.
        double[] eigen = order.Select(i => Math.Max(0, evd.EigenValues[i].Real)).ToArray();
        var vectors = Matrix<double>.Build.Dense(p, p, (i, c) => evd.EigenVectors[i, order[c]]);
        // Sign convention: the largest loading of each component is positive.
        for (int c = 0; c < p; c++)
        {
            var col = vectors.Column(c);
            if (col[col.AbsoluteMaximumIndex()] < 0) vectors.SetColumn(c, -col);
        }

        double total = eigen.Sum();
        var result = new PCAResult
        {
            N = n,
            AllEigenvalues = eigen,
            TotalVariance = total,
            VariableNames = parameter.VariableNames?.ToList() ?? [],
            CorrelationMatrix = r.ToArray(),
        };

        // ── Retention ──
        double kaiserCut = parameter.Standardize ? parameter.EigenvalueThreshold : parameter.EigenvalueThreshold * total / p;
        result.KaiserComponents = Math.Max(1, eigen.Count(e => e > kaiserCut));
        // b_k = total/p · Σ_{i=k}^{p−1} 1/(i+1). For p = 3 and total = 3 this gives 1.833, 0.833
        // and 0.333.
        result.BrokenStickValues = Enumerable.Range(0, p).Select(k => total / p * Enumerable.Range(k, p - k).Sum(i => 1.0 / (i + 1))).ToArray();
        int bs = 0;
        while (bs < p && eigen[bs] > result.BrokenStickValues[bs]) bs++;
        result.BrokenStickComponents = bs;
        if (parameter.ParallelAnalysis)
            ParallelAnalysis(result, n, p, parameter, eigen, cancellationToken);

        // NComponents takes precedence over ComponentCount. Without a request, k is always at
        // least 1. The ParallelAnalysis criterion falls back to Kaiser when the analysis did not
        // run.
        int requested = parameter.NComponents > 0 ? parameter.NComponents : parameter.ComponentCount;
        int k = requested > 0
            ? Math.Min(requested, p)
            : parameter.RetentionCriterion switch
            {
                "BrokenStick" => Math.Max(1, result.BrokenStickComponents),
                "ParallelAnalysis" when result.ParallelAnalysisValues != null => Math.Max(1, result.ParallelAnalysisComponents),
                _ => result.KaiserComponents,
            };
        result.NComponents = k;
        result.Eigenvalues = eigen.Take(k).ToArray();
        result.ProportionExplained = eigen.Take(k).Select(e => e / total).ToArray();
        double cum = 0;
        result.CumulativeExplained = result.ProportionExplained.Select(v => cum += v).ToArray();

        // Loadings: eigenvector · √eigenvalue, expressed as correlations with the variables.
        var loadings = Matrix<double>.Build.Dense(p, k, (i, c) => vectors[i, c] * Math.Sqrt(eigen[c]) / (parameter.Standardize ? 1.0 : sds[i]));
        result.Loadings = loadings.ToArray();
        result.Communalities = Enumerable.Range(0, p).Select(i => loadings.Row(i).Sum(v => v * v)).ToArray();
        // Scores use unscaled eigenvectors, so score column c has variance eigen[c].
        result.Scores = (z * vectors.SubMatrix(0, p, 0, k)).ToArray();
        // Labels follow the kept rows. Rows beyond the label array get null.
        result.GroupLabels = parameter.GroupLabels != null ? keep.Select(i => i < parameter.GroupLabels.Length ? parameter.GroupLabels[i] : null).ToArray()! : null!;

        var reproduced = loadings * loadings.Transpose();
        result.ReproducedCorrelation = reproduced.ToArray();
        double sumSq = 0;
        int cnt = 0;
        for (int i = 0; i < p; i++)
            for (int j = i + 1; j < p; j++) { double d = r[i, j] - reproduced[i, j]; sumSq += d * d; cnt++; }
        // cnt counts the p(p−1)/2 pairs above the diagonal.
        result.RMSR = cnt > 0 ? Math.Sqrt(sumSq / cnt) : double.NaN;

        if (parameter.ComputeKMO)
            KmoAndBartlett(result, r, n, p);

        // Promax is always applied to the varimax solution, never to the raw loadings.
        if (parameter.Rotation != RotationMethod.None && k >= 2)
        {
            var rotated = Varimax(loadings, parameter.RotationMaxIterations);
            result.RotationMethodUsed = "Varimax";
            if (parameter.Rotation == RotationMethod.Promax)
            {
                (rotated, var phi) = Promax(rotated);
                result.ComponentCorrelation = phi.ToArray();
                // Structure = pattern × component correlations.
                result.StructureMatrix = (rotated * phi).ToArray();
                result.RotationMethodUsed = "Promax";
            }
            result.RotatedLoadings = rotated.ToArray();
        }

        if (k >= 2)
            result.ScorePlotData = Enumerable.Range(0, n)
                .Select(i => (result.Scores[i, 0], result.Scores[i, 1], result.GroupLabels?[i] ?? "")).ToList();

        // Residual correlations off the diagonal; "large" means |residual| > 0.05.
        result.ResidualCorrelation = (r - reproduced).ToArray();
        // CountLarge scans the same upper triangle, so the proportion is in [0, 1].
        result.ProportionLargeResiduals = cnt > 0 ? (double)CountLarge(r - reproduced) / cnt : double.NaN;
        result.InitialCommunalities = Enumerable.Repeat(1.0, p).ToArray();
        // Contribution of each variable to each retained component, in percent of its eigenvalue.
        result.ContributionData = Enumerable.Range(0, k)
            .SelectMany(c => Enumerable.Range(0, p).Select(i => (VarName(result, i), 100 * vectors[i, c] * vectors[i, c], c + 1))).ToList();
        (result.MAPValues, result.MAPOptimalK) = VelicerMap(r);

        if (parameter.DetectOutliers)
        {
            // Squared Mahalanobis distance in the space of the retained components, against χ²(k, .975).
            result.MahalanobisDistances = Enumerable.Range(0, n)
                .Select(i => Enumerable.Range(0, k).Sum(c => result.Scores[i, c] * result.Scores[i, c] / eigen[c])).ToArray();
            result.OutlierThreshold = ChiSquared.InvCDF(k, 0.975);
            result.OutlierFlags = result.MahalanobisDistances.Select(d => d > result.OutlierThreshold).ToArray();
        }

        result.OmnibusSummary = new List<(string Criterion, int K)>
        {
            ("Kaiser", result.KaiserComponents),
            ("Broken stick", result.BrokenStickComponents),
            ("Velicer MAP", result.MAPOptimalK),
        };
        if (result.ParallelAnalysisValues != null)
            result.OmnibusSummary.Add(("Parallel analysis", result.ParallelAnalysisComponents));
        // The most frequent K wins. Ties go to the smaller K.
        result.ConsensusK = result.OmnibusSummary.GroupBy(c => c.K).OrderByDescending(g => g.Count()).ThenBy(g => g.Key).First().Key;

        var ci = System.Globalization.CultureInfo.InvariantCulture;
        result.AssumptionSummary = new List<(string Check, string Value, string Status)>
        {
            ("Observations per variable", ((double)n / p).ToString("F1", ci), n >= 5 * p ? "OK" : "Low"),
        };
        // BartlettChi2 is NaN when the determinant is not positive, and the KMO rows are then
        // omitted.
        if (parameter.ComputeKMO && !double.IsNaN(result.BartlettChi2))
        {
            result.AssumptionSummary.Add(("KMO", result.KMO.ToString("F3", ci), result.KMO >= 0.6 ? "OK" : "Poor"));
            result.AssumptionSummary.Add(("Bartlett's test", $"χ²({result.BartlettDF}) = {result.BartlettChi2.ToString("F2", ci)}, p = {result.BartlettP.ToString("F3", ci)}",
                result.BartlettP < 0.05 ? "OK" : "Variables may be uncorrelated"));
        }
        result.APAText = string.Format(ci,
            "A principal component analysis of {0} variables ({1}) on {2} observations retained {3} component{4}, explaining {5:F1}% of the total variance.",
            p, parameter.Standardize ? "correlation matrix" : "covariance matrix", n, k, k == 1 ? "" : "s", 100 * result.CumulativeExplained[k - 1])
            + (parameter.ComputeKMO && !double.IsNaN(result.BartlettChi2)
                ? string.Format(ci, " KMO = {0:F2}; Bartlett's test χ²({1}) = {2:F2}, p {3}.", result.KMO, result.BartlettDF, result.BartlettChi2,
                    result.BartlettP < 0.001 ? "< .001" : "= " + result.BartlettP.ToString("F3", ci).TrimStart('0'))
                : "");
        if (parameter.ShowReproductionCode)
        {
            result.RCode = $"pca <- prcomp(df, center = TRUE, scale. = {(parameter.Standardize ? "TRUE" : "FALSE")})\nsummary(pca)";
            result.PythonCode = "from sklearn.decomposition import PCA\nfrom sklearn.preprocessing import StandardScaler\n"
                + $"X = {(parameter.Standardize ? "StandardScaler().fit_transform(df)" : "df - df.mean()")}\npca = PCA(n_components={k}).fit(X)";
        }
        if (parameter.ComputeBootstrapCIs)
            BootstrapLoadings(result, z, k, parameter.BootstrapCount, loadings, parameter.Standardize, cancellationToken);
        return result;
    }

    private static string VarName(PCAResult result, int i) => i < result.VariableNames.Count ? result.VariableNames[i] : $"V{i + 1}";

    private static int CountLarge(Matrix<double> residual)
    {
        int count = 0;
        for (int i = 0; i < residual.RowCount; i++)
            for (int j = i + 1; j < residual.ColumnCount; j++)
                if (Math.Abs(residual[i, j]) > 0.05) count++;
        return count;
    }

    /// <summary>
    /// Velicer's minimum average partial test: the mean squared partial correlation after removing
    /// the first m components (m = 0 is the raw correlations); the minimum gives the number to keep.
    /// </summary>
    private static (double[] Values, int OptimalK) VelicerMap(Matrix<double> r)
    {
        int p = r.RowCount;
        var evd = r.Evd(Symmetricity.Symmetric);
        var order = Enumerable.Range(0, p).OrderByDescending(i => evd.EigenValues[i].Real).ToArray();
        var eigen = order.Select(i => Math.Max(0, evd.EigenValues[i].Real)).ToArray();
        var vectors = Matrix<double>.Build.Dense(p, p, (i, c) => evd.EigenVectors[i, order[c]]);
        // Values hold m = 0 … p−2. OptimalK is the index m, the number of components removed.
        var values = new double[p - 1];
        for (int m = 0; m < p - 1; m++)
        {
            // For m = 0 the matrix has no columns, so partial equals r.
            var a = Matrix<double>.Build.Dense(p, m, (i, c) => vectors[i, c] * Math.Sqrt(eigen[c]));
            var partial = r - a * a.Transpose();
            double sum = 0;
            for (int i = 0; i < p; i++)
                for (int j = 0; j < p; j++)
                    if (i != j && partial[i, i] > 0 && partial[j, j] > 0)
                        sum += partial[i, j] * partial[i, j] / (partial[i, i] * partial[j, j]);
            values[m] = sum / (p * (p - 1));
        }
        int best = 0;
        // Ties keep the smaller m.
        for (int m = 1; m < values.Length; m++) if (values[m] < values[best]) best = m;
        return (values, best);
    }

    /// <summary>
    /// Percentile bootstrap intervals of the loadings, each resample's components sign-aligned to the
    /// original; each resample is centred and, for a correlation PCA, scaled by its own SDs.
    /// </summary>
    private static void BootstrapLoadings(PCAResult result, Matrix<double> z, int k, int reps, Matrix<double> loadings, bool standardize, CancellationToken ct)
    {
        int n = z.RowCount, p = z.ColumnCount;
        // A fixed seed makes the intervals the same on every run.
        var rng = new Random(12345);
        var draws = new List<double>[p, k];
        for (int i = 0; i < p; i++) for (int c = 0; c < k; c++) draws[i, c] = new List<double>();
        // At least 50 resamples.
        for (int b = 0; b < Math.Max(50, reps); b++)
        {
            ct.ThrowIfCancellationRequested();
            var rows = Enumerable.Range(0, n).Select(_ => rng.Next(n)).ToArray();
            var zb = Matrix<double>.Build.Dense(n, p, (i, j) => z[rows[i], j]);
            for (int j = 0; j < p; j++) zb.SetColumn(j, zb.Column(j).Subtract(zb.Column(j).Average()));
            var sdB = Enumerable.Range(0, p).Select(j => Math.Sqrt(zb.Column(j).DotProduct(zb.Column(j)) / (n - 1))).ToArray();
            // Resamples with a constant column are skipped, so a cell can hold fewer draws than
            // resamples.
            if (sdB.Any(sd => !(sd > 0))) continue;
            if (standardize)
                for (int j = 0; j < p; j++) zb.SetColumn(j, zb.Column(j) / sdB[j]);
            // For a covariance PCA, the original loadings are put back on the resample's
            // covariance scale before matching.
            var scale = standardize ? Enumerable.Repeat(1.0, p).ToArray() : sdB;
            var evd = (zb.TransposeThisAndMultiply(zb) / (n - 1)).Evd(Symmetricity.Symmetric);
            var order = Enumerable.Range(0, p).OrderByDescending(i => evd.EigenValues[i].Real).ToArray();
            var candidates = Enumerable.Range(0, k)
                .Select(c => evd.EigenVectors.Column(order[c]) * Math.Sqrt(Math.Max(evd.EigenValues[order[c]].Real, 0))).ToList();
            for (int c = 0; c < k; c++)
            {
                // Components can swap places between resamples: take the one closest to the original.
                var target = Vector<double>.Build.Dense(p, i => loadings[i, c] * scale[i]);
                // Matching is greedy in component order. Removing the chosen vector stops two
                // components sharing one.
                var v = candidates.OrderByDescending(u => Math.Abs(u.DotProduct(target))).First();
                candidates.Remove(v);
                if (v.DotProduct(target) < 0) v = -v;
                for (int i = 0; i < p; i++) draws[i, c].Add(v[i] / scale[i]);
            }
        }
        result.LoadingsCILower = new double[p, k];
        result.LoadingsCIUpper = new double[p, k];
        for (int i = 0; i < p; i++)
            for (int c = 0; c < k; c++)
            {
                var d = draws[i, c].OrderBy(v => v).ToArray();
                // For example, 1000 draws give indices 24 and 975.
                result.LoadingsCILower[i, c] = d[(int)Math.Floor(0.025 * (d.Length - 1))];
                result.LoadingsCIUpper[i, c] = d[(int)Math.Ceiling(0.975 * (d.Length - 1))];
            }
    }

    /// <summary>Kaiser-Meyer-Olkin adequacy (from the partial correlations) and Bartlett's sphericity test.</summary>
    private static void KmoAndBartlett(PCAResult result, Matrix<double> r, int n, int p)
    {
        double det = r.Determinant();
        result.BartlettDF = p * (p - 1) / 2;
        // A non-positive determinant gives NaN and returns before KMO, leaving the KMO fields
        // unset.
        result.BartlettChi2 = det > 0 ? -(n - 1 - (2.0 * p + 5) / 6) * Math.Log(det) : double.NaN;
        result.BartlettP = double.IsNaN(result.BartlettChi2) ? double.NaN : 1 - ChiSquared.CDF(result.BartlettDF, result.BartlettChi2);
        if (det <= 0) return;

        var inv = r.Inverse();
        // Anti-image correlations are negated partial correlations taken from the inverse.
        var antiImage = Matrix<double>.Build.Dense(p, p, (i, j) => i == j ? 1.0 : -inv[i, j] / Math.Sqrt(inv[i, i] * inv[j, j]));
        result.AntiImageCorrelation = antiImage.ToArray();
        double sumR = 0, sumA = 0;
        result.KMOPerVariable = new double[p];
        for (int i = 0; i < p; i++)
        {
            double ri = 0, ai = 0;
            for (int j = 0; j < p; j++)
            {
                if (i == j) continue;
                ri += r[i, j] * r[i, j];
                ai += antiImage[i, j] * antiImage[i, j];
            }
            result.KMOPerVariable[i] = ri / (ri + ai);
            sumR += ri;
            sumA += ai;
        }
        result.KMO = sumR / (sumR + sumA);
    }

    /// <summary>Horn's parallel analysis: mean and 95th percentile eigenvalues of random normal data of the same size.</summary>
    private static void ParallelAnalysis(PCAResult result, int n, int p, PCAParameter parameter, double[] eigen, CancellationToken ct)
    {
        // At least 10 simulations, with a fixed seed so results repeat.
        int sims = Math.Max(10, parameter.ParallelAnalysisSimulations);
        var rng = new Random(12345);
        var all = new double[sims][];
        for (int sIdx = 0; sIdx < sims; sIdx++)
        {
            ct.ThrowIfCancellationRequested();
            var m = Matrix<double>.Build.Dense(n, p, (_, _) => Normal.Sample(rng, 0, 1));
            for (int j = 0; j < p; j++)
            {
                var col = m.Column(j);
                double mu = col.Average();
                double sd = Math.Sqrt(col.Sum(v => (v - mu) * (v - mu)) / (n - 1));
                // Standardised columns make this a correlation matrix whose eigenvalues sum to p.
                m.SetColumn(j, col.Subtract(mu).Divide(sd));
            }
            all[sIdx] = (m.TransposeThisAndMultiply(m) / (n - 1)).Evd(Symmetricity.Symmetric)
                .EigenValues.Select(e => e.Real).OrderByDescending(e => e).ToArray();
        }
        result.ParallelAnalysisValues = Enumerable.Range(0, p).Select(c => all.Average(a => a[c])).ToArray();
        result.ParallelAnalysis95Values = Enumerable.Range(0, p)
            .Select(c => all.Select(a => a[c]).OrderBy(v => v).ElementAt((int)Math.Ceiling(0.95 * sims) - 1)).ToArray();
        // Eigenvalues are compared on the correlation scale.
        double scale = parameter.Standardize ? 1.0 : p / eigen.Sum();
        int pa = 0;
        while (pa < p && eigen[pa] * scale > result.ParallelAnalysisValues[pa]) pa++;
        result.ParallelAnalysisComponents = pa;
        int pa95 = 0;
        while (pa95 < p && eigen[pa95] * scale > result.ParallelAnalysis95Values[pa95]) pa95++;
        result.ParallelAnalysis95Components = pa95;
    }

    /// <summary>Kaiser's varimax rotation with row (Kaiser) normalization.</summary>
    private static Matrix<double> Varimax(Matrix<double> loadings, int maxIterations)
    {
        int p = loadings.RowCount, k = loadings.ColumnCount;
        // Rows with zero norm stay zero, so there is no division by 0.
        var h = Vector<double>.Build.Dense(p, i => Math.Sqrt(loadings.Row(i).Sum(v => v * v)));
        var a = Matrix<double>.Build.Dense(p, k, (i, j) => h[i] > 0 ? loadings[i, j] / h[i] : 0);
        var rot = Matrix<double>.Build.DenseIdentity(k);
        double d = 0;
        for (int it = 0; it < Math.Max(1, maxIterations); it++)
        {
            var b = a * rot;
            var colSq = Vector<double>.Build.Dense(k, j => b.Column(j).Sum(v => v * v) / p);
            var target = Matrix<double>.Build.Dense(p, k, (i, j) => Math.Pow(b[i, j], 3) - b[i, j] * colSq[j]);
            var svd = (a.TransposeThisAndMultiply(target)).Svd(true);
            // U·Vᵀ is the nearest orthogonal matrix, so the rotation stays orthogonal.
            rot = svd.U * svd.VT;
            double dNew = svd.S.Sum();
            // Stops when the criterion gains less than a relative 1e−8. At least one iteration
            // always runs.
            if (dNew < d * (1 + 1e-8)) break;
            d = dNew;
        }
        var rotated = a * rot;
        // Undoes the row normalisation.
        return Matrix<double>.Build.Dense(p, k, (i, j) => rotated[i, j] * h[i]);
    }

    /// <summary>Promax (power 4) from a varimax solution: returns the pattern matrix and the component correlations.</summary>
    private static (Matrix<double> Pattern, Matrix<double> Phi) Promax(Matrix<double> varimax)
    {
        int p = varimax.RowCount, k = varimax.ColumnCount;
        // Raising to the fourth power keeps each sign and sharpens small loadings toward 0.
        var target = Matrix<double>.Build.Dense(p, k, (i, j) => Math.Sign(varimax[i, j]) * Math.Pow(Math.Abs(varimax[i, j]), 4));
        var u = (varimax.TransposeThisAndMultiply(varimax)).Inverse() * varimax.TransposeThisAndMultiply(target);
        var dg = (u.TransposeThisAndMultiply(u)).Inverse().Diagonal();
        // This column scaling gives phi = (uᵀu)⁻¹ a unit diagonal.
        var scale = Matrix<double>.Build.DenseOfDiagonalArray(dg.Select(Math.Sqrt).ToArray());
        u = u * scale;
        var pattern = varimax * u;
        var uInv = u.Inverse();
        var phi = uInv * uInv.Transpose();
        return (pattern, phi);
    }
}
