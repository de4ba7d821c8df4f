namespace Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>What one role badge shows, summed over the units that put it on.</summary>
/// <summary>ActiveSourceCount: units holding the badge; TotalRefCount: applies still held, summed over them.</summary>
public sealed record BattleRoleBadgeSummary(string Label, int AggregatedStacks, int MaxRemainingTurns, bool IsPermanent, bool ShowRedDot,
    int ActiveSourceCount, int TotalRefCount);

public sealed class BattleRoleBadgeState
{
    public int Unit { get; init; }
    public string BadgeKey { get; init; } = "";
    public string Slot { get; set; } = "top_right";
    public BattleRoleBadgeSummary Summary { get; set; } = new("", 0, 0, false, false, 0, 0);
    public int UpdatedTick { get; set; }
    public int PulseTicks { get; set; }
}

/// <summary>ActiveBadge null means the badge is not shown; ShouldUnloadVisual asks to free a shown one.</summary>
public sealed record BattleRoleBadgeMutation(BattleRoleBadgeState? ActiveBadge, bool ShouldUnloadVisual);

/// <summary>
/// Role badges per (unit, badge key). Each source unit keeps its own entry (no source = the
/// default entry); the badge shows the sum of stacks, the longest remaining turns, and is permanent
/// or red-dotted when any entry is.
/// </summary>
public sealed class BattleRoleBadgeTracker
{
    private sealed record SourceEntry(string Label, int Stacks, int RemainingTurns, bool Permanent, bool ShowRedDot, int Refs);

    private readonly Dictionary<(int Unit, string Key), Dictionary<int, SourceEntry>> _entries = new();
    private readonly Dictionary<(int Unit, string Key), BattleRoleBadgeState> _badges = new();

    /// <summary>A clear or a hidden payload removes the source's entry (all entries when no source is given).</summary>
    public BattleRoleBadgeMutation Apply(RoleBadgeOpPayload payload, int tick, int? sourceUnit, int stacks, int remainingTurns,
        bool permanent, bool showRedDot, int pulseTicks, bool clear)
    {
        var key = (payload.Unit, (payload.BadgeKey ?? string.Empty).Trim());
        if (payload.Unit == 0 || key.Item2.Length == 0) return new BattleRoleBadgeMutation(null, false);
        bool wasShown = _badges.ContainsKey(key);
        if (!_entries.TryGetValue(key, out var sources))
            sources = new Dictionary<int, SourceEntry>();
        int source = sourceUnit ?? 0;

        if (clear || !payload.Visible)
        {
            if (sourceUnit.HasValue) sources.Remove(source);
            else sources.Clear();
        }
        else
        {
            var label = string.IsNullOrWhiteSpace(payload.Label) ? key.Item2 : payload.Label.Trim();
            int refs = sources.TryGetValue(source, out var previous) ? previous.Refs + 1 : 1;
            sources[source] = new SourceEntry(label, Math.Max(0, stacks), Math.Max(0, remainingTurns), permanent, showRedDot, refs);
        }

        if (sources.Count == 0)
        {
            _entries.Remove(key);
            _badges.Remove(key);
            return new BattleRoleBadgeMutation(null, wasShown);
        }

        _entries[key] = sources;
        if (!_badges.TryGetValue(key, out var badge))
            _badges[key] = badge = new BattleRoleBadgeState { Unit = payload.Unit, BadgeKey = key.Item2 };
        if (!string.IsNullOrWhiteSpace(payload.Slot)) badge.Slot = payload.Slot.Trim();
        var latest = sources[sourceUnit.HasValue && sources.ContainsKey(source) ? source : sources.Keys.Last()];
        badge.Summary = new BattleRoleBadgeSummary(
            latest.Label,
            sources.Values.Sum(e => e.Stacks),
            sources.Values.Max(e => e.RemainingTurns),
            sources.Values.Any(e => e.Permanent),
            sources.Values.Any(e => e.ShowRedDot),
            sources.Count,
            sources.Values.Sum(e => e.Refs));
        badge.UpdatedTick = tick;
        badge.PulseTicks = Math.Max(0, pulseTicks);
        return new BattleRoleBadgeMutation(badge, false);
    }

    public BattleRoleBadgeState? GetBadge(int unit, string badgeKey) =>
        _badges.GetValueOrDefault((unit, (badgeKey ?? string.Empty).Trim()));

    /// <summary>Drops every badge of the unit and returns their keys.</summary>
    public IReadOnlyList<(int Unit, string BadgeKey)> RemoveUnit(int unit)
    {
        var keys = _badges.Keys.Where(k => k.Unit == unit).ToList();
        foreach (var k in keys)
        {
            _badges.Remove(k);
            _entries.Remove(k);
        }
        return keys;
    }

    public void ClearAll()
    {
        _badges.Clear();
        _entries.Clear();
    }
}
