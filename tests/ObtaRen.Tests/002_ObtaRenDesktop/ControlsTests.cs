using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.Input;
using Dortetro.Output.Builders;
using ObtaRen.Core.Plots;
using ObtaRen.Desktop.Controls;
using Xunit;

namespace ObtaRen.Tests.Desktop;

/// <summary>The analysis views of the main window's templates: the output document and the clickable plots.</summary>
public class ControlsTests
{
    private static Window Show(Control content)
    {
        // The fixed size fixes the plot layout, and with it the pixel positions the clicks rely
        // on.
        var window = new Window { Width = 600, Height = 400, Content = content };
        window.Show();
        // Flushes layout and rendering, so hit testing sees the laid-out controls.
        Dispatcher.UIThread.RunJobs();
        return window;
    }

    [AvaloniaFact]
    public void DocumentView_ShowsTheGroupsAndTableCellsOfAnOutputDocument()
    {
        var document = new OutputDocumentBuilder("Fit")
            .Group("ANOVA", configure: b => b.TableHeader("Term", "F").TableRow(null, "A", 12.5).TableRow(null, "B", 0.25))
            .Build();
        var window = Show(new DocumentView { Document = document });

        var texts = window.GetVisualDescendants().OfType<TextBlock>().Where(t => t.IsEffectivelyVisible).Select(t => t.Text).ToList();
        Assert.Contains("ANOVA", texts);
        Assert.Contains("Term", texts);
        Assert.Contains("A", texts);
        Assert.Contains("12.5", texts);
        Assert.Contains("0.25", texts);
        window.Close();
    }

    [AvaloniaFact]
    public void ClickablePlotView_AClickOnABar_RunsTheCommandWithThatBarsIndex()
    {
        // Bars 3, 2, 1 at x = 1, 2, 3 with a limit line at 1.5: the native plot area of a
        // 400 × 300 view spans x 52‥388 and y 12‥260, so bar 2 (index 1) sits at (220, 136).
        var bars = new[]
        {
            new ParetoBar("A", 3, 3, 1, true, false),
            new ParetoBar("B", 2, -2, 2, true, false),
            new ParetoBar("AB", 1, 1, 3, false, false),
        };
        var data = new ParetoPlotData(bars, ParetoScale.LenthT, 1.5, double.NaN, 4, 0.05, "Y", 0);
        object? clicked = null;
        var view = new ClickablePlotView
        {
            Width = 400,
            Height = 300,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            SpecJson = ParetoSpecBuilder.BuildJson(data),
            PointClickedCommand = new RelayCommand<object?>(p => clicked = p),
        };
        var window = Show(view);

        // A point in the plot area high above the bars must run nothing.
        window.MouseDown(new Point(300, 60), MouseButton.Left);
        window.MouseUp(new Point(300, 60), MouseButton.Left);
        Assert.Null(clicked);

        window.MouseDown(new Point(220, 136), MouseButton.Left);
        window.MouseUp(new Point(220, 136), MouseButton.Left);
        // Bar indices count from 0, so the middle bar B is 1.
        Assert.Equal(1, clicked);
        window.Close();
    }
}
