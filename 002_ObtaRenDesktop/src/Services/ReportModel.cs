/*
 * Bundles an output document with requests for mini plots, each pairing a plot block with X and Y
 * series, axis names and optional styling.
 */
using Dortetro.Output.Blocks;
using Dortetro.Output.Documents;

namespace ObtaRen.Desktop.Services;

public sealed record ReportModel(OutputDocument Document, IReadOnlyList<ReportPlotRequest> Plots);

public sealed record ReportPlotRequest(
    MiniPlotBlock Block,
    double[] X,
    double[] Y,
    string XName,
    string YName,
    bool ConnectLine = false,
    double ReferenceY = double.NaN)
{
    /// <summary>
    /// Optional, settable only at initialization, and null unless given.
    /// </summary>
    public string? SpecJson { get; init; }
}
