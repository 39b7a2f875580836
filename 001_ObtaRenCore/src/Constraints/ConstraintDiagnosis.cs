namespace ObtaRen.Core.Constraints;

/// <summary>
/// Per-constraint diagnosis: how much of the design’s characteristic space one
/// constraint blocks, on its own. Computed by <see cref="ConstraintDiagnostics.DiagnoseEach"/>.
/// </summary>
/// <param name="Display">The constraint’s display text (e.g. <c>"KOH ≤ 0.1"</c>).</param>
/// <param name="CornersBlocked">How many of the design’s characteristic-space corners the constraint excludes.</param>
/// <param name="BlocksNothing">True if the constraint excludes no corner — a candidate to drop (redundant).</param>
/// <param name="BlocksEverything">True if the constraint excludes every corner — it kills every design.</param>
public sealed record ConstraintDiagnosis(string Display, int CornersBlocked, bool BlocksNothing, bool BlocksEverything);
