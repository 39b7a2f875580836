namespace Dortetro.Output.Blocks;

/// <summary>
/// Inline-text run classification. <see cref="Ref"/> is an INLINE-TEXT concept (a
/// parenthesised reference like <c>"(Evidence 5.1)"</c>), unrelated to
/// the table block's per-row "Variables" header.
/// </summary>
public enum InlineRunKind { Text, Bold, Italic, PValue, Ref, Hyperlink }
