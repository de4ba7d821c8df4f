/*
 * Keeps the active unit-to-unit link beams and works out where a beam sits on screen. Apply turns
 * a battle_link payload into an upsert or a clear. It first normalises the style (blank becomes
 * "chain") and the id (blank becomes one built from source, target and style), then branches on
 * Clear. Each call returns a BattleLinkMutationResult with the upserted link or the removed ids.
 * RemoveUnit drops every link touching one unit, and ClearAll empties the table.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public sealed class BattleLinkState
{
    public string LinkId { get; init; } = "";
    public int SourceUnit { get; init; }
    public int TargetUnit { get; init; }
    public string? Style { get; init; }
    public string? AssetId { get; init; }
    /// <summary>
    /// Apply clamps this to 0 or more. The tracker stores it beside StartTick but never expires a
    /// link on its own.
    /// </summary>
    public int DurationTicks { get; init; }
    public int StartTick { get; init; }
}

/// <summary>
/// Changed is false, with no link and no ids, when an upsert is rejected or a clear matches
/// nothing.
/// </summary>
public sealed record BattleLinkMutationResult(bool Changed, BattleLinkState? UpsertedLink, IReadOnlyList<string> RemovedLinkIds);

/// <summary>Where a link beam runs on screen: from the source's body anchor to the target's.</summary>
public readonly record struct BattleLinkGeometry(
    float StartX, float StartY, float EndX, float EndY, float MidX, float MidY, float Length, float AngleRadians, bool IsValid)
{
    /// <summary>Anchor offsets are added to the feet Y; a beam shorter than 1 px is not valid.</summary>
    public static BattleLinkGeometry Compute(float sourceX, float sourceY, float targetX, float targetY, float sourceAnchorOffsetY, float targetAnchorOffsetY)
    {
        // Example: source (0,100) with offset -40 and target (30,100) with offset -60 give start
        // (0,60) and end (30,40), length √1300 ≈ 36.06, mid (15,50) and angle atan2(-20,30) ≈
        // -0.59 rad.
        float sx = sourceX, sy = sourceY + sourceAnchorOffsetY;
        float ex = targetX, ey = targetY + targetAnchorOffsetY;
        float dx = ex - sx, dy = ey - sy;
        float length = MathF.Sqrt(dx * dx + dy * dy);
        // NaN or infinite inputs fail IsFinite, and the angle is then left at 0.
        bool valid = float.IsFinite(length) && length >= 1f;
        return new BattleLinkGeometry(sx, sy, ex, ey, (sx + ex) * 0.5f, (sy + ey) * 0.5f, length, valid ? MathF.Atan2(dy, dx) : 0f, valid);
    }
}

/// <summary>Active unit-to-unit links by id. An unnamed link is keyed by source, target and style.</summary>
public sealed class BattleLinkLifecycleTracker
{
    /// <summary>
    /// The ordinal comparer matches ids exactly and case-sensitively.
    /// </summary>
    private readonly Dictionary<string, BattleLinkState> _links = new(StringComparer.Ordinal);

    public int Count => _links.Count;
    public IEnumerable<BattleLinkState> ActiveLinks => _links.Values;

    public static bool IsRemovePayload(BattleLinkOpPayload payload) => payload.Clear;

    public BattleLinkMutationResult Apply(BattleLinkOpPayload payload, int tick)
    {
        var style = string.IsNullOrWhiteSpace(payload.Style) ? "chain" : payload.Style.Trim();
        // The same source, target and style give the same id, so a repeat replaces the earlier
        // link; units 3 and 7 with no style give "link:3:7:chain".
        var id = string.IsNullOrWhiteSpace(payload.LinkId)
            ? $"link:{payload.SourceUnit}:{payload.TargetUnit}:{style}"
            : payload.LinkId.Trim();
        if (IsRemovePayload(payload))
        {
            // Without an id, clearing removes every link from the source (to the target, when given).
            var removed = string.IsNullOrWhiteSpace(payload.LinkId)
                ? _links.Values.Where(l => l.SourceUnit == payload.SourceUnit && (payload.TargetUnit == 0 || l.TargetUnit == payload.TargetUnit))
                    .Select(l => l.LinkId).ToList()
                : _links.ContainsKey(id) ? new List<string> { id } : new List<string>();
            // The ids are copied into a list first because removing from the dictionary while its
            // values are being enumerated would throw.
            foreach (var r in removed) _links.Remove(r);
            return new BattleLinkMutationResult(removed.Count > 0, null, removed);
        }
        // This runs after the clear branch, so only upserts reject unit 0 and self-links, and they
        // leave state unchanged.
        if (payload.SourceUnit == 0 || payload.TargetUnit == 0 || payload.SourceUnit == payload.TargetUnit)
            return new BattleLinkMutationResult(false, null, Array.Empty<string>());
        var state = new BattleLinkState
        {
            LinkId = id,
            SourceUnit = payload.SourceUnit,
            TargetUnit = payload.TargetUnit,
            Style = style,
            AssetId = string.IsNullOrWhiteSpace(payload.AssetId) ? null : payload.AssetId.Trim(),
            DurationTicks = Math.Max(0, payload.DurationTicks),
            StartTick = tick,
        };
        // The indexer overwrites a link with the same id, which restarts its StartTick.
        _links[id] = state;
        return new BattleLinkMutationResult(true, state, Array.Empty<string>());
    }

    public bool RemoveLink(string linkId) => _links.Remove(linkId);

    public bool TryGetLink(string linkId, out BattleLinkState? state) => _links.TryGetValue(linkId, out state);

    /// <summary>Removes every link that starts or ends at the unit; returns their ids.</summary>
    public IReadOnlyList<string> RemoveUnit(int unit)
    {
        var removed = _links.Values.Where(l => l.SourceUnit == unit || l.TargetUnit == unit).Select(l => l.LinkId).ToList();
        foreach (var id in removed) _links.Remove(id);
        return removed;
    }

    public void ClearAll() => _links.Clear();
}
