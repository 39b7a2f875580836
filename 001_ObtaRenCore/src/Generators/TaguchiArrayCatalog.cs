/*
 * Ten fixed orthogonal arrays are built once as static specs, each from a name, a display
 * notation, per-column level counts and rows of 1-based level digits, and are exposed through All
 * in size order. Get resolves a name to one of these specs, and InteractionColumn turns two
 * 1-based column numbers into their interaction column by XOR. The order of All matters outside
 * this class: TaguchiGenerator.AssignSmallest tries each spec in turn and keeps the first one that
 * can host every factor.
 */
using System.Linq;

namespace ObtaRen.Core.Generators;

/// <summary>
/// Catalog of the standard Taguchi orthogonal arrays.
///
/// Each array is stored as a static definition: its name, notation, per-column level counts and its
/// rows of 1-based level digits.
///
/// <para>Interaction tables exist for the power-of-two arrays L4/L8/L16/L32
/// (<see cref="TaguchiArraySpec.HasInteractionTable"/>), via <see cref="InteractionColumn"/> =
/// <c>column1 XOR column2</c> (1-based columns).</para>
/// </summary>
public static class TaguchiArrayCatalog
{
    /// <summary>
    /// Builds a per-column level-count array of one repeated value; for example, Rep(2, 3) gives
    /// {2, 2, 2}, and a count of 0 gives an empty array.
    /// </summary>
    private static int[] Rep(int levels, int count) => Enumerable.Repeat(levels, count).ToArray();

    // ── Small two-level arrays (power-of-two, with interaction tables) ────────────────────────────

    private static readonly TaguchiArraySpec L4 = new(
        "L4", "L4(2^3)", Rep(2, 3),
        new[] { "111", "122", "212", "221" });

    /// <summary>
    /// Eight rows of seven digits, one digit per two-level column; each row's length has to match
    /// the length of the level-count array.
    /// </summary>
    private static readonly TaguchiArraySpec L8 = new(
        "L8", "L8(2^7)", Rep(2, 7),
        new[]
        {
            "1111111", "1112222", "1221122", "1222211",
            "2121212", "2122121", "2211221", "2212112",
        });

    // ── L9 (three-level) and L12 (two-level) ──────────────────────────────────────────────────────

    private static readonly TaguchiArraySpec L9 = new(
        "L9", "L9(3^4)", Rep(3, 4),
        new[]
        {
            "1111", "1222", "1333",
            "2123", "2231", "2312",
            "3132", "3213", "3321",
        });

    /// <summary>
    /// Twelve runs over eleven two-level columns, so up to eleven two-level factors can be placed
    /// here before the generator moves on to a larger array.
    /// </summary>
    private static readonly TaguchiArraySpec L12 = new(
        "L12", "L12(2^11)", Rep(2, 11),
        new[]
        {
            "11111111111", "11111222222", "11222111222", "12122122112",
            "12212212121", "12221221211", "21221122121", "21212221112",
            "21122212211", "22211112212", "22121211122", "22112121221",
        });

    // ── 16-run arrays (two-level and four-level) and the mixed L18 ────────────────────────────────

    private static readonly TaguchiArraySpec L16 = new(
        "L16", "L16(2^15)", Rep(2, 15),
        new[]
        {
            "111111111111111", "111111122222222", "111222211112222", "111222222221111",
            "122112211221122", "122112222112211", "122221111222211", "122221122111122",
            "212121212121212", "212121221212121", "212212112122121", "212212121211212",
            "221122112211221", "221122121122112", "221211212212112", "221211221121221",
        });

    /// <summary>
    /// Shares the 16-run size with L16 but has five four-level columns; Get matches on the name
    /// "L16b", while "L16(4^5)" is only the display notation. Continuous factors reach these
    /// columns only when TaguchiOptions.ContinuousLevels is 4.
    /// </summary>
    private static readonly TaguchiArraySpec L16b = new(
        "L16b", "L16(4^5)", Rep(4, 5),
        new[]
        {
            "11111", "12222", "13333", "14444",
            "21234", "22143", "23412", "24321",
            "31342", "32431", "33124", "34213",
            "41423", "42314", "43241", "44132",
        });

    /// <summary>
    /// One two-level column comes first, followed by seven three-level columns. The generator fills
    /// columns in order within each level count, so a two-level factor takes column 0 and
    /// three-level factors fill columns 1 through 7.
    /// </summary>
    private static readonly TaguchiArraySpec L18 = new(
        "L18", "L18(2^1 × 3^7)", new[] { 2, 3, 3, 3, 3, 3, 3, 3 },
        new[]
        {
            "11111111", "11222222", "11333333", "12112233", "12223311", "12331122",
            "13121323", "13232131", "13313212", "21133221", "21211332", "21322113",
            "22123132", "22231213", "22312321", "23132312", "23213123", "23321231",
        });

    // ── 3-level and 2-level power arrays ──────────────────────────────────────────────────────────

    private static readonly TaguchiArraySpec L27 = new(
        "L27", "L27(3^13)", Rep(3, 13),
        new[]
        {
            "1111111111111", "1111222222222", "1111333333333", "1222111222333", "1222222333111",
            "1222333111222", "1333111333222", "1333222111333", "1333333222111", "2123123123123",
            "2123231231231", "2123312312312", "2231123231312", "2231231312123", "2231312123231",
            "2312123312231", "2312231123312", "2312312231123", "3132132132132", "3132213213213",
            "3132321321321", "3213132213321", "3213213321132", "3213321132213", "3321132321213",
            "3321213132321", "3321321213132",
        });

    /// <summary>
    /// 32 runs over 31 two-level columns; the XOR of any two distinct column numbers in 1..31 is
    /// again a number in 1..31.
    /// </summary>
    private static readonly TaguchiArraySpec L32 = new(
        "L32", "L32(2^31)", Rep(2, 31),
        new[]
        {
            "1111111111111111111111111111111", "1111111111111112222222222222222",
            "1111111222222221111111122222222", "1111111222222222222222211111111",
            "1112222111122221111222211112222", "1112222111122222222111122221111",
            "1112222222211111111222222221111", "1112222222211112222111111112222",
            "1221122112211221122112211221122", "1221122112211222211221122112211",
            "1221122221122111122112222112211", "1221122221122112211221111221122",
            "1222211112222111122221111222211", "1222211112222112211112222111122",
            "1222211221111221122221122111122", "1222211221111222211112211222211",
            "2121212121212121212121212121212", "2121212121212122121212121212121",
            "2121212212121211212121221212121", "2121212212121212121212112121212",
            "2122121121221211212212112122121", "2122121121221212121121221211212",
            "2122121212112121212212121211212", "2122121212112122121121212122121",
            "2211221122112211221122112211221", "2211221122112212112211221122112",
            "2211221211221121221122121122112", "2211221211221122112211212211221",
            "2212112122121121221211212212112", "2212112122121122112122121121221",
            "2212112211212211221211221121221", "2212112211212212112122112212112",
        });

    /// <summary>
    /// The level counts are eleven two-level columns followed by twelve three-level ones. Static
    /// field initializers run in textual order, so All must stay declared below every array field,
    /// or it would capture null entries.
    /// </summary>
    private static readonly TaguchiArraySpec L36 = new(
        "L36", "L36(2^11 × 3^12)",
        Rep(2, 11).Concat(Rep(3, 12)).ToArray(),
        new[]
        {
            "11111111111111111111111", "11111111111222222222222", "11111111111333333333333",
            "11111222222111122223333", "11111222222222233331111", "11111222222333311112222",
            "11222111222112312331223", "11222111222223123112331", "11222111222331231223112",
            "12122122112113213232132", "12122122112221321313213", "12122122112332132121321",
            "12212212121123132133212", "12212212121231213211323", "12212212121312321322131",
            "12221221211123211323321", "12221221211231322131132", "12221221211312133212213",
            "21221122121121333122123", "21221122121232111233231", "21221122121313222311312",
            "21212221112122331211332", "21212221112233112322113", "21212221112311223133221",
            "21122212211132123313122", "21122212211213231121233", "21122212211321312232311",
            "22211112212132221132313", "22211112212213332213121", "22211112212321113321232",
            "22121211122133323221211", "22121211122211131332322", "22121211122322212113133",
            "22112121221131232312231", "22112121221212313123312", "22112121221323121231123",
        });

    /// <summary>All catalogued arrays, smallest first.</summary>
    public static IReadOnlyList<TaguchiArraySpec> All { get; } = new[]
    {
        L4, L8, L9, L12, L16, L16b, L18, L27, L32, L36,
    };

    /// <summary>Find an array by name (case-insensitive). Throws <see cref="ArgumentException"/> if unknown.</summary>
    public static TaguchiArraySpec Get(string name)
    {
        // The comparison ignores case, so "l9" finds L9; a null name matches no entry and falls
        // through to the exception below.
        var found = All.FirstOrDefault(a => string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase));
        // The error message lists every catalogued name, in the same order as All.
        return found ?? throw new ArgumentException(
            $"Unknown Taguchi array '{name}'. Available: {string.Join(", ", All.Select(a => a.Name))}.", nameof(name));
    }

    /// <summary>
    /// The column a two-way interaction lies in, for the standard power-of-two arrays
    /// (<c>A × B → column A XOR column B</c>, columns 1-based). Throws if the array has no table.
    /// </summary>
    public static int InteractionColumn(TaguchiArraySpec array, int column1, int column2)
    {
        // This check has to come before the property read on the next line.
        ArgumentNullException.ThrowIfNull(array);
        // The power-of-two arrays are flagged by the spec itself; every other array is rejected
        // here before any column arithmetic is done.
        if (!array.HasInteractionTable)
            throw new ArgumentException($"{array.Name} has no standard interaction table (only the 2^n arrays L4, L8, L16, L32 do).", nameof(array));
        // Both columns must lie in 1..Columns; for L8 that range is 1..7.
        if (column1 < 1 || column1 > array.Columns || column2 < 1 || column2 > array.Columns)
            throw new ArgumentOutOfRangeException(nameof(column1), "Column numbers are 1-based and must lie within the array.");
        // Equal columns would XOR to 0, which is not a column number.
        if (column1 == column2)
            throw new ArgumentException("A column has no interaction with itself.", nameof(column2));
        // Worked example on L8: columns 1 × 2 give 1 ^ 2 = 3, and columns 3 × 5 give 011 ^ 101 =
        // 110, which is column 6.
        return column1 ^ column2;
    }
}
