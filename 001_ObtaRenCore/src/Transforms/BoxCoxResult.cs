namespace ObtaRen.Core.Transforms;

/// <summary>
/// Outcome of a Box–Cox response-transformation search.
/// </summary>
/// <param name="Lambda">The MLE (or grid-winning) λ.</param>
/// <param name="LogLikelihood">Profile log-likelihood at <paramref name="Lambda"/>.</param>
/// <param name="CiLower">Lower bound of the 95 % confidence interval on λ.</param>
/// <param name="CiUpper">Upper bound of the 95 % confidence interval on λ.</param>
/// <param name="SuggestedLambda">Recommended λ from <see cref="BoxCoxPresets"/>.</param>
/// <param name="Grid">Candidate λ values evaluated.</param>
/// <param name="Profile">Profile log-likelihood at each grid point.</param>
/// <param name="FlatProfile">
/// <c>true</c> when the profile is essentially flat over the grid (typical for nearly
/// uniform responses); the chosen λ is not a reliable transformation suggestion.
/// </param>
public sealed record BoxCoxResult(
    double Lambda,
    double LogLikelihood,
    double CiLower,
    double CiUpper,
    double SuggestedLambda,
    IReadOnlyList<double> Grid,
    IReadOnlyList<double> Profile,
    bool FlatProfile = false);
