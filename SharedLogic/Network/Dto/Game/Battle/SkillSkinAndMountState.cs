/*
 * Holds per-unit skill-skin choices, battle mounts and avatar effects without any engine
 * dependency. ResolveSkinForPlayback picks a set id from the request, the unit's worn skins or its
 * default set. It then checks a lock table, the skin index and a caller-supplied probe of the
 * first layer, and returns either the skin or a fallback to the base asset.
 * DowngradeLockedSkinToFallback records a failure so the same unit, BaseMid and set fall back at
 * once until SetSkinIndex drops the locks. Timeline ops, stance snapshots and Advance keep the
 * ride and avatar-effect collections current, and ClearUnit and ClearAll discard state.
 */
using Lordemex.SharedLogic.Presentation;

namespace Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>
/// None marks a decision that uses the skin; every other value names the first check
/// ResolveSkinForPlayback failed, or the reason passed to DowngradeLockedSkinToFallback.
/// </summary>
public enum SkinFallbackReason
{
    None,
    NoSkinSelected,
    NotInIndex,
    AssetMissing,
    DecodeFailed,
    DirectionMismatch,
    FrameMismatch,
}

/// <summary>What probing one skin layer's asset found.</summary>
public sealed class SkinCandidateProbe
{
    public bool AssetExists { get; init; }
    public bool DecodeSucceeded { get; init; }
    public int DirectionCount { get; init; }
    public int FrameCount { get; init; }
    public string? Error { get; init; }

    /// <summary>
    /// Missing leaves every flag false, so resolution reports AssetMissing; DecodeError sets only
    /// AssetExists, giving DecodeFailed; Valid sets both, so only the direction and frame counts
    /// can still reject it.
    /// </summary>
    public static SkinCandidateProbe Missing(string error) => new() { Error = error };
    public static SkinCandidateProbe DecodeError(string error) => new() { AssetExists = true, Error = error };
    public static SkinCandidateProbe Valid(int directionCount, int frameCount) =>
        new() { AssetExists = true, DecodeSucceeded = true, DirectionCount = directionCount, FrameCount = frameCount };
}

/// <summary>Whether an op plays with a skill skin or falls back to its base asset, and why.</summary>
public sealed class SkinResolutionDecision
{
    public int Unit { get; init; }
    public int BaseMid { get; init; }
    public string? RequestedSetId { get; init; }
    public string BaseAssetId { get; init; } = "";
    public bool UseSkin { get; init; }
    public SkinFallbackReason FallbackReason { get; init; }
    public string Diagnostic { get; init; } = "";
    /// <summary>
    /// Left empty on every fallback; when the skin is used it holds all indexed layers, although
    /// only the first was probed.
    /// </summary>
    public IReadOnlyList<SkillSkinLayer> SelectedLayers { get; init; } = Array.Empty<SkillSkinLayer>();
    /// <summary>The skin's first layer when a skin is used, else the base asset.</summary>
    public string? EffectiveAssetId { get; init; }
}

/// <summary>
/// Accepted is false for unit 0 or a mount with no key; RestoredToFoot is true only when a dismount
/// removed an existing ride.
/// </summary>
public sealed record WarRideUpdateResult(bool Accepted, bool Changed, bool DegradedFallback, bool RestoredToFoot, WarRideEntry? Entry);

/// <summary>
/// ShouldMountVisual and DegradedAndCompleted are never both true; both are false for clears and
/// for unit 0.
/// </summary>
public sealed record AvatarEffectUpdateResult(
    AvatarEffectEntry? Entry, IReadOnlyList<AvatarEffectEntry> RemovedEntries, bool ShouldMountVisual, bool DegradedAndCompleted);

public sealed record SkinMountAdvanceResult(IReadOnlyList<AvatarEffectEntry> CompletedAvatarEffects);

/// <summary>
/// Engine-free state of skill-skin choices, battle mounts and avatar effects per unit. Timeline
/// ticks are 60 per second.
/// </summary>
public sealed class SkillSkinAndMountState
{
    /// <summary>
    /// Converts op durations from ticks to seconds, for example DurationTicks 90 becomes 1.5
    /// seconds.
    /// </summary>
    private const double TicksPerSecond = 60d;

    /// <summary>
    /// Unit to (rule skill id to set id), copied from SetUnitEquippedSkins so later changes to the
    /// caller's map do not leak in.
    /// </summary>
    private readonly Dictionary<int, Dictionary<string, string>> _equippedSkins = new();
    private readonly Dictionary<int, string> _defaultSetIds = new();
    /// <summary>
    /// Keyed by unit, BaseMid and trimmed set id; consulted before the index, so a locked
    /// combination skips lookup and probing.
    /// </summary>
    private readonly Dictionary<(int Unit, int BaseMid, string SetId), (SkinFallbackReason Reason, string Diagnostic)> _lockedFallbacks = new();
    private readonly Dictionary<int, WarRideEntry> _rides = new();
    /// <summary>
    /// ApplyWarAvatarEffectOp keeps at most one entry per unit and effect id and per unit and
    /// non-empty slot; stance snapshots dedupe only by id.
    /// </summary>
    private readonly List<AvatarEffectEntry> _avatarEffects = new();

    public SkillSkinAndMountState(SkillSkinIndex? index)
    {
        // A null index becomes SkillSkinIndex.Empty, so lookups never need a null check.
        SkinIndex = index ?? SkillSkinIndex.Empty;
    }

    public SkillSkinIndex SkinIndex { get; private set; }
    public IReadOnlyDictionary<int, WarRideEntry> ActiveRides => _rides;
    /// <summary>
    /// Returns a copy, so callers can enumerate while ops or Advance change the underlying list.
    /// </summary>
    public IEnumerable<AvatarEffectEntry> ActiveAvatarEffects => _avatarEffects.ToList();
    public bool HasAnyActiveVisual => _rides.Values.Any(r => r.IsMounted) || _avatarEffects.Count > 0;

    public void SetSkinIndex(SkillSkinIndex? index)
    {
        SkinIndex = index ?? SkillSkinIndex.Empty;
        // Locks belong to the previous index, so they are dropped and each set is probed again on
        // its next play.
        _lockedFallbacks.Clear();
    }

    /// <summary>The unit's worn skins (set id per rule skill id) and the set used when a skill has none.</summary>
    public void SetUnitEquippedSkins(int unit, Dictionary<string, string>? equipped, string? defaultSetId)
    {
        // A null map stores an empty one, so the unit has an entry but no worn skins.
        _equippedSkins[unit] = equipped == null ? new() : new Dictionary<string, string>(equipped, StringComparer.Ordinal);
        // A blank default removes the unit's default; any other value is stored trimmed.
        if (string.IsNullOrWhiteSpace(defaultSetId)) _defaultSetIds.Remove(unit);
        else _defaultSetIds[unit] = defaultSetId.Trim();
    }

    public SkinResolutionDecision ResolveSkinForPlayback(int unit, int baseMid, string? requestedSetId, string? baseAssetId,
        int requiredDirections, string? ruleSkillId, Func<SkillSkinLayer, SkinCandidateProbe> probe, int requiredMinFrames)
    {
        string baseAsset = baseAssetId ?? string.Empty;
        // Priority is the trimmed requested set, then the unit's non-blank worn set for
        // ruleSkillId (looked up untrimmed), then the default set. Example: requested null,
        // ruleSkillId "s1" worn as "A " gives "A".
        string? setId = !string.IsNullOrWhiteSpace(requestedSetId) ? requestedSetId.Trim()
            : ruleSkillId != null && _equippedSkins.TryGetValue(unit, out var worn) && worn.TryGetValue(ruleSkillId, out var wornSet) && !string.IsNullOrWhiteSpace(wornSet) ? wornSet.Trim()
            : _defaultSetIds.TryGetValue(unit, out var fallbackSet) ? fallbackSet : null;
        // With no set from any source, no lock or index is consulted.
        if (setId == null)
            return Fallback(unit, baseMid, null, baseAsset, SkinFallbackReason.NoSkinSelected, "no_skin_selected");
        // A locked combination returns the stored reason and diagnostic without probing again.
        if (_lockedFallbacks.TryGetValue((unit, baseMid, setId), out var locked))
            return Fallback(unit, baseMid, setId, baseAsset, locked.Reason, locked.Diagnostic);
        // A blank rule skill id, a missing index entry or an empty layer list all give NotInIndex;
        // this result is not locked.
        if (string.IsNullOrWhiteSpace(ruleSkillId) || !SkinIndex.TryGetLayers(setId, ruleSkillId, out var layers) || layers.Count == 0)
            return Fallback(unit, baseMid, setId, baseAsset, SkinFallbackReason.NotInIndex, $"not_indexed:{setId}/{ruleSkillId}");

        // Only the first layer is probed; the remaining layers are returned unchecked.
        var layer = layers[0];
        var result = probe(layer);
        // The frame requirement is at least 1, at least requiredMinFrames and at least
        // MaxRequiredFrameIndex + 1. Example: requiredMinFrames 0 and MaxRequiredFrameIndex 7 need
        // 8 frames.
        int needFrames = Math.Max(Math.Max(1, requiredMinFrames), layer.MaxRequiredFrameIndex + 1);
        // Checks run in order, and the first one that fails wins. The direction check is skipped
        // when one direction suffices or when the probe reports 0 directions. Example: 8 required
        // and 4 probed gives DirectionMismatch, while 0 probed passes on to the frame check.
        SkinFallbackReason reason =
            !result.AssetExists ? SkinFallbackReason.AssetMissing
            : !result.DecodeSucceeded ? SkinFallbackReason.DecodeFailed
            : requiredDirections > 1 && result.DirectionCount > 0 && result.DirectionCount < requiredDirections ? SkinFallbackReason.DirectionMismatch
            : result.FrameCount < needFrames ? SkinFallbackReason.FrameMismatch
            : SkinFallbackReason.None;
        // The probe's Error is preferred as the diagnostic, otherwise the counts are used; this
        // path does not lock, which leaves that to DowngradeLockedSkinToFallback.
        if (reason != SkinFallbackReason.None)
            return Fallback(unit, baseMid, setId, baseAsset, reason, result.Error ?? $"frames={result.FrameCount} need={needFrames} dirs={result.DirectionCount}");
        // EffectiveAssetId is the first layer's Sha256 here, while a fallback uses the base asset.
        return new SkinResolutionDecision
        {
            Unit = unit,
            BaseMid = baseMid,
            RequestedSetId = setId,
            BaseAssetId = baseAsset,
            UseSkin = true,
            SelectedLayers = layers,
            EffectiveAssetId = layer.Sha256,
            Diagnostic = $"skin:{setId}/{ruleSkillId}",
        };
    }

    /// <summary>Remembers that this skin failed for the unit, so later plays use the base asset straight away.</summary>
    public SkinResolutionDecision DowngradeLockedSkinToFallback(int unit, int baseMid, string? setId, string? baseAssetId,
        SkinFallbackReason reason, string diagnostic)
    {
        // The key is trimmed to match the lookup in ResolveSkinForPlayback; a blank set id is not
        // locked but still yields a fallback decision.
        if (!string.IsNullOrWhiteSpace(setId))
            _lockedFallbacks[(unit, baseMid, setId.Trim())] = (reason, diagnostic ?? string.Empty);
        return Fallback(unit, baseMid, setId, baseAssetId ?? string.Empty, reason, diagnostic ?? string.Empty);
    }

    /// <summary>A dismount (Clear or action dismount/clear/off) puts the unit on foot; a mount whose frames did not decode degrades to foot.</summary>
    public WarRideUpdateResult ApplyWarRideOp(WarRideOpPayload payload, bool mountFramesOk)
    {
        // Unit 0 is rejected without touching any state.
        if (payload.Unit == 0) return new WarRideUpdateResult(false, false, false, false, null);
        var action = (payload.Action ?? string.Empty).Trim().ToLowerInvariant();
        // Action matching is trimmed and case-insensitive. A dismount is Accepted even when no
        // ride exists; Changed and RestoredToFoot report whether one was removed.
        if (payload.Clear || action is "dismount" or "clear" or "off")
        {
            bool had = _rides.Remove(payload.Unit);
            return new WarRideUpdateResult(true, had, false, had, null);
        }
        // A mount with no key is rejected and leaves any current ride in place.
        if (string.IsNullOrWhiteSpace(payload.MountKey))
            return new WarRideUpdateResult(false, false, false, false, null);

        // A non-finite OffsetY becomes 0, so the comparison below never sees NaN.
        var entry = new WarRideEntry
        {
            Unit = payload.Unit,
            IsMounted = mountFramesOk,
            MountKey = payload.MountKey.Trim(),
            RideId = payload.RideId,
            RideDesc = payload.RideDesc,
            OffsetY = float.IsFinite(payload.OffsetY) ? payload.OffsetY : 0f,
            AssetId = string.IsNullOrWhiteSpace(payload.AssetId) ? null : payload.AssetId.Trim(),
            Reversible = payload.Reversible,
            FallbackReason = mountFramesOk ? null : "mount_frames_unavailable",
        };
        // Only MountKey, IsMounted and OffsetY count as a change; a different AssetId or RideId
        // alone leaves Changed false. With no previous ride, Changed is true.
        bool changed = !_rides.TryGetValue(payload.Unit, out var previous)
            || previous.MountKey != entry.MountKey || previous.IsMounted != entry.IsMounted || previous.OffsetY != entry.OffsetY;
        // When the frames failed, any existing ride is removed and the returned entry has
        // IsMounted false, so the unit ends up on foot.
        if (mountFramesOk) _rides[payload.Unit] = entry;
        else _rides.Remove(payload.Unit);
        return new WarRideUpdateResult(true, changed, !mountFramesOk, false, entry);
    }

    public bool TryGetWarRide(int unit, out WarRideEntry entry)
    {
        if (_rides.TryGetValue(unit, out var found))
        {
            entry = found;
            return true;
        }
        // The out value is meant to be read only when the method returns true.
        entry = null!;
        return false;
    }

    /// <summary>Takes off every reversible mount; returns the units put back on foot.</summary>
    public IReadOnlyList<int> RestoreReversibleMounts()
    {
        // The units are collected first, so the dictionary is not modified while being enumerated.
        var units = _rides.Values.Where(r => r.Reversible).Select(r => r.Unit).ToList();
        foreach (var unit in units) _rides.Remove(unit);
        return units;
    }

    /// <summary>
    /// Adds, replaces or (Clear) removes an avatar effect; one that failed to decode is recorded as
    /// done at once rather than shown.
    /// </summary>
    public AvatarEffectUpdateResult ApplyWarAvatarEffectOp(WarAvatarEffectOpPayload payload, bool framesOk)
    {
        var removed = new List<AvatarEffectEntry>();
        // Unit 0 is a no-op that returns an empty removed list.
        if (payload.Unit == 0) return new AvatarEffectUpdateResult(null, removed, false, false);
        // The effect id falls back to EffectKey and then to empty, and is trimmed either way.
        var effectId = (payload.EffectId ?? payload.EffectKey ?? string.Empty).Trim();
        if (payload.Clear)
        {
            // A clear with an empty effect id removes every effect on the unit; otherwise it
            // removes only the matching id.
            removed.AddRange(_avatarEffects.Where(e => e.Unit == payload.Unit && (effectId.Length == 0 || e.EffectId == effectId)));
            _avatarEffects.RemoveAll(removed.Contains);
            return new AvatarEffectUpdateResult(null, removed, false, false);
        }

        var slot = (payload.Slot ?? string.Empty).Trim();
        // One effect per id, and one per non-empty slot, on a unit.
        removed.AddRange(_avatarEffects.Where(e => e.Unit == payload.Unit && (e.EffectId == effectId || (slot.Length > 0 && e.Slot == slot))));
        // Removal happens before the frames check, so an effect that fails to decode still
        // displaces older ones with the same id or slot.
        _avatarEffects.RemoveAll(removed.Contains);
        var entry = new AvatarEffectEntry
        {
            Unit = payload.Unit,
            EffectId = effectId,
            EffectKey = (payload.EffectKey ?? string.Empty).Trim(),
            AssetId = string.IsNullOrWhiteSpace(payload.AssetId) ? null : payload.AssetId.Trim(),
            Slot = slot,
            Loop = payload.Loop,
            DurationSeconds = Math.Max(0, payload.DurationTicks) / TicksPerSecond,
        };
        // A failed decode is reported as completed at once and is never added to the list.
        if (!framesOk) return new AvatarEffectUpdateResult(entry, removed, false, true);
        _avatarEffects.Add(entry);
        return new AvatarEffectUpdateResult(entry, removed, true, false);
    }

    /// <summary>
    /// Returns a snapshot list rather than a live view.
    /// </summary>
    public IEnumerable<AvatarEffectEntry> GetUnitAvatarEffects(int unit) => _avatarEffects.Where(e => e.Unit == unit).ToList();

    /// <summary>
    /// Mounts and avatar effects from stances. A full snapshot first clears all of them; a ride or
    /// effect whose asset the probe reports missing is left out.
    /// </summary>
    public void ApplyUnitStanceSnapshots(IReadOnlyList<BattleUnitStanceSnapshotDto>? stances, bool replaceAll,
        Func<string, bool>? mountAvailable, Func<string, bool>? avatarAvailable)
    {
        // A full replace clears rides and effects only; equipped skins, defaults and fallback
        // locks remain.
        if (replaceAll)
        {
            _rides.Clear();
            _avatarEffects.Clear();
        }
        foreach (var stance in stances ?? Array.Empty<BattleUnitStanceSnapshotDto>())
        {
            // Null stances and unit 0 are skipped.
            if (stance == null || stance.UnitNumber == 0) continue;
            int unit = stance.UnitNumber;
            // An active ride whose key is blank or unavailable leaves any existing ride untouched,
            // because only RideActive false removes one; RideActive null also leaves it.
            if (stance.RideActive == true && !string.IsNullOrWhiteSpace(stance.RideMountKey)
                && (mountAvailable == null || mountAvailable(stance.RideMountKey.Trim())))
            {
                // Snapshot rides carry no offset, ride id or reversibility, so these keep their
                // defaults.
                _rides[unit] = new WarRideEntry
                {
                    Unit = unit,
                    IsMounted = true,
                    MountKey = stance.RideMountKey.Trim(),
                    AssetId = string.IsNullOrWhiteSpace(stance.RideAssetId) ? null : stance.RideAssetId.Trim(),
                };
            }
            else if (stance.RideActive == false)
            {
                _rides.Remove(unit);
            }

            if (!string.IsNullOrWhiteSpace(stance.AvatarEffectId))
            {
                var id = stance.AvatarEffectId.Trim();
                var asset = string.IsNullOrWhiteSpace(stance.AvatarEffectAssetId) ? null : stance.AvatarEffectAssetId.Trim();
                // Any effect with the same id on the unit is removed before the availability
                // check, so an unavailable asset clears the old effect.
                _avatarEffects.RemoveAll(e => e.Unit == unit && e.EffectId == id);
                // Availability is tested on the asset id when one is present, otherwise on the
                // effect id.
                if (avatarAvailable == null || avatarAvailable(asset ?? id))
                    _avatarEffects.Add(new AvatarEffectEntry { Unit = unit, EffectId = id, EffectKey = id, AssetId = asset, Loop = true });
            }
        }
    }

    /// <summary>Ages timed avatar effects; returns the ones that ended.</summary>
    public SkinMountAdvanceResult Advance(double deltaSeconds)
    {
        // A non-finite or non-positive delta counts as 0, so effects never age backwards.
        double dt = double.IsFinite(deltaSeconds) && deltaSeconds > 0 ? deltaSeconds : 0;
        var completed = new List<AvatarEffectEntry>();
        // Iterates a copy so entries can be removed inside the loop.
        foreach (var effect in _avatarEffects.ToList())
        {
            if (effect.IsIndefinite) continue;
            effect.ElapsedSeconds += dt;
            // An effect ends once its elapsed time reaches its duration. Example: duration 1.5
            // seconds with two Advance(1.0) calls ends it on the second call, at 2.0 seconds.
            if (effect.ElapsedSeconds < effect.DurationSeconds) continue;
            _avatarEffects.Remove(effect);
            completed.Add(effect);
        }
        return new SkinMountAdvanceResult(completed);
    }

    public void ClearUnit(int unit)
    {
        _rides.Remove(unit);
        _avatarEffects.RemoveAll(e => e.Unit == unit);
        _equippedSkins.Remove(unit);
        _defaultSetIds.Remove(unit);
        // The keys are collected into a list before removal, so the dictionary is not modified
        // during enumeration.
        foreach (var key in _lockedFallbacks.Keys.Where(k => k.Unit == unit).ToList())
            _lockedFallbacks.Remove(key);
    }

    public void ClearAll()
    {
        _rides.Clear();
        _avatarEffects.Clear();
        _equippedSkins.Clear();
        _defaultSetIds.Clear();
        // SkinIndex is kept; only the per-unit state is dropped.
        _lockedFallbacks.Clear();
    }

    /// <summary>
    /// Shared by every non-skin outcome: EffectiveAssetId is the base asset and SelectedLayers
    /// stays empty.
    /// </summary>
    private static SkinResolutionDecision Fallback(int unit, int baseMid, string? setId, string baseAsset, SkinFallbackReason reason, string diagnostic) => new()
    {
        Unit = unit,
        BaseMid = baseMid,
        RequestedSetId = setId,
        BaseAssetId = baseAsset,
        UseSkin = false,
        FallbackReason = reason,
        Diagnostic = diagnostic,
        EffectiveAssetId = baseAsset,
    };
}
