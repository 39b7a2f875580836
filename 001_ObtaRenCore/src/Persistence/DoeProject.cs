using System.Collections.Generic;
using ObtaRen.Core.Undo;

namespace ObtaRen.Core.Persistence
{
    /// <summary>Serializovatelný stav projektu: faktory, odezvy, nastavení návrhu, simulace,
    /// omezení, potvrzovací běhy, skupiny běhů, vyloučení a historie změn.
    /// </summary>
    public sealed record DoeProject(
        int Version,
        IReadOnlyList<FactorSpec> Factors,
        IReadOnlyList<ResponseSpec> Responses,
        DesignConfig Config,
        double[][] DesignCoded = null,
        IReadOnlyList<string> SimulatedResponseNames = null,
        double?[][] SimulatedValues = null,
        IReadOnlyList<string> Constraints = null,
        IReadOnlyList<string> RunKinds = null,
        string ProjectId = null,
        ProjectHistoryState UndoHistory = null,
        IReadOnlyList<ConfirmationRunSpec> ConfirmationRuns = null,
        IReadOnlyList<SimulatorFactorSpec> SimulatorSettings = null,
        IReadOnlyList<SimulatorResponseSpec> SimulatorResponseSettings = null,
        IReadOnlyList<int> RunGroups = null,
        IReadOnlyList<int> RunSubgroups = null,
        bool? IsSplitPlot = null,
        ProjectMeta Meta = null,
        IReadOnlyList<string> RunAddedAt = null,
        IReadOnlyList<RunExclusionSpec> RunExclusions = null,
        IReadOnlyList<CellExclusionSpec> CellExclusions = null);
}
