using ObtaRen.Core.Design;
using MathNet.Numerics.Distributions;

namespace ObtaRen.Core.Simulation;

/// <summary>Fills in plausible "screen results" for a laid-out design.</summary>
public static class ResponseSimulator
{
    /// <summary>
    /// Evaluates each response's true model at every design run and adds
    /// zero-mean Gaussian noise of the response's standard deviation.
    /// </summary>
    /// <remarks>
    /// Deterministic for a given <paramref name="seed"/> — the same inputs
    /// always produce the same "results", which lets a user reproduce a simulation.
    ///
    /// The model is evaluated on the design's <b>coded</b> coordinates.
    /// </remarks>
    public static SimulatedData Simulate(DesignMatrix design, IReadOnlyList<SimulatedResponseSpec> responses, int seed)
    {
        ArgumentNullException.ThrowIfNull(design);
        ArgumentNullException.ThrowIfNull(responses);
        if (responses.Count == 0)
        {
            throw new ArgumentException("At least one response is required.", nameof(responses));
        }

        // A single generator shared across every response and run, so the noise drawn depends on
        // response order and run order as well as the seed; reordering either loop changes the
        // results.
        var random = new Random(seed);
        var runs = design.RunCount;
        var values = new double[runs, responses.Count];
        var names = new string[responses.Count];
        // One scratch buffer reused for every run; it is fully overwritten before each evaluation.
        var point = new double[design.FactorCount];

        for (var response = 0; response < responses.Count; response++)
        {
            // Validated once per response, before any run is evaluated, so a bad spec fails
            // without partial output.
            var spec = responses[response].Validated();
            names[response] = spec.ResponseName;
            if (spec.TrueModel.Spec.FactorCount != design.FactorCount)
            {
                throw new ArgumentException(
                    $"Response '{spec.ResponseName}' model expects {spec.TrueModel.Spec.FactorCount} factors " +
                    $"but the design has {design.FactorCount}.");
            }

            for (var run = 0; run < runs; run++)
            {
                for (var factor = 0; factor < design.FactorCount; factor++)
                {
                    point[factor] = design.Coded[run, factor];
                }

                var mean = spec.TrueModel.Evaluate(point);
                // A zero or negative standard deviation adds no noise and draws nothing from the
                // generator, so later responses see the same random sequence as if this one were
                // absent.
                var noise = spec.NoiseSd > 0 ? Normal.Sample(random, 0, spec.NoiseSd) : 0;
                values[run, response] = mean + noise;
            }
        }

        return new SimulatedData(names, values);
    }
}
