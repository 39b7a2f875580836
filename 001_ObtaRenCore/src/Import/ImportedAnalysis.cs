namespace ObtaRen.Core.Import;

/// <summary>The model a Design-Expert analysis fitted to one response.</summary>
/// <param name="ResponseId">The analysed response's id.</param>
/// <param name="Name">The analysis name.</param>
/// <param name="Transform">The response transformation (None, or the file's name for it).</param>
/// <param name="TransformParameters">The transformation's parameters.</param>
/// <param name="Notes">Notes on the analysis.</param>
/// <param name="Terms">The model terms.</param>
public sealed record ImportedAnalysis(
    string ResponseId,
    string Name,
    string Transform,
    IReadOnlyList<double> TransformParameters,
    string Notes,
    IReadOnlyList<ImportedModelTerm> Terms);
