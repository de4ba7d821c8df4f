namespace DORSAREN.UI.OfficialKit;

/// <summary>
/// Marks a panel that shows a view model of type T.
/// </summary>
public interface IPanelView<T>
{
}
