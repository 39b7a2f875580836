using ObtaRen.Core.Design;

namespace ObtaRen.Core.Import;

/// <summary>An imported Design-Expert study.</summary>
public sealed record ImportedDesign
{
    public string Name { get; init; } = string.Empty;

    /// <summary>The program and version that wrote the file, e.g. "DX13".</summary>
    public string CreatorVersion { get; init; } = string.Empty;

    public string StudyType { get; init; } = string.Empty;

    public string StudySubType { get; init; } = string.Empty;

    /// <summary>The design type as the file names it.</summary>
    public string DesignTypeRaw { get; init; } = string.Empty;

    public ImportedDesignKind Kind { get; init; }

    public string Notes { get; init; } = string.Empty;

    public IReadOnlyList<ImportedFactor> Factors { get; init; } = [];

    public IReadOnlyList<ImportedResponse> Responses { get; init; } = [];

    public IReadOnlyList<ImportedRun> Runs { get; init; } = [];

    /// <summary>The labels of the design model's terms.</summary>
    public IReadOnlyList<string> DesignModelTerms { get; init; } = [];

    public IReadOnlyList<ImportedModelTerm> DesignModel { get; init; } = [];

    public IReadOnlyList<ImportedAnalysis> Analyses { get; init; } = [];

    /// <summary>The runs coded, or null when they could not be coded.</summary>
    public DesignMatrix? Matrix { get; init; }
}
