using System.Collections.Generic;
using System.Linq;
using Dortetro.Output.Blocks;
using Dortetro.Output.Help;
using ObtaRen.Desktop.Localization;

namespace ObtaRen.Desktop.Help;

/// <summary>
/// ObtaRen's entries in the Dortetro declarative help model.
/// </summary>
public static class DoeHelp
{
    /// <summary>
    /// Every help id ObtaRen attaches. Each is resolved through a same-named resource key
    /// (<c>Help.doe.rsquared</c> etc.), falling back to the <see cref="HelpRegistry"/> text.
    /// </summary>
    public static readonly string[] KnownIds =
    {
        "doe.rsquared", "doe.rsquared.pred", "doe.pvalue", "doe.anova", "doe.lackoffit",
        "doe.coefficient", "doe.estimate", "doe.stderr", "doe.stratum", "doe.hierarchy",
        "doe.aic", "doe.bic", "doe.leverage", "doe.stdresid", "doe.cooks", "doe.contour",
        "doe.surface3d", "doe.effects", "doe.residuals", "doe.desirability",
    };

    /// <summary>
    /// Resolve a registered text for a ObtaRen help id in the active language.
    /// Tries the id as a resource key first, then the <see cref="HelpRegistry"/>'s descriptive text.
    /// </summary>
    public static string? TryGet(string? helpId)
    {
        if (string.IsNullOrEmpty(helpId)) return null;

        // Loc.T is taken to return the key itself when no resource exists, so an equal result
        // means "not localized" and the registry is tried next.
        var key = "Help." + helpId;
        string localized = Loc.T(key);
        if (!string.Equals(localized, key, StringComparison.Ordinal)) return localized;

        // The registry is keyed by language code.
        var lang = Loc.Instance.Language == AppLanguage.Tr ? "de" : "en";
        var entry = HelpRegistry.TryGet(helpId, lang);
        // WhenToUse is preferred over Label, and a blank result gives null.
        var descriptive = entry?.WhenToUse ?? entry?.Label;
        return string.IsNullOrWhiteSpace(descriptive) ? null : descriptive;
    }

    /// <summary>
    /// Compose the general "what these fit statistics mean" help text.
    /// </summary>
    public static string BuildFitHelp()
    {
        // The fixed order here is the order of the bullets in the composed help; ids with no text
        // are left out.
        var parts = new List<string>();
        AppendIf(parts, "doe.anova");
        AppendIf(parts, "doe.rsquared");
        AppendIf(parts, "doe.rsquared.pred");
        AppendIf(parts, "doe.lackoffit");
        AppendIf(parts, "doe.coefficient");
        return string.Join("\n", parts);
    }

    private static void AppendIf(List<string> lines, string helpId)
    {
        var text = TryGet(helpId);
        if (!string.IsNullOrWhiteSpace(text)) lines.Add("• " + text);
    }
}

/// <summary>
/// ObtaRen's declarative <see cref="InterpretationRule"/>s for its fit statistics.
/// </summary>
public static class DoeInterpretations
{
    /// <summary>The model p-value: below 0.05 good, otherwise a warning.</summary>
    public static InterpretationRule PValueRule() => new(
        "doe.pvalue", "value",
        [
            new InterpretationRange("value < 0.05", InterpretationSeverity.Ok,
                Loc.T("Interp.PValue.Sig")),
            new InterpretationRange("", InterpretationSeverity.Warning,
                Loc.T("Interp.PValue.NotSig")),
        ]);

    /// <summary>The lack-of-fit p-value: significant → model inadequate.</summary>
    public static InterpretationRule LackOfFitRule() => new(
        "doe.lackoffit", "value",
        [
            new InterpretationRange("value < 0.05", InterpretationSeverity.Warning,
                Loc.T("Interp.Lof.Inadequate")),
            new InterpretationRange("", InterpretationSeverity.Ok,
                Loc.T("Interp.Lof.Ok")),
        ]);

    /// <summary>R² pred — low values mean poor predictive power.</summary>
    public static InterpretationRule RSquaredPredRule() => new(
        "doe.rsquared.pred", "value",
        [
            new InterpretationRange("value < 0.5", InterpretationSeverity.Warning,
                Loc.T("Interp.RPred.Low")),
            new InterpretationRange("", InterpretationSeverity.Ok,
                Loc.T("Interp.RPred.Ok")),
        ]);

    /// <summary>R² − R² pred gap — a large gap means the model is overfit.</summary>
    public static InterpretationRule OverfitGapRule() => new(
        "doe.rsquared", "gap",
        [
            new InterpretationRange("value > 0.3", InterpretationSeverity.Warning,
                Loc.T("Interp.Overfit")),
        ]);

    /// <summary>
    /// Evaluate the fit-statistic rules for a fitted model.
    /// Lack-of-fit is evaluated only when it is testable and defined;
    /// <paramref name="rSquaredPred"/> may be NaN.
    /// </summary>
    public static IReadOnlyList<Interpretation> Evaluate(
        double anovaP, double lofP, bool lofTestable, double rSquared, double rSquaredPred)
    {
        var list = new List<Interpretation>();
        Add(list, PValueRule(), anovaP);
        // An untestable lack-of-fit or a NaN p-value adds nothing to the list.
        if (lofTestable && !double.IsNaN(lofP)) Add(list, LackOfFitRule(), lofP);
        Add(list, RSquaredPredRule(), rSquaredPred);
        // A NaN rSquaredPred makes this gap NaN too; both rules then get NaN.
        Add(list, OverfitGapRule(), rSquared - rSquaredPred);
        return list;
    }

    /// <summary>The most severe item's severity across the given interpretations (Good when empty).</summary>
    public static InterpretationSeverity Strongest(IEnumerable<Interpretation> items)
        => items.Select(i => i.Severity).DefaultIfEmpty(InterpretationSeverity.Ok).Max();

    private static void Add(List<Interpretation> list, InterpretationRule rule, double value)
    {
        var fired = InterpretationEvaluator.Evaluate(rule, new InterpretationContext(value));
        // A rule that matches no range adds nothing.
        if (fired is not null) list.Add(fired);
    }
}

/// <summary>
/// Side store carrying <see cref="Interpretation"/> evaluations attached to a produced result block.
/// </summary>
public static class DoeInterpretationStore
{
    /// <summary>
    /// Weak keys let the interpretations be collected together with their block, so the store does
    /// not keep blocks alive.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<GroupBlock, IReadOnlyList<Interpretation>> Map = new();

    /// <summary>Remember the interpretations for a produced result block.</summary>
    public static void Set(GroupBlock? group, IReadOnlyList<Interpretation> interpretations)
    {
        if (group is null) return;
        // Remove then Add replaces an existing entry, because Add throws for a key already
        // present.
        Map.Remove(group);
        // A null list is stored as empty, so Get separates "recorded as none" from "never
        // recorded".
        Map.Add(group, interpretations ?? Array.Empty<Interpretation>());
    }

    /// <summary>Take back the interpretations of a produced result block, if any were recorded.</summary>
    public static IReadOnlyList<Interpretation>? Get(GroupBlock? group)
        => group is null == false && Map.TryGetValue(group!, out var list) ? list : null;
}
