using ObtaRen.Core.Import;

namespace ObtaRen.Core.DataTable;

/// <summary>What a paste did.</summary>
/// <param name="CellsWritten">Cells written, including those cleared because their text could not be read.</param>
/// <param name="RowsClipped">Block rows that fell past the table or the selection.</param>
/// <param name="ColumnsClipped">Block columns that fell past the table or the selection.</param>
/// <param name="Skipped">Cells whose text could not be read; they were cleared.</param>
public sealed record PasteReport(int CellsWritten, int RowsClipped, int ColumnsClipped, IReadOnlyList<CellRef> Skipped)
{
    /// <summary>Nothing pasted.</summary>
    public static PasteReport Empty { get; } = new(0, 0, 0, []);
}
