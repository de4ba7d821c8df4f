namespace Lordemex.SharedLogic.Character.Data;

/// <summary>A view-model list that is replaced as a whole.</summary>
public class ReactiveCollection<T>
{
    private readonly List<T> _items = new();

    /// <summary>Reset 换入新内容后触发。</summary>
    public event Action? OnReset;

    public int Count => _items.Count;

    public T this[int index] => _items[index];

    public void Reset(List<T> items)
    {
        _items.Clear();
        _items.AddRange(items);
        OnReset?.Invoke();
    }
}
