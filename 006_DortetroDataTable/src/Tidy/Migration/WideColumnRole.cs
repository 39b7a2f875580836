namespace Dortetro.DataTable.Tidy.Migration;

/// <summary>Role a wide-table column plays when it is migrated to the tidy store.</summary>
public enum WideColumnRole
{
    Factor,
    Response,
    Subject,
    Replicate,
}
