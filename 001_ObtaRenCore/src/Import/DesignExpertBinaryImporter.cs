/*
 * Turns a tagged binary design file into an ImportedDesign: the file's factors, responses, runs,
 * design model and per-response analyses. The bytes are read into a Dex8Record tree, and Parse
 * walks it. Factors are read first, because every later step pairs stored columns and term powers
 * with factors by position. Responses come next, then the runs, which combine the factor columns,
 * the response columns and the per-run block, order, point-type and ignore data. Input that cannot
 * be used throws a DesignExpertImportException, while conditions that still allow an import are
 * added to the warnings or unsupported lists returned with the design.
 */
using System.Globalization;
using System.Text;
using ObtaRen.Core.Factors;
using ObtaRen.Core.Localization;
using ObtaRen.Core.Responses;

namespace ObtaRen.Core.Import;

/// <summary>
/// Reads a Design-Expert native <c>.dx8</c> design file, the binary record file Design-Expert writes when
/// it saves a design.
/// </summary>
/// <remarks>
/// A <c>.dx8</c> file holds the whole design (factors, responses, the run order, every per-response analysis
/// and the model it entered) in one container of tagged, typed records, read here through
/// <see cref="Dex8Record"/>.
/// </remarks>
public static class DesignExpertBinaryImporter
{
    /// <summary>
    /// A value marking an empty cell. ReadRuns and ToNatural treat any stored double at or above
    /// it, and also NaN, as absent.
    /// </summary>
    internal const double Missing = double.MaxValue;

    // ---------------------------------------------------------------------------------------------------
    // Probe
    // ---------------------------------------------------------------------------------------------------

    public static bool IsBinaryFile(string filePath)
    {
        // A null, empty or whitespace path throws here, before the file is touched.
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);

        // Only IOException is turned into false; any other exception from opening or reading the
        // file propagates.
        try
        {
            using var stream = File.OpenRead(filePath);
            Span<byte> magic = stackalloc byte[4];
            // All four leading bytes must be read and must decode, one character per byte, to the
            // tag, so a file shorter than four bytes returns false.
            return stream.Read(magic) == 4
                && Encoding.Latin1.GetString(magic) == "DEX8";
        }
        catch (IOException)
        {
            return false;
        }
    }

    // ---------------------------------------------------------------------------------------------------
    // Import
    // ---------------------------------------------------------------------------------------------------

    public static DesignExpertImportResult Import(string filePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);

        byte[] bytes;

        try
        {
            // The whole file is loaded into memory, and Dex8Record.ReadFile parses it from this
            // array.
            bytes = File.ReadAllBytes(filePath);
        }
        catch (IOException exception)
        {
            // The read failure is wrapped with the file name and the system message, and the
            // original exception is kept as the inner exception.
            throw DesignExpertImportException.FromKey("Import.NotReadable", exception,
                Path.GetFileName(filePath), exception.Message);
        }

        // The file name without its extension becomes the design name, and the import errors
        // raised during parsing use it too.
        return Parse(Dex8Record.ReadFile(bytes), Path.GetFileNameWithoutExtension(filePath));
    }

    // ---------------------------------------------------------------------------------------------------
    // Parse
    // ---------------------------------------------------------------------------------------------------

    internal static DesignExpertImportResult Parse(Dex8Record root, string name)
    {
        ArgumentNullException.ThrowIfNull(root);

        var warnings = new List<string>();
        var unsupported = new List<string>();

        // The DESN record is required; every other record is optional and has a default.
        var design = root.Child("DESN")
            ?? throw DesignExpertImportException.FromKey("Import.DesignInfoMissing", name);

        // Absent records fall back to defaults. A run count of 0 yields no runs, type codes of 0
        // map to generic names and the Unknown kind, and a total of 1 means mixture bounds are
        // already stored as fractions.
        var runCount = (int)(design.Child("drow")?.AsInt16 ?? 0);
        var studyType = design.Child("styp")?.AsInt16 ?? 0;
        var designType = design.Child("dtyp")?.AsInt16 ?? 0;
        var total = design.Child("mixt")?.AsDouble ?? 1;

        // Factors must be read first, because the runs, the terms and the analyses all index
        // factors by position.
        var factors = ReadFactors(design, total, name, unsupported);

        // A design with no factors cannot be imported; this also covers a missing DFMX record.
        if (factors.Count == 0)
        {
            throw DesignExpertImportException.FromKey("Import.NoFactors", name);
        }

        var responses = ReadResponses(design, name);
        // Runs are the last step that can add warnings before the matrix is built.
        var runs = ReadRuns(design, factors, responses, runCount, warnings);

        var designTerms = ReadTerms(design.Child("mdes"), factors);

        // The version label takes the form "DX" plus major, a dot and minor; a missing major or
        // minor reads as 0, and a missing vers record gives just "DX".
        var creatorVersion = root.Path(["vers"]) is { } version
            ? "DX" + (version.Child("vmaj")?.AsInt16 ?? 0)
                + "." + (version.Child("vmin")?.AsInt16 ?? 0)
            : "DX";

        var imported = new ImportedDesign
        {
            Name = name,
            CreatorVersion = creatorVersion,
            StudyType = StudyTypeName(studyType),
            StudySubType = string.Empty,
            DesignTypeRaw = DesignTypeName(designType),
            Kind = MapKind(studyType, designType, unsupported),
            Notes = design.Child("cmnt")?.AsString ?? string.Empty,
            Factors = factors,
            Responses = responses,
            Runs = runs,
            DesignModelTerms = [.. designTerms.Select(term => term.Term)],
            DesignModel = designTerms,
            Analyses = ReadAnalyses(design, factors, responses),
            Matrix = DesignExpertImporter.TryBuildMatrix(factors, runs, warnings)
        };

        return new DesignExpertImportResult(imported, warnings, unsupported);
    }

    private static List<ImportedFactor> ReadFactors(Dex8Record design, double total, string name, List<string> unsupported)
    {
        // Each factor is a child of DFMX whose key starts with "F", and its position in this list
        // is its column index everywhere else.
        var factorMix = design.Child("DFMX");

        if (factorMix is null)
        {
            return [];
        }

        var factors = new List<ImportedFactor>();

        foreach (var entry in factorMix.ChildrenStartingWith("F"))
        {
            // A nameless factor is named by its position, so the third unnamed factor becomes
            // "X3".
            var factorName = entry.Child("name")?.AsString ?? $"X{factors.Count + 1}";
            var unit = entry.Child("unit")?.AsString ?? string.Empty;
            // A missing type reads as 1, which is Numeric; any code outside the enum falls to the
            // default branch and becomes a continuous factor.
            var kind = (ColumnKind)(entry.Child("type")?.AsInt16 ?? 1);

            var low = entry.Child("falo")?.AsDouble ?? 0;
            var high = entry.Child("fahi")?.AsDouble ?? 1;

            ObtaRen.Core.Factors.Factor coreFactor;

            switch (kind)
            {
                case ColumnKind.Mixture:
                    // A mixture component needs a positive finite total and a high bound above its
                    // low bound.
                    if (!double.IsFinite(total) || total <= 0 || high <= low)
                    {
                        throw DesignExpertImportException.FromKey("Import.FactorInvalidRange", factorName, low, high);
                    }

                    // The bounds become fractions of the total. For example, with a total of 100,
                    // a low of 20 and a high of 60 give 0.2 and 0.6, and the clamps keep the lower
                    // bound below 1 and the upper bound at least 1e-9 above the lower.
                    var lowerNatural = Math.Clamp(low / total, 0.0, 1 - 1e-9);
                    var upperNatural = Math.Clamp(high / total, lowerNatural + 1e-9, 1.0);
                    coreFactor = new MixtureComponent(factorName, lowerNatural, upperNatural, total);

                    break;

                case ColumnKind.Categorical:
                    var levels = entry.Child("cnam")?.Strings ?? [];

                    // The level names come from cnam, and fewer than two of them fail the import.
                    if (levels.Length < 2)
                    {
                        throw DesignExpertImportException.FromKey("Import.FactorTooFewLevels", factorName);
                    }

                    coreFactor = new CategoricalFactor(factorName, levels, CategoricalCoding.Effect);

                    break;

                default:
                    if (high <= low)
                    {
                        throw DesignExpertImportException.FromKey("Import.FactorInvalidRange", factorName, low, high);
                    }

                    coreFactor = new ContinuousFactor(factorName, low, high);
                    break;
            }

            factors.Add(new ImportedFactor(factorName, unit, kind.ToString(), null, coreFactor));
        }

        // When mixture and non-mixture factors appear together, a note is recorded and the import
        // still continues.
        if (factors.Any(factor => factor.CoreFactor is MixtureComponent)
            && factors.Any(factor => factor.CoreFactor is not MixtureComponent))
        {
            unsupported.Add(CoreMessages.Localized("Import.CombinedRawOnly"));
        }

        return factors;
    }

    private static List<ImportedResponse> ReadResponses(Dex8Record design, string name)
    {
        var responseMix = design.Child("DRMX");

        if (responseMix is null)
        {
            return [];
        }

        var responses = new List<ImportedResponse>();

        // Responses are the DRMX children whose keys start with "R", and ReadRuns and ReadAnalyses
        // pair them with this list by the same position.
        foreach (var entry in responseMix.ChildrenStartingWith("R"))
        {
            var responseName = entry.Child("name")?.AsString;

            if (string.IsNullOrWhiteSpace(responseName))
            {
                // A blank or missing name is replaced by its position, so the second such response
                // becomes "Y2".
                responseName = $"Y{responses.Count + 1}";
            }

            // Every response is created with a Maximize goal, because no goal is read from the
            // file.
            var response = new ObtaRen.Core.Responses.Response(responseName, ObtaRen.Core.Responses.Goal.Maximize);
            responses.Add(new ImportedResponse(responseName, entry.Child("unit")?.AsString ?? string.Empty,
                null, response));
        }

        return responses;
    }

    private static List<ImportedRun> ReadRuns(
        Dex8Record design,
        IReadOnlyList<ImportedFactor> factors,
        IReadOnlyList<ImportedResponse> responses,
        int runCount,
        List<string> warnings)
    {
        // A zero or negative run count yields no runs, even when the columns hold data.
        if (runCount <= 0)
        {
            return [];
        }

        // Per factor and per response, one double per run. An array shorter than the run count leaves
        // the later runs blank.
        var factorColumns = (design.Child("DFMX")?.ChildrenStartingWith("F") ?? [])
            .Select(entry => entry.Child("data")?.Doubles ?? [])
            .ToList();
        var responseColumns = (design.Child("DRMX")?.ChildrenStartingWith("R") ?? [])
            .Select(entry => entry.Child("data")?.Doubles ?? [])
            .ToList();

        // Block, run order, point type and ignore flags are each one entry per run, and a missing
        // entry falls back to a default run by run.
        var block = design.Child("bloc");
        var blockColumn = block?.Child("data")?.Doubles ?? [];
        var blockLevels = block?.Child("cnam")?.Strings ?? [];
        var runOrder = design.Child("runr")?.Int16s ?? [];
        var pointTypes = design.Child("ptyp")?.Int16s ?? [];
        var ignored = design.Child("igno")?.Bytes ?? [];

        // The sum of the mixture components' lower bounds.
        var claimedByLowerBounds = factors
            .Select(factor => factor.CoreFactor)
            .OfType<MixtureComponent>()
            .Sum(component => component.LowerNatural);

        var runs = new List<ImportedRun>(runCount);
        var ignoredCount = 0;

        for (var index = 0; index < runCount; index++)
        {
            var values = new object?[factors.Count];

            for (var column = 0; column < factors.Count; column++)
            {
                values[column] = index < factorColumns[column].Length
                    ? ToNatural(factors[column].CoreFactor, factorColumns[column][index], claimedByLowerBounds)
                    : null;
            }

            var responseValues = new double?[responses.Count];

            for (var column = 0; column < responses.Count; column++)
            {
                // A run past the end of its column is treated like a stored Missing value, and
                // both become null.
                var value = index < responseColumns[column].Length ? responseColumns[column][index] : Missing;
                responseValues[column] = value >= Missing || double.IsNaN(value) ? null : value;
            }

            // Block indices are stored from zero. A missing entry means block 0, which becomes
            // block number 1 below.
            var blockIndex = index < blockColumn.Length ? (int)Math.Round(blockColumn[index]) : 0;
            // A run counts as ignored only when its byte exists and is nonzero.
            var isIgnored = index < ignored.Length && ignored[index] != 0;

            if (isIgnored)
            {
                ignoredCount++;
            }

            runs.Add(new ImportedRun(
                index + 1,
                index < runOrder.Length ? runOrder[index] + 1 : index + 1,
                blockIndex + 1,
                blockIndex >= 0 && blockIndex < blockLevels.Length ? blockLevels[blockIndex] : string.Empty,
                PointTypeName(index < pointTypes.Length ? pointTypes[index] : (short)-1),
                isIgnored ? "Ignored" : "Normal",
                values,
                responseValues));
        }

        // All ignored runs are reported together in one warning that carries their count.
        if (ignoredCount > 0)
        {
            warnings.Add(CoreMessages.Localized("Import.IgnoredRows", ignoredCount));
        }

        return runs;
    }

    /// <summary>
    /// A stored factor value back to a natural level. A mixture component is scaled over the total less
    /// the sum of the lower bounds; a categorical value is the index of its level.
    /// </summary>
    private static object? ToNatural(ObtaRen.Core.Factors.Factor factor, double stored, double claimedByLowerBounds)
    {
        // A blank cell becomes null, whatever the factor type.
        if (stored >= Missing || double.IsNaN(stored))
        {
            return null;
        }

        switch (factor)
        {
            case MixtureComponent component:
                // The stored value is scaled by the room left after all lower bounds are taken,
                // and then this component's lower bound is added.
                return component.LowerNatural + stored * (component.Total - claimedByLowerBounds);

            case CategoricalFactor categorical:
            {
                // The stored value is rounded away from zero to a level index, so 1.5 selects
                // level 2, and an index outside the level list gives null.
                var level = (int)Math.Round(stored, MidpointRounding.AwayFromZero);
                return level >= 0 && level < categorical.Levels.Count ? categorical.Levels[level] : null;
            }

            default:
                // Any other factor is converted by the factor itself.
                return factor.ToNatural(stored);
        }
    }

    /// <summary>
    /// Each F child of the block is one model term, and each of its T children is one monomial,
    /// given by a coefficient and a power per factor.
    /// </summary>
    private static List<ImportedModelTerm> ReadTerms(Dex8Record? block, IReadOnlyList<ImportedFactor> factors)
    {
        if (block is null)
        {
            return [];
        }

        var terms = new List<ImportedModelTerm>();

        foreach (var entry in block.ChildrenStartingWith("F"))
        {
            var monomials = new List<(double Coefficient, short[] Powers)>();

            foreach (var monomial in entry.ChildrenStartingWith("T"))
            {
                // A missing coefficient reads as 1 and missing powers as an empty array.
                monomials.Add((
                    monomial.Child("coef")?.AsDouble ?? 1.0,
                    monomial.Child("degr")?.Int16s ?? []
                ));
            }

            // A term with no monomials is dropped.
            if (monomials.Count > 0)
            {
                terms.Add(new ImportedModelTerm(TermLabel(monomials, factors))
                {
                    Monomials = [.. monomials.Select(m =>
                        new ImportedMonomial(m.Coefficient,
                            [.. Enumerable.Range(0, factors.Count).Select(i =>
                                i < m.Powers.Length ? m.Powers[i] : 0)]))]
                });
            }
        }

        return terms;
    }

    /// <summary>
    /// Each response's importable analysis: its model, the terms Design-Expert fit, which may differ
    /// from the design model, and the response transform it was fitted under.
    /// </summary>
    private static List<ImportedAnalysis> ReadAnalyses(
        Dex8Record design,
        IReadOnlyList<ImportedFactor> factors,
        IReadOnlyList<ImportedResponse> responses)
    {
        // The response entries are found the same way as in ReadResponses, and each entry is
        // paired with the response at the same position.
        var entries = design.Child("DRMX")?.ChildrenStartingWith("R")
            ?? [];

        var analyses = new List<ImportedAnalysis>();

        // The loop stops at the shorter of the two lists.
        for (var index = 0; index < entries.Count && index < responses.Count; index++)
        {
            // One analysis per response; a response Design-Expert left without a model contributes none.
            var terms = ReadTerms(entries[index].Child("RMO6"), factors);

            if (terms.Count == 0)
            {
                continue;
            }

            // A missing transform record gives the name "None" and both arguments 0.
            var transform = entries[index].Child("xfrm");

            analyses.Add(new ImportedAnalysis(
                responses[index].Id,
                responses[index].Id,
                TransformName(transform?.Child("xfid")?.AsInt16 ?? 0),
                [
                    transform?.Child("arg1")?.AsDouble ?? 0,
                    transform?.Child("arg2")?.AsDouble ?? 0
                ],
                string.Empty,
                terms));
        }

        return analyses;
    }

    // ---------------------------------------------------------------------------------------------------
    // Term labelling: letters in factor-index order.
    // ---------------------------------------------------------------------------------------------------

    private static string TermLabel(
        IReadOnlyList<(double Coefficient, short[] Powers)> monomials,
        IReadOnlyList<ImportedFactor> factors)
    {
        // A single monomial is labelled by its letters alone.
        if (monomials.Count == 1)
        {
            return Monomial(monomials[0].Powers, factors);
        }

        // A recognised cubic pattern takes priority over the signed sum below.
        if (TryCubicPair(monomials, factors, out var cubic))
        {
            return cubic;
        }

        var builder = new StringBuilder();

        foreach (var (coefficient, powers) in monomials)
        {
            // Every monomial gets a sign, and a magnitude within 1e-12 of 1 is left out. For
            // example, coefficients 2.5 and -1 on A and B^2 give "+2.5A-B^2", and trimming the
            // leading plus leaves "2.5A-B^2".
            var magnitude = Math.Abs(coefficient);
            builder.Append(coefficient < 0 ? '-' : '+');

            if (Math.Abs(magnitude - 1) > 1e-12)
            {
                builder.Append(magnitude.ToString("0.###", CultureInfo.InvariantCulture));
            }

            builder.Append(Monomial(powers, factors));
        }

        return builder.ToString().TrimStart('+');
    }

    /// <summary>
    /// Recognises a term of two or three monomials whose first and last monomials differ in exactly two
    /// factors by the same degree, and labels it by those two letters, the shared letters and their
    /// difference.
    /// </summary>
    private static bool TryCubicPair(
        IReadOnlyList<(double Coefficient, short[] Powers)> monomials,
        IReadOnlyList<ImportedFactor> factors,
        out string label)
    {
        label = string.Empty;

        // Only terms of two or three monomials are considered, and for three monomials the middle
        // one is never examined.
        if (monomials.Count is < 2 or > 3)
        {
            return false;
        }

        var first = monomials[0].Powers;
        var last = monomials[^1].Powers;
        var width = Math.Max(first.Length, last.Length);

        var differing = new List<int>();
        var common = new List<int>();

        // Factors absent from both monomials are neither common nor differing.
        for (var i = 0; i < width; i++)
        {
            var a = i < first.Length ? first[i] : (short)0;
            var b = i < last.Length ? last[i] : (short)0;

            if (a == b && a > 0)
            {
                common.Add(i);
            }
            else if (a != b)
            {
                differing.Add(i);
            }
        }

        // Exactly two differing factors, each differing by the same degree, one less than the monomial count.
        if (differing.Count != 2)
        {
            return false;
        }

        // For example, first powers [2,1,1] and last powers [1,2,1] make A and B differ, with gaps
        // of 1 and 1, and leave C common.
        var exponent1 = first.Length > differing[0] ? first[differing[0]] : 0;
        var exponent2 = last.Length > differing[0] ? last[differing[0]] : 0;
        var firstGap = exponent1 - exponent2;
        var exponent2b = last.Length > differing[1] ? last[differing[1]] : 0;
        var exponent1b = first.Length > differing[1] ? first[differing[1]] : 0;
        var secondGap = exponent2b - exponent1b;

        // Both gaps must match, be 1 or 2, and equal the monomial count less one. A gap of 2
        // therefore needs three monomials.
        if (firstGap != secondGap || firstGap < 1 || firstGap > 2 || firstGap != monomials.Count - 1)
        {
            return false;
        }

        // Continuing the example, the result is "AB", then "C", then "(A-B)", which gives
        // "ABC(A-B)"; a gap of 2 would add "^2".
        var shared = Letter(differing[0], factors) + Letter(differing[1], factors);
        var commonSuffix = string.Concat(common.Select(i => Letter(i, factors)));
        var squared = firstGap == 1 ? string.Empty : "^" + firstGap.ToString(CultureInfo.InvariantCulture);

        label = $"{shared}{commonSuffix}({Letter(differing[0], factors)}-{Letter(differing[1], factors)}){squared}";
        return true;
    }

    private static string Monomial(IReadOnlyList<short> powers, IReadOnlyList<ImportedFactor> factors)
    {
        var builder = new StringBuilder();

        for (var index = 0; index < powers.Count; index++)
        {
            // Zero or negative powers leave their factor out, so [0,2,1] becomes "B^2C" and all
            // zeros give "Intercept".
            if (powers[index] <= 0)
            {
                continue;
            }

            builder.Append(Letter(index, factors));

            if (powers[index] > 1)
            {
                builder.Append('^').Append(powers[index].ToString(CultureInfo.InvariantCulture));
            }
        }

        return builder.Length == 0 ? "Intercept" : builder.ToString();
    }

    /// <summary>
    /// Factors 0 to 25 are A to Z. Beyond that the letters repeat with a number added, so index 26
    /// is "A1" and index 27 is "B1".
    /// </summary>
    private static string Letter(int index, IReadOnlyList<ImportedFactor> factors)
        => index < 26 ? ((char)('A' + index)).ToString()
            : ((char)('A' + index % 26) + (index / 26).ToString(CultureInfo.InvariantCulture));

    /// <summary>
    /// An unlisted code is kept visible in the name, so code 4 becomes "StudyType4".
    /// </summary>
    private static string StudyTypeName(short code) => code switch
    {
        1 => "Factorial",
        2 => "Mixture",
        3 => "ResponseSurface",
        5 => "Combined",
        _ => "StudyType" + code.ToString(CultureInfo.InvariantCulture)
    };

    private static string DesignTypeName(short code) => code switch
    {
        10 => "Optimal",
        11 => "SimplexLattice",
        13 => "SimplexScreen",
        18 => "NonSimplexScreen",
        _ => "DesignType" + code.ToString(CultureInfo.InvariantCulture)
    };

    private static ImportedDesignKind MapKind(short studyType, short designType, List<string> unsupported)
    {
        // A study type of 5 decides the kind whatever the design type is.
        if (studyType == 5)
        {
            unsupported.Add(CoreMessages.Localized("Import.CombinedRawOnly"));
            return ImportedDesignKind.Combined;
        }

        return designType switch
        {
            10 => ImportedDesignKind.Optimal,
            11 => ImportedDesignKind.SimplexLattice,
            13 or 18 => ImportedDesignKind.MixtureScreening,
            _ => Unknown(unsupported, designType, studyType)
        };

        // Any unlisted design type records a note that names both codes and yields Unknown.
        static ImportedDesignKind Unknown(List<string> unsupported, short designType, short studyType)
        {
            unsupported.Add(CoreMessages.Localized("Import.UnknownDesignType",
                DesignTypeName(designType), StudyTypeName(studyType)));
            return ImportedDesignKind.Unknown;
        }
    }

    /// <summary>
    /// Negative codes, including the -1 ReadRuns uses for a missing entry, give an empty name.
    /// </summary>
    private static string PointTypeName(short code) => code switch
    {
        < 0 => string.Empty,
        0 => "Vertex",
        1 => "CenterEdge",
        5 => "AxialCB",
        7 => "Center",
        _ => "PointType" + code.ToString(CultureInfo.InvariantCulture)
    };

    /// <summary>
    /// Only code 0 has a name; any other code is kept as "Transform" plus the number.
    /// </summary>
    private static string TransformName(short code) => code == 0 ? "None" : "Transform" + code.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// These values are the stored type codes, cast directly from the file.
    /// </summary>
    private enum ColumnKind
    {
        Categorical = 0,
        Numeric = 1,
        Mixture = 2
    }
}
