namespace ObtaRen.Core.Analysis;

/// <summary>
/// Diagnostic metrics for checking regression validity.
/// </summary>
public sealed record RsmDiagnostics(
    double[] Fitted,
    double[] Residuals,
    double[] Leverage,
    double[] StandardizedResiduals,
    double[] CooksDistance,
    double[] Dffits);
