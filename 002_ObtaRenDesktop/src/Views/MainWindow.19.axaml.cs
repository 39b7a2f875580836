/*
 * Supports the main window's gem selection and defines small view-model wrappers for output modes,
 * languages and gem items. The dropdown and multi-gem list are filled by ItemSelectionHelper from
 * an asset path. EnsureGemSelected guards actions that need a gem: it shows a localized warning
 * and returns false when none is picked. UiSettings binds window settings to fixed JSON property
 * names.
 */
#pragma warning disable CS0414
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using ObtaRen.Core.Game;
using ObtaRen.Core.I18n;
using ObtaRen.Core.Models;
using ObtaRen.Core.Output;
using ObtaRen.Desktop.Data;
using ObtaRen.Desktop.Localization;
using ObtaRen.Desktop.ViewModels;
using Dortetro.General;

namespace ObtaRen.Desktop.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// OutputMode, MinimizePoe and PoeUpperText have default values, so a settings JSON without
    /// those keys still binds through the constructor with null, false and null.
    /// </summary>
    private sealed record UiSettings(
        [property: System.Text.Json.Serialization.JsonPropertyName("customPath")] string? CustomPath,
        [property: System.Text.Json.Serialization.JsonPropertyName("accountName")] string AccountName,
        [property: System.Text.Json.Serialization.JsonPropertyName("accountToken")] string AccountToken,
        [property: System.Text.Json.Serialization.JsonPropertyName("constraintModeIndex")] int ConstraintModeIndex,
        [property: System.Text.Json.Serialization.JsonPropertyName("adjacentFraction")] double AdjacentFraction,
        [property: System.Text.Json.Serialization.JsonPropertyName("outputMode")] string? OutputMode = null,
        [property: System.Text.Json.Serialization.JsonPropertyName("minimizePoe")] bool MinimizePoe = false,
        [property: System.Text.Json.Serialization.JsonPropertyName("poeUpperText")] string? PoeUpperText = null);

    /// <summary>
    /// Reads SelectedItem through GemDropdown's declared type first, then as a ComboBox; yields
    /// null when neither gives an EsVm, including when the control is absent.
    /// </summary>
    private EsVm? TryGetSelectedGem() => GemDropdown?.SelectedItem as EsVm ?? (GemDropdown as ComboBox)?.SelectedItem as EsVm;

    private void PopulateGemDropdownFromEsAssets(string gemPath)
    {
        if (GemDropdown == null) return;
        ItemSelectionHelper.PopulateGemDropdownFromEsAssets(GemDropdown, gemPath);
    }

    private bool EnsureGemSelected()
    {
        // Any selected EsVm passes, and the method returns true without touching the warning UI.
        if (TryGetSelectedGem() is { } gem) return true;
        WarningMessageLabel.Text = L.T("Error.GemNotSelected");
        WarningMessageBorder.IsVisible = true;
        // Besides showing the warning, moves the tab control to index 0; the false result lets
        // callers stop.
        if (SimulationTabControl != null) SimulationTabControl.SelectedIndex = 0;
        return false;
    }

    private void EnsureMultiGemDefaultSelectionFromEsAssets(string gemPath)
    {
        if (MultiGemList == null) return;
        // Falls back to "zh-CN" when there is no current UserLanguage singleton or it has no
        // language.
        ItemSelectionHelper.EnsureMultiGemDefaultSelection(
            MultiGemList,
            UserLanguage.CurrentSingleton?.CurrentLanguage ?? "zh-CN",
            gemPath);
    }

    private void OutputCombobox_SelectionChanged(object? sender, Avalonia.Controls.SelectionChangedEventArgs e)
    {
    }
}

internal sealed class OutputModeVm
{
    public OutputModeOption Option { get; }
    public string Name => Option.Name;

    public OutputModeVm(OutputModeOption option)
    {
        Option = option;
    }
}

internal sealed class LanguageVm
{
    public string Code { get; }
    public string Name { get; }

    public LanguageVm(string code, string name)
    {
        Code = code;
        Name = name;
    }
}

internal sealed class EsVm
{
    /// <summary>
    /// This is static and shared by every EsVm, and each constructor call overwrites it with its
    /// gridWidth, so the most recently built instance sets the value.
    /// </summary>
    private static int viewGridWidth { get; set; } = ViewGridWidth;


    public int ViewColumnCount { get; set; }
    public const int ViewGridWidth = 9;
    public int ViewRow { get; set; }
    public int ViewColumn { get; set; }
    public EsItem Item { get; }
    public string Name => Item.Name;
    public string? SecondaryName => Item.SecondaryName;
    /// <summary>
    /// Whitespace-only secondary names count as absent.
    /// </summary>
    public bool HasSecondaryName => !string.IsNullOrWhiteSpace(Item.SecondaryName);
    public string? RelativePath { get; }
    public bool IsExcluded { get; }
    public string? FilePath { get; }
    public string? DisplayName => Item.DisplayName;
    public double Quality { get; }
    public int Level { get; }
    public string FullName => Item.FullName;
    
    public string? ItemClass => Item.ItemClass;
    /// <summary>
    /// Name, SecondaryName, DisplayName, FullName and ItemClass are read through Item on each
    /// access. IsExcluded, FilePath, Quality, Level and RelativePath are copied here once.
    /// </summary>
    public EsVm(EsItem esItem, int gridWidth, int viewRow, int viewColumn)
    {
        Item = esItem;
        IsExcluded = esItem.IsExcluded;
        FilePath = esItem.FilePath;
        Quality = esItem.Quality;
        Level = esItem.Level;
        RelativePath = esItem.RelativePath;
        viewGridWidth = gridWidth;
        ViewRow = viewRow;
        ViewColumn = viewColumn;
    }
}
