using Dortetro.Main.Interfaces;

namespace Dortetro.Analysis.Diagnostics;

/// <summary>
/// A detector that inspects an <see cref="IAnalysisResult"/> for
/// statistical-assumption violations and returns a structured
/// <see cref="AssumptionViolationReport"/>.
/// </summary>
public interface IAssumptionViolationDetector
{
    /// <summary>
    /// Concrete type of the result this detector inspects.
    /// </summary>
    Type ResultType { get; }

    /// <summary>
    /// Inspect <paramref name="result"/> and return a report describing
    /// any assumption violation found.
    /// </summary>
    AssumptionViolationReport Inspect(IAnalysisResult result);
}
