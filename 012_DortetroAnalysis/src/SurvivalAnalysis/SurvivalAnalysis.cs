using System.ComponentModel.DataAnnotations;

namespace Dortetro.Analysis.SurvivalAnalysis;

// Penalty for the penalized partial log-likelihood. None is the plain
// estimator; Ridge is L2 (w²); LASSO is L1 (|w|).
public enum CoxPenaltyType
{
    None,
    Ridge,
    LASSO
}

// Cox tie handling for the partial log-likelihood. Efron is the default;
// Breslow is retained for comparability to the common default.
public enum CoxTieMethod
{
    Efron,
    Breslow,
    Exact
}
