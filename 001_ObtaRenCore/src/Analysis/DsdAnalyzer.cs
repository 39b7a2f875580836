using ObtaRen.Core.Models;

namespace ObtaRen.Core.Analysis;

/// <summary>
/// A factor-pair from the DSD fold-over: one factor at its design-row
/// value together with another factor at its sign-flipped value.
/// </summary>
/// <param name="Plus">
/// Factor index that appears at +1 in this row.
/// </param>
/// <param name="Minus">
/// Factor index that appears at −1 in this row.
/// </param>
public sealed record FoldOverPair(int Plus, int Minus);

/// <summary>
/// One stage of a DSD forward selection. Records which factors were
/// picked, the pooled error σ̂², and the error df.
/// </summary>
/// <param name="Selected">
/// Indices of factors picked during this stage.
/// </param>
/// <param name="SigmaSquared">
/// Pooled σ̂² at the end of this stage.
/// </param>
/// <param name="ErrorDf">
/// Error df at the end of this stage.
/// </param>
public sealed record DsdStageResult(
    IReadOnlyList<int> Selected,
    double SigmaSquared,
    int ErrorDf);

/// <summary>
/// Result of a two-stage DSD model selection — a main-effect stage
/// followed by a second-order stage.
/// </summary>
/// <param name="Status">
/// The status of the selection that produced the result.
/// </param>
/// <param name="ActiveFactors">
/// Factor indices that appear in the final model.
/// </param>
/// <param name="SecondOrderTerms">
/// Pairs of factor indices whose 2FIs were selected by stage 2.
/// </param>
/// <param name="SecondOrderEstimates">
/// β̂ for each pair in <paramref name="SecondOrderTerms"/>, in the same
/// order.
/// </param>
/// <param name="Model">
/// The final model.
/// </param>
/// <param name="MainEffectSigmaSquared">
/// σ̂² after the main-effect stage.
/// </param>
/// <param name="MainEffectErrorDf">
/// Error df after the main-effect stage.
/// </param>
/// <param name="SecondOrderSigmaSquared">
/// σ̂² after the second-order stage.
/// </param>
/// <param name="SecondOrderErrorDf">
/// Error df at the end of the two-stage procedure.
/// </param>
/// <param name="PairCount">
/// Number of fold-over pairs in the analysed DSD.
/// </param>
/// <param name="CentreRunCount">
/// Number of centre-point rows in the analysed DSD.
/// </param>
public sealed record DsdTwoStageResult(
    DsdTwoStageStatus Status,
    IReadOnlyList<int> ActiveFactors,
    IReadOnlyList<(int I, int J)> SecondOrderTerms,
    IReadOnlyList<double> SecondOrderEstimates,
    ModelSpec Model,
    double MainEffectSigmaSquared,
    int MainEffectErrorDf,
    double SecondOrderSigmaSquared,
    int SecondOrderErrorDf,
    int PairCount,
    int CentreRunCount);
