namespace Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>Drops snapshots that are older than the last applied one or belong to another session.</summary>
public sealed class InventorySnapshotVersionGate
{
    public long LastAppliedVersion { get; private set; }

    public void Reset() => LastAppliedVersion = 0;

    /// <summary>
    /// A snapshot captured for another account or session token is refused. A positive version is
    /// accepted only above the last accepted one and then becomes the last; a version of 0 or less
    /// is unversioned and always passes without moving the gate.
    /// </summary>
    public bool TryAcceptForSession(long? expectedAccountId, string? expectedSessionToken,
        long? currentAccountId, string? currentSessionToken, long snapshotVersion)
    {
        if (expectedAccountId.HasValue && expectedAccountId != currentAccountId) return false;
        if (expectedSessionToken != null && !string.Equals(expectedSessionToken, currentSessionToken, StringComparison.Ordinal)) return false;
        if (snapshotVersion <= 0) return true;
        if (snapshotVersion <= LastAppliedVersion) return false;
        LastAppliedVersion = snapshotVersion;
        return true;
    }
}
