/*
 * Holds the display settings for a polynomial regression result: one BlockVisibility per output
 * section, from the fitted equation to warnings, plus four bool switches for plots and influence
 * diagnostics. Properties carry Category keys (Modell, Tests, Diagnose, Pharmakologie, Sonstige,
 * Visualisierungen), and their declaration order mixes Tests and Diagnose entries.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Dortetro.Output.Options;

public sealed class PolynomialRegressionOutputOptions : BasePresentationOptions
{
    /// <summary>
    /// Equation, Coefficients and GoodnessOfFit have no initializer, so they start at the
    /// BlockVisibility value equal to 0. StandardisedCoefficients, in the same category, starts
    /// collapsed.
    /// </summary>
    [Category("OutOpts.Cat.Modell")]
    [DisplayAttribute(Name = "OutOpts.PolynomialRegression.Equation")]
    public BlockVisibility Equation { get; set; }

    [Category("OutOpts.Cat.Modell")]
    [DisplayAttribute(Name = "OutOpts.PolynomialRegression.Coefficients")]
    public BlockVisibility Coefficients { get; set; }

    [Category("OutOpts.Cat.Modell")]
    [DisplayAttribute(Name = "OutOpts.PolynomialRegression.GoodnessOfFit")]
    public BlockVisibility GoodnessOfFit { get; set; }

    [Category("OutOpts.Cat.Modell")]
    [DisplayAttribute(Name = "OutOpts.PolynomialRegression.StandardisedCoefficients")]
    public BlockVisibility StandardisedCoefficients { get; set; } = BlockVisibility.CollapsedByDefault;

    /// <summary>
    /// FTestOverall, AnovaTable and FTestModelComparison start collapsed; DegreeComparison, in the
    /// same Tests category further down, does not.
    /// </summary>
    [Category("OutOpts.Cat.Tests")]
    [DisplayAttribute(Name = "OutOpts.PolynomialRegression.FTestOverall")]
    public BlockVisibility FTestOverall { get; set; } = BlockVisibility.CollapsedByDefault;

    [Category("OutOpts.Cat.Tests")]
    [DisplayAttribute(Name = "OutOpts.PolynomialRegression.AnovaTable")]
    public BlockVisibility AnovaTable { get; set; } = BlockVisibility.CollapsedByDefault;

    [Category("OutOpts.Cat.Tests")]
    [DisplayAttribute(Name = "OutOpts.PolynomialRegression.FTestModelComparison")]
    public BlockVisibility FTestModelComparison { get; set; } = BlockVisibility.CollapsedByDefault;

    [Category("OutOpts.Cat.Diagnose")]
    [DisplayAttribute(Name = "OutOpts.PolynomialRegression.Vif")]
    public BlockVisibility Vif { get; set; } = BlockVisibility.CollapsedByDefault;

    [Category("OutOpts.Cat.Diagnose")]
    [DisplayAttribute(Name = "OutOpts.PolynomialRegression.RobustSe")]
    public BlockVisibility RobustSe { get; set; } = BlockVisibility.CollapsedByDefault;

    [Category("OutOpts.Cat.Diagnose")]
    [DisplayAttribute(Name = "OutOpts.PolynomialRegression.DiagnosticTests")]
    public BlockVisibility DiagnosticTests { get; set; } = BlockVisibility.CollapsedByDefault;

    /// <summary>
    /// Has no initializer, so unlike the collapsed Tests and Diagnose blocks around it, it starts
    /// at the BlockVisibility value equal to 0, the same as the first three Modell blocks.
    /// </summary>
    [Category("OutOpts.Cat.Tests")]
    [DisplayAttribute(Name = "OutOpts.PolynomialRegression.DegreeComparison")]
    public BlockVisibility DegreeComparison { get; set; }

    [Category("OutOpts.Cat.Diagnose")]
    [DisplayAttribute(Name = "OutOpts.PolynomialRegression.CrossValidation")]
    public BlockVisibility CrossValidation { get; set; } = BlockVisibility.CollapsedByDefault;

    /// <summary>
    /// The only property under the Pharmakologie category key.
    /// </summary>
    [Category("OutOpts.Cat.Pharmakologie")]
    [DisplayAttribute(Name = "OutOpts.PolynomialRegression.CriticalPoints")]
    public BlockVisibility CriticalPoints { get; set; } = BlockVisibility.CollapsedByDefault;

    [Category("OutOpts.Cat.Sonstige")]
    [DisplayAttribute(Name = "OutOpts.PolynomialRegression.Warnings")]
    public BlockVisibility Warnings { get; set; } = BlockVisibility.CollapsedByDefault;

    /// <summary>
    /// Plain on/off switches; ShowQQPlot, ShowResidualsHistogram and ComputeInfluenceDiagnostics
    /// start true.
    /// </summary>
    [Category("OutOpts.Cat.Visualisierungen")]
    [DisplayAttribute(Name = "OutOpts.PolynomialRegression.ShowQQPlot")]
    public bool ShowQQPlot { get; set; } = true;

    [Category("OutOpts.Cat.Visualisierungen")]
    [DisplayAttribute(Name = "OutOpts.PolynomialRegression.ShowResidualsHistogram")]
    public bool ShowResidualsHistogram { get; set; } = true;

    [Category("OutOpts.Cat.Visualisierungen")]
    [DisplayAttribute(Name = "OutOpts.PolynomialRegression.ComputeInfluenceDiagnostics")]
    public bool ComputeInfluenceDiagnostics { get; set; } = true;

    /// <summary>
    /// Starts false because it has no initializer, so residual plot data stays off until set.
    /// </summary>
    [Category("OutOpts.Cat.Visualisierungen")]
    [DisplayAttribute(Name = "OutOpts.PolynomialRegression.ShowResidualPlotData")]
    public bool ShowResidualPlotData { get; set; }
}
