using System.Collections.Generic;

namespace Dortetro.Analysis.ClusterValidation;

/// <summary>Bundled output from a single cluster-validation computation.</summary>
public sealed class ClusterValidationResult
{
    /// <summary>Confusion matrix; rows = clusters, columns = truth labels.</summary>
    public int[,] ConfusionMatrix { get; init; } = new int[0, 0];

    /// <summary>Per-row cluster label, in the same order as <see cref="ConfusionMatrix"/> rows.</summary>
    public IReadOnlyList<string> RowLabels { get; init; } = System.Array.Empty<string>();

    /// <summary>Per-column truth label, in the same order as <see cref="ConfusionMatrix"/> columns.</summary>
    public IReadOnlyList<string> ColumnLabels { get; init; } = System.Array.Empty<string>();

    public double AdjustedRandIndex { get; init; }
    public double NormalizedMutualInformation { get; init; }
    public double Purity { get; init; }

    /// <summary>Accuracy via Hungarian-optimal cluster→truth permutation.</summary>
    public double Accuracy { get; init; }

    /// <summary><c>OptimalPermutation[clusterIdx] = truthIdx</c>; −1 if cluster is unused.</summary>
    public IReadOnlyList<int> OptimalPermutation { get; init; } = System.Array.Empty<int>();
}
