using System;
using System.Collections.Generic;
using System.Linq;

namespace Dortetro.Analysis.Regression.FunctionFamilies
{
    /// <summary>
    /// Builds derived function families for structure remedies: take a parent family and append a
    /// trend slope T_h*x or a first-harmonic static pair A_h*sin(2*pi*x/P)+B_h*cos(2*pi*x/P).
    /// The derived family declares its own new parameter names.
    /// </summary>
    public static class NlrStructureRemedyBuilder
    {
        public const string RemedyTrend = "trend";
        public const string RemedyHarmonic = "harmonic";

        /// <summary>
        /// Period in x-units of the dominant lag at index 'lag' (1-based: lag 1 is the first positive lag).
        /// PeriodFromLag(lag, x) returns lag * (max(x) - min(x)) / (N - 1) for an evenly spaced grid.
        /// Only x values that IsFinite are counted so missing values and sentinel infinities on the x column do not steer the formula.
        /// Returns NaN when the x grid has fewer than two finite values or collapses to a single point.
        /// </summary>
        public static double PeriodFromLag(int lag, System.Collections.Generic.IReadOnlyList<double> xValues)
        {
            // A zero or negative lag has no period; NaN lets callers reject it without an
            // exception.
            if (lag <= 0 || xValues == null) return double.NaN;

            double min = double.PositiveInfinity;
            double max = double.NegativeInfinity;
            int n = 0;
            foreach (double v in xValues)
            {
                if (!double.IsFinite(v)) continue;
                if (v < min) min = v;
                if (v > max) max = v;
                n++;
            }
            // Fewer than two finite points leave no spacing to measure.
            if (n < 2 || !double.IsFinite(min) || !double.IsFinite(max)) return double.NaN;

            double span = max - min;
            // Written as !(span > 0) so a NaN span is rejected as well as zero.
            if (!(span > 0)) return double.NaN;

            // Example: lag 3 on finite x from 0 to 10 with 11 points gives 3 * 10 / 10 = 3
            // x-units.
            double period = lag * span / (n - 1);
            if (!double.IsFinite(period) || period <= 0) return double.NaN;
            return period;
        }

        /// <summary>
        /// Build a derived family that adds a linear trend parameter 'T_h' to the parent's rational core:
        ///
        ///   Term  = ({parent term}) + T_h * x
        ///   Params = parent params + ["T_h"]
        /// </summary>
        public static FunctionFamily BuildTrendFamily(FunctionFamily src, out IReadOnlyList<string> newParameters)
        {
            if (src is null) throw new ArgumentNullException(nameof(src));

            var existing = ExistingSymbols(src);
            var name = MakeUnique("T_h", existing);

            // The parent term is wrapped in parentheses so that its own operators cannot bind to
            // the appended addend.
            var term = "(" + (src.Term ?? string.Empty) + ") + " + name + "*x";
            newParameters = new List<string> { name };

            return Compose(src, term, new[] { name }, " + trend");
        }

        /// <summary>
        /// Build a derived family that adds a first-harmonic static pair at period P (in x-units):
        ///
        ///   Term  = ({parent term}) + A_h * sin(2*pi*x/P) + B_h * cos(2*pi*x/P)
        ///   Params = parent params + ["A_h", "B_h"]
        /// </summary>
        public static FunctionFamily BuildHarmonicFamily(FunctionFamily src, double periodInXUnits, out IReadOnlyList<string> newParameters)
        {
            if (src is null) throw new ArgumentNullException(nameof(src));
            // The NaN and infinity checks are needed because +Infinity passes the > 0 test.
            if (!(periodInXUnits > 0) || double.IsNaN(periodInXUnits) || double.IsInfinity(periodInXUnits))
                throw new ArgumentOutOfRangeException(nameof(periodInXUnits), periodInXUnits,
                    "Harmonic period must be a positive finite value.");

            var existing = ExistingSymbols(src);
            var aName = MakeUnique("A_h", existing);
            // Both names come from the same set, so B_h cannot collide with an A_h suffix choice
            // or with a parent parameter.
            var bName = MakeUnique("B_h", existing);

            // Round-trip invariant formatting keeps the period exact and avoids a comma decimal
            // separator that the parser would misread.
            var pStr = periodInXUnits.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
            var term = "(" + (src.Term ?? string.Empty) + ") + " + aName + "*sin(2*pi*x/" + pStr + ") + " + bName + "*cos(2*pi*x/" + pStr + ")";
            newParameters = new List<string> { aName, bName };

            return Compose(src, term, new[] { aName, bName }, " + harmonic");
        }

        /// <summary>
        /// Replace nlr.FunctionFamily with a derived family AND seed the parameter start values so the
        /// remedy fit begins from the parent's estimates plus zero seeds for the new
        /// structural parameters.
        ///
        /// Old parameters keep their values from <paramref name="oldParameterSeeds"/> when supplied and finite;
        /// the brand-new names are seeded with zero.
        /// </summary>
        public static bool TryApplyStructureRemedy(
            NonlinearRegressionParameter nlr,
            string remedy,
            double periodInXUnits,
            IReadOnlyDictionary<string, double>? oldParameterSeeds,
            out string? error)
        {
            error = null;
            if (nlr is null) throw new ArgumentNullException(nameof(nlr));
            if (nlr.FunctionFamily is null) { error = "no-family"; return false; }

            FunctionFamily derived;
            IReadOnlyList<string> newNames;
            try
            {
                if (string.Equals(remedy, RemedyTrend, StringComparison.Ordinal))
                    derived = BuildTrendFamily(nlr.FunctionFamily, out newNames);
                else if (string.Equals(remedy, RemedyHarmonic, StringComparison.Ordinal))
                {
                    // Checked here so a bad period reports "bad-period" without relying on the
                    // builder throwing.
                    if (!(periodInXUnits > 0) || double.IsNaN(periodInXUnits) || double.IsInfinity(periodInXUnits))
                    { error = "bad-period"; return false; }
                    derived = BuildHarmonicFamily(nlr.FunctionFamily, periodInXUnits, out newNames);
                }
                else
                { error = "unknown-remedy"; return false; }
            }
            catch (ArgumentException)
            {
                error = "bad-period";
                return false;
            }

            // Pre-validate: the derived Term parses through the registry. If not, refuse so the
            // original family is kept.
            if (!TermParses(derived.Term))
            {
                error = "term-parse";
                return false;
            }

            // The family is replaced only after the term parses; on any earlier failure nlr is
            // left untouched.
            nlr.FunctionFamily = derived;

            // Seed every parameter: old parameters keep their supplied values;
            // brand-new ones get explicit 0.0.
            var brandNew = new HashSet<string>(newNames, StringComparer.Ordinal);
            // A fresh collection replaces any previous start values, so bounds, fixed flags and
            // per-group values from the parent are not carried over.
            var seeds = new System.Collections.ObjectModel.ObservableCollection<ParameterStartValue>();

            foreach (var p in derived.ParameterNames)
            {
                var psv = new ParameterStartValue { ParameterName = p };
                if (brandNew.Contains(p))
                {
                    psv.UseManualStartValue = true;
                    psv.ManualValue = 0.0;
                }
                else if (oldParameterSeeds != null
                         && oldParameterSeeds.TryGetValue(p, out var seed)
                         && double.IsFinite(seed))
                {
                    // Old parameters without a finite seed keep UseManualStartValue false and fall
                    // back to automatic start values.
                    psv.UseManualStartValue = true;
                    psv.ManualValue = seed;
                }

                seeds.Add(psv);
            }

            nlr.ParameterStartValues = seeds;
            return true;
        }

        public static bool TermParses(string? term)
        {
            if (string.IsNullOrWhiteSpace(term)) return false;
            try
            {
                MathExpressionParser.ParseExpression(term!);
                return true;
            }
            catch (MathExpressionParser.ParseException)
            {
                // Only ParseException counts as a failure here; NotSupportedException from an
                // unknown function propagates to the caller.
                return false;
            }
        }

        // ------------------------------------------------------------------ helpers

        private static FunctionFamily Compose(FunctionFamily src, string term, IReadOnlyList<string> newParams, string nameSuffix)
        {
            var names = new List<string>(src.ParameterNames ?? new List<string>());
            names.AddRange(newParams);

            // Pad parent's rules list to the parent's parameter count, then give the new params RegressionStartValueRules.None.
            var rules = new List<RegressionStartValueRules>(src.Rules ?? new List<RegressionStartValueRules>());
            while (rules.Count < (src.ParameterNames?.Count ?? 0)) rules.Add(RegressionStartValueRules.None);
            // Extra parent rules are cut so that rule index i always lines up with
            // ParameterNames[i].
            if (rules.Count > (src.ParameterNames?.Count ?? 0)) rules = rules.Take(src.ParameterNames?.Count ?? 0).ToList();
            for (int i = 0; i < newParams.Count; i++) rules.Add(RegressionStartValueRules.None);

            return new FunctionFamily
            {
                Name = (src.Name ?? "Model") + nameSuffix,
                Category = "Remedy",
                Description = src.Description,
                Term = term,
                ParameterNames = names,
                Rules = rules,
                SeedExpressions = null,
                DerivedExpressions = null,
                ImagePath = ""
            };
        }

        private static HashSet<string> ExistingSymbols(FunctionFamily src)
        {
            // "x", "pi" and "e" are reserved so a new parameter never shadows the data variable or
            // a constant; the comparison ignores case to match the parser.
            var s = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "x", "pi", "e" };
            if (src.ParameterNames != null) foreach (var n in src.ParameterNames) s.Add(n);
            return s;
        }

        private static string MakeUnique(string baseName, HashSet<string> existing)
        {
            // HashSet.Add reserves the name as it tests it, so later calls on the same set skip
            // it.
            if (existing.Add(baseName)) return baseName;
            int suffix = 2;
            while (true)
            {
                // Suffixes start at 2, so the names run T_h, T_h2, T_h3 and so on.
                var candidate = baseName + suffix.ToString(System.Globalization.CultureInfo.InvariantCulture);
                if (existing.Add(candidate)) return candidate;
                suffix++;
            }
        }
    }
}
