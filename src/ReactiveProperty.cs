using System;
using System.Collections.Generic;

/// <summary>
/// A view-model value; Value starts at the value given to the constructor. Subscribers are told
/// when Value is set to a different value.
/// </summary>
public class ReactiveProperty<T>
{
    private T _value = default!;
    private event Action<T>? _changed;

    public T Value
    {
        get => _value;
        set
        {
            if (EqualityComparer<T>.Default.Equals(_value, value)) return;
            _value = value;
            _changed?.Invoke(value);
        }
    }

    public ReactiveProperty() { }

    public ReactiveProperty(T value) => _value = value;

    /// <summary>订阅值变化；Dispose 返回值即退订。</summary>
    public IDisposable Subscribe(Action<T> onNext)
    {
        _changed += onNext;
        return new Unsubscriber(() => _changed -= onNext);
    }

    private sealed class Unsubscriber(Action dispose) : IDisposable
    {
        private Action? _dispose = dispose;
        public void Dispose()
        {
            _dispose?.Invoke();
            _dispose = null;
        }
    }
}
