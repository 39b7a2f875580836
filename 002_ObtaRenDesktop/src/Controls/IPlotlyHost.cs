using System.Threading;
using System.Threading.Tasks;

namespace ObtaRen.Desktop.Controls;

/// <summary>The browser side of a <see cref="PlotlySpecView"/>: Plotly.js's toImage on the shown plot.</summary>
public interface IPlotlyHost
{
    /// <summary>The plot as a data uri (e.g. <c>data:image/png;base64,…</c>), or null while it is not drawn yet.</summary>
    Task<string?> ExportImageAsync(string format, int width, int height, string background, CancellationToken cancellationToken);
}
