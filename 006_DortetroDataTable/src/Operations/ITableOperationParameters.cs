namespace Dortetro.DataTable.Operations;

/// <summary>Marker for the settings object each <see cref="ITableOperation"/> takes.</summary>
public interface ITableOperationParameters
{
}
