/*
 * Builds the data for an overlay contour plot by checking the inputs, laying out one evenly spaced
 * coded axis, and then visiting every cell of an n × n grid. For each cell it overwrites only the
 * two chosen coordinates of a copied base point and predicts every response there. It records each
 * prediction and whether it lies within that response's bounds. A combined map marks a cell
 * feasible only when the constraint set accepts the point and every response is within its bounds.
 * All grids are indexed [y, x], and the same axis array serves both directions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObtaRen.Core.Constraints;
using ObtaRen.Core.Factors;
using ObtaRen.Core.Responses;

namespace ObtaRen.Core.Desirability;

/// <summary>
/// Overlay-contour slice: per-response value and spec-limit maps over a 2D factor-pair slice
/// with the remaining factors held fixed.
/// </summary>
public static class OverlaySlice
{
    /// <summary>
    /// Evaluates every response and, if given, the constraint set over an
    /// <paramref name="resolution"/> × <paramref name="resolution"/> grid spanning coded [−1, +1]
    /// on both selected axes. <paramref name="fixedCoded"/> must carry one coded value per factor;
    /// the two axis indices must name different factors. Non-finite predictions count as
    /// outside the spec limits.
    /// </summary>
    public static OverlaySliceResult Compute(
        IReadOnlyList<DesirabilityResponse> responses,
        IReadOnlyList<Factor> factors,
        int xFactorIndex,
        int yFactorIndex,
        IReadOnlyList<double> fixedCoded,
        ConstraintSet? constraints = null,
        int resolution = 41)
    {
        ArgumentNullException.ThrowIfNull(responses);
        ArgumentNullException.ThrowIfNull(factors);
        ArgumentNullException.ThrowIfNull(fixedCoded);

        if (responses.Count == 0)
        {
            throw new ArgumentException("At least one response is required.", nameof(responses));
        }

        int factorCount = factors.Count;
        if (fixedCoded.Count != factorCount)
        {
            throw new ArgumentException(
                $"fixedCoded has {fixedCoded.Count} entries for {factorCount} factors.",
                nameof(fixedCoded));
        }

        if (xFactorIndex < 0
            || xFactorIndex >= factorCount
            || yFactorIndex < 0
            || yFactorIndex >= factorCount
            || xFactorIndex == yFactorIndex)
        {
            throw new ArgumentException(
                $"Invalid axis indices {xFactorIndex}/{yFactorIndex} for {factorCount} factors.");
        }

        constraints ??= ConstraintSet.Empty;
        // A resolution below 2 is raised to 2, so the division by n − 1 below is never by zero.
        int n = Math.Max(2, resolution);
        var axis = new double[n];
        for (int i = 0; i < n; i++)
        {
            // For example, n = 5 gives −1, −0.5, 0, 0.5, 1, and the default of 41 gives steps of
            // 0.05.
            axis[i] = -1.0 + 2.0 * i / (n - 1);
        }

        double[][,] valueGrids = responses.Select(_ => new double[n, n]).ToArray();
        bool[][,] inSpecGrids = responses.Select(_ => new bool[n, n]).ToArray();
        var feasible = new bool[n, n];

        // ToArray makes a new array, so fixedCoded is never changed, and factors other than the
        // two axes keep their fixed values in every cell.
        double[] point = fixedCoded.ToArray();
        for (int yi = 0; yi < n; yi++)
        {
            point[yFactorIndex] = axis[yi];
            for (int xi = 0; xi < n; xi++)
            {
                point[xFactorIndex] = axis[xi];
                bool cellFeasible = constraints.IsFeasible(point, factors);
                for (int r = 0; r < responses.Count; r++)
                {
                    double value = responses[r].Predictor.PredictNatural(point);
                    valueGrids[r][yi, xi] = value;
                    Response spec = responses[r].Response;
                    // Each bound gets a small tolerance that grows with its size, so a value that
                    // equals a limit up to rounding still counts as within it. For a lower bound
                    // of 100, the tolerance is about 1.01e-7.
                    double tol = 1e-9 * (1.0 + Math.Abs(spec.LowerBound));
                    double tolHigh = 1e-9 * (1.0 + Math.Abs(spec.UpperBound));
                    bool inSpec = double.IsFinite(value)
                        && (!double.IsFinite(spec.LowerBound) || value >= spec.LowerBound - tol)
                        && (!double.IsFinite(spec.UpperBound) || value <= spec.UpperBound + tolHigh);
                    inSpecGrids[r][yi, xi] = inSpec;
                    // A single response outside its bounds makes the cell infeasible, even when
                    // the constraint set accepts the point.
                    cellFeasible &= inSpec;
                }

                feasible[yi, xi] = cellFeasible;
            }
        }

        var slices = new List<OverlayResponseSlice>(responses.Count);
        for (int r = 0; r < responses.Count; r++)
        {
            slices.Add(new OverlayResponseSlice(
                responses[r].Response.Name,
                valueGrids[r],
                responses[r].Response.LowerBound,
                responses[r].Response.UpperBound,
                inSpecGrids[r]));
        }

        return new OverlaySliceResult(xFactorIndex, yFactorIndex, axis, axis, slices, feasible);
    }
}
