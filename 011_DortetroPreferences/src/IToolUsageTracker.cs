using System.Collections.Generic;

namespace Dortetro.Preferences;

/// <summary>
/// Records tool invocation counts and reports the most-invoked tools.
/// Option A of the BBB taxonomy plan (see
/// <c>doc/plan/cross_milestone_bbb_taxonomy_navigation_plan.md</c> §11.6):
/// usage data lives in a separate JSON file under
/// <c>%LOCALAPPDATA%\Dortetro\ToolUsage.json</c> so it stays clear of the
/// cross-machine <c>preferences.json</c> file.
/// </summary>
public interface IToolUsageTracker
{
    /// <summary>Increment usage counter for a tool by Name.
    /// Best-effort persistence: I/O failures are swallowed so
    /// a usage record can never break tool execution.</summary>
    void RecordUsage(string toolName);

    /// <summary>Return up to <paramref name="n"/> tool Names ordered by
    /// descending usage count (ties broken alphabetically). Returns an
    /// empty list when no usage data exists, never throws.</summary>
    IReadOnlyList<string> GetTopN(int n);

    /// <summary>Clear every counter and delete the persisted file. Used by
    /// the optional "Reset tool usage" item in Settings.</summary>
    void Reset();
}
