/*
 * Builds the main window's screening-results panel in code: a name header, half-normal and Pareto
 * plots side by side, an area for selecting important effects, a note, and an interaction plot.
 * Every data binding resolves against the DataContext the returned panel inherits. The
 * HasScreeningPlots and HasInteractionPlot flags show and hide whole groups of controls. Localized
 * text and term tooltips come from markup extensions evaluated with the passed service provider,
 * and SetMarkupValue either binds their result or sets it directly. The small Create helpers build
 * the captions, hints and bordered plot frames that the builder assembles.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using ObtaRen.Desktop.Controls;
using ObtaRen.Desktop.Localization;

namespace ObtaRen.Desktop.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// The service provider is passed on to every helper that evaluates a markup extension. The
    /// returned StackPanel is not attached to any parent; the caller places it.
    /// </summary>
    private static Control BuildScreeningSection(IServiceProvider serviceProvider)
    {
        var root = new StackPanel { Spacing = 6, Margin = new Thickness(4, 0, 4, 18) };

        var nameText = new TextBlock { FontWeight = FontWeight.SemiBold, FontSize = 12, Opacity = 0.85 };
        nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
        root.Children.Add(nameText);

        var noPlotsHint = CreateHint(serviceProvider, "Screening.NoPlots");
        // The leading "!" negates the flag, so this hint and the plots grid below are never
        // visible at the same time.
        noPlotsHint.Bind(Visual.IsVisibleProperty, new Binding("!HasScreeningPlots"));
        root.Children.Add(noPlotsHint);

        // Half-normal and Pareto plots side by side.
        var plotsGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
            },
            ColumnSpacing = 8,
        };
        plotsGrid.Bind(Visual.IsVisibleProperty, new Binding("HasScreeningPlots"));
        root.Children.Add(plotsGrid);

        var halfNormalPlot = new ClickablePlotView();
        halfNormalPlot.Bind(ClickablePlotView.SpecJsonProperty, new Binding("HalfNormalSpecJson"));
        // Each plot view gets its own spec JSON and its own point-click command from the
        // DataContext.
        halfNormalPlot.Bind(ClickablePlotView.PointClickedCommandProperty, new Binding("ToggleHalfNormalEffectCommand"));
        // Column index 0 here and 1 below is applied through Grid.SetColumn inside
        // CreatePlotColumn, which places the two equal star columns.
        plotsGrid.Children.Add(CreatePlotColumn(serviceProvider, 0, "Screening.HalfNormal", "doe.halfnormal", halfNormalPlot));

        var paretoPlot = new ClickablePlotView();
        paretoPlot.Bind(ClickablePlotView.SpecJsonProperty, new Binding("ParetoSpecJson"));
        paretoPlot.Bind(ClickablePlotView.PointClickedCommandProperty, new Binding("ToggleParetoEffectCommand"));
        plotsGrid.Children.Add(CreatePlotColumn(serviceProvider, 1, "Screening.Pareto", "doe.paretoeffects", paretoPlot));

        // Selection of important effects.
        var selectionPanel = new StackPanel { Spacing = 4 };
        selectionPanel.Bind(Visual.IsVisibleProperty, new Binding("HasScreeningPlots"));
        root.Children.Add(selectionPanel);

        selectionPanel.Children.Add(CreateHint(serviceProvider, "Screening.Selection.Hint"));

        var importantEffectsText = new TextBlock { FontSize = 12, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap };
        importantEffectsText.Bind(TextBlock.TextProperty, new Binding("ImportantEffectsCaption"));
        selectionPanel.Children.Add(importantEffectsText);

        var selectionButtons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        selectionPanel.Children.Add(selectionButtons);

        var adoptButton = new Button();
        SetMarkupValue(adoptButton, ContentControl.ContentProperty, Translate(serviceProvider, "Screening.Selection.Adopt"));
        adoptButton.Classes.Add("accent");
        SetMarkupValue(adoptButton, ToolTip.TipProperty, Translate(serviceProvider, "Screening.Selection.Adopt.Tip"));
        // Adopting is disabled until the DataContext reports at least one important effect through
        // HasImportantEffects.
        adoptButton.Bind(InputElement.IsEnabledProperty, new Binding("HasImportantEffects"));
        // The command path starts at the element named "Root", so it is looked up on that
        // element's DataContext rather than on this section's.
        // ReflectionBindingExtension.ProvideValue returns the binding that Bind then attaches.
        adoptButton.Bind(Button.CommandProperty, new ReflectionBindingExtension("DataContext.AdoptScreeningSelectionCommand") { ElementName = "Root" }.ProvideValue(serviceProvider));
        // An empty Binding yields the section's own DataContext, so the outer command receives
        // this item as its parameter.
        adoptButton.Bind(Button.CommandParameterProperty, new Binding());
        selectionButtons.Children.Add(adoptButton);

        var resetButton = new Button();
        SetMarkupValue(resetButton, ContentControl.ContentProperty, Translate(serviceProvider, "Screening.Selection.Reset"));
        resetButton.Classes.Add("neutral");
        SetMarkupValue(resetButton, ToolTip.TipProperty, Translate(serviceProvider, "Screening.Selection.Reset.Tip"));
        // Unlike Adopt, Reset binds to the section's own DataContext and has no IsEnabled binding,
        // so it stays clickable.
        resetButton.Bind(Button.CommandProperty, new Binding("ResetImportantEffectsCommand"));
        selectionButtons.Children.Add(resetButton);

        var noteText = new TextBlock { FontSize = 11, Opacity = 0.7, TextWrapping = TextWrapping.Wrap };
        noteText.Bind(TextBlock.TextProperty, new Binding("ScreeningNote"));
        // The note is shown only alongside the screening plots.
        noteText.Bind(Visual.IsVisibleProperty, new Binding("HasScreeningPlots"));
        root.Children.Add(noteText);

        // Interaction plot.
        var interactionPanel = new StackPanel { Spacing = 4 };
        // This group depends only on its own flag, independent of HasScreeningPlots.
        interactionPanel.Bind(Visual.IsVisibleProperty, new Binding("HasInteractionPlot"));
        root.Children.Add(interactionPanel);

        var interactionHeader = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        interactionPanel.Children.Add(interactionHeader);

        interactionHeader.Children.Add(CreateCaption(serviceProvider, "Screening.Interaction", "doe.interaction"));

        var interactionTitle = new TextBlock { FontSize = 12, FontWeight = FontWeight.SemiBold };
        interactionTitle.Bind(TextBlock.TextProperty, new Binding("InteractionTitle"));
        interactionHeader.Children.Add(interactionTitle);

        var interactionPlot = new PlotlySpecView();
        interactionPlot.Bind(PlotlySpecView.SpecJsonProperty, new Binding("InteractionSpecJson"));
        interactionPanel.Children.Add(CreatePlotBorder(interactionPlot));

        var noInteractionHint = CreateHint(serviceProvider, "Screening.NoInteraction");
        // Shown only when screening plots exist but no interaction plot does. For example,
        // HasScreeningPlots=true and HasInteractionPlot=false gives And(true, Not(false)) = true.
        // When there are no screening plots, the result is false, and only the NoPlots hint
        // appears.
        noInteractionHint.Bind(Visual.IsVisibleProperty, new MultiBinding
        {
            Converter = BoolConverters.And,
            Bindings =
            {
                new Binding("HasScreeningPlots"),
                new Binding("HasInteractionPlot") { Converter = BoolConverters.Not },
            },
        });
        root.Children.Add(noInteractionHint);

        return root;
    }

    /// <summary>
    /// Stacks the caption above the bordered plot and assigns the stack to the given grid column.
    /// The column value only takes effect when the panel is a child of a Grid.
    /// </summary>
    private static StackPanel CreatePlotColumn(IServiceProvider serviceProvider, int column, string captionKey, string termKey, Control plot)
    {
        var panel = new StackPanel { Spacing = 4 };
        Grid.SetColumn(panel, column);
        panel.Children.Add(CreateCaption(serviceProvider, captionKey, termKey));
        panel.Children.Add(CreatePlotBorder(plot));
        return panel;
    }

    private static TextBlock CreateCaption(IServiceProvider serviceProvider, string captionKey, string termKey)
    {
        var caption = new TextBlock { FontSize = 12, Opacity = 0.75 };
        SetMarkupValue(caption, TextBlock.TextProperty, Translate(serviceProvider, captionKey));
        // The tooltip text comes from TermExtension using a separate term key, such as
        // "doe.halfnormal", rather than the caption's key.
        SetMarkupValue(caption, ToolTip.TipProperty, new TermExtension(termKey).ProvideValue(serviceProvider));
        return caption;
    }

    private static TextBlock CreateHint(IServiceProvider serviceProvider, string key)
    {
        var hint = new TextBlock { TextWrapping = TextWrapping.Wrap };
        SetMarkupValue(hint, TextBlock.TextProperty, Translate(serviceProvider, key));
        // The "hint" class lets styles elsewhere format every hint in the same way.
        hint.Classes.Add("hint");
        return hint;
    }

    private static Border CreatePlotBorder(Control plot)
    {
        var border = new Border
        {
            BorderBrush = new ImmutableSolidColorBrush(0x22000000u),
            BorderThickness = new Thickness(1),
            Child = plot,
        };
        // The "gfx" class gives plot frames a shared style hook.
        border.Classes.Add("gfx");
        return border;
    }

    /// <summary>
    /// The return type is object? because ProvideValue may return either a binding or a plain
    /// value; callers pass the result through SetMarkupValue.
    /// </summary>
    private static object? Translate(IServiceProvider serviceProvider, string key) =>
        new TrExtension(key).ProvideValue(serviceProvider);

    private static void SetMarkupValue(AvaloniaObject target, AvaloniaProperty property, object? value)
    {
        // A binding is attached so the property follows its source. Any other value, including
        // null, is set once through SetValue.
        if (value is IBinding binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
    }
}
