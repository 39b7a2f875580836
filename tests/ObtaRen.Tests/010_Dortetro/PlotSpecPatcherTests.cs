using System.Text.Json.Nodes;
using Dortetro.Desktop.OutputRendering;
using Xunit;

namespace ObtaRen.Tests.GraphicPlots;

public class PlotSpecPatcherTests
{
    [Fact]
    public void Patcher_edits_title_range_lines_and_trace_type()
    {
        var patcher = new PlotSpecPatcher("""{"data":[{"type":"box","y":[1,2,3],"boxmean":true}],"layout":{}}""");

        patcher.SetTitle("Ausbeute");
        patcher.SetAxisRange("yaxis", 0, 10);
        patcher.AddHorizontalLine(5, label: "Grenze");
        patcher.ConvertBoxToViolin(includeBoxInside: true, showMeanLine: false);

        var root = JsonNode.Parse(patcher.ToJson())!;
        var layout = root["layout"]!;
        Assert.Equal("Ausbeute", (string?)layout["title"]!["text"]);
        Assert.Equal(0, (double)layout["yaxis"]!["range"]![0]!);
        Assert.Equal(10, (double)layout["yaxis"]!["range"]![1]!);
        // Autorange is switched off, or the set range would not hold.
        Assert.False((bool)layout["yaxis"]!["autorange"]!);

        var line = layout["shapes"]![0]!;
        Assert.Equal(5, (double)line["y0"]!);
        Assert.Equal(5, (double)line["y1"]!);
        // The x reference is the paper, so the line's ends are plot fractions, not data values.
        Assert.Equal("paper", (string?)line["xref"]);
        Assert.Equal("Grenze", (string?)layout["annotations"]![0]!["text"]);

        var trace = root["data"]![0]!;
        Assert.Equal("violin", (string?)trace["type"]);
        Assert.True((bool)trace["box"]!["visible"]!);
        // boxmean belongs to box traces and is dropped on conversion.
        Assert.Null(trace["boxmean"]);
    }

    [Fact]
    public void Ticks_of_a_second_y_axis_span_the_y_data()
    {
        var patcher = new PlotSpecPatcher("""{"data":[{"type":"scatter","x":[1,2,3],"y":[10,20,30],"yaxis":"y2"}],"layout":{}}""");

        // The ticks for yaxis2 come from the y data of the trace bound to "y2": 3 ticks over
        // 10..30 give 10, 20 and 30.
        patcher.SetAxisTicks("yaxis2", null, null, 3, null);

        var ticks = JsonNode.Parse(patcher.ToJson())!["layout"]!["yaxis2"]!["tickvals"]!.AsArray();
        Assert.Equal(new[] { 10.0, 20.0, 30.0 }, ticks.Select(t => (double)t!));
    }

    [Fact]
    public void Significance_label_sits_over_the_middle_category()
    {
        var patcher = new PlotSpecPatcher("""{"data":[{"type":"box","x":["10","10","20","20","50","50"],"y":[1,2,3,4,5,6]}],"layout":{"xaxis":{"type":"category"}}}""");

        patcher.AddSignificanceBracket("10", "50", 7, "*");

        // On a category axis, 10, 20 and 50 sit at positions 0, 1 and 2. The label centres at 1,
        // not at the numeric 30.
        Assert.Equal(1, (double)JsonNode.Parse(patcher.ToJson())!["layout"]!["annotations"]![0]!["x"]!);
    }

    [Fact]
    public void Density_overlay_keeps_x_and_y_of_each_point_together()
    {
        var patcher = new PlotSpecPatcher("""{"data":[{"type":"scatter","x":[1,2,3],"y":[10,null,30]}],"layout":{}}""");

        patcher.AppendHeatmapDensityFromFirstNumericTrace();

        var heat = JsonNode.Parse(patcher.ToJson())!["data"]![1]!;
        // The point with a null y is dropped together with its x, so the pairs (1, 10) and (3, 30)
        // stay matched.
        Assert.Equal(new[] { 1.0, 3.0 }, heat["x"]!.AsArray().Select(v => (double)v!));
        Assert.Equal(new[] { 10.0, 30.0 }, heat["y"]!.AsArray().Select(v => (double)v!));
    }
}
