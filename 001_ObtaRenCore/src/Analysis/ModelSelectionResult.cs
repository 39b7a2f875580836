/*
 * Bundles a selected model with its terms, dropped terms, hierarchy warnings and fit criteria.
 */
using ObtaRen.Core.Models;

namespace ObtaRen.Core.Analysis;

public sealed record ModelSelectionResult(
    ModelSpec SelectedModel,
    IReadOnlyList<ModelTermInfo> Terms,
    IReadOnlyList<string> DroppedTerms,
    IReadOnlyList<string> HierarchyWarnings,
    double AdjustedRSquared,
    double Aic,
    double Bic);
