namespace ObtaRen.Core.Persistence;

/// <summary>One confirmation experiment: the design point as coded coordinates,
/// the response the value is for, and the Observed value.</summary>
public sealed record ConfirmationRunSpec(IReadOnlyList<double> Coded, string Response, double Observed);
