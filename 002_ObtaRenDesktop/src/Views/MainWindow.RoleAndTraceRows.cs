/*
 * Builds parts of the main window in code, without markup, and binds each control by property name
 * to whatever data context it receives. One builder makes a factor row with a name, a role picker
 * and a dimmed description. Another makes a mixture trace panel that shows either a hint or a plot
 * with a ranking list, and each ranking entry is built by a third builder. Translated labels go
 * through a shared helper.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Platform.Storage;
using ObtaRen.Desktop.Controls;
using ObtaRen.Desktop.Localization;
using ObtaRen.Desktop.Services;
using ObtaRen.Desktop.ViewModels;
using System;
using System.Threading.Tasks;

namespace ObtaRen.Desktop.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// The translation extension is asked for its value with no service provider; a binding result
    /// keeps the text live, and any non-string, non-binding result leaves the text null.
    /// </summary>
    private static void SetTranslatedText(TextBlock target, string key)
    {
        var value = new TrExtension(key).ProvideValue(null!);
        if (value is IBinding binding)
            target.Bind(TextBlock.TextProperty, binding);
        else
            target.Text = value as string;
    }

    private Control BuildFactorRoleRow()
    {
        // The first two columns are fixed at 220 and 150 pixels and the third takes the remaining
        // width, so the role pickers line up when rows are stacked; the fixed height keeps every
        // row the same size.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("220,150,*"),
            ColumnSpacing = 10,
            Height = 30
        };

        var name = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 12,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        Grid.SetColumn(name, 0);
        // Paths such as Name, Roles, Role and Look resolve against the row's data context, so the
        // row shows nothing until a context is set.
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        row.Children.Add(name);

        var role = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        Grid.SetColumn(role, 1);
        role.Bind(ItemsControl.ItemsSourceProperty, new Binding("Roles"));
        role.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("Role"));
        // If the EnumItem resource is missing or is not a data template, the combo box keeps its
        // default item presentation.
        if (this.TryFindResource("EnumItem", out var template) && template is IDataTemplate itemTemplate)
            role.ItemTemplate = itemTemplate;
        row.Children.Add(role);

        var look = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 11,
            Opacity = 0.75,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        Grid.SetColumn(look, 2);
        look.Bind(TextBlock.TextProperty, new Binding("Look"));
        row.Children.Add(look);

        return row;
    }

    private Control BuildMixtureTracePanel()
    {
        var panel = new StackPanel
        {
            Spacing = 6,
            Margin = new Thickness(4, 0, 4, 18)
        };

        var name = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            FontSize = 12,
            Opacity = 0.85
        };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        panel.Children.Add(name);

        var noMixture = new TextBlock { TextWrapping = TextWrapping.Wrap };
        SetTranslatedText(noMixture, "Trace.NoMixture");
        noMixture.Classes.Add("hint");
        // The leading ! negates HasMixtureTrace, so this hint and the plot frame and ranking below
        // it are never visible together.
        noMixture.Bind(Visual.IsVisibleProperty, new Binding("!HasMixtureTrace"));
        panel.Children.Add(noMixture);

        // The trace is drawn natively (the Plotly view only where the window uses it), as the desirability plots are.
        var trace = new MultiLinePlotControl();
        trace.Bind(MultiLinePlotControl.SeriesProperty, new Binding("MixtureTraceSeries"));
        var plotFrame = CreatePlotFrame(trace, "MixtureTraceSpecJson");
        plotFrame.Classes.Add("gfx");
        // Visibility is bound on the frame rather than on the plot, so the frame hides along with
        // the trace.
        plotFrame.Bind(Visual.IsVisibleProperty, new Binding("HasMixtureTrace"));
        panel.Children.Add(plotFrame);

        var ranking = new StackPanel { Spacing = 2 };
        ranking.Bind(Visual.IsVisibleProperty, new Binding("HasMixtureTrace"));

        var rankingTitle = new TextBlock
        {
            FontSize = 12,
            Opacity = 0.75
        };
        SetTranslatedText(rankingTitle, "Trace.Ranking");
        ranking.Children.Add(rankingTitle);

        var rankingList = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildTraceRankingRow())
        };
        rankingList.Bind(ItemsControl.ItemsSourceProperty, new Binding("TraceRanking"));
        ranking.Children.Add(rankingList);

        panel.Children.Add(ranking);

        return panel;
    }

    private static Control BuildTraceRankingRow()
    {
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,90")
        };

        var component = new TextBlock { FontSize = 12 };
        Grid.SetColumn(component, 0);
        component.Bind(TextBlock.TextProperty, new Binding("Component"));
        row.Children.Add(component);

        var span = new TextBlock
        {
            FontSize = 12,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        Grid.SetColumn(span, 1);
        span.Bind(TextBlock.TextProperty, new Binding("Span"));
        row.Children.Add(span);

        return row;
    }
}
