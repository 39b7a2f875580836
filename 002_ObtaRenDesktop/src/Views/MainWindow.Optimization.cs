using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using ObtaRen.Desktop.ViewModels;

namespace ObtaRen.Desktop.Views;

/// <summary>
/// The optimization: the goals table, the Pareto front, and in its tab the desirability plots
/// and the propagation-of-error cards, built by the template builders.
/// </summary>
public partial class MainWindow
{

    /// <summary>
    /// The item's window, where the builders read the window's view model: a binding made in code
    /// has no name scope to find the element named Root by.
    /// </summary>
    private static RelativeSource WindowAncestor => new(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) };

    private void WireOptimization()
    {
        SetRowTemplate("GoalList", _ => CreateResponseRow());
        SetRowTemplate("ParetoList", _ => BuildParetoRow());
        SetRowTemplate("DesirabilityPlotList", _ => BuildResponsePlots());
        SetRowTemplate("PoeCardList", BuildPoeSpecCardTemplate);
        SetRowTemplate("MixtureTraceList", _ => BuildMixtureTracePanel());
    }

    /// <summary>One solution of the Pareto front: rank, overall desirability, settings and predictions.</summary>
    private static Control BuildParetoRow()
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 14 };
        row.Children.Add(new TextBlock { Width = 24, Opacity = 0.6, [!TextBlock.TextProperty] = new Binding("Rank") });
        row.Children.Add(new TextBlock { Width = 48, FontWeight = FontWeight.SemiBold, [!TextBlock.TextProperty] = new Binding("Desirability") });
        row.Children.Add(new TextBlock { [!TextBlock.TextProperty] = new Binding("Settings") });
        row.Children.Add(new TextBlock { Opacity = 0.75, [!TextBlock.TextProperty] = new Binding("Predictions") });
        return row;
    }
}
