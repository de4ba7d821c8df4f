/// <summary>
/// VirtualizedListView selection: None ignores SetSelection.
/// </summary>
public enum ListSelectionMode
{
    None,
    Single,
}
