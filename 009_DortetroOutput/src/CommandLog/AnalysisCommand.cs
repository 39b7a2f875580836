using System.Collections.Generic;

namespace Dortetro.Output.CommandLog;

public sealed record AnalysisCommand : ActionCommand
{
    public string ParameterTypeName { get; init; } = string.Empty;

    /// <summary>
    /// Being a string, this is saved as escaped text inside the entry, not as nested JSON.
    /// </summary>
    public string ParameterJson { get; init; } = string.Empty;

    /// <summary>
    /// instance → plot-key → json-value
    /// </summary>
    public Dictionary<
        string,                          // instance, e.g. "Map1"
        Dictionary<string, string>       // key → json value
    >
    PlotUserSettingsByKey { get; init; } = new();
}
