namespace Dortetro.DataTable.Recoding;

/// <summary>Text change applied by <see cref="CaseTransformRule"/>.</summary>
public enum CaseMode
{
    Upper,
    Lower,
    Title,
    TrimWhitespace,
}
