using System;
using System.Collections.Generic;

namespace Dortetro.Output.Help
{
    // FİGÜR-001 (Faz E.6) yorum motoru.
    //
    // Bir ölçüm değerini, yanındaki kural text'ten seçilen aralığa göre etiketler. Kural text
    // bir *fonksiyon* değil, *aralıklar listesi*tir: ilk eşleşen aralık kazanır.
    // Değeri değiştirmez; yalnız etiketler.
    public static class InterpretationEvaluator
    {
        // Tek bir ölçüm değerini aralığa göre etiketle — ilk eşleşen aralık (sıra ÖNEMLİ).
        // Bulunamazsa null (etiket üretilmez).
        public static Interpretation Evaluate(InterpretationRule rule, InterpretationContext ctx)
        {
            if (rule == null)
            {
                return null;
            }
            if (rule.Ranges == null || rule.Ranges.Count == 0)
            {
                return null;
            }
            foreach (var range in rule.Ranges)
            {
                // A range whose condition does not parse is skipped rather than failing the whole
                // rule, so one bad entry cannot hide the ranges after it.
                var cond = InterpretationConditionParser.TryParse(range.When);
                if (cond == null)
                {
                    // Parse edilemeyen `when` → bu aralık atlanır; sonraki aralığa bakılır.
                    continue;
                }
                if (cond.Evaluate(ctx))
                {
                    // Returns on the first matching range, so the order of ranges is the priority
                    // order; a missing text becomes an empty label rather than null.
                    return new Interpretation(
                        range.Severity,
                        range.Text ?? string.Empty,
                        rule.HelpId,
                        rule.Field,
                        rule.Version);
                }
            }
            // Null when no range matches, including when every condition failed to parse.
            return null;
        }

        // Kayıttan kural bul + etiketle. Kural yoksa veya hiç eşleşme yoksa null.
        // Etiket üretilmezken hücre "—" render'ı render katmanı sorumluluğunda.
        public static Interpretation Evaluate(string helpId, string field, InterpretationContext ctx, string lang = null)
        {
            var rule = InterpretationRegistry.TryGet(helpId, field, lang);
            return rule == null ? null : Evaluate(rule, ctx);
        }

        // Bir kolonu toplu etiketle — her row için bir etiket. Render katmanı kolon hizalamalı
        // hizalamayla kullanır: `result[i]` = `values[i]`'nin etiketi (eşleşme yoksa hiç entry yok).
        public static IReadOnlyDictionary<int, Interpretation> EvaluateColumn(
            InterpretationRule rule,
            IReadOnlyList<double> values,
            IReadOnlyList<InterpretationContext> contexts = null)
        {
            var result = new Dictionary<int, Interpretation>();
            if (rule == null || values == null)
            {
                return result;
            }
            for (int i = 0; i < values.Count; i++)
            {
                // The value in values[i] always wins over any value already in contexts[i]; a
                // shorter or absent contexts list falls back to a context carrying only the value.
                var ctx = (contexts != null && i < contexts.Count)
                    ? contexts[i] with { Value = values[i] }
                    : new InterpretationContext(values[i]);
                var hit = Evaluate(rule, ctx);
                if (hit != null)
                {
                    // Rows with no match get no entry at all, so indexes in the result can have
                    // gaps; callers must not assume a dense sequence.
                    result[i] = hit;
                }
            }
            return result;
        }
    }
}
