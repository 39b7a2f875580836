namespace ObtaRen.Desktop.ViewModels;

/// <summary>One row of a mixture trace's component ranking: the component and the response range its curve spans, as text.</summary>
public sealed record TraceRankingRow(string Component, string Span);
