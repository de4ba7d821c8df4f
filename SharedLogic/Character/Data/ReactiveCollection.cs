namespace Lordemex.SharedLogic.Character.Data;

/// <summary>A view-model list that is replaced as a whole.</summary>
public class ReactiveCollection<T>
{
    private readonly List<T> _items = new();

    public void Reset(List<T> items)
    {
        _items.Clear();
        _items.AddRange(items);
    }
}
