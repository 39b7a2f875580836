using System.Collections.Generic;
using System.Globalization;

namespace ObtaRen.Desktop.ViewModels;

/// <summary>
/// One step-8 manual-switches row: the input or term label plus one cell per response.
/// </summary>
public sealed class ManualTermRowVm
{
    public ManualTermRowVm(string label, IReadOnlyList<TermToggleVm> cells)
    {
        Label = label;
        Cells = cells;
    }

    public string Label { get; }
    public IReadOnlyList<TermToggleVm> Cells { get; }

    /// <summary>
    /// The effect text of a response column as a number; NaN when out of range or not numeric.
    /// </summary>
    public double EffectAt(int response) => ParseCell(response, c => c.EffectText);

    /// <summary>
    /// The p value text of a response column as a number; NaN when out of range or not numeric.
    /// </summary>
    public double PValueAt(int response) => ParseCell(response, c => c.PValueText);

    private double ParseCell(int response, System.Func<TermToggleVm, string> pick)
    {
        // Cells are parsed with invariant culture, so the texts must be written with a "." decimal
        // point; a bad index or unparsable text gives NaN rather than throwing.
        return response < 0 || response >= Cells.Count
               || !double.TryParse(pick(Cells[response]),
                   NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
            ? double.NaN
            : value;
    }
}
