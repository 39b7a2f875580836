using System.Threading;
using System.Threading.Tasks;

namespace Dortetro.Output.Export;

/// <summary>
/// Renders a Plotly spec to a static image (PNG/JPG).
/// </summary>
public interface IPlotImageRenderer
{
    /// <param name="plotlySpecJson">A full Plotly <c>{data,layout,config}</c> JSON object.</param>
    /// <param name="format">"png" or "jpg".</param>
    Task<byte[]> RenderAsync(
        string plotlySpecJson,
        int widthPx,
        int heightPx,
        string format,
        CancellationToken cancellationToken = default);
}
