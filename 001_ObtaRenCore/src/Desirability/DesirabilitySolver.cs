namespace ObtaRen.Core.Desirability;

using System.Collections.Generic;

/// <summary>
/// Options for the Pareto solution search.
/// </summary>
public sealed record ParetoOptions
{
    /// <summary>
    /// Number of grid levels used by the search.
    /// </summary>
    public int GridLevels { get; init; } = 21;

    /// <summary>
    /// Number of samples evaluated across the factor space.
    /// </summary>
    public int SampleCount { get; init; } = 4096;
    /// <summary>
    /// Seed value used to generate the samples.
    /// </summary>
    public int Seed { get; init; } = 654321;
    /// <summary>
    /// Maximum number of solutions returned.
    /// </summary>
    public int MaxSolutions { get; init; }
}


/// <summary>
/// Confidence and prediction intervals at an optimum point.
/// </summary>
public sealed record OptimumInterval
{
    /// <summary>
    /// Stores each value as given, with no null check and no check that lower bounds sit below
    /// upper bounds. Parameter order matches Deconstruct, so positional construction and
    /// deconstruction line up.
    /// </summary>
    public OptimumInterval(string Response, double Fit, double CiLower, double CiUpper, double PiLower, double PiUpper)
    {
        this.Response = Response;
        this.Fit = Fit;
        this.CiLower = CiLower;
        this.CiUpper = CiUpper;
        this.PiLower = PiLower;
        this.PiUpper = PiUpper;
    }

    /// <summary>Response label.</summary>
    public string Response { get; init; }
    /// <summary>Predicted value at the optimum.</summary>
    public double Fit { get; init; }
    /// <summary>Lower bound of the confidence interval for the mean response.</summary>
    public double CiLower { get; init; }
    /// <summary>Upper bound of the confidence interval for the mean response.</summary>
    public double CiUpper { get; init; }
    /// <summary>Lower bound of the prediction interval for a single observation.</summary>
    public double PiLower { get; init; }
    /// <summary>Upper bound of the prediction interval for a single observation.</summary>
    public double PiUpper { get; init; }

    /// <summary>
    /// Keep this out order the same as the constructor's. The four bounds are all double, so a
    /// reordering would swap them silently for callers that deconstruct by position.
    /// </summary>
    public void Deconstruct(out string Response, out double Fit, out double CiLower, out double CiUpper, out double PiLower, out double PiUpper)
    {
        Response = this.Response;
        Fit = this.Fit;
        CiLower = this.CiLower;
        CiUpper = this.CiUpper;
        PiLower = this.PiLower;
        PiUpper = this.PiUpper;
    }
}

/// <summary>
/// Represents overlay data for a single response across a pair of factor slices.
/// </summary>
public sealed record OverlayResponseSlice
{
    public OverlayResponseSlice(string Name, double[,] Values, double LowerBound, double UpperBound, bool[,] InSpec)
    {
        this.Name = Name;
        // The array is kept by reference, not copied, so later writes by the caller show up here.
        // Record equality and with-copies also compare and share the reference, not the contents.
        this.Values = Values;
        this.LowerBound = LowerBound;
        this.UpperBound = UpperBound;
        // Nothing checks that this mask has the same shape as Values.
        this.InSpec = InSpec;
    }

    /// <summary>Response name.</summary>
    public string Name { get; init; }
    /// <summary>Predicted values over the grid.</summary>
    public double[,] Values { get; init; }
    /// <summary>Lower acceptance bound.</summary>
    public double LowerBound { get; init; }
    /// <summary>Upper acceptance bound.</summary>
    public double UpperBound { get; init; }
    /// <summary>Boolean mask highlighting grid cells that satisfy the response bounds.</summary>
    public bool[,] InSpec { get; init; }

    /// <summary>
    /// Hands back the same array instances the record holds, so writes through them change this
    /// record.
    /// </summary>
    public void Deconstruct(out string Name, out double[,] Values, out double LowerBound, out double UpperBound, out bool[,] InSpec)
    {
        Name = this.Name;
        Values = this.Values;
        LowerBound = this.LowerBound;
        UpperBound = this.UpperBound;
        InSpec = this.InSpec;
    }
}

/// <summary>
/// Overlay result for two factors.
/// </summary>
public sealed record OverlaySliceResult
{
    /// <summary>
    /// Level and mask arrays are stored by reference, with no shape check against each other or
    /// against the response slices.
    /// </summary>
    public OverlaySliceResult(int XFactorIndex, int YFactorIndex, double[] XLevels, double[] YLevels, IReadOnlyList<OverlayResponseSlice> Responses, bool[,] Feasible)
    {
        this.XFactorIndex = XFactorIndex;
        this.YFactorIndex = YFactorIndex;
        this.XLevels = XLevels;
        this.YLevels = YLevels;
        // The list is kept as given; if it is a mutable list, the caller can still change it
        // through its own reference.
        this.Responses = Responses;
        this.Feasible = Feasible;
    }

    /// <summary>Index of the factor on the X axis.</summary>
    public int XFactorIndex { get; init; }
    /// <summary>Index of the factor on the Y axis.</summary>
    public int YFactorIndex { get; init; }
    /// <summary>Evaluation levels along the X factor.</summary>
    public double[] XLevels { get; init; }
    /// <summary>Evaluation levels along the Y factor.</summary>
    public double[] YLevels { get; init; }
    /// <summary>Per-response overlay slices.</summary>
    public IReadOnlyList<OverlayResponseSlice> Responses { get; init; }
    /// <summary>Combined feasibility mask.</summary>
    public bool[,] Feasible { get; init; }

    public void Deconstruct(out int XFactorIndex, out int YFactorIndex, out double[] XLevels, out double[] YLevels, out IReadOnlyList<OverlayResponseSlice> Responses, out bool[,] Feasible)
    {
        XFactorIndex = this.XFactorIndex;
        YFactorIndex = this.YFactorIndex;
        XLevels = this.XLevels;
        YLevels = this.YLevels;
        Responses = this.Responses;
        Feasible = this.Feasible;
    }
}
