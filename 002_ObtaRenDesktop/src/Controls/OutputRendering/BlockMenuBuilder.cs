/*
 * Builds the ordered menu model for one block. A collapse toggle always comes first, followed by
 * collapse/expand-all for groups, a help/interpretation section for groups that have such text,
 * and plot image actions for plot-kind blocks. Copy always comes last. Each section after the
 * first is preceded by a separator, and labels are localized strings chosen by current state.
 */
using System.Collections.Generic;
using Dortetro.Output.Blocks;

namespace ObtaRen.Desktop.Controls.OutputRendering;

public static class BlockMenuBuilder
{
    public static List<MenuItemModel> BuildMenu(OutputBlock block, bool isCollapsed)
    {
        var items = new List<MenuItemModel>(8);
        // The label follows the isCollapsed argument, not the block, so callers pass the state
        // they want the label to reflect.
        items.Add(new MenuItemModel(isCollapsed ? ObtaRen.Desktop.Localization.Loc.T("Block.Menu.Expand") : ObtaRen.Desktop.Localization.Loc.T("Block.Menu.Collapse"), BlockMenuAction.ToggleCollapse, false));

        if (block is GroupBlock)
        {
            items.Add(new MenuItemModel(ObtaRen.Desktop.Localization.Loc.T("Block.Menu.CollapseAll"), BlockMenuAction.CollapseAll, false));
            items.Add(new MenuItemModel(ObtaRen.Desktop.Localization.Loc.T("Block.Menu.ExpandAll"), BlockMenuAction.ExpandAll, false));
        }

        // The separator is added only when at least one of help or interpretation text is
        // non-blank, so no empty section appears.
        if (block is GroupBlock gh
            && (!string.IsNullOrWhiteSpace(gh.HelpText)
                || !string.IsNullOrWhiteSpace(gh.InterpretationText)))
        {
            items.Add(MenuItemModel.Separator());

            if (!string.IsNullOrWhiteSpace(gh.HelpText))
            {
                // The Show/Hide wording follows the group's own ShowHelp flag.
                items.Add(new MenuItemModel(
                    gh.ShowHelp ? ObtaRen.Desktop.Localization.Loc.T("Block.Menu.HideHelp") : ObtaRen.Desktop.Localization.Loc.T("Block.Menu.ShowHelp"), BlockMenuAction.ShowHelp, false));
            }

            if (!string.IsNullOrWhiteSpace(gh.InterpretationText))
            {
                items.Add(new MenuItemModel(
                    gh.ShowInterpretation ? ObtaRen.Desktop.Localization.Loc.T("Block.Menu.HideInterpretation") : ObtaRen.Desktop.Localization.Loc.T("Block.Menu.ShowInterpretation"), BlockMenuAction.ShowInterpretation, false));
            }
        }

        // Plot actions depend on the block's Kind, not its runtime type.
        if (block.Kind == BlockKind.Plot)
        {
            items.Add(MenuItemModel.Separator());
            items.Add(new MenuItemModel(ObtaRen.Desktop.Localization.Loc.T("Block.Menu.CopyPlot"), BlockMenuAction.CopyPlotImage, false));
            items.Add(new MenuItemModel(ObtaRen.Desktop.Localization.Loc.T("Block.Menu.SavePlotAs"), BlockMenuAction.SavePlotImage, false));
        }

        // Copy is always present, so every menu ends with a separator followed by Copy.
        items.Add(MenuItemModel.Separator());
        items.Add(new MenuItemModel(ObtaRen.Desktop.Localization.Loc.T("Block.Menu.Copy"), BlockMenuAction.CopyToClipboard, false));
        return items;
    }
}
