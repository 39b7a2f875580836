namespace Dortetro.Output.Blocks;

/// <summary>
/// Kind of an <see cref="OutputBlock"/>. Renderers dispatch on this enum.
/// </summary>
public enum BlockKind
{
    /// <summary>
    /// When written numerically, inserting a member shifts every later value.
    /// </summary>
    Text,
    SectionHeader,
    KeyValue,
    Table,
    Plot,
    Code,
    Annotation,          // sibling of Text/TextBlock
    Group,
    Action,              // clickable link
    BulkSummary,
    Conversation,        // chat-message rendering
    BulkDescriptive,
    BulkDescriptiveGrouped,
    Unknown,             // forward-compat fallback for unrecognized variants in the vocabulary
}
