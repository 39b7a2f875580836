/*
 * Implements IPlotImageRenderer with an already completed task. It ignores the spec, size, format
 * and cancellation token, so nothing is rendered or awaited.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Dortetro.Output.Export;

/// <summary>
/// No-op fallback that always returns <see langword="null"/>.
/// </summary>
public sealed class NullPlotImageRenderer : IPlotImageRenderer
{
    /// <summary>
    /// A single shared instance is enough because the class holds no state.
    /// </summary>
    public static readonly NullPlotImageRenderer Instance = new();

    public Task<byte[]?> RenderAsync(
        string plotlySpecJson,
        int widthPx,
        int heightPx,
        string format,
        CancellationToken cancellationToken = default) =>
        Task.FromResult<byte[]?>(null);
}
