namespace Dortetro.DataTable.Operations;

/// <summary>Which unmatched rows <see cref="JoinOperation"/> keeps besides the matched pairs.</summary>
public enum JoinType
{
    Inner,
    LeftOuter,
    RightOuter,
    FullOuter,
}
