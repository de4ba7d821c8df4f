namespace Lordemex.SharedLogic.Battle;

/// <summary>
/// Named lifecycles of one battle unit (movement, return, knockback, float phases...): a lifecycle
/// is alive from Register until Unregister; ending one calls its own callback, then OnLifecycleEnded.
/// </summary>
public sealed class LifecycleRegistry
{
    private readonly Dictionary<string, Action?> _alive = new(StringComparer.Ordinal);

    public event Action<string>? OnLifecycleEnded;

    /// <summary>Registering a live id again keeps it alive and replaces its end callback.</summary>
    public void Register(string id, Action? onEnded = null)
    {
        if (string.IsNullOrEmpty(id)) return;
        _alive[id] = onEnded;
    }

    /// <summary>Ends a live lifecycle; an id that is not alive is ignored.</summary>
    public void Unregister(string id)
    {
        if (string.IsNullOrEmpty(id) || !_alive.Remove(id, out var onEnded)) return;
        onEnded?.Invoke();
        OnLifecycleEnded?.Invoke(id);
    }

    public bool Alive(string id) => !string.IsNullOrEmpty(id) && _alive.ContainsKey(id);
}
