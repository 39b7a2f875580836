/*
 * Five switches for normality-test output, all starting true, so ShowAll returns a fresh default
 * instance each time it is read; none carries category or display attributes.
 */
using System.ComponentModel.DataAnnotations;

namespace Dortetro.Output.Options;

public sealed class NormalityTestsOutputOptions : BasePresentationOptions
{
    public static NormalityTestsOutputOptions ShowAll => new();
    public bool ShowShapiroWilk    { get; set; } = true;
    public bool ShowAndersonDarling { get; set; } = true;
    public bool ShowLilliefors     { get; set; } = true;
    public bool ShowDAgostino      { get; set; } = true;
    public bool ShowBoxCoxPlot     { get; set; } = true;
}
