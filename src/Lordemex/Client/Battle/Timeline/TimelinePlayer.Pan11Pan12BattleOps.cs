using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using Godot;
using Lordemex.SharedLogic.Network.Dto.Game;
using Lordemex.SharedLogic.Presentation;

namespace Lordemex.Client.Battle.Timeline;

public partial class TimelinePlayer
{
    #region PAN11-CLIENT-BS-BATTLE-WARNING-001 青云 QTE / 门派圆环

    private void SyncPan11PersistenceFlag()
    {
        // Any live timer, visual, generic gauge, QTE pin or effect keeps per-frame processing on.
        // This only turns processing on; turning it off is left to other code.
        _pan11HasPersistent = _pan11State.HasAnyActiveTimer
            || _pan11State.HasAnyActiveVisual
            || _pan11GenericGauges.Count > 0
            || IsPan11NodeLive(_pan11QtePin)
            || _pan11HuanMoFxVisuals.Count > 0;
        if (_pan11HasPersistent)
            SetProcess(true);
    }

    private BattleUnitEntity? ResolvePan11LiveEntity(int unitId)
    {
        var entity = _resolve?.Invoke(unitId);
        // A unit that is freed, queued for deletion or outside the tree counts as absent, so no
        // visual is attached to a node that is about to go away.
        if (entity == null || !GodotObject.IsInstanceValid(entity) || entity.IsQueuedForDeletion() || !entity.IsInsideTree())
            return null;
        return entity;
    }

    private float ResolvePan11ViewportWidth()
    {
        // The configured game size takes priority; the viewport is read only when it is unset, and
        // a visible size of 120 px or less is ignored as not yet laid out.
        if (UIManager.GAME_W > 0)
            return UIManager.GAME_W;
        if (GodotObject.IsInstanceValid(this) && IsInsideTree())
        {
            var vp = GetViewport();
            if (vp != null)
            {
                var s = vp.GetVisibleRect().Size;
                if (s.X > 120f)
                    return s.X;
            }
        }
        // Last resort when the node is outside the tree or the viewport reports nothing usable.
        return 1080f;
    }

    private float ResolvePan11ViewportHeight()
    {
        if (UIManager.GAME_H > 0)
            return UIManager.GAME_H;
        if (GodotObject.IsInstanceValid(this) && IsInsideTree())
        {
            var vp = GetViewport();
            if (vp != null)
            {
                var s = vp.GetVisibleRect().Size;
                if (s.Y > 120f)
                    return s.Y;
            }
        }
        return 720f;
    }

    /// <summary>
    /// Only an explicit integer field of zero or less counts. A missing field, a non-number or an
    /// integer too large for Int32 returns false, so the op keeps its default window.
    /// </summary>
    private static bool IsExplicitZeroOrNegativeQteWindow(TimelineOp op)
    {
        if (!op.Fields.TryGetValue("window_ticks", out var el) || el.ValueKind != JsonValueKind.Number)
            return false;
        if (!el.TryGetInt32(out var w))
            return false;
        return w <= 0;
    }

    private static int ResolvePan11ActionCountTotal(Pan11SchoolGaugeEntry entry)
    {
        // A positive sub value overrides the maximum as the total action count; zero, a negative
        // value or null falls back to MaxValue.
        if (entry.SubValue.HasValue && entry.SubValue.Value > 0)
            return entry.SubValue.Value;
        return entry.MaxValue;
    }

    private static string ResolvePan11GaugeTag(Pan11SchoolGaugeEntry entry)
    {
        // Short labels of up to 3 characters and school keys of up to 4 are used as the tag;
        // longer text falls through to the default tag.
        if (!string.IsNullOrWhiteSpace(entry.Label) && entry.Label.Length <= 3)
            return entry.Label;
        if (!string.IsNullOrWhiteSpace(entry.SchoolKey) && entry.SchoolKey.Length <= 4)
            return entry.SchoolKey;
        return "门派";
    }

    private static string FormatPan11GenericGaugeCaption(Pan11SchoolGaugeEntry entry)
    {
        // Invariant culture keeps the numbers free of locale digit grouping, for example "3/10".
        string bar = entry.Value.ToString(CultureInfo.InvariantCulture) + "/" + entry.MaxValue.ToString(CultureInfo.InvariantCulture);
        if (string.IsNullOrWhiteSpace(entry.Label))
            return bar;
        return entry.Label + " " + bar;
    }

    private static string FormatPan11QteCaption(Pan11QtePromptEntry entry)
    {
        string prompt = string.IsNullOrWhiteSpace(entry.PromptText) ? "时机判定" : entry.PromptText;
        // Always one decimal place with a dot, for example 2.25 becomes "2.3s" under the "0.0"
        // rounding.
        string remain = entry.RemainingSeconds.ToString("0.0", CultureInfo.InvariantCulture);
        return prompt + " " + remain + "s";
    }

    private static float EstimatePan11PinWidth(string caption, bool hasWarningIcon)
    {
        // An empty caption is sized as if it had 4 characters, so the pin never collapses below a
        // short prompt width before the clamp applies.
        int len = string.IsNullOrEmpty(caption) ? 4 : caption.Length;
        float icon = hasWarningIcon ? 22f : 0f;
        return Math.Clamp(Pan11PinBaseWidthPx + icon + len * Pan11PinCharWidthPx, Pan11PinMinWidthPx, Pan11PinMaxWidthPx);
    }

    private static bool IsPan11NodeLive(Node? node)
    {
        return node != null && GodotObject.IsInstanceValid(node) && !node.IsQueuedForDeletion();
    }

    private static int? TryReadPan11Int(TimelineOp op, string key)
    {
        if (!op.Fields.TryGetValue(key, out var el) || el.ValueKind != JsonValueKind.Number)
            return null;
        if (!el.TryGetInt32(out var v))
            return null;
        return v;
    }

    private static string TryReadPan11String(TimelineOp op, string key)
    {
        if (!op.Fields.TryGetValue(key, out var el) || el.ValueKind != JsonValueKind.String)
            return string.Empty;
        return (el.GetString() ?? string.Empty).Trim();
    }

    #endregion

    #region PAN12-CLIENT-CT-SKIN-001 技能皮肤 / 坐骑动态 (N2)

    public bool HasPan12Persistent => _pan12HasPersistent;

    public Pan12SkillSkinAndMountState Pan12State => _pan12State;
    public Pan12SkillSkinIndex Pan12SkinIndex => _pan12State.SkinIndex;

    /// <summary>PAN12-CLIENT-CT-SKIN-001：Memory Sample API 与 TryLoadPan12SkinIndexFromPackedWdf 共用进程级索引。</summary>
    public static void SetSharedPan12SkillSkinIndex(Pan12SkillSkinIndex index)
    {
        lock (Pan12SharedIndexGate)
        {
            _pan12SharedSkinIndex = index;
            // Installing a non-null index also marks the packed probe as done, so later lazy loads
            // reuse this index instead of reading the packed file.
            _pan12SharedPackProbeAttempted = index != null;
        }
    }

    public void SetPan12SkillSkinIndex(Pan12SkillSkinIndex? index)
    {
        _pan12State.SetSkinIndex(index ?? Pan12SkillSkinIndex.Empty);
        _pan12IndexInitialized = true;
    }

    public bool LoadPan12SkillSkinCatalog(GetSkillSkinCatalogResponseDto catalog)
    {
        if (catalog == null || catalog.Sets == null || catalog.Sets.Count == 0)
        {
            SetPan12SkillSkinIndex(Pan12SkillSkinIndex.Empty);
            return false;
        }
        Pan12SkillSkinIndex index = Pan12SkillSkinIndex.FromSets(catalog.Sets);
        // The catalog index is shared even when it has no entries, unlike the JSON and file
        // loaders, which share only a non-empty index.
        SetSharedPan12SkillSkinIndex(index);
        SetPan12SkillSkinIndex(index);
        GameLog.I($"[Timeline.PAN12_SKINS] loaded catalog sets={index.SetCount} entries={index.EntryCount}");
        return index.EntryCount > 0;
    }

    public bool LoadPan12SkillSkinJson(string json, out string error)
    {
        // The instance index is replaced even on a failed load, so a bad source clears any earlier
        // skin choices for this player.
        Pan12SkillSkinIndex index = Pan12SkillSkinIndex.LoadFromJson(json, out error);
        SetPan12SkillSkinIndex(index);
        if (index.EntryCount > 0)
        {
            SetSharedPan12SkillSkinIndex(index);
            return true;
        }
        return false;
    }

    public bool LoadPan12SkillSkinFromFile(string path, out string error)
    {
        Pan12SkillSkinIndex index = Pan12SkillSkinIndex.LoadFromFile(path, out error);
        SetPan12SkillSkinIndex(index);
        if (index.EntryCount > 0)
        {
            SetSharedPan12SkillSkinIndex(index);
            return true;
        }
        return false;
    }

    /// <summary>Lazy default-empty index when samples / harness did not inject one.</summary>
    public void EnsurePan12SkillSkinIndexLoaded()
    {
        // The flag is set before loading, so this runs at most once per player even when every
        // source turns out empty.
        if (_pan12IndexInitialized)
            return;
        _pan12IndexInitialized = true;

        Pan12SkillSkinIndex? shared;
        bool probe;
        // The probe flag is claimed inside the lock, so only one caller per process ever attempts
        // the packed index load, even if it later returns an empty index.
        lock (Pan12SharedIndexGate)
        {
            shared = _pan12SharedSkinIndex;
            probe = shared == null && !_pan12SharedPackProbeAttempted;
            if (probe)
                _pan12SharedPackProbeAttempted = true;
        }
        if (shared != null)
        {
            _pan12State.SetSkinIndex(shared);
            return;
        }

        // The packed load runs outside the lock; a caller that lost the claim and sees no shared
        // index goes straight to the empty index without waiting.
        if (probe)
        {
            Pan12SkillSkinIndex probed = TryLoadPan12SkinIndexFromPackedWdf();
            // An empty probe result is never stored as shared, so a later catalog or JSON load can
            // still install a real index.
            if (probed.EntryCount > 0)
            {
                lock (Pan12SharedIndexGate)
                {
                    _pan12SharedSkinIndex = probed;
                }
                _pan12State.SetSkinIndex(probed);
                GameLog.I($"[Timeline.PAN12_SKINS] loaded packed index sets={probed.SetCount} entries={probed.EntryCount}");
                return;
            }
        }

        _pan12State.SetSkinIndex(Pan12SkillSkinIndex.Empty);
        if (!_pan12MissingCatalogLogged)
        {
            _pan12MissingCatalogLogged = true;
            GameLog.D("[Timeline.PAN12_SKINS] skill_skins index unavailable; defaulting to empty index with base asset fallback");
        }
    }

    public void PrecheckPan12Op(TimelineOp? op)
    {
        if (op == null || string.IsNullOrWhiteSpace(op.Op))
            return;
        EnsurePan12SkillSkinIndexLoaded();
        if (op.Op == "com_warride")
        {
            WarRideOpPayload payload = op.ReadPayload<WarRideOpPayload>();
            bool available = !payload.Clear && ProbePan12MountAvailable(payload);
            GameLog.D($"[Timeline.PAN12_PRECHECK] t={op.T} op=com_warride unit={payload.Unit} action='{payload.Action}' mount='{payload.MountKey}' asset='{payload.AssetId}' available={available}");
            return;
        }
        if (op.Op == "war_avatar_effect")
        {
            WarAvatarEffectOpPayload effect = op.ReadPayload<WarAvatarEffectOpPayload>();
            bool available = !effect.Clear && ProbePan12AvatarAssetAvailable(ResolvePan12AvatarCandidateAssetId(effect));
            GameLog.D($"[Timeline.PAN12_PRECHECK] t={op.T} op=war_avatar_effect unit={effect.Unit} id='{effect.EffectId}' key='{effect.EffectKey}' asset='{effect.AssetId}' available={available}");
            return;
        }
        if (op.Op is "fx" or "anim" or "status")
        {
            string baseField = op.Op == "fx" ? "fx_id" : "asset_id";
            if (!op.Fields.ContainsKey(baseField))
                return;
            if (!HasPan12SkillSkinMetadata(op))
                return;
            int direction = TryReadPan12Int(op, "dir") ?? 0;
            bool pairedSpRows = TryReadPan12Int(op, "draw_style") == 2;
            int requiredDirections = ResolvePan12RequiredDirections(op);
            int requiredMinFrames = ResolvePan12RequiredMinFrames(op);
            Pan12SkinResolutionDecision decision = ResolvePan12SkillSkinForOp(op, baseField, requiredDirections, direction, pairedSpRows, requiredMinFrames);
            GameLog.D($"[Timeline.PAN12_SKIN_PRECHECK] t={op.T} op={op.Op} unit={decision.Unit} base_mid={decision.BaseMid} set='{decision.RequestedSetId}' req_frames={requiredMinFrames} use_skin={decision.UseSkin} reason={decision.FallbackReason} diag='{decision.Diagnostic}'");
        }
    }

    public Pan12SkinResolutionDecision ResolvePan12SkillSkinForOp(
        TimelineOp op,
        string baseAssetField = "fx_id",
        int requiredDirections = 0,
        int direction = 0,
        bool pairedSpRows = false,
        int requiredMinFrames = 0)
    {
        EnsurePan12SkillSkinIndexLoaded();
        int unitId = ResolvePan12UnitIdFromOp(op);
        int baseMid = TryReadPan12Int(op, "base_mid") ?? 0;
        string setId = TryReadPan12OptionalString(op, "skill_skin_set_id");
        // Set id keys are tried from most to least specific; the first non-empty one wins.
        if (string.IsNullOrEmpty(setId))
            setId = TryReadPan12OptionalString(op, "skin_set_id");
        if (string.IsNullOrEmpty(setId))
            setId = TryReadPan12OptionalString(op, "set_id");
        string ruleSkillId = TryReadPan12OptionalString(op, "rule_skill_id");
        if (string.IsNullOrEmpty(ruleSkillId))
            ruleSkillId = TryReadPan12OptionalString(op, "skill_id");
        string baseAssetId = TryReadPan12OptionalString(op, baseAssetField);
        int effectiveMinFrames = requiredMinFrames > 0 ? requiredMinFrames : ResolvePan12RequiredMinFrames(op);
        // Wardrobe skins for the unit are synced just before resolving, so the choice reflects the
        // unit's current equipment; unit 0 skips the sync.
        if (unitId != 0)
            SyncPan12UnitWardrobeSkins(unitId);
        return _pan12State.ResolveSkinForPlayback(
            unitId,
            baseMid,
            string.IsNullOrEmpty(setId) ? null : setId,
            baseAssetId,
            Math.Max(0, requiredDirections),
            string.IsNullOrEmpty(ruleSkillId) ? null : ruleSkillId,
            layer => ProbePan12SkinLayer(layer, direction, pairedSpRows),
            effectiveMinFrames);
    }

    public bool TryResolvePan12SkillSkinImages(
        TimelineOp op,
        string baseAssetField,
        bool effect,
        int direction,
        bool pairedSpRows,
        out WasAnimCache.Entry? skinImages,
        out Pan12SkinResolutionDecision decision)
    {
        skinImages = null;
        int requiredDirections = ResolvePan12RequiredDirections(op);
        int requiredMinFrames = ResolvePan12RequiredMinFrames(op);
        decision = ResolvePan12SkillSkinForOp(op, baseAssetField, requiredDirections, direction, pairedSpRows, requiredMinFrames);
        if (!decision.UseSkin || decision.SelectedLayers.Count == 0 || string.IsNullOrWhiteSpace(decision.EffectiveAssetId))
            return false;
        var layer = decision.SelectedLayers[0];
        // Materializing needs every frame index the layer references, so the floor is its highest
        // required index plus one, or the op's own minimum if larger. Example:
        // MaxRequiredFrameIndex 7 with requiredMinFrames 6 needs 8 frames.
        int materializeMinFrames = Math.Max(layer.MaxRequiredFrameIndex + 1, requiredMinFrames);
        Pan12SkinCandidateProbe probe = ProbePan12SkinLayer(layer, direction, pairedSpRows, out var entry);
        // The probe counts and the decoded entry are checked separately, because a probe can
        // report enough frames while the cached entry holds fewer frames or textures.
        if (!probe.AssetExists
            || !probe.DecodeSucceeded
            || entry == null
            || !entry.IsValid
            || (requiredDirections > 1 && probe.DirectionCount > 0 && probe.DirectionCount < requiredDirections)
            || probe.FrameCount < materializeMinFrames
            || entry.Frames == null
            || entry.Frames.Length < materializeMinFrames
            || entry.Textures == null
            || entry.Textures.Length < materializeMinFrames)
        {
            // Reasons are checked in order: missing asset first, then decode failure, then
            // direction shortfall; anything else that failed is reported as a frame mismatch.
            Pan12SkinFallbackReason reason = !probe.AssetExists
                ? Pan12SkinFallbackReason.AssetMissing
                : !probe.DecodeSucceeded
                    ? Pan12SkinFallbackReason.DecodeFailed
                    : requiredDirections > 1 && probe.DirectionCount > 0 && probe.DirectionCount < requiredDirections
                        ? Pan12SkinFallbackReason.DirectionMismatch
                        : Pan12SkinFallbackReason.FrameMismatch;
            string diagnostic = reason == Pan12SkinFallbackReason.FrameMismatch
                ? $"frame_mismatch:probe={probe.FrameCount} frames={entry?.Frames?.Length ?? 0} tex={entry?.Textures?.Length ?? 0} need={materializeMinFrames}"
                : probe.Error ?? "runtime_skin_sample_fallback";
            // The state downgrades its locked choice for this unit and set, so later resolutions
            // fall back to base art instead of retrying the broken layer.
            decision = _pan12State.DowngradeLockedSkinToFallback(
                decision.Unit,
                decision.BaseMid,
                decision.RequestedSetId,
                decision.BaseAssetId,
                reason,
                diagnostic);
            GameLog.W($"[Timeline.PAN12_SKIN_FALLBACK] unit={decision.Unit} base_mid={decision.BaseMid} set='{decision.RequestedSetId}' reason={decision.FallbackReason} diag='{decision.Diagnostic}'");
            return false;
        }
        skinImages = entry;
        return true;
    }

    public WasAnimCache.Entry? ResolvePan12OrBaseImages(TimelineOp op, string baseAssetField, bool effect, int direction, bool pairedSpRows = false)
    {
        // Skin art is tried only when the op carries skin metadata; any failure returns the base
        // images for the same field.
        if (HasPan12SkillSkinMetadata(op) && TryResolvePan12SkillSkinImages(op, baseAssetField, effect, direction, pairedSpRows, out WasAnimCache.Entry? skinImages, out _))
            return skinImages;
        return Images(S(op, baseAssetField), effect, direction, pairedSpRows);
    }

    public void ApplyWarRideOp(TimelineOp? op)
    {
        if (op == null)
            return;
        WarRideOpPayload payload = op.ReadPayload<WarRideOpPayload>();
        if (payload.Unit == 0)
            return;
        // Clear, "dismount", "clear" and "off" are all treated as dismount, matched without regard
        // to case.
        if (payload.Clear || string.Equals(payload.Action, "dismount", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(payload.Action, "clear", StringComparison.OrdinalIgnoreCase) || string.Equals(payload.Action, "off", StringComparison.OrdinalIgnoreCase))
        {
            Pan12WarRideUpdateResult dismounted = _pan12State.ApplyWarRideOp(payload, true);
            RestorePan12RideVisualForUnit(payload.Unit);
            SyncPan12PersistenceFlag();
            GameLog.I($"[Timeline.PAN12_WAR_RIDE] t={op.T} unit={payload.Unit} action=dismount restored={dismounted.RestoredToFoot} changed={dismounted.Changed}");
            return;
        }
        BattleUnitEntity? entity = ResolvePan12LiveEntity(payload.Unit);
        // A missing, downed or terminal unit gets its ride cleared in state as well as in visuals,
        // so a later snapshot cannot remount it.
        if (entity == null || entity.IsDownDead || _terminal.Contains(payload.Unit))
        {
            RestorePan12RideVisualForUnit(payload.Unit);
            _pan12State.ApplyWarRideOp(payload with { Clear = true, Action = "dismount" }, true);
            SyncPan12PersistenceFlag();
            GameLog.D($"[Timeline.PAN12_WAR_RIDE] t={op.T} unit={payload.Unit} skipped (missing or downed entity)");
            return;
        }
        int direction = ResolvePan12UnitDirection(payload.Unit, entity);
        // Decode success is passed into the state, which decides whether to accept the mount or
        // record a degraded fallback.
        bool mountFramesOk = TryDecodePan12MountFrames(payload, direction, out Godot.ImageTexture[] mountTex, out WasReader.FrameData[] mountFrames);
        Pan12WarRideUpdateResult update = _pan12State.ApplyWarRideOp(payload, mountFramesOk);
        // Any rejected or degraded update restores the on-foot visual, so a half-applied mount is
        // never left on screen.
        if (!update.Accepted || update.DegradedFallback || update.Entry == null || !update.Entry.IsMounted)
        {
            RestorePan12RideVisualForUnit(payload.Unit);
            SyncPan12PersistenceFlag();
            GameLog.W($"[Timeline.PAN12_WAR_RIDE] t={op.T} unit={payload.Unit} mount='{payload.MountKey}' asset='{payload.AssetId}' degraded=true reason='{update.Entry?.FallbackReason ?? "unavailable"}'");
            return;
        }
        MountPan12RideVisual(entity, update.Entry, mountTex, mountFrames);
        SyncPan12PersistenceFlag();
        GameLog.I($"[Timeline.PAN12_WAR_RIDE] t={op.T} unit={payload.Unit} action='{payload.Action}' mount='{update.Entry.MountKey}' ride_id={update.Entry.RideId} offset_y={update.Entry.OffsetY:F1} reversible={update.Entry.Reversible} frames={mountTex.Length}");
    }

    public void RestorePan12ReversibleMounts()
    {
        IReadOnlyList<int> reverted = _pan12State.RestoreReversibleMounts();
        for (int i = 0; i < reverted.Count; i++)
        {
            RestorePan12RideVisualForUnit(reverted[i]);
        }
        SyncPan12PersistenceFlag();
    }

    public void OnPan12UnitDowned(int unit)
    {
        if (unit == 0)
            return;
        // Downing and reviving reset the unit the same way: ride visual, avatar effects and state
        // are all cleared.
        RestorePan12RideVisualForUnit(unit);
        FreePan12AvatarEffectsForUnit(unit);
        _pan12State.ClearUnit(unit);
        SyncPan12PersistenceFlag();
    }

    public void OnPan12UnitRevived(int unit)
    {
        if (unit == 0)
            return;
        RestorePan12RideVisualForUnit(unit);
        FreePan12AvatarEffectsForUnit(unit);
        _pan12State.ClearUnit(unit);
        SyncPan12PersistenceFlag();
    }

    public void ApplyWarAvatarEffectOp(TimelineOp? op)
    {
        if (op == null)
            return;
        WarAvatarEffectOpPayload payload = op.ReadPayload<WarAvatarEffectOpPayload>();
        if (payload.Unit == 0)
            return;
        if (payload.Clear)
        {
            Pan12AvatarEffectUpdateResult cleared = _pan12State.ApplyWarAvatarEffectOp(payload, true);
            // Entries removed by the state must have their visuals freed here; the state only
            // reports them.
            FreePan12AvatarEffectEntries(cleared.RemovedEntries);
            SyncPan12PersistenceFlag();
            GameLog.I($"[Timeline.PAN12_AVATAR_FX] t={op.T} unit={payload.Unit} id='{payload.EffectId}' clear=true removed={cleared.RemovedEntries.Count}");
            return;
        }
        BattleUnitEntity? entity = ResolvePan12LiveEntity(payload.Unit);
        if (entity == null || entity.IsDownDead || _terminal.Contains(payload.Unit))
        {
            // The effect is still recorded with decode marked as failed, so the state can retire
            // it consistently with a real failure.
            Pan12AvatarEffectUpdateResult no = _pan12State.ApplyWarAvatarEffectOp(payload, false);
            FreePan12AvatarEffectEntries(no.RemovedEntries);
            SyncPan12PersistenceFlag();
            GameLog.D($"[Timeline.PAN12_AVATAR_FX] t={op.T} unit={payload.Unit} skipped (missing or downed entity)");
            return;
        }
        string candidateAsset = ResolvePan12AvatarCandidateAssetId(payload);
        bool framesOk = TryDecodePan12AvatarFrames(candidateAsset, out Godot.ImageTexture[] tex, out WasReader.FrameData[] frames);
        Pan12AvatarEffectUpdateResult update = _pan12State.ApplyWarAvatarEffectOp(payload, framesOk);
        FreePan12AvatarEffectEntries(update.RemovedEntries);
        if (update.DegradedAndCompleted || !update.ShouldMountVisual || update.Entry == null)
        {
            SyncPan12PersistenceFlag();
            GameLog.W($"[Timeline.PAN12_AVATAR_FX] t={op.T} unit={payload.Unit} id='{payload.EffectId}' key='{payload.EffectKey}' asset='{candidateAsset}' degraded_completed={update.DegradedAndCompleted}");
            return;
        }
        MountPan12AvatarEffectVisual(entity, update.Entry, tex, frames);
        // The start tick is recorded only while playing and only for effects that end; indefinite
        // effects need no start tick.
        if (IsPlaying && !update.Entry.IsIndefinite)
            _pan12AvatarStartedOpTick = op.T;
        SyncPan12PersistenceFlag();
        GameLog.I($"[Timeline.PAN12_AVATAR_FX] t={op.T} unit={payload.Unit} id='{update.Entry.EffectId}' slot='{update.Entry.Slot}' loop={update.Entry.Loop} dur={update.Entry.DurationSeconds:F2}s frames={tex.Length}");
    }

    public void ApplyPan12VisualSnapshot(BattleVisualSnapshotDto? snapshot)
    {
        // With no explicit flag, only a snapshot marked as full replaces all visuals; a null
        // snapshot is treated as partial.
        ApplyPan12VisualSnapshot(snapshot, snapshot?.IsFull == true);
    }

    public void ApplyPan12VisualSnapshot(BattleVisualSnapshotDto? snapshot, bool replaceAll)
    {
        EnsurePan12SkillSkinIndexLoaded();
        // A full replace tears down every ride and avatar visual and clears the per-unit default
        // sets before the state is rebuilt, so nothing stale survives.
        if (replaceAll)
        {
            RestoreAllPan12RideVisuals();
            FreeAllPan12AvatarVisuals();
            _pan12SnapshotDefaultSetIds.Clear();
            _pan12AvatarStartedOpTick = null;
        }
        if (snapshot == null)
        {
            // A null full snapshot still clears the stance state; a null partial snapshot changes
            // nothing.
            if (replaceAll)
                _pan12State.ApplyUnitStanceSnapshots(null, true, null, null);
            SyncPan12PersistenceFlag();
            return;
        }
        if (snapshot.UnitStances != null)
        {
            foreach (BattleUnitStanceSnapshotDto stance in snapshot.UnitStances)
            {
                // Blank set ids are skipped and never overwrite an earlier default for that unit.
                if (stance == null || stance.UnitNumber == 0 || string.IsNullOrWhiteSpace(stance.SkillSkinSetId))
                    continue;
                _pan12SnapshotDefaultSetIds[stance.UnitNumber] = stance.SkillSkinSetId.Trim();
            }
        }
        _pan12State.ApplyUnitStanceSnapshots(
            snapshot.UnitStances,
            replaceAll,
            ProbePan12MountKeyAvailable,
            ProbePan12AvatarAssetAvailable);
        // Passing null reconciles every unit; the single-stance path below passes just that unit.
        ReconcilePan12VisualsFromState(null);
        SyncPan12PersistenceFlag();
    }

    public void ApplyPan12UnitStanceSnapshotSingle(BattleUnitStanceSnapshotDto? stance)
    {
        if (stance == null || stance.UnitNumber == 0)
            return;
        EnsurePan12SkillSkinIndexLoaded();
        if (!string.IsNullOrWhiteSpace(stance.SkillSkinSetId))
            _pan12SnapshotDefaultSetIds[stance.UnitNumber] = stance.SkillSkinSetId.Trim();
        _pan12State.ApplyUnitStanceSnapshots(
            new[] { stance },
            false,
            ProbePan12MountKeyAvailable,
            ProbePan12AvatarAssetAvailable);
        ReconcilePan12VisualsFromState(stance.UnitNumber);
        SyncPan12PersistenceFlag();
    }

    #endregion
}
