using System;
using System.Collections.Generic;
using Dortetro.ColorSchemes.Resolution;
using Dortetro.Output.Options;

namespace Dortetro.Preferences;

public sealed class UserPreferences : IActiveColorDefaults
{
    /// <summary>
    /// Every property has a default, so JSON that lacks a key keeps that default on load.
    /// </summary>
    public string Language                     { get; set; } = "en";
    public string ThemeVariant                 { get; set; } = "System";
    /// <summary>
    /// No range check here, unlike UiFontSize.
    /// </summary>
    public int    DecimalPlaces                { get; set; } = 4;
    public string NumberLocale                 { get; set; } = string.Empty;
    public string LastDataDirectory            { get; set; } = string.Empty;
    /// <summary>Last-used Type per analysis kind (key = <see cref="AnalysisParameterKind"/>
    /// enum name, e.g. "Pca"). Persisted across project files so the next
    /// project against the same kind starts with the user's choice instead
    /// of the hardcoded first-option default.</summary>
    public Dictionary<string, string> LastAnalysisParameterTypeByKind { get; set; }
        = new(StringComparer.Ordinal);

    /// <summary>Last-used full parameter payload per analysis kind (key =
    /// <see cref="AnalysisParameterKind"/> enum name). Stored as a JSON
    /// object serialised by the AnalysisParameterProvider catalog plugin so
    /// the Pref layer stays oblivious to op-level schema. The Fill method
    /// deserialises this string back into the provider's parameter type
    /// and uses it as the starting POCO so a new op against the same kind
    /// inherits every last-used field, not just the Type discriminator.</summary>
    public Dictionary<string, string> LastAnalysisParameterJsonByKind { get; set; }
        = new(StringComparer.Ordinal);
    public double? PreferredBoxCoxLambda       { get; set; }
    public string ProjectOpenDirectory         { get; set; } = string.Empty;
    public string ImportCsvDirectory           { get; set; } = string.Empty;
    public string ImportXlsDirectory           { get; set; } = string.Empty;
    public string ImportPrismDirectory         { get; set; } = string.Empty;
    public string ExportDirectory              { get; set; } = string.Empty;
    public bool   UseTreeView                  { get; set; } = true;
    public bool   DataTableAutoWidth           { get; set; } = true;
    public int    AutoSaveIntervalMinutes      { get; set; } = 5;
    public bool   AutoSaveEnabled              { get; set; }
    /// <summary>
    /// Property setters run during deserialization, so out-of-range values in the file are also
    /// clamped on load.
    /// </summary>
    public double UiFontSize {
        get => _uiFontSize;
        set {
            // H-3: F-24 chaos input — NaN / Infinity / out-of-range
            // survived into the running app, leaving the UI scale
            // ViewModel with a broken multiplier and corrupting the
            // serialised prefs file. Clamp + reset to a known-good
            // default when the input is non-finite.
            if (double.IsNaN(value) || double.IsInfinity(value))
            {
                // Same value as the field initializer, so non-finite input restores the startup
                // default.
                _uiFontSize = 13.0;
                return;
            }
            // Example: 40 is stored as 32, and 2 is stored as 8.
            _uiFontSize = Math.Clamp(value, UiFontSizeMin, UiFontSizeMax);
        }
    }
    private double _uiFontSize = 13.0;
    public const double UiFontSizeMin = 8.0;
    public const double UiFontSizeMax = 32.0;
    public int    DataFlowDebounceMs           { get; set; } = 500;
    public int    ImportPreviewRowLimit        { get; set; } = 200;
    public bool   AutoCheckForUpdatesOnStartup { get; set; } = true;
    public DateTime? LastUpdateCheckUtc        { get; set; }
    public int    MainWindowWidth              { get; set; } = 1280;
    public int    MainWindowHeight             { get; set; } = 820;
    /// <summary>
    /// The two coordinates are checked separately, so a window can be centered on one axis only.
    /// </summary>
    public int    MainWindowX                  { get; set; } = -1;  // -1 = center
    public int    MainWindowY                  { get; set; } = -1;
    public bool   MainWindowMaximized          { get; set; } = false;
    public int    PlotHostWidth                { get; set; } = 900;
    public double ProjectExplorerWidthFraction { get; set; } = 0.125;
    public bool   PlotAlignLeft                { get; set; } = true;
    /// <summary>
    /// A height of zero means the plot fills the available space rather than meaning zero pixels.
    /// </summary>
    public int    PlotHostHeight               { get; set; } = 0;  // 0 = fill available
    public string PublicationLanguage          { get; set; } = "English";
    public string PublicationStyle             { get; set; } = "Apa7";
    public double DefaultPrintWidthCm          { get; set; } = 15.0;
    public double DefaultPrintHeightCm         { get; set; } = 10.0;
    public int    DefaultPrintDpi              { get; set; } = 300;

    /// <summary>1163.3-J: export default — when true, plot exports default to a
    /// transparent background (<c>CanvasColor</c> = <c>Transparent</c>).
    /// Per-export toggles inside the export views can still override.</summary>
    public bool   DefaultExportBackgroundTransparent { get; set; } = false;
    public string ActivePlotThemeId            { get; set; } = "default-light";
    public string DefaultCategoricalPaletteId  { get; set; } = "tableau-10";
    public string DefaultContinuousScaleId     { get; set; } = "viridis";
    public string PlotFontFamily               { get; set; } = "Arial";
    public int    PlotFontSize                 { get; set; } = 11;
    public Dictionary<string, Dictionary<string, string>> PlotStylePresets { get; set; }
        = new(StringComparer.Ordinal);
    public Dictionary<string, string> PlotAxisDefaults { get; set; }
        = new(StringComparer.Ordinal);
    /// <summary>
    /// Only 0, 50 and 100 are named; other values in the file are stored unchanged.
    /// </summary>
    public int    DocViewStyleRaw              { get; set; } = 0; // 0=Paper,50=Portrait,100=Wide
    public bool   UseClassicalView             { get; set; } = false;
    public bool   UseSharedWebViewBulkMode     { get; set; } = true;
    public int    ScagnosticsMapAutoSuggestThreshold { get; set; } = 5;
    public int    ScagnosticsMapMaxFullScanPairs     { get; set; } = 1000;
    public int    DocumentViewWidth            { get; set; } = 1000;
    public double MultiYColumnMinWidth         { get; set; } = 320.0;
    public bool   DocumentViewAlignLeft        { get; set; } = true;
    /// <summary>Default document-output IPresentationOptions per
    /// <see cref="Dortetro.Output.IOutputPayload.Kind"/> string. Read by the
    /// Document View renderer when an analysis node has not yet been
    /// marked as visited (globally + per-result); written by the
    /// layer-toggle button when the user clicks it with no selected node.
    /// Spec: doc/spec/05_Document_View.md §10.3 (graceful degradation
    /// cascade). One entry per kind, matched verbatim against an existing
    /// <c>OutputKinds.*</c> constant.</summary>
    public Dictionary<string, IPresentationOptions> OutputDefaults { get; set; }
        = new(StringComparer.Ordinal);

    /// <summary>Global presentation depth for document-output blocks (Level 1) — default
    /// <see cref="OutputDepth.Medium"/>. Consumed by <c>DocumentPresentationDefaults</c>
    /// as the Level L3→L1 precedence tiebreaker; the per-output-kind field remains authoritative.</summary>
    public OutputDepth DefaultOutputDepth { get; set; } = OutputDepth.Medium;

    /// <summary>Per <see cref="Dortetro.Output.OutputKinds"/>-constant section presentation
    /// defaults (collapsed + hidden flags). When a section has an entry, the Document View applies it
    /// to any block of that kind whose options still carry the default flag value (L2 in the
    /// precedence cascade). Keys are document-section kinds (the same name used by
    /// <c>OutputDefaults</c>). Absent section = use per-call built-in defaults.</summary>
    public Dictionary<string, SectionPresentationDefault> SectionPresentationDefaults { get; set; }
        = new(StringComparer.Ordinal);
    public bool   ColorAssignmentDefaultPreserveManual { get; set; } = false;
    public string SelectedColorSchemeId        { get; set; } = "default";
    public bool   CompactPlotLegend            { get; set; } = true;
    public bool   PlotHoverShowRowNumber       { get; set; } = true;
    public bool   PlotHoverShowCoordinates     { get; set; } = true;
    /// <summary>x4.3 p-value tier coloring. Master toggle for the
    /// three-tier (Significant/Marginal/NotSignificant) highlight applied by
    /// <c>CobaltPValueColorConverter</c> in both the Document and Data views.
    /// Default ON per the UI framework rule that numeric results carry visual
    /// emphasis. The user can disable via Settings → Statistics.</summary>
    public bool   PValueColorEnabled           { get; set; } = true;
    /// <summary>Boundary between "Significant" and "Marginal" tiers. Default
    /// 0.05 (alpha rule of thumb).</summary>
    public double PValueSignificanceThreshold  { get; set; } = 0.05;
    /// <summary>Boundary between "Marginal" and "NotSignificant" tiers. Default
    /// 0.1 (commonly reported "approaching significance" cutoff).</summary>
    public double PValueMarginalThreshold      { get; set; } = 0.1;
    /// <summary>ARGB-packed colour for Significant tier. Default light green.</summary>
    public int    PValueGreenArgb              { get; set; } = unchecked((int)0xFFC6EFCE);
    public int    PValueYellowArgb             { get; set; } = unchecked((int)0xFFFFF3CD);
    public int    PValueRedArgb                { get; set; } = unchecked((int)0xFFFADBD8);
    public HelpDefaults   HelpDefaults            { get; set; } = new();

    public bool HasSeenChatOnboarding  { get; set; }
    /// <summary>
    /// True once the first-run welcome/onboarding dialog has been acknowledged. The
    /// welcome subscribes to <c>IPreferencesService.PreferencesChanged</c>, already fired
    /// once at startup by <c>PlotTheme.InitialiseFromPreferences</c>, so without a
    /// persisted flag it re-fires on every launch.
    /// </summary>
    public bool HasSeenFirstRunOnboarding { get; set; }
    public string ActiveChatProvider       { get; set; } = "anthropic";
    /// <summary>
    /// Uses the default comparer, which is ordinal as well, though not stated explicitly.
    /// </summary>
    public Dictionary<string,string> ChatProviderModels { get; set; } = new();
    public int    ChatMaxToolIterations    { get; set; } = 12;
    public int    ChatMaxOutputTokens      { get; set; } = 4096;
    /// <summary>
    /// "What's New" banner — the app version whose
    /// release notes the user last dismissed. The banner shows when the current
    /// <c>UpdateService.AppVersionString()</c> differs. <c>null</c> = never seen (fresh install).
    /// </summary>
    public string? LastSeenWhatsNewVersion { get; set; }
    public string ChatToolProfile          { get; set; } = "full";
    public bool   ChatOllamaDynamicCap     { get; set; } = true;
    public bool   ChatSchemaOnlyDefault    { get; set; } = false;
    public bool   ConfirmBeforeDestructive { get; set; } = true;
    /// <summary>When true (default), running a Dortetro-authored template chat recipe
    /// (<c>TemplateSeeder.IsTemplate</c>) from the MRU shows a confirmation dialog first —
    /// unconditionally — so a generic sheet can never be run silently over accumulating analyses.
    /// Set false to opt out. Spec: doc/spec/20_Chat_Agent.md.</summary>
    public bool   ConfirmRecipeBeforeRun   { get; set; } = true;
    public string? ChatSystemPrompt        { get; set; }
    /// <summary>
    /// Null means no cost cap. Decimal is used so currency values don't pick up binary rounding
    /// error.
    /// </summary>
    public decimal? ChatSessionCostCapUsd  { get; set; }
    /// <summary>
    /// A fraction, not a percentage: 0.8 means the warning comes at 80% of the cap.
    /// </summary>
    public double ChatSessionCostWarnPercent { get; set; } = 0.8;
    public bool ShowReasoningTrace         { get; set; } = false;
    /// <summary>
    /// Defaults to false, so ToolUsageTracker records nothing until the user opts in.
    /// </summary>
    public bool TrackToolUsage             { get; set; }
    /// <summary>
    /// Chat semantic help-index toggle (c4.5.f). Default OFF — the
    /// matcher uses keyword + identifier scoring by default. When ON,
    /// on-demand embedding via the active chat provider raises topical-
    /// query recall (e.g. "differences between groups" → AN_0104 via
    /// DESCRIPTIVE_OPS). Per-call cost shows in the chat footer.
    /// </summary>
    public bool   UseSemanticHelpSearch         { get; set; } = false;

    // Inspector dock state. Mode int corresponds to InspectorDockMode
    // (0=Floating/modeless, 1=DockedRight, 2=DockedBottom). Floating bounds is
    // a serialised Rect ("x,y,width,height") remembering the floating window's
    // geometry across sessions.
    // Spec: docs/spec/07_Inspector_System.md §13.
    public int    InspectorModeRaw             { get; set; } = 0; // Floating
    /// <summary>
    /// Null means no saved geometry.
    /// </summary>
    public string? InspectorFloatingBounds     { get; set; }
    public bool   UseInspectorPlotEditor       { get; set; } = true;
    public double InspectorDockedWidth         { get; set; } = 360.0;

    // Project Explorer is double-clickable into its own Floating /
    // DockedRight window, and that dock mode and floating-window geometry must
    // round-trip across restarts (they were previously never serialised, so
    // double-click dock looked broken). Mode int corresponds to
    // ProjectExplorerDockMode (0=Floating, 1=DockedRight).
    public int    ProjectExplorerModeRaw       { get; set; } = 0; // Floating (existing default)
    public string? ProjectExplorerFloatingBounds { get; set; }

    /// <summary>
    /// Defaults to 0, which by the mode numbering used above maps to Floating.
    /// </summary>
    public int    DataSelectionInspectorModeRaw        { get; set; }
    public string? DataSelectionInspectorFloatingBounds { get; set; }
    public double DataSelectionInspectorDockedWidth    { get; set; } = 380.0;

    public int    OutputDocumentModeRaw        { get; set; }
    public string? OutputDocumentWindowBounds  { get; set; }
}

/// <summary>
/// Persisted per-section presentation defaults for the document-view precedence cascade
/// (L2). The Document View's <c>DocumentPresentationDefaults</c> helper reads these when
/// rendering a per-analysis-result output whose options still carry the default flags,
/// so that the same section the user expands-by-default doesn't have to be expanded once
/// per result. Any nullable field = "no override for this section; let the lower tier
/// (per-output-kind default → global default) decide."
/// </summary>
public sealed class SectionPresentationDefault
{
    /// <summary>Optional depth default for this section. Null = fall through to
    /// per-kind / global default.</summary>
    public OutputDepth? Depth { get; set; }

    /// <summary>Collapsed = end the current chain level (rendering doesn't merge with outer
    /// levels). Default false (keep the cascade rolling). Set true on summary-card-like
    /// headlines that shouldn't interleave with detail tables / plots.</summary>
    public bool Collapsed { get; set; }

    /// <summary>Hidden = suppress this section entirely (P4d). Default false.</summary>
    public bool Hidden { get; set; }
}

/// <summary>
/// Persisted defaults for the help panes: whether math and use-case sections are shown by
/// default, plus per-element overrides keyed by element id.
/// </summary>
public sealed class HelpDefaults
{
    public bool ShowMathByDefault           { get; set; }
    public bool RememberPerElementOverrides { get; set; }
    public bool AutoShowInterpretation      { get; set; }
    public bool ShowUseCaseByDefault        { get; set; } = true;

    /// <summary>
    /// Keyed by element id, compared ordinally, so case matters.
    /// </summary>
    public Dictionary<string, bool> ShowMath { get; set; }
        = new(StringComparer.Ordinal);

    public Dictionary<string, bool> ShowUseCase { get; set; }
        = new(StringComparer.Ordinal);
}
