namespace Dortetro.Output.Blocks;

/// <summary>Enum-level lift of the CLI ui's pass/fail color convention: a module's
/// SignificanceOf stamps this once at construction so every renderer reads the same field.</summary>
public enum BlockSignificance { None, Significant, NotSignificant }
