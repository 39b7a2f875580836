using ObtaRen.Core.Models;
using MathNet.Numerics.Distributions;
using MathNet.Numerics.LinearAlgebra;

namespace ObtaRen.Core.Analysis;

/// <summary>
/// Analyses a definitive screening design by its fold-over structure instead of a
/// full least-squares fit. The first stage screens the main effects on the odd part
/// of the response over the fold-over pairs. The second stage selects squares and
/// cross products of the selected factors on the centred even part of the response.
/// </summary>
public static class DsdTwoStageAnalyzer
{
    /// <summary>
    /// Analyses the design. <paramref name="coded"/> is the coded design matrix, in
    /// which the fold-over pairs and centre runs are detected. <paramref name="response"/>
    /// is one value per row, in the same order.
    /// </summary>
    public static DsdTwoStageResult Analyze(double[,] coded, IReadOnlyList<double> response, double alpha = 0.05)
    {
        ArgumentNullException.ThrowIfNull(coded);
        ArgumentNullException.ThrowIfNull(response);

        var split = DsdFoldOverSplit.Detect(coded);
        int k = coded.GetLength(1);
        if (!split.IsUsable) return Failed(DsdTwoStageStatus.NotAFoldOverDesign, split);
        // At least three pairs are needed, so that the odd contrast leaves room for both selection
        // and an error estimate.
        if (split.Pairs.Count < 3) return Failed(DsdTwoStageStatus.TooFewPairs, split);

        var odd = split.OddPart(response);
        var pairRows = split.PairRows(coded);
        var mainColumns = new List<double[]>(k);
        for (int c = 0; c < k; c++)
            mainColumns.Add(Enumerable.Range(0, split.Pairs.Count).Select(p => pairRows[p, c]).ToArray());

        var even = split.EvenPart(response);
        // The error for the odd-part tests comes from the even part and the centre runs. Those
        // carry no main-effect signal.
        var errorEstimate = HalfSumVariance(even, split, response);
        var mainStage = SelectMainEffects(mainColumns, odd, errorEstimate, alpha);

        // Second stage: squares and cross products of the selected main-effect columns.
        var selected = mainStage.Selected.OrderBy(i => i).ToList();
        var candidates = new List<(int A, int B)>();
        foreach (int f in selected) candidates.Add((f, f));
        for (int i = 0; i < selected.Count; i++)
            for (int j = i + 1; j < selected.Count; j++)
                candidates.Add((selected[i], selected[j]));

        // Every selected main effect uses one of the pair degrees of freedom in the odd part. What
        // is left over is the second stage's error.
        int secondDf = split.Pairs.Count - selected.Count;
        double secondSigma = OddResidualVariance(mainColumns, odd, selected, secondDf);
        // A NaN or infinite variance, or no remaining df, leaves the second stage unfitted. It
        // then reports NaN variance and no terms.
        bool canFit = candidates.Count > 0 && secondDf > 0 && double.IsFinite(secondSigma);
        var second = new DsdStageResult([], canFit ? secondSigma : double.NaN, Math.Max(0, secondDf));

        var chosen = new List<(int A, int B)>();
        var coefficients = new List<double>();
        if (canFit)
        {
            // Centring the even part and each product column removes the common intercept. That
            // lets TryFit work without an intercept column.
            var centre = Centre(even);
            var second_columns = candidates
                .Select(t => Centre(Enumerable.Range(0, split.Pairs.Count).Select(p => pairRows[p, t.A] * pairRows[p, t.B]).ToArray()))
                .ToList();
            // Two pair degrees of freedom are held back from second-order terms, one for the
            // centring and one to leave residual.
            int maxTerms = Math.Max(0, split.Pairs.Count - 2);
            var indices = SelectSecondOrderJointly(second_columns, centre, secondSigma, secondDf, alpha, maxTerms).OrderBy(i => i).ToList();
            var joint = TryFit(second_columns, indices, centre);

            chosen = indices.Select(i => candidates[i]).ToList();
            // The coefficients come from one joint refit of the chosen set. They are NaN only if
            // that refit is rank-deficient.
            coefficients = indices.Select((i, k) => joint.HasValue ? joint.Value.Beta[k] : double.NaN).ToList();
            second = new DsdStageResult(indices, secondSigma, secondDf);
        }

        var terms = new List<ModelTerm>();
        foreach (int f in selected) terms.Add(new ModelTerm([(f, 1)]));
        foreach (var t in chosen)
        {
            int a = t.A, b = t.B;
            terms.Add(a == b ? new ModelTerm([(a, 2)]) : new ModelTerm([(a, 1), (b, 1)]));
        }
        // The model carries the intercept flag. With no selected terms, no model is returned.
        ModelSpec? model = terms.Count > 0 ? new ModelSpec(k, terms, true) : null;

        return new DsdTwoStageResult(DsdTwoStageStatus.Ok, selected, chosen, coefficients, model,
            mainStage.SigmaSquared, mainStage.ErrorDf, second.SigmaSquared, second.ErrorDf,
            split.Pairs.Count, split.CentreRuns.Count);
    }

    private static DsdTwoStageResult Failed(DsdTwoStageStatus status, DsdFoldOverSplit split) =>
        new(status, [], [], [], null, double.NaN, 0, double.NaN, 0, split.Pairs.Count, split.CentreRuns.Count);

    /// <summary>
    /// Forward selection of second-order columns, at most <paramref name="maxTerms"/>
    /// of them. In each round every remaining column is added in turn to the current
    /// fit. With a positive error variance, the new coefficient is tested against it
    /// and the candidates of the round are screened jointly with Benjamini-Hochberg;
    /// the one with the smallest p-value is added. With no error variance, the column
    /// that lowers the residual sum of squares most is added while it lowers it at all.
    /// </summary>
    private static List<int> SelectSecondOrderJointly(
        IReadOnlyList<double[]> columns, double[] centredEven, double errorVariance, int errorDf, double alpha, int maxTerms)
    {
        var selected = new List<int>();
        double total = centredEven.Sum(v => v * v);

        while (selected.Count < maxTerms)
        {
            // Each candidate is fitted jointly with the terms already selected.
            var candidates = Enumerable.Range(0, columns.Count).Where(c => !selected.Contains(c)).ToList();
            if (candidates.Count == 0)
            {
                break;
            }

            var trial = new List<(int Column, double P, double Rss)>();
            foreach (int column in candidates)
            {
                var attempt = new List<int>(selected) { column };
                var fit = TryFit(columns, attempt, centredEven);
                if (!fit.HasValue)
                {
                    continue;
                }

                // The candidate was appended last, so its coefficient and variance sit at the
                // final index.
                int parameters = attempt.Count - 1;
                double variance = errorVariance * fit.Value.XtxInverseDiagonal[parameters];
                // Two-sided p-value for t = |beta|/se on errorDf degrees of freedom. Example: t =
                // 2 on 10 df gives about 0.073.
                double pValue = variance > 0 ? 2 * (1 - StudentT.CDF(0, 1, errorDf, Math.Abs(fit.Value.Beta[parameters]) / Math.Sqrt(variance))) : double.NaN;
                trial.Add((column, pValue, fit.Value.Rss));
            }

            if (trial.Count == 0)
            {
                break;
            }

            // The tolerance scales with the total sum of squares, so stopping does not depend on
            // the units of the response. It is never below 1e-12.
            double criticalValue = 1e-12 * Math.Max(1.0, total);

            // With no variance estimate, residual sums of squares are compared, and
            // selection stops once no column lowers the current one.
            if (errorVariance <= 0)
            {
                // A failed refit of the current set falls back to the total, which makes any
                // candidate whose RSS is meaningfully lower still able to enter.
                double current = selected.Count == 0
                    ? total
                    : (TryFit(columns, selected, centredEven)?.Rss ?? total);
                if (current <= criticalValue)
                {
                    break;
                }

                var bestNoError = trial.OrderBy(v => v.Rss).First();
                // A column must lower the RSS by more than the tolerance. This stops the additions
                // that would only chase rounding noise towards a perfect fit.
                if (bestNoError.Rss >= current - criticalValue)
                {
                    break;
                }

                selected.Add(bestNoError.Column);
                continue;
            }

            // Candidates whose coefficient variance is not positive have no p-value
            // and are left out of the test.
            var eligible = trial.Where(v => !double.IsNaN(v.P)).ToList();
            if (eligible.Count == 0)
            {
                break;
            }

            // The candidates of the round are screened jointly with Benjamini-Hochberg
            // against the stage's error estimate.
            double cutoff = BenjaminiHochbergCutoff(eligible.Select(v => v.P).ToList(), alpha);
            if (double.IsNaN(cutoff))
            {
                break;
            }

            // Only one column is added per round, even when several pass the cutoff. The remaining
            // columns are retested next round together with it. The cutoff is itself an eligible
            // p-value, so this set is never empty.
            selected.Add(eligible.Where(v => v.P <= cutoff).OrderBy(v => v.P).First().Column);
        }

        return selected;
    }

    /// <summary>
    /// The Benjamini-Hochberg threshold over a set of p-values: with the values
    /// ordered, the largest p(k) satisfying p(k) <= alpha * k / m, or NaN when
    /// there is none.
    /// </summary>
    internal static double BenjaminiHochbergCutoff(IReadOnlyList<double> pValues, double alpha)
    {
        int m = pValues.Count;
        if (m == 0)
        {
            return double.NaN;
        }

        var ordered = pValues.OrderBy(v => v).ToArray();
        // The scan goes from the largest rank down, so the first value under its line is the
        // largest qualifying p(k). Example with alpha 0.05 and m = 4: p = {0.01, 0.02, 0.03, 0.2}
        // gives 0.03, since 0.03 <= 0.0375.
        for (int rank = m - 1; rank >= 0; rank--)
        {
            if (ordered[rank] <= alpha * (rank + 1.0) / m)
            {
                return ordered[rank];
            }
        }

        return double.NaN;
    }

    /// <summary>
    /// Result of a least-squares fit of a set of columns, without intercept.
    /// </summary>
    private readonly struct JointFit
    {
        public JointFit(double[] beta, double[] xtxInverseDiagonal, double rss)
        {
            Beta = beta;
            XtxInverseDiagonal = xtxInverseDiagonal;
            Rss = rss;
        }

        /// <summary>Coefficient per listed column.</summary>
        public double[] Beta { get; }

        /// <summary>The diagonal of the inverse of <c>X'X</c>.</summary>
        public double[] XtxInverseDiagonal { get; }

        /// <summary>Residual sum of squares.</summary>
        public double Rss { get; }
    }

    private static JointFit? TryFit(IReadOnlyList<double[]> columns, IReadOnlyList<int> use, double[] y)
    {
        int n = y.Length;
        int k = use.Count;
        // A fit needs at least one column and no more columns than rows; otherwise there is no
        // unique least-squares solution and the caller skips the candidate.
        if (k == 0 || k > n)
        {
            return null;
        }

        var x = Matrix<double>.Build.Dense(n, k, (r, c) => columns[use[c]][r]);
        var svd = x.Svd();
        // Singular values come sorted in descending order, so S[k-1] is the smallest. A ratio
        // below 1e-8 marks the columns as numerically collinear, and the coefficients and their
        // variances would be unreliable.
        if (svd.S[0] <= 0 || svd.S[k - 1] <= 1e-8 * svd.S[0])
        {
            return null;
        }

        var response = Vector<double>.Build.DenseOfArray(y);
        var beta = svd.Solve(response);
        var residual = response - x * beta;

        // diag((X'X)^-1) = sum over singular directions of V_j^2 / sigma_j^2.
        var vt = svd.VT.Transpose();
        var diagonal = new double[k];
        for (int j = 0; j < k; j++)
        {
            double sum = 0;
            for (int i = 0; i < k; i++)
            {
                double span = svd.S[i];
                // For X = U S V', (X'X)^-1 = V S^-2 V', so each diagonal entry is the row of V
                // weighted by the inverse squared singular values. Example: one column with norm 2
                // has S = 2, V = 1, giving 0.25 = 1/(x'x).
                sum += vt[j, i] * vt[j, i] / (span * span);
            }

            diagonal[j] = sum;
        }

        return new JointFit(beta.ToArray(), diagonal, residual.DotProduct(residual));
    }

    /// <summary>
    /// Residual mean square left in the odd contrast after removing the already
    /// selected main-effect columns, on <paramref name="df"/> degrees of freedom.
    /// </summary>
    private static double OddResidualVariance(IReadOnlyList<double[]> mainColumns, double[] odd, IReadOnlyList<int> active, int df)
    {
        if (df <= 0)
        {
            return double.NaN;
        }

        var residual = (double[])odd.Clone();
        foreach (int c in active)
        {
            var column = mainColumns[c];
            double denom = column.Sum(v => v * v);
            if (denom <= 0)
            {
                continue;
            }

            // Each column is projected onto the original odd part, not onto the running residual.
            // The residual therefore only equals a joint fit when the selected columns are
            // mutually orthogonal.
            double b = column.Select((v, i) => v * odd[i]).Sum() / denom;
            for (int i = 0; i < residual.Length; i++)
            {
                residual[i] -= b * column[i];
            }
        }

        // Dividing by df gives a mean square. It is NaN-guarded above, because df is the pair
        // count minus the number of selected factors.
        return residual.Sum(v => v * v) / df;
    }

    private static double[] Centre(double[] values)
    {
        if (values.Length == 0)
        {
            return values;
        }

        double mean = values.Average();
        return values.Select(v => v - mean).ToArray();
    }

    private static (double SigmaSquared, int Df) HalfSumVariance(double[] even, DsdFoldOverSplit split, IReadOnlyList<double> response)
    {
        var workspace = new List<double>(even);
        // The even part yields one degree of freedom fewer than its length, because its mean is
        // estimated.
        int df = even.Length - 1;
        double ss = 0;
        if (workspace.Count > 1)
        {
            double mean = workspace.Average();
            ss = workspace.Sum(v => (v - mean) * (v - mean));
        }

        if (split.CentreRuns.Count > 1)
        {
            var centres = split.CentreRuns.Select(i => response[i]).ToArray();
            double mean = centres.Average();
            // The centre-run sum of squares is halved, so that it is on the same variance scale as
            // the half-sum terms it is pooled with.
            ss += centres.Sum(v => (v - mean) * (v - mean)) / 2.0;
            df += centres.Length - 1;
        }

        // With no degrees of freedom the estimate is NaN, and main-effect selection then returns
        // an empty set.
        return df <= 0 ? (double.NaN, 0) : (ss / df, df);
    }

    private static DsdStageResult SelectMainEffects(IReadOnlyList<double[]> columns, double[] odd, (double SigmaSquared, int Df) error, double alpha)
    {
        if (error.Df <= 0 || double.IsNaN(error.SigmaSquared))
        {
            return new DsdStageResult([], double.NaN, 0);
        }

        // A zero error estimate cannot support the t test, so every column whose
        // effect is not essentially zero is selected. With a positive error
        // estimate, the columns are screened jointly with Benjamini-Hochberg.
        if (error.SigmaSquared <= 0)
        {
            var oddReplication = new List<int>();
            for (int c = 0; c < columns.Count; c++)
            {
                double[] column = columns[c];
                double ss = column.Sum(v => v * v);
                if (ss <= 0)
                {
                    continue;
                }

                // The cutoff is absolute, so it depends on the scale of the response.
                double effect = column.Select((v, i) => v * odd[i]).Sum() / ss;
                if (Math.Abs(effect) > 1e-9)
                {
                    oddReplication.Add(c);
                }
            }

            // The reported variance is exactly 0. With this value the second stage is not told to
            // use residual sums of squares; it uses its own odd-residual estimate.
            return new DsdStageResult(oddReplication, 0, error.Df);
        }

        var statistics = new List<(int Column, double P)>();
        for (int c = 0; c < columns.Count; c++)
        {
            double[] column = columns[c];
            double ss = column.Sum(v => v * v);
            if (ss <= 0)
            {
                continue;
            }

            double beta = column.Select((v, i) => v * odd[i]).Sum() / ss;
            double se = Math.Sqrt(error.SigmaSquared / ss);
            if (se <= 0)
            {
                continue;
            }

            double t = Math.Abs(beta / se);
            statistics.Add((c, 2 * (1 - StudentT.CDF(0, 1, error.Df, t))));
        }

        double cutoff = BenjaminiHochbergCutoff(statistics.Select(v => v.P).ToList(), alpha);
        var selected = double.IsNaN(cutoff)
            ? []
            : statistics.Where(v => v.P <= cutoff).Select(v => v.Column).ToList();
        return new DsdStageResult(selected, error.SigmaSquared, error.Df);
    }
}
