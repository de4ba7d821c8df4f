/*
 * Tracks which battle unit rides on which host, keyed by an attach id, and turns each attach op
 * into a result that lists the state it stored and the ids it removed. Apply covers three cases. A
 * clear request removes entries. A pulse anchor records an effect at the host with no child. A
 * real attachment first detaches its child from any other host. RemoveUnit and ClearAll drop
 * entries when units leave or the battle resets, and callers use the removed ids to undo the
 * visuals.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public sealed class BattleUnitAttachState
{
    public string AttachId { get; init; } = "";
    public int HostUnit { get; init; }
    public int ChildUnit { get; init; }
    public string Anchor { get; init; } = "guard";
    public float OffsetX { get; init; }
    public float OffsetY { get; init; }
    /// <summary>A pulse anchor only flashes an effect at the host; no child is moved.</summary>
    public bool IsEventPulse { get; init; }
    public int DurationTicks { get; init; }
    public int StartTick { get; init; }
}

public sealed record BattleUnitAttachMutationResult(BattleUnitAttachState? UpsertedAttach, IReadOnlyList<string> RemovedAttachIds);

/// <summary>Active host/child attachments by id; a child is attached to one host at a time.</summary>
public sealed class BattleUnitAttachTracker
{
    /// <summary>
    /// Ordinal comparison, so ids that differ only by letter case are separate entries.
    /// </summary>
    private readonly Dictionary<string, BattleUnitAttachState> _attaches = new(StringComparer.Ordinal);

    public int Count => _attaches.Count;
    public IEnumerable<BattleUnitAttachState> ActiveAttaches => _attaches.Values;

    public static bool IsPulseAnchor(string? anchor)
    {
        var a = (anchor ?? string.Empty).Trim().ToLowerInvariant();
        // Matching trims and lower-cases the anchor first, so " Pulse_x" and "EVENT" are pulse
        // anchors, while null or blank is not.
        return a is "pulse" or "event" or "event_pulse" || a.StartsWith("pulse_", StringComparison.Ordinal);
    }

    /// <summary>The child's offset from the host for an anchor, plus the op's own offset.</summary>
    public static (float offsetX, float offsetY) ComputeAnchorOffset(string? anchor, float offsetX, float offsetY)
    {
        // Example: anchor "back" with offsets (5, NaN) gives (45, -12), because a non-finite
        // offset counts as 0; an unknown anchor adds no base offset.
        var (ax, ay) = (anchor ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "guard" or "front" => (-40f, 12f),
            "back" or "behind" => (40f, -12f),
            "left" => (-56f, 0f),
            "right" => (56f, 0f),
            "head" or "above" => (0f, -72f),
            _ => (0f, 0f),
        };
        return (ax + (float.IsFinite(offsetX) ? offsetX : 0f), ay + (float.IsFinite(offsetY) ? offsetY : 0f));
    }

    public BattleUnitAttachMutationResult Apply(UnitAttachOpPayload payload, int tick, int durationTicks)
    {
        // A blank anchor becomes "guard", the same default the state uses.
        var anchor = string.IsNullOrWhiteSpace(payload.Anchor) ? "guard" : payload.Anchor.Trim();
        // Without an explicit id, one is built from host, child and anchor, for example
        // attach:3:7:guard, so repeating the same op overwrites the entry instead of adding a
        // second one.
        var id = string.IsNullOrWhiteSpace(payload.AttachId)
            ? $"attach:{payload.HostUnit}:{payload.ChildUnit}:{anchor}"
            : payload.AttachId.Trim();
        var removed = new List<string>();
        if (payload.Clear)
        {
            // With no explicit id, clear removes every entry of the host, narrowed to one child
            // when ChildUnit is nonzero; with an id, it removes only that entry, and only if it
            // exists.
            if (string.IsNullOrWhiteSpace(payload.AttachId))
                removed.AddRange(_attaches.Values.Where(a => a.HostUnit == payload.HostUnit && (payload.ChildUnit == 0 || a.ChildUnit == payload.ChildUnit)).Select(a => a.AttachId));
            else if (_attaches.ContainsKey(id))
                removed.Add(id);
            foreach (var r in removed) _attaches.Remove(r);
            return new BattleUnitAttachMutationResult(null, removed);
        }
        // A non-clear op with host 0 stores nothing.
        if (payload.HostUnit == 0) return new BattleUnitAttachMutationResult(null, removed);

        bool pulse = IsPulseAnchor(anchor);
        if (!pulse)
        {
            // A real attachment needs a nonzero child that differs from the host.
            if (payload.ChildUnit == 0 || payload.ChildUnit == payload.HostUnit)
                return new BattleUnitAttachMutationResult(null, removed);
            // Attaching a child elsewhere detaches it from its previous host.
            removed.AddRange(_attaches.Values.Where(a => !a.IsEventPulse && a.ChildUnit == payload.ChildUnit && a.AttachId != id).Select(a => a.AttachId));
            foreach (var r in removed) _attaches.Remove(r);
        }
        // Pulse states store child 0, so the detach rule skips them and RemoveUnit finds them only
        // through their host; a negative duration is stored as 0.
        var state = new BattleUnitAttachState
        {
            AttachId = id,
            HostUnit = payload.HostUnit,
            ChildUnit = pulse ? 0 : payload.ChildUnit,
            Anchor = anchor,
            OffsetX = payload.OffsetX,
            OffsetY = payload.OffsetY,
            IsEventPulse = pulse,
            DurationTicks = Math.Max(0, durationTicks),
            StartTick = tick,
        };
        // The indexer replaces an entry that has the same id, and that id does not go into the
        // removed list.
        _attaches[id] = state;
        return new BattleUnitAttachMutationResult(state, removed);
    }

    /// <summary>
    /// On a miss, state keeps whatever value the caller passed in.
    /// </summary>
    public bool TryGetAttach(string attachId, ref BattleUnitAttachState? state)
    {
        if (!_attaches.TryGetValue(attachId, out var found)) return false;
        state = found;
        return true;
    }

    public bool RemoveAttach(string attachId) => _attaches.Remove(attachId);

    /// <summary>Removes every attachment with the unit as host or child; returns their ids.</summary>
    public IReadOnlyList<string> RemoveUnit(int unit)
    {
        // Ids are copied into a list first, because removing entries while enumerating the
        // dictionary's values would throw.
        var removed = _attaches.Values.Where(a => a.HostUnit == unit || a.ChildUnit == unit).Select(a => a.AttachId).ToList();
        foreach (var id in removed) _attaches.Remove(id);
        return removed;
    }

    public void ClearAll() => _attaches.Clear();
}
