namespace Dortetro.DataTable.Preprocessing;

/// <summary>How a normalized result is expressed: percent (0–100) or fraction (0–1).</summary>
public enum NormalizeOutput
{
    Percent,
    Fraction,
}
