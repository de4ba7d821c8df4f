/// <summary>
/// VirtualizedListView layout: Grid lays cells out in columns, List and Tree use one column.
/// </summary>
public enum ListLayoutMode
{
    List,
    Grid,
    Tree,
}
