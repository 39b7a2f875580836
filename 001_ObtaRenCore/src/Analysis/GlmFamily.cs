using System;
using MathNet.Numerics;
using MathNet.Numerics.Distributions;
using MathNet.Numerics.RootFinding;
using MathNet.Numerics.Statistics;
using ObtaRen.Core.Responses;

namespace ObtaRen.Core.Analysis;

/// <summary>
/// The part of a generalised linear model family that changes between the two responses this fitter
/// supports, so the IRLS loop and its derived quantities are written once rather than twice.
/// </summary>
internal abstract class GlmFamily
{
    /// <summary>
    /// Guards division and logs against a fitted probability that overflows to 1 or underflows to 0.
    /// </summary>
    protected const double Eps = 1e-10;

    /// <summary>The display name of the family and its link.</summary>
    internal abstract string LinkName { get; }

    /// <summary>Starting mean for one observation before the first IRLS pass.</summary>
    internal abstract double InitialMean(double y, double trials);

    /// <summary>Converts a mean response into the model's linear predictor.</summary>
    internal abstract double Link(double mu, double trials);

    /// <summary>Converts a linear predictor into the model mean response.</summary>
    internal abstract double InverseLink(double eta, double trials);

    /// <summary>Derivative of the mean response with respect to the linear predictor.</summary>
    internal abstract double MuEta(double eta, double trials);

    /// <summary>Variance function evaluated at the supplied mean.</summary>
    internal abstract double Variance(double mu, double trials);

    /// <summary>The family-specific unit deviance for one observation.</summary>
    internal abstract double UnitDeviance(double y, double mu, double trials);

    /// <summary>The fitted log-likelihood for one observation.</summary>
    internal abstract double LogLikelihood(double y, double mu, double trials);

    /// <summary>
    /// Whether <paramref name="y"/> is an observation this family's likelihood can be evaluated at.
    /// The unit deviance and log-likelihood are written for <em>whole</em> counts: a binomial success
    /// count that is a valid real number but not a whole one has no binomial probability at all, and
    /// neither evaluates in place of a fractional <c>y</c> (the binomial deviance comes out negative
    /// and <c>GammaLn</c> of a negative is meaningless). Refused here rather than allowed to corrupt
    /// the fit silently.
    /// </summary>
    internal abstract bool IsValidObservation(double y, double trials);

    /// <summary>The response at the intercept-only fit from the pooled totals.</summary>
    internal abstract double NullMean(double sumY, double sumTrials, double trials);

    /// <summary>
    /// The quantile at <paramref name="probability"/> of this family's fitted distribution at mean
    /// <paramref name="mu"/>.
    /// </summary>
    internal abstract double Quantile(double mu, double trials, double probability);

    /// <summary>
    /// Resolves a <see cref="ResponseDistribution"/> to its family. <see cref="ResponseDistribution.Normal"/>
    /// is not a generalised linear model and is not fitted here.
    /// </summary>
    internal static GlmFamily For(ResponseDistribution distribution) => distribution switch
    {
        ResponseDistribution.Binomial => BinomialFamily.Instance,
        ResponseDistribution.Poisson => PoissonFamily.Instance,
        _ => throw new ArgumentOutOfRangeException(nameof(distribution), distribution,
            "Only Binomial and Poisson are fitted by IRLS."),
    };

    /// <summary>
    /// <c>x * ln(x)</c> with the limit taken at 0. A count of zero and a binomial success count at
    /// its maximum both reach the deviance's <c>y ln(y)</c> term at 0, and IEEE 754 returns NaN for
    /// <c>0 * -infinity</c> rather than the limit of 0.
    /// </summary>
    protected static double XLogX(double x) => x <= 0 ? 0 : x * Math.Log(x);

    /// <summary>
    /// The smallest non-negative <c>k</c> with <c>P(K &lt;= k) &gt;= probability</c>, where
    /// <paramref name="pmf"/> is the family's probability mass.
    /// </summary>
    protected static double DiscreteQuantile(Func<int, double> pmf, double probability, int maxK)
    {
        // Scans upward from 0, so cost grows with k; the caller's maxK caps it.
        var running = 0d;
        for (var k = 0; k <= maxK; k++)
        {
            running += pmf(k);
            if (running >= probability)
            {
                return k;
            }
        }

        // If rounding keeps the running sum below the probability, the cap is returned as the
        // quantile.
        return maxK;
    }

    private sealed class BinomialFamily : GlmFamily
    {
        internal static readonly BinomialFamily Instance = new();

        internal override string LinkName => "Binomial / Logit";

        /// <summary>
        /// Shrinks the observed proportion toward one half: y = 0 of 4 trials gives 0.5 / 5 * 4 =
        /// 0.4, so the logit of the start is finite.
        /// </summary>
        internal override double InitialMean(double y, double trials)
            => (y + 0.5) / (trials + 1) * trials;

        internal override double Link(double mu, double trials)
        {
            // Clamping keeps the logit finite when mu equals 0 or trials.
            var success = Math.Clamp(mu / trials, Eps, 1 - Eps);
            return Math.Log(success / (1 - success));
        }

        internal override double InverseLink(double eta, double trials)
        {
            // The two branches evaluate the logistic without exp overflowing: exp is only ever
            // taken of a non-positive argument.
            var probability = eta >= 0
                ? 1 / (1 + Math.Exp(-eta))
                : Math.Exp(eta) / (1 + Math.Exp(eta));
            // Probabilities are clamped to [1e-10, 1 - 1e-10], so UnitDeviance's logs of mu and
            // trials - mu stay finite.
            return Math.Clamp(probability, Eps, 1 - Eps) * trials;
        }

        internal override double MuEta(double eta, double trials)
        {
            var success = InverseLink(eta, trials) / trials;
            // The floor keeps the working response's division by MuEta finite when the probability
            // is clamped at an extreme.
            return Math.Max(trials * success * (1 - success), Eps);
        }

        internal override double Variance(double mu, double trials)
        {
            var success = Math.Clamp(mu / trials, Eps, 1 - Eps);
            return Math.Max(trials * success * (1 - success), Eps);
        }

        internal override double UnitDeviance(double y, double mu, double trials)
            => 2 * (XLogX(y) - y * Math.Log(mu) + XLogX(trials - y) - (trials - y) * Math.Log(trials - mu));

        internal override double LogLikelihood(double y, double mu, double trials)
        {
            var success = Math.Clamp(mu / trials, Eps, 1 - Eps);
            return SpecialFunctions.GammaLn(trials + 1)
                   - SpecialFunctions.GammaLn(y + 1)
                   - SpecialFunctions.GammaLn(trials - y + 1)
                   + y * Math.Log(success)
                   + (trials - y) * Math.Log(1 - success);
        }

        internal override bool IsValidObservation(double y, double trials)
            => double.IsFinite(y) && y >= 0 && y <= trials && Math.Abs(y - Math.Round(y)) < 1e-9;

        internal override double NullMean(double sumY, double sumTrials, double trials)
            => sumY / sumTrials * trials;

        internal override double Quantile(double mu, double trials, double probability)
        {
            // Trials are treated as whole counts; the quantile runs over 0..trialCount.
            var trialCount = (int)Math.Round(trials);
            var success = Math.Clamp(mu / trials, Eps, 1 - Eps);
            var logSuccess = Math.Log(success);
            var logFailure = Math.Log(1 - success);
            return DiscreteQuantile(
                k => Math.Exp(SpecialFunctions.GammaLn(trialCount + 1) - SpecialFunctions.GammaLn(k + 1)
                              - SpecialFunctions.GammaLn(trialCount - k + 1) + k * logSuccess + (trialCount - k) * logFailure),
                probability,
                trialCount);
        }
    }

    private sealed class PoissonFamily : GlmFamily
    {
        internal static readonly PoissonFamily Instance = new();

        internal override string LinkName => "Poisson / Log";

        /// <summary>
        /// The +0.1 keeps the log of the starting mean finite for zero counts.
        /// </summary>
        internal override double InitialMean(double y, double trials) => y + 0.1;

        internal override double Link(double mu, double trials) => Math.Log(Math.Max(mu, Eps));

        internal override double InverseLink(double eta, double trials)
            => Math.Clamp(Math.Exp(Math.Min(eta, 700)), Eps, double.MaxValue);

        /// <summary>
        /// For the log link dmu/deta equals mu.
        /// </summary>
        internal override double MuEta(double eta, double trials) => InverseLink(eta, trials);

        internal override double Variance(double mu, double trials) => Math.Max(mu, Eps);

        internal override double UnitDeviance(double y, double mu, double trials)
            => 2 * (XLogX(y) - y * Math.Log(mu) - (y - mu));

        internal override double LogLikelihood(double y, double mu, double trials)
            => y * Math.Log(mu) - mu - SpecialFunctions.GammaLn(y + 1);

        internal override bool IsValidObservation(double y, double trials)
            => double.IsFinite(y) && y >= 0 && Math.Abs(y - Math.Round(y)) < 1e-9;

        /// <summary>
        /// Trials is ignored: the Poisson null mean is the plain average count, sumY / n when every
        /// trial count is 1.
        /// </summary>
        internal override double NullMean(double sumY, double sumTrials, double trials) => sumY / sumTrials;

        internal override double Quantile(double mu, double trials, double probability)
        {
            // The log form stays finite where exp alone underflows to zero for small means.
            // The ceiling bounds the search.
            var logMu = Math.Log(Math.Max(mu, Eps));
            // The mean plus ten standard deviations plus 50 covers all the probability mass in
            // practice, kept below int.MaxValue so the loop counter cannot overflow.
            var upperBound = (int)Math.Min(int.MaxValue - 1, Math.Ceiling(mu + 10 * Math.Sqrt(mu) + 50));
            return DiscreteQuantile(
                k => Math.Exp(k * logMu - mu - SpecialFunctions.GammaLn(k + 1)),
                probability,
                upperBound);
        }
    }
}
