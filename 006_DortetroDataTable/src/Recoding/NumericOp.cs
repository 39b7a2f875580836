namespace Dortetro.DataTable.Recoding;

/// <summary>Operation of a <see cref="NumericTransformRule"/>.</summary>
public enum NumericOp
{
    Round,
    Scale,
    Clip,
    Log,
}
