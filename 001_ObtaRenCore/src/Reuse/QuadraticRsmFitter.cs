using Dortetro.Analysis.Regression;

namespace ObtaRen.Core.Reuse;

/// <summary>
/// Fits a full second-order model (intercept, linear, two-way
/// interactions, pure quadratics) in any number of coded factors, solved by ordinary least squares
/// with Dortetro's <see cref="OrdinaryLeastSquares"/>.
/// </summary>
/// <remarks>
/// General over factor count. The residual standard error needs more runs than model terms;
/// otherwise it is reported as NaN.
/// </remarks>
public static class QuadraticRsmFitter
{
    /// <summary>Fits the full quadratic model to the supplied factor values and responses.</summary>
    public static RsmFitResult Fit(IReadOnlyList<string> factorNames, double[][] factorValues, double[] response)
    {
        ArgumentNullException.ThrowIfNull(factorNames);
        ArgumentNullException.ThrowIfNull(factorValues);
        ArgumentNullException.ThrowIfNull(response);

        var factorCount = factorNames.Count;
        if (factorCount == 0)
        {
            throw new ArgumentException("At least one factor is required.", nameof(factorNames));
        }

        var runCount = factorValues.Length;
        if (runCount != response.Length)
        {
            throw new ArgumentException($"Row count mismatch: {runCount} factor rows vs {response.Length} response values.");
        }

        // Labels and expansion come from the same call, so coefficient i+1 always lines up with
        // label i.
        var (termLabels, expand) = BuildQuadraticExpansion(factorNames);

        var expanded = new double[runCount][];
        for (var row = 0; row < runCount; row++)
        {
            // Checked per row because a jagged array can hold rows of differing lengths; a short
            // row would otherwise fail inside the expansion with an index error.
            if (factorValues[row].Length != factorCount)
            {
                throw new ArgumentException($"Row {row} has {factorValues[row].Length} factor values, expected {factorCount}.");
            }

            expanded[row] = expand(factorValues[row]);
        }

        // Ordinary least squares with an explicit intercept.
        var regression = new OrdinaryLeastSquares { UseIntercept = true }.Learn(expanded, response);

        // Coefficients are ordered intercept first, then the weights in expansion order, matching
        // termNames built below.
        var coefficients = new List<double> { regression.Intercept };
        coefficients.AddRange(regression.Weights);

        var fitted = regression.Transform(expanded);
        var rSquared = regression.CoefficientOfDetermination(expanded, response, adjust: false);
        var adjustedRSquared = regression.CoefficientOfDetermination(expanded, response, adjust: true);

        var residualSumOfSquares = 0d;
        for (var row = 0; row < runCount; row++)
        {
            var residual = response[row] - fitted[row];
            residualSumOfSquares += residual * residual;
        }

        // Full quadratic in k factors has k + k(k-1)/2 + k weights; with 3 factors that is 3 + 3 +
        // 3 = 9 weights plus the intercept, so 10 runs leave 0 degrees of freedom and the standard
        // error is NaN.
        var parameterCount = regression.Weights.Length; // excludes the intercept
        var degreesOfFreedom = runCount - parameterCount - 1;
        // Zero or negative degrees of freedom means the fit can pass through every point, so no
        // residual variance estimate exists.
        var residualStandardError = degreesOfFreedom > 0
            ? Math.Sqrt(residualSumOfSquares / degreesOfFreedom)
            : double.NaN;

        var termNames = new List<string> { "Intercept" };
        termNames.AddRange(termLabels);

        return new RsmFitResult(
            termNames,
            coefficients,
            rSquared,
            adjustedRSquared,
            residualStandardError,
            fitted);
    }

    /// <summary>
    /// The names and column order of the full quadratic model
    /// <see cref="Fit"/> builds — linear terms, two-way interactions, then
    /// pure quadratics — for a set of factors, without running a fit.
    /// </summary>
    public static IReadOnlyList<string> EngineTermStrings(IReadOnlyList<string> factorNames)
    {
        ArgumentNullException.ThrowIfNull(factorNames);
        return BuildQuadraticExpansion(factorNames).Labels;
    }

    /// <summary>
    /// Builds the quadratic expansion (linear, two-way
    /// interactions, pure quadratics) for a given factor count, returning
    /// both the term labels and the function that maps one factor row to
    /// its expanded-feature vector. Single source of truth for both
    /// <see cref="Fit"/> and <see cref="EngineTermStrings"/>, so the
    /// reported ordering can't drift from what's actually fitted.
    /// </summary>
    private static (IReadOnlyList<string> Labels, Func<double[], double[]> Expand) BuildQuadraticExpansion(
        IReadOnlyList<string> factorNames)
    {
        var factorCount = factorNames.Count;

        var labels = new List<string>();
        for (var factor = 0; factor < factorCount; factor++)
        {
            labels.Add(factorNames[factor]);
        }

        // Pairs are stored once here so Expand emits interaction columns in exactly the order
        // their labels were added.
        var interactionPairs = new List<(int A, int B)>();
        for (var left = 0; left < factorCount; left++)
        {
            for (var right = left + 1; right < factorCount; right++)
            {
                interactionPairs.Add((left, right));
                // Only left < right pairs, so each interaction appears once; 4 factors give 6
                // pairs.
                labels.Add(factorNames[left] + "·" + factorNames[right]);
            }
        }

        for (var factor = 0; factor < factorCount; factor++)
        {
            // Pure quadratics reuse the interaction separator, so factor A's square is labelled
            // "A·A".
            labels.Add(factorNames[factor] + "·" + factorNames[factor]);
        }

        double[] Expand(double[] row)
        {
            // Feature count equals label count, so the three loops below must fill exactly that
            // many slots in label order.
            var features = new double[labels.Count];
            var index = 0;
            for (var factor = 0; factor < factorCount; factor++)
            {
                features[index++] = row[factor];
            }

            foreach (var (left, right) in interactionPairs)
            {
                features[index++] = row[left] * row[right];
            }

            for (var factor = 0; factor < factorCount; factor++)
            {
                features[index++] = row[factor] * row[factor];
            }

            return features;
        }

        return (labels, Expand);
    }
}
