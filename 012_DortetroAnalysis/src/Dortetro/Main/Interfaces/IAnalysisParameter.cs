using Dortetro.Analysis.Enums;

namespace Dortetro.Main.Interfaces;

/// <summary>
/// The input of an analysis: which analysis it is, the table and columns it reads, and how many
/// decimals its output is rounded to.
/// </summary>
public interface IAnalysisParameter
{
    AllAnalysisTypes AnalysisType { get; set; }
    string TableName { get; }
    List<string> ColumnReferences { get; }
    uint RoundTo { get; }
}
