namespace ObtaRen.Core.Desirability;

/// <summary>
/// One non-dominated settings vector with its evaluation. Higher
/// <see cref="IndividualDesirabilities"/> and
/// <see cref="PredictedResponses"/> are better: the vector trades at
/// least one of them against another (otherwise it would not be on the
/// front). <see cref="OverallDesirability"/> is the geometric mean of the
/// individual desirabilities — the same scalar the single-setting flow cites.
/// </summary>
/// <param name="Coded">Coded [−1, 1] settings that produced this solution (column order).</param>
/// <param name="Natural">Natural-units settings, keyed by factor name — the runnable prescription.</param>
/// <param name="PredictedResponses">Model prediction of every response at <paramref name="Natural"/>, keyed by response name.</param>
/// <param name="IndividualDesirabilities">Per-response desirability in [0, 1], keyed by response name (the radar spokes).</param>
/// <param name="OverallDesirability">Geometric-mean scalar in [0, 1].</param>
public sealed record ParetoSolution(
    IReadOnlyList<double> Coded,
    IReadOnlyDictionary<string, object> Natural,
    IReadOnlyDictionary<string, double> PredictedResponses,
    IReadOnlyDictionary<string, double> IndividualDesirabilities,
    double OverallDesirability);

/// <summary>
/// The non-dominated set for a multi-response desirability study: a handful
/// of settings vectors, each a different trade-off between the responses,
/// plus the evidence the search was honest — <see cref="CandidatesEvaluated"/>
/// settings were model-evaluated and only <see cref="FeasibleCount"/> of them
/// were admissible.
/// </summary>
/// <remarks>
/// "Beat the best" (Paper 2 §2.8) reports the single setting that maximises
/// d(x). A Pareto front reports the entire frontier of the feasible set — the
/// set of settings no other setting beats on every response at once — which is
/// what a composite-desirability study with competing responses actually has.
/// Its size is design-dependent by construction.
/// </remarks>
/// <param name="Solutions">Non-dominated solutions, ordered by decreasing overall desirability.</param>
/// <param name="CandidatesEvaluated">Candidate settings whose models were evaluated.</param>
/// <param name="FeasibleCount">How many candidates satisfied every bound, confidence band and constrained response's acceptance range.</param>
public sealed record ParetoFront(
    IReadOnlyList<ParetoSolution> Solutions,
    int CandidatesEvaluated,
    int FeasibleCount);
