/*
 * Immutable set of numeric inputs that callers look up by name.
 */
namespace Dortetro.Output.Help;

public sealed record InterpretationContext(
    double Value,
    int NRows = 0,
    int NGroups = 0,
    IReadOnlyDictionary<string, double>? Extra = null)
{
    /// <summary>
    /// Three fixed names map to the record's own values, so unset counts read as 0; any other name
    /// comes from Extra, giving NaN when Extra is null or lacks the key.
    /// </summary>
    public double Resolve(string name) => name switch
    {
        "value" => Value,
        "nRows" => NRows,
        "nGroups" => NGroups,
        _ => Extra is not null && Extra.TryGetValue(name, out double v) ? v : double.NaN,
    };
}
