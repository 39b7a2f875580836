using ObtaRen.Core.Design;
using ObtaRen.Core.Factors;
using ObtaRen.Core.Responses;
using ObtaRen.Core.Simulation;

namespace ObtaRen.Core.Import;

/// <summary>A design and its measured responses, built from a table's factor and response columns.</summary>
/// <param name="Factors">The factors, one per factor column.</param>
/// <param name="Responses">The responses, one per response column.</param>
/// <param name="Design">The kept rows, coded.</param>
/// <param name="Data">The response values of the kept rows (NaN where a cell held none).</param>
/// <param name="DroppedRows">Rows dropped because a factor cell was empty or not codeable.</param>
public sealed record DerivedDesign(
    IReadOnlyList<Factor> Factors,
    IReadOnlyList<Response> Responses,
    DesignMatrix Design,
    SimulatedData Data,
    int DroppedRows);
