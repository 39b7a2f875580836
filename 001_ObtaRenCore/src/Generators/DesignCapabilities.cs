using ObtaRen.Core.Factors;

namespace ObtaRen.Core.Generators
{
    /// <summary>
    /// Describes a generator: which factor types it accepts, the minimum number of
    /// factors it needs, how many continuous axes it needs, and whether it defines
    /// its own factors (<see cref="DefinesOwnFactors"/>).
    /// </summary>
    public sealed record DesignCapabilities
    {
        /// <summary>
        /// The standard surface-oriented set: <see cref="FactorType.Continuous"/>,
        /// <see cref="FactorType.Covariate"/>, <see cref="FactorType.Categorical"/>,
        /// <see cref="FactorType.Block"/>. Shared rather than repeated per generator.
        /// </summary>
        public static readonly IReadOnlyList<FactorType> ResponseSurfaceTypes =
            [FactorType.Continuous, FactorType.Covariate, FactorType.Categorical, FactorType.Block];

        /// <summary>
        /// Two-level numeric types: <see cref="FactorType.Continuous"/>,
        /// <see cref="FactorType.Covariate"/> and
        /// <see cref="FactorType.DiscreteNumeric"/>.
        /// </summary>
        public static readonly IReadOnlyList<FactorType> TwoLevelTypes =
            [FactorType.Continuous, FactorType.Covariate, FactorType.DiscreteNumeric];

        /// <summary>
        /// The level-settable set — <see cref="ResponseSurfaceTypes"/> plus
        /// <see cref="FactorType.DiscreteNumeric"/>.
        /// </summary>
        public static readonly IReadOnlyList<FactorType> LevelSettableTypes =
            [FactorType.Continuous, FactorType.Covariate, FactorType.DiscreteNumeric, FactorType.Categorical, FactorType.Block];

        /// <summary>
        /// The mixture-only accept set — only <see cref="FactorType.Mixture"/>
        /// factors, at least two of them.
        /// </summary>
        public static DesignCapabilities MixtureOnly { get; } = new()
        {
            FactorTypes = [FactorType.Mixture],
            MinFactors = 2,
        };

        /// <summary>
        /// The factor types the generator accepts.
        /// </summary>
        public required IReadOnlyList<FactorType> FactorTypes { get; init; }

        /// <summary>
        /// The least number of factors the generator can lay out. Defaults to
        /// <c>1</c>.
        /// </summary>
        public int MinFactors { get; init; } = 1;

        /// <summary>
        /// How many continuous axes (<see cref="FactorType.Continuous"/> or
        /// <see cref="FactorType.Covariate"/> factors) the generator needs. Zero
        /// means no particular number is required.
        /// </summary>
        public int MinContinuousAxes { get; init; }

        /// <summary>
        /// Whether the generator defines its own factors rather than laying out the
        /// ones it is given. <c>false</c> by default.
        /// </summary>
        public bool DefinesOwnFactors { get; init; }

        /// <summary>
        /// Whether the generator takes a factor of type <paramref name="type"/>.
        /// </summary>
        public bool Accepts(FactorType type) => FactorTypes.Contains(type);

        /// <summary>
        /// Whether a design over <paramref name="factors"/> fits the generator —
        /// enough factors, only accepted types, enough continuous axes.
        /// </summary>
        public DesignFit Check(IReadOnlyList<Factors.Factor> factors)
        {
            // A null list throws even for a generator that defines its own factors, since this
            // runs before that early return.
            ArgumentNullException.ThrowIfNull(factors);
            // A generator that defines its own factors takes whatever arrives, so
            // neither the count nor the types of the given set constrain it.
            if (DefinesOwnFactors) return DesignFit.Ok;

            // Factors typed None are dropped before any test, so they neither count toward
            // MinFactors nor fail the type check. For example, MixtureOnly given one Mixture
            // factor and one None factor counts one real factor, fewer than 2, and returns
            // TooFewFactors.
            List<Factors.Factor> real = [.. factors.Where(f => f.Type != FactorType.None)];

            if (real.Count < MinFactors)
            {
                return DesignFit.TooFewFactors;
            }

            // The count is tested before the types, so a set that is both too small and holds an
            // unaccepted type reports TooFewFactors.
            if (real.Any(f => !Accepts(f.Type)))
            {
                return DesignFit.UnsupportedFactorType;
            }

            // Only Continuous and Covariate factors count as axes here; DiscreteNumeric does not,
            // even where it is accepted. A zero MinContinuousAxes skips this test.
            if (MinContinuousAxes > 0 &&
                real.Count(f => f.Type is FactorType.Continuous or FactorType.Covariate) < MinContinuousAxes)
            {
                return DesignFit.TooFewContinuousAxes;
            }

            // An empty list passes only when MinFactors is zero or less.
            return DesignFit.Ok;
        }
    }
}
