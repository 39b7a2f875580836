namespace ObtaRen.Desktop.Controls.OutputRendering;

/// <summary>
///   Represents a menu item for block context menu.
/// </summary>
public sealed record MenuItemModel(
  string Header,
  BlockMenuAction Action,
  bool IsSeparator = false
)
{
  /// <summary>
  ///   Creates a separator menu item.
  /// </summary>
  public static MenuItemModel Separator() => new(
    Header: string.Empty,
    Action: BlockMenuAction.ToggleCollapse,
    IsSeparator: true
  );
}
