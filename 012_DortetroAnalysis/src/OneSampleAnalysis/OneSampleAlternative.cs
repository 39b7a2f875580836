/*
 * Alternative hypotheses for one-sample analyses; the default value is TwoSided.
 */
namespace Dortetro.Analysis.OneSampleAnalysis;

public enum OneSampleAlternative
{
    TwoSided,
    Greater,
    Less
}
