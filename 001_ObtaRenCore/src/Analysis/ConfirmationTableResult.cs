namespace ObtaRen.Core.Analysis;

/// <summary>
/// One row of an arbitrary coded design plus per-run mean observations.
/// Unlike <see cref="ConfirmationRun"/>, this carries a dictionary
/// of observed values per response column.
/// </summary>
/// <param name="Coded">Coded settings (−1/0/+1 etc.) per design factor, in design-factor order.</param>
/// <param name="Observed">Mean observed value per response column.</param>
public sealed record ConfirmationTableRow(
    double[] Coded,
    IReadOnlyDictionary<string, double> Observed);

/// <summary>
/// Confirmation table rows together with the response columns that were used
/// and any warnings raised while building them.
/// </summary>
public sealed record ConfirmationTableResult(
    IReadOnlyList<ConfirmationTableRow> Rows,
    IReadOnlyList<string> ResponseColumns,
    IReadOnlyList<string> Warnings);
