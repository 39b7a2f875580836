/*
 * Holds the result of a generalized linear model fit and turns coded design points into
 * predictions. The constructor stores the coefficient vector and inverse information matrix, and
 * derives the two-sided critical value from alpha, AIC, BIC and McFadden R². Each prediction
 * expands a coded point through the encoder into a model row. It dots that row with the
 * coefficients to get the linear predictor, then maps it to the response scale through the
 * family's inverse link at a trial size. An exception type carries a convergence failure reason
 * and an iteration count alongside its message.
 */
using ObtaRen.Core.Responses;
using MathNet.Numerics.Distributions;
using MathNet.Numerics.LinearAlgebra;

namespace ObtaRen.Core.Analysis;

public sealed class GlmConvergenceException : InvalidOperationException
{
    public GlmConvergenceException(GlmConvergenceFailure reason, int iterations, string message)
        : base(message)
    {
        Reason = reason;
        Iterations = iterations;
    }

    public GlmConvergenceFailure Reason { get; }

    public int Iterations { get; }
}

public sealed class GlmFit
{
    private readonly GlmFamily _family;
    private readonly ModelMatrixEncoder _encoder;
    private readonly double[] _beta;
    private readonly Matrix<double> _informationInverse;
    private readonly double _zCritical;

    internal GlmFit(
        ResponseDistribution distribution,
        GlmFamily family,
        ModelMatrixEncoder encoder,
        double[] beta,
        Matrix<double> informationInverse,
        double referenceTrials,
        double alpha,
        IReadOnlyList<GlmCoefficient> coefficients,
        GlmDevianceTable deviance,
        GlmDiagnostics diagnostics,
        double logLikelihood,
        double nullLogLikelihood,
        double pearsonChiSquare,
        int iterations,
        bool separationSuspected,
        bool converged,
        GlmConvergenceFailure? convergenceFailure)
    {
        _family = family;
        _encoder = encoder;
        _beta = beta;
        _informationInverse = informationInverse;
        // Two-sided critical value: alpha 0.05 gives the standard normal quantile at 0.975, about
        // 1.96. If this comes out NaN, PredictWithIntervals returns NaN bounds instead of
        // intervals.
        _zCritical = Normal.InvCDF(0, 1, 1.0 - alpha / 2.0);

        Distribution = distribution;
        Coefficients = coefficients;
        Deviance = deviance;
        Diagnostics = diagnostics;
        LogLikelihood = logLikelihood;
        NullLogLikelihood = nullLogLikelihood;
        PearsonChiSquare = pearsonChiSquare;
        ReferenceTrials = referenceTrials;
        Alpha = alpha;
        Iterations = iterations;
        SeparationSuspected = separationSuspected;
        Converged = converged;
        ConvergenceFailure = convergenceFailure;

        // p counts the coefficients and n counts the observations, taken from the number of fitted
        // values.
        int p = beta.Length;
        int n = diagnostics.Fitted.Length;
        // Example: a log-likelihood of -50 with 3 coefficients gives an AIC of 100 + 6 = 106. With
        // 100 observations, BIC is 100 + 3·ln 100 ≈ 113.8.
        Aic = -2.0 * logLikelihood + 2.0 * p;
        Bic = -2.0 * logLikelihood + p * Math.Log(n);
        // Defined only when the null log-likelihood is negative, which avoids division by zero.
        // Example: -40 against a null of -50 gives 1 - 0.8 = 0.2.
        McFaddenRSquared = nullLogLikelihood < 0.0 ? 1.0 - logLikelihood / nullLogLikelihood : double.NaN;
    }

    public ResponseDistribution Distribution { get; }

    public string FamilyName => _family.LinkName;

    public IReadOnlyList<GlmCoefficient> Coefficients { get; }

    public GlmDevianceTable Deviance { get; }

    public GlmDiagnostics Diagnostics { get; }

    public double LogLikelihood { get; }

    public double NullLogLikelihood { get; }

    public double McFaddenRSquared { get; }

    public double Aic { get; }

    public double Bic { get; }

    public double PearsonChiSquare { get; }

    /// <summary>
    /// Pearson-χ² estimate of the dispersion parameter φ̂. In R, <c>summary.glm</c> uses this
    /// for non-fixed-variance families (e.g. Gamma, Inverse.Gaussian).
    /// </summary>
    public double Dispersion => Deviance.ResidualDf <= 0 ? double.NaN : PearsonChiSquare / Deviance.ResidualDf;

    public double ReferenceTrials { get; }

    public double Alpha { get; }

    public int Iterations { get; }

    public bool SeparationSuspected { get; }

    public bool Converged { get; }

    public GlmConvergenceFailure? ConvergenceFailure { get; }

    public ModelMatrixEncoder Encoder => _encoder;

    /// <summary>
    /// Linear predictor η = Σ_j β̂_j x_j at the given coded point.
    /// </summary>
    public double PredictLink(IReadOnlyList<double> codedPoint)
    {
        // The expanded row is indexed against _beta, so it must have the same length as the
        // coefficient vector.
        var row = _encoder.Expand(codedPoint);
        double sum = 0.0;
        for (int j = 0; j < row.Length; j++)
        {
            sum += row[j] * _beta[j];
        }

        return sum;
    }

    /// <summary>
    /// Predicted response at the given coded point with the reference trial size.
    /// For binomial GLMs this is the proportion fitted at <see cref="ReferenceTrials"/>.
    /// </summary>
    public double Predict(IReadOnlyList<double> codedPoint)
    {
        // Uses the stored reference trial size, so binomial results are on the scale fitted at
        // ReferenceTrials.
        return _family.InverseLink(PredictLink(codedPoint), ReferenceTrials);
    }

    /// <summary>
    /// Predicted response at the given coded point with the given trial size.
    /// </summary>
    public double PredictAt(IReadOnlyList<double> codedPoint, double trials)
    {
        return _family.InverseLink(PredictLink(codedPoint), trials);
    }

    public GlmPrediction PredictWithIntervals(IReadOnlyList<double> codedPoint)
    {
        var row = _encoder.Expand(codedPoint);
        int p = row.Length;

        double eta = 0.0;
        for (int j = 0; j < p; j++)
        {
            eta += row[j] * _beta[j];
        }

        // Quadratic form xᵀ I⁻¹ x, the variance of the linear predictor at this row.
        double var = 0.0;
        for (int j = 0; j < p; j++)
        {
            double inner = 0.0;
            for (int k = 0; k < p; k++)
            {
                inner += _informationInverse[j, k] * row[k];
            }

            var += row[j] * inner;
        }

        // Clamps tiny negative variances from rounding to zero before taking the square root.
        double se = Math.Sqrt(Math.Max(0.0, var));
        double fitted = _family.InverseLink(eta, ReferenceTrials);
        if (double.IsNaN(_zCritical) || !double.IsFinite(se))
        {
            // Convergence or rank failure is reported upstream by the caller; surface NaN
            // intervals here so downstream code never silently sees zero-width bounds.
            return new GlmPrediction(fitted, double.NaN, double.NaN, double.NaN, double.NaN, eta, se);
        }

        // Wald bounds are built on the link scale and then mapped through the inverse link.
        // Example: eta 0.5, se 0.2 and z 1.96 give link bounds 0.108 and 0.892.
        var linkLower = eta - _zCritical * se;
        var linkUpper = eta + _zCritical * se;

        double confLower = _family.InverseLink(linkLower, ReferenceTrials);
        double confUpper = _family.InverseLink(linkUpper, ReferenceTrials);
        // The lower prediction bound is the family's alpha/2 quantile at the lower confidence
        // mean, and the upper bound is the 1 - alpha/2 quantile at the upper confidence mean. The
        // resulting interval therefore covers both the uncertainty in the mean and the spread of
        // the response.
        double predLower = _family.Quantile(confLower, ReferenceTrials, Alpha / 2.0);
        double predUpper = _family.Quantile(confUpper, ReferenceTrials, 1.0 - Alpha / 2.0);

        return new GlmPrediction(fitted, confLower, confUpper, predLower, predUpper, eta, se);
    }
}
