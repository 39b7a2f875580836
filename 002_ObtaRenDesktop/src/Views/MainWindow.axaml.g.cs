namespace ObtaRen.Desktop.Views {
    using System;
    using Avalonia;
    using Avalonia.Automation;
    using Avalonia.Controls;
    using Avalonia.Controls.Primitives;
    using Avalonia.Data;
    using Avalonia.Layout;
    using Avalonia.Markup.Xaml.MarkupExtensions;
    using Avalonia.Markup.Xaml.Templates;
    using Avalonia.Markup.Xaml.XamlIl.Runtime;
    using ObtaRen.Desktop.Localization;

    public partial class MainWindow : global::Avalonia.Controls.Window {

        private partial class XamlClosure_6 {

            public static object Build_12(global::System.IServiceProvider serviceProvider) {
                var rootGrid = new Grid();
                rootGrid.BeginInit();
                var columnDefinitions = new ColumnDefinitions { Capacity = 4, };
                columnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
                columnDefinitions.Add(new ColumnDefinition(new GridLength(1d, GridUnitType.Star)));
                columnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
                columnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
                rootGrid.ColumnDefinitions = columnDefinitions;
                var rowDefinitions = new RowDefinitions { Capacity = 2, };
                rowDefinitions.Add(new RowDefinition(GridLength.Auto));
                rowDefinitions.Add(new RowDefinition(GridLength.Auto));
                rootGrid.RowDefinitions = rowDefinitions;
                rootGrid.ColumnSpacing = 6d;
                rootGrid.Margin = new Thickness(0d, 2d, 0d, 8d);

                var notText = new TextBlock();
                notText.BeginInit();
                rootGrid.Children.Add(notText);
                SetValueOrBinding(notText, TextBlock.TextProperty, new TrExtension("Constraint.Not").ProvideValue(serviceProvider));
                notText.VerticalAlignment = VerticalAlignment.Center;
                notText.FontSize = 12d;
                notText.Margin = new Thickness(0d, 6d, 0d, 0d);
                notText.EndInit();

                var termsList = new ItemsControl();
                termsList.BeginInit();
                rootGrid.Children.Add(termsList);
                Grid.SetColumn(termsList, 1);
                termsList.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBindingExtension("Terms").ProvideValue(serviceProvider));
                var termTemplate = new DataTemplate();
                termTemplate.Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV2<Control>(Build_13, serviceProvider);
                termsList.ItemTemplate = termTemplate;
                termsList.EndInit();

                var addTermButton = new Button();
                addTermButton.BeginInit();
                rootGrid.Children.Add(addTermButton);
                Grid.SetColumn(addTermButton, 2);
                SetValueOrBinding(addTermButton, ContentControl.ContentProperty, new TrExtension("Constraint.AddTerm").ProvideValue(serviceProvider));
                addTermButton.Classes.Add("neutral");
                addTermButton.VerticalAlignment = VerticalAlignment.Top;
                addTermButton.FontSize = 11d;
                SetValueOrBinding(addTermButton, ToolTip.TipProperty, new TrExtension("Constraint.AddTermTip").ProvideValue(serviceProvider));
                addTermButton.Bind(Button.CommandProperty, new ReflectionBindingExtension("AddTermCommand").ProvideValue(serviceProvider));
                addTermButton.EndInit();

                var removeButton = new Button();
                removeButton.BeginInit();
                rootGrid.Children.Add(removeButton);
                Grid.SetColumn(removeButton, 3);
                removeButton.Content = "✕";
                removeButton.Classes.Add("rowRemove");
                removeButton.VerticalAlignment = VerticalAlignment.Top;
                SetValueOrBinding(removeButton, AutomationProperties.NameProperty, new TrExtension("A11y.RemoveRow").ProvideValue(serviceProvider));
                var removeCommandBinding = new ReflectionBindingExtension("DataContext.RemoveDisallowedCornerCommand")
                {
                    ElementName = "Root",
                };
                removeButton.Bind(Button.CommandProperty, removeCommandBinding.ProvideValue(serviceProvider));
                removeButton.Bind(Button.CommandParameterProperty, new ReflectionBindingExtension().ProvideValue(serviceProvider));
                removeButton.EndInit();

                var cornerPanel = new StackPanel();
                cornerPanel.BeginInit();
                rootGrid.Children.Add(cornerPanel);
                Grid.SetRow(cornerPanel, 1);
                Grid.SetColumn(cornerPanel, 1);
                cornerPanel.Orientation = Orientation.Horizontal;
                cornerPanel.Spacing = 8d;
                cornerPanel.Margin = new Thickness(0d, 4d, 0d, 0d);

                var cornerLabel = new TextBlock();
                cornerLabel.BeginInit();
                cornerPanel.Children.Add(cornerLabel);
                SetValueOrBinding(cornerLabel, TextBlock.TextProperty, new TrExtension("Constraint.CornerSizeLabel").ProvideValue(serviceProvider));
                SetValueOrBinding(cornerLabel, ToolTip.TipProperty, new TermExtension("doe.term.constraint.cornersize").ProvideValue(serviceProvider));
                cornerLabel.Classes.Add("hint");
                cornerLabel.VerticalAlignment = VerticalAlignment.Center;
                cornerLabel.EndInit();

                var cornerSlider = new Slider();
                cornerSlider.BeginInit();
                cornerPanel.Children.Add(cornerSlider);
                cornerSlider.Bind(RangeBase.ValueProperty, new ReflectionBindingExtension("CornerSharePercent").ProvideValue(serviceProvider));
                cornerSlider.Minimum = 0d;
                cornerSlider.Maximum = 50d;
                cornerSlider.TickFrequency = 5d;
                cornerSlider.IsSnapToTickEnabled = true;
                cornerSlider.Width = 180d;
                SetValueOrBinding(cornerSlider, ToolTip.TipProperty, new TrExtension("Constraint.CornerSizeTip").ProvideValue(serviceProvider));
                SetValueOrBinding(cornerSlider, AutomationProperties.NameProperty, new TrExtension("Constraint.CornerSizeLabel").ProvideValue(serviceProvider));
                cornerSlider.VerticalAlignment = VerticalAlignment.Center;
                cornerSlider.EndInit();

                var cornerSizeText = new TextBlock();
                cornerSizeText.BeginInit();
                cornerPanel.Children.Add(cornerSizeText);
                cornerSizeText.Bind(TextBlock.TextProperty, new ReflectionBindingExtension("CornerSizeText").ProvideValue(serviceProvider));
                cornerSizeText.Classes.Add("hint");
                cornerSizeText.VerticalAlignment = VerticalAlignment.Center;
                cornerSizeText.EndInit();

                cornerPanel.EndInit();
                rootGrid.EndInit();
                return rootGrid;
            }

            private static void SetValueOrBinding(AvaloniaObject target, AvaloniaProperty property, object? value) {
                if (value is IBinding binding)
                    target.Bind(property, binding);
                else
                    target.SetValue(property, value);
            }
        }
    }
}
