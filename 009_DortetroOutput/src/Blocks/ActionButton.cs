using System.Collections.Generic;

namespace Dortetro.Output.Blocks;

/// <summary>
/// One clickable button; the host dispatches on ActionKind and reads its Payload.
/// </summary>
public sealed class ActionButton
{
    public string Caption { get; set; } = string.Empty;

    public string ActionKind { get; set; } = string.Empty;

    public Dictionary<string, string> Payload { get; set; } = new();
}
