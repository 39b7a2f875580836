/*
 * Wraps a rendered output block in a bordered frame laid out in four rows. The rows are a header
 * with a collapse chevron, title and overflow button, an optional help note, the body, and an
 * optional interpretation area. Collapse state lives on the block's IsCollapsed. The chevron binds
 * to it two-way and the body binds to its negation, so the chevron, the menu actions and
 * SetCollapsedRecursive all stay in sync through that one property. The overflow flyout and the
 * context menu rebuild their items from BlockMenuBuilder each time they open, and clicks go to
 * HandleAction. Help and interpretation visibility follow the shared OutputPreferences instance
 * rather than per-block flags.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using ObtaRen.Desktop.Help;
using ObtaRen.Desktop.Services;
using ObtaRen.Desktop.Settings;
using Dortetro.Output.Blocks;
using TextBlock = Avalonia.Controls.TextBlock;

namespace ObtaRen.Desktop.Controls.OutputRendering;

public sealed class BlockChrome : Border
{
    /// <summary>
    /// The block supplies collapse state, title, menu contents and copy text; _body is the rendered
    /// content that plot image export captures.
    /// </summary>
    private readonly OutputBlock _block;
    private readonly Control _body;

    public BlockChrome(OutputBlock block, Control body)
    {
        _block = block;
        _body = body;

        Bind(BorderBrushProperty, new DynamicResourceExtension("AppBorderSubtleBrush"));
        BorderThickness = new Thickness(1);
        CornerRadius = new CornerRadius(3);
        Margin = new Thickness(0, 0, 0, 6);
        Padding = new Thickness(8, 4, 8, 6);

        var layout = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto") };
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };

        // Only blocks with a user title, section headers and groups show a title; other blocks get
        // an empty title but still keep the chevron and overflow button.
        bool hasHeader = block.HasUserTitle || block is SectionHeaderBlock || block is GroupBlock;

        var chevron = new ToggleButton
        {
            Content = "▾",
            Padding = new Thickness(2, 0, 2, 0),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Center,
        };

        // Two-way, so clicking the chevron writes IsCollapsed, and collapse changes made elsewhere
        // (menu, collapse-all) move the chevron's checked state.
        chevron.Bind(ToggleButton.IsCheckedProperty, new Avalonia.Data.Binding(nameof(OutputBlock.IsCollapsed))
        {
            Source = block,
            Mode = Avalonia.Data.BindingMode.TwoWay,
        });

        // Checked means collapsed, shown as a right-pointing glyph; unchecked means expanded,
        // shown as a down-pointing glyph.
        chevron.IsCheckedChanged += (_, _) =>
        {
            chevron.Content = chevron.IsChecked == true ? "▸" : "▾";
        };

        // Sets the glyph from the block's current state so it is right even before any change
        // event has fired.
        chevron.Content = block.IsCollapsed ? "▸" : "▾";
        chevron.Bind(ToggleButton.ForegroundProperty, new DynamicResourceExtension("AppForegroundSubtleBrush"));
        header.Children.Add(chevron);

        var title = new TextBlock
        {
            Text = hasHeader ? block.EffectiveTitle : string.Empty,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(4, 0, 0, 0),
        };

        title.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("AppForegroundMutedBrush"));
        Grid.SetColumn(title, 1);
        header.Children.Add(title);

        var overflow = new Button
        {
            Content = "⋮",
            Padding = new Thickness(6, 0, 6, 0),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Center,
            FontWeight = FontWeight.Bold,
        };

        overflow.Bind(Button.ForegroundProperty, new DynamicResourceExtension("AppForegroundSubtleBrush"));
        var flyout = new MenuFlyout();
        // Items are rebuilt on every opening so labels such as Expand/Collapse or Show/Hide
        // reflect the state at that moment.
        flyout.Opening += (_, _) => flyout.ItemsSource = BuildMenuControls();
        overflow.Flyout = flyout;
        Grid.SetColumn(overflow, 2);
        header.Children.Add(overflow);

        layout.Children.Add(header);

        // Right-clicking anywhere on the frame gives the same menu as the ⋮ button, built by the
        // same method.
        var context = new ContextMenu();
        context.Opening += (_, _) => context.ItemsSource = BuildMenuControls();
        ContextMenu = context;

        // The help row appears only for groups with non-blank HelpText and sits in row 1.
        if (block is GroupBlock group && !string.IsNullOrWhiteSpace(group.HelpText))
        {
            var help = new TextBlock
            {
                Text = group.HelpText,
                TextWrapping = TextWrapping.Wrap,
                FontStyle = FontStyle.Italic,
                FontSize = 12,
            };

            help.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("AppForegroundSubtleBrush"));

            var chrome = new Border
            {
                Padding = new Thickness(6, 4, 6, 4),
                CornerRadius = new CornerRadius(2),
                Margin = new Thickness(0, 4, 0, 0),
                Child = help,
            };

            // Visibility tracks the global ShowHelp preference, so toggling it shows or hides help
            // on every group at once.
            chrome.Bind(IsVisibleProperty, new Avalonia.Data.Binding(nameof(OutputPreferences.ShowHelp))
            {
                Source = OutputPreferences.Instance,
            });
            chrome.Bind(Border.BackgroundProperty, new DynamicResourceExtension("AppAccentSubtleBackgroundBrush"));

            Grid.SetRow(chrome, 1);
            layout.Children.Add(chrome);
        }

        body.Margin = new Thickness(0, 4, 0, 0);

        // The Not converter inverts IsCollapsed: a collapsed block hides its body but keeps its
        // header and any help or interpretation rows.
        body.Bind(IsVisibleProperty, new Avalonia.Data.Binding(nameof(OutputBlock.IsCollapsed))
        {
            Source = block,
            Converter = Avalonia.Data.Converters.BoolConverters.Not,
        });

        Grid.SetRow(body, 2);
        layout.Children.Add(body);

        // Prefer structured interpretation cards; otherwise fall back to the
        // plain InterpretationText, styled as a warning.
        IReadOnlyList<Dortetro.Output.Help.Interpretation>? interpretations = block is GroupBlock gInterp ? DoeInterpretationStore.Get(gInterp) : null;

        // Structured cards win; the plain-text fallback is used only when the store returns null
        // or an empty list, so row 3 holds at most one of the two.
        if (block is GroupBlock && interpretations is { Count: > 0 })
        {
            var interpretationHost = new StackPanel { Spacing = 4 };
            interpretationHost.Margin = new Thickness(0, 6, 0, 0);
            interpretationHost.Bind(IsVisibleProperty, new Avalonia.Data.Binding(nameof(OutputPreferences.ShowInterpretation))
            {
                Source = OutputPreferences.Instance,
            });

            foreach (Dortetro.Output.Help.Interpretation interpretation in interpretations)
            {
                interpretationHost.Children.Add(new InterpretationCard(interpretation));
            }

            Grid.SetRow(interpretationHost, 3);
            layout.Children.Add(interpretationHost);
        }
        else if (block is GroupBlock gi && !string.IsNullOrWhiteSpace(gi.InterpretationText))
        {
            var interpretation = new TextBlock
            {
                Text = gi.InterpretationText,
                TextWrapping = TextWrapping.Wrap,
                FontStyle = FontStyle.Italic,
                FontSize = 12,
            };

            interpretation.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("AppWarningForegroundBrush"));

            var chrome = new Border
            {
                Padding = new Thickness(6, 4, 6, 4),
                CornerRadius = new CornerRadius(2),
                BorderThickness = new Thickness(1),
                Margin = new Thickness(0, 6, 0, 0),
                Child = interpretation,
            };

            chrome.Bind(IsVisibleProperty, new Avalonia.Data.Binding(nameof(OutputPreferences.ShowInterpretation))
            {
                Source = OutputPreferences.Instance,
            });

            chrome.Bind(Border.BackgroundProperty, new DynamicResourceExtension("AppWarningBackgroundBrush"));

            chrome.Bind(Border.BorderBrushProperty,
                new DynamicResourceExtension("AppWarningBorderBrush"));

            Grid.SetRow(chrome, 3);
            layout.Children.Add(chrome);
        }

        Child = layout;
    }

    /// <summary>
    /// Maps menu models to controls: separators become Separator, and every other entry becomes a
    /// MenuItem. The action is copied into a per-iteration local so each click handler fires its
    /// own action.
    /// </summary>
    private List<Control> BuildMenuControls()
    {
        var items = new List<Control>();

        foreach (MenuItemModel menuItem in BlockMenuBuilder.BuildMenu(_block, _block.IsCollapsed))
        {
            if (menuItem.IsSeparator)
            {
                items.Add(new Separator());
                continue;
            }

            var item = new MenuItem { Header = menuItem.Header };
            BlockMenuAction action = menuItem.Action;
            item.Click += (_, _) => HandleAction(action);
            items.Add(item);
        }

        return items;
    }

    /// <summary>
    /// CollapseAll and ExpandAll act only when the block is a GroupBlock; otherwise no case matches
    /// and nothing happens. ShowHelp and ShowInterpretation flip the shared preferences, which
    /// affects every frame bound to them. Plot export calls are started without awaiting, using
    /// this control's top level and the body.
    /// </summary>
    private void HandleAction(BlockMenuAction action)
    {
        switch (action)
        {
            case BlockMenuAction.ToggleCollapse:
                _block.IsCollapsed = !_block.IsCollapsed;
                break;
            case BlockMenuAction.CollapseAll when _block is GroupBlock g1:
                SetCollapsedRecursive(g1, true);
                break;
            case BlockMenuAction.ExpandAll when _block is GroupBlock g2:
                SetCollapsedRecursive(g2, false);
                break;
            case BlockMenuAction.ShowHelp:
                OutputPreferences.Instance.ShowHelp = !OutputPreferences.Instance.ShowHelp;
                break;
            case BlockMenuAction.ShowInterpretation:
                OutputPreferences.Instance.ShowInterpretation = !OutputPreferences.Instance.ShowInterpretation;
                break;
            case BlockMenuAction.CopyToClipboard:
                CopyToClipboard();
                break;
            case BlockMenuAction.CopyPlotImage:
                _ = PlotImageExport.CopyAsync(TopLevel.GetTopLevel(this), _body);
                break;
            case BlockMenuAction.SavePlotImage:
                _ = PlotImageExport.SaveAsync(TopLevel.GetTopLevel(this), _body, _block.EffectiveTitle);
                break;
        }
    }

    /// <summary>
    /// Applies one collapsed state to the group and all of its descendants. For example, a group
    /// holding a nested group that holds a table sets all three to true when collapsing.
    /// </summary>
    public static void SetCollapsedRecursive(GroupBlock group, bool collapsed)
    {
        group.IsCollapsed = collapsed;

        foreach (OutputBlock child in group.Children)
        {
            child.IsCollapsed = collapsed;

            if (child is GroupBlock nested)
            {
                SetCollapsedRecursive(nested, collapsed);
            }
        }
    }

    private void CopyToClipboard()
    {
        // If the control has no top level or clipboard, for example when it is not attached, the
        // copy quietly does nothing.
        IClipboard? clipboard = TopLevel.GetTopLevel(this)?.Clipboard;

        if (clipboard is null)
        {
            return;
        }

        var sb = new System.Text.StringBuilder();
        AppendPlainText(_block, sb, 0);
        clipboard.SetTextAsync(sb.ToString());
    }

    /// <summary>
    /// Produces tab- and line-based plain text. Text runs are joined into one line, key-value pairs
    /// become "Key: value", and code and annotations are copied as-is. Groups emit their title,
    /// then help (if that group's ShowHelp is set), then children recursively, then interpretation
    /// (if its ShowInterpretation is set). Unknown block types fall back to their effective title.
    /// </summary>
    private static void AppendPlainText(OutputBlock block, System.Text.StringBuilder sb, int indent)
    {
        switch (block)
        {
            case SectionHeaderBlock h:
                sb.AppendLine(h.Text);
                break;
            case Dortetro.Output.Blocks.TextBlock t:
                foreach (var r in t.Content)
                {
                    sb.Append(r.Text);
                }

                sb.AppendLine();
                break;
            case KeyValueBlock kv:
                foreach (var p in kv.Pairs)
                {
                    sb.Append(p.Key).Append(": ").AppendLine(CellText(p.Value));
                }

                break;
            case CodeBlock c:
                sb.AppendLine(c.Source);
                break;
            case AnnotationBlock a:
                sb.AppendLine(a.Note);
                break;
            case TableBlock table:
                sb.AppendLine(string.Join("\t", table.Headers));
                // The row count is the longest column's length, and shorter columns are padded
                // with empty cells. For example, columns of 3 and 1 values give three rows, and
                // rows two and three have an empty second cell.
                int rows = 0;
                foreach (var col in table.Columns)
                {
                    rows = Math.Max(rows, col.Values.Count);
                }

                for (int i = 0; i < rows; i++)
                {
                    var cells = new List<string>(table.Columns.Count);
                    foreach (var col in table.Columns)
                    {
                        cells.Add(i < col.Values.Count ? CellText(col.Values[i]) : string.Empty);
                    }

                    sb.AppendLine(string.Join("\t", cells));
                }

                break;
            case GroupBlock g:
                if (!string.IsNullOrWhiteSpace(g.Title))
                {
                    sb.AppendLine(g.Title);
                }

                if (g.ShowHelp && !string.IsNullOrWhiteSpace(g.HelpText))
                {
                    sb.AppendLine(g.HelpText);
                }

                foreach (var child in g.Children)
                {
                    AppendPlainText(child, sb, indent + 1);
                }

                if (g.ShowInterpretation && !string.IsNullOrWhiteSpace(g.InterpretationText))
                {
                    sb.AppendLine(g.InterpretationText);
                }

                break;
            default:
                sb.AppendLine(block.EffectiveTitle);
                break;
        }
    }

    /// <summary>
    /// Missing values give an empty string and strings pass through, with null becoming empty.
    /// Anything convertible to double uses invariant "G6": 3.14159265 becomes "3.14159" and 1234567
    /// becomes "1.23457E+06". Everything else uses ToString.
    /// </summary>
    public static string CellText(Dortetro.Output.Values.OutputValue v)
    {
        if (v.IsMissing)
        {
            return string.Empty;
        }

        if (v.Kind == Dortetro.Output.Values.OutputValueKind.String)
        {
            return v.String ?? string.Empty;
        }

        if (v.TryGetDouble(out double d))
        {
            return d.ToString("G6", System.Globalization.CultureInfo.InvariantCulture);
        }

        return v.ToString();
    }
}
