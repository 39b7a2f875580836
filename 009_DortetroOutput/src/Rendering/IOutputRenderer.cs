/*
 * Renders an OutputDocument to a TView or updates an existing one; render contexts expose this
 * parent renderer.
 */
using Dortetro.Output.Documents;

namespace Dortetro.Output.Rendering;

public interface IOutputRenderer<TView>
{
    TView Render(OutputDocument doc);
    void Update(TView existing, OutputDocument doc);
}

public interface IRenderContext<TView>
{
    IOutputRenderer<TView> Parent { get; }
}
