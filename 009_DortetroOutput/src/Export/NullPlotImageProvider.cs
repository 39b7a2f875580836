/*
 * A plot image provider that never supplies an image, so the PDF exporter draws its text
 * placeholder for every plot.
 */
using Dortetro.Output.Blocks;

namespace Dortetro.Output.Export;

public sealed class NullPlotImageProvider : IPlotImageProvider
{
    public static readonly NullPlotImageProvider Instance = new();

    public byte[]? Capture(PlotBlock block, int widthPx, int heightPx, string format) => null;
}
