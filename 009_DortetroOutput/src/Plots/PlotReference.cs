using System;
using System.Collections.Generic;

namespace Dortetro.Output.Plots;

/// <summary>
/// Light-weight reference from an output document to a plot.
/// The actual plot spec is registered in the <see cref="PlotSpecRegistry"/>;
/// the core document only holds the PlotId.
/// </summary>
public sealed class PlotReference
{
    /// <summary>
    /// Key into PlotSpecRegistry; an empty Guid is never stored there.
    /// </summary>
    public Guid PlotId { get; set; }

    /// <summary>Plot type hint (string) for diagnostics; full type info is in the actual PlotSpec.</summary>
    public string? PlotTypeHint { get; set; }

    /// <summary>Axis bindings (min/max are live-bound to cells).</summary>
    public Dictionary<AxisId, AxisBoundBinding> AxisBindings { get; set; } = new();
}
