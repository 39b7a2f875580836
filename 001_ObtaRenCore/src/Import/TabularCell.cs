using System.Globalization;

namespace ObtaRen.Core.Import;

/// <summary>One cell of a tabular file, parsed once for both the preview and the import.</summary>
/// <param name="Kind">What the cell holds.</param>
/// <param name="Text">The original cell text; kept also for numbers, for the preview display.</param>
/// <param name="Number">The number for <see cref="TabularCellKind.Number"/>; NaN otherwise.</param>
public sealed record TabularCell(TabularCellKind Kind, string Text, double Number)
{
    /// <summary>
    /// Shared by every blank cell. Its Number is NaN, the same as a text cell's, so tell them apart
    /// by Kind, not by the number.
    /// </summary>
    public static readonly TabularCell Empty = new(TabularCellKind.Empty, string.Empty, double.NaN);

    /// <summary>Parses cell text into an empty, number or plain-text cell. Numbers accept comma and
    /// period as decimal mark, so files from both locales open without re-keying.</summary>
    public static TabularCell FromText(string raw)
    {
        // A null cell reads as empty text. Trimming first keeps surrounding spaces from turning a
        // number cell into text, and keeps them out of the preview.
        var text = (raw ?? string.Empty).Trim();
        // The missing check runs before parsing, so whatever it treats as missing becomes Empty
        // rather than a text cell.
        if (LocaleNumber.IsMissing(text)) return Empty;
        return LocaleNumber.TryParse(text, out var value)
            ? new TabularCell(TabularCellKind.Number, text, value)
            : new TabularCell(TabularCellKind.Text, text, double.NaN);
    }

    /// <summary>A number cell from a numeric value source (xlsx cell, ODS office:value) — text is the
    /// round-trip representation, for display.</summary>
    public static TabularCell FromNumber(double value) => new(TabularCellKind.Number,
        value.ToString("R", CultureInfo.InvariantCulture), value);

    /// <summary>A number cell with display text taken as is — because ODS keeps the number exact and
    /// supplies the grid's decimal mark as formatted string.</summary>
    public static TabularCell FromNumber(double value, string text) => new(TabularCellKind.Number, text, value);

    /// <summary>A date cell: the value as invariant yyyy-mm-dd (time of day dropped — measurement rows
    /// have no use for it).</summary>
    public static TabularCell FromDate(string isoText) => new(TabularCellKind.Date, isoText, double.NaN);

    public bool IsEmpty => Kind == TabularCellKind.Empty;

    public bool IsNumber => Kind == TabularCellKind.Number;
}
