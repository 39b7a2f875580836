namespace Dortetro.Output.Blocks;

/// <summary>
/// Language tag for a <see cref="CodeBlock"/>. Drives the language badge and,
/// in v0.5+, syntax highlighting. Plain = no badge / no highlighting (the
/// default for legacy CodeBlocks emitted as un-labelled fences).
/// </summary>
public enum CodeLanguage { Plain, R, Python, Sas, Matlab, Stata }
