/*
 * Maps a BlockVisibility to two answers, whether a block is emitted and whether it starts
 * collapsed, and wraps OutputDocumentBuilder.Group so callers can pass the setting straight
 * through.
 */
using Dortetro.Output.Builders;

namespace Dortetro.Output.Options;

public static class BlockVisibilityExtensions
{
    public static bool Show(this BlockVisibility v) => v != BlockVisibility.Hidden;
    /// <summary>
    /// Throws for Hidden or any value other than Visible and CollapsedByDefault, so it must only
    /// run after Show has returned true.
    /// </summary>
    public static bool Collapsed(this BlockVisibility v) => v switch
    {
        BlockVisibility.Visible => false,
        BlockVisibility.CollapsedByDefault => true,
        _ => throw new System.InvalidOperationException("Hidden blocks must not be emitted.")
    };

    public static void GroupIf(this OutputDocumentBuilder builder, BlockVisibility visibility,
        string title, int level, System.Action<OutputDocumentBuilder> content)
    {
        // This early return keeps Hidden away from Collapsed, which would otherwise throw. Visible
        // leads to Group(title, level, false, content) and CollapsedByDefault leads to true.
        if (!visibility.Show()) return;
        builder.Group(title, level, visibility.Collapsed(), content);
    }
}
