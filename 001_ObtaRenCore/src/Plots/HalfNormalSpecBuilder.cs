/*
 * Turns half-normal plot data into a Plotly figure. The figure has a reference line through the
 * origin, then the unselected points, then the selected points as separate scatter traces, and a y
 * axis ticked at half-normal quantiles but labelled in percent. BuildJson serializes the spec from
 * Build and parses it back into a mutable JSON tree. It then adds vertical ME and SME limit lines
 * with their labels to the layout. The effect index stored per point is its position in the full
 * point list, so it still identifies the effect after the points are split into two traces.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Dortetro.GraphicPlots.Plotly.Models;

namespace ObtaRen.Core.Plots
{
    /// <summary>
    /// Baut die Plotly-<see cref="PlotlySpec"/> eines Halbnormal-Plots. Die
    /// Effekte werden gruppiert gezeichnet: zuerst die nicht ausgewählten
    /// Rausch-Effekte, dann die aktiven.
    ///
    /// Die beiden Hinweislinien für Mittelwert (ME) und gleichzeitigen
    /// Mittelwert (SME) werden über BuildJson in die JSON-Spec injiziert.
    /// </summary>
    public static class HalfNormalSpecBuilder
    {
        // Blau-Grau für die Rauscheffekte, Signalrot für die aktiven Effekte,
        // Blau für die Referenzgerade, Rot für die Grenzlinien.
        private const string NoiseColor = "rgb(120,132,148)";
        private const string ActiveColor = "rgb(191,31,31)";
        private const string LineColor = "rgb(30,102,192)";
        private const string LimitColor = "rgb(198,40,40)";

        public static PlotlySpec Build(HalfNormalPlotData data)
        {
            ArgumentNullException.ThrowIfNull(data);
            PlotlySpec spec = new();
            // Holds the largest Quantile, which is the y value of the points, or 1.0 when the list
            // is empty.
            double maxX = data.Points.Count > 0 ? data.Points.Max(p => p.Quantile) : 1.0;

            // Referenzgerade durch den Ursprung mit Steigung SE, bis zum äußersten
            // Effekt. Noch vor den Datenspuren, damit sie hinter den Punkten liegt.
            if (double.IsFinite(data.ReferenceSlope) && data.ReferenceSlope > 0.0)
            {
                // Runs from (0,0) to (slope × maxX, maxX), so that |effect| = slope × quantile.
                // With slope 2 and maxX 1.5 it ends at (3, 1.5). A non-finite or non-positive
                // slope draws no line.
                spec.Data.Add(new PlotlyTrace
                {
                    Type = "scatter", Mode = "lines", Name = "Rauschen",
                    X = new List<double> { 0.0, data.ReferenceSlope * maxX },
                    Y = new List<double> { 0.0, maxX },
                    Line = new PlotlyLine { Color = LineColor, Width = 1.5, Dash = "solid" },
                    HoverInfo = "skip",
                    ShowLegend = false,
                });
            }

            // The noise trace is added before the active one, so active markers are drawn on top
            // where points overlap. Indexed splits the points by data.IsSelected.
            AddPoints(spec, Indexed(data, selected: false), NoiseColor, "unauffällig", labelled: false);
            AddPoints(spec, Indexed(data, selected: true), ActiveColor, "aktiv", labelled: true);

            spec.Layout.ShowLegend = false;

            // die y-Ticks in Prozent mit dem halbnormalen Quantil als Position.
            spec.Layout.XAxis = new PlotlyAxis
            {
                Title = new PlotlyTitle { Text = "|Effekt| (" + data.ResponseName + ")" },
                ZeroLine = false,
            };
            // Each tick sits at QuantileOf(p) but shows p, so 50 is placed at about 0.674 and 95
            // at about 1.96. The tick text uses the invariant culture, so decimals never get a
            // comma.
            spec.Layout.YAxis = new PlotlyAxis
            {
                Title = new PlotlyTitle { Text = "Halbnormale Wahrscheinlichkeit (%)" },
                TickVals = ProbabilityTicks.Select(QuantileOf).ToList(),
                TickText = ProbabilityTicks
                    .Select(p => p.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)).ToList(),
                ZeroLine = false,
            };
            return spec;
        }

        /// <summary>
        /// JSON der Spec plus "shapes" (ME/SME-Linien) und "annotations"
        /// (deren Beschriftungen).
        /// </summary>
        public static string BuildJson(HalfNormalPlotData data)
        {
            ArgumentNullException.ThrowIfNull(data);
            // Build's spec is serialized and parsed into a JsonObject so that shapes and
            // annotations can be added to the layout node.
            JsonObject root = JsonNode.Parse(Build(data).ToJson())!.AsObject();
            JsonObject layout = root["layout"]!.AsObject();
            // Without a usable scale or without points, the JSON keeps Build's layout unchanged
            // and no limit lines appear.
            if (data.Scale.IsUsable && data.Points.Count > 0)
            {
                double maxX = data.Points.Max(p => p.Quantile);
                JsonArray shapes = new();
                JsonArray annotations = new();
                foreach ((double v, string label) in new[]
                         {
                             (data.Scale.MarginOfError, "ME"),
                             (data.Scale.SimultaneousMarginOfError, "SME"),
                         })
                {
                    // A non-finite ME or SME is skipped on its own, and the other can still be
                    // drawn.
                    if (!double.IsFinite(v))
                    {
                        continue;
                    }
                    // Draws a vertical line at |effect| = v, from y 0 up to the largest quantile.
                    // It is dashed for ME, dotted for SME, and drawn below the traces.
                    shapes.Add(new JsonObject
                    {
                        ["type"] = "line", ["xref"] = "x", ["yref"] = "y",
                        ["x0"] = v, ["x1"] = v, ["y0"] = 0.0, ["y1"] = maxX,
                        ["line"] = new JsonObject
                        {
                            ["color"] = LimitColor, ["width"] = 1,
                            ["dash"] = label == "ME" ? "dash" : "dot",
                        },
                        ["layer"] = "below",
                    });
                    // The label sits at the top of its line and is anchored at its bottom, so the
                    // text appears above the line end.
                    annotations.Add(new JsonObject
                    {
                        ["x"] = v, ["y"] = maxX, ["text"] = label,
                        ["showarrow"] = false, ["yanchor"] = "bottom",
                        ["font"] = new JsonObject { ["size"] = 10, ["color"] = LimitColor },
                    });
                }
                layout["shapes"] = shapes;
                layout["annotations"] = annotations;
            }
            return ResponseSurfaceSpecBuilder.AsOutputJson(root.ToJsonString());
        }

        /// <summary>
        /// Gives the half-normal quantile: percent p maps to the standard-normal InvCDF((1 + p/100)
        /// / 2). For example, p = 50 gives InvCDF(0.75) ≈ 0.674 and p = 99 gives InvCDF(0.995) ≈
        /// 2.576, while p = 100 would give an infinite value.
        /// </summary>
        internal static double QuantileOf(double percent) =>
            MathNet.Numerics.Distributions.Normal.InvCDF(0.0, 1.0, (1.0 + percent / 100.0) / 2.0);

        // Index + Punkt je Punkt: der Index identifiziert den Effekt in der
        // Gesamtliste der Punkte.
        private static IReadOnlyList<(int Index, HalfNormalPoint Point)> Indexed(
            HalfNormalPlotData data, bool selected) =>
            data.Points.Select((p, i) => (i, p)).Where(t => data.IsSelected(t.p) == selected).ToList();

        private static void AddPoints(
            PlotlySpec spec, IReadOnlyList<(int Index, HalfNormalPoint Point)> indexed,
            string color, string name, bool labelled)
        {
            // An empty group adds no trace at all, so a plot whose points are all noise has a
            // single point trace.
            if (indexed.Count == 0)
            {
                return;
            }
            var points = indexed.Select(t => t.Point).ToList();
            // Text holds the labels for both groups; for unlabelled groups it only feeds %{text}
            // in the hover. Each CustomData row is [index, effect, probability], and the template
            // reads the effect and probability as customdata[1] and customdata[2].
            spec.Data.Add(new PlotlyTrace
            {
                Type = "scatter",
                Mode = labelled ? "markers+text" : "markers",
                Name = name,
                X = points.Select(p => p.Magnitude).ToList(),
                Y = points.Select(p => p.Quantile).ToList(),
                Text = points.Select(p => p.Label).ToList(),
                TextPosition = labelled ? "middle right" : null,
                TextFont = labelled ? new PlotlyFont { Size = 11, Color = color } : null,
                Marker = new PlotlyMarker
                {
                    Color = color,
                    Size = 9,
                    Line = new PlotlyMarkerLine { Color = "white", Width = 1 },
                },
                // customdata je Punkt: Effekt-Index, Effekt und Anteil.
                CustomData = indexed.Select(t => new List<double> { t.Index, t.Point.Effect, t.Point.Probability }).ToList(),
                HoverTemplate =
                    "%{text}<br>Effekt = %{customdata[1]:.4g}<br>|Effekt| = %{x:.4g}<br>%{customdata[2]:.1f} %<extra></extra>",
                ShowLegend = false,
            });
        }

        /// <summary>
        /// Percent positions for the y ticks, all strictly between 0 and 100, so QuantileOf gives a
        /// finite position for each.
        /// </summary>
        private static readonly double[] ProbabilityTicks = { 10.0, 20.0, 30.0, 40.0, 50.0, 60.0, 70.0, 80.0, 90.0, 95.0, 99.0 };
    }
}
