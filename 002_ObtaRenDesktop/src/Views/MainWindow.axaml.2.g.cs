using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using ObtaRen.Desktop.Controls;
using ObtaRen.Desktop.Localization;

namespace ObtaRen.Desktop.Views;

public partial class MainWindow : Window
{
    private static Control BuildModelSelectionDocumentPanel(IServiceProvider serviceProvider)
    {
        var panel = new StackPanel();
        panel.Spacing = 6;
        panel.Margin = new Thickness(0, 0, 0, 16);
        panel.Bind(Visual.IsVisibleProperty, new ReflectionBindingExtension("HasModelSelDocument").ProvideValue(serviceProvider));

        var title = new TextBlock();
        panel.Children.Add(title);
        title.Bind(TextBlock.TextProperty, new ReflectionBindingExtension("Name").ProvideValue(serviceProvider));
        title.FontWeight = FontWeight.SemiBold;
        title.FontSize = 14;

        var documentView = new DocumentView();
        panel.Children.Add(documentView);
        documentView.Bind(DocumentView.DocumentProperty, new ReflectionBindingExtension("ModelSelDocument").ProvideValue(serviceProvider));

        return panel;
    }

    private static Panel BuildHorizontalItemsPanel(IServiceProvider serviceProvider)
    {
        var panel = new StackPanel();
        panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
        return panel;
    }

    private static Control BuildColumnHeaderText(IServiceProvider serviceProvider)
    {
        var header = new TextBlock();
        header.Bind(TextBlock.TextProperty, new ReflectionBindingExtension("Name").ProvideValue(serviceProvider));
        header.Width = 168;
        header.FontWeight = FontWeight.SemiBold;
        header.FontSize = 12;
        header.HorizontalAlignment = HorizontalAlignment.Center;
        header.TextAlignment = TextAlignment.Center;
        header.TextTrimming = TextTrimming.CharacterEllipsis;
        return header;
    }

    private static Panel BuildHeaderItemsPanel(IServiceProvider serviceProvider)
    {
        var panel = new StackPanel();
        panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
        return panel;
    }

    private static Control BuildManualTermsHeader(IServiceProvider serviceProvider)
    {
        var panel = new StackPanel();
        panel.Orientation = Orientation.Horizontal;

        var inModelHeader = new TextBlock();
        panel.Children.Add(inModelHeader);
        inModelHeader.Width = 34;
        inModelHeader.Text = "✓";
        inModelHeader.FontSize = 11;
        inModelHeader.Opacity = 0.6;
        inModelHeader.HorizontalAlignment = HorizontalAlignment.Center;
        inModelHeader.TextAlignment = TextAlignment.Center;
        SetMarkupValue(inModelHeader, ToolTip.TipProperty, new TrExtension("ModelSel.InModel").ProvideValue(serviceProvider));

        var effectHeader = new Button();
        panel.Children.Add(effectHeader);
        effectHeader.Width = 70;
        effectHeader.Classes.Add("columnHeader");
        effectHeader.FontSize = 11;
        SetMarkupValue(effectHeader, ContentControl.ContentProperty, new TrExtension("ModelSel.Effect").ProvideValue(serviceProvider));
        var effectTip = new TermExtension("doe.term.effect");
        effectTip.Also = "Table.SortHint";
        SetMarkupValue(effectHeader, ToolTip.TipProperty, effectTip.ProvideValue(serviceProvider));
        var effectCommand = new ReflectionBindingExtension("DataContext.SortManualTermsCommand");
        effectCommand.ElementName = "Root";
        effectHeader.Bind(Button.CommandProperty, effectCommand.ProvideValue(serviceProvider));
        effectHeader.Bind(Button.CommandParameterProperty, new ReflectionBindingExtension("EffectSortKey").ProvideValue(serviceProvider));

        var pValueHeader = new Button();
        panel.Children.Add(pValueHeader);
        pValueHeader.Width = 64;
        pValueHeader.Classes.Add("columnHeader");
        pValueHeader.FontSize = 11;
        pValueHeader.Content = "p";
        SetMarkupValue(pValueHeader, ToolTip.TipProperty, new TrExtension("Table.SortHint").ProvideValue(serviceProvider));
        var pValueCommand = new ReflectionBindingExtension("DataContext.SortManualTermsCommand");
        pValueCommand.ElementName = "Root";
        pValueHeader.Bind(Button.CommandProperty, pValueCommand.ProvideValue(serviceProvider));
        pValueHeader.Bind(Button.CommandParameterProperty, new ReflectionBindingExtension("PValueSortKey").ProvideValue(serviceProvider));

        return panel;
    }

    private static Control BuildManualTermsRow(IServiceProvider serviceProvider)
    {
        var panel = new StackPanel();
        panel.Orientation = Orientation.Horizontal;
        panel.Height = 24;

        var label = new TextBlock();
        panel.Children.Add(label);
        label.Width = 200;
        label.Bind(TextBlock.TextProperty, new ReflectionBindingExtension("Label").ProvideValue(serviceProvider));
        label.VerticalAlignment = VerticalAlignment.Center;
        label.FontSize = 12;
        label.TextTrimming = TextTrimming.CharacterEllipsis;
        label.Bind(ToolTip.TipProperty, new ReflectionBindingExtension("Label").ProvideValue(serviceProvider));

        var cells = new ItemsControl();
        panel.Children.Add(cells);
        cells.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBindingExtension("Cells").ProvideValue(serviceProvider));
        cells.ItemsPanel = new FuncTemplate<Panel?>(() => BuildManualTermCellsPanel(serviceProvider));
        cells.ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildManualTermCell(serviceProvider));

        return panel;
    }

    private static Panel BuildManualTermCellsPanel(IServiceProvider serviceProvider)
    {
        var panel = new StackPanel();
        panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
        return panel;
    }

    private static Control BuildManualTermCell(IServiceProvider serviceProvider)
    {
        var panel = new StackPanel();
        panel.Orientation = Orientation.Horizontal;

        var included = new CheckBox();
        panel.Children.Add(included);
        included.Width = 34;
        included.Classes.Add("dense");
        included.Bind(ToggleButton.IsCheckedProperty, new ReflectionBindingExtension("IsIncluded").ProvideValue(serviceProvider));

        var effect = new TextBlock();
        panel.Children.Add(effect);
        effect.Width = 70;
        effect.Bind(TextBlock.TextProperty, new ReflectionBindingExtension("EffectText").ProvideValue(serviceProvider));
        effect.VerticalAlignment = VerticalAlignment.Center;
        effect.FontSize = 12;

        var pValue = new TextBlock();
        panel.Children.Add(pValue);
        pValue.Width = 64;
        pValue.Bind(TextBlock.TextProperty, new ReflectionBindingExtension("PValueText").ProvideValue(serviceProvider));
        pValue.VerticalAlignment = VerticalAlignment.Center;
        pValue.FontSize = 12;

        return panel;
    }

    private static Panel BuildSpacedHorizontalPanel(IServiceProvider serviceProvider)
    {
        var panel = new StackPanel();
        panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
        panel.SetValue(StackPanel.SpacingProperty, 14d, BindingPriority.Template);
        return panel;
    }
}
