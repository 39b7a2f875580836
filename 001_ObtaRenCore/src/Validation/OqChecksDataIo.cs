/*
 * Holds a static list of qualification checks for two areas: reading and writing data
 * (Design-Expert import, CSV export, project save and load), and optimization and simulation
 * (desirability, Monte Carlo, power, signal-to-noise). Each check pairs descriptive metadata with
 * a Verify delegate. The delegate builds its input in memory or in a temporary file, calls the
 * library code, and compares the results through OqAssert with values that can be worked out by
 * hand. Checks that touch disk delete their files in a finally block. The simulation checks pass
 * fixed seeds. Two private helpers support them: FuncPredictor wraps a lambda as a predictor, and
 * NoiseFreeFit produces an exact quadratic fit.
 */
using ObtaRen.Core.Analysis;
using ObtaRen.Core.Design;
using ObtaRen.Core.Desirability;
using ObtaRen.Core.Export;
using ObtaRen.Core.Factors;
using ObtaRen.Core.Generators;
using ObtaRen.Core.Import;
using ObtaRen.Core.Models;
using ObtaRen.Core.Persistence;
using ObtaRen.Core.Responses;
using ObtaRen.Core.Simulation;

namespace ObtaRen.Core.Validation;

/// <summary>
/// OQ-Kategorien: <b>Datenaustausch und Persistenz</b> (OQ-IO-*) sowie <b>Optimierung und
/// Simulation</b> (OQ-SIM-*).
///
/// Importpfade werden an einer synthetisch erzeugten Dateistruktur im dokumentierten
/// <c>.dxpx</c>-Schema gefahren (siehe <c>docs/design-expert-import.md</c>); da es sich um
/// ein DOCTYPE-basiertes XML-Format handelt, sind alle Zahlenwerte extern prüfbar am
/// geschriebenen Dokument. Optimierung und Simulation: analytisch exakt herleitbare Fälle.
/// </summary>
internal static class OqChecksDataIo
{
    /// <summary>
    /// Design-Expert XML for a two-factor central composite design with one response (goal Maximum,
    /// limits 40 to 90) and a six-term quadratic model. It has nine runs: four factorial corners,
    /// four axial points and one center. The axial points sit at center ± √2 × half-range. For A
    /// that is 200 ± 100·√2, giving 58.58 and 341.42. For B it is 15 ± 5·√2, giving 7.93 and 22.07.
    /// This lets the importer's coding be checked against exactly ±√2.
    /// </summary>
    private const string SyntheticDxpx = """
        <!DOCTYPE DEXXMLDoc SYSTEM "DEXXMLDoc.DTD">
        <DEXXMLDoc name="oq-ccd.dxpx" creator="DX13" version="13.0.0.0">
        <designInfo studyType="ResponseSurface" studySubType="Randomized" designType="CCD" noOfRuns="9" noOfFactors="2" noOfResponses="1">
        <designNotes>ObtaRen OQ synthetic CCD</designNotes>
        </designInfo>
        <blockInfo><block code="0" name="Block 1"/></blockInfo>
        <factorInfo>
        <factor id="A" name="Temperatur" unit="C" type="Numeric"><numeric format="0.00" low="100" high="300" stdDev="0"/></factor>
        <factor id="B" name="Zeit" unit="min" type="Numeric"><numeric format="0.00" low="10" high="20" stdDev="0"/></factor>
        </factorInfo>
        <constraintInfo/>
        <responseInfo>
        <response id="1" name="Ausbeute" unit="%" type="Normal" format="General" modelBase="Polynomial"/>
        </responseInfo>
        <designModel terms="6">
        <designTerm id="0" coef="1" term="Intercept"/>
        <designTerm id="1" coef="1" term="A"/>
        <designTerm id="2" coef="1" term="B"/>
        <designTerm id="3" coef="1" term="AB"/>
        <designTerm id="4" coef="1" term="A^2"/>
        <designTerm id="5" coef="1" term="B^2"/>
        </designModel>
        <optimization>
        <criteria modType="Response" id="1" goal="Maximum" limitLow="40" limitHigh="90" target="Missing"/>
        </optimization>
        <run stdNo="1" runNo="1" blockNo="0" blockName="Block 1" pointName="Factorial" rowStatus="Normal">
        <facActual id="A">100</facActual><facActual id="B">10</facActual><resVal id="1">41.5</resVal></run>
        <run stdNo="2" runNo="2" blockNo="0" blockName="Block 1" pointName="Factorial" rowStatus="Normal">
        <facActual id="A">300</facActual><facActual id="B">10</facActual><resVal id="1">58.2</resVal></run>
        <run stdNo="3" runNo="3" blockNo="0" blockName="Block 1" pointName="Factorial" rowStatus="Normal">
        <facActual id="A">100</facActual><facActual id="B">20</facActual><resVal id="1">49.9</resVal></run>
        <run stdNo="4" runNo="4" blockNo="0" blockName="Block 1" pointName="Factorial" rowStatus="Normal">
        <facActual id="A">300</facActual><facActual id="B">20</facActual><resVal id="1">73.1</resVal></run>
        <run stdNo="5" runNo="5" blockNo="0" blockName="Block 1" pointName="Axial" rowStatus="Normal">
        <facActual id="A">58.578643762690495</facActual><facActual id="B">15</facActual><resVal id="1">38.0</resVal></run>
        <run stdNo="6" runNo="6" blockNo="0" blockName="Block 1" pointName="Axial" rowStatus="Normal">
        <facActual id="A">341.4213562373095</facActual><facActual id="B">15</facActual><resVal id="1">70.4</resVal></run>
        <run stdNo="7" runNo="7" blockNo="0" blockName="Block 1" pointName="Axial" rowStatus="Normal">
        <facActual id="A">200</facActual><facActual id="B">7.9289321881345245</facActual><resVal id="1">52.7</resVal></run>
        <run stdNo="8" runNo="8" blockNo="0" blockName="Block 1" pointName="Axial" rowStatus="Normal">
        <facActual id="A">200</facActual><facActual id="B">22.071067811865476</facActual><resVal id="1">61.3</resVal></run>
        <run stdNo="9" runNo="9" blockNo="0" blockName="Block 1" pointName="Center" rowStatus="Normal">
        <facActual id="A">200</facActual><facActual id="B">15</facActual><resVal id="1">64.0</resVal></run>
        </DEXXMLDoc>
        """;

    /// <summary>
    /// Each entry's Verify runs its assertions in order, so the first failing OqAssert call decides
    /// what is reported for that check.
    /// </summary>
    internal static IReadOnlyList<OqCheck> Checks { get; } = new OqCheck[]
    {
        new()
        {
            // Imports the embedded CCD document from disk and checks factors, response goal and
            // limits, run values, coded matrix, run classification and model terms.
            Id = "OQ-IO-01",
            Name = "Design-Expert-Import (.dxpx): CCD-Roundtrip — Faktoren, Läufe, Kodierung, Ziele",
            Category = "Datenaustausch und Persistenz",
            Reference = "Design-Expert/Stat-Ease-360-Dateischema (DEXXMLDoc); CCD-Geometrie Box & Wilson 1951",
            Tolerance = "Kodierung |Δ| < 1e-9, Werte exakt",
            CodeRefs = ["Import/DesignExpertImporter.cs"],
            Verify = () =>
            {
                // The importer takes a file path, so the XML has to be written to disk first. A
                // random file name in the temp folder keeps parallel or repeated runs from sharing
                // a file.
                var path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".dxpx");
                File.WriteAllText(path, SyntheticDxpx);
                try
                {
                    var result = DesignExpertImporter.Import(path);
                    var design = result.Design;
                    OqAssert.True(design.Kind == ImportedDesignKind.CentralComposite,
                        "Design-Familie CCD erkannt");
                    // The document uses only elements the importer maps. Any warning or
                    // unsupported-feature entry therefore counts as a failure, not as something to
                    // tolerate.
                    OqAssert.Equal(result.Warnings.Count, 0, "keine Warnungen");
                    OqAssert.Equal(result.UnsupportedFeatures.Count, 0, "keine Unsupported-Features");
                    OqAssert.Equal(design.Factors.Count, 2, "Faktoranzahl");
                    // The hard cast throws InvalidCastException if factor A was imported as any
                    // other factor type, which also fails the check.
                    var fA = (ContinuousFactor)design.Factors[0].CoreFactor;
                    OqAssert.Equal(fA.Name, "Temperatur", "Faktorname A");
                    // A tolerance of 0 demands exact equality. The low and high attributes are
                    // whole numbers, so parsing must reproduce them bit for bit.
                    OqAssert.Close(fA.Min, 100, 0, "A: Min");
                    OqAssert.Close(fA.Max, 300, 0, "A: Max");
                    OqAssert.Equal(design.Responses.Count, 1, "Response-Anzahl");
                    OqAssert.Equal(design.Responses[0].CoreResponse.Name, "Ausbeute", "Response-Name");
                    // The document's goal="Maximum" must map to Goal.Maximize, and
                    // limitLow/limitHigh must become LowerBound/UpperBound.
                    OqAssert.True(design.Responses[0].CoreResponse.Goal == Goal.Maximize,
                        "Ziel Maximize");
                    OqAssert.Close(design.Responses[0].CoreResponse.LowerBound, 40, 0, "Untergrenze");
                    OqAssert.Close(design.Responses[0].CoreResponse.UpperBound, 90, 0, "Obergrenze");
                    OqAssert.Equal(design.Runs.Count, 9, "Laufanzahl");
                    // Index 3 is stdNo 4, the (300, 20) corner. This only holds if the importer
                    // keeps runs in document order.
                    var run4 = design.Runs[3];
                    OqAssert.Equal(run4.StdOrder, 4, "StdOrder Lauf 4");
                    OqAssert.Close((double)run4.FactorValues![0]!, 300, 0, "Lauf 4: A natürlich");
                    // A missing response value becomes NaN, which can never be close to 73.1, so a
                    // null fails the check.
                    OqAssert.Close(run4.ResponseValues![0] ?? double.NaN, 73.1, 0, "Lauf 4: Responsewert");
                    OqAssert.True(design.Matrix is not null, "kodierte Matrix vorhanden");
                    var m = design.Matrix!;
                    // Coding is (x − center) / half-range. Row 3 has A = 300, so (300 − 200) / 100
                    // = +1.
                    OqAssert.Close(m.Coded![3, 0], 1, 1e-12, "Ecke (+1,+1): A");
                    // Row 4 is run 5 with A = 58.5786…, so (58.5786 − 200) / 100 = −1.41421 = −√2.
                    // The 1e-9 tolerance absorbs the rounding in the written decimal.
                    OqAssert.Close(m.Coded[4, 0], -Math.Sqrt(2), 1e-9, "Axialpunkt −α");
                    // Row 7 is run 8 with B = 22.0711…, so (22.0711 − 15) / 5 = +1.41421 = +√2.
                    OqAssert.Close(m.Coded[7, 1], Math.Sqrt(2), 1e-9, "Axialpunkt +α");
                    // Row 8 is the center run, A = 200, so (200 − 200) / 100 = 0.
                    OqAssert.Close(m.Coded[8, 0], 0, 1e-12, "Zentrum");
                    // 4 corner, 4 axial and 1 center runs add up to all 9 runs, so no run may be
                    // left unclassified or given another kind.
                    OqAssert.Equal(m.RunKinds!.Count(k => k == RunKind.Corner), 4, "Eckpunkte klassifiziert");
                    OqAssert.Equal(m.RunKinds!.Count(k => k == RunKind.Axial), 4, "Axialpunkte klassifiziert");
                    OqAssert.Equal(m.RunKinds!.Count(k => k == RunKind.Center), 1, "Zentrum klassifiziert");
                    // Six designTerm entries must arrive as six terms. The quadratic term must
                    // keep the document's spelling "A^2".
                    OqAssert.Equal(design.DesignModelTerms.Count, 6, "Design-Modell-Terme");
                    OqAssert.True(design.DesignModelTerms.Contains("A^2"), "Term A² importiert");
                }
                finally
                {
                    // The finally block removes the temp file even when an assertion above throws.
                    File.Delete(path);
                }
            },
        },
        new()
        {
            Id = "OQ-IO-02",
            Name = "Design-Expert-Import: definierte Fehlerpfade statt Absturz",
            Category = "Datenaustausch und Persistenz",
            Reference = "docs/design-expert-import.md (Unsupported-Handling, Formaterkennung .dxpx/.dxp)",
            Tolerance = "exakt (Verhalten)",
            CodeRefs = ["Import/DesignExpertImporter.cs"],
            Verify = () =>
            {
                // The .dxp extension sends the importer down the binary-format path. Three
                // arbitrary bytes cannot contain the identifier that the assertion message names.
                var dxp = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".dxp");
                File.WriteAllBytes(dxp, new byte[] { 1, 2, 3 });
                try
                {
                    bool threw = false;
                    // Only DesignExpertImportException counts as the defined failure. Any other
                    // exception type propagates out of Verify, so an uncontrolled crash fails the
                    // check and is not mistaken for a pass.
                    try { DesignExpertImporter.Import(dxp); }
                    catch (DesignExpertImportException) { threw = true; }
                    OqAssert.True(threw, ".dxp ohne DEX8-Kennung: definierte Exception");
                }
                finally { File.Delete(dxp); }
                // The second case keeps the XML extension but writes plain text, so the XML parse
                // error must also surface as DesignExpertImportException.
                var junk = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".dxpx");
                File.WriteAllText(junk, "this is not xml at all");
                try
                {
                    bool threw = false;
                    try { DesignExpertImporter.Import(junk); }
                    catch (DesignExpertImportException) { threw = true; }
                    OqAssert.True(threw, "Nicht-XML: saubere DesignExpertImportException");
                }
                finally { File.Delete(junk); }
            },
        },
        new()
        {
            Id = "OQ-IO-03",
            Name = "CSV-Export: Design-Tabelle in natürlichen Einheiten, Simulationstabelle mit exakten Zellen",
            Category = "Datenaustausch und Persistenz",
            Reference = "Datenintegritäts-Nachweis (InvariantCulture, G6); JMP-„Simulate to Table\"-Analogon",
            Tolerance = "exakt (Stringvergleich)",
            CodeRefs = ["Export/DesignCsv.cs"],
            Verify = () =>
            {
                // Temp spans 20 to 80 (center 50, half-range 30). Time spans 10 to 30 (center 20,
                // half-range 10). The simulation rows below are converted with these ranges.
                var factors = new List<Factor> { new ContinuousFactor("Temp", 20, 80), new ContinuousFactor("Time", 10, 30) };
                // Full factorial generation supplies a real design matrix, so the CSV row count
                // can be compared with its RunCount.
                var matrix = new FullFactorialGenerator().Generate(factors).Design;
                // RemoveEmptyEntries drops the empty piece after a trailing newline, so only the
                // header and the data lines are counted.
                var csv = DesignCsv.Build(matrix).Split('\n', StringSplitOptions.RemoveEmptyEntries);
                OqAssert.Equal(csv[0], "Run,Temp,Time", "Header-Zeile");
                // One header line plus one line per run. An extra blank or summary line would
                // break this count.
                OqAssert.Equal(csv.Length, 1 + matrix.RunCount, "Zeilenzahl");
                // Three draws in coded units with one response each. The draws are (−1, +1), the
                // center (0, 0), and (+1, −1).
                var sim = new SimulationTable(new[] { "Temp", "Time" }, new[] { "Yield" },
                    new[] { new[] { -1.0, 1.0 }, new[] { 0.0, 0.0 }, new[] { 1.0, -1.0 } },
                    new[] { new[] { 51.0 }, new[] { 50.0 }, new[] { 49.0 } });
                var s = DesignCsv.BuildSimulationTable(factors, sim).Split('\n', StringSplitOptions.RemoveEmptyEntries);
                OqAssert.Equal(s[0], "Draw,Temp,Time,Yield", "Simulations-Header");
                // Temp −1 gives 50 − 30 = 20 and Time +1 gives 20 + 10 = 30. Whole-number values
                // are written without a decimal part, matching the invariant G6 format named in
                // the reference.
                OqAssert.Equal(s[1], "1,20,30,51", "Draw 1: kodiert (−1,+1) → natürlich (20,30)");
                // Coded 0 maps to each factor's center, 50 and 20. The third draw is not compared.
                OqAssert.Equal(s[2], "2,50,20,50", "Draw 2: Zentrum → Mittelpunkte");
            },
        },
        new()
        {
            Id = "OQ-IO-04",
            Name = "Projekt-Persistenz: Save/Load-Roundtrip über Datei erhält alle Felder",
            Category = "Datenaustausch und Persistenz",
            Reference = "GxP-Datenintegrität (ALCOA+): verlustfreie Aufbewahrung des Projektzustands",
            Tolerance = "exakt",
            CodeRefs = ["Persistence/DoeProject.cs"],
            Verify = () =>
            {
                // The version is kept in a local so the loaded value can be compared with the
                // value that was saved.
                const int schemaVersion = 1;
                // One continuous and one categorical factor spec, one response with both limits, a
                // CCD configuration and a two-row coded matrix. Of the configuration, only
                // DesignKind and the center-point count (5) are checked after loading.
                var project = new DoeProject(
                    schemaVersion,
                    new[]
                    {
                        new FactorSpec("Temp", "Continuous", 20.0, 80.0), new FactorSpec("Cat", "Categorical", 0.0, 1.0, LevelsText: "A, B, C"),
                    },
                    new[] { new ResponseSpec("Yield", "Maximize", Lower: 40.0, Upper: 90.0) },
                    new DesignConfig("CentralComposite", "Rsm", "Quadratic", "", "Quadratic", 2, "Rotatable", 5, 2, "", 12, 0, 12, "D", 2.0),
                    new[] { new double[] { -1, 1 }, new double[] { 0, 0 } });
                // Save returns a string, and the check writes it to disk and reads it back. The
                // file step is part of the roundtrip, not just the in-memory serialization.
                var path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".doejson");
                try
                {
                    File.WriteAllText(path, DoeProjectSerializer.Save(project));
                    var back = DoeProjectSerializer.Load(File.ReadAllText(path));
                    OqAssert.Equal(back.Version, project.Version, "Schema-Version");
                    OqAssert.Equal(back.Factors.Count, 2, "Faktoranzahl");
                    OqAssert.Equal(back.Factors[0].Name, "Temp", "Faktorname");
                    OqAssert.Close(back.Factors[0].Min, 20, 0, "Faktor-Min");
                    OqAssert.Close(back.Factors[0].Max, 80, 0, "Faktor-Max");
                    // The categorical levels are stored as one text field, so "A, B, C" must come
                    // back with its separators and spaces unchanged.
                    OqAssert.Equal(back.Factors[1].LevelsText, "A, B, C", "kategoriale Level");
                    OqAssert.Equal(back.Responses[0].Goal, "Maximize", "Response-Ziel");
                    // Lower is nullable. A lost value becomes NaN and fails against 40.
                    OqAssert.Close(back.Responses[0].Lower ?? double.NaN, 40, 0, "Response-Untergrenze");
                    OqAssert.Equal(back.Config.DesignKind, "CentralComposite", "Design-Art");
                    OqAssert.Equal(back.Config.CenterPoints, 5, "Zentrumspunkte");
                    OqAssert.True(back.DesignCoded is not null, "Design-Matrix persistiert");
                    // Only the first cell is compared, so it shows that the matrix rows survive
                    // but does not check every cell.
                    OqAssert.Close(back.DesignCoded![0][0], -1, 0, "Matrix-Zelle [0,0]");
                }
                finally { File.Delete(path); }
            },
        },

        // ── Optimierung und Simulation ───────────────────────────────────────────
        new()
        {
            Id = "OQ-SIM-01",
            Name = "Derringer-Suich-Desirability: Rampen, Zieldreieck, Formexponent",
            Category = "Optimierung und Simulation",
            Reference = "Derringer & Suich, J. Quality Technology 12 (1980), 214–219; RSM §6",
            Tolerance = "|Δ| < 1e-12",
            CodeRefs = ["Desirability/DesirabilityFunctions.cs"],
            Verify = () =>
            {
                // For Maximize with L = 10 and U = 20, d = (y − L) / (U − L), clamped to [0, 1].
                // So 5 gives 0, 15 gives 0.5 and 25 gives 1.
                var max = DesirabilityFunctions.FromResponse(new Response("Y", Goal.Maximize) { LowerBound = 10, UpperBound = 20 });
                OqAssert.Close(max.Evaluate(5), 0, 1e-12, "Maximize: unter L");
                OqAssert.Close(max.Evaluate(15), 0.5, 1e-12, "Maximize: Mitte");
                OqAssert.Close(max.Evaluate(25), 1, 1e-12, "Maximize: über U");
                // Minimize mirrors the ramp: d = (U − y) / (U − L). So 5 gives 1, 15 gives 0.5 and
                // 25 gives 0.
                var min = DesirabilityFunctions.FromResponse(new Response("Y", Goal.Minimize) { LowerBound = 10, UpperBound = 20 });
                OqAssert.Close(min.Evaluate(5), 1, 1e-12, "Minimize: unter L");
                OqAssert.Close(min.Evaluate(15), 0.5, 1e-12, "Minimize: Mitte");
                OqAssert.Close(min.Evaluate(25), 0, 1e-12, "Minimize: über U");
                // Target 15 with limits 10 and 20 forms a triangle. The left side gives (12.5 −
                // 10) / (15 − 10) = 0.5, the right side gives (20 − 17.5) / (20 − 15) = 0.5, and
                // the peak at 15 gives 1.
                var target = DesirabilityFunctions.FromResponse(new Response("Y", Goal.Target) { TargetValue = 15, LowerBound = 10, UpperBound = 20 });
                OqAssert.Close(target.Evaluate(12.5), 0.5, 1e-12, "Target: linke Flanke");
                OqAssert.Close(target.Evaluate(15), 1, 1e-12, "Target: Spitze");
                OqAssert.Close(target.Evaluate(17.5), 0.5, 1e-12, "Target: rechte Flanke");
                // With WeightS = 2 the ramp value is raised to the power 2, so the midpoint 0.5
                // becomes 0.25. The expected value shows the exponent is applied to d, not to y.
                var shaped = DesirabilityFunctions.FromResponse(new Response("Y", Goal.Maximize) { LowerBound = 10, UpperBound = 20, WeightS = 2 });
                OqAssert.Close(shaped.Evaluate(15), 0.25, 1e-12, "Formexponent s=2: 0.5² = 0.25");
            },
        },
        new()
        {
            Id = "OQ-SIM-02",
            Name = "Desirability-Optimierer: Randoptimum, Kompromiss D=0.5, kategoriales Bestlevel",
            Category = "Optimierung und Simulation",
            Reference = "Derringer & Suich 1980 (gewichtetes geometrisches Mittel); RSM §6",
            Tolerance = "D-Kompromiss |Δ| < 0.005, Prognose < 0.05",
            CodeRefs = ["Desirability/DesirabilityOptimizer.cs"],
            Verify = () =>
            {
                // One continuous factor already spanning −1 to 1, so coded and natural values
                // coincide for the first two cases.
                var factors = new List<Factor> { new ContinuousFactor("A", -1, 1) };
                // Eine Response: Randoptimum.
                var one = new[] { new DesirabilityResponse(new FuncPredictor(p => 50 + 10 * p[0]), new Response("Y", Goal.Maximize) { LowerBound = 40, UpperBound = 60 }) };
                // A fixed seed makes the search reproducible, so the 0.98 and 0.05 bounds are
                // checked against one defined result.
                var res = new DesirabilityOptimizer().Optimize(one, factors, null, new DesirabilityOptions { Seed = 1 });
                OqAssert.True(res.BestCoded[0] > 0.98, "Randoptimum A → +1");
                OqAssert.Close(res.PredictedResponses["Y"], 60, 0.05, "Prognose am Optimum");
                // Maximize + Minimize gegenläufig → D=0.5 bei A≈0.
                var two = new[]
                {
                    new DesirabilityResponse(new FuncPredictor(p => 50 + 10 * p[0]), new Response("Max", Goal.Maximize) { LowerBound = 40, UpperBound = 60 }),
                    new DesirabilityResponse(new FuncPredictor(p => 50 + 10 * p[0]), new Response("Min", Goal.Minimize) { LowerBound = 40, UpperBound = 60 }),
                };
                // With the same prediction, d_max = (A + 1) / 2 and d_min = (1 − A) / 2, so D =
                // √(d_max · d_min). This peaks at A = 0, where D = √(0.5 · 0.5) = 0.5.
                var res2 = new DesirabilityOptimizer().Optimize(two, factors, null, new DesirabilityOptions { Seed = 1 });
                OqAssert.True(Math.Abs(res2.BestCoded[0]) < 0.10, "symmetrischer Kompromiss A ≈ 0");
                OqAssert.Close(res2.OverallDesirability, 0.5, 0.005, "D = √(d·(1−d)) = 0.5");
                // Kategoriales Level: Level B hat das höchste ŷ.
                double[] byLevel = { 45, 60, 50 };
                // The predictor reads the second coordinate as a level index by rounding it. The 0
                // * p[0] term keeps Temp without effect, so only the level choice can change D.
                var resp = new[] { new DesirabilityResponse(new FuncPredictor(p => byLevel[(int)Math.Round(p[1])] + 0 * p[0]), new Response("Y", Goal.Maximize) { LowerBound = 40, UpperBound = 60 }) };
                var cat = new List<Factor> { new ContinuousFactor("Temp", 20, 80), new CategoricalFactor("Cat", new[] { "A", "B", "C" }, CategoricalCoding.Effect) };
                var res3 = new DesirabilityOptimizer().Optimize(resp, cat, null, new DesirabilityOptions { Seed = 1 });
                // BestNatural holds the level name for a categorical factor, hence the cast to
                // string.
                OqAssert.Equal((string)res3.BestNatural["Cat"], "B", "bestes kategoriales Level");
                OqAssert.Close(res3.PredictedResponses["Y"], 60, 0.05, "Prognose am kategorialen Optimum");
            },
        },
        new()
        {
            Id = "OQ-SIM-03",
            Name = "Monte-Carlo-Simulator: Cpk = 1.0 im analytisch exakten Fall, Determinismus",
            Category = "Optimierung und Simulation",
            Reference = "Montgomery, SQC 8th ed., chs. 8–9 (Prozessfähigkeitsindizes); y=50+10A, σ_A=0.1 ⇒ σ_y=1",
            Tolerance = "Mittel ±0.1, SD ±0.05, Cpk ±0.1; Determinismus < 1e-12",
            CodeRefs = ["Simulation/MonteCarloSimulator.cs"],
            Verify = () =>
            {
                // Coefficients for ŷ = 50 + 10A with all other terms zero. The fit is taken from
                // noise-free data, so it reproduces these values.
                var fit = NoiseFreeFit(new[] { 50.0, 10, 0, 0, 0, 0 });
                var resp = new Response("Y", Goal.Maximize) { LowerBound = 57 };
                // A is drawn around 1 with standard deviation 0.1, and B is fixed at 0. So y has
                // mean 50 + 10·1 = 60 and standard deviation 10 · 0.1 = 1.
                var vars = new[] { new FactorVariation("A", 1, 0.1, InputDistribution.Normal), new FactorVariation("B", 0, 0, InputDistribution.Normal) };
                // Twenty thousand draws with seed 11. Index 0 selects the statistics of the only
                // response.
                var stats = MonteCarloSimulator.Run(new[] { new FittedResponse(fit, resp) }, vars, 20000, 11)[0];
                OqAssert.True(stats.Mean is >= 59.9 and <= 60.1, "Ausgangsmittel ≈ 60");
                // Draws of A centred on the coded edge +1 land above +1 half the time. A standard
                // deviation near 1 shows those draws are not cut back into the coded range.
                OqAssert.True(stats.Sd is >= 0.95 and <= 1.05, "Ausgangs-SD ≈ 1.0 (kein [−1,1]-Clamp)");
                // Only a lower limit of 57 is set, so Cpk = (mean − 57) / (3·sd) = (60 − 57) /
                // (3·1) = 1.
                OqAssert.True(stats.Cpk is >= 0.9 and <= 1.1, "Cpk = (60−57)/(3·1) ≈ 1.0");
                // Nullvariation am gekrümmten Modell: Mittel = Prognose, SD ≈ 0.
                var fit2 = NoiseFreeFit(new[] { 50.0, 8, -4, 2.5, -3, -6 });
                var none = new[] { new FactorVariation("A", 0, 0, InputDistribution.Normal), new FactorVariation("B", 0, 0, InputDistribution.Normal) };
                var s0 = MonteCarloSimulator.Run(new[] { new FittedResponse(fit2, new Response("Y", Goal.Maximize)) }, none, 1000, 7)[0];
                // With zero spread every draw sits at (0, 0), where the prediction is the fitted
                // intercept. The mean must equal Predict at that point.
                OqAssert.Close(s0.Mean, fit2.Predict(new[] { 0.0, 0.0 }), 0.0005, "Nullvariation: Mittel = Prognose");
                OqAssert.True(s0.Sd < 0.001, "Nullvariation: SD ≈ 0");
                // The response has no bounds, so there is no defect rate to compute and NaN is
                // expected rather than 0.
                OqAssert.True(double.IsNaN(s0.DefectRate), "Defektrate NaN ohne Spezifikationsgrenzen");
                // Determinismus: gleicher Seed → bit-identische Statistik.
                var varsNormal = new[] { new FactorVariation("A", 0.2, 0.3, InputDistribution.Normal), new FactorVariation("B", -0.1, 0.2, InputDistribution.Uniform) };
                var specd = new Response("Y", Goal.Maximize) { LowerBound = 40 };
                // Two independent runs with the same seed, draw count and inputs must give
                // identical mean and defect rate.
                var a = MonteCarloSimulator.Run(new[] { new FittedResponse(fit2, specd) }, varsNormal, 2000, 42)[0];
                var b = MonteCarloSimulator.Run(new[] { new FittedResponse(fit2, specd) }, varsNormal, 2000, 42)[0];
                OqAssert.Close(a.Mean, b.Mean, 1e-12, "Determinismus (Seed 42): Mittel");
                OqAssert.Close(a.DefectRate, b.DefectRate, 1e-12, "Determinismus: Defektrate");
            },
        },
        new()
        {
            Id = "OQ-SIM-04",
            Name = "Power-Simulation: starker Effekt > 0.95, Null-Effekt ≈ α, Seed-Determinismus",
            Category = "Optimierung und Simulation",
            Reference = "Montgomery, DAOX 10th ed., §6.7 (Operating-Characteristic-Kurven)",
            Tolerance = "Power(A) > 0.95, Power(B) < 0.15; Determinismus exakt",
            CodeRefs = ["Simulation/PowerSimulator.cs"],
            Verify = () =>
            {
                var factors = new List<Factor> { new ContinuousFactor("A", -1, 1), new ContinuousFactor("B", -1, 1) };
                var design = new CcdGenerator().Generate(factors, new CcdOptions { CenterPoints = 5 }).Design;
                // A two-factor quadratic has six terms, matching the six coefficients below.
                var model = ModelSpec.Standard(2, RsmModelKind.Quadratic);
                // A hat |β|=10 (stark), B ist 0.
                var terms = new[] { 50.0, 10, 0, 0, 0, 0 };
                var effect = new PolynomialModel(model, terms);
                // The 0.05 passed here is the α referred to by the expectation that the null
                // effect's power stays near α. The run uses 300 simulated experiments with seed
                // 12345.
                var power = PowerSimulator.EstimatePower(design, effect, model, 1.0, 0.05, 300, 12345);
                var pA = power.TermPowers.Single(t => t.Term == "A").Power;
                var pB = power.TermPowers.Single(t => t.Term == "B").Power;
                OqAssert.True(pA > 0.95, "Power(A) > 0.95");
                // B's true coefficient is 0, so its power is a false-rejection rate near 0.05. The
                // standard error with 300 draws is √(0.05·0.95/300) ≈ 0.013, so 0.15 leaves a wide
                // margin.
                OqAssert.True(pB < 0.15, "Power(B) ≈ α");
                // Seed-Determinismus.
                var design2 = new CcdGenerator().Generate(factors, new CcdOptions { CenterPoints = 3 }).Design;
                var e2 = new PolynomialModel(model, new[] { 50.0, 8, -4, 2, -3, -3 });
                var p1 = PowerSimulator.EstimatePower(design2, e2, model, 1.5, 0.05, 100, 7);
                var p2 = PowerSimulator.EstimatePower(design2, e2, model, 1.5, 0.05, 100, 7);
                // SequenceEqual compares the doubles exactly, so the same seed must give
                // bit-identical power for every term.
                OqAssert.True(p1.TermPowers.Select(t => t.Power).SequenceEqual(p2.TermPowers.Select(t => t.Power)),
                    "Seed-Determinismus der Power-Simulation");
            },
        },
        new()
        {
            Id = "OQ-SIM-05",
            Name = "Taguchi-S/N-Verhältnisse: Handrechnungs-Referenzen und dB-Skalengesetze",
            Category = "Optimierung und Simulation",
            Reference = "Ross, Taguchi Techniques for Quality Engineering, 2nd ed., ch. 5; Taguchi (1987)",
            Tolerance = "|Δ| < 5e-7",
            CodeRefs = ["Analysis/SignalToNoise.cs"],
            Verify = () =>
            {
                // y = (1,2,3): −10·log₁₀((1+4+9)/3) = −10·log₁₀(14/3).
                OqAssert.Close(SignalToNoise.SmallerIsBetter(new[] { 1.0, 2, 3 }), -6.6900678096, 5e-7, "smaller-the-better: −10·log₁₀(14/3)");
                // −10·log₁₀((1+1/4+1/9)/3) = −10·log₁₀(49/108).
                OqAssert.Close(SignalToNoise.LargerIsBetter(new[] { 1.0, 2, 3 }), 3.4322767546, 5e-7, "larger-the-better: −10·log₁₀(49/108)");
                // 10·log₁₀(ȳ²/s²) = 10·log₁₀(4/1).
                OqAssert.Close(SignalToNoise.NominalIsBest(new[] { 1.0, 2, 3 }), 6.0205999133, 5e-7, "nominal-the-best: 10·log₁₀(ȳ²/s²)");
                // Skalengesetze der dB-Skala: ×10 ⇒ −20 dB (smaller), +20 dB (larger); nominal skaleninvariant.
                var y = new[] { 1.5, 2.5, 3.5 };
                // Every value of y multiplied by 10.
                var ten = new[] { 15.0, 25, 35 };
                // The mean of squares grows 100-fold, and −10·log₁₀(100) = −20 dB.
                OqAssert.Close(SignalToNoise.SmallerIsBetter(ten),
                    SignalToNoise.SmallerIsBetter(y) - 20, 5e-7, "Skalengesetz: ×10 ⇒ −20 dB");
                // The mean of 1/y² shrinks 100-fold, so −10·log₁₀ rises by 20 dB.
                OqAssert.Close(SignalToNoise.LargerIsBetter(ten),
                    SignalToNoise.LargerIsBetter(y) + 20, 5e-7, "Skalengesetz: ×10 ⇒ +20 dB");
                // Scaling multiplies ȳ² and s² by the same factor 100, so their ratio and the dB
                // value stay the same.
                OqAssert.Close(SignalToNoise.NominalIsBest(ten),
                    SignalToNoise.NominalIsBest(y), 5e-7, "nominal-the-best skaleninvariant");
            },
        },
    };

    /// <summary>
    /// Adapts a plain lambda to IResponsePredictor. Each call passes the point through unchanged,
    /// so the checks can set exact predictions without fitting a model.
    /// </summary>
    private sealed class FuncPredictor : IResponsePredictor
    {
        private readonly Func<IReadOnlyList<double>, double> _f;
        public FuncPredictor(Func<IReadOnlyList<double>, double> f) => _f = f;
        public double PredictNatural(IReadOnlyList<double> codedPoint) => _f(codedPoint);
    }

    // ── Hilfen ───────────────────────────────────────────────────────────────

    /// <summary>Rauschfreies Polynom → Standard-CCD-Daten → exakter RSM-Fit.</summary>
    private static RsmModelFit NoiseFreeFit(double[] coeffs)
    {
        // Two factors on [−1, 1], so coded and natural values are equal and the coefficients read
        // directly in coded units.
        var factors = new List<Factor> { new ContinuousFactor("A", -1, 1), new ContinuousFactor("B", -1, 1) };
        // Four corner and four axial points plus five center points give thirteen runs, more than
        // enough for the six quadratic terms.
        var design = new CcdGenerator().Generate(factors, new CcdOptions { CenterPoints = 5 }).Design;
        var model = ModelSpec.Standard(2, RsmModelKind.Quadratic);
        var poly = new PolynomialModel(model, coeffs);
        // A noise standard deviation of 0.0 makes each simulated value exactly the polynomial at
        // that run.
        var sim = ResponseSimulator.Simulate(design,
            new[] { new SimulatedResponseSpec("Y", poly, 0.0) }, seed: 1);
        // Column 0 of the simulated values is the single response "Y", taken in run order to match
        // the design rows.
        var y = Enumerable.Range(0, design.RunCount).Select(r => sim.Values[r, 0]).ToArray();
        // Least squares on exact data returns the original coefficients, so the fit predicts the
        // chosen polynomial exactly.
        return RsmAnalyzer.Fit(design, y, model);
    }
}
