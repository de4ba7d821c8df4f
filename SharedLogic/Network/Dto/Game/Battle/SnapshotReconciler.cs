/*
 * Gates incoming visual snapshots against the current battle. BeginBattle sets the battle id and
 * forgets the last full action sequence only when that id changes. Reconcile then checks, in
 * order, for null, a battle mismatch, staleness against the last full snapshot's sequence, and
 * fullness. Only full snapshots that carry a sequence raise the staleness floor, so partial
 * snapshots never cause later ones to be rejected.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public enum SnapshotApplyMode
{
    Reject,
    Legacy,
    FullAtomic,
}

public enum SnapshotRejectReason
{
    None,
    NullSnapshot,
    BattleMismatch,
    StaleActionSeq,
}

public sealed class SnapshotApplyResult
{
    public SnapshotApplyMode Mode { get; init; }
    public SnapshotRejectReason RejectReason { get; init; }
    public string? BattleId { get; init; }
    public string Diagnostic { get; init; } = "";
    /// <summary>A partial snapshot only tops up state, so transient effects are not replayed from it.</summary>
    public bool SuppressTransientReplay { get; init; }
    /// <summary>
    /// True for both Legacy and FullAtomic results.
    /// </summary>
    public bool Accepted => Mode != SnapshotApplyMode.Reject;
}

/// <summary>
/// Decides how a visual snapshot applies: rejected when it belongs to another battle or is older
/// than the last full snapshot applied, atomically when it is full, and as a partial (legacy) top-up otherwise.
/// </summary>
public sealed class SnapshotReconciler
{
    /// <summary>
    /// Null until a full snapshot carrying a sequence is accepted; after that it is the floor below
    /// which snapshots are stale.
    /// </summary>
    private long? _lastFullActionSeq;

    public string CurrentBattleId { get; private set; } = "";

    public void BeginBattle(string? battleId)
    {
        var normalized = (battleId ?? string.Empty).Trim();
        // Re-entering the same battle, compared ordinally after trimming, keeps the existing
        // floor.
        if (!string.Equals(normalized, CurrentBattleId, StringComparison.Ordinal))
            _lastFullActionSeq = null;
        CurrentBattleId = normalized;
    }

    public void Reset()
    {
        CurrentBattleId = "";
        _lastFullActionSeq = null;
    }

    public SnapshotApplyResult Reconcile(BattleVisualSnapshotDto? snapshot)
    {
        if (snapshot == null)
            return Reject(SnapshotRejectReason.NullSnapshot, null, "snapshot=null");

        var battleId = (snapshot.BattleId ?? string.Empty).Trim();
        // A mismatch needs both ids to be non-empty, so a snapshot without a battle id always
        // passes this check.
        if (battleId.Length > 0 && CurrentBattleId.Length > 0 && !string.Equals(battleId, CurrentBattleId, StringComparison.Ordinal))
            return Reject(SnapshotRejectReason.BattleMismatch, battleId, $"battle={battleId} current={CurrentBattleId}");
        // Adopts the snapshot's battle id when none is set, so later snapshots from another battle
        // are rejected.
        if (battleId.Length > 0 && CurrentBattleId.Length == 0)
            CurrentBattleId = battleId;

        var seq = snapshot.AuthoritativeActionSeq;
        // An equal sequence is not stale. Example: with a floor of 10, seq 9 is rejected and seq
        // 10 passes; a missing sequence on either side skips the check.
        if (seq.HasValue && _lastFullActionSeq.HasValue && seq.Value < _lastFullActionSeq.Value)
            return Reject(SnapshotRejectReason.StaleActionSeq, battleId, $"seq={seq} last_full={_lastFullActionSeq}");

        // IsFull null or false both take the Legacy path, which does not move the floor.
        if (snapshot.IsFull != true)
        {
            return new SnapshotApplyResult
            {
                Mode = SnapshotApplyMode.Legacy,
                BattleId = battleId,
                Diagnostic = $"partial seq={seq?.ToString() ?? "none"}",
                SuppressTransientReplay = true,
            };
        }

        // A full snapshot without a sequence is still applied atomically but leaves the floor
        // unchanged.
        if (seq.HasValue) _lastFullActionSeq = seq;
        return new SnapshotApplyResult
        {
            Mode = SnapshotApplyMode.FullAtomic,
            BattleId = battleId,
            Diagnostic = $"full seq={seq?.ToString() ?? "none"} timing={snapshot.SnapshotTiming ?? ""}",
        };
    }

    private static SnapshotApplyResult Reject(SnapshotRejectReason reason, string? battleId, string diagnostic) => new()
    {
        Mode = SnapshotApplyMode.Reject,
        RejectReason = reason,
        BattleId = battleId,
        Diagnostic = diagnostic,
    };
}
