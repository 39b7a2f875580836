using Dortetro.Analysis.Enums;

namespace Dortetro.Main.Interfaces;

/// <summary>
/// The output of an analysis: which analysis produced it and the warnings raised while checking
/// its input.
/// </summary>
public interface IAnalysisResult
{
    AllAnalysisTypes AnalysisType { get; }
    List<string> ValidationWarnings { get; }
}
