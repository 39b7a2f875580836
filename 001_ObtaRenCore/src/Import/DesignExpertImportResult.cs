namespace ObtaRen.Core.Import;

/// <summary>An imported study with what the import noticed and what it could not carry over.</summary>
public sealed record DesignExpertImportResult(
    ImportedDesign Design,
    IReadOnlyList<string> Warnings,
    IReadOnlyList<string> UnsupportedFeatures);
