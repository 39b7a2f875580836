using Dortetro.Output.Values;

namespace Dortetro.Output.References;

/// <summary>
/// Record of resolution of a feature/path/scope to an OutputValue.
/// </summary>
public readonly record struct ResolveResult(bool Success, OutputValue Value, string? Error)
{
    /// <summary>
    /// Success always leaves Error null.
    /// </summary>
    public static ResolveResult Ok(OutputValue v) => new(true, v, null);
    /// <summary>
    /// Failure carries OutputValue.Missing as its value, alongside the message.
    /// </summary>
    public static ResolveResult Fail(string message) => new(false, OutputValue.Missing, message);
}
