/*
 * Builds an OutputDocument through chained calls that append blocks to the list on top of a scope
 * stack, whose bottom is the document's Blocks or, for a sub-builder, one group's children.
 * Consecutive Param/PValue calls collect into one buffered key-value block, and
 * TableHeader/TableRow calls into one buffered table. Most other calls flush these buffers first,
 * so blocks keep call order, and Build flushes whatever remains. SectionHeader without an id holds
 * its text until the next appended block, which takes it as its outline title. Group runs a
 * callback inside the group's scope and turns a thrown exception into an error block.
 */
using Dortetro.Output.Blocks;
using Dortetro.Output.Documents;
using Dortetro.Output.Options;
using Dortetro.Output.Plots;
using Dortetro.Output.References;
using Dortetro.Output.Values;
using System.Globalization;

namespace Dortetro.Output.Builders;

public sealed class OutputDocumentBuilder {

    /// <summary>
    /// The one document every builder sharing it writes into; Build returns this same instance.
    /// </summary>
    private readonly OutputDocument _document;
    /// <summary>
    /// One counter shared by all prefixes, so ids run "kv-1", "table-2", "text-3" rather than
    /// restarting per prefix.
    /// </summary>
    private int _autoIdCounter;
    /// <summary>
    /// Set only by CreateSecondarySheet; when present, NextId delegates to it so parent and sheet
    /// draw ids from one counter.
    /// </summary>
    private OutputDocumentBuilder? _idSource;
    /// <summary>
    /// Group pushes and pops around its callback, and EnsureSecondarySheet/EndSecondarySheet do the
    /// same by hand.
    /// </summary>
    private readonly Stack<List<OutputBlock>> _scope = new();

    // Buffered state for the "TableHeader + TableRow + Build" idiom
    private TableBlock? _pendingTable;
    /// <summary>
    /// At most one of the two buffers is non-null at a time, since Param-style calls flush the
    /// table and TableHeader flushes the key-value block.
    /// </summary>
    private KeyValueBlock? _pendingKv;

    // T034 — pending auto-placed header from SectionHeader(text)
    private string? _pendingChromeTitle;

    /// <summary>
    /// Starts a new document with its own counter, so ids begin at 1.
    /// </summary>
    public OutputDocumentBuilder(string title = "") {
        _document = new OutputDocument { Title = title };
        _scope.Push(_document.Blocks);
    }

    /// <summary>
    /// Continues an existing document; new blocks go after those already in its Blocks, and the id
    /// counter starts at 1 again.
    /// </summary>
    public OutputDocumentBuilder(OutputDocument seed) {
        _document = seed ?? throw new ArgumentNullException(nameof(seed));
        _scope.Push(_document.Blocks);
    }

    /// <summary>
    /// Lets a sub-builder append into a group of a shared document while sharing the document's Id
    /// for block references. When created by CreateSecondarySheet it draws ids from the parent
    /// builder, so ids do not repeat those of the parent.
    /// </summary>
    internal OutputDocumentBuilder(OutputDocument sharedDocument, List<OutputBlock> scopeBlocks) {
        _document = sharedDocument ?? throw new ArgumentNullException(nameof(sharedDocument));
        _scope.Push(scopeBlocks ?? throw new ArgumentNullException(nameof(scopeBlocks)));
    }

    /// <summary>
    /// Adds a top-level group straight to the document's Blocks, whatever this builder's current
    /// scope, without going through AppendBlock, so no pending section title is attached to it.
    /// </summary>
    public OutputDocumentBuilder CreateSecondarySheet(string name, bool collapsedByDefault = false) {
        FlushPending();
        var group = new GroupBlock {
            BlockId = NextId("secondary"),
            Title = name ?? string.Empty,
            Level = 1,
            CollapsedByDefault = collapsedByDefault,
            IsCollapsed = collapsedByDefault,
            OutlineTitle = name,
            OutlineIconKind = OutlineIconKind.Section,
        };
        _document.Blocks.Add(group);
        // The returned builder has its own buffers and pending title, so the caller must call its
        // Build to flush them into the group.
        return new OutputDocumentBuilder(_document, group.Children) { _idSource = this };
    }

    /// <summary>
    /// Buffered blocks are flushed before the pending title so that one of them can take the title
    /// as its outline title; in the reverse order the title would always become a standalone
    /// header.
    /// </summary>
    public OutputDocument Build() {
        FlushPending();
        FlushPendingChromeTitle();
        return _document;
    }

    /// <summary>
    /// Null becomes an empty title.
    /// </summary>
    public OutputDocumentBuilder Title(string text) {
        FlushPending();
        _document.Title = text ?? string.Empty;
        return this;
    }

    /// <summary>
    /// With a blockId the header is appended at once; without one, only the text is held for the
    /// next block.
    /// </summary>
    public OutputDocumentBuilder SectionHeader(string text, int level = 1, string? blockId = null) {
        FlushPending();
        if (!string.IsNullOrEmpty(blockId)) {
            FlushPendingChromeTitle();
            AppendBlock(new SectionHeaderBlock {
                BlockId = blockId!,
                Level = level,
                Text = text,
                OutlineTitle = text,
                OutlineIconKind = OutlineIconKind.Section
            });
            return this;
        }
        // An earlier title that no block took becomes a standalone header here, so two consecutive
        // id-less calls keep both titles.
        FlushPendingChromeTitle();
        _pendingChromeTitle = text;
        return this;
    }

    public OutputDocumentBuilder SubSectionHeader(string text, string? blockId = null)
        => SectionHeader(text, 2, blockId);

    /// <summary>
    /// Adds to the current key-value buffer, or starts one whose id is taken now but which is
    /// appended only on the next flush; Param, Text, Param therefore gives two separate key-value
    /// blocks.
    /// </summary>
    public OutputDocumentBuilder Param(string label, object? value, KeyValueEmphasis emphasis = KeyValueEmphasis.Normal) {
        FlushPendingTable();
        _pendingKv ??= new KeyValueBlock { BlockId = NextId("kv") };
        _pendingKv.Pairs.Add(new KeyValuePairEntry {
            Key = label ?? string.Empty,
            Value = ToOutputValue(value),
            Emphasis = emphasis,
        });
        return this;
    }

    /// <summary>
    /// Applies to the most recently added pair in the buffer; after a flush, or before any pair, it
    /// does nothing.
    /// </summary>
    public OutputDocumentBuilder ParamHelpId(string helpId) {
        if (_pendingKv is not null && _pendingKv.Pairs.Count > 0) {
            _pendingKv.Pairs[^1].HelpId = helpId;
        }
        return this;
    }

    /// <summary>
    /// The digits argument is not read here. A p-value is shown Strong only when strictly below
    /// alpha: 0.03 with 0.05 is Strong, 0.05 is Normal, and NaN is Normal because the comparison is
    /// false.
    /// </summary>
    public OutputDocumentBuilder PValue(
        string label,
        double pValue,
        int digits = 4,
        double alpha = 0.05,
        string? warningHint = null) {
        FlushPendingTable();
        _pendingKv ??= new KeyValueBlock { BlockId = NextId("kv") };
        // A non-null warningHint switches to the variant that carries the hint inside the value.
        _pendingKv.Pairs.Add(new KeyValuePairEntry {
            Key = label ?? string.Empty,
            Value = warningHint is null
                ? OutputValue.FromPValue(pValue, alpha)
                : OutputValue.FromPValueWithWarning(pValue, alpha, warningHint),
            Emphasis = pValue < alpha ? KeyValueEmphasis.Strong : KeyValueEmphasis.Normal,
        });
        return this;
    }

    /// <summary>
    /// Same buffering and emphasis rule as PValue, but always built through the assumption-specific
    /// value factory, which receives the hint even when it is null.
    /// </summary>
    public OutputDocumentBuilder AssumptionPValue(
        string label,
        double pValue,
        double alpha = 0.05,
        string? warningHint = null) {
        FlushPendingTable();
        _pendingKv ??= new KeyValueBlock { BlockId = NextId("kv") };
        _pendingKv.Pairs.Add(new KeyValuePairEntry {
            Key = label ?? string.Empty,
            Value = OutputValue.FromAssumptionPValue(pValue, alpha, warningHint),
            Emphasis = pValue < alpha ? KeyValueEmphasis.Strong : KeyValueEmphasis.Normal,
        });
        return this;
    }

    /// <summary>
    /// Routed through Param, so it joins the current key-value buffer; p equal to alpha gives "No".
    /// </summary>
    public OutputDocumentBuilder Significance(double pValue, double alpha = 0.05)
        => Param(
            Preferences.Loc.T("Output.Builder.Significant"),
            pValue < alpha ? Preferences.Loc.T("Output.Value.Yes") : Preferences.Loc.T("Output.Value.No"),
            pValue < alpha ? KeyValueEmphasis.Strong : KeyValueEmphasis.Normal);

    /// <summary>
    /// Empty text returns before flushing, so any buffered block stays open and later Param calls
    /// still extend it.
    /// </summary>
    public OutputDocumentBuilder SummaryHeader(string text, string? blockId = null) {
        if (string.IsNullOrEmpty(text)) {
            return this;
        }
        FlushPending();
        AppendBlock(new TextBlock {
            BlockId = blockId ?? NextId("summary"),
            Style = TextBlockStyle.Summary,
            Content = { new InlineRun { Text = text } },
            OutlineTitle = Preferences.Loc.T("Output.Builder.Outline.TlDr"),
            OutlineIconKind = OutlineIconKind.Note,
        });
        return this;
    }

    public OutputDocumentBuilder PlainLanguageSummary(string text, string? blockId = null) {
        if (string.IsNullOrEmpty(text)) {
            return this;
        }
        FlushPending();
        AppendBlock(new TextBlock {
            BlockId = blockId ?? NextId("plain-summary"),
            Style = TextBlockStyle.Body,
            Content = { new InlineRun { Text = text } },
            OutlineTitle = Preferences.Loc.T("Output.Builder.Outline.Klartext"),
            OutlineIconKind = OutlineIconKind.Note,
        });
        return this;
    }

    public OutputDocumentBuilder PlainLanguageNote(string text, string? blockId = null) {
        if (string.IsNullOrEmpty(text)) {
            return this;
        }
        FlushPending();
        AppendBlock(new TextBlock {
            BlockId = blockId ?? NextId("plain-note"),
            Style = TextBlockStyle.Note,
            Content = { new InlineRun { Text = text } },
        });
        return this;
    }

    /// <summary>
    /// Whitespace-only methods or results count as absent; when nothing is present, no group is
    /// created.
    /// </summary>
    public OutputDocumentBuilder PublicationSection(
        string? methods,
        string? results,
        IReadOnlyList<string>? references = null,
        string? blockId = null) {
        var hasMethods = !string.IsNullOrWhiteSpace(methods);
        var hasResults = !string.IsNullOrWhiteSpace(results);
        var hasReferences = references is { Count: > 0 };
        if (!hasMethods && !hasResults && !hasReferences) {
            return this;
        }
        FlushPending();
        // The group gets the fixed id "publication" unless one is given, and each part is a
        // bold-prefixed text followed by its copy button.
        Group(Preferences.Loc.T("Output.Builder.Publication"), level: 1, collapsedByDefault: false, configure: g => {
            if (hasMethods) {
                g.TextWithBoldPrefix(Preferences.Loc.T("Output.Builder.Publication.Methods"), methods!,
                    TextBlockStyle.Body, "publication-methods", parseInlineMarkdown: true);
                g.PublicationCopyAction(Preferences.Loc.T("Output.Builder.Publication.CopyMethods"),
                    "methods", methods!);
            }
            if (hasResults) {
                g.TextWithBoldPrefix(Preferences.Loc.T("Output.Builder.Publication.Results"), results!,
                    TextBlockStyle.Body, "publication-results", parseInlineMarkdown: true);
                g.PublicationCopyAction(Preferences.Loc.T("Output.Builder.Publication.CopyResults"),
                    "results", results!);
            }
            if (hasReferences) {
                // Blank entries are dropped before joining: ["A", " ", "B"] gives "A\nB". When
                // every entry is blank, no references block is written.
                var joined = string.Join("\n", references!.Where(r => !string.IsNullOrWhiteSpace(r)));
                if (joined.Length > 0) {
                    g.TextWithBoldPrefix(Preferences.Loc.T("Output.Builder.Publication.References"), joined!,
                        TextBlockStyle.Body, "publication-references", parseInlineMarkdown: true);
                    g.PublicationCopyAction(Preferences.Loc.T("Output.Builder.Publication.CopyReferences"),
                        "references", joined);
                }
            }
        }, blockId: blockId ?? "publication");
        return this;
    }

    /// <summary>
    /// The button's payload carries the part name and the full text, so the action handler can act
    /// without looking the block up.
    /// </summary>
    private OutputDocumentBuilder PublicationCopyAction(string caption, string target, string text) {
        FlushPending();
        AppendBlock(new ActionBlock {
            BlockId = NextId("publication-copy"),
            Label = string.Empty,
            Buttons = [
                new ActionButton {
                    Caption = caption,
                    ActionKind = "publication-copy",
                    Payload = new Dictionary<string, string> {
                        ["target"] = target,
                        ["text"] = text
                    }
                }
            ],
            OutlineIconKind = OutlineIconKind.Note,
        });
        return this;
    }

    public OutputDocumentBuilder MethodDescription(string text, string? blockId = null) {
        if (string.IsNullOrEmpty(text)) {
            return this;
        }
        FlushPending();
        AppendBlock(new TextBlock {
            BlockId = blockId ?? NextId("method"),
            Style = TextBlockStyle.Note,
            Content = { new InlineRun { Text = text } },
            OutlineIconKind = OutlineIconKind.Note,
        });
        return this;
    }

    // Table idiom: TableHeader(...) → TableRow(...) [1..n] → Build
    public OutputDocumentBuilder TableHeader(params string[] headers)
        => TableHeader(headers, TableRole.Generic);

    public OutputDocumentBuilder TableHeader(
        string[] headers,
        TableRole role,
        string[]? columnTags = null,
        string? blockId = null,
        string? outlineTitle = null) {
        // Both buffers are flushed, so a new header always starts a separate table, after any
        // buffered key-value block.
        FlushPendingKv();
        FlushPendingTable();
        _pendingTable = new TableBlock {
            BlockId = blockId ?? NextId("table"),
            SemanticRole = role,
            OutlineTitle = outlineTitle,
            OutlineIconKind = OutlineIconKind.Table,
        };
        // Every column starts as Numeric; a columnTags array shorter than headers leaves the extra
        // columns with an empty tag, and null headers become empty names.
        for (var i = 0; i < headers.Length; i++) {
            _pendingTable.Headers.Add(headers[i] ?? string.Empty);
            var tag = columnTags is not null && i < columnTags.Length ? columnTags[i] : string.Empty;
            _pendingTable.Columns.Add(new OutputColumn {
                Name = headers[i] ?? string.Empty,
                Tag = tag,
                Kind = ColumnKind.Numeric,
            });
        }
        return this;
    }

    /// <summary>
    /// Applies only to the buffered table; once it has been flushed the call is ignored.
    /// </summary>
    public OutputDocumentBuilder TableAnalysisScope(string scope) {
        if (_pendingTable is null) {
            return this;
        }
        _pendingTable.AnalysisScope = scope;
        return this;
    }

    /// <summary>
    /// An index outside the buffered table's columns is ignored silently instead of throwing.
    /// </summary>
    public OutputDocumentBuilder TableColumnKind(int columnIndex, ColumnKind kind) {
        if (_pendingTable is null || columnIndex < 0 || columnIndex >= _pendingTable.Columns.Count) {
            return this;
        }
        _pendingTable.Columns[columnIndex].Kind = kind;
        return this;
    }

    public OutputDocumentBuilder TableColumnHelpId(int columnIndex, string helpId) {
        if (_pendingTable is null || columnIndex < 0 || columnIndex >= _pendingTable.Columns.Count) {
            return this;
        }
        _pendingTable.Columns[columnIndex].HelpId = helpId;
        return this;
    }

    public OutputDocumentBuilder TableRow(params object?[] values)
        => TableRow(rowTag: null, values: values);

    /// <summary>
    /// Without a prior header, the first row sets the column count: three values give columns
    /// "Col1", "Col2", "Col3".
    /// </summary>
    public OutputDocumentBuilder TableRow(string? rowTag, params object?[] values) {
        if (_pendingTable is null) {
            var headerNames = new string[values.Length];
            for (var i = 0; i < values.Length; i++) {
                headerNames[i] = "Col" + (i + 1).ToString(CultureInfo.InvariantCulture);
            }
            TableHeader(headerNames);
        }
        var table = _pendingTable!;
        // The loop runs over the columns, not the values: surplus values are dropped and missing
        // ones become Missing, so each column's Values list keeps one entry per row.
        for (var i = 0; i < table.Columns.Count; i++) {
            var rawValue = i < values.Length ? values[i] : null;
            var value = i < values.Length ? ToOutputValue(values[i]) : OutputValue.Missing;
            // Only raw floating values qualify; ints map to Long and skip this, and a NaN has
            // already become Missing.
            if (table.Columns[i].Kind == ColumnKind.PValue
                && value.Kind == OutputValueKind.Double
                && rawValue is not OutputValue) {
                // Heuristic conversion for raw doubles in p-value columns; if callers
                // pass a prepared OutputValue (with warningHint) we keep it untouched.
                value = OutputValue.FromPValue(value.Double, alpha: 0.05);
            }
            table.Columns[i].Values.Add(value);
        }
        // RowTags and RowHelpIds grow with each row, which keeps them parallel to the column
        // values.
        table.RowTags.Add(rowTag ?? string.Empty);
        table.RowHelpIds.Add(null);
        return this;
    }

    /// <summary>
    /// Targets the last added row only.
    /// </summary>
    public OutputDocumentBuilder TableRowHelpId(string helpId) {
        if (_pendingTable is null || _pendingTable.RowHelpIds.Count == 0) {
            return this;
        }
        _pendingTable.RowHelpIds[^1] = helpId;
        return this;
    }

    /// <summary>
    /// Attaches to the last added row: after three rows and column 1 the key is "2|1". A later call
    /// for the same cell replaces the earlier plot.
    /// </summary>
    public OutputDocumentBuilder TableRowPlot(int columnIndex, MiniPlotBlock plot) {
        if (_pendingTable is null) {
            return this;
        }
        if (_pendingTable.RowTags.Count == 0) {
            return this;
        }
        if (columnIndex < 0 || columnIndex >= _pendingTable.Columns.Count) {
            return this;
        }
        var rowIndex = _pendingTable.RowTags.Count - 1;
        _pendingTable.CellPlots[TableBlock.CellKey(rowIndex, columnIndex)] = plot;
        return this;
    }

    public OutputDocumentBuilder TableCellStyle(int columnIndex, CellStyle style) {
        if (_pendingTable is null) {
            return this;
        }
        if (_pendingTable.RowTags.Count == 0) {
            return this;
        }
        if (columnIndex < 0 || columnIndex >= _pendingTable.Columns.Count) {
            return this;
        }
        // A null style is ignored, so the dictionary never holds null entries.
        if (style is null) {
            return this;
        }
        var rowIndex = _pendingTable.RowTags.Count - 1;
        _pendingTable.CellStyles[TableBlock.CellKey(rowIndex, columnIndex)] = style;
        return this;
    }

    /// <summary>
    /// Empty code returns before anything is written, so the label alone is never emitted.
    /// </summary>
    public OutputDocumentBuilder CodeBlock(string? label, string code, CodeLanguage language = CodeLanguage.Plain) {
        if (string.IsNullOrEmpty(code)) {
            return this;
        }
        FlushPending();
        // The label becomes a level-3 header with the Code icon, just before the code block.
        if (!string.IsNullOrEmpty(label)) {
            AppendBlock(new SectionHeaderBlock {
                BlockId = NextId("section"),
                Level = 3,
                Text = label!,
                OutlineTitle = label,
                OutlineIconKind = OutlineIconKind.Code,
            });
        }
        AppendBlock(new CodeBlock { BlockId = NextId("code"), Language = language, Source = code, OutlineIconKind = OutlineIconKind.Code });
        return this;
    }

    public OutputDocumentBuilder ItalicBlock(string? label, string text) {
        if (string.IsNullOrEmpty(text)) {
            return this;
        }
        FlushPending();
        if (!string.IsNullOrEmpty(label)) {
            // This header sets no icon kind, unlike the one in CodeBlock.
            AppendBlock(new SectionHeaderBlock { BlockId = NextId("section"), Level = 2, Text = label!, OutlineTitle = label });
        }
        AppendBlock(new TextBlock {
            BlockId = NextId("text"),
            Style = TextBlockStyle.Italic,
            Content = { new InlineRun { Kind = InlineRunKind.Italic, Text = text } },
        });
        return this;
    }

    public OutputDocumentBuilder Text(string text, TextBlockStyle style = TextBlockStyle.Body) {
        if (string.IsNullOrEmpty(text)) {
            return this;
        }
        FlushPending();
        AppendBlock(new TextBlock {
            BlockId = NextId("text"),
            Style = style,
            Content = { new InlineRun { Text = text } },
        });
        return this;
    }

    /// <summary>
    /// The content runs are, in order, a bold prefix, a single space run, then the body as one run
    /// or as the runs InlineMarkdown.Parse returns; an empty prefix drops the first two.
    /// </summary>
    public OutputDocumentBuilder TextWithBoldPrefix(
        string boldPrefix,
        string body,
        TextBlockStyle style = TextBlockStyle.Body,
        string? blockId = null,
        bool parseInlineMarkdown = false) {
        if (string.IsNullOrEmpty(body)) {
            return this;
        }
        FlushPending();
        var block = new TextBlock {
            BlockId = blockId ?? NextId("text"),
            Style = style,
        };
        if (!string.IsNullOrEmpty(boldPrefix)) {
            block.Content.Add(new InlineRun { Kind = InlineRunKind.Bold, Text = boldPrefix });
            block.Content.Add(new InlineRun { Text = " " });
        }
        if (parseInlineMarkdown) {
            foreach (var run in InlineMarkdown.Parse(body)) {
                block.Content.Add(run);
            }
        } else {
            block.Content.Add(new InlineRun { Text = body });
        }
        AppendBlock(block);
        return this;
    }

    public OutputDocumentBuilder MiniPlot(
        MiniPlotKind kind,
        MiniPlotData data,
        string? caption = null,
        string? tooltip = null,
        double width = 110,
        double height = 60,
        string? blockId = null,
        string? onClickBlockId = null,
        OutputDepth? minDepth = null,
        Action<MiniPlotBlock>? setup = null) {
        FlushPending();
        // Null data becomes MiniPlotData.Empty, so the block always has data.
        var block = new MiniPlotBlock {
            BlockId = blockId ?? NextId("miniplot"),
            PlotKind = kind,
            Data = data ?? MiniPlotData.Empty,
            Caption = caption,
            Tooltip = tooltip,
            Width = width,
            Height = height,
            OnClickBlockId = onClickBlockId,
            MinimumDepth = minDepth,
        };
        // setup runs before AppendBlock, so an OutlineTitle it sets decides whether a pending
        // section title is absorbed or emitted as its own header.
        setup?.Invoke(block);
        AppendBlock(block);
        return this;
    }

    public OutputDocumentBuilder MiniPlotsRow(
        string? title,
        IEnumerable<MiniPlotBlock> plots,
        string? blockId = null,
        OutputDepth? minDepth = null) {
        FlushPending();
        var row = new MiniPlotsRowBlock {
            BlockId = blockId ?? NextId("miniplots-row"),
            Title = title,
            OutlineTitle = title,
            OutlineIconKind = OutlineIconKind.Plot,
            MinimumDepth = minDepth,
        };
        // The plots sequence is enumerated once, here; a null title leaves the outline title
        // empty, so the row can take a pending section title.
        foreach (var plot in plots) {
            row.Plots.Add(plot);
        }
        AppendBlock(row);
        return this;
    }

    /// <summary>
    /// The flush first makes a buffered table or key-value block the last block, so a note added
    /// right after TableRow or Param targets it.
    /// </summary>
    public OutputDocumentBuilder Annotation(string note) {
        FlushPending();
        var current = _scope.Peek();
        if (current.Count == 0) {
            return this;
        }
        // The target is the last block in the current scope only, and it is referenced by document
        // id plus block id; an empty scope adds nothing.
        var host = current[^1];
        AppendBlock(new AnnotationBlock {
            BlockId = NextId("anno"),
            Target = new BlockRef(_document.Id, host.BlockId),
            Note = note ?? string.Empty,
            OutlineIconKind = OutlineIconKind.Note,
        });
        return this;
    }

    /// <summary>
    /// Affects the block just completed: Param, WithDepth, Param sets the depth on the first
    /// key-value block, and the second Param starts a new one.
    /// </summary>
    public OutputDocumentBuilder WithDepth(OutputDepth depth) {
        FlushPending();
        var current = _scope.Peek();
        if (current.Count == 0) {
            return this;
        }
        current[^1].MinimumDepth = depth;
        return this;
    }

    public OutputDocumentBuilder WithAssumption(bool passed, string? failedTestSummary = null) {
        FlushPending();
        var current = _scope.Peek();
        if (current.Count == 0) {
            return this;
        }
        // Applies only when the last block is a group, usually one just made by Group; otherwise
        // nothing changes.
        if (current[^1] is not GroupBlock group) {
            return this;
        }
        group.IsAssumptionGroup = true;
        group.AssumptionPassed = passed;
        group.FailedTestSummary = failedTestSummary;
        return this;
    }

    // Visual spacing placeholder; renderers may interpret or ignore.
    public OutputDocumentBuilder BlankRow(int count = 1) {
        FlushPending();
        // We don't emit any block; renderers handle their own layout spacing if needed.
        return this;
    }

    /// <summary>
    /// preferredHeight defaults to 0. The block holds a reference to the plot by id and type hint,
    /// not the plot data.
    /// </summary>
    public OutputDocumentBuilder Plot(
        Guid plotId,
        string? plotTypeHint = null,
        string? outlineTitle = null,
        double preferredHeight = 0,
        Action<PlotBlock>? setup = null) {
        FlushPending();
        var block = new PlotBlock {
            BlockId = NextId("plot"),
            PreferredHeight = preferredHeight,
            OutlineTitle = outlineTitle,
            OutlineIconKind = OutlineIconKind.Plot,
            PlotRef = new PlotReference {
                PlotId = plotId,
                PlotTypeHint = plotTypeHint,
            },
        };
        // Runs before appending for the same outline-title reason as in MiniPlot.
        setup?.Invoke(block);
        AppendBlock(block);
        return this;
    }

    public OutputDocumentBuilder Action(string label, IEnumerable<ActionButton> buttons) {
        FlushPending();
        AppendBlock(new ActionBlock {
            BlockId = NextId("action"),
            Label = label ?? string.Empty,
            Buttons = buttons is null ? [] : [.. buttons],
            OutlineIconKind = OutlineIconKind.Note,
        });
        return this;
    }

    public OutputDocumentBuilder Group(
        string title,
        int level = 1,
        bool collapsedByDefault = false,
        Action<OutputDocumentBuilder>? configure = null,
        string? blockId = null,
        string? helpText = null,
        string? interpretationText = null,
        OutputDepth? minDepth = null,
        bool isVisible = true,
        bool useCard = true) {
        FlushPending();
        var group = new GroupBlock {
            BlockId = blockId ?? NextId("group"),
            Title = title ?? string.Empty,
            Level = level,
            CollapsedByDefault = collapsedByDefault,
            IsCollapsed = collapsedByDefault,
            IsVisible = isVisible,
            OutlineTitle = title,
            OutlineIconKind = OutlineIconKind.Section,
            HelpText = helpText,
            InterpretationText = interpretationText,
            MinimumDepth = minDepth,
            ShowHelp = !string.IsNullOrWhiteSpace(helpText),
            ShowInterpretation = !string.IsNullOrWhiteSpace(interpretationText),
            ShowChrome = useCard,
        };
        // The group is appended before its children are built, so it takes any pending section
        // title and sits before its own content.
        AppendBlock(group);
        if (configure is not null) {
            // Sharing this builder means calls inside configure use the same buffers and counter
            // but write into the group's Children.
            _scope.Push(group.Children);
            try {
                configure(this);
            } catch (OperationCanceledException) {
                // Cooperative cancellation must never be swallowed into an error block.
                throw;
            } catch (Exception ex) {
                // SC-004: a faulting section degrades to a per-section error block so the
                // rest of the report still renders rather than the whole run failing.
                DiscardPending();
                // Blocks already appended inside the group remain; the error block goes directly
                // into Children, bypassing AppendBlock.
                group.Children.Add(SectionErrorBlock(group, ex));
            } finally {
                // Flushing before the pop lands buffered content inside the group rather than
                // after it; after a fault the buffers are already empty. The pop also runs on a
                // rethrown cancellation, so the scope stack stays balanced.
                FlushPending();
                _scope.Pop();
            }
        }
        return this;
    }

    /// <summary>
    /// The localized template receives the exception type name as {0} and its message as {1}.
    /// </summary>
    private TextBlock SectionErrorBlock(GroupBlock group, Exception ex)
        => new() {
            BlockId = NextId("section-error"),
            Style = TextBlockStyle.Error,
            OutlineTitle = "⚠",
            Content = [
                new InlineRun {
                    Text = string.Format(CultureInfo.CurrentCulture,
                        Preferences.Loc.T("Output.Builder.SectionError"), ex.GetType().Name, ex.Message)
                }
            ]
        };

    /// <summary>
    /// Each call appends a new top-level group and redirects this builder into it until
    /// EndSecondarySheet.
    /// </summary>
    public OutputDocumentBuilder EnsureSecondarySheet(string name, bool collapsedByDefault = false) {
        FlushPending();
        var group = new GroupBlock {
            BlockId = NextId("secondary"),
            Title = name ?? string.Empty,
            Level = 1,
            CollapsedByDefault = collapsedByDefault,
            IsCollapsed = collapsedByDefault,
            OutlineTitle = name,
            OutlineIconKind = OutlineIconKind.Section,
        };
        _document.Blocks.Add(group);
        _scope.Push(group.Children);
        return this;
    }

    public OutputDocumentBuilder EndSecondarySheet() {
        FlushPending();
        // The bottom scope is never popped, so extra calls are harmless and the builder always has
        // a list to write into.
        if (_scope.Count > 1) {
            _scope.Pop();
        }
        return this;
    }

    /// <summary>
    /// Every block appended through the builder passes here, which is where a pending id-less
    /// section title is resolved.
    /// </summary>
    public void AppendBlock(OutputBlock block) {
        // T034 — attach pending chrome title to first sibling without its own outline title
        if (_pendingChromeTitle is not null) {
            if (string.IsNullOrEmpty(block.OutlineTitle)) {
                block.OutlineTitle = _pendingChromeTitle;
                // Only blocks whose icon kind is Auto are switched to Section; an explicit kind is
                // kept.
                if (block.OutlineIconKind == OutlineIconKind.Auto) {
                    block.OutlineIconKind = OutlineIconKind.Section;
                }
            } else {
                // First sibling already wants its own outline presence — fall back to
                // standalone SectionHeaderBlock for the pending title (FR-003b).
                _scope.Peek().Add(new SectionHeaderBlock {
                    BlockId = NextId("section"),
                    Level = 1,
                    Text = _pendingChromeTitle,
                    OutlineTitle = _pendingChromeTitle,
                    OutlineIconKind = OutlineIconKind.Section
                });
            }
            // Cleared in both branches, so a title is used by at most one block.
            _pendingChromeTitle = null;
        }
        _scope.Peek().Add(block);
    }

    // ---------- helpers ----------

    private string NextId(string prefix)
        => _idSource is not null ? _idSource.NextId(prefix) : $"{prefix}-{++_autoIdCounter}";

    /// <summary>
    /// Because at most one buffer is filled, this order doesn't change the output order.
    /// </summary>
    private void FlushPending() {
        FlushPendingTable();
        FlushPendingKv();
    }

    // Drops uncommitted table/kv state without emitting it. Used when a section's
    // content faults mid-flight so no partially-built block leaks through unprefixed
    // (SC-004: one faulting section never corrupts sibling or following content).
    private void DiscardPending() {
        _pendingTable = null;
        _pendingKv = null;
        // The pending title is dropped too, so a faulting section's title doesn't pass to the next
        // block.
        _pendingChromeTitle = null;
    }

    // T034 — flush a pending SectionHeader(text) at the end of build if no sibling absorbed it
    private void FlushPendingChromeTitle() {
        if (_pendingChromeTitle is null) {
            return;
        }
        // Written straight to the current scope, since going through AppendBlock would check the
        // pending title again.
        _scope.Peek().Add(new SectionHeaderBlock {
            BlockId = NextId("section"),
            Level = 1,
            Text = _pendingChromeTitle,
            OutlineTitle = _pendingChromeTitle,
            OutlineIconKind = OutlineIconKind.Section
        });
        _pendingChromeTitle = null;
    }

    private void FlushPendingTable() {
        if (_pendingTable is null) {
            return;
        }
        // The table's id was taken when its header was set, so its number can be lower than that
        // of blocks appended between header and flush.
        AppendBlock(_pendingTable);
        _pendingTable = null;
    }

    private void FlushPendingKv() {
        if (_pendingKv is null) {
            return;
        }
        AppendBlock(_pendingKv);
        _pendingKv = null;
    }

    /// <summary>
    /// NaN maps to Missing but infinities stay doubles, uint fits into long, and types not listed,
    /// such as ulong or DateTime, are formatted as invariant-culture strings through IFormattable;
    /// an OutputValue passes through unchanged.
    /// </summary>
    public static OutputValue ToOutputValue(object? value)
        => value switch {
            null => OutputValue.Missing,
            OutputValue ov => ov,
            double d => double.IsNaN(d) ? OutputValue.Missing : OutputValue.FromDouble(d),
            float f => float.IsNaN(f) ? OutputValue.Missing : OutputValue.FromDouble(f),
            decimal dec => OutputValue.FromDouble((double)dec),
            long l => OutputValue.FromLong(l),
            int i => OutputValue.FromLong(i),
            short sh => OutputValue.FromLong(sh),
            byte by => OutputValue.FromLong(by),
            uint ui => OutputValue.FromLong(ui),
            bool b => OutputValue.FromBool(b),
            string s => OutputValue.FromString(s),
            IFormattable formattable => OutputValue.FromString(formattable.ToString(null, CultureInfo.InvariantCulture)),
            _ => OutputValue.FromString(value.ToString() ?? string.Empty),
        };
}
