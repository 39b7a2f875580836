/*
 * Option enums for block visibility, legend placement, output depth and Pareto sorting.
 */
namespace Dortetro.Output.Options;

public enum BlockVisibility
{
    Visible,
    CollapsedByDefault,
    Hidden
}

public enum LegendPosition { Right, Left, Top, Bottom }
/// <summary>
/// Starts at 1, so default(OutputDepth) is the unnamed value 0.
/// </summary>
public enum OutputDepth { Minimal = 1, Medium = 2, Full = 3 }
public enum ParetoSortMode { Descending, Ascending, Original }
