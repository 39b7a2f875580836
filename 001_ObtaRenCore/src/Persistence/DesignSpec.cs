/*
 * Immutable persistence records describe a design project: excluded runs or single run-response
 * cells with a reason and UTC time, simulator factor and response specs, and project metadata.
 */
namespace ObtaRen.Core.Persistence;

public sealed record RunExclusionSpec(int RunIndex, string Reason, DateTime ExcludedUtc);
/// <summary>
/// A cell exclusion is keyed by run index plus response name.
/// </summary>
public sealed record CellExclusionSpec(int RunIndex, string ResponseName, string Reason, DateTime ExcludedUtc);

/// <summary>Simulator-Faktorspec: die Faktoren, über die gerechnet wird.</summary>
public sealed record SimulatorFactorSpec(
    string Name, double Nominal, double Spread,
    string Distribution,
    string? GridLevels);

/// <summary>Simulator-Antwortspec: die Resultate, die die Anwendung ausgibt.</summary>
public sealed record SimulatorResponseSpec(string Name, double ResidualSd);

/// <summary>
/// IntegrityHash may be omitted and then stays null.
/// </summary>
public sealed record ProjectMeta(
    DateTime CreatedUtc,
    DateTime LastModifiedUtc,
    string CreatedByUser,
    string LastModifiedByUser,
    string AppVersion,
    int SchemaVersion,
    Guid ProjectId,
    string? IntegrityHash = null);
