namespace ObtaRen.Core.Analysis;

/// <summary>
/// One trace curve for a component, capturing how fitted response changes
/// as that component deviates from its reference setting.
/// </summary>
public sealed record MixtureTraceCurve(
    string ComponentName,
    IReadOnlyList<double> Deviation,
    IReadOnlyList<double> Setting,
    IReadOnlyList<double> Response);

/// <summary>
/// Trace plot data: a curve per component, the reference blend and the
/// traversal direction used.
/// </summary>
public sealed record MixtureTracePlot(
    IReadOnlyList<MixtureTraceCurve> Curves,
    IReadOnlyList<double> Reference,
    MixtureDirection Direction);
