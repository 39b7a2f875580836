/*
 * Supplies fixed minimum-run two-level screening designs from tables of sign strings and turns
 * them into design results. MinRunResolutionCatalog answers whether a factor count and resolution
 * (4 or 5) have an entry, reports the run count, and expands an entry into ±1 rows; resolution-4
 * designs are built as the stored rows followed by their sign-flipped copies.
 * MinRunResolutionGenerator is fixed to one resolution when it is constructed. Its Generate method
 * validates the factors, asks the catalog for the matrix, converts it to coded runs that are all
 * marked as corners, and passes them with explanatory warnings to DesignAssembler.Assemble. Both
 * classes throw for factor counts outside the catalog ranges.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;

using ObtaRen.Core.Constraints;
using ObtaRen.Core.Factors;

namespace ObtaRen.Core.Generators;

/// <summary>
/// Catalogued minimum-run screening designs: resolution IV (5–20 factors, stored as a half
/// that is completed by its mirror image, so exactly 2 × half runs) and resolution V
/// (6–11 factors, stored whole).
/// </summary>
public static class MinRunResolutionCatalog
{
    /// <summary>Smallest factor count with a catalogued minimum-run Res-IV design.</summary>
    public const int ResolutionIvMinFactors = 5;

    /// <summary>Largest factor count with a catalogued minimum-run Res-IV design.</summary>
    public const int ResolutionIvMaxFactors = 20;

    /// <summary>Smallest factor count with a catalogued minimum-run Res-V design.</summary>
    public const int ResolutionVMinFactors = 6;

    /// <summary>Largest factor count with a catalogued minimum-run Res-V design.</summary>
    public const int ResolutionVMaxFactors = 11;

    /// <summary>
    /// Complete resolution-5 designs keyed by factor count: each string is one run and each
    /// character is one factor, with '+' read by Parse as +1 and any other character as -1. The
    /// keys span ResolutionVMinFactors to ResolutionVMaxFactors, the same bounds Supports checks
    /// before any lookup, so a key outside that range is never reached unless the constants change.
    /// </summary>
    private static readonly Dictionary<int, string[]> ResVDesigns = new()
    {
        [6] = ["+---+-", "+-+-++", "-++---", "----++", "++-+++", "++-+-+", "+--+-+", "++---+", "---++-", "------", "+-+++-", "-+--+-", "++++-+", "+-+---", "--+--+", "++-+--", "--++++", "--++--", "-+-+-+", "+++-+-", "-++++-", "-++-++"],
        [7] = ["-+---+-", "+------", "-+++-+-", "+-+-+--", "-+-+--+", "+-++---", "++++-++", "-+-++--", "+-+---+", "---++-+", "+-+--+-", "-++++-+", "--+----", "--++-++", "++-+---", "++-++-+", "++--++-", "--+++--", "+++----", "-++--++", "------+", "-++-++-", "-+--+-+", "-+-++++", "----++-", "+--+-++", "+---+++", "+++-+++", "+--+++-", "+-+++++"],
        [8] = ["--+-+-+-", "-++-++-+", "-+++----", "------+-", "++--+-+-", "+-+++++-", "---+++--", "+--++---", "--+--+++", "+++-+--+", "+++--+-+", "++-+--++", "-+-++-+-", "+-----++", "++-++++-", "-+---+++", "+-++-+--", "+-+-++--", "-----+--", "-+++-+++", "-++---++", "-+-++--+", "++++--+-", "---++-++", "+-++--++", "+-+-----", "+--+-+++", "++--++-+", "+++-++++", "++------", "-++--++-", "----+++-", "---+---+", "+-++++-+", "++++++--", "--+++--+", "----+--+", "-+-+-+--"],
        [9] = ["++-+-++++", "++++-++-+", "+--++++++", "-++++----", "-----+-+-", "++-+-+---", "++++++-+-", "+---+--+-", "+-+---+++", "-++--+-++", "+----++-+", "-+-+-+--+", "+++-+--++", "++++---+-", "++------+", "+++++-++-", "-+-++++-+", "+-+-++---", "+++--+++-", "-+--+++++", "--+-+++--", "-+--+----", "---+-----", "+--+--+-+", "---+++---", "----+-+--", "-++---+-+", "+-+---+--", "--++--+--", "+++-++--+", "+--+-+++-", "+--+-+-++", "-++++-+++", "---+-++++", "--+-+--+-", "--+-----+", "--+-++-++", "+-+++--++", "++--+++--", "++-++---+", "-+----++-", "+-+-+-+-+", "-+-++-++-", "-+++-+++-", "----+--++", "--++-+---"],
        [10] = ["+---+-+--+", "++-++-+-++", "-+-----++-", "--++-+++-+", "+++-+--+++", "+-+-++--+-", "+++--++-++", "++-+-++++-", "-++++-+++-", "+++++++---", "-+----+--+", "--+-++-+--", "--++-++-+-", "-++-+++-+-", "+-++--++--", "---+-----+", "---+-++-++", "+-++-+---+", "----+-++++", "+++-++---+", "-+++--+---", "--+-+-+-++", "+------+-+", "+++++--+-+", "--+---+++-", "-+-+-+-+++", "+--+++-+-+", "--++---+--", "+-----+-+-", "-+-+++++--", "+++--+-+--", "+--++++++-", "---+++--+-", "-----+-++-", "---++-+---", "--+++--+++", "-+--+-----", "-++-+-++-+", "--+--+--++", "+-+-------", "+--+--++++", "+--++--++-", "-+---+----", "-+++++---+", "++------++", "-+++----++", "+-+-++++-+", "++-+------", "++++++-+++", "+-+--++---", "----+++--+", "-+---+++++", "++-+-+++-+", "++--+-++--", "++--++-++-", "+++++---+-"],
        [11] = ["----++++++-", "-+++--+++++", "+-+-+----+-", "--+++-+---+", "+-+---+-+++", "--+--+---++", "-+-+-+-+++-", "+---+--+-+-", "+----+-++--", "++++---++--", "--++-+--+--", "+--+-------", "++-++-++--+", "+-+----+--+", "-++-+---+++", "-++-+++--+-", "----+---+-+", "+++++++-+--", "++++-++--++", "++++++-+---", "-+--++-+-++", "+-+++---+-+", "++-+--++-+-", "----++-+---", "++-+++++-+-", "+--++-+--++", "---+++---+-", "+-+-++++-++", "-++---+---+", "-+++++-++-+", "--+-+--++--", "+++--+--+-+", "-+-----++++", "+-++-++++-+", "+++-+-++---", "++-+++--+++", "+-+-++-++++", "-+---++-+++", "-+++-+++---", "+--+-++-++-", "-+-+-----++", "---+-+++-++", "---+---+--+", "+++--+++++-", "--+++++-+++", "--+--++++-+", "----+-++--+", "++-+-+-++-+", "++---+---+-", "-+-++++---+", "++------++-", "------+----", "---++++++--", "+-++-+-+-+-", "++-+--+-+-+", "++--+-----+", "-+-++-+-++-", "+-+++-++++-", "--++----++-", "++--+-+++++", "-+--++-++--", "--+++--+-++", "+-+--++----", "-++----+-+-", "+----++---+", "-++---+-+--", "+---+-+-+--", "-++++------"],
    };

    /// <summary>
    /// Resolution-4 entries hold only the first half of each design; Matrix appends the mirror
    /// image, so the run count is twice the stored row count. The keys span ResolutionIvMinFactors
    /// through ResolutionIvMaxFactors, and the last key is written using the constant. Generate
    /// reads the first key-many values of each row, one per factor.
    /// </summary>
    private static readonly Dictionary<int, string[]> ResIvHalfDesigns = new()
    {
        [5] = ["++--+", "+-+++", "-++++", "++-+-", "---++"],
        [6] = ["------", "+--+--", "-+---+", "++--+-", "-+-++-", "--+-+-", "+++---"],
        [7] = ["++-+++-", "---++++", "+--+--+", "----+--", "--+++--", "+-+--+-", "+-+-+-+"],
        [8] = ["-+----+-", "-+++-++-", "+--+-+--", "++-++-+-", "++---+++", "----+++-", "+-++++++", "+++-++--", "-+-+++-+"],
        [9] = ["++++--+--", "-+++-++++", "--+-+++--", "-+-++-+-+", "+-++++--+", "+--+--+++", "++-+++++-", "---+-+---", "--+++--+-"],
        [10] = ["+-++++++--", "+++----+--", "+-+--++-++", "--+-+-+-+-", "+++++-+--+", "-++-++-+-+", "--++-----+", "+-+++--+++", "+-----++-+", "-+++--++++", "----+-++-+"],
        [11] = ["----++-++++", "+++++-+++++", "---+--+-+++", "-++----+--+", "--+-+-++-+-", "-+++-+++++-", "+-+-----++-", "-+++++---++", "+-++-+-+-++", "++---++--++", "--+-+++-+-+"],
        [12] = ["++--+-+-+--+", "-++++++-++-+", "+-+++--+---+", "-+--+--+++--", "-++++-----+-", "+++-++++-+--", "--++--+++---", "+--+++--++--", "+++--+--+---", "+-+-+-+-+++-", "----+++-----", "--+------+-+", "--+-++-++-++"],
        [13] = ["+-----++++-+-", "+-+-+++--+-++", "+--+++-+--++-", "---++-+-+--++", "+++++-+-++++-", "-++-+++++--+-", "--+---+---++-", "+-+-+---+----", "----+++-+++--", "--+++-++-+---", "-+--+----+-+-", "--++-+--++-+-", "--+-+--++++++"],
        [14] = ["-++++++++-+-++", "---++-++--+++-", "-++-+--+-++++-", "+---+--++-+--+", "--+-+-+-++--++", "+++-++++++-+-+", "-+----++-----+", "--+--+-++-----", "-----+++++++++", "+++---+-+-+++-", "++-+---+++--+-", "---++-+++--+--", "+-++---+---+++", "+---++++----+-", "+-++--++-++---"],
        [15] = ["+-++--++--++-++", "-++--++-+-++---", "-----+---++--+-", "++-+-++--++-+-+", "+---+-+-------+", "-+---+++-+-+-++", "+++-++-+-+++---", "-++-+-+--+++++-", "---++---++++--+", "++-++-+++-+--+-", "+-+++++-++-+-+-", "-+++++-------++", "++--++--+-+++++", "+++-----++---++", "++-+-------+---"],
        [16] = ["+++++-++++++--+-", "-+-+-++-+++++--+", "+++--+-++++-++--", "++++++--+------+", "+-++++---+++++++", "---+++-+++--+-+-", "+---+--++-+++--+", "+---+++--++-----", "+--+-++++-+--+++", "--++---+-++----+", "++-+------+-+-+-", "++---+-+-+-+--++", "++-++-++-+--++-+", "+--+----++-+-+--", "++++-+-+---+-+++", "+-+---+-++--+-++", "-+--+---+++--+++"],
        [17] = ["--+--+-+------+-+", "+++--+++-+-+++---", "++--+++++++---+--", "---+-++++--+-+++-", "+--+--+++++-+++-+", "++++++-+-+++-++++", "-+----+---++-++-+", "+--++++----++-+-+", "---+-+---+++-----", "----+-++-+-+---++", "----++-++-++++--+", "+----+-------+-++", "-+---+--++-++-+++", "-++++++-++---+--+", "-+-+-+++--+-+--++", "++-+---++--+----+", "+-+--++-+-++---++"],
        [18] = ["+-+--++-++---+--+-", "+++-+-----++-++-+-", "---++--++++-+++-+-", "-+++++-++-+----++-", "---+--++---+----+-", "++-++-+-+---+-+-++", "-++------+--+--+++", "++---+-++++++---++", "+--+-+---++---+++-", "++--+-+-++++---+--", "-+++-+--++-+--+---", "--+---+-+-+---+--+", "+++--+++--+-+-+---", "-+---++-+-+++++++-", "+---++-++--+--++++", "--+++++--++++---++", "++-+-+----+--+---+", "++++--++++++-+++++", "-+--++++-+---++-++"],
        [19] = ["-+--+--++-++-+++++-", "-+++----++--+--+++-", "+++++++++++-+-+++-+", "++---+---+---+++---", "+-+++--+--+-++-++--", "+--+--+-++++---+---", "+--++---++-++++-+-+", "++-+---+-++++-+--+-", "+-----+++-----+-+--", "+++-+-+-+++-++---+-", "+-++-++-+--+++++-+-", "++++++-++--+-------", "---+++--+-+-+-+----", "++--+++----++--++--", "-+++--+---++-++-+--", "+++-----+-+++-++--+", "+-+-++---+++--+-++-", "--+-+-++-+-++-++---", "--+--+-+++++++--+--"],
        [ResolutionIvMaxFactors] = ["+-++-++--++++-++-+++", "+---++++-+++-++-++-+", "++--+----++---+++-+-", "+---+-+----++----++-", "---+--++-++---+----+", "-+-+-++---+++++-+-+-", "+-+--+++--+-++--+-++", "+-++++++++--+-+-+-+-", "+++----+-+-++++-----", "--+++-++----++++++--", "-+--+++++++++--+----", "++-++++--+--++-+---+", "++++--++-+++-+-+-++-", "++----+++---+-++++-+", "-++-+-+-+++-+++--+++", "------+-++-+-+-++-++", "-++--++--+------++--", "++-+-++++----++--++-", "-+-++--+-+-++---++++", "+--+----+++-++--++--", "+++++-+-+-++----+--+"],
    };

    /// <summary>Whether a catalog design exists for the factor count and target resolution.</summary>
    public static bool Supports(int factors, int resolution) => resolution switch
    {
        4 => factors is >= ResolutionIvMinFactors and <= ResolutionIvMaxFactors,
        5 => factors is >= ResolutionVMinFactors and <= ResolutionVMaxFactors,
        _ => false,
    };

    /// <summary>Run count of the catalog design, or null when no entry exists.</summary>
    public static int? RunsFor(int factors, int resolution)
        => !Supports(factors, resolution) ? null
            : resolution == 4 ? 2 * ResIvHalfDesigns[factors].Length : ResVDesigns[factors].Length;

    /// <summary>
    /// Expand a catalog entry to run rows (+1/-1). Res IV entries are the stored half followed
    /// by its mirror image (all signs flipped); Res V entries are returned as stored.
    /// </summary>
    public static int[][] Matrix(int factors, int resolution)
    {
        // Validation comes first so the dictionary lookups below never meet a missing key. An
        // unsupported resolution such as 3 also fails here, although the exception names the
        // factors parameter.
        if (!Supports(factors, resolution))
        {
            throw new ArgumentOutOfRangeException(nameof(factors),
                $"No minimum-run resolution {resolution} catalog entry for {factors} factors.");
        }

        // Resolution-5 rows are returned exactly as stored, one parsed array per string.
        if (resolution == 5)
        {
            return ResVDesigns[factors].Select(Parse).ToArray();
        }

        // The half is materialised first so that the mirror below negates rows that are already
        // parsed.
        var half = ResIvHalfDesigns[factors].Select(Parse).ToArray();
        // This is a deferred query: each mirrored row is a new array with every sign negated,
        // built only when the ToArray below enumerates it, so the half rows themselves are not
        // changed.
        var mirrored = half.Select(row => row.Select(v => -v).ToArray());
        // Half rows come first, then their mirrors in the same order, so row i and row i + h (h =
        // half length) form a fold-over pair. For example, a stored row + + - - gets the partner -
        // - + +, and a 7-row half gives 14 runs.
        return half.Concat(mirrored).ToArray();
    }

    /// <summary>
    /// Maps each character to a level: '+' gives 1 and every other character gives -1, so the row
    /// length equals the string length.
    /// </summary>
    private static int[] Parse(string row) => row.Select(c => c == '+' ? 1 : -1).ToArray();
}

/// <summary>
/// Minimum-run screening designs (2-level factors only): resolution IV (catalogued for
/// 5–20 factors, a half fraction plus its mirror image) and resolution V (6–11 factors).
/// </summary>
public sealed class MinRunResolutionGenerator : IDesignGenerator
{
    /// <summary>
    /// Target resolution, 4 or 5, fixed by the constructor; it selects the catalog table, the
    /// Family label and the warning text.
    /// </summary>
    private readonly int _resolution;

    /// <summary>
    /// Advertises two-level factor types and a minimum of 2 factors. Generate still throws for
    /// counts below the catalog minimum of 5 factors (resolution 4) or 6 factors (resolution 5).
    /// </summary>
    public DesignCapabilities Capabilities { get; } = new()
    {
        FactorTypes = DesignCapabilities.TwoLevelTypes,
        MinFactors = 2,
    };

    public MinRunResolutionGenerator(int resolution)
    {
        // Every resolution other than 4 or 5 is rejected here, which lets later code treat "not 4"
        // as 5.
        if (resolution is not (4 or 5))
        {
            throw new ArgumentOutOfRangeException(nameof(resolution), "Target resolution must be 4 or 5.");
        }

        _resolution = resolution;
    }

    /// <summary>
    /// Used as the design family label and passed to the two-level check in Generate.
    /// </summary>
    public string Family => _resolution == 4 ? "Min-Run Resolution IV" : "Min-Run Resolution V";

    public DesignResult Generate(IReadOnlyList<Factor> factors, ConstraintSet? constraints = null)
    {
        ArgumentNullException.ThrowIfNull(factors);
        // Null constraints become the empty set, so Assemble always receives a non-null set.
        constraints ??= ConstraintSet.Empty;
        // Factor suitability is checked before the count, so an unsuitable factor list fails here
        // even when its size is supported.
        DesignAssembler.EnsureTwoLevelCapable(factors, Family);

        var count = factors.Count;
        // Support depends only on the factor count and this instance's resolution. For example, 12
        // factors pass at resolution 4 (5–20) but fail at resolution 5 (6–11).
        if (!MinRunResolutionCatalog.Supports(count, _resolution))
        {
            // The bounds in the message come from the catalog constants, so the reported range
            // stays in step with Supports.
            var low = _resolution == 4 ? MinRunResolutionCatalog.ResolutionIvMinFactors : MinRunResolutionCatalog.ResolutionVMinFactors;
            var high = _resolution == 4 ? MinRunResolutionCatalog.ResolutionIvMaxFactors : MinRunResolutionCatalog.ResolutionVMaxFactors;
            throw new ArgumentException(
                $"No minimum-run resolution {(_resolution == 4 ? "IV" : "V")} catalog design for {count} factors (supported: {low}-{high}). " +
                "Use a regular fractional factorial or a D-optimal design instead.",
                nameof(factors));
        }

        // Rows are ±1 integers in factor order, so column f belongs to factors[f].
        var matrix = MinRunResolutionCatalog.Matrix(count, _resolution);
        var codedRuns = new List<double[]>(matrix.Length);
        var kinds = new List<Design.RunKind>(matrix.Length);
        foreach (var row in matrix)
        {
            // Copies each level into a new double array. Only the first count entries of the row
            // are read, which is the whole row when the string length equals the factor count.
            var coded = new double[count];
            for (var f = 0; f < count; f++)
            {
                coded[f] = row[f];
            }

            codedRuns.Add(coded);
            // Every catalog run lies at a ±1 corner, so all runs are labelled Corner and no centre
            // points are added here.
            kinds.Add(Design.RunKind.Corner);
        }

        // Both warnings are always returned. InvariantCulture keeps the run counts formatted the
        // same under any current culture. The pair count is matrix.Length / 2, which is exact for
        // resolution 4 because the mirror doubles the half.
        var warnings = new List<string>
        {
            _resolution == 4
                ? string.Format(CultureInfo.InvariantCulture, "Minimum-run resolution IV design ({0} runs, {1} mirrored run pairs): " +
                    "main effects are estimated clear of two-factor interactions, but two-factor interactions remain aliased with each other.",
                    matrix.Length, matrix.Length / 2)
                : string.Format(CultureInfo.InvariantCulture, "Minimum-run resolution V design ({0} runs): all main effects and two-factor " +
                    "interactions are estimable; estimates are moderately correlated (non-orthogonal design).", matrix.Length),
            "Minimum-run designs have little redundancy — a single lost run degrades the resolution. Consider adding center points or a reserve run.",
        };

        // Runs are passed still coded as ±1, with kinds aligned index for index with codedRuns.
        return DesignAssembler.Assemble(factors, codedRuns, kinds, constraints, warnings);
    }
}
