/*
 * Renders blocks of one BlockKind into a view of type TView, given a render context.
 */
using Dortetro.Output.Blocks;

namespace Dortetro.Output.Rendering;

public interface IBlockRenderer<TView>
{
    BlockKind Kind { get; }
    TView Render(OutputBlock block, IRenderContext<TView> ctx);
}
