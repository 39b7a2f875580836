using ObtaRen.Desktop.Controls;

namespace ObtaRen.Desktop.ViewModels;

/// <summary>The histogram card of one simulated response, with its spec limits.</summary>
public sealed record SimulatorPanel(string Response, string StatsCaption, IReadOnlyList<LineSeries> HistogramSeries, double LowerSpec, double UpperSpec);
