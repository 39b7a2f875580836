using System.Collections.Generic;

namespace Dortetro.DataTable.Tidy;

/// <summary>
/// One measured cell of the long/tidy layout: a single response value at a single
/// (factors..., subject) design-point address.
/// </summary>
public sealed class TidyObservation
{
    /// <summary>
    /// Per-observation identity. Immutable after construction.
    /// </summary>
    public long ObservationId { get; init; }

    /// <summary>
    /// Which response this value belongs to. Immutable after construction.
    /// </summary>
    public string ResponseName { get; init; } = string.Empty;

    /// <summary>
    /// Factor name to categorical level. <c>null</c> entry value = factor unset at this
    /// observation.
    /// </summary>
    public IReadOnlyDictionary<string, string?> Factors { get; set; } = EmptyFactors;

    /// <summary>Numeric response value; <c>null</c> for categorical or unfilled responses.</summary>
    public double? NumericValue { get; set; }

    /// <summary>Categorical response value; <c>null</c> otherwise.</summary>
    public string? CategoricalValue { get; set; }

    /// <summary>Multilevel subject identifier; <c>null</c> for non-multilevel data.</summary>
    public string? Subject { get; set; }

    /// <summary>
    /// Replicate number within subject within response; <c>null</c> for non-multilevel data.
    /// </summary>
    public int? Replicate { get; set; }

    /// <summary>
    /// Shared by every observation without factors; it must not be changed.
    /// </summary>
    internal static readonly IReadOnlyDictionary<string, string?> EmptyFactors =
        new Dictionary<string, string?>();
}
