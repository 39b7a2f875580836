using System;
using System.Globalization;
using System.Net;
using System.Text;
using Dortetro.Output.Blocks;
using Dortetro.Output.Values;
using Dortetro.Preferences;

namespace Dortetro.Output.Export;

/// <summary>
/// Zet een <see cref="OutputBlock"/> om naar HTML. Plot-blokken vragen via de
/// <see cref="IPlotImageProvider"/> een PNG-bron (data-URL). Alle tekst wordt
/// via <see cref="WebUtility.HtmlEncode(string)"/> ge-escaped; hrefs worden
/// bovendien gesaneerd (XSS-hardening).
/// </summary>
public static class OutputBlockHtmlRenderer
{
    /// <summary>
    /// Rendert een enkel blok naar een HTML-string. Alle renders delen
    /// dezelfde logica als <see cref="Render(OutputBlock, StringBuilder, IPlotImageProvider, ExportOptions)"/>;
    /// zie daar voor cultuur/parameter-semantiek.
    /// </summary>
    public static string Render(OutputBlock block, IPlotImageProvider? plotImages = null, ExportOptions? options = null)
    {
        var sb = new StringBuilder();
        Render(block, sb, plotImages, options);
        return sb.ToString();
    }

    /// <summary>
    /// Rendert een enkel block naar de gegeven <see cref="StringBuilder"/>.
    ///
    /// <para>
    /// <paramref name="options"/> levert de cultuur voor de getallenweergave
    /// (<see cref="ExportOptions.FormatCulture"/>); zonder opgegeven
    /// <paramref name="options"/> wordt <see cref="ExportOptions.Default"/> gebruikt.
    /// De opties worden doorgegeven aan geneste blokken in groepen.
    /// </para>
    /// </summary>
    public static void Render(OutputBlock block, StringBuilder sb, IPlotImageProvider? plotImages = null, ExportOptions? options = null)
    {
        // A null provider is swapped for NullPlotImageProvider.Instance, so the renderers below
        // never have to null-check it.
        var images = plotImages ?? NullPlotImageProvider.Instance;
        // FormatCulture voedt direct de getallenweergave (decimaalscheidingstekens).
        var culture = (options ?? ExportOptions.Default).FormatCulture;
        switch (block)
        {
            case SectionHeaderBlock h: RenderHeader(h, sb); break;
            case TextBlock t: RenderText(t, sb); break;
            case CodeBlock c: RenderCode(c, sb); break;
            case KeyValueBlock kv: RenderKeyValue(kv, sb, culture); break;
            case TableBlock tb: RenderTable(tb, sb, culture); break;
            case AnnotationBlock an: RenderAnnotation(an, sb); break;
            case GroupBlock g: RenderGroup(g, sb, images, options); break;
            case PlotBlock p: RenderPlot(p, sb, images); break;
            // Unhandled block kinds still produce visible output, a div holding the encoded Kind
            // name, rather than being dropped silently.
            default: sb.Append("<div class=\"ana-unknown-block\">").Append(E(block.Kind.ToString())).Append("</div>"); break;
        }
    }

    private static void RenderHeader(SectionHeaderBlock h, StringBuilder sb)
    {
        // Levels outside 1..6 would produce an invalid tag such as <h0> or <h9>, so they fall back
        // to h2.
        int lvl = h.Level >= 1 && h.Level <= 6 ? h.Level : 2;
        sb.Append("<h").Append(lvl).Append('>').Append(E(h.Text)).Append("</h").Append(lvl).Append('>');
    }

    private static void RenderText(TextBlock t, StringBuilder sb)
    {
        // The Style enum name, lower-cased, becomes part of the CSS class. For example, a style
        // named Note gives "ana-text-note".
        sb.Append("<p class=\"ana-text ana-text-").Append(t.Style.ToString().ToLowerInvariant()).Append("\">");
        foreach (var run in t.Content) RenderInline(run, sb);
        sb.Append("</p>");
    }

    private static void RenderInline(InlineRun run, StringBuilder sb)
    {
        switch (run.Kind)
        {
            case InlineRunKind.Bold:
                sb.Append("<strong>").Append(E(run.Text)).Append("</strong>");
                break;
            case InlineRunKind.Italic:
                sb.Append("<em>").Append(E(run.Text)).Append("</em>");
                break;
            case InlineRunKind.Hyperlink:
                // The href is sanitized first and then HTML-encoded as well. Sanitizing decides
                // whether the link may be clickable, and encoding keeps quotes and ampersands from
                // breaking the attribute.
                var safeHref = SanitizeHref(run.Href);
                if (safeHref is null)
                {
                    // Onveilige href (javascript:/data:/...) → tekst wordt
                    // (veilig) getoond, maar zonder klikbare link.
                    sb.Append("<a href=\"#\" class=\"ana-link-blocked\">").Append(E(run.Text)).Append("</a>");
                }
                else
                {
                    sb.Append("<a href=\"").Append(E(safeHref)).Append("\">").Append(E(run.Text)).Append("</a>");
                }
                break;
            case InlineRunKind.Ref:
                sb.Append("<span class=\"ana-ref\">").Append(E(run.Text)).Append("</span>");
                break;
            case InlineRunKind.PValue:
                sb.Append("<span class=\"ana-pvalue\">").Append(E(run.Text)).Append("</span>");
                break;
            default:
                sb.Append(E(run.Text));
                break;
        }
    }

    private static void RenderCode(CodeBlock c, StringBuilder sb)
    {
        sb.Append("<pre class=\"ana-code ana-code-").Append(c.Language.ToString().ToLowerInvariant())
          .Append("\"><code>").Append(E(c.Source)).Append("</code></pre>");
    }

    private static void RenderKeyValue(KeyValueBlock kv, StringBuilder sb, CultureInfo culture)
    {
        sb.Append("<dl class=\"ana-kv\">");
        foreach (var kvp in kv.Pairs)
        {
            sb.Append("<dt>").Append(E(kvp.Key)).Append("</dt>");
            sb.Append("<dd class=\"ana-kv-").Append(kvp.Emphasis.ToString().ToLowerInvariant()).Append("\">")
              .Append(E(FormatValue(kvp.Value, culture))).Append("</dd>");
        }
        sb.Append("</dl>");
    }

    private static void RenderTable(TableBlock tb, StringBuilder sb, CultureInfo culture)
    {
        sb.Append("<table class=\"ana-table\"><thead><tr>");
        foreach (var h in tb.Headers) sb.Append("<th>").Append(E(h)).Append("</th>");
        sb.Append("</tr></thead><tbody>");
        // Rijen = max kolomlengte.
        int rows = 0;
        // Columns may have different lengths. The table gets as many rows as the longest column,
        // and shorter columns are padded with empty Missing cells. For example, columns of 3 and 5
        // values give 5 rows, and rows 4 and 5 of the first column are empty.
        foreach (var c in tb.Columns) if (c.Values.Count > rows) rows = c.Values.Count;
        for (int r = 0; r < rows; r++)
        {
            sb.Append("<tr>");
            foreach (var c in tb.Columns)
            {
                var v = r < c.Values.Count ? c.Values[r] : OutputValue.Missing;
                sb.Append("<td>").Append(E(FormatValue(v, culture))).Append("</td>");
            }
            sb.Append("</tr>");
        }
        sb.Append("</tbody></table>");
    }

    private static void RenderAnnotation(AnnotationBlock an, StringBuilder sb)
    {
        sb.Append("<aside class=\"ana-annotation\">").Append(E(an.Note)).Append("</aside>");
    }

    private static void RenderGroup(GroupBlock g, StringBuilder sb, IPlotImageProvider images, ExportOptions? options)
    {
        sb.Append("<details class=\"ana-group\"");
        // The details element is open unless the group asks to start collapsed.
        if (!g.CollapsedByDefault) sb.Append(" open");
        sb.Append(">");
        if (!string.IsNullOrEmpty(g.Title))
            sb.Append("<summary>").Append(E(g.Title)).Append("</summary>");
        foreach (var child in g.Children)
            Render(child, sb, images, options);
        // A whitespace-only interpretation is skipped, while the title above is only skipped when
        // it is null or empty.
        if (!string.IsNullOrWhiteSpace(g.InterpretationText))
            sb.Append("<p class=\"ana-interpretation\">").Append(E(g.InterpretationText)).Append("</p>");
        sb.Append("</details>");
    }

    private static void RenderPlot(PlotBlock p, StringBuilder sb, IPlotImageProvider images)
    {
        sb.Append("<figure class=\"ana-plot\">");
        if (!string.IsNullOrEmpty(p.OutlineTitle))
            sb.Append("<figcaption>").Append(E(p.OutlineTitle)).Append("</figcaption>");
        // The plot is always requested at a fixed 720x480 PNG size, whatever size it is shown at.
        var png = images.Capture(p, 720, 480, "png");
        // When the provider returns nothing or an empty array, a localized placeholder is rendered
        // so the figure still appears.
        if (png is not null && png.Length > 0)
        {
            var b64 = Convert.ToBase64String(png);
            // The alt text falls back to "plot" only when OutlineTitle is null. An empty title
            // gives an empty alt.
            sb.Append("<img alt=\"").Append(E(p.OutlineTitle ?? "plot"))
              .Append("\" src=\"data:image/png;base64,").Append(b64).Append("\"/>");
        }
        else
        {
            sb.Append("<div class=\"ana-plot-placeholder\">").Append(E(Loc.T("Output.Html.PlotPlaceholder"))).Append("</div>");
        }
        sb.Append("</figure>");
    }

    /// <summary>Veilige HTML-encoding via <see cref="WebUtility.HtmlEncode(string)"/>; null wordt een lege string.</summary>
    private static string E(string? s) => WebUtility.HtmlEncode(s ?? string.Empty);

    /// <summary>
    /// Saneert een href vóór embedding in HTML. Alleen veilige schema's
    /// (http/https/mailto) of schema-loze (relatieve/anker) waarden
    /// blijven toegestaan. Onveilige schema's (javascript:/data:/vbscript:/
    /// file:/...) worden afgewezen met <c>null</c>. Ook waarden met
    /// control-characters (&lt; 0x20, 0x7F), die op sommige browsers als
    /// separator interpreteerbaar zijn, worden afgewezen.
    /// </summary>
    internal static string? SanitizeHref(string? href)
    {
        // Empty and whitespace-only hrefs are rejected like unsafe ones, which makes the caller
        // emit the blocked "#" link.
        if (string.IsNullOrWhiteSpace(href)) return null;
        var trimmed = href.Trim();
        // Verbied control-characters en CR/LF.
        for (int i = 0; i < trimmed.Length; i++)
        {
            char c = trimmed[i];
            // This runs after Trim, so control characters inside the value are still caught, even
            // though leading and trailing whitespace has been removed.
            if (c < 0x20 || c == 0x7F) return null;
        }
        int colon = trimmed.IndexOf(':');
        // A value without a colon cannot carry a scheme, so it is returned trimmed and unchanged.
        if (colon < 0) return trimmed; // schema-vrije (relatieve) URL is altijd veilig
        int slash = trimmed.IndexOf('/');
        int q = trimmed.IndexOf('?');
        // Als de dubbelpunt in een pad-/querysegment staat (na '/' of '?'),
        // is het een relatieve referentie en geen schema.
        if ((slash >= 0 && slash < colon) || (q >= 0 && q < colon)) return trimmed;
        // The scheme comparison ignores case, so "HTTP:" and "Https:" are accepted as well.
        string scheme = trimmed[..colon].ToLowerInvariant();
        return scheme is "http" or "https" or "mailto" ? trimmed : null;
    }

    private static string FormatValue(OutputValue v, CultureInfo culture)
    {
        // Cells and key/value pairs use the compact journal format (G4), not FormatDocument.
        return OutputValueFormatter.FormatJournal(v, culture);
    }
}
