namespace ObtaRen.Core.Validation;

/// <summary>Aggregated result of a complete OQ self-test run — the basis for the
/// self-test certificate (software identity, environment, per-test reference standard,
/// tolerance, result).</summary>
public sealed class OqRunReport
{
    /// <summary>Application version that ran the checks.</summary>
    public required string AppVersion { get; init; }

    /// <summary>Time of the run.</summary>
    public required DateTimeOffset Timestamp { get; init; }

    /// <summary>Machine the run was executed on.</summary>
    public required string Hostname { get; init; }

    /// <summary>User that executed the run.</summary>
    public required string UserName { get; init; }

    /// <summary>Per-check results in execution order.</summary>
    public required IReadOnlyList<OqCheckResult> Results { get; init; }

    /// <summary>Total number of executed checks.</summary>
    public int TotalCount => Results.Count;

    /// <summary>Number of passed checks.</summary>
    public int PassedCount => Results.Count(r => r.Passed);

    /// <summary>Number of failed checks (deviations).</summary>
    public int FailedCount => Results.Count(r => !r.Passed);

    /// <summary>True only when there is at least one check and none failed.</summary>
    public bool Passed => FailedCount == 0 && TotalCount > 0;
}
