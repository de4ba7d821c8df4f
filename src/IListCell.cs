/// <summary>
/// A cell that VirtualizedListView can pool and bind to items of type T.
/// </summary>
public interface IListCell<T>
{
}
