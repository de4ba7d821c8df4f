/*
 * Keeps process-wide battle visual data in one static cache: actor clips (indexed by unit number,
 * actor file and model key), resolved sounds, buff visuals, shared visual rules, a JSON string,
 * and initial visual snapshots keyed by battle id. All state, including the request queues and
 * timers, is read and written only under the single `Gate` lock. Data arrives through the
 * bootstrap `Ingest` or the narrower `Ingest*` methods and is read through the `TryGet*`
 * accessors. Missing sounds and buff visuals can be requested instead. Requests collect in pending
 * sets, and a one-shot timer flushes them in batched server calls. Results are stored, misses get
 * a timed cool-off, and callbacks and notifications fire after the lock is released.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DORSAREN.Net;
using Godot;
using Lordemex.SharedLogic.Network.Dto.Game;

namespace Lordemex.Client.Battle.Visual;

/// <summary>
/// Sounds, buff visuals, common rules and cool-offs survive `ClearBattleScoped`. Actor clips, the
/// JSON string and snapshots do not.
/// </summary>
public static class BattleVisualCache
{
    /// <summary>
    /// The single lock for every field below, including the pending and in-flight sets and both
    /// timer fields.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// `TryGetActorClip` never looks up unit number 0. `IngestActorClip` never stores under 0, but
    /// bootstrap `Ingest` stores its keys as given.
    /// </summary>
    private static readonly Dictionary<int, BattleActorClipViewDto> ActorClipsByUnit = new();
    /// <summary>
    /// Keys pass through `NormalizeActorFile` on both store and lookup. The comparison is ordinal,
    /// so case still matters.
    /// </summary>
    private static readonly Dictionary<string, BattleActorClipViewDto> ActorClipsByFile = new(StringComparer.Ordinal);
    /// <summary>
    /// Model keys are stored and looked up exactly as given, with no normalization.
    /// </summary>
    private static readonly Dictionary<string, BattleActorClipViewDto> ActorClipsByModel = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, ResolvedSoundClipDto> Sounds = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, BuffVisualViewDto> BuffVisuals = new(StringComparer.Ordinal);
    /// <summary>
    /// Keys are battle ids trimmed by `NormalizeBattleId`. A later snapshot for the same id
    /// replaces the earlier one.
    /// </summary>
    private static readonly Dictionary<string, BattleVisualSnapshotDto> InitialVisualSnapshotsByBattleId = new(StringComparer.Ordinal);
    private static BattleCommonVisualDto? _common;
    private static string? _jiuliSanLianJson;
    /// <summary>
    /// Holds at most one snapshot whose `BattleId` was blank. A newer unscoped snapshot overwrites
    /// it.
    /// </summary>
    private static BattleVisualSnapshotDto? _unscopedInitialVisualSnapshot;
    /// <summary>
    /// Id of the scoped snapshot stored most recently. It is the default when no battle id is asked
    /// for.
    /// </summary>
    private static string? _latestInitialVisualSnapshotBattleId;

    // --- Batch-resolve dedup / queue state ---
    private static readonly Dictionary<string, List<Action>> PendingSoundCallbacks = new(StringComparer.Ordinal);
    /// <summary>
    /// Keys inside a running request. Flushes skip them, and new requests for them do not start a
    /// timer.
    /// </summary>
    private static readonly HashSet<string> InFlightSounds = new(StringComparer.Ordinal);
    /// <summary>
    /// `Environment.TickCount64` deadline per key. Before it passes, requests for that key are
    /// dropped without queuing or calling back.
    /// </summary>
    private static readonly Dictionary<string, long> SoundNegativeUntilMs = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds individual alias spellings, not the caller's raw keys. Being a set, it collapses
    /// duplicates.
    /// </summary>
    private static readonly HashSet<string> PendingBuffKeys = new(StringComparer.Ordinal);
    private static readonly HashSet<string> InFlightBuffs = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, long> BuffNegativeUntilMs = new(StringComparer.Ordinal);
    private const int BatchWindowMs = 16;       // ~1 frame debounce window
    private const long NegativeTtlMs = 15000;    // 15s cool-off for definitively missing keys
    /// <summary>
    /// Non-null only while a flush is scheduled. Creation checks for null under the lock, so at
    /// most one timer per kind exists, and each flush disposes and nulls it first.
    /// </summary>
    private static System.Threading.Timer? _soundFlushTimer;
    private static System.Threading.Timer? _buffFlushTimer;

    /// <summary>Invoked when buff visuals are updated.</summary>
    internal static event Action? BuffVisualsUpdated;
    /// <summary>
    /// Catches any exception from the event's invocation list and logs it as a warning instead of
    /// letting it reach the caller.
    /// </summary>
    internal static void InvokeBuffVisualsUpdatedInternal()
    {
        try { BuffVisualsUpdated?.Invoke(); }
        catch (Exception ex) { GameLog.W("[BattleVisualCache] BuffVisualsUpdated subscriber error: " + ex.Message); }
    }

    /// <summary>
    /// Returns the stored reference under the lock. `Ingest` replaces the object rather than
    /// mutating it, so a reference already read does not change.
    /// </summary>
    public static BattleCommonVisualDto? Common
    {
        get
        {
            lock (Gate)
            {
                return _common;
            }
        }
    }

    public static string? JiuLiSanLianJson
    {
        get
        {
            lock (Gate)
            {
                return _jiuliSanLianJson;
            }
        }
    }

    /// <summary>
    /// Resets per-battle data only. Sounds, buff visuals, common rules and both negative cool-off
    /// maps are kept.
    /// </summary>
    public static void ClearBattleScoped()
    {
        lock (Gate)
        {
            ActorClipsByUnit.Clear();
            ActorClipsByFile.Clear();
            ActorClipsByModel.Clear();
            _jiuliSanLianJson = null;
            InitialVisualSnapshotsByBattleId.Clear();
            _unscopedInitialVisualSnapshot = null;
            _latestInitialVisualSnapshotBattleId = null;
        }
    }

    /// <summary>
    /// Merges a bootstrap payload. Entries with null values (and, for sounds and buffs, blank keys)
    /// are skipped, existing keys are overwritten, and keys missing from the payload stay as they
    /// were.
    /// </summary>
    public static void Ingest(BattleVisualBootstrapDto? dto)
    {
        if (dto is null)
        {
            return;
        }

        // Defer the buff-visuals notification until AFTER the lock block completes.
        // If a subscriber calls back into this cache (TryGetBuffVisual/TryGetSound),
        // firing inside lock(Gate) would block those calls for the subscriber's
        // entire synchronous execution.
        bool buffUpdatePending = false;
        lock (Gate)
        {
            if (dto.ActorClips is not null)
            {
                foreach (var kvp in dto.ActorClips)
                {
                    if (kvp.Value is null)
                    {
                        continue;
                    }

                    // Only the unit-number index is fed here. The file and model indexes are
                    // filled only by `IngestActorClip`.
                    ActorClipsByUnit[kvp.Key] = kvp.Value;
                }
            }

            if (dto.Sounds is not null)
            {
                foreach (var kvp in dto.Sounds)
                {
                    if (kvp.Value is null || string.IsNullOrWhiteSpace(kvp.Key))
                    {
                        continue;
                    }

                    Sounds[kvp.Key] = kvp.Value;
                    // Earlier resolves may have recorded a short negative
                    // cool-off; do not leave this key hidden after bootstrap resolves it.
                    SoundNegativeUntilMs.Remove(kvp.Key);
                }
            }

            if (dto.BuffVisuals is not null)
            {
                foreach (var kvp in dto.BuffVisuals)
                {
                    if (kvp.Value is null || string.IsNullOrWhiteSpace(kvp.Key))
                    {
                        continue;
                    }
                    BuffVisuals[kvp.Key] = kvp.Value;
                    // Clear stale negative entries for the key itself AND every known alias,
                    // so a prior status-name miss cannot block fresh data for either spelling.
                    ClearBuffNegativeAliasesLocked(kvp.Key);
                    // Set for any stored entry, even one equal to what was already cached, so one
                    // stored buff is enough to trigger the notification.
                    buffUpdatePending = true;
                }
            }

            // Example: stored `DeathRuleJson` is "a"; incoming has `DamageNumberJson` "b" and
            // `DeathRuleJson` null. The result keeps "a" and takes "b". `IngestCommon`, by
            // contrast, replaces the whole object.
            if (dto.Common is not null)
            {
                // Per-sub-field FALLBACK merge: keep the previously stored value when
                // the incoming value is null. Prevents partial updates from clobbering rules.
                var merged = new BattleCommonVisualDto
                {
                    DamageNumberJson = dto.Common.DamageNumberJson ?? _common?.DamageNumberJson,
                    DeathRuleJson = dto.Common.DeathRuleJson ?? _common?.DeathRuleJson,
                    MeleeRuleJson = dto.Common.MeleeRuleJson ?? _common?.MeleeRuleJson,
                };
                _common = merged;
            }

            // A blank value leaves the stored JSON untouched. Only `ClearBattleScoped` resets it
            // to null.
            if (!string.IsNullOrWhiteSpace(dto.JiuLiSanLianJson))
            {
                _jiuliSanLianJson = dto.JiuLiSanLianJson;
            }

            if (dto.InitialVisualSnapshot is not null)
            {
                StoreInitialVisualSnapshotLocked(dto.InitialVisualSnapshot);
            }
        }

        // Fire outside lock: any subscriber callback into the cache must not block.
        if (buffUpdatePending)
        {
            // The notification goes through `OfficialBuffIconLoader` rather than raising
            // `BuffVisualsUpdated` here.
            OfficialBuffIconLoader.NotifyBuffVisualsUpdated();
        }
    }

    /// <summary>
    /// Follows the same storage rule as the snapshot branch of `Ingest`: scoped by trimmed
    /// `BattleId`, or into the single unscoped slot when the id is blank.
    /// </summary>
    public static void IngestInitialVisualSnapshot(BattleVisualSnapshotDto snapshot)
    {
        if (snapshot is null)
        {
            return;
        }

        lock (Gate)
        {
            StoreInitialVisualSnapshotLocked(snapshot);
        }
    }

    /// <summary>
    /// 窥视共享的初始可视快照，但不会移除。
    /// </summary>
    public static BattleVisualSnapshotDto? PeekInitialVisualSnapshot(string? expectedBattleId = null)
    {
        // Uses the same lookup order as `TryConsumeInitialVisualSnapshot` but removes nothing and
        // leaves the latest id unchanged.
        lock (Gate)
        {
            return FindInitialVisualSnapshotLocked(expectedBattleId, out _);
        }
    }

    public static bool TryConsumeInitialVisualSnapshot(out BattleVisualSnapshotDto? snapshot)
        => TryConsumeInitialVisualSnapshot(null, null, out snapshot);

    public static bool TryConsumeInitialVisualSnapshot(string? expectedBattleId, out BattleVisualSnapshotDto? snapshot)
        => TryConsumeInitialVisualSnapshot(expectedBattleId, null, out snapshot);

    /// <summary>
    /// Finds a candidate, lets `canConsume` veto it (the predicate runs while `Gate` is held), and
    /// only then removes it. A vetoed or missing candidate leaves every snapshot in place.
    /// </summary>
    public static bool TryConsumeInitialVisualSnapshot(
        string? expectedBattleId,
        Func<BattleVisualSnapshotDto, bool>? canConsume,
        out BattleVisualSnapshotDto? snapshot)
    {
        lock (Gate)
        {
            var candidate = FindInitialVisualSnapshotLocked(expectedBattleId, out var matchedBattleKey);
            if (candidate is null)
            {
                snapshot = null;
                return false;
            }

            if (canConsume is not null && !canConsume(candidate))
            {
                snapshot = null;
                return false;
            }

            // `matchedBattleKey` is non-null only for scoped hits. If the removed id was the
            // latest, the latest becomes whichever key the dictionary enumerates last, or null
            // when none remain.
            if (matchedBattleKey is not null)
            {
                InitialVisualSnapshotsByBattleId.Remove(matchedBattleKey);
                if (string.Equals(_latestInitialVisualSnapshotBattleId, matchedBattleKey, StringComparison.Ordinal))
                {
                    _latestInitialVisualSnapshotBattleId = InitialVisualSnapshotsByBattleId.Keys.LastOrDefault();
                }
            }
            else
            {
                // A null key means the candidate came from the unscoped slot. This happens when
                // the requested id had no scoped entry or nothing scoped existed.
                _unscopedInitialVisualSnapshot = null;
            }

            snapshot = candidate;
            return true;
        }
    }

    /// <summary>移除一个初始可视快照。</summary>
    public static bool ClearInitialVisualSnapshot(string? expectedBattleId = null)
    {
        lock (Gate)
        {
            // With an id, only that scoped entry is removed, and the unscoped slot is left even
            // when the id is missing. Without an id, only the unscoped slot is cleared, never
            // scoped entries.
            var bid = NormalizeBattleId(expectedBattleId);
            if (bid is not null)
            {
                var removed = InitialVisualSnapshotsByBattleId.Remove(bid);
                if (removed && string.Equals(_latestInitialVisualSnapshotBattleId, bid, StringComparison.Ordinal))
                {
                    _latestInitialVisualSnapshotBattleId = InitialVisualSnapshotsByBattleId.Keys.LastOrDefault();
                }

                return removed;
            }

            if (_unscopedInitialVisualSnapshot is not null)
            {
                _unscopedInitialVisualSnapshot = null;
                return true;
            }

            return false;
        }
    }

    /// <summary>清空所有初始可视快照。</summary>
    public static void ClearAllInitialVisualSnapshots()
    {
        lock (Gate)
        {
            InitialVisualSnapshotsByBattleId.Clear();
            _unscopedInitialVisualSnapshot = null;
            _latestInitialVisualSnapshotBattleId = null;
        }
    }

    /// <summary>
    /// The caller must hold `Gate`. A scoped store always becomes the latest, while an unscoped
    /// store leaves the latest id as it was.
    /// </summary>
    private static void StoreInitialVisualSnapshotLocked(BattleVisualSnapshotDto snapshot)
    {
        var battleId = NormalizeBattleId(snapshot.BattleId);
        if (battleId is not null)
        {
            InitialVisualSnapshotsByBattleId[battleId] = snapshot;
            _latestInitialVisualSnapshotBattleId = battleId;
            return;
        }

        _unscopedInitialVisualSnapshot = snapshot;
    }

    /// <summary>
    /// Example: scoped "B1" and an unscoped snapshot U are stored. Asking for " B1 " returns B1.
    /// Asking for "B2" returns U with a null key. Asking with no id returns the latest, B1.
    /// </summary>
    private static BattleVisualSnapshotDto? FindInitialVisualSnapshotLocked(
        string? expectedBattleId,
        out string? matchedBattleKey)
    {
        var bid = NormalizeBattleId(expectedBattleId);
        if (bid is not null)
        {
            if (InitialVisualSnapshotsByBattleId.TryGetValue(bid, out var matched))
            {
                matchedBattleKey = bid;
                return matched;
            }

            if (_unscopedInitialVisualSnapshot is not null)
            {
                matchedBattleKey = null;
                return _unscopedInitialVisualSnapshot;
            }

            matchedBattleKey = null;
            return null;
        }

        // The latest id is tried first. After that comes any scoped entry, and the unscoped slot
        // comes last.
        if (_latestInitialVisualSnapshotBattleId is not null
            && InitialVisualSnapshotsByBattleId.TryGetValue(_latestInitialVisualSnapshotBattleId, out var latest))
        {
            matchedBattleKey = _latestInitialVisualSnapshotBattleId;
            return latest;
        }

        foreach (var kvp in InitialVisualSnapshotsByBattleId)
        {
            matchedBattleKey = kvp.Key;
            return kvp.Value;
        }

        matchedBattleKey = null;
        return _unscopedInitialVisualSnapshot;
    }

    /// <summary>
    /// Maps null, empty or whitespace ids to null and trims the rest, so " B1 " and "B1" address
    /// the same entry.
    /// </summary>
    private static string? NormalizeBattleId(string? battleId)
        => string.IsNullOrWhiteSpace(battleId) ? null : battleId.Trim();

    /// <summary>
    /// Stores one clip under up to three independent keys. Example: `(0, clip, "\\actors\\a.x",
    /// null)` stores it only under "actors/a.x".
    /// </summary>
    public static void IngestActorClip(
        int unitNumber,
        BattleActorClipViewDto? clip,
        string? actorFile = null,
        string? modelKey = null)
    {
        if (clip is null)
        {
            return;
        }

        lock (Gate)
        {
            if (unitNumber != 0)
            {
                ActorClipsByUnit[unitNumber] = clip;
            }

            if (!string.IsNullOrWhiteSpace(actorFile))
            {
                ActorClipsByFile[NormalizeActorFile(actorFile)] = clip;
            }

            if (!string.IsNullOrWhiteSpace(modelKey))
            {
                ActorClipsByModel[modelKey] = clip;
            }
        }
    }

    /// <summary>
    /// Replaces the whole object, so null sub-fields here erase values that `Ingest`'s per-field
    /// merge would have kept.
    /// </summary>
    public static void IngestCommon(BattleCommonVisualDto? common)
    {
        if (common is null)
        {
            return;
        }

        lock (Gate)
        {
            _common = common;
        }
    }

    public static void IngestJiuLiSanLianJson(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return;
        }

        lock (Gate)
        {
            _jiuliSanLianJson = json;
        }
    }

    /// <summary>
    /// Unlike `Ingest`, this leaves `SoundNegativeUntilMs` alone. `RequestSoundAsync` checks
    /// `Sounds` before the cool-off, though, so a stored key is still served at once.
    /// </summary>
    public static void IngestSounds(IReadOnlyDictionary<string, ResolvedSoundClipDto>? sounds)
    {
        if (sounds is null)
        {
            return;
        }

        lock (Gate)
        {
            foreach (var kvp in sounds)
            {
                if (kvp.Value is null || string.IsNullOrWhiteSpace(kvp.Key))
                {
                    continue;
                }

                Sounds[kvp.Key] = kvp.Value;
            }
        }
    }

    /// <summary>
    /// Lookup priority is unit number, then normalized actor file, then model key, and the first
    /// hit wins. Every ingest path rejects null clips, so `true` implies a non-null clip.
    /// </summary>
    public static bool TryGetActorClip(
        int unitNumber,
        string? actorFile,
        string? modelKey,
        out BattleActorClipViewDto? clip)
    {
        lock (Gate)
        {
            if (unitNumber != 0 && ActorClipsByUnit.TryGetValue(unitNumber, out clip))
            {
                return true;
            }

            if (!string.IsNullOrWhiteSpace(actorFile)
                && ActorClipsByFile.TryGetValue(NormalizeActorFile(actorFile), out clip))
            {
                return true;
            }

            if (!string.IsNullOrWhiteSpace(modelKey)
                && ActorClipsByModel.TryGetValue(modelKey, out clip))
            {
                return true;
            }

            clip = null;
            return false;
        }
    }

    /// <summary>
    /// An exact ordinal key match with no alias expansion, unlike the buff lookup.
    /// </summary>
    public static bool TryGetSound(string? key, out ResolvedSoundClipDto? clip)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            clip = null;
            return false;
        }

        lock (Gate)
        {
            return Sounds.TryGetValue(key, out clip);
        }
    }

    internal static bool TryGetBuffVisual(string? statusName, out BuffVisualViewDto? dto)
    {
        dto = null;
        if (string.IsNullOrWhiteSpace(statusName))
        {
            return false;
        }

        lock (Gate)
        {
            return TryGetBuffVisualLocked(statusName, out dto);
        }
    }

    /// <summary>
    /// Look up buff visual across all alias spellings. The cache may store under the
    /// canonical name while the caller queries with an aliased name (e.g. server stores
    /// "力劈华山" but client sends "-力劈华山" from a status event).
    /// </summary>
    private static bool TryGetBuffVisualLocked(string statusName, out BuffVisualViewDto? dto)
    {
        dto = null;
        // The caller must hold `Gate`. The first alias, in enumeration order, that is present in
        // `BuffVisuals` decides the result.
        foreach (var alias in OfficialBuffIconLoader.EnumerateStatusAliases(statusName))
        {
            if (BuffVisuals.TryGetValue(alias, out dto))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Clear negative cache entries for a status key and ALL its known aliases
    /// in the same alias group. Needed because the negative cache is keyed by
    /// exact status name — a prior miss for "-法术暴击" must be cleared when the
    /// server later provides visual data for "法术暴击" (which aliases back to
    /// the same logical status and should serve both spellings).
    /// </summary>
    private static void ClearBuffNegativeAliasesLocked(string statusKey)
    {
        // The key is removed directly, independent of what the alias enumeration yields for it.
        BuffNegativeUntilMs.Remove(statusKey);
        foreach (var alias in OfficialBuffIconLoader.EnumerateStatusAliases(statusKey))
        {
            BuffNegativeUntilMs.Remove(alias);
        }
    }

    // --- Batch-resolve public API ---

    /// <summary>
    /// Queue an async sound-resolve for one key. If already cached, onResolved is
    /// dispatched to the main thread right away.
    /// Multiple keys queued within 16ms are merged into one request.
    /// </summary>
    public static void RequestSoundAsync(string key, Action? onResolved = null)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            return;
        }

        // Skip the server resolve for official UI SFX keys; these are resolved
        // locally, and asking the server would only produce negative cache entries.
        if (OfficialStaticUiAssets.HasUiSfx(key))
        {
            return;
        }

        lock (Gate)
        {
            // Already have it?
            if (Sounds.ContainsKey(key))
            {
                if (onResolved != null)
                {
                    DispatchMainThread(onResolved);
                }
                return;
            }

            // `TickCount64` is monotonic milliseconds, so cool-off deadlines are unaffected by
            // wall-clock changes.
            var now = System.Environment.TickCount64;

            // In negative cool-off?
            if (SoundNegativeUntilMs.TryGetValue(key, out var neg) && now < neg)
            {
                return;
            }

            // Add to pending callbacks
            if (!PendingSoundCallbacks.TryGetValue(key, out var callbacks))
            {
                callbacks = new List<Action>();
                PendingSoundCallbacks[key] = callbacks;
            }
            // Delegate equality decides duplicates, so the same method on the same target is
            // queued once per key.
            if (onResolved != null && !callbacks.Contains(onResolved))
            {
                callbacks.Add(onResolved);
            }

            // If not in-flight, start the flush timer
            if (!InFlightSounds.Contains(key) && _soundFlushTimer == null)
            {
                // A one-shot timer fires once, `BatchWindowMs` later, on a thread-pool thread. The
                // `Task` returned by `FlushSoundsAsync` is discarded by the timer callback.
                _soundFlushTimer = new System.Threading.Timer(_ => FlushSoundsAsync(), null, BatchWindowMs, Timeout.Infinite);
            }
        }
    }

    /// <summary>
    /// Queue a buff-visual resolve for one or more keys. Already-cached keys are skipped.
    /// Negative-cached keys are skipped. Duplicate keys are deduped.
    /// </summary>
    internal static void RequestBuffVisualsAsync(IEnumerable<string> keys)
    {
        if (keys is null)
        {
            return;
        }

        // One timestamp is used for every key in this call.
        var now = System.Environment.TickCount64;
        bool anyQueued = false;

        lock (Gate)
        {
            foreach (var key in keys)
            {
                if (string.IsNullOrWhiteSpace(key))
                {
                    continue;
                }

                // Already have it (check aliases too)?
                if (TryGetBuffVisualLocked(key, out _))
                {
                    continue;
                }

                // Expand to alias variants and check each independently
                // (e.g. "力劈华山" may be in negative cache while "-力劈华山" is not)
                foreach (var alias in OfficialBuffIconLoader.EnumerateStatusAliases(key))
                {
                    if (BuffVisuals.ContainsKey(alias))
                    {
                        continue;
                    }

                    if (BuffNegativeUntilMs.TryGetValue(alias, out var neg) && now < neg)
                    {
                        continue;
                    }

                    // In-flight aliases are not re-queued, and no callback waits on them. Callers
                    // learn of new data only through the buff-visuals notification.
                    if (!InFlightBuffs.Contains(alias))
                    {
                        if (PendingBuffKeys.Add(alias))
                        {
                            anyQueued = true;
                        }
                    }
                }
            }

            // The timer starts only when this call added at least one new alias.
            if (anyQueued && _buffFlushTimer == null)
            {
                _buffFlushTimer = new System.Threading.Timer(_ => FlushBuffsAsync(), null, BatchWindowMs, Timeout.Infinite);
            }
        }
    }

    // --- Flush implementations ---

    private static async Task FlushSoundsAsync()
    {
        // Take the batch out under lock
        List<string> batchKeys;
        Dictionary<string, List<Action>> cbSnapshot;

        lock (Gate)
        {
            // The timer field is cleared first, so requests arriving during this flush can
            // schedule the next one.
            _soundFlushTimer?.Dispose();
            _soundFlushTimer = null;

            if (PendingSoundCallbacks.Count == 0)
            {
                return;
            }

            var ns = DORSAREN.Autoload.NetworkAutoload.Instance;
            if (ns == null || !ns.IsOpen)
            {
                // With no open connection, every queued callback is discarded uncalled and no
                // cool-off is recorded, so later requests may retry.
                PendingSoundCallbacks.Clear();
                return;
            }

            int maxKeys = ModelBindingClient.GetMaxKeysForKind("battle_sound");
            // At most `maxKeys` non-in-flight keys are sent per request. The rest stay pending for
            // the follow-up timer.
            batchKeys = PendingSoundCallbacks.Keys
                .Where(k => !InFlightSounds.Contains(k))
                .Take(maxKeys)
                .ToList();
            // Every pending key is in flight, so nothing is sent and no timer is rescheduled.
            // Those keys stay pending until their in-flight request finishes and takes them.
            if (batchKeys.Count == 0)
            {
                return;
            }

            // Callback lists are copied and the pending entries removed, so callbacks registered
            // during the await land in a fresh pending list and are merged below.
            cbSnapshot = new Dictionary<string, List<Action>>(StringComparer.Ordinal);
            foreach (var key in batchKeys)
            {
                InFlightSounds.Add(key);
                if (PendingSoundCallbacks.TryGetValue(key, out var list))
                {
                    cbSnapshot[key] = new List<Action>(list);
                    PendingSoundCallbacks.Remove(key);
                }
            }

            // If more pending, schedule next flush
            if (PendingSoundCallbacks.Count > 0)
            {
                _soundFlushTimer = new System.Threading.Timer(_ => FlushSoundsAsync(), null, BatchWindowMs, Timeout.Infinite);
            }
        }

        try
        {
            var nsb = DORSAREN.Autoload.NetworkAutoload.Instance;
            if (nsb == null || !nsb.IsOpen)
            {
                return;
            }

            var response = await ModelBindingClient.ResolveRuntimeVisualAsync(
                new ResolveRuntimeVisualRequestDto
                {
                    Kind = "battle_sound",
                    Keys = batchKeys,
                },
                8000).ConfigureAwait(false);

            var now = System.Environment.TickCount64;
            var toInvoke = new List<Action>();

            lock (Gate)
            {
                // Clear in-flight marks
                foreach (var key in batchKeys)
                {
                    InFlightSounds.Remove(key);
                }

                // Store resolved
                if (response?.Success == true && response.Sounds is not null)
                {
                    foreach (var kvp in response.Sounds)
                    {
                        if (kvp.Value is not null)
                        {
                            Sounds[kvp.Key] = kvp.Value;
                            SoundNegativeUntilMs.Remove(kvp.Key);
                        }
                    }
                }

                // Collect callbacks
                foreach (var key in batchKeys)
                {
                    if (Sounds.ContainsKey(key))
                    {
                        if (cbSnapshot.TryGetValue(key, out var list))
                        {
                            toInvoke.AddRange(list);
                        }
                        if (PendingSoundCallbacks.TryGetValue(key, out var late))
                        {
                            // Late callbacks are skipped when the same delegate is already
                            // collected, so one registration is not run twice.
                            toInvoke.AddRange(late.Where(cb => !toInvoke.Contains(cb)));
                        }
                    }
                    else
                    {
                        SoundNegativeUntilMs[key] = now + NegativeTtlMs;
                    }
                    PendingSoundCallbacks.Remove(key);
                }
            }

            // Dispatch outside lock
            if (toInvoke.Count > 0)
            {
                // All callbacks run in one deferred main-thread call. Each is wrapped, so one
                // throwing callback does not stop the rest.
                DispatchMainThread(() =>
                {
                    foreach (var cb in toInvoke)
                    {
                        try { cb(); }
                        catch (Exception ex) { GameLog.W("[BattleVisualCache] sound callback error: " + ex.Message); }
                    }
                });
            }
        }
        catch (Exception ex)
        {
            // On failure, every key in the batch leaves the in-flight set, cools off, and loses
            // its remaining pending callbacks, none of which are invoked.
            lock (Gate)
            {
                var now = System.Environment.TickCount64;
                foreach (var key in batchKeys)
                {
                    InFlightSounds.Remove(key);
                    SoundNegativeUntilMs[key] = now + NegativeTtlMs;
                    PendingSoundCallbacks.Remove(key);
                }
            }
            GameLog.W("[BattleVisualCache] ResolveRuntimeVisualRequest(battle_sound) failed: " + ex.Message);
        }
    }

    private static async Task FlushBuffsAsync()
    {
        List<string> batchKeys;

        lock (Gate)
        {
            // Same ordering as the sound flush: clearing the timer first lets new requests
            // schedule another flush.
            _buffFlushTimer?.Dispose();
            _buffFlushTimer = null;

            if (PendingBuffKeys.Count == 0)
            {
                return;
            }

            var ns = DORSAREN.Autoload.NetworkAutoload.Instance;
            if (ns == null || !ns.IsOpen)
            {
                // With no open connection, queued aliases are dropped without a cool-off.
                PendingBuffKeys.Clear();
                return;
            }

            int maxKeys = ModelBindingClient.GetMaxKeysForKind("buff_visuals");
            // Keys are taken in the set's enumeration order, up to the per-kind cap.
            batchKeys = PendingBuffKeys.Take(maxKeys).ToList();
            foreach (var key in batchKeys)
            {
                PendingBuffKeys.Remove(key);
                InFlightBuffs.Add(key);
            }

            if (PendingBuffKeys.Count > 0)
            {
                _buffFlushTimer = new System.Threading.Timer(_ => FlushBuffsAsync(), null, BatchWindowMs, Timeout.Infinite);
            }
        }

        // Read after the `finally` block, so a notification fires only when this flush stored at
        // least one entry.
        bool anyAdded = false;
        try
        {
            var ns = DORSAREN.Autoload.NetworkAutoload.Instance;
            if (ns == null || !ns.IsOpen)
            {
                return;
            }

            var response = await ModelBindingClient.ResolveRuntimeVisualAsync(
                new ResolveRuntimeVisualRequestDto
                {
                    Kind = "buff_visuals",
                    Keys = batchKeys,
                },
                8000).ConfigureAwait(false);

            var now = System.Environment.TickCount64;

            lock (Gate)
            {
                if (response?.Success == true && response.BuffVisuals is not null)
                {
                    foreach (var kvp in response.BuffVisuals)
                    {
                        if (kvp.Value is not null && !string.IsNullOrWhiteSpace(kvp.Key))
                        {
                            BuffVisuals[kvp.Key] = kvp.Value;
                            // Clear stale negative entries for the key + every known alias
                            // (see ClearBuffNegativeAliasesLocked docstring for full rationale).
                            ClearBuffNegativeAliasesLocked(kvp.Key);
                            anyAdded = true;
                        }
                    }
                }

                // Add to negative cache any requested key still missing (check aliases)
                foreach (var key in batchKeys)
                {
                    if (!TryGetBuffVisualLocked(key, out _))
                    {
                        BuffNegativeUntilMs[key] = now + NegativeTtlMs;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Keys already resolvable through some alias escape the cool-off even when the request
            // itself threw.
            lock (Gate)
            {
                var now = System.Environment.TickCount64;
                foreach (var key in batchKeys)
                {
                    if (!TryGetBuffVisualLocked(key, out _))
                    {
                        BuffNegativeUntilMs[key] = now + NegativeTtlMs;
                    }
                }
            }
            GameLog.W("[BattleVisualCache] ResolveRuntimeVisualRequest(buff_visuals) failed: " + ex.Message);
        }
        finally
        {
            // Runs on every path, including the early return for a closed connection, so no alias
            // stays marked in flight.
            lock (Gate)
            {
                foreach (var key in batchKeys)
                {
                    InFlightBuffs.Remove(key);
                }
            }
        }

        // Fire the buff-visuals notification outside lock to avoid blocking
        // if a subscriber calls back into TryGetBuffVisual/TryGetSound (which take the same lock).
        if (anyAdded)
        {
            OfficialBuffIconLoader.NotifyBuffVisualsUpdated();
        }
    }

    /// <summary>
    /// A blank or missing hash yields an empty string. A library-known path is preferred. Otherwise
    /// the path is built from the hash plus `Format`, or `fallbackExt` when `Format` is blank; for
    /// example, hash "abc" with no format ends in "abc.sp".
    /// </summary>
    internal static string BuildAssetPath(OfficialAssetRefDto? assetRef, string fallbackExt = "sp")
    {
        if (assetRef is null || string.IsNullOrWhiteSpace(assetRef.Sha256))
        {
            return string.Empty;
        }

        var desc = OfficialAssetLibrary.Describe(assetRef.Sha256);
        if (!string.IsNullOrWhiteSpace(desc.AssetPath))
        {
            return desc.AssetPath;
        }

        var ext = string.IsNullOrWhiteSpace(assetRef.Format) ? fallbackExt : assetRef.Format;
        return $"client/assets/官服原始/{assetRef.Sha256}.{ext}";
    }

    private static string NormalizeActorFile(string actorFile)
        => actorFile.Replace('\\', '/').TrimStart('/');

    /// <summary>
    /// `CallDeferred` queues the call for the main thread's idle time. If queuing throws, the
    /// action is dropped and a warning is logged.
    /// </summary>
    private static void DispatchMainThread(Action action)
    {
        try
        {
            Callable.From(action).CallDeferred();
        }
        catch (Exception ex)
        {
            GameLog.W("[BattleVisualCache] MainThread dispatch skipped: " + ex.Message);
        }
    }
}
