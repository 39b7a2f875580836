/*
 * Declares a log that holds an ordered, read-only list of ActionCommand entries and lets callers
 * append, bulk-load, clear, replace plots and update plot settings, with Changed raised on edits;
 * the sink interface only records commands.
 */
using System;
using System.Collections.Generic;

namespace Dortetro.Output.CommandLog;

public interface ICommandLog
{
    IReadOnlyList<ActionCommand> Commands { get; }
    void Append(ActionCommand command);
    void LoadFrom(IEnumerable<ActionCommand> commands);
    void Clear();
    void AppendReplacingPlot(PlotCommand command);
    bool TryUpdateAnalysisPlotSettings(
        Guid commandId,
        string plotKey,
        IReadOnlyDictionary<string, string> userSettings);
    event EventHandler Changed;
}

public interface ICommandLogSink
{
    void Record(ActionCommand command);
}
