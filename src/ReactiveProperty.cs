/// <summary>
/// A view-model value; Value starts at the value given to the constructor.
/// </summary>
public class ReactiveProperty<T>
{
    public T Value { get; set; }

    public ReactiveProperty() { }

    public ReactiveProperty(T value) => Value = value;
}
