using System.Globalization;
using ObtaRen.Core.Constraints;
using ObtaRen.Core.Design;
using ObtaRen.Core.Localization;
using ObtaRen.Core.Models;
using ObtaRen.Core.Optimal;

namespace ObtaRen.Core.Augmentation;

/// <summary>
/// Augmentation recipe 4 — optimal augmentation of an existing plan to a chosen model.
/// </summary>
/// <remarks>
/// <para>
/// Given an existing plan and a model the user wants to fit, find the
/// <paramref name="options">N additional runs</paramref> that, joined to the existing plan, optimise the
/// chosen criterion of the merged design — while the existing runs stay exactly where they are. The
/// search is delegated to <see cref="CoordinateExchangeDesignBuilder.Augment"/>.
/// </para>
/// <para>
/// At least one additional run is required. The service does not second-guess the requested count; it
/// compares <see cref="DesignInformation"/> before and after and warns when the model is still not
/// estimable or the D-efficiency dropped.
/// </para>
/// </remarks>
public static class OptimalAugmenter
{
    public static OptimalAugmentationResult Augment(
        DesignMatrix design,
        ModelSpec model,
        OptimalAugmentationOptions? options = null,
        ConstraintSet? constraints = null,
        DateTimeOffset? addedAt = null)
    {
        ArgumentNullException.ThrowIfNull(design);
        ArgumentNullException.ThrowIfNull(model);
        options ??= new OptimalAugmentationOptions();
        // Unlike the lack-of-fit recipe, a count below one is an error here.
        if (options.AdditionalRuns < 1)
        {
            throw new DesignAugmentationException("Augment.NeedsOneRun");
        }

        if (model.FactorCount != design.FactorCount)
        {
            throw new DesignAugmentationException("Augment.ModelFactorMismatch", model.FactorCount, design.FactorCount);
        }

        // Information for the seed is taken before the search so the two designs can be compared.
        DesignInformation before = DesignInformation.Evaluate(design, model);
        OptimalDesignResult merged = new CoordinateExchangeDesignBuilder().Augment(
            design,
            model,
            options.AdditionalRuns,
            options.Criterion,
            options.Search,
            constraints,
            addedAt);

        DesignInformation after = DesignInformation.Evaluate(merged.Design, model);

        List<string> warnings = new(merged.Warnings);
        if (!after.IsEstimable)
        {
            warnings.Add(CoreMessages.Localized(
                "Augment.StillNotEstimable", options.AdditionalRuns, after.Parameters));
        }
        else if (before.IsEstimable && after.DEfficiency < before.DEfficiency)
        {
            warnings.Add(CoreMessages.Localized(
                "Augment.DEfficiencyDropped",
                after.DEfficiency.ToString("0.0", CultureInfo.InvariantCulture),
                before.DEfficiency.ToString("0.0", CultureInfo.InvariantCulture)));
        }

        AugmentationResult augmentation = new(
            AugmentationKind.Optimal,
            merged.Design,
            design.RunCount,
            merged.Design.RunCount - design.RunCount,
            warnings,
            null);

        return new OptimalAugmentationResult(augmentation, merged, before, after);
    }
}
