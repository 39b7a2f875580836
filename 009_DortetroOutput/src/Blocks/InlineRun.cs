namespace Dortetro.Output.Blocks;

/// <summary>
/// One marked-up span of a prose body, as produced by
/// <see cref="InlineMarkdown.Parse"/>. It carries the span's text and kind.
/// </summary>
public sealed class InlineRun
{
    /// <summary>
    /// Parse sets only Text and Kind; Target and Href stay null in its output.
    /// </summary>
    public string Text { get; set; } = string.Empty;

    public InlineRunKind Kind { get; set; }

    /// <summary>
    /// Referenced cell for the span; null when it has none.
    /// </summary>
    public Dortetro.Output.References.CellReference? Target { get; set; }

    /// <summary>
    /// Link target for the span; null when it has none.
    /// </summary>
    public string? Href { get; set; }
}
