/*
 * Builds a factor-editing row entirely in code, with each control bound by path to the row's data
 * context, the factor. Min, max, the levels box and the excluded hint share columns 3 and 4, and
 * which of them appears depends on the factor's IsRangeBased, IsLevelBased and IsExcluded flags.
 * Markup extensions for templates, translated text and term tooltips are evaluated against the
 * supplied service provider. SetOrBind then binds or sets whatever they return.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using ObtaRen.Desktop.Localization;

namespace ObtaRen.Desktop.Views;

public partial class MainWindow : Window
{
  /// <summary>
  /// Builds the editable row for one factor: name, type, changeability,
  /// range (min/max) or levels, an "excluded" hint and a remove button.
  /// </summary>
  private static Control BuildFactorRow(IServiceProvider serviceProvider)
  {
    // Star widths split the space left after the Auto column for the remove button, so the name
    // column gets 2 of 6.9 shares (2+1.4+1.5+1+1).
    var row = new Grid
    {
      ColumnDefinitions = new ColumnDefinitions("2*,1.4*,1.5*,*,*,Auto"),
      ColumnSpacing = 8,
      Margin = new Thickness(0, 0, 0, 2)
    };

    var name = new TextBox();
    row.Children.Add(name);
    Grid.SetColumn(name, 0);
    name.Bind(TextBox.TextProperty, new Binding("Name"));
    name.VerticalAlignment = VerticalAlignment.Center;

    var type = new ComboBox();
    row.Children.Add(type);
    Grid.SetColumn(type, 1);
    type.Bind(ItemsControl.ItemsSourceProperty, new Binding("Types"));
    type.Bind(ComboBox.SelectedItemProperty, new Binding("Type"));
    // ProvideValue is evaluated once here, and the result goes through SetOrBind so the same call
    // works whether the extension yields a binding or a plain template.
    SetOrBind(type, ItemsControl.ItemTemplateProperty, new StaticResourceExtension("EnumItem").ProvideValue(serviceProvider));
    type.HorizontalAlignment = HorizontalAlignment.Stretch;
    type.VerticalAlignment = VerticalAlignment.Center;

    var changeability = new ComboBox();
    row.Children.Add(changeability);
    Grid.SetColumn(changeability, 2);
    changeability.Bind(ItemsControl.ItemsSourceProperty, new Binding("Changeabilities"));
    changeability.Bind(ComboBox.SelectedItemProperty, new Binding("Changeability"));
    SetOrBind(changeability, ItemsControl.ItemTemplateProperty, new StaticResourceExtension("EnumItem").ProvideValue(serviceProvider));
    changeability.HorizontalAlignment = HorizontalAlignment.Stretch;
    changeability.VerticalAlignment = VerticalAlignment.Center;
    // The tooltip explains the changeability term, not the selected value.
    SetOrBind(changeability, ToolTip.TipProperty, new TermExtension("doe.sp.changeability").ProvideValue(serviceProvider));

    var min = new TextBox();
    row.Children.Add(min);
    Grid.SetColumn(min, 3);
    min.Bind(TextBox.TextProperty, new Binding("Min"));
    // Min and max are both tied to the same IsRangeBased flag, so they appear and disappear
    // together.
    min.Bind(Visual.IsVisibleProperty, new Binding("IsRangeBased"));
    min.VerticalAlignment = VerticalAlignment.Center;

    var max = new TextBox();
    row.Children.Add(max);
    Grid.SetColumn(max, 4);
    max.Bind(TextBox.TextProperty, new Binding("Max"));
    max.Bind(Visual.IsVisibleProperty, new Binding("IsRangeBased"));
    max.VerticalAlignment = VerticalAlignment.Center;

    var levels = new TextBox();
    row.Children.Add(levels);
    Grid.SetColumn(levels, 3);
    // The levels box covers the same two cells as min and max, so it shows there only while
    // IsLevelBased holds.
    Grid.SetColumnSpan(levels, 2);
    levels.Bind(TextBox.TextProperty, new Binding("LevelsText"));
    levels.Bind(TextBox.WatermarkProperty, new Binding("LevelsHint"));
    levels.Bind(Visual.IsVisibleProperty, new Binding("IsLevelBased"));
    levels.VerticalAlignment = VerticalAlignment.Center;

    var excluded = new TextBlock();
    row.Children.Add(excluded);
    Grid.SetColumn(excluded, 3);
    // The excluded hint also covers columns 3 and 4 and appears only while IsExcluded holds.
    Grid.SetColumnSpan(excluded, 2);
    SetOrBind(excluded, TextBlock.TextProperty, new TrExtension("Factor.Excluded").ProvideValue(serviceProvider));
    SetOrBind(excluded, ToolTip.TipProperty, new TermExtension("doe.term.covariate").ProvideValue(serviceProvider));
    // A dynamic resource is used so the faint brush follows later resource changes, such as a
    // theme switch.
    excluded.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("AppForegroundFaintBrush"));
    excluded.Bind(Visual.IsVisibleProperty, new Binding("IsExcluded"));
    excluded.VerticalAlignment = VerticalAlignment.Center;

    var remove = new Button();
    row.Children.Add(remove);
    Grid.SetColumn(remove, 5);
    remove.Content = "✕";
    remove.VerticalAlignment = VerticalAlignment.Center;
    // The class name lets styles target only row remove buttons.
    remove.Classes.Add("rowRemove");
    SetOrBind(remove, AutomationProperties.NameProperty, new TrExtension("A11y.RemoveRow").ProvideValue(serviceProvider));
    SetOrBind(remove, ToolTip.TipProperty, new TrExtension("A11y.RemoveRow").ProvideValue(serviceProvider));
    // Runs against the window's data context, found through the row's window (a binding made in
    // code has no name scope for the element named "Root"), because the row's own data context is
    // the factor. The command parameter below is that factor itself.
    remove.Bind(Button.CommandProperty, new Binding("DataContext.RemoveFactorCommand") { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) } });
    remove.Bind(Button.CommandParameterProperty, new Binding());

    return row;
  }

  /// <summary>
  /// Values that implement IBinding are attached with Bind so they keep updating. Any other value,
  /// including null, is set once as a local value.
  /// </summary>
  private static void SetOrBind(AvaloniaObject target, AvaloniaProperty property, object? value)
  {
    if (value is IBinding binding)
      target.Bind(property, binding);
    else
      target.SetValue(property, value);
  }
}
