using ObtaRen.Core.Analysis;
using ObtaRen.Core.Design;
using ObtaRen.Core.Models;
using MathNet.Numerics.LinearAlgebra;
using Dortetro.Analysis;

namespace ObtaRen.Core.Evaluation;

/// <summary>
/// Two further design-evaluation statistics of Dialog 2 beyond the classic
/// heat map and the fraction-of-design-space curve (both in
/// <see cref="DesignEvaluation"/>):
/// <list type="bullet">
/// <item><b>Power per effect</b> (Dialog 2 field 9): the non-central power
/// of the F-test of each model coefficient, at a nominal signal-to-noise
/// ratio.</item>
/// <item><b>Prediction variance profiles</b> (field 10): the scaled
/// prediction variance along each factor axis, obtained from the inverse
/// of the information matrix <c>X′X</c>.</item>
/// </list>
/// Both follow <see cref="DesignEvaluation"/>'s model: every factor is modelled
/// on the coded scale [-1, +1].
/// </summary>
public static class DesignEvaluationExtras
{
    /// <summary>
    /// The non-central power of the F-test for each coefficient — field 9.
    /// The non-centrality of coefficient <c>j</c> is
    /// <c>λ_j = SNR² / ((X′X)⁻¹)ⱼⱼ</c> and the power is
    /// <c>1 − F₁,f,λ_j(F₁,f,α)</c> with <c>f = M − p</c>;
    /// <paramref name="signalToNoise"/> is the nominal SNR <c>σ_B / σ</c>.
    /// The intercept is skipped. A saturated design (<c>f ≤ 0</c>) or a
    /// singular information matrix yields <c>NaN</c> powers and a <c>NaN</c>
    /// <see cref="EffectPower.InformationPerRun"/>.</summary>
    public static IReadOnlyList<EffectPower> PerEffectPower(
        DesignMatrix design,
        ModelSpec model,
        double signalToNoise = 2,
        double alpha = 0.05)
    {
        ArgumentNullException.ThrowIfNull(design);
        ArgumentNullException.ThrowIfNull(model);
        ModelMatrixEncoder encoder = new(model, design.Factors);

        var runs = design.RunCount;
        var parameters = encoder.ParameterCount;
        var terms = encoder.Labels(FactorNames(design));
        var result = new List<EffectPower>();
        var ff = runs - parameters;

        // A singular information matrix and a saturated design both leave no usable error degrees
        // of freedom, so every non-intercept term still gets a row (NaN power and NaN
        // information), keeping the output aligned with the term labels.
        if (!TryInverse(design, encoder, out var mInv) || ff <= 0)
        {
            for (var p = 0; p < terms.Count; p++)
            {
                if (IsIntercept(encoder, p))
                {
                    continue;
                }

                result.Add(new EffectPower(terms[p], double.NaN, double.NaN));
            }

            return result;
        }

        var snr2 = signalToNoise * signalToNoise;
        for (var j = 0; j < parameters; j++)
        {
            if (IsIntercept(encoder, j))
            {
                continue;
            }

            var mjj = mInv[j, j];
            // A non-positive diagonal element can only come from numerical breakdown; it is mapped
            // to zero non-centrality, so the power falls back to alpha. Example: SNR 2 and mjj
            // 0.125 give λ = 4 / 0.125 = 32.
            var lambda = mjj > 0 ? snr2 / mjj : 0;
            var power = StatisticalUtils.FTestPower(1, ff, lambda, alpha);
            // The stored value is the diagonal element itself, (X′X)⁻¹ⱼⱼ, not its reciprocal.
            result.Add(new EffectPower(terms[j], power, mjj));
        }

        return result;
    }

    /// <summary>
    /// The scaled prediction variance profiles — field 10: the prediction
    /// variance along each factor axis, with the other factors held at the
    /// centre. For a point <c>x</c> it is <c>s²(x) = N · f(x)′ (X′X)⁻¹ f(x)</c>
    /// with <c>N</c> the run count. <paramref name="gridPoints"/> is the
    /// resolution of each profile (at least 2). Empty when the information
    /// matrix is singular.</summary>
    public static IReadOnlyList<PredictionVarianceProfile> PredictionVarianceProfiles(
        DesignMatrix design,
        ModelSpec model,
        int gridPoints = 25)
    {
        ArgumentNullException.ThrowIfNull(design);
        ArgumentNullException.ThrowIfNull(model);
        ModelMatrixEncoder encoder = new(model, design.Factors);

        var result = new List<PredictionVarianceProfile>();
        var k = design.FactorCount;
        var n = design.RunCount;
        var p = encoder.ParameterCount;
        // At least two grid points are needed so that grid - 1 is never zero in the axis step
        // below.
        var grid = Math.Max(2, gridPoints);
        if (!TryInverse(design, encoder, out var mInv))
        {
            return result;
        }

        for (var dim = 0; dim < k; dim++)
        {
            var axis = new double[grid];
            var values = new double[grid];
            // The coded vector is reused across grid points; every factor other than dim stays at
            // 0, the centre of the coded range.
            var coded = new double[k];
            for (var i = 0; i < grid; i++)
            {
                // The grid spans -1 to +1 evenly. Example: grid 5 gives -1, -0.5, 0, 0.5, 1.
                var x = -1 + (2.0 * i / (grid - 1));
                axis[i] = x;
                coded[dim] = x;
                var row = encoder.Expand(coded);
                var quad = 0.0;
                // This computes the quadratic form row′ · mInv · row without allocating a vector
                // per point.
                for (var a = 0; a < p; a++)
                {
                    var accum = 0.0;
                    for (var b = 0; b < p; b++)
                    {
                        accum += mInv[a, b] * row[b];
                    }

                    quad += row[a] * accum;
                }

                // Multiplying by the run count scales the variance so that designs with different
                // sizes can be compared per run.
                values[i] = (n * quad);
                // The factor is reset to the centre before the next grid point and the next axis,
                // so later profiles see only their own axis moved.
                coded[dim] = 0;
            }

            result.Add(new PredictionVarianceProfile(
                design.Factors[dim].Name,
                axis,
                values));
        }

        return result;
    }

    /// <summary>
    /// The information matrix <c>X′X</c>, inverted, over the design's coded
    /// factors. Returns <see langword="false"/> on a singular <c>X′X</c>.
    /// </summary>
    internal static bool TryInverse(DesignMatrix design, ModelMatrixEncoder encoder, out Matrix<double> mInv)
    {
        var runs = design.RunCount;
        var parameters = encoder.ParameterCount;
        var x = Matrix<double>.Build.Dense(runs, parameters);
        var codedRow = new double[design.FactorCount];
        for (var i = 0; i < runs; i++)
        {
            for (var f = 0; f < design.FactorCount; f++)
            {
                codedRow[f] = design.Coded[i, f];
            }

            var expanded = encoder.Expand(codedRow);
            for (var c = 0; c < parameters; c++)
            {
                x[i, c] = expanded[c];
            }
        }

        try
        {
            // A positive-definite X′X is required for the Cholesky factorisation; a rank-deficient
            // design makes it throw, which is reported as singular.
            var xtx = x.TransposeThisAndMultiply(x);
            mInv = xtx.Cholesky().Solve(Matrix<double>.Build.DenseIdentity(parameters));
            return true;
        }
        catch (Exception)
        {
            // On failure a zero matrix is returned so the out parameter is always assigned;
            // callers must check the return value and not use it.
            mInv = Matrix<double>.Build.Dense(parameters, parameters);
            return false;
        }
    }

    private static string[] FactorNames(DesignMatrix design)
    {
        var names = new string[design.FactorCount];
        for (var f = 0; f < design.FactorCount; f++)
        {
            names[f] = design.Factors[f].Name;
        }

        return names;
    }

    /// <summary>
    /// The intercept is taken to be column 0 whenever the model has one.
    /// </summary>
    private static bool IsIntercept(ModelMatrixEncoder encoder, int columnIndex)
        => encoder.Model.HasIntercept && columnIndex == 0;

    internal static bool TryInverse(DesignMatrix design, ModelSpec model, out Matrix<double> mInv)
        => TryInverse(design, new ModelMatrixEncoder(model, design.Factors), out mInv);

    internal static IReadOnlyList<string> TermLabels(DesignMatrix design, ModelSpec model)
        => new ModelMatrixEncoder(model, design.Factors).Labels(FactorNames(design));

    internal static bool IsIntercept(ModelSpec model, int columnIndex)
        => model.HasIntercept && columnIndex == 0;
}
