namespace ObtaRen.Core.Plots;

/// <summary>
/// One bar of the effect Pareto chart: a model term and, depending on
/// <see cref="ParetoPlotData.Scale"/>, its value on the charted scale.
/// </summary>
/// <param name="Label">The model term's label.</param>
/// <param name="Value">
/// The bar's numeric value on the chart's scale. The sign travels separately
/// in <see cref="Effect"/>.
/// </param>
/// <param name="Effect">
/// The term's signed estimate. The sign lives here rather than in
/// <paramref name="Value"/>.
/// </param>
/// <param name="Rank">
/// Position of the term within <see cref="ParetoPlotData.Bars"/>.
/// </param>
/// <param name="ExceedsLimit">
/// Whether the bar lies beyond the t-Critical limit.
/// </param>
/// <param name="ExceedsBonferroni">
/// Whether the bar lies beyond the Bonferroni limit.
/// </param>
public sealed record ParetoBar(
    string Label,
    double Value,
    double Effect,
    int Rank,
    bool ExceedsLimit,
    bool ExceedsBonferroni)
{
    /// <summary>
    /// Whether the term's effect is non-negative.
    /// </summary>
    public bool IsPositive => Effect >= 0;
}

/// <summary>
/// Renderer-independent data snapshot of a Pareto chart of effects: every
/// charted model term as a bar next to the t-Critical and Bonferroni limits.
/// </summary>
/// <param name="Bars">The chart's bars.</param>
/// <param name="Scale">Which value the bars carry.</param>
/// <param name="Limit">The t-Critical limit in the charted units.</param>
/// <param name="BonferroniLimit">The Bonferroni limit in the charted units.</param>
/// <param name="ResidualDf">Degrees of freedom behind the limits.</param>
/// <param name="Alpha">The significance level the limits use.</param>
/// <param name="ResponseName">The name of the analysed response.</param>
/// <param name="SkippedTerms">Number of terms that could not be charted.</param>
public sealed record ParetoPlotData(
    IReadOnlyList<ParetoBar> Bars,
    ParetoScale Scale,
    double Limit,
    double BonferroniLimit,
    int ResidualDf,
    double Alpha,
    string ResponseName,
    int SkippedTerms)
{
    /// <summary>
    /// Labels of the bars explicitly chosen as proposed rejects. <c>null</c>
    /// means "not explicitly chosen": <see cref="IsSelected"/> falls back to
    /// <see cref="ParetoBar.ExceedsLimit"/>.
    /// </summary>
    public IReadOnlySet<string>? Selected { get; init; }

    /// <summary>
    /// Whether <paramref name="bar"/> is proposed for rejection —
    /// <see cref="Selected"/> membership when the snapshot carries one, the
    /// <see cref="ParetoBar.ExceedsLimit"/> default otherwise.
    /// </summary>
    public bool IsSelected(ParetoBar bar)
    {
        // A null bar throws whether or not Selected is set, rather than reading as unselected.
        ArgumentNullException.ThrowIfNull(bar);
        // Only a null Selected falls back to ExceedsLimit; an empty set is an explicit choice and
        // marks no bar. Membership goes by label under the set's own comparer, so bars sharing a
        // label are selected or not together, and a label absent from Bars simply never matches.
        return Selected is not null
            ? Selected.Contains(bar.Label)
            : bar.ExceedsLimit;
    }

    /// <summary>
    /// Safe label lookup: returns <c>null</c> when <paramref name="index"/>
    /// sits outside <see cref="Bars"/>.
    /// </summary>
    public string? LabelAt(int index)
    {
        // Rejects negative indexes as well as the index equal to Count. With three bars only 0 to
        // 2 return a label, while -1 and 3 return null, and an empty Bars returns null for every
        // index.
        if (index < 0 || index >= Bars.Count)
            return null;
        return Bars[index].Label;
    }

    /// <summary>
    /// The first bar's <see cref="ParetoBar.Value"/>; <see cref="double.NaN"/>
    /// when <see cref="Bars"/> is empty.
    /// </summary>
    public double MaxValue => Bars.Count > 0 ? Bars[0].Value : double.NaN;

    /// <summary>
    /// Bars that lie beyond the t-Critical limit — the proposed rejects.
    /// </summary>
    public IReadOnlyList<ParetoBar> Significant => Bars.Where(b => b.ExceedsLimit).ToList();

    /// <summary>
    /// Labels of the bars beyond the t-Critical limit, collected as an ordinal set.
    /// </summary>
    public IReadOnlySet<string> ProposedLabels =>
        Bars.Where(b => b.ExceedsLimit).Select(b => b.Label).ToHashSet(StringComparer.Ordinal);
}
