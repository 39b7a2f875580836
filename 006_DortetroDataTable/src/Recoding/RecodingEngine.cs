using System.Globalization;

namespace Dortetro.DataTable.Recoding;

/// <summary>
/// Executes a <see cref="RecodingPipeline"/> against a typed source series.
/// The engine is pure: it never mutates the source. Two outputs are produced
/// — a categorical projection and a numeric projection — together with the
/// kind the pipeline resolved to.
/// </summary>
public static class RecodingEngine
{
    /// <summary>
    /// Apply <paramref name="pipeline"/> to a categorical input. Categorical
    /// steps transform the labels; once a step resolves to numeric, the
    /// current labels are parsed with the invariant culture (unparseable
    /// labels become NaN), transformed, and mirrored back into the labels.
    /// </summary>
    public static (RecodingKind Kind, string?[] Strings, double[] Numerics) Apply(
        IReadOnlyList<string?> source,
        RecodingPipeline pipeline)
    {
        // A categorical rule switches back to categorical; otherwise, once a step is numeric, later
        // rules run through the numeric branch on labels parsed back from the strings.
        var n = source.Count;
        var currentKind = RecodingKind.Categorical;
        var strings = new string?[n];
        for (int i = 0; i < n; i++) strings[i] = source[i];
        // This stays empty while every step is categorical, and is returned empty in that case.
        var numerics = Array.Empty<double>();

        foreach (var rule in pipeline.Rules)
        {
            currentKind = rule.OutputKind == RecodingKind.Categorical
                ? RecodingKind.Categorical
                : ResolveStep(currentKind, rule.OutputKind);
            if (currentKind == RecodingKind.Categorical)
            {
                for (int i = 0; i < n; i++) strings[i] = rule.ApplyToString(strings[i]);
            }
            else
            {
                if (numerics.Length != n) numerics = new double[n];
                for (int i = 0; i < n; i++)
                {
                    var cur = strings[i];
                    double parsed;
                    // Null and unparseable labels become NaN before the rule sees them.
                    if (cur is null) parsed = double.NaN;
                    else if (!double.TryParse(cur, NumberStyles.Float,
                        CultureInfo.InvariantCulture, out parsed)) parsed = double.NaN;
                    numerics[i] = rule.ApplyToDouble(parsed);
                }
                // Mirror the numeric series into the string buffer so consumers
                // that ask for either kind get a reasonable round-trippable value.
                for (int i = 0; i < n; i++)
                    strings[i] = double.IsNaN(numerics[i]) ? null : numerics[i].ToString("R", CultureInfo.InvariantCulture);
            }
        }

        // After a numeric step, Strings holds the mirrored numbers and both projections are
        // filled.
        return (currentKind, strings, numerics);
    }

    /// <summary>
    /// Apply <paramref name="pipeline"/> to a numeric input. A step that
    /// resolves to categorical stringifies the numeric series via the rule's
    /// <see cref="RecodingRule.DoubleToString"/> mapping.
    /// </summary>
    public static (RecodingKind Kind, string?[] Strings, double[] Numerics) Apply(
        IReadOnlyList<double> source,
        RecodingPipeline pipeline)
    {
        var n = source.Count;
        var currentKind = RecodingKind.Numeric;
        var numerics = new double[n];
        // The source is copied so rules never write into the caller's list.
        for (int i = 0; i < n; i++) numerics[i] = source[i];
        var strings = Array.Empty<string?>();

        foreach (var rule in pipeline.Rules)
        {
            var stepKind = rule.OutputKind == RecodingKind.Categorical
                ? RecodingKind.Categorical
                : ResolveStep(currentKind, rule.OutputKind);
            if (stepKind == RecodingKind.Numeric)
            {
                // After a categorical step the labels are parsed back, as in the categorical overload.
                if (currentKind == RecodingKind.Categorical)
                    for (int i = 0; i < n; i++)
                        numerics[i] = strings[i] is { } s && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : double.NaN;
                for (int i = 0; i < n; i++) numerics[i] = rule.ApplyToDouble(numerics[i]);
            }
            else
            {
                if (strings.Length != n) strings = new string?[n];
                if (currentKind == RecodingKind.Numeric)
                {
                    for (int i = 0; i < n; i++) strings[i] = rule.DoubleToString(numerics[i]);
                }
                else
                {
                    // Already categorical from a prior rule; pure string transform.
                    for (int i = 0; i < n; i++) strings[i] = rule.ApplyToString(strings[i]);
                }
            }
            // This is updated after the branch, so the branch can still tell a first switch from
            // an already categorical series.
            currentKind = stepKind;
        }

        // Only the projection of the final kind is returned; the other is empty.
        if (currentKind == RecodingKind.Numeric)
            strings = Array.Empty<string?>();
        else
            numerics = Array.Empty<double>();

        return (currentKind, strings, numerics);
    }

    /// <summary>
    /// Resolve the kind of the next pipeline step. A rule declaring a
    /// non-categorical kind switches to that kind; otherwise the current
    /// kind propagates unchanged.
    /// </summary>
    private static RecodingKind ResolveStep(RecodingKind current, RecodingKind ruleKind)
        => ruleKind != RecodingKind.Categorical ? ruleKind : current;
}
