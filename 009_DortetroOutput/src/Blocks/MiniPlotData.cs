namespace Dortetro.Output.Blocks;

/// <summary>
/// Data behind a mini-plot; each <see cref="MiniPlotKind"/> has its own derived record.
/// </summary>
public abstract record MiniPlotData
{
    /// <summary>Placeholder for a mini-plot that carries no data.</summary>
    public static MiniPlotData Empty { get; } = new EmptyData();

    private sealed record EmptyData : MiniPlotData;
}
