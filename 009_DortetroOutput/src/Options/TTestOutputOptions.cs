/*
 * Gathers the switches for a t-test report as auto-properties over BasePresentationOptions. They
 * include a nested NormalityTestsOutputOptions object, BlockVisibility members for paired-design
 * plots and a fallback button, and bool flags for extra tests, diagnostics, plots and reproduction
 * output. Many flags default to true, while the optional methods from PerformTOST to
 * ComputeModelComparisonAIC start off. Nothing here ties one setting to another.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Dortetro.Output.Options;

public sealed class TTestOutputOptions : BasePresentationOptions
{
    /// <summary>
    /// The initializer gives each TTestOutputOptions its own NormalityTestsOutputOptions, so the
    /// property is non-null on creation and edits to it reach no other instance unless the same
    /// object is assigned to several.
    /// </summary>
    [Category("OutOpts.Cat.Annahmen")]
    [Display(Name = "OutOpts.TTest.NormalityTests")]
    public NormalityTestsOutputOptions NormalityTests { get; set; } = new NormalityTestsOutputOptions();

    [Category("OutOpts.Cat.Visualisierungen")]
    [Display(Name = "OutOpts.TTest.ShowEstimationPlot")]
    public bool ShowEstimationPlot { get; set; } = true;

    [Category("OutOpts.Cat.Visualisierungen")]
    [Display(Name = "OutOpts.TTest.ShowQQPlot")]
    public bool ShowQQPlot { get; set; } = true;

    [Category("OutOpts.Cat.Visualisierungen")]
    [Display(Name = "OutOpts.TTest.ShowWelchDescriptivePlot")]
    public bool ShowWelchDescriptivePlot { get; set; } = true;

    [Category("OutOpts.Cat.Visualisierungen")]
    [Display(Name = "OutOpts.TTest.ShowWelchEstimationPlot")]
    public bool ShowWelchEstimationPlot { get; set; } = true;

    /// <summary>
    /// These three BlockVisibility members have no initializer and start at the enum member with
    /// underlying value zero.
    /// </summary>
    [Category("OutOpts.Cat.Plotsgepaart")]
    [Display(Name = "OutOpts.TTest.BeforeAfterPlot")]
    public BlockVisibility BeforeAfterPlot { get; set; }

    [Category("OutOpts.Cat.Plotsgepaart")]
    [Display(Name = "OutOpts.TTest.DifferencePlot")]
    public BlockVisibility DifferencePlot { get; set; }

    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.TTest.NonParametricFallbackButton")]
    public BlockVisibility NonParametricFallbackButton { get; set; }

    /// <summary>
    /// The six inference flags from here to ComputeModelComparisonAIC all default to false.
    /// </summary>
    [Category("OutOpts.Cat.Inferenz")]
    [Display(Name = "OutOpts.TTest.PerformTOST")]
    public bool PerformTOST { get; set; }

    [Category("OutOpts.Cat.Inferenz")]
    [Display(Name = "OutOpts.TTest.PerformBayesian")]
    public bool PerformBayesian { get; set; }

    [Category("OutOpts.Cat.Inferenz")]
    [Display(Name = "OutOpts.TTest.PerformPermutation")]
    public bool PerformPermutation { get; set; }

    [Category("OutOpts.Cat.Inferenz")]
    [Display(Name = "OutOpts.TTest.PerformYuen")]
    public bool PerformYuen { get; set; }

    [Category("OutOpts.Cat.Inferenz")]
    [Display(Name = "OutOpts.TTest.UsePrattMethod")]
    public bool UsePrattMethod { get; set; }

    [Category("OutOpts.Cat.Inferenz")]
    [Display(Name = "OutOpts.TTest.ComputeModelComparisonAIC")]
    public bool ComputeModelComparisonAIC { get; set; }

    /// <summary>
    /// PerformFTest and the two tests that follow start true; PerformNormalDistributionTests sits
    /// beside, and is separate from, the nested NormalityTests options above.
    /// </summary>
    [Category("OutOpts.Cat.Inferenz")]
    [Display(Name = "OutOpts.TTest.PerformFTest")]
    public bool PerformFTest { get; set; } = true;

    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.TTest.PerformNormalDistributionTests")]
    public bool PerformNormalDistributionTests { get; set; } = true;

    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.TTest.PerformVarianceTests")]
    public bool PerformVarianceTests { get; set; } = true;

    [Category("OutOpts.Cat.Inferenz")]
    [Display(Name = "OutOpts.TTest.ComputeCIMedianOfDifferences")]
    public bool ComputeCIMedianOfDifferences { get; set; } = true;

    [Category("OutOpts.Cat.Inferenz")]
    [Display(Name = "OutOpts.TTest.ComputeCIDiffBetweenMedians")]
    public bool ComputeCIDiffBetweenMedians { get; set; } = true;

    /// <summary>
    /// The only bool in the Diagnostik category that starts false.
    /// </summary>
    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.TTest.ShowInfluenceDiagnostics")]
    public bool ShowInfluenceDiagnostics { get; set; }

    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.TTest.ShowOmnibusSummary")]
    public bool ShowOmnibusSummary { get; set; } = true;

    /// <summary>
    /// Reproduction code starts off while the APA flag in the same category starts on, so the two
    /// are toggled separately.
    /// </summary>
    [Category("OutOpts.Cat.Reproduktionscode")]
    [Display(Name = "OutOpts.TTest.ShowReproductionCode")]
    public bool ShowReproductionCode { get; set; }

    [Category("OutOpts.Cat.Reproduktionscode")]
    [Display(Name = "OutOpts.TTest.ShowAPAFormat")]
    public bool ShowAPAFormat { get; set; } = true;

    /// <summary>
    /// The two residual flags share the Visualisierungen category with the estimation, Welch and QQ
    /// plot flags, and all six start true.
    /// </summary>
    [Category("OutOpts.Cat.Visualisierungen")]
    [Display(Name = "OutOpts.TTest.ShowResidualPlotData")]
    public bool ShowResidualPlotData { get; set; } = true;

    [Category("OutOpts.Cat.Visualisierungen")]
    [Display(Name = "OutOpts.TTest.ShowResidualsHistogram")]
    public bool ShowResidualsHistogram { get; set; } = true;
}
