using Dortetro.Output.Values;
using Dortetro.Output.Blocks;

namespace Dortetro.Output.Blocks;

/// <summary>
/// A key/value card: a list of entries, each an emphasized key with its value.
/// </summary>
public sealed class KeyValueBlock : OutputBlock
{
    public override BlockKind Kind => BlockKind.KeyValue;

    public List<KeyValuePairEntry> Pairs { get; set; } = [];
}

/// <summary>
/// One card row. Key defaults to empty, and Value and HelpId may be null.
/// </summary>
public sealed class KeyValuePairEntry
{
    public string Key { get; set; } = string.Empty;

    public OutputValue Value { get; set; }

    public KeyValueEmphasis Emphasis { get; set; }

    public string? HelpId { get; set; }
}
