namespace Dortetro.Output.Blocks;

/// <summary>
/// A conversation: the user's prompt and the assistant's reply as one output block, with the
/// tool calls made during the turn kept apart.
/// </summary>
public sealed class ConversationBlock : OutputBlock
{
    /// <summary>
    /// Kind is fixed to Conversation for every instance. Strings default to empty and ToolCalls to
    /// a new empty list, so a fresh block reads without null checks; only ReasoningText and each
    /// call's ResultPreview can be null. SnapshotUtc reads the clock when the object is
    /// constructed, so a deserialized or copied block keeps whatever value is assigned.
    /// </summary>
    public override BlockKind Kind => BlockKind.Conversation;

    /// <summary>The user's message, verbatim.</summary>
    public string UserPrompt { get; set; } = string.Empty;

    /// <summary>The assistant's final response (any tool calls kept separate below).</summary>
    public string AssistantResponse { get; set; } = string.Empty;

    /// <summary>The model's reasoning for the turn. Null when the model produced none.</summary>
    public string? ReasoningText { get; set; }

    /// <summary>Tool calls the assistant made this turn — name, the arguments it used, the
    /// outcome. Empty for chat-only turns.</summary>
    public List<ConversationToolCall> ToolCalls { get; set; } = [];

    /// <summary>The engine turn this conversation came from.</summary>
    public string TurnId { get; set; } = string.Empty;

    /// <summary>When the record block was created, not when the turn occurred.</summary>
    public DateTimeOffset SnapshotUtc { get; set; } = DateTimeOffset.UtcNow;
}

/// <summary>
/// One tool call the assistant made during a conversational turn — name, the arguments it used,
/// the outcome.
/// </summary>
public sealed class ConversationToolCall
{
    /// <summary>The tool that was called.</summary>
    public string ToolName { get; set; } = string.Empty;

    /// <summary>The arguments the assistant used, as the JSON it supplied.</summary>
    public string ArgsJson { get; set; } = string.Empty;

    /// <summary>A one-line outcome — the card the tool returned, or the error it failed with.</summary>
    public string? ResultPreview { get; set; }

    /// <summary>True when the tool call failed.</summary>
    public bool IsError { get; set; }
}
