namespace Dortetro.DataTable;

/// <summary>
/// Determines which grading tier (if any) the user's <see cref="ColumnMetadata"/>
/// assigns to a numeric value. Priority order matches <see cref="LimitedValueService"/>:
/// Plausibility (hard knowledge) ≻ Detection (statistical, calibrated) ≻ Spec
/// (visualization only). NaN/missing is always <see cref="LimitViolation.None"/>;
/// <c>meta</c> = null is also <see cref="LimitViolation.None"/>.
/// </summary>
public static class LimitClassifier
{
    /// <summary>
    /// The order mirrors LimitedValueService: the first tier that matches is returned, so a value
    /// outside both plausibility and spec reports only Plausibility. Outlier limits are not graded
    /// here.
    /// </summary>
    public static LimitViolation Classify(double value, ColumnMetadata? meta)
    {
        if (meta is null)
        {
            return LimitViolation.None;
        }

        if (double.IsNaN(value))
        {
            return LimitViolation.None;
        }

        // The Has flag gates each tier, so bounds that are set while their flag is false are
        // ignored, just as in the service.
        if (meta.HasPlausibility && IsOutside(value, meta.PlausibilityMin, meta.PlausibilityMax))
        {
            return LimitViolation.Plausibility;
        }

        if (meta.HasDetection && IsOutside(value, meta.DetectionMin, meta.DetectionMax))
        {
            return LimitViolation.Detection;
        }

        if (meta.HasSpec && IsOutside(value, meta.SpecMin, meta.SpecMax))
        {
            return LimitViolation.Spec;
        }

        return LimitViolation.None;
    }

    /// <summary>
    /// A null bound means that side is open. For example, min 1 and max null makes 5 inside and 0.5
    /// outside.
    /// </summary>
    private static bool IsOutside(double value, double? min, double? max)
    {
        if (min.HasValue && value < min.Value)
        {
            return true;
        }

        if (max.HasValue && value > max.Value)
        {
            return true;
        }

        return false;
    }
}
