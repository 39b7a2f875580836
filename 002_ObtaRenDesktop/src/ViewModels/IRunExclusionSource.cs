namespace ObtaRen.Desktop.ViewModels;

/// <summary>
/// Which runs are left out of the analysis; the report and the residual plots read it.
/// </summary>
public interface IRunExclusionSource
{
    bool HasExcludedRuns { get; }

    bool IsRunExcluded(int runIndex);
}
