/*
 * Schedules battle voice lines so that only one plays at a time. Enqueue turns an op payload into
 * an entry and does one of three things. It starts the entry, lets it preempt the current voice,
 * or inserts it into a bounded pending list sorted by priority. Advance and NotifyCurrentFinished
 * end the active voice, by elapsed time or by the caller's signal, and promote the head of the
 * pending list. Entrance voices are staged per unit and later flushed through Enqueue. Each change
 * is reported through BattleVoiceEnqueueResult, which the caller reads to start and stop real
 * playback.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public sealed class BattleVoiceEntry
{
    /// <summary>
    /// A number that rises with each entry created in Enqueue; callers pass it back to
    /// NotifyCurrentFinished and UpdateActiveDurationMs, so a late signal meant for an earlier
    /// voice is ignored.
    /// </summary>
    public long Sequence { get; init; }
    public int Unit { get; init; }
    public string VoiceId { get; init; } = "";
    public string Tier { get; init; } = BattleVoiceQueueState.DefaultTier;
    public int Priority { get; init; }
    public string Scene { get; init; } = "";
    /// <summary>
    /// Settable, unlike the other values, because UpdateActiveDurationMs replaces the duration and
    /// Advance adds to the elapsed time.
    /// </summary>
    public double DurationMs { get; set; }
    public double ElapsedMs { get; set; }
    public float Volume { get; init; } = 1f;
    /// <summary>True for skill-tier voices and above: the unit's action sounds stay silent meanwhile.</summary>
    public bool MuteActions { get; init; }
}

/// <summary>What one queue operation changed; <see cref="Changed"/> is false for a no-op.</summary>
public readonly record struct BattleVoiceEnqueueResult
{
    public bool Accepted { get; init; }
    public bool Cleared { get; init; }
    public BattleVoiceEntry? StartedVoice { get; init; }
    public BattleVoiceEntry? StoppedVoice { get; init; }
    public BattleVoiceEntry? QueuedVoice { get; init; }
    public BattleVoiceEntry? CompletedVoice { get; init; }
    public BattleVoiceEntry? NextStartedVoice { get; init; }
    /// <summary>
    /// Accepted and NextStartedVoice do not count toward Changed; NextStartedVoice only repeats the
    /// StartedVoice that ClearUnit sets.
    /// </summary>
    public bool Changed => Cleared || StartedVoice != null || StoppedVoice != null || QueuedVoice != null || CompletedVoice != null;
}

/// <summary>
/// Engine-free battle voice queue: one voice plays at a time, the rest wait ordered by priority
/// then arrival; a higher tier with PreemptLower replaces the current voice. Entrance voices are
/// staged and released together by <see cref="FlushEntranceVoices"/>.
/// </summary>
public sealed class BattleVoiceQueueState
{
    public const string DefaultTier = "role";
    public const int DefaultDurationMs = 3000;
    /// <summary>
    /// A voice at or above this priority mutes action sounds; the "skill" and "ultimate" tiers map
    /// to it.
    /// </summary>
    private const int SkillPriority = 200;

    /// <summary>
    /// At least 1; the limit counts pending entries only, not the active voice or the staged
    /// entrance voices.
    /// </summary>
    private readonly int _capacity;
    private readonly List<BattleVoiceEntry> _pending = new();
    private readonly List<(BattleVoiceOpPayload Payload, bool IsSummon)> _staged = new();
    private long _sequence;

    public BattleVoiceQueueState(int capacity = 32) => _capacity = Math.Max(1, capacity);

    public BattleVoiceEntry? ActiveVoice { get; private set; }
    public int PendingCount => _pending.Count;
    public bool HasActiveOrPending => ActiveVoice != null || _pending.Count > 0;
    public int StagedEntranceCount => _staged.Count;

    /// <summary>system 400 &gt; boss 300 &gt; skill 200 &gt; role 100 &gt; summon 50 &gt; ambient 0; a number is taken as is.</summary>
    public static int ResolvePriority(BattleVoiceOpPayload? payload)
    {
        // The tier is trimmed and lower-cased first, so " Boss " gives 300; a numeric tier such as
        // "250" is used as is, and a null payload or blank tier falls to role, 100.
        var tier = NormalizeTier(payload?.PriorityTier);
        if (int.TryParse(tier, out var numeric)) return numeric;
        return tier switch
        {
            "system" => 400,
            "boss" => 300,
            "skill" or "ultimate" => SkillPriority,
            "summon" => 50,
            "ambient" or "chatter" or "idle" => 0,
            _ => 100,
        };
    }

    public BattleVoiceEnqueueResult Enqueue(BattleVoiceOpPayload? payload)
    {
        // A null payload returns default: Accepted is false and Changed is false.
        if (payload == null) return default;
        if (payload.Clear)
        {
            // Clear with a positive unit removes that unit's pending and staged voices, and stops
            // the unit only if it is the active speaker.
            if (payload.Unit > 0)
            {
                var unitResult = ClearUnit(payload.Unit);
                // Cleared means the active voice went away; pending-only removals leave playback alone.
                return unitResult with { Accepted = true, Cleared = unitResult.StoppedVoice != null };
            }
            // Clear with unit 0 or a negative unit stops the active voice and empties both the
            // pending and staged lists.
            var stopped = ActiveVoice;
            ClearAll();
            return new BattleVoiceEnqueueResult { Accepted = true, Cleared = true, StoppedVoice = stopped };
        }
        var voiceId = payload.VoiceId?.Trim();
        // A blank voice id is refused before a sequence number is used up.
        if (string.IsNullOrEmpty(voiceId)) return default;

        var priority = ResolvePriority(payload);
        // A duration of 0 or less becomes 3000 ms, and a volume of 0 or less becomes 1.
        var entry = new BattleVoiceEntry
        {
            Sequence = ++_sequence,
            Unit = payload.Unit,
            VoiceId = voiceId,
            Tier = NormalizeTier(payload.PriorityTier),
            Priority = priority,
            Scene = payload.Scene?.Trim() ?? "",
            DurationMs = payload.DurationMs > 0 ? payload.DurationMs : DefaultDurationMs,
            Volume = payload.Volume > 0 ? payload.Volume : 1f,
            MuteActions = priority >= SkillPriority,
        };

        // An idle queue starts the new voice at once, whatever its priority.
        if (ActiveVoice == null)
        {
            ActiveVoice = entry;
            return new BattleVoiceEnqueueResult { Accepted = true, StartedVoice = entry };
        }
        // Preemption needs a strictly higher priority, so an equal priority waits in the queue;
        // the stopped voice is dropped, not put back in the queue.
        if (payload.PreemptLower && priority > ActiveVoice.Priority)
        {
            var stopped = ActiveVoice;
            ActiveVoice = entry;
            return new BattleVoiceEnqueueResult { Accepted = true, StartedVoice = entry, StoppedVoice = stopped };
        }
        if (_pending.Count >= _capacity)
        {
            // A full queue drops its lowest, newest entry, and only for a higher priority voice.
            var lowest = _pending[^1];
            // Example: the queue is full and its last entry has priority 100; a new voice at 100
            // is refused with default, while one at 200 evicts that entry.
            if (lowest.Priority >= priority) return default;
            _pending.RemoveAt(_pending.Count - 1);
        }
        // Inserting before the first strictly lower entry keeps arrival order among equal
        // priorities: a new 100 goes after the existing 100s and before any 50; with no lower
        // entry it is appended.
        var index = _pending.FindIndex(e => e.Priority < priority);
        _pending.Insert(index < 0 ? _pending.Count : index, entry);
        return new BattleVoiceEnqueueResult { Accepted = true, QueuedVoice = entry };
    }

    public bool StageEntranceVoice(BattleVoiceOpPayload? payload, bool isSummon)
    {
        // Clear payloads and blank ids are not staged, so a flush never replays a clear.
        if (payload == null || payload.Clear || string.IsNullOrWhiteSpace(payload.VoiceId)) return false;
        // One staged voice per unit; a later stage replaces the earlier one.
        if (payload.Unit > 0) _staged.RemoveAll(s => s.Payload.Unit == payload.Unit);
        // Voices with unit 0 or below skip the per-unit replacement, so several of them can be
        // staged together.
        _staged.Add((payload, isSummon));
        return true;
    }

    /// <summary>Enqueues every staged entrance voice, the preferred group (summon or not) first.</summary>
    public BattleVoiceEnqueueResult FlushEntranceVoices(bool preferSummon)
    {
        if (_staged.Count == 0) return default;
        // Each group keeps its staging order; ToList is needed because the Where sequences read
        // _staged lazily, and the Clear on the next line would otherwise empty them.
        var ordered = _staged.Where(s => s.IsSummon == preferSummon).Concat(_staged.Where(s => s.IsSummon != preferSummon)).ToList();
        _staged.Clear();
        var before = ActiveVoice;
        BattleVoiceEntry? queued = null;
        var accepted = false;
        foreach (var (payload, _) in ordered)
        {
            var r = Enqueue(payload);
            accepted |= r.Accepted;
            // Only the last queued entry is reported; any earlier ones are still in the pending
            // list.
            queued = r.QueuedVoice ?? queued;
        }
        // Start and stop are judged from the active voice before and after the flush, so a voice
        // that starts and is then preempted during the same flush is not reported, and
        // StoppedVoice is null if nothing was playing.
        var changedActive = !ReferenceEquals(before, ActiveVoice);
        return new BattleVoiceEnqueueResult
        {
            Accepted = accepted,
            StartedVoice = changedActive ? ActiveVoice : null,
            StoppedVoice = changedActive ? before : null,
            QueuedVoice = queued,
        };
    }

    public BattleVoiceEnqueueResult Advance(double deltaMs)
    {
        // With nothing active, the head of the pending list is promoted, if there is one, and
        // deltaMs is not counted toward it.
        if (ActiveVoice == null)
        {
            var started = StartNext();
            return new BattleVoiceEnqueueResult { StartedVoice = started };
        }
        // A negative delta counts as 0. Example: duration 3000, elapsed 2950 and a delta of 60
        // give 3010, so the voice completes and the next pending one starts in the same call.
        ActiveVoice.ElapsedMs += Math.Max(0, deltaMs);
        if (ActiveVoice.ElapsedMs < ActiveVoice.DurationMs) return default;
        var completed = ActiveVoice;
        ActiveVoice = null;
        return new BattleVoiceEnqueueResult { CompletedVoice = completed, StartedVoice = StartNext() };
    }

    public BattleVoiceEnqueueResult NotifyCurrentFinished(long sequence)
    {
        // A sequence that does not match the active voice, such as a finish signal for a voice
        // already preempted, changes nothing.
        if (ActiveVoice == null || ActiveVoice.Sequence != sequence) return default;
        var completed = ActiveVoice;
        ActiveVoice = null;
        return new BattleVoiceEnqueueResult { CompletedVoice = completed, StartedVoice = StartNext() };
    }

    /// <summary>Replaces the active voice's declared duration with the real stream length plus padding.</summary>
    public bool UpdateActiveDurationMs(long sequence, double durationMs, double paddingMs = 0)
    {
        // Example: a 2400 ms stream with 200 ms padding sets the duration to 2600; negative
        // padding counts as 0, and a length of 0 or less is refused.
        if (ActiveVoice == null || ActiveVoice.Sequence != sequence || durationMs <= 0) return false;
        ActiveVoice.DurationMs = durationMs + Math.Max(0, paddingMs);
        return true;
    }

    /// <summary>True while a muting voice plays; unit 0 asks for any unit.</summary>
    public bool ShouldMuteActionSfx(int unitId = 0)
        => ActiveVoice is { MuteActions: true } active && (unitId <= 0 || active.Unit <= 0 || active.Unit == unitId);

    /// <summary>
    /// The unit's pending and staged voices are removed even when it is not speaking; only then
    /// does the method return default, with Accepted false.
    /// </summary>
    public BattleVoiceEnqueueResult ClearUnit(int unitId)
    {
        _pending.RemoveAll(e => e.Unit == unitId);
        _staged.RemoveAll(s => s.Payload.Unit == unitId);
        if (ActiveVoice == null || ActiveVoice.Unit != unitId) return default;
        var stopped = ActiveVoice;
        ActiveVoice = null;
        // The next pending voice starts at once and is reported in both StartedVoice and
        // NextStartedVoice.
        var next = StartNext();
        return new BattleVoiceEnqueueResult { Accepted = true, StoppedVoice = stopped, StartedVoice = next, NextStartedVoice = next };
    }

    public void ClearAll()
    {
        // The sequence counter is kept, so sequence numbers stay unique across clears.
        ActiveVoice = null;
        _pending.Clear();
        _staged.Clear();
    }

    /// <summary>
    /// The pending list is sorted with the highest priority first, so index 0 plays next.
    /// </summary>
    private BattleVoiceEntry? StartNext()
    {
        if (_pending.Count == 0) return null;
        ActiveVoice = _pending[0];
        _pending.RemoveAt(0);
        return ActiveVoice;
    }

    private static string NormalizeTier(string? tier)
        => string.IsNullOrWhiteSpace(tier) ? DefaultTier : tier.Trim().ToLowerInvariant();
}
