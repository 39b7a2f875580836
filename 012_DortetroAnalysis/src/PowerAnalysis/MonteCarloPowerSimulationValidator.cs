using Dortetro.Analysis.MonteCarlo;

namespace Dortetro.Analysis.PowerAnalysis
{
    /// <summary>
    /// Validates a power analysis by running a Monte Carlo simulation through <see cref="MonteCarloManager"/>.
    /// </summary>
    public sealed class MonteCarloPowerSimulationValidator : IPowerSimulationValidator
    {
        /// <summary>
        /// A single manager instance serves every Validate call on this validator.
        /// </summary>
        private readonly MonteCarloManager _manager = new();

        /// <returns>The simulated result.</returns>
        public MonteCarloResult Validate(MonteCarloParameter parameter)
            => _manager.Perform(parameter);
    }
}
