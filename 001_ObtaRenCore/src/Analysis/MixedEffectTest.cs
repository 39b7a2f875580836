namespace ObtaRen.Core.Analysis;

/// <summary>
/// Contains information about a mixed-model test</summary>
public sealed record MixedEffectTest(string Label, int NumeratorDf, double DenominatorDf, double FRatio, double PValue);
