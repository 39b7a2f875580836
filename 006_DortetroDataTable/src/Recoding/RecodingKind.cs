namespace Dortetro.DataTable.Recoding;

/// <summary>Kind of series a recoding rule or pipeline produces.</summary>
public enum RecodingKind
{
    Categorical,
    Numeric,
}
