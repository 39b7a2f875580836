namespace ObtaRen.Core.Analysis;

/// <summary>The outcome of a DSD two-stage analysis.</summary>
public enum DsdTwoStageStatus
{
    Ok,
    NotAFoldOverDesign,
    TooFewPairs,
}
