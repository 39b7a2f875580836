namespace Dortetro.Analysis.Scagnostics.Engine;

/// <summary>
/// Verdict per metric comparing the classical (Wilkinson) and modern
/// computation.
/// </summary>
public enum ScagnosticConsensus
{
    Agree,            // |classical − modern| < threshold AND |Cohen's h| small
    Partial,          // within expected method-disagreement density
    Disagree,         // |classical − modern| ≥ threshold OR high Cohen's h
    NotApplicable,    // sample too small / zero variance / method undefined
}
