/*
 * Holds the display settings for a Poisson regression result: one BlockVisibility per output
 * section, plus four bool switches for plots and influence diagnostics. Each property is tagged
 * with a Category key and a DisplayAttribute name key. Inferenz and Diagnostik keys alternate in
 * declaration order, so the order of the properties here does not follow their categories.
 * Starting values differ between the main sections and the rest.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Dortetro.Output.Options;

public sealed class PoissonRegressionOutputOptions : BasePresentationOptions
{
    /// <summary>
    /// Left without an initializer, like ModelFit and GoodnessOfFit below, so it starts at the
    /// BlockVisibility value equal to 0 rather than at CollapsedByDefault.
    /// </summary>
    [Category("OutOpts.Cat.Hauptauswertung")]
    [DisplayAttribute(Name = "OutOpts.PoissonRegression.Coefficients")]
    public BlockVisibility Coefficients { get; set; }

    [Category("OutOpts.Cat.Hauptauswertung")]
    [DisplayAttribute(Name = "OutOpts.PoissonRegression.ModelFit")]
    public BlockVisibility ModelFit { get; set; }

    [Category("OutOpts.Cat.Hauptauswertung")]
    [DisplayAttribute(Name = "OutOpts.PoissonRegression.GoodnessOfFit")]
    public BlockVisibility GoodnessOfFit { get; set; }

    /// <summary>
    /// From here to PythonCode every section starts as CollapsedByDefault; changing one of these
    /// initializers changes what a newly created options instance holds before any user choice.
    /// </summary>
    [Category("OutOpts.Cat.Inferenz")]
    [DisplayAttribute(Name = "OutOpts.PoissonRegression.RobustCoefficients")]
    public BlockVisibility RobustCoefficients { get; set; } = BlockVisibility.CollapsedByDefault;

    [Category("OutOpts.Cat.Diagnostik")]
    [DisplayAttribute(Name = "OutOpts.PoissonRegression.OverdispersionTest")]
    public BlockVisibility OverdispersionTest { get; set; } = BlockVisibility.CollapsedByDefault;

    [Category("OutOpts.Cat.Diagnostik")]
    [DisplayAttribute(Name = "OutOpts.PoissonRegression.ZeroCountComparison")]
    public BlockVisibility ZeroCountComparison { get; set; } = BlockVisibility.CollapsedByDefault;

    [Category("OutOpts.Cat.Inferenz")]
    [DisplayAttribute(Name = "OutOpts.PoissonRegression.VuongTest")]
    public BlockVisibility VuongTest { get; set; } = BlockVisibility.CollapsedByDefault;

    [Category("OutOpts.Cat.Inferenz")]
    [DisplayAttribute(Name = "OutOpts.PoissonRegression.GlobalTests")]
    public BlockVisibility GlobalTests { get; set; } = BlockVisibility.CollapsedByDefault;

    [Category("OutOpts.Cat.Inferenz")]
    [DisplayAttribute(Name = "OutOpts.PoissonRegression.PerPredictorLRTests")]
    public BlockVisibility PerPredictorLRTests { get; set; } = BlockVisibility.CollapsedByDefault;

    [Category("OutOpts.Cat.Diagnostik")]
    [DisplayAttribute(Name = "OutOpts.PoissonRegression.Collinearity")]
    public BlockVisibility Collinearity { get; set; } = BlockVisibility.CollapsedByDefault;

    [Category("OutOpts.Cat.Inferenz")]
    [DisplayAttribute(Name = "OutOpts.PoissonRegression.NegativeBinomialComparison")]
    public BlockVisibility NegativeBinomialComparison { get; set; } = BlockVisibility.CollapsedByDefault;

    [Category("OutOpts.Cat.Inferenz")]
    [DisplayAttribute(Name = "OutOpts.PoissonRegression.ZipComparison")]
    public BlockVisibility ZipComparison { get; set; } = BlockVisibility.CollapsedByDefault;

    [Category("OutOpts.Cat.Diagnostik")]
    [DisplayAttribute(Name = "OutOpts.PoissonRegression.CrossValidation")]
    public BlockVisibility CrossValidation { get; set; } = BlockVisibility.CollapsedByDefault;

    [Category("OutOpts.Cat.Diagnostik")]
    [DisplayAttribute(Name = "OutOpts.PoissonRegression.PowerAnalysis")]
    public BlockVisibility PowerAnalysis { get; set; } = BlockVisibility.CollapsedByDefault;

    /// <summary>
    /// AssumptionChecks is the only property under the Annahmen category key.
    /// </summary>
    [Category("OutOpts.Cat.Annahmen")]
    [DisplayAttribute(Name = "OutOpts.PoissonRegression.AssumptionChecks")]
    public BlockVisibility AssumptionChecks { get; set; } = BlockVisibility.CollapsedByDefault;

    [Category("OutOpts.Cat.Diagnostik")]
    [DisplayAttribute(Name = "OutOpts.PoissonRegression.OmnibusSummary")]
    public BlockVisibility OmnibusSummary { get; set; } = BlockVisibility.CollapsedByDefault;

    [Category("OutOpts.Cat.Datenqualitt")]
    [DisplayAttribute(Name = "OutOpts.PoissonRegression.Warnings")]
    public BlockVisibility Warnings { get; set; } = BlockVisibility.CollapsedByDefault;

    /// <summary>
    /// ApaFormat, RCode and PythonCode share the Reproduktionscode category key.
    /// </summary>
    [Category("OutOpts.Cat.Reproduktionscode")]
    [DisplayAttribute(Name = "OutOpts.PoissonRegression.ApaFormat")]
    public BlockVisibility ApaFormat { get; set; } = BlockVisibility.CollapsedByDefault;

    [Category("OutOpts.Cat.Reproduktionscode")]
    [DisplayAttribute(Name = "OutOpts.PoissonRegression.RCode")]
    public BlockVisibility RCode { get; set; } = BlockVisibility.CollapsedByDefault;

    [Category("OutOpts.Cat.Reproduktionscode")]
    [DisplayAttribute(Name = "OutOpts.PoissonRegression.PythonCode")]
    public BlockVisibility PythonCode { get; set; } = BlockVisibility.CollapsedByDefault;

    /// <summary>
    /// Unlike the BlockVisibility sections, these are plain on/off switches with no collapsed
    /// state; the first three start true.
    /// </summary>
    [Category("OutOpts.Cat.Visualisierungen")]
    [DisplayAttribute(Name = "OutOpts.PoissonRegression.ShowQQPlot")]
    public bool ShowQQPlot { get; set; } = true;

    [Category("OutOpts.Cat.Visualisierungen")]
    [DisplayAttribute(Name = "OutOpts.PoissonRegression.ShowResidualsHistogram")]
    public bool ShowResidualsHistogram { get; set; } = true;

    [Category("OutOpts.Cat.Visualisierungen")]
    [DisplayAttribute(Name = "OutOpts.PoissonRegression.ComputeInfluenceDiagnostics")]
    public bool ComputeInfluenceDiagnostics { get; set; } = true;

    /// <summary>
    /// The only switch here that starts false, since it has no initializer.
    /// </summary>
    [Category("OutOpts.Cat.Visualisierungen")]
    [DisplayAttribute(Name = "OutOpts.PoissonRegression.ShowResidualPlotData")]
    public bool ShowResidualPlotData { get; set; }
}
