namespace Dortetro.GraphicPlots.Plotly.Models;

/// <summary>
/// Brush/lasso-selection support for Plotly plots: Plotly's native <c>select</c>/<c>lasso</c>
/// modes are used as the drag gestures instead of panning.
/// </summary>
public static class BrushSelectionHelper
{
    /// <summary>Plotly's native rectangle-brush drag mode name.</summary>
    public const string DragModeSelect = "select";

    /// <summary>Plotly modebar button id for the rectangle brush.</summary>
    public const string SelectButtonId = "select2d";

    /// <summary>Plotly modebar button id for the lasso brush.</summary>
    public const string LassoButtonId = "lasso2d";

    /// <summary>
    /// modeBarButtonsToRemove ids while the brush tool is armed: the Plotly cloud buttons.
    /// </summary>
    public static readonly string[] BrushArmedRemoveButtons = new string[]
    {
        "sendDataToCloud",
        "editInChartStudio",
    };

    /// <summary>
    /// Switches a spec from panning (Plotly's default dragmode) to brush selection:
    /// <c>dragmode</c> defaults to <c>"select"</c> when not set, and the native
    /// <c>select2d</c>/<c>lasso2d</c> modebar toggles are taken off the config's removal list
    /// so they stay available.
    /// </summary>
    public static void EnableBrushSelection(this PlotlySpec spec)
    {
        if (spec is null) return;
        // A missing layout or config is created here, so the spec is changed even when no buttons
        // are later removed.
        var layout = spec.Layout ??= new PlotlyLayout();
        // A dragmode the caller set already, such as lasso or pan, is kept.
        if (string.IsNullOrEmpty(layout.DragMode)) layout.DragMode = DragModeSelect;
        var cfg = spec.Config ??= new PlotlyConfig();
        var removeButtons = cfg.ModeBarButtonsToRemove;
        // With no removal list there is nothing hiding the select and lasso buttons, so nothing
        // needs removing.
        if (removeButtons is null) return;
        removeButtons.Remove(SelectButtonId);
        removeButtons.Remove(LassoButtonId);
    }
}
