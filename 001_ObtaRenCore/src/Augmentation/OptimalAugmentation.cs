/*
 * Defines the settings and result records for augmenting a design by optimal search, and scores a
 * design under a model for comparison. DesignInformation.Evaluate expands each coded run through a
 * ModelMatrixEncoder into a row of X. It then takes the log-determinant of XᵀX from a Cholesky
 * factorization and turns it into D-efficiency. The result record keeps these scores for the
 * design before and after augmentation.
 */
using ObtaRen.Core.Analysis;
using ObtaRen.Core.Design;
using ObtaRen.Core.Models;
using ObtaRen.Core.Optimal;
using MathNet.Numerics.LinearAlgebra;

namespace ObtaRen.Core.Augmentation;

public sealed record OptimalAugmentationOptions
{
    public int AdditionalRuns { get; init; } = 4;
    /// <summary>
    /// No initializer, so this is the default value of its type unless set.
    /// </summary>
    public OptimalityCriterion Criterion { get; init; }
    public OptimalDesignOptions Search { get; init; } = new();
}

public sealed record OptimalAugmentationResult(
    AugmentationResult Augmentation,
    OptimalDesignResult Optimal,
    DesignInformation Before,
    DesignInformation After);

/// <summary>D-efficiency and estimable-parameter information of a design under a model.</summary>
public sealed record DesignInformation( int Runs, int Parameters, double LogDeterminant, double DEfficiency )
{
    /// <summary>
    /// False exactly when the log-determinant is NaN or infinite; Evaluate stores -∞ for every
    /// singular or failed case.
    /// </summary>
    public bool IsEstimable => double.IsFinite( LogDeterminant );

    /// <summary>
    /// Evaluates a design's information: the log-determinant of XᵀX under the model, and the
    /// D-efficiency 100·|XᵀX|^(1/p)/n. A singular
    /// information matrix yields log-determinant -∞ and efficiency 0.
    /// </summary>
    public static DesignInformation Evaluate( DesignMatrix design, ModelSpec model )
    {
        ArgumentNullException.ThrowIfNull( design );
        ArgumentNullException.ThrowIfNull( model );

        // Checked before building the encoder, so each coded row matches the factor list the
        // encoder expects.
        if (design.FactorCount != model.FactorCount)
            throw new ArgumentException( "Design and model factor counts differ.", nameof( model ) );

        ModelMatrixEncoder encoder = new(model, design.Factors);
        int parameterCount = encoder.ParameterCount;
        int runCount = design.RunCount;

        Matrix<double> expanded = Matrix<double>.Build.Dense( runCount, parameterCount );
        // One buffer is overwritten for every row instead of allocating per run.
        double[] coded = new double[design.FactorCount];
        for (int row = 0; row < runCount; row++)
        {
            for (int factor = 0; factor < design.FactorCount; factor++)
                coded[factor] = design.Coded[row, factor];

            double[] expandedRow = encoder.Expand( coded );
            for (int parameter = 0; parameter < parameterCount; parameter++)
                expanded[row, parameter] = expandedRow[parameter];
        }

        try
        {
            // Cholesky needs a positive-definite XᵀX, which fails when there are fewer runs than
            // parameters or when columns are collinear.
            double logDeterminant = expanded.TransposeThisAndMultiply( expanded )
                                            .Cholesky()
                                            .DeterminantLn;

            if (!double.IsFinite( logDeterminant ))
                return new DesignInformation( runCount, parameterCount, double.NegativeInfinity, 0.0 );

            // Geometric mean of the information eigenvalues, per run.
            double efficiency = 100.0 * Math.Exp( logDeterminant / parameterCount ) / runCount;
            return new DesignInformation( runCount, parameterCount, logDeterminant, efficiency );
        }
        catch (Exception)
        {
            // Any failure during factorization is reported as a non-estimable design rather than
            // thrown.
            return new DesignInformation( runCount, parameterCount, double.NegativeInfinity, 0.0 );
        }
    }
}
