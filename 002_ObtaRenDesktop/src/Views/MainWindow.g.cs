#pragma warning disable CS1591

namespace ObtaRen.Desktop.Views
{
    using System;
    using Avalonia;
    
    
    partial class MainWindow : 
        global::Avalonia.Controls.Window
    {
        
        private static global::Avalonia.Data.IBinding AsBinding(object value)
        {
            return value as global::Avalonia.Data.IBinding ?? new global::Avalonia.Data.Binding { Source = value };
        }
        
        public static object Build_59(global::System.IServiceProvider serviceProvider)
        {
            #nullable disable
            var ctx = CreateContext(serviceProvider);
            ctx.IntermediateRoot = new global::Avalonia.Controls.StackPanel {
                Orientation = global::Avalonia.Layout.Orientation.Horizontal,
                Spacing = 14,
                Children = {
                    new global::Avalonia.Controls.TextBlock {
                        Width = 24,
                        Opacity = 0.6,
                        [!global::Avalonia.Controls.TextBlock.TextProperty] = new global::Avalonia.Data.Binding("Rank"),
                    },
                    new global::Avalonia.Controls.TextBlock {
                        Width = 48,
                        FontWeight = global::Avalonia.Media.FontWeight.SemiBold,
                        [!global::Avalonia.Controls.TextBlock.TextProperty] = new global::Avalonia.Data.Binding("Desirability"),
                    },
                    new global::Avalonia.Controls.TextBlock {
                        [!global::Avalonia.Controls.TextBlock.TextProperty] = new global::Avalonia.Data.Binding("Settings"),
                    },
                    new global::Avalonia.Controls.TextBlock {
                        Opacity = 0.75,
                        [!global::Avalonia.Controls.TextBlock.TextProperty] = new global::Avalonia.Data.Binding("Predictions"),
                    },
                },
            };
            return ctx.IntermediateRoot;
            #nullable restore
        }
        
        public static object Build_60(global::System.IServiceProvider serviceProvider)
        {
            #nullable disable
            var ctx = CreateContext(serviceProvider);
            ctx.IntermediateRoot = new global::Avalonia.Controls.Grid {
                Margin = new global::Avalonia.Thickness(0, 2, 0, 2),
                ColumnDefinitions = {
                    new global::Avalonia.Controls.ColumnDefinition(new global::Avalonia.Controls.GridLength(1, global::Avalonia.Controls.GridUnitType.Star)),
                    new global::Avalonia.Controls.ColumnDefinition(new global::Avalonia.Controls.GridLength(120, global::Avalonia.Controls.GridUnitType.Pixel)),
                    new global::Avalonia.Controls.ColumnDefinition(new global::Avalonia.Controls.GridLength(120, global::Avalonia.Controls.GridUnitType.Pixel)),
                    new global::Avalonia.Controls.ColumnDefinition(new global::Avalonia.Controls.GridLength(150, global::Avalonia.Controls.GridUnitType.Pixel)),
                    new global::Avalonia.Controls.ColumnDefinition(new global::Avalonia.Controls.GridLength(160, global::Avalonia.Controls.GridUnitType.Pixel)),
                },
                Children = {
                    new global::Avalonia.Controls.TextBlock {
                        [global::Avalonia.Controls.Grid.ColumnProperty] = 0,
                        [!global::Avalonia.Controls.TextBlock.TextProperty] = new global::Avalonia.Data.Binding("Name"),
                        VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
                        FontSize = 12,
                    },
                    new global::Avalonia.Controls.NumericUpDown {
                        [global::Avalonia.Controls.Grid.ColumnProperty] = 1,
                        [!global::Avalonia.Controls.NumericUpDown.ValueProperty] = new global::Avalonia.Data.Binding("Nominal"),
                        Minimum = decimal.Parse("-2", global::System.Globalization.CultureInfo.InvariantCulture),
                        Maximum = decimal.Parse("2", global::System.Globalization.CultureInfo.InvariantCulture),
                        Increment = decimal.Parse("0.1", global::System.Globalization.CultureInfo.InvariantCulture),
                        Width = 110,
                    },
                    new global::Avalonia.Controls.NumericUpDown {
                        [global::Avalonia.Controls.Grid.ColumnProperty] = 2,
                        [!global::Avalonia.Controls.NumericUpDown.ValueProperty] = new global::Avalonia.Data.Binding("Spread"),
                        Minimum = decimal.Parse("0", global::System.Globalization.CultureInfo.InvariantCulture),
                        Maximum = decimal.Parse("2", global::System.Globalization.CultureInfo.InvariantCulture),
                        Increment = decimal.Parse("0.05", global::System.Globalization.CultureInfo.InvariantCulture),
                        Width = 110,
                    },
                    new global::Avalonia.Controls.ComboBox {
                        [global::Avalonia.Controls.Grid.ColumnProperty] = 3,
                        [!global::Avalonia.Controls.ItemsControl.ItemsSourceProperty] = new global::Avalonia.Data.Binding("Distributions"),
                        [!global::Avalonia.Controls.Primitives.SelectingItemsControl.SelectedItemProperty] = new global::Avalonia.Data.Binding("Distribution"),
                        [!global::Avalonia.Controls.ItemsControl.ItemTemplateProperty] = AsBinding(new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension("EnumItem").ProvideValue(ctx)),
                        Width = 140,
                    },
                    new global::Avalonia.Controls.TextBox {
                        [global::Avalonia.Controls.Grid.ColumnProperty] = 4,
                        [!global::Avalonia.Controls.TextBox.TextProperty] = new global::Avalonia.Data.Binding("GridLevelsText"),
                        Width = 150,
                        [!global::Avalonia.Controls.TextBox.WatermarkProperty] = AsBinding(new global::ObtaRen.Desktop.Localization.TrExtension("Sim.GridLevelsWatermark").ProvideValue(ctx)),
                        [!global::Avalonia.Controls.ToolTip.TipProperty] = AsBinding(new global::ObtaRen.Desktop.Localization.TrExtension("Sim.GridLevelsHint").ProvideValue(ctx)),
                    },
                },
            };
            return ctx.IntermediateRoot;
            #nullable restore
        }
        
        public static object Build_61(global::System.IServiceProvider serviceProvider)
        {
            #nullable disable
            var ctx = CreateContext(serviceProvider);
            ctx.IntermediateRoot = new global::Avalonia.Controls.Grid {
                Margin = new global::Avalonia.Thickness(0, 2, 0, 2),
                ColumnDefinitions = {
                    new global::Avalonia.Controls.ColumnDefinition(new global::Avalonia.Controls.GridLength(1, global::Avalonia.Controls.GridUnitType.Star)),
                    new global::Avalonia.Controls.ColumnDefinition(new global::Avalonia.Controls.GridLength(160, global::Avalonia.Controls.GridUnitType.Pixel)),
                },
                Children = {
                    new global::Avalonia.Controls.TextBlock {
                        [global::Avalonia.Controls.Grid.ColumnProperty] = 0,
                        [!global::Avalonia.Controls.TextBlock.TextProperty] = new global::Avalonia.Data.Binding("Name"),
                        VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
                        FontSize = 12,
                    },
                    new global::Avalonia.Controls.NumericUpDown {
                        [global::Avalonia.Controls.Grid.ColumnProperty] = 1,
                        [!global::Avalonia.Controls.NumericUpDown.ValueProperty] = new global::Avalonia.Data.Binding("ResidualSd"),
                        Minimum = decimal.Parse("0", global::System.Globalization.CultureInfo.InvariantCulture),
                        Increment = decimal.Parse("0.1", global::System.Globalization.CultureInfo.InvariantCulture),
                        Width = 150,
                        [!global::Avalonia.Controls.ToolTip.TipProperty] = AsBinding(new global::ObtaRen.Desktop.Localization.TrExtension("Sim.ResidualSdHint").ProvideValue(ctx)),
                    },
                },
            };
            return ctx.IntermediateRoot;
            #nullable restore
        }
    }
}
