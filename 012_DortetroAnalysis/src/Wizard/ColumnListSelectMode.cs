/*
 * Wizard column-list selection modes, single columns or pairs; the default is Columns.
 */
namespace Dortetro.Analysis.Wizard;

public enum ColumnListSelectMode
{
    Columns,
    Pairs
}
