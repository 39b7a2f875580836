/*
 * Maps string keys to German/English message pairs and returns one half of a pair, with its
 * arguments filled in. Both public methods resolve a key through Pair, which looks it up in the
 * static Map and throws on a miss. They then pass the chosen template to Format. Localized picks
 * the half from the process-wide Language property, which every caller shares and which can be
 * reassigned at any time. English always takes the English half. Format returns a template
 * unchanged when no arguments are given; otherwise it fills the placeholders using
 * invariant-culture formatting.
 */
using System.Globalization;

namespace ObtaRen.Core.Localization;

/// <summary>
/// User-visible messages from ObtaRen.Core, kept bilingual as German/English pairs.
/// </summary>
public static class CoreMessages
{
    /// <summary>
    /// Process-wide setting that starts as German. One assignment changes the output of every later
    /// Localized call from any caller; English ignores it. Localized compares only against
    /// CoreLanguage.De, so every other value of the enum selects the English half.
    /// </summary>
    public static CoreLanguage Language { get; set; } = CoreLanguage.De;

    /// <summary>
    /// The current sentence, in <see cref="Language"/>. Unknown keys throw an <see cref="ArgumentException"/>.
    /// </summary>
    public static string Localized(string key, params object[] args)
    {
        // The lookup runs before any formatting, so an unknown key throws ArgumentException even
        // when the arguments would have been valid. Deconstruction takes both halves although only
        // one is used.
        var (de, en) = Pair(key);
        // Example: with Language set to En, Localized("Import.MissingFactorValue", 7, "Temp")
        // selects "Run {0}: missing value for factor '{1}'." and returns "Run 7: missing value for
        // factor 'Temp'." Under De, the same arguments give "Run 7: fehlender Wert für Faktor
        // 'Temp'."
        return Format(Language == CoreLanguage.De ? de : en, args);
    }

    /// <summary>The English half of the pair.</summary>
    public static string English(string key, params object[] args)
    {
        // The German half is discarded, so the result does not depend on Language. The text stays
        // English even while Localized is returning German for the same key.
        var (_, en) = Pair(key);
        // Example: English("Import.NoFactors") has no arguments, so Format returns the stored
        // template verbatim: "The file contains no factors."
        return Format(en, args);
    }

    /// <summary>
    /// Shared lookup for both public methods. It returns the stored pair with its named elements De
    /// and En, leaving the choice of half to the caller. The lookup uses Map's ordinal comparer, so
    /// the key must match in case and spelling exactly; "import.nofactors" is not found.
    /// </summary>
    private static (string De, string En) Pair(string key)
    {
        // For a key that is present but spelled differently, TryGetValue returns false and the
        // code throws ArgumentException; the message quotes the key and the parameter name is
        // "key". A null key never reaches this message, because Dictionary.TryGetValue itself
        // throws ArgumentNullException for null.
        if (!Map.TryGetValue(key, out var pair))
            throw new ArgumentException($"Unknown CoreMessages key '{key}'.", nameof(key));
        // The pair is returned as a value tuple holding both strings, so each caller deconstructs
        // it and keeps the half it needs.
        return pair;
    }

    /// <summary>
    /// With zero arguments, braces are never parsed, so Localized("Import.FactorInvalidRange")
    /// returns "Factor '{0}': invalid range low='{1}', high='{2}'." with the placeholders still in
    /// it. With arguments, string.Format throws FormatException when an index is at least the
    /// argument count, for example when that key gets only two values. Extra arguments are ignored.
    /// The invariant culture renders {1:N0} for 1234567 as "1,234,567" and a double with a point as
    /// decimal separator, in the German text too.
    /// </summary>
    private static string Format(string template, object[] args) =>
        args.Length == 0 ? template : string.Format(CultureInfo.InvariantCulture, template, args);

    /// <summary>
    /// Keys are dotted names grouped by area prefix (Import., Constraint., Augment., and so on),
    /// and the comparer makes matching exact and culture-independent. Each entry uses the indexer
    /// initializer, which calls the setter, so a repeated key silently replaces the earlier pair
    /// instead of throwing. One args array fills both halves, so the German and English templates
    /// of a pair must use the same placeholder indices. Their order in the text may differ:
    /// "Generate.MixtureUpperBoundActive" shows {3} before {2}, and values are taken by index, not
    /// by position. "Constraint.RatioDenominatorNotPositive" repeats {0}, so one argument fills
    /// both spots.
    /// </summary>
    private static readonly Dictionary<string, (string De, string En)> Map = new(StringComparer.Ordinal)
    {
        // ---- Design-Expert-Import ----
        ["Import.Derive.NeedFactor"] = ("Mindestens eine Spalte muss eine Einflussgröße sein.",
                                        "At least one column has to be a factor."),
        ["Import.Derive.NeedResponse"] = ("Mindestens eine Spalte muss eine Zielgröße sein.",
                                          "At least one column has to be a response."),
        ["Import.Derive.NoRows"] = ("Keine verwertbare Zeile: in jeder fehlt mindestens eine Faktoreinstellung.",
                                    "No usable row: every one of them is missing at least one factor setting."),
        ["Import.NotReadable"] = ("'{0}' ist keine lesbare Design-Expert-Datei (.dxpx = XML, .dxp = binär): {1}",
                                  "'{0}' is not a readable Design-Expert file (.dxpx = XML, .dxp = binary): {1}"),
        ["Import.NoRootElement"] = ("'{0}' hat kein DEXXMLDoc-Wurzelelement — keine Design-Expert-Datei.",
                                    "'{0}' has no DEXXMLDoc root element — not a Design-Expert file."),
        ["Import.DesignInfoMissing"] = ("'{0}': designInfo-Sektion fehlt.", "'{0}': the designInfo section is missing."),
        ["Import.FactorInfoMissing"] = ("factorInfo-Sektion fehlt.", "The factorInfo section is missing."),
        ["Import.FactorInvalidRange"] = ("Faktor '{0}': ungültiger Bereich low='{1}', high='{2}'.",
                                         "Factor '{0}': invalid range low='{1}', high='{2}'."),
        ["Import.FactorTooFewLevels"] = ("Faktor '{0}': kategorischer Faktor mit weniger als 2 Stufen.",
                                         "Factor '{0}': categorical factor with fewer than 2 levels."),
        ["Import.FactorEmptyLevel"] = ("Faktor '{0}': kategorischer Faktor mit leerer Stufenbezeichnung.",
                                       "Factor '{0}': categorical factor with an empty level label."),
        ["Import.FactorDuplicateLevels"] = ("Faktor '{0}': kategorischer Faktor mit doppelten Stufenbezeichnungen.",
                                            "Factor '{0}': categorical factor with duplicate level labels."),
        ["Import.NoFactors"] = ("Die Datei enthält keine Faktoren.", "The file contains no factors."),
        ["Import.MixTotalInvalid"] = ("Ungültige Mixture-Gesamtmenge mixTotal='{0}' — sie muss eine endliche Zahl größer 0 sein.",
                                      "Invalid mixture total mixTotal='{0}' — it must be a finite number greater than 0."),
        ["Import.DuplicateFactorValueId"] = ("Run {0}: mehrere facActual-Einträge mit derselben Faktor-ID '{1}'.",
                                             "Run {0}: several facActual entries share the factor id '{1}'."),
        ["Import.DuplicateResponseValueId"] = ("Run {0}: mehrere resVal-Einträge mit derselben Response-ID '{1}'.",
                                               "Run {0}: several resVal entries share the response id '{1}'."),
        ["Import.SplitPlotNotSupported"] = ("Split-Plot-Struktur (studySubType=SplitPlot): die Whole-Plot-Gruppierung wird nicht übernommen; die Runs werden als voll randomisiert importiert.",
                                            "Split-plot structure (studySubType=SplitPlot): the whole-plot grouping is not carried over; the runs are imported as fully randomised."),
        ["Import.ConstraintsNotImported"] = ("Faktor-Constraints (constraintInfo): Constraints werden in v1 nicht importiert; das Design wird ohne Beschränkungen übernommen.",
                                             "Factor constraints (constraintInfo): constraints are not imported in v1; the design is carried over without restrictions."),
        ["Import.MixTotalNormalized"] = ("Mixture-Gesamtmenge ist {0} (nicht 1); Komponenten-Werte wurden auf Anteile normiert.",
                                         "The mixture total is {0} (not 1); component values were normalised to proportions."),
        ["Import.MultipleMixtures"] = ("Mehrere Mixtures in einer Studie (Combined-Design mit zwei Formulierungen) werden nicht unterstützt; Mixture-Werte bleiben unkodiert.",
                                       "Multiple mixtures in one study (a combined design with two formulations) are not supported; mixture values remain uncoded."),
        ["Import.CombinedRawOnly"] = ("Combined-Design (Mixture + Prozessfaktoren): wird nur roh importiert; kodierte Design-Matrix und Modell-Übernahme sind nicht verfügbar.",
                                      "Combined design (mixture + process factors): imported raw only; the coded design matrix and model transfer are not available."),
        ["Import.UnknownDesignType"] = ("Unbekannter Design-Typ '{0}' (studyType='{1}'): die Studie wird als unstrukturierte Datentabelle importiert; Design-Eigenschaften (Aliasing, Rotierbarkeit, …) können nicht abgeleitet werden.",
                                        "Unknown design type '{0}' (studyType='{1}'): the study is imported as an unstructured data table; design properties (aliasing, rotatability, …) cannot be derived."),
        ["Import.FactorUnknownType"] = ("Faktor '{0}': unbekannter Faktortyp '{1}' — als kontinuierlich [-1, 1] importiert.",
                                        "Factor '{0}': unknown factor type '{1}' — imported as continuous [-1, 1]."),
        ["Import.HardToChangeFactors"] = ("Hard-to-change-Faktoren (Split-Plot): {0} — die Randomisierungs-Restriktion wird nicht übernommen.",
                                          "Hard-to-change factors (split-plot): {0} — the randomisation restriction is not carried over."),
        ["Import.InRangeGoal"] = ("Response '{0}': Ziel 'im Bereich halten' (InRange) hat kein direktes ObtaRen-Äquivalent — als Zielwert-Optimierung auf die Bereichsmitte importiert.",
                                  "Response '{0}': the goal 'keep in range' (InRange) has no direct ObtaRen equivalent — imported as target optimisation at the range midpoint."),
        ["Import.IgnoredRows"] = ("{0} Run(s) sind in Design-Expert als ignoriert markiert (rowStatus = Ignored); sie werden als ausgeschlossene Runs übernommen — die Messwerte bleiben erhalten, gehen aber nicht in den Fit ein.",
                                  "{0} run(s) are marked as ignored in Design-Expert (rowStatus = Ignored); they are imported as excluded runs — the measured values are kept but do not enter the fit."),
        ["Import.FlaggedRows"] = ("{0} Run(s) tragen in Design-Expert einen anderen Zeilenstatus (rowStatus ≠ Normal, z.B. hervorgehoben); der Status wird nicht übernommen.",
                                  "{0} run(s) carry another row status in Design-Expert (rowStatus ≠ Normal, e.g. highlighted); the status is not carried over."),
        ["Import.ExclusionReason"] = ("Aus DX-Import (rowStatus = {0})", "From DX import (rowStatus = {0})"),
        ["Import.TransformNotApplied"] = ("Analyse '{0}': Response-Transformation '{1}' erkannt — Transformationen werden in v1 nicht angewendet; die Koeffizienten beziehen sich auf die transformierte Skala.",
                                          "Analysis '{0}': response transformation '{1}' detected — transformations are not applied in v1; the coefficients refer to the transformed scale."),
        ["Import.MissingFactorValue"] = ("Run {0}: fehlender Wert für Faktor '{1}'.",
                                         "Run {0}: missing value for factor '{1}'."),
        ["Import.MatrixNotCoded"] = ("Design-Matrix konnte nicht kodiert werden ({0}) — die Runs stehen nur als Rohtabelle zur Verfügung.",
                                     "The design matrix could not be coded ({0}) — the runs are only available as a raw table."),

        // ---- Excel-Import ----
        ["Import.FileNotReadable"] = ("'{0}' konnte nicht gelesen werden: {1}", "'{0}' could not be read: {1}"),
        ["Import.NotAWorkbook"] = ("'{0}' ist keine lesbare Excel-Arbeitsmappe (.xlsx): {1}",
                                   "'{0}' is not a readable Excel workbook (.xlsx): {1}"),
        ["Import.LegacyXls"] = ("Das alte Excel-Format .xls wird nicht unterstützt. Bitte die Datei in Excel als .xlsx oder .csv speichern.",
                                "The legacy Excel format .xls is not supported. Please save the file as .xlsx or .csv in Excel."),
        ["Import.NoWorkbook"] = ("'{0}' enthält keine Arbeitsmappe.", "'{0}' contains no workbook."),
        ["Import.NoWorksheet"] = ("'{0}' enthält kein lesbares Tabellenblatt.", "'{0}' contains no readable worksheet."),
        ["Import.SheetNotFound"] = ("Tabellenblatt '{0}' existiert nicht in der Datei.",
                                    "The worksheet '{0}' does not exist in the file."),
        ["Import.NoRows"] = ("Die Datei enthält keine Datenzeilen.", "The file contains no data rows."),
        ["Import.NoColumns"] = ("Die Datei enthält keine Spalten.", "The file contains no columns."),
        ["Import.NoMapping"] = ("Es ist keine Spalte zugeordnet — bitte mindestens einer Zielgröße eine Import-Spalte zuweisen.",
                                "No column is mapped — assign an import column to at least one response."),
        ["Import.DatesAsText"] = ("{0} Zelle(n) enthalten ein Datum; Datumswerte werden als Text übernommen und können nicht in eine Messwert-Spalte importiert werden.",
                                  "{0} cell(s) contain a date; dates are taken over as text and cannot be imported into a measurement column."),

        // ---- Nebenbedingungs-Parser ----
        ["Constraint.Empty"] = ("Leere Nebenbedingung.", "Empty constraint."),
        ["Constraint.NoOperator"] = ("Kein Vergleichsoperator (<=, >=, =) in „{0}“.", "No comparison operator (<=, >=, =) in “{0}”."),
        ["Constraint.RhsNotNumber"] = ("Rechte Seite ist keine Zahl: „{0}“.", "The right-hand side is not a number: “{0}”."),
        ["Constraint.UnknownComponent"] = ("Unbekannte Komponente: „{0}“.", "Unknown component: “{0}”."),
        ["Constraint.NoComponent"] = ("Keine Komponente auf der linken Seite von „{0}“.", "No component on the left-hand side of “{0}”."),

        // ---- Messwert-Tabelle ----
        ["Confirm.Table.NeedHeaderAndRow"] = ("Die Tabelle braucht eine Kopfzeile mit den Spaltennamen und mindestens eine Datenzeile.",
                                              "The table needs a header row with the column names and at least one data row."),
        ["Confirm.Table.UnknownColumn"] = ("Unbekannte Spalte „{0}“. Die Namen müssen exakt stimmen; erlaubt sind: {1}.",
                                           "Unknown column “{0}”. The names must match exactly; allowed are: {1}."),
        ["Confirm.Table.DuplicateColumn"] = ("Die Spalte „{0}“ kommt zweimal vor.", "The column “{0}” appears twice."),
        ["Confirm.Table.MissingFactors"] = ("Es fehlen Spalten für: {0}. Ohne jede Einflussgröße lässt sich der Punkt nicht bestimmen.",
                                            "Columns are missing for: {0}. Without every factor the point cannot be determined."),
        ["Confirm.Table.NoResponse"] = ("Keine Spalte für eine Zielgröße gefunden. Erwartet wird mindestens eine von: {0}.",
                                        "No column for a response was found. At least one of these is expected: {0}."),
        ["Confirm.Table.BadCell"] = ("Zeile {0}, „{1}“: „{2}“ ist kein gültiger Wert.", "Row {0}, “{1}”: “{2}” is not a valid value."),
        ["Confirm.Table.RowWithoutValue"] = ("Zeile {0} enthält keinen Messwert und wurde übersprungen.",
                                             "Row {0} contains no measured value and was skipped."),
        ["Confirm.Table.NoUsableRow"] = ("Keine einzige Zeile war lesbar.", "Not one row could be read."),

        // ---- Gleichungs-Eingabe ----
        ["Equation.Empty"] = ("Leere Gleichung.", "Empty equation."),
        ["Equation.FactorOnLeft"] = ("Links vom „=“ steht der Name der Zielgröße — „{0}“ ist eine Einflussgröße und kann nicht durch sich selbst beschrieben werden.",
                                     "The left of the “=” names the response — “{0}” is a factor and cannot be described in terms of itself."),

        // ---- Design-Erzeugung / Nebenbedingungs-Filter ----
        ["Design.AllRunsInfeasible"] = ("Kein einziger erzeugter Versuch erfüllt die Nebenbedingungen. Für einen so stark eingeschränkten Bereich eignet sich ein optimaler Plan, der von vornherein nur zulässige Punkte verwendet.",
                                        "Not one generated run satisfies the constraints. For a region this tightly restricted an optimal design is the right choice — it only ever places feasible points."),
        ["Design.RunsDroppedByConstraints"] = ("{0} von {1} Versuchen verletzten die Nebenbedingungen und wurden entfernt. Der Plan ist dadurch möglicherweise nicht mehr balanciert bzw. orthogonal — bei harten Nebenbedingungen ist ein optimaler Plan die bessere Wahl.",
                                               "{0} of {1} runs violated the constraints and were removed. The design may no longer be balanced or orthogonal — for hard constraints an optimal design is the better choice."),

        // ---- Beschreibung von Nebenbedingungen ----
        ["Constraint.Word.Not"] = ("NICHT", "NOT"),
        ["Constraint.Word.If"] = ("WENN", "IF"),
        ["Constraint.Word.Then"] = ("DANN", "THEN"),
        ["Constraint.Word.And"] = ("UND", "AND"),
        ["Constraint.Word.Low"] = ("niedrig", "low"),
        ["Constraint.Word.High"] = ("hoch", "high"),

        // ---- Nebenbedingungs-Parser, Detail-Zweige ----
        ["Constraint.TooManyOperators"] = ("Mehr als zwei Vergleichsoperatoren in „{0}“. Erlaubt sind „Ausdruck ≤ Zahl“ und „Zahl ≤ Ausdruck ≤ Zahl“.",
                                           "More than two comparison operators in “{0}”. Allowed are “expression ≤ number” and “number ≤ expression ≤ number”."),
        ["Constraint.RangeOperatorsDiffer"] = ("Beidseitige Grenzen müssen in dieselbe Richtung zeigen, z. B. „1 ≤ A/B ≤ 4“ — nicht „{0}“.",
                                               "Two-sided limits must point the same way, e.g. “1 ≤ A/B ≤ 4” — not “{0}”."),
        ["Constraint.RangeBoundsNotNumbers"] = ("Bei „{0}“ müssen außen zwei Zahlen stehen und der Ausdruck in der Mitte.",
                                                "In “{0}” both outer values must be numbers with the expression in the middle."),
        ["Constraint.RangeInverted"] = ("Die untere Grenze ist größer als die obere: „{0}“.",
                                        "The lower limit is greater than the upper one: “{0}”."),
        ["Constraint.RatioMalformed"] = ("„{0}“ ist kein lesbares Verhältnis. Erwartet wird „Faktor / Faktor“, z. B. „Base/Substrat“.",
                                         "“{0}” is not a readable ratio. Expected “factor / factor”, e.g. “base/substrate”."),
        ["Constraint.RatioSameFactor"] = ("Ein Verhältnis braucht zwei verschiedene Faktoren — „{0}“ steht oben und unten.",
                                          "A ratio needs two different factors — “{0}” is both numerator and denominator."),
        ["Constraint.RatioDenominatorNotPositive"] = ("Der Nenner „{0}“ kann null oder negativ werden. Ein Verhältnis ist dort nicht definiert; bitte den Bereich von „{0}“ oberhalb von null wählen oder die Bedingung als Ungleichung schreiben.",
                                                      "The denominator “{0}” can reach zero or turn negative. A ratio is undefined there; either keep the range of “{0}” above zero or state the condition as an inequality."),
        ["Constraint.CategoricalInLinear"] = ("„{0}“ ist ein kategorialer Faktor und kann nicht gerechnet werden. Für Stufen bitte „{1} …“ (unmögliche Kombination) oder „{2} … “ (Wenn-dann) verwenden.",
                                              "“{0}” is a categorical factor and cannot be used in arithmetic. For levels use “{1} …” (forbidden combination) or “{2} …” (if-then) instead."),
        ["Constraint.ThenMissing"] = ("Der Bedingung fehlt der „{0}“-Teil, z. B. „WENN Lösungsmittel = Ethanol DANN Temperatur ≤ 78“.",
                                      "The condition is missing its “{0}” part, e.g. “IF solvent = ethanol THEN temperature ≤ 78”."),
        ["Constraint.ConditionEmpty"] = ("Es wurde keine Stufe genannt.", "No level was named."),
        ["Constraint.AssignmentExpected"] = ("„{0}“ ist keine Stufenangabe. Erwartet wird „Faktor = Stufe“.",
                                             "“{0}” is not a level assignment. Expected “factor = level”."),
        ["Constraint.DuplicateFactor"] = ("„{0}“ kommt zweimal vor; ein Faktor kann nur auf einer Stufe stehen.",
                                          "“{0}” appears twice; a factor can only be at one level."),
        ["Constraint.UnknownLevel"] = ("„{0}“ ist keine Stufe von „{1}“.", "“{0}” is not a level of “{1}”."),
        ["Constraint.ExpressionTrailing"] = ("„{0}“ passt nicht mehr in den Ausdruck — fehlt dort ein Rechenzeichen?",
                                             "“{0}” does not fit into the expression any more — is an operator missing there?"),
        ["Constraint.ExpressionIncomplete"] = ("Der Ausdruck bricht ab — nach einem Rechenzeichen fehlt der nächste Teil.",
                                               "The expression stops short — an operator has nothing after it."),
        ["Constraint.ExpressionUnexpected"] = ("Mit „{0}“ kann an dieser Stelle nicht gerechnet werden.", "“{0}” cannot be used at this position."),
        ["Constraint.BracketNotClosed"] = ("Eine Klammer wurde nicht geschlossen.", "A bracket was not closed."),
        ["Constraint.ExponentNotInteger"] = ("„{0}“ ist kein gültiger Exponent. Erlaubt sind ganze Zahlen von 0 bis 6, z. B. „A^2“.",
                                             "“{0}” is not a valid exponent. Whole numbers from 0 to 6 are allowed, e.g. “A^2”."),
        ["Constraint.DivisionNotConstant"] = ("Geteilt werden darf nur durch eine Zahl. Ein Faktor im Nenner ist ein Verhältnis — dafür „a ≤ A/B ≤ b“ schreiben, damit der Nenner auf Positivität geprüft wird.",
                                              "Division is only allowed by a number. A factor in the denominator is a ratio — write “a ≤ A/B ≤ b” so the denominator is checked for positivity."),
        ["Constraint.NotLinear"] = ("„{0}“ enthält ein Produkt oder eine Potenz und ist an dieser Stelle nicht erlaubt.",
                                    "“{0}” contains a product or a power and is not allowed here."),

        // ---- Desirability ----
        ["Desirability.TargetMissing"] = ("Zielgröße '{0}': Zielwert fehlt.", "Response '{0}': the target value is missing."),
        ["Desirability.UnknownGoal"] = ("Unbekanntes Ziel für '{0}'.", "Unknown goal for '{0}'."),
        ["Desirability.BoundsRequired"] = ("Zielgröße '{0}': Unter- und Obergrenze müssen für die Optimierung gesetzt sein (Unter < Ober).",
                                           "Response '{0}': lower and upper bounds must be set for optimisation (lower < upper)."),
        ["Desirability.TargetBetweenBounds"] = ("Zielwert muss zwischen Unter- und Obergrenze liegen.",
                                                "The target value must lie between the lower and upper bounds."),

        // ---- Design-Erzeugung ----
        ["Generate.TwoLevelCategorical"] = ("Kategoriale Faktoren werden von diesem Design-Typ derzeit nicht unterstützt: „{0}“-Pläne setzen jede Einflussgröße auf genau zwei Stufen (±1), „{1}“ hat aber {2} Stufen. Nutze einen vollfaktoriellen, Taguchi- oder D-optimalen Plan — die tragen kategoriale Faktoren — oder wandle den Faktor in numerische Stufen um.",
                                            "Categorical factors are currently not supported by this design type: “{0}” designs set every factor to exactly two levels (±1), but “{1}” has {2} levels. Use a full factorial, Taguchi or D-optimal design — those carry categorical factors — or convert the factor to numeric levels."),
        ["Generate.TwoLevelMixture"] = ("Mischungskomponenten werden von diesem Design-Typ nicht unterstützt: „{0}“-Pläne setzen jede Einflussgröße auf ±1, „{1}“ ist aber ein Anteil, dessen Komponenten sich zu 1 summieren. Nutze einen Simplex- oder D-optimalen Plan.",
                                        "Mixture components are not supported by this design type: “{0}” designs set every factor to ±1, but “{1}” is a proportion whose components sum to 1. Use a simplex or D-optimal design."),
        ["Generate.MixtureUpperBoundActive"] = ("Wirksame Obergrenzen werden von diesem Design-Typ nicht unterstützt: „{0}“-Pläne bilden nur die Untergrenzen ab (Pseudokomponenten), „{1}“ würde darin bis {3} reichen und damit seine Obergrenze {2} überschreiten. Der zulässige Bereich ist dann kein Simplex mehr — nutze den Extreme-Vertices-Plan oder einen D-optimalen Plan über derselben Mischungsregion.",
                                                "Active upper bounds are not supported by this design type: “{0}” designs only map the lower bounds (pseudocomponents), where “{1}” would reach {3} and so exceed its upper bound {2}. The feasible region is then no longer a simplex — use the extreme-vertices design or a D-optimal design over the same mixture region."),

        // ---- Mischungsregion ----
        ["Mixture.LowerSumAboveOne"] = ("Die Mischungsregion ist leer: die Untergrenzen summieren sich zu {0}. Es gibt damit keine Rezeptur, deren Anteile zusammen 1 ergeben — die Summe der Untergrenzen von {1} muss höchstens 1 sein.",
                                        "The mixture region is empty: the lower bounds sum to {0}. No blend can therefore have its proportions add up to 1 — the lower bounds of {1} must sum to at most 1."),
        ["Mixture.UpperSumBelowOne"] = ("Die Mischungsregion ist leer: die Obergrenzen summieren sich nur zu {0}. Es gibt damit keine Rezeptur, deren Anteile zusammen 1 ergeben — die Summe der Obergrenzen von {1} muss mindestens 1 sein.",
                                        "The mixture region is empty: the upper bounds sum to only {0}. No blend can therefore have its proportions add up to 1 — the upper bounds of {1} must sum to at least 1."),
        ["Mixture.RegionEmpty"] = ("Die Mischungsregion ist leer: keine Rezeptur erfüllt gleichzeitig Σxᵢ = 1, alle Komponentengrenzen und die {0} zusätzliche(n) lineare(n) Nebenbedingung(en). Bitte die Nebenbedingungen lockern.",
                                   "The mixture region is empty: no blend satisfies Σxᵢ = 1, every component bound and the {0} additional linear constraint(s) at once. Please relax the constraints."),
        ["Mixture.EnumerationTooLarge"] = ("Die Eckpunkte einer Mischungsregion mit {0} Komponenten müssten aus {1:N0} linearen Gleichungssystemen bestimmt werden (Limit {2:N0}) — das wächst mit jeder weiteren Komponente doppelt so schnell. Weniger Komponenten wählen oder direkt einen D-optimalen Plan über der Region rechnen.",
                                           "The vertices of a mixture region with {0} components would take {1:N0} linear systems to determine (limit {2:N0}) — that doubles with every further component. Use fewer components or compute a D-optimal design over the region directly."),
        ["Mixture.TooManyFaces"] = ("Die Mischungsregion hat {0:N0} Seitenflächen der Dimension {1} (Limit {2:N0}); die Centroide lassen sich nicht mehr in vertretbarer Zeit aufzählen. Bitte die maximale Seitenflächen-Dimension senken.",
                                    "The mixture region has {0:N0} faces of dimension {1} (limit {2:N0}); their centroids can no longer be enumerated in reasonable time. Please lower the maximum face dimension."),

        // ---- Evaluation ----
        ["Evaluate.SingularInformationMatrix"] = ("Die Informationsmatrix X'X ist singulär (Modell nicht schätzbar mit diesem Plan).",
                                                  "The information matrix X'X is singular (the model cannot be estimated with this design)."),
        ["Evaluate.VifNotEstimable"] = ("Mindestens ein Term ist mit dem Plan nicht unabhängig schätzbar (VIF ∞).",
                                        "At least one term is not independently estimable with this design (VIF ∞)."),

        // ---- Ergänzung bestehender Versuchspläne ----
        ["Augment.FactorTypeUnsupported"] = ("Diese Ergänzung braucht numerische Faktoren; „{0}“ ist {1}. Die optimale Ergänzung deckt dagegen alle Faktortypen ab.",
                                             "This augmentation requires numeric factors; “{0}” is {1}. The optimal augmentation, by contrast, covers every factor type."),
        ["Augment.FactorTypeNotContinuous"] = ("Diese Ergänzung braucht stetige Faktoren; „{0}“ ist {1} und kann die Stufen ±α nicht annehmen. Die optimale Ergänzung deckt dagegen alle Faktortypen ab.",
                                               "This augmentation requires continuous factors; “{0}” is {1} and cannot take the ±α levels. The optimal augmentation, by contrast, covers every factor type."),
        ["Augment.NotTwoLevel"] = ("Diese Ergänzung braucht einen 2-Stufen-Plan (jedes Einzelexperiment bei kodiert ±1, Zentrumspunkte erlaubt); Einzelexperiment {0} liegt woanders im Versuchsraum. Für einen beliebigen Ausgangsplan die optimale Ergänzung nutzen.",
                                   "This augmentation needs a two-level design (every run at coded ±1, centre points allowed); run {0} sits elsewhere in the design space. Use the optimal augmentation for an arbitrary starting plan."),
        ["Augment.NoFactorialRuns"] = ("Diese Ergänzung braucht mindestens ein faktorielles Einzelexperiment bei kodiert ±1; dieser Plan enthält nur Zentrumspunkte.",
                                       "This augmentation needs at least one factorial run at coded ±1; this design has only centre points."),
        ["Augment.FactorIndexOutOfRange"] = ("Fold-over: Faktor-Index {0} liegt außerhalb der {1} Faktoren dieses Plans.",
                                             "Fold-over: factor index {0} is outside the {1} factors of this design."),
        ["Augment.NegativeCenterPoints"] = ("Die Anzahl der Zentrumspunkte darf nicht negativ sein.", "The number of centre points must not be negative."),
        ["Augment.CcdNeedsTwoFactors"] = ("Ein zentral zusammengesetzter Plan braucht mindestens zwei Faktoren.",
                                          "A central composite design needs at least two factors."),
        ["Augment.AlphaNotPositive"] = ("Der Achsenabstand α muss eine positive Zahl sein (erhalten: {0}).",
                                        "The axial distance α must be a positive number (got {0})."),
        ["Augment.NeedsOneRun"] = ("Die optimale Ergänzung braucht mindestens ein zusätzliches Einzelexperiment.",
                                   "Optimal augmentation needs at least one additional run."),
        ["Augment.ModelFactorMismatch"] = ("Das Zielmodell ist für {0} Faktoren definiert, der Plan hat aber {1}.",
                                           "The target model is defined for {0} factors but the design has {1}."),
        ["Augment.FoldReplicatesOnly"] = ("Die gespiegelten Einzelexperimente reproduzieren die vorhandenen Faktoreinstellungen exakt: dieses Fold-over wiederholt den Plan (zusätzliche Freiheitsgrade für den reinen Fehler), kann aber nichts weiter ent-aliasen.",
                                          "The mirrored runs reproduce the existing factor settings exactly: this fold-over replicates the design (extra degrees of freedom for pure error) but cannot de-alias anything further."),
        ["Augment.ResolutionUnchanged"] = ("Die Auflösung bleibt bei {0}; ein anderes Fold-over (voll statt Einzelfaktor, oder ein anderer Faktor) trennt möglicherweise mehr Effekte.",
                                   "The design resolution stayed at {0}; a different fold (full instead of single-factor, or another factor) may separate more effects."),
        ["Augment.AliasesNotEnumerated"] = ("Bei mehr als {0} Faktoren wird die Alias-Struktur nicht aufgezählt (das würde zu lange dauern); die Einzelexperimente werden trotzdem korrekt gespiegelt.",
                                            "With more than {0} factors the alias structure is not enumerated (it would take too long); the runs are still folded correctly."),
        ["Augment.AxialOutsideRanges"] = ("Mit α = {0} liegen die Achsen-Einzelexperimente außerhalb der ursprünglichen Faktorbereiche — {1}. Wenn diese Einstellungen nicht erreichbar sind, die flächenzentrierte Lage (α = 1) wählen.",
                                          "With α = {0} the axial runs lie outside the original factor ranges — {1}. Choose the face-centred placement (α = 1) if those settings cannot be reached."),
        ["Augment.AxialNoCenterPoints"] = ("Mit dem Achsenpunkt-Block wurden keine Zentrumspunkte ergänzt; ohne sie lässt sich der Blockeffekt nicht von der Krümmung trennen und es gibt keine neue Schätzung des reinen Fehlers.",
                                           "No centre points were added with the axial block; without them the block effect cannot be separated from curvature and there is no fresh pure-error estimate."),
        ["Augment.NotATextbookCube"] = ("Der Ausgangsplan hat {0} faktorielle Einzelexperimente und damit keinen 2^k- oder regulären 2^(k−p)-Würfel; der kombinierte Plan ist weiterhin ein gültiger Response-Surface-Plan, aber kein Lehrbuch-CCD — bitte Effizienz- und VIF-Bericht prüfen.",
                                        "The starting plan has {0} factorial runs, which is not a 2^k or regular 2^(k−p) cube; the combined design is still a valid response-surface plan but is not a textbook CCD — check the efficiency and VIF report."),
        ["Augment.StillNotEstimable"] = ("Auch mit {0} ergänzten Einzelexperimenten ist das Modell ({1} Parameter) nicht schätzbar — mehr Einzelexperimente ergänzen oder das Modell verkleinern.",
                                         "Even with {0} added runs the model ({1} parameters) is still not estimable — add more runs or reduce the model."),
        ["Augment.DEfficiencyDropped"] = ("Die D-Effizienz des kombinierten Plans ({0} %) liegt unter der des Ausgangsplans ({1} %): die ergänzten Einzelexperimente bringen Information, kosten für dieses Modell aber mehr Einzelexperimente als sie einbringen.",
                                          "The D-efficiency of the combined design ({0} %) is below that of the original ({1} %): the added runs buy information but cost more runs than they return for this model."),
        ["Augment.RankDeficientCombined"] = ("Der kombinierte Plan hat {0} Einzelexperimente für {1} Modellparameter und bleibt damit unterbestimmt — mindestens {2} weitere ergänzen.",
                                             "The combined design has {0} runs for {1} model parameters; it stays rank-deficient — add at least {2} more runs."),

        // ---- Optimaler Plan ----
        ["Optimal.GCandidateCapped"] = ("Die G-Optimalität wurde auf {0} Kandidatenpunkte begrenzt; die schlechteste Vorhersagevarianz ist damit eine Untergrenze und die ausgewiesene G-Effizienz eher zu optimistisch — für ein schärferes Ergebnis MaxCandidatePoints erhöhen.",
                                        "G-optimality was capped at {0} candidate points; the worst prediction variance is therefore a lower bound and the reported G-efficiency is optimistic — raise MaxCandidatePoints for a sharper result."),
        ["Optimal.GNotSupportedSplitPlot"] = ("G-Optimalität ist für Split-Plot-Pläne nicht implementiert; es wurde stattdessen D-optimal gerechnet.",
                                              "G-optimality is not implemented for split-plot designs; a D-optimal design was built instead."),
        ["Optimal.MixtureCenterAtCentroid"] = ("Zentrumsläufe einer Mischungsregion liegen auf deren Overall-Centroid (dem Mittel der Eckpunkte) — ein „kodiertes 0“ gibt es hier nicht, weil sich die Anteile zu 1 summieren müssen. Bei Prozessfaktoren im selben Plan stehen diese wie üblich auf 0.",
                                               "Centre runs of a mixture region sit at its overall centroid (the average of the extreme vertices) — there is no “coded 0” here, because the proportions have to sum to 1. Process factors in the same design are set to 0 as usual."),
        ["Optimal.CrossedModelTooLarge"] = ("Das gekreuzte Modell aus {0} Mischungs- und {1} Prozesstermen hätte {2:N0} Parameter (Limit {3:N0}) — jeder Prozessterm vervielfacht das Scheffé-Modell. Prozessmodell reduzieren (z. B. nur Hauptwirkungen) oder weniger Komponenten wählen.",
                                            "The crossed model of {0} mixture and {1} process terms would carry {2:N0} parameters (limit {3:N0}) — every process term multiplies the Scheffé model. Reduce the process model (main effects only, say) or use fewer components."),
    };
}
