namespace Dortetro.DataTable.Recoding;

/// <summary>
/// Ordered list of <see cref="RecodingRule"/>s making up a single recoding.
/// Rules are applied in sequence — the output of rule N feeds rule N+1.
/// </summary>
public sealed class RecodingPipeline
{
    /// <summary>
    /// Ordered rules. The first rule receives the source column's values
    /// (boxed strings or doubles depending on its kind); the last produces
    /// the recoded series.
    /// </summary>
    public List<RecodingRule> Rules { get; set; } = new();

    /// <summary>
    /// Recoding kind of the final series — the kind the recoded
    /// <see cref="Arrow.ArrowDataTableStore"/> column will carry.
    /// </summary>
    public RecodingKind EffectiveOutputKind(RecodingKind inputKind)
    {
        // The last rule with a non-categorical kind decides the result, and an empty pipeline
        // returns inputKind. For example, a numeric transform followed by a value map on a
        // categorical input gives Numeric.
        var k = inputKind;
        foreach (var r in Rules)
            if (r.OutputKind != RecodingKind.Categorical)
                k = r.OutputKind;
        return k;
    }
}
