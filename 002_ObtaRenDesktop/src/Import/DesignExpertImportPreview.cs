namespace ObtaRen.Desktop.Import;

/// <summary>What the import preview dialog shows of a Design-Expert project before it is taken over.</summary>
public sealed record DesignExpertImportPreview(
    string Name,
    string DesignText,
    string FactorsText,
    string ResponsesText,
    int RunCount,
    bool HasResponseData,
    bool HasMatrix,
    IReadOnlyList<string> Warnings);
