/*
 * Builds the list of qualification checks for design generation. Each entry pairs an ID, a
 * description, a reference text and a tolerance text with a Verify lambda. That lambda creates
 * fresh generators and factors, produces small designs, and asserts run counts, run kinds,
 * coordinates and derived properties through OqAssert. The factor factories at the top and the
 * helpers at the bottom (Named4Lhc, AssertMixtureRows, PointKey) are the only shared code, and
 * none of them keeps state. Each check is therefore independent of the others. The lambdas are
 * created when the array is initialised, and nothing in this class invokes them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ObtaRen.Core.Constraints;
using ObtaRen.Core.Design;
using ObtaRen.Core.Factors;
using ObtaRen.Core.Generators;
using ObtaRen.Core.Localization;

namespace ObtaRen.Core.Validation;

/// <summary>OQ-Prüfungen der Design-Generierung (OQ-GEN-01..17).</summary>
internal static class OqChecksGenerators
{
    // ---- Faktorfabriken ------------------------------------------------------
    internal static List<Factor> Continuous(int k, double min = -1, double max = 1)
        => Enumerable.Range(0, k).Select(i => (Factor)new ContinuousFactor(((char)('A' + i)).ToString(), min, max)).ToList();

    /// <summary>
    /// Builds one continuous factor on -1..1 for each given name, in the given order. Generator
    /// strings such as "D=ABC" refer to factors by these names, and column c of the resulting
    /// design belongs to the c-th name. Continuous, just above, names its factors by offsetting
    /// from 'A', so it yields A, B, C… for up to 26 factors.
    /// </summary>
    internal static List<Factor> Named(params string[] names)
        => names.Select(n => (Factor)new ContinuousFactor(n, -1, 1)).ToList();

    /// <summary>
    /// Builds q mixture components named X1..Xq, each with the given lower bound and an upper bound
    /// of 1. The fourth constructor argument is passed through as 1. With q=3 and lower=0.1,
    /// OQ-GEN-13 expects every coded coordinate to be at least 0.1.
    /// </summary>
    internal static List<Factor> Components(int q, double lower = 0)
        => Enumerable.Range(0, q)
            .Select(i => (Factor)new MixtureComponent("X" + (i + 1), lower, 1, 1)).ToList();

    /// <summary>
    /// Entries appear in ID order 01..17. Each Verify takes no arguments and builds everything it
    /// checks, so entries can be run singly or in any sequence.
    /// </summary>
    internal static IReadOnlyList<OqCheck> Checks { get; } = new[]
    {
        new OqCheck { Id = "OQ-GEN-01", Name = "Vollfaktoriell: 2^k-Läufe, Ecken-Geometrie, Zentrum, Natural-Mapping",
            Category = "Design-Generierung", Reference = "Montgomery, DAOX 10th ed., ch. 6", Tolerance = "exakt (Struktur), |Δ| < 1e-12 (Koordinaten)",
            CodeRefs = new[] { "Generators/FullFactorialGenerator.cs" },
            Verify = () =>
            {
                // Each tuple pairs k with its expected 2^k run count, for example k=5 with 32.
                // Without options no center points are added, so every run must be marked Corner.
                foreach (var (k, runs) in new[] { (2, 4), (3, 8), (4, 16), (5, 32) })
                {
                    // Null options and a null constraint set select the generator's defaults.
                    var r = new FullFactorialGenerator().Generate(Continuous(k), null, null);
                    OqAssert.Equal(r.Design.RunCount, runs, $"2^{k}-Läufe");
                    OqAssert.True(r.Design.RunKinds.All(x => x == RunKind.Corner), $"k={k}: alle Läufe sind Eckpunkte");
                }
                // The 2² design is read into a set, so the check ignores run order. If two rows
                // were identical, the set would hold fewer than four points and SetEquals would
                // fail.
                var d = new FullFactorialGenerator().Generate(Continuous(2), null, null).Design;
                var corners = new HashSet<(double, double)>();
                for (int i = 0; i < 4; i++) corners.Add((d.Coded[i, 0], d.Coded[i, 1]));
                OqAssert.True(corners.SetEquals(new[] {
                    (-1.0, -1.0), (-1.0, 1.0), (1.0, -1.0), (1.0, 1.0) }), "2²-Ecken sind genau die ±1-Kombinationen");

                // Three levels per factor give a 3×3 grid of 9 runs. Only the point (0,0) has
                // every coordinate at the center, so exactly one run is expected to be marked
                // Center.
                var r3 = new FullFactorialGenerator().Generate(Continuous(2), new FullFactorialOptions { ContinuousLevels = 3 }, null);
                OqAssert.Equal(r3.Design.RunCount, 9, "3-Level, 2 Faktoren: Läufe");
                OqAssert.Equal(r3.Design.RunKinds.Count(x => x == RunKind.Center), 1, "3-Level: Zentrumspunkte");

                // Three center points are appended to the four corners, giving 4+3=7 runs, and
                // exactly those three are expected to be marked Center.
                var cp = new FullFactorialGenerator().Generate(Continuous(2), new FullFactorialOptions { CenterPoints = 3 }, null);
                OqAssert.Equal(cp.Design.RunCount, 7, "2² + 3 Zentrumspunkte: Läufe");
                OqAssert.Equal(cp.Design.RunKinds.Count(x => x == RunKind.Center), 3, "angehängte Zentrumspunkte");

                // A single factor with natural range 20..80 gives two runs. The natural values
                // must be exactly {20, 80}, meaning coded -1 maps to 20 and +1 maps to 80.
                var map = new FullFactorialGenerator().Generate(
                    new List<Factor> { new ContinuousFactor("Temp", 20, 80) }, null, null);
                var nat = new HashSet<double>();
                for (int i = 0; i < map.Design.RunCount; i++) nat.Add(map.Design.Natural[i, 0]);
                OqAssert.True(nat.SetEquals(new[] { 20.0, 80.0 }), "Natural-Mapping −1/+1 → 20/80");
            } },

        new OqCheck { Id = "OQ-GEN-02", Name = "Vollfaktoriell: Nebenbedingung verwirft unzulässige Ecke mit Warnung",
            Category = "Design-Generierung", Reference = "Montgomery, DAOX 10th ed., ch. 6 (beschränkte Versuchsräume)",
            Tolerance = "exakt (Struktur)", CodeRefs = new[] { "Generators/FullFactorialGenerator.cs", "Constraints/Constraints.cs" },
            Verify = () =>
            {
                // A+B in coded units takes the values -2, 0, 0 and 2 at the four corners. Only
                // (+1,+1) exceeds the bound 1.5, and the check expects that single corner to be
                // dropped, leaving 3 runs plus a warning.
                var set = new ConstraintSet(new IConstraint[] {
                    new LinearConstraint(new Dictionary<string, double>
                    {
                        ["A"] = 1, ["B"] = 1 }, 1.5, UnitSpace.Coded) });
                var r = new FullFactorialGenerator().Generate(Continuous(2), null, set);
                OqAssert.Equal(r.Design.RunCount, 3, "Läufe nach Verwerfen der Ecke (+1,+1)");
                OqAssert.True(r.Warnings.Count > 0, "Warnung über verworfene Läufe vorhanden");
            } },

        new OqCheck { Id = "OQ-GEN-03", Name = "Fraktioniert 2^(4−1), D=ABC: Resolution IV und Alias-Ketten",
            Category = "Design-Generierung", Reference = "Montgomery, DAOX 10th ed., ch. 8 (Defining Relation, Alias-Struktur)",
            Tolerance = "exakt (Struktur), |Δ| < 1e-12 (Spalten)", CodeRefs = new[] { "Generators/FractionalFactorialGenerator.cs", "Generators/AliasStructure.cs" },
            Verify = () =>
            {
                // The generator string "D=ABC" defines column D as the product of A, B and C,
                // which gives a half fraction of 8 runs.
                var r = new FractionalFactorialGenerator().Generate(Named("A", "B", "C", "D"), new[] { "D=ABC" }, null, null);
                var d = r.Design;
                OqAssert.Equal(d.RunCount, 8, "2^(4−1)-Läufe");
                OqAssert.True(r.Aliases != null, "Alias-Struktur vorhanden");
                OqAssert.Equal(r.Aliases!.Resolution, 4, "Resolution");
                // Multiplying D=ABC by D gives the word I=ABCD. Its length of four is the
                // resolution asserted on the line above.
                OqAssert.True(r.Aliases.DefiningRelation.Contains("ABCD"), "Defining Relation enthält ABCD");
                // Each alias chain only has to contain the expected word. The expected words are
                // the effect multiplied by ABCD with squared letters removed: for example
                // A·ABCD=BCD and AB·ABCD=CD.
                foreach (var (word, expected) in new[] { ("A", "BCD"), ("C", "ABD"), ("AB", "CD"), ("AC", "BD") })
                    OqAssert.True(r.Aliases.Aliases.TryGetValue(word, out var ch)
                        && ch!.Contains(expected), $"Alias-Kette {word} ↔ {expected}");
                // In every run, column D must equal the product of columns A, B and C within
                // 1e-12.
                for (int i = 0; i < d.RunCount; i++)
                    OqAssert.Close(d.Coded[i, 3], d.Coded[i, 0] * d.Coded[i, 1] * d.Coded[i, 2], 1e-12,
                        $"Lauf {i}: D = A·B·C");
            } },

        new OqCheck { Id = "OQ-GEN-04", Name = "Fraktioniert 2^(5−2): Defining Relation I=ABD=ACE=BCDE, Balance",
            Category = "Design-Generierung", Reference = "Montgomery, DAOX 10th ed., ch. 8",
            Tolerance = "exakt (Struktur), |Δ| < 1e-12 (Balance)", CodeRefs = new[] { "Generators/FractionalFactorialGenerator.cs" },
            Verify = () =>
            {
                // Two generators take away two factors, so 2^(5−2)=8 runs.
                var r = new FractionalFactorialGenerator().Generate(Named("A", "B", "C", "D", "E"),
                    new[] { "D=AB", "E=AC" }, null, null);
                OqAssert.Equal(r.Design.RunCount, 8, "2^(5−2)-Läufe");
                OqAssert.Equal(r.Aliases!.Resolution, 3, "Resolution");
                // The relation is expected to hold I, both generator words ABD and ACE, and their
                // product ABD·ACE=A²BCDE=BCDE, four words in total. The shortest word has three
                // letters, which matches resolution 3.
                OqAssert.Equal(r.Aliases.DefiningRelation.Count, 4, "Wortanzahl der Defining Relation");
                foreach (var w in new[] { "I", "ABD", "ACE", "BCDE" })
                    OqAssert.True(r.Aliases.DefiningRelation.Contains(w), $"Defining Relation enthält {w}");

                // Balance is checked on a separate 2^(4−1) design. Each ±1 column over 8 runs must
                // sum to zero, meaning four runs at +1 and four at −1.
                var d = new FractionalFactorialGenerator().Generate(Named("A", "B", "C", "D"),
                    new[] { "D=ABC" }, null, null).Design;
                for (int c = 0; c < 4; c++)
                {
                    double sum = 0;
                    for (int i = 0; i < d.RunCount; i++) sum += d.Coded[i, c];
                    OqAssert.Close(sum, 0, 1e-12, $"Spaltenbalance Spalte {c}");
                }
            } },

        new OqCheck { Id = "OQ-GEN-05", Name = "Fraktionierungs-Katalog k=3..8: Laufzahl 2^(k−p) und Resolution je Eintrag",
            Category = "Design-Generierung", Reference = "Montgomery, DAOX 10th ed., ch. 8 (Standard-Generatoren-Tabelle)",
            Tolerance = "exakt", CodeRefs = new[] { "Generators/FractionalFactorialCatalog.cs" },
            Verify = () =>
            {
                // The loop runs from k=3 up to MaxFactors inclusive and checks every catalog
                // option for each k.
                for (int k = 3; k <= FractionalFactorialCatalog.MaxFactors; k++)
                {
                    var factors = Continuous(k);
                    foreach (var option in FractionalFactorialCatalog.For(k))
                    {
                        // ToGenerators turns a catalog option into generator strings for these
                        // particular factors, and the generator then builds the design from them.
                        var gen = FractionalFactorialCatalog.ToGenerators(option, factors);
                        var r = new FractionalFactorialGenerator().Generate(factors, gen, null, null);
                        OqAssert.Equal(r.Design.RunCount, option.Runs, $"k={k} {option.FractionLabel}: Laufzahl");
                        // This line checks the catalog's own run figure against 1 << (k − p),
                        // independently of the generator. For example, k=6 with p=2 must give 1<<4
                        // = 16.
                        OqAssert.Equal(option.Runs, 1 << (k - option.AddedFactors), $"k={k}: Laufzahl = 2^(k−p)");
                        OqAssert.Equal(r.Aliases!.Resolution, option.Resolution, $"k={k} {option.FractionLabel}: Resolution");
                    }
                }
            } },

        new OqCheck { Id = "OQ-GEN-06", Name = "Plackett-Burman N=8/12/20/24: ±1-Spalten, Balance, paarweise Orthogonalität",
            Category = "Design-Generierung", Reference = "Plackett & Burman, Biometrika 33 (1946), 305–325; DAOX §8.5",
            Tolerance = "|Δ| < 1e-12", CodeRefs = new[] { "Generators/PlackettBurmanGenerator.cs" },
            Verify = () =>
            {
                // Each pair uses k = n−1 factors, the largest number that fits in n runs, so every
                // column of the design is checked.
                foreach (var (k, n) in new[] { (7, 8), (11, 12), (19, 20), (23, 24) })
                {
                    var factors = Enumerable.Range(0, k).Select(i => (Factor)new ContinuousFactor("F" + i, -1, 1)).ToList();
                    var d = new PlackettBurmanGenerator().Generate(factors, null).Design;
                    OqAssert.Equal(d.RunCount, n, $"k={k}: Laufzahl");
                    for (int c = 0; c < k; c++)
                    {
                        double sum = 0;
                        for (int i = 0; i < d.RunCount; i++)
                        {
                            // Every entry must have magnitude 1. A column sum of zero then means
                            // that exactly n/2 entries are +1.
                            OqAssert.Close(Math.Abs(d.Coded[i, c]), 1, 1e-12, $"k={k}: |Level| [{i},{c}]");
                            sum += d.Coded[i, c];
                        }
                        OqAssert.Close(sum, 0, 1e-12, $"k={k}: Balance Spalte {c}");
                    }

                    // All column pairs with a<b are checked, and each dot product over the runs
                    // must be zero.
                    for (int a = 0; a < k; a++)
                        for (int b = a + 1; b < k; b++)
                        {
                            double dot = 0;
                            for (int i = 0; i < d.RunCount; i++) dot += d.Coded[i, a] * d.Coded[i, b];
                            OqAssert.Close(dot, 0, 1e-12, $"k={k}: Orthogonalität Spalten {a}/{b}");
                        }
                }
            } },

        new OqCheck { Id = "OQ-GEN-07", Name = "CCD: α_rot = (2^k)^(1/4), Struktur 4/4/5, Axialpunkte auf α",
            Category = "Design-Generierung", Reference = "Box & Wilson, JRSS B 13 (1951), 1–45; RSM 4th ed., ch. 8",
            Tolerance = "|Δ| < 1e-10", CodeRefs = new[] { "Generators/CcdGenerator.cs" },
            Verify = () =>
            {
                // The rotatable alpha is (2^k)^(1/4). For k=2 that is 4^(1/4)=√2≈1.414, and for
                // k=3 it is 8^(1/4)≈1.682.
                OqAssert.Close(CcdGenerator.RotatableAlpha(2), Math.Sqrt(2), 1e-10, "α_rot(k=2)");
                OqAssert.Close(CcdGenerator.RotatableAlpha(3), Math.Pow(8, 0.25), 1e-10, "α_rot(k=3)");
                // With the default type and 5 center points, the design has 2²=4 corners, 2k=4
                // axial runs and 5 centers, 13 runs in total.
                var d = new CcdGenerator().Generate(Continuous(2), new CcdOptions { CenterPoints = 5 }, null).Design;
                OqAssert.Equal(d.RunCount, 13, "k=2, 5 Zentrumspunkte: Laufzahl 4+4+5");
                OqAssert.Equal(d.RunKinds.Count(k => k == RunKind.Corner), 4, "Eckpunkte");
                OqAssert.Equal(d.RunKinds.Count(k => k == RunKind.Axial), 4, "Axialpunkte");
                OqAssert.Equal(d.RunKinds.Count(k => k == RunKind.Center), 5, "Zentrumspunkte");
                var rot = new CcdGenerator().Generate(Continuous(2),
                    new CcdOptions { Type = CcdType.Rotatable, CenterPoints = 0 }, null).Design;
                double alpha = CcdGenerator.RotatableAlpha(2);
                for (int i = 0; i < rot.RunCount; i++)
                {
                    // Only axial runs are checked. Coordinates of at most 1e-9 count as zero and
                    // are skipped, and each remaining coordinate must lie at distance α from the
                    // center.
                    if (rot.RunKinds[i] != RunKind.Axial) continue;
                    for (int c = 0; c < 2; c++)
                    {
                        double v = Math.Abs(rot.Coded[i, c]);
                        if (v > 1e-9) OqAssert.Close(v, alpha, 1e-10, $"Axialpunkt Lauf {i}, Spalte {c} auf α");
                    }
                }
            } },

        new OqCheck { Id = "OQ-GEN-08", Name = "CCD-Varianten: Face-Centered in [−1,1], Inscribed-Skalierung 1/α",
            Category = "Design-Generierung", Reference = "Myers/Montgomery/Anderson-Cook, RSM 4th ed., ch. 8 (CCF/CCI)",
            Tolerance = "|Δ| < 1e-10", CodeRefs = new[] { "Generators/CcdGenerator.cs" },
            Verify = () =>
            {
                // Face-centered with k=3: every coordinate of every run must stay within [−1,1],
                // allowing a 1e-9 margin.
                var ccf = new CcdGenerator().Generate(Continuous(3),
                    new CcdOptions { Type = CcdType.FaceCentered, CenterPoints = 0 }, null).Design;
                for (int i = 0; i < ccf.RunCount; i++)
                    for (int c = 0; c < 3; c++)
                        OqAssert.True(Math.Abs(ccf.Coded[i, c]) <= 1.0 + 1e-9, $"CCF: Koordinate [{i},{c}] in [−1,1]");

                // In the inscribed variant the corners must shrink to ±1/α, which for k=2 is
                // 1/√2≈0.7071, while the axial points sit at 1. Corners are checked through column
                // 0 only. Axial runs use the larger absolute coordinate because the other
                // coordinate is zero.
                var cci = new CcdGenerator().Generate(Continuous(2),
                    new CcdOptions { Type = CcdType.Inscribed, CenterPoints = 0 }, null).Design;
                double alpha = CcdGenerator.RotatableAlpha(2);
                for (int i = 0; i < cci.RunCount; i++)
                {
                    if (cci.RunKinds[i] == RunKind.Corner)
                        OqAssert.Close(Math.Abs(cci.Coded[i, 0]), 1 / alpha, 1e-10, $"CCI: Ecke Lauf {i} auf 1/α");
                    else if (cci.RunKinds[i] == RunKind.Axial)
                        OqAssert.Close(Math.Max(Math.Abs(cci.Coded[i, 0]), Math.Abs(cci.Coded[i, 1])), 1, 1e-10,
                            $"CCI: Axialpunkt Lauf {i} auf 1");
                }
            } },

        new OqCheck { Id = "OQ-GEN-09", Name = "Box-Behnken k=3/4/5: 12/24/40 Läufe, je Lauf exakt 2 aktive Faktoren, 3 Level",
            Category = "Design-Generierung", Reference = "Box & Behnken, Technometrics 2 (1960), 455–475; NIST/Design-Expert-Laufzahlen",
            Tolerance = "exakt (Struktur), |Δ| < 1e-12 (Level)", CodeRefs = new[] { "Generators/BoxBehnkenGenerator.cs" },
            Verify = () =>
            {
                // Without center points the expected run counts are 12, 24 and 40 for k = 3, 4 and
                // 5.
                foreach (var (k, runs) in new[] { (3, 12), (4, 24), (5, 40) })
                    OqAssert.Equal(new BoxBehnkenGenerator().Generate(Continuous(k), new BoxBehnkenOptions { CenterPoints = 0 }, null)
                        .Design.RunCount, runs, $"BBD k={k}: Faktorial-Laufzahl");

                // For k=4, every run must have exactly two coordinates at ±1. Values of at most
                // 1e-9 count as inactive.
                var d = new BoxBehnkenGenerator().Generate(Continuous(4), new BoxBehnkenOptions { CenterPoints = 0 }, null).Design;
                for (int i = 0; i < d.RunCount; i++)
                {
                    int active = 0;
                    for (int c = 0; c < 4; c++)
                    {
                        double v = d.Coded[i, c];
                        if (Math.Abs(v) <= 1e-9) continue;
                        active++;
                        OqAssert.Close(Math.Abs(v), 1, 1e-12, $"Lauf {i}: Level exakt ±1");
                    }
                    OqAssert.Equal(active, 2, $"Lauf {i}: aktive Faktoren");
                }

                // Two center points add the level 0. The set of all coordinate values must be
                // exactly {−1, 0, +1}, so any value not exactly equal to one of these fails the
                // check.
                var dual = new BoxBehnkenGenerator().Generate(Continuous(3), new BoxBehnkenOptions { CenterPoints = 2 }, null).Design;
                var levels = new HashSet<double>();
                for (int i = 0; i < dual.RunCount; i++)
                    for (int c = 0; c < 3; c++) levels.Add(dual.Coded[i, c]);
                OqAssert.True(levels.SetEquals(new[] { -1.0, 0.0, 1.0 }), "Levelmenge {−1, 0, +1}");
            } },

        new OqCheck { Id = "OQ-GEN-10", Name = "DSD: Paley-Konferenzmatrix CᵀC=(n−1)I, Foldover, Zentrumslauf",
            Category = "Design-Generierung", Reference = "Jones & Nachtsheim, J. Quality Technology 43 (2011), 1–15",
            Tolerance = "exakt (Integer-Arithmetik), |Δ| < 1e-12 (Foldover)", CodeRefs = new[] { "Generators/DsdGenerator.cs" },
            Verify = () =>
            {
                // The check uses even orders from 4 to 14. The matrix holds integers, so the dot
                // products are compared exactly.
                foreach (int n in new[] { 4, 6, 8, 12, 14 })
                {
                    var c = DsdGenerator.Conference(n);
                    for (int i = 0; i < n; i++)
                        OqAssert.Equal(c[i, i], 0, $"n={n}: Nulldiagonale [{i},{i}]");
                    // The full CᵀC is checked, diagonal included. Each column has n−1 entries of
                    // ±1 and a single zero, so its self-product is n−1. Every other pair of
                    // columns must give 0.
                    for (int a = 0; a < n; a++)
                        for (int b = 0; b < n; b++)
                        {
                            int dot = 0;
                            for (int row = 0; row < n; row++) dot += c[row, a] * c[row, b];
                            OqAssert.Equal(dot, a == b ? n - 1 : 0, $"n={n}: (CᵀC)[{a},{b}]");
                        }
                }

                // Six factors give 2·6+1 = 13 runs. The check fixes the row order: rows 6–11
                // negate rows 0–5, and row 12 is all zeros.
                var d = new DsdGenerator().Generate(Continuous(6), null, null).Design;
                OqAssert.Equal(d.RunCount, 13, "DSD m=6: Laufzahl 2m+1");
                for (int i = 0; i < 6; i++)
                    for (int c = 0; c < 6; c++)
                        OqAssert.Close(d.Coded[i, c], -d.Coded[i + 6, c], 1e-12, $"Foldover Lauf {i}, Spalte {c}");
                for (int c = 0; c < 6; c++) OqAssert.Close(d.Coded[12, c], 0, 1e-12, $"Zentrumslauf Spalte {c}");
            } },

        new OqCheck { Id = "OQ-GEN-11", Name = "DSD: Haupteffekt-Spalten paarweise orthogonal",
            Category = "Design-Generierung", Reference = "Jones & Nachtsheim, J. Quality Technology 43 (2011), 1–15 (definierende DSD-Eigenschaft)",
            Tolerance = "|Δ| < 1e-9", CodeRefs = new[] { "Generators/DsdGenerator.cs" },
            Verify = () =>
            {
                // The main-effect columns of the 13-run design must have pairwise dot products of
                // zero within 1e-9.
                var d = new DsdGenerator().Generate(Continuous(6), null, null).Design;
                for (int a = 0; a < 6; a++)
                    for (int b = a + 1; b < 6; b++)
                    {
                        double dot = 0;
                        for (int i = 0; i < d.RunCount; i++) dot += d.Coded[i, a] * d.Coded[i, b];
                        OqAssert.Close(dot, 0, 1e-9, $"Haupteffekte {a}/{b} orthogonal");
                    }
            } },

        new OqCheck { Id = "OQ-GEN-12", Name = "Latin Hypercube: Latin-Eigenschaft (1 Punkt je Stratum), Seed-Determinismus",
            Category = "Design-Generierung", Reference = "McKay/Beckman/Conover, Technometrics 21 (1979), 239–245",
            Tolerance = "exakt (Straten), |Δ| < 1e-15 (Determinismus)", CodeRefs = new[] { "Generators/LatinHypercubeGenerator.cs" },
            Verify = () =>
            {
                // 25 runs with seed 7 on four factors. Each column must hit all 25 equal-width
                // strata exactly once.
                var d = new LatinHypercubeGenerator().Generate(Named4Lhc(4),
                    new LatinHypercubeOptions { Runs = 25, Seed = 7 }, null).Design;
                for (int c = 0; c < 4; c++)
                {
                    var strata = new HashSet<int>();
                    for (int i = 0; i < 25; i++)
                    {
                        // The coded value in −1..1 is mapped to 0..1 and multiplied by 25.
                        // Clamping to 24 puts a value of exactly 1 into the last stratum. For
                        // example, coded 0.0 gives 0.5, then 12.5, which is stratum 12.
                        double unit = (d.Coded[i, c] + 1) / 2;
                        strata.Add(Math.Min(24, (int)(unit * 25)));
                    }
                    OqAssert.Equal(strata.Count, 25, $"Spalte {c}: belegte Straten");
                }

                // Two independent generations with the same seed must agree to 1e-15, which
                // amounts to identical values.
                var a = new LatinHypercubeGenerator().Generate(Named4Lhc(3),
                    new LatinHypercubeOptions { Runs = 15, Seed = 42 }, null).Design;
                var b = new LatinHypercubeGenerator().Generate(Named4Lhc(3),
                    new LatinHypercubeOptions { Runs = 15, Seed = 42 }, null).Design;
                for (int i = 0; i < 15; i++)
                    for (int c = 0; c < 3; c++)
                        OqAssert.Close(a.Coded[i, c], b.Coded[i, c], 1e-15, $"Seed-Determinismus [{i},{c}]");
            } },

        new OqCheck { Id = "OQ-GEN-13", Name = "Mixture: Simplex-Lattice/Centroid — Blendanzahl, Zeilensumme 1, Untergrenzen",
            Category = "Design-Generierung", Reference = "Scheffé, JRSS B 20 (1958) und 25 (1963); Cornell, Experiments with Mixtures, chs. 2–6",
            Tolerance = "|Δ| < 1e-10 (Summe), Untergrenzen − 1e-9", CodeRefs = new[] { "Generators/MixtureGenerators.cs" },
            Verify = () =>
            {
                // A {3,2} lattice has C(3+2−1, 2) = C(4,2) = 6 blends. The three pure blends are
                // expected to be marked Corner.
                var lattice = new SimplexLatticeGenerator().Generate(Components(3), new SimplexLatticeOptions { Degree = 2 }, null).Design;
                OqAssert.Equal(lattice.RunCount, 6, "Lattice {3,2}: Blends C(4,2)");
                AssertMixtureRows(lattice, "Lattice {3,2}");
                OqAssert.Equal(lattice.RunKinds.Count(k => k == RunKind.Corner), 3, "reine Blends");

                // A {3,3} lattice gives C(5,3) = 10 blends.
                var lattice3 = new SimplexLatticeGenerator().Generate(Components(3), new SimplexLatticeOptions { Degree = 3 }, null).Design;
                OqAssert.Equal(lattice3.RunCount, 10, "Lattice {3,3}: Blends C(5,3)");
                AssertMixtureRows(lattice3, "Lattice {3,3}");

                // A simplex centroid for q=3 has 2³−1 = 7 points, and only the overall centroid is
                // expected to be marked Center.
                var centroid = new SimplexCentroidGenerator().Generate(Components(3), null, null).Design;
                OqAssert.Equal(centroid.RunCount, 7, "Centroid q=3: 2³−1 Punkte");
                AssertMixtureRows(centroid, "Centroid q=3");
                OqAssert.Equal(centroid.RunKinds.Count(k => k == RunKind.Center), 1, "Gesamt-Centroid");

                // With a lower bound of 0.1 on each component, rows must still sum to 1 and every
                // coordinate must be at least 0.1.
                var pseudo = new SimplexLatticeGenerator().Generate(Components(3, 0.1),
                    new SimplexLatticeOptions { Degree = 2 }, null).Design;
                AssertMixtureRows(pseudo, "Pseudokomponenten L=0.1");
                for (int i = 0; i < pseudo.RunCount; i++)
                    for (int c = 0; c < 3; c++)
                        OqAssert.True(pseudo.Coded[i, c] >= 0.1 - 1e-9, $"Komponente [{i},{c}] über Untergrenze 0.1");
            } },

        new OqCheck { Id = "OQ-GEN-14", Name = "Mixture-Nebenbedingungen: Parser (Koeffizienten/Operator/Schranke) und Simplex-Filterung",
            Category = "Design-Generierung", Reference = "Cornell, Experiments with Mixtures, chs. 2–6 (beschränkte Mischungsregionen)",
            Tolerance = "|Δ| < 1e-9", CodeRefs = new[] { "Constraints/LinearConstraintParser.cs", "Constraints/Constraints.cs" },
            Verify = () =>
            {
                // The order of names matches the order of comps, and the positional blend arrays
                // below follow that same order.
                string[] names = { "A", "B", "C" };
                IReadOnlyList<Factor> comps = new List<Factor>
                {
                    new MixtureComponent("A", 0, 1, 1), new MixtureComponent("B", 0, 1, 1), new MixtureComponent("C", 0, 1, 1) };
                var c1 = LinearConstraintParser.Parse("A + 2*B <= 0.8", names, UnitSpace.Coded);
                OqAssert.True(c1.Operator == ComparisonOperator.LessOrEqual, "Operator ≤ erkannt");
                OqAssert.Close(c1.Bound, 0.8, 1e-9, "Schranke");
                OqAssert.Close(c1.Coefficients["A"], 1, 1e-9, "Koeffizient A");
                OqAssert.Close(c1.Coefficients["B"], 2, 1e-9, "Koeffizient B");
                // A+2B gives 0.3+0.4 = 0.7, which is within 0.8. The swapped blend gives 0.5+0.4 =
                // 0.9, which violates the bound.
                OqAssert.True(c1.IsSatisfied(new[] { 0.3, 0.2, 0.5 }, comps), "zulässiger Blend (0.3, 0.2, 0.5)");
                OqAssert.True(!c1.IsSatisfied(new[] { 0.5, 0.2, 0.3 }, comps), "unzulässiger Blend (0.5, 0.2, 0.3)");
                // The constant on the left-hand side is folded into the bound: 0.5 − 0.1 = 0.4.
                var c2 = LinearConstraintParser.Parse("A + 0.1 <= 0.5", names, UnitSpace.Coded);
                OqAssert.Close(c2.Bound, 0.4, 1e-9, "Konstantenfaltung in die Schranke");

                var constraint = LinearConstraintParser.Parse("A + B <= 0.5", names, UnitSpace.Coded);
                var set = new ConstraintSet(new IConstraint[] { constraint });
                // A degree-4 lattice on three components has C(6,4) = 15 blends. Pure A at (1,0,0)
                // has A+B = 1, so the filtered design must be strictly smaller than the unfiltered
                // one.
                var unfiltered = new SimplexLatticeGenerator().Generate(comps, new SimplexLatticeOptions { Degree = 4 }, ConstraintSet.Empty);
                var filtered = new SimplexLatticeGenerator().Generate(comps, new SimplexLatticeOptions { Degree = 4 }, set);
                OqAssert.True(filtered.Design.RunCount < unfiltered.Design.RunCount, "Nebenbedingung filtert Blends");
                for (int i = 0; i < filtered.Design.RunCount; i++)
                {
                    var b = new[] { filtered.Design.Coded[i, 0], filtered.Design.Coded[i, 1], filtered.Design.Coded[i, 2] };
                    OqAssert.True(constraint.IsSatisfied(b, comps), $"verbleibender Blend {i} erfüllt A+B ≤ 0.5");
                }
            } },

        new OqCheck { Id = "OQ-GEN-15", Name = "Nested Designs: Hierarchie-Parsing, Einheiten-Zählung, Replikatstruktur",
            Category = "Design-Generierung", Reference = "Montgomery, DAOX 10th ed., ch. 14 (m-stufige hierarchische Designs)",
            Tolerance = "exakt", CodeRefs = new[] { "Generators/NestedDesignGenerator.cs" },
            Verify = () =>
            {
                // "n" gives the replicates and is not counted as a level, so three levels are
                // expected. Units multiply down the hierarchy: 3, then 3·4 = 12, then 12·2 = 24.
                // With 2 replicates that gives 48 runs.
                var spec = NestedDesignSpec.Parse("Site: 3 > Batch: 4 > Wafer: 2 > n: 2");
                OqAssert.Equal(spec.Levels.Count, 3, "Hierarchie-Ebenen");
                OqAssert.True(spec.IsBalanced, "balancierte Spezifikation");
                OqAssert.Equal(spec.UnitsAtLevel(0), 3L, "Einheiten Ebene 0");
                OqAssert.Equal(spec.UnitsAtLevel(1), 12L, "Einheiten Ebene 1");
                OqAssert.Equal(spec.UnitsAtLevel(2), 24L, "Einheiten Ebene 2");
                OqAssert.Equal(spec.TotalRuns, 48L, "Gesamtläufe");

                // Site 3 > Batch 4 with 2 replicates gives 24 runs with two categorical columns,
                // 12 of which are expected to be marked Replicate.
                var design = new NestedDesignGenerator().Generate(NestedDesignSpec.Parse("Site: 3 > Batch: 4 > n: 2")).Design;
                OqAssert.Equal(design.RunCount, 24, "Läufe 3×4×2");
                OqAssert.Equal(design.FactorCount, 2, "kategoriale Faktoren");
                OqAssert.Equal(design.RunKinds.Count(k => k == RunKind.Replicate), 12, "Replikat-Läufe");
                // Runs are grouped by their (Site, Batch) codes truncated to int. There must be 12
                // groups with two runs each.
                var units = Enumerable.Range(0, design.RunCount)
                    .GroupBy(r => ((int)design.Coded[r, 0], (int)design.Coded[r, 1])).ToList();
                OqAssert.Equal(units.Count, 12, "(Site, Batch)-Einheiten");
                OqAssert.True(units.All(g => g.Count() == 2), "jede Einheit exakt 2× beobachtet");

                // Batch counts of 4, 3 and 5 are given per site. For each site, in ascending code
                // order, all runs are scanned again and the distinct batch codes are counted.
                var unbalanced = new NestedDesignGenerator().Generate(NestedDesignSpec.Parse("Site: 3 > Batch: 4,3,5 > n: 2")).Design;
                var perSite = Enumerable.Range(0, unbalanced.RunCount)
                    .GroupBy(r => (int)unbalanced.Coded[r, 0])
                    .OrderBy(g => g.Key).Select(g => Enumerable.Range(0, unbalanced.RunCount)
                        .Where(r => (int)unbalanced.Coded[r, 0] == g.Key)
                        .Select(r => (int)unbalanced.Coded[r, 1]).Distinct().Count()).ToArray();
                OqAssert.True(perSite.SequenceEqual(new[] { 4, 3, 5 }), "unbalancierte Batch-Zahlen 4/3/5 je Site");
            } },

        new OqCheck { Id = "OQ-GEN-16", Name = "Extreme Vertices: Eckpunkte, Kantencentroide und Gesamt-Centroid der beschränkten Region",
            Category = "Design-Generierung", Reference = "Lawson & Willden, J. Statistical Software 72 c02 (2016), S. 5 (CONVRT-Ausgabe); McLean & Anderson, Technometrics 8 (1966), 447–454",
            Tolerance = "|Δ| < 1e-9", CodeRefs = new[] { "Generators/ConstrainedMixtureRegion.cs", "Generators/ExtremeVerticesGenerator.cs" },
            Verify = () =>
            {
                // Three components, each with its own lower and upper bounds, which together cut
                // the simplex down to a constrained region.
                IReadOnlyList<Factor> comps = new List<Factor>
                {
                    new MixtureComponent("x1", 0.143, 0.572, 1), new MixtureComponent("x2", 0.214, 0.5, 1), new MixtureComponent("x3", 0.214, 0.5, 1) };
                var region = ConstrainedMixtureRegion.Build(comps, null);
                // The components must sum to 1, so three of them span a two-dimensional region.
                OqAssert.Equal(region.Dimension, 2, "Dimension der Region");

                // Vertices are compared as rounded string keys sorted ordinally, so vertex order
                // and rounding noise below six decimals do not matter.
                var coordinates = region.Vertices.Select(PointKey).OrderBy(s => s, StringComparer.Ordinal).ToList();
                // Each expected vertex sums to 1, for example 0.286 + 0.5 + 0.214.
                var expected = new[]
                {
                    new[] { 0.286, 0.5, 0.214 }, new[] { 0.143, 0.5, 0.357 }, new[] { 0.572, 0.214, 0.214 },
                    new[] { 0.286, 0.214, 0.5 }, new[] { 0.143, 0.357, 0.5 } };
                var expectedKeys = expected.Select(PointKey).OrderBy(s => s, StringComparer.Ordinal).ToList();
                OqAssert.Equal(coordinates.Count, 5, "Eckpunkte (CONVRT: dimen 0)");
                OqAssert.True(coordinates.SequenceEqual(expectedKeys, StringComparer.Ordinal),
                    "Eckpunkt-Koordinaten gegen die publizierte Tabelle");

                // The expected design has 11 runs: 5 vertices, 5 edge centroids and the overall
                // centroid.
                var design = new ExtremeVerticesGenerator().Generate(comps, null, null).Design;
                OqAssert.Equal(design.RunCount, 11, "Läufe: 5 Ecken + 5 Kantencentroide + Gesamt-Centroid");
                OqAssert.Equal(design.RunKinds.Count(k => k == RunKind.Corner), 5, "als Ecken gekennzeichnete Läufe");
                OqAssert.Equal(design.RunKinds.Count(k => k == RunKind.Center), 1, "Gesamt-Centroid");

                var edgeCentroids = new List<string>();
                for (int r = 0; r < design.RunCount; r++)
                {
                    var row = new[] { design.Coded[r, 0], design.Coded[r, 1], design.Coded[r, 2] };
                    // Every run must sum to 1 and keep each component within its bounds, allowing
                    // a 1e-9 margin.
                    OqAssert.Close(row.Sum(), 1, 1e-9, $"Zeilensumme Lauf {r}");
                    for (int c = 0; c < comps.Count; c++)
                    {
                        var comp = (MixtureComponent)comps[c];
                        OqAssert.True(row[c] >= comp.Lower - 1e-9 && row[c] <= comp.Upper + 1e-9,
                            $"Lauf {r}, {comp.Name} innerhalb [{comp.Lower}, {comp.Upper}]");
                    }
                    if (design.RunKinds[r] == RunKind.Edge) edgeCentroids.Add(PointKey(row));
                }

                // Each expected edge centroid is the midpoint of two vertices. For example,
                // (0.572,0.214,0.214) and (0.286,0.214,0.5) average to (0.429,0.214,0.357).
                var expectedEdges = new[]
                {
                    new[] { 0.429, 0.214, 0.357 }, new[] { 0.2145, 0.2855, 0.5 }, new[] { 0.429, 0.357, 0.214 },
                    new[] { 0.2145, 0.5, 0.2855 }, new[] { 0.143, 0.4285, 0.4285 } };
                edgeCentroids.Sort(StringComparer.Ordinal);
                var expectedEdgeKeys = expectedEdges.Select(PointKey).OrderBy(s => s, StringComparer.Ordinal).ToList();
                OqAssert.True(edgeCentroids.SequenceEqual(expectedEdgeKeys, StringComparer.Ordinal),
                    "Kantencentroide gegen die publizierte Tabelle");
                // The expected overall centroid is the mean of the five vertices. For x1 this is
                // (0.286+0.143+0.572+0.286+0.143)/5 = 0.286. It is compared numerically, without
                // using PointKey.
                OqAssert.AllClose(region.OverallCentroid, new[] { 0.286, 0.357, 0.357 }, 1e-9, "Gesamt-Centroid");
            } },

        new OqCheck { Id = "OQ-GEN-17", Name = "Mixture-Obergrenzen: Simplex-Pläne verweigern eine schneidende Obergrenze, statt sie zu ignorieren",
            Category = "Design-Generierung", Reference = "Cornell, Experiments with Mixtures, ch. 3 (L-Pseudokomponenten bilden nur Untergrenzen ab)",
            Tolerance = "exakt (Struktur), Untergrenzen − 1e-9", CodeRefs = new[] { "Generators/MixtureGenerators.cs" },
            Verify = () =>
            {
                // An upper bound of 0.4 on A cuts the simplex, because pure A would be 1.
                IReadOnlyList<Factor> bounded = new List<Factor>
                {
                    new MixtureComponent("A", 0, 0.4, 1), new MixtureComponent("B", 0, 1, 1), new MixtureComponent("C", 0, 1, 1) };
                bool refused = false;
                // Only a CoreUserException counts as a refusal, and it must carry the expected
                // key. If no exception is thrown, refused stays false and the check fails. Any
                // other exception type propagates out of Verify.
                try { new SimplexLatticeGenerator().Generate(bounded, new SimplexLatticeOptions { Degree = 2 }, null); }
                catch (CoreUserException ex)
                {
                    refused = true;
                    OqAssert.Equal(ex.Key, "Generate.MixtureUpperBoundActive", "Meldungsschlüssel der Ablehnung");
                }
                OqAssert.True(refused, "wirksame Obergrenze wird abgelehnt statt ignoriert");

                // The extreme-vertices generator must accept the same region, and every run it
                // produces must keep A at or below 0.4.
                var extreme = new ExtremeVerticesGenerator().Generate(bounded, null, null).Design;
                OqAssert.True(extreme.RunCount > 0, "Extreme-Vertices-Plan über derselben Region");
                for (int r = 0; r < extreme.RunCount; r++)
                    OqAssert.True(extreme.Coded[r, 0] <= 0.4 + 1e-9, $"Lauf {r}: A hält die Obergrenze 0.4 ein");

                // Lower bounds of 0.1 on all three components cap each one at 1 − 0.2 = 0.8. The
                // upper bound of 0.95 therefore never binds, so the lattice must not be refused
                // and must still give its 6 runs.
                IReadOnlyList<Factor> lowerOnly = new List<Factor>
                {
                    new MixtureComponent("A", 0.1, 0.95, 1), new MixtureComponent("B", 0.1, 0.95, 1), new MixtureComponent("C", 0.1, 0.95, 1) };
                OqAssert.Equal(new SimplexLatticeGenerator().Generate(lowerOnly, new SimplexLatticeOptions { Degree = 2 }, null)
                    .Design.RunCount, 6, "unbeeinträchtigter Gitterplan {3,2}");
            } },
    };

    /// <summary>
    /// Builds factors F0..F(k−1) with natural range 0..1. The stratum check still works on the
    /// coded column.
    /// </summary>
    internal static List<Factor> Named4Lhc(int k)
        => Enumerable.Range(0, k).Select(i => (Factor)new ContinuousFactor("F" + i, 0, 1)).ToList();

    /// <summary>
    /// Sums every factor column of each run and requires a total of 1 within 1e-10. This helper
    /// does not check the component bounds.
    /// </summary>
    internal static void AssertMixtureRows(DesignMatrix d, string tag)
    {
        for (int i = 0; i < d.RunCount; i++)
        {
            double sum = 0;
            for (int c = 0; c < d.FactorCount; c++) sum += d.Coded[i, c];
            OqAssert.Close(sum, 1, 1e-10, $"{tag}: Zeilensumme Lauf {i}");
        }
    }

    /// <summary>Vergleichsschlüssel eines Punkts: Koordinaten auf sechs Nachkommastellen gerundet.</summary>
    internal static string PointKey(IEnumerable<double> p)
        => string.Join("|", p.Select(v => Math.Round(v, 6).ToString("0.000000", CultureInfo.InvariantCulture)));
}
