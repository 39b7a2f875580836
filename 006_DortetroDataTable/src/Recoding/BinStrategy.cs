namespace Dortetro.DataTable.Recoding;

/// <summary>How the bins of a <see cref="NumericBinRule"/> were generated.</summary>
public enum BinStrategy
{
    EqualWidth,
    Quantile,
}
