namespace Dortetro.Output.Blocks;

/// <summary>
/// How a key-value row should read in the outline / inspector: <see cref="Normal"/> reads
/// as ordinary data (the default), <see cref="Strong"/> as a primary highlighted figure,
/// <see cref="Muted"/> as de-emphasized context. Sibling to the
/// <see cref="Interpretation"/> glyph: both are per-row styling hints, but this one is
/// for color / weight inside the block while the help tag is for the click-to-open
/// interpretation panel.
/// </summary>
public enum KeyValueEmphasis { Normal, Strong, Muted }
