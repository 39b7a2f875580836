using System.Collections.Generic;
using System.Text.Json;
using Dortetro.GraphicPlots.Plotly.Models;
using Xunit;

namespace ObtaRen.Tests.GraphicPlots;

public class PlotlySpecJsonTests
{
    [Fact]
    public void ToJson_writes_plotly_property_names_and_nan_as_null()
    {
        var spec = new PlotlySpec();
        spec.Data.Add(new PlotlyTrace
        {
            Type = "scatter",
            X = new List<double> { 1, 2, 3 },
            Y = new List<double> { 4, double.NaN, 6 },
            HoverTemplate = "%{y}",
            ErrorY = new PlotlyErrorBar { Type = "data", Array = new[] { 0.5, 0.5, 0.5 }, Visible = true },
            ShowLegend = false,
        });
        spec.Layout.XAxis = new PlotlyAxis { Title = new PlotlyTitle { Text = "Zeit" }, ShowGrid = true };
        spec.Layout.PaperBgColor = "#ffffff";

        using var doc = JsonDocument.Parse(spec.ToJson());
        var root = doc.RootElement;
        var trace = root.GetProperty("data")[0];

        Assert.Equal("%{y}", trace.GetProperty("hovertemplate").GetString());
        // Properties use Plotly's names such as error_y and paper_bgcolor, not the C# names.
        Assert.Equal("data", trace.GetProperty("error_y").GetProperty("type").GetString());
        Assert.False(trace.GetProperty("showlegend").GetBoolean());
        // JSON has no NaN, so a NaN value is written as null and the later values keep their
        // positions.
        Assert.Equal(JsonValueKind.Null, trace.GetProperty("y")[1].ValueKind);
        Assert.Equal(6, trace.GetProperty("y")[2].GetDouble());
        // Unset properties are left out.
        Assert.False(trace.TryGetProperty("marker", out _));

        var layout = root.GetProperty("layout");
        Assert.Equal("Zeit", layout.GetProperty("xaxis").GetProperty("title").GetProperty("text").GetString());
        Assert.True(layout.GetProperty("xaxis").GetProperty("showgrid").GetBoolean());
        Assert.Equal("#ffffff", layout.GetProperty("paper_bgcolor").GetString());
        // A config is written even though the test never sets one.
        Assert.False(root.GetProperty("config").GetProperty("displaylogo").GetBoolean());
    }
}
