namespace Dortetro.Output.Blocks;

/// <summary>
/// Visual heading; influences the report navigation tree but carries no numbers.
/// 
/// Level conventions:- Level 1: Document title only ("Data", "Results", "Session History")- Level 2: Major section within a sub-document ("Data in Columns", "Item Analysis", "Report Output")- Level 3: Subsection of a Level 2 section ("Summary table", "Item statistics", etc.)- Level 4: Sub-subsection (rarely used)
///
/// Level 1 is reserved for document-level pseudo-items shown in the
/// navigation root (only "# Data" and "# Results" at v1).  Module
/// section headers start at Level 2.
/// </summary>
public sealed class SectionHeaderBlock : OutputBlock
{
    public override BlockKind Kind => BlockKind.SectionHeader;
    /// <summary>
    /// Defaults to 1, which is reserved for document-level headings. Module headers must set 2 or
    /// deeper explicitly.
    /// </summary>
    public int Level { get; set; } = 1;
    /// <summary>
    /// Empty rather than null when unset.
    /// </summary>
    public string Text { get; set; } = string.Empty;
}
