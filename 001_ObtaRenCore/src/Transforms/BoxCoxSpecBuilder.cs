using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Dortetro.GraphicPlots.Plotly.Models;

namespace ObtaRen.Core.Transforms
{
    /// <summary>
    /// Builds the Plotly spec for the Box-Cox log-likelihood profile (`naming-register.md` §4.8, v22 §4):
    /// the profile curve over λ ∈ [-2, 2], a shaded rectangle spanning the 95 % confidence interval for λ,
    /// a red vertical line at λ̂ and a dashed neutral line at λ = 1.
    /// </summary>
    public static class BoxCoxSpecBuilder
    {
        private const string CurveColor = "rgb(30,102,192)";
        private const string LimitColor = "rgb(198,40,40)";
        private const string NeutralColor = "rgb(120,132,148)";

        /// <summary>
        /// The profile's vertical span is never allowed below this, so a shallow curve is not stretched
        /// to fill the whole plot height.
        /// </summary>
        internal const double MinimumDrop = 2.5d;

        /// <summary>
        /// Returns the Plotly output JSON for the profile. Grid and profile points where either
        /// value is NaN or infinite are dropped, so the curve has gaps rather than failing.
        /// </summary>
        public static string BuildJson(BoxCoxResult result, string responseName)
        {
            ArgumentNullException.ThrowIfNull(result);
            ArgumentNullException.ThrowIfNull(responseName);

            // Only the profile curve is a Plotly trace; the CI rectangle and the λ̂/λ=1 lines are
            // `layout.*` decorations, spliced into the envelope's `layout` after producing the trace part.
            var profilePoints = result.Grid
                .Zip(result.Profile, (lambda, logL) => (lambda, logL))
                .Where(p => double.IsFinite(p.lambda) && double.IsFinite(p.logL))
                .ToList();

            // Only the profile curve is a trace. The CI band and the vertical lines are added as
            // layout shapes after serialising, since they need "y domain" references.
            var spec = new PlotlySpec
            {
                Data =
                {
                    new PlotlyTrace
                    {
                        Type = "scatter", Mode = "lines",
                        X = profilePoints.Select(p => p.lambda).ToList(),
                        Y = profilePoints.Select(p => p.logL).ToList(),
                        Line = new PlotlyLine { Color = CurveColor, Width = 2, Dash = "solid" },
                        HoverTemplate = "λ = %{x:.2f}<br>logL = %{y:.3f}<extra></extra>",
                        ShowLegend = false,
                    },
                },
                Layout =
                {
                    ShowLegend = false,
                    XAxis = new PlotlyAxis { Title = new PlotlyTitle { Text = "λ" }, ZeroLine = false },
                    YAxis = new PlotlyAxis
                    {
                        Title = new PlotlyTitle { Text = $"log L ({responseName})" },
                        ZeroLine = false,
                        Range = ProfileRange(profilePoints.Select(p => p.logL).ToList()),
                    },
                },
            };

            // The serialised spec is reparsed so that shapes and annotations can be spliced into
            // its layout object directly.
            var node = JsonNode.Parse(spec.ToJson())!.AsObject();
            var layout = node["layout"]!.AsObject();
            var shapes = new JsonArray();
            var annotations = new JsonArray();

            // The CI band is drawn only when both limits are finite. Its y runs 0..1 of the axis
            // domain, so it fills the full height whatever the y range is.
            if (double.IsFinite(result.CiLower) && double.IsFinite(result.CiUpper))
            {
                shapes.Add(new JsonObject
                {
                    ["type"] = "rect",
                    ["xref"] = "x", ["yref"] = "y domain",
                    ["x0"] = result.CiLower, ["x1"] = result.CiUpper, ["y0"] = 0d, ["y1"] = 1d,
                    ["fillcolor"] = "rgba(30,102,192,0.10)",
                    ["line"] = new JsonObject { ["width"] = 0 },
                    ["layer"] = "below",
                });
            }

            // The λ̂ line is drawn before the λ = 1 line, so where the two coincide the neutral
            // dashed line sits on top.
            AddVertical(shapes, annotations, result.Lambda, "λ̂", LimitColor, "solid");
            AddVertical(shapes, annotations, 1d, "1", NeutralColor, "dash");

            layout["shapes"] = shapes;
            layout["annotations"] = annotations;

            return Plots.ResponseSurfaceSpecBuilder.AsOutputJson(node.ToJsonString());
        }

        /// <summary>
        /// The profile's vertical window: fitted on the curve's own extremes, but always at least
        /// <see cref="MinimumDrop"/> tall, with a small margin above the maximum.
        /// </summary>
        private static List<double>? ProfileRange(IReadOnlyList<double> profile)
        {
            // With no finite points, no range is set and Plotly autoscales the axis.
            if (profile.Count == 0)
            {
                return null;
            }

            var hi = profile.Max();
            var lo = profile.Min();
            // Worked example: with a max of -10 and a min of -30, span = max(2.5, 20·1.15) = 23
            // and margin = 1.84, giving a range of [-33, -8.16]. A flat curve still gets a range
            // 2.5 tall.
            var span = Math.Max(MinimumDrop, (hi - lo) * 1.15d);
            var margin = span * 0.08d;
            return [hi - span, hi + margin];
        }

        private static void AddVertical(JsonArray shapes, JsonArray annotations, double x, string label, string color, string dash)
        {
            // A non-finite x would produce an invalid shape, so the line and its label are both
            // skipped.
            if (!double.IsFinite(x))
            {
                return;
            }

            shapes.Add(new JsonObject
            {
                ["type"] = "line",
                ["xref"] = "x", ["yref"] = "y domain",
                ["x0"] = x, ["x1"] = x, ["y0"] = 0d, ["y1"] = 1d,
                ["line"] = new JsonObject { ["color"] = color, ["width"] = 1.5, ["dash"] = dash },
                ["layer"] = "above",
            });
            // The label sits just above the top of the plot area (y = 1 of the domain, anchored at
            // its bottom), so it does not cover the curve.
            annotations.Add(new JsonObject
            {
                ["xref"] = "x", ["yref"] = "y domain",
                ["x"] = x, ["y"] = 1d, ["text"] = label, ["showarrow"] = false,
                ["yanchor"] = "bottom",
                ["font"] = new JsonObject { ["size"] = 11, ["color"] = color },
            });
        }
    }
}
