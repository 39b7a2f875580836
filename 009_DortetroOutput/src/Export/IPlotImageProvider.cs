/*
 * Captures a PlotBlock as image bytes at a given pixel size and format.
 */
using Dortetro.Output.Blocks;

namespace Dortetro.Output.Export;

public interface IPlotImageProvider
{
    byte[] Capture(PlotBlock block, int widthPx, int heightPx, string format);
}
