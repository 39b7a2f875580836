using System.Globalization;
using System.Numerics;
using ObtaRen.Core.Factors;

namespace ObtaRen.Core.Generators;

/// <summary>
/// Raised when a generator or alias derivation is asked for a design whose run count or internal
/// size cannot be represented/ held in memory. The exception carries the estimated size and the
/// limit, so the caller can explain which number exceeded which limit.
/// </summary>
public sealed class DesignTooLargeException : InvalidOperationException
{
    public DesignTooLargeException(long estimatedRuns, long hardLimit)
        : base(string.Format(CultureInfo.CurrentCulture,
            "Design zu groß für lokale Berechnung ({0:N0} Einzelexperimente, Limit {1:N0}) — bitte Faktoren reduzieren oder D-optimales Design nutzen.",
            estimatedRuns, hardLimit))
    {
        EstimatedRuns = estimatedRuns;
        HardLimit = hardLimit;
    }

    public DesignTooLargeException(string message, long estimatedSize, long limit)
        : base(message)
    {
        EstimatedRuns = estimatedSize;
        HardLimit = limit;
    }

    /// <summary>Estimated run count (or size) that triggered the limit.</summary>
    public long EstimatedRuns { get; }

    /// <summary>The hard limit that was exceeded.</summary>
    public long HardLimit { get; }
}

/// <summary>
/// Central run-count limits and size estimators for the generators. The thresholds can be
/// overridden at runtime through <see cref="ConfirmationThreshold"/> and <see cref="HardLimit"/>.
/// </summary>
public static class RunCountValidator
{
    private static long _confirmationThreshold = DefaultConfirmationThreshold;
    private static long _hardLimit = DefaultHardLimit;
    private static int _maxBoxBehnkenFactors = DefaultMaxBoxBehnkenFactors;
    private static int _maxDsdFactors = DefaultMaxDsdFactors;
    private static long _aliasWorkLimit = DefaultAliasWorkLimit;
    private static int _maxModelParameters = DefaultMaxModelParameters;

    public const long DefaultConfirmationThreshold = 100_000;

    public const long DefaultHardLimit = 10_000_000;

    public const int DefaultMaxBoxBehnkenFactors = 200;

    public const int DefaultMaxDsdFactors = 500;

    /// <summary>Default ceiling for the alias derivation: <c>2^p</c> defining words times
    /// <c>n(n+1)/2</c> effect pairs.</summary>
    public const long DefaultAliasWorkLimit = 250_000;

    /// <summary>Largest model (parameter count p) a <c>ModelMatrix</c> build is allowed to materialise.</summary>
    public const int DefaultMaxModelParameters = 2_000;

    /// <summary>Run-count above which the UI asks the user to confirm a generation.</summary>
    public static long ConfirmationThreshold
    {
        get => _confirmationThreshold;
        // Thresholds are clamped to at least 1, so a zero or negative setting can never reject
        // every design.
        set => _confirmationThreshold = Math.Max(1, value);
    }

    /// <summary>Run-count above which generation is refused outright.</summary>
    public static long HardLimit
    {
        get => _hardLimit;
        set => _hardLimit = Math.Max(1, value);
    }

    /// <summary>Hard limit that is actually enforced: the configured runtime limit, but never more
    /// than <c>int.MaxValue</c>, the largest allocatable array dimension.</summary>
    public static long EffectiveHardLimit => Math.Min(_hardLimit, int.MaxValue);

    /// <summary>Maximum factor count accepted for a Box-Behnken design.</summary>
    public static int MaxBoxBehnkenFactors
    {
        get => _maxBoxBehnkenFactors;
        // Values below 3 are raised to 3.
        set => _maxBoxBehnkenFactors = Math.Max(3, value);
    }

    /// <summary>Maximum factor count accepted for a Definitive Screening design.</summary>
    public static int MaxDsdFactors
    {
        get => _maxDsdFactors;
        // Values below 2 are raised to 2.
        set => _maxDsdFactors = Math.Max(2, value);
    }

    /// <summary>Work ceiling for alias derivation: defining words <c>×</c> effect pairs
    /// (<c>2^p × n(n+1)/2</c>). Guards <c>FractionalAliasNetwork.Compute</c> against
    /// dictionaries that would otherwise exhaust memory.</summary>
    public static long AliasWorkLimit
    {
        get => _aliasWorkLimit;
        set => _aliasWorkLimit = Math.Max(1, value);
    }

    /// <summary>Largest model parameter count the X^T X model builder accepts.</summary>
    public static int MaxModelParameters
    {
        get => _maxModelParameters;
        set => _maxModelParameters = Math.Max(1, value);
    }

    /// <summary>Restores all limits to their defaults (useful between tests).</summary>
    public static void ResetLimits()
    {
        _confirmationThreshold = DefaultConfirmationThreshold;
        _hardLimit = DefaultHardLimit;
        _maxBoxBehnkenFactors = DefaultMaxBoxBehnkenFactors;
        _maxDsdFactors = DefaultMaxDsdFactors;
        _aliasWorkLimit = DefaultAliasWorkLimit;
        _maxModelParameters = DefaultMaxModelParameters;
    }

    /// <summary>True when the estimated run count should be confirmed with the user before generation.</summary>
    public static bool RequiresConfirmation(long estimatedRuns) => estimatedRuns > ConfirmationThreshold;

    /// <summary>True when generating now would breach the hard allocation limit.</summary>
    public static bool ExceedsHardLimit(long estimatedRuns) => estimatedRuns > EffectiveHardLimit;

    /// <summary>
    /// Throws <see cref="DesignTooLargeException"/> when the estimated run count exceeds the hard limit.
    /// The check is cheap (no allocation).
    /// </summary>
    public static void EnsureWithinHardLimit(long estimatedRuns)
    {
        if (ExceedsHardLimit(estimatedRuns))
            throw new DesignTooLargeException(estimatedRuns, EffectiveHardLimit);
    }

    /// <summary>
    /// Overflow-safe multiplication, saturating at <see cref="long.MaxValue"/>.
    /// </summary>
    public static long SaturatingMultiply(long a, long b)
    {
        // The zero case returns early, because it also guards the division by b on the next line.
        if (a == 0 || b == 0) return 0;
        // The quotient test finds an overflow before it happens, e.g. a = 2^32 and b = 2^32 exceed
        // long.MaxValue / b and give long.MaxValue.
        return a <= long.MaxValue / b ? a * b : long.MaxValue;
    }

    /// <summary>
    /// Overflow-safe addition, saturating at <see cref="long.MaxValue"/>.
    /// </summary>
    public static long SaturatingAdd(long a, long b)
        => a <= long.MaxValue - b ? a + b : long.MaxValue;

    /// <summary>2^exponent as a saturating long; <c>2^63</c> is already over the long range.</summary>
    public static long SaturatingPow2(int exponent)
        => exponent < 63 ? 1L << Math.Max(0, exponent) : long.MaxValue;

    // ---------------------------------------------------------------------
    // Pre-allocation estimators. Each returns the run count a generator is
    // about to produce, without performing the generation itself.
    // ---------------------------------------------------------------------

    /// <summary>
    /// Full factorial: product of factor level counts (continuous factors use <paramref name="continuousLevels"/>).
    /// </summary>
    public static long EstimateFullFactorial(IReadOnlyList<Factor> factors, int continuousLevels, int centerPoints)
    {
        ArgumentNullException.ThrowIfNull(factors);

        long total = 1;
        foreach (var f in factors)
        {
            int n = f.Type == FactorType.Continuous
                ? Math.Max(2, continuousLevels)
                : f.CandidateCodedLevels(0).Count;
            // A factor with no candidate levels counts as 1, so the product does not fall to zero.
            total = SaturatingMultiply(total, Math.Max(1, n));
        }

        // Negative center points count as zero; e.g. 3 two-level factors with 2 center points give
        // 8 + 2 = 10.
        return SaturatingAdd(total, Math.Max(0, centerPoints));
    }

    /// <summary>
    /// CCD: <c>2^k</c> (or <c>2^(k-1)</c> for fractional corners when <paramref name="fractionalCorners"/>
    /// is set and k ≥ 5) plus <c>2k</c> axial points plus center replicates.
    /// </summary>
    public static long EstimateCcd(int factorCount, bool fractionalCorners, int centerPoints)
    {
        // Half-fraction corners apply only from k = 5; k = 5 gives 16 corners, 10 axials and then
        // the center points.
        long corners = fractionalCorners && factorCount >= 5 ? SaturatingPow2(factorCount - 1) : SaturatingPow2(factorCount);
        long axials = 2L * factorCount;
        return SaturatingAdd(SaturatingAdd(corners, axials), Math.Max(0, centerPoints));
    }

    /// <summary>
    /// Two-level factorial (full or fractional): <c>2^basicFactors + centerPoints</c>.
    /// Caller passes the number of independent (basic) factors after the generators are removed.
    /// </summary>
    public static long EstimateTwoLevelFactorial(int basicFactorCount, int centerPoints)
        => SaturatingAdd(SaturatingPow2(basicFactorCount), Math.Max(0, centerPoints));

    /// <summary>
    /// Simplex-lattice points: the multiset count <c>C(components - 1 + degree, degree)</c>.
    /// Returns <c>0</c> for non-positive <paramref name="components"/> and <c>1</c> for a
    /// non-positive <paramref name="degree"/>.
    /// </summary>
    public static long EstimateSimplexLattice(int components, int degree)
    {
        // A zero degree gives the single point C(c-1, 0) = 1; with no components there are no
        // points.
        if (components < 1 || degree < 1)
            return components >= 1 ? 1 : 0;

        // Multiset count: C(components - 1 + degree, degree).
        // Computed with a BigInteger to detect the saturation case.
        BigInteger result = 1;
        for (int i = 1; i <= degree; i++)
        {
            // Multiplying before dividing keeps every step exact, because each partial product is
            // C(components-2+i, i); e.g. 3 components, degree 2 gives 3, then 3·4/2 = 6.
            result = result * (components - 1 + i) / i;
        }

        return result > long.MaxValue ? long.MaxValue : (long)result;
    }

    /// <summary>
    /// Simplex-centroid points: <c>2^components - 1</c> (every non-empty subset of the
    /// components receives one centroid point).
    /// </summary>
    public static long EstimateSimplexCentroid(int components)
    {
        var pow = SaturatingPow2(Math.Max(0, components));
        // A saturated power is passed through unchanged, so subtracting 1 cannot make an overflow
        // look like a valid count; e.g. 3 components give 7.
        return pow == long.MaxValue ? long.MaxValue : pow - 1;
    }

    /// <summary>
    /// Box-Behnken point count: <c>4 · C(c, 2) + centerPoints</c> (where <c>c</c> is the
    /// number of continuous factors).
    /// </summary>
    public static long EstimateBoxBehnken(int continuousFactors, int centerPoints)
    {
        // With fewer than two continuous factors there is no pair to vary, so only the center
        // points remain.
        if (continuousFactors < 2)
            return Math.Max(0, centerPoints);

        // The product n(n-1) is always even, so halving it is exact; 4 factors give 6 pairs, that
        // is 24 edge runs plus the center points.
        long pairs = SaturatingMultiply(continuousFactors, continuousFactors - 1) / 2;
        return SaturatingAdd(SaturatingMultiply(4, pairs), Math.Max(0, centerPoints));
    }

    /// <summary>
    /// Crossed (product) design estimator: <c>axis_rows × level_combinations</c>.
    /// Saturates at <see cref="long.MaxValue"/>; negative inputs are clamped to zero.
    /// </summary>
    public static long EstimateCrossed(long axisRows, long levelCombinations)
        => SaturatingMultiply(Math.Max(0, axisRows), Math.Max(0, levelCombinations));

    /// <summary>
    /// Estimated alias-derivation workload of <c>FractionalAliasNetwork.Compute</c>:
    /// <c>2^p</c> defining-relation words times <c>n(n+1)/2 + 1</c> effect-alias entries.
    /// Saturates at <see cref="long.MaxValue"/>.
    /// </summary>
    public static long EstimateAliasWork(int factorCount, int definingWordCount)
    {
        int n = Math.Max(0, factorCount);
        // The count is n main effects plus n(n-1)/2 two-factor pairs, which equals n(n+1)/2; the
        // +1 below adds one more entry, so 5 factors and 2 words give 4 × 16 = 64.
        long pairs = n + (long)n * (n - 1) / 2;
        return SaturatingMultiply(SaturatingPow2(Math.Max(0, definingWordCount)), pairs + 1);
    }

    /// <summary>
    /// Throws <see cref="DesignTooLargeException"/> when deriving the alias structure of a
    /// <paramref name="factorCount"/>-factor plan defined by <paramref name="definingWordCount"/>
    /// generator-derived words would exceed <see cref="AliasWorkLimit"/>.
    /// </summary>
    public static void EnsureAliasDerivationFeasible(int factorCount, int definingWordCount)
    {
        long estimate = EstimateAliasWork(factorCount, definingWordCount);
        // The limit is inclusive, so an estimate equal to the limit still passes.
        if (estimate <= AliasWorkLimit)
            return;

        throw new DesignTooLargeException(
            string.Format(CultureInfo.CurrentCulture,
                "Die Alias-Struktur eines 2^({0}-{1})-Plans umfasst {2:N0} Alias-Einträge (2^{1} Wörter der Defining Relation je Effekt, Limit {3:N0}) — die Ableitung würde den Speicher erschöpfen. Weniger Generatoren bzw. Faktoren wählen oder ein optimales (D/A/I) Design nutzen.",
                factorCount, definingWordCount, estimate, AliasWorkLimit),
            estimate, AliasWorkLimit);
    }

    /// <summary>
    /// Throws when a <c>ModelMatrix</c> build would materialise a model with more parameters than
    /// <see cref="MaxModelParameters"/>.
    /// </summary>
    public static void EnsureModelParametersWithinLimit(long parameterCount, string message)
    {
        if (parameterCount <= MaxModelParameters)
            return;

        // The caller supplies the message, so the wording fits the model being built.
        throw new DesignTooLargeException(message, parameterCount, MaxModelParameters);
    }

    /// <summary>
    /// Throws <see cref="DesignTooLargeException"/> when a design family would emit more continuous
    /// factors than its <paramref name="limit"/>.
    /// </summary>
    public static void EnsureFactorCountWithinLimit(string family, int factorCount, int limit)
    {
        // The limit is inclusive; each family passes its own ceiling, such as
        // MaxBoxBehnkenFactors.
        if (factorCount <= limit)
            return;

        throw new DesignTooLargeException(
            string.Format(CultureInfo.CurrentCulture,
                "{0} unterstützt höchstens {1:N0} kontinuierliche Faktoren ({2:N0} angefragt) — darüber wächst die interne Matrix schneller als die Laufzahl und erschöpft den Speicher. Faktoren reduzieren oder ein optimales (D/A/I) Design nutzen.",
                family, limit, factorCount),
            factorCount, limit);
    }
}
