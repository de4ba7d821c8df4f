namespace Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>
/// One snapshot version gate per key (e.g. per character id). A key's versions only compare within
/// the session that set them; a new account or session token starts the key afresh.
/// </summary>
public sealed class KeyedSnapshotVersionGate<T> where T : notnull
{
    private readonly record struct Slot(long Version, long? AccountId, string? SessionToken);

    private readonly Dictionary<T, Slot> _slots = new();
    private readonly object _sync = new();

    public long LastAppliedVersion(T key)
    {
        lock (_sync) return _slots.TryGetValue(key, out var slot) ? slot.Version : 0;
    }

    public void Reset()
    {
        lock (_sync) _slots.Clear();
    }

    /// <summary>
    /// Seeds or advances the key for the given session. A version of 0 or less is unversioned and
    /// passes without moving the gate; otherwise only a newer version (or another session) passes.
    /// </summary>
    public bool TryAccept(T key, long? accountId, string? sessionToken, long snapshotVersion)
    {
        if (snapshotVersion <= 0) return true;
        lock (_sync)
        {
            if (_slots.TryGetValue(key, out var slot) && slot.AccountId == accountId
                && string.Equals(slot.SessionToken, sessionToken, StringComparison.Ordinal)
                && snapshotVersion <= slot.Version)
                return false;
            _slots[key] = new Slot(snapshotVersion, accountId, sessionToken);
            return true;
        }
    }

    /// <summary>Refuses a snapshot captured for another account or session, then gates it like <see cref="TryAccept"/>.</summary>
    public bool TryAcceptForSession(T key, long? expectedAccountId, string? expectedSessionToken,
        long? currentAccountId, string? currentSessionToken, long snapshotVersion)
    {
        if (expectedAccountId.HasValue && expectedAccountId != currentAccountId) return false;
        if (expectedSessionToken != null && !string.Equals(expectedSessionToken, currentSessionToken, StringComparison.Ordinal)) return false;
        return TryAccept(key, currentAccountId, currentSessionToken, snapshotVersion);
    }
}
