using ObtaRen.Desktop.Controls;

namespace ObtaRen.Desktop.ViewModels;

/// <summary>The effect card of one factor on one simulated response, with the response's spec limits as horizontal lines.</summary>
public sealed record SimulatorEffectPanel(string Title, string FactorName, string ResponseName, IReadOnlyList<LineSeries> Series, double LowerSpecY, double UpperSpecY);
