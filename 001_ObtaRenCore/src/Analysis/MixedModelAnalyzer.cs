using MathNet.Numerics.Distributions;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Factorization;
using Dortetro.Analysis.LinearMixedModel;
using Dortetro.Analysis.Regression;
using ObtaRen.Core.Design;
using ObtaRen.Core.Models;

namespace ObtaRen.Core.Analysis;

/// <summary>
/// Fits a linear mixed model by REML and tests the fixed effects with the
/// Kenward–Roger adjusted F-test — the pair that is the standard approach in
/// SAS PROC MIXED: REML avoids the downward bias of
/// maximum likelihood in small samples with several nuisance factors, and
/// Kenward–Roger keeps those small-sample degrees of freedom without assuming
/// the variance components are known.
/// </summary>
/// <remarks>
/// The starting estimates come from Dortetro's <see cref="LmmSolver"/>; they
/// are then refined by Fisher scoring on the same REML objective, and the
/// Kenward–Roger quantities are evaluated at the refined variance components.
/// </remarks>
public static class MixedModelAnalyzer
{
    /// <summary>
    /// Fits the mixed model for the given design and model specification.
    /// </summary>
    /// <param name="design">The design matrix the runs came from.</param>
    /// <param name="response">The response column, one value per run.</param>
    /// <param name="model">The fixed-effects model specification.</param>
    /// <param name="randomEffects">
    /// The random factors — typically the blocks of a split-plot or strip-block
    /// design (Yates 1937; Box, Hunter &amp; Hunter 2005). One random intercept
    /// is fitted per effect, on top of the residual variance.
    /// </param>
    /// <param name="alpha">1 − confidence level for the intervals.</param>
    public static MixedModelFit FitReml(
        DesignMatrix design,
        IReadOnlyList<double> response,
        ModelSpec model,
        IReadOnlyList<RandomEffectSpec> randomEffects,
        double alpha = 0.05)
    {
        ArgumentNullException.ThrowIfNull(design);
        ArgumentNullException.ThrowIfNull(model);
        // Copies the rectangular coded matrix into jagged rows so both overloads share the same
        // fitting path.
        var coded = new double[design.RunCount][];
        for (int i = 0; i < design.RunCount; i++)
        {
            coded[i] = new double[design.FactorCount];
            for (int j = 0; j < design.FactorCount; j++) coded[i][j] = design.Coded[i, j];
        }
        // Factor names are passed in the design's column order, which the labels and term tests
        // rely on.
        return FitReml(coded, response, new ModelMatrixEncoder(model, design.Factors),
            design.Factors.Select(f => f.Name).ToArray(), randomEffects, alpha);
    }

    /// <summary>
    /// Fits the mixed model for caller-assembled coded runs and a shared model
    /// encoder — the mixed-model branch of <c>DoEStudy.Analyse</c>, which owns
    /// the encoder so the fixed-effects rows, Type III tests and the random-
    /// effect tables use the same coordinate system.
    /// </summary>
    public static MixedModelFit FitReml(
        IReadOnlyList<double[]> codedRows,
        IReadOnlyList<double> response,
        ModelMatrixEncoder encoder,
        IReadOnlyList<string> factorNames,
        IReadOnlyList<RandomEffectSpec> randomEffects,
        double alpha = 0.05)
    {
        ArgumentNullException.ThrowIfNull(codedRows);
        ArgumentNullException.ThrowIfNull(response);
        ArgumentNullException.ThrowIfNull(encoder);
        ArgumentNullException.ThrowIfNull(factorNames);
        ArgumentNullException.ThrowIfNull(randomEffects);
        int n = codedRows.Count;
        if (response.Count != n)
            throw new ArgumentException($"Response length {response.Count} != {n} runs.", nameof(response));
        if (randomEffects.Count == 0)
            throw new ArgumentException("A mixed model needs at least one random effect.", nameof(randomEffects));
        int p = encoder.ParameterCount;
        // REML needs n − p > 0 for the restricted likelihood and the residual degrees of freedom.
        if (n <= p) throw new ArgumentException($"Need more runs ({n}) than parameters ({p}) to fit the model.");

        var x = Matrix<double>.Build.Dense(n, p);
        var y = Vector<double>.Build.Dense(n);
        for (int i = 0; i < n; i++)
        {
            var row = encoder.Expand(codedRows[i]);
            for (int j = 0; j < p; j++) x[i, j] = row[j];
            y[i] = response[i];
        }

        // One indicator matrix per random effect, in spec order; this order fixes the order of θ,
        // the derivatives and the BLUP list.
        var z = randomEffects.Select(e => Indicator(e, n)).ToList();

        LmmSolverResult solved;
        try
        {
            solved = LmmSolver.FitREML(x, z, y, 100, 1e-6);
        }
        catch (Exception e) when (e is NullReferenceException or ArgumentNullException)
        {
            throw Singular(e);
        }

        // A null or non-finite solver result is treated the same way as a thrown singular failure.
        if (solved.Beta == null || solved.BetaCov == null || solved.Beta.Any(v => !double.IsFinite(v)))
            throw Singular(null);

        // The derivatives of V with respect to each variance component: ZᵢZᵢ'
        // for each random effect, I for the residual (Pinheiro & Bates 2000;
        // Demidenko 2013, ch. 4).
        var derivatives = z
            .Select(zi => zi.TransposeAndMultiply(zi))
            .Append(Matrix<double>.Build.DenseIdentity(n))
            .ToList();

        // Refine the solver's variance components by Fisher scoring.
        var theta = Refine([.. solved.VarianceComponents, solved.ResidualVariance], x, y, derivatives);
        // Everything below is re-evaluated at the refined θ, not at the solver's estimates, so β̂
        // and Φ match the reported components.
        var (v, vInv, phi, p2v, beta) = Evaluate(theta, x, y, derivatives);

        // The inverse of the observed REML information of θ̂ supplies the
        // weights for the Kenward–Roger adjustment.
        var information = InformationInverse(p2v, derivatives, vInv.Multiply(y - x.Multiply(beta)));

        // Kenward–Roger adjusted covariance of β̂, the Satterthwaite
        // denominator degrees of freedom and the associated test statistics
        // (Kenward & Roger 1997; Halekoh & Højsgaard 2014).
        var vInvX = vInv.Multiply(x);
        // M_i = X'V⁻¹ (∂V/∂θᵢ) V⁻¹X, shared by the covariance adjustment and every
        // degrees-of-freedom calculation.
        var mi = derivatives.Select(d => vInvX.TransposeThisAndMultiply(d).Multiply(vInvX)).ToList();
        var adjusted = KenwardRoger(phi, vInv, vInvX, mi, derivatives, information);

        var factorLabels = encoder.Labels(factorNames);

        // Per-coefficient inference: a two-sided t on the adjusted standard
        // error with Kenward–Roger degrees of freedom.
        var fixedDf = new double[p];
        var coefficients = new List<RsmCoefficient>(p);
        for (int i = 0; i < p; i++)
        {
            // A unit contrast picks out coefficient i alone, so its df is the single-row case q =
            // 1.
            var contrast = Matrix<double>.Build.Dense(1, p);
            contrast[0, i] = 1;
            fixedDf[i] = KenwardRogerDf(contrast, phi, mi, information, n, p);

            double se = Math.Sqrt(Math.Max(0, adjusted[i, i]));
            double t = se > 0 ? beta[i] / se : double.NaN;
            // The df is floored at 1 so the t distribution stays defined when the Kenward–Roger df
            // falls below 1.
            var dist = new StudentT(0, 1, Math.Max(1, fixedDf[i]));
            double tP = double.IsNaN(t) ? double.NaN : 2 * (1 - dist.CumulativeDistribution(Math.Abs(t)));
            double tc = dist.InverseCumulativeDistribution(1 - alpha / 2);
            coefficients.Add(new RsmCoefficient(factorLabels[i], beta[i], se, t, tP,
                beta[i] - tc * se, beta[i] + tc * se));
        }

        // Type III tests of the fixed effects.
        var effects = new List<MixedEffectTest>();
        foreach (var block in encoder.TermBlocks)
        {
            int width = block.Width;
            var contrast = Matrix<double>.Build.Dense(width, p);
            // A term's columns are contiguous from FirstColumn, so the identity rows select
            // exactly that term.
            for (int r = 0; r < width; r++) contrast[r, block.FirstColumn + r] = 1;

            var (f, ddf) = JointTest(contrast, beta, adjusted, phi, mi, information, n, p);
            // A p-value is given only for a finite F with at least one denominator df; otherwise
            // it is NaN.
            double fP = double.IsFinite(f) && ddf >= 1
                ? 1 - new FisherSnedecor(width, Math.Max(1, ddf)).CumulativeDistribution(f)
                : double.NaN;
            effects.Add(new MixedEffectTest(block.Term.Label(factorNames), width, ddf, f, fP));
        }

        // Variance components with Wald intervals, and a chi-square interval
        // for the residual.
        double residualDf = EffectiveDf(theta[^1], Math.Sqrt(Math.Max(0, information[information.RowCount - 1, information.ColumnCount - 1])));
        // The total is the sum of all components including the residual, and each component's
        // percentage is taken of it.
        double totalEstimate = theta.Sum();
        var components = new List<VarianceComponentEstimate>(theta.Length + 1);
        for (int i = 0; i < theta.Length; i++)
        {
            // θ holds the random effects in spec order with the residual last, so any index past
            // the random effects is the residual.
            string source = i < randomEffects.Count ? randomEffects[i].Name : "Residual";
            double se = Math.Sqrt(Math.Max(0, information[i, i]));
            bool residual = i == theta.Length - 1;
            var (lower, upper) = residual ? ChiSquareInterval(theta[i], residualDf, alpha) : WaldInterval(theta[i], se, alpha);
            // No z test for the residual; its interval comes from the chi-square instead.
            double zTest = residual || se <= 0 ? double.NaN : 2 * (1 - Normal.CDF(0, 1, Math.Abs(theta[i] / se)));
            components.Add(new VarianceComponentEstimate(source, theta[i], se, lower, upper, zTest,
                totalEstimate > 0 ? 100.0 * theta[i] / totalEstimate : double.NaN));
        }

        // The total variance, the sum of the components; its effective
        // degrees of freedom give it a chi-square interval.
        double totalSe = Math.Sqrt(Math.Max(0, information.RowSums().Sum()));
        double totalDf = EffectiveDf(totalEstimate, totalSe);
        var (totalLower, totalUpper) = ChiSquareInterval(totalEstimate, totalDf, alpha);
        components.Add(new VarianceComponentEstimate("Total", totalEstimate, totalSe, totalLower, totalUpper, double.NaN, 100.0));

        var (reml, ml) = LogLikelihoods(v, x, vInv, y, beta, n, p);

        var fit = Wrap(encoder, beta, adjusted, coefficients, x, y, vInv, ml, theta, residualDf, alpha, n, p);
        var yHat = x.Multiply(beta);
        var conditional = vInv.Multiply(y - yHat);
        var blups = new List<double[]>(randomEffects.Count);
        for (int i = 0; i < randomEffects.Count; i++)
            blups.Add(z[i].TransposeThisAndMultiply(conditional).Multiply(theta[i]).ToArray());

        return new MixedModelFit(fit, components, theta[^1], totalEstimate, effects, fixedDf,
            solved.Converged, solved.Iterations, reml, blups);
    }

    private static InvalidOperationException Singular(Exception? inner) => new(
        "The mixed model is singular: the fixed-effect matrix X'V⁻¹X cannot be inverted. " +
        "Remove aliased terms or add groups.", inner);

    private static Matrix<double> Indicator(RandomEffectSpec effect, int n)
    {
        if (effect.GroupIds.Count != n)
            throw new ArgumentException(
                $"Random effect '{effect.Name}' needs one group id per run.", nameof(effect));
        var levels = new Dictionary<int, int>();
        foreach (int id in effect.GroupIds)
            if (!levels.ContainsKey(id)) levels[id] = levels.Count;
        var z = Matrix<double>.Build.Dense(n, levels.Count);
        for (int i = 0; i < n; i++) z[i, levels[effect.GroupIds[i]]] = 1;
        return z;
    }

    /// <summary>
    /// V, its inverse, <c>(X'V⁻¹X)⁻¹</c>, <c>P = V⁻¹ − V⁻¹X(X'V⁻¹X)⁻¹X'V⁻¹</c>
    /// and the GLS estimate for one value of θ.
    /// </summary>
    private static (Matrix<double> v, Matrix<double> vInv, Matrix<double> phi, Matrix<double> p, Vector<double> beta) Evaluate(
        double[] theta, Matrix<double> x, Vector<double> y, IReadOnlyList<Matrix<double>> derivatives)
    {
        var v = Build(derivatives, theta);
        var vInv = v.Inverse();
        // Holds X'V⁻¹ (p×n), so multiplying by X gives X'V⁻¹X and by y gives X'V⁻¹y.
        var vInvX = x.TransposeThisAndMultiply(vInv);
        var phi = vInvX.Multiply(x).Inverse();
        var reduce = vInv.Multiply(x);
        var p = vInv - reduce.Multiply(phi).Multiply(reduce.Transpose());
        return (v, vInv, phi, p, phi.Multiply(vInvX.Multiply(y)));
    }

    /// <summary>
    /// Iterates Fisher scoring on the REML objective and returns θ, or the
    /// starting point unchanged if any evaluation fails.
    /// </summary>
    private static double[] Refine(double[] start, Matrix<double> x, Vector<double> y, IReadOnlyList<Matrix<double>> derivatives)
    {
        // Work on a copy so every failure path can return the untouched starting values.
        var theta = (double[])start.Clone();
        try
        {
            for (int iterations = 0; iterations < 50; iterations++)
            {
                var (_, vInv, phi, p, beta) = Evaluate(theta, x, y, derivatives);
                var residual = y - x.Multiply(beta);
                var pResidual = vInv.Multiply(residual);
                // Here n is the number of variance components (random effects plus residual), not
                // the run count.
                int n = derivatives.Count;
                var score = Vector<double>.Build.Dense(n);
                var pq = derivatives.Select(d => p.Multiply(d)).ToList();
                for (int i = 0; i < n; i++)
                {
                    double quadratic = pResidual.DotProduct(derivatives[i].Multiply(pResidual));
                    score[i] = 0.5 * (quadratic - pq[i].Trace());
                }
                var averageInformation = Matrix<double>.Build.Dense(n, n);
                for (int i = 0; i < n; i++)
                {
                    for (int j = i; j < n; j++)
                    {
                        double expected = 0.5 * pq[i].Multiply(pq[j]).Trace();
                        averageInformation[i, j] = expected;
                        averageInformation[j, i] = expected;
                    }
                }
                var step = averageInformation.Inverse().Multiply(score);
                // A singular average information gives non-finite steps; the solver's estimates
                // are kept rather than a partial update.
                if (!step.All(double.IsFinite)) return start;
                double movement = 0;
                for (int i = 0; i < n; i++)
                {
                    // Scoring steps can go negative; clamping at zero keeps each variance
                    // component admissible, so a boundary estimate stays exactly 0.
                    double updated = Math.Max(0, theta[i] + step[i]);
                    // Relative change uses a 1e-12 floor on the divisor so a component sitting at
                    // zero does not divide by zero; a step of 0.01 from 0 counts as 1e10.
                    movement = Math.Max(movement, Math.Abs(updated - theta[i]) / Math.Max(1e-12, Math.Abs(theta[i])));
                    theta[i] = updated;
                }
                if (theta.Any(t => !double.IsFinite(t))) return start;
                if (movement < 1e-12) break;
            }
            return theta;
        }
        catch (Exception)
        {
            return start;
        }
    }

    private static Matrix<double> Build(IReadOnlyList<Matrix<double>> derivatives, double[] theta)
    {
        // V = Σθᵢ ∂V/∂θᵢ; the identity in the last slot makes θ's last element the residual
        // variance.
        var v = derivatives[0].Multiply(theta[0]);
        for (int i = 1; i < derivatives.Count; i++)
            v += derivatives[i].Multiply(theta[i]);
        return v;
    }

    /// <summary>
    /// The inverse of the observed REML information matrix of the variance
    /// components, or a zero matrix when it cannot be inverted or the inverse
    /// is not finite.
    /// </summary>
    private static Matrix<double> InformationInverse(
        Matrix<double> p,
        IReadOnlyList<Matrix<double>> derivatives,
        Vector<double> vInvResidual)
    {
        int n = derivatives.Count;
        var pq = derivatives.Select(d => p.Multiply(d)).ToList();
        var information = Matrix<double>.Build.Dense(n, n);
        for (int i = 0; i < n; i++)
        {
            for (int j = i; j < n; j++)
            {
                double expected = 0.5 * pq[i].Multiply(pq[j]).Trace();
                double observed = vInvResidual.DotProduct(derivatives[i].Multiply(p).Multiply(derivatives[j].Multiply(vInvResidual)));
                // Observed information is the quadratic term minus the expected trace term; with
                // an exact fit these need not agree, which is why this differs from the scoring
                // matrix.
                information[i, j] = observed - expected;
                information[j, i] = information[i, j];
            }
        }
        try
        {
            var inverse = information.Inverse();
            // A zero matrix makes every weight zero, so KenwardRoger returns Φ unchanged and
            // KenwardRogerDf falls back to n − p, and the component standard errors become 0 with
            // NaN intervals.
            return inverse.Enumerate().All(double.IsFinite) ? inverse : Matrix<double>.Build.Dense(n, n);
        }
        catch (Exception)
        {
            return Matrix<double>.Build.Dense(n, n);
        }
    }

    /// <summary>
    /// The Kenward–Roger small-sample adjustment of the covariance of β̂
    /// (Kenward &amp; Roger 1997): Φ_A = Φ + 2ΦΛΦ with
    /// Λ = Σ W_ij (Q_ij − M_i Φ M_j), W the inverse information,
    /// M_i = X'V⁻¹ (∂V/∂θ_i) V⁻¹ X and
    /// Q_ij = X'V⁻¹ (∂V/∂θ_i) V⁻¹ (∂V/∂θ_j) V⁻¹ X. Falls back to Φ when the
    /// result is not finite or has a non-positive diagonal.
    /// </summary>
    private static Matrix<double> KenwardRoger(
        Matrix<double> phi,
        Matrix<double> vInv,
        Matrix<double> vInvX,
        IReadOnlyList<Matrix<double>> mi,
        IReadOnlyList<Matrix<double>> derivatives,
        Matrix<double> thetaCov)
    {
        try
        {
            int n = derivatives.Count;
            var vDerivative = derivatives.Select(d => vInvX.TransposeThisAndMultiply(d)).ToList();

            var lambda = Matrix<double>.Build.Dense(phi.RowCount, phi.ColumnCount);
            for (int i = 0; i < n; i++)
            {
                for (int j = 0; j < n; j++)
                {
                    double weight = thetaCov[i, j];
                    // Zero weights add nothing to Λ; skipping them also avoids the costly n×n
                    // products when the information inverse fell back to zero.
                    if (weight == 0) continue;
                    var w = vDerivative[i].Multiply(vInv).Multiply(derivatives[j]).Multiply(vInvX);
                    lambda += (w - mi[i].Multiply(phi).Multiply(mi[j])).Multiply(weight);
                }
            }
            var adjusted = phi + phi.Multiply(lambda).Multiply(phi).Multiply(2.0);
            // Any non-finite entry or non-positive variance on the diagonal means the adjustment
            // is unusable, so the unadjusted Φ is reported instead.
            return adjusted.Enumerate().All(double.IsFinite) && Enumerable.Range(0, phi.RowCount).All(index => adjusted[index, index] > 0)
                ? adjusted
                : phi;
        }
        catch (Exception)
        {
            return phi;
        }
    }

    private static double KenwardRogerDf(Matrix<double> l, Matrix<double> phi,
        IReadOnlyList<Matrix<double>> mi, Matrix<double> thetaCov, int n, int p)
    {
        int q = l.RowCount;
        double residualDf = Math.Max(1, n - p);
        try
        {
            // Θ = L'(LΦL')⁻¹L (Kenward & Roger 1997).
            var phiA = l.Multiply(phi).TransposeAndMultiply(l);
            var adjustment = l.TransposeThisAndMultiply(phiA.Inverse()).Multiply(l);

            // Satterthwaite denominator degrees of freedom (Halekoh &
            // Højsgaard 2014, eqs. 9–12).
            var pq = mi.Select(m => adjustment.Multiply(phi).Multiply(m).Multiply(phi)).ToList();
            var derivatives = pq.Select(t => t.Trace()).ToArray();
            double expectation = 0, variance = 0;
            for (int i = 0; i < pq.Count; i++)
            {
                for (int j = 0; j < pq.Count; j++)
                {
                    double weight = thetaCov[i, j];
                    if (weight == 0) continue;
                    expectation += weight * derivatives[i] * derivatives[j];
                    variance += weight * pq[i].Multiply(pq[j]).Trace();
                }
            }

            // The negated test also catches NaN; without variance the moment matching below would
            // divide by zero.
            if (!(variance > 0)) return residualDf;

            // ρ, the moments and the scale g follow the Kenward–Roger moment matching; q is the
            // number of rows in the contrast, 1 for a single coefficient.
            double rho = (expectation + 6 * variance) / (2 * q);
            double a = ((q + 1) * expectation - (q + 4) * variance) / ((q + 2) * variance);
            double denominator = 3 * q + 2 * (1 - a);
            double firstMoment = a / denominator;
            double secondMoment = (q - a) / denominator;
            double thirdMoment = (q + 2 - a) / denominator;
            double shrinkage = 1 / (1 - variance / q);
            double g = 2.0 / q * (1 + firstMoment * rho) / ((1 - secondMoment * rho) * (1 - secondMoment * rho) * (1 - thirdMoment * rho))
                / (2 * shrinkage * shrinkage);
            // Denominator df from matching the F moments; a non-finite or non-positive result
            // falls back to n − p, floored at 1.
            double ddf = 4 + (q + 2) / (q * g - 1);
            return double.IsFinite(ddf) && ddf > 0 ? Math.Max(1, ddf) : residualDf;
        }
        catch (Exception)
        {
            return residualDf;
        }
    }

    /// <summary>
    /// Kenward–Roger small-sample Wald test of several contrasts at once:
    /// F = (1/r) β'L'(LΦ_AL')⁻¹Lβ against an F on the Kenward–Roger
    /// denominator degrees of freedom — the joint test PROC MIXED prints for a
    /// whole effect (Kenward &amp; Roger 1997).
    /// </summary>
    private static (double F, double DenominatorDf) JointTest(
        Matrix<double> l, Vector<double> beta, Matrix<double> betaCov,
        Matrix<double> phi, IReadOnlyList<Matrix<double>> mi, Matrix<double> thetaCov, int n, int p)
    {
        try
        {
            var difference = l.Multiply(beta);
            var quadratic = l.Multiply(betaCov).TransposeAndMultiply(l);
            // F is the Wald quadratic form divided by the contrast rank r, so a three-column term
            // block gives F on 3 numerator df.
            double f = difference.ToRowMatrix().Multiply(quadratic.Inverse()).Multiply(difference.ToColumnMatrix())[0, 0] / l.RowCount;
            return (f, KenwardRogerDf(l, phi, mi, thetaCov, n, p));
        }
        catch (Exception)
        {
            return (double.NaN, double.NaN);
        }
    }

    /// <summary>
    /// Effective degrees of freedom of a variance-component estimate, by
    /// matching its variance: df = 2·est²/Var(est). NaN when the estimate or
    /// its standard error is not positive.
    /// </summary>
    private static double EffectiveDf(double estimate, double standardError)
    {
        if (!(standardError > 0) || !(estimate > 0)) return double.NaN;
        // With an estimate of 4 and a standard error of 2, df = 2·16/4 = 8.
        return 2 * estimate * estimate / (standardError * standardError);
    }

    /// <summary>
    /// The restricted and the unrestricted log-likelihoods at the REML
    /// estimates of the variance components. The REML value carries the
    /// −(n−p)/2·log(2π) normalising constant, the unrestricted one −n/2·log(2π).
    /// </summary>
    private static (double reml, double ml) LogLikelihoods(
        Matrix<double> v, Matrix<double> x, Matrix<double> vInv, Vector<double> y, Vector<double> beta, int n, int p)
    {
        var residual = y - x.Multiply(beta);
        double quadratic = residual.DotProduct(vInv.Multiply(residual));
        double logDet = LogDeterminant(v);
        double logDetXvx = LogDeterminant(x.TransposeThisAndMultiply(vInv).Multiply(x));
        double reml = -0.5 * ((n - p) * Math.Log(2 * Math.PI) + logDet + logDetXvx + quadratic);
        double ml = -0.5 * (n * Math.Log(2 * Math.PI) + logDet + quadratic);
        return (reml, ml);
    }

    private static double LogDeterminant(Matrix<double> m)
    {
        try
        {
            var chol = m.Cholesky();
            double sum = 0;
            for (int i = 0; i < m.RowCount; i++) sum += Math.Log(chol.Factor[i, i]);
            return 2 * sum;
        }
        catch (Exception)
        {
            // Fallback when the matrix is not positive definite; the absolute value keeps the
            // logarithm defined for a negative determinant.
            return Math.Log(Math.Abs(m.Determinant()));
        }
    }

    private static (double lower, double upper) WaldInterval(double estimate, double se, double alpha)
    {
        if (!(se > 0)) return (double.NaN, double.NaN);
        double z = Normal.InvCDF(0, 1, 1 - alpha / 2);
        return (estimate - z * se, estimate + z * se);
    }

    private static (double lower, double upper) ChiSquareInterval(double estimate, double df, double alpha)
    {
        if (!(df > 0) || !(estimate > 0)) return (double.NaN, double.NaN);
        var chi = new ChiSquared(df);
        // The upper quantile gives the lower limit and the lower quantile the upper one:
        // df·est/χ²₀.₉₇₅ ≤ σ² ≤ df·est/χ²₀.₀₂₅.
        return (df * estimate / chi.InverseCumulativeDistribution(1 - alpha / 2),
                df * estimate / chi.InverseCumulativeDistribution(alpha / 2));
    }

    private static RsmModelFit Wrap(ModelMatrixEncoder encoder, Vector<double> beta, Matrix<double> betaCov,
        IReadOnlyList<RsmCoefficient> coefficients, Matrix<double> x, Vector<double> y, Matrix<double> vInv,
        double mlLogLikelihood, double[] theta, double residualDf, double alpha, int n, int p)
    {
        // The residuals are the conditional ones, σ²V⁻¹(y − Xβ̂), so the fitted
        // values include the predicted random effects.
        double residualVariance = theta[^1];
        double yhatVariance = theta.Sum();
        // Scaling V⁻¹(y − Xβ̂) by the residual variance gives y minus the fitted values that
        // include the BLUPs.
        var residual = vInv.Multiply(y - x.Multiply(beta)).Multiply(residualVariance);
        var fitted = y - residual;

        // Pseudo-R²s from the residual and total sums of squares.
        double meanY = y.Sum() / n;
        double ssResid = residual.DotProduct(residual);
        double ssTotal = y.Sum(v => (v - meanY) * (v - meanY));
        double r2 = ssTotal > 0 ? 1 - ssResid / ssTotal : 0;
        double r2Adj = ssTotal > 0 && n - p > 0 ? 1 - (ssResid / (n - p)) / (ssTotal / (n - 1)) : 0;

        // Leverage, studentised residuals, Cook's D and DFFITS share their
        // formulas with the OLS path (Cook 1977; Belsley, Kuh &amp; Welsch
        // 1980, §2; Montgomery, Peck &amp; Vining 2012, §6).
        var xtxInverse = OlsDiagnosticsGuard.TryCholeskyInverse(x.TransposeThisAndMultiply(x), p);
        // The diagnostics scale uses the residual variance, floored at 1e-300
        // so the helpers never divide by zero.
        double mse = Math.Max(residualVariance, 1e-300);
        double[] leverage;
        double[] studentized;
        double[] cooks;
        double[] dffits;
        if (xtxInverse != null)
        {
            leverage = RegressionDiagnosticsHelper.ComputeLeverage(x, xtxInverse, n);
            studentized = RegressionDiagnosticsHelper.ComputeStandardizedResiduals(residual.ToArray(), leverage, mse, n);
            cooks = RegressionDiagnosticsHelper.ComputeCooksDistance(residual.ToArray(), leverage, mse, p, n);
            dffits = RegressionDiagnosticsHelper.ComputeDFFITS(studentized, leverage, n);
        }
        else
        {
            leverage = OlsDiagnosticsGuard.NaNs(n);
            studentized = OlsDiagnosticsGuard.NaNs(n);
            cooks = OlsDiagnosticsGuard.NaNs(n);
            dffits = OlsDiagnosticsGuard.NaNs(n);
        }
        var diagnostics = new RsmDiagnostics(fitted.ToArray(), residual.ToArray(), leverage, studentized, cooks, dffits);

        int k = p + theta.Length;
        // k counts the fixed coefficients and the variance components together, so two random
        // effects plus the residual add 3 to p.
        double aic = -2 * mlLogLikelihood + 2 * k;
        double bic = -2 * mlLogLikelihood + Math.Log(n) * k;
        double aicc = n - k - 1 > 0 ? aic + 2.0 * k * (k + 1) / (n - k - 1) : double.NaN;

        // Rounds the effective residual df away from zero, 7.5 becoming 8, and uses n − p when it
        // is not finite; never below 1.
        int errorDf = (int)Math.Max(1, Math.Round(double.IsFinite(residualDf) ? residualDf : n - p, MidpointRounding.AwayFromZero));
        // The model df leaves out the intercept column when the model has one.
        var anova = new RsmAnova(ssTotal - ssResid, Math.Max(0, p - (encoder.Model.HasIntercept ? 1 : 0)), ssResid, errorDf, ssTotal, n - 1, double.NaN, double.NaN);

        // The fit itself keeps the total variance, as the split-plot fits do, so a new run's
        // prediction band still includes the random effects.
        double totalVariance = Math.Max(yhatVariance, 1e-300);
        return new RsmModelFit(
            encoder, beta.ToArray(), betaCov.Divide(totalVariance), totalVariance, errorDf, alpha, coefficients, anova,
            r2, r2Adj, double.NaN, Math.Sqrt(residualVariance), aic, bic, aicc, diagnostics,
            double.NaN, false, 0);
    }
}
