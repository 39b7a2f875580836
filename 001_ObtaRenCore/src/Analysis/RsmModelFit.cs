/*
 * Holds a fitted response-surface regression: the coefficient vector, the inverse of X'X, the mean
 * squared error and residual degrees of freedom, plus summary statistics handed in at
 * construction. A coded design point is expanded by the encoder into a model row, then dotted with
 * the coefficients to predict. The same row feeds the quadratic form behind the confidence and
 * prediction bands. Term effects walk the encoder's term blocks, pairing each block's effect size
 * with a joint F-test over that block's coefficients. The coefficient array and the inverse matrix
 * are indexed by the same column positions as the encoder's rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MathNet.Numerics.Distributions;
using MathNet.Numerics.LinearAlgebra;

namespace ObtaRen.Core.Analysis;

public sealed class RsmModelFit
{
    private readonly ModelMatrixEncoder _encoder;
    private readonly double[] _beta;
    private readonly Matrix<double> _xtxInv;
    private readonly double _mse;
    private readonly int _dfResidual;
    private readonly double _tCritical;

    internal RsmModelFit(
        ModelMatrixEncoder encoder,
        double[] beta,
        Matrix<double> xtxInv,
        double mse,
        int dfResidual,
        double alpha,
        IReadOnlyList<RsmCoefficient> coefficients,
        RsmAnova anova,
        double rSquared,
        double adjRSquared,
        double predictedRSquared,
        double rootMse,
        double aic,
        double bic,
        double aicc,
        RsmDiagnostics diagnostics,
        double conditionNumber,
        bool ridgeApplied,
        double ridgeLambda)
    {
        _encoder = encoder;
        _beta = beta;
        _xtxInv = xtxInv;
        _mse = mse;
        _dfResidual = dfResidual;
        // The critical t value is computed once here. With zero residual degrees of freedom it
        // stays NaN, which makes PredictWithIntervals return only the point fit, with NaN for
        // every band.
        _tCritical = dfResidual > 0 ? Dortetro.Analysis.Regression.CoefficientInferenceHelper.ComputeTCritical(alpha, dfResidual) : double.NaN;
        Coefficients = coefficients;
        Anova = anova;
        RSquared = rSquared;
        AdjustedRSquared = adjRSquared;
        PredictedRSquared = predictedRSquared;
        RootMeanSquareError = rootMse;
        Aic = aic;
        Bic = bic;
        Aicc = aicc;
        Diagnostics = diagnostics;
        Alpha = alpha;
        ConditionNumber = conditionNumber;
        RidgeApplied = ridgeApplied;
        RidgeLambda = ridgeLambda;
    }

    public IReadOnlyList<RsmCoefficient> Coefficients { get; }

    public RsmAnova Anova { get; }

    public double RSquared { get; }

    public double AdjustedRSquared { get; }

    public double PredictedRSquared { get; }

    public double RootMeanSquareError { get; }

    public double Aic { get; }

    public double Bic { get; }

    public double Aicc { get; }

    public RsmDiagnostics Diagnostics { get; }

    public double Alpha { get; }

    /// <summary>The encoder used to expand design points into design-matrix rows.</summary>
    public ModelMatrixEncoder Encoder => _encoder;

    /// <summary>Condition number of the design matrix.</summary>
    public double ConditionNumber { get; }

    /// <summary>True when a ridge penalty was applied.</summary>
    public bool RidgeApplied { get; }

    /// <summary>The ridge penalty λ that was applied.</summary>
    public double RidgeLambda { get; }

    public double Predict(IReadOnlyList<double> codedPoint)
    {
        // The expanded row must be no longer than the coefficient array, since each row entry is
        // paired with the coefficient at the same index.
        var row = _encoder.Expand(codedPoint);
        double sum = 0;
        for (var index = 0; index < row.Length; index++)
        {
            sum += row[index] * _beta[index];
        }

        return sum;
    }

    /// <summary>Prediction plus confidence and prediction intervals. <c>x'XtXInv·x</c> is computed once and shared by both bands.</summary>
    public RsmPrediction PredictWithIntervals(IReadOnlyList<double> codedPoint)
    {
        var row = _encoder.Expand(codedPoint);
        double fit = 0;
        for (int j = 0; j < row.Length; j++)
        {
            fit += row[j] * _beta[j];
        }

        int size = row.Length;
        // h is rowᵀ·(X'X)⁻¹·row. For example, with only an intercept column and an inverse of
        // [0.25], the row [1] gives h = 0.25.
        double h = 0;
        for (int i = 0; i < size; i++)
        {
            double rowProd = 0;
            for (int j = 0; j < size; j++)
            {
                rowProd += _xtxInv[i, j] * row[j];
            }

            h += row[i] * rowProd;
        }

        if (double.IsNaN(_tCritical))
        {
            return new RsmPrediction(fit, double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, double.NaN);
        }

        // Max(0, …) keeps rounding from producing the square root of a negative number. The
        // prediction band adds 1 to h for the variance of a new observation. For example, MSE 4
        // and h 0.25 give meanSe 1 and predSe √5 ≈ 2.236.
        var meanSe = Math.Sqrt(Math.Max(0, _mse * h));
        var predSe = Math.Sqrt(Math.Max(0, _mse * (1 + h)));

        return new RsmPrediction(
            fit,
            fit - (_tCritical * meanSe),
            fit + (_tCritical * meanSe),
            fit - (_tCritical * predSe),
            fit + (_tCritical * predSe),
            meanSe,
            predSe);
    }

    /// <summary>Per-term effect size with a joint F-test, one entry per term block.</summary>
    public IReadOnlyList<RsmTermEffect> TermEffects(IReadOnlyList<string> factorNames)
    {
        ArgumentNullException.ThrowIfNull(factorNames);
        var blocks = _encoder.TermBlocks;
        var effects = new List<RsmTermEffect>(blocks.Count);
        for (int t = 0; t < blocks.Count; t++)
        {
            var block = blocks[t];
            // The term index t selects the effect size. The block's first column and width select
            // which coefficients enter the joint test.
            var effect = _encoder.TermEffectSize(t, _beta);
            var (f, p) = JointTest(block.FirstColumn, block.Width);
            effects.Add(new RsmTermEffect(block.Term.Label(factorNames), block.Term, block.Width, effect, f, p));
        }

        return effects;
    }

    // Joint F-test for a multi-coefficient term: F = βᵀ(XtXInv_block)⁻¹β / (k·MSE) ~ F(k, dfResidual).
    private (double F, double PValue) JointTest(int first, int width)
    {
        // A NaN pair is returned when there are no residual degrees of freedom, the MSE is not
        // positive, or the block has no columns.
        if (_dfResidual < 1 || _mse <= 0 || width < 1)
        {
            return (double.NaN, double.NaN);
        }

        // Copies the block's coefficients and the matching square sub-block of (X'X)⁻¹. Solving
        // against that sub-block yields βᵀ(sub-block)⁻¹β without forming the inverse.
        var cov = Matrix<double>.Build.Dense(width, width);
        var blockBeta = Vector<double>.Build.Dense(width);
        for (int i = 0; i < width; i++)
        {
            blockBeta[i] = _beta[first + i];
            for (int j = 0; j < width; j++)
            {
                cov[i, j] = _xtxInv[first + i, first + j];
            }
        }

        double quad;
        try
        {
            quad = blockBeta.DotProduct(cov.Solve(blockBeta));
        }
        catch (Exception)
        {
            return (double.NaN, double.NaN);
        }

        // A quadratic form that is NaN, infinite or negative cannot give a valid F statistic, so
        // it is rejected.
        if (double.IsNaN(quad) || double.IsInfinity(quad) || quad < 0)
        {
            return (double.NaN, double.NaN);
        }

        // For example, width 2, MSE 3 and quad 12 give F = 2. The p-value is the upper tail of
        // F(width, dfResidual), clamped into [0, 1].
        var f = quad / (width * _mse);
        var p = 1 - new FisherSnedecor(width, _dfResidual).CumulativeDistribution(f);
        return (f, Math.Clamp(p, 0, 1));
    }
}
