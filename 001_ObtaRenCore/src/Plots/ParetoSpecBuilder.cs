using System.Text.Json.Nodes;
using ObtaRen.Core.Analysis;
using Dortetro.GraphicPlots.Plotly.Models;

namespace ObtaRen.Core.Plots;

/// <summary>
/// Builds the Pareto-plot specs.
///
/// This is a sibling of <see cref="ResponseSurfaceSpecBuilder"/> on purpose: the shapes, annotations
/// and reference lines are not part of the plotly spec model, so the whole document is serialized,
/// patched in raw, and re-serialized through <see cref="ResponseSurfaceSpecBuilder.AsOutputJson"/>.
/// </summary>
public static class ParetoSpecBuilder
{
    private const string BelowColor = "rgb(150,160,172)";
    private const string AboveColor = "rgb(240,146,42)";
    private const string BonferroniColor = "rgb(191,31,31)";
    private const string LimitColor = "rgb(198,40,40)";

    /// <summary>The plot as a plotly spec; the caller serializes it with <see cref="PlotlySpec.ToJson"/>.</summary>
    public static PlotlySpec Build(ParetoPlotData data)
    {
        ArgumentNullException.ThrowIfNull(data);

        var spec = new PlotlySpec
        {
            Data =
            {
                new PlotlyTrace
                {
                    Type = "bar",
                    X = data.Bars.Select(b => b.Label).ToList(),
                    Y = data.Bars.Select(b => b.Value).ToList(),
                    Marker = new PlotlyMarker
                    {
                        // Unselected terms are grey; selected ones are orange, or red above the Bonferroni limit.
                        Color = data.Bars.Select(b => !data.IsSelected(b)
                            ? BelowColor
                            : b.ExceedsBonferroni ? BonferroniColor : AboveColor).ToList(),
                    },
                    Text = data.Bars.Select(b => b.IsPositive ? "+" : "−").ToList(),
                    TextPosition = "outside",
                    TextFont = new PlotlyFont { Size = 11 },
                    // The index travels in customdata so a click event can be mapped back to a bar.
                    CustomData = data.Bars.Select((b, i) => new List<double> { i, b.Effect })
                        .ToList(),
                    HoverTemplate = "%{x}<br>" + StatisticName(data.Scale) +
                                    " = %{y:.3f}<br>Effekt = %{customdata[1]:.4g}<extra></extra>",
                    ShowLegend = false,
                },
            },
            Layout =
            {
                ShowLegend = false,
                XAxis = new PlotlyAxis
                {
                    Title = new PlotlyTitle { Text = "Effekt (" + data.ResponseName + ")" },
                    TickAngle = -45,
                    TickFont = new PlotlyFont { Size = 10 },
                },
                YAxis = new PlotlyAxis
                {
                    Title = new PlotlyTitle { Text = StatisticName(data.Scale) },
                    ZeroLine = true,
                },
            },
        };

        return spec;
    }

    /// <summary>
    /// The plot as the complete output JSON, with the limit lines and their labels patched in.
    /// </summary>
    public static string BuildJson(ParetoPlotData data)
    {
        ArgumentNullException.ThrowIfNull(data);

        // Build is serialized and parsed back so shapes and annotations, which the spec model
        // lacks, can be set on the raw layout object.
        var root = JsonNode.Parse(Build(data).ToJson())!.AsObject();
        var layout = root["layout"]!.AsObject();

        var shapes = new JsonArray();
        var annotations = new JsonArray();

        // Two reference lines, the ordinary limit and the Bonferroni limit, each drawn in its own
        // colour with a matching label.
        foreach (var (value, label, color) in new[]
        {
            (data.Limit, LimitLabel(data.Scale), LimitColor),
            (data.BonferroniLimit, BonferroniLabel(data.Scale), BonferroniColor),
        })
        {
            // A limit that is NaN or infinite is skipped, so a plot with no limits ends up with
            // empty shapes and annotations arrays instead of lines at invalid heights.
            if (!double.IsFinite(value))
            {
                continue;
            }

            // A shapes line spans the full x domain, so it needs no curve data
            // and redraws with the plot on resize.
            shapes.Add(new JsonObject
            {
                ["type"] = "line",
                ["xref"] = "x domain",
                ["yref"] = "y",
                ["x0"] = 0.0,
                ["x1"] = 1.0,
                ["y0"] = value,
                ["y1"] = value,
                ["line"] = new JsonObject { ["color"] = color, ["width"] = 1.5, ["dash"] = "dash" },
                ["layer"] = "above",
            });

            // The label sits at the right edge of the plot area and just above its line, because
            // xanchor is right and yanchor is bottom.
            annotations.Add(new JsonObject
            {
                ["xref"] = "x domain",
                ["yref"] = "y",
                ["x"] = 1.0,
                ["y"] = value,
                ["text"] = label,
                ["showarrow"] = false,
                ["xanchor"] = "right",
                ["yanchor"] = "bottom",
                ["font"] = new JsonObject { ["size"] = 10, ["color"] = color },
            });
        }

        // Both arrays are assigned unconditionally, replacing any shapes or annotations already
        // present in the serialized layout.
        layout["shapes"] = shapes;
        layout["annotations"] = annotations;

        // Output goes through the response-surface helper so both builders produce the same output
        // JSON form.
        return ResponseSurfaceSpecBuilder.AsOutputJson(root.ToJsonString());
    }

    /// <summary>
    /// "|t| nach Lenth" only on the Lenth scale; plain "|t|" otherwise.
    /// </summary>
    private static string StatisticName(ParetoScale scale)
        => scale is ParetoScale.Lenth or ParetoScale.LenthT ? "|t| nach Lenth" : "|t|";

    /// <summary>
    /// On the Lenth scale the lines are labelled ME and SME; otherwise they carry the German names
    /// of the t limit and the Bonferroni limit.
    /// </summary>
    private static string LimitLabel(ParetoScale scale)
        => scale is ParetoScale.Lenth or ParetoScale.LenthT ? "ME" : "t-Grenze";

    private static string BonferroniLabel(ParetoScale scale)
        => scale is ParetoScale.Lenth or ParetoScale.LenthT ? "SME" : "Bonferroni-Grenze";
}
