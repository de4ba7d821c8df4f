/*
 * Tracks fading afterimages of battle units using no engine types. TrySpawn adds a ghost and
 * returns the ids it evicted. Tick ages ghosts and dash trails on an internal clock and returns
 * the expired ids, which callers use to remove visuals. Spawn throttling compares against each
 * unit's last spawn, timed by the clock that Tick advances, so with a nonzero interval Tick must
 * run before a unit can spawn again.
 */
namespace Lordemex.SharedLogic.Presentation;

/// <summary>One fading ghost image of a unit.</summary>
public sealed class BattleAfterimageEntry
{
    public long Id { get; init; }
    public int UnitId { get; init; }
    public float X { get; init; }
    public float Y { get; init; }
    public float ScaleX { get; init; } = 1f;
    public float ScaleY { get; init; } = 1f;
    public int ZIndex { get; init; }
    public BattleAfterimageStyle Style { get; init; }
    public float InitialAlpha { get; init; }
    public double LifetimeSec { get; init; }
    public double AgeSec { get; set; }
    /// <summary>
    /// Fades linearly: alpha 0.6 with a 0.3 s lifetime at age 0.15 s gives 0.3. A zero or negative
    /// lifetime gives 0.
    /// </summary>
    public float CurrentAlpha => LifetimeSec <= 0 ? 0f : (float)(InitialAlpha * Math.Clamp(1d - AgeSec / LifetimeSec, 0d, 1d));
}

/// <summary>A unit leaving a trail of ghosts while it moves, for a limited time.</summary>
public sealed class BattleDashTrailSession
{
    public int UnitId { get; init; }
    public BattleAfterimageStyle Style { get; init; }
    public double RemainingSec { get; set; }
    public WorldPoint? LastSampledPos { get; set; }
}

/// <summary>
/// ExpiredIds come oldest first. AliveEntries is a new list that holds the same live entry objects.
/// </summary>
public sealed record BattleAfterimageTickResult(IReadOnlyList<long> ExpiredIds, IReadOnlyList<BattleAfterimageEntry> AliveEntries);

/// <summary>
/// Engine-free afterimage bookkeeping: spawn throttling (distance and interval per unit), caps on
/// ghosts in total and per unit (oldest replaced first), fading and dash-trail sessions.
/// </summary>
public sealed class BattleAfterimageState
{
    private const double MinDashDistancePx = 48d;
    private const double MinDashSpeedPxPerTick = 8d;

    private readonly int _maxTotal;
    private readonly int _maxPerUnit;
    private readonly double _minSpawnIntervalSec;
    private readonly List<BattleAfterimageEntry> _entries = new();
    private readonly Dictionary<int, BattleDashTrailSession> _trails = new();
    private readonly Dictionary<int, (WorldPoint Pos, double At)> _lastSpawn = new();
    private long _nextId;
    private double _clockSec;

    public BattleAfterimageState(int maxTotalAfterimages, int maxPerUnitAfterimages, float minSpawnDistancePx, double minSpawnIntervalSec)
    {
        // Caps below 1 are raised to 1, so the eviction loops in TrySpawn always end with room for
        // one more ghost.
        _maxTotal = Math.Max(1, maxTotalAfterimages);
        _maxPerUnit = Math.Max(1, maxPerUnitAfterimages);
        // A negative distance or interval becomes 0, which turns that throttle check off.
        MinSpawnDistancePx = Math.Max(0f, minSpawnDistancePx);
        _minSpawnIntervalSec = Math.Max(0d, minSpawnIntervalSec);
    }

    public double MinSpawnDistancePx { get; }
    public IReadOnlyList<BattleAfterimageEntry> ActiveEntries => _entries;
    public IEnumerable<BattleDashTrailSession> ActiveDashTrails => _trails.Values;
    public int ActiveTrailCount => _trails.Count;
    public bool HasActiveWork => _entries.Count > 0 || _trails.Count > 0;

    /// <summary>A straight move leaves ghosts when it is long and fast enough (a teleport always); returning home never does.</summary>
    public static bool ShouldSpawnForLinearMove(float fromX, float fromY, float toX, float toY, int durationTicks, bool isBackToHome)
    {
        if (isBackToHome) return false;
        double distance = new WorldPoint(fromX, fromY).DistanceTo(new WorldPoint(toX, toY));
        if (distance < MinDashDistancePx) return false;
        // Example: 120 px over 10 ticks is 12 px per tick, so ghosts spawn; over 20 ticks it is 6,
        // so they do not. A duration of zero or less counts as instant.
        return durationTicks <= 0 || distance / durationTicks >= MinDashSpeedPxPerTick;
    }

    /// <summary>The same rule over the path of a keyframed move; <paramref name="durationTicks"/> is first to last key.</summary>
    public static bool ShouldSpawnForKeyframeMove(List<MoveKeyframe> keys, out int durationTicks)
    {
        durationTicks = 0;
        if (keys == null || keys.Count < 2) return false;
        // A negative span, from keys out of order, clamps to 0 and then counts as instant.
        durationTicks = Math.Max(0, keys[^1].Tick - keys[0].Tick);
        double length = 0;
        // The length sums DistanceTo over consecutive keys, so a zigzag counts its whole path, not
        // its net displacement.
        for (int i = 1; i < keys.Count; i++)
            length += new WorldPoint(keys[i - 1].X, keys[i - 1].Y).DistanceTo(new WorldPoint(keys[i].X, keys[i].Y));
        if (length < MinDashDistancePx) return false;
        return durationTicks == 0 || length / durationTicks >= MinDashSpeedPxPerTick;
    }

    public void BeginDashTrail(int unitId, double durationSec, BattleAfterimageStyle style, WorldPoint? origin)
    {
        if (unitId == 0) return;
        // A second trail for the same unit replaces the first and restarts its time. A NaN or
        // infinite duration becomes 0, so the next Tick removes the trail.
        _trails[unitId] = new BattleDashTrailSession
        {
            UnitId = unitId,
            Style = style,
            RemainingSec = double.IsFinite(durationSec) ? Math.Max(0d, durationSec) : 0d,
            LastSampledPos = origin,
        };
    }

    public void EndDashTrail(int unitId) => _trails.Remove(unitId);

    /// <summary>
    /// On success createdEntry is the new ghost and replacedEntryIds lists the ghosts evicted for
    /// it. On failure nothing is changed and createdEntry is null.
    /// </summary>
    public bool TrySpawn(int ownerUnitId, float worldX, float worldY, float scaleX, float scaleY, int capturedZIndex,
        BattleAfterimageStyle style, out BattleAfterimageEntry createdEntry, out IReadOnlyList<long> replacedEntryIds,
        double? lifetimeSec = null, float? initialAlpha = null, bool bypassThrottle = false)
    {
        createdEntry = null!;
        replacedEntryIds = Array.Empty<long>();
        if (ownerUnitId == 0 || !float.IsFinite(worldX) || !float.IsFinite(worldY)) return false;

        var pos = new WorldPoint(worldX, worldY);
        // A unit's first spawn always passes. After that, a spawn too soon on the clock or too
        // near the last ghost is refused unless bypassThrottle is set. Example: with a 0.05 s
        // interval, last at 1.00 s and now 1.03 s, it is refused.
        if (!bypassThrottle && _lastSpawn.TryGetValue(ownerUnitId, out var last)
            && (_clockSec - last.At < _minSpawnIntervalSec || last.Pos.DistanceTo(pos) < MinSpawnDistancePx))
            return false;

        var replaced = new List<long>();
        // The per-unit cap is applied first, then the total cap. Each eviction removes the oldest
        // matching ghost, because entries stay in spawn order.
        while (_entries.Count(e => e.UnitId == ownerUnitId) >= _maxPerUnit)
            replaced.Add(RemoveOldest(e => e.UnitId == ownerUnitId));
        while (_entries.Count >= _maxTotal)
            replaced.Add(RemoveOldest(_ => true));

        // A lifetime or alpha that is null or not positive falls back to the style default. A
        // given alpha above 1 is clamped to 1.
        var (defaultLife, defaultAlpha) = Defaults(style);
        createdEntry = new BattleAfterimageEntry
        {
            Id = ++_nextId,
            UnitId = ownerUnitId,
            X = worldX,
            Y = worldY,
            ScaleX = scaleX,
            ScaleY = scaleY,
            ZIndex = capturedZIndex,
            Style = style,
            LifetimeSec = lifetimeSec is double l && l > 0 ? l : defaultLife,
            InitialAlpha = initialAlpha is float a && a > 0f ? Math.Clamp(a, 0f, 1f) : defaultAlpha,
        };
        _entries.Add(createdEntry);
        // The spawn is recorded even when bypassed, so later throttled spawns are measured from
        // this one.
        _lastSpawn[ownerUnitId] = (pos, _clockSec);
        if (_trails.TryGetValue(ownerUnitId, out var trail)) trail.LastSampledPos = pos;
        replacedEntryIds = replaced;
        return true;
    }

    /// <summary>
    /// Example: a 0.45 s ghost ticked by 0.25 and then 0.25 reaches age 0.5 and expires on the
    /// second call.
    /// </summary>
    public BattleAfterimageTickResult Tick(double deltaSeconds)
    {
        double dt = double.IsFinite(deltaSeconds) && deltaSeconds > 0 ? deltaSeconds : 0;
        _clockSec += dt;
        var expired = new List<long>();
        for (int i = _entries.Count - 1; i >= 0; i--)
        {
            var entry = _entries[i];
            entry.AgeSec += dt;
            if (entry.AgeSec < entry.LifetimeSec) continue;
            expired.Add(entry.Id);
            _entries.RemoveAt(i);
        }
        // Loops over a copy because expired trails are removed from the dictionary inside the
        // loop.
        foreach (var trail in _trails.Values.ToList())
        {
            trail.RemainingSec -= dt;
            if (trail.RemainingSec <= 0) _trails.Remove(trail.UnitId);
        }
        // The backward walk collected ids newest first; reversing restores spawn order.
        expired.Reverse();
        return new BattleAfterimageTickResult(expired, _entries.ToList());
    }

    public IReadOnlyList<long> ClearUnit(int unitId)
    {
        _trails.Remove(unitId);
        _lastSpawn.Remove(unitId);
        var removed = _entries.Where(e => e.UnitId == unitId).Select(e => e.Id).ToList();
        _entries.RemoveAll(e => e.UnitId == unitId);
        return removed;
    }

    /// <summary>
    /// The id counter and clock are not reset, so ids stay unique after a clear.
    /// </summary>
    public IReadOnlyList<long> ClearAll()
    {
        var removed = _entries.Select(e => e.Id).ToList();
        _entries.Clear();
        _trails.Clear();
        _lastSpawn.Clear();
        return removed;
    }

    /// <summary>
    /// Precondition: a match must exist, because FindIndex returns -1 otherwise and RemoveAt would
    /// then throw.
    /// </summary>
    private long RemoveOldest(Func<BattleAfterimageEntry, bool> match)
    {
        int index = _entries.FindIndex(e => match(e));
        long id = _entries[index].Id;
        _entries.RemoveAt(index);
        return id;
    }

    /// <summary>
    /// Pairs are (lifetime seconds, alpha): teleport-like moves linger longest, while state resets
    /// are shortest but most opaque.
    /// </summary>
    private static (double LifetimeSec, float Alpha) Defaults(BattleAfterimageStyle style) => style switch
    {
        BattleAfterimageStyle.Teleport or BattleAfterimageStyle.FlashMove => (0.45d, 0.7f),
        BattleAfterimageStyle.Charge or BattleAfterimageStyle.JumpAttack => (0.35d, 0.6f),
        BattleAfterimageStyle.MainStateReset => (0.25d, 0.8f),
        _ => (0.3d, 0.5f),
    };
}
