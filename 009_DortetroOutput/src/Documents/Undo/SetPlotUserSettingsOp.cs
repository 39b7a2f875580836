/*
 * Keeps a plot block's user settings from before and after a change so that undo and redo can swap
 * between them. The constructor stores its own copies of both dictionaries. Each Undo or Redo
 * gives the plot a new copy, so later edits to the plot's dictionary cannot change the stored
 * snapshots.
 */
using System;
using System.Collections.Generic;
using Dortetro.Output.Blocks;

namespace Dortetro.Output.Documents.Undo
{
    public sealed class SetPlotUserSettingsOp : IOutputDocumentOp
    {
        private readonly PlotBlock _plot;
        private readonly Dictionary<string, string> _oldSettings;
        private readonly Dictionary<string, string> _newSettings;

        public SetPlotUserSettingsOp(
            PlotBlock plot,
            IReadOnlyDictionary<string, string> oldSettings,
            IReadOnlyDictionary<string, string> newSettings)
        {
            _plot = plot ?? throw new ArgumentNullException(nameof(plot));
            _oldSettings = Clone(oldSettings ?? throw new ArgumentNullException(nameof(oldSettings)));
            _newSettings = Clone(newSettings ?? throw new ArgumentNullException(nameof(newSettings)));
        }

        public void Undo(OutputDocument document)
        {
            _plot.UserSettings = Clone(_oldSettings);
        }

        public void Redo(OutputDocument document)
        {
            _plot.UserSettings = Clone(_newSettings);
        }

        private static Dictionary<string, string> Clone(IReadOnlyDictionary<string, string> src)
        {
            // The copy always uses an ordinal comparer, whatever comparer the source had, so
            // lookups on the result are case-sensitive; the initial capacity is the source count.
            var dict = new Dictionary<string, string>(src.Count, StringComparer.Ordinal);
            foreach (var kv in src)
                dict[kv.Key] = kv.Value;
            return dict;
        }
    }
}
