using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;

namespace ObtaRen.Desktop.Controls;

/// <summary>
/// A Plotly spec (json) whose points can be clicked: a click on a point runs
/// <see cref="PointClickedCommand"/> with the point's index, the first entry of its customdata
/// (the effect index, or the run number of a residual), or its position in its trace when the
/// spec carries none. There is no browser control (see <see cref="PlotlySpecView"/>), so the
/// spec's marker and bar traces are drawn by a native <see cref="ScatterPlotControl"/>, with their
/// colours, text labels, axis titles and the first horizontal reference line.
/// </summary>
public sealed class ClickablePlotView : ContentControl
{
    public static readonly StyledProperty<string?> SpecJsonProperty =
        AvaloniaProperty.Register<ClickablePlotView, string?>(nameof(SpecJson));

    public static readonly StyledProperty<ICommand?> PointClickedCommandProperty =
        AvaloniaProperty.Register<ClickablePlotView, ICommand?>(nameof(PointClickedCommand));

    private readonly ScatterPlotControl _plot = new();
    private int[] _indices = [];

    static ClickablePlotView()
    {
        SpecJsonProperty.Changed.AddClassHandler<ClickablePlotView>((view, _) => view.Load());
    }

    public ClickablePlotView()
    {
        MinHeight = 240;
        Content = _plot;
        _plot.PointerPressed += OnPlotPressed;
    }

    public string? SpecJson
    {
        get => GetValue(SpecJsonProperty);
        set => SetValue(SpecJsonProperty, value);
    }

    public ICommand? PointClickedCommand
    {
        get => GetValue(PointClickedCommandProperty);
        set => SetValue(PointClickedCommandProperty, value);
    }

    private void OnPlotPressed(object? sender, PointerPressedEventArgs e)
    {
        if (!e.GetCurrentPoint(_plot).Properties.IsLeftButtonPressed) return;
        int hit = _plot.IndexAt(e.GetPosition(_plot));
        if (hit < 0 || hit >= _indices.Length) return;
        object parameter = _indices[hit];
        if (PointClickedCommand is { } command && command.CanExecute(parameter))
        {
            command.Execute(parameter);
            e.Handled = true;
        }
    }

    /// <summary>Reads the spec's clickable points (marker and bar traces) into the native plot.</summary>
    private void Load()
    {
        var xs = new List<double>();
        var ys = new List<double>();
        var indices = new List<int>();
        var brushes = new List<IBrush?>();
        var labels = new List<string?>();
        string? xName = null, yName = null;
        double reference = double.NaN;

        JsonNode? root = null;
        try
        {
            root = string.IsNullOrWhiteSpace(SpecJson) ? null : JsonNode.Parse(SpecJson);
        }
        catch (JsonException)
        {
            // A spec that is not json shows an empty plot, as Plotly would.
        }

        if (root is not null)
        {
            foreach (var trace in root["data"]?.AsArray() ?? [])
            {
                if (trace is null) continue;
                var type = (string?)trace["type"] ?? "scatter";
                var mode = (string?)trace["mode"] ?? "markers";
                bool bar = type == "bar";
                if (!bar && (type != "scatter" || !mode.Contains("markers"))) continue;
                var x = trace["x"]?.AsArray();
                var y = trace["y"]?.AsArray();
                if (x is null || y is null) continue;
                var text = trace["text"] as JsonArray;
                bool labelled = bar || mode.Contains("text");
                for (int i = 0; i < Math.Min(x.Count, y.Count); i++)
                {
                    // Bars stand on categories: the term label is the text, its position the x.
                    var category = x[i] is JsonValue v && v.TryGetValue(out string? s) ? s : null;
                    xs.Add(category is null ? Number(x[i]) : i + 1);
                    ys.Add(Number(y[i]));
                    indices.Add(trace["customdata"] is JsonArray ids && i < ids.Count && ids[i] is JsonArray { Count: > 0 } data
                        ? (int)Number(data[0])
                        : i);
                    brushes.Add(Brush(trace["marker"]?["color"] is JsonArray colors ? colors[i] : trace["marker"]?["color"]));
                    labels.Add(!labelled ? null : category ?? (text is not null && i < text.Count ? (string?)text[i] : null));
                }
            }

            var layout = root["layout"];
            xName = (string?)layout?["xaxis"]?["title"]?["text"];
            yName = (string?)layout?["yaxis"]?["title"]?["text"];
            foreach (var shape in layout?["shapes"]?.AsArray() ?? [])
            {
                if (shape is null || (string?)shape["yref"] != "y" || Number(shape["y0"]) != Number(shape["y1"])) continue;
                reference = Number(shape["y0"]);
                break;
            }
        }

        _indices = indices.ToArray();
        _plot.XName = xName;
        _plot.YName = yName;
        _plot.ReferenceY = reference;
        _plot.PointBrushes = brushes;
        _plot.PointLabels = labels;
        _plot.X = xs.ToArray();
        _plot.Y = ys.ToArray();
    }

    private static double Number(JsonNode? node)
        => node is JsonValue value && value.TryGetValue(out double number) ? number : double.NaN;

    /// <summary>A Plotly colour ("rgb(30,102,192)", "#1f77b4", a name), or null for the default.</summary>
    private static IBrush? Brush(JsonNode? node)
    {
        var text = node is JsonValue value && value.TryGetValue(out string? s) ? s : null;
        if (text is null) return null;
        if (text.StartsWith("rgb(", StringComparison.OrdinalIgnoreCase) && text.EndsWith(')'))
        {
            var parts = text[4..^1].Split(',');
            if (parts.Length == 3
                && byte.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var r)
                && byte.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var g)
                && byte.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var b))
                return new SolidColorBrush(Color.FromRgb(r, g, b));
            return null;
        }
        return Color.TryParse(text, out var color) ? new SolidColorBrush(color) : null;
    }
}
