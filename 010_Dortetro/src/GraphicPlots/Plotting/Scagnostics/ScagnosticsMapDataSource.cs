using System;
using System.Collections.Generic;
using Dortetro.DataTable.Enums;
using Dortetro.GraphicPlots.Enums;

namespace Dortetro.GraphicPlots.Plotting.Scagnostics;

/// <summary>
/// Datenquelle zur Darstellung des Scagnostics-Maps als Scatterplotmatrix (SPLOM).
/// Implementiert <see cref="IPlotDataSource"/> und liefert über <see cref="GetSplomDimensions"/>
/// eine <see cref="SplomData"/>-Instanz, die aus einem <see cref="ScagnosticsMapPlotInput"/> erzeugt wird.
/// </summary>
public sealed class ScagnosticsMapDataSource : IPlotDataSource
{
    private readonly SplomData _splomData;
    private readonly string _plotTitle;
    private readonly string _legendTitle;

    /// <param name="input">Eingabedaten des Providers (<see cref="ScagnosticsMapPlotInput"/>).</param>
    /// <param name="plotTitle">Diagrammtitel - Standard: "Scagnostics-Map".</param>
    /// <param name="legendTitle">Legendentitel - Standard: "Gruppe" bei vorhandenen Gruppierungslabels, sonst leer.</param>
    public ScagnosticsMapDataSource(
        ScagnosticsMapPlotInput input,
        string? plotTitle = "Scagnostics-Map",
        string? legendTitle = null)
    {
        if (input is null) throw new ArgumentNullException(nameof(input));

        // The matrix is built once here, so later calls return the same instance and never rebuild
        // it.
        _splomData = ScagnosticsSplomDataBuilder.Build(input);
        // A null title falls back to "Scagnostics-Map" as well, so the title is never null.
        _plotTitle = plotTitle ?? "Scagnostics-Map";
        // An explicit legend title, even an empty one, wins; otherwise "Gruppe" appears only when
        // the input carries group labels, so ungrouped maps get an empty title.
        _legendTitle = legendTitle
            ?? (input.GroupLabels is not null ? "Gruppe" : string.Empty);
    }

    // -------------------------------------------------------------------------
    // IPlotDataSource - Kern: SPLOM-Daten
    // -------------------------------------------------------------------------

    /// <summary>
    /// Gibt die fertigen <see cref="SplomData"/> zurück.
    /// </summary>
    public SplomData? GetSplomDimensions() => _splomData;

    /// <summary>
    /// The matrix panels label their own dimensions, so only the chart title is set and both axis
    /// titles stay empty.
    /// </summary>
    public (string, string, string) GetAxisTitles() => (string.Empty, string.Empty, _plotTitle);
    public string GetLegendTitle(IReadOnlyList<string> colorColumnRefs) => _legendTitle;
    public MultiCategoriesAxisAssignments MultiCategoriesAxisAssignment => MultiCategoriesAxisAssignments.MixDefault;

    /// <summary>
    /// This source feeds the chart only through the SPLOM data, so all column and series queries
    /// return empty results.
    /// </summary>
    public IReadOnlyList<ColumnDataTypes> ColumnDataTypes => [];
    public IReadOnlyDictionary<string, string> ColumnUnits => new Dictionary<string, string>();
    public IReadOnlyList<string> GetNamesFromNumericColumns() => [];
    public IReadOnlyList<string> GetNamesFromCategoricalColumns() => [];
    public IReadOnlyList<ScatterPointSeries> GetScatterNumericalSeries(int colorColumnIndex) => [];
}
