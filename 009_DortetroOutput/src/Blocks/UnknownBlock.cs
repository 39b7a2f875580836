namespace Dortetro.Output.Blocks;

/// <summary>
/// Fallback for a JSON block whose <c>"kind"</c> is not in the current vocabulary. Preserves the
/// original kind and raw subtree for forward-compat round-trip (real concern: a future-
/// version JSON produced by a newer engine, or a partial write that's repaired later).
/// </summary>
public sealed class UnknownBlock : OutputBlock
{
    public override BlockKind Kind => BlockKind.Unknown;
    public string OriginalKind { get; set; } = string.Empty;
    public string RawJson { get; set; } = string.Empty;

    /// <summary>
    /// A known OriginalKind shows as "? kind", for example "? heatmap". A blank one falls back to
    /// BlockId, then "Unknown".
    /// </summary>
    public override string EffectiveTitle =>
        string.IsNullOrWhiteSpace(OutlineTitle)
            ? (string.IsNullOrWhiteSpace(OriginalKind) ? base.EffectiveTitle : $"? {OriginalKind}")
            : OutlineTitle;
}
