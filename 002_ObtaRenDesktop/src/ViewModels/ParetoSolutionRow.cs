using ObtaRen.Core.Desirability;

namespace ObtaRen.Desktop.ViewModels;

/// <summary>One row of the Pareto-front table: rank, overall desirability, factor settings and predictions as text.</summary>
public sealed record ParetoSolutionRow(int Rank, string Desirability, string Settings, string Predictions, ParetoSolution Solution);
