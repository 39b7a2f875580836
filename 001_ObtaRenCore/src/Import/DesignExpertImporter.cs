using System.Globalization;
using System.Xml;
using System.Xml.Linq;
using ObtaRen.Core.Design;
using ObtaRen.Core.Factors;
using ObtaRen.Core.Generators;
using ObtaRen.Core.Localization;
using ObtaRen.Core.Responses;

namespace ObtaRen.Core.Import;

/// <summary>
/// Reads a Design-Expert study: the XML document (<c>.dxpx</c>, root <c>DEXXMLDoc</c>) here, the binary
/// record file (<c>.dxp</c>/<c>.dx8</c>, tag <c>DEX8</c>) through <see cref="DesignExpertBinaryImporter"/>.
/// </summary>
public static class DesignExpertImporter
{
    /// <summary>Imports the file; a binary file is recognised by its DEX8 tag, anything else but .dxp is read as XML.</summary>
    /// <exception cref="DesignExpertImportException">The file is not a readable Design-Expert study.</exception>
    public static DesignExpertImportResult Import(string path)
    {
        // A blank path fails here, before any file access.
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        string file = Path.GetFileName(path);

        // The tag is checked before the extension, so a binary study is read whatever its
        // extension is.
        if (DesignExpertBinaryImporter.IsBinaryFile(path))
            return DesignExpertBinaryImporter.Import(path);
        // Only .dxpx reaches the XML reader, and any other file without the tag is rejected.
        if (!Path.GetExtension(path).Equals(".dxpx", StringComparison.OrdinalIgnoreCase))
            throw DesignExpertImportException.FromKey("Import.NotReadable", file, "DEX8");

        XDocument document;
        try
        {
            // The DOCTYPE names a DTD that is not shipped, so it is skipped rather than resolved.
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
            using var reader = XmlReader.Create(path, settings);
            document = XDocument.Load(reader);
        }
        catch (Exception exception) when (exception is XmlException or IOException)
        {
            // Only XML and IO errors are wrapped. Others, such as UnauthorizedAccessException,
            // propagate unchanged.
            throw DesignExpertImportException.FromKey("Import.NotReadable", exception, file, exception.Message);
        }

        // The file name without extension names the study when the document has no name attribute.
        return Parse(document, Path.GetFileNameWithoutExtension(path));
    }

    /// <summary>True for a Design-Expert row status that takes a run out of the fit.</summary>
    public static bool IsIgnoredRowStatus(string? rowStatus) =>
        string.Equals(rowStatus?.Trim(), "Ignored", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Codes the runs through the factors' own codes. Returns null (with a warning) when a value is
    /// missing or cannot be coded, and null when mixture components and process factors are mixed.
    /// </summary>
    public static DesignMatrix? TryBuildMatrix(
        IReadOnlyList<ImportedFactor> factors,
        IReadOnlyList<ImportedRun> runs,
        List<string> warnings)
    {
        ArgumentNullException.ThrowIfNull(factors);
        ArgumentNullException.ThrowIfNull(runs);
        ArgumentNullException.ThrowIfNull(warnings);
        // An empty factor or run list gives no matrix and adds no warning.
        if (factors.Count == 0 || runs.Count == 0)
            return null;
        // A combined design is imported raw only; the import has already said so.
        if (factors.Any(f => f.CoreFactor is MixtureComponent) && factors.Any(f => f.CoreFactor is not MixtureComponent))
            return null;

        var coded = new double[runs.Count, factors.Count];
        var kinds = new List<RunKind>(runs.Count);
        for (int r = 0; r < runs.Count; r++)
        {
            var row = new double[factors.Count];
            for (int f = 0; f < factors.Count; f++)
            {
                // A run with fewer values than factors counts as missing the value, not as an
                // index error.
                object? value = f < runs[r].FactorValues.Count ? runs[r].FactorValues[f] : null;
                if (value is null)
                {
                    warnings.Add(CoreMessages.Localized("Import.MatrixNotCoded",
                        CoreMessages.Localized("Import.MissingFactorValue", runs[r].StdOrder, factors[f].Name)));
                    // One uncodeable cell discards the whole matrix, while the runs themselves are
                    // still returned.
                    return null;
                }
                try
                {
                    row[f] = factors[f].CoreFactor.ToCoded(value);
                }
                catch (Exception exception) when (exception is ArgumentException or FormatException or InvalidCastException)
                {
                    warnings.Add(CoreMessages.Localized("Import.MatrixNotCoded", exception.Message));
                    return null;
                }
                // The row is also kept on its own so KindOf can classify the run from its coded
                // values.
                coded[r, f] = row[f];
            }
            kinds.Add(KindOf(runs[r].PointType, row));
        }

        return new DesignMatrix(factors.Select(f => f.CoreFactor).ToList(), coded, kinds);
    }

    /// <summary>
    /// Known point types map directly. Anything else, including an empty type, is classified from
    /// the coded row.
    /// </summary>
    private static RunKind KindOf(string pointType, double[] codedRow) => pointType.Trim().ToLowerInvariant() switch
    {
        "factorial" => RunKind.Corner,
        "axial" or "axialcb" => RunKind.Axial,
        "center" or "centre" => RunKind.Center,
        "vertex" => RunKind.Vertex,
        "centeredge" or "edge" => RunKind.Edge,
        _ => DesignAssembler.Classify(codedRow),
    };

    private static DesignExpertImportResult Parse(XDocument document, string name)
    {
        var root = document.Root;
        // Only the local name is compared, so a namespace on the root does not matter.
        if (root is null || root.Name.LocalName != "DEXXMLDoc")
            throw DesignExpertImportException.FromKey("Import.NoRootElement", name);

        var warnings = new List<string>();
        var unsupported = new List<string>();

        var info = root.Element("designInfo")
            ?? throw DesignExpertImportException.FromKey("Import.DesignInfoMissing", name);
        string studyType = Attr(info, "studyType");
        string studySubType = Attr(info, "studySubType");
        string designType = Attr(info, "designType");
        // A split-plot study is noted as unsupported, but the import goes on.
        if (studySubType.Equals("SplitPlot", StringComparison.OrdinalIgnoreCase))
            unsupported.Add(CoreMessages.Localized("Import.SplitPlotNotSupported"));

        // Without mixTotal the total stays 1, so mixture bounds are taken as fractions already.
        double total = 1;
        if (info.Attribute("mixTotal") is { } mixTotal)
        {
            // A non-numeric, infinite or non-positive total aborts the import, since every mixture
            // bound is divided by it.
            if (!TryNumber(mixTotal.Value, out total) || total <= 0)
                throw DesignExpertImportException.FromKey("Import.MixTotalInvalid", mixTotal.Value);
        }

        var factors = ReadFactors(root, total, warnings, unsupported);
        if (factors.Count == 0)
            throw DesignExpertImportException.FromKey("Import.NoFactors");
        // Any total other than 1 rescales the mixture bounds, so a warning says so.
        if (factors.Any(f => f.CoreFactor is MixtureComponent) && total != 1)
            warnings.Add(CoreMessages.Localized("Import.MixTotalNormalized", total.ToString(CultureInfo.InvariantCulture)));
        if (root.Element("constraintInfo")?.HasElements == true)
            unsupported.Add(CoreMessages.Localized("Import.ConstraintsNotImported"));

        var responses = ReadResponses(root, warnings);
        var runs = ReadRuns(root, factors, responses, warnings);
        // Empty term labels are dropped. Each kept term becomes one monomial with coefficient 1.
        var model = (root.Element("designModel")?.Elements("designTerm") ?? [])
            .Select(term => Attr(term, "term"))
            .Where(term => term.Length > 0)
            .Select(term => new ImportedModelTerm(term) { Monomials = [Monomial(term, factors)] })
            .ToList();

        // This runs after ReadFactors because ReadFactors may already have added the combined
        // message that MapKind checks for.
        var kind = MapKind(studyType, designType, factors, unsupported);
        var design = new ImportedDesign
        {
            Name = Attr(root, "name") is { Length: > 0 } docName ? Path.GetFileNameWithoutExtension(docName) : name,
            CreatorVersion = Attr(root, "creator"),
            StudyType = studyType,
            StudySubType = studySubType,
            DesignTypeRaw = designType,
            Kind = kind,
            Notes = info.Element("designNotes")?.Value.Trim() ?? string.Empty,
            Factors = factors,
            Responses = responses,
            Runs = runs,
            DesignModelTerms = [.. model.Select(term => term.Term)],
            DesignModel = model,
            Matrix = TryBuildMatrix(factors, runs, warnings),
        };
        return new DesignExpertImportResult(design, warnings, unsupported);
    }

    private static List<ImportedFactor> ReadFactors(XElement root, double total, List<string> warnings, List<string> unsupported)
    {
        var info = root.Element("factorInfo")
            ?? throw DesignExpertImportException.FromKey("Import.FactorInfoMissing");
        var factors = new List<ImportedFactor>();
        foreach (var element in info.Elements("factor"))
        {
            // A nameless factor is named by its position, e.g. the third becomes X3.
            string factorName = Attr(element, "name") is { Length: > 0 } n ? n : $"X{factors.Count + 1}";
            string type = Attr(element, "type");
            string? changes = element.Attribute("changes")?.Value;
            Factor core;
            switch (type.ToLowerInvariant())
            {
                case "numeric":
                case "mixture":
                {
                    // The range is read from a child named after the type, or else from the factor
                    // element itself.
                    var range = element.Element(type.ToLowerInvariant()) ?? element;
                    string lowText = Attr(range, "low"), highText = Attr(range, "high");
                    // Both bounds must be finite with low strictly below high, so an equal pair is
                    // rejected.
                    if (!TryNumber(lowText, out double low) || !TryNumber(highText, out double high) || high <= low)
                        throw DesignExpertImportException.FromKey("Import.FactorInvalidRange", factorName, lowText, highText);
                    // Mixture bounds are divided by the total and clamped to [0, 1]. With total
                    // 100, 20..60 becomes 0.2..0.6 and a high of 120 becomes 1.
                    core = type.Equals("mixture", StringComparison.OrdinalIgnoreCase)
                        ? new MixtureComponent(factorName, Math.Clamp(low / total, 0, 1), Math.Clamp(high / total, 0, 1), total)
                        : new ContinuousFactor(factorName, low, high);
                    break;
                }
                case "categorical":
                case "categoric":
                {
                    // A level's name attribute takes precedence over its text.
                    var levels = element.Descendants("level")
                        .Select(level => level.Attribute("name")?.Value ?? level.Value)
                        .ToList();
                    if (levels.Count < 2)
                        throw DesignExpertImportException.FromKey("Import.FactorTooFewLevels", factorName);
                    if (levels.Any(string.IsNullOrWhiteSpace))
                        throw DesignExpertImportException.FromKey("Import.FactorEmptyLevel", factorName);
                    if (levels.Distinct(StringComparer.Ordinal).Count() != levels.Count)
                        throw DesignExpertImportException.FromKey("Import.FactorDuplicateLevels", factorName);
                    // Imported categorical factors always use effect coding.
                    core = new CategoricalFactor(factorName, levels, CategoricalCoding.Effect);
                    break;
                }
                // An unknown type still yields one factor, so factor positions keep matching the
                // factor elements that run values are indexed by.
                default:
                    warnings.Add(CoreMessages.Localized("Import.FactorUnknownType", factorName, type));
                    core = new ContinuousFactor(factorName, -1, 1);
                    break;
            }
            factors.Add(new ImportedFactor(factorName, Attr(element, "unit"), type, changes, core));
        }

        // Any stated changeability other than Easy counts as hard, and a missing attribute counts
        // as easy.
        var hard = factors.Where(f => f.Changes is { } c && !c.Equals("Easy", StringComparison.OrdinalIgnoreCase))
            .Select(f => f.Name).ToList();
        if (hard.Count > 0)
            unsupported.Add(CoreMessages.Localized("Import.HardToChangeFactors", string.Join(", ", hard)));
        if (factors.Any(f => f.CoreFactor is MixtureComponent) && factors.Any(f => f.CoreFactor is not MixtureComponent))
            unsupported.Add(CoreMessages.Localized("Import.CombinedRawOnly"));
        return factors;
    }

    private static List<ImportedResponse> ReadResponses(XElement root, List<string> warnings)
    {
        // Only response criteria are kept, the first one per id.
        var criteria = (root.Element("optimization")?.Elements("criteria") ?? [])
            .Where(c => Attr(c, "modType").Equals("Response", StringComparison.OrdinalIgnoreCase))
            .GroupBy(c => Attr(c, "id"))
            .ToDictionary(g => g.Key, g => g.First());

        var responses = new List<ImportedResponse>();
        foreach (var element in root.Element("responseInfo")?.Elements("response") ?? [])
        {
            string id = Attr(element, "id");
            string responseName = Attr(element, "name") is { Length: > 0 } n ? n : $"Y{responses.Count + 1}";
            // A response without a criterion gets NaN limits, no target and the Maximize goal.
            criteria.TryGetValue(id, out var criterion);
            double low = TryNumber(Attr(criterion, "limitLow"), out var l) ? l : double.NaN;
            double high = TryNumber(Attr(criterion, "limitHigh"), out var h) ? h : double.NaN;
            double? target = TryNumber(Attr(criterion, "target"), out var t) ? t : null;

            string goalText = Attr(criterion, "goal").ToLowerInvariant();
            Goal goal = goalText switch
            {
                "minimum" or "minimize" => Goal.Minimize,
                "target" or "inrange" => Goal.Target,
                _ => Goal.Maximize,
            };
            // InRange becomes a Target at the midpoint, e.g. limits 10 and 20 give 15. A missing
            // limit makes the target NaN.
            if (goalText == "inrange")
            {
                warnings.Add(CoreMessages.Localized("Import.InRangeGoal", responseName));
                target = (low + high) / 2;
            }

            var response = new Response(responseName, goal) { LowerBound = low, UpperBound = high, TargetValue = target };
            responses.Add(new ImportedResponse(responseName, Attr(element, "unit"), id.Length > 0 ? id : null, response));
        }
        return responses;
    }

    private static List<ImportedRun> ReadRuns(
        XElement root, IReadOnlyList<ImportedFactor> factors, IReadOnlyList<ImportedResponse> responses, List<string> warnings)
    {
        var factorIndex = new Dictionary<string, int>(StringComparer.Ordinal);
        // ReadFactors has already thrown when factorInfo is missing, so the element is present
        // here.
        var factorElements = root.Element("factorInfo")!.Elements("factor").ToList();
        for (int i = 0; i < factorElements.Count; i++)
            factorIndex[Attr(factorElements[i], "id") is { Length: > 0 } id ? id : ((char)('A' + i)).ToString()] = i;
        var responseIndex = new Dictionary<string, int>(StringComparer.Ordinal);
        for (int i = 0; i < responses.Count; i++)
            responseIndex[responses[i].Id] = i;

        var runs = new List<ImportedRun>();
        int ignored = 0, flagged = 0;
        foreach (var element in root.Elements("run"))
        {
            int position = runs.Count + 1;
            // runNo falls back to the run's 1-based position among the run elements.
            int runNo = TryInt(Attr(element, "runNo"), position);
            var values = new object?[factors.Count];
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var actual in element.Elements("facActual"))
            {
                string id = Attr(actual, "id");
                // A repeated id within one run aborts the import rather than letting the later
                // value win.
                if (!seen.Add(id))
                    throw DesignExpertImportException.FromKey("Import.DuplicateFactorValueId", runNo, id);
                // Values for ids that match no factor are skipped without a warning.
                if (!factorIndex.TryGetValue(id, out int f))
                    continue;
                string text = actual.Value.Trim();
                // Empty text, or an unparseable number for a non-categorical factor, leaves the
                // value null, and TryBuildMatrix then builds no matrix.
                values[f] = text.Length == 0 ? null
                    : factors[f].CoreFactor is CategoricalFactor ? text
                    : TryNumber(text, out double number) ? number : null;
            }

            var responseValues = new double?[responses.Count];
            // The same set is reused for response ids, and clearing it keeps them apart from the
            // factor ids.
            seen.Clear();
            foreach (var value in element.Elements("resVal"))
            {
                string id = Attr(value, "id");
                if (!seen.Add(id))
                    throw DesignExpertImportException.FromKey("Import.DuplicateResponseValueId", runNo, id);
                // Unknown ids and non-numeric values leave the response value null.
                if (responseIndex.TryGetValue(id, out int r) && TryNumber(value.Value.Trim(), out double number))
                    responseValues[r] = number;
            }

            // A missing row status counts as Normal.
            string status = Attr(element, "rowStatus") is { Length: > 0 } s ? s : "Normal";
            if (IsIgnoredRowStatus(status)) ignored++;
            else if (!status.Equals("Normal", StringComparison.OrdinalIgnoreCase)) flagged++;

            // stdNo falls back to the position. blockNo is read 0-based and stored 1-based, so a
            // missing one gives block 1.
            runs.Add(new ImportedRun(
                TryInt(Attr(element, "stdNo"), position),
                runNo,
                TryInt(Attr(element, "blockNo"), 0) + 1,
                Attr(element, "blockName"),
                Attr(element, "pointName"),
                status,
                values,
                responseValues));
        }

        if (ignored > 0) warnings.Add(CoreMessages.Localized("Import.IgnoredRows", ignored));
        if (flagged > 0) warnings.Add(CoreMessages.Localized("Import.FlaggedRows", flagged));
        return runs;
    }

    private static ImportedDesignKind MapKind(string studyType, string designType, IReadOnlyList<ImportedFactor> factors, List<string> unsupported)
    {
        if (studyType.Equals("Combined", StringComparison.OrdinalIgnoreCase))
        {
            // ReadFactors may already have added this message for mixed factors, and the check
            // keeps it from being listed twice.
            if (!unsupported.Contains(CoreMessages.Localized("Import.CombinedRawOnly")))
                unsupported.Add(CoreMessages.Localized("Import.CombinedRawOnly"));
            return ImportedDesignKind.Combined;
        }

        // Spaces and hyphens are removed and case is folded, so "Box-Behnken" and "box behnken"
        // both match.
        switch (designType.Replace(" ", string.Empty).Replace("-", string.Empty).ToLowerInvariant())
        {
            case "ccd": case "centralcomposite": return ImportedDesignKind.CentralComposite;
            case "bbd": case "boxbehnken": return ImportedDesignKind.BoxBehnken;
            case "factorial": case "fullfactorial": case "generalfactorial": return ImportedDesignKind.Factorial;
            case "fractionalfactorial": case "2levelfactorial": case "regulartwolevel": return ImportedDesignKind.TwoLevelFractionalFactorial;
            case "optimal": case "doptimal": case "ioptimal": return ImportedDesignKind.Optimal;
            case "simplex": return ImportedDesignKind.Simplex;
            case "simplexlattice": return ImportedDesignKind.SimplexLattice;
            case "simplexcentroid": return ImportedDesignKind.SimplexCentroid;
            case "simplexscreen": case "nonsimplexscreen": case "screening": return ImportedDesignKind.MixtureScreening;
            // An unknown type is listed as unsupported but does not stop the import.
            default:
                unsupported.Add(CoreMessages.Localized("Import.UnknownDesignType", designType, studyType));
                return ImportedDesignKind.Unknown;
        }
    }

    // A term label such as "AB" or "A^2" in factor letters (A = first factor); "Intercept" has no powers.
    private static ImportedMonomial Monomial(string term, IReadOnlyList<ImportedFactor> factors)
    {
        var powers = new int[factors.Count];
        if (term.Equals("Intercept", StringComparison.OrdinalIgnoreCase))
            return new ImportedMonomial(1, powers);
        int i = 0;
        while (i < term.Length)
        {
            // Each letter is a factor index from A, e.g. "A^2B" gives powers 2 and 1. Characters
            // outside the factor range are skipped.
            int index = char.ToUpperInvariant(term[i]) - 'A';
            i++;
            int power = 1;
            if (i < term.Length && term[i] == '^')
            {
                int start = ++i;
                while (i < term.Length && char.IsDigit(term[i])) i++;
                power = int.Parse(term[start..i], CultureInfo.InvariantCulture);
            }
            if (index >= 0 && index < powers.Length)
                powers[index] += power;
        }
        return new ImportedMonomial(1, powers);
    }

    /// <summary>
    /// A null element or missing attribute reads as empty, and values are trimmed.
    /// </summary>
    private static string Attr(XElement? element, string name) => element?.Attribute(name)?.Value.Trim() ?? string.Empty;

    /// <summary>
    /// Parsing uses the invariant culture and no thousands separator, so "1,5" fails. NaN and
    /// infinities are rejected.
    /// </summary>
    private static bool TryNumber(string text, out double value) =>
        double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) && double.IsFinite(value);

    private static int TryInt(string text, int fallback) =>
        int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) ? value : fallback;
}
