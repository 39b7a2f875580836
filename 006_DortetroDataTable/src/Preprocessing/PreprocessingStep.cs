using System.Text.Json.Serialization;

namespace Dortetro.DataTable.Preprocessing;

/// <summary>
/// One step of a column's preprocessing pipeline, compiled to a formula by
/// <see cref="PreprocessingCompiler"/>. The derived types are listed so that a pipeline
/// round-trips through JSON.
/// </summary>
/// <param name="Source">Source column name.</param>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "$type")]
[JsonDerivedType(typeof(TransformLog), "TransformLog")]
[JsonDerivedType(typeof(TransformAntilog), "TransformAntilog")]
[JsonDerivedType(typeof(TransformReciprocal), "TransformReciprocal")]
[JsonDerivedType(typeof(TransformSquare), "TransformSquare")]
[JsonDerivedType(typeof(TransformSquareRoot), "TransformSquareRoot")]
[JsonDerivedType(typeof(TransformPower), "TransformPower")]
[JsonDerivedType(typeof(TransformExp), "TransformExp")]
[JsonDerivedType(typeof(TransformAbsolute), "TransformAbsolute")]
[JsonDerivedType(typeof(TransformLogit), "TransformLogit")]
[JsonDerivedType(typeof(TransformArcsinSqrt), "TransformArcsinSqrt")]
[JsonDerivedType(typeof(TransformBoxCox), "TransformBoxCox")]
[JsonDerivedType(typeof(TransformLinear), "TransformLinear")]
[JsonDerivedType(typeof(TransformCenter), "TransformCenter")]
[JsonDerivedType(typeof(TransformZScore), "TransformZScore")]
[JsonDerivedType(typeof(NormalizeRange), "NormalizeRange")]
[JsonDerivedType(typeof(NormalizePercentOfTotal), "NormalizePercentOfTotal")]
[JsonDerivedType(typeof(TransformSubtractBaseline), "TransformSubtractBaseline")]
public abstract record PreprocessingStep(string Source);
