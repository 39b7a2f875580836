/*
 * Settings for the linear regression output. BlockVisibility properties cover the model,
 * diagnosis, validation, group comparison and equation blocks, each starting either Visible or
 * CollapsedByDefault, and four bool switches under the Visualisierungen key follow them. Only
 * CoefficientsTable, ModelFit and GroupCoefficients start Visible, and every other block starts
 * collapsed. Display name keys follow the form OutOpts.LinearRegression.<Property>, and the
 * Category keys decide grouping.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

#nullable enable

namespace Dortetro.Output.Options;

public sealed class LinearRegressionOutputOptions : BasePresentationOptions {
    // ========= Modell =========
    [Category("OutOpts.Cat.Modell")]
    [Display(Name = "OutOpts.LinearRegression.CoefficientsTable")]
    public BlockVisibility CoefficientsTable { get; set; } = BlockVisibility.Visible;

    /// <summary>
    /// ModelFit has the same property name as in the other option classes, but its Display key
    /// carries the LinearRegression prefix, so the keys stay distinct.
    /// </summary>
    [Category("OutOpts.Cat.Modell")]
    [Display(Name = "OutOpts.LinearRegression.ModelFit")]
    public BlockVisibility ModelFit { get; set; } = BlockVisibility.Visible;

    [Category("OutOpts.Cat.Modell")]
    [Display(Name = "OutOpts.LinearRegression.StandardisedBetas")]
    public BlockVisibility StandardisedBetas { get; set; } = BlockVisibility.CollapsedByDefault;

    [Category("OutOpts.Cat.Modell")]
    [Display(Name = "OutOpts.LinearRegression.AnovaTable")]
    public BlockVisibility AnovaTable { get; set; } = BlockVisibility.CollapsedByDefault;

    // ========= Diagnose =========
    [Category("OutOpts.Cat.Diagnose")]
    [Display(Name = "OutOpts.LinearRegression.Vif")]
    public BlockVisibility Vif { get; set; } = BlockVisibility.CollapsedByDefault;

    [Category("OutOpts.Cat.Diagnose")]
    [Display(Name = "OutOpts.LinearRegression.Diagnostics")]
    public BlockVisibility Diagnostics { get; set; } = BlockVisibility.CollapsedByDefault;

    [Category("OutOpts.Cat.Diagnose")]
    [Display(Name = "OutOpts.LinearRegression.RobustSe")]
    public BlockVisibility RobustSe { get; set; } = BlockVisibility.CollapsedByDefault;

    /// <summary>
    /// BoxCox, RobustSe, Vif and Diagnostics use the Diagnose key, which is a different string from
    /// the Diagnostik key used in the other option classes.
    /// </summary>
    [Category("OutOpts.Cat.Diagnose")]
    [Display(Name = "OutOpts.LinearRegression.BoxCox")]
    public BlockVisibility BoxCox { get; set; } = BlockVisibility.CollapsedByDefault;

    // ========= Validierung =========
    [Category("OutOpts.Cat.Validierung")]
    [Display(Name = "OutOpts.LinearRegression.Bootstrap")]
    public BlockVisibility Bootstrap { get; set; } = BlockVisibility.CollapsedByDefault;

    /// <summary>
    /// CrossValidation and Permutation are block states only, and this class declares no bool with
    /// a matching name.
    /// </summary>
    [Category("OutOpts.Cat.Validierung")]
    [Display(Name = "OutOpts.LinearRegression.CrossValidation")]
    public BlockVisibility CrossValidation { get; set; } = BlockVisibility.CollapsedByDefault;

    [Category("OutOpts.Cat.Validierung")]
    [Display(Name = "OutOpts.LinearRegression.Permutation")]
    public BlockVisibility Permutation { get; set; } = BlockVisibility.CollapsedByDefault;

    // ========= Gruppenvergleich =========
    [Category("OutOpts.Cat.GruppenVergleich")]
    [Display(Name = "OutOpts.LinearRegression.GroupCoefficients")]
    public BlockVisibility GroupCoefficients { get; set; } = BlockVisibility.Visible;

    /// <summary>
    /// PairwiseGroupTests starts collapsed, even though GroupCoefficients above it in the same
    /// group starts Visible.
    /// </summary>
    [Category("OutOpts.Cat.GruppenVergleich")]
    [Display(Name = "OutOpts.LinearRegression.PairwiseGroupTests")]
    public BlockVisibility PairwiseGroupTests { get; set; } = BlockVisibility.CollapsedByDefault;

    // ========= Reproduktionscode =========
    [Category("OutOpts.Cat.Reproduktionscode")]
    [Display(Name = "OutOpts.LinearRegression.Equation")]
    public BlockVisibility Equation { get; set; } = BlockVisibility.CollapsedByDefault;

    // ========= Visualisierungen =========

 [Category("OutOpts.Cat.Visualisierungen")]
    [Display(Name = "OutOpts.LinearRegression.ComputeInfluenceDiagnostics")]
    public bool ComputeInfluenceDiagnostics { get; set; } = true;

    /// <summary>
    /// ComputeInfluenceDiagnostics, above, is grouped with these display switches under
    /// Visualisierungen because its attribute names that key.
    /// </summary>
    [Category("OutOpts.Cat.Visualisierungen")]
    [Display(Name = "OutOpts.LinearRegression.ShowQQPlot")]
    public bool ShowQQPlot { get; set; } = true;

    [Category("OutOpts.Cat.Visualisierungen")]
    [Display(Name = "OutOpts.LinearRegression.ShowResidualsHistogram")]
    public bool ShowResidualsHistogram { get; set; } = true;

    /// <summary>
    /// ShowResidualPlotData is the only bool in this class that defaults to false.
    /// </summary>
    [Category("OutOpts.Cat.Visualisierungen")]
    [Display(Name = "OutOpts.LinearRegression.ShowResidualPlotData")]
    public bool ShowResidualPlotData { get; set; } = false;
}
