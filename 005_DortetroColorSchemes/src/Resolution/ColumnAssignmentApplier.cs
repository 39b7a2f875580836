/*
 * Computes per-row colour updates for one assignment. Continuous assignments map each number to a
 * 0–1 position on a scale; other assignments hash row values onto a categorical palette. Both
 * paths ask ShouldOverride for each row, so existing manual and spec-violation colours are kept
 * according to the assignment's policy. Rows with non-finite or empty values get no entry, and the
 * map is empty when the scheme or the data is missing.
 */
using System.Globalization;
using Dortetro.ColorSchemes.Domain;
using Dortetro.ColorSchemes.Services;

namespace Dortetro.ColorSchemes.Resolution;

/// <summary>
/// Given the current column source + existing manual colours, computes the
/// per-row colour updates for a colour assignment.
/// </summary>
public static class ColumnAssignmentApplier
{
    /// <summary>
    /// Row indices in both dictionaries are positions in the value lists. NumericValues also serves
    /// as the source for categorical assignments when CategoricalValues is null.
    /// </summary>
    public sealed record ApplyInputs(
        ColorAssignment Assignment,
        IReadOnlyList<double>? NumericValues,
        IReadOnlyList<string?>? CategoricalValues,
        IReadOnlyDictionary<int, string> ExistingManualColors,
        IReadOnlyDictionary<int, string> ExistingSpecViolationColors);

    /// <summary>Returns a map from row index to hex colour for the assignment.</summary>
    public static IReadOnlyDictionary<int, string> Compute(
        ApplyInputs inputs,
        IColorSchemeService service)
    {
        if (inputs == null) throw new ArgumentNullException(nameof(inputs));
        if (service == null) throw new ArgumentNullException(nameof(service));

        var updates = new Dictionary<int, string>();
        var assign = inputs.Assignment;

        if (assign.Kind == ColorSchemeKind.Continuous)
        {
            var scale = service.GetContinuousScale(assign.SchemeId);
            // An unknown scheme id or a missing numeric column gives an empty map.
            if (scale == null || inputs.NumericValues == null) return updates;

            // Starting from the infinities lets the first finite value set each bound. An explicit
            // ScaleMin or ScaleMax is kept, and only the missing bound is scanned.
            double min = assign.ScaleMin ?? double.PositiveInfinity;
            double max = assign.ScaleMax ?? double.NegativeInfinity;
            if (assign.ScaleMin == null || assign.ScaleMax == null)
            {
                foreach (var v in inputs.NumericValues)
                {
                    if (!double.IsFinite(v)) continue;
                    if (assign.ScaleMin is null && v < min) min = v;
                    if (assign.ScaleMax is null && v > max) max = v;
                }
            }
            // This also rejects data with a single distinct value, since min equal to max would
            // divide by zero below; for example, all values 3 give no updates.
            if (!double.IsFinite(min) || !double.IsFinite(max) || min >= max) return updates;

            for (int i = 0; i < inputs.NumericValues.Count; i++)
            {
                if (!ShouldOverride(i, inputs)) continue;
                double v = inputs.NumericValues[i];
                if (!double.IsFinite(v)) continue;
                // For example, values 2, 5, 10 with no explicit range give min 2 and max 10, so 5
                // maps to t = 0.375, or 0.625 when the scale is reversed.
                double t = (v - min) / (max - min);
                if (assign.ReverseScale) t = 1.0 - t;
                // Clamping matters with an explicit range: with ScaleMin 0 and ScaleMax 4, the
                // value 10 gives t = 2.5 and is sampled at 1.
                if (t < 0) t = 0;
                if (t > 1) t = 1;
                updates[i] = ContinuousScaleSampler.SampleAt(scale, t);
            }
            return updates;
        }

        // Categorical or Manual-without-rule.
        var palette = service.GetCategoricalPalette(assign.SchemeId);
        if (palette == null) return updates;

        var values = inputs.CategoricalValues;
        // Numbers are keyed by their round-trip invariant text, so 0.1 becomes "0.1" in any
        // culture; non-finite values become null and are skipped below.
        if (values == null && inputs.NumericValues != null)
        {
            // Numeric values are turned into round-trip invariant strings.
            var asStrings = new string?[inputs.NumericValues.Count];
            for (int i = 0; i < inputs.NumericValues.Count; i++)
                asStrings[i] = double.IsFinite(inputs.NumericValues[i])
                    ? inputs.NumericValues[i].ToString("R", CultureInfo.InvariantCulture)
                    : null;
            values = asStrings;
        }
        if (values == null) return updates;

        var cleaned = new List<string>(values.Count);
        // Nulls become empty strings so that cleaned keeps one entry per row and colours[i] lines
        // up with values[i].
        foreach (var v in values) cleaned.Add(v ?? string.Empty);
        var colours = CategoricalPaletteCycler.ColorsByHash(palette, cleaned);

        for (int i = 0; i < values.Count; i++)
        {
            if (!ShouldOverride(i, inputs)) continue;
            // Empty or null values are still hashed but get no colour.
            if (string.IsNullOrEmpty(values[i])) continue;
            updates[i] = colours[i];
        }
        return updates;
    }

    /// <summary>
    /// Any policy value not listed returns false, so nothing is recoloured under it.
    /// </summary>
    private static bool ShouldOverride(int i, ApplyInputs inputs)
    {
        switch (inputs.Assignment.ManualOverrides)
        {
            case ManualOverridePolicy.PreserveAllManual:
                // PreserveAllManual protects both manual and spec-violation colours, while
                // KeepLimitsOnly protects only spec-violation colours.
                return !inputs.ExistingManualColors.ContainsKey(i)
                    && !inputs.ExistingSpecViolationColors.ContainsKey(i);
            case ManualOverridePolicy.KeepLimitsOnly:
                return !inputs.ExistingSpecViolationColors.ContainsKey(i);
            case ManualOverridePolicy.OverrideAll:
                return true;
            default:
                return false;
        }
    }
}
