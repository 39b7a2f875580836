using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dortetro.GraphicPlots.Plotly.Models;

namespace ObtaRen.Core.Plots;

/// <summary>
/// Builds a Plotly spec for the response surface over two factors — a colored
/// contour plot, and a 3D surface plot.
/// </summary>
public static class ResponseSurfaceSpecBuilder
{
    /// <summary>
    /// Four-stop ramp from the deep blue of "response not reached / low" over teal
    /// and goldenrod up to red — the palette of a classic 3D response surface.
    /// </summary>
    private static readonly (int R, int G, int B, string Hex)[] RampStops = new[]
    {
        (8, 51, 140, "rgb(8,51,140)"),
        (26, 166, 140, "rgb(26,166,140)"),
        (217, 209, 51, "rgb(217,209,51)"),
        (191, 31, 31, "rgb(191,31,31)"),
    };

    /// <summary>
    /// Contour of <paramref name="surface"/> — X is its column axis, Y its row axis.
    /// When <paramref name="points"/> is given, every run of the plane is drawn on
    /// top (selected ones larger and ringed) with its number as hover text.
    /// <paramref name="colorMin"/> / <paramref name="colorMax"/> fix the colour range —
    /// pass the range of the whole experiment (not just this plane) so several cuts
    /// through the same model read on one shared colour scale; left to NaN the range
    /// adapts to this plane.
    /// </summary>
    public static PlotlySpec BuildContour(
        double[,] surface,
        SurfaceLabels labels,
        IReadOnlyList<SurfaceRunPoint>? points = null,
        double colorMin = double.NaN,
        double colorMax = double.NaN,
        int contours = 14,
        SurfaceExtent? extent = null)
    {
        ArgumentNullException.ThrowIfNull(surface);
        ArgumentNullException.ThrowIfNull(labels);
        int rows = surface.GetLength(0);
        int columns = surface.GetLength(1);
        // Fewer than two rows or columns give no area to contour, so such a grid is rejected.
        if (rows < 2 || columns < 2)
            throw new ArgumentException("A contour needs a grid of at least 2×2.", nameof(surface));
        var ext = Extent(extent);

        var spec = new PlotlySpec();
        var trace = new PlotlyTrace
        {
            Type = "contour",
            X = ext.XAxis(columns).ToList(),
            Y = ext.YAxis(rows).ToList(),
            Z = Grid(surface),
            ColorScale = ResponseColorScale(),
            NContours = Math.Max(2, contours),
            Contours = new Dictionary<string, object?>
            {
                ["coloring"] = "heatmap",
                ["showlabels"] = true,
                ["labelfont"] = new Dictionary<string, object?> { ["size"] = 10, ["color"] = "white" },
            },
            HoverTemplate = $"{labels.XName}=%{{x:.3g}}<br>{labels.YName}=%{{y:.3g}}"
                            + $"<br>{labels.ResponseName}=%{{z:.4g}}<extra></extra>",
        };
        // The shared range is applied only when both ends are finite and the range is non-empty;
        // otherwise Plotly scales the colours to this plane's own values.
        if (double.IsFinite(colorMin) && double.IsFinite(colorMax) && colorMax > colorMin)
        {
            trace.ZMin = colorMin;
            trace.ZMax = colorMax;
        }
        else
            (colorMin, colorMax) = ValueRange(surface);
        spec.Data.Add(trace);
        // The run points are added after the contour trace so that they are drawn on top of it.
        AddRunPoints(spec, labels, points, colorMin, colorMax);

        spec.Layout.XAxis = new PlotlyAxis { Title = new PlotlyTitle { Text = labels.XName } };
        spec.Layout.YAxis = new PlotlyAxis { Title = new PlotlyTitle { Text = labels.YName } };
        spec.Layout.ShowLegend = false;
        return spec;
    }

    /// <summary>The completed output-preview spec JSON for <see cref="BuildContour"/>.</summary>
    public static string BuildContourJson(
        double[,] surface,
        SurfaceLabels labels,
        IReadOnlyList<SurfaceRunPoint>? points = null,
        double colorMin = double.NaN,
        double colorMax = double.NaN,
        int contours = 14,
        SurfaceExtent? extent = null)
        => AsOutputJson(BuildContour(surface, labels, points, colorMin, colorMax, contours, extent).ToJson());

    internal static string AsOutputJson(string specJson)
    {
        // The spec's own serializer may leave out the config object, so it is created when it is
        // missing before the read-only flag is set.
        var root = JsonNode.Parse(specJson)!.AsObject();
        var config = root["config"]?.AsObject();
        if (config is null)
        {
            config = new JsonObject();
            root["config"] = config;
        }
        // Overwrites any readOnly value the spec already carried.
        config["readOnly"] = true;
        return root.ToJsonString();
    }

    /// <summary>
    /// The coordinate system the grid index is converted with — the
    /// <see cref="SurfaceExtent.Coded"/> default whenever no valid axis bounds were supplied.
    /// </summary>
    private static SurfaceExtent Extent(SurfaceExtent? extent)
        => extent is { IsValid: true } e ? e : SurfaceExtent.Coded;

    /// <summary>
    /// The stops are evenly spaced at thirds, the same spacing RampColor interpolates over, so the
    /// fill of a point matches the colour the surface shows at that height.
    /// </summary>
    private static List<object?> ResponseColorScale() =>
        new()
        {
            new object?[] { 0.0, RampStops[0].Hex },
            new object?[] { 1.0 / 3, RampStops[1].Hex },
            new object?[] { 2.0 / 3, RampStops[2].Hex },
            new object?[] { 1.0, RampStops[3].Hex },
        };

    /// <summary>
    /// The ramp colour for <paramref name="value"/> between <paramref name="min"/> and
    /// <paramref name="max"/> — used for the fill of a run's point, so the colour
    /// always matches the height (a low run at the dark end, a high run at the red one).
    /// </summary>
    internal static string RampColor(double value, double min, double max)
    {
        // Any non-finite input, or an empty or inverted range, falls back to the middle of the
        // ramp instead of dividing by zero; values outside the range are clamped to the end
        // colours.
        double fraction = double.IsFinite(value) && double.IsFinite(min) && double.IsFinite(max) && max > min
            ? Math.Clamp((value - min) / (max - min), 0.0, 1.0)
            : 0.5;
        // Maps the fraction onto the three segments of the four-stop ramp; a fraction of 0.7 gives
        // position 2.1, so it lies in the third segment, a tenth of the way from goldenrod to red.
        double position = fraction * (RampStops.Length - 1);
        // A fraction of exactly 1.0 gives position 3, which would index past the last stop pair;
        // capping the segment at 2 makes it segment 2 with local 1.0, which is pure red.
        int segment = Math.Min((int)position, RampStops.Length - 2);
        double local = position - segment;

        static int Channel(int from, int to, double amount)
            => (int)Math.Round(from + (to - from) * amount);

        var from = RampStops[segment];
        var to = RampStops[segment + 1];
        // Formatting with the invariant culture keeps the channels as plain integers, so the
        // colour string never depends on the current culture.
        return string.Create(CultureInfo.InvariantCulture,
            $"rgb({Channel(from.R, to.R, local)},{Channel(from.G, to.G, local)},{Channel(from.B, to.B, local)})");
    }

    /// <summary>
    /// Spec JSON for a 3D surface of Z over the (X, Y) factor grid. When
    /// <paramref name="points"/> is given, each run on the slice becomes a vertical
    /// stick from the fitted value to its observed height, topped by a point filled
    /// with its height's ramp colour (thick red border when selected).
    /// <paramref name="colorMin"/> / <paramref name="colorMax"/> fix the colour scale,
    /// as in <see cref="BuildContour"/>.
    /// </summary>
    public static string BuildSurface3DJson(
        double[,] surface,
        SurfaceLabels labels,
        IReadOnlyList<SurfaceRunPoint>? points = null,
        double colorMin = double.NaN,
        double colorMax = double.NaN,
        SurfaceExtent? extent = null)
    {
        ArgumentNullException.ThrowIfNull(surface);
        ArgumentNullException.ThrowIfNull(labels);
        int rows = surface.GetLength(0);
        int columns = surface.GetLength(1);
        if (rows < 2 || columns < 2)
            throw new ArgumentException("A surface needs a grid of at least 2×2.", nameof(surface));
        var ext = Extent(extent);

        var spec = new PlotlySpec();
        var trace = new PlotlyTrace
        {
            Type = "surface",
            X = ext.XAxis(columns).ToList(),
            Y = ext.YAxis(rows).ToList(),
            Z = Grid(surface),
            ColorScale = ResponseColorScale(),
            HoverTemplate = $"{labels.XName}=%{{x:.3g}}<br>{labels.YName}=%{{y:.3g}}"
                            + $"<br>{labels.ResponseName}=%{{z:.4g}}<extra></extra>",
        };
        // The same rule as for the contour, so the 3D surface and the contour cuts read on the
        // same colour scale when a range is given.
        if (double.IsFinite(colorMin) && double.IsFinite(colorMax) && colorMax > colorMin)
        {
            trace.ZMin = colorMin;
            trace.ZMax = colorMax;
        }
        else
            (colorMin, colorMax) = ValueRange(surface);
        spec.Data.Add(trace);
        // The sticks and points are added after the surface trace so that they are drawn over it.
        AddRunPoints3D(spec, labels, points, colorMin, colorMax);
        // The scene is set on the serialized JSON and not on the spec model, and the result also
        // passes through AsOutputJson, so the 3D output gets the read-only config too.
        return WithScene(spec.ToJson(), labels);
    }

    /// <summary>
    /// Vertical sticks and points over a 3D surface — one dark stick per run on the
    /// slice, each point's fill coloured by its height on the ramp so the 3-D view and
    /// the 2-D plot always agree on what colour a value is.
    /// </summary>
    private static void AddRunPoints3D(PlotlySpec spec, SurfaceLabels labels,
        IReadOnlyList<SurfaceRunPoint>? points, double colorMin, double colorMax)
    {
        // Runs off the slice have no height on this surface, so they are dropped here; the 3D view
        // has no counterpart to the hollow rings of the contour.
        var list = points?.Where(p => !p.OffSlice).ToList();
        if (list is null || list.Count == 0) return;
        foreach (var point in list)
            spec.Data.Add(new PlotlyTrace
            {
                Type = "scatter3d",
                Mode = "lines",
                X = new List<double> { point.X, point.X },
                Y = new List<double> { point.Y, point.Y },
                // From the fitted value to the observed height, so the 3-D plot shows
                // how far each run lies from the model.
                Z = new List<double> { point.Fitted, point.Observed },
                Line = new PlotlyLine { Color = "#404040", Width = 3 },
                HoverInfo = "skip",
                ShowLegend = false,
            });
        // Unselected runs (thin border) behind selected ones (thick red border) — both
        // filled with their own height's ramp colour.
        foreach (bool selected in new[] { false, true })
        {
            // Unselected runs go into the first trace and selected ones into the second, so the
            // later, selected trace is drawn in front.
            var set = list.Where(p => p.IsSelected == selected).ToList();
            if (set.Count == 0) continue;
            spec.Data.Add(new PlotlyTrace
            {
                Type = "scatter3d",
                Mode = "markers",
                X = set.Select(p => p.X).ToList(),
                Y = set.Select(p => p.Y).ToList(),
                Z = set.Select(p => p.Observed).ToList(),
                CustomData = set.Select(p => new List<double> { p.RunNumber - 1, p.RunNumber, p.Observed, p.Fitted, p.Observed - p.Fitted })
                    .ToList(),
                Marker = new PlotlyMarker
                {
                    Color = set.Select(p => RampColor(p.Observed, colorMin, colorMax)).ToList(),
                    Size = selected ? 8d : 5d,
                    ShowScale = false,
                    Line = new PlotlyMarkerLine { Width = selected ? 3 : 1, Color = selected ? "#C62828" : "#202020" },
                },
                HoverTemplate = "#%{customdata[1]}<br>" + labels.ResponseName + " = %{customdata[2]:.4g}"
                    + "<br>Modell = %{customdata[3]:.4g}<br>Δ = %{customdata[4]:.4g}<extra></extra>",
                ShowLegend = false,
            });
        }
    }

    /// <summary>Completes a surface spec's layout with the 3D scene and its margins.</summary>
    private static string WithScene(string specJson, SurfaceLabels labels)
    {
        var root = JsonNode.Parse(specJson)!.AsObject();
        var layout = root["layout"]?.AsObject();
        if (layout is null)
        {
            layout = new JsonObject();
            root["layout"] = layout;
        }
        // Assigning the scene replaces any scene the spec had already set.
        layout["scene"] = new JsonObject
        {
            ["xaxis"] = new JsonObject { ["title"] = labels.XName },
            ["yaxis"] = new JsonObject { ["title"] = labels.YName },
            ["zaxis"] = new JsonObject { ["title"] = labels.ResponseName },
            ["aspectmode"] = "cube",
            ["domain"] = new JsonObject { ["x"] = new JsonArray(0.0, 1.0), ["y"] = new JsonArray(0.0, 1.0) },
            // Default camera leans in from a corner, so both factors are visible.
            ["camera"] = new JsonObject { ["eye"] = new JsonObject { ["x"] = 1.55, ["y"] = -1.55, ["z"] = 0.9 } },
        };
        // These tight margins let the cube fill the view, and they overwrite any margin set
        // earlier.
        layout["margin"] = new JsonObject { ["l"] = 24, ["r"] = 12, ["t"] = 10, ["b"] = 10 };
        return AsOutputJson(root.ToJsonString());
    }

    /// <summary>
    /// Runs over a contour: those on the slice as filled points (thin dark border,
    /// or a thick red border when selected), those off the slice as hollow grey rings.
    /// The hover shows the run number, the observed value, the model's fitted value
    /// and their difference.
    /// </summary>
    private static void AddRunPoints(PlotlySpec spec, SurfaceLabels labels,
        IReadOnlyList<SurfaceRunPoint>? points, double colorMin, double colorMax)
    {
        if (points is null || points.Count == 0) return;
        // Filled with each point's own height's ramp colour, so the fill always
        // matches its height; the border marks the selection.
        foreach (bool selected in new[] { false, true })
        {
            // Selected runs are added last so they draw over unselected ones at the same spot.
            var set = points.Where(p => !p.OffSlice && p.IsSelected == selected).ToList();
            if (set.Count == 0) continue;
            spec.Data.Add(new PlotlyTrace
            {
                Type = "scatter",
                Mode = "markers",
                X = set.Select(p => p.X).ToList(),
                Y = set.Select(p => p.Y).ToList(),
                CustomData = set.Select(p => new List<double> { p.RunNumber - 1, p.RunNumber, p.Observed, p.Fitted, p.Observed - p.Fitted })
                    .ToList(),
                Marker = new PlotlyMarker
                {
                    Color = set.Select(p => RampColor(p.Observed, colorMin, colorMax)).ToList(),
                    Size = selected ? 15d : 10d,
                    ShowScale = false,
                    Line = new PlotlyMarkerLine { Width = selected ? 3 : 1.2, Color = selected ? "#C62828" : "#202020" },
                },
                HoverTemplate = "#%{customdata[1]}<br>" + labels.ResponseName + " = %{customdata[2]:.4g}"
                    + "<br>Modell = %{customdata[3]:.4g}<br>Δ = %{customdata[4]:.4g}<extra></extra>",
            });
        }
        // Off-slice runs carry only three customdata entries, which is why their hover template
        // reads nothing past index 2.
        var offSlice = points.Where(p => p.OffSlice).ToList();
        if (offSlice.Count > 0)
            spec.Data.Add(new PlotlyTrace
            {
                Type = "scatter",
                Mode = "markers",
                X = offSlice.Select(p => p.X).ToList(),
                Y = offSlice.Select(p => p.Y).ToList(),
                CustomData = offSlice.Select(p => new List<double> { p.RunNumber - 1, p.RunNumber, p.Observed }).ToList(),
                Marker = new PlotlyMarker { Color = "rgba(0,0,0,0)", Size = 9d, Line = new PlotlyMarkerLine { Width = 1, Color = "#808080" } },
                HoverTemplate = "#%{customdata[1]} (nicht auf diesem Schnitt)<br>"
                    + labels.ResponseName + " = %{customdata[2]:.4g}<extra></extra>",
            });
    }

    /// <summary>The smallest and largest finite value of the grid, or NaN bounds when there is none.</summary>
    private static (double Min, double Max) ValueRange(double[,] values)
    {
        var finite = values.Cast<double>().Where(double.IsFinite).ToList();
        return finite.Count == 0 ? (double.NaN, double.NaN) : (finite.Min(), finite.Max());
    }

    /// <summary>
    /// Converts the 2D array to nested lists row by row, so each row is one Y value and each column
    /// one X value, which matches Plotly's z[y][x] layout.
    /// </summary>
    private static List<List<double>> Grid(double[,] values)
    {
        int rows = values.GetLength(0);
        int columns = values.GetLength(1);
        var grid = new List<List<double>>(rows);
        for (int r = 0; r < rows; r++)
        {
            var row = new List<double>(columns);
            for (int c = 0; c < columns; c++)
                row.Add(values[r, c]);
            grid.Add(row);
        }
        return grid;
    }
}
