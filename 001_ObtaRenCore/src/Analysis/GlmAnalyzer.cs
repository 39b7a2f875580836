/*
 * Fits a Poisson model with a log link or a binomial model with a logit link by iteratively
 * reweighted least squares, with the family-specific formulas supplied by GlmFamily. The public
 * overloads turn a design or coded rows into jagged rows plus a ModelMatrixEncoder and pass them
 * to the internal Fit. That Fit validates the data, builds the model matrix and runs Iterate. It
 * then rebuilds the weighted information matrix at the final linear predictor and derives Wald
 * statistics, the deviance table, residuals, leverage and a separation flag. A singular
 * information matrix throws GlmConvergenceException. A deviance that turns non-finite after a
 * finite baseline, or an exhausted iteration budget, returns an unconverged fit that names the
 * failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObtaRen.Core.Design;
using ObtaRen.Core.Models;
using ObtaRen.Core.Responses;
using MathNet.Numerics;
using MathNet.Numerics.Distributions;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Factorization;

namespace ObtaRen.Core.Analysis;

/// <summary>
/// Fits count or binomial responses by iteratively reweighted least squares.
/// </summary>
public static class GlmAnalyzer
{
    /// <summary>IRLS is allowed this many iterations before the loop stops and reports it.</summary>
    public const int MaxIterations = 50;

    /// <summary>
    /// Relative deviance change below which the iteration counts as converged.
    /// </summary>
    public const double DevianceTolerance = 1e-10;

    /// <summary>How many times a divergent step may be halved before the fit stops.</summary>
    public const int MaxStepHalvings = 20;

    /// <summary>
    /// The linear predictor beyond which a binomial fitted probability is within
    /// 3.1 x 10^-7 of 0 or 1. Treated as perfect separation.
    /// </summary>
    private const double SeparationEtaThreshold = 15;

    /// <summary>Fits the count or binomial response over the supplied design.</summary>
    public static GlmFit Fit(
        DesignMatrix design,
        IReadOnlyList<double> response,
        ModelSpec model,
        ResponseDistribution distribution,
        IReadOnlyList<double>? trials = null,
        double alpha = 0.05)
    {
        ArgumentNullException.ThrowIfNull(design);
        ArgumentNullException.ThrowIfNull(response);
        ArgumentNullException.ThrowIfNull(model);

        // Copies the coded design into jagged rows so this overload runs through the same path as
        // the coded-row overloads. Unlike the coded-row overload, it hands the encoder the
        // design's factors rather than null.
        var rows = new double[design.RunCount][];
        for (var i = 0; i < design.RunCount; i++)
        {
            rows[i] = new double[design.FactorCount];
            for (var f = 0; f < design.FactorCount; f++)
            {
                rows[i][f] = design.Coded[i, f];
            }
        }

        var names = new string[design.FactorCount];
        for (var f = 0; f < design.FactorCount; f++)
        {
            names[f] = design.Factors[f].Name;
        }

        return Fit(rows, response, new ModelMatrixEncoder(model, design.Factors), names, distribution, trials, alpha);
    }

    /// <summary>Fits the count or binomial response over coded data without a design object.</summary>
    public static GlmFit Fit(
        IReadOnlyList<double[]> codedRows,
        IReadOnlyList<double> response,
        ModelSpec model,
        IReadOnlyList<string> factorNames,
        ResponseDistribution distribution,
        IReadOnlyList<double>? trials = null,
        double alpha = 0.05)
    {
        return Fit(codedRows, response, new ModelMatrixEncoder(model, null), factorNames, distribution, trials, alpha);
    }

    /// <summary>Fits the count or binomial response over coded data using an exact coefficient layout.</summary>
    public static GlmFit Fit(
        IReadOnlyList<double[]> codedRows,
        IReadOnlyList<double> response,
        ModelMatrixEncoder encoder,
        IReadOnlyList<string> factorNames,
        ResponseDistribution distribution,
        IReadOnlyList<double>? trials = null,
        double alpha = 0.05)
        => Fit(codedRows, response, encoder, factorNames, distribution, trials, alpha, MaxIterations);

    /// <remarks>
    /// <paramref name="maxIterations"/> is the IRLS safeguard, not a statistical choice. It must
    /// be at least 1; the public overloads pass <see cref="MaxIterations"/>.
    /// </remarks>
    internal static GlmFit Fit(
        IReadOnlyList<double[]> codedRows,
        IReadOnlyList<double> response,
        ModelMatrixEncoder encoder,
        IReadOnlyList<string> factorNames,
        ResponseDistribution distribution,
        IReadOnlyList<double>? trials,
        double alpha,
        int maxIterations)
    {
        // At least one pass guarantees that Iterate assigns beta before its final return
        // dereferences it.
        ArgumentOutOfRangeException.ThrowIfLessThan(maxIterations, 1);

        ArgumentNullException.ThrowIfNull(codedRows);
        ArgumentNullException.ThrowIfNull(response);
        ArgumentNullException.ThrowIfNull(encoder);
        ArgumentNullException.ThrowIfNull(factorNames);

        // Runs before the data checks, so a Normal distribution is refused here with
        // ArgumentOutOfRangeException.
        var family = GlmFamily.For(distribution);
        var n = codedRows.Count;
        var p = encoder.ParameterCount;
        if (response.Count != n)
        {
            throw new ArgumentException($"Response length {response.Count} != {n} runs.");
        }

        // Keeps the residual degrees of freedom n - p at 1 or more; for example, 8 runs against 8
        // parameters are refused.
        if (n <= p)
        {
            throw new ArgumentException(
                $"Need more runs ({n}) than parameters ({p}) to fit the model.");
        }

        // With no trials supplied, each run counts as one trial, so sumTrials later equals n and
        // the Poisson null mean becomes the plain sample mean.
        var trialCounts = new double[n];
        for (var i = 0; i < n; i++)
        {
            trialCounts[i] = trials is null ? 1d : trials[i];
            if (distribution == ResponseDistribution.Binomial &&
                (!double.IsFinite(trialCounts[i]) || trialCounts[i] < 1d))
            {
                throw new ArgumentException($"Run {i + 1}: a binomial trial count must be at least 1.");
            }

            // Fractional or out-of-range counts are rejected here, before they can reach the
            // deviance or log-likelihood formulas.
            if (!family.IsValidObservation(response[i], trialCounts[i]))
            {
                throw new ArgumentException(
                    distribution == ResponseDistribution.Binomial
                        ? $"Run {i + 1}: a binomial response must be a whole number of successes in [0, {trialCounts[i]}], not {response[i]}."
                        : $"Run {i + 1}: a Poisson response must be a non-negative whole count, not {response[i]}.");
            }
        }

        // Each expanded row holds p entries in the encoder's coefficient order, which is the same
        // order Labels uses for the coefficient names.
        var x = Matrix<double>.Build.Dense(n, p);
        var y = new double[n];
        for (var i = 0; i < n; i++)
        {
            var expanded = encoder.Expand(codedRows[i]);
            for (var c = 0; c < p; c++)
            {
                x[i, c] = expanded[c];
            }

            y[i] = response[i];
        }

        var (beta, eta, deviance, iterations, converged, failure) = Iterate(
            family,
            x,
            y,
            trialCounts,
            n,
            maxIterations);
        // Recomputes the fitted means and the IRLS working weights (dmu/deta)^2 / V(mu) at the
        // final eta. These weights feed both the information matrix and the leverages.
        var mu = new double[n];
        var inverseWeights = new double[n];
        for (var i = 0; i < n; i++)
        {
            mu[i] = family.InverseLink(eta[i], trialCounts[i]);
            var dMuEta = family.MuEta(eta[i], trialCounts[i]);
            inverseWeights[i] = dMuEta * dMuEta / family.Variance(mu[i], trialCounts[i]);
        }

        // The inverse of X'WX serves as the coefficient covariance with no dispersion scaling; its
        // diagonal gives the standard errors.
        var infoInverse = InvertInformation(x, inverseWeights, n, p, iterations);

        // Two-sided normal critical value; alpha = 0.05 gives about 1.96.
        var zCrit = Normal.InvCDF(0, 1, 1 - alpha / 2);
        var labels = encoder.Labels(factorNames);
        var coefficients = new List<GlmCoefficient>(p);
        for (var c = 0; c < p; c++)
        {
            // The floor at zero absorbs a tiny negative diagonal caused by rounding. A zero
            // standard error leaves z and p as NaN and collapses the interval onto the estimate.
            var se = Math.Sqrt(Math.Max(0d, infoInverse[c, c]));
            var z = se > 0 ? beta[c] / se : double.NaN;
            // Two-sided p-value 2 * Phi(-|z|); for example, z = 1.96 gives about 0.05.
            var pValue = double.IsNaN(z) ? double.NaN : 2 * Normal.CDF(0, 1, -Math.Abs(z));
            coefficients.Add(new GlmCoefficient(
                labels[c], beta[c], se, z, pValue, beta[c] - zCrit * se, beta[c] + zCrit * se));
        }

        // Pooled totals for the intercept-only fit. For a binomial model with 30 successes in 100
        // trials, a run with 10 trials has a null mean of 3.
        double sumY = 0, sumTrials = 0;
        for (var i = 0; i < n; i++) { sumY += y[i]; sumTrials += trialCounts[i]; }

        var nullDeviance = 0d;
        var logLikelihood = 0d;
        var nullLogLikelihood = 0d;
        var pearsonChiSquare = 0d;
        var pearson = new double[n];
        var devianceResiduals = new double[n];
        for (var i = 0; i < n; i++)
        {
            var nullMu = family.NullMean(sumY, sumTrials, trialCounts[i]);
            nullDeviance += family.UnitDeviance(y[i], nullMu, trialCounts[i]);
            nullLogLikelihood += family.LogLikelihood(y[i], nullMu, trialCounts[i]);
            logLikelihood += family.LogLikelihood(y[i], mu[i], trialCounts[i]);
            var residualResponse = y[i] - mu[i];
            pearson[i] = residualResponse / Math.Sqrt(family.Variance(mu[i], trialCounts[i]));
            pearsonChiSquare += pearson[i] * pearson[i];
            devianceResiduals[i] = Math.Sign(residualResponse) * Math.Sqrt(Math.Max(0d, family.UnitDeviance(y[i], mu[i], trialCounts[i])));
        }

        // The null model has n - 1 degrees of freedom, so the improvement has p - 1.
        var residualDf = n - p;
        var overallDf = n - 1;
        var improvementDf = overallDf - residualDf;
        var improvement = nullDeviance - deviance;
        // GammaUpperRegularized(k/2, x/2) is the chi-square upper tail P(X > x) with k degrees of
        // freedom; k = 2 and x = 6 give e^-3, about 0.0498. The result is NaN when p = 1 or when
        // the deviance did not fall.
        var chiSquare = improvementDf > 0 && double.IsFinite(improvement) && improvement >= 0
            ? SpecialFunctions.GammaUpperRegularized(improvementDf / 2d, improvement / 2d)
            : double.NaN;
        var table = new GlmDevianceTable(
            nullDeviance,
            overallDf,
            deviance,
            residualDf,
            improvement,
            improvementDf,
            improvement,
            chiSquare);

        // Leverage is the hat diagonal w_i * x_i' (X'WX)^-1 x_i, built from the quadratic form
        // below.
        var leverage = new double[n];
        var standardized = new double[n];
        var separation = false;
        for (var i = 0; i < n; i++)
        {
            var quadratic = 0d;
            for (var a = 0; a < p; a++)
            {
                var inverseRowProduct = 0d;
                for (var b = 0; b < p; b++)
                {
                    inverseRowProduct += infoInverse[a, b] * x[i, b];
                }

                quadratic += x[i, a] * inverseRowProduct;
            }

            // Clamping to [0, 1] absorbs rounding; the 1e-12 floor on the next line keeps the
            // divisor non-zero when the leverage reaches 1.
            leverage[i] = Math.Clamp(inverseWeights[i] * quadratic, 0, 1);
            var denominator = Math.Sqrt(Math.Max(1e-12, 1 - leverage[i]));
            standardized[i] = devianceResiduals[i] / denominator;
            // An eta below -15 means a fitted mean or probability under about 3.1e-7 for either
            // family. A large positive eta counts as separation only for binomial models, since
            // for Poisson it simply means a large count.
            if (eta[i] < -SeparationEtaThreshold || distribution == ResponseDistribution.Binomial && eta[i] > SeparationEtaThreshold)
            {
                separation = true;
            }
        }

        var diagnostics = new GlmDiagnostics(mu, eta, pearson, devianceResiduals, leverage, standardized);

        // Only the first run's trial count is passed on; n > p guarantees that index 0 exists.
        return new GlmFit(
            distribution, family, encoder, beta, infoInverse, trialCounts[0], alpha, coefficients,
            table, diagnostics, logLikelihood, nullLogLikelihood, pearsonChiSquare, iterations, separation,
            converged,
            failure);
    }

    /// <summary>
    /// Runs the IRLS passes. Each pass solves the weighted least squares equation (X'WX) beta = X'W
    /// z, then halves the step toward the last accepted coefficients while the deviance rises or
    /// goes non-finite. It stops on a small relative change in deviance.
    /// </summary>
    private static IrlsOutcome Iterate(
        GlmFamily family,
        Matrix<double> x,
        double[] y,
        double[] trials,
        int n,
        int maxIterations)
    {
        var eta = new double[n];
        for (var i = 0; i < n; i++)
        {
            // The family's starting mean moves each observation off the boundary. For Poisson it
            // is y + 0.1, so a zero count has a finite log; for binomial, 0 successes in 4 trials
            // gives 0.4.
            eta[i] = family.Link(family.InitialMean(y[i], trials[i]), trials[i]);
        }

        // No coefficient vector exists yet because the starting eta does not come from X * beta;
        // null marks the first pass.
        Vector<double>? beta = null;
        var currentDeviance = Deviance(family, y, trials, eta, n);
        for (var iteration = 1; iteration <= maxIterations; iteration++)
        {
            var weights = Vector<double>.Build.Dense(n);
            var working = Vector<double>.Build.Dense(n);
            for (var i = 0; i < n; i++)
            {
                var mu = family.InverseLink(eta[i], trials[i]);
                var dMuEta = family.MuEta(eta[i], trials[i]);
                weights[i] = dMuEta * dMuEta / family.Variance(mu, trials[i]);
                // The working response z = eta + (y - mu) / (dmu/deta); MuEta is floored at Eps in
                // both families, which keeps this division finite.
                working[i] = eta[i] + (y[i] - mu) / dMuEta;
            }

            var weightedXtranspose = x.Transpose() * Matrix<double>.Build.DenseOfDiagonalVector(weights);
            var previousDeviance = currentDeviance;

            Vector<double> proposed;
            Vector<double> acceptedBeta;
            try
            {
                // Cholesky requires X'WX to be symmetric positive definite. The library's failure
                // is reported as a singular information matrix at this iteration.
                var factorization = (weightedXtranspose * x).Cholesky();
                proposed = factorization.Solve(weightedXtranspose * working);
                if (beta is null)
                {
                    // On the first pass, the starting eta is projected onto the columns of X to
                    // give a fallback coefficient vector. Its deviance, rather than the deviance
                    // of the raw starting eta, becomes the baseline for step halving.
                    acceptedBeta = factorization.Solve(weightedXtranspose * Vector<double>.Build.DenseOfArray(eta));
                    previousDeviance = Deviance(family, y, trials, (x * acceptedBeta).ToArray(), n);
                }
                else
                {
                    acceptedBeta = beta;
                }
            }
            catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
            {
                throw new GlmConvergenceException(
                    GlmConvergenceFailure.SingularInformationMatrix,
                    iteration,
                    "The weighted information matrix X'WX is singular — the model has more terms than the data can identify.");
            }

            var nextEta = (x * proposed).ToArray();
            var nextDeviance = Deviance(family, y, trials, nextEta, n);

            var halvings = 0;
            // Each halving moves the proposal halfway back toward acceptedBeta, so 20 halvings
            // shrink the step to 2^-20 of its size. A finite deviance that is still higher after
            // that is accepted anyway.
            while ((!double.IsFinite(nextDeviance) || nextDeviance > previousDeviance + DevianceTolerance) &&
                   halvings < MaxStepHalvings)
            {
                proposed = (proposed + acceptedBeta) / 2;
                nextEta = (x * proposed).ToArray();
                nextDeviance = Deviance(family, y, trials, nextEta, n);
                halvings++;
            }

            // If no halving recovers a finite deviance, the fit falls back to the last accepted
            // coefficients. On the first pass, eta is recomputed from them so that the reported
            // eta matches beta.
            if (!double.IsFinite(nextDeviance))
            {
                var reportedEta = beta is null ? (x * acceptedBeta).ToArray() : eta;
                // With both the baseline and the step non-finite, there is no usable fit to
                // return, so the failure is thrown.
                if (!double.IsFinite(previousDeviance))
                {
                    throw new GlmConvergenceException(
                        GlmConvergenceFailure.NonFiniteDeviance,
                        iteration,
                        "The deviance went non-finite — the model is too rich for the data (perfect separation or an empty cell).");
                }

                return new IrlsOutcome(
                    acceptedBeta.ToArray(), reportedEta, previousDeviance, iteration, false,
                    GlmConvergenceFailure.NonFiniteDeviance);
            }

            // Compares against the previous accepted deviance. The + 0.1 keeps the ratio defined
            // when the deviance is near zero; for example, 12.5 falling by 1e-10 gives about
            // 8e-12, which counts as converged.
            var converged = Math.Abs(nextDeviance - currentDeviance) / (Math.Abs(nextDeviance) + 0.1) < DevianceTolerance;
            beta = proposed;
            eta = nextEta;
            currentDeviance = nextDeviance;
            if (converged)
            {
                return new IrlsOutcome(proposed.ToArray(), eta, currentDeviance, iteration, true, null);
            }
        }

        // The budget ran out; beta is non-null because every completed pass assigns it and at
        // least one pass runs.
        return new IrlsOutcome(
            beta!.ToArray(), eta, currentDeviance, maxIterations, false, GlmConvergenceFailure.MaxIterationsExceeded);
    }

    /// <summary>
    /// Sums the unit deviances at the means implied by eta; it is called once for every candidate
    /// step, including each halving.
    /// </summary>
    private static double Deviance(GlmFamily family, double[] y, double[] trials, double[] eta, int n)
    {
        var total = 0d;
        for (var i = 0; i < n; i++)
        {
            var mu = family.InverseLink(eta[i], trials[i]);
            total += family.UnitDeviance(y[i], mu, trials[i]);
        }

        return total;
    }

    /// <summary>
    /// Solving against the identity yields the full inverse. The iteration count is carried only so
    /// a singular matrix can be reported with it.
    /// </summary>
    private static Matrix<double> InvertInformation(Matrix<double> x, double[] weights, int n, int p, int iterations)
    {
        var weightVector = Vector<double>.Build.Dense(n);
        for (var i = 0; i < n; i++)
        {
            weightVector[i] = weights[i];
        }

        var information = x.Transpose() * Matrix<double>.Build.DenseOfDiagonalVector(weightVector) * x;
        try
        {
            return information.Cholesky().Solve(Matrix<double>.Build.DenseIdentity(p));
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
        {
            throw new GlmConvergenceException(
                GlmConvergenceFailure.SingularInformationMatrix,
                iterations,
                "The converged information matrix X'WX is singular — standard errors are not identifiable.");
        }
    }

    /// <summary>
    /// Failure is null only when the deviance test passed; it is the result Iterate returns to Fit.
    /// </summary>
    private readonly record struct IrlsOutcome(
        double[] Beta,
        double[] Eta,
        double Deviance,
        int Iterations,
        bool Converged,
        GlmConvergenceFailure? Failure);
}
