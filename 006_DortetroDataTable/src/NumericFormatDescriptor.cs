using Dortetro.DataTable.Enums;

namespace Dortetro.DataTable;

/// <summary>
/// Opis jednego formatu liczbowego.
/// </summary>
/// <param name="Format">Wartość enum.</param>
/// <param name="Group">Grupa formatów.</param>
/// <param name="LocKey">Klucz lokalizacyjny.</param>
/// <param name="NetFormat">Format .NET.</param>
/// <param name="PlotlyTickFormat">Format Plotly.</param>
public sealed record NumericFormatDescriptor(
    NumericFormat Format,
    NumericFormatGroup Group,
    string LocKey,
    string? NetFormat,
    string? PlotlyTickFormat);
