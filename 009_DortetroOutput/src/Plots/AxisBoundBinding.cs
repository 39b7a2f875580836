using Dortetro.Output.References;

namespace Dortetro.Output.Plots;

/// <summary>Axis binding: min/max of an axis bound to BindableValue&lt;double&gt;.</summary>
public sealed class AxisBoundBinding
{
    /// <summary>
    /// Min and Max default to NaN, which marks each as not set.
    /// </summary>
    public AxisId Axis { get; set; }

    /// <summary>Defaults to NaN.</summary>
    public BindableValue<double> Min { get; set; } = new(double.NaN);

    /// <summary>Defaults to NaN.</summary>
    public BindableValue<double> Max { get; set; } = new(double.NaN);
}
