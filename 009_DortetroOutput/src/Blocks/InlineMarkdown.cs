/*
 * Parses markdown with Markdig and flattens it into InlineRun spans tagged Text, Bold or Italic.
 * Parse requires every top-level block to be a paragraph and hands its inlines to TryWalk, which
 * recurses into emphasis. Append merges adjacent same-kind text. Any unsupported shape, empty
 * result or thrown exception returns the whole input as one plain run.
 */
using Markdig;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;

namespace Dortetro.Output.Blocks;

/// <summary>
/// Renders prose markdown as marked-up inline runs. Paragraphs, emphasis, code spans and
/// line breaks are walked into runs; any other markdown shape falls back to the raw text
/// as a single run.
/// </summary>
public static class InlineMarkdown
{
    /// <summary>
    /// One shared, reusable pipeline.
    /// </summary>
    private static readonly MarkdownPipeline Pipeline =
        new MarkdownPipelineBuilder()
            .Build();

    /// <summary>
    /// Null or empty input yields an empty list, not a fallback run.
    /// </summary>
    public static IReadOnlyList<InlineRun> Parse(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return [];
        }

        try
        {
            var document = Markdown.Parse(text, Pipeline);
            var runs = new List<InlineRun>();
            bool first = true;
            foreach (var block in document)
            {
                // One heading or list anywhere discards the runs built so far and returns the
                // whole text raw.
                if (block is not ParagraphBlock paragraph || paragraph.Inline == null)
                {
                    return RawFallback(text);
                }
                // Paragraphs after the first are separated by a blank line, merged into the
                // previous run when that run is Text.
                if (!first)
                {
                    Append(runs, InlineRunKind.Text, "\n\n");
                }
                first = false;
                if (!TryWalk(paragraph.Inline, InlineRunKind.Text, runs))
                {
                    return RawFallback(text);
                }
            }
            return runs.Count > 0 ? runs : RawFallback(text);
        }
        catch
        {
            return RawFallback(text);
        }
    }

    private static IReadOnlyList<InlineRun> RawFallback(string text) =>
        [new() { Text = text }];

    private static bool TryWalk(ContainerInline container, InlineRunKind kind, List<InlineRun> runs)
    {
        for (var inline = container.FirstChild; inline != null; inline = inline.NextSibling)
        {
            switch (inline)
            {
                case LiteralInline literal:
                    Append(runs, kind, literal.Content.ToString());
                    break;
                case LineBreakInline:
                    Append(runs, kind, "\n");
                    break;
                case CodeInline code:
                    Append(runs, kind, code.Content);
                    break;
                case EmphasisInline emphasis:
                {
                    // Two or more delimiters (**x**) mean bold and one (*x*) means italic. Nested
                    // emphasis takes the inner kind, so bold inside italic yields Bold runs.
                    var child = emphasis.DelimiterCount >= 2 ? InlineRunKind.Bold : InlineRunKind.Italic;
                    if (!TryWalk(emphasis, child, runs))
                    {
                        return false;
                    }
                    break;
                }
                // Any other inline, such as a link or image, aborts the walk so Parse falls back
                // to raw text.
                default:
                    return false;
            }
        }
        return true;
    }

    private static void Append(List<InlineRun> runs, InlineRunKind kind, string text)
    {
        if (text.Length == 0)
        {
            return;
        }
        // Adjacent runs never share a kind; for example, Text "a" followed by Text "\n" becomes
        // one run "a\n".
        if (runs.Count > 0 && runs[^1].Kind == kind)
        {
            runs[^1].Text += text;
            return;
        }
        runs.Add(new InlineRun { Kind = kind, Text = text });
    }
}
