namespace Dortetro.Analysis.Diagnostics;

/// <summary>
/// Single violation found while testing a statistical model’s assumptions.
/// </summary>
public sealed record AssumptionViolation(string AssumptionType, double PValue, double Threshold, string Message);
