namespace ObtaRen.Desktop.Controls.OutputRendering;

/// <summary>The commands of an output block's context menu.</summary>
public enum BlockMenuAction
{
    ToggleCollapse,
    CollapseAll,
    ExpandAll,
    ShowHelp,
    ShowInterpretation,
    CopyToClipboard,
    CopyPlotImage,
    SavePlotImage,
}
